// Stand-in for Jotunn's CustomItem and CustomRecipe: a renamed clone of a vanilla item with its recipe, written from the plug-in's calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        // Clones the vanilla item under the inactive prefab holder (nothing on the clone wakes up) and applies the config.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (source == null)
            {
                PrefabManager.Log.LogError("CustomItem " + name + ": base prefab " + basePrefabName + " not found");
                return;
            }
            ItemPrefab = Object.Instantiate(source, PrefabManager.Holder.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null || ItemDrop.m_itemData == null || config == null)
            {
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (config.Name != null)
            {
                ItemDrop.m_itemData.m_shared.m_name = config.Name;
            }
            if (config.Description != null)
            {
                ItemDrop.m_itemData.m_shared.m_description = config.Description;
            }
            Recipe = new CustomRecipe(name, ItemDrop, config.CraftingStation, config.Requirements);
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        internal readonly string CraftingStation;
        internal readonly RequirementConfig[] Requirements;
        private bool resolved;

        internal CustomRecipe(string itemName, ItemDrop item, string craftingStation, RequirementConfig[] requirements)
        {
            CraftingStation = craftingStation;
            Requirements = requirements;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + itemName;
            Recipe.m_item = item;
            Resolve();
        }

        // Fills m_resources (once ObjectDB exists; later changes by the plug-in are kept) and m_craftingStation
        // (while still missing) from the game's prefabs.
        internal void Resolve()
        {
            if (!resolved)
            {
                Recipe.m_resources = PrefabManager.Requirements(Requirements);
                resolved = ObjectDB.instance != null;
            }
            if (Recipe.m_craftingStation == null)
            {
                Recipe.m_craftingStation = PrefabManager.Station(CraftingStation);
            }
        }
    }
}
