// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Sprite: textures hold real pixels (rows from the bottom up), written from the plug-in's calls.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture : Object
    {
        internal int widthValue;
        internal int heightValue;
        internal Color32[] pixels = new Color32[0];

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        public int width
        {
            get { return widthValue; }
        }

        public int height
        {
            get { return heightValue; }
        }

        internal void Allocate(int w, int h)
        {
            if (w <= 0 || h <= 0)
            {
                throw new ArgumentException("Texture size must be positive: " + w + "x" + h);
            }
            widthValue = w;
            heightValue = h;
            pixels = new Color32[w * h];
        }

        // The pixel at (x, y), following the wrap mode outside the texture.
        internal Color32 Sample(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % widthValue) + widthValue) % widthValue;
                y = ((y % heightValue) + heightValue) % heightValue;
            }
            else
            {
                x = Math.Clamp(x, 0, widthValue - 1);
                y = Math.Clamp(y, 0, heightValue - 1);
            }
            return pixels[y * widthValue + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private bool mipChain;

        private Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            this.mipChain = mipChain;
        }

        public Color GetPixel(int x, int y)
        {
            return Sample(x, y);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < widthValue && y < heightValue)
            {
                pixels[y * widthValue + x] = color;
            }
        }

        public Color[] GetPixels()
        {
            Color[] result = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                result[i] = pixels[i];
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            Array.Copy(colors, pixels, colors.Length);
        }

        // Pixel changes are kept at once; Apply only stands for the upload to the GPU.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies a block of the active RenderTexture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            // When no RenderTexture is active, this stub only warns and reads nothing, whereas
            // Unity's ReadPixels then reads from the screen.
            if (from == null)
            {
                Debug.LogWarning("ReadPixels: no active RenderTexture, nothing read.");
                return;
            }
            int sx = (int)source.x;
            int sy = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x;
                    int fy = sy + y;
                    int tx = destX + x;
                    int ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.widthValue || fy >= from.heightValue || tx < 0 || ty < 0 || tx >= widthValue || ty >= heightValue)
                    {
                        continue;
                    }
                    pixels[ty * widthValue + tx] = from.pixels[fy * from.widthValue + fx];
                }
            }
        }

        // Used by ImageConversion.LoadImage.
        internal void Replace(int w, int h, Color32[] data)
        {
            widthValue = w;
            heightValue = h;
            pixels = data;
        }

        private void CheckLength(int length)
        {
            if (length != pixels.Length)
            {
                throw new ArgumentException("Texture2D holds " + pixels.Length + " pixels, not " + length + ".");
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height);
            this.depth = depth;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            // Every call makes a new RenderTexture here, while Unity keeps a pool and may hand
            // back a released texture of the same size and format.
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Nothing is freed or returned to a pool in this stub; only releasing the currently
            // active texture gives a warning.
            if (temp != null && active == temp)
            {
                Debug.LogWarning("Releasing the active RenderTexture.");
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D textureValue;
        private Rect rectValue;
        private float pixelsPerUnitValue;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            // The pivot argument is dropped here, unlike Unity, where the sprite keeps it as its
            // pivot.
            Sprite sprite = new Sprite();
            sprite.textureValue = texture;
            sprite.rectValue = rect;
            sprite.pixelsPerUnitValue = pixelsPerUnit;
            return sprite;
        }

        public Texture2D texture
        {
            get { return textureValue; }
        }

        public Rect textureRect
        {
            get { return rectValue; }
        }

        public float pixelsPerUnit
        {
            get { return pixelsPerUnitValue; }
        }
    }
}
