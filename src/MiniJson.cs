/*
 * Parses JSON text by recursive descent. Parse starts Value at index 0, and Value, Text, Expect,
 * Word and Skip all move one shared position passed by ref, each leaving it just past what it
 * read. Value picks its branch from the first non-space character and recurses for nested objects
 * and arrays. The accessors then read the untyped tree and turn a missing key or a wrong type into
 * null or the given fallback rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Evremex
{
    /// <summary>
    /// A small JSON reader for the mod's data files. Objects become Dictionary&lt;string, object&gt;,
    /// arrays List&lt;object&gt;, numbers double, then string, bool or null. It keeps no shared state and
    /// makes no engine calls, so DrakeWalk can read on a worker thread. Bad input throws.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Only whitespace may follow the top value: "1 2" throws with the index 2 in the message.
        /// </summary>
        internal static object Parse(string json)
        {
            int i = 0;
            object v = Value(json, ref i);
            Skip(json, ref i);
            if (i < json.Length) throw new FormatException("JSON: unexpected text at " + i);
            return v;
        }

        internal static Dictionary<string, object> Obj(object v) { return v as Dictionary<string, object>; }

        internal static List<object> Arr(object v) { return v as List<object>; }

        internal static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Only a parsed number counts, so a quoted "5", a bool or null gives the fallback.
        /// </summary>
        internal static float Num(object v, float fallback) { return v is double d ? (float)d : fallback; }

        internal static string Str(object v) { return v as string; }

        internal static float[] Floats(object v)
        {
            List<object> a = Arr(v);
            if (a == null) return null;
            float[] r = new float[a.Count];
            // Elements that are not numbers become 0, so the result keeps the array's length.
            for (int i = 0; i < r.Length; i++) r[i] = Num(a[i], 0f);
            return r;
        }

        internal static string[] Strings(object v)
        {
            List<object> a = Arr(v);
            if (a == null) return null;
            string[] r = new string[a.Count];
            // Elements that are not strings become null in place.
            for (int i = 0; i < r.Length; i++) r[i] = Str(a[i]);
            return r;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                i++;
                Skip(s, ref i);
                // An empty object is caught before the loop, which would otherwise demand a key. A
                // trailing comma, as in {"a":1,}, still throws, because Text then expects a quote.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    string key = Text(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key keeps the last value read.
                    o[key] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return o;
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++;
                Skip(s, ref i);
                // A trailing comma in an array reaches Value with ']' and falls to the number
                // branch with empty text, which double.Parse rejects.
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return a;
                }
            }
            if (c == '"') return Text(s, ref i);
            // Literals match by prefix only, so "truex" yields true here and the leftover text
            // then fails at the next Expect or at the end check in Parse.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string s, ref int i, string word)
        {
            // When fewer characters than the word remain, the compare is non-zero and the word
            // does not match.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' expected at " + i);
            i++;
        }

        private static string Text(string s, ref int i)
        {
            Expect(s, ref i, '"');
            StringBuilder b = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON: unterminated string");
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: b.Append(e); break;
                }
            }
        }
    }
}
