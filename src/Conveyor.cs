/*
 * Builds the 3D models for the conveyor, splitter, combiner and three adapter pieces in code and
 * registers them as hammer pieces under an "Automation" category. Register builds each family of
 * meshes between UvPack.Begin and UvPack.Finish, then hands each mesh to RegisterPiece.
 * RegisterPiece strips the prefab's own renderers and colliders, adds a "model" child carrying the
 * mesh and a single sized BoxCollider, and attaches behaviours chosen by piece name. The mesh
 * builders append to shared vertex, UV and triangle lists through AddBox, AddCylinder, AddPrism
 * and AddElbow, which all end in AddQuadUv or AddTriangleUv. Each primitive reports its vertex
 * range to UvPack.Add under whatever UvPack.Tag was set last. Awake then runs on each placed copy
 * to swap in a textured material and add per-kind visual components.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Every prefab registered here gets this component, so its Awake runs on each placed conveyor,
    /// junction and adapter.
    /// </summary>
    internal class Conveyor : MonoBehaviour
    {
        /// <summary>
        /// These names are matched by prefix (StartsWith) in IsJunction, IsAdapter and Awake, so a
        /// spawned copy whose name carries Unity's "(Clone)" suffix still matches.
        /// </summary>
        internal const string PieceName = "DRAROVIO_Conveyor";
        internal const string SplitterName = "DRAROVIO_Splitter";
        internal const string CombinerName = "DRAROVIO_Combiner";
        internal const string AdapterDualName = "DRAROVIO_AdapterDual";
        internal const string AdapterInName = "DRAROVIO_AdapterIn";
        internal const string AdapterOutName = "DRAROVIO_AdapterOut";

        // Shared line height for everything that connects with pipes.
        internal const float JunctionAxis = 0.075f;
        internal const float JunctionBackZ = -0.13f;   // rear hatch centre
        internal const float JunctionFrontZ = 0.2f;    // front hatch centre
        /// <summary>
        /// The side barrels of the junction sit at x = ±0.16, and AddElbow uses the same value as
        /// the x where each bend ends.
        /// </summary>
        internal const float JunctionBarrelX = 0.16f;  // lateral barrel offset from the body centre

        internal static bool IsJunction(string name)
        {
            // Splitter and combiner share one mesh and one collider, so this single test picks
            // both out.
            return name.StartsWith(SplitterName) || name.StartsWith(CombinerName);
        }

        internal static bool IsAdapter(string name)
        {
            // The three adapter prefixes share the "DRAROVIO_Adapter" stem but differ after it, so
            // no adapter name also matches another adapter's prefix.
            return name.StartsWith(AdapterDualName)
                || name.StartsWith(AdapterInName)
                || name.StartsWith(AdapterOutName);
        }

        internal static void Register(ConfigFile config, Sprite icon)
        {
            // Each Begin/Finish pair brackets one group of meshes; the three adapter variants are
            // built inside the same "adapter" group.
            UvPack.Begin("conveyor");
            Mesh mesh = BuildMesh();
            UvPack.Finish();
            UvPack.Begin("junction");
            Mesh junction = BuildJunctionMesh();
            UvPack.Finish();
            UvPack.Begin("adapter");
            Mesh dual = BuildAdapterMesh(0);
            Mesh adapterIn = BuildAdapterMesh(1);
            Mesh adapterOut = BuildAdapterMesh(-1);
            UvPack.Finish();
            RegisterPiece(config, PieceName, "Conveyor",
                "Moves items from the box or machine on its input pipe to the one on its output pipe.",
                "Bronze:2,Wood:2", mesh,
                new Vector3(0.32f, 0.27f, 0.46f), new Vector3(0f, 0.135f, 0f), icon);
            // The same junction mesh object is passed for both splitter and combiner. Its collider
            // spans x ±0.23, which covers the side barrels at 0.16 + 0.068 radius = 0.228. It
            // spans z -0.145 to 0.215, which covers the rear hatch end at -0.13 and the front
            // stubs ending at 0.2.
            RegisterPiece(config, SplitterName, "Splitter",
                "Shares a conveyor's items between up to three outputs.",
                "Bronze:3,Wood:3", junction,
                new Vector3(0.46f, 0.19f, 0.36f), new Vector3(0f, 0.09f, 0.035f), icon);
            RegisterPiece(config, CombinerName, "Combiner",
                "Brings up to three inputs together into one output for a conveyor.",
                "Bronze:3,Wood:3", junction,
                new Vector3(0.46f, 0.19f, 0.36f), new Vector3(0f, 0.09f, 0.035f), icon);
            // Adapters are a small cube bolted onto a box or machine with a pipe stub sticking out.
            RegisterPiece(config, AdapterDualName, "Storage adapter",
                "Bolts onto a box so pipes can connect to it: one input and one output.",
                "Bronze:1,Wood:1", dual,
                new Vector3(0.34f, 0.24f, 0.26f), new Vector3(0f, 0.12f, 0f), icon);
            // The input adapter's barrel points toward +x (side 1), so its collider centre is
            // shifted +0.0375. The output adapter below uses side -1 and is shifted the same
            // amount toward -x.
            RegisterPiece(config, AdapterInName, "Input adapter",
                "Bolts onto a machine so a pipe can bring items in.",
                "Bronze:1,Wood:1", adapterIn,
                new Vector3(0.28f, 0.17f, 0.17f), new Vector3(0.0375f, 0.085f, 0f), icon);
            RegisterPiece(config, AdapterOutName, "Output adapter",
                "Bolts onto a machine so a pipe can take items out.",
                "Bronze:1,Wood:1", adapterOut,
                new Vector3(0.28f, 0.17f, 0.17f), new Vector3(-0.0375f, 0.085f, 0f), icon);
        }

        /// <summary>
        /// Positive side puts the single barrel on +x and is used for the input adapter; negative
        /// side puts it on -x and is used for the output adapter. Any non-zero value is used
        /// directly as the x scale, so only ±1 keeps the offsets as intended.
        /// </summary>
        private static Mesh BuildAdapterMesh(int side) // 0 = two barrels (dual), -1/1 = single barrel
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            if (side == 0)
            {
                // The plate's top is at y 0.02. Bolts centred at 0.026 with length 0.012 span 0.02
                // to 0.032, so they sit on it.
                UvPack.Tag = "dual base plate"; AddBox(v, uv, t, new Vector3(0f, 0.01f, 0f), new Vector3(0.30f, 0.02f, 0.24f));
                UvPack.Tag = "dual bolts";
                // The nested loop over two xs and two zs places four bolts, one near each corner
                // of the plate.
                float[] xs = { -0.125f, 0.125f }, zs = { -0.095f, 0.095f };
                foreach (float x in xs)
                    foreach (float z in zs)
                        AddCylinder(v, uv, t, new Vector3(x, 0.026f, z), Vector3.up, 0.012f, 0.012f, 6);
                // Centred at 0.105 with height 0.17, the body spans y 0.02 to 0.19, resting on the
                // plate.
                UvPack.Tag = "dual body"; AddBox(v, uv, t, new Vector3(0f, 0.105f, 0f), new Vector3(0.20f, 0.17f, 0.18f));
                // Front grill panel with slats.
                UvPack.Tag = "dual front panel frame"; AddBox(v, uv, t, new Vector3(0f, 0.105f, 0.095f), new Vector3(0.15f, 0.12f, 0.01f));
                UvPack.Tag = "dual grill slats";
                // There are seven slats from y 0.058 up to 0.058 + 6·0.0155 = 0.151, inside the
                // frame's 0.045 to 0.165. At z 0.103 they stand proud of the frame face at 0.1.
                for (int i = 0; i < 7; i++) AddBox(v, uv, t, new Vector3(0f, 0.058f + i * 0.0155f, 0.103f), new Vector3(0.13f, 0.008f, 0.008f));
                UvPack.Tag = "dual ports";
                foreach (float side2 in new[] { -1f, 1f })
                {
                    // AddCylinder takes radius before length, so this is a wide, thin disc. At x
                    // ±0.1075 with length 0.015 it spans 0.1 to 0.115, flush with the body's side
                    // face at x = 0.1.
                    AddCylinder(v, uv, t, new Vector3(side2 * 0.1075f, 0.105f, 0f), new Vector3(side2, 0f, 0f), 0.075f, 0.015f, 18);
                    // Collar on the outboard end of the barrel.
                    AddCylinder(v, uv, t, new Vector3(side2 * 0.13f, 0.105f, 0f), new Vector3(side2, 0f, 0f), 0.058f, 0.060f, 16);
                }
            }
            else
            {
                // Converted to float so it can scale the x offsets and also serve as the barrel
                // axis direction.
                float side2 = side;
                // Single barrel points out on its own side only.
                UvPack.Tag = "single base plate";
                AddBox(v, uv, t, new Vector3(0f, 0.01f, 0f), new Vector3(0.16f, 0.02f, 0.16f));
                UvPack.Tag = "single bolts";
                float[] offs = { -0.062f, 0.062f };
                foreach (float x in offs)
                    foreach (float z in offs)
                        AddCylinder(v, uv, t, new Vector3(x, 0.025f, z), Vector3.up, 0.01f, 0.01f, 6);
                // A 0.12 cube centred at y 0.08 spans 0.02 to 0.14, sitting on the 0.02-thick
                // plate.
                UvPack.Tag = "single body"; AddBox(v, uv, t, new Vector3(0f, 0.08f, 0f), new Vector3(0.12f, 0.12f, 0.12f));
                // Front grill panel with slats.
                UvPack.Tag = "single panel frame"; AddBox(v, uv, t, new Vector3(0f, 0.08f, 0.063f), new Vector3(0.09f, 0.09f, 0.006f));
                UvPack.Tag = "single grill slats";
                // There are five slats from y 0.052 to 0.052 + 4·0.0145 = 0.11.
                for (int i = 0; i < 5; i++) AddBox(v, uv, t, new Vector3(0f, 0.052f + i * 0.0145f, 0.068f), new Vector3(0.08f, 0.007f, 0.006f));
                UvPack.Tag = "single port";
                // The port spans x 0.06 to 0.075 (times side), starting at the body face. The
                // collar below, centred at 0.105 with length 0.06, continues from 0.075 to 0.135.
                AddCylinder(v, uv, t, new Vector3(side2 * 0.0675f, 0.08f, 0f), new Vector3(side2, 0f, 0f), 0.07f, 0.015f, 16);
                // Collar on the outboard end of the barrel.
                AddCylinder(v, uv, t, new Vector3(side2 * 0.105f, 0.08f, 0f), new Vector3(side2, 0f, 0f), 0.058f, 0.060f, 16);
            }
            // Every primitive adds its own unshared vertices, so RecalculateNormals gives each
            // face flat normals and the model looks faceted.
            Mesh m = new Mesh();
            m.name = side == 0 ? AdapterDualName : side > 0 ? AdapterInName : AdapterOutName;
            m.SetVertices(v);
            // UvPack.Track receives the mesh together with the UV and triangle lists before the
            // triangles are set, as in every builder here.
            UvPack.Track(m, uv, t);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static void RegisterPiece(ConfigFile config, string name, string title, string description, string defaultCost, Mesh mesh,
            Vector3 colliderSize, Vector3 colliderCenter, Sprite icon)
        {
            // The cost string has the form "Bronze:2,Wood:2". Each item/amount pair that
            // Costs.Parse yields from the configured value, given the default as well, becomes one
            // requirement.
            ConfigEntry<string> costEntry = Costs.Bind(name, title, defaultCost, "build a " + title.ToLower());
            PieceConfig pc = new PieceConfig();
            pc.Name = title;
            pc.Description = description;
            pc.PieceTable = PieceTables.Hammer;
            pc.Category = "Automation";
            // A null sprite is replaced by a generated plain tile, so the piece always has an
            // icon.
            pc.Icon = icon != null ? icon : FallbackIcon();
            foreach (KeyValuePair<string, int> cost in Costs.Parse(costEntry.Value, defaultCost))
                pc.AddRequirement(new RequirementConfig(cost.Key, cost.Value, 0, true));

            CustomPiece piece = new CustomPiece(name, true, pc);
            GameObject prefab = piece.PiecePrefab;
            int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
            prefab.layer = nonSolid;
            // DestroyImmediate removes these at once instead of at frame end. Because of that, the
            // later GetComponentInChildren<MeshRenderer> in Awake finds the model child's renderer
            // rather than a leftover.
            foreach (MeshRenderer visual in prefab.GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(visual);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(filter);
            // Only the collider added below shapes the piece.
            foreach (Collider stray in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(stray);

            ZNetView nview = prefab.GetComponent<ZNetView>();
            // The null check lets registration continue even if the prefab has no ZNetView.
            if (nview != null) nview.m_persistent = true;

            // The mesh lives on a child with the same non-solid layer, so the root keeps only the
            // collider and behaviours.
            GameObject visualChild = new GameObject("model");
            visualChild.layer = nonSolid;
            visualChild.transform.SetParent(prefab.transform, false);
            visualChild.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rend = visualChild.AddComponent<MeshRenderer>();
            // Shaders are tried in order; if none is found, the renderer gets no material here and
            // relies on Awake's PieceTextures lookup.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader != null)
            {
                Material mat = new Material(shader);
                // This is the same grey-brown as the fallback icon.
                mat.color = new Color(0.35f, 0.33f, 0.3f);
                rend.sharedMaterial = mat;
            }

            // This is the only collider left on the prefab, sized and centred per piece by the
            // caller's numbers.
            BoxCollider col = prefab.AddComponent<BoxCollider>();
            col.size = colliderSize;
            col.center = colliderCenter;

            prefab.AddComponent<Conveyor>();
            // Adapters get AdapterHost, junctions get JunctionHover, and only the conveyor gets
            // ConveyorInteract. That last test is an exact name match, unlike the prefix tests.
            if (IsJunction(name)) prefab.AddComponent<JunctionHover>();
            if (IsAdapter(name)) prefab.AddComponent<AdapterHost>();
            if (name == PieceName) prefab.AddComponent<ConveyorInteract>();
            PieceManager.Instance.AddPiece(piece);
        }

        private static Sprite FallbackIcon()
        {
            // An 8×8 texture filled with one colour and wrapped in a sprite with a centred pivot.
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            Color c = new Color(0.35f, 0.33f, 0.3f, 1f);
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                    tex.SetPixel(x, y, c);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        }

        private void Awake()
        {
            // When ZNet.instance is null, this still runs the visual setup; it only returns on a
            // dedicated server.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // no graphics on a server

            MeshRenderer renderer = GetComponentInChildren<MeshRenderer>();
            if (renderer != null)
            {
                // The lookup uses the placed object's own name. A null result leaves the plain
                // tinted material set in RegisterPiece.
                Material tex = PieceTextures.For(gameObject.name);
                if (tex != null) renderer.sharedMaterial = tex;
            }
            // The GetComponent checks stop a second copy being added if the component is already
            // present.
            if (gameObject.name.StartsWith(PieceName) && GetComponent<ConveyorLight>() == null)
                gameObject.AddComponent<ConveyorLight>();
            if (gameObject.name.StartsWith(AdapterDualName) && GetComponent<AdapterScreen>() == null)
                gameObject.AddComponent<AdapterScreen>();
            // Conveyors and junctions get MountFeet, but adapters don't.
            if ((gameObject.name.StartsWith(PieceName) || IsJunction(gameObject.name)) && GetComponent<MountFeet>() == null)
                gameObject.AddComponent<MountFeet>();
        }

        private static Mesh BuildMesh()
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            UvPack.Tag = "conveyor body";
            // The body spans y 0 to 0.17 and z ±0.17. The step above, centred at 0.205 with height
            // 0.07, spans 0.17 to 0.24.
            AddBox(v, uv, t, new Vector3(0f, 0.085f, 0f), new Vector3(0.30f, 0.17f, 0.34f));
            UvPack.Tag = "conveyor top step";
            AddBox(v, uv, t, new Vector3(0f, 0.205f, 0f), new Vector3(0.24f, 0.07f, 0.28f));
            // Collars on both ports.
            UvPack.Tag = "conveyor collars";
            // Both collars are thin discs (length 0.012) spanning z 0.17 to 0.182 on each end,
            // just outside the body's faces. The collider's z half-size of 0.23 encloses them.
            AddCylinder(v, uv, t, new Vector3(0f, 0.1f, 0.176f), Vector3.forward, 0.108f, 0.012f, 16);
            AddCylinder(v, uv, t, new Vector3(0f, 0.1f, -0.176f), Vector3.back, 0.108f, 0.012f, 16);
            UvPack.Tag = "conveyor bolts";
            float[] ox = { -0.085f, 0.085f }, bz = { -0.105f, 0.105f };
            foreach (float x in ox)
                foreach (float z in bz)
                    AddCylinder(v, uv, t, new Vector3(x, 0.246f, z), Vector3.up, 0.014f, 0.012f, 6);
            UvPack.Tag = "conveyor arrow";
            // The shaft runs z -0.08 to 0.02, and the prism head starts at z 0.02 and reaches
            // 0.09, so the arrow points toward +z.
            AddBox(v, uv, t, new Vector3(0f, 0.245f, -0.03f), new Vector3(0.03f, 0.01f, 0.1f));
            AddPrism(v, uv, t, new Vector3(0f, 0.24f, 0.02f), 0.05f, 0.07f, 0.01f);
            Mesh m = new Mesh();
            m.name = PieceName;
            m.SetVertices(v);
            UvPack.Track(m, uv, t);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh BuildJunctionMesh()
        {
            // A central body with a rear barrel, bent pipes spreading to the outer barrels
            // and three front barrels.
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float axis = JunctionAxis;
            UvPack.Tag = "junction body";
            // The body's radius equals the axis height of 0.075, so its underside touches y = 0.
            // It spans z -0.1 to 0.05.
            AddCylinder(v, uv, t, new Vector3(0f, axis, -0.025f), Vector3.forward, JunctionAxis, 0.15f, 20);
            // Rear collar and barrel.
            AddCylinder(v, uv, t, new Vector3(0f, axis, -0.08f), Vector3.forward, 0.083f, 0.016f, 20);
            // Centred at -0.115 with length 0.03, the rear barrel ends at z -0.13, the value of
            // JunctionBackZ.
            AddCylinder(v, uv, t, new Vector3(0f, axis, -0.115f), Vector3.back, 0.05f, 0.03f, 14);
            UvPack.Tag = "junction ribs";
            foreach (float rx in new[] { -0.025f, 0f, 0.025f })
                AddBox(v, uv, t, new Vector3(rx, axis + 0.079f, -0.03f), new Vector3(0.012f, 0.010f, 0.05f));
            UvPack.Tag = "junction bent pipes";
            AddElbow(v, uv, t, -1f, axis);
            AddElbow(v, uv, t, 1f, axis);
            // Each front barrel: a straight port, a collar and an end stub.
            UvPack.Tag = "junction barrels";
            foreach (float side in new[] { -JunctionBarrelX, 0f, JunctionBarrelX })
            {
                // Each front port spans z 0.05 to 0.17, starting at the body's front end. The end
                // stub at 0.185 with length 0.03 finishes at z 0.2, the value of JunctionFrontZ.
                AddCylinder(v, uv, t, new Vector3(side, axis, 0.11f), Vector3.forward, 0.068f, 0.12f, 18);
                AddCylinder(v, uv, t, new Vector3(side, axis, 0.08f), Vector3.forward, 0.074f, 0.012f, 18);
                AddCylinder(v, uv, t, new Vector3(side, axis, 0.185f), Vector3.forward, 0.05f, 0.03f, 14);
            }
            Mesh m = new Mesh();
            // This name differs from both piece names because splitter and combiner share the
            // mesh.
            m.name = "DRAROVIO_Junction";
            m.SetVertices(v);
            UvPack.Track(m, uv, t);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // One piece of pipe bent 90 degrees from the body out to a side barrel.
        private static void AddElbow(List<Vector3> v, List<Vector2> uv, List<int> t,
            float side, float axisY)
        {
            // With r = 0.16, inEnd's x is side·(0.16 - 0.09) = side·0.07, the same as inStart. The
            // straight piece therefore has zero length, and the guard below skips it rather than
            // normalizing a zero vector.
            float r = JunctionBarrelX;
            // Flat piece into the bend.
            Vector3 inStart = new Vector3(side * 0.07f, axisY, -0.06f);
            Vector3 inEnd = new Vector3(side * (r - 0.09f), axisY, -0.06f);
            if ((inEnd - inStart).magnitude > 0.001f) AddCylinder(v, uv, t, (inStart + inEnd) * 0.5f, (inEnd - inStart).normalized, 0.05f, (inEnd- inStart).magnitude, 10);
            // Smooth 90-degree curve from z=-0.06 to the barrel's line.
            Vector3 p0 = new Vector3(side * (r - 0.09f), axisY, 0.03f);
            Vector3 prev = inEnd;
            // The tangent starts along ±x, matching the straight run, and turns to +z by the last
            // step.
            Vector3 prevTangent = new Vector3(side, 0f, 0f);
            const int segs = 8;
            // The loop starts at i = 1 because the a = 0 point is already in prev. Each of the 8
            // steps turns π/16, and each segment's end ring reuses the tangent the next one starts
            // with, so the rings line up.
            for (int i = 1; i <= segs; i++)
            {
                float a = (float)i / segs * Mathf.PI * 0.5f;
                Vector3 p = p0 + 0.09f * new Vector3(side * Mathf.Sin(a), 0f, -Mathf.Cos(a));
                // This is the derivative of the point formula with respect to a, so each ring is
                // square to the curve at that point.
                Vector3 tangent = new Vector3(side * Mathf.Cos(a), 0f, Mathf.Sin(a));
                AddBendSegment(v, uv, t, prev, prevTangent, p, tangent, 0.05f, 10);
                prev = p;
                prevTangent = tangent;
            }
            // Stub out to the barrel.
            Vector3 stubStart = new Vector3(side * r, axisY, 0.03f);
            // The stub runs z 0.03 to 0.06, reaching into the front side barrel, which starts at z
            // 0.05.
            Vector3 stubEnd = new Vector3(side * r, axisY, 0.06f);
            AddCylinder(v, uv, t, (stubStart + stubEnd) * 0.5f, (stubEnd - stubStart).normalized, 0.05f, (stubEnd - stubStart).magnitude, 10);
        }

        // A tube of fixed diameter between two points with their own tangents.
        private static void AddBendSegment(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 p0, Vector3 t0, Vector3 p1, Vector3 t1, float radius, int segments)
        {
            // Each end ring lies in the plane spanned by up and a horizontal vector perpendicular
            // to that end's tangent. This needs horizontal tangents, which AddElbow always passes
            // (y = 0).
            Vector3 u0 = Vector3.Cross(t0, Vector3.up).normalized, u1 = Vector3.Cross(t1, Vector3.up).normalized;
            float circ = 2f * Mathf.PI * radius;
            // The V coordinate uses the straight distance between the end points, not the curved
            // length.
            float arc = Vector3.Distance(p0, p1);
            int firstVertex = v.Count;
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float b = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 s00 = Vector3.up * Mathf.Cos(a) + u0 * Mathf.Sin(a), s01 = Vector3.up * Mathf.Cos(b) + u0 * Mathf.Sin(b);
                Vector3 s10 = Vector3.up * Mathf.Cos(a) + u1 * Mathf.Sin(a), s11 = Vector3.up * Mathf.Cos(b) + u1 * Mathf.Sin(b);
                // The sum of the four ring directions gives the outward side, which AddQuadUv uses
                // to pick the winding.
                AddQuadUv(v, uv, t, p0 + s00 * radius, p0 + s01 * radius, p1 + s11 * radius, p1 + s10 * radius,
                    s00 + s01 + s10 + s11,
                    new Vector2((float)i / segments * circ, 0f), new Vector2((float)(i + 1) / segments * circ, 0f),
                    new Vector2((float)(i + 1) / segments * circ, arc), new Vector2((float)i / segments * circ, arc));
            }
            UvPack.Add(firstVertex, v.Count - firstVertex);
        }

        private static void AddQuadUv(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
            // If the face normal from this cross-product order points along outward, or is exactly
            // perpendicular to it, the given order is kept; otherwise the second and third corners
            // are swapped. The caller only needs a rough outward direction, not a consistent
            // corner order.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f)
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            else
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }

        private static void AddQuad(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
        {
            // This sets up a planar UV frame in world units: u along a→b, and w as d−a with its u
            // part removed. For the conveyor body's 0.30×0.34 top, the UVs come out (0,0),
            // (0.3,0), (0.3,0.34), (0,0.34).
            Vector3 u = (b - a).normalized;
            Vector3 w = d - a;
            w = (w - u * Vector3.Dot(w, u)).normalized;
            int firstVertex = v.Count;
            AddQuadUv(v, uv, t, a, b, c, d, outward,
                Vector2.zero, new Vector2(Vector3.Dot(b - a, u), 0f),
                new Vector2(Vector3.Dot(c - a, u), Vector3.Dot(c - a, w)),
                new Vector2(0f, Vector3.Dot(d - a, w)));
            UvPack.Add(firstVertex, 4);
        }

        private static void AddTriangleUv(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 outward,
            Vector2 ua, Vector2 ub, Vector2 uc)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            uv.Add(ua); uv.Add(ub); uv.Add(uc);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f)
                t.AddRange(new[] { i, i + 1, i + 2 });
            else
                t.AddRange(new[] { i, i + 2, i + 1 });
        }

        private static void AddTriangle(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            // This uses the same frame as AddQuad, with c−a giving the second axis.
            Vector3 u = (b - a).normalized;
            Vector3 w = c - a;
            w = (w - u * Vector3.Dot(w, u)).normalized;
            int firstVertex = v.Count;
            AddTriangleUv(v, uv, t, a, b, c, outward,
                Vector2.zero, new Vector2(Vector3.Dot(b - a, u), 0f),
                new Vector2(Vector3.Dot(c - a, u), Vector3.Dot(c - a, w)));
            UvPack.Add(firstVertex, 3);
        }

        private static void AddBox(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 center, Vector3 size)
        {
            // Each of the six faces gets its own four vertices, so a box adds 24 vertices and 36
            // indices. The corner orders differ per face, and AddQuadUv's winding check makes each
            // face point toward the given normal.
            Vector3 h = size * 0.5f;
            Vector3 px = new Vector3(h.x, 0f, 0f), py = new Vector3(0f, h.y, 0f), pz = new Vector3(0f, 0f, h.z);
            AddQuad(v, uv, t, center + px - py - pz, center + px + py - pz, center + px + py + pz, center + px - py + pz, Vector3.right);
            AddQuad(v, uv, t, center - px - py - pz, center - px + py - pz, center - px + py + pz, center - px - py + pz, Vector3.left);
            AddQuad(v, uv, t, center - px + py - pz, center + px + py - pz, center + px + py + pz, center - px + py + pz, Vector3.up);
            AddQuad(v, uv, t, center - px - py - pz, center + px - py - pz, center + px - py + pz, center - px - py + pz, Vector3.down);
            AddQuad(v, uv, t, center - px - py + pz, center + px - py + pz, center + px + py + pz, center - px + py + pz, Vector3.forward);
            AddQuad(v, uv, t, center - px - py - pz, center + px - py - pz, center + px + py - pz, center - px + py - pz, Vector3.back);
        }

        // Closed tube centred at `center`, long axis along `axis`.
        private static void AddCylinder(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 center, Vector3 axis, float radius, float length, int segments)
        {
            // The reference vector is switched to right when axis is near vertical, so the cross
            // product never collapses. The axis must be unit length, as every caller's is, or the
            // length offsets and basis scale with it.
            Vector3 helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            helper = Vector3.Cross(axis, helper).normalized;
            Vector3 across = Vector3.Cross(axis, helper);
            Vector3 e1 = center - axis * (length * 0.5f);
            Vector3 e2 = center + axis * (length * 0.5f);
            // Side UVs run around the circumference in world units and along the length, so
            // textures keep their scale across cylinders of different size.
            float circ = 2f * Mathf.PI * radius;
            int firstVertex = v.Count;
            for (int i = 0; i < segments; i++)
            {
                float a0 = (float)i / segments * Mathf.PI * 2f;
                float a1 = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 u0 = helper * Mathf.Cos(a0) + across * Mathf.Sin(a0);
                Vector3 u1 = helper * Mathf.Cos(a1) + across * Mathf.Sin(a1);
                float x0 = (float)i / segments * circ, x1 = (float)(i + 1) / segments * circ;
                AddQuadUv(v, uv, t, e1 + u0 * radius, e1 + u1 * radius, e2 + u1 * radius, e2 + u0 * radius, u0 + u1,
                    new Vector2(x0, 0f), new Vector2(x1, 0f), new Vector2(x1, length), new Vector2(x0, length));
            }
            UvPack.Add(firstVertex, v.Count - firstVertex);
            firstVertex = v.Count;
            // This is the cap at the +axis end: a fan of triangles from the end centre, with UVs
            // laid on a disc centred at (radius, radius).
            for (int i = 0; i < segments; i++)
            {
                float a0 = (float)i / segments * Mathf.PI * 2f;
                float a1 = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 u0 = helper * Mathf.Cos(a0) + across * Mathf.Sin(a0);
                Vector3 u1 = helper * Mathf.Cos(a1) + across * Mathf.Sin(a1);
                AddTriangleUv(v, uv, t, e2, e2 + u0 * radius, e2 + u1 * radius, axis,
                    new Vector2(radius, radius), new Vector2(radius + Mathf.Cos(a0) * radius, radius + Mathf.Sin(a0) * radius),
                    new Vector2(radius + Mathf.Cos(a1) * radius, radius + Mathf.Sin(a1) * radius));
            }
            UvPack.Add(firstVertex, v.Count - firstVertex);
            firstVertex = v.Count;
            // This is the cap at the −axis end, facing −axis. With three ranges per cylinder, 16
            // segments give 64 + 48 + 48 = 160 vertices.
            for (int i = 0; i < segments; i++)
            {
                float a0 = (float)i / segments * Mathf.PI * 2f;
                float a1 = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 u0 = helper * Mathf.Cos(a0) + across * Mathf.Sin(a0);
                Vector3 u1 = helper * Mathf.Cos(a1) + across * Mathf.Sin(a1);
                AddTriangleUv(v, uv, t, e1, e1 + u0 * radius, e1 + u1 * radius, -axis,
                    new Vector2(radius, radius), new Vector2(radius + Mathf.Cos(a0) * radius, radius + Mathf.Sin(a0) * radius),
                    new Vector2(radius + Mathf.Cos(a1) * radius, radius + Mathf.Sin(a1) * radius));
            }
            UvPack.Add(firstVertex, v.Count - firstVertex);
        }

        // Triangular prism, base triangle centred at baseCenter in XZ.
        private static void AddPrism(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 baseCenter, float halfWidth, float length, float height)
        {
            // The head is a top triangle, a back quad and two slanted side quads. Each side's
            // outward vector, such as (-0.07, 0, 0.05) for the arrow's left side, is perpendicular
            // to its base edge (0.05, 0, 0.07).
            Vector3 front = baseCenter + new Vector3(0f, 0f, length);
            Vector3 left = baseCenter + new Vector3(-halfWidth, 0f, 0f);
            Vector3 right = baseCenter + new Vector3(halfWidth, 0f, 0f);
            Vector3 up = new Vector3(0f, height, 0f);
            AddTriangle(v, uv, t, front + up, left + up, right + up, Vector3.up);
            AddQuad(v, uv, t, left, right, right + up, left + up, Vector3.back);
            AddQuad(v, uv, t, left, front, front + up, left + up, new Vector3(-length, 0f, halfWidth));
            AddQuad(v, uv, t, right, front, front + up, right + up, new Vector3(length, 0f, halfWidth));
        }
    }
}
