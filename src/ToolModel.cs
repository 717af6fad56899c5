/*
 * Builds a flat slab mesh from the opaque pixels of an icon PNG and puts it on the tool prefab in
 * place of the first rendered mesh found there. The slab gets a copy of that renderer's material,
 * with extra maps, gloss and emission stripped. Apply does the build, fits each solid box collider
 * to the slab's bounds and keeps the icon texture, with its alpha forced opaque, in a static
 * field. Refresh later reuses that texture on a copy of the pipe material and does nothing until
 * Apply has stored it. The builder and its quad helper share three static lists, and each build
 * clears them first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // Replaces the Link Tool's mesh and material with a flat wrench slab built
    // from the tool icon.
    internal static class ToolModel
    {
        /// <summary>
        /// Uses the first MeshFilter, inactive children included, that has both a mesh and a
        /// MeshRenderer. If none exists or the slab build returns null, the prefab is left as it
        /// was.
        /// </summary>
        internal static void Apply(GameObject item)
        {
            MeshFilter instanceFilter = null;
            MeshFilter[] filters = item.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i].sharedMesh != null && filters[i].GetComponent<MeshRenderer>() != null)
                {
                    instanceFilter = filters[i];
                    break;
                }
            }
            if (instanceFilter == null)
            {
                Plugin.Log.LogWarning("Tool model: no mesh found on the tool prefab");
                return;
            }

            Texture2D icon;
            Mesh wrench = BuildExtruded(out icon);
            if (wrench == null)
            {
                return;
            }
            MeshRenderer instanceRenderer = instanceFilter.GetComponent<MeshRenderer>();
            // The material is copied, so the shared original is not changed. Its main texture
            // becomes the icon, and a white color leaves the icon's pixels untinted.
            Material wrenchMaterial = new Material(instanceRenderer.sharedMaterial);
            wrenchMaterial.mainTexture = icon;
            wrenchMaterial.color = Color.white;
            Neutral(wrenchMaterial, "startup");

            // Every collider is logged, but only non-trigger boxes are resized. Resetting the
            // box's transform scale to one makes its size equal the slab bounds in local units, so
            // a slab 0.47 long gives a box about 0.47 deep.
            Collider[] colliders = item.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Plugin.Log.LogInfo("Tool collider " + colliders[i].GetType().Name + " on " + colliders[i].name
                    + " trigger " + colliders[i].isTrigger);
                BoxCollider box = colliders[i] as BoxCollider;
                if (box != null && !box.isTrigger)
                {
                    box.transform.localScale = Vector3.one;
                    box.size = wrench.bounds.size;
                    box.center = wrench.bounds.center;
                }
            }

            instanceFilter.sharedMesh = wrench;
            // Rotation and scale are reset because the slab's vertices already carry its size and
            // orientation: length along +Z and thickness along Y.
            instanceFilter.transform.localRotation = Quaternion.identity;
            instanceFilter.transform.localScale = Vector3.one;
            instanceRenderer.sharedMaterials = new Material[] { wrenchMaterial };
            // This is set only after the swap has gone through, and Refresh relies on it to know a
            // slab exists.
            wrenchTexture = icon;
        }

        // Clear every texture but the main one, zero gloss and related values,
        // blacken specular and emission colors, and log the maps cleared.
        private static void Neutral(Material material, string label)
        {
            string cleared = string.Empty;
            string[] textures = material.GetTexturePropertyNames();
            for (int i = 0; i < textures.Length; i++)
            {
                // _MainTex is kept because it holds the icon just assigned. Only maps that are
                // actually set are cleared and named in the log.
                if (textures[i] != "_MainTex" && material.GetTexture(textures[i]) != null)
                {
                    cleared += textures[i] + " ";
                    material.SetTexture(textures[i], null);
                }
            }
            string[] smooth = new string[] { "_Metallic", "_Glossiness", "_Smoothness", "_GlossMapScale", "_Shininess",
                "_SpecularHighlights", "_GlossyReflections", "_BumpScale" };
            for (int i = 0; i < smooth.Length; i++)
            {
                // The HasProperty checks let a shader that lacks any of these properties pass
                // through without errors.
                if (material.HasProperty(smooth[i]))
                {
                    material.SetFloat(smooth[i], 0f);
                }
            }
            string[] colors = new string[] { "_SpecColor", "_EmissionColor" };
            for (int i = 0; i < colors.Length; i++)
            {
                if (material.HasProperty(colors[i]))
                {
                    material.SetColor(colors[i], Color.black);
                }
            }
            Plugin.Log.LogInfo("Tool material (" + label + ") shader " + material.shader.name + ", cleared maps: " + cleared);
        }

        // Rebuilds the wrench material on the tool prefab from the pipe material.
        internal static void Refresh()
        {
            // Returns early until Apply has stored a texture, and while no ObjectDB exists.
            if (wrenchTexture == null || ObjectDB.instance == null)
            {
                return;
            }
            GameObject tool = ObjectDB.instance.GetItemPrefab(Plugin.LinkToolName);
            Material pipeMaterial = PipeTool.GetPipeMaterial();
            if (tool == null || pipeMaterial == null)
            {
                return;
            }
            Material wrenchMaterial = new Material(pipeMaterial);
            wrenchMaterial.mainTexture = wrenchTexture;
            wrenchMaterial.color = Color.white;
            Neutral(wrenchMaterial, "refreshed");
            Plugin.Log.LogInfo("Tool material refreshed on " + tool.name);
            MeshRenderer[] renderers = tool.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Matches on the mesh name given in BuildExtruded, so only renderers that show the
                // slab get the new material.
                if (renderers[i].GetComponent<MeshFilter>() != null
                    && renderers[i].GetComponent<MeshFilter>().sharedMesh != null
                    && renderers[i].GetComponent<MeshFilter>().sharedMesh.name == "DRAROVIO_Wrench")
                {
                    renderers[i].sharedMaterials = new Material[] { wrenchMaterial };
                }
            }
        }

        /// <summary>
        /// Icon texture from the last successful Apply, reused by Refresh.
        /// </summary>
        private static Texture2D wrenchTexture;
        /// <summary>
        /// Scratch buffers that AddSlabQuad appends to and BuildExtruded turns into the mesh. They
        /// are static and cleared at the start of each build.
        /// </summary>
        private static readonly List<Vector3> slabVertices = new List<Vector3>();
        private static readonly List<Vector2> slabUvs = new List<Vector2>();
        private static readonly List<int> slabTriangles = new List<int>();

        /// <summary>
        /// World length of the slab along the icon's principal axis.
        /// </summary>
        private const float Length = 0.47f;
        /// <summary>
        /// Z of the handle end. With Length 0.47 the slab runs from about -0.1 to 0.37 on Z.
        /// </summary>
        private const float ButtZ = -0.1f;
        /// <summary>
        /// Full thickness along Y, so the front face sits at +0.015 and the back face at -0.015.
        /// </summary>
        private const float Thickness = 0.03f;

        /// <summary>
        /// Appends four corners with their UVs and two triangles that share the p0–p2 diagonal, so
        /// the corners must be given in order around the quad.
        /// </summary>
        private static void AddSlabQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 u0, Vector2 u1, Vector2 u2,
            Vector2 u3, Vector3 outward)
        {
            int start = slabVertices.Count;
            slabVertices.Add(p0);
            slabVertices.Add(p1);
            slabVertices.Add(p2);
            slabVertices.Add(p3);
            slabUvs.Add(u0);
            slabUvs.Add(u1);
            slabUvs.Add(u2);
            slabUvs.Add(u3);
            // Wind so the visible face normal matches the requested outward
            // direction regardless of the quad's corner order.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), outward) >= 0f)
            {
                slabTriangles.AddRange(new int[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            else
            {
                // Swapping the last two indices of each triangle reverses its winding. For
                // example, a quad whose cross product points down but is asked to face up gets
                // (0,2,1) and (0,3,2).
                slabTriangles.AddRange(new int[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }

        /// <summary>
        /// Projects the center of cell (x, y) onto the axis. Cell (2, 3) with an axis of (1, 0)
        /// gives 2.5.
        /// </summary>
        private static float AlongOf(int x, int y, Vector2 along)
        {
            return (x + 0.5f) * along.x + (y + 0.5f) * along.y;
        }

        /// <summary>
        /// Returns the smallest and largest projection over the opaque cell centers. With no opaque
        /// cells, low stays at MaxValue and high at MinValue, which the 50-pixel check in
        /// BuildExtruded prevents.
        /// </summary>
        private static void Extent(bool[] mask, int w, int h, Vector2 along, out float low, out float high)
        {
            low = float.MaxValue;
            high = float.MinValue;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (mask[y * w + x])
                    {
                        float a = AlongOf(x, y, along);
                        low = Mathf.Min(low, a);
                        high = Mathf.Max(high, a);
                    }
                }
            }
        }

        // Builds a slab mesh from the tool icon: each row run of opaque pixels
        // becomes a front and a back face, and side walls go at every
        // opaque-to-empty cell edge. The icon's principal axis is laid along
        // +Z and scaled to Length, with the fuller end toward +Z and the
        // handle end centered side to side. Returns null when the icon cannot
        // be read or has fewer than 50 opaque pixels.
        private static Mesh BuildExtruded(out Texture2D texture)
        {
            texture = null;
            byte[] png = Assets.ReadBytes("DRAROVIO_tool_icon.png");
            if (png == null)
            {
                return null;
            }
            Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!PipeTool.TryLoadPng(icon, png))
            {
                UnityEngine.Object.Destroy(icon);
                return null;
            }
            int w = icon.width;
            int h = icon.height;
            Color32[] pixels = icon.GetPixels32();
            // The pixels are copied out so the loaded icon can be destroyed at once. The texture
            // returned later is a new one built from these pixels.
            UnityEngine.Object.Destroy(icon);
            bool[] mask = new bool[w * h];

            // Principal axis from the second moments of the opaque pixels.
            double sx = 0;
            double sy = 0;
            int count = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // A pixel counts as solid at an alpha of at least 217 out of 255, so faint
                    // edge pixels stay out of the mask.
                    if (pixels[y * w + x].a >= 217)
                    {
                        mask[y * w + x] = true;
                        sx += x + 0.5;
                        sy += y + 0.5;
                        count++;
                    }
                }
            }
            // Fewer than 50 solid pixels is too few to fit an axis. This check also guarantees
            // that Extent finds a real range.
            if (count < 50)
            {
                return null;
            }
            // Centroid of the solid cells; the moments below are taken about it.
            double mx = sx / count;
            double my = sy / count;
            double sxx = 0;
            double sxy = 0;
            double syy = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (mask[y * w + x])
                    {
                        double dx = x + 0.5 - mx;
                        double dy = y + 0.5 - my;
                        sxx += dx * dx;
                        sxy += dx * dy;
                        syy += dy * dy;
                    }
                }
            }
            // Orientation of the major axis from the second moments: half of atan2(2·Sxy,
            // Sxx−Syy). Pixels lying on the line y = x give Sxx = Syy = Sxy, so the angle is π/4
            // and the axis is (0.707, 0.707).
            double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            Vector2 along = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            float low;
            float high;
            Extent(mask, w, h, along, out low, out high);
            // Counts solid cells in the outer 12% of the range at each end. The end with more
            // cells is taken as the head.
            int lowEndCells = 0;
            int highEndCells = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!mask[y * w + x])
                    {
                        continue;
                    }
                    float a = AlongOf(x, y, along);
                    if (a < low + (high - low) * 0.12f)
                    {
                        lowEndCells++;
                    }
                    else if (a > high - (high - low) * 0.12f)
                    {
                        highEndCells++;
                    }
                }
            }
            // If the low end is fuller, the axis is flipped so the head points toward +Z. Flipping
            // negates and swaps the projections, so Extent must run again.
            if (lowEndCells > highEndCells)
            {
                along = -along;
                Extent(mask, w, h, along, out low, out high);
            }
            // Perpendicular to the axis in the icon plane. An axis of (1, 0) gives a right of (0,
            // -1).
            Vector2 right = new Vector2(along.y, -along.x);

            // World scale along the axis, and the handle end's side-to-side
            // center.
            float scale = Length / (high - low);
            // Averages the right-axis position of solid cells in the first 35% of the range from
            // low, the handle end. Place subtracts this so the handle sits at X = 0. For example,
            // a range of 94 cells gives a scale of 0.47 / 94 = 0.005 units per pixel.
            double cSum = 0;
            int cCount = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!mask[y * w + x])
                    {
                        continue;
                    }
                    float a = AlongOf(x, y, along);
                    if (a < low + (high - low) * 0.35f)
                    {
                        cSum += (x + 0.5f) * right.x + (y + 0.5f) * right.y;
                        cCount++;
                    }
                }
            }
            float handleCenter = cCount > 0 ? (float)(cSum / cCount) : 0f;

            // These lists are static and shared, so data from an earlier build has to be dropped
            // here.
            slabVertices.Clear();
            slabUvs.Clear();
            slabTriangles.Clear();
            float z = Thickness / 2f;
            for (int y = 0; y < h; y++)
            {
                // Scans each row for runs of consecutive solid cells. One run of any length
                // becomes a single front quad and a single back quad instead of one pair per
                // pixel.
                int x = 0;
                while (x < w)
                {
                    if (!mask[y * w + x])
                    {
                        x++;
                        continue;
                    }
                    int runStart = x;
                    while (x < w && mask[y * w + x])
                    {
                        x++;
                    }
                    int runEnd = x;
                    // The UVs put the run's corners on pixel edges in the icon. For a 64-wide
                    // icon, a run from x = 10 to 20 in row 5 maps to u 0.156 to 0.3125 and v 5/64
                    // to 6/64.
                    Vector2 uv0 = new Vector2((float)runStart / w, (float)y / h);
                    Vector2 uv1 = new Vector2((float)runEnd / w, (float)y / h);
                    Vector2 uv2 = new Vector2((float)runEnd / w, (float)(y + 1) / h);
                    Vector2 uv3 = new Vector2((float)runStart / w, (float)(y + 1) / h);
                    // The front quad sits at +z and faces up, and the back quad sits at -z and
                    // faces down. Place turns z into world Y, which is why these outward
                    // directions are Vector3.up and Vector3.down.
                    AddSlabQuad(Place(runStart, y, z, along, right, low, handleCenter, scale),
                        Place(runEnd, y, z, along, right, low, handleCenter, scale),
                        Place(runEnd, y + 1, z, along, right, low, handleCenter, scale),
                        Place(runStart, y + 1, z, along, right, low, handleCenter, scale),
                        uv0, uv1, uv2, uv3, Vector3.up);
                    AddSlabQuad(Place(runStart, y, -z, along, right, low, handleCenter, scale),
                        Place(runEnd, y, -z, along, right, low, handleCenter, scale),
                        Place(runEnd, y + 1, -z, along, right, low, handleCenter, scale),
                        Place(runStart, y + 1, -z, along, right, low, handleCenter, scale),
                        uv0, uv1, uv2, uv3, Vector3.down);
                }
            }
            // Side walls at every opaque-to-empty cell edge.
            int[] dx4 = new int[] { -1, 1, 0, 0 };
            // Sides 0 to 3 are the left, right, lower and upper neighbours in the pixel grid.
            int[] dy4 = new int[] { 0, 0, -1, 1 };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!mask[y * w + x])
                    {
                        continue;
                    }
                    // Every wall quad samples its cell's center, so the wall shows that pixel's
                    // color rather than a stretched strip.
                    Vector2 uv = new Vector2((x + 0.5f) / w, (y + 0.5f) / h);
                    for (int side = 0; side < 4; side++)
                    {
                        int nx = x + dx4[side];
                        int ny = y + dy4[side];
                        // A wall is added only where the neighbour lies outside the image or is
                        // empty. An edge shared by two solid cells gets none.
                        if (nx >= 0 && nx < w && ny >= 0 && ny < h && mask[ny * w + nx])
                        {
                            continue;
                        }
                        // Edge endpoints: sides 0 and 1 are vertical edges at x or x+1 from y to
                        // y+1; sides 2 and 3 are horizontal edges at y or y+1 from x to x+1.
                        float xa = side == 1 ? x + 1 : x;
                        float ya = side == 3 ? y + 1 : y;
                        float xb = side < 2 ? xa : x + 1;
                        float yb = side < 2 ? y + 1 : ya;
                        // The neighbour offset is mapped through the right and along axes the same
                        // way Place maps positions, which gives the wall's outward direction in
                        // slab space.
                        Vector3 outward = new Vector3(dx4[side] * right.x + dy4[side] * right.y, 0f,
                            dx4[side] * along.x + dy4[side] * along.y);
                        AddSlabQuad(Place(xa, ya, z, along, right, low, handleCenter, scale),
                            Place(xb, yb, z, along, right, low, handleCenter, scale),
                            Place(xb, yb, -z, along, right, low, handleCenter, scale),
                            Place(xa, ya, -z, along, right, low, handleCenter, scale),
                            uv, uv, uv, uv, outward);
                    }
                }
            }

            // Alpha is forced opaque so the texture has no see-through areas; the mesh outline
            // already follows the solid pixels.
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i].a = 255;
            }
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            // Point filtering keeps the pixel edges crisp, in step with the per-pixel walls.
            // Clamping stops UVs at the texture border from sampling the opposite side.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();

            Mesh mesh = new Mesh();
            mesh.name = "DRAROVIO_Wrench";
            mesh.SetVertices(slabVertices);
            mesh.SetUVs(0, slabUvs);
            mesh.SetTriangles(slabTriangles, 0);
            // Each quad adds its own four vertices, so recalculated normals stay flat per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Tool model: wrench slab from icon, " + count + " pixels, " + slabVertices.Count
                + " vertices, bounds " + mesh.bounds);
            return mesh;
        }

        /// <summary>
        /// Maps a pixel corner into slab space. X is the right-axis position minus handleCenter, Y
        /// is the given z, and Z is the along position measured from low plus ButtZ, with X and Z
        /// scaled. A corner at a = low lands at Z = -0.1, and one at a = high lands at 0.37.
        /// </summary>
        private static Vector3 Place(float px, float py, float z, Vector2 along, Vector2 right, float low,
            float handleCenter, float scale)
        {
            float a = px * along.x + py * along.y;
            return new Vector3((px * right.x + py * right.y - handleCenter) * scale, z, (a - low) * scale + ButtZ);
        }
    }
}
