using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Evremex
{
    /// <summary>Which part of the drake a renderer paints.</summary>
    internal enum DrakePart { Body, Eyes, Horns }

    // COLOURING THE DRAKE by its element: the mask blends the scale colour (where it is white) with the wing
    // colour (where it is black); eyes and horns take a single colour. Brightness comes from the source texture,
    // and a colour the palette leaves out keeps the source's own.
    internal static class DrakeSkin
    {
        private static readonly Dictionary<string, Texture2D> Made = new Dictionary<string, Texture2D>();

        // How far the mask's hard edge between scales and wings is softened: a box blur of SoftRadius texels
        // each way, SoftPasses times in both directions.
        private const int SoftRadius = 3;
        private const int SoftPasses = 3;
        private static float[] _mask;
        private static int _w, _h;
        private static bool _tried, _have;

        internal static Texture2D For(int el, Texture source, DrakePart part)
        {
            // Mask() sets _w and _h, which Copy needs. With no mask, null tells the caller to keep
            // the original.
            if (source == null || !Mask()) return null;
            Drake.Palette p = Drake.PaletteOf(el);
            Color? c;
            switch (part)
            {
                case DrakePart.Eyes: c = p.Eyes; break;
                case DrakePart.Horns: c = p.Horns; break;
                default: c = null; break;
            }
            // Null when the palette gives this part nothing to paint.
            if (part != DrakePart.Body && c == null) return null;
            if (part == DrakePart.Body && p.Scales == null && p.Wings == null) return null;

            // Cached per source texture, element, part and palette version, so editing a palette makes new ones.
            string key = source.GetInstanceID() + "_" + el + "_" + part + "_" + Drake.PaletteVersion;
            if (Made.TryGetValue(key, out Texture2D t) && t != null) return t;

            Color32[] src = Copy(source);
            Color32[] outp = new Color32[src.Length];
            for (int i = 0; i < outp.Length; i++)
            {
                Color32 o = src[i];
                // Brightness by the 0.3/0.59/0.11 weights, boosted 1.6 times and capped, in byte
                // units. Grey 128 gives about 205, so a palette colour of (0.5, 0.2, 0.1) paints
                // (102, 41, 20).
                float lum = Mathf.Min(1f, (0.3f * o.r + 0.59f * o.g + 0.11f * o.b) / 255f * 1.6f) * 255f;
                // The raw colour stays in bytes too, so a missing palette colour keeps the
                // source's exact values.
                Color raw = new Color(o.r, o.g, o.b);
                Color paint;
                if (part == DrakePart.Body)
                {
                    Color s = p.Scales.HasValue ? p.Scales.Value * lum : raw;
                    Color wg = p.Wings.HasValue ? p.Wings.Value * lum : raw;
                    // A mask of 1 gives scales, 0 gives wings, and softened edges mix the two.
                    paint = Color.Lerp(wg, s, _mask[i]);
                }
                else
                {
                    Color v = c.Value * lum;
                    paint = v;
                }
                // Clamped before the byte cast, since the boosted values can pass 255. Alpha comes
                // from the source.
                outp[i] = new Color32((byte)Mathf.Clamp(paint.r, 0f, 255f),
                                      (byte)Mathf.Clamp(paint.g, 0f, 255f),
                                      (byte)Mathf.Clamp(paint.b, 0f, 255f), o.a);
            }

            // Output is mask-sized, because Copy scales the source to the mask so pixel indices
            // line up with _mask.
            t = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            t.name = "Evremex_Drake_" + key;
            t.SetPixels32(outp);
            // Builds mipmaps and drops the CPU copy, leaving the texture unreadable.
            t.Apply(true, true);
            Made[key] = t;
            return t;
        }

        // A glowing texture: the source's brightness in the glow colour, fully opaque.
        internal static Texture2D GlowFor(Color glow, Texture source)
        {
            if (source == null || !Mask()) return null;
            // Each channel is rounded to 16 levels for the key. Glow (1, 0.5, 0) gives 15, 8, 0,
            // that is 3968, so near colours share one texture.
            string key = "glow_" + source.GetInstanceID() + "_" + (((Mathf.RoundToInt(glow.r * 15f) * 16 +
                Mathf.RoundToInt(glow.g * 15f)) * 16) + Mathf.RoundToInt(glow.b * 15f));
            if (Made.TryGetValue(key, out Texture2D t) && t != null) return t;
            Color32[] src = Copy(source);
            Color32[] outp = new Color32[src.Length];
            for (int i = 0; i < outp.Length; i++)
            {
                Color32 o = src[i];
                // A floor of 0.35 keeps black texels glowing at 35%.
                float lum = Mathf.Clamp01(0.35f + (0.3f * o.r + 0.59f * o.g + 0.11f * o.b) / 255f * 1.3f);
                outp[i] = new Color32((byte)(glow.r * lum * 255f), (byte)(glow.g * lum * 255f), (byte)(glow.b * lum * 255f), 255);
            }
            t = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            t.name = "Evremex_DrakeGlow_" + key;
            t.SetPixels32(outp);
            t.Apply(true, true);
            Made[key] = t;
            return t;
        }

        private static Color32[] Copy(Texture source)
        {
            RenderTexture tmp = RenderTexture.GetTemporary(_w, _h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            // Blit scales the source to the mask's size, whatever its own.
            Graphics.Blit(source, tmp);
            RenderTexture.active = tmp;
            Texture2D r = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
            r.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
            r.Apply();
            // The previous target is restored so later rendering is unaffected.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            Color32[] pixels = r.GetPixels32();
            Object.Destroy(r);
            return pixels;
        }

        // The mask is an embedded image; its red channel is the scale weight.
        private static bool Mask()
        {
            // Tried once only: a missing or undecodable mask is not loaded again.
            if (_tried) return _have;
            _tried = true;
            using (Stream s = typeof(DrakeSkin).Assembly.GetManifestResourceStream("Evremex.drake_mask.png"))
            {
                if (s == null) { Plugin.Debug("[drake] no scale mask in the mod yet: drakes are tinted all over"); return false; }
                byte[] data = new byte[s.Length];
                // A PLAIN STREAM READ IS NOT ALLOWED TO COME BACK SHORT: chunked reads until the size is met.
                int got = 0;
                while (got < data.Length) { int k = s.Read(data, got, data.Length - got); if (k <= 0) break; got += k; }
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // _tried is already set, so a bad image leaves the drakes tinted all over for
                // good.
                if (!ImageConversion.LoadImage(t, data)) { Object.Destroy(t); return false; }
                _w = t.width;
                _h = t.height;
                Color32[] px = t.GetPixels32();
                Object.Destroy(t);
                _mask = new float[px.Length];
                for (int i = 0; i < px.Length; i++) _mask[i] = px[i].r / 255f;
                for (int p = 0; p < SoftPasses; p++)
                {
                    Blur(_mask, _w, _h, true);
                    Blur(_mask, _w, _h, false);
                }
            }
            _have = true;
            Plugin.Debug("[drake] scale mask loaded (" + _w + "x" + _h + "), edges softened");
            return true;
        }

        // ONE direction of the box blur: a running sum over a sliding window (clipped at the texture
        // edge, so the border texels are averaged over what exists, not over padding that would darken
        // the edge).
        private static void Blur(float[] m, int w, int h, bool rows)
        {
            int lines = rows ? h : w;
            int len = rows ? w : h;
            float[] line = new float[len];
            for (int i = 0; i < lines; i++)
            {
                for (int k = 0; k < len; k++) line[k] = m[rows ? i * w + k : k * w + i];
                float sum = 0f;
                int cnt = 0;
                // Seeds the window for k = 0 with texels 0..SoftRadius, four of them at radius 3.
                for (int k = -SoftRadius; k <= SoftRadius; k++)
                {
                    if (k >= 0 && k < len) { sum += line[k]; cnt++; }
                }
                for (int k = 0; k < len; k++)
                {
                    // Reads come from the line copy, so writes in place never feed back into the
                    // sum.
                    m[rows ? i * w + k : k * w + i] = sum / cnt;
                    // Slide the window: drop k - SoftRadius, add k + SoftRadius + 1, where they
                    // exist.
                    int outK = k - SoftRadius, inK = k + SoftRadius + 1;
                    if (outK >= 0) { sum -= line[outK]; cnt--; }
                    if (inK < len) { sum += line[inK]; cnt++; }
                }
            }
        }
    }
}
