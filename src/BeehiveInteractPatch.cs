/*
 * Routes interaction with beehives and sap collectors to a Container on the same object or a
 * parent, and merges that container's hover text into the producer's. It also passes a smelter's
 * destruction on to its container. When no container is found, each producer patch steps aside and
 * the game's own behaviour runs unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    // Using a producer opens its container instead of the native collection.
    [HarmonyPatch(typeof(Beehive), "Interact")]
    static class BeehiveInteractPatch
    {
        /// <summary>
        /// Returning false skips the native Interact; returning true lets the original run for a
        /// hive with no container.
        /// </summary>
        static bool Prefix(Beehive __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            var container = __instance.GetComponentInParent<Container>();
            if (container == null)
            {
                return true;
            }
            // A repeat (held) interaction short-circuits before the container is called, so
            // holding the key opens the window at most once and reports false.
            __result = !repeat && container.Interact(character, repeat, alt);
            return false;
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Interact")]
    static class SapInteractPatch
    {
        static bool Prefix(SapCollector __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            var container = __instance.GetComponentInParent<Container>();
            if (container == null)
            {
                return true;
            }
            __result = !repeat && container.Interact(character, repeat, alt);
            return false;
        }
    }

    // The hover text keeps the producer's first line, with the stored count,
    // followed by the container's last line.
    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    static class BeehiveHoverPatch
    {
        static void Postfix(Beehive __instance, ref string __result)
        {
            var container = __instance.GetComponentInParent<Container>();
            if (container != null)
            {
                __result = HoverMerge.Merge(__result, container.GetHoverText(), container);
            }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "GetHoverText")]
    static class SapHoverPatch
    {
        static void Postfix(SapCollector __instance, ref string __result)
        {
            var container = __instance.GetComponentInParent<Container>();
            if (container != null)
            {
                __result = HoverMerge.Merge(__result, container.GetHoverText(), container);
            }
        }
    }

    static class HoverMerge
    {
        /// <summary>
        /// Keeps the producer's first line and adds the container's last line, from its final
        /// newline onward, newline included. The container text is returned unchanged in three
        /// cases: the original is empty, the first newline of the original is at index 0 or absent,
        /// or the container text has no newline.
        /// </summary>
        internal static string Merge(string original, string open, Container container)
        {
            if (string.IsNullOrEmpty(original))
            {
                return open;
            }
            int prodEnd = original.IndexOf('\n');
            int buildLine = open.LastIndexOf('\n');
            if (prodEnd > 0 && buildLine >= 0)
            {
                string production = original.Substring(0, prodEnd);
                int stored = 0;
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    stored += item.m_stack;
                }
                if (stored > 0)
                {
                    // Everything from the first " (" onward is replaced by the total of every
                    // stack in the container. For example, "Hive (empty)" with stacks of 3 and 2
                    // becomes "Hive ( 5 stored )". With nothing stored, the line is kept
                    // unchanged.
                    int parenthesis = production.IndexOf(" (");
                    production = (parenthesis > 0 ? production.Substring(0, parenthesis) : production)
                        + " ( " + stored + " stored )";
                }
                return production + open.Substring(buildLine);
            }
            return open;
        }
    }

    // A destroyed machine also runs its container's destroy handling.
    [HarmonyPatch(typeof(Smelter), "OnDestroyed")]
    static class SmelterDestroyedPatch
    {
        /// <summary>
        /// GetComponent only finds a container on the smelter's own object, and this runs after the
        /// native destroy handling.
        /// </summary>
        static void Postfix(Smelter __instance)
        {
            var container = __instance.GetComponent<Container>();
            if (container != null)
            {
                container.OnDestroyed();
            }
        }
    }
}
