// Stand-in for UnityEngine.ImageConversion: a small PNG writer and reader (8-bit, not interlaced), written from the plug-in's calls.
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
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Fills the texture from PNG bytes (resizing it); false when the bytes are not a PNG this reader knows.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                Color32[] px;
                int w;
                int h;
                if (!DecodePng(data, out w, out h, out px))
                {
                    return false;
                }
                tex.Replace(w, h, px);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DecodePng(byte[] data, out int w, out int h, out Color32[] px)
        {
            w = h = 0;
            px = null;
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
            {
                return false;
            }
            int depth = 0;
            int type = 0;
            byte[] palette = new byte[0];
            byte[] alpha = new byte[0];
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (int)ReadBig(data, pos);
                string name = Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (name == "IHDR")
                {
                    w = (int)ReadBig(data, body);
                    h = (int)ReadBig(data, body + 4);
                    depth = data[body + 8];
                    type = data[body + 9];
                    if (data[body + 12] != 0)
                    {
                        return false;
                    }
                }
                else if (name == "PLTE")
                {
                    palette = data.AsSpan(body, length).ToArray();
                }
                else if (name == "tRNS")
                {
                    alpha = data.AsSpan(body, length).ToArray();
                }
                else if (name == "IDAT")
                {
                    idat.Write(data, body, length);
                }
                else if (name == "IEND")
                {
                    break;
                }
                pos = body + length + 4;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (depth != 8 || channels == 0 || w <= 0 || h <= 0)
            {
                return false;
            }
            idat.Position = 0;
            int stride = w * channels;
            byte[] raw = new byte[(stride + 1) * h];
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int n = 0;
                int r;
                while (n < raw.Length && (r = z.Read(raw, n, raw.Length - n)) > 0)
                {
                    n += r;
                }
                if (n < raw.Length)
                {
                    return false;
                }
            }
            byte[] prev = new byte[stride];
            byte[] line = new byte[stride];
            px = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int filter = raw[row * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    int predictor = filter == 0 ? 0 : filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : Paeth(a, b, c);
                    line[i] = (byte)(raw[row * (stride + 1) + 1 + i] + predictor);
                }
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    Color32 color;
                    switch (type)
                    {
                        case 0:
                            color = new Color32(line[o], line[o], line[o], 255);
                            break;
                        case 2:
                            color = new Color32(line[o], line[o + 1], line[o + 2], 255);
                            break;
                        case 3:
                            int k = line[o];
                            color = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], k < alpha.Length ? alpha[k] : (byte)255);
                            break;
                        case 4:
                            color = new Color32(line[o], line[o], line[o], line[o + 1]);
                            break;
                        default:
                            color = new Color32(line[o], line[o + 1], line[o + 2], line[o + 3]);
                            break;
                    }
                    px[y * w + x] = color;
                }
                byte[] swap = prev;
                prev = line;
                line = swap;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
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

        private static uint ReadBig(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }
    }
}
