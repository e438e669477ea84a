// Stand-in for the engine's textures (UnityEngine): Texture, Texture2D, RenderTexture, Sprite and Graphics.Blit.
// Textures really hold pixels (8-bit RGBA, row 0 at the bottom). A Texture2D has a CPU copy (SetPixel/GetPixels) and an
// uploaded copy (what Blit reads); Apply uploads, and Apply(_, true) drops the CPU copy, as in the engine.
// Colour space conversions (sRGB/Linear) are not modelled: pixels are copied as they are.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] gpu = new Color32[0];   // the uploaded pixels

        protected Texture() { }

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        // Samples the uploaded pixels at uv (0..1 across the texture) with this texture's filter and wrap modes.
        internal Color Sample(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(u * w), (int)Math.Floor(v * h));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx);
            Color top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        private Color Texel(int x, int y) => gpu[Wrap(y, h) * w + Wrap(x, w)];

        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
    }

    public class Texture2D : Texture
    {
        private Color32[] _cpu;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => _cpu != null;

        // A 4x4 white texture, as the engine's built-in one.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < _white._cpu.Length; i++) _white._cpu[i] = new Color32(255, 255, 255, 255);
                _white.Apply();
                return _white;
            }
        }

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            _cpu = new Color32[w * h];
            gpu = new Color32[w * h];
        }

        internal void Reformat(TextureFormat f) => format = f;

        private Color32 Store(Color32 c) => format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;

        private Color32[] Readable()
        {
            if (_cpu == null) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            return _cpu;
        }

        public void SetPixel(int x, int y, Color color)
        {
            Color32[] p = Readable();
            if (x >= 0 && y >= 0 && x < w && y < h) p[y * w + x] = Store(color);
        }

        public Color GetPixel(int x, int y) => Readable()[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

        public void SetPixels(Color[] colors)
        {
            Color32[] p = Readable();
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }

        public Color[] GetPixels()
        {
            Color32[] p = Readable();
            var r = new Color[p.Length];
            for (int i = 0; i < p.Length; i++) r[i] = p[i];
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] p = Readable();
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();

        // Copies a rectangle of the active RenderTexture into this texture's CPU copy at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Color32[] p = Readable();
            RenderTexture src = RenderTexture.active;
            if (src == null) return;   // the screen: nothing is drawn, so there is nothing to read
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int fx = sx + i, fy = sy + j, tx = destX + i, ty = destY + j;
                    if (fx < 0 || fy < 0 || fx >= src.w || fy >= src.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    p[ty * w + tx] = Store(src.gpu[fy * src.w + fx]);
                }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            gpu = (Color32[])Readable().Clone();
            if (makeNoLongerReadable) _cpu = null;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width;
            h = height;
            this.format = format;
            gpu = new Color32[w * h];
        }

        public RenderTextureFormat format { get; }

        public static RenderTexture active { get; set; }

        // Reuses a released texture of the same size and format when there is one (its old pixels stay).
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Pool.RemoveAll(r => r == null);
            RenderTexture t = Pool.Find(r => r.w == width && r.h == height && r.format == format);
            if (t != null) { Pool.Remove(t); return t; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp)) Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        // Draws source over the whole of dest, scaled with the source's filter and wrap modes; dest becomes the active target.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.gpu[y * dest.w + x] = source == null || source.w == 0 || source.h == 0
                        ? new Color32(0, 0, 0, 255)
                        : (Color32)source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
        }
    }

    public class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }          // in pixels from the rect's bottom-left corner
        public float pixelsPerUnit { get; private set; }

        // The sprite's box in its own space: rect size in units, placed so the pivot is at the origin.
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }
}
