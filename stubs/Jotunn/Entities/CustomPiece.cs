// Stand-in for Jotunn's CustomPiece: a new piece prefab (Piece, optionally ZNetView) under the inactive prefab holder, written from the plug-in's calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        // The name of the table the piece goes into, and its build menu category ("Automation").
        public string PieceTable { get; }
        public string Category { get; }

        internal readonly RequirementConfig[] Requirements;
        internal bool Resolved;

        public CustomPiece(string name, bool addZNetView, PieceConfig config)
        {
            config = config ?? new PieceConfig();
            PiecePrefab = new GameObject(name);
            PiecePrefab.transform.SetParent(PrefabManager.Holder.transform, false);
            Piece = PiecePrefab.AddComponent<Piece>();
            if (addZNetView)
            {
                PiecePrefab.AddComponent<ZNetView>();
            }
            PieceTable = config.PieceTable;
            Category = config.Category;
            Requirements = config.Requirements;
            Piece.m_name = config.Name ?? name;
            Piece.m_description = config.Description ?? string.Empty;
            Piece.m_icon = config.Icon;
            Piece.m_resources = new Piece.Requirement[0];
        }
    }
}
