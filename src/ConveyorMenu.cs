using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalroNix
{
    // Holding the use key on a conveyor opens a radial menu with two entries:
    // switch the belt on/off, and open its item filter window. The choice is
    // made by hovering.
    //
    // A single press has to stay a single press: press and release is the
    // switch toggle, and a hold opens the menu once the hold time has passed.
    internal static class ConveyorMenu
    {
        /// <summary>
        /// Releasing before this many seconds counts as a press and toggles the belt. Holding past
        /// it opens the menu instead.
        /// </summary>
        private const float HoldSeconds = 0.35f;

        private static Piece pending;
        private static float started;
        private static bool native;
        private static float nativeStarted;
        internal static bool Open;

        internal static bool Pending => pending != null;

        internal static bool Start(Piece piece, Humanoid user)
        {
            // A second Start while a press is pending is refused, so pressing Use again during a
            // hold does not restart the hold timer. Only the local player can start one, and never
            // while MachineMenu.Busy is set.
            if (pending != null || piece == null || user == null
                || user != Player.m_localPlayer || MachineMenu.Busy)
            {
                return false;
            }

            pending = piece;
            started = Time.time;
            native = false;
            Open = false;

            return true;
        }

        private static void Reset()
        {
            pending = null;
            native = false;
            Open = false;
        }

        private static bool Held()
        {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        private static bool TryNative(Piece piece)
        {
            // The labels and tint reflect the state at the moment the menu opens. The action
            // toggles whatever the state is when chosen.
            bool on = ConveyorSwitch.IsOn(piece);
            List<RadialItem> items = new List<RadialItem>();
            items.Add(new RadialItem
            {
                Name = on ? "Turn off" : "Turn on",
                Description = on
                    ? "Stop this conveyor moving items"
                    : "Start this conveyor moving items",
                Icon = ConveyorIcons.Power,
                Tint = on ? new Color(0.9f, 0.25f, 0.2f) : new Color(0.3f, 0.9f, 0.4f),
                Action = () => { ConveyorSwitch.Toggle(piece); return true; }
            });
            items.Add(new RadialItem
            {
                Name = "Change item filters",
                Description = "Specify which items can pass through this conveyor",
                Icon = ConveyorIcons.Gear,
                GoldIcon = true,
                Action = () => { ConveyorFilterWindow.Open(piece); return true; }
            });
            // Held is passed as a delegate, so the key state is read again each time it is called.
            return NativeRadial.Open("Conveyor", ConveyorIcons.Gear, items, Held);
        }

        internal static void Tick()
        {
            if (pending == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Walking more than 6 units from the belt during a hold drops the pending press
            // without toggling anything.
            if (player == null
                || Vector3.Distance(player.transform.position,
                       pending.transform.position) > 6f)
            {
                Reset();
                return;
            }

            // Once the native menu is up, the later release of the use key must not fall through
            // to the single-press toggle below, so every tick returns here until the menu has
            // closed.
            if (native)
            {
                // The menu has closed, and not in the same moment it opened.
                if (!NativeRadial.Active && Time.time - nativeStarted > 0.25f)
                {
                    Reset();
                }
                return;
            }

            if (Held())
            {
                if (Time.time - started >= HoldSeconds)
                {
                    if (TryNative(pending))
                    {
                        native = true;
                        Open = true;
                        nativeStarted = Time.time;
                        return;
                    }
                    // Copied before Reset, because Reset clears pending. If the native menu cannot
                    // open, the hold goes straight to the filter window.
                    Piece conveyor = pending;
                    Reset();
                    ConveyorFilterWindow.Open(conveyor);
                }
                return;
            }

            // Released without the menu opening: one press, which is the old use.
            Piece belt = pending;
            Reset();
            // Shift toggles the circuit instead of the belt alone.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                ConveyorSwitch.ToggleCircuit(belt);
            }
            else
            {
                ConveyorSwitch.Toggle(belt);
            }
        }
    }

    // The hold is ticked from the local player's update. While the menu is
    // open the game treats a text input as visible, and the player takes no
    // input.
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    internal static class ConveyorMenuTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Player.Update runs for every player object, so without this check Tick would run
            // once per player each frame.
            if (__instance == Player.m_localPlayer)
            {
                ConveyorMenu.Tick();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class ConveyorMenuCursorPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ConveyorMenu.Open)
            {
                __result = true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class ConveyorMenuInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ConveyorMenu.Open)
            {
                __result = false;
            }
        }
    }

    // Tiny lamp on the conveyor, so on or off can be read without clicking:
    // green on, red off, amber while it is on but held back.
    internal class ConveyorLight : MonoBehaviour
    {
        private static readonly Color OnColor = new Color(0.25f, 1f, 0.35f, 1f);
        private static readonly Color OffColor = new Color(1f, 0.15f, 0.1f, 1f);
        // Switched on, but not running freely.
        private static readonly Color WaitColor = new Color(1f, 0.7f, 0.1f, 1f);

        private ZNetView view;
        private Material material;
        /// <summary>
        /// Starts at -1, which is never a wanted value, so the first check always sets a colour.
        /// The values are 0 off, 1 on and 2 waiting.
        /// </summary>
        private int state = -1;
        private float next;

        private void Awake()
        {
            view = GetComponent<ZNetView>();

            // Build the ring menu's textures ahead of its first use.
            RustRing.Prebuild();

            // Plain cube without a collider, parented to the conveyor.
            GameObject lamp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lamp.name = "DRAROVIO_Light";
            // The collider is removed so the lamp does not catch hits or raycasts aimed at the
            // conveyor.
            Collider own = lamp.GetComponent<Collider>();
            if (own != null)
            {
                UnityEngine.Object.Destroy(own);
            }
            lamp.layer = gameObject.layer;
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = new Vector3(-0.045f, 0.2445f, -0.105f);
            lamp.transform.localScale = new Vector3(0.026f, 0.008f, 0.026f);

            Shader shader = Shader.Find("Sprites/Default");
            Renderer renderer = lamp.GetComponent<Renderer>();
            // Without the shader, material stays null and Update never colours the lamp.
            if (shader != null)
            {
                material = new Material(shader);
                // Assigned as shared, so no extra copy is made. This component owns the material
                // and destroys it in OnDestroy.
                renderer.sharedMaterial = material;
            }
        }

        private void OnDestroy()
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }

        private void Update()
        {
            if (material == null || Time.time < next)
            {
                return;
            }
            // Status is polled four times a second, not every frame.
            next = Time.time + 0.25f;

            int wanted;
            if (view == null || !view.IsValid())
            {
                // With no valid net view, the lamp shows the default start state.
                wanted = ConveyorSwitch.StartOff ? 0 : 1;
            }
            else if (!ConveyorSwitch.IsOn(view.GetZDO()))
            {
                wanted = 0;
            }
            else
            {
                // Switched on: green when its status says it runs, amber otherwise.
                int status = ConveyorSwitch.StatusOf(view.GetZDO());
                wanted = status == ConveyorSwitch.StatusMoving ? 1 : 2;
            }
            if (wanted == state)
            {
                return;
            }
            state = wanted;
            material.color = wanted == 1 ? OnColor
                : wanted == 0 ? OffColor : WaitColor;
        }
    }

    // Restyles the game's radial menu: our own wedges, centre disc, icons and
    // texts are laid over it, and the game's own graphics are hidden while it
    // is open.
    internal static class RustRing
    {
        internal static readonly Color Glass = new Color(0.09f, 0.09f, 0.09f, 0.55f);
        internal static readonly Color GlassHover = new Color(0.82f, 0.57f, 0.22f, 0.55f);
        internal static readonly Color Edge = new Color(0.85f, 0.65f, 0.27f, 0.85f);
        internal static readonly Color EdgeHover = new Color(1f, 0.82f, 0.35f, 1f);
        internal static readonly Color DiscFill = new Color(0.08f, 0.08f, 0.08f, 0.6f);
        internal static readonly Color DiscEdge = new Color(0.85f, 0.65f, 0.27f, 0.6f);
        /// <summary>
        /// The colour worn by icons marked gold.
        /// </summary>
        internal static readonly Color Gold = new Color(0.95f, 0.68f, 0.28f, 1f);
        internal static readonly Color GoldHover = new Color(1f, 0.92f, 0.65f, 1f);
        internal static readonly Color Cream = new Color(0.96f, 0.93f, 0.88f, 1f);

        private sealed class Wedge
        {
            public Sprite Fill;
            public Sprite Edge;
        }

        private static readonly Dictionary<int, Wedge> wedges = new Dictionary<int, Wedge>();
        /// <summary>
        /// Must be at least twice OuterRadius (2 x 380 = 760) or the wedge tips are clipped. Each
        /// sprite costs 768 x 768 = 589,824 alpha evaluations, so built sprites are cached.
        /// </summary>
        private const int TextureSize = 768;
        private const float OuterRadius = 380f;
        /// <summary>
        /// Sits 12 pixels outside DiscRadius (262 - 250), leaving a gap between the disc and the
        /// wedges.
        /// </summary>
        private const float InnerRadius = 262f;
        private const float DiscRadius = 250f;
        private const float DeadZone = 40f;
        private const float EdgeWidth = 3.5f;

        private static Sprite discFill;
        private static Sprite discEdge;
        private static GameObject root;
        private static readonly List<Graphic> hidden = new List<Graphic>();

        internal static void Prebuild()
        {
            // Only the 2- and 8-wedge sprites are built ahead. Any other count is built on its
            // first Attach.
            GetWedge(2);
            GetWedge(8);
            EnsureDisc();
        }

        internal static void Restore()
        {
            foreach (Graphic graphic in hidden)
            {
                if (graphic != null)
                {
                    graphic.enabled = true;
                }
            }
            hidden.Clear();

            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
        }

        internal static bool IsCurrent(GameObject ring)
        {
            return ring == root;
        }

        // One pixel of antialiasing on every edge.
        private static float Soft(float value)
        {
            // The value is a distance in pixels: -0.5 maps to 0, +0.5 maps to 1, and a pixel on
            // the edge itself maps to 0.5.
            return Mathf.Clamp01(value + 0.5f);
        }

        // White with the shape in the alpha channel, so the image's colour tints
        // it and the same texture serves the fill, the border and the disc.
        private static Sprite Make(Func<float, float, float> alphaAt)
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize,
                TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            // With 768 pixels the centre falls between pixels at 383.5, so the shape is symmetric.
            float centre = (TextureSize - 1) * 0.5f;
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float alpha = alphaAt(x - centre, y - centre);
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture,
                new Rect(0f, 0f, TextureSize, TextureSize), new Vector2(0.5f, 0.5f), 1f);
        }

        // Distance from each edge, so the same routine gives the fill and a
        // ring inside it - the two can never disagree by a pixel.
        private static float WedgeInside(float dx, float dy, float half)
        {
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // The angle from straight up, folded to 0..pi, so one test covers both sides of the
            // wedge.
            float angle = Mathf.Abs(Mathf.DeltaAngle(0f, Mathf.Atan2(dx, dy) * Mathf.Rad2Deg))
                * Mathf.Deg2Rad;

            // Distance to the straight sides, measured square to them.
            float chord = distance * Mathf.Sin(half - angle);
            float border = 3f;

            // A signed distance in pixels: positive inside the wedge, negative outside. Each
            // straight side is pulled in by 3, so neighbouring wedges leave about a 6 pixel gap
            // between them.
            return Mathf.Min(Mathf.Min(distance - InnerRadius, OuterRadius - distance),
                chord - border);
        }

        // One fill and one border sprite per wedge count, centred on straight
        // up and built once.
        private static Wedge GetWedge(int count)
        {
            Wedge wedge;
            if (wedges.TryGetValue(count, out wedge))
            {
                return wedge;
            }

            // Half the wedge's angular width: 8 wedges give pi/8, so each wedge spans 45 degrees.
            float half = Mathf.PI / count;
            wedge = new Wedge
            {
                Fill = Make((dx, dy) => Soft(WedgeInside(dx, dy, half))),
                Edge = Make((dx, dy) => Soft(WedgeInside(dx, dy, half))
                    - Soft(WedgeInside(dx, dy, half) - EdgeWidth))
            };
            wedges[count] = wedge;
            return wedge;
        }

        // The centre disc and its border.
        private static void EnsureDisc()
        {
            if (discFill != null)
            {
                return;
            }
            discFill = Make((dx, dy) => Soft(DiscRadius - Mathf.Sqrt(dx * dx + dy * dy)));
            discEdge = Make((dx, dy) =>
            {
                float inset = DiscRadius - Mathf.Sqrt(dx * dx + dy * dy);
                return Soft(inset) - Soft(inset - EdgeWidth);
            });
        }

        internal static Image MakeImage(string name, Transform parent, Sprite sprite,
            Vector2 size, Vector2 position, Color color)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            Image image = gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // An image with no sprite stays disabled rather than drawing a white box.
            image.enabled = sprite != null;
            // The overlay never takes mouse hits away from the game's radial underneath.
            image.raycastTarget = false;
            return image;
        }

        private static TextMeshProUGUI MakeText(string name, Transform parent,
            Vector2 position, Vector2 size, float fontSize, Color color)
        {
            // Built inactive, so the font is taken from the game's own label
            // before the text first shows.
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.SetActive(false);
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
            TMP_Text source = InventoryGui.instance != null
                ? InventoryGui.instance.m_containerName : null;
            if (source != null)
            {
                text.font = source.font;
                text.fontSharedMaterial = source.fontSharedMaterial;
            }
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            text.raycastTarget = false;
            gameObject.SetActive(true);
            return text;
        }

        // Two wedges sit on the diagonals; any other count starts at straight up.
        internal static float BaseAngle(int count)
        {
            // For two entries, the wedges centre on 45 and 225 degrees. HoverIndex uses the same
            // offset.
            return count == 2 ? 45f : 0f;
        }

        // Lays the ring over the game's radial, points the game's selection at
        // the hovered wedge and hides the game's own graphics. Anything that
        // goes wrong leaves the game's own look in place.
        internal static void Attach(Valheim.UI.RadialBase radial, List<RadialItem> items,
            string title, Sprite titleIcon)
        {
            int count = items != null ? items.Count : 0;
            // Outside 2..12 entries the game's own look is left untouched.
            if (count < 2 || count > 12)
            {
                return;
            }

            try
            {
                // Removes any earlier ring and re-enables what it hid before a new one is built.
                Restore();
                Wedge wedge = GetWedge(count);
                EnsureDisc();

                Transform parent = radial.m_elementContainer != null
                    ? radial.m_elementContainer : radial.transform;
                root = new GameObject("DRAROVIO_Ring", typeof(RectTransform));
                RectTransform rect = root.GetComponent<RectTransform>();
                rect.SetParent(parent, false);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = Vector2.zero;
                // Drawn after the game's own elements, so it sits on top of them.
                rect.SetAsLastSibling();

                RustRingDriver driver = root.AddComponent<RustRingDriver>();
                driver.Radial = radial;
                driver.Items = items;
                driver.Title = title;
                driver.TitleIcon = titleIcon;

                float step = 360f / count;
                float start = BaseAngle(count);
                Vector2 size = new Vector2(TextureSize, TextureSize);
                // Midway between InnerRadius and OuterRadius: (262 + 380) / 2 = 321.
                float iconRadius = 321f;
                float iconSize = count == 2 ? 104f : 88f;

                for (int i = 0; i < count; i++)
                {
                    float angle = start + i * step;
                    // Negative because Unity's z rotation runs counter-clockwise, while wedge
                    // angles run clockwise, matching the sin/cos placement of the icons.
                    Quaternion rotation = Quaternion.Euler(0f, 0f, -angle);
                    Image fill = MakeImage("DRAROVIO_Fill" + i, root.transform, wedge.Fill,
                        size, Vector2.zero, Glass);
                    fill.rectTransform.localRotation = rotation;
                    Image edge = MakeImage("DRAROVIO_Edge" + i, root.transform, wedge.Edge,
                        size, Vector2.zero, Edge);
                    edge.rectTransform.localRotation = rotation;
                    driver.Fills.Add(fill);
                    driver.Edges.Add(edge);
                }

                // The disc is added after the wedges, so it is drawn above them.
                MakeImage("DRAROVIO_DiscFill", root.transform, discFill, size, Vector2.zero, DiscFill);
                MakeImage("DRAROVIO_DiscEdge", root.transform, discEdge, size, Vector2.zero, DiscEdge);

                for (int i = 0; i < count; i++)
                {
                    float angle = (start + i * step) * Mathf.Deg2Rad;
                    Vector2 position = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * iconRadius;
                    driver.Icons.Add(MakeImage("DRAROVIO_Icon" + i, root.transform, items[i].Icon,
                        new Vector2(iconSize, iconSize), position,
                        RustRingDriver.IconColor(items[i], false)));
                }

                driver.CenterIcon = MakeImage("DRAROVIO_CenterIcon", root.transform, titleIcon,
                    new Vector2(150f, 150f), new Vector2(0f, 75f), Cream);
                driver.NameText = MakeText("DRAROVIO_Name", root.transform,
                    new Vector2(0f, -45f), new Vector2(440f, 60f), 44f, Cream);
                driver.DescriptionText = MakeText("DRAROVIO_Description", root.transform,
                    new Vector2(0f, -125f), new Vector2(400f, 100f), 28f,
                    new Color(0.82f, 0.8f, 0.76f, 1f));

                // The game selects by direction; give it the direction of its own
                // element for the hovered entry, or of the wedge if none is found.
                radial.GetMouseDirection = () =>
                {
                    int hover = HoverIndex(count);
                    if (hover < 0)
                    {
                        // A zero direction inside the dead zone, so the game selects nothing
                        // there.
                        return Vector2.zero;
                    }
                    Valheim.UI.RadialMenuElement element = FindElement(radial, items[hover].Name);
                    if (element == null)
                    {
                        float angle = (start + hover * step) * Mathf.Deg2Rad;
                        return new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
                    }
                    Vector2 position = element.LocalPosition;
                    // An element at the origin has no direction to normalize, so straight up is
                    // used instead.
                    return position.sqrMagnitude < 0.0001f ? Vector2.up : position.normalized;
                };

                driver.Collect();
            }
            catch (Exception x)
            {
                Plugin.Log.LogWarning("Ring menu could not be drawn, using the game's look: " + x.Message);
                // Removes whatever part of the ring was built before the failure.
                Restore();
            }
        }

        // The game's element for an entry, found by name rather than position.
        private static Valheim.UI.RadialMenuElement FindElement(Valheim.UI.RadialBase radial, string name)
        {
            if (radial.m_elements == null)
            {
                return null;
            }
            for (int i = 0; i < radial.m_elements.Count; i++)
            {
                // Only EmoteElement entries are matched. With duplicate names, the first match
                // wins.
                Valheim.UI.EmoteElement element = radial.m_elements.GetElement(i) as Valheim.UI.EmoteElement;
                if (element != null && element.Name == name)
                {
                    return element;
                }
            }
            return null;
        }

        // The wedge under the mouse, or -1 inside the dead zone at the centre.
        internal static int HoverIndex(int count)
        {
            Vector2 mouse = Input.mousePosition;
            Vector2 offset = mouse - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            if (offset.magnitude < DeadZone)
            {
                return -1;
            }
            float step = 360f / count;
            // Angles are clockwise from straight up, as in Attach. Half a step is added so each
            // wedge spans its own centre. For 8 wedges (step 45), a mouse straight right gives 90
            // + 22.5 = 112.5, which falls in wedge 2, the icon at 90 degrees.
            float angle = Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg - BaseAngle(count) + step * 0.5f;
            // The modulo keeps the index below count even when float rounding lands exactly on the
            // wrap.
            return Mathf.FloorToInt(Mathf.Repeat(angle, 360f) / step) % count;
        }

        // Disables every graphic of the game's radial that is not part of the ring,
        // remembering it so Restore can bring it back.
        internal static void Hide(Valheim.UI.RadialBase radial)
        {
            foreach (Graphic graphic in radial.GetComponentsInChildren<Graphic>(true))
            {
                // Only graphics that are currently enabled are recorded, so Restore never turns on
                // something the game had already switched off.
                if (graphic != null && graphic.enabled && root != null
                    && !graphic.transform.IsChildOf(root.transform))
                {
                    graphic.enabled = false;
                    hidden.Add(graphic);
                }
            }
        }
    }

    internal class RustRingDriver : MonoBehaviour
    {
        internal Valheim.UI.RadialBase Radial;
        internal List<RadialItem> Items;
        internal string Title;
        internal Sprite TitleIcon;
        internal List<Image> Fills = new List<Image>();
        internal List<Image> Edges = new List<Image>();
        internal List<Image> Icons = new List<Image>();
        internal Image CenterIcon;
        internal TextMeshProUGUI NameText;
        internal TextMeshProUGUI DescriptionText;

        private float born;
        private float inactiveSince = -1f;
        private int frame;

        // Gold icons wear the ring's gold, the rest their own tint.
        internal static Color IconColor(RadialItem item, bool hover)
        {
            return item.GoldIcon ? (hover ? RustRing.GoldHover : RustRing.Gold) : item.Tint;
        }

        private void Awake()
        {
            born = Time.time;
        }

        private void OnDisable()
        {
            // Past its first moments, a disabled ring gives the game its look back,
            // unless a newer ring has taken its place.
            if (Time.time - born > 0.1f && RustRing.IsCurrent(gameObject))
            {
                RustRing.Restore();
            }
        }

        internal void Collect()
        {
            if (Radial != null)
            {
                RustRing.Hide(Radial);
            }
        }

        // Every tenth frame hides any game graphic that has appeared since. Once
        // the menu has been closed for a while the ring removes itself; otherwise
        // the hovered wedge is highlighted and its name and description shown.
        private void LateUpdate()
        {
            if (Radial != null)
            {
                frame++;
                // Graphics the game adds after opening are caught within ten frames.
                if (frame % 10 == 0)
                {
                    RustRing.Hide(Radial);
                }
            }

            if (NativeRadial.Active)
            {
                inactiveSince = -1f;
            }
            else if (inactiveSince < 0f)
            {
                inactiveSince = Time.time;
            }
            else if (Time.time - inactiveSince > 1.5f && Time.time - born > 0.6f)
            {
                RustRing.Restore();
                return;
            }

            int count = Items.Count;
            int hover = RustRing.HoverIndex(count);
            for (int i = 0; i < count; i++)
            {
                bool current = i == hover;
                Fills[i].color = current ? RustRing.GlassHover : RustRing.Glass;
                Edges[i].color = current ? RustRing.EdgeHover : RustRing.Edge;
                Icons[i].color = IconColor(Items[i], current);
            }

            if (hover < 0)
            {
                CenterIcon.sprite = TitleIcon;
                CenterIcon.enabled = TitleIcon != null;
                // With nothing hovered, the title icon is shown faint at quarter alpha.
                CenterIcon.color = new Color(1f, 1f, 1f, 0.25f);
                NameText.text = Title;
                DescriptionText.text = "Move the mouse to choose";
                return;
            }

            RadialItem item = Items[hover];
            CenterIcon.sprite = item.Icon;
            CenterIcon.enabled = item.Icon != null;
            CenterIcon.color = IconColor(item, false);
            NameText.text = item.Name;
            DescriptionText.text = item.Description;
        }
    }
}
