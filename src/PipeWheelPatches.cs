/*
 * Harmony postfixes hand input over to the pipe color wheel. While it is open, the game is told a
 * text input is visible. Player input is refused while the wheel is open, or while R is held and
 * SocketPreview.PipeActive is set.
 */
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class PipeWheelCursorPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (PipeColors.WheelOpen)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PipeWheelInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (PipeColors.WheelOpen || (SocketPreview.PipeActive && Input.GetKey(KeyCode.R)))
            {
                __result = false;
            }
        }
    }
}
