// Stand-in for Jotunn's PieceConfig and PieceTableConfig: written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string Name;
        public string Description;
        // The name of the piece table's GameObject (PieceTables.Hammer) or of a custom table.
        public string PieceTable = PieceTables.Hammer;
        public string Category;
        public Sprite Icon;

        public RequirementConfig[] Requirements
        {
            get { return requirements.ToArray(); }
        }

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null)
            {
                requirements.Add(requirement);
            }
        }
    }

    public class PieceTableConfig
    {
    }
}
