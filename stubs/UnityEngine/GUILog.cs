// Stand-in recorder for the engine's immediate-mode GUI (GuiLog; not engine API): runs the frame's GUI passes,
// records what is drawn as plain lines and delivers the host's clicks, typing and keys to the controls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GuiLog
    {
        private static readonly Regex Tags = new Regex("</?(b|i|color|size)(=[^>]*)?>");
        private static readonly List<KeyCode> Keys = new List<KeyCode>();
        private static readonly List<string> Buttons = new List<string>(), Fields = new List<string>();
        private static string _click, _typed;
        private static bool _exact;
        private static int _fieldNo, _typeAt = -1;

        internal static string NextName, Focus;

        /// <summary>What the last frame drew, in drawing order: "label: text", "box: text", "button: text",
        /// "field: text", "image[: name]". Rich-text tags are stripped and line breaks become spaces.</summary>
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>Next frame, the first button whose text equals this (or, when none equals it, contains it)
        /// returns true once.</summary>
        public static void Click(string text) { _click = text; }

        /// <summary>Next frame, the focused text field (else the first) returns this text, cut to its maxLength,
        /// and takes the focus.</summary>
        public static void Type(string text) { _typed = text; }

        /// <summary>Next frame, the GUI gets a KeyDown event with this key.</summary>
        public static void Key(KeyCode k) { if (!Keys.Contains(k)) Keys.Add(k); }

        /// <summary>
        /// One frame of GUI, as the engine runs it: each input event is preceded by a Layout pass, and the frame
        /// ends with Layout and Repaint. Input events, in this order: the typed text (a KeyDown with KeyCode.None),
        /// one KeyDown per key queued by Key or down this frame in Input (mouse buttons excepted), then the click
        /// (a MouseUp). Lines is cleared first and filled by the Repaint pass; a GUI.Label drawn again with the same
        /// text right after itself (a shadow) is recorded once. Input nothing takes is dropped.
        /// </summary>
        public static void Frame(Action drawAll)
        {
            Lines.Clear();
            List<KeyCode> keys = new List<KeyCode>(Keys);
            Keys.Clear();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (!keys.Contains(k) && !k.ToString().StartsWith("Mouse", StringComparison.Ordinal) && Input.GetKeyDown(k)) keys.Add(k);
            try
            {
                if (_typed != null) Pass(drawAll, EventType.KeyDown, KeyCode.None);
                _typed = null;
                foreach (KeyCode k in keys) Pass(drawAll, EventType.KeyDown, k);
                if (_click != null) Pass(drawAll, EventType.MouseUp, KeyCode.None);
                _click = null;
                Pass(drawAll, EventType.Repaint, KeyCode.None);
            }
            finally
            {
                Event.current = null;
                _typed = _click = null;
                _typeAt = -1;
            }
        }

        private static void Pass(Action drawAll, EventType type, KeyCode key)
        {
            Buttons.Clear();
            Fields.Clear();
            Run(drawAll, EventType.Layout, KeyCode.None);
            // What the Layout pass met decides where the click and the typed text go.
            if (_click != null) _exact = Buttons.Contains(_click);
            if (_typed != null) _typeAt = Math.Max(0, Focus == null ? 0 : Fields.IndexOf(Focus));
            Run(drawAll, type, key);
            _typeAt = -1;
        }

        private static void Run(Action drawAll, EventType type, KeyCode key)
        {
            Event.current = new Event { type = type, keyCode = key };
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            NextName = null;
            _fieldNo = 0;
            GUILayoutUtility.Reset();
            drawAll();
        }

        internal static string StripTags(string s) => Tags.Replace(s ?? "", "");

        private static string Clean(string s) => StripTags(s).Replace("\r", "").Replace('\n', ' ');

        internal static void Record(string kind, string text, bool shadow)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            string line = string.IsNullOrEmpty(text) && kind == "image" ? kind : kind + ": " + Clean(text);
            if (shadow && Lines.Count > 0 && Lines[Lines.Count - 1] == line) return;
            Lines.Add(line);
        }

        internal static bool Button(string text)
        {
            NextName = null;
            string t = Clean(text);
            EventType now = Event.current.type;
            if (now == EventType.Layout) Buttons.Add(t);
            else if (now == EventType.Repaint) Record("button", text, false);
            else if (now == EventType.MouseUp && _click != null && (_exact ? t == _click : t.Contains(_click)))
            {
                _click = null;
                return true;
            }
            return false;
        }

        internal static string Field(string text, int maxLength)
        {
            string name = NextName;
            NextName = null;
            int no = _fieldNo++;
            EventType now = Event.current.type;
            if (now == EventType.Layout) Fields.Add(name);
            else if (now == EventType.Repaint) Record("field", text, false);
            else if (now == EventType.KeyDown && _typed != null && no == _typeAt)
            {
                text = maxLength > 0 && _typed.Length > maxLength ? _typed.Substring(0, maxLength) : _typed;
                _typed = null;
                Focus = name;
            }
            return text;
        }
    }
}
