/*
 * Writes painting guides for the conveyor, junction and adapter groups into a folder under the
 * BepInEx root, drawn from the templates UvPack has stored. For each group it fills every template
 * triangle in its island's colour with a small barycentric rasterizer, traces the triangle edges
 * on top, and lists each island's rectangle in a text file. It also saves PieceArt's generated
 * texture as an example. PNG encoding is found by reflection on ImageConversion and called through
 * Invoke.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Writes the layout guides that artists paint over, one per piece group. Each shows
    /// the exact shape of the group's templates, one colour per region, with a list of
    /// the regions and a generated example of the finished texture.
    /// </summary>
    internal static class UvTemplate
    {
        /// <summary>
        /// Rasterizes one triangle given in pixel coordinates by testing each pixel of its clipped
        /// bounding box with barycentric weights from the signed area det; triangles of near-zero
        /// area are skipped before dividing by it.
        /// </summary>
        private static void Fill(Color32[] pixels, Vector2 a, Vector2 b, Vector2 c, Color32 color)
        {
            int s = UvPack.Size;
            int minx = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int maxx = Mathf.Min(s - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int miny = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int maxy = Mathf.Min(s - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
            float det = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            if (Mathf.Abs(det) < 0.0001f) return;
            for (int y = miny; y <= maxy; y++)
                for (int x = minx; x <= maxx; x++)
                {
                    // w1 and w2 are the normalized areas opposite a and b; the -0.001 slack keeps
                    // pixels lying exactly on an edge, so shared edges leave no gaps. Integer x, y
                    // are tested, i.e. pixel corners rather than centres.
                    float w1 = ((b.x - x) * (c.y - y) - (b.y - y) * (c.x - x)) / det;
                    float w2 = ((c.x - x) * (a.y - y) - (c.y - y) * (a.x - x)) / det;
                    float w3 = 1 - w1 - w2;
                    if (w1 >= -0.001f && w2 >= -0.001f && w3 >= -0.001f) pixels[y * s + x] = color;
                }
        }

        private static void Line(Color32[] pixels, Vector2 a, Vector2 b, Color32 color)
        {
            int s = UvPack.Size;
            // Steps equal the longer axis span, so each step moves at most one pixel and the line
            // has no holes: (0,0) to (10,3) takes 10 steps and 11 points.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y))));
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                if (x >= 0 && x < s && y >= 0 && y < s) pixels[y * s + x] = color;
            }
        }

        internal static void Write()
        {
            string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "DRAROVIO_templates");
            Directory.CreateDirectory(folder);
            MethodInfo encode = AccessTools.TypeByName("UnityEngine.ImageConversion").GetMethod("EncodeToPNG", new System.Type[] { typeof(Texture2D) });
            int s = UvPack.Size;
            foreach (string group in new[] { "conveyor", "junction", "adapter" })
            {
                Color32[] px = new Color32[s * s];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(26, 28, 32, 255);
                StringBuilder report = new StringBuilder();
                report.AppendLine("File: DRAROVIO_" + group + ".png (" + s + " x " + s + "). Rectangles are x, y, width, height from the TOP-LEFT of the image, in pixels.");
                int n = 0;
                foreach (KeyValuePair<string, UvPack.Template> e in UvPack.Templates)
                {
                    if (!e.Key.EndsWith("#" + group)) continue;
                    UvPack.Template t = e.Value;
                    // Maps each vertex to its island's index; vertices in no island stay 0 and
                    // take the first island's colour.
                    int[] island = new int[t.Uv.Length];
                    Color32[] colors = new Color32[t.Islands.Count];
                    for (int k = 0; k < t.Islands.Count; k++)
                    {
                        UvPack.Island b = t.Islands[k];
                        // n runs across all templates of the group, so each island gets its own
                        // hue, 0.137 of the wheel apart: the fourth island gets 0.411.
                        Color c = Color.HSVToRGB((n++ * 0.137f) % 1f, 0.35f, 0.6f);
                        colors[k] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
                        for (int i = b.Start; i < b.Start + b.Count; i++) island[i] = k;
                        // Islands store a bottom-left origin but the report uses top-left: an
                        // island at Y 10 with H 50 is listed at y 1024 − 10 − 50 = 964.
                        report.AppendLine(t.Name + " | " + b.Tag + " | x " + b.X + ", y " + (s - b.Y - b.H) + ", w " + b.W + ", h " + b.H);
                    }
                    // faces: a filled copy of every triangle, in that island's colour
                    for (int i = 0; i + 2 < t.Triangles.Length; i += 3)
                    {
                        // A triangle takes the colour of its first vertex's island; UVs times Size
                        // give pixel coordinates.
                        int a = t.Triangles[i], b = t.Triangles[i + 1], c = t.Triangles[i + 2];
                        Fill(px, t.Uv[a] * s, t.Uv[b] * s, t.Uv[c] * s, colors[island[a]]);
                    }
                    // wireframe over the top: the exact seams the model has
                    Color32 wire = new Color32(235, 235, 235, 255);
                    // Edges are drawn after all of this template's faces, so its fills do not
                    // cover them.
                    for (int i = 0; i + 2 < t.Triangles.Length; i += 3)
                    {
                        Vector2 a = t.Uv[t.Triangles[i]] * s, b = t.Uv[t.Triangles[i + 1]] * s, c = t.Uv[t.Triangles[i + 2]] * s;
                        Line(px, a, b, wire); Line(px, b, c, wire); Line(px, c, a, wire);
                    }
                }
                Texture2D tpl = new Texture2D(s, s, TextureFormat.RGBA32, false);
                tpl.SetPixels32(px); tpl.Apply();
                File.WriteAllBytes(Path.Combine(folder, "DRAROVIO_" + group + "_template.png"), (byte[])encode.Invoke(null, new object[] { tpl }));
                File.WriteAllText(Path.Combine(folder, "DRAROVIO_" + group + "_regions.txt"), report.ToString());
                Object.Destroy(tpl);

                // the finished object: what the guide becomes when painted
                Texture2D art = PieceArt.Generate(group);
                // Saved under the final texture's name, DRAROVIO_<group>.png, but inside the
                // templates folder; both textures are destroyed once encoded.
                File.WriteAllBytes(Path.Combine(folder, "DRAROVIO_" + group + ".png"), (byte[])encode.Invoke(null, new object[] { art }));
                Object.Destroy(art);
            }
            Plugin.Log.LogInfo("Texture templates written to " + folder);
        }
    }
}
