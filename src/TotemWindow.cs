/*
 * Draws an IMGUI window for one totem where the player manages a favorite mount and the tamed
 * animals stored in the totems or standing near this one. Show sets the open flag. On each call
 * OnGUI first closes the window if the player is dead, the totem is gone or the player is over 7 m
 * away, then rebuilds the entry lists from Favorite on a timer and draws the header, kind tabs,
 * filters, rows and area controls. The Harmony patches read the same static flags to keep mouse,
 * movement, hotbar, scroll wheel, map and Esc input from the game while it is open. All state is
 * static, so filters, tab and sort carry over when the window is closed and opened again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// Window for the Beast Totem: the favorite mount, the animals stored in the totems and those
    /// nearby, and the totem's area. It shuts once the player walks away.
    [HarmonyPatch]
    internal static class TotemWindow
    {
        /// <summary>
        /// When the player is more than this many metres from the totem, OnGUI closes the window.
        /// </summary>
        private const float CloseDistance = 7f;
        /// <summary>
        /// Window size in points of a screen 1080 high; OnGUI scales the whole window to the real
        /// screen.
        /// </summary>
        private const float W = 600f, H = 760f;

        /// <summary>
        /// Every Harmony patch below checks this; while it is false, none of them changes the
        /// game's behaviour.
        /// </summary>
        internal static bool Open;
        private static Totem _totem;
        /// <summary>Totem currently open.</summary>
        internal static Totem Current { get { return _totem; } }
        /// <summary>
        /// Setting _nextCheck to 0 makes the next Layout event rebuild the lists for this totem.
        /// _openedFrame lets EscCloses ignore the Use press that opened the window.
        /// </summary>
        internal static void Show(Totem t)
        {
            // A Use press that has just closed the window must not open it again at once.
            if (Time.time - _closedByUse < 0.4f) return;
            _totem = t;
            Open = true;
            _openedFrame = Time.frameCount;
            _nextCheck = 0f;
        }

        /// <summary>
        /// Favorite's state code for the favorite mount: 1 stored in the totems, 2 by this totem, 3
        /// elsewhere. OnGUI shows a hint when it is 0, and FavoriteRow gives any value other than 1
        /// to 3 the Bring back button.
        /// </summary>
        private static int _state;
        /// <summary>
        /// Time.time at which the next Layout event rebuilds the lists; 0 means the very next one.
        /// </summary>
        private static float _nextCheck;
        private static Favorite.Entry _fav;
        /// <summary>
        /// Filter toggles, plus whether the search box had keyboard focus at the last repaint. The
        /// focus flag also decides how Esc, Use and the map keys behave.
        /// </summary>
        private static bool _glowOnly, _saddledOnly, _woundedOnly, _searchFocused;
        /// <summary>
        /// Element id to filter on, with 0 meaning any; Filters resets it when the current tab no
        /// longer offers that id.
        /// </summary>
        private static int _element;
        /// <summary>
        /// Index into SortNames; 0 keeps the order the lists come in from Favorite.
        /// </summary>
        private static int _sort;
        /// <summary>
        /// Id of the row whose name is being edited: "fav", "s" plus a stored index, or "n" plus a
        /// ZDOID. Null means none, and only one row can be edited at a time.
        /// </summary>
        private static string _renaming;
        /// <summary>
        /// Set when a rename starts, so the text field is given focus once, on the next repaint.
        /// </summary>
        private static bool _focusRename;
        private static Vector2 _scroll;
        /// <summary>
        /// Frame of the last Show; EscCloses ignores Use on that frame and the one after it.
        /// </summary>
        private static int _openedFrame;
        private static bool _help;
        private static Vector2 _helpScroll;
        private static List<Favorite.Entry> _stored = new List<Favorite.Entry>();
        private static List<Favorite.Entry> _near = new List<Favorite.Entry>();
        /// <summary>
        /// Prefab names of the kinds present, ordered by display name. _kindName maps each prefab
        /// to the display name of the first entry of that prefab that was seen.
        /// </summary>
        private static List<string> _kinds = new List<string>();
        private static Dictionary<string, string> _kindName = new Dictionary<string, string>();
        /// <summary>
        /// Selected kind tab, held as a prefab name; empty means All.
        /// </summary>
        private static string _tab = "";
        /// <summary>
        /// Star filter: -1 means any, 0 or 1 match exactly, and 2 means two stars or more.
        /// </summary>
        private static int _stars = -1;
        private static string _search = "";
        private static readonly string[] SortNames = { "Default", "Name", "Stars", "Kind" };
        /// <summary>
        /// Filtered and sorted copies of _stored and _near, refilled by Sorted on every OnGUI call.
        /// </summary>
        private static List<Favorite.Entry> _storedShown = new List<Favorite.Entry>();
        private static List<Favorite.Entry> _nearShown = new List<Favorite.Entry>();
        /// <summary>
        /// Folds the stored section; it stays folded across openings.
        /// </summary>
        private static bool _storedFolded;
        /// <summary>
        /// Time.time of the last close by Use. The start value of -10 lets the first Show through.
        /// </summary>
        private static float _closedByUse = -10f;

        /// <summary>
        /// Resets only what belongs to one visit: the totem, a rename, the help page and search
        /// focus. Filters, tab, sort and scroll keep their values.
        /// </summary>
        private static void Close()
        {
            Open = false;
            _totem = null;
            _renaming = null;
            _help = false;
            _searchFocused = false;
        }

        // The game captures the mouse; the window needs the pointer until it closes.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        private static void FreeCursor()
        {
            // As a postfix this runs after the game has set the cursor, so while the window is
            // open the unlocked, visible cursor wins.
            if (!Open) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// As a prefix that returns false, it skips the game's controller input and hands back
        /// false as the result, so the character does not act on movement.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        private static bool NoControl(ref bool __result)
        {
            if (!Open) return true;
            __result = false;
            return false;
        }

        // The hotbar is played as well as movement: with the totem open a number key must not
        // switch items, so the player is shown no input at all.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static bool NoHotkeys(ref bool __result)
        {
            // The same skip-and-return-false as NoControl, applied to the player's own input
            // handling.
            if (!Open) return true;
            __result = false;
            return false;
        }

        // The camera zooms on the scroll wheel; while the window is open the wheel is kept from it.
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        [HarmonyPrefix]
        private static bool NoZoom(ref float __result)
        {
            // With the original skipped and 0 returned, no caller sees any wheel movement.
            if (!Open) return true;
            __result = 0;
            return false;
        }

        /// <summary>
        /// The inner scroll wheel entry point is patched as well and shares NoZoom's logic.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static bool NoZoomInner(ref float __result) { return NoZoom(ref __result); }

        // Typing M (or the other map buttons) while searching would open the world map on top.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static bool NoMapWhileTyping() { return !Open || !_searchFocused; }

        // Esc reaches the window first: to close the search box, or the window itself.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Update")]
        private static bool EscCloses()
        {
            // One Esc press does exactly one thing, in this order: drop a rename in progress,
            // unfocus the search box, or close the window. Returning false skips Menu.Update on
            // that frame, so the game menu does not open as well.
            if (Open && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                if (_renaming != null) _renaming = null;
                else if (_searchFocused) { GUI.FocusControl(null); _searchFocused = false; }
                else Close();
                return false;
            }
            // Use also closes it, but not on the press that opened it.
            if (Open && _renaming == null && !_searchFocused && Time.frameCount > _openedFrame + 1
                && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
            {
                // Use does not close the window while a name or the search box is being typed, so
                // E can be typed. Recording the time makes Show ignore any call within the next
                // 0.4 s, such as one from the same Use press.
                Close();
                _closedByUse = Time.time;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Styles builds these once; the drawing methods share them.
        /// </summary>
        private static GUIStyle _bg, _title, _section, _text, _small;
        private static GUIStyle _button, _buttonOff, _rowButton, _rowButtonOff, _close, _field, _tiny;
        private static GUIStyle _tabOn, _tabOff, _favBox, _rowBox, _favTag, _sectionButton;

        private static readonly Color BtnText = new Color(0.95f, 0.9f, 0.78f);
        private static readonly Color BtnRim = new Color(0.6f, 0.55f, 0.45f);
        /// <summary>
        /// One-pixel solid colour texture for backgrounds. HideAndDontSave keeps Unity from saving
        /// it with a scene or unloading it as unused.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // The game's buttons are pieces of carved stone: a dark edge, a lighter rim and a face
        // that is brighter in the middle.
        private static Texture2D GameButton(Color fill, Color rim)
        {
            // Each button face is 96 by 32 pixels; the style's border stretches it to any button
            // size.
            const int w = 96, h = 32;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            // The fixed seed gives every generated button texture the same grain pattern.
            System.Random grain = new System.Random(7);
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // distance from the nearest edge: 0 at the rim, growing inwards
                    int d = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                    // The outermost ring is near-black and the ring inside it is the rim colour.
                    // For example, on an inner row x = 0 gives d = 0 and x = 1 gives d = 1.
                    if (d == 0) { pixels[y * w + x] = new Color(0.05f, 0.045f, 0.04f, 1f); continue; }
                    if (d == 1) { pixels[y * w + x] = rim; continue; }
                    // brighter in the middle, a little lighter along the top, and the faintest tooling noise
                    float dx = Mathf.Abs(x - (w - 1) * 0.5f) / (w * 0.5f);
                    float dy = Mathf.Abs(y - (h - 1) * 0.5f) / (h * 0.5f);
                    float vignette = 1f - 0.32f * Mathf.Clamp01(Mathf.Max(dx * dx, dy * dy));
                    // The grain varies brightness by at most 4.5 % either way.
                    float noise = 1f + ((float)grain.NextDouble() - 0.5f) * 0.09f;
                    // Rows 27 to 31 are 6 % brighter. SetPixels puts row 0 at the bottom, so these
                    // are the top rows.
                    float shade = vignette * noise * (y > h - 6 ? 1.06f : 1f);
                    pixels[y * w + x] = new Color(fill.r * shade, fill.g * shade, fill.b * shade, 1f);
                }
            }
            t.SetPixels(pixels);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static GUIStyle Btn(GUIStyle from, Color fill, Color rim, Color text, Color hoverText)
        {
            // A 4-pixel border stretches only the middle of the texture, so the 2-pixel edge and
            // rim keep their width at any button size.
            GUIStyle s = new GUIStyle(from) { border = new RectOffset(4, 4, 4, 4) };
            s.normal.background = GameButton(fill, rim);
            s.normal.textColor = text;
            // Hover uses a fill 25 % brighter and pressing one 25 % darker; each state gets its
            // own generated texture.
            s.hover.background = GameButton(fill * 1.25f, rim * 1.15f);
            s.hover.textColor = hoverText;
            s.active.background = GameButton(fill * 0.75f, rim);
            s.active.textColor = hoverText;
            s.focused.background = s.normal.background;
            s.focused.textColor = text;
            // The on states copy the off ones, so a button drawn as a toggle looks the same either
            // way.
            s.onNormal = s.normal; s.onHover = s.hover; s.onActive = s.active;
            return s;
        }

        private static void Styles()
        {
            // Called on every OnGUI pass but builds only once. Also checking the texture rebuilds
            // everything if Unity has destroyed it, because a destroyed object compares equal to
            // null.
            if (_bg != null && _bg.normal.background != null) return;
            _bg = new GUIStyle(GUI.skin.box) { normal = { background = Tex(new Color(0.08f, 0.07f, 0.06f, 0.94f)) } };
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold,
                                                    normal = { textColor = new Color(1f, 0.82f, 0.45f) } };
            _text = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = new Color(0.92f, 0.9f, 0.85f) } };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true,
                                                    normal = { textColor = new Color(0.7f, 0.68f, 0.62f) } };
            // Button faces are mid stone; hover lifts the colour. The tones echo the game's:
            // pale warm text, a dark carved shadow.
            Color stone = new Color(0.34f, 0.32f, 0.29f), stoneOff = new Color(0.20f, 0.19f, 0.17f);
            Color textOff = new Color(0.58f, 0.56f, 0.5f);
            _button = Btn(new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold }, stone, BtnRim, BtnText, Color.white);
            // The disabled look uses grey text for both normal and hover, so hovering does not
            // brighten it. It is used for Full and for a Store that cannot act.
            _buttonOff = Btn(_button, stoneOff, new Color(0.34f, 0.32f, 0.28f), textOff, textOff);
            _section = new GUIStyle(_text) { fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.82f, 0.45f) } };
            _sectionButton = new GUIStyle(_section) { wordWrap = false,
                                                      hover = { textColor = new Color(1f, 0.92f, 0.7f) },
                                                      active = { textColor = Color.white } };
            _rowButton = new GUIStyle(_button) { fontSize = 15 };
            _rowButtonOff = new GUIStyle(_buttonOff) { fontSize = 15 };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 16,
                normal = { background = Tex(new Color(0f, 0f, 0f, 0.6f)), textColor = Color.white },
                focused = { background = Tex(new Color(0f, 0f, 0f, 0.75f)), textColor = Color.white } };
            _tiny = Btn(new GUIStyle(GUI.skin.button) { fontSize = 12 }, new Color(0.27f, 0.25f, 0.23f), BtnRim * 0.9f,
                        new Color(0.88f, 0.84f, 0.74f), Color.white);
            _close = Btn(new GUIStyle(GUI.skin.button) { fontSize = 15 }, new Color(0.27f, 0.25f, 0.23f), BtnRim * 0.9f,
                         new Color(0.88f, 0.86f, 0.8f), Color.white);
            _tabOff = Btn(new GUIStyle(GUI.skin.button) { fontSize = 14, padding = new RectOffset(10, 10, 5, 5), margin = new RectOffset(0, 4, 0, 4) },
                          new Color(0.23f, 0.21f, 0.19f), new Color(0.45f, 0.42f, 0.36f), new Color(0.82f, 0.79f, 0.72f), Color.white);
            // The gold fill marks whichever tab, sort, filter, shape or help button is selected.
            _tabOn = Btn(new GUIStyle(_tabOff) { fontStyle = FontStyle.Bold }, new Color(0.52f, 0.38f, 0.14f), new Color(0.95f, 0.75f, 0.38f),
                         new Color(1f, 0.9f, 0.62f), Color.white);
            // Rows get a faint white wash; _favBox tints the favorite row gold on top of the same
            // padding.
            _rowBox = new GUIStyle(GUI.skin.box) { padding = new RectOffset(8, 8, 6, 6), margin = new RectOffset(0, 6, 0, 4),
                                                   normal = { background = Tex(new Color(1f, 1f, 1f, 0.04f)) } };
            _favBox = new GUIStyle(_rowBox) { normal = { background = Tex(new Color(0.55f, 0.4f, 0.12f, 0.35f)) } };
            _favTag = new GUIStyle(_small) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.82f, 0.45f) } };
        }

        /// <summary>
        /// Asks Favorite for the favorite entry with its state, the stored entries and the entries
        /// near this totem, then rebuilds the kind list from all three.
        /// </summary>
        private static void Refresh(Player p)
        {
            _fav = Favorite.FavoriteEntry(p, _totem, out _state);
            _stored = Favorite.StableEntries(p);
            _near = Favorite.NearEntries(p, _totem);
            _kinds.Clear(); _kindName.Clear();
            List<Favorite.Entry> all = new List<Favorite.Entry>(_stored);
            all.AddRange(_near);
            if (_fav != null) all.Add(_fav);
            foreach (Favorite.Entry e in all)
                if (!_kindName.ContainsKey(e.Prefab)) { _kindName[e.Prefab] = e.Kind; _kinds.Add(e.Prefab); }
            _kinds.Sort((a, b) => string.Compare(_kindName[a], _kindName[b], System.StringComparison.OrdinalIgnoreCase));
            // A selected tab whose kind has gone, for example after its last animal was moved
            // away, falls back to All.
            if (_tab.Length > 0 && !_kindName.ContainsKey(_tab)) _tab = "";
        }

        /// <summary>
        /// Counts stored entries of a prefab. Tabs and the Store button compare this count against
        /// the cap of 10 per kind.
        /// </summary>
        private static int StoredOf(string prefab)
        {
            int n = 0;
            foreach (Favorite.Entry e in _stored) if (e.Prefab == prefab) n++;
            return n;
        }

        /// <summary>
        /// Every active filter must pass. Null is never shown, which hides the favorite row when
        /// there is no favorite.
        /// </summary>
        private static bool Shown(Favorite.Entry e)
        {
            if (e == null) return false;
            if (_tab.Length > 0 && e.Prefab != _tab) return false;
            // the last star button is a floor: "2" shows two stars and more
            if (_stars >= 0 && (_stars == 2 ? e.Stars < 2 : e.Stars != _stars)) return false;
            if (_glowOnly && !e.Glows) return false;
            if (_saddledOnly && !e.Saddled) return false;
            // Health is a fraction of the maximum; anything below 0.999 counts as wounded.
            if (_woundedOnly && e.Health >= 0.999f) return false;
            if (_element != 0 && e.Element != _element) return false;
            // The search matches a case-insensitive substring of either the name or the kind; null
            // text counts as empty.
            if (_search.Length > 0 && (e.Name ?? "").IndexOf(_search, System.StringComparison.OrdinalIgnoreCase) < 0
                && (e.Kind ?? "").IndexOf(_search, System.StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        /// <summary>
        /// Used only to choose the empty-list message. Sort is left out because it hides nothing.
        /// </summary>
        private static bool AnyFilter()
        {
            return _tab.Length > 0 || _stars >= 0 || _glowOnly || _saddledOnly || _woundedOnly || _element != 0 || _search.Length > 0;
        }

        private static int ByName(Favorite.Entry a, Favorite.Entry b) { return string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Refills into with the entries of from that pass Shown, then sorts them. 1 sorts by name,
        /// 2 by stars descending with name breaking ties, and 3 by kind then name. 0 keeps from's
        /// order.
        /// </summary>
        private static void Sorted(List<Favorite.Entry> from, List<Favorite.Entry> into)
        {
            into.Clear();
            foreach (Favorite.Entry e in from) if (Shown(e)) into.Add(e);
            if (_sort == 1) into.Sort(ByName);
            else if (_sort == 2) into.Sort((a, b) => b.Stars != a.Stars ? b.Stars.CompareTo(a.Stars) : ByName(a, b));
            else if (_sort == 3) into.Sort((a, b) => string.Compare(a.Kind, b.Kind, System.StringComparison.OrdinalIgnoreCase) is int c && c != 0 ? c : ByName(a, b));
        }

        /// <summary>
        /// Collects the distinct non-zero element ids among all entries of the current tab, in
        /// ascending order. Filters other than the tab do not narrow it, so toggling them leaves
        /// the element buttons in place.
        /// </summary>
        private static List<int> Elements()
        {
            List<int> all = new List<int>();
            List<Favorite.Entry> pool = new List<Favorite.Entry>(_stored);
            pool.AddRange(_near);
            if (_fav != null) pool.Add(_fav);
            foreach (Favorite.Entry e in pool)
                if (e.Element != 0 && (_tab.Length == 0 || e.Prefab == _tab) && !all.Contains(e.Element)) all.Add(e.Element);
            all.Sort();
            return all;
        }

        /// <summary>
        /// Every early return below must end the layout area, pop the skin and restore the matrix
        /// that were set up, or GUILayout's begin and end calls fall out of step.
        /// </summary>
        internal static void OnGUI()
        {
            if (!Open) return;
            Player p = Player.m_localPlayer;
            // The window closes if the player is missing or dead, the totem is gone, or the player
            // is over CloseDistance away.
            if (p == null || p.IsDead() || _totem == null
                || Vector3.Distance(p.transform.position, _totem.transform.position) > CloseDistance)
            { Close(); return; }

            // The lists are rebuilt only on Layout, so Layout and Repaint see the same rows;
            // changing them between the two events breaks IMGUI layout. They refresh every 0.4 s,
            // and setting _nextCheck to 0 forces a rebuild on the next layout.
            if (Event.current.type == EventType.Layout && Time.time >= _nextCheck)
            { _nextCheck = Time.time + 0.4f; Refresh(p); }

            Styles();
            Skin.Push();
            // Laid out for a screen 1080 points high and scaled to the actual one.
            float gs = Screen.height / 1080f;
            Matrix4x4 outer = GUI.matrix;
            // Everything drawn after this is scaled by gs; outer is put back at every exit.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(gs, gs, 1f));
            float uiW = Screen.width / gs, uiH = Screen.height / gs;
            Rect r = new Rect((uiW - W) / 2f, (uiH - H) / 2f, W, H);
            Skin.Back(r);
            // Content is inset 20 points at the sides and 14 at the top and bottom.
            GUILayout.BeginArea(new Rect(r.x + 20f, r.y + 14f, W - 40f, H - 28f));

            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.Text("$evremex_totem"), _title);
            GUILayout.FlexibleSpace();
            // The totem goes into a local first because Close clears _totem. The layout is then
            // unwound before handing over to the pantry.
            if (GUILayout.Button($"Pantry ({Pantry.Count(_totem)})", _close, GUILayout.Width(120f)))
            { Totem owner = _totem; Close(); Pantry.Open(owner, p); GUILayout.EndHorizontal(); GUILayout.EndArea(); Skin.Pop(); GUI.matrix = outer; return; }
            GUILayout.Space(4f);
            // Toggles the help page; the button shows the selected look while help is open.
            if (GUILayout.Button("?", _help ? _tabOn : _close, GUILayout.Width(32f)))
            { _help = !_help; _scroll = Vector2.zero; }
            GUILayout.Space(4f);
            if (GUILayout.Button("X", _close, GUILayout.Width(32f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            // The help page replaces the tabs, filters and list entirely.
            if (_help) { Help(); GUILayout.EndArea(); Skin.Pop(); GUI.matrix = outer; return; }

            Tabs(W - 40f);
            Filters();
            GUILayout.Space(6f);
            // The vertical scrollbar is always shown, so the content width stays the same whether
            // or not the list overflows.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            // Counts rows that were drawn or are hidden only by folding; 0 brings up the empty
            // message.
            int shown = 0;

            if (Shown(_fav)) { FavoriteRow(p); shown++; }
            // Sorted runs on every event, but its source lists change only on Layout, so every
            // event of a frame gets the same rows.
            Sorted(_stored, _storedShown);
            Sorted(_near, _nearShown);
            if (_storedShown.Count > 0)
            {
                GUILayout.Space(4f);
                // The header shows how many stored entries match the filters, even while the
                // section is folded.
                if (GUILayout.Button((_storedFolded ? "► " : "▼ ") + $"In the totems ({_storedShown.Count})", _sectionButton))
                    _storedFolded = !_storedFolded;
            }
            if (!_storedFolded) foreach (Favorite.Entry e in _storedShown)
            {
                GUILayout.BeginHorizontal(_rowBox);
                // The "s" prefix and stored index keep these rename ids apart from the "n" ids of
                // nearby animals.
                string rename = Row("s" + e.Index, e);
                // Row returns text only on the event that confirms a rename, so the rename is
                // applied once.
                if (rename != null) Favorite.RenameStored(p, e.Index, rename);
                if (GUILayout.Button("Take out", _rowButton, GUILayout.Width(110f), GUILayout.Height(30f)))
                { Favorite.TakeOutOfStable(p, _totem, e.Index); _nextCheck = 0f; }
                GUILayout.EndHorizontal();
                shown++;
            }

            // Folded rows still count, so folding the section does not bring up the empty-totem
            // message.
            if (_storedFolded) shown += _storedShown.Count;
            bool head = false;
            foreach (Favorite.Entry e in _nearShown)
            {
                // Nearby entries without an animal object get no row and are not counted.
                if (e.Animal == null) continue;
                // The section heading is drawn once, and only when at least one nearby row
                // follows.
                if (!head) { GUILayout.Space(4f); GUILayout.Label("By the totem", _section); head = true; }
                GUILayout.BeginHorizontal(_rowBox);
                string rename = Row("n" + e.Animal.GetZDOID(), e);
                if (rename != null) Favorite.RenameAnimal(p, e.Animal, rename);
                // Once 10 of this kind are stored, a dimmed Full button is drawn and its click is
                // ignored.
                if (StoredOf(e.Prefab) >= 10)
                    GUILayout.Button("Full", _rowButtonOff, GUILayout.Width(110f), GUILayout.Height(30f));
                else if (GUILayout.Button("Store", _rowButton, GUILayout.Width(110f), GUILayout.Height(30f)))
                { Favorite.StoreInStable(p, _totem, e.Animal); _nextCheck = 0f; }
                GUILayout.EndHorizontal();
                shown++;
            }

            // An empty totem and filters that hide everything get different messages.
            if (shown == 0) GUILayout.Label(AnyFilter()
                ? "No animal matches these filters."
                : "No animal here yet: bring a tamed animal close to the totem to store it.", _small);
            GUILayout.EndScrollView();
            GUILayout.Space(4f);
            Area();
            // Falls back to a generic phrase when the call key has no main key bound.
            string key = Plugin.CallKey.Value.MainKey != KeyCode.None ? Plugin.CallKey.Value.ToString() : "the favorite key";
            if (_state == 0) GUILayout.Label("No favorite mount yet: look at a saddled animal and press " + key + " to choose it.", _small);
            GUILayout.Label($"Tamed animals within {(int)Favorite.StoreRangeShown} m of the totem can rest inside it, up to " +
                            $"{10} of each kind (your favorite doesn't count). They stay with you: take them out at any totem. " +
                            "Saddle bags are emptied on the ground first.", _small);

            GUILayout.EndArea();
            Skin.Pop();
            GUI.matrix = outer;
        }

        private static string _renameText = "";

        // The totem's area: a stepper for its size in metres and a button for each shape.
        private static void Area()
        {
            // Rounding to whole metres makes the stepper land on integers; a radius of 12.4 shows
            // as 12 and + asks for 13.
            if (_totem == null) return;
            float r = Mathf.Round(_totem.Radius);
            int shape = _totem.Shape;
            GUILayout.BeginHorizontal(_rowBox);
            GUILayout.Label("Area:", _section, GUILayout.ExpandWidth(false));
            GUILayout.Space(6f);
            if (GUILayout.Button("-", _tabOff, GUILayout.Width(30f))) Resize(r - 1f, shape);
            // GetLastRect returns the button just drawn, so Held tests the mouse against that
            // button.
            Held(GUILayoutUtility.GetLastRect(), -1, r, shape);
            GUILayout.Label(Mathf.RoundToInt(r) + " m", _text, GUILayout.Width(52f));
            if (GUILayout.Button("+", _tabOff, GUILayout.Width(30f))) Resize(r + 1f, shape);
            Held(GUILayoutUtility.GetLastRect(), 1, r, shape);
            GUILayout.Space(12f);
            for (int i = 0; i < Totem.ShapeNames.Length; i++)
                if (GUILayout.Button(Totem.ShapeNames[i], shape == i ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
                    _totem.SetArea(r, i);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static GUIStyle _hpText;

        // Health out of the maximum where there is one, so a boar's 1000 and a wolf's 90 can be
        // compared; otherwise in percent.
        private static void HealthBar(Favorite.Entry ent)
        {
            // The fraction is clamped to 0..1 for both the text and the bar width.
            float f = Mathf.Clamp01(ent.Health);
            if (_hpText == null) _hpText = new GUIStyle(_small) { wordWrap = false, alignment = TextAnchor.MiddleRight, fontSize = 12 };
            // For example, Health 0.42 with MaxHealth 90 gives ceil(37.8) = 38, shown as "38/90".
            // Without a maximum the same fraction shows as "42%".
            string amount = ent.MaxHealth > 0
                ? (int)Mathf.Ceil(f * ent.MaxHealth) + "/" + Mathf.RoundToInt(ent.MaxHealth)
                : Mathf.RoundToInt(f * 100) + "%";
            GUILayout.Label(amount, _hpText, GUILayout.Width(66f), GUILayout.Height(20f));
            // drawn by hand
            Rect r = GUILayoutUtility.GetRect(84f, 20f, GUILayout.Width(84f), GUILayout.Height(20f));
            if (Event.current.type != EventType.Repaint) return;
            Rect bar = new Rect(r.x + 2f, r.y + 9f, r.width - 4f, 8f);
            Color prev = GUI.color;
            GUI.color = new Color(0.05f, 0.045f, 0.04f, 0.95f);
            GUI.DrawTexture(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), Texture2D.whiteTexture);
            GUI.color = new Color(0.16f, 0.15f, 0.13f, 1f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            // Above half the bar is green, above a quarter it is yellow, and otherwise it is red.
            GUI.color = f > 0.5f ? new Color(0.35f, 0.78f, 0.25f)
                      : f > 0.25f ? new Color(0.92f, 0.75f, 0.2f) : new Color(0.88f, 0.25f, 0.18f);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * f, bar.height), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.18f);
            // A faint 2-point highlight runs along the top edge of the filled part.
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * f, 2f), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// _heldDir is -1 for the minus button, +1 for plus and 0 when neither is held.
        /// </summary>
        private static float _heldSince = -1f, _nextStep;
        private static int _heldDir;
        // Holding the mouse on a stepper button repeats it: first after a short pause, then in
        // quick steps, checked on each repaint.
        private static void Held(Rect rect, int dir, float r, int shape)
        {
            // Both steppers share this state. A release clears it only when this button was the
            // one held, so the other button's check in the same repaint leaves it alone.
            if (Event.current.type != EventType.Repaint) return;
            bool pressed = Input.GetMouseButton(0) && rect.Contains(Event.current.mousePosition);
            if (!pressed) { if (_heldDir == dir) { _heldDir = 0; _heldSince = -1f; } return; }
            // Unscaled time keeps the repeat rate independent of the game's time scale.
            float now = Time.unscaledTime;
            // The first repaint of a press only starts the timer. Steps begin 0.4 s later and then
            // come every 0.15 s, so a 1 s hold gives about five steps.
            if (_heldDir != dir) { _heldDir = dir; _heldSince = now; _nextStep = now + 0.4f; return; }
            if (now < _nextStep) return;
            _nextStep = now + 0.15f;
            // r is the radius rounded when Area drew this frame, so each step moves one metre from
            // the current value.
            Resize(r + dir, shape);
        }
        /// <summary>
        /// Guards against a window that was closed before a held step fires.
        /// </summary>
        private static void Resize(float radius, int shape)
        {
            if (_totem == null) return;
            _totem.SetArea(radius, shape);
            // The log shows the requested radius rounded and clamped to 3..AreaMax beside the
            // radius read back from the totem.
            Plugin.Debug($"[totem] area set to {Mathf.Clamp(Mathf.Round(radius), 3f, Totem.AreaMax)} m, now reads {_totem.Radius} m");
        }

        private static void Help()
        {
            // Key names come from the config; an unbound key falls back to a generic phrase.
            string key = Plugin.CallKey.Value.MainKey != KeyCode.None ? Plugin.CallKey.Value.ToString() : "the favorite key";
            string orders = Plugin.OrderKey.Value.MainKey != KeyCode.None ? "hold " + Plugin.OrderKey.Value
                                                                          : "the orders key";
            // The help page has its own scroll position, separate from the list's.
            _helpScroll = GUILayout.BeginScrollView(_helpScroll, false, true);

            HelpPart("Catching", "Equip a lasso, hold right-click to swing the loop and left-click to throw it at a calm animal. Then keep pressing S to pull it in. Each lasso holds animals of its own tier and below. A trap holds even a wary animal for a few seconds.");
            HelpPart("Taming", "Food alone tames nothing. Look at an animal on your lasso and press a halter's hotbar key: it is tamed at once. With the lasso, E on a tree or a wall ties it there.");
            HelpPart("Riding", "Look at a tamed animal and press a saddle's hotbar key. E gets on and off, Shift + E renames it, Alt + E takes the saddle off. Deer and lox carry bags: hold E. While riding, " + orders + " opens the orders wheel.");
            HelpPart("Your favorite mount", "Look at a saddled animal and press " + key + ". Then " + key + " anywhere calls it to your side. If it dies, it comes back at a Beast Totem for a few trophies of its kind.");
            HelpPart("The Beast Totem", "Tamed animals graze in its circle and come back when they stray. Store up to 10 of each kind inside and take them out at any totem. " +
                "Tamed animals heal only near a totem: on their own (fully in 5 minutes), or faster when you feed one by hand.");
            HelpPart("Food", "Each kind eats its own food: boars berries and vegetables, deer also grain, hares vegetables and berries, lox grain and berries, moose vegetables and grain, hens grain and seeds, wolves and asksvin meat and fish, bears berries, meat, fish and honey, drakes meat and fish, seals fish. Dishes made with those count too, and so does what the animal eats in the wild.");
            HelpPart("Breeding", "Two grown tamed animals of a kind, close together, become a pair. While both are fed, calm and above half health, a baby comes after about 5 minutes (lox 6). One baby per pair at a time. The young grow up in 50 minutes (lox calves 100). Look at an animal to see how its pair is doing.");
            HelpPart("The pantry", "Each totem has a pantry as big as an iron chest: the Pantry button at the top. Hungry animals of that totem that can breed eat from it on their own, one food they like at a time, while you are around. Stored animals don't eat.");
            HelpPart("Drakes", "After Moder dies, her eggs can hatch. Lay one on the ground and make it an offering of something that carries an element: the cold of frost, the heat of fire, the foulness of a swamp, the weight of stone or the roar of a storm. What you offer, it becomes. Then keep it warm by a fire. A grown drake takes the Drake Saddle and flies.");
            HelpPart("Drake nests", "Two grown drakes near a straw rug lay an egg on it every few days. Look at the rug to see how the nest is doing. Laid eggs can't summon Moder.");

            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            // Back returns to the list with the filters as they were.
            if (GUILayout.Button("Back", _rowButton, GUILayout.Width(110f), GUILayout.Height(30f))) _help = false;
        }
        /// <summary>
        /// Each help topic is a titled block in its own row box.
        /// </summary>
        private static void HelpPart(string title, string text)
        {
            GUILayout.BeginVertical(_rowBox);
            GUILayout.Label(title, _section);
            GUILayout.Label(text, _text);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Builds one tab for All plus one per kind. A kind with stored animals also shows its
        /// count against the cap, for example "Boar 3/10". Tabs run left to right and wrap to a new
        /// row when the next one would pass the given width.
        /// </summary>
        private static void Tabs(float width)
        {
            List<string> names = new List<string>(), keys = new List<string>();
            names.Add("All"); keys.Add("");
            foreach (string k in _kinds)
            {
                int n = StoredOf(k);
                names.Add(_kindName[k] + (n > 0 ? " " + n + "/" + 10 : ""));
                keys.Add(k);
            }
            // wrap to the window's own width rather than scrolling
            float used = 0f;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Count; i++)
            {
                GUIStyle st = _tab == keys[i] ? _tabOn : _tabOff;
                // The measured width includes the right margin, which is the full room the button
                // takes.
                float w = st.CalcSize(new GUIContent(names[i])).x + st.margin.right;
                // The check on used > 0 stops a tab wider than the whole row from opening an empty
                // row before it.
                if (used > 0f && used + w > width) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); used = 0f; }
                // Choosing a tab scrolls the list back to the top.
                if (GUILayout.Button(names[i], st, GUILayout.ExpandWidth(false))) { _tab = keys[i]; _scroll = Vector2.zero; }
                used += w;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static readonly string[] StarNames = { "Any", "0", "1", "2" };

        private static void Filters()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search:", _small, GUILayout.Width(54f));
            // The name lets the focus check below, and the Esc handling that reads its result,
            // recognise this field.
            GUI.SetNextControlName("bk_search");
            string before = _search;
            // The search text is limited to 24 characters.
            _search = GUILayout.TextField(_search ?? "", 24, _field, GUILayout.Width(200f), GUILayout.Height(26f));
            // Any change to the search text scrolls the list back to the top.
            if (_search != before) _scroll = Vector2.zero;
            if (GUILayout.Button("X", _tiny, GUILayout.Width(28f), GUILayout.Height(26f)))
            { _search = ""; GUI.FocusControl(null); _scroll = Vector2.zero; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Sort:", _small, GUILayout.Width(54f));
            for (int i = 0; i < SortNames.Length; i++)
                if (GUILayout.Button(SortNames[i], _sort == i ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
                { _sort = i; _scroll = Vector2.zero; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Focus is read only on Repaint. EscCloses and NoMapWhileTyping use the value from the
            // last repaint.
            if (Event.current.type == EventType.Repaint) _searchFocused = GUI.GetNameOfFocusedControl() == "bk_search";

            GUILayout.BeginHorizontal();
            GUILayout.Label("Stars:", _small, GUILayout.ExpandWidth(false));
            // Button i sets _stars to i - 1, so Any is -1 and the "0", "1" and "2" buttons set 0,
            // 1 and 2.
            for (int i = 0; i < StarNames.Length; i++)
                if (GUILayout.Button(StarNames[i], _stars == i - 1 ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
                { _stars = i - 1; _scroll = Vector2.zero; }
            GUILayout.Space(12f);
            if (GUILayout.Button("Glowing", _glowOnly ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
            { _glowOnly = !_glowOnly; _scroll = Vector2.zero; }
            if (GUILayout.Button("Saddled", _saddledOnly ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
            { _saddledOnly = !_saddledOnly; _scroll = Vector2.zero; }
            if (GUILayout.Button("Wounded", _woundedOnly ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
            { _woundedOnly = !_woundedOnly; _scroll = Vector2.zero; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            List<int> elements = Elements();
            // Drops the element filter when the current tab no longer offers that element.
            if (_element != 0 && !elements.Contains(_element)) _element = 0;
            // The element row appears only when there are at least two elements to choose from.
            if (elements.Count > 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Element:", _small, GUILayout.ExpandWidth(false));
                if (GUILayout.Button("Any", _element == 0 ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
                { _element = 0; _scroll = Vector2.zero; }
                foreach (int e in elements)
                    if (GUILayout.Button(Drake.ElementName(e), _element == e ? _tabOn : _tabOff, GUILayout.ExpandWidth(false)))
                    { _element = e; _scroll = Vector2.zero; }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        // A gold star with a dark outline, supersampled 4x4 per pixel so the edges are smooth;
        // generated once.
        private static Texture2D _star;
        /// <summary>
        /// Label style with no padding, so the star icons sit close together; built on first use.
        /// </summary>
        private static GUIStyle _starStyle;
        /// <summary>
        /// Builds the 36 by 36 star texture used next to names. Each pixel's coverage comes from 16
        /// sub-samples tested against the star outline and against a shrunken copy of it.
        /// </summary>
        private static Texture2D StarIcon()
        {
            const int n = 36;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // The ten vertices start at π/2 and alternate between an outer radius of 0.48 n
                // (17.28 px) and an inner radius of 0.20 n (7.2 px). The first point is an outer
                // tip straight up, since texture y grows upwards, and the centre sits 1 px below
                // the middle.
                float ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float rad = (i % 2 == 0 ? 0.48f : 0.20f) * n;
                pts[i] = new Vector2(n / 2f + Mathf.Cos(ang) * rad, n / 2f + Mathf.Sin(ang) * rad - 1f);
            }
            Color edge = new Color(1f, 0.8f, 0.3f), shade = new Color(0.85f, 0.55f, 0.12f), line = new Color(0.15f, 0.09f, 0.02f);
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int inside = 0, solid = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Sub-samples sit at the centres of a 4 by 4 grid inside the pixel.
                            Vector2 q = new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f);
                            // The polygon shrunk to 0.82 about the centre gives the gold fill; the
                            // full polygon gives the shape, and the band between the two is the
                            // dark outline.
                            if (InPoly(q, pts, 0.82f, n)) inside++;
                            if (InPoly(q, pts, 1f, n)) solid++;
                        }
                    // For example, a pixel with all 16 samples in the shape and 8 in the fill is
                    // half outline colour and half gold, fully opaque. An edge pixel with 4
                    // samples in the shape and none in the fill is outline colour at alpha 0.25.
                    float fill = inside / 16f, outline = solid / 16f;
                    // The gold runs from the darker shade on the bottom rows to the lighter edge
                    // colour at the top.
                    Color c = Color.Lerp(shade, edge, y / (float)n);
                    Color o = Color.Lerp(line, c, outline > 0f ? fill / outline : 0f);
                    o.a = outline;
                    px[y * n + x] = o;
                }
            t.SetPixels(px);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Even-odd ray casting against the vertices scaled about the same centre StarIcon uses.
        /// The y test runs first, so the division only happens when a.y and b.y differ.
        /// </summary>
        private static bool InPoly(Vector2 q, Vector2[] pts, float scale, int n)
        {
            Vector2 c = new Vector2(n / 2f, n / 2f - 1f);
            bool inside = false;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            {
                Vector2 a = c + (pts[i] - c) * scale, b = c + (pts[j] - c) * scale;
                if ((a.y > q.y) != (b.y > q.y) && q.x < (b.x - a.x) * (q.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Draws the gold favorite row. Its text and button depend on _state, and each action
        /// resets _nextCheck so the lists catch up on the next Layout.
        /// </summary>
        private static void FavoriteRow(Player p)
        {
            string key = Plugin.CallKey.Value.MainKey != KeyCode.None ? Plugin.CallKey.Value.ToString() : "the favorite key";
            GUILayout.BeginHorizontal(_favBox);
            GUILayout.BeginVertical();
            GUILayout.Label("Your favorite mount", _favTag);
            // The favorite's rename uses the fixed id "fav" and the section style for a larger
            // name.
            string rename = NameLine("fav", _fav, _section);
            if (rename != null) Favorite.RenameFavorite(p, rename);
            if (_fav.Detail.Length > 0) GUILayout.Label(_fav.Detail, _small);
            // The message follows the same state codes as the switch below, and the last one
            // covers every other value.
            string where = _state == 1 ? "Rests in the totems, out of the world. Any totem gives it back."
                : _state == 2 ? "Here by the totem. Its saddle bags are emptied on the ground if you store it."
                : _state == 3 ? "Somewhere else: bring it close to the totem to store it (" + key + " calls it to you)."
                : "It is gone. It comes back tamed, with its stars and name, but without a saddle; trophies of its kind in your bag or in chests nearby pay.";
            GUILayout.Label(where, _small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            switch (_state)
            {
                case 1:
                    if (GUILayout.Button("Take out", _rowButton, GUILayout.Width(110f), GUILayout.Height(30f))) { Favorite.TakeOutAt(p, _totem); _nextCheck = 0f; }
                    break;
                case 2:
                    if (GUILayout.Button("Store", _rowButton, GUILayout.Width(110f), GUILayout.Height(30f))) { Favorite.StoreAt(p, _totem); _nextCheck = 0f; }
                    break;
                case 3:
                    // With the mount elsewhere, Store is drawn dimmed and its click is ignored.
                    GUILayout.Button("Store", _rowButtonOff, GUILayout.Width(110f), GUILayout.Height(30f));
                    break;
                default:
                    // Two lines tall so the price from Favorite fits under the label; Revive is
                    // called for this totem.
                    if (GUILayout.Button("Bring back\n(" + Favorite.FavoritePrice(p) + ")", _rowButton, GUILayout.Width(150f), GUILayout.Height(44f)))
                    { Favorite.Revive(p, _totem); _nextCheck = 0f; }
                    break;
            }
            GUILayout.EndHorizontal();
        }

        // Name and detail text; the caller adds the action button. Returns what the name should become, if any.
        private static string Row(string id, Favorite.Entry e)
        {
            // Vertical block of name line and detail text; the flexible space after it pushes the
            // caller's button to the right edge.
            GUILayout.BeginVertical();
            string rename = NameLine(id, e, _text);
            if (e.Detail.Length > 0) GUILayout.Label(e.Detail, _small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            return rename;
        }

        private static GUIStyle _nameColored;
        /// <summary>
        /// For the row whose id matches _renaming, draws an edit box with OK and Cancel; otherwise
        /// draws the name, a Rename button, stars and the health bar. It returns trimmed text only
        /// on the event where OK or Enter confirms the edit, and null at all other times.
        /// </summary>
        private static string NameLine(string id, Favorite.Entry ent, GUIStyle style)
        {
            string name = ent.Name;
            GUILayout.BeginHorizontal();
            if (_renaming != id)
            {
                GUIStyle view = style;
                if (ent.HasColor)
                {
                    // One style object serves every coloured name; it is reconfigured before each
                    // label because each label uses it straight away.
                    if (_nameColored == null) _nameColored = new GUIStyle(style);
                    _nameColored.fontSize = style.fontSize;
                    _nameColored.fontStyle = style.fontStyle;
                    _nameColored.normal.textColor = ent.NameColor;
                    view = _nameColored;
                }
                GUILayout.Label(name, view, GUILayout.ExpandWidth(false));
                GUILayout.Space(6f);
                if (GUILayout.Button("Rename", _tiny, GUILayout.Width(64f), GUILayout.Height(22f)))
                { _renaming = id; _renameText = name; _focusRename = true; }
                if (ent.Stars > 0)
                {
                    GUILayout.Space(6f);
                    if (_star == null) _star = StarIcon();
                    if (_starStyle == null) _starStyle = new GUIStyle(GUI.skin.label) { padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(1, 1, 3, 0) };
                    // One icon per star, built the first time any star is drawn.
                    for (int i = 0; i < ent.Stars; i++)
                        GUILayout.Label(_star, _starStyle, GUILayout.Width(18f), GUILayout.Height(18f));
                }
                GUILayout.FlexibleSpace();
                HealthBar(ent);
                GUILayout.EndHorizontal();
                return null;
            }
            // Enter inside the box confirms exactly like OK.
            Event e = Event.current;
            // Enter is consumed before the text field sees it and is then treated as a click on
            // OK.
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            if (enter) e.Use();
            GUI.SetNextControlName("bk_rename");
            // Names are limited to 20 characters.
            _renameText = GUILayout.TextField(_renameText ?? "", 20, _field, GUILayout.Width(190f), GUILayout.Height(26f));
            // Focus is given on a repaint, after the field exists, and only once per rename.
            if (_focusRename && e.type == EventType.Repaint) { GUI.FocusControl("bk_rename"); _focusRename = false; }
            bool ok = GUILayout.Button("OK", _tiny, GUILayout.Width(44f), GUILayout.Height(26f)) || enter;
            bool cancel = GUILayout.Button("Cancel", _tiny, GUILayout.Width(60f), GUILayout.Height(26f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Cancel leaves the name unchanged and closes the edit box.
            if (cancel) { _renaming = null; return null; }
            if (!ok) return null;
            // Ends the edit, drops keyboard focus and forces a refresh so the new name shows on
            // the next Layout.
            _renaming = null; _nextCheck = 0f; GUI.FocusControl(null);
            return (_renameText ?? "").Trim();
        }
    }
}
