// Stand-in for Valheim's Inventory: a grid of item stacks, with stacking, saving and loading, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private const int Version = 1;

    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    // Two stacks merge when they are the same item at the same quality and variant.
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant
            && a.m_shared.m_maxStackSize > 1;
    }

    private bool InGrid(int x, int y)
    {
        return x >= 0 && y >= 0 && x < m_width && y < m_height;
    }

    // Adds the whole stack (merging into stacks of the same item first, then into empty slots) or nothing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (!Stacks(stack, item) || stack.m_stack >= max)
            {
                continue;
            }
            int move = Mathf.Min(max - stack.m_stack, left);
            stack.m_stack += move;
            left -= move;
        }
        bool first = left == item.m_stack;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0)
            {
                break;
            }
            ItemDrop.ItemData placed = first && left <= max ? item : item.Clone();
            placed.m_stack = Mathf.Min(max, left);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
            first = false;
        }
        Changed();
        return left <= 0;
    }

    // Puts the whole stack at one slot: an empty one, or one holding the same item with room for all of it.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item != null ? item.m_stack : 0, pos.x, pos.y);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || !InGrid(x, y))
        {
            return false;
        }
        ItemDrop.ItemData existing = GetItemAt(x, y);
        if (existing == null)
        {
            ItemDrop.ItemData placed = amount == item.m_stack ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            Changed();
            return true;
        }
        if (existing == item || !Stacks(existing, item) || existing.m_stack + amount > existing.m_shared.m_maxStackSize)
        {
            return false;
        }
        existing.m_stack += amount;
        Changed();
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack < 0)
        {
            stack = item.m_stack;
        }
        return FreeStackSpace(item) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (Stacks(stack, item))
            {
                free += Mathf.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack);
            }
        }
        return free;
    }

    // Moves an amount of an item from another inventory into one slot of this one.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || fromInventory == null || !fromInventory.ContainsItem(item))
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0)
        {
            return false;
        }
        if (fromInventory == this && amount == item.m_stack && GetItemAt(x, y) == null && InGrid(x, y))
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = amount;
        if (!AddItem(part, amount, x, y))
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    // Moves a stack from another inventory into this one through AddItem, as a click on it does; what was left stays.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item == null || fromInventory == null || !fromInventory.ContainsItem(item))
        {
            return false;
        }
        ItemDrop.ItemData copy = item.Clone();
        bool all = AddItem(copy);
        int moved = all ? item.m_stack : item.m_stack - copy.m_stack;
        if (moved > 0)
        {
            fromInventory.RemoveItem(item, moved);
        }
        return all;
    }

    // Moves every item of another inventory here, as far as they fit.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy))
            {
                fromInventory.RemoveItem(item);
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    // Removes an amount of the item with that shared name, from as many stacks as it takes.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        return m_inventory.Find(i => i.m_shared.m_name == name);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (InGrid(item.m_gridPos.x, item.m_gridPos.y))
            {
                used++;
            }
        }
        return Mathf.Max(0, m_width * m_height - used);
    }

    // First empty slot, row by row from the top, or from the bottom row up; (-1, -1) when full.
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// The game's Changed also recomputes the inventory's total weight before raising m_onChanged;
    /// this stub keeps no weight and only raises the event.
    /// </summary>
    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    // Each item by its prefab name, looked up in ObjectDB again on load.
    public void Save(ZPackage pkg)
    {
        // The game's Save also writes more fields for each item, namely custom data, world level
        // and a picked-up flag. This stub writes only the ten fields below.
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? string.Empty);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        // Any other version throws before the Clear below, so the current contents stay;
        // Container.Load catches and logs the exception. The game's Load reads its older formats
        // instead of throwing.
        if (version != Version)
        {
            throw new InvalidOperationException("unknown inventory version " + version);
        }
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item " + name + " skipped");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            m_inventory.Add(item);
        }
        Changed();
    }
}
