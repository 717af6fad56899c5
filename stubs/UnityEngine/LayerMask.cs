// Stand-in for UnityEngine.LayerMask: written from the plug-in's calls, with a fixed table of the game's layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The stand-in's layer table; names not in it are -1, as unknown layers are in the engine.
        private static readonly string[] Names = BuildNames();

        private int m_Mask;

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return System.Array.IndexOf(Names, layerName);
        }

        // Unknown names add nothing.
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                throw new System.ArgumentNullException(nameof(layerNames));
            }
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        /// <summary>
        /// Layer names come only from this fixed table, not from the project's layer settings as in
        /// Unity; indices left out (3, 6, 7, 22, 30, 31) stay null, so NameToLayer gives -1 for any
        /// name not listed here.
        /// </summary>
        private static string[] BuildNames()
        {
            string[] names = new string[32];
            Dictionary<int, string> table = new Dictionary<int, string>
            {
                { 0, "Default" },
                { 1, "TransparentFX" },
                { 2, "Ignore Raycast" },
                { 4, "Water" },
                { 5, "UI" },
                { 8, "effect" },
                { 9, "character" },
                { 10, "piece" },
                { 11, "terrain" },
                { 12, "item" },
                { 13, "ghost" },
                { 14, "character_trigger" },
                { 15, "static_solid" },
                { 16, "piece_nonsolid" },
                { 17, "character_net" },
                { 18, "character_ghost" },
                { 19, "hitbox" },
                { 20, "character_noenv" },
                { 21, "vehicle" },
                { 23, "viewblock" },
                { 24, "Default_small" },
                { 25, "WaterVolume" },
                { 26, "weapon" },
                { 27, "blocker" },
                { 28, "smoke" },
                { 29, "pathblocker" }
            };
            foreach (KeyValuePair<int, string> pair in table)
            {
                names[pair.Key] = pair.Value;
            }
            return names;
        }
    }
}
