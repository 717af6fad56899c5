/*
 * Labels the open input spots of smelter-based machines near the player while the build tool is
 * held. Draw uses immediate-mode GUI calls, so it has to run during the GUI pass. Every half
 * second it rescans pieces within 12 units, sorting them into adapter positions and smelter hosts.
 * Label entries for each host are built once and cached by instance ID. Each entry must pass
 * distance, view-cone, facing, occupancy and line-of-sight tests before it is drawn as text with a
 * drop shadow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // Names the open input spots of nearby typed machines in the world while the build tool is held.
    internal static class SpotLabels
    {
        /// <summary>
        /// Draw checks this first; false suppresses every label.
        /// </summary>
        internal static bool Enabled = true;

        private sealed class Entry
        {
            public Vector3 Center;
            public Vector3 Normal;
            public Piece Owner;
            public string Text;
        }

        /// <summary>
        /// Keyed by Unity instance ID; nothing here removes entries, so each list reflects the
        /// machine as it was when first looked up.
        /// </summary>
        private static readonly Dictionary<int, List<Entry>> built = new Dictionary<int, List<Entry>>();
        private static readonly List<Piece> nearby = new List<Piece>();
        private static readonly List<Vector3> adapters = new List<Vector3>();
        private static float nextScan;
        private static GUIStyle style;

        private static string ItemName(ItemDrop item)
        {
            return item != null ? ConveyorFilterWindow.Localize(item.m_itemData.m_shared.m_name) : null;
        }

        /// <summary>
        /// A fuel spot takes the fuel item's localized name. An ore spot takes the source item of
        /// the only conversion, or "Ore" when there are none or several. A spot whose name comes
        /// out null or empty gets no label, and an untyped piece caches an empty list, so it is not
        /// tested again.
        /// </summary>
        private static List<Entry> EntriesOf(Piece piece)
        {
            List<Entry> cached;
            if (built.TryGetValue(piece.GetInstanceID(), out cached))
            {
                return cached;
            }
            List<Entry> entries = new List<Entry>();
            Smelter smelter;
            List<SocketPreview.Spot> inputs;
            if (AdapterRole.Typed(piece, out smelter, out inputs))
            {
                foreach (SocketPreview.Spot spot in inputs)
                {
                    string name;
                    if (AdapterRole.OfSpot(smelter, spot) == AdapterRole.Fuel)
                    {
                        name = ItemName(smelter.m_fuelItem);
                    }
                    else
                    {
                        // A smelter that converts two different ores has two conversions, so its
                        // ore spot reads "Ore".
                        name = smelter.m_conversion.Count == 1 && smelter.m_conversion[0].m_from != null
                            ? ItemName(smelter.m_conversion[0].m_from) : "Ore";
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        entries.Add(new Entry { Center = spot.Center, Normal = spot.Normal, Owner = piece, Text = name });
                    }
                }
            }
            built[piece.GetInstanceID()] = entries;
            return entries;
        }

        // True while any game menu or text input is up; no labels then.
        internal static bool MenuOpen()
        {
            return Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible();
        }

        /// <summary>
        /// 144 is 12 squared, so only pieces within 12 units are kept. The placement ghost is
        /// excluded, and adapters are kept as positions only, for Occupied.
        /// </summary>
        private static void Scan(Vector3 origin)
        {
            nearby.Clear();
            adapters.Clear();
            GameObject ghost = Player.m_localPlayer != null ? Player.m_localPlayer.m_placementGhost : null;
            foreach (Piece piece in Piece.s_allPieces)
            {
                if (piece == null || piece.gameObject == ghost || (piece.transform.position - origin).sqrMagnitude >= 144f)
                {
                    continue;
                }
                string raw = piece.gameObject.name;
                if (Conveyor.IsAdapter(raw))
                {
                    adapters.Add(piece.transform.position);
                }
                else if (SocketPreview.IsHost(raw) && piece.GetComponent<Smelter>() != null)
                {
                    nearby.Add(piece);
                }
            }
        }

        /// <summary>
        /// A spot within 0.3 of the camera is never blocked. Hits within the last 0.3 before the
        /// spot, and hits on the owning machine, are ignored, so the machine's own body and
        /// anything fitted at the port do not hide its label.
        /// </summary>
        private static bool Blocked(Entry entry, Vector3 from, Vector3 toSpot, float distance, int mask)
        {
            if (distance <= 0.3f)
            {
                return false;
            }
            // Dividing by distance turns the offset into a unit direction for the ray.
            foreach (RaycastHit hit in Physics.RaycastAll(from, toSpot / distance, distance, mask, QueryTriggerInteraction.Ignore))
            {
                if (distance - hit.distance >= 0.3f && hit.collider.GetComponentInParent<Piece>() != entry.Owner)
                {
                    return true;
                }
            }
            return false;
        }

        // An adapter already fitted at the spot fills the port, so it gets no label.
        private static bool Occupied(Vector3 center)
        {
            foreach (Vector3 position in adapters)
            {
                // An adapter within 0.3 units of the spot counts as fitted there.
                if ((position - center).sqrMagnitude < 0.3f * 0.3f)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Draw()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (!Enabled || player == null || cam == null || !PortArrows.HoldingBuildTool() || MenuOpen())
            {
                return;
            }
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                Scan(player.transform.position);
            }
            // Built on the first call because GUI.skin can only be read during the GUI pass.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.fontSize = 32;
                style.fontStyle = FontStyle.Bold;
            }
            Transform camTransform = cam.transform;
            int mask = player.m_placeRayMask;
            foreach (Piece piece in nearby)
            {
                if (piece == null)
                {
                    continue;
                }
                foreach (Entry entry in EntriesOf(piece))
                {
                    Vector3 delta = entry.Center - camTransform.position;
                    float distance = delta.magnitude;
                    // The cross product's length is distance times the sine of the angle off the
                    // view line, so it must stay within 0.6. At 5 units that allows about 7
                    // degrees. The spot's normal must also face the camera, with a dot product
                    // above 0.05.
                    if (distance > 10f || Vector3.Dot(delta, camTransform.forward) <= 0f
                        || Vector3.Cross(camTransform.forward, delta).magnitude > 0.6f
                        || Occupied(entry.Center) || (distance > 0.01f && Vector3.Dot(entry.Normal, -delta / distance) < 0.05f)
                        || Blocked(entry, camTransform.position, delta, distance, mask))
                    {
                        continue;
                    }
                    // Anchors the label 0.22 units above the spot.
                    Vector3 screen = cam.WorldToScreenPoint(entry.Center + Vector3.up * 0.22f);
                    if (screen.z <= 0f)
                    {
                        continue;
                    }
                    // WorldToScreenPoint measures y from the bottom while GUI rects measure from
                    // the top, hence the flip. The 240 by 40 box is centred on the point.
                    Rect rect = new Rect(screen.x - 120f, Screen.height - screen.y - 20f, 240f, 40f);
                    // Draws a black copy 2 pixels down and right as a shadow, then the amber text,
                    // then resets the color so later GUI drawing is not tinted.
                    GUI.color = Color.black;
                    GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), entry.Text, style);
                    GUI.color = new Color(1f, 0.85f, 0.45f, 1f);
                    GUI.Label(rect, entry.Text, style);
                    GUI.color = Color.white;
                }
            }
        }
    }
}
