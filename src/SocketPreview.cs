/*
 * Draws colored rings on the pipe sockets of supported pieces while the local player holds the
 * link tool, and predicts those socket positions for other code. Update raycasts for the aimed
 * piece, and BuildRings dispatches on its kind to builders that measure surfaces with raycasts and
 * call AddRing. AddRing draws a LineRenderer loop and records a Socket in the static Sockets list,
 * stamped with the ambient buildOwner, buildIndex and buildItems. UpdateHighlight publishes the
 * ring nearest the crosshair as Aimed. TryKilnSpot and MachineSpots run the same builders
 * temporarily, copy the results, remove their sockets and cache them per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// While the link tool is held, aiming at a supported piece shows colored
    /// rings on its pipe sockets. The socket nearest the crosshair is highlighted.
    /// </summary>
    internal class SocketPreview : MonoBehaviour
    {
        /// <summary>
        /// A held item counts as the tool when its drop prefab has this name; see HoldingTool.
        /// </summary>
        const string ToolPrefabName = "DRAROVIO_LinkTool";
        /// <summary>
        /// Length in meters of the ray used to pick the aimed piece.
        /// </summary>
        const float AimRange = 50f;
        const int Segments = 24;
        /// <summary>
        /// An output point closer than this many meters to an input switch is drawn as a pair on
        /// that input's socket.
        /// </summary>
        const float PairDistance = 0.6f;
        /// <summary>
        /// Each ring of an input/output pair sits this far from the shared spot, so the two centers
        /// are 0.28 m apart.
        /// </summary>
        const float PairHalfOffset = 0.14f;
        const float MachineRingRadius = 0.11f;
        /// <summary>
        /// Furthest distance AddSnappedOutputRing searches from an output point for a surface of
        /// the same machine.
        /// </summary>
        const float SnapRange = 1f;
        /// <summary>
        /// Line width of an idle ring; SetHighlight switches to HighlightWidth and back.
        /// </summary>
        const float RingWidth = 0.02f;
        const float HighlightWidth = 0.05f;
        /// <summary>
        /// A ring can be highlighted only if its center lies within this perpendicular distance of
        /// the camera's forward ray.
        /// </summary>
        const float HighlightRadius = 0.3f;

        /// <summary>
        /// Names, with any "(Clone)" suffix removed, of pieces that get rings. AimedPiece ignores
        /// all others, and IsHost treats every entry except the conveyor, junction and adapter
        /// names as a machine or chest.
        /// </summary>
        internal static readonly HashSet<string> SupportedNames = new HashSet<string>
        {
            "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "smelter",
            "blastfurnace", "charcoal_kiln", "windmill", "piece_spinningwheel",
            "eitrrefinery", "piece_FrostKiln", "piece_beehive", "piece_birdnest",
            "piece_sapcollector",
            Conveyor.PieceName, Conveyor.SplitterName, Conveyor.CombinerName,
            Conveyor.AdapterDualName, Conveyor.AdapterInName, Conveyor.AdapterOutName
        };

        // Cached kiln spots and machine spots, per piece instance.
        static readonly Dictionary<int, Vector3[]> kilnSpots = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// Keyed by Unity instance ID and only ever added to, so a piece's spots reflect its world
        /// placement at the first call that found any.
        /// </summary>
        static readonly Dictionary<int, List<Spot>> machineSpots = new Dictionary<int, List<Spot>>();

        /// <summary>
        /// IsOutput is derived by comparing a ring's BaseColor with OutputColor, so output rings
        /// must be built with exactly this color and it must differ from InputColor.
        /// </summary>
        static readonly Color InputColor = new Color(0.2f, 0.9f, 0.3f);
        static readonly Color OutputColor = new Color(1f, 0.55f, 0.1f);

        /// <summary>
        /// Shifts for input rings by index, in meters: x moves sideways along the face, y moves up.
        /// The blast furnace's first input moves 0.04 to one side and 0.03 up.
        /// </summary>
        static readonly Dictionary<string, Vector2[]> InputNudges = new Dictionary<string, Vector2[]>
        {
            { "blastfurnace", new[] { new Vector2(-0.04f, 0.03f), new Vector2(0.06f, 0.03f) } },
            { "piece_spinningwheel", new[] { new Vector2(0f, 0.125f) } }
        };

        /// <summary>
        /// Nudge for an unpaired output ring. A key here also sends the output through
        /// AddFaceOutputRing instead of snapping, so a zero entry still changes how the ring is
        /// placed.
        /// </summary>
        static readonly Dictionary<string, Vector2> OutputNudges = new Dictionary<string, Vector2>
        {
            { "blastfurnace", new Vector2(0.05f, 0.2f) },
            { "piece_spinningwheel", Vector2.zero },
            { "eitrrefinery", Vector2.zero }
        };

        /// <summary>
        /// Distances, by input index, that move input rings back into the face along its normal.
        /// </summary>
        static readonly Dictionary<string, float[]> InputPush = new Dictionary<string, float[]>
        {
            { "eitrrefinery", new[] { 0f, 0.03f } }
        };

        /// <summary>
        /// Input indices whose ring normal is replaced by straight up.
        /// </summary>
        static readonly Dictionary<string, int[]> FlatInputs = new Dictionary<string, int[]>
        {
            { "piece_spinningwheel", new[] { 0 } },
            { "eitrrefinery", new[] { 0 } }
        };

        /// <summary>
        /// Height above the output point for outputs that face straight up; this rule is checked
        /// before OutputNudges and snapping.
        /// </summary>
        static readonly Dictionary<string, float> ExactOutputs = new Dictionary<string, float>
        {
            { "eitrrefinery", 0.025f }
        };

        /// <summary>
        /// Machines whose output is paired with input 0 whatever its distance to the output point.
        /// </summary>
        static readonly HashSet<string> PairedOutputs = new HashSet<string> { "piece_FrostKiln" };

        /// <summary>
        /// Element 0 is a model-local ring center and element 1 a model-local facing. This rule is
        /// checked before every other output rule and applies even when the machine has no output
        /// point.
        /// </summary>
        static readonly Dictionary<string, Vector3[]> LocalOutputs = new Dictionary<string, Vector3[]>
        {
            { "windmill", new[] { new Vector3(-0.033f, 1.03f, 2f), Vector3.forward } }
        };

        // Rings currently built (live preview or a temporary prediction pass).
        static readonly List<Socket> Sockets = new List<Socket>();

        /// <summary>
        /// Copy of a socket's position, facing, role and accepted item names, as returned by
        /// MachineSpots; null Items means any item.
        /// </summary>
        internal class Spot
        {
            public Vector3 Center;
            public Vector3 Normal;
            public bool IsOutput;
            public HashSet<string> Items;
        }

        /// <summary>
        /// A drawn ring and what identifies it: the owning piece and its Index, the order in which
        /// the ring was added for that piece.
        /// </summary>
        class Socket
        {
            public Vector3 Center;
            public Vector3 Normal;
            public LineRenderer Line;
            public Color BaseColor;
            public Piece Owner;
            public int Index;
            public HashSet<string> Items;
        }

        /// <summary>
        /// Ambient state that AddRing reads: each new Socket takes buildOwner, buildIndex (then
        /// incremented) and buildItems. Builders set these before drawing, and temporary passes
        /// save and restore them.
        /// </summary>
        static Piece buildOwner;
        static int buildIndex;
        static HashSet<string> buildItems;
        /// <summary>
        /// Materials and the label style are created on first use and shared by every instance.
        /// </summary>
        static Material ringMaterial;
        static GUIStyle labelStyle;
        static Material arrowMaterial;
        static Material junctionMaterial;

        Player player;
        Piece current;
        GameObject ringRoot;
        int layerMask;
        /// <summary>
        /// Index into Sockets of the highlighted ring, or -1 for none.
        /// </summary>
        int highlighted = -1;

        /// <summary>
        /// Accepts names with or without the "(Clone)" suffix.
        /// </summary>
        internal static bool IsKiln(string name)
        {
            string n = CleanName(name);
            return n == "charcoal_kiln" || n == "piece_FrostKiln";
        }

        /// <summary>
        /// Kiln spot: the midpoint of the first two machine rings, built
        /// temporarily and cached per piece.
        /// </summary>
        internal static bool TryKilnSpot(Piece piece, out Vector3 position, out Vector3 normal)
        {
            // Values returned when no spot is found.
            position = Vector3.zero;
            normal = Vector3.up;
            // A cached hit skips all raycasting; the stored world position is the one measured at
            // the first successful call.
            if (kilnSpots.TryGetValue(piece.GetInstanceID(), out Vector3[] hit))
            {
                position = hit[0];
                normal = hit[1];
                return true;
            }

            // Only a Smelter has the switches BuildMachineRings measures, and without a material
            // no rings can be built.
            Smelter smelter = piece.GetComponent<Smelter>();
            Material material = GetMaterial();
            if (smelter == null || material == null)
            {
                return false;
            }

            // Rings added beyond this count belong to this temporary pass and are removed below,
            // so any live preview sockets stay intact.
            int before = Sockets.Count;
            Piece savedOwner = buildOwner;
            int savedIndex = buildIndex;
            HashSet<string> savedItems = buildItems;
            // The temporary rings must be stamped with this piece from index 0. The live preview's
            // values are restored afterward.
            buildOwner = piece;
            buildIndex = 0;
            buildItems = null;
            // BuildMachineRings is called directly, so BuildRings' rule that hides host rings does
            // not apply here.
            GameObject temp = BuildMachineRings(piece, smelter, material,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
            buildOwner = savedOwner;
            buildIndex = savedIndex;
            buildItems = savedItems;

            // Uses the first two rings in build order. For a first input that is paired, these are
            // its input and output, whose midpoint is that input's spot.
            bool found = Sockets.Count - before >= 2;
            if (found)
            {
                position = (Sockets[before].Center + Sockets[before + 1].Center) * 0.5f;
                normal = Sockets[before].Normal;

                // The charcoal kiln's spot shifts along its wall.
                Vector3 along = Vector3.Cross(Vector3.up, -normal);
                // A near-zero cross product means the normal is almost vertical, leaving no
                // horizontal direction to shift along. Only the charcoal kiln is shifted, by
                // KilnShift along its wall.
                if (along.sqrMagnitude > 0.01f
                    && CleanName(piece.gameObject.name) == "charcoal_kiln")
                {
                    position += along.normalized * KilnShift;
                }
                kilnSpots[piece.GetInstanceID()] = new[] { position, normal };
            }

            // This pass's sockets and ring objects are removed whether or not a spot was found.
            Sockets.RemoveRange(before, Sockets.Count - before);
            UnityEngine.Object.Destroy(temp);
            return found;
        }

        /// <summary>Predicted socket rings around a machine, for the hose HUD.</summary>
        internal static List<Spot> MachineSpots(Piece piece)
        {
            // Only non-empty results are cached, so a piece that gave no rings is measured again
            // on the next call.
            if (machineSpots.TryGetValue(piece.GetInstanceID(), out List<Spot> cached))
            {
                return cached;
            }

            var result = new List<Spot>();
            int before = Sockets.Count;
            Piece savedOwner = buildOwner;
            int savedIndex = buildIndex;
            HashSet<string> savedItems = buildItems;
            // collecting makes BuildRings build rings for hosts, which the live preview skips.
            collecting = true;
            // BuildRings overwrites buildOwner, buildIndex and buildItems, hence the save and
            // restore around it.
            GameObject temp = BuildRings(piece,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
            collecting = false;
            buildOwner = savedOwner;
            buildIndex = savedIndex;
            buildItems = savedItems;
            for (int i = before; i < Sockets.Count; i++)
            {
                // Items is the same set object the ring was built with, not a copy.
                result.Add(new Spot
                {
                    Center = Sockets[i].Center,
                    Normal = Sockets[i].Normal,
                    IsOutput = Sockets[i].BaseColor == OutputColor,
                    Items = Sockets[i].Items
                });
            }
            Sockets.RemoveRange(before, Sockets.Count - before);
            // temp is null when no material was found or a chest had no visible mesh bounds.
            if (temp != null)
            {
                UnityEngine.Object.Destroy(temp);
            }
            if (result.Count > 0)
            {
                machineSpots[piece.GetInstanceID()] = result;
            }
            return result;
        }

        /// <summary>
        /// True only during a MachineSpots pass; it lets BuildRings build host rings.
        /// </summary>
        static bool collecting;

        // The socket nearest the crosshair this frame.
        internal static SocketRef Aimed;

        // Optional filter on which sockets may be highlighted. Null = any.
        internal static Func<SocketRef, bool> CanHighlight;

        /// <summary>
        /// True while the tool is held and the selected build piece is a pipe piece; set each frame
        /// by the local player's Update.
        /// </summary>
        internal static bool PipeActive;

        /// <summary>
        /// Supported pieces that are machines or chests, not conveyors,
        /// junctions or adapters.
        /// </summary>
        internal static bool IsHost(string name)
        {
            string clean = CleanName(name);
            return SupportedNames.Contains(clean)
                && clean != Conveyor.PieceName
                && !Conveyor.IsJunction(clean)
                && !Conveyor.IsAdapter(clean);
        }

        /// <summary>
        /// The 26 unit directions from a cell to its neighbors in a 3×3×3 grid: axes, edge
        /// diagonals and corner diagonals.
        /// </summary>
        static readonly Vector3[] SnapDirections = BuildSnapDirections();

        /// <summary>
        /// Distance AddSnappedOutputRing moves an output ring opposite OutwardNormal, toward the
        /// piece's vertical axis.
        /// </summary>
        const float OutputInset = 0.38f;

        /// <summary>
        /// Offset along the charcoal kiln's wall applied to its kiln spot in TryKilnSpot.
        /// </summary>
        const float KilnShift = -0.075f;

        /// <summary>
        /// This layer mask matches the one the temporary passes use, so live and predicted rings
        /// hit the same colliders.
        /// </summary>
        void Awake()
        {
            player = GetComponent<Player>();
            layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        void OnDestroy()
        {
            // Only the preview that drew the rings clears the shared sockets.
            if (ringRoot != null)
            {
                Clear();
            }
        }

        void Update()
        {
            // Every player gets a SocketPreview, but only the local player's instance draws,
            // highlights or clears rings.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // Putting the tool away removes the rings and resets the static Aimed and PipeActive
            // state.
            if (!HoldingTool())
            {
                PipeActive = false;
                Clear();
                return;
            }

            PipeActive = PipeSelected();

            // A destroyed piece compares equal to null in Unity, which is what makes this check
            // detect it.
            if (current == null && ringRoot != null)
            {
                // The aimed piece was destroyed while we were still rendering it.
                Clear();
            }

            // Rings are rebuilt only when the aimed piece changes. For a host BuildRings returns
            // null, so ringRoot stays null and UpdateHighlight selects nothing.
            Piece aimed = AimedPiece();
            if (aimed != current)
            {
                Clear();
                if (aimed != null)
                {
                    current = aimed;
                    ringRoot = BuildRings(aimed, layerMask);
                }
            }

            UpdateHighlight();
        }

        void OnGUI()
        {
            // SpotLabels draws every GUI pass, before the checks below.
            SpotLabels.Draw();

            // Role and state label over the aimed adapter port.
            SocketRef aimed = Aimed;
            // The label appears only on adapter ports, only while a pipe piece is selected, and
            // not while a menu is open.
            if (!PipeActive || aimed == null || aimed.Owner == null
                || !Conveyor.IsAdapter(aimed.Owner.gameObject.name)
                || Camera.main == null || SpotLabels.MenuOpen())
            {
                return;
            }

            // Label anchor 0.18 m above the port center.
            Vector3 world = aimed.Center + Vector3.up * 0.18f;
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            // A z at or below zero means the point is behind the camera, where screen x and y are
            // meaningless.
            if (screen.z <= 0f)
            {
                return;
            }

            // GUI.skin is read here inside OnGUI, where Unity allows GUI calls, and the style is
            // built once.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label);
                labelStyle.alignment = TextAnchor.MiddleCenter;
                labelStyle.fontSize = 24;
                labelStyle.fontStyle = FontStyle.Bold;
            }

            string role = aimed.IsOutput ? "Output" : "Input";
            // The port shows Connected when PipeTool.PipeAt returns a pipe for it.
            string state = PipeTool.PipeAt(aimed, null) != null ? "Connected" : "Empty";
            Color tone = aimed.IsOutput ? OutputColor : InputColor;

            // Two lines off the socket: role first (big), state under it (small).
            Rect roleRect = new Rect(screen.x - 120, Screen.height - screen.y - 34, 240, 32);
            // Screen y is flipped because WorldToScreenPoint counts from the bottom and GUI rects
            // from the top. The role line ends just above the anchor, and the state line starts 28
            // px below the role line's top.
            Rect stateRect = new Rect(screen.x - 120, roleRect.y + 28, 240, 28);
            // Each label is drawn twice: first in black offset 2 px as a shadow, then in its
            // color.
            GUI.color = Color.black;
            GUI.Label(new Rect(roleRect.x + 2, roleRect.y + 2, roleRect.width, roleRect.height), role, labelStyle);
            GUI.color = tone;
            GUI.Label(roleRect, role, labelStyle);
            // The shared style drops to 18 for the state line and goes back to 24, which the role
            // line depends on in the next pass.
            labelStyle.fontSize = 18;
            GUI.color = Color.black;
            GUI.Label(new Rect(stateRect.x + 2, stateRect.y + 2, stateRect.width, stateRect.height), state, labelStyle);
            GUI.color = Color.white;
            GUI.Label(stateRect, state, labelStyle);
            labelStyle.fontSize = 24;
            GUI.color = Color.white;
        }

        /// <summary>
        /// False while the player has no build piece table.
        /// </summary>
        bool PipeSelected()
        {
            return player.m_buildPieces != null
                && Plugin.IsPipePiece(player.m_buildPieces.GetSelectedPiece());
        }

        void UpdateHighlight()
        {
            // best stays -1 when no ring is within HighlightRadius of the view ray, when the
            // selected piece is not a pipe, or when no rings are drawn.
            int best = -1;
            if (ringRoot != null && PipeSelected() && GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                float bestDist = HighlightRadius;
                for (int i = 0; i < Sockets.Count; i++)
                {
                    Vector3 toRing = Sockets[i].Center - cam.position;
                    if (Vector3.Dot(toRing, cam.forward) <= 0f)
                    {
                        continue; // behind the camera: no highlight
                    }
                    if (CanHighlight != null && !CanHighlight(ToRef(Sockets[i])))
                    {
                        continue; // filtered out
                    }
                    // With a unit forward vector, the length of forward × toRing is the
                    // perpendicular distance from the ring center to the view ray. A ring 5 m
                    // ahead and 0.2 m off-axis scores 0.2, under the 0.3 limit.
                    float d = Vector3.Cross(cam.forward, toRing).magnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }
            }

            // While the same ring stays nearest nothing changes, and Aimed keeps its existing
            // SocketRef object.
            if (best == highlighted)
            {
                return;
            }

            // The range check covers an index left over after Sockets was cleared or shrank.
            if (highlighted >= 0 && highlighted < Sockets.Count)
            {
                SetHighlight(Sockets[highlighted], false);
            }
            if (best >= 0)
            {
                SetHighlight(Sockets[best], true);
            }
            highlighted = best;
            // A new SocketRef is created each time the highlighted ring changes.
            Aimed = highlighted >= 0 && highlighted < Sockets.Count
                ? ToRef(Sockets[highlighted])
                : null;
        }

        /// <summary>
        /// Copies the socket's fields and turns BaseColor into IsOutput; Items is shared, not
        /// copied.
        /// </summary>
        static SocketRef ToRef(Socket socket)
        {
            return new SocketRef
            {
                Owner = socket.Owner,
                Index = socket.Index,
                Center = socket.Center,
                Normal = socket.Normal,
                IsOutput = socket.BaseColor == OutputColor,
                Items = socket.Items
            };
        }

        static void SetHighlight(Socket socket, bool on)
        {
            // A highlighted ring mixes 55% white into its base color and widens from 0.02 to 0.05.
            Color c = on ? Color.Lerp(socket.BaseColor, Color.white, 0.55f) : socket.BaseColor;
            socket.Line.startColor = c;
            socket.Line.endColor = c;
            socket.Line.widthMultiplier = on ? HighlightWidth : RingWidth;
        }

        /// <summary>
        /// Sockets and Aimed are static, so this resets state shared by every instance as well as
        /// this one's ring objects.
        /// </summary>
        void Clear()
        {
            if (ringRoot != null)
            {
                UnityEngine.Object.Destroy(ringRoot);
            }
            ringRoot = null;
            current = null;
            highlighted = -1;
            Aimed = null;
            Sockets.Clear();
        }

        bool HoldingTool()
        {
            // Only the right-hand item is checked, by the name of its drop prefab.
            ItemDrop.ItemData item = player.GetRightItem();
            return item != null
                && item.m_dropPrefab != null
                && item.m_dropPrefab.name == ToolPrefabName;
        }

        Piece AimedPiece()
        {
            if (GameCamera.instance == null)
            {
                return null;
            }

            Transform cam = GameCamera.instance.transform;
            // RaycastAll returns hits in no set order, hence the sort below. Trigger colliders are
            // ignored.
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, AimRange, layerMask,
                QueryTriggerInteraction.Ignore);
            if (hits.Length == 0)
            {
                return null;
            }

            // An adapter within 0.8 of the nearest hit wins; otherwise the
            // piece under the nearest hit, if it is supported.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            RaycastHit nearest = hits[0];
            foreach (RaycastHit hit in hits)
            {
                // Adapters are looked for only among hits within 0.8 m beyond the nearest. The
                // hits are sorted, so the loop stops at the first one further away.
                if (hit.distance - hits[0].distance > 0.8f)
                {
                    break;
                }
                Piece p = hit.collider.GetComponentInParent<Piece>();
                if (p != null && Conveyor.IsAdapter(p.gameObject.name))
                {
                    return p;
                }
            }

            // GetComponentInParent lets a hit on any child collider resolve to its piece.
            Piece piece = nearest.collider.GetComponentInParent<Piece>();
            if (piece == null || !SupportedNames.Contains(CleanName(piece.gameObject.name)))
            {
                return null;
            }
            return piece;
        }

        static string CleanName(string name)
        {
            // Unity adds "(Clone)" to instantiated objects' names. Everything from that point on
            // is dropped, so "smelter(Clone)" becomes "smelter".
            int idx = name.IndexOf("(Clone)");
            return idx < 0 ? name : name.Substring(0, idx);
        }

        /// <summary>
        /// Normalizing gives diagonals unit length, so (1,1,1) becomes about (0.577,0.577,0.577)
        /// and every ray reaches the same SnapRange.
        /// </summary>
        static Vector3[] BuildSnapDirections()
        {
            var list = new List<Vector3>();
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    for (int z = -1; z <= 1; z++)
                    {
                        if (x != 0 || y != 0 || z != 0)
                        {
                            list.Add(new Vector3(x, y, z).normalized);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        static Material GetMaterial()
        {
            if (ringMaterial == null)
            {
                // Two built-in shaders are tried in turn. If neither exists the method logs and
                // returns null, and BuildRings and TryKilnSpot then build nothing.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                }
                if (shader == null)
                {
                    Plugin.Log.LogError("No shader found for socket rings");
                    return null;
                }
                ringMaterial = new Material(shader);
            }
            return ringMaterial;
        }

        /// <summary>
        /// Builds a box in root's local space around the meshes of enabled MeshRenderers on active
        /// objects under root. It does this by transforming all eight corners of each mesh's own
        /// bounds, and returns false if there are none.
        /// </summary>
        internal static bool TryGetLocalBounds(Transform root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool has = false;
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(false);
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                Vector3 bmin = filter.sharedMesh.bounds.min;
                Vector3 bmax = filter.sharedMesh.bounds.max;
                // Bits 0, 1 and 2 of i choose min or max on x, y and z; i = 5 gives (max.x, min.y,
                // max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = new Vector3(
                        (i & 1) == 0 ? bmin.x : bmax.x,
                        (i & 2) == 0 ? bmin.y : bmax.y,
                        (i & 4) == 0 ? bmin.z : bmax.z);
                    // Mesh-local to world to root-local, so child rotation and scale are included.
                    Vector3 inRoot = root.InverseTransformPoint(filter.transform.TransformPoint(local));
                    if (!has)
                    {
                        // Starting the box at the first corner, not at a default Bounds, keeps
                        // root's origin out of it.
                        bounds = new Bounds(inRoot, Vector3.zero);
                        has = true;
                    }
                    else
                    {
                        bounds.Encapsulate(inRoot);
                    }
                }
            }
            return has;
        }

        static GameObject BuildRings(Piece piece, int mask)
        {
            Material material = GetMaterial();
            if (material == null)
            {
                return null;
            }

            // Hosts get no live rings; they are only built when collecting spots.
            buildOwner = piece;
            // The build state is reset before the host check, so rings that follow for this piece
            // start at Index 0.
            buildIndex = 0;
            buildItems = null;
            if (!collecting && IsHost(piece.gameObject.name))
            {
                return null;
            }

            // Name checks for conveyor, adapters and junctions come first, then the Smelter,
            // Beehive and SapCollector components. Anything else is treated as a chest.
            string name = CleanName(piece.gameObject.name);
            if (name == Conveyor.PieceName)
            {
                return BuildConveyorRings(piece, material);
            }
            if (Conveyor.IsAdapter(name))
            {
                return BuildAdapterRings(piece, GetJunctionMaterial(), name);
            }
            if (name == Conveyor.SplitterName || name == Conveyor.CombinerName)
            {
                return BuildJunctionRings(piece, GetJunctionMaterial(), name == Conveyor.SplitterName);
            }

            Smelter smelter = piece.GetComponent<Smelter>();
            if (smelter != null)
            {
                return BuildMachineRings(piece, smelter, material, mask);
            }

            Beehive hive = piece.GetComponent<Beehive>();
            if (hive != null)
            {
                // A hive or nest output accepts only the honey item's prefab name.
                buildItems = ItemSet(hive.m_honeyItem);
                if (name.StartsWith("piece_birdnest") && hive.m_spawnPoint != null)
                {
                    // Move the spawn point out to the footprint edge along
                    // its dominant horizontal axis.
                    Vector3 localSpawn =
                        piece.transform.InverseTransformPoint(hive.m_spawnPoint.position);
                    Bounds fp;
                    // Used unchanged if the piece has no mesh bounds.
                    Vector3 worldSpawn = hive.m_spawnPoint.position;
                    if (TryGetLocalBounds(piece.transform, out fp))
                    {
                        Vector3 wall = fp.center;
                        // The larger horizontal local coordinate picks the wall. A spawn at local
                        // (0.2, 0.5, −0.6) moves to the −z face at center.z − extents.z, with x
                        // and y taken from the box center.
                        if (Mathf.Abs(localSpawn.x) > Mathf.Abs(localSpawn.z))
                        {
                            wall.x = fp.center.x + Mathf.Sign(localSpawn.x) * fp.extents.x;
                        }
                        else
                        {
                            wall.z = fp.center.z + Mathf.Sign(localSpawn.z) * fp.extents.z;
                        }
                        worldSpawn = piece.transform.TransformPoint(wall);
                    }
                    // Nests place a single output ring with a fixed nudge; other hives go to
                    // BuildHiveRings.
                    return BuildOutputOnlyRings(piece, material, mask, worldSpawn, new Vector2(0.0046f, -0.22f));
                }
                return BuildHiveRings(piece, material, mask);
            }

            SapCollector sap = piece.GetComponent<SapCollector>();
            // A sap collector without a spawn point falls through to the chest builder.
            if (sap != null && sap.m_spawnPoint != null)
            {
                buildItems = ItemSet(sap.m_spawnItem);
                return BuildOutputOnlyRings(piece, material, mask, sap.m_spawnPoint.position, default(Vector2));
            }

            return BuildChestRings(piece, material);
        }

        /// <summary>
        /// Holds one prefab name, or nothing for a null item. An empty set is distinct from the
        /// null used for chests, which means any item.
        /// </summary>
        static HashSet<string> ItemSet(ItemDrop item)
        {
            var set = new HashSet<string>();
            if (item != null)
            {
                set.Add(item.gameObject.name);
            }
            return set;
        }

        /// <summary>
        /// Input spots come from the ore and wood switches, pushed 0.06 m out along FaceNormal.
        /// Same-face inputs are flattened together by AlignGroup, then the per-machine tables
        /// nudge, push or tilt them. The output is either paired beside an input, placed by a
        /// table, or snapped to the nearest surface. Build order sets Index: inputs in candidate
        /// order, any paired output right after its input, then a separate output ring last.
        /// </summary>
        static GameObject BuildMachineRings(Piece piece, Smelter smelter, Material material, int mask)
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            Transform tf = piece.transform;

            // Items: what this machine consumes and what it produces, for routing.
            var consumables = new HashSet<string>();
            var products = new HashSet<string>();
            // Each m_from name is accepted by the ore input, and each m_to name by the output
            // rings.
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion.m_from != null)
                {
                    consumables.Add(conversion.m_from.gameObject.name);
                }
                if (conversion.m_to != null)
                {
                    products.Add(conversion.m_to.gameObject.name);
                }
            }
            HashSet<string> fuelSet = ItemSet(smelter.m_fuelItem);

            // Candidate input sockets: ore first, then fuel.
            var candidates = new List<Vector3>();
            var candidateItems = new List<HashSet<string>>();
            // With an ore switch, input 0 is ore and input 1 is fuel; without one, the wood switch
            // becomes input 0.
            if (smelter.m_addOreSwitch != null)
            {
                candidates.Add(smelter.m_addOreSwitch.transform.position);
                candidateItems.Add(consumables);
            }
            if (smelter.m_addWoodSwitch != null)
            {
                candidates.Add(smelter.m_addWoodSwitch.transform.position);
                candidateItems.Add(fuelSet);
            }

            int count = candidates.Count;
            var normals = new Vector3[count];
            var spots = new Vector3[count]; // ring centers
            for (int i = 0; i < count; i++)
            {
                normals[i] = FaceNormal(tf, candidates[i]);
                // The ring center starts 0.06 m off the switch along the face normal, before any
                // alignment.
                spots[i] = candidates[i] + normals[i] * 0.06f;
            }

            // Prefabs can leave coplanar sockets a hair apart; measure each
            // same-face group as one surface so the rings lie flat together.
            var aligned = new bool[count];
            // Groups form greedily: each socket not yet aligned gathers the later ones whose
            // normals are within about 8° (dot above 0.99). Single sockets keep their spots, and a
            // group whose measurement fails is still marked aligned.
            for (int i = 0; i < count; i++)
            {
                if (aligned[i])
                {
                    continue;
                }
                var group = new List<int> { i };
                for (int j = i + 1; j < count; j++)
                {
                    if (!aligned[j] && Vector3.Dot(normals[i], normals[j]) > 0.99f)
                    {
                        group.Add(j);
                    }
                }
                if (group.Count >= 2)
                {
                    AlignGroup(piece, candidates, normals, spots, group, mask);
                    foreach (int member in group)
                    {
                        aligned[member] = true;
                    }
                }
            }

            // Per-machine nudges of the input rings.
            Vector2[] nudges;
            if (InputNudges.TryGetValue(CleanName(piece.gameObject.name), out nudges))
            {
                // Nudges apply by index, up to the shorter of the socket count and the table
                // length.
                for (int i = 0; i < count && i < nudges.Length; i++)
                {
                    // side is horizontal along the face; for a normal of +x it is cross(up, −x) =
                    // +z.
                    Vector3 side = Vector3.Cross(Vector3.up, -normals[i]).normalized;
                    spots[i] += side * nudges[i].x + Vector3.up * nudges[i].y;
                }
            }

            // Per-machine push of input rings back along the face normal.
            float[] pushes;
            string pieceName = CleanName(piece.gameObject.name);
            if (InputPush.TryGetValue(pieceName, out pushes))
            {
                for (int i = 0; i < count && i < pushes.Length; i++)
                {
                    spots[i] -= normals[i] * pushes[i];
                }
            }

            // Inputs that lie on a top surface face straight up.
            int[] flatInputs;
            if (FlatInputs.TryGetValue(pieceName, out flatInputs))
            {
                foreach (int index in flatInputs)
                {
                    if (index < count)
                    {
                        // Only the facing changes; the ring center stays where it is. Indices past
                        // the socket count are ignored.
                        normals[index] = Vector3.up;
                    }
                }
            }

            bool hasOutput = smelter.m_outputPoint != null;
            Vector3 outputWorld = hasOutput ? smelter.m_outputPoint.position : Vector3.zero;

            // An output close to an input socket is drawn as a pair on that socket.
            int paired = -1;
            if (hasOutput)
            {
                // Starting at PairDistance means only outputs nearer than 0.6 m pair. The distance
                // is measured to the switch itself, not to the adjusted ring spot.
                float closest = PairDistance;
                for (int i = 0; i < count; i++)
                {
                    float d = Vector3.Distance(candidates[i], outputWorld);
                    if (d < closest)
                    {
                        closest = d;
                        paired = i;
                    }
                }
            }
            // The forced pairing replaces the distance search and applies even when the machine
            // has no output point.
            if (PairedOutputs.Contains(pieceName) && count > 0)
            {
                paired = 0;
            }

            for (int i = 0; i < count; i++)
            {
                // Each input ring accepts its candidate's item set.
                buildItems = candidateItems[i];
                if (i == paired)
                {
                    // Paired socket: input and output rings side by side.
                    Vector3 side = Vector3.Cross(Vector3.up, -normals[i]).normalized;
                    // The input goes on the −side and the output on the +side, 0.28 m apart.
                    AddRingOnSurface(root.transform, material, spots[i] - side * PairHalfOffset, normals[i], InputColor);
                    buildItems = products;
                    AddRingOnSurface(root.transform, material, spots[i] + side * PairHalfOffset, normals[i], OutputColor);
                }
                else
                {
                    AddRingOnSurface(root.transform, material, spots[i], normals[i], InputColor);
                }
            }

            // Any separate output ring added below accepts the products.
            buildItems = products;

            // Outputs with a fixed model-local position and direction.
            Vector3[] localOutput;
            // Output rules in order: a fixed local output, then a fixed height above the output
            // point, then an unpaired output placed on a face or snapped.
            if (LocalOutputs.TryGetValue(CleanName(piece.gameObject.name), out localOutput))
            {
                AddRingOnSurface(root.transform, material,
                    tf.TransformPoint(localOutput[0]), tf.TransformDirection(localOutput[1]).normalized, OutputColor);
            }
            else if (hasOutput && ExactOutputs.TryGetValue(CleanName(piece.gameObject.name), out float exactUp))
            {
                // Output ring a fixed height above the output point, facing up.
                AddRingOnSurface(root.transform, material,
                    outputWorld + Vector3.up * exactUp, Vector3.up, OutputColor);
            }
            else if (hasOutput && paired < 0)
            {
                // A paired output already has its ring, so only an unpaired one gets a ring here.
                Vector2 outNudge;
                if (OutputNudges.TryGetValue(CleanName(piece.gameObject.name), out outNudge))
                {
                    // The face is measured at the empty-ore switch when the machine has one,
                    // otherwise at the output point.
                    Vector3 faceRef = smelter.m_emptyOreSwitch != null
                        ? smelter.m_emptyOreSwitch.transform.position
                        : outputWorld;
                    AddFaceOutputRing(root.transform, piece, material, faceRef,
                        FaceNormal(tf, faceRef), outNudge, mask);
                }
                else
                {
                    AddSnappedOutputRing(root.transform, piece, material, outputWorld, mask);
                }
            }

            return root;
        }

        /// <summary>
        /// One output ring facing the piece's local −x, started at local (−1.2, 0.48, 0) and moved
        /// onto the measured face.
        /// </summary>
        static GameObject BuildHiveRings(Piece piece, Material material, int mask)
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            Transform tf = piece.transform;
            Vector3 normal = tf.TransformDirection(Vector3.left).normalized;
            Vector3 spot = tf.TransformPoint(new Vector3(-1.2f, 0.48f, 0f));
            AddFaceOutputRing(root.transform, piece, material, spot, normal, Vector2.zero, mask);
            return root;
        }

        /// <summary>
        /// One output ring on the face under spawn, facing along FaceNormal at that point.
        /// </summary>
        static GameObject BuildOutputOnlyRings(Piece piece, Material material, int mask, Vector3 spawn, Vector2 nudge = default(Vector2))
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            AddFaceOutputRing(root.transform, piece, material, spawn,
                FaceNormal(piece.transform, spawn), nudge, mask);
            return root;
        }

        /// <summary>Outward unit normal of the cube face under a world point.</summary>
        static Vector3 FaceNormal(Transform root, Vector3 worldPoint)
        {
            // Only horizontal axes count: the larger of |x| and |z| in local space wins, and ties
            // go to z. Local (0.3, 1.0, −0.8) gives local (0,0,−1), turned into world space.
            Vector3 local = root.InverseTransformPoint(worldPoint);
            Vector3 axis = Mathf.Abs(local.x) > Mathf.Abs(local.z)
                ? new Vector3(Mathf.Sign(local.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(local.z));
            return root.TransformDirection(axis).normalized;
        }

        /// <summary>The hit belongs to this machine, not its own slot switches.</summary>
        static bool IsSurface(RaycastHit hit, Piece piece)
        {
            // Colliders under a Switch are excluded, so measurements land on the machine body.
            return hit.collider.GetComponentInParent<Piece>() == piece
                && hit.collider.GetComponentInParent<Switch>() == null;
        }

        /// <summary>
        /// Depth of the machine's nearest surface along the normal, found by
        /// a ray cast back from outside.
        /// </summary>
        static bool TrySurfaceDepth(Piece piece, Vector3 origin, Vector3 normal, int mask, out float depth)
        {
            depth = 0f;

            // Cast back along the normal from 1.5 out.
            RaycastHit[] hits = Physics.RaycastAll(origin + normal * 1.5f, -normal, 3f, mask,
                           QueryTriggerInteraction.Ignore);
            // The ray starts 1.5 m outside the point and runs 3 m back, so it reaches surfaces up
            // to 1.5 m on either side of the point.
            bool found = false;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                if (hit.distance < nearest && IsSurface(hit, piece))
                {
                    nearest = hit.distance;
                    // depth is the hit's offset along the normal, measured from the world origin.
                    // Comparing it with dot(point, normal) tells callers how far to move a point
                    // onto that surface plane.
                    depth = Vector3.Dot(hit.point, normal);
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Face-plane depth sampled across a grid around the point, taken at
        /// a percentile of the sorted samples.
        /// </summary>
        static bool TryFaceDepth(Piece piece, Vector3 point, Vector3 normal, int mask, int half, float percentile, out float face)
        {
            face = 0f;
            // Samples form a grid 0.05 m apart, running sideways along the face and up.
            Vector3 side = Vector3.Cross(Vector3.up, -normal).normalized;
            var depths = new List<float>();
            // half = 9 gives 19 × 19 = 361 rays over ±0.45 m; half = 6 gives 169 rays over ±0.3 m.
            for (int a = -half; a <= half; a++)
            {
                for (int b = -half; b <= half; b++)
                {
                    Vector3 origin = point + side * (a * 0.05f) + Vector3.up * (b * 0.05f);
                    float d;
                    if (TrySurfaceDepth(piece, origin, normal, mask, out d))
                    {
                        depths.Add(d);
                    }
                }
            }
            if (depths.Count == 0)
            {
                return false;
            }
            depths.Sort();
            // Depths are sorted ascending, so 100 hits at 0.7 pick index 70, beyond the median
            // toward the outer planes; 0.5 picks the median. Any percentile below 1 stays in
            // range.
            face = depths[(int)(depths.Count * percentile)];
            return true;
        }

        /// <summary>
        /// Several sockets printed on one face are one surface: measure the
        /// face once (average of the group) and give every member that
        /// plane, so the rings lie flat against each other.
        /// </summary>
        static void AlignGroup(Piece piece, List<Vector3> points, Vector3[] normals, Vector3[] centers, List<int> group, int mask)
        {
            // Every member uses the first member's normal; the group was formed from near-equal
            // normals.
            Vector3 normal = normals[group[0]];
            float face = 0f;
            foreach (int index in group)
            {
                float d;
                // Each member is measured over a 19 × 19 grid at the 70th percentile.
                if (!TryFaceDepth(piece, points[index], normal, mask, 9, 0.7f, out d))
                {
                    return; // measurement failed somewhere: leave the group as it was
                }
                face += d;
            }
            // The averaged plane is raised by RingWidth so the rings sit just off the surface.
            face = face / group.Count + RingWidth;

            // Sockets within 15cm of each other in height share one band height.
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float sumY = 0f;
            foreach (int index in group)
            {
                minY = Mathf.Min(minY, points[index].y);
                maxY = Mathf.Max(maxY, points[index].y);
                sumY += points[index].y;
            }
            // Switch heights 1.00 and 1.10 differ by under 0.15, so both rings go to 1.05; heights
            // 1.00 and 1.30 keep their own.
            bool flat = maxY - minY < 0.15f;
            float bandY = sumY / group.Count;

            foreach (int index in group)
            {
                Vector3 p = points[index];
                if (flat)
                {
                    p.y = bandY;
                }
                // Moving face − dot(p, normal) along the normal puts p exactly on the plane. A
                // point at depth 0.40 with face 0.47 moves 0.07 out.
                centers[index] = p + normal * (face - Vector3.Dot(p, normal));
            }
        }

        /// <summary>Outward unit normal of the actual side wall under a world point.</summary>
        static Vector3 OutwardNormal(Transform root, Vector3 worldPoint)
        {
            // The flattened direction from the piece's vertical axis to the point. Points within
            // 0.05 m of the axis (squared length 0.0025) use local forward instead.
            Vector3 local = root.InverseTransformPoint(worldPoint);
            var flat = new Vector3(local.x, 0f, local.z);
            Vector3 axis = flat.sqrMagnitude > 0.0025f ? flat.normalized : Vector3.forward;
            return root.TransformDirection(axis).normalized;
        }

        /// <summary>
        /// Output ring snapped to the machine's nearest surface around the
        /// output point, searched in 26 directions. Every hit must belong to
        /// this machine.
        /// </summary>
        static void AddSnappedOutputRing(Transform parent, Piece piece, Material material, Vector3 point, int mask)
        {
            // outward is the negation of OutwardNormal, so adding it moves the ring toward the
            // piece's vertical axis.
            Vector3 outward = -OutwardNormal(piece.transform, point);
            bool found = false;
            float bestDistance = SnapRange;
            Vector3 bestPoint = point;
            Vector3 bestNormal = Vector3.up;
            // Keeps the closest hit on this piece within SnapRange over all 26 directions,
            // skipping colliders of other pieces.
            foreach (Vector3 dir in SnapDirections)
            {
                RaycastHit[] hits = Physics.RaycastAll(point, dir, SnapRange, mask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits)
                {
                    if (hit.distance < bestDistance && hit.collider.GetComponentInParent<Piece>() == piece)
                    {
                        bestDistance = hit.distance;
                        bestPoint = hit.point;
                        bestNormal = hit.normal;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                // No surface in any direction: ring at the output point,
                // facing out of the side wall.
                AddRingOnSurface(parent, material, point + outward * OutputInset, OutwardNormal(piece.transform, point), OutputColor);
                return;
            }

            // The ring sits 0.03 m off the surface found, along that surface's normal, then moves
            // OutputInset along outward.
            AddRingOnSurface(parent, material, bestPoint + bestNormal * 0.03f + outward * OutputInset, bestNormal, OutputColor);
        }

        /// <summary>
        /// Output ring on the measured face plane under the start point,
        /// then nudged sideways and up.
        /// </summary>
        static void AddFaceOutputRing(Transform parent, Piece piece, Material material, Vector3 start, Vector3 normal, Vector2 nudge, int mask)
        {
            float face;
            // The face is measured over a 13 × 13 grid at the median. If nothing is hit, the ring
            // stays at the start point's own depth.
            float depth = TryFaceDepth(piece, start, normal, mask, 6, 0.5f, out face)
                ? face + RingWidth
                : Vector3.Dot(start, normal);

            Vector3 side = Vector3.Cross(Vector3.up, -normal).normalized;
            // Moves start onto the plane, then nudges x along the face and y up.
            Vector3 point = start + normal * (depth - Vector3.Dot(start, normal))
                + side * nudge.x + Vector3.up * nudge.y;
            AddRingOnSurface(parent, material, point, normal, OutputColor);
        }

        static void AddRingOnSurface(Transform parent, Material material, Vector3 center, Vector3 normal, Color color)
        {
            // side lies horizontal in the ring's plane. For a near-vertical normal the cross
            // product is shorter than 0.1, so world right is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, normal);
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.right;
            }
            side.Normalize();
            Vector3 side2 = Vector3.Cross(normal, side).normalized;
            AddRing(parent, material, center, side, side2, MachineRingRadius, color, normal);
        }

        /// <summary>
        /// The input ring is added first and gets Index 0, the output Index 1; the arrows add no
        /// sockets.
        /// </summary>
        static GameObject BuildConveyorRings(Piece piece, Material material)
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            Transform tf = piece.transform;
            // Input on -Z, output on +Z.
            AddConveyorRing(root.transform, tf, material, new Vector3(0f, 0.1f, -0.182f), Vector3.back, InputColor);
            AddConveyorRing(root.transform, tf, material, new Vector3(0f, 0.1f, 0.182f), Vector3.forward, OutputColor);
            AddPortArrow(root.transform, tf, new Vector3(0f, 0.1f, -0.182f), Vector3.back, true, InputColor);
            AddPortArrow(root.transform, tf, new Vector3(0f, 0.1f, 0.182f), Vector3.forward, false, OutputColor);

            return root;
        }

        /// <summary>
        /// The dual adapter takes input at local +x and outputs at −x. Any adapter name other than
        /// dual or in gets only the output port.
        /// </summary>
        static GameObject BuildAdapterRings(Piece piece, Material material, string name)
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            Transform tf = piece.transform;
            // Each adapter rings only its real ports.
            if (name == Conveyor.AdapterDualName)
            {
                AddJunctionRing(root.transform, tf, material, new Vector3(0.16f, 0.105f, 0f), Vector3.right, InputColor);
                AddJunctionRing(root.transform, tf, material, new Vector3(-0.16f, 0.105f, 0f), Vector3.left, OutputColor);
                AddPortArrow(root.transform, tf, new Vector3(0.16f, 0.105f, 0f), Vector3.right, true, InputColor);
                AddPortArrow(root.transform, tf, new Vector3(-0.16f, 0.105f, 0f), Vector3.left, false, OutputColor);
            }
            else if (name == Conveyor.AdapterInName)
            {
                AddJunctionRing(root.transform, tf, material, new Vector3(0.135f, 0.08f, 0f), Vector3.right, InputColor);
                AddPortArrow(root.transform, tf, new Vector3(0.135f, 0.08f, 0f), Vector3.right, true, InputColor);
            }
            else
            {
                AddJunctionRing(root.transform, tf, material, new Vector3(-0.135f, 0.08f, 0f), Vector3.left, OutputColor);
                AddPortArrow(root.transform, tf, new Vector3(-0.135f, 0.08f, 0f), Vector3.left, false, OutputColor);
            }

            return root;
        }

        static void AddPortArrow(Transform parent, Transform root, Vector3 localMouth, Vector3 localOut, bool inward, Color color)
        {
            // Turns the piece-local mouth and direction into world space, with the piece's up as
            // the orientation hint.
            BuildArrow(parent, root.TransformPoint(localMouth), root.TransformDirection(localOut).normalized, root.up, inward, color, true);
        }

        /// <summary>Adds port arrows to a build ghost, once.</summary>
        internal static void AttachGhostArrows(GameObject ghost, string name)
        {
            // A child named DRAROVIO_GhostArrows marks a ghost that already has arrows, so repeat
            // calls add nothing.
            if (ghost.transform.Find("DRAROVIO_GhostArrows") != null)
            {
                return;
            }
            string n = CleanName(name);
            var layer = new GameObject("DRAROVIO_GhostArrows");
            // Parented without keeping world position and with zero local offset and rotation, so
            // the layer shares the ghost's own frame.
            layer.transform.SetParent(ghost.transform, false);
            layer.transform.localPosition = Vector3.zero;
            layer.transform.localRotation = Quaternion.identity;
            PortArrows.Build(layer.transform, n);
        }

        /// <summary>
        /// Arrow off a pipe mouth, along the outward direction, pointing
        /// into the mouth for inputs and away from it for outputs. `side` is
        /// used only to orient the mesh's local x/y plane.
        /// </summary>
        internal static void BuildArrow(Transform parent, Vector3 mouth, Vector3 outward, Vector3 side, bool inward, Color color, bool worldSpace)
        {
            // The arrow spans from 0.1 to 0.32 m out of the mouth. That 0.22 m equals the mesh's
            // length from base to tip.
            Vector3 near = mouth + outward * 0.1f;
            Vector3 far = mouth + outward * 0.32f;
            // Input arrows start at the far end and point in; output arrows start at the near end
            // and point out.
            Vector3 pos = inward ? far : near;
            Vector3 axis = ((inward ? near : far) - pos).normalized;

            var arrow = new GameObject("Arrow");
            arrow.transform.SetParent(parent, false);
            // When `side` is parallel to the arrow axis, use world right as
            // the up hint instead.
            Vector3 radialHint = Mathf.Abs(Vector3.Dot(axis, side.normalized)) > 0.99f
                ? Vector3.right : side;
            // LookRotation puts the mesh's +Z along axis. worldSpace decides whether pos and rot
            // are world values or relative to parent.
            Quaternion rot = Quaternion.LookRotation(axis, radialHint);
            if (worldSpace)
            {
                arrow.transform.position = pos;
                arrow.transform.rotation = rot;
            }
            else
            {
                arrow.transform.localPosition = pos;
                arrow.transform.localRotation = rot;
            }

            // Every arrow gets its own mesh, because colors are baked per arrow; the mesh
            // reference is handed to ArrowMeshOwner.
            Mesh mesh = BuildArrowMesh(arrow.transform, color);
            MeshFilter filter = arrow.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer meshRenderer = arrow.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = GetArrowMaterial();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;

            ArrowMeshOwner owner = arrow.AddComponent<ArrowMeshOwner>();
            owner.Mesh = mesh;
        }

        static Material GetArrowMaterial()
        {
            if (arrowMaterial == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    return GetJunctionMaterial();
                }
                arrowMaterial = new Material(shader);
                // Alpha-blended, back faces culled, drawn on top.
                arrowMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                arrowMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                arrowMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                arrowMaterial.SetInt("_ZWrite", 0);
                arrowMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                // Queue 4001 draws arrows after the junction material's 4000.
                arrowMaterial.renderQueue = 4001;
            }
            return arrowMaterial;
        }

        /// <summary>Arrow mesh along local +Z: a shaft, a collar and a cone head, vertex-colored.</summary>
        static Mesh BuildArrowMesh(Transform frame, Color color)
        {
            // Shaft radius 0.01 and collar radius 0.03; the tip is at z 0.22. The mesh has 85
            // vertices (one cap center plus 7 per side) and 72 triangles (6 per side).
            const float shaftLength = 0.145f;
            const int sides = 12;

            // Simple directional shading baked into the vertex colors.
            Vector3 light = new Vector3(0.35f, 0.8f, 0.45f).normalized;

            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();

            Func<Vector3, Vector3, int> vertex = (position, normal) =>
            {
                // lit maps the normal's alignment with light from [−1,1] to [0,1], so shade runs
                // 0.45 to 1.1 and channels clamp at 1. A fully lit channel of 0.9 becomes 0.99.
                // Shading uses frame's rotation at build time.
                float lit = Vector3.Dot(frame.TransformDirection(normal).normalized, light) * 0.5f + 0.5f;
                float shade = 0.45f + 0.65f * lit;
                vertices.Add(position);
                colors.Add(new Color(
                    Mathf.Min(1f, color.r * shade),
                    Mathf.Min(1f, color.g * shade),
                    Mathf.Min(1f, color.b * shade),
                    color.a));
                return vertices.Count - 1;
            };

            Vector3 endNormal = new Vector3(0f, 0f, -1f);
            int[] shaftBase = new int[sides];
            int[] shaftTop = new int[sides];
            int[] capRim = new int[sides];
            int[] collarInner = new int[sides];
            int[] collarOuter = new int[sides];
            int[] headRim = new int[sides];
            int[] headTip = new int[sides];
            // Points that coincide still get separate vertices with different normals, so shaft,
            // caps and head shade flat with hard edges between them.
            int endCenter = vertex(Vector3.zero, endNormal);
            for (int j = 0; j < sides; j++)
            {
                float ang = 2f * Mathf.PI * j / sides;
                float cx = Mathf.Cos(ang);
                float cy = Mathf.Sin(ang);
                Vector3 rim = new Vector3(cx, cy, 0f);

                // Shaft side.
                shaftBase[j] = vertex(rim * 0.01f, rim);
                shaftTop[j] = vertex(rim * 0.01f + new Vector3(0f, 0f, shaftLength), rim);
                capRim[j] = vertex(rim * 0.01f, endNormal);
                // collarInner sits on the shaft top at radius 0.01 and collarOuter at radius 0.03.
                // Together they form the backward-facing ring under the head.
                collarInner[j] = vertex(rim * 0.01f + new Vector3(0f, 0f, shaftLength), endNormal);

                // Collar out to the head's base rim.
                collarOuter[j] = vertex(rim * 0.03f + new Vector3(0f, 0f, shaftLength), endNormal);
                Vector3 cornerNormal = new Vector3(cx * 0.075f, cy * 0.075f, 0.03f).normalized;
                headRim[j] = vertex(rim * 0.03f + new Vector3(0f, 0f, shaftLength), cornerNormal);

                // Cone point, shaded at its own angle.
                float tipAngle = 2f * Mathf.PI * (j + 0.5f) / sides;
                // Each cone facet gets its own tip vertex, with a normal at the facet's middle
                // angle, so neighboring facets shade differently.
                Vector3 tipPoint = new Vector3(0f, 0f, 0.22f);
                Vector3 tipNormal = new Vector3(
                    Mathf.Cos(tipAngle) * 0.075f,
                    Mathf.Sin(tipAngle) * 0.075f,
                    0.03f).normalized;
                headTip[j] = vertex(tipPoint, tipNormal);
            }
            for (int j = 0; j < sides; j++)
            {
                // Wraps the last side around to the first.
                int next = (j + 1) % sides;
                triangles.Add(shaftBase[j]);
                triangles.Add(shaftBase[next]);
                triangles.Add(shaftTop[j]);
                triangles.Add(shaftBase[next]);
                triangles.Add(shaftTop[next]);
                triangles.Add(shaftTop[j]);

                // End cap fan.
                triangles.Add(endCenter);
                triangles.Add(capRim[next]);
                triangles.Add(capRim[j]);

                // Collar.
                triangles.Add(collarInner[j]);
                triangles.Add(collarOuter[next]);
                triangles.Add(collarOuter[j]);
                triangles.Add(collarInner[j]);
                triangles.Add(collarInner[next]);
                triangles.Add(collarOuter[next]);

                // Cone head.
                triangles.Add(headRim[j]);
                triangles.Add(headRim[next]);
                triangles.Add(headTip[j]);
            }

            var mesh = new Mesh();
            mesh.name = "DRAROVIO_Arrow";
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Like the arrow material but with culling off, so both faces show. It falls back to the
        /// ring material, which can itself be null.
        /// </summary>
        internal static Material GetJunctionMaterial()
        {
            if (junctionMaterial == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    // Fall back to the ring material.
                    return GetMaterial();
                }
                junctionMaterial = new Material(shader);
                // Alpha-blended, double-sided, drawn on top.
                junctionMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                junctionMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                junctionMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                junctionMaterial.SetInt("_ZWrite", 0);
                junctionMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                // Queue 4000 draws junction rings one step before arrows.
                junctionMaterial.renderQueue = 4000;
            }
            return junctionMaterial;
        }

        static GameObject BuildJunctionRings(Piece piece, Material material, bool splitter)
        {
            var root = new GameObject("DRAROVIO_SocketPreview");
            Transform tf = piece.transform;
            // Port positions come from Conveyor's constants: one back port and three front ports
            // at left, center and right.
            float y = Conveyor.JunctionAxis;

            Vector3 input = new Vector3(0f, y, Conveyor.JunctionBackZ);
            Vector3[] outputs =
            {
                new Vector3(-Conveyor.JunctionBarrelX, y, Conveyor.JunctionFrontZ),
                new Vector3(0f, y, Conveyor.JunctionFrontZ),
                new Vector3(Conveyor.JunctionBarrelX, y, Conveyor.JunctionFrontZ)
            };

            // A splitter gets the back input and three front outputs; a combiner reverses the
            // roles. Index follows the order rings are added, so the back port is Index 0 on a
            // splitter and Index 3 on a combiner.
            if (splitter)
            {
                AddJunctionRing(root.transform, tf, material, input, Vector3.back, InputColor);
                AddPortArrow(root.transform, tf, input, Vector3.back, true, InputColor);
                foreach (Vector3 port in outputs)
                {
                    AddJunctionRing(root.transform, tf, material, port, Vector3.forward, OutputColor);
                    AddPortArrow(root.transform, tf, port, Vector3.forward, false, OutputColor);
                }
            }
            else
            {
                foreach (Vector3 port in outputs)
                {
                    AddJunctionRing(root.transform, tf, material, port, Vector3.forward, InputColor);
                    AddPortArrow(root.transform, tf, port, Vector3.forward, true, InputColor);
                }
                AddJunctionRing(root.transform, tf, material, input, Vector3.back, OutputColor);
                AddPortArrow(root.transform, tf, input, Vector3.back, false, OutputColor);
            }

            return root;
        }

        /// <summary>Small ring on a junction or adapter port, facing along the port.</summary>
        static void AddJunctionRing(Transform parent, Transform root, Material material, Vector3 localCenter, Vector3 localNormal, Color color)
        {
            // Ring radius 0.05, smaller than machine rings. For a vertical normal, the piece's
            // right axis replaces the degenerate cross product.
            Vector3 normal = root.TransformDirection(localNormal).normalized;
            Vector3 center = root.TransformPoint(localCenter);

            Vector3 axisU = Vector3.Cross(normal, Vector3.up);
            if (axisU.sqrMagnitude < 0.01f)
            {
                axisU = root.right;
            }
            axisU.Normalize();

            Vector3 axisV = Vector3.Cross(normal, axisU).normalized;

            AddRing(parent, material, center, axisU, axisV, 0.05f, color, normal);
        }

        /// <summary>
        /// Built like AddJunctionRing but with MachineRingRadius.
        /// </summary>
        static void AddConveyorRing(Transform parent, Transform root, Material material, Vector3 localCenter, Vector3 localNormal, Color color)
        {
            Vector3 normal = root.TransformDirection(localNormal).normalized;
            Vector3 center = root.TransformPoint(localCenter);

            Vector3 axisU = Vector3.Cross(normal, Vector3.up);
            if (axisU.sqrMagnitude < 0.01f)
            {
                axisU = root.right;
            }
            axisU.Normalize();

            Vector3 axisV = Vector3.Cross(normal, axisU).normalized;

            AddRing(parent, material, center, axisU, axisV, MachineRingRadius, color, normal);
        }

        static GameObject BuildChestRings(Piece piece, Material material)
        {
            buildItems = null; // chests take anything
            Transform tf = piece.transform;
            Bounds bounds;
            // A chest with no enabled mesh gets no rings, and BuildRings returns null.
            if (!TryGetLocalBounds(tf, out bounds))
            {
                return null;
            }

            var root = new GameObject("DRAROVIO_SocketPreview");
            // Bounds are in the chest's local space; AddFace converts these model-axis offsets to
            // world space.
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;

            // Four sides plus the top, an input/output pair on each.
            AddFace(root.transform, tf, material, c + new Vector3(e.x, 0f, 0f), Vector3.right);
            AddFace(root.transform, tf, material, c - new Vector3(e.x, 0f, 0f), Vector3.left);
            AddFace(root.transform, tf, material, c + new Vector3(0f, 0f, e.z), Vector3.forward);
            AddFace(root.transform, tf, material, c - new Vector3(0f, 0f, e.z), Vector3.back);
            // The bottom face gets no pair. With five faces, inputs take even Index 0 to 8 and
            // outputs odd 1 to 9.
            AddFace(root.transform, tf, material, c + new Vector3(0f, e.y, 0f), Vector3.up);

            return root;
        }

        static void AddFace(Transform parent, Transform root, Material material, Vector3 faceCenterLocal, Vector3 normalLocal)
        {
            Vector3 faceCenter = root.TransformPoint(faceCenterLocal);
            Vector3 normal = root.TransformDirection(normalLocal).normalized;
            // For a face within about 26° of vertical, side is the chest's right axis; otherwise
            // it runs horizontally along the face.
            Vector3 side = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.9f
                ? root.right
                : Vector3.Cross(Vector3.up, -normal).normalized;
            Vector3 side2 = Vector3.Cross(normal, side).normalized;

            // Pair side by side across the middle of the face.
            Vector3 mid = faceCenter + normal * 0.03f;
            AddRing(parent, material, mid - side * PairHalfOffset, side, side2, MachineRingRadius, InputColor, normal);
            AddRing(parent, material, mid + side * PairHalfOffset, side, side2, MachineRingRadius, OutputColor, normal);
        }

        static void AddRing(Transform parent, Material material, Vector3 center, Vector3 u, Vector3 v, float radius, Color color, Vector3 normal)
        {
            // The LineRenderer is a closed loop of 24 world-space points, so a drawn ring stays
            // where it was built even if its parent moves.
            var go = new GameObject("Ring");
            go.transform.SetParent(parent, false);

            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Segments;
            line.widthMultiplier = RingWidth;
            line.material = material;
            line.startColor = color;
            line.endColor = color;
            // No shadows.
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            for (int i = 0; i < Segments; i++)
            {
                // a steps by 15°. Every caller passes perpendicular unit axes u and v, which makes
                // the loop a circle of the given radius.
                float a = i * Mathf.PI * 2f / Segments;
                line.SetPosition(i, center + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius);
            }

            // Every ring is recorded, live or temporary. The buildIndex increment here is what
            // numbers a piece's sockets.
            Sockets.Add(new Socket
            {
                Center = center,
                Normal = normal,
                Line = line,
                BaseColor = color,
                Owner = buildOwner,
                Index = buildIndex++,
                Items = buildItems
            });
        }
    }
}
