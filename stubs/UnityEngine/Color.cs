// Stand-in for the engine's Color, Color32 and ColorUtility (UnityEngine): plain colour values and conversions, only what the mod uses.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Holds plain float RGBA colours with component-wise arithmetic and HSV conversion, byte
    /// colours that convert to and from them by clamping to 0..1 and scaling by 255, and a parser
    /// that turns hex strings or colour names into colours through the byte form.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public float maxColorComponent => Math.Max(Math.Max(r, g), b);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        // Hue, saturation and value in 0..1 to an opaque RGB colour.
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f) return new Color(V, V, V);
            if (V == 0f) return black;
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)Math.Floor(h);
            float f = h - sector;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float d) => new Color(a.r * d, a.g * d, a.b * d, a.a * d);
        public static Color operator *(float d, Color a) => a * d;
        public static Color operator /(Color a, float d) => new Color(a.r / d, a.g / d, a.b / d, a.a / d);
        // Compared as 4-vectors, as in the engine.
        public static bool operator ==(Color a, Color b) => (Vector4)a == (Vector4)b;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() =>
            "RGBA(" + r.ToString("F3", CultureInfo.InvariantCulture) + ", " + g.ToString("F3", CultureInfo.InvariantCulture) + ", "
            + b.ToString("F3", CultureInfo.InvariantCulture) + ", " + a.ToString("F3", CultureInfo.InvariantCulture) + ")";
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class ColorUtility
    {
        // The colour names the engine documents for TryParseHtmlString.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "#FF0000" }, { "cyan", "#00FFFF" }, { "blue", "#0000FF" }, { "darkblue", "#0000A0" },
            { "lightblue", "#ADD8E6" }, { "purple", "#800080" }, { "yellow", "#FFFF00" }, { "lime", "#00FF00" },
            { "fuchsia", "#FF00FF" }, { "white", "#FFFFFF" }, { "silver", "#C0C0C0" }, { "grey", "#808080" },
            { "black", "#000000" }, { "orange", "#FFA500" }, { "brown", "#A52A2A" }, { "maroon", "#800000" },
            { "green", "#008000" }, { "olive", "#808000" }, { "navy", "#000080" }, { "teal", "#008080" },
            { "aqua", "#00FFFF" }, { "magenta", "#FF00FF" },
        };

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name; anything else fails with clear black.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString;
            if (s[0] != '#')
            {
                if (!Names.TryGetValue(s, out s)) return false;
            }
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                var longForm = new char[s.Length * 2];
                for (int i = 0; i < s.Length; i++) longForm[2 * i] = longForm[2 * i + 1] = s[i];
                s = new string(longForm);
            }
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFFu;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
