/*
 * Holds the item and filter records used for sorting, plus the item groups a recipe can name.
 * ItemInfo carries an item's prefab name, label, icon and game data, and FilterEntry carries an Id
 * with Min and Max bounds. ItemGroups.Matches decides whether an item belongs to a named group in
 * one of three ways: a prefab-name suffix or substring, membership in a fixed name set, or the
 * item's shared item type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    internal class ItemInfo
    {
        public string Prefab;
        public string Label;
        public Sprite Icon;
        public ItemDrop.ItemData Data;
    }

    internal class FilterEntry
    {
        public string Id;
        public int Min;
        public int Max;
    }

    // Named bundles of item types a sorter recipe can reference instead of listing every prefab.
    // Membership is plain code rather than saved data, so a group can be changed in one place and
    // existing recipes pick it up, and nothing stored can go stale.
    internal static class ItemGroups
    {
        internal const string Prefix = "group:";

        /// <summary>
        /// Reads item.Data before the switch, so Data must be non-null even for groups that only
        /// look at the prefab name. A group name that no case handles returns false.
        /// </summary>
        internal static bool Matches(string group, ItemInfo item)
        {
            string p = item.Prefab;
            ItemDrop.ItemData.ItemType t = item.Data.m_shared.m_itemType;
            switch (group)
            {
                // Matches by name suffix, so "CopperOre" and "IronScrap" both match;
                // FlametalOreNew is listed on its own because it ends in "New", not "Ore".
                case "Ores": return p.EndsWith("Ore") || p.EndsWith("Scrap") || p == "FlametalOreNew";
                case "Metal bars": return Bars.Contains(p);
                case "Fuel": return Fuel.Contains(p);
                case "Wood": return Woods.Contains(p);
                // Food excludes any consumable with "Mead" in its prefab name, in any case, and
                // Mead requires it, so no consumable can fall into both groups.
                case "Food": return t == ItemDrop.ItemData.ItemType.Consumable && item.Data.m_shared.m_food > 0f && p.IndexOf("Mead", StringComparison.OrdinalIgnoreCase) < 0;
                case "Mead": return t == ItemDrop.ItemData.ItemType.Consumable && p.IndexOf("Mead", StringComparison.OrdinalIgnoreCase) >= 0;
                case "Weapons": return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield;
                case "Armor": return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
                case "Ammo": return t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                case "Tools": return t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;
                case "Trophies": return t == ItemDrop.ItemData.ItemType.Trophy;
                case "Fish": return t == ItemDrop.ItemData.ItemType.Fish;
                // "CarrotSeeds" matches through the case-insensitive substring test, while a plain
                // "Carrot" only matches through the Crops set.
                case "Seeds and crops": return p.IndexOf("Seeds", StringComparison.OrdinalIgnoreCase) >= 0 || Crops.Contains(p);
                case "Materials": return t == ItemDrop.ItemData.ItemType.Material;
            }
            return false;
        }

        /// <summary>
        /// These sets compare names case-sensitively. Wood, FineWood, ElderBark and YggdrasilWood
        /// are in both Fuel and Woods, so one item can belong to several groups.
        /// </summary>
        private static readonly HashSet<string> Bars = new HashSet<string> { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" };
        private static readonly HashSet<string> Fuel = new HashSet<string> { "Coal", "Wood", "FineWood", "ElderBark", "YggdrasilWood", "Sap", "Ice" };
        private static readonly HashSet<string> Woods = new HashSet<string> { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
        private static readonly HashSet<string> Crops = new HashSet<string> { "Carrot", "Turnip", "Onion", "Barley", "Flax" };
        /// <summary>
        /// Holds the same fourteen names the switch handles; a name listed here but missing from
        /// the switch would match no item.
        /// </summary>
        internal static readonly string[] Names = { "Ores", "Metal bars", "Fuel", "Wood", "Food", "Mead", "Weapons", "Armor", "Ammo", "Tools", "Trophies", "Fish", "Seeds and crops", "Materials" };
    }
}
