using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Picks a pipe texture by the piece it appears on.
    /// DRAROVIO_conveyor.png, DRAROVIO_junction.png and DRAROVIO_adapter.png are used when present;
    /// when one of these files cannot be read, generated art for that piece group is used.
    /// Every other piece keeps the plain pipe material.
    /// </summary>
    internal static class PieceTextures
    {
        /// <summary>
        /// One material per file, shared by every piece of that group. A cached material that was
        /// destroyed compares to null and is built again.
        /// </summary>
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        internal static string FileFor(string name)
        {
            if (name.StartsWith(Conveyor.PieceName)) return "DRAROVIO_conveyor.png";
            if (Conveyor.IsJunction(name)) return "DRAROVIO_junction.png";
            if (Conveyor.IsAdapter(name)) return "DRAROVIO_adapter.png";
            return null;
        }

        internal static Material For(string pieceName)
        {
            string file = FileFor(pieceName);
            Material pipe = PipeTool.GetPipeMaterial();
            // The plain material is not cached, so a call made before the pipe material exists
            // does not pin the result.
            if (file == null || pipe == null) return pipe;
            Material cached;
            if (cache.TryGetValue(file, out cached) && cached != null) return cached;

            Material made = new Material(pipe);
            byte[] bytes = Assets.ReadBytes(file);
            Texture2D tex = null;
            if (bytes != null)
            {
                // A 2×2 placeholder. Loading the PNG sets the real size.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!PipeTool.TryLoadPng(tex, bytes)) tex = null;
            }
            if (tex != null)
            {
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.anisoLevel = 0;
                made.mainTexture = tex;
                made.mainTextureScale = Vector2.one;
                made.mainTextureOffset = Vector2.zero;
                Plugin.Log.LogInfo("Loaded texture " + file);
            }
            else
            {
                // fall back to procedural art for that piece
                Texture2D art = PieceArt.Generate(file.Substring(9, file.Length - 13));
                art.filterMode = FilterMode.Point;
                art.wrapMode = TextureWrapMode.Repeat;
                art.anisoLevel = 0;
                made.mainTexture = art;
                made.mainTextureScale = Vector2.one;
                made.mainTextureOffset = Vector2.zero;
            }
            cache[file] = made;
            return made;
        }
    }
}
