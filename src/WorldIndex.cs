/*
 * Maps stable prefab-name hashes to shared lists, so one pass over the engine's sector and portal
 * lists sorts every matching ZDO into its category. The hook patches only set a flag and raise
 * Version, and the lists are rebuilt only inside Refresh, which callers must run before reading
 * them. Extra prefabs requested by name through WantPrefab or Near get their own list, filled on
 * the next rescan. Version lets readers tell that the lists may have changed.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    // Lists of the world's ZDOs for the prefabs the ticks look for. Harmony
    // hooks on ZDO creation, deserialization and destruction mark the index
    // dirty; a refresh then rescans the engine's per-sector and portal lists.
    // A safety rescan also runs every SafetySeconds and logs any difference
    // the hooks missed.
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class WorldIndexDeserializePatch
    {
        /// <summary>
        /// Records whether the ZDO had no prefab before deserializing. The Postfix then treats a
        /// ZDO that gains its prefab here as a new arrival, and ignores updates to ZDOs it already
        /// knew.
        /// </summary>
        private static void Prefix(ZDO __instance, out bool __state)
        {
            __state = __instance.GetPrefab() == 0;
        }

        private static void Postfix(ZDO __instance, bool __state)
        {
            if (__state && WorldIndex.WatchesCreation(__instance.GetPrefab()))
            {
                WorldIndex.MarkDirty();
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new System.Type[] { typeof(Vector3), typeof(int) })]
    internal static class WorldIndexCreatePatch
    {
        private static void Postfix(int prefabHash)
        {
            if (WorldIndex.WatchesCreation(prefabHash))
            {
                WorldIndex.MarkDirty();
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    internal static class WorldIndexDestroyPatch
    {
        /// <summary>
        /// This runs before the destroy is handled so the ZDO can still be looked up for its
        /// prefab. If it is already gone, nothing is marked.
        /// </summary>
        private static void Prefix(ZDOID uid)
        {
            ZDOMan man = ZDOMan.instance;
            ZDO zdo = man != null ? man.GetZDO(uid) : null;
            if (zdo != null && WorldIndex.WatchesDestruction(zdo.GetPrefab()))
            {
                WorldIndex.MarkDirty();
            }
        }
    }

    internal static class WorldIndex
    {
        internal static readonly List<ZDO> Pipes = new List<ZDO>();
        internal static readonly List<ZDO> Conveyors = new List<ZDO>();
        internal static readonly List<ZDO> Adapters = new List<ZDO>();
        internal static readonly List<ZDO> Machines = new List<ZDO>();
        internal static readonly List<ZDO> Hives = new List<ZDO>();

        internal static int Version;

        /// <summary>
        /// Maps a prefab hash to its list. Several hashes can share one list, as the three adapter
        /// names all share Adapters.
        /// </summary>
        private static readonly Dictionary<int, List<ZDO>> targets = new Dictionary<int, List<ZDO>>();
        private static readonly Dictionary<string, List<ZDO>> extra = new Dictionary<string, List<ZDO>>();
        private static readonly HashSet<int> creationWatch = new HashSet<int>();
        private static readonly HashSet<int> destructionWatch = new HashSet<int>();
        /// <summary>
        /// Starts dirty so the first Refresh does a full scan.
        /// </summary>
        private static bool dirty = true;
        private static float lastScan = -1000f;
        private const float SafetySeconds = 30f;

        static WorldIndex()
        {
            Add(PipePrefab.Name, Pipes, true);
            Add(Conveyor.PieceName, Conveyors, true);
            Add(Conveyor.AdapterDualName, Adapters, true);
            Add(Conveyor.AdapterInName, Adapters, true);
            Add(Conveyor.AdapterOutName, Adapters, true);
            // Watched for creation and destruction, but not listed.
            Add(Conveyor.SplitterName, null, true);
            Add(Conveyor.CombinerName, null, true);
            foreach (string prefab in MachineServer.SmelterPrefabs)
            {
                Add(prefab, Machines, true);
            }
            foreach (string prefab in MachineServer.HivePrefabs)
            {
                Add(prefab, Hives, true);
            }
            // Socketable objects are watched for destruction only.
            foreach (string prefab in SocketPreview.SupportedNames)
            {
                destructionWatch.Add(prefab.GetStableHashCode());
            }
        }

        private static void Add(string name, List<ZDO> list, bool watchCreation)
        {
            // Adding the same name again replaces its list and leaves the watch sets unchanged.
            int hash = name.GetStableHashCode();
            if (list != null)
            {
                targets[hash] = list;
            }
            if (watchCreation)
            {
                creationWatch.Add(hash);
            }
            destructionWatch.Add(hash);
        }

        // Starts tracking a prefab by name; the next refresh rescans to fill
        // its list.
        internal static void WantPrefab(string name)
        {
            // Names already requested are ignored, so an existing list is never replaced.
            if (string.IsNullOrEmpty(name) || extra.ContainsKey(name))
            {
                return;
            }
            List<ZDO> list = new List<ZDO>();
            extra[name] = list;
            Add(name, list, true);
            dirty = true;
        }

        /// <summary>
        /// The first call for a name only registers it and returns null. Later calls return the
        /// closest ZDO strictly inside the radius from the list built by the last Refresh.
        /// </summary>
        internal static ZDO Near(string name, Vector3 position, float radius)
        {
            List<ZDO> list;
            if (!extra.TryGetValue(name, out list))
            {
                WantPrefab(name);
                return null;
            }
            ZDO found = null;
            float best = radius;
            foreach (ZDO zdo in list)
            {
                float distance = Vector3.Distance(zdo.GetPosition(), position);
                if (distance < best)
                {
                    found = zdo;
                    best = distance;
                }
            }
            return found;
        }

        internal static void MarkDirty()
        {
            dirty = true;
            // Each hook-driven change raises Version, even before any rescan runs.
            Version++;
        }

        internal static bool WatchesCreation(int prefab)
        {
            return creationWatch.Contains(prefab);
        }

        internal static bool WatchesDestruction(int prefab)
        {
            return destructionWatch.Contains(prefab);
        }

        internal static void Refresh()
        {
            ZDOMan man = ZDOMan.instance;
            // Skips the scan when the lists are clean and the last scan was under 30 seconds ago.
            // For example, a clean index 31 seconds after its last scan gets a safety rescan.
            if (man == null || (!dirty && Time.time - lastScan < SafetySeconds))
            {
                return;
            }
            // Remembers whether this scan was requested, so a safety rescan can report changes the
            // hooks did not flag.
            bool expected = dirty;
            // Only the five fixed lists are counted, so the safety check reacts only when their
            // total count changes.
            int before = Pipes.Count + Conveyors.Count + Adapters.Count + Machines.Count + Hives.Count;
            long begin = Perf.Begin();
            // Every target list, including the extra ones, is emptied before the walk refills it.
            foreach (List<ZDO> list in targets.Values)
            {
                list.Clear();
            }
            List<ZDO>[] sectors = man.m_objectsBySector;
            if (sectors != null)
            {
                foreach (List<ZDO> sector in sectors)
                {
                    if (sector != null)
                    {
                        Walk(sector);
                    }
                }
            }
            if (man.m_portalObjects != null)
            {
                foreach (List<ZDO> portal in man.m_portalObjects.Values)
                {
                    Walk(portal);
                }
            }
            dirty = false;
            lastScan = Time.time;
            int after = Pipes.Count + Conveyors.Count + Adapters.Count + Machines.Count + Hives.Count;
            // A safety rescan raises Version only when the total count differs.
            if (!expected && after != before)
            {
                Version++;
                Plugin.Log.LogInfo("World index: a safety rescan found " + (after - before) + " object(s) the change hooks missed");
            }
            Perf.End("world index: full rescan", begin);
        }

        private static void Walk(List<ZDO> sector)
        {
            for (int i = 0; i < sector.Count; i++)
            {
                ZDO zdo = sector[i];
                List<ZDO> list;
                // ZDOs whose prefab hash has no list in targets are skipped.
                if (targets.TryGetValue(zdo.GetPrefab(), out list))
                {
                    list.Add(zdo);
                }
            }
        }
    }
}
