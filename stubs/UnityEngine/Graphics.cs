// Stand-in for UnityEngine.Graphics: Blit copies pixels, DrawMesh keeps each call (stand-in-only list Graphics.Drawn), written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Graphics
    {
        // Stand-in-only: one DrawMesh call.
        public sealed class DrawCall
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public int layer;
            public int frame;
        }

        // Stand-in-only: the DrawMesh calls so far (the oldest half is dropped past 100000); the host may clear it.
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            if (Drawn.Count >= 100000)
            {
                Drawn.RemoveRange(0, 50000);
            }
            Drawn.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, layer = layer, frame = Time.frameCount });
        }

        // Copies the source's pixels into dest, scaled (nearest pixel) when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }
            for (int y = 0; y < dest.heightValue; y++)
            {
                int sy = (int)((y + 0.5f) * source.heightValue / dest.heightValue);
                for (int x = 0; x < dest.widthValue; x++)
                {
                    int sx = (int)((x + 0.5f) * source.widthValue / dest.widthValue);
                    dest.pixels[y * dest.widthValue + x] = source.pixels[sy * source.widthValue + sx];
                }
            }
        }
    }
}
