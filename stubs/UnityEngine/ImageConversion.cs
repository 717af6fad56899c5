// Stand-in for UnityEngine.ImageConversion: a small PNG writer, written from the plug-in's calls.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        // An RGBA PNG of the texture.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            Color32[] px = tex.GetPixels32();
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + w * 4];
                // PNG rows go from the top; the texture's from the bottom.
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        row[1 + x * 4] = c.r;
                        row[2 + x * 4] = c.g;
                        row[3 + x * 4] = c.b;
                        row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] header = new byte[13];
            WriteBig(header, 0, (uint)w);
            WriteBig(header, 4, (uint)h);
            header[8] = 8;
            // Colour type 6 is 8-bit RGBA, written here for every texture. Unity's EncodeToPNG
            // leaves out the alpha channel for RGB24 textures.
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream output, string name, byte[] body)
        {
            byte[] head = new byte[8];
            WriteBig(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(name, 0, 4, head, 4);
            output.Write(head, 0, 8);
            output.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteBig(tail, 0, crc);
            output.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte[] bytes, int start, int count)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                crcTable = table;
            }
            for (int i = start; i < start + count; i++)
            {
                crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static void WriteBig(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
