// Stand-in for Jotunn's CustomPieceTable: a new GameObject holding a PieceTable, written from the plug-in's calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }

        /// <summary>
        /// Ignores config, which Jotunn applies to the new table.
        /// </summary>
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTablePrefab.transform.SetParent(PrefabManager.Holder.transform, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
        }
    }
}
