using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RalroNix
{
    // Keeps the filter window ticking every frame.
    internal class FilterWindowDriver : MonoBehaviour
    {
        private void Update() => ConveyorFilterWindow.Tick();
    }

    // Use on a Conveyor; hold Shift to affect the whole circuit.
    internal class ConveyorInteract : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Held use repeats are refused here, so only a single press reaches ConveyorMenu.Start.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            return ConveyorMenu.Start(GetComponent<Piece>(), user);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private GameObject arrows;

        private void Update()
        {
            // The arrows are built on the first Update. A dedicated server disables this component
            // instead, so it never builds them.
            if (arrows == null)
            {
                // The hover-arrow child exists only on the client's copy.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) { enabled = false; return; }
                arrows = new GameObject("DRAROVIO_HoverArrows");
                arrows.transform.SetParent(transform, false);
                PortArrows.Build(arrows.transform, Conveyor.PieceName);
            }
            // Show only while holding a build tool and this conveyor was hovered recently.
            arrows.SetActive(PortArrows.HoldingBuildTool()
                             && Time.frameCount - hoverFrame <= 2);
        }

        /// <summary>
        /// The value starts at -10 so the arrows stay hidden until the first hover: at frame 0 the
        /// gap is 10, which is more than 2.
        /// </summary>
        private int hoverFrame = -10;

        public string GetHoverText()
        {
            // Update reads this frame number for its two-frame window.
            hoverFrame = Time.frameCount;
            Piece piece = GetComponent<Piece>();
            bool on = ConveyorSwitch.IsOn(piece);
            // The piece or its view can be missing, and then the status line is left out.
            ZNetView nview = piece != null ? piece.GetComponent<ZNetView>() : null;
            // The status line is shown only while the switch is ON.
            string why = on && nview != null && nview.IsValid()
                ? "\n<color=#c8c8c8>" + ConveyorSwitch.StatusText(ConveyorSwitch.StatusOf(nview.GetZDO())) + "</color>"
                : string.Empty;
            return ConveyorFilterWindow.Localize(
                "Conveyor (" + (on ? "on" : "off") + ")" + why
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Turn " + (on ? "off" : "on")
                + " (hold Shift: whole circuit)\nMore options available: hold [<color=yellow><b>$KEY_Use</b></color>]");
        }
        public string GetHoverName() => "Conveyor";
        public float GetHoverOffset() => 0f;
    }

    // While our window is open, the player takes no input, so keys typed into the
    // window can't act as game hotkeys behind it.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class FilterTakeInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ConveyorFilterWindow.IsOpen) __result = false;
        }
    }

    // While our window is open, report the text input dialog as visible so the game
    // treats a text window as being up.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class FilterTextInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ConveyorFilterWindow.IsOpen) __result = true;
        }
    }

    // While our window is open, the mouse scroll wheel reads as zero.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class FilterScrollPatch
    {
        private static void Postfix(ref float __result)
        {
            if (ConveyorFilterWindow.IsOpen) __result = 0f;
        }
    }

    // While our window is open, the menu's update is skipped.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class FilterMenuPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips Menu.Update. Tick handles Escape itself while
        /// the window is open.
        /// </summary>
        private static bool Prefix() => !ConveyorFilterWindow.IsOpen;
    }

    // Register the conveyor server RPCs once the game starts.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ConveyorServerRegisterPatch
    {
        /// <summary>
        /// This runs on every Game.Start, so ConveyorServer.Register is called again for each
        /// session.
        /// </summary>
        private static void Postfix() => ConveyorServer.Register();
    }
}
