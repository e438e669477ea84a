using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Everything here is made in code and borrows the game's own font. Textures
    /// and styles are built the first time they are needed and kept. The game's
    /// font is looked up by name once it has been loaded, which may be after Awake.
    /// </summary>
    internal static class Skin
    {
        /// <summary>
        /// Shared gold for edges and rims; Slot and Back build their edge colours from it with
        /// their own alpha.
        /// </summary>
        internal static readonly Color Gold = new Color(0.95f, 0.72f, 0.30f);
        internal static readonly Color BtnText = new Color(0.95f, 0.90f, 0.78f);
        internal static readonly Color BtnRim = new Color(0.60f, 0.55f, 0.45f);

        /// <summary>The panel's dark base colour.</summary>
        private static Texture2D _fill;

        /// <summary>The game's own typeface, so this reads as the game and not a tool.</summary>
        private static Font _font;
        /// <summary>
        /// Earliest real time at which a missing font is looked for again.
        /// </summary>
        private static float _nextLook;

        /// <summary>
        /// The game's serif font, found by name among the loaded fonts. Until it
        /// is found the search is retried at most every two seconds; once found
        /// it is kept.
        /// </summary>
        internal static Font Font()
        {
            // Real time is used, so the retry still comes round while the game's time scale is
            // zero.
            if (_font == null && Time.realtimeSinceStartup >= _nextLook)
            {
                // The next time is set before the search, so a miss at 10.0 s allows the next look
                // at 12.0 s.
                _nextLook = Time.realtimeSinceStartup + 2f;
                // This list includes loaded assets that are not in any scene, so a font held only
                // by the game's assets is found too.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f.name == "AveriaSerifLibre-Bold")
                    {
                        _font = f;
                        break;
                    }
                }
            }
            return _font;
        }

        /// <summary>Gives the styles the game's typeface; true when it is available.</summary>
        internal static bool Fonts(params GUIStyle[] styles)
        {
            Font f = Font();
            // When the font is missing the styles are left as they were, so the caller can try
            // again on a later frame.
            if (f == null) return false;
            foreach (GUIStyle s in styles)
                if (s != null) s.font = f;
            return true;
        }

        private static void Make()
        {
            // Returns early only when the field style exists and its texture has not been
            // destroyed; otherwise all three styles are built again.
            if (_field != null && _field.normal.background != null) return;

            Color gold = new Color(0.95f, 0.72f, 0.30f);
            // GUI.skin can only be read inside OnGUI, so Make must only run from GUI code.
            _field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 15,
                padding = new RectOffset(8, 8, 5, 5),
                border = new RectOffset(2, 2, 2, 2),
                normal = { background = Framed(new Color(0f, 0f, 0f, 0.55f), new Color(gold.r, gold.g, gold.b, 0.35f)), textColor = new Color(0.92f, 0.90f, 0.85f) },
                hover = { background = Framed(new Color(0f, 0f, 0f, 0.60f), new Color(gold.r, gold.g, gold.b, 0.60f)), textColor = Color.white },
                focused = { background = Framed(new Color(0f, 0f, 0f, 0.70f), new Color(gold.r, gold.g, gold.b, 0.95f)), textColor = Color.white }
            };
            // The copied style would otherwise keep the default skin's textures for these states,
            // and the field would change look when clicked or toggled.
            _field.active = _field.focused;
            _field.onNormal = _field.normal;
            _field.onHover = _field.hover;
            _field.onFocused = _field.focused;
            _field.onActive = _field.focused;

            _bar = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                fixedWidth = 12,
                margin = new RectOffset(4, 0, 0, 0),
                padding = new RectOffset(1, 1, 1, 1),
                border = new RectOffset(3, 3, 3, 3),
                normal = { background = Groove() }
            };
            // Drawn like a game button rather than a flat grey sliver, so it reads
            // as part of this panel rather than as Unity's own control.
            Color thumbFill = new Color(0.46f, 0.37f, 0.20f), thumbRim = new Color(0.86f, 0.68f, 0.38f);
            // The bar is 12 wide with one pixel of padding on each side, so a 10-wide thumb fills
            // it exactly.
            _thumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                fixedWidth = 10,
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(4, 4, 4, 4),
                normal = { background = GameButton(thumbFill, thumbRim) },
                hover = { background = GameButton(thumbFill * 1.3f, thumbRim * 1.1f) },
                active = { background = GameButton(thumbFill * 1.5f, thumbRim * 1.15f) }
            };
        }
        private static GUIStyle _field, _bar, _thumb;
        private static GUIStyle _oldField, _oldBar, _oldThumb;

        /// <summary>
        /// Style a field and its scrollbar for one control: set the skin now,
        /// restore it in Pop. Our look must not leak past our box, because the
        /// game draws with the same skin too.
        /// </summary>
        internal static void Push()
        {
            // The styles must exist before the skin's own styles are saved and replaced.
            Make();
            Fonts(_field);
            // Push and Pop must come in pairs; a second Push before Pop would save these styles as
            // the ones to restore.
            GUISkin s = GUI.skin;
            _oldField = s.textField;
            _oldBar = s.verticalScrollbar;
            _oldThumb = s.verticalScrollbarThumb;
            s.textField = _field;
            s.verticalScrollbar = _bar;
            s.verticalScrollbarThumb = _thumb;
        }

        internal static void Pop()
        {
            GUISkin s = GUI.skin;
            // Anything Push never saved is left as it is.
            if (_oldField != null) s.textField = _oldField;
            if (_oldBar != null) s.verticalScrollbar = _oldBar;
            if (_oldThumb != null) s.verticalScrollbarThumb = _oldThumb;
        }

        internal static GUIStyle Bar { get { Make(); return _bar; } }

        /// <summary>A flat one-pixel texture, for fills and trays.</summary>
        internal static Texture2D Flat(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // Each call makes a new texture, so callers keep it; with these flags it is hidden and
            // not unloaded with unused assets, and it lasts until destroyed.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>A tinted rectangle, for thin rules.</summary>
        internal static void Line(Rect r, Color c)
        {
            // White, so that GUI.color alone decides the colour of the line.
            if (_white == null) _white = Flat(Color.white);
            // GUI.color is restored so controls drawn after this are not tinted.
            Color s = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = s;
        }

        /// <summary>Dark fill with a faint gold edge.</summary>
        private static Texture2D _slot;
        private static GUIStyle _slotStyle;

        /// <summary>A dark framed slot with a faint gold edge.</summary>
        internal static void Slot(Rect r)
        {
            // Must be made before SlotStyle, which takes _slot as its background.
            if (_slot == null) _slot = Framed(new Color(0f, 0f, 0f, 0.45f), new Color(Gold.r, Gold.g, Gold.b, 0.30f));
            GUI.Box(r, GUIContent.none, SlotStyle());
        }

        /// <summary>Built once and kept; rebuilt only if its texture was lost.</summary>
        private static GUIStyle SlotStyle()
        {
            // A destroyed texture compares equal to null, so a lost background also triggers a
            // rebuild.
            if (_slotStyle == null || _slotStyle.normal.background == null)
                _slotStyle = new GUIStyle { border = new RectOffset(2, 2, 2, 2), normal = { background = _slot } };
            return _slotStyle;
        }

        /// <summary>Grain is drawn once and tiled every 128 pixels.</summary>
        private static Texture2D _grain;

        /// <summary>A vignette laid over the panel.</summary>
        private static Texture2D _shade;
        private static GUIStyle _edgeStyle;

        /// <summary>
        /// The panel background: a dark fill, tiled grain, a vignette and a gold
        /// edge. Drawn on repaint only.
        /// </summary>
        internal static void Back(Rect r)
        {
            // Layout and input events draw nothing, so nothing needs building for them.
            if (Event.current.type != EventType.Repaint) return;
            if (_fill == null) _fill = Flat(new Color(0.075f, 0.066f, 0.056f, 0.985f));
            if (_grain == null) _grain = Grain();
            if (_shade == null) _shade = Shade();
            // Built once, not per repaint.
            if (_edgeStyle == null || _edgeStyle.normal.background == null)
                _edgeStyle = new GUIStyle { border = new RectOffset(2, 2, 2, 2), normal = { background = Framed(new Color(0f, 0f, 0f, 0f), new Color(Gold.r, Gold.g, Gold.b, 0.55f)) } };
            Color prev = GUI.color;
            // Forced to white so the caller's tint does not colour the background.
            GUI.color = Color.white;
            GUI.DrawTexture(r, _fill);
            // Texture coordinates are counted in 128-pixel tiles, so the grain stays at one texel
            // per pixel. A 400 by 300 panel repeats it 3.125 by 2.34 times, which relies on the
            // Repeat wrap mode.
            GUI.DrawTextureWithTexCoords(r, _grain, new Rect(0f, 0f, r.width / 128f, r.height / 128f));
            GUI.DrawTexture(r, _shade);
            GUI.Box(r, GUIContent.none, _edgeStyle);
            GUI.color = prev;
        }

        /// <summary>A field well: a dark fill with a faint gold rim.</summary>
        private static Texture2D _inset;
        internal static Texture2D Inset()
        {
            if (_inset != null) return _inset;
            // Darker toward the upper rows and the left columns, with a faint gold
            // edge that is a little stronger on the bottom row.
            _inset = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Texture row 0 is the bottom, so depth counts down from the top. At y = 14
                    // and x = 1 the alpha is 0.35 + 0.20 + 0.06 = 0.61.
                    int depth = 15 - y;
                    float fade = 0.35f + (depth < 5 ? (5 - depth) * 0.05f : 0f) + (x < 3 ? (3 - x) * 0.03f : 0f);
                    Color c = new Color(0f, 0f, 0f, fade);
                    if (x == 0 || x == 15 || y == 0 || y == 15) c = new Color(Gold.r, Gold.g, Gold.b, y == 0 ? 0.22f : 0.14f);
                    _inset.SetPixel(x, y, c);
                }
            }
            _inset.Apply();
            // Point filtering keeps the one-pixel rim from blurring into the fill when the texture
            // is stretched.
            _inset.filterMode = FilterMode.Point;
            _inset.hideFlags = HideFlags.HideAndDontSave;
            return _inset;
        }
        /// <summary>
        /// A border of 5 keeps the five shaded top rows and the three-column left ramp at full
        /// size, so only the plain middle stretches.
        /// </summary>
        internal static RectOffset InsetBorder { get { return new RectOffset(5, 5, 5, 5); } }

        /// <summary>A scrollbar's track: a groove the thumb sits in, not the thumb's own colour.</summary>
        private static Texture2D _groove;
        private static Texture2D Groove()
        {
            if (_groove != null) return _groove;
            _groove = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    Color c = new Color(0f, 0f, 0f, 0.5f);
                    if (x == 0 || y == 7) c = new Color(0f, 0f, 0f, 0.8f);      // cut into the window
                    else if (x == 7 || y == 0) c = new Color(1f, 0.85f, 0.6f, 0.08f); // lip the thumb sits proud of
                    _groove.SetPixel(x, y, c);
                }
            }
            _groove.Apply();
            _groove.filterMode = FilterMode.Point;
            _groove.hideFlags = HideFlags.HideAndDontSave;
            return _groove;
        }

        private static Texture2D Grain()
        {
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            // A fixed seed draws the same grain every run.
            System.Random r = new System.Random(11);
            // Smooth value noise on an 8x8 lattice, mixed below with per-pixel noise.
            int cells = 8;
            var lattice = new float[cells, cells];
            for (int gx = 0; gx < cells; gx++)
                for (int gy = 0; gy < cells; gy++) lattice[gx, gy] = (float)r.NextDouble();
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Each lattice cell covers 16 pixels, so 128 pixels span exactly 8 cells. The
                    // index wraps with % cells, so the right and top edges blend back into the
                    // first cell and the tile repeats without a seam.
                    float fx = x / 16f, fy = y / 16f;
                    int cx = (int)fx, cy = (int)fy;
                    float tx = Mathf.SmoothStep(0f, 1f, fx - cx), ty = Mathf.SmoothStep(0f, 1f, fy - cy);
                    float wood = Mathf.Lerp(Mathf.Lerp(lattice[cx % cells, cy % cells], lattice[(cx + 1) % cells, cy % cells], tx),
                                            Mathf.Lerp(lattice[cx % cells, (cy + 1) % cells], lattice[(cx + 1) % cells, (cy + 1) % cells], tx), ty);
                    // The pixel term stays within ±0.275 and the smooth term within ±0.225, so
                    // noise lies in [-0.5, 0.5]. Light specks reach at most 0.035 alpha and dark
                    // ones 0.06.
                    float noise = 0.55f * ((float)r.NextDouble() - 0.5f) + 0.45f * (wood - 0.5f);
                    t.SetPixel(x, y, noise > 0 ? new Color(1f, 0.92f, 0.80f, noise * 0.07f)
                                               : new Color(0f, 0f, 0f, -noise * 0.12f));
                }
            }
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D _white;

        private static Texture2D Shade()
        {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // dx and dy go from 0 at the centre to about 0.98 at the edges. Halfway out
                    // the cube is 0.125, which gives 0.0475 alpha, against about 0.36 at the rim.
                    float dx = Mathf.Abs(x - 31.5f) / 32f, dy = Mathf.Abs(y - 31.5f) / 32f;
                    float v = Mathf.Clamp01(Mathf.Max(dx * dx * dx, dy * dy * dy)); // cubed so the middle stays true
                    t.SetPixel(x, y, new Color(0f, 0f, 0f, 0.38f * v));
                }
            }
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>A small flat texture with a two-pixel edge. GUI.Box stretches it.</summary>
        internal static Texture2D Framed(Color fill, Color edge)
        {
            // With 6 by 6 pixels and a 2-pixel edge, only the 2 by 2 middle holds the fill. Styles
            // that use it set a border of 2, so the edge is never stretched.
            Texture2D t = new Texture2D(6, 6);
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 6; x++)
                    t.SetPixel(x, y, (x < 2 || y < 2 || x >= 4 || y >= 4) ? edge : fill);
            t.Apply();
            // Point filtering keeps the edge from blending into the fill.
            t.filterMode = FilterMode.Point;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// A button in the game's own hand: a dark rim, a gilt band, a fill that
        /// darkens toward the edges and is slightly lit along the top.
        /// </summary>
        internal static Texture2D GameButton(Color fill, Color rim)
        {
            const int W = 96, H = 32;
            Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            // A fixed seed gives every button the same grain. Each call still makes a new 96 by 32
            // texture, and Btn makes three of them.
            System.Random r = new System.Random(7);
            Color[] px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Distance in pixels to the nearest edge: 0 is the dark rim, 1 is the gilt
                    // band, and 2 or more is the fill.
                    int inset = Mathf.Min(Mathf.Min(x, (W - 1) - x), Mathf.Min(y, (H - 1) - y));
                    Color c;
                    if (inset == 0) c = new Color(0.05f, 0.045f, 0.04f, 1f);               // dark rim, one pixel
                    else if (inset == 1) c = rim;                                          // gilt band
                    else
                    {
                        // sx and sy run from 0 at the centre to about 1 at the edges, so the fill
                        // is darkest at the edge, at 0.68 of its colour.
                        float sx = Mathf.Abs(x - (W - 1) / 2f) / (W / 2f);
                        float sy = Mathf.Abs(y - (H - 1) / 2f) / (H / 2f);
                        float shade = 1f - 0.32f * Mathf.Clamp01(Mathf.Max(sx * sx, sy * sy));
                        // Varies each pixel by up to ±4.5%.
                        float grain = 1f + ((float)r.NextDouble() - 0.5f) * 0.09f;
                        // H * 0.82 is 26.24, and fill rows stop at 29, so only rows 27 to 29 along
                        // the top are lit.
                        float lit = y > H * 0.82f ? 1.06f : 1f;                            // light from above
                        float k = shade * grain * lit;
                        c = new Color(fill.r * k, fill.g * k, fill.b * k, 1f);
                    }
                    px[y * W + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// A copy of a button style, dressed in drawn button textures and the
        /// given text colours.
        /// </summary>
        internal static GUIStyle Btn(GUIStyle from, Color fill, Color rim, Color text, Color hoverText)
        {
            // A border of 4 covers the rim, the band and two pixels of fill, so these stay sharp
            // while the middle stretches.
            GUIStyle result = new GUIStyle(from) { border = new RectOffset(4, 4, 4, 4) };
            result.normal.background = GameButton(fill, rim);
            result.normal.textColor = text;
            result.hover.background = GameButton(fill * 1.25f, rim * 1.15f);
            result.hover.textColor = hoverText;
            result.active.background = GameButton(fill * 0.75f, rim);
            result.active.textColor = hoverText;
            // A focused button looks the same as a normal one.
            result.focused.background = result.normal.background;
            result.focused.textColor = text;
            // The on-states are set so a selected toggle keeps these textures instead of the
            // default skin's.
            result.onNormal = result.normal;
            result.onHover = result.hover;
            result.onActive = result.active;
            return result;
        }

        internal static GUIStyle TabOff(GUIStyle from)
        {
            return Btn(from, new Color(0.23f, 0.21f, 0.19f), new Color(0.45f, 0.42f, 0.36f), new Color(0.82f, 0.79f, 0.72f), Color.white);
        }

        /// <summary>
        /// The style is copied before it is made bold, so the caller's own style is left unchanged.
        /// </summary>
        internal static GUIStyle TabOn(GUIStyle from)
        {
            // The selected tab stands out in colour and weight.
            return Btn(new GUIStyle(from) { fontStyle = FontStyle.Bold },
                       new Color(0.52f, 0.38f, 0.14f), new Color(0.95f, 0.75f, 0.38f), new Color(1f, 0.9f, 0.62f), Color.white);
        }

        internal static GUIStyle Small(GUIStyle from)
        {
            return Btn(from, new Color(0.27f, 0.25f, 0.23f), BtnRim * 0.9f, new Color(0.88f, 0.86f, 0.8f), Color.white);
        }
    }
}
