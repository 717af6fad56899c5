/*
 * Gives toggleable machines a hold-to-open radial menu built on the game's own RadialBase.
 * MachineMenu.Start claims the press when the local player uses such a machine. MachineMenu.Tick,
 * run from every local Player.Update, then times how long Use is held: a long hold opens the ring
 * through NativeRadial, and a short press opens the container window on release. While the ring is
 * open, patches make the game treat it as text input, block player input and skip the game's own
 * radial handling. NativeRadial builds the ring from RadialItem entries, sets its input callbacks
 * and centres the system cursor.
 */
using HarmonyLib;
using Valheim.UI;
using UnityEngine;

namespace RalroNix
{
    // Hold Use on a machine that can be switched on and off and the game's own
    // radial menu opens with a switch entry and an Open entry; a short press opens
    // the container as before. If the ring cannot open, the window opens instead.
    static class MachineMenu
    {
        // How long Use must be held before the ring opens instead of the window.
        const float HoldSeconds = 0.35f;

        /// <summary>
        /// Container whose press is being timed; null when no menu is in progress.
        /// </summary>
        static Container pending;
        /// <summary>
        /// Time.time at Start, compared against HoldSeconds.
        /// </summary>
        static float started;
        /// <summary>
        /// Raised only while OpenWindow runs, so Start does not claim that interaction again.
        /// </summary>
        static bool bypass;
        /// <summary>
        /// True while the ring is open; the cursor and input patches read it.
        /// </summary>
        internal static bool Open;

        // Set while the game's radial is open for this menu.
        static bool native;
        /// <summary>
        /// Time.time when the ring opened, used for the close grace in Tick.
        /// </summary>
        static float nativeStarted;

        static Sprite flameIcon;
        static Sprite boxIcon;
        
        /// <summary>
        /// True while a press is timed or the ring is up; OwnRadialGuardPatch reads it.
        /// </summary>
        internal static bool Busy => pending != null || Open || native;

        /// <summary>
        /// Returns true when the press is taken over. That happens only for the local player,
        /// outside OpenWindow, and for a container whose Smelter has a MachineKind with Toggle and
        /// a valid network view. Any earlier pending press is replaced.
        /// </summary>
        internal static bool Start(Container container, Humanoid character)
        {
            if (bypass || character == null || character != Player.m_localPlayer)
            {
                return false;
            }
            var smelter = container.GetComponent<Smelter>();
            var nview = smelter != null ? smelter.GetComponent<ZNetView>() : null;
            var kind = smelter != null ? MachineStorage.KindOf(smelter) : null;
            if (kind == null || !kind.Toggle || nview == null || !nview.IsValid())
            {
                return false;
            }
            pending = container;
            native = false;
            started = Time.time;
            Open = false;
            return true;
        }

        static void Reset()
        {
            pending = null;
            native = false;
            Open = false;
        }

        static void OpenWindow(Container container, Player player)
        {
            bypass = true;
            container.Interact(player, false, false);
            bypass = false;
        }

        // Opens the game's radial with a switch entry and an Open entry; false
        // when it could not be opened.
        static bool TryNative(Container container)
        {
            try
            {
                EnsureIcons();
                var player = Player.m_localPlayer;
                var smelter = container.GetComponent<Smelter>();
                var nview = smelter != null ? smelter.GetComponent<ZNetView>() : null;
                // The running state is read once, when the ring opens, so the first entry's
                // caption and description match the state at that moment.
                bool running = nview != null && nview.IsValid() && MachineStorage.IsRunning(smelter, nview);
                string lowerName = container.m_name.ToLower();
                var items = new System.Collections.Generic.List<RadialItem>
                {
                    new RadialItem
                    {
                        Name = running ? "Turn off" : "Turn on",
                        Description = (running ? "Stop the " : "Start the ") + lowerName,
                        Icon = flameIcon,
                        Action = delegate
                        {
                            // Each action returns true. The elements built from these entries
                            // close the ring on interaction anyway.
                            if (smelter != null)
                            {
                                MachineStorage.Toggle(smelter);
                            }
                            return true;
                        }
                    },
                    new RadialItem
                    {
                        Name = "Open",
                        Description = "Open the storage window",
                        Icon = boxIcon,
                        Action = delegate
                        {
                            if (container != null && player != null)
                            {
                                OpenWindow(container, player);
                            }
                            return true;
                        }
                    }
                };
                // The holding callback watches Use or JoyUse, and Configure uses it to pick an
                // entry or close the ring on release.
                if (!NativeRadial.Open(container.m_name, boxIcon, items,
                        delegate { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }))
                {
                    return false;
                }
                nativeStarted = Time.time;
                return true;
            }
            catch (System.Exception e)
            {
                // Any exception counts as failure, so Tick falls back to opening the window.
                Plugin.Log.LogWarning("Native radial failed, opening the window instead: " + e.Message);
                return false;
            }
        }

        internal static void Tick()
        {
            if (pending == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // Losing the local player or moving more than 6 units from the container drops the
            // menu without opening anything.
            if (player == null || Vector3.Distance(player.transform.position, pending.transform.position) > 6f)
            {
                Reset();
                return;
            }

            if (native)
            {
                // After a short grace, the ring closing ends the menu.
                if (!NativeRadial.Active && Time.time - nativeStarted > 0.25f)
                {
                    Reset();
                }
                return;
            }

            if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
            {
                // After 0.35 s of holding Use, the ring is tried; if it cannot open, the window
                // opens at once, so a long hold always opens something. A press released at 0.2 s
                // reaches the release branch below instead.
                if (!Open && Time.time - started >= HoldSeconds)
                {
                    if (TryNative(pending))
                    {
                        native = true;
                        Open = true;
                    }
                    else
                    {
                        var container = pending;
                        Reset();
                        OpenWindow(container, player);
                    }
                }
                return;
            }

            // Use was released before the ring opened: the press is cleared and the window opens.
            var opened = pending;
            bool wasOpen = Open;
            Reset();
            if (!wasOpen)
            {
                OpenWindow(opened, player);
            }
        }

        // The flame is the torch's icon, the box the wooden chest's.
        static void EnsureIcons()
        {
            if (flameIcon == null && ObjectDB.instance != null)
            {
                var torch = ObjectDB.instance.GetItemPrefab("Torch");
                var item = torch != null ? torch.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                {
                    flameIcon = item.m_itemData.m_shared.m_icons[0];
                }
            }
            if (boxIcon == null && ZNetScene.instance != null)
            {
                var chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                var piece = chest != null ? chest.GetComponent<Piece>() : null;
                if (piece != null)
                {
                    boxIcon = piece.m_icon;
                }
            }
        }

    }

    // Runs the hold timer every frame for the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    static class MachineMenuTickPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Only the local player's update drives the timer, so it advances once per frame.
                MachineMenu.Tick();
            }
        }
    }

    // While the ring is open, the game treats it like an open text input: the
    // cursor is free and the player takes no input.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    static class MachineMenuCursorPatch
    {
        static void Postfix(ref bool __result)
        {
            if (MachineMenu.Open)
            {
                // Forcing true makes the game free the cursor as it does for an open text field.
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    static class MachineMenuInputPatch
    {
        static void Postfix(ref bool __result)
        {
            if (MachineMenu.Open)
            {
                // The player takes no movement or action input while the ring is open.
                __result = false;
            }
        }
    }

    // One entry of the radial menu.
    internal sealed class RadialItem
    {
        internal string Name;
        internal string Description;
        internal Sprite Icon;
        internal bool GoldIcon;
        /// <summary>
        /// Passed straight to the radial element's Interact and called when the entry is picked.
        /// </summary>
        internal System.Func<bool> Action;
        /// <summary>
        /// Applied as the icon colour; white leaves the sprite as drawn.
        /// </summary>
        internal Color Tint = Color.white;
    }

    // Opens the game's own radial menu with our entries.
    internal sealed class NativeRadial : Valheim.UI.IRadialConfig
    {
        readonly string title;
        readonly Sprite sprite;
        readonly System.Collections.Generic.List<RadialItem> items;
        /// <summary>
        /// Raised only around RadialBase.Open, so RadialPlaceModePatch lets the ring open in place
        /// mode for this menu alone.
        /// </summary>
        internal static bool ForcePlaceMode;

        /// <summary>
        /// These user32 functions exist only on Windows; CenterCursor catches any failure in
        /// calling them.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        static extern System.IntPtr GetActiveWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        static extern bool ClientToScreen(System.IntPtr window, ref NativePoint point);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        static extern bool SetCursorPos(int x, int y);

        NativeRadial(string title, Sprite sprite, System.Collections.Generic.List<RadialItem> items)
        {
            this.title = title;
            this.sprite = sprite;
            this.items = items;
        }

        public string LocalizedName => title;
        public Sprite Sprite => sprite;

        /// <summary>
        /// Each entry is a copy of the game's emote element template. CloseOnInteract always
        /// returns true, so picking an entry closes the ring. The icon image is hidden when an
        /// entry has no sprite.
        /// </summary>
        public void InitRadialConfig(Valheim.UI.RadialBase radial)
        {
            var elements = new System.Collections.Generic.List<Valheim.UI.RadialMenuElement>();
            foreach (var item in items)
            {
                var element = UnityEngine.Object.Instantiate(Valheim.UI.RadialData.SO.EmoteElement);
                element.Name = item.Name;
                element.Description = item.Description;
                element.Interact = item.Action;
                element.CloseOnInteract = () => true;
                if (element.Icon != null)
                {
                    element.Icon.gameObject.SetActive(item.Icon != null);
                    element.Icon.sprite = item.Icon;
                    element.Icon.color = item.Tint;
                }
                elements.Add(element);
            }

            radial.ConstructRadial(elements);
        }

        // Ends any animation or close left over from the last use of the ring.
        internal static void ClearStale(Valheim.UI.RadialBase radial)
        {
            if (radial.m_animationManager != null)
            {
                radial.m_animationManager.EndAll();
            }
            radial.m_isClosing = false;
            radial.m_closeQueued = false;
            if (radial.gameObject.activeSelf)
            {
                radial.InstantClose();
            }
            // Cleared again after InstantClose, so the ring is left in a not-closing state
            // whatever that call set.
            radial.m_isClosing = false;
        }

        internal static void CenterCursor()
        {
            try
            {
                // The centre of the game window's client area is converted to screen coordinates
                // for SetCursorPos. Any exception is swallowed and the cursor stays where it was.
                var point = new NativePoint { X = Screen.width / 2, Y = Screen.height / 2 };
                if (ClientToScreen(GetActiveWindow(), ref point))
                {
                    SetCursorPos(point.X, point.Y);
                }
            }
            catch (System.Exception)
            {
            }
        }

        // Releasing Use picks the selected entry; releasing it with nothing
        // selected, or Escape, closes the ring.
        internal static void Configure(Valheim.UI.RadialBase radial, System.Func<bool> holding)
        {
            // Confirm and Back never fire, so an entry is picked only on release.
            radial.GetConfirm = () => false;
            radial.GetReleaseToUse = () => !holding();
            radial.GetClose = () => (!holding() && radial.Selected == null) || Input.GetKeyDown(KeyCode.Escape);
            radial.GetBack = () => false;
            radial.GetMouseDirection = () =>
            {
                // Direction is the mouse offset from the screen centre. Within 40 pixels it is
                // zero, so nothing is selected until the cursor moves away, which is why the
                // cursor is centred just after.
                Vector2 offset = (Vector2)Input.mousePosition - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                if (offset.magnitude < 40f)
                {
                    return Vector2.zero;
                }
                return offset;
            };
            CenterCursor();
        }

        /// <summary>
        /// A ring that is closing or has a close queued counts as inactive.
        /// </summary>
        internal static bool Active
        {
            get
            {
                var hud = Hud.instance;
                return hud != null && hud.m_radialMenu != null && hud.m_radialMenu.Active &&
                       !hud.m_radialMenu.m_isClosing && !hud.m_radialMenu.m_closeQueued;
            }
        }

        internal static bool Open(string title, Sprite sprite, System.Collections.Generic.List<RadialItem> items,
                                  System.Func<bool> holding)
        {
            try
            {
                var hud = Hud.instance;
                var radial = hud != null ? hud.m_radialMenu : null;
                if (radial == null)
                {
                    return false;
                }
                // RadialData is initialised from any loaded RadialDataSO when the game has not
                // done so. Without it there is no element template, and the ring is not opened.
                if (Valheim.UI.RadialData.SO == null)
                {
                    var data = Resources.FindObjectsOfTypeAll<Valheim.UI.RadialDataSO>();
                    if (data.Length > 0)
                    {
                        Valheim.UI.RadialData.Init(data[0]);
                    }
                }
                if (Valheim.UI.RadialData.SO == null)
                {
                    return false;
                }

                // RustRing.Restore runs before stale state is cleared and the ring is shown.
                RustRing.Restore();
                ClearStale(radial);
                radial.CanOpen = true;
                if (!radial.gameObject.activeSelf)
                {
                    radial.gameObject.SetActive(true);
                }

                ForcePlaceMode = true;
                radial.Open(new NativeRadial(title, sprite, items), null);
                // When the first Open leaves the ring inactive, CanOpen is raised again and one
                // more attempt is made with a fresh config.
                if (!radial.Active)
                {
                    radial.CanOpen = true;
                    radial.Open(new NativeRadial(title, sprite, items), null);
                }
                ForcePlaceMode = false;

                if (!radial.Active)
                {
                    var player = Player.m_localPlayer;
                    // The warning lists the states that can keep the ring from opening.
                    Plugin.Log.LogWarning("Native radial (" + title + ") did not open: self=" + radial.gameObject.activeSelf +
                        " place=" + (player != null && player.InPlaceMode()) +
                        " repair=" + (player != null && player.InRepairMode()) +
                        " canOpen=" + radial.CanOpen +
                        " config=" + (radial.CurrentConfig != null) +
                        " elems=" + (radial.m_elements != null ? radial.m_elements.Count : -1));
                    return false;
                }

                // Callbacks are set only after the ring is active; RustRing.Attach receives the
                // same items, title and sprite.
                Configure(radial, holding);
                RustRing.Attach(radial, items, title, sprite);
                return true;
            }
            catch (System.Exception e)
            {
                // Cleared here too, so a failed open cannot leave the place-mode override on.
                ForcePlaceMode = false;
                Plugin.Log.LogWarning("Native radial failed, opening the window instead: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Two sequential ints, the layout of the Win32 POINT that ClientToScreen fills in place.
        /// </summary>
        struct NativePoint
        {
            public int X;
            public int Y;
        }
    }

    // Lets the ring open in place mode, only while it is being opened for us.
    [HarmonyPatch(typeof(Valheim.UI.RadialBase), "get_InRadialBlockingPlaceMode")]
    static class RadialPlaceModePatch
    {
        static void Postfix(ref bool __result)
        {
            // Outside ForcePlaceMode, the game's own answer is kept.
            __result = NativeRadial.ForcePlaceMode ? false : __result;
        }
    }

    // While one of our own menus or rings is up, the game's radial input is
    // skipped; so is R while a pipe is being placed.
    [HarmonyPatch(typeof(Player), "HandleRadialInput")]
    static class OwnRadialGuardPatch
    {
        static bool Prefix()
        {
            // Returning false skips the game's radial handling while any of these menus, the
            // colour wheel or a ring is up. While a pipe is being placed, holding R also skips it;
            // otherwise the original runs.
            if (MachineMenu.Busy || ConveyorMenu.Pending || PipeColors.WheelOpen || NativeRadial.Active)
            {
                return false;
            }
            return !SocketPreview.PipeActive || !Input.GetKey(KeyCode.R);
        }
    }
}
