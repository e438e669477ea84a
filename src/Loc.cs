using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace Evremex
{
    /// <summary>
    /// The mod's own words. Key records a word's English text and gives its token ($evremex_key), which
    /// the game shows in the chosen language once the word is handed to its Localization. A language's
    /// table is the built-in Evremex.&lt;Language&gt;.json, then the player's
    /// BepInEx/config/Evremex_translations/&lt;Language&gt;.json on top: a flat object of key to text.
    /// </summary>
    internal static class Loc
    {
        private const string Prefix = "evremex_";
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>();
        // Null until the first word is asked for, and again after a language change.
        private static Dictionary<string, string> _words;
        private static bool _written;

        private static string Folder => Path.Combine(Paths.ConfigPath, "Evremex_translations");

        internal static string Key(string key, string english)
        {
            English[key] = english;
            Give(key);
            return "$" + Prefix + key;
        }

        internal static string Text(string token)
        {
            if (token != null && token.StartsWith("$" + Prefix))
                return Word(token.Substring(Prefix.Length + 1)) ?? token;
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        internal static void Refresh()
        {
            _words = null;
            foreach (string key in English.Keys) Give(key);
            Plugin.Debug("[loc] language " + Language());
        }

        /// <summary>Once the words are known, writes every key with its English text for translators.</summary>
        internal static void WriteTemplate()
        {
            if (_written || English.Count == 0) return;
            _written = true;
            try
            {
                Directory.CreateDirectory(Folder);
                StringBuilder b = new StringBuilder("{\n");
                int n = 0;
                foreach (KeyValuePair<string, string> w in English)
                    b.Append("  \"").Append(w.Key).Append("\": \"").Append(Escape(w.Value)).Append(++n < English.Count ? "\",\n" : "\"\n");
                File.WriteAllText(Path.Combine(Folder, "template.json"), b.Append("}\n").ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("couldn't write the translation template: " + e.Message);
            }
        }

        private static string Language()
        {
            string lang = Plugin.Language != null ? Plugin.Language.Value : "Auto";
            if (lang == "Auto")
                lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            return lang;
        }

        private static string Word(string key)
        {
            if (_words == null) _words = Load(Language());
            if (_words.TryGetValue(key, out string w)) return w;
            return English.TryGetValue(key, out w) ? w : null;
        }

        // The word goes to the game too, which turns the token into text wherever it shows it.
        private static void Give(string key)
        {
            string w = Word(key);
            if (w != null && Localization.instance != null) Localization.instance.AddWord(Prefix + key, w);
        }

        private static Dictionary<string, string> Load(string lang)
        {
            Dictionary<string, string> words = new Dictionary<string, string>();
            try
            {
                using (Stream s = typeof(Loc).Assembly.GetManifestResourceStream("Evremex." + lang + ".json"))
                    if (s != null)
                        using (StreamReader reader = new StreamReader(s))
                            Add(words, reader.ReadToEnd());
                string own = Path.Combine(Folder, lang + ".json");
                if (File.Exists(own))
                {
                    Add(words, File.ReadAllText(own));
                    Plugin.Debug("[loc] read " + lang + ".json from the config folder");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("couldn't read the " + lang + " translation: " + e.Message);
            }
            return words;
        }

        private static void Add(Dictionary<string, string> words, string json)
        {
            Dictionary<string, object> o = MiniJson.Obj(MiniJson.Parse(json));
            if (o == null) return;
            foreach (KeyValuePair<string, object> w in o)
                if (w.Value is string text) words[w.Key] = text;
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
        }
    }
}
