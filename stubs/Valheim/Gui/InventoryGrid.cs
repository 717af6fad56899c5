// Stand-in for Valheim's InventoryGrid and its InventoryElement: one square per slot of an inventory, showing the
// item's icon and count, and dropping a dragged item on a slot, written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Makes one square per slot (kept while the inventory's size stays) and shows each slot's item.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory != null ? inventory.GetWidth() : 0;
        int height = inventory != null ? inventory.GetHeight() : 0;
        if (m_elements.Count != width * height || m_elements.Exists(e => e == null))
        {
            Rebuild(width, height);
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            Sprite[] icons = item != null ? item.m_shared.m_icons : null;
            if (element.m_icon != null)
            {
                element.m_icon.sprite = icons != null && icons.Length > 0 ? icons[0] : null;
                element.m_icon.enabled = item != null;
            }
            if (element.m_amount != null)
            {
                element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            }
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (InventoryElement old in m_elements)
        {
            if (old != null)
            {
                old.transform.SetParent(null, false);
                Destroy(old.gameObject);
            }
        }
        m_elements.Clear();
        Transform root = m_gridRoot != null ? m_gridRoot : transform;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject square = Instantiate(m_elementPrefab, root);
                square.name = "Element " + x + "," + y;
                square.SetActive(true);
                InventoryElement element = square.GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                RectTransform rect = square.transform as RectTransform;
                Vector2 at = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                if (rect != null)
                {
                    rect.anchoredPosition = at;
                }
                else
                {
                    square.transform.localPosition = at;
                }
                m_elements.Add(element);
            }
        }
    }

    // Puts `amount` of `item` from `fromInventory` on the slot at pos: onto an empty slot, or onto a stack of the same
    // item with room for it. False when nothing moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null)
        {
            return false;
        }
        if (m_inventory.GetItemAt(pos.x, pos.y) == item)
        {
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    // The stand-in's element prefab: an inactive square with an icon and a count.
    internal static GameObject PlainElement(TMP_FontAsset font)
    {
        GameObject prefab = new GameObject("InventoryElement", typeof(RectTransform));
        prefab.SetActive(false);
        ((RectTransform)prefab.transform).sizeDelta = new Vector2(64f, 64f);
        prefab.AddComponent<Image>();
        InventoryElement element = prefab.AddComponent<InventoryElement>();
        GameObject icon = new GameObject("icon", typeof(RectTransform));
        icon.transform.SetParent(prefab.transform, false);
        element.m_icon = icon.AddComponent<Image>();
        element.m_icon.raycastTarget = false;
        GameObject amount = new GameObject("amount", typeof(RectTransform));
        amount.transform.SetParent(prefab.transform, false);
        TextMeshProUGUI amountText = amount.AddComponent<TextMeshProUGUI>();
        amountText.font = font;
        amountText.fontSize = 16f;
        amountText.raycastTarget = false;
        element.m_amount = amountText;
        return prefab;
    }
}

// One square of an inventory grid: its slot and what it shows.
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
}
