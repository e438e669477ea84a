using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>
/// Throw the lasso. Aim with block, fire with attack.
///
/// <para>The loop is carried from the right hand and flies along the aim under gravity. A
/// sphere is swept between its last point and its next; the first animal that sphere meets
/// is what the rope ties to, and anything solid in the way stops the loop. One straight
/// segment would miss, because the loop arcs.</para>
///
/// <para>The start and the end of every throw are sent to the other clients.</para>
/// </summary>
[HarmonyPatch]
internal static class Throw
{
    private const float Cooldown = 1.2f;
    private const float Windup = 0.22f;

    internal const float LoopRadius = 0.45f;
    internal const float Gravity = 9.81f;
    private const int LoopPoints = 20;

    /// <summary>How long block has to be held to count as aiming rather than a click.</summary>
    private const float ClickTime = 0.25f;

    /// <summary>Thick enough that the animal's whole collider fits in it.</summary>
    private const float CatchRadius = 0.8f;

    /// <summary>Thin, so the rope can tell a twig in the way from grass underfoot.</summary>
    private const float SolidRadius = 0.15f;

    private const float DiveDepth = 3f;

    private static bool _aiming, _wasBlock, _threw, _flying;
    private static float _blockDown;
    private static float _ready;
    private static float _throwPose;

    private static GUIStyle _label;
    private static int _beastMask, _solidMask;

    private static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");

    /// <summary>Whether the player has a lasso in either hand.</summary>
    internal static bool Holding(Player p)
    {
        if (p == null) return false;
        return Lasso.IsLasso(Hands.Right(p)) || Lasso.IsLasso(Hands.Left(p));
    }

    // --- Aiming ---

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static void Controls(Player __instance, ref Vector3 movedir,
        ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool run, ref bool dodge)
    {
        // Only the local player's controls are touched.
        if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer) return;

        // The vanilla animation wants a click OR a hold, and a quick tap produces only the
        // click while the pose slot is already committed to the hold one. So the pose
        // controller can be left looking at the wrong slot - which it does not push again
        // while the values are unchanged. The held state is asserted directly instead. The
        // aiming animation is the draw-back: the arm pulled behind.
        //
        // The hold is timed off the real down/up events rather than the held flag: the
        // controls are overwritten now and again, and with speed slowed they can be
        // overwritten every frame - so the flag's own hold counter never got past a few
        // frames and a real click never aimed. The click is the up edge.
        bool block0 = blockHold || block;
        bool clicked = false;
        // Each new press starts the hold timer and forgets any earlier throw.
        if (block0 && !_wasBlock) { _blockDown = Time.time; _threw = false; }
        // A release only counts as a click if nothing was thrown during this press, so letting go
        // of block after a throw releases nothing.
        if (!block0 && _wasBlock && !_threw && Time.time - _blockDown < ClickTime) clicked = true;
        _wasBlock = block0;

        // The tug outranks the lasso. While one is out everything here is the tug's, and
        // the brief lasso aim is discarded rather than half-applied.
        if (Tug.Active)
        {
            // Every other control is zeroed so the beast cannot be run or jumped while it's tethered.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
                run = dodge = false;
            _aiming = false;

            // The tug lets go when you click again. Same click as the lasso does, and one at
            // a time still - a second beast gets the first click to itself.
            if (clicked && !Tug.AteRightClick)
            {
                Character held = TugTarget();
                Tug.LetGo();
                // The tug's target is looked up before letting go, so the reel has a neck to draw
                // from.
                if (held != null) Plugin.Instance.StartCoroutine(Reel(__instance, held));
            }
            return;
        }

        // Putting the lasso away ends the aim.
        if (!Holding(__instance)) { _aiming = false; return; }

        // Holding block counts as aiming only once it has been held for ClickTime.
        _aiming = block0 && Time.time - _blockDown >= ClickTime;

        // Attack throws while aiming. Wild animals need this - they fight back the instant
        // block is used.
        if (attack && _aiming) TryThrow(__instance, "attack");

        // A quick click lets go of the beast it is aimed at, while you are NOT swinging. The
        // release is on the same edge as the throw above - block up inside the time limit - so
        // the two cannot fire off one click.
        if (clicked)
        {
            Character letGo = Leash.LetGoOne(__instance, Aimed(__instance, out _));
            if (letGo != null) Plugin.Instance.StartCoroutine(Reel(__instance, letGo));
        }

        // The new beast never gets the animation - the rope is already leaving the hand.
        bool show = _aiming && Time.time > _throwPose && !__instance.IsCrouching();
        // Every attack and block input is consumed here, and the pose is driven only through
        // blockHold.
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = false;
        blockHold = show;
    }


    /// <summary>
    /// Spins the loop while the local player aims with a lasso in hand and nothing is in
    /// flight, and throws when attack is pressed.
    /// </summary>
    internal static void Update()
    {
        Player p = Player.m_localPlayer;
        bool on = p != null && _aiming && !_flying && !Tug.Active && Holding(p)
            && !InventoryGui.IsVisible() && !Menu.IsVisible();

        // Attack is read straight from the input here, because the controls hand it over
        // as false while the lasso is aimed.
        if (on && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")))
            TryThrow(p, "click");

        Spin(p, on && !_flying);
    }

    private static void Spin(Player p, bool on) => Show.SetSpinning(p, on);

    internal static LineRenderer NewLoop(Transform parent, string name)
    {
        LineRenderer l = Rope.NewLine(parent, name);
        l.positionCount = LoopPoints;
        l.loop = true;
        return l;
    }

    /// <summary>A circle of points around a centre, with a little wobble so it reads as alive.</summary>
    internal static void LayLoop(LineRenderer l, Vector3 center, Vector3 normal, float radius, float phase)
    {
        // The reference axis switches when the normal is near vertical, because a cross product
        // with a parallel vector is zero.
        Vector3 a = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
        Vector3 b = Vector3.Cross(normal, a);
        for (int i = 0; i < LoopPoints; i++)
        {
            // Angles run from 0 up to just under a full turn, and loop = true joins the last point
            // to the first.
            float t = i / (float)LoopPoints * Mathf.PI * 2f;
            // The radius swells and shrinks by up to 8%, three times around the circle.
            float wob = radius * (1f + 0.08f * Mathf.Sin(t * 3f + phase * 2f));
            l.SetPosition(i, center + (a * Mathf.Cos(t) + b * Mathf.Sin(t)) * wob);
        }
    }

    // --- What the camera is on ---

    /// <summary>What the loop is aimed at, and why it can't be thrown at if there is a why.</summary>
    private static Character Aimed(Player p, out string why)
    {
        why = "";
        GameCamera cam = GameCamera.instance;
        if (cam == null) return null;
        Vector3 eye = cam.transform.position;
        Vector3 fwd = cam.transform.forward;

        // The probe reaches past the throw range so that somewhere beyond it still counts as
        // an aim, and the throw is refused for being too far - a message says why.
        float reach = Plugin.ThrowRange.Value;
        // The probe runs past the throw range by the camera's distance from the player. With the
        // camera 4 m back and a range of 20, the probe is 24 m.
        float probe = Vector3.Distance(eye, p.transform.position) + reach;

        // A sphere, not a ray: the loop only needs to brush the animal to land on it, so
        // the aim has to allow for that.
        const float radius = 0.6f;
        RaycastHit[] hits = Physics.SphereCastAll(eye, radius, fwd, probe);

        Character found = null;
        float best = float.MaxValue;
        foreach (RaycastHit h in hits)
        {
            Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
            if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
            // The nearest qualifying animal along the sweep wins.
            if (h.distance < best) { best = h.distance; found = c; }
        }

        if (found == null) return null;

        float d = Vector3.Distance(p.transform.position, found.transform.position);
        // Only the first reason that applies is shown. An animal already leashed has none, because
        // a click lets it go.
        if (d > reach) why = "Too far (" + d.ToString("0") + " m)";
        else if (Leash.IsMine(found)) why = "";   // it is leashed already - a click lets go
        else if (!Leash.Eligible(found)) why = "The lasso won't hold it";
        else if (!found.IsTamed() && !Plugin.CatchWild.Value) why = "Only tamed animals";
        else if (!found.IsTamed() && Leash.Noticed(found)) why = "It has noticed you";
        return found;
    }

    // --- The throw ---

    /// <summary>What a shot is aimed AT, for how far away that is.</summary>
    private static Vector3 AimPoint(Player p)
    {
        GameCamera cam = GameCamera.instance;
        if (cam == null) return p.transform.position + p.transform.forward * Plugin.ThrowRange.Value;

        Vector3 eye = cam.transform.position;
        Vector3 fwd = cam.transform.forward;

        // The beasts as well as the world - a struck animal is a wall for the throw too.
        RaycastHit[] hits = Physics.RaycastAll(eye, fwd, 80f, SolidMask() | BeastMask(),
            QueryTriggerInteraction.Ignore);
        // If nothing is hit, the aim point is 80 m along the view.
        float d = 80f;
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null) continue;
            // The ray starts at the camera, which can sit behind the player's own body.
            if (h.collider.GetComponentInParent<Player>() == p) continue;
            // Animals always end the ray, and other colliders end it only if they would stop the
            // loop.
            if (h.collider.GetComponentInParent<Character>() == null && !Blocks(h.collider, p)) continue;
            if (h.distance < d) d = h.distance;
        }
        return eye + fwd * d;
    }

    private static void TryThrow(Player p, string how)
    {
        // One loop at a time, and no new throw until the cooldown has passed.
        if (Time.time < _ready || _flying) return;
        _ready = Time.time + Cooldown;
        _threw = true;
        // For 0.6 s the aiming pose is withheld so it does not override the throw animation.
        _throwPose = Time.time + 0.6f;

        // If the field is not found, the throw still flies, only without the animation trigger.
        ZSyncAnimation z = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
        if (z != null) z.SetTrigger("throw_bomb");

        // The straight-line distance, not the arc.
        Vector3 aim = AimPoint(p);
        Plugin.Debug("[throw] thrown (" + how + ") toward " + aim.ToString("0.0") + ", "
            + Vector3.Distance(p.transform.position, aim).ToString("0.0") + " m away");
        Plugin.Instance.StartCoroutine(Fly(p, aim));
    }

    // --- The loop in the air ---
    //
    // The loop is its own thing: carried at the hand, then fired along the aim under
    // gravity, stopping the instant it meets something. The start and end of the flight
    // are sent to the other clients so they can show it too.

    /// <summary>
    /// The flight of one throw: the windup, the loop in the air, then either the cinch on
    /// the caught animal or the loop lying where it stopped and being pulled back.
    /// </summary>
    private static IEnumerator Fly(Player p, Vector3 aim)
    {
        _flying = true;
        Spin(p, false);
        yield return new WaitForSeconds(Windup);
        // A player gone during the windup must still clear _flying, or every later throw would be
        // refused.
        if (p == null) { _flying = false; yield break; }

        float range = Plugin.ThrowRange.Value;
        // The floor of 5 keeps the flight time finite and the arc bounded when the setting is zero
        // or tiny.
        float speed = Mathf.Max(5f, Plugin.ThrowSpeed.Value);
        Vector3 pos = Rope.RightHand(p) + Vector3.up * 0.3f;
        Vector3 toAim = aim - pos;
        // Past the throw range the direction still points at the aim, but the arc is timed for the
        // range, so it comes down short.
        float dist = Mathf.Min(toAim.magnitude, range);
        // Flight time assumes the loop covers the clamped distance at launch speed. For example,
        // 20 m at 20 m/s is 1 s, so the loop is lifted by 0.5 × 9.81 × 1 ≈ 4.9 m/s upward.
        float time = dist / speed;
        // Lifted by half the drop over the flight time, so the arc comes down on the aim.
        Vector3 vel = toAim.normalized * speed + Vector3.up * (0.5f * Gravity * time);

        // The id ties this throw's start and end messages together, and it is never 0.
        int id = UnityEngine.Random.Range(1, int.MaxValue);
        Show.SendStart(id, pos, vel, range);

        LineRenderer rope = Rope.NewLine(null, "Evremex_ThrowRope");
        LineRenderer loop = NewLoop(null, "Evremex_ThrowLoop");
        Character caught = null;
        bool landed = false;
        float flown = 0f;

        // After 3 s in the air the throw ends as a miss with landed still false, which is reported
        // as "stopped".
        while (flown < 3f && p != null)
        {
            float dt = Time.deltaTime;
            flown += dt;
            Vector3 hand = Rope.RightHand(p);
            Vector3 next = pos + vel * dt;
            // The step uses the velocity from the start of the frame, and gravity only applies
            // from the next frame.
            vel += Vector3.down * Gravity * dt;

            // The rope is only so long: at its end the loop stops going out and drops.
            Vector3 fromHand = next - hand;
            // Measured from where the hand is now, so moving the hand moves the limit.
            if (fromHand.magnitude > range)
            {
                next = hand + fromHand.normalized * range;
                // At the rope's end, sideways motion and any upward motion are dropped, so the
                // loop falls straight down.
                vel = new Vector3(0f, Mathf.Min(vel.y, 0f), 0f);
            }

            Vector3 step = next - pos;
            // Steps under about a millimetre are not swept.
            if (step.sqrMagnitude > 1e-6f)
            {
                float beastAt = float.MaxValue;
                float solidAt = float.MaxValue;
                Character beast = null;
                RaycastHit solid = default(RaycastHit);

                foreach (RaycastHit h in Physics.SphereCastAll(pos, CatchRadius, step.normalized,
                             step.magnitude, BeastMask(), QueryTriggerInteraction.Ignore))
                {
                    Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                    if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
                    if (h.distance < beastAt) { beastAt = h.distance; beast = c; }
                }

                foreach (RaycastHit h in Physics.SphereCastAll(pos, SolidRadius, step.normalized,
                             step.magnitude, SolidMask(), QueryTriggerInteraction.Ignore))
                {
                    if (!Blocks(h.collider, p)) continue;
                    // Overlapping at the start of the sweep reports no real point.
                    if (h.distance <= 0f && h.point == Vector3.zero) continue;
                    if (h.distance < solidAt) { solidAt = h.distance; solid = h; }
                }

                // On an equal distance the animal wins over the solid.
                if (beast != null && beastAt <= solidAt)
                {
                    caught = beast;
                    pos = next;
                    break;
                }
                if (solid.collider != null)
                {
                    Plugin.Debug("[throw] the loop hit " + solid.collider.name + " (layer "
                        + LayerMask.LayerToName(solid.collider.gameObject.layer) + ")");
                    // Nudged 5 cm off the surface along its normal so the loop does not sit inside
                    // it.
                    pos = solid.point + solid.normal * 0.05f;
                    landed = true;
                    break;
                }
            }

            pos = next;
            float ground = Ground(pos);
            // Ground() includes the water level, so a loop over water stops at the surface.
            if (pos.y <= ground)
            {
                pos.y = ground;
                landed = true;
                // This stays null on dry land, so a landing there is a miss.
                caught = UnderWater(pos, p);
                break;
            }

            // The loop faces halfway between its travel and straight up, and the phase turns the
            // wobble as it flies.
            LayLoop(loop, pos, (vel.normalized + Vector3.up).normalized, LoopRadius, flown * 6f);
            // The rope's sag grows from 0 to 0.4 over the first half second, for example 0.2 at
            // 0.25 s.
            Rope.Lay(rope, hand, pos, Mathf.Clamp01(flown * 2f) * 0.4f);
            yield return null;
        }

        if (caught != null && p != null)
        {
            // The loop tightens round the neck.
            Transform neck = null;
            const float cinch = 0.15f;
            // This stops early if the caught animal is destroyed mid-cinch.
            for (float t = 0f; t < cinch && caught != null; t += Time.deltaTime)
            {
                Vector3 at = Rope.Neck(caught, ref neck);
                LayLoop(loop, at, Vector3.up, Mathf.Lerp(LoopRadius, 0.18f, t / cinch), t * 6f);
                Rope.Lay(rope, Rope.RightHand(p), at, 0.2f);
                yield return null;
            }

            if (caught != null)
            {
                Plugin.Debug("[throw] the loop caught " + caught.GetHoverName() + " (" + caught.name + ")");
                Show.SendEnd(id, caught.GetZDOID(), caught.transform.position);
            }
            Destroy(rope, loop);
            _flying = false;
            // _flying is cleared before the leash takes over, so a new throw is no longer blocked
            // by this one.
            if (caught != null && !caught.IsDead()) Leash.OnHit(caught, p);
            yield break;
        }

        Plugin.Debug("[throw] missed: the loop " + (landed ? "landed" : "stopped") + " at " + pos.ToString("0.0"));
        Show.SendEnd(id, ZDOID.None, pos);

        // The loop lies where it stopped for a moment...
        for (float t = 0f; t < 0.5f && p != null; t += Time.deltaTime)
        {
            LayLoop(loop, pos + Vector3.up * 0.03f, Vector3.up, LoopRadius, 0f);
            Rope.Lay(rope, Rope.RightHand(p), pos, 0.6f);
            yield return null;
        }

        // ...and is then pulled back along the ground to the hand.
        Vector3 start = pos;
        const float back = 0.45f;
        for (float t = 0f; t < back && p != null; t += Time.deltaTime)
        {
            Vector3 hand = Rope.RightHand(p);
            Vector3 at = Vector3.Lerp(start, hand, t / back);
            // The cube keeps the height near its start until late in the pull. Halfway through,
            // only 12.5% of the climb to the hand is made. The loop is never drawn below the
            // ground plus 3 cm.
            at.y = Mathf.Max(Ground(at) + 0.03f, Mathf.Lerp(start.y, hand.y, Mathf.Pow(t / back, 3f)));
            LayLoop(loop, at, Vector3.up, Mathf.Lerp(LoopRadius, 0.15f, t / back), 0f);
            Rope.Lay(rope, hand, at, 0.3f);
            yield return null;
        }

        Destroy(rope, loop);
        _flying = false;
    }

    private static int BeastMask()
    {
        // Zero means the mask has not been built yet.
        if (_beastMask == 0)
            _beastMask = LayerMask.GetMask("character", "character_net", "character_ghost",
                                           "character_noenv", "hitbox");
        return _beastMask;
    }

    private static int SolidMask()
    {
        if (_solidMask == 0)
            _solidMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
        return _solidMask;
    }

    /// <summary>
    /// Whether a collider stops the loop. Characters never do - they are caught, not hit -
    /// and neither do ships.
    /// </summary>
    private static bool Blocks(Collider col, Player entrant)
    {
        if (col == null) return false;
        if (col.GetComponentInParent<Character>() != null) return false;
        // Ship colliders are passed through.
        return col.GetComponentInParent<Ship>() == null;
    }

    /// <summary>
    /// What the loop has come down on when it lands on water. ZoneSystem knows where the
    /// floor is at a point without a collider to ask, so an animal swimming below the
    /// surface, down to a few metres, is still caught. The nearest one to the surface is
    /// taken.
    /// </summary>
    private static Character UnderWater(Vector3 at, Player p)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
        float floor = ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(at) : at.y - 100f;
        // When the ground is at or above the water, this is dry land.
        if (floor >= water) return null;    // not under anything

        Vector3 top = new Vector3(at.x, water, at.z);
        // The search runs from the surface down to DiveDepth, or to the floor if it is shallower.
        // With water at 30 and a floor at 25, the bottom is 27.
        Vector3 bottom = new Vector3(at.x, Mathf.Max(floor, water - DiveDepth), at.z);
        Collider[] hits = Physics.OverlapCapsule(top, bottom, 1.2f, BeastMask(), QueryTriggerInteraction.Ignore);

        Character found = null;
        float best = float.MaxValue;
        foreach (Collider h in hits)
        {
            Character c = h.GetComponentInParent<Character>();
            if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
            // Nearness is measured from the surface point above the landing.
            float d = Vector3.Distance(top, c.transform.position);
            if (d < best) { best = d; found = c; }
        }
        if (found != null)
            Plugin.Debug("[throw] the loop sank onto " + found.GetHoverName() + " under the water");
        return found;
    }

    /// <summary>
    /// Where the loop comes to rest at a point: the ground, or the water surface where the
    /// ground is below it.
    /// </summary>
    internal static float Ground(Vector3 at)
    {
        float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y - 100f;
        float w = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
        // Whichever is higher of the terrain and the water surface.
        return Mathf.Max(g, w);
    }

    private static void Destroy(LineRenderer a, LineRenderer b)
    {
        if (a != null) UnityEngine.Object.Destroy(a.gameObject);
        if (b != null) UnityEngine.Object.Destroy(b.gameObject);
    }

    /// <summary>The beast the tug is holding, or null.</summary>
    private static Character TugTarget()
    {
        // This scans every character and returns the first the tug holds.
        foreach (Character c in Character.GetAllCharacters())
            if (Tug.Is(c)) return c;
        return null;
    }

    /// <summary>
    /// The rope being put away: drawn from the beast's neck back into the hand, then removed.
    /// </summary>
    private static IEnumerator Reel(Player p, Character from)
    {
        // The reel draws from the beast's neck as it stands at the start, then closes in on the
        // moving hand.
        if (p == null || from == null) yield break;

        LineRenderer line = Rope.NewLine(p.transform, "Evremex_Reel");
        Transform neck = null;
        Vector3 start = Rope.Neck(from, ref neck);
        const float took = 0.3f;
        for (float t = 0; t < took && p != null; t += Time.deltaTime)
        {
            Vector3 hand = Rope.Hand(p);
            Rope.Lay(line, hand, Vector3.Lerp(start, hand, t / took), 0.6f);
            yield return null;
        }
        if (line != null) UnityEngine.Object.Destroy(line.gameObject);
    }

    // --- Drawing ---

    /// <summary>
    /// Nothing is drawn in the world while aiming. A line of text under the middle of the
    /// screen names what is aimed at, how far away it is, and why it can't be caught.
    /// </summary>
    internal static void OnGUI()
    {
        if (!_aiming || Tug.Active) return;

        Player p = Player.m_localPlayer;
        // Opening the inventory or menu ends the aim.
        if (p == null || InventoryGui.IsVisible() || Menu.IsVisible()) { _aiming = false; return; }

        string why;
        Character c = Aimed(p, out why);

        string label;
        Color col;
        if (c == null)
        {
            label = "Lasso: aim at an animal";
            col = new Color(1f, 1f, 1f, 0.75f);
        }
        else
        {
            float d = Vector3.Distance(p.transform.position, c.transform.position);
            if (why.Length > 0)
            {
                label = c.GetHoverName() + " - " + why;
                col = new Color(1f, 0.45f, 0.35f);
            }
            else if (Leash.IsMine(c))
            {
                label = c.GetHoverName() + " " + d.ToString("0") + " m - on your lasso";
                col = new Color(1f, 0.85f, 0.4f);
            }
            else
            {
                label = c.GetHoverName() + " " + d.ToString("0") + " m";
                col = new Color(0.55f, 1f, 0.5f);
            }
        }

        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold
            };
        }

        // The label is a 500-pixel band centred horizontally, 28 pixels below the middle of the
        // screen.
        Rect r = new Rect(Screen.width / 2f - 250f, Screen.height / 2f + 28f, 500f, 30f);
        GUI.color = new Color(0f, 0f, 0f, 0.8f);
        // A black copy offset by one pixel is drawn first as a shadow.
        GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), label, _label);
        GUI.color = col;
        GUI.Label(r, label, _label);
        // GUI.color is shared, so it is reset for whatever draws next.
        GUI.color = Color.white;
    }
}
