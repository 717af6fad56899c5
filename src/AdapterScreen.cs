/*
 * Each adapter keeps a small readout that checks the main camera's distance every half second,
 * hides its panel when the camera is far, and otherwise builds the panel once, turns it upright,
 * finds the linked container and tallies its inventory. Refresh fills entries, used, capacity and
 * signature, and Update reads them each frame. Update picks the stack to show from the clock and
 * calls Draw only when that index or the fingerprint changes. Draw writes to the quads, materials
 * and text that Build creates, so nothing draws until Build has succeeded.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace RalroNix
{
    // A small LED readout on an adapter, showing the container the adapter is linked to.
    // A thin capacity bar across the bottom always shows. Above it the container's
    // stacks appear one at a time, biggest first, each as its item icon and a count.
    //
    // Cost is bounded on purpose: at most MaxKinds stacks are kept and cycled rather
    // than laid out. The inventory fingerprint is checked only while the screen is on,
    // meshes and materials are built once, and nothing draws while the screen is
    // switched off.
    internal class AdapterScreen : MonoBehaviour
    {
        // How long each stack shows before moving to the next.
        internal static float CycleSeconds = 2.5f;

        /// <summary>
        /// Interval between distance checks and inventory recounts; Update still recomputes the
        /// cycle index every frame.
        /// </summary>
        private const float RefreshSeconds = 0.5f;
        /// <summary>
        /// Compared squared against the camera offset, so the readout shows within 12 units (144
        /// squared).
        /// </summary>
        private const float ShowDistance = 12f;
        /// <summary>
        /// Caps the number of kept entries and sets the number of dot quads; Draw indexes dots for
        /// every i below MaxKinds, so the two must stay equal.
        /// </summary>
        private const int MaxKinds = 8;

        /// <summary>
        /// Local height of the pivot above the adapter's origin.
        /// </summary>
        private const float ScreenY = 0.195f;
        private const float BarWidth = 0.15f;
        /// <summary>
        /// The bar is centred on the panel's x axis, so its left edge sits at -BarWidth/2 = -0.075,
        /// where Draw anchors the fill.
        /// </summary>
        private const float BarY = -0.074f;

        /// <summary>
        /// When false, Refresh treats the camera as far away, so the face hides on the next
        /// refresh.
        /// </summary>
        internal static bool Enabled = true;

        private static readonly Color TextColor = new Color(0.65f, 1f, 0.7f, 1f);
        private static readonly Color DimColor = new Color(0.4f, 0.55f, 0.42f, 1f);
        /// <summary>
        /// Draw picks the fill colour: green below 85% full, amber from 85%, red once used reaches
        /// capacity.
        /// </summary>
        private static readonly Color BarGreen = new Color(0.3f, 0.85f, 0.35f, 1f);
        private static readonly Color BarAmber = new Color(1f, 0.7f, 0.1f, 1f);
        private static readonly Color BarRed = new Color(1f, 0.2f, 0.12f, 1f);

        /// <summary>
        /// One entry per item name, filled, sorted and trimmed by Collect and indexed by Draw.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Every material made for this panel, including the text's font material; OnDestroy
        /// destroys them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();

        private ZNetView view;
        private Container container;
        private float nextResolve;
        private float nextRefresh;
        /// <summary>
        /// int.MinValue marks "no container"; Update compares it with shownSignature to know when
        /// to redraw.
        /// </summary>
        private int signature = int.MinValue;
        private bool built;

        private Transform pivot;
        private Transform face;
        private Material iconMaterial;
        private Mesh iconMesh;
        private GameObject iconObject;
        private TextMeshPro text;
        private Transform barFill;
        private Material barMaterial;
        private Transform[] dots;
        private Material[] dotMaterials;
        /// <summary>
        /// -2 matches neither a real index nor -1 (empty), so the first Update after a build or
        /// reactivation always draws.
        /// </summary>
        private int shownIndex = -2;
        private int shownSignature = int.MinValue;
        private int used;
        private int capacity;
        /// <summary>
        /// -1 is none of the four quarter turns PickYaw returns, so the first refresh always sets
        /// the rotation.
        /// </summary>
        private float yaw = -1f;

        private void Awake()
        {
            // Update does nothing while this is missing or invalid.
            view = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            // These materials and the icon mesh were created at runtime by Build, so they are
            // destroyed here with the component.
            foreach (Material material in materials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            if (iconMesh != null)
            {
                Destroy(iconMesh);
            }
        }

        private void Update()
        {
            if (view == null || !view.IsValid())
            {
                return;
            }

            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + RefreshSeconds;
                Refresh();
            }

            // Hidden or unbuilt screens skip Draw entirely, and Draw relies on the objects Build
            // makes.
            if (!built || face == null || !face.gameObject.activeSelf)
            {
                return;
            }

            // All screens index from the same clock. For example, with 2.5 s per stack, three
            // entries and Time.time 12: 12/2.5 = 4.8, truncated to 4, and 4 % 3 = 1, so the second
            // entry shows. With no entries the index is -1, which draws EMPTY.
            int index = entries.Count == 0 ? -1 : (int)(Time.time / CycleSeconds) % entries.Count;
            // Redraws only when the stack to show or the tallied inventory has changed.
            if (index != shownIndex || signature != shownSignature)
            {
                shownIndex = index;
                shownSignature = signature;
                Draw(index);
            }
        }

        // Distance first: every adapter in the base runs this, and the player is almost
        // never near any of them.
        private void Refresh()
        {
            Camera camera = Camera.main;
            // The square-distance test runs before any inventory work, so far screens cost one
            // subtraction per refresh.
            bool near = Enabled && camera != null
                        && (camera.transform.position - transform.position).sqrMagnitude
                            < ShowDistance * ShowDistance;
            if (!near)
            {
                // Hiding the face also stops Update from drawing, because Update checks
                // activeSelf.
                if (face != null && face.gameObject.activeSelf)
                {
                    face.gameObject.SetActive(false);
                }
                return;
            }

            // A failed Build leaves built false, so it is retried on each later refresh until the
            // inventory GUI and shader exist.
            if (!built && !Build())
            {
                return;
            }

            // While hidden, Update skipped drawing, so resetting shownIndex forces a fresh Draw
            // even if the index and signature are unchanged.
            if (!face.gameObject.activeSelf)
            {
                face.gameObject.SetActive(true);
                shownIndex = -2;
            }

            // Only writes the rotation when the chosen quarter turn changes.
            float target = PickYaw();
            if (!Mathf.Approximately(target, yaw))
            {
                yaw = target;
                pivot.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }

            // Lookups are throttled to once every 5 seconds while unresolved; a found container is
            // kept until Unity reports it destroyed.
            if (container == null && Time.time >= nextResolve)
            {
                nextResolve = Time.time + 5f;
                container = FindContainer();
            }
            // With no container, entries are cleared so Draw shows EMPTY with the bar at its
            // minimum width; capacity keeps its last value.
            if (container == null)
            {
                entries.Clear();
                used = 0;
                signature = int.MinValue;
                return;
            }

            Collect();
        }

        private Container FindContainer()
        {
            // The adapter's linked host is looked up from its own ZDO; no link or no scene means
            // no container.
            ZDO host = AdapterLink.Host(view.GetZDO());
            if (host == null || ZNetScene.instance == null)
            {
                return null;
            }

            // Null when the host object is not loaded nearby.
            ZNetView instance = ZNetScene.instance.FindInstance(host);
            if (instance == null)
            {
                return null;
            }
            Container container = instance.GetComponent<Container>();
            // Accepts a Container on the host's root or on any of its children.
            return container != null ? container : instance.GetComponentInChildren<Container>();
        }

        private void Collect()
        {
            // A missing inventory keeps the previous tally and signature unchanged.
            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            entries.Clear();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // used counts occupied slots, not items; capacity is the grid size, floored at 1 so
            // Draw never divides by zero. For example, 12 stacks in an 8×4 grid gives 12 of 32.
            used = items.Count;
            capacity = Mathf.Max(1, inventory.GetWidth() * inventory.GetHeight());

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null)
                {
                    continue;
                }
                // Stacks with the same m_name are merged into one entry; the icon comes from the
                // first stack seen.
                Entry entry = null;
                foreach (Entry candidate in entries)
                {
                    if (candidate.Key == item.m_shared.m_name)
                    {
                        entry = candidate;
                        break;
                    }
                }
                if (entry == null)
                {
                    entry = new Entry { Key = item.m_shared.m_name, Icon = item.GetIcon() };
                    entries.Add(entry);
                }
                entry.Count += item.m_stack;
            }

            // Biggest first, ties by name so the cycle order does not flicker between runs.
            entries.Sort(delegate (Entry a, Entry b)
            {
                // Counts descend; equal counts fall back to ordinal name order. For example,
                // counts 50, 50 and 20 keep the two 50s in name order, ahead of the 20.
                return b.Count != a.Count ? b.Count.CompareTo(a.Count)
                                          : string.CompareOrdinal(a.Key, b.Key);
            });
            // Trimming after the sort keeps the eight largest totals.
            if (entries.Count > MaxKinds)
            {
                entries.RemoveRange(MaxKinds, entries.Count - MaxKinds);
            }

            // A rolling ×31 hash over used, capacity and each kept entry's name and count.
            // Overflow wraps, so the exact value is meaningless; only a change matters. Stacks
            // trimmed past MaxKinds affect it only through used.
            int fingerprint = used * 31 + capacity;
            foreach (Entry entry in entries)
            {
                fingerprint = fingerprint * 31 + entry.Key.GetHashCode();
                fingerprint = fingerprint * 31 + entry.Count;
            }
            signature = fingerprint;
        }

        // The quarter turn whose forward points most nearly up, so the readout stays
        // upright on a wall-mounted adapter. Up-facing adapters never spin.
        private float PickYaw()
        {
            // An |up.y| of at least 0.8 means the adapter lies roughly flat, facing up or down.
            if (Mathf.Abs(transform.up.y) >= 0.8f)
            {
                return 0f;
            }

            float best = 0f;
            float bestDot = -2f;
            // Tries 0, 90, 180 and 270 degrees about local Y and keeps the one whose world forward
            // has the largest upward component; ties keep the earlier angle because the test is
            // strict.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * 90f;
                Vector3 facing = transform.TransformDirection(
                    Quaternion.Euler(0f, angle, 0f) * Vector3.forward);
                float upward = Vector3.Dot(facing, Vector3.up);
                if (upward > bestDot)
                {
                    bestDot = upward;
                    best = angle;
                }
            }
            return best;
        }

        // TextMeshPro takes its font from the game's own container label, and its
        // material draws on a later render queue than the panel quads.
        private bool Build()
        {
            // Without the game's inventory GUI there is no font to copy, so Build fails and is
            // retried later.
            TMP_Text template = InventoryGui.instance != null
                ? InventoryGui.instance.m_containerName : null;
            Shader shader = Shader.Find("Sprites/Default");
            if (template == null || shader == null)
            {
                return false;
            }

            // The pivot carries the yaw from PickYaw. The face beneath it is tilted 90° about X,
            // so the panel's local up runs along the pivot's forward and its quads face along the
            // adapter's up.
            GameObject pivotObject = new GameObject("DRAROVIO_ScreenPivot");
            pivotObject.layer = gameObject.layer;
            pivot = pivotObject.transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = new Vector3(0f, ScreenY, 0f);

            GameObject faceObject = new GameObject("DRAROVIO_ScreenFace");
            faceObject.layer = gameObject.layer;
            face = faceObject.transform;
            face.SetParent(pivot, false);
            face.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // Both the negative z offsets and the render queues increase layer by layer, from
            // border to glass, bar, dots and icon, so each layer sits in front of the one before
            // it.
            Quad("border", shader, new Vector2(0f, 0f), new Vector2(0.18f, 0.18f),
                 new Color(0.55f, 0.4f, 0.15f, 1f), -0.0002f, 3000);
            Quad("glass", shader, new Vector2(0f, 0f), new Vector2(0.17f, 0.17f),
                 new Color(0.03f, 0.05f, 0.04f, 1f), -0.0004f, 3001);
            Quad("bar back", shader, new Vector2(0f, BarY), new Vector2(BarWidth, 0.012f),
                 new Color(0.12f, 0.14f, 0.12f, 1f), -0.0006f, 3002);
            GameObject fill = Quad("bar fill", shader, new Vector2(0f, BarY),
                                   new Vector2(BarWidth, 0.012f), BarGreen, -0.0008f, 3003);
            barFill = fill.transform;
            barMaterial = fill.GetComponent<Renderer>().sharedMaterial;

            // One dot per possible entry; Draw enables and places only those in use.
            dots = new Transform[MaxKinds];
            dotMaterials = new Material[MaxKinds];
            for (int i = 0; i < MaxKinds; i++)
            {
                GameObject dot = Quad("dot " + i, shader, new Vector2(0f, 0.07f),
                                      new Vector2(0.01f, 0.01f), DimColor, -0.001f, 3004);
                dots[i] = dot.transform;
                dotMaterials[i] = dot.GetComponent<Renderer>().sharedMaterial;
                dot.SetActive(false);
            }

            // The icon sits above the panel centre and the count text below it.
            iconObject = Quad("icon", shader, new Vector2(0f, 0.032f), new Vector2(0.08f, 0.08f),
                              new Color(0.85f, 1f, 0.88f, 1f), -0.0012f, 3005);
            iconMaterial = iconObject.GetComponent<Renderer>().sharedMaterial;

            // The icon gets its own mesh copy so its UVs can be pointed at the sprite's rect.
            MeshFilter iconFilter = iconObject.GetComponent<MeshFilter>();
            iconMesh = Object.Instantiate(iconFilter.sharedMesh);
            iconFilter.sharedMesh = iconMesh;
            iconObject.SetActive(false);

            GameObject textObject = new GameObject("DRAROVIO_ScreenText");
            textObject.SetActive(false);
            textObject.layer = gameObject.layer;
            textObject.transform.SetParent(face, false);
            textObject.transform.localPosition = new Vector3(0f, -0.034f, -0.0014f);

            text = textObject.AddComponent<TextMeshPro>();
            text.font = template.font;
            text.fontSize = 36f;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            // A wide, unwrapped rect lets the text keep its natural size; SetText then scales it
            // to fit.
            text.rectTransform.sizeDelta = new Vector2(10f, 2f);
            text.color = TextColor;
            text.text = "";
            textObject.SetActive(true);

            // The font material is registered in materials so OnDestroy frees it, and its queue of
            // 3100 sits above every quad's queue (3000 to 3005).
            Material textMaterial = text.fontMaterial;
            if (textMaterial != null)
            {
                textMaterial.renderQueue = 3100;
                materials.Add(textMaterial);
            }

            // Set only after every object exists, since Update and Draw use them all without null
            // checks.
            built = true;
            return true;
        }

        // An unlit, no-shadow quad without a collider, on its own render queue so the
        // panel layers draw in order.
        private GameObject Quad(string name, Shader shader, Vector2 position, Vector2 size,
                                Color color, float z, int queue)
        {
            // Each quad is parented to face, so face must exist before the first Quad call.
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            Collider collider = quad.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }
            quad.layer = gameObject.layer;
            quad.transform.SetParent(face, false);
            quad.transform.localPosition = new Vector3(position.x, position.y, z);
            quad.transform.localScale = new Vector3(size.x, size.y, 1f);

            Renderer renderer = quad.GetComponent<Renderer>();
            Material material = new Material(shader);
            material.color = color;
            material.renderQueue = queue;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            materials.Add(material);
            return quad;
        }

        private void Draw(int index)
        {
            // For example, 24 of 32 slots gives a fill of 0.75 and a width of 0.1125, centred at
            // -0.075 + 0.05625 = -0.01875, in green; 28 of 32 (0.875) is amber, and 32 of 32 is
            // red.
            float fill = Mathf.Clamp01((float)used / Mathf.Max(1, capacity));
            // The minimum width keeps a sliver visible when the container is empty.
            float width = Mathf.Max(0.002f, BarWidth * fill);
            barFill.localScale = new Vector3(width, 0.012f, 1f);
            barFill.localPosition = new Vector3(-BarWidth * 0.5f + width * 0.5f, BarY, -0.0008f);
            barMaterial.color = used >= capacity ? BarRed : fill >= 0.85f ? BarAmber : BarGreen;

            int count = entries.Count;
            for (int i = 0; i < MaxKinds; i++)
            {
                // Dots appear only when there are at least two entries and are centred on the
                // panel. For example, three entries sit at x = -0.018, 0 and 0.018, with the shown
                // one lit.
                bool shown = count > 1 && i < count;
                dots[i].gameObject.SetActive(shown);
                if (shown)
                {
                    float spacing = 0.018f;
                    dots[i].localPosition = new Vector3((i - (count - 1) * 0.5f) * spacing, 0.07f, -0.001f);
                    dotMaterials[i].color = i == index ? TextColor : new Color(0.2f, 0.28f, 0.2f, 1f);
                }
            }

            // An index of -1 means there are no entries.
            if (index < 0)
            {
                iconObject.SetActive(false);
                SetText("EMPTY", DimColor, 0.05f);
                return;
            }

            Entry entry = entries[index];
            Sprite icon = entry.Icon;
            // Icons can be packed into a larger texture, so UVs are mapped from textureRect. For
            // example, a 64-pixel rect at x 64 in a 256-wide texture spans u 0.25 to 0.5.
            if (icon != null && icon.texture != null)
            {
                Texture2D texture = icon.texture;
                Rect rect = icon.textureRect;
                iconMaterial.mainTexture = texture;
                float left = rect.x / texture.width;
                float bottom = rect.y / texture.height;
                float right = (rect.x + rect.width) / texture.width;
                float top = (rect.y + rect.height) / texture.height;
                iconMesh.uv = new Vector2[]
                {
                    new Vector2(left, bottom), new Vector2(right, bottom),
                    new Vector2(left, top), new Vector2(right, top)
                };
                iconObject.SetActive(true);
            }
            else
            {
                iconObject.SetActive(false);
            }

            // Invariant N0 formatting groups digits with commas, so 1234 shows as "1,234".
            SetText(entry.Count.ToString("N0", CultureInfo.InvariantCulture), TextColor, 0.08f);
        }

        // Scale to fit the panel instead of guessing the font's metrics.
        private void SetText(string value, Color color, float height)
        {
            text.text = value;
            text.color = color;
            // The text's preferred size at its current font size is used to fit it inside 0.165
            // wide, just under the 0.17 glass, and the given height. The smaller ratio wins, so
            // long counts shrink to fit the width.
            Vector2 natural = text.GetPreferredValues(value);
            // Guards against dividing by zero when the text measures nothing.
            if (natural.x <= 0f || natural.y <= 0f)
            {
                return;
            }
            float scale = Mathf.Min(0.165f / natural.x, height / natural.y);
            text.transform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// One item name's total stack count, with the icon taken from its first stack.
        /// </summary>
        private sealed class Entry
        {
            public string Key;
            public Sprite Icon;
            public int Count;
        }
    }
}
