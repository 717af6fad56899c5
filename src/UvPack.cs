/*
 * Builds a shared texture atlas for a group of meshes in a fixed call order: Begin resets the
 * group, Add records a vertex range as an island tagged with the current Tag, Track hands the
 * islands gathered so far to one mesh, and Finish lays everything out. Finish measures each
 * island's UV bounds, retries a shelf packing at falling density until all fit, rewrites each
 * tracked mesh's UV0, and stores a Template per mesh that PieceArt and UvTemplate read later. The
 * state is static, so one group has to finish before the next Begin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Gives every piece mesh its own texture region.
    /// The islands of each tracked mesh are packed together, and the UVs are rewritten
    /// so a shared material can texture all of them through one atlas. Every island is
    /// scaled by the same density, so every surface keeps the same pixels per meter.
    /// </summary>
    internal static class UvPack
    {
        internal const int Size = 1024;
        internal const int Pad = 4;

        internal class Island
        {
            /// <summary>
            /// Start and Count index vertices (UV entries), not triangles, so an island is a
            /// contiguous vertex range.
            /// </summary>
            public int Start;
            public int Count;
            public string Tag;          // what the faces belong to, for the layout guide
            public int X, Y, W, H;      // texture pixels, origin bottom left
            public Vector2 Min;         // lowest mesh UV of the island
        }

        private class Pending
        {
            public Mesh Mesh;
            public List<Vector2> Uv;
            public List<int> Triangles;
            public List<Island> Islands;
        }

        internal class Template
        {
            public Vector3[] Vertices;
            public int[] Triangles;
            public Vector2[] Uv;            // the packed layout
            public List<Island> Islands;
            public string Name;
        }

        internal static string Tag = "";
        private static List<Island> current = new List<Island>();
        /// <summary>
        /// Keyed by mesh name + "#" + group; a later mesh with the same name in the same group
        /// replaces the earlier entry, and nothing here clears it.
        /// </summary>
        internal static readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>();
        private static readonly List<Pending> pending = new List<Pending>();
        private static string group = "";

        internal static void Begin(string name) { group = name; current = new List<Island>(); pending.Clear(); Tag = ""; }
        internal static void Add(int start, int count) { current.Add(new Island { Start = start, Count = count, Tag = Tag }); }
        internal static void Track(Mesh mesh, List<Vector2> uv, List<int> triangles)
        { pending.Add(new Pending { Mesh = mesh, Uv = uv, Triangles = triangles, Islands = current }); current = new List<Island>(); Tag = ""; }

        private static bool Place(List<Island> all, float density)
        {
            List<Island> sorted = new List<Island>(all);
            // Shelf packing: tallest first, left to right; when the next slot would pass the right
            // edge, a new row starts above the tallest slot of the last row.
            sorted.Sort((a, b) => b.H.CompareTo(a.H));
            int x = 0, y = 0, row = 0;
            foreach (Island b in sorted)
            {
                // Each slot adds Pad on every side: a 100×50 island takes 108×58 and its rectangle
                // starts at x+4, y+4.
                int w = b.W + Pad * 2, h = b.H + Pad * 2;
                if (x + w > Size) { x = 0; y += row; row = 0; }
                if (w > Size || y + h > Size) return false;
                b.X = x + Pad; b.Y = y + Pad;
                x += w; row = Mathf.Max(row, h);
            }
            return true;
        }

        internal static void Finish()
        {
            List<Island> all = new List<Island>();
            Dictionary<Island, Vector2> sizes = new Dictionary<Island, Vector2>();

            foreach (Pending p in pending)
                foreach (Island b in p.Islands)
                {
                    Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
                    for (int i = b.Start; i < b.Start + b.Count; i++)
                    {
                        lo = Vector2.Min(lo, p.Uv[i]); hi = Vector2.Max(hi, p.Uv[i]);
                    }
                    b.Min = lo;
                    // Sizes are floored at 0.004 UV units, so a flat island still gets 11 pixels
                    // at the starting density (0.004 × 2600 = 10.4, rounded up).
                    sizes[b] = new Vector2(Mathf.Max(0.004f, hi.x - lo.x), Mathf.Max(0.004f, hi.y - lo.y));
                    all.Add(b);
                }

            // find the highest density that still fits
            float density = 2600f; bool fitted = false;
            // Density starts at 2600 pixels per UV unit and shrinks 6% per failed try, up to 60
            // tries: 2600, then 2444, then about 2297.
            for (int attempt = 0; attempt < 60 && !fitted; attempt++)
            {
                foreach (Island b in all)
                {
                    Vector2 d = sizes[b];
                    // Pixel sizes round up and are at least 2: a 0.125 × 0.0625 island at 2600
                    // becomes 325 × 163.
                    b.W = Mathf.Max(2, Mathf.CeilToInt(d.x * density));
                    b.H = Mathf.Max(2, Mathf.CeilToInt(d.y * density));
                }
                fitted = Place(all, density);
                if (!fitted) density *= 0.94f;
            }
            if (!fitted) Plugin.Log.LogWarning("Texture layout '" + group + "' did not fit");

            // write the new UVs
            foreach (Pending p in pending)
            {
                Vector2[] uv = new Vector2[p.Uv.Count];
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(0.5f, 0.5f);
                foreach (Island b in p.Islands)
                    for (int i = b.Start; i < b.Start + b.Count; i++)
                    {
                        // Offsets inside the island use the same density as the sizes, so texels
                        // per UV unit match on every island; dividing by Size gives 0..1 atlas
                        // UVs.
                        Vector2 d = (p.Uv[i] - b.Min) * density;
                        uv[i] = new Vector2((b.X + d.x) / Size, (b.Y + d.y) / Size);
                    }
                p.Mesh.SetUVs(0, uv);
                // The template keeps the packed UVs and the same Island objects, whose X, Y, W, H
                // now hold their atlas rectangles.
                Templates[p.Mesh.name + "#" + group] = new Template
                {
                    Name = p.Mesh.name, Vertices = p.Mesh.vertices, Triangles = p.Triangles.ToArray(), Uv = uv, Islands = p.Islands
                };
            }
            Plugin.Log.LogInfo("Texture layout '" + group + "': " + all.Count + " regions at " + Mathf.RoundToInt(density) + " pixels per meter");
        }
    }
}
