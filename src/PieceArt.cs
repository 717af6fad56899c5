/*
 * Paints a copper-style texture for one piece group in code by filling each UV island's rectangle
 * in the shared atlas with procedural colour. Hash, Noise and Fractal give repeatable value noise
 * from integer coordinates, so the same islands in the same order give the same image. Generate
 * gathers the islands stored in UvPack.Templates for the group and asks Paint for every pixel of
 * each padded rectangle; Paint picks a look by substrings of the island's tag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Paints a finished object texture for a piece group, using the same layout the
    /// painting guide shows. It is used when no hand painted file can be read, and
    /// serves as the example of what one should look like.
    /// </summary>
    internal static class PieceArt
    {
        private static readonly Color CopperDark = new Color(0.40f, 0.22f, 0.12f);
        private static readonly Color CopperMid = new Color(0.68f, 0.40f, 0.22f);
        private static readonly Color CopperLight = new Color(0.95f, 0.66f, 0.42f);
        private static readonly Color Patina = new Color(0.22f, 0.58f, 0.50f);
        private static readonly Color PatinaPale = new Color(0.45f, 0.75f, 0.66f);
        private static readonly Color Black = new Color(0.035f, 0.035f, 0.04f);  // front panels and port ends

        /// <summary>
        /// Integer hash into 0..1: unchecked lets the multiplications wrap, and the low 24 bits
        /// divided by 0xFFFFFF give a value from 0 to 1 inclusive.
        /// </summary>
        private static float Hash(int x, int y)
        {
            unchecked
            {
                int n = x * 374761393 + y * 668265263;
                n = (n ^ (n >> 13)) * 1274126177;
                return ((n ^ (n >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }

        private static float Noise(float x, float y)
        {
            // Value noise: hashes at the four surrounding lattice corners are blended with the
            // smoothstep curve 3t² − 2t³, so the slope is zero at each corner and cells join
            // without creases.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3 - 2 * xf); yf = yf * yf * (3 - 2 * yf);
            float a = Mathf.Lerp(Hash(xi, yi), Hash(xi + 1, yi), xf);
            float b = Mathf.Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), xf);
            return Mathf.Lerp(a, b, yf);
        }

        private static float Fractal(float x, float y)
        {
            // Four octaves, each twice the frequency and half the weight; the weights sum to
            // 0.9375, so the result stays within 0..0.9375.
            return 0.50f * Noise(x, y) + 0.25f * Noise(x * 2, y * 2) + 0.125f * Noise(x * 4, y * 4) + 0.0625f * Noise(x * 8, y * 8);
        }

        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        /// <summary>Colour for one point of an island. u and v run 0..1 across its width and height.</summary>
        private static Color Paint(string tag, float u, float v, float width, float height, int seed)
        {
            bool horizontal = width >= height;               // "along" follows the longer side
            float along = horizontal ? u * width : v * height;
            float across = horizontal ? v * height : u * width;
            // Spans are at least 8 pixels, so on an island 4 pixels tall across/acrossSpan only
            // reaches 0.5 instead of 1.
            float acrossSpan = Mathf.Max(8f, horizontal ? height : width);
            float alongSpan = Mathf.Max(8f, horizontal ? width : height);
            float s = seed * 7.31f;

            // Tags are tested in order with Contains: front panel returns first, then arrow, so a
            // tag matching both gets only the panel look, and neither gets patina or port
            // darkening.
            if (tag.Contains("front panel"))
            {
                // a dull dark plate
                float dull = Noise(u * width * 0.40f + s, v * height * 0.40f);
                return Color.Lerp(Black, new Color(0.10f, 0.10f, 0.11f), dull * 0.5f);
            }

            // --- copper base plus a sheet of hammered marks -------------------------
            float bright = Noise(across * 0.8f + s, along * 0.015f + s);
            float medium = Fractal(u * 3f + s, v * 3f + s * 1.7f);
            float streak = 0.5f + 0.5f * Mathf.Sin(across / acrossSpan * 3.4f + s);
            float sheet = Mathf.Clamp01(0.30f * medium + 0.28f * bright + 0.42f * streak);
            // Two-stage ramp through mid copper: sheet 0.25 lands halfway from dark to mid, sheet
            // 0.75 halfway from mid to light.
            Color c = sheet < 0.5f ? Color.Lerp(CopperDark, CopperMid, sheet * 2f) : Color.Lerp(CopperMid, CopperLight, (sheet - 0.5f) * 2f);
            if (Noise(across * 0.15f + s * 3f, along * 0.9f) > 0.82f) c = Color.Lerp(c, CopperLight, 0.25f); // one bright seam

            // --- arrow: a redder copper with lighter blotches --------------------------
            if (tag.Contains("arrow"))
            {
                float m = Fractal(u * 6f + s, v * 6f + s);
                Color arrowCopper = Color.Lerp(new Color(0.34f, 0.08f, 0.05f), new Color(0.62f, 0.20f, 0.10f), m);
                float ghost = Smooth(0.62f, 0.80f, Fractal(u * 14f + s, v * 14f));
                return Color.Lerp(arrowCopper, new Color(0.80f, 0.40f, 0.14f), ghost * 0.5f);
            }

            // --- patina: more of it towards the edges, varied per island --------------
            float edge = Mathf.Min(Mathf.Min(u, 1f - u) * width, Mathf.Min(v, 1f - v) * height);
            float pat = Smooth(0.52f, 0.70f, Fractal(u * 5f + s * 2f, v * 5f + s));
            // edge is the pixel distance to the nearest island side; edgeFactor is 1 at the side
            // and falls to 0.4 from 22 pixels inward, e.g. 11 pixels in gives 0.4 + 0.6 × 0.5 =
            // 0.7.
            float edgeFactor = 0.4f + 0.6f * (1f - Mathf.Clamp01(edge / 22f));
            float amount = pat * edgeFactor * (tag.Contains("bolt") ? 1.2f : 0.85f);
            if (amount > 0)
            {
                Color p = Color.Lerp(Patina, PatinaPale, Fractal(u * 9f + s, v * 9f + 3f));
                c = Color.Lerp(c, p, Mathf.Clamp01(amount));
            }

            // --- ports: darkened ends on every pipe ------------------------------------
            if (tag.Contains("port") || tag.Contains("collar") || tag.Contains("barrel") || tag.Contains("pipe"))
            {
                float toEnd = Mathf.Max(Smooth(0.62f, 1.0f, along / alongSpan), Smooth(0.62f, 1.0f, 1f - along / alongSpan));
                float round = Smooth(0.55f, 0.95f, Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f);
                // Near-square islands (sides differing by under a quarter of the longer one, e.g.
                // 40×38) darken toward their rim like a round pipe end; longer ones such as 100×20
                // darken toward both ends of their long axis.
                float endFactor = Mathf.Abs(width - height) < Mathf.Max(width, height) * 0.25f ? round : toEnd;
                float flange = Mathf.Clamp01(Smooth(0.45f, 0.70f, Fractal(u * 6f + s * 5f, v * 6f + s)) * (0.25f + 0.75f * endFactor) * 1.25f);
                c = Color.Lerp(c, Black, flange * 0.8f);
            }
            return c;
        }

        internal static Texture2D Generate(string group)
        {
            int s = UvPack.Size;
            Color32[] px = new Color32[s * s];
            Color32 backdrop = CopperMid;
            for (int i = 0; i < px.Length; i++) px[i] = backdrop;

            List<UvPack.Island> all = new List<UvPack.Island>();
            // Templates are keyed mesh name + "#" + group, so this picks the group's meshes;
            // Contains uses reference equality, so an island object seen twice is painted once.
            foreach (KeyValuePair<string, UvPack.Template> e in UvPack.Templates)
                if (e.Key.EndsWith("#" + group))
                    foreach (UvPack.Island b in e.Value.Islands)
                        if (!all.Contains(b)) all.Add(b);

            int seed = 0;
            foreach (UvPack.Island b in all)
            {
                seed++;
                string tag = b.Tag ?? "";
                // The rectangle is painted Pad pixels past each side and clipped to the image;
                // with u and v clamped, the padding repeats the edge colour, so filtering at
                // island borders picks up matching copper.
                for (int y = b.Y - UvPack.Pad; y < b.Y + b.H + UvPack.Pad; y++)
                    if (y >= 0 && y < s)
                        for (int x = b.X - UvPack.Pad; x < b.X + b.W + UvPack.Pad; x++)
                            if (x >= 0 && x < s)
                            {
                                // +0.5 samples at pixel centres: on a 10-pixel-wide island, pixel
                                // X gives u 0.05 and pixel X+9 gives 0.95.
                                float u = Mathf.Clamp01((x - b.X + 0.5f) / b.W);
                                float v = Mathf.Clamp01((y - b.Y + 0.5f) / b.H);
                                px[y * s + x] = Paint(tag, u, v, b.W, b.H, seed);
                            }
            }
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, true);
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }
    }
}
