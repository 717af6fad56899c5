// Stand-in for Jotunn's ItemManager: puts custom items and their recipes into the game, written from the plug-in's calls.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public static ItemManager Instance
        {
            get { return instance ?? (instance = new ItemManager()); }
        }

        // Into ObjectDB (m_items, m_recipes) and ZNetScene right away when they exist.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null)
            {
                PrefabManager.Log.LogWarning("AddItem: no item prefab");
                return false;
            }
            // Adding the same item again gives true here and registers it once more; Jotunn's
            // ItemManager refuses a repeat and returns false.
            if (!Items.Contains(customItem))
            {
                Items.Add(customItem);
            }
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Register(customItem);
            return true;
        }

        internal void Register(CustomItem item)
        {
            if (item.ItemPrefab == null)
            {
                return;
            }
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
                if (item.Recipe != null)
                {
                    item.Recipe.Resolve();
                    if (!db.m_recipes.Contains(item.Recipe.Recipe))
                    {
                        db.m_recipes.Add(item.Recipe.Recipe);
                    }
                }
            }
            PrefabManager.RegisterInScene(item.ItemPrefab);
        }

        internal void Clear()
        {
            Items.Clear();
        }
    }
}
