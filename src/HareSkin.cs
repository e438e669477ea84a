/*
 * Builds tinted fur and glow textures for a baby hare from a given source texture and an embedded
 * fur mask, caching each result by a quantised colour key. The first call with a non-null source
 * runs Ready, which loads the mask and reads the source back at the mask's size, so the shared
 * base and mask pixel arrays line up index by index. Later calls reuse those arrays, and a failed
 * mask load is not retried.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // A baby hare's fur, tinted: the vanilla hare's own skin recoloured through
    // an embedded fur mask (white where the fur is), so the rest keeps the
    // vanilla look.
    [HarmonyPatch]
    internal static class HareSkin
    {
        /// <summary>
        /// At most 48 × 8 × 10 = 3840 distinct fur textures can be built.
        /// </summary>
        private const int Hues = 48;
        private const int Sats = 8;
        private const int Vals = 10;
        /// <summary>
        /// Value range that multiplies luminance, so a value above 1 brightens the fur.
        /// </summary>
        private const float ValMin = 0.25f;
        private const float ValMax = 1.45f;

        private static UnityEngine.Color32[] _base;
        private static Color32[] _mask;
        private static int _w, _h;
        private static bool _tried;
        private static readonly Dictionary<int, Texture2D> ByHue = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Texture2D> GlowByHue = new Dictionary<int, Texture2D>();

        // The vanilla skin recoloured: the fur takes the hue but keeps almost all
        // of its own shading (by luminance), so a grey animal stays naturally shaded.
        internal static Texture2D For(float hue, float sat, float val, Texture source)
        {
            if (!Ready(source)) return null;

            // Bucket the colour so the generator's spread of hues shares a few skins.
            int hb = Mathf.RoundToInt(Mathf.Repeat(hue, 1f) * Hues) % Hues;
            // Hue wraps with Repeat and the modulo sends a rounded 48 back to 0, so hue 0.999
            // shares bucket 0 with hue 0.
            int sb = Mathf.RoundToInt(Mathf.Clamp01(sat) * (Sats - 1));
            int vb = Mathf.RoundToInt(Mathf.InverseLerp(ValMin, ValMax, val) * (Vals - 1));
            // Example: hue 0.5, sat 0.5, val 1.45 give hb 24, sb 4 and vb 9, so key = (24 × 8 + 4)
            // × 10 + 9 = 1969.
            int key = (hb * Sats + sb) * Vals + vb;
            if (ByHue.TryGetValue(key, out Texture2D made) && made != null) return made;

            // The dye comes from the bucket centre rather than the exact input, so every input
            // with the same key yields the same texture.
            Color dye = Color.HSVToRGB(hb / (float)Hues, sb / (float)(Sats - 1), 1f);
            float v = Mathf.Lerp(ValMin, ValMax, vb / (float)(Vals - 1));

            Color32[] pix = new Color32[_base.Length];
            for (int i = 0; i < pix.Length; i++)
            {
                Color32 o = _base[i];
                float w = _mask[i].r / 255f;
                // Pixels outside the mask keep the vanilla colour untouched.
                if (w <= 0f) { pix[i] = o; continue; }

                // Weighted luminance boosted by 1.6 and capped at 1, then scaled by v. A mid-grey
                // 128 pixel gives about 0.80 before scaling.
                float lum = Mathf.Min(1f, (0.30f * o.r + 0.59f * o.g + 0.11f * o.b) / 255f * 1.6f) * v;
                pix[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.Lerp(o.r, dye.r * lum * 255f, w), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(o.g, dye.g * lum * 255f, w), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(o.b, dye.b * lum * 255f, w), 0, 255),
                    o.a);
            }

            made = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            made.name = "Evremex_Hare_" + key;
            made.SetPixels32(pix);
            // Builds mipmaps and marks the texture non-readable, dropping its CPU-side pixel copy.
            made.Apply(true, true);
            ByHue[key] = made;
            return made;
        }

        // The glow map of the same fur: black where the mask has no fur, the glow
        // colour (shaded by luminance) where it has.
        internal static Texture2D GlowFor(Color glow, Texture source)
        {
            if (!Ready(source)) return null;

            // Four bits per channel: glow (1, 0.5, 0) gives (15 × 16 + 8) × 16 + 0 = 3968.
            int key = (Mathf.RoundToInt(glow.r * 15f) * 16 + Mathf.RoundToInt(glow.g * 15f)) * 16
                + Mathf.RoundToInt(glow.b * 15f);
            if (GlowByHue.TryGetValue(key, out Texture2D made) && made != null) return made;

            Color32[] pix = new Color32[_base.Length];
            for (int i = 0; i < pix.Length; i++)
            {
                Color32 o = _base[i];
                float w = _mask[i].r / 255f;
                // The 0.35 floor keeps dark fur glowing; where the mask weight is 0 the pixel is
                // black.
                float bright = w * Mathf.Clamp01(0.35f + (0.30f * o.r + 0.59f * o.g + 0.11f * o.b) / 255f * 1.3f);
                pix[i] = new Color32((byte)(glow.r * bright * 255f), (byte)(glow.g * bright * 255f),
                    (byte)(glow.b * bright * 255f), 255);
            }

            made = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            made.name = "Evremex_HareGlow_" + key;
            made.SetPixels32(pix);
            made.Apply(true, true);
            GlowByHue[key] = made;
            return made;
        }

        private static bool Ready(Texture source)
        {
            if (_base != null) return true;
            if (_tried || source == null) return false;
            // Set only after a source is available, so a call with a null source can still trigger
            // loading later.
            _tried = true;

            Texture2D mask = LoadMask();
            if (mask == null)
            {
                Plugin.Log.LogWarning("The hare fur mask is missing from the mod: baby hares are tinted all over.");
                return false;
            }
            _w = mask.width;
            _h = mask.height;
            _mask = mask.GetPixels32();
            Object.Destroy(mask);

            // The hare's own readable skin: blit it to a same-size target, read it back.
            RenderTexture rt = RenderTexture.GetTemporary(_w, _h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved here and restored after the read-back.
            RenderTexture old = RenderTexture.active;
            // Blit scales the source to the mask's size, which makes it readable whatever its
            // import settings.
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            Texture2D flat = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
            flat.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
            flat.Apply();
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(rt);

            _base = flat.GetPixels32();
            Object.Destroy(flat);
            Plugin.Debug("[breed] hare fur mask loaded (" + _w + "x" + _h + ")");
            return true;
        }

        /// <summary>
        /// Returns null when the embedded resource is absent or its bytes do not decode as an
        /// image.
        /// </summary>
        private static Texture2D LoadMask()
        {
            using (Stream s = typeof(HareSkin).Assembly.GetManifestResourceStream("Evremex.hare_mask.png"))
            {
                if (s == null) return null;
                byte[] bytes = new byte[s.Length];
                // Stream.Read may return fewer bytes than asked, so the loop reads until the
                // buffer is full or the stream ends.
                for (int off = 0; off < bytes.Length;)
                {
                    int n = s.Read(bytes, off, bytes.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
                // The 2 × 2 size is a placeholder; LoadImage resizes the texture to the image.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                return t.LoadImage(bytes) ? t : null;
            }
        }
    }
}
