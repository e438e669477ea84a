/*
 * Two client-side helpers for the tamed-beast features. Tips adds its own tip texts to the game's
 * Tutorial list and shows each one through the player's tutorial call. It does this from Once, or
 * from Update, which polls the surroundings at most every two seconds; a bk_raven console command
 * can replay a tip or reset the seen ones. TotemRing works out where a totem or totem ghost is and
 * keeps a cache of ground heights around its edge. It redraws a ring of 36 spinning dashes on
 * every Update call and hides the ring when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>Hugin, one tip at a time. The game does the showing: Tutorial.ShowTutorial opens the message panel. So a tip is
/// nothing but a Tutorial text, injected the first time a Tutorial exists, and shown the first time its own condition is
/// true (lasso in the inventory, serpent meat in the inventory, a totem nearby, a tamed breedable beast in sight, a grown
/// dragon in sight). The seen tips live in the player's save</summary>
[HarmonyPatch]
internal static class Tips
{
    /// <summary>
    /// One tip: the prefixed tutorial key, the panel label and the body text.
    /// </summary>
    private class Tip
    {
        public string Key;
        public string Label;
        public string Text;

        public Tip(string key, string label, string text)
        {
            // The "bk_" prefix is shared by Show, HasTip, Force, Names (which strips three
            // characters) and Reset (which removes every "bk_" key), so callers pass bare names
            // such as "lasso".
            Key = "bk_" + key;
            Label = label;
            Text = text;
        }
    }

    /// <summary>
    /// Keys already tried this session. Show adds a key before it checks the save, so a tip is
    /// attempted at most once per session whatever the player's state; only Reset clears it.
    /// </summary>
    private static readonly HashSet<string> _asked = new();
    /// <summary>
    /// Reused buffer for GetAllPiecesInRadius, cleared before each poll.
    /// </summary>
    private static readonly List<Piece> _pieces = new();
    private static Tip[] _all;
    /// <summary>
    /// Time.time before which Update does nothing: two seconds after each poll, thirty after an
    /// exception.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Built on first access. Names lists the tips in this order, and "breed" is the fallback for a
    /// breedable kind with no breed_ entry of its own.
    /// </summary>
    private static Tip[] All => _all ??= new[]
    {
        new Tip("lasso", "The lasso",
            "A rope, wanderer! Equip it, hold right-click to swing the loop and left-click to throw it at a calm beast, then "
            + "keep pressing S to pull it in. Look at a beast on your rope and press a halter's hotbar key to tame it."),
        new Tip("totem", "The Beast Totem",
            "Tamed beasts graze in the totem's circle and come back when they stray. Press E on it to rest your animals inside "
            + "and take them out at any totem. Fill its pantry with food, and hungry beasts that can breed will eat from it "
            + "on their own."),
        new Tip("egg", "A sleeping egg",
            "This egg sleeps, but it can wake. Offer it something that carries an element: the cold of frost, the heat of fire, "
            + "the foulness of a swamp, the weight of stone or the roar of a storm. What you offer, it becomes. Then keep it "
            + "warm by a fire."),
        new Tip("sea", "A drake over the sea",
            "Drakes fear the sea, wanderer: the serpents rule the deep water. But feed your drake the serpent's own flesh, "
            + "cooked or in a stew, from your hand at a Beast Totem, and it will dare to fly over the waves for a while. "
            + "Mind the time: when its courage fails, it throws you into the sea."),
        new Tip("breed_boar", "Piglets",
            "A tamed boar, wanderer! Not every beast can have little ones, but this one can. Two grown boars side by side "
            + "become a pair. Keep them fed, from your hand or a Beast Totem's pantry, calm and close together, and piglets "
            + "will come. Not every food will do: offer what a boar likes."),
        new Tip("breed_wolf", "Pups",
            "Wolves keep their pack together. Two grown tamed wolves side by side, fed from your hand or a Beast Totem's "
            + "pantry, will soon give you pups. A wolf eats what a hunter eats. One born at your side knows no other master."),
        new Tip("breed_lox", "A lox calf",
            "Even the great lox raise their young. Keep two grown tamed lox together and fed, from your hand or a Beast "
            + "Totem's pantry, and a calf will follow. Give them room: a herd of lox needs space."),
        new Tip("breed_asksvin", "Asksvin young",
            "The asksvin of the burning lands can grow in number too. Keep two grown tamed ones together and fed, from your "
            + "hand or a Beast Totem's pantry, and their brood will grow. Look at those jaws: they want no berries."),
        new Tip("breed_moose", "A moose calf",
            "The moose of the cold north raise their calves too. Two grown tamed moose side by side, fed from your hand or a "
            + "Beast Totem's pantry, will soon have one. Mind the antlers when it comes."),
        new Tip("breed_seal", "A seal pup",
            "Seals have pups, wanderer. Keep two grown tamed seals together and fed, from your hand or a Beast Totem's "
            + "pantry, and a pup will join them. A seal knows what the sea gives. Let the pup grow before you ride it."),
        new Tip("breed_deer", "A fawn",
            "Even the shy deer will raise a fawn by your side. Keep two grown tamed deer together and fed, from your hand or "
            + "a Beast Totem's pantry, and a little one will follow. It grows slowly; let it be until it is grown."),
        new Tip("breed_hen", "Eggs",
            "Two tamed hens side by side, fed from your hand or a Beast Totem's pantry, lay eggs. Keep an egg warm and it may "
            + "hatch into a chick."),
        new Tip("breed_hare", "Leverets",
            "Hares breed fast, wanderer, and no two are alike. Keep two grown tamed hares together and fed, from your hand or "
            + "a Beast Totem's pantry, and see what colours their little ones bring. Some say a rare one shines in the dark."),
        new Tip("breed", "Little ones",
            "This beast can have little ones. Two grown tamed ones of its kind become a pair. Keep them fed with the food "
            + "they like, from your hand or a Beast Totem's pantry, calm and close to each other, wanderer, and your herd "
            + "will grow."),
        new Tip("nest", "A drake nest",
            "Two grown drakes want a nest. Build a straw rug near them and every few days they lay an egg on it."),
    };

    /// <summary>
    /// Adds a TutorialText for each tip whose key is not yet in m_texts, so calling this from Awake
    /// and again before every show never duplicates an entry.
    /// </summary>
    private static void Register(Tutorial tut)
    {
        // A missing Tutorial or text list is skipped quietly; Show and Force still go on to call
        // ShowTutorial.
        if (tut == null || tut.m_texts == null) return;
        foreach (var t in All)
            if (!tut.m_texts.Exists(x => x != null && x.m_name == t.Key))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = t.Key,
                    m_topic = t.Label,
                    m_label = t.Label,
                    m_text = t.Text,
                    m_globalKeyTrigger = "",
                    m_tutorialTrigger = "",
                });
    }

    /// <summary>
    /// A Harmony postfix on Tutorial.Awake, so the texts are present from the moment a Tutorial
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(Tutorial), "Awake")]
    [HarmonyPostfix]
    private static void OnTutorial(Tutorial __instance) => Register(__instance);

    /// <summary>
    /// Turns a bare name into its key and marks it asked first. A tip the save already records is
    /// dropped for the rest of the session without being rechecked each poll.
    /// </summary>
    private static void Show(Player p, string key)
    {
        key = "bk_" + key;
        if (_asked.Contains(key)) return;
        _asked.Add(key);
        if (p.HaveSeenTutorial(key)) return;
        // Registering again costs nothing when the texts are already present; ShowTutorial is
        // passed false here, whereas Force passes true.
        Register(Tutorial.instance);
        p.ShowTutorial(key, false);
        Plugin.Debug("[tips] Hugin: " + key);
    }

    /// <summary>Hugin shows a tip once, if this character has not seen it yet</summary>
    internal static void Once(string name)
    {
        // Guarded by player, Tutorial and the Enabled setting; a failure is logged as a warning,
        // never thrown to the caller.
        var p = Player.m_localPlayer;
        if (p == null || Tutorial.instance == null || !Plugin.Enabled.Value) return;
        try { Show(p, name); }
        catch (Exception e) { Plugin.Log.LogWarning("[tips] " + e.Message); }
    }

    /// <summary>bk_raven: show a tip again, even one already seen</summary>
    internal static bool Force(string name)
    {
        // Unlike Once, this ignores the Enabled setting and _asked, so a tip that was already seen
        // or tried can be shown again.
        var p = Player.m_localPlayer;
        if (p == null || Tutorial.instance == null) return false;
        // Both "lasso" and "bk_lasso" become "bk_lasso".
        var key = name.StartsWith("bk_") ? name : "bk_" + name;
        var known = false;
        foreach (var t in All) if (t.Key == key) known = true;
        // An unknown name returns false, and the console then prints the list.
        if (!known) return false;
        Register(Tutorial.instance);
        p.ShowTutorial(key, true);
        Plugin.Debug("[tips] Hugin on purpose: " + key);
        return true;
    }

    /// <summary>
    /// Takes a bare name; Update uses it to choose between a kind-specific breeding tip and the
    /// generic one.
    /// </summary>
    private static bool HasTip(string name) { foreach (var t in All) if (t.Key == "bk_" + name) return true; return false; }

    /// <summary>
    /// Bare names for the console, e.g. "bk_breed_boar" becomes "breed_boar".
    /// </summary>
    internal static string Names()
    {
        var names = new List<string>();
        foreach (var t in All) names.Add(t.Key.Substring(3));
        return string.Join(", ", names.ToArray());
    }

    internal static void Update()
    {
        if (Time.time < _next) return;
        // The timer moves on before the guards below, so a dead player or a disabled mod still
        // waits the full two seconds.
        _next = Time.time + 2f;
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || Tutorial.instance == null || !Plugin.Enabled.Value) return;
        try
        {
            // Only the first lasso found matters; Show ignores repeats anyway.
            var inv = p.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (Lasso.IsLasso(it)) { Show(p, "lasso"); break; }
            // the drake tip shows off the sea, but only when the offering is on: off, it teaches a command that no longer moves the drake
            if (inv != null && SeaCourage.Mode == "Offering")
                foreach (var it in inv.GetAllItems())
                    if (it?.m_dropPrefab != null && SeaCourage.IsSerpent(it.m_dropPrefab.name)) { Show(p, "sea"); break; }
            // The totem tip fires when a piece with that exact prefab name stands within 12 m.
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(p.transform.position, 12f, _pieces);
            foreach (var pc in _pieces)
                if (pc != null && Utils.GetPrefabName(pc.gameObject) == "Evremex_TotemPiece") { Show(p, "totem"); break; }
            // Tamed characters closer than 20 m. There is no break here, so several breedable
            // kinds in range each get their tip in the same poll, while _asked filters out
            // repeats.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsTamed() || Vector3.Distance(c.transform.position, p.transform.position) >= 20f) continue;
                var hare = Breed.IsHare(c);
                if (hare || Herd.Breeds(c) || c.GetComponent<Procreation>() != null)
                {
                    // Hares are named directly; other kinds come from Mount.Kind, lowercased. A
                    // tamed boar gives "breed_boar", which exists. A kind without its own entry
                    // falls back to "breed".
                    var kind = hare ? "hare" : Mount.Kind(c.gameObject).ToLowerInvariant();
                    Show(p, HasTip("breed_" + kind) ? "breed_" + kind : "breed");
                }
            }
            // The nest tip needs a tamed drake whose growth has reached 1 within 20 m.
            foreach (var c in Character.GetAllCharacters())
                if (c != null && c.IsTamed() && Drake.Is(c) && Drake.Grown(c) >= 1f
                    && Vector3.Distance(c.transform.position, p.transform.position) < 20f) { Show(p, "nest"); break; }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[tips] " + e.Message); _next = Time.time + 30f; }
    }

    /// <summary>bk_raven reset: this character forgets every Evremex tip so Hugin tells them again</summary>
    internal static int Reset()
    {
        // Returns -1 with no local player. Otherwise it returns how many "bk_" keys were removed,
        // or 0 if the private set could not be read.
        var p = Player.m_localPlayer;
        if (p == null) return -1;
        // m_shownTutorials is private, so it is read through Harmony's Traverse; other tutorial
        // keys in the set are left alone.
        var shown = Traverse.Create(p).Field("m_shownTutorials").GetValue<HashSet<string>>();
        var n = shown == null ? 0 : shown.RemoveWhere(k => k != null && k.StartsWith("bk_"));
        // Without clearing _asked, this session would still skip the forgotten tips.
        _asked.Clear();
        Plugin.Log.LogInfo("[tips] " + p.GetPlayerName() + " forgot " + n + " Evremex tips (bk_raven reset)");
        return n;
    }

    /// <summary>
    /// Registers the command as a postfix each time Terminal.InitTerminal runs.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static void Command()
    {
        new Terminal.ConsoleCommand("bk_raven",
            "[tip|reset] - Hugin tells a Evremex tip again (no tip: the list; reset: this character forgets every Evremex tip)",
            args =>
            {
                // With no argument, the command prints the tip list and the reset hint.
                if (args.Length < 2) { args.Context.AddString("Tips: " + Names() + ". bk_raven reset: this character forgets every Evremex tip, so Hugin tells them again."); return; }
                // The "reset" match is case-insensitive, so a tip can never be named "reset".
                if (args[1].ToLowerInvariant() == "reset")
                {
                    var n = Reset();
                    args.Context.AddString(n < 0 ? "No character in the world." : "This character forgot " + n + " Evremex tips: Hugin will tell them again.");
                    return;
                }
                // The name is lowercased before Force looks it up, so "LASSO" works.
                if (!Force(args[1].ToLowerInvariant())) { args.Context.AddString("No such tip. Tips: " + Names()); return; }
                args.Context.AddString("Hugin is coming (he waits while enemies are near).");
            });
    }
}

/// <summary>
/// The Totem's ground ring: a circle of dashes on the terrain, so the grazing land is not guessed at. Three sources show
/// it: a totem piece is on the hammer (the ghost), the crafting station is open (TotemWindow.Current), or the wanderer
/// looks at one. It follows the totem's shape, turning with the totem. Each dash is a chain of sampled terrain, so the
/// ring hugs the ground and follows the lay of the land; sampled on a slow clock, drawn every frame, one material and
/// one renderer per dash, and it never touches saved state or the server (a client ghost)
/// </summary>
internal static class TotemRing
{
    /// <summary>
    /// Each dash owns a slot of 2π/36 radians, about 10 degrees.
    /// </summary>
    private const int Dashes = 36;
    private const int PerDash = 7;   // each stroke covers 0.55 of its slot, the rest is gap
    /// <summary>
    /// Ground heights around the edge, one sample every 3 degrees; dash points interpolate between
    /// them.
    /// </summary>
    private const int Samples = 120;

    /// <summary>
    /// The placement ghost is a private Player field read by reflection; if it is not found, the
    /// ghost source is skipped.
    /// </summary>
    private static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static readonly Color Tint = new(0.55f, 1f, 0.45f, 1f);

    private static GameObject _root;
    private static LineRenderer[] _lines;
    private static readonly float[] _heights = new float[Samples];
    private static Vector3 _center;
    /// <summary>
    /// Centre at the last height sampling; Draw resamples once the centre drifts more than 0.2 from
    /// it.
    /// </summary>
    private static Vector3 _sampledAt;
    private static float _radius;
    private static float _nextSample;
    private static float _yaw;
    private static int _shape;
    private static int _mask;

    /// <summary>
    /// The ring is hidden while the HUD is hidden or no source is found. Otherwise the shape is
    /// stored and drawn.
    /// </summary>
    internal static void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null || Hud.IsUserHidden() || !Where(p, out var center, out var radius, out var shape, out var yaw))
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }
        // Any change in centre (over 0.2), radius (over 0.01), shape or yaw (over half a degree)
        // zeroes the sample clock, so Draw resamples heights this frame; _yaw is held in radians.
        if (Vector3.Distance(center, _center) > 0.2f || Mathf.Abs(_radius - radius) > 0.01f || shape != _shape
            || Mathf.Abs(Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg)) > 0.5f) _nextSample = 0f;
        _center = center;
        _radius = radius;
        _shape = shape;
        _yaw = yaw;
        Draw();
    }

    /// <summary>
    /// Sources are tried in order: the placement ghost, the totem of the open window, then the
    /// totem under the cursor.
    /// </summary>
    private static bool Where(Player p, out Vector3 center, out float radius, out int shape, out float yaw)
    {
        center = Vector3.zero;
        // The ghost has no Totem yet, so it uses the configured radius and shape 0.
        radius = Plugin.TotemRadius.Value;
        shape = 0;
        yaw = 0f;
        // The ghost is matched by name prefix and must be active in the hierarchy.
        if (GhostF != null && GhostF.GetValue(p) is GameObject g && g != null && g.activeInHierarchy
            && g.name.StartsWith("Evremex_TotemPiece"))
        {
            center = g.transform.position;
            yaw = Totem.YawOf(g.transform);
            return true;
        }
        var totem = TotemWindow.Open ? TotemWindow.Current : null;
        if (totem == null)
        {
            var h = p.GetHoverObject();
            // The hover object may be a child of the totem, so the search goes up the parents.
            totem = h != null ? h.GetComponentInParent<Totem>() : null;
        }
        if (totem == null) return false;
        center = totem.transform.position;
        radius = totem.Radius;
        shape = totem.Shape;
        yaw = Totem.YawOf(totem.transform);
        return true;
    }

    /// <summary>
    /// Distance from the centre to the ring at angle a, given the current shape, radius and yaw.
    /// </summary>
    private static float EdgeAt(float a) => Totem.Edge(_shape, _radius, _yaw, a);

    // the ground height at a spot: a ray down, else the zone's ground height
    private static float Ground(Vector3 at, float fallback)
    {
        // The layer mask is built once, on first use.
        if (_mask == 0) _mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        // The ray starts 4 m above the spot and reaches 12 m, so it finds ground from 4 m above to
        // 8 m below; trigger colliders are ignored. On a miss it uses the zone height, then the
        // totem's own height.
        if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var h, 12f, _mask, QueryTriggerInteraction.Ignore)) return h.point.y;
        var zs = ZoneSystem.instance;
        return zs != null ? zs.GetGroundHeight(at) : fallback;
    }

    private static void Build()
    {
        // Built once and kept across scene loads; all dashes share one material.
        _root = new GameObject("Evremex_TotemRing");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // Thirty-six child LineRenderers, each with PerDash world-space points and no shadows.
        var mat = new Material(Shader.Find("Sprites/Default"));
        mat.color = new Color(1.8f, 1.8f, 1.8f, 1f); // brighter than white, so the tinted line stands out on green ground
        _lines = new LineRenderer[Dashes];
        for (var i = 0; i < Dashes; i++)
        {
            var go = new GameObject("dash" + i);
            go.transform.SetParent(_root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = PerDash;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            _lines[i] = lr;
        }
    }

    private static void Draw()
    {
        if (_root == null) Build();
        if (!_root.activeSelf) _root.SetActive(true);
        // Resampling costs 120 raycasts, so it runs only every half second or after the centre
        // moves.
        if (Time.time >= _nextSample || Vector3.Distance(_sampledAt, _center) > 0.2f)
        {
            _nextSample = Time.time + 0.5f;
            _sampledAt = _center;
            for (var i = 0; i < Samples; i++)
            {
                // Sample i sits at angle i/120 of a turn: i = 30 is π/2.
                var a = i / (float)Samples * Mathf.PI * 2f;
                var pt = _center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * EdgeAt(a);
                // the stroke sits 0.12 above the ground found at the spot
                _heights[i] = Ground(pt, _center.y) + 0.12f;
            }
        }
        var now = Time.time;
        // Alpha breathes between 0.55 and 0.95.
        var breath = 0.75f + 0.2f * Mathf.Sin(now * 4f);
        var col = new Color(Tint.r, Tint.g, Tint.b, breath);
        const float width = 0.09f;
        // The pattern turns at 0.2 rad per second, a full turn in about 31 seconds.
        var spin = now * 0.2f;
        var slot = 2f * Mathf.PI / Dashes;
        for (var d = 0; d < Dashes; d++)
        {
            var lr = _lines[d];
            lr.startColor = lr.endColor = col;
            lr.startWidth = lr.endWidth = width;
            for (var j = 0; j < PerDash; j++)
            {
                // Points run evenly across the first 55% of the dash's slot. At spin 0, dash 0's
                // last point sits at 0.55 × 0.1745 ≈ 0.096 rad.
                var ang = spin + d * slot + j / (float)(PerDash - 1) * slot * 0.55f;
                // Maps the angle to a fractional sample index: ang = π gives 60.
                var fi = Mathf.Repeat(ang, Mathf.PI * 2f) / (Mathf.PI * 2f) * Samples;
                var lo = Mathf.FloorToInt(fi) % Samples;
                // Wraps to 0, so angles past the last sample interpolate back toward the first.
                var hi = (lo + 1) % Samples;
                var h = Mathf.Lerp(_heights[lo], _heights[hi], fi - Mathf.Floor(fi));
                // The edge distance is computed exactly per point, so only the height comes from
                // the cached samples.
                var rr = EdgeAt(ang);
                lr.SetPosition(j, new Vector3(_center.x + Mathf.Cos(ang) * rr, h, _center.z + Mathf.Sin(ang) * rr));
            }
        }
    }
}
