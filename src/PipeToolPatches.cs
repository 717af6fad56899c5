/*
 * Adds a PipeTool to every player object that wakes. On the first wake only, it patches
 * Hud.TogglePieceSelection by hand so the build menu stays shut while PipeTool.BlockMenu is true.
 * It also hands the local player's pipe-piece placement clicks to the tool.
 */
using HarmonyLib;
using UnityEngine;

namespace RalroNix {
    [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
    internal static class PipeAwakePatch {
        /// <summary>
        /// Set before the attempt, so a failed patch is not tried again for later players.
        /// </summary>
        private static bool menuPatched;

        internal static void Postfix(Player __instance) {
            if (!menuPatched) {
                menuPatched = true;
                try {
                    var toggle = AccessTools.Method(typeof(Hud), "TogglePieceSelection");
                    var block = AccessTools.Method(typeof(PipeMenuBlock), "Prefix");
                    if (toggle != null && block != null) {
                        new HarmonyLib.Harmony(Plugin.HarmonyId + ".pipemenu").Patch(toggle, prefix: new HarmonyMethod(block));
                    } else {
                        Plugin.Log.LogWarning("Build menu toggle not found, right-click will also open the build menu");
                    }
                } catch (System.Exception ex) {
                    Plugin.Log.LogWarning("Build menu block failed: " + ex.Message);
                }
            }
            // one tool per player object
            if (__instance.GetComponent<PipeTool>() == null) __instance.gameObject.AddComponent<PipeTool>();
        }
    }

    // keep the build menu shut while the pipe tool wants the click
    internal static class PipeMenuBlock {
        /// <summary>
        /// A Harmony prefix that returns false skips TogglePieceSelection.
        /// </summary>
        private static bool Prefix() {
            return !PipeTool.BlockMenu();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PipeClickPatch {
        [HarmonyLib.HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, Piece piece) {
            // This prefix returns nothing, so TryPlacePiece itself still runs after the tool has
            // handled the click.
            if (__instance != Player.m_localPlayer || !Plugin.IsPipePiece(piece)) return;
            var tool = __instance.GetComponent<PipeTool>();
            if (tool != null) tool.HandleClick();
        }
    }
}
