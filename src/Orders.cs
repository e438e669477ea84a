using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// Orders your tame by name: a radial with Follow, Attack and Stay on the keyboard. Three picks.
/// The mount they mean, in order: the one under your crosshair; your favorite one near by; the one
/// you rode last, if it is near by.
[HarmonyPatch]
internal static class Orders
{
    /// <summary>
    /// Orders are stored as these ints, and None is 0, so an unset key reads back as no order.
    /// </summary>
    internal const int None = 0;
    internal const int Stay = 1;
    internal const int Follow = 2;
    internal const int Attack = 3;
    private static readonly int OrderKey = "Evremex_order".GetStableHashCode();
    private static readonly int StayKey = "Evremex_stayAt".GetStableHashCode();
    // the player who gave the order
    private static readonly int OrderByKey = "Evremex_orderBy".GetStableHashCode();
    // The last one you rode, for this session.
    private static ZDOID _lastRidden = ZDOID.None;
    /// <summary>
    /// -1 means no slot is lit.
    /// </summary>
    private static int _hover = -1;
    /// <summary>
    /// Slots and Angles are parallel arrays: the index Sector returns picks from both, so reorder
    /// them together.
    /// </summary>
    private static readonly int[] Slots = { Follow, Attack, Stay };
    private static readonly float[] Angles = { 90f, -30f, 210f }; // the three slots around the ring
    private const float StayGap = 2.5f;
    private const float StayMaxAway = 100f;
    private const float Travel = 13f;
    internal static bool Open;
    private static Character _who;
    private static Vector2 _aim;
    private static Texture2D _white;
    private static GUIStyle _style;
    private static GUIStyle _title;

    /// <summary>What your order is for this animal: one you gave, or one nobody claimed on your
    /// favorite.</summary>
    internal static int Of(Character c)
    {
        var nv = Leash.View(c);
        var me = Player.m_localPlayer;
        if (nv == null || !nv.IsValid() || me == null) { return None; }
        var z = nv.GetZDO();
        int o = z.GetInt(OrderKey, 0);
        if (o == None) { return None; }
        // An order counts for you if you gave it. One with no giver recorded counts only on your
        // favorite, and another player's order reads as None here.
        long whom = z.GetLong(OrderByKey, 0);
        if (whom == me.GetPlayerID()) { return o; }
        return whom == 0 && Favorite.IsFavorite(c) ? o : None;
    }

    /// <summary>You got on one: that is who the next radial means. Sea mounts are left out.</summary>
    internal static void Rode(Character c)
    {
        var nv = Leash.View(c);
        if (nv != null && nv.IsValid() && !Sea.IsSeaMount(c)) { _lastRidden = nv.GetZDO().m_uid; }
    }

    /// <summary>What the radial will order. Pointing at a tame mount wins. Then your favorite, near by.
    /// Then what you rode last, if it is loaded, tame and near by.</summary>
    private static Character Whom(Player p)
    {
        var hover = p.GetHoverObject();
        var at = hover != null ? hover.GetComponentInParent<Character>() : null;
        // Only the crosshair pick must carry a Mount and be off the sea. The favorite and the
        // last-ridden one are taken as they are.
        if (at != null && !at.IsPlayer() && !at.IsDead() && at.IsTamed() && at.GetComponent<Mount>() != null && !Sea.IsSeaMount(at))
        {
            return at;
        }

        var fav = Favorite.Loaded();
        // StayMaxAway doubles as the reach here: 100 m on the ground, with height ignored.
        if (fav != null && !fav.IsDead() && Flat(fav.transform.position, p.transform.position) <= StayMaxAway)
        {
            return fav;
        }

        // _lastRidden lasts only for this session. An animal whose instance is not loaded is not
        // found, so this yields null.
        if (_lastRidden.IsNone() || ZNetScene.instance == null) { return null; }
        var go = ZNetScene.instance.FindInstance(_lastRidden);
        var character = go != null ? go.GetComponent<Character>() : null;
        return character != null && !character.IsDead() && character.IsTamed() && Flat(character.transform.position, p.transform.position) <= StayMaxAway
            ? character
            : null;
    }

    internal static string Name(int o) => o switch { Attack => "Attack", Follow => "Follow", Stay => "Stay", _ => "" };

    /// <summary>The spot a Staying animal holds, where it was told to stay. Further than StayMaxAway
    /// from it and the order is dropped rather than followed.</summary>
    internal static bool StayAt(Character c, out Vector3 at)
    {
        at = Vector3.zero;
        if (Of(c) != Stay) { return false; }
        // With no spot stored, the current position is the fallback. That gives a zero gap and a
        // Stay that holds.
        at = Leash.View(c).GetZDO().GetVec3(StayKey, c.transform.position);
        var gap = c.transform.position - at;
        gap.y = 0f;
        // Height is ignored, so a spot above or below counts only by its ground distance.
        if (gap.magnitude <= StayMaxAway) { return true; }
        DropStay(c, "its Stay spot is " + gap.magnitude.ToString("0") + " m away");
        return false;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPrefix]
    private static void YouHit(Character __instance, HitData hit)
    {
        // Only hits by the local player on untamed, non-player creatures are recorded. Pick treats
        // that creature as your foe for FoeMemory seconds.
        if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) { return; }
        if (Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) { return; }
        _myFoe = __instance;
        _myFoeAt = Time.time;
    }

    /// <summary>Clears a Stay order and its spot, and logs why.</summary>
    internal static void DropStay(Character c, string why)
    {
        var nv = Leash.View(c);
        if (nv == null || !nv.IsValid()) { return; }
        var z = nv.GetZDO();
        // Only a Stay is cleared; any other order is left as it is, and OrderByKey is kept.
        if (z.GetInt(OrderKey, 0) != Stay) { return; }
        // Ownership is claimed before the writes, as Give does.
        if (!nv.IsOwner()) { nv.ClaimOwnership(); }
        z.Set(OrderKey, None, false);
        z.Set(StayKey, Vector3.zero);
        Plugin.Log.LogInfo("[orders] " + c.GetHoverName() + ": Stay order dropped (" + why + ")");
    }

    /// <summary>Holds a Staying animal on its spot: walks it back when it strays, running when far,
    /// and stops it otherwise.</summary>
    internal static void Hold(BaseAI ai, Character c, Vector3 at, float dt)
    {
        var gap = c.transform.position - at;
        gap.y = 0f;
        // Within 2.5 m the animal just stands, so small drift never starts a walk. At 5 m away it
        // walks back; past 12 m, say at 20 m, it runs.
        if (gap.magnitude > StayGap)
        {
            Leash.MoveTo(ai, dt, at, gap.magnitude > 12f);
            return;
        }

        ai.StopMoving();
    }

    /// <summary>An animal told to Attack chases what you are fighting, or the nearest alerted
    /// threat, and stops when there is none.</summary>
    internal static bool Fight(BaseAI ai, Character c)
    {
        var monster = ai as MonsterAI;
        // Returns false whenever the order does not apply, leaving the animal to its usual AI.
        if (monster == null || Of(c) != Attack || !Defend.CanFight(c)) { return false; }
        var me = Player.m_localPlayer;
        if (me == null || me.IsDead()) { return false; }
        var foe = Pick(c, me);
        if (foe == null) { return false; }
        Defend.Ready(ai, c);
        // The target is set only when it changes, so the debug line fires once per new target.
        if (monster.GetTargetCreature() != foe)
        {
            SetTargetM?.Invoke(monster, new object[] { foe });
            Plugin.Debug("[orders] " + c.name + " attacks " + foe.name + (foe == _myFoe ? " (the one you fight)" : ""));
        }

        // This is set on every call while a foe exists. Reflected members that were not found are
        // skipped by the ?. calls.
        TargetTimer?.SetValue(monster, 2f);
        return true;
    }

    /// <summary>The foe to chase: the one you last hit, if recent and near; else the nearest
    /// enemy that is alerted or has a target, within range of you.</summary>
    private static Character Pick(Character c, Player me)
    {
        float limit = Plugin.ChaseLimit.Value;
        // Your own foe gets 10 m more reach than the general limit: with a limit of 40, up to 50
        // m. Distances are measured from you, not from the animal.
        if (_myFoe != null && !_myFoe.IsDead() && Time.time - _myFoeAt < FoeMemory
            && Flat(_myFoe.transform.position, me.transform.position) <= limit + 10f) { return _myFoe; }
        Character best = null;
        float bestD = float.MaxValue;
        foreach (var o in Defend.Threats())
        {
            if (o == null || o == c || o.IsDead() || !BaseAI.IsEnemy(c, o)) { continue; }
            var ai = o.GetBaseAI();
            var m = ai as MonsterAI;
            // Idle ones are skipped: a threat must be alerted or hold a target.
            if (ai == null || (!ai.IsAlerted() && (m == null || m.GetTargetCreature() == null))) { continue; }
            float d = Flat(o.transform.position, me.transform.position);
            // The reach is the smaller of twice DefendRange and ChaseLimit. With DefendRange 15
            // and a limit of 40, that is 30 m.
            if (d > Plugin.DefendRange.Value * 2f || d > limit) { continue; }
            if (d < bestD) { bestD = d; best = o; }
        }

        return best;
    }

    /// <summary>The one you last hit, remembered for eight seconds.</summary>
    private static Character _myFoe;
    private static float _myFoeAt;
    private static readonly FieldInfo TargetTimer = AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");
    private static readonly MethodInfo SetTargetM = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
    private const float FoeMemory = 8f;

    /// <summary>
    /// Ground distance: y is zeroed on the copies only.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

    /// <summary>Orders one animal. To stay, its current spot is remembered and it stops following.
    /// A beast that can't fight is told so when ordered to Attack.</summary>
    private static void Give(Player p, Character c, int order)
    {
        var nv = Leash.View(c);
        if (nv == null || !nv.IsValid()) { return; }
        // Ownership is claimed before the writes below.
        if (!nv.IsOwner()) { nv.ClaimOwnership(); }
        var z = nv.GetZDO();
        z.Set(OrderKey, order, false);
        // The giver is recorded so that Of shows the order only to that player.
        z.Set(OrderByKey, p.GetPlayerID());
        string name = c.GetHoverName();
        if (order == Stay)
        {
            // The spot is stored as it is now. StayAt holds the animal to it until it is more than
            // 100 m away.
            z.Set(StayKey, c.transform.position);
            var monster = c.GetComponent<MonsterAI>();
            // The follow target is cleared so the animal stops tagging along after the player it
            // followed.
            if (monster != null && monster.GetFollowTarget() != null) { monster.SetFollowTarget(null); }
            var ai = c.GetBaseAI();
            if (ai != null) { ai.StopMoving(); }
            p.Message(MessageHud.MessageType.Center, name + " stays here.");
        }
        else if (order == Follow)
        {
            p.Message(MessageHud.MessageType.Center, name + " follows you.");
        }
        else
        {
            // Attack is stored even for a beast that can't fight. Fight then does nothing for it,
            // and the message says it follows instead.
            p.Message(MessageHud.MessageType.Center, Defend.CanFight(c)
                ? name + " follows you and attacks your enemies."
                : name + " can't fight: it follows you.");
        }

        Plugin.Debug("[orders] " + c.name + ": " + Name(order));
    }

    /// <summary>Hold the key and a ring of the three opens; mouse movement drives the pick and never
    /// moves the view. Let go over a slot and that animal gets the order. Escape and right-click cancel.</summary>
    internal static void Update()
    {
        var me = Player.m_localPlayer;
        var key = Plugin.OrderKey.Value;
        // An unbound key keeps the ring shut.
        if (me == null || key.MainKey == KeyCode.None) { Open = false; return; }
        if (!Open)
        {
            // The ring opens only on the press, and only while no chat, console, menu, map or
            // window is taking input.
            if (!key.IsDown()) { return; }
            if (Chat.instance != null && Chat.instance.HasFocus()) { return; }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TotemWindow.Open) { return; }
            if (me.IsDead() || me.InCutscene() || me.IsTeleporting() || me.InPlaceMode()) { return; }
            _who = Whom(me);
            // With nobody to order, only the message shows and the ring stays closed.
            if (_who == null) { me.Message(MessageHud.MessageType.Center, "Neither your favorite mount nor the animal you rode last is near (press " + Plugin.CallKey.Value + " to call your favorite)."); return; }
            // The aim starts at the centre, inside the dead zone, so nothing is lit until the
            // mouse moves.
            _aim = Vector2.zero;
            _hover = -1;
            Open = true;
            return;
        }

        if (_who == null || me.IsDead() || Menu.IsVisible() || InventoryGui.IsVisible()) { Open = false; return; }
        _aim += ZInput.GetMouseDelta();
        // The aim is capped at 13, so swinging to the opposite slot takes at most 26 units of
        // mouse travel.
        if (_aim.magnitude > Travel) { _aim = _aim.normalized * Travel; }
        _hover = Sector();
        // Cancel is checked before release, so Escape or right-click on the same frame as letting
        // go wins.
        if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetKeyDown(KeyCode.Mouse1, false)) { Open = false; return; }
        // Only the main key is read for holding.
        if (Input.GetKey(key.MainKey)) { return; }
        Open = false;
        if (_hover >= 0) { Give(me, _who, Slots[_hover]); } // letting go off the ring cancels
    }

    /// <summary>Which slot lies nearest the cursor's direction; -1 inside the dead zone.</summary>
    private static int Sector()
    {
        // The dead zone is 3.9 of the 13-unit reach, roughly the inner 30 %.
        if (_aim.magnitude < 3.9f) { return -1; }
        // Degrees with y up: an aim of (0, 10) gives 90, which is Follow.
        float want = Mathf.Atan2(_aim.y, _aim.x) * Mathf.Rad2Deg;
        int best = -1;
        float bestD = 999f;
        for (int i = 0; i < Angles.Length; i++)
        {
            // DeltaAngle wraps, so 210 and -150 compare as equal. An aim of (-10, -5) gives -153°,
            // 3° from Stay.
            float d = Mathf.Abs(Mathf.DeltaAngle(want, Angles[i]));
            if (d < bestD) { bestD = d; best = i; }
        }

        return best;
    }

    /// <summary>Draws the ring: the animal's name above, the three slots with the hovered one lit and
    /// the current order underlined, and a dot where the cursor is.</summary>
    internal static void OnGUI()
    {
        if (!Open || _who == null) { return; }
        // Built once and kept. GUI.skin can be used only inside OnGUI, which is why the styles are
        // made here.
        if (_white == null)
        {
            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
        }

        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
            _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
        }

        var c = new Vector2(Screen.width / 2f, Screen.height / 2f);
        const float ring = 120f;
        const float w = 130f;
        const float h = 46f;
        int current = Of(_who);
        Label(new Rect(c.x - 200f, c.y - ring - 80f, 400f, 28f), _who.GetHoverName(), _title, new Color(1f, 0.85f, 0.4f));
        for (int i = 0; i < Slots.Length; i++)
        {
            float a = Angles[i] * Mathf.Deg2Rad;
            // Screen y grows downward, so the sine is negated; 90° sits above the centre.
            var at = c + new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * ring;
            var r = new Rect(at.x - w / 2f, at.y - h / 2f, w, h);
            bool hot = i == _hover;
            GUI.color = hot ? new Color(0.55f, 0.4f, 0.12f, 0.92f) : new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(r, _white);
            if (Slots[i] == current) { GUI.color = new Color(1f, 0.85f, 0.35f, 1f); GUI.DrawTexture(new Rect(r.x, r.yMax - 4f, r.width, 4f), _white); }
            Label(r, Name(Slots[i]), _style, hot ? Color.white : new Color(0.9f, 0.85f, 0.75f));
        }

        // The aim's 0 to 13 maps to 0 to 72 px (ring 120 × 0.6), with y flipped as above.
        var hand = c + new Vector2(_aim.x, -_aim.y) / Travel * (ring * 0.6f);
        GUI.color = new Color(1f, 0.9f, 0.5f, 0.9f);
        GUI.DrawTexture(new Rect(hand.x - 5f, hand.y - 5f, 10f, 10f), _white);
        // The tint is reset so later GUI drawing is not coloured.
        GUI.color = Color.white;
    }

    private static void Label(Rect r, string text, GUIStyle s, Color col)
    {
        GUI.color = new Color(0f, 0f, 0f, 0.8f);
        // A dark copy 2 px down and right serves as the shadow.
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, s);
        GUI.color = col;
        GUI.Label(r, text, s);
        GUI.color = Color.white;
    }

    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    [HarmonyPrefix]
    private static void StillCamera(ref Vector2 __0)
    {
        // While the ring is open, mouse deltas drive the aim only; zeroing them here keeps the
        // camera still.
        if (Open) { __0 = Vector2.zero; }
    }

    /// <summary>While the ring is open, attacking and blocking are cleared.</summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPrefix]
    private static void NoAttack(ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        // Priority.Last runs this after other prefixes, so its clearing is what the method
        // receives.
        if (!Open) { return; }
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }
}
