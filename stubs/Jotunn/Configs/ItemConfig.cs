// Stand-in for Jotunn's ItemConfig: name, description and recipe of a custom item, written from the plug-in's calls.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string Name;
        public string Description;
        public string CraftingStation = string.Empty;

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
}
