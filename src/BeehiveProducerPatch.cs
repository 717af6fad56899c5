/*
 * Makes beehives and sap collectors put their output into a Container on the same object or a
 * parent. After Awake, each producer is handed to MachineStorage.SetupProducer. After each
 * production update, the instance that owns the network object moves the current level into the
 * container and lowers the producer's level by the amount that fit. The sap collector also records
 * the position and prefab name of its resource root in its own ZDO.
 */
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    // Honey goes straight into the producer's container.
    [HarmonyPatch(typeof(Beehive), "Awake")]
    static class BeehiveAwakePatch
    {
        static void Postfix(Beehive __instance)
        {
            MachineStorage.SetupProducer(__instance);
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    static class SapCollectorAwakePatch
    {
        static void Postfix(SapCollector __instance)
        {
            MachineStorage.SetupProducer(__instance);
        }
    }

    [HarmonyPatch(typeof(Beehive), "UpdateBees")]
    static class BeehiveCollectPatch
    {
        internal static void Postfix(Beehive __instance)
        {
            var nview = __instance.GetComponentInParent<ZNetView>();
            var container = __instance.GetComponentInParent<Container>();
            // Only the owner of the network view moves items, so the same honey is not stored from
            // two clients. A missing container or an invalid view leaves native behaviour alone.
            if (container == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            int level = __instance.GetHoneyLevel();
            if (level <= 0)
            {
                return;
            }

            // AddOutput returns how many items did not fit. For a level of 4 with 1 left over,
            // IncreseLevel(-3) removes the three stored items from the hive, and the log reports 3
            // stored. If nothing fit, the level is untouched.
            int left = MachineStorage.AddOutput(container, __instance.m_honeyItem, level);
            if (left < level)
            {
                __instance.IncreseLevel(left - level);
                if (ConveyorServer.LogMoves)
                {
                    Plugin.Log.LogInfo(System.DateTime.Now.ToString("HH:mm:ss") + " Producer " +
                        __instance.gameObject.name + " stored " + (level - left) + " " +
                        __instance.m_honeyItem.gameObject.name);
                }
            }
        }
    }

    // Sap goes into the container as well, and the collector records the root
    // it is attached to.
    [HarmonyPatch(typeof(SapCollector), "UpdateTick")]
    static class SapCollectPatch
    {
        internal static void Postfix(SapCollector __instance)
        {
            var nview = __instance.GetComponentInParent<ZNetView>();
            var container = __instance.GetComponentInParent<Container>();
            if (container == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ResourceRoot root = __instance.m_root;
            if (root != null && root.m_nview != null && root.m_nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                ZDO rootZdo = root.m_nview.GetZDO();
                if (zdo != null && rootZdo != null)
                {
                    string prefab = zdo.GetString(MachineServer.RootPrefabKey, string.Empty);
                    // The link is rewritten when no prefab is recorded yet, or when the stored
                    // position is more than 0.5 units from the root's current one, so a steady
                    // link is not rewritten every tick. This runs before the level check, so it
                    // updates even when the collector is empty.
                    if (prefab.Length == 0 ||
                        Vector3.Distance(zdo.GetVec3(MachineServer.RootPosKey, Vector3.zero),
                                         rootZdo.GetPosition()) > 0.5f)
                    {
                        zdo.Set(MachineServer.RootPosKey, rootZdo.GetPosition());
                        zdo.Set(MachineServer.RootPrefabKey,
                                Utils.GetPrefabName(root.m_nview.gameObject));
                        Plugin.Log.LogInfo("Sap extractor linked to " +
                            Utils.GetPrefabName(root.m_nview.gameObject) + " at " + rootZdo.GetPosition());
                    }
                }
            }

            int level = __instance.GetLevel();
            if (level <= 0)
            {
                return;
            }

            // This uses the same leftover arithmetic as the beehive: only the amount that fit is
            // subtracted from the collector's level.
            int left = MachineStorage.AddOutput(container, __instance.m_spawnItem, level);
            if (left < level)
            {
                __instance.IncreseLevel(left - level);
                if (ConveyorServer.LogMoves)
                {
                    Plugin.Log.LogInfo(System.DateTime.Now.ToString("HH:mm:ss") + " Producer " +
                        __instance.gameObject.name + " stored " + (level - left) + " " +
                        __instance.m_spawnItem.gameObject.name);
                }
            }
        }
    }
}
