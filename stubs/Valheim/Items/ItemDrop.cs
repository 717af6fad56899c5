// Stand-in for Valheim's ItemDrop, ItemDrop.ItemData and ItemData.SharedData: written from the plug-in's calls.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A dropped copy knows its prefab: the ObjectDB item of the same name.
    private void Awake()
    {
        if (m_itemData == null)
        {
            return;
        }
        // This stub's Awake only looks up the drop prefab; the game's Awake also sets up the
        // drop's network view and physics body.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
    }

    // Drops a copy of the item into the world (a plain GameObject holding the ItemDrop), with the given amount.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null)
        {
            return null;
        }
        GameObject source = item.m_dropPrefab;
        // With no drop prefab, this stub makes a bare object named after the item, with no
        // collider, body or network view; the game instantiates m_dropPrefab.
        GameObject go = source != null ? Object.Instantiate(source, position, rotation) : new GameObject(item.m_shared.m_name);
        if (source == null)
        {
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = source;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy that shares the item's SharedData, as every stack of one kind does.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Torch:
                case ItemType.Ammo:
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            return m_shared.m_name + " x" + m_stack + " at " + m_gridPos;
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food;
            public PieceTable m_buildPieces;
        }
    }
}
