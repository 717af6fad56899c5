// Stand-in for Jotunn's PrefabManager: the OnVanillaPrefabsAvailable event and prefab look-up, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        private static GameObject holder;
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance
        {
            get { return instance ?? (instance = new PrefabManager()); }
        }

        // Raised by the game stand-in once ObjectDB and ZNetScene hold the vanilla prefabs.
        public static event Action OnVanillaPrefabsAvailable;

        // Inactive root of every custom prefab, so nothing on a prefab wakes up.
        internal static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("JotunnPrefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }

        // Custom prefabs first, then the network prefabs, then the items.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (prefabs.TryGetValue(name, out GameObject custom) && custom != null)
            {
                return custom;
            }
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }
            return found;
        }

        internal void AddPrefab(GameObject prefab)
        {
            if (prefab != null)
            {
                prefabs[prefab.name] = prefab;
            }
        }

        // Called by the game stand-in (GameHost.Boot). A failing subscriber is logged, as Jotunn does, and the rest still run.
        internal void RaiseVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        Log.LogError("OnVanillaPrefabsAvailable: " + e);
                    }
                }
            }
            RegisterCustomPrefabs();
        }

        // Stand-in only: (re)puts every custom item, recipe, piece and table into the current ObjectDB and ZNetScene,
        // resolving requirements and crafting stations against them. Safe to call more than once.
        public void RegisterCustomPrefabs()
        {
            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                ItemManager.Instance.Register(item);
            }
            foreach (CustomPiece piece in PieceManager.Instance.Pieces)
            {
                PieceManager.Instance.Register(piece);
            }
        }

        // Puts a prefab into ZNetScene's prefab list and named table (by the name's stable hash).
        internal static void RegisterInScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null)
            {
                return;
            }
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            if (scene.m_namedPrefabs != null)
            {
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        // Requirement configs as Piece.Requirements with the items' ItemDrops; unknown items are skipped.
        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(config.Item) : null;
                if (prefab == null)
                {
                    prefab = Instance.GetPrefab(config.Item);
                }
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    if (ObjectDB.instance != null)
                    {
                        Log.LogWarning("Requirement item " + config.Item + " not found");
                    }
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = config.Amount,
                    m_recover = config.Recover
                });
            }
            return list.ToArray();
        }

        // The CraftingStation of the named station prefab, or null for none.
        internal static CraftingStation Station(string name)
        {
            GameObject prefab = Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        internal static void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            Instance.prefabs.Clear();
            holder = null;
        }
    }
}
