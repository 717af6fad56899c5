/*
 * Keeps the pipe color choice and turns it into materials. Index 0 is the game's own pipe
 * material. Indexes 1 to 7 are copies that swap in a grayscale version of the pipe texture and
 * apply a tint; each is built once and cached. Step is polled to drive a radial menu on the R key:
 * holding R opens a native radial with one slot per name, and picking a slot writes Selected. The
 * shared WheelOpen flag lets the Harmony patches free the cursor and block player input while the
 * menu is up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // Grayscale pipe texture tinted per pipe, and its own radial menu.
    internal static class PipeColors
    {
        /// <summary>
        /// Names, Tints and the materials cache are indexed in parallel, each with eight entries,
        /// and Selected indexes into them.
        /// </summary>
        internal static readonly string[] Names = { "Copper", "Rust", "Moss", "Slate blue", "Ochre", "Charcoal", "Bone", "Dark red" };

        private static readonly Color[] Tints =
        {
            Color.white,
            new Color(0.78f, 0.38f, 0.26f),
            new Color(0.47f, 0.64f, 0.32f),
            new Color(0.38f, 0.55f, 0.74f),
            new Color(0.88f, 0.68f, 0.28f),
            new Color(0.42f, 0.42f, 0.45f),
            new Color(0.92f, 0.88f, 0.76f),
            new Color(0.66f, 0.2f, 0.17f)
        };

        private static readonly Material[] materials = new Material[8];
        private static Texture2D gray;
        private static Texture2D circle;
        internal static int Selected;
        internal static bool WheelOpen;

        internal static Color Tint(int index)
        {
            // Index 0 and out-of-range indexes fall back to white instead of throwing.
            return index > 0 && index < Tints.Length ? Tints[index] : Color.white;
        }

        private static Color Swatch(int index)
        {
            // Index 0 uses the untinted original material, so the menu shows a fixed swatch for it
            // instead of white.
            return index == 0 ? new Color(0.72f, 0.42f, 0.24f) : Tints[index];
        }

        internal static Material Material(int index)
        {
            Material original = PipeTool.GetPipeMaterial();
            // Index 0 and out-of-range values return the game's material itself, not a copy.
            if (index <= 0 || index >= Tints.Length)
            {
                return original;
            }
            // Copies are built on first request and then reused, so each tint costs one material
            // for the session.
            if (materials[index] == null)
            {
                Material m = new Material(original);
                m.mainTexture = Gray();
                m.color = Tints[index];
                materials[index] = m;
            }
            return materials[index];
        }

        // Each pixel's brightness is put in proportion to the texture's average brightness,
        // so the tint colors the whole texture evenly.
        private static Texture2D Gray()
        {
            if (gray != null)
            {
                return gray;
            }
            Texture2D src = PipeTool.GetTexture();
            Color32[] px;
            try
            {
                // GetPixels32 throws when the texture is not readable. In that case the original
                // texture is returned and used under the tint.
                px = src.GetPixels32();
            }
            catch (System.Exception)
            {
                return src;
            }
            float[] lum = new float[px.Length];
            float sum = 0f;
            for (int i = 0; i < px.Length; i++)
            {
                // Rec. 601 luma weights turn each pixel into a brightness from 0 to 1.
                lum[i] = (0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b) / 255f;
                sum += lum[i];
            }
            // The mean is floored at 0.05 so a near-black texture does not blow up the division,
            // and Max(1, ...) guards an empty pixel array.
            float mean = Mathf.Max(0.05f, sum / Mathf.Max(1, px.Length));
            Color32[] result = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // Dividing by the mean and scaling by 0.8 puts an average pixel at 0.8 brightness.
                // For example, with a mean of 0.4, a pixel at 0.4 becomes 0.8 and a pixel at 0.6
                // clamps to 1.
                float v = Mathf.Clamp01(lum[i] / mean * 0.8f);
                result[i] = new Color32((byte)(v * 255), (byte)(v * 255), (byte)(v * 255), 255);
            }
            // The texture is created with mipmaps; Apply uploads the pixels and rebuilds them.
            gray = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            gray.SetPixels32(result);
            gray.Apply();
            gray.filterMode = src.filterMode;
            gray.wrapMode = TextureWrapMode.Repeat;
            gray.anisoLevel = 0;
            return gray;
        }

        internal static Texture2D Circle()
        {
            if (circle != null)
            {
                return circle;
            }
            circle = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // 31.5 is the center between pixels 31 and 32, which keeps the disc symmetric. Alpha
            // falls from 1 to 0 over the last pixel before radius 32, which antialiases the edge.
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    circle.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(32f - r)));
                }
            }
            circle.Apply();
            circle.filterMode = FilterMode.Bilinear;
            return circle;
        }

        internal static void Close()
        {
            WheelOpen = false;
        }

        // Own native radial menu with one slot per color.
        private static bool nativeOpen;
        private static bool nativeSuppress;
        private static float nativeStarted;
        private static Sprite dot;

        private static bool OpenNative()
        {
            if (dot == null)
            {
                // The sprite is made once. At 64 pixels per unit, the 64-pixel disc is one unit
                // across.
                dot = Sprite.Create(Circle(), new Rect(0f, 0f, Circle().width, Circle().height), new Vector2(0.5f, 0.5f), 64f);
            }
            List<RadialItem> items = new List<RadialItem>();
            for (int i = 0; i < Names.Length; i++)
            {
                // Each delegate needs its own copy of the index. A closure over the for variable
                // would see its final value, 8, in every slot.
                int index = i;
                items.Add(new RadialItem
                {
                    Name = Names[i],
                    Description = i == Selected ? "Current pipe color" : "Use this pipe color",
                    Icon = dot,
                    Tint = Swatch(i),
                    Action = delegate
                    {
                        Selected = index;
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Pipe color: " + Names[index]);
                        }
                        return true;
                    }
                });
            }
            // The radial is given a check that R is still held. Step treats a false return as the
            // menu not having opened.
            return NativeRadial.Open("Pipe color", dot, items, delegate { return Input.GetKey(KeyCode.R); });
        }

        internal static bool Step()
        {
            if (nativeOpen)
            {
                // For the first quarter second after opening, the menu counts as open even if
                // NativeRadial does not yet report it active, so the same R press cannot start it
                // twice.
                if (NativeRadial.Active || Time.time - nativeStarted < 0.25f)
                {
                    return true;
                }
                nativeOpen = false;
                WheelOpen = false;
                // After the menu closes, nativeSuppress blocks reopening until R is released, so
                // holding R through a pick does not pop the menu up again.
                nativeSuppress = true;
            }
            if (!Input.GetKey(KeyCode.R))
            {
                nativeSuppress = false;
                return false;
            }
            if (nativeSuppress)
            {
                return true;
            }
            // Step returns true while it holds the R key, whether the menu is open or suppressed.
            // It returns false when R is up or the menu fails to open.
            if (!WheelOpen && OpenNative())
            {
                nativeOpen = true;
                nativeStarted = Time.time;
                WheelOpen = true;
                return true;
            }
            return false;
        }
    }
}
