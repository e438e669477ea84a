// Stand-in for the engine's GUI styles and skin (UnityEngine GUIStyle, GUIStyleState, GUISkin, Font, FontStyle, TextAnchor):
// plain style data; CalcSize estimates a size from the text length and the font size.
using System;

namespace UnityEngine
{
    // Values as in the engine.
    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleCenter = 4, MiddleRight = 5 }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal void CopyFrom(GUIStyleState o) { background = o.background; textColor = o.textColor; }
    }

    public class GUIStyle
    {
        // Each style owns its states; assigning a state copies its values, as in the engine.
        private readonly GUIStyleState _normal = new GUIStyleState(), _hover = new GUIStyleState(), _active = new GUIStyleState(),
            _focused = new GUIStyleState(), _onNormal = new GUIStyleState(), _onHover = new GUIStyleState(),
            _onActive = new GUIStyleState(), _onFocused = new GUIStyleState();

        public GUIStyleState normal { get => _normal; set => _normal.CopyFrom(value); }
        public GUIStyleState hover { get => _hover; set => _hover.CopyFrom(value); }
        public GUIStyleState active { get => _active; set => _active.CopyFrom(value); }
        public GUIStyleState focused { get => _focused; set => _focused.CopyFrom(value); }
        public GUIStyleState onNormal { get => _onNormal; set => _onNormal.CopyFrom(value); }
        public GUIStyleState onHover { get => _onHover; set => _onHover.CopyFrom(value); }
        public GUIStyleState onActive { get => _onActive; set => _onActive.CopyFrom(value); }
        public GUIStyleState onFocused { get => _onFocused; set => _onFocused.CopyFrom(value); }

        public Font font { get; set; }
        /// <summary>0 means the default size (13).</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal; hover = other.hover; active = other.active; focused = other.focused;
            onNormal = other.onNormal; onHover = other.onHover; onActive = other.onActive; onFocused = other.onFocused;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        /// <summary>Plain estimate: each character is 0.55 (bold 0.6) of the font size wide, each line 1.2 of it
        /// high, plus the padding; fixedWidth wins when set.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content.text ?? "";
            if (richText) text = GuiLog.StripTags(text);
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            // Only the size and boldness count here, and the style's font is never read. Unity
            // measures the text with the style's font.
            float size = fontSize > 0 ? fontSize : 13f;
            float w = longest * size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f) + padding.left + padding.right;
            float h = lines.Length * (float)Math.Ceiling(size * 1.2f) + padding.top + padding.bottom;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, h);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();

        /// <summary>The built-in skin GUI.skin starts with: plain paddings and margins.</summary>
        internal static GUISkin Default()
        {
            // Only spacing, alignment, wrapping and scrollbar widths are set here. Backgrounds
            // stay null and every text colour stays the default Color, transparent black. Unity's
            // built-in skin has background textures and visible text colours.
            GUISkin s = new GUISkin();
            s.label.padding = new RectOffset(2, 2, 1, 2);
            s.label.margin = new RectOffset(4, 4, 2, 2);
            s.label.wordWrap = true;
            s.button.padding = new RectOffset(6, 6, 3, 3);
            s.button.margin = new RectOffset(4, 4, 2, 2);
            s.button.alignment = TextAnchor.MiddleCenter;
            s.box.padding = new RectOffset(4, 4, 4, 4);
            s.box.margin = new RectOffset(4, 4, 2, 2);
            s.box.alignment = TextAnchor.UpperCenter;
            s.textField.padding = new RectOffset(3, 3, 3, 3);
            s.textField.margin = new RectOffset(4, 4, 2, 2);
            s.verticalScrollbar.fixedWidth = 15f;
            s.verticalScrollbarThumb.fixedWidth = 15f;
            return s;
        }
    }
}
