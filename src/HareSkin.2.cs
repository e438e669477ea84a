/*
 * Builds and caches tinted fur and glow textures for hares. Ready runs once a source texture is
 * given: it decodes the embedded mask and reads the model's skin through the GPU at the mask's
 * size, so _base and _mask hold the same pixel count. For quantizes a colour to a cache key and,
 * on a miss, blends the tint into the masked pixels; GlowFor does the same for a light colour.
 * Both return null until Ready succeeds, and every texture they build stays cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // The hare's fur is tinted to any of 48 hues x 8 saturations x 10 values; the mask decides where the
    // tint applies. A glow texture is built from the same mask for a given light colour.
    [HarmonyPatch]
    internal static class HareSkin
    {
        // One texture per hue, saturation and value step, shared by every hare with the same colour.
        private const int Hues = 48, Sats = 8, Vals = 10;
        /// <summary>
        /// Requested values are mapped into this range before quantizing; values outside it clamp
        /// to the first or last step.
        /// </summary>
        private const float ValMin = 0.25f, ValMax = 1.45f;
        private static readonly Dictionary<int, Texture2D> ByHue = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Texture2D> GlowByHue = new Dictionary<int, Texture2D>();
        private static Color32[] _base;   // the readable copy of the model's vanilla skin
        private static Color32[] _mask;
        /// <summary>
        /// The mask's size, which the base copy is resampled to.
        /// </summary>
        private static int _w, _h;
        /// <summary>
        /// Set on the first real attempt, so a missing mask is not looked up again on every call.
        /// </summary>
        private static bool _tried;

        // null only while the textures are unavailable (then the hare keeps its own copy unchanged).
        internal static Texture2D For(float hue, float sat, float val, Texture source)
        {
            if (!Ready(source))
            {
                return null;
            }
            // Hue wraps into 0..1, and the modulo folds the top step back onto the first: hue 0.99
            // rounds to 48, which becomes 0. For example, hue 0.5, sat 1 and val 1.45 give hi 24,
            // si 7, vi 9 and key (24*8+7)*10+9 = 1999.
            int hi = Mathf.RoundToInt(Mathf.Repeat(hue, 1f) * Hues) % Hues;
            int si = Mathf.RoundToInt(Mathf.Clamp01(sat) * (Sats - 1));
            int vi = Mathf.RoundToInt(Mathf.InverseLerp(ValMin, ValMax, val) * (Vals - 1));
            int key = (hi * Sats + si) * Vals + vi;
            Texture2D tex;
            if (ByHue.TryGetValue(key, out tex) && tex != null)
            {
                return tex;
            }
            // The tint is rebuilt from the quantized steps, not the requested values, so every
            // colour sharing a key gets the same pixels.
            Color tint = Color.HSVToRGB(hi / (float)Hues, si / (float)(Sats - 1), 1f);
            float level = Mathf.Lerp(ValMin, ValMax, vi / (float)(Vals - 1));
            Color32[] px = new Color32[_base.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 b = _base[i];
                float m = _mask[i].r / 255f;
                // Unmasked pixels keep the skin exactly; partial mask values blend the base toward
                // the tint by m.
                if (m <= 0f)
                {
                    px[i] = b;
                }
                else
                {
                    // Luminance boosted by 1.6 and capped at 1 keeps the fur's shading, then level
                    // scales it; a level above 1 can push channels past 255, which the clamps
                    // below catch.
                    float lum = Mathf.Min(1f, (0.3f * b.r + 0.59f * b.g + 0.11f * b.b) / 255f * 1.6f) * level;
                    px[i] = new Color32(
                        (byte)Mathf.Clamp(Mathf.Lerp(b.r, tint.r * lum * 255f, m), 0f, 255f),
                        (byte)Mathf.Clamp(Mathf.Lerp(b.g, tint.g * lum * 255f, m), 0f, 255f),
                        (byte)Mathf.Clamp(Mathf.Lerp(b.b, tint.b * lum * 255f, m), 0f, 255f), b.a);
                }
            }
            tex = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            tex.name = "Evremex_Hare_" + key;
            tex.SetPixels32(px);
            // Builds the mipmaps and makes the texture non-readable, dropping its CPU-side copy.
            tex.Apply(true, true);
            ByHue[key] = tex;
            return tex;
        }

        // The glow: the mask times the given colour; cached per colour so a hare allocates nothing.
        internal static Texture2D GlowFor(Color glow, Texture source)
        {
            if (!Ready(source))
            {
                return null;
            }
            // Each channel is quantized to 16 steps and packed as base-16 digits: white gives
            // (15*16+15)*16+15 = 4095.
            int key = ((Mathf.RoundToInt(glow.r * 15f) * 16 + Mathf.RoundToInt(glow.g * 15f)) * 16 +
                       Mathf.RoundToInt(glow.b * 15f));
            Texture2D tex;
            if (GlowByHue.TryGetValue(key, out tex) && tex != null)
            {
                return tex;
            }
            Color32[] px = new Color32[_base.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 b = _base[i];
                float m = _mask[i].r / 255f;
                // A touch of the fur's own brightness rides along.
                float lum = m * Mathf.Clamp01(0.35f + (0.3f * b.r + 0.59f * b.g + 0.11f * b.b) / 255f * 1.3f);
                // Alpha is always opaque, and the byte casts truncate rather than round.
                px[i] = new Color32((byte)(glow.r * lum * 255f), (byte)(glow.g * lum * 255f),
                    (byte)(glow.b * lum * 255f), 255);
            }
            tex = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            tex.name = "Evremex_HareGlow_" + key;
            tex.SetPixels32(px);
            tex.Apply(true, true);
            GlowByHue[key] = tex;
            return tex;
        }

        private static bool Ready(Texture source)
        {
            // After one success this returns at once without looking at source.
            if (_base != null)
            {
                return true;
            }
            // A null source does not set _tried, so a later call that has a texture can still try.
            if (_tried || source == null)
            {
                return false;
            }
            _tried = true; // decodes once, whatever the outcome
            Texture2D maskTex = LoadMask();
            if (maskTex == null)
            {
                Plugin.Log.LogWarning("The hare fur mask is missing from the mod: baby hares are tinted all over.");
                return false;
            }
            _w = maskTex.width;
            _h = maskTex.height;
            _mask = maskTex.GetPixels32();
            // Only the pixel array is kept; the decoded mask texture itself is destroyed.
            Object.Destroy(maskTex);

            // Read the model's own decoded pixels through the GPU (the source texture is not readable).
            RenderTexture rt = RenderTexture.GetTemporary(_w, _h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            // Blit scales the source to the mask's size, which is why _base lines up with _mask
            // index for index.
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
            readable.Apply();
            // The previously active target is restored before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            _base = readable.GetPixels32();
            Object.Destroy(readable);
            Plugin.Debug(string.Concat("[breed] hare fur mask loaded (", _w, "x", _h, ")"));
            return true;
        }

        private static Texture2D LoadMask()
        {
            using (Stream s = typeof(HareSkin).Assembly.GetManifestResourceStream("Evremex.hare_mask.png"))
            {
                if (s == null)
                {
                    return null;
                }
                byte[] raw = new byte[s.Length];
                int off = 0, got;
                // Read may return fewer bytes than asked, so the loop goes on until the buffer is
                // full or the stream ends.
                while (off < raw.Length && (got = s.Read(raw, off, raw.Length - off)) > 0)
                {
                    off += got;
                }
                // The 2x2 size is a placeholder that LoadImage replaces with the image's own size;
                // undecodable data makes it return false, giving null.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                return ImageConversion.LoadImage(tex, raw) ? tex : null;
            }
        }
    }
}
