// Stand-in for the engine's ImageConversion (UnityEngine): a plain PNG codec (zlib through System.IO.Compression).
// LoadImage decodes PNG files (non-interlaced, any colour type and bit depth); JPEG input is not decoded (returns false).
// EncodeToJPG writes PNG bytes too: no JPEG encoder is included.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex);

        // PNG bytes, not JPEG (see the top of the file); quality is ignored.
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex);
        public static byte[] EncodeToJPG(this Texture2D tex) => Encode(tex);

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Replaces the texture's size and pixels with the image's (format RGBA32) and uploads them.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!Decode(data, out int w, out int h, out Color32[] px)) return false;
            // The texture becomes RGBA32 whatever its format was before, while in Unity the
            // resulting format depends on the image and on the texture's format before the call (a
            // DXT texture stays compressed).
            tex.Reformat(TextureFormat.RGBA32);
            tex.Resize(w, h);
            tex.SetPixels32(px);
            tex.Apply(false, markNonReadable);
            return true;
        }

        private static byte[] Encode(Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            bool alpha = tex.format != TextureFormat.RGB24;
            int ch = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * ch];   // filter byte 0 (none), then the pixels
                for (int y = h - 1; y >= 0; y--)   // PNG rows run top to bottom
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        int o = 1 + x * ch;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b;
                        if (alpha) row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w);
            BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8;                     // bit depth
            ihdr[9] = (byte)(alpha ? 6 : 2); // RGBA or RGB
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc32.Compute(Crc32.Compute(0, head, 4, 4), data, 0, data.Length));
            s.Write(crc, 0, 4);
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint ReadBig(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        private static bool Decode(byte[] data, out int w, out int h, out Color32[] px)
        {
            w = h = 0;
            px = null;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = new byte[0], trns = new byte[0];
            var idat = new MemoryStream();
            for (int at = 8; at + 12 <= data.Length;)
            {
                int len = (int)ReadBig(data, at);
                string kind = Encoding.ASCII.GetString(data, at + 4, 4);
                if (len < 0 || at + 12 + len > data.Length) return false;
                int body = at + 8;
                if (kind == "IHDR")
                {
                    w = (int)ReadBig(data, body); h = (int)ReadBig(data, body + 4);
                    depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                }
                else if (kind == "PLTE") palette = Slice(data, body, len);
                else if (kind == "tRNS") trns = Slice(data, body, len);
                else if (kind == "IDAT") idat.Write(data, body, len);
                else if (kind == "IEND") break;
                at += 12 + len;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || channels == 0 || depth == 0 || interlace != 0) return false;

            int bitsPerPixel = channels * depth;
            int stride = (w * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[h * (stride + 1)];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int got = 0;
                while (got < raw.Length) { int n = z.Read(raw, got, raw.Length - got); if (n <= 0) break; got += n; }
                if (got < raw.Length) return false;
            }
            catch (InvalidDataException) { return false; }

            px = new Color32[w * h];
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = (h - 1 - y) * w;   // texture rows run bottom to top
                for (int x = 0; x < w; x++) px[row + x] = Pixel(cur, x, channels, depth, type, palette, trns);
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        private static byte[] Slice(byte[] d, int at, int len) { var r = new byte[len]; Array.Copy(d, at, r, 0, len); return r; }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Sample number s of pixel x in a row, as raw value (0 .. 2^depth-1).
        private static int Sample(byte[] row, int x, int s, int channels, int depth)
        {
            int index = x * channels + s;
            if (depth == 8) return row[index];
            if (depth == 16) return row[index * 2] << 8 | row[index * 2 + 1];
            int bit = index * depth;
            return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
        }

        private static Color32 Pixel(byte[] row, int x, int channels, int depth, int type, byte[] palette, byte[] trns)
        {
            int max = (1 << depth) - 1;
            byte S(int s) => (byte)(Sample(row, x, s, channels, depth) * 255 / max);
            switch (type)
            {
                case 3:
                {
                    int i = Sample(row, x, 0, 1, depth);
                    if (i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], i < trns.Length ? trns[i] : (byte)255);
                }
                case 0:
                {
                    bool clear = trns.Length >= 2 && Sample(row, x, 0, 1, depth) == (trns[0] << 8 | trns[1]);
                    byte g = S(0);
                    return new Color32(g, g, g, clear ? (byte)0 : (byte)255);
                }
                case 2:
                {
                    bool clear = trns.Length >= 6 && Sample(row, x, 0, 3, depth) == (trns[0] << 8 | trns[1])
                        && Sample(row, x, 1, 3, depth) == (trns[2] << 8 | trns[3]) && Sample(row, x, 2, 3, depth) == (trns[4] << 8 | trns[5]);
                    return new Color32(S(0), S(1), S(2), clear ? (byte)0 : (byte)255);
                }
                case 4: { byte g = S(0); return new Color32(g, g, g, S(1)); }
                default: return new Color32(S(0), S(1), S(2), S(3));
            }
        }
    }

    // CRC-32 (IEEE), used by the PNG chunks and Animator.StringToHash.
    internal static class Crc32
    {
        private static readonly uint[] Table = Build();

        private static uint[] Build()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        // Continues a CRC (start with 0) over data[offset .. offset+count).
        internal static uint Compute(uint crc, byte[] data, int offset, int count)
        {
            uint c = ~crc;
            for (int i = offset; i < offset + count; i++) c = Table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }
}
