/*
 * Piece costs live in server-synced config strings and are written into the game's data on demand.
 * Bind registers a setting and records the piece name with its default text. Refresh does nothing
 * until ObjectDB holds items. Once it does, it parses each recorded setting, resolves every item
 * name to its prefab's ItemDrop, and replaces the piece's resources, or the link tool's recipe
 * resources. Refresh must run again after a setting changes for the new cost to apply.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using ItemConfig = Jotunn.Configs.ItemConfig;

namespace RalroNix
{
    // Piece costs are offered as server controlled settings instead of being fixed in code.
    internal static class Costs
    {
        /// <summary>
        /// One registered cost: the prefab name it applies to, the default text Parse falls back
        /// to, and the bound setting.
        /// </summary>
        private sealed class Entry
        {
            public string Piece;
            public string Fallback;
            public ConfigEntry<string> Setting;
        }

        private static readonly List<Entry> entries = new List<Entry>();

        internal static ConfigEntry<string> Bind(string piece, string title, string defaultCost, string purpose)
        {
            ConfigEntry<string> setting = Cfg.Bind("Automation Build Pieces", title, defaultCost,
                "Materials needed to " + purpose + ", as item:amount pairs separated by commas, for example " +
                "Bronze:2,Wood:2. Use the game's item names (Bronze, Wood, Stone, Iron, Copper, Tin...).", true, false);
            // Binding the same piece twice adds two entries, and Refresh applies them in order, so
            // the later one wins.
            entries.Add(new Entry { Piece = piece, Fallback = defaultCost, Setting = setting });
            return setting;
        }

        // Turns "Bronze:2,Wood:2" into item/amount pairs, falling back to the default for junk input.
        internal static List<KeyValuePair<string, int>> Parse(string text, string fallback)
        {
            var pairs = new List<KeyValuePair<string, int>>();
            // Null text is read as empty, which gives no pairs and therefore the fallback.
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                string[] half = part.Split(':');
                // A part counts only with exactly one colon, a non-blank name and a positive whole
                // amount, so "Bronze:2, Wood:x,Stone" keeps only Bronze 2.
                if (half.Length == 2 && half[0].Trim().Length > 0 && int.TryParse(half[1].Trim(), out int amount) && amount > 0)
                {
                    pairs.Add(new KeyValuePair<string, int>(half[0].Trim(), amount));
                }
            }
            // The text != fallback test ends the recursion: if the default itself yields nothing,
            // the second call returns an empty list.
            if (pairs.Count == 0 && text != fallback)
            {
                Plugin.Log.LogWarning("Cost \"" + text + "\" could not be read, using " + fallback);
                return Parse(fallback, fallback);
            }
            return pairs;
        }

        private static Piece.Requirement[] Requirements(string text, string fallback)
        {
            var requirements = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> pair in Parse(text, fallback))
            {
                // Unknown names are skipped with a warning rather than rejecting the whole cost,
                // so "Bronze:2,Nope:1" becomes Bronze 2 alone.
                GameObject item = ObjectDB.instance.GetItemPrefab(pair.Key);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Cost item " + pair.Key + " does not exist, skipped");
                    continue;
                }
                requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = pair.Value, m_recover = true });
            }
            return requirements.ToArray();
        }

        // Rewrites every piece's m_resources from the settings above; the link tool's cost lives in its recipe.
        internal static void Refresh()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                return; // items not loaded yet
            }
            foreach (Entry entry in entries)
            {
                Piece.Requirement[] requirements = Requirements(entry.Setting.Value, entry.Fallback);
                // If every name was unknown, the piece keeps its current costs rather than
                // becoming free.
                if (requirements.Length == 0)
                {
                    continue;
                }
                // The link tool's cost goes on the recipe named "Recipe_" plus its name; if there
                // is no such recipe, nothing changes.
                if (entry.Piece == Plugin.LinkToolName)
                {
                    Recipe recipe = ObjectDB.instance.m_recipes.Find(r =>
                        r != null && r.name == "Recipe_" + entry.Piece);
                    if (recipe != null)
                    {
                        recipe.m_resources = requirements;
                    }
                    continue;
                }
                // Pieces that Jotunn's PieceManager does not know, or that have no Piece
                // component, are skipped without a message.
                Jotunn.Entities.CustomPiece piece = PieceManager.Instance.GetPiece(entry.Piece);
                Piece component = piece != null ? piece.PiecePrefab.GetComponent<Piece>() : null;
                if (component != null)
                {
                    component.m_resources = requirements;
                }
            }
        }
    }
}
