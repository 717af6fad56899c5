// Stand-in for Jotunn's PieceManager: custom pieces into piece tables and ZNetScene, custom tables and categories, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager instance;

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        private readonly List<CustomPieceTable> tables = new List<CustomPieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> customCategories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance
        {
            get { return instance ?? (instance = new PieceManager()); }
        }

        public void AddPieceTable(CustomPieceTable customTable)
        {
            if (customTable != null && !tables.Contains(customTable))
            {
                tables.Add(customTable);
                PrefabManager.Instance.AddPrefab(customTable.PieceTablePrefab);
            }
        }

        // Into its table's m_pieces and ZNetScene right away when they exist; requirements are resolved against ObjectDB.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null)
            {
                PrefabManager.Log.LogWarning("AddPiece: no piece prefab");
                return false;
            }
            if (GetPiece(customPiece.PiecePrefab.name) != null && GetPiece(customPiece.PiecePrefab.name) != customPiece)
            {
                PrefabManager.Log.LogWarning("AddPiece: a piece named " + customPiece.PiecePrefab.name + " exists already");
                return false;
            }
            // Adding the same piece object again gives true here and registers it once more,
            // whereas Jotunn's PieceManager refuses a piece it already holds and returns false.
            if (!Pieces.Contains(customPiece))
            {
                Pieces.Add(customPiece);
            }
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return Pieces.Find(p => p.PiecePrefab != null && p.PiecePrefab.name == pieceName);
        }

        // A vanilla category by its enum name, or a custom one by its name (null when unknown).
        public Piece.PieceCategory? GetPieceCategory(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                return null;
            }
            if (customCategories.TryGetValue(categoryName, out Piece.PieceCategory custom))
            {
                return custom;
            }
            if (Enum.TryParse(categoryName, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla) && vanilla != Piece.PieceCategory.Max && vanilla != Piece.PieceCategory.All)
            {
                return vanilla;
            }
            return null;
        }

        // A custom category gets the next value after the vanilla ones (after Piece.PieceCategory.Max).
        internal Piece.PieceCategory AddPieceCategory(string categoryName)
        {
            Piece.PieceCategory? known = GetPieceCategory(categoryName);
            if (known.HasValue)
            {
                return known.Value;
            }
            Piece.PieceCategory value = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + customCategories.Count);
            customCategories[categoryName] = value;
            return value;
        }

        // A custom table by name, else the table whose GameObject has that name among the items' build tables
        // (PieceTables.Hammer = "_HammerPieceTable"), else the build table of the item with that name.
        internal PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            CustomPieceTable custom = tables.Find(t => t.PieceTablePrefab != null && t.PieceTablePrefab.name == name);
            if (custom != null)
            {
                return custom.PieceTable;
            }
            if (ObjectDB.instance == null)
            {
                return null;
            }
            PieceTable byItem = null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null)
                {
                    continue;
                }
                if (table.gameObject.name == name)
                {
                    return table;
                }
                if (byItem == null && item.name == name)
                {
                    byItem = table;
                }
            }
            return byItem;
        }

        internal void Register(CustomPiece piece)
        {
            if (piece.PiecePrefab == null)
            {
                return;
            }
            // Once, so a later change by the plug-in (Costs.Refresh) is kept.
            if (!piece.Resolved && ObjectDB.instance != null)
            {
                piece.Piece.m_resources = PrefabManager.Requirements(piece.Requirements);
                piece.Resolved = true;
            }
            PieceTable table = GetPieceTable(piece.PieceTable);
            Piece.PieceCategory? category = null;
            if (!string.IsNullOrEmpty(piece.Category))
            {
                category = AddPieceCategory(piece.Category);
                piece.Piece.m_category = category.Value;
            }
            if (table != null)
            {
                if (!table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
                // The table's build menu gets a tab for the piece's category.
                if (category.HasValue && !table.m_categories.Contains(category.Value))
                {
                    table.m_categories.Add(category.Value);
                    table.m_categoryLabels.Add(piece.Category);
                }
            }
            else if (ObjectDB.instance != null)
            {
                PrefabManager.Log.LogWarning("Piece table " + piece.PieceTable + " for " + piece.PiecePrefab.name + " not found");
            }
            PrefabManager.RegisterInScene(piece.PiecePrefab);
        }

        internal void Clear()
        {
            Pieces.Clear();
            tables.Clear();
            customCategories.Clear();
        }
    }
}
