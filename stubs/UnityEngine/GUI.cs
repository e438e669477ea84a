// Stand-in for the engine's immediate-mode GUI (UnityEngine GUI, GUILayout, GUILayoutOption, GUILayoutUtility, GUIContent):
// nothing is drawn; GuiLog records what is drawn and delivers the host's clicks, typing and keys. GUILayout places its
// controls with a plain one-pass flow layout (no second pass, so FlexibleSpace takes no room).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        public string text { get; set; }

        public GUIContent(string text) { this.text = text; }
    }

    public class GUI
    {
        private static GUISkin _skin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The one default skin; the mod's changes to its styles stay, as in the engine.</summary>
        public static GUISkin skin
        {
            get
            {
                if (_skin == null) _skin = GUISkin.Default();
                return _skin;
            }
        }

        public static void Label(Rect position, string text, GUIStyle style) { GuiLog.Record("label", text, true); }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            // Boxes without text are frames; only boxes with text are recorded.
            if (!string.IsNullOrEmpty(content.text)) GuiLog.Record("box", content.text, false);
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void SetNextControlName(string name) { GuiLog.NextName = name; }

        /// <summary>Focuses the control with this name; null or "" clears the focus.</summary>
        public static void FocusControl(string name) { GuiLog.Focus = string.IsNullOrEmpty(name) ? null : name; }

        public static string GetNameOfFocusedControl() { return GuiLog.Focus ?? ""; }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect) { GUILayoutUtility.BeginArea(screenRect); }
        public static void EndArea() { GUILayoutUtility.End(); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true, null); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true, style); }
        public static void EndHorizontal() { GUILayoutUtility.End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(false, null); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(false, style); }
        public static void EndVertical() { GUILayoutUtility.End(); }

        /// <summary>The scroll position comes back unchanged (there is no wheel or drag to move it).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginScroll(scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() { GUILayoutUtility.End(); }

        public static void Space(float pixels) { GUILayoutUtility.Space(pixels); }

        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(style.CalcSize(new GUIContent(text)), style, options);
            GuiLog.Record("label", text, false);
        }

        /// <summary>Recorded as "image" (with the texture's name when it has one).</summary>
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(new Vector2(image.width + style.padding.left + style.padding.right,
                                               image.height + style.padding.top + style.padding.bottom), style, options);
            GuiLog.Record("image", image.name, false);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(style.CalcSize(new GUIContent(text)), style, options);
            return GuiLog.Button(text);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(style.CalcSize(new GUIContent(text)), style, options);
            return GuiLog.Field(text, maxLength);
        }
    }

    public class GUILayoutUtility
    {
        // A layout group: controls are placed one after another along its axis. Areas and scroll views
        // also move the origin of the GUI space (the clip) for what is inside them.
        private sealed class Group
        {
            public Rect area;          // where the content goes, in the group's GUI space
            public bool horizontal;
            public int kind;           // 0 horizontal/vertical group, 1 area, 2 scroll view
            public RectOffset pad;     // the group style's padding
            public Vector2 shift;      // how far an area or scroll view moved the clip
            public float used, cross;  // length used along the axis; largest size across it
        }

        private static readonly List<Group> Stack = new List<Group>();
        private static Vector2 _clip;
        private static Rect _last;

        public static Rect GetLastRect() => _last;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => Place(new Vector2(width, height), null, options);

        /// <summary>Called by GuiLog before each GUI pass: one vertical group over the whole screen.</summary>
        internal static void Reset()
        {
            Stack.Clear();
            _clip = Vector2.zero;
            _last = new Rect(0f, 0f, 1f, 1f);
            Stack.Add(new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) });
        }

        // Input.mousePosition counts from the bottom left; GUI space from the top left.
        internal static Vector2 LocalMouse()
        {
            Vector3 m = Input.mousePosition;
            Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(m.x, Screen.height - m.y, 0f));
            return new Vector2(p.x - _clip.x, p.y - _clip.y);
        }

        private static Group Top => Stack[Stack.Count - 1];

        // Where the next item goes and how much room is left for it.
        private static Rect Free()
        {
            Group g = Top;
            return g.horizontal
                ? new Rect(g.area.x + g.used, g.area.y, g.area.width - g.used, g.area.height)
                : new Rect(g.area.x, g.area.y + g.used, g.area.width, g.area.height - g.used);
        }

        /// <summary>Places a control of this size: Width/Height options win; in a vertical group it takes the
        /// whole width unless it has a Width or ExpandWidth(false).</summary>
        internal static Rect Place(Vector2 size, GUIStyle style, GUILayoutOption[] options)
        {
            float w = size.x, h = size.y;
            bool stretch = true;
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == GUILayoutOption.Kind.Width) { w = o.value; stretch = false; }
                else if (o.kind == GUILayoutOption.Kind.Height) h = o.value;
                else stretch = o.value != 0f;
            }
            Group g = Top;
            Rect at = Free();
            if (g.horizontal) { g.used += w; g.cross = Math.Max(g.cross, h); }
            else
            {
                if (stretch) w = at.width;
                g.used += h;
                g.cross = Math.Max(g.cross, w);
            }
            _last = new Rect(at.x, at.y, w, h);
            return _last;
        }

        internal static void Space(float pixels) { Top.used += pixels; }

        internal static void BeginGroup(bool horizontal, GUIStyle style)
        {
            RectOffset p = style != null ? style.padding : new RectOffset(0, 0, 0, 0);
            Rect at = Free();
            Stack.Add(new Group
            {
                horizontal = horizontal, pad = p,
                area = new Rect(at.x + p.left, at.y + p.top, at.width - p.left - p.right, at.height - p.top - p.bottom)
            });
        }

        internal static void BeginArea(Rect r)
        {
            Vector2 shift = new Vector2(r.x, r.y);
            _clip = _clip + shift;
            Stack.Add(new Group { kind = 1, shift = shift, area = new Rect(0f, 0f, r.width, r.height) });
        }

        internal static void BeginScroll(Vector2 scroll)
        {
            Rect view = Free();
            Vector2 shift = new Vector2(view.x - scroll.x, view.y - scroll.y);
            _clip = _clip + shift;
            Stack.Add(new Group { kind = 2, shift = shift, area = new Rect(0f, 0f, view.width, view.height) });
        }

        /// <summary>Closes the innermost group, area or scroll view; the one around it makes room for it.</summary>
        internal static void End()
        {
            if (Stack.Count < 2) return;
            Group g = Top;
            Stack.RemoveAt(Stack.Count - 1);
            if (g.kind != 0) _clip = _clip - g.shift;
            if (g.kind == 1) return;
            Vector2 size;
            if (g.kind == 2) size = new Vector2(g.area.width, Math.Min(g.used, g.area.height));
            else
            {
                float along = g.used, across = g.cross;
                size = g.horizontal
                    ? new Vector2(along + g.pad.left + g.pad.right, across + g.pad.top + g.pad.bottom)
                    : new Vector2(across + g.pad.left + g.pad.right, along + g.pad.top + g.pad.bottom);
            }
            Place(size, null, Array.Empty<GUILayoutOption>());
        }
    }
}
