/*
 * Turns block and attack into a lasso throw for the local player. A Harmony prefix on
 * Player.SetControls reads block presses, separates short clicks from aiming holds and removes the
 * weapon inputs while a lasso is equipped. Update, OnGUI and the prefix share static state: the
 * aim flag, the time block went down, the cooldown and a flag set while a throw is in the air. A
 * throw runs as a coroutine that steps the loop under gravity, sweeps it for hits and draws the
 * rope. It then either hands the caught character to Leash.OnHit or lets the loop lie and drags it
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Throwable lasso. Hold block to aim, then press attack to fling it: a
    // short rope and a live loop travel out to where you are looking, falling
    // under gravity, and the loop closes around the first animal it meets.
    // A short click of block lets go again.
    [HarmonyPatch]
    internal static class Throw
    {
        /// <summary>
        /// Seconds after a throw before TryThrow accepts another one.
        /// </summary>
        const float Cooldown = 1.2f;
        /// <summary>
        /// Delay between the throw animation trigger and the loop leaving the hand.
        /// </summary>
        const float Windup = 0.22f;
        internal const float LoopRadius = 0.45f;
        internal const float Gravity = 9.81f;
        const int LoopPoints = 20;
        const float ClickTime = 0.25f; // longest hold that still counts as a click

        /// <summary>
        /// _wasBlock is last frame's block state, used for edge detection. _threw marks a throw
        /// during the current block hold, so releasing afterwards is not a click. _flying is true
        /// from the start of Fly until the loop is put away.
        /// </summary>
        static bool _aiming, _wasBlock, _threw, _flying;
        /// <summary>
        /// _blockDown is when block was last pressed. _ready is the earliest time of the next
        /// throw. _throwPose keeps the aiming pose off just after a throw.
        /// </summary>
        static float _blockDown, _ready, _throwPose;
        static GUIStyle _label;

        /// <summary>
        /// Reflection handle on Character's m_zanim field, used to trigger the throw animation.
        /// </summary>
        static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");

        /// <summary>
        /// True when any inventory item passing Lasso.IsLasso is also equipped. A null player gives
        /// false.
        /// </summary>
        internal static bool Holding(Player p)
        {
            if (p == null) return false;
            foreach (var it in p.GetInventory().GetAllItems())
                if (Lasso.IsLasso(it) && p.IsItemEquiped(it)) return true;
            return false;
        }

        // ---- input ----

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        static void Controls(Player __instance, ref Vector3 movedir, ref bool attack,
            ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool run, ref bool dodge)
        {
            // Only the local player's controls are changed, and only while the mod is enabled.
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer) return;

            bool aim = blockHold || block;
            bool clicked = false;
            // A new press starts the hold timer and clears _threw.
            if (aim && !_wasBlock) { _blockDown = Time.time; _threw = false; }
            // A click is a release within ClickTime (0.25 s) of the press with no throw in
            // between. A 0.4 s hold, or one that threw, is not a click.
            if (!aim && _wasBlock && !_threw && Time.time - _blockDown < ClickTime) clicked = true;
            _wasBlock = aim;

            // ---- holding something: a short block click lets it go
            if (Tug.Active)
            {
                // While Tug is active every movement and combat input is cleared, so the player
                // stands still.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = run = dodge = false;
                _aiming = false;
                if (clicked && !Tug.AteRightClick)
                {
                    // The held character is found through Tug.Is before LetGo runs, and Reel then
                    // plays from it.
                    Character held = TugTarget();
                    Tug.LetGo();
                    if (held != null) Plugin.Instance.StartCoroutine(Reel(__instance, held));
                }
                return;
            }

            if (!Holding(__instance)) { _aiming = false; return; }
            // Block must be held at least 0.125 s before it counts as aiming. A short click never
            // reaches this, so clicks and aims stay separate.
            _aiming = aim && Time.time - _blockDown >= 0.125f;

            // an attack while aiming flings the lasso
            if (attack && _aiming) TryThrow(__instance, "attack");

            // a short block click lets go of one of your lassoed animals
            string _;
            if (clicked)
            {
                // The click uses whatever Aimed returns, which may be null. The reason string is
                // thrown away.
                Character on = Leash.LetGoOne(__instance, Aimed(__instance, out _));
                if (on != null) Plugin.Instance.StartCoroutine(Reel(__instance, on));
            }

            // keep hold of the coils while aiming - not for a moment after
            // the throw (the pose would start it flinging again) or while
            // crouching (crouching holds block already, and the two together
            // snap a placed piece back to where it was)
            bool pose = _aiming && Time.time > _throwPose && !__instance.IsCrouching();
            // With a lasso equipped, no attack or block reaches the game. blockHold is passed on
            // only to keep the coil-holding pose.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = false; blockHold = pose;
        }

        internal static void Update()
        {
            Player p = Player.m_localPlayer;
            // The pose needs aiming, no throw in flight, no tug, a lasso still equipped, and no
            // inventory or menu open.
            bool pose = p != null && _aiming && !_flying && !Tug.Active && Holding(p)
                && !InventoryGui.IsVisible() && !Menu.IsVisible();
            // a fresh attack press also throws, even without a click-hold
            if (pose && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")))
                TryThrow(p, "click");
            // The spin shows only while the pose holds and nothing is flying.
            Spin(p, pose && !_flying);
        }

        static void Spin(Player p, bool on) { Show.SetSpinning(p, on); }

        internal static LineRenderer NewLoop(Transform parent, string name)
        {
            LineRenderer l = Rope.NewLine(parent, name);
            l.positionCount = LoopPoints;
            l.loop = true;
            return l;
        }

        internal static void LayLoop(LineRenderer l, Vector3 center, Vector3 normal, float radius, float phase)
        {
            // The reference axis is swapped when the normal is nearly vertical, so the cross
            // product never goes to zero.
            Vector3 right = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            Vector3 fwd = Vector3.Cross(normal, right);
            for (int i = 0; i < LoopPoints; i++)
            {
                float a = (float)i / LoopPoints * Mathf.PI * 2f;
                // The radius wobbles ±8% in three lobes that shift with phase. At 0.45 it runs
                // from 0.414 to 0.486.
                float r = radius * (1f + 0.08f * Mathf.Sin(a * 3f + phase * 2f));
                l.SetPosition(i, center + (right * Mathf.Cos(a) + fwd * Mathf.Sin(a)) * r);
            }
        }

        // ---- what you are looking at ----

        static Character Aimed(Player p, out string why)
        {
            why = "";
            GameCamera cam = GameCamera.instance;
            if (cam == null) return null;
            Vector3 o = cam.transform.position;
            Vector3 d = cam.transform.forward;
            float range = Plugin.ThrowRange.Value;
            // Reach adds the camera-to-player distance, so a camera behind the player still covers
            // the full range in front of the player.
            float reach = Vector3.Distance(o, p.transform.position) + range;

            Character target = null;
            float best = float.MaxValue;
            // A 0.6 m sphere makes aiming forgiving. The nearest living non-player character along
            // the cast wins.
            foreach (RaycastHit h in Physics.SphereCastAll(o, 0.6f, d, reach))
            {
                Collider c = h.collider;
                Character ch = c != null ? c.GetComponentInParent<Character>() : null;
                if (ch == null || ch == p || ch.IsPlayer() || ch.IsDead()) continue;
                if (h.distance < best) { best = h.distance; target = ch; }
            }
            if (target == null) return null;

            // Range is checked from the player, not the camera. The target is still returned when
            // why holds a problem.
            float dist = Vector3.Distance(p.transform.position, target.transform.position);
            if (dist > range) why = "Too far (" + dist.ToString("0") + " m)";
            else if (Leash.IsMine(target)) why = "";
            else if (!Leash.Eligible(target)) why = "The lasso won't hold it";
            else if (!target.IsTamed() && !Plugin.CatchWild.Value) why = "Only tamed animals";
            else if (!target.IsTamed() && Leash.Noticed(target)) why = "It has noticed you";
            return target;
        }

        // Where the lasso goes when you let it fly: the first thing the
        // camera ray hits, rather than the animal's own position, so you
        // can throw past what you are looking at.
        static Vector3 AimPoint(Player p)
        {
            GameCamera cam = GameCamera.instance;
            // Without a camera, the aim point is ThrowRange straight ahead of the player.
            if (cam == null) return p.transform.position + p.transform.forward * Plugin.ThrowRange.Value;
            Vector3 o = cam.transform.position;
            Vector3 d = cam.transform.forward;
            // Triggers are ignored and the ray stops at 80 m. The player's own colliders are
            // skipped below.
            RaycastHit[] hits = Physics.RaycastAll(o, d, 80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = 80f;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<Player>() == p) continue;
                if (h.distance < best) best = h.distance;
            }
            return o + d * best;
        }

        // ---- throwing ----

        static void TryThrow(Player p, string how)
        {
            // Throws inside the cooldown, or while one is flying, are dropped without resetting
            // anything.
            if (Time.time < _ready || _flying) return;
            _ready = Time.time + Cooldown;
            // Setting _threw stops the later block release from counting as a click.
            _threw = true;
            // For 0.6 s the prefix withholds blockHold, so the pose does not start a new fling.
            _throwPose = Time.time + 0.6f;
            var zanim = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
            if (zanim != null) zanim.SetTrigger("throw_bomb");

            Vector3 aim = AimPoint(p);
            Plugin.Debug("[throw] thrown (" + how + ") toward " + aim.ToString("0.0") + ", "
                + Vector3.Distance(p.transform.position, aim).ToString("0.0") + " m away");
            Plugin.Instance.StartCoroutine(Fly(p, aim));
        }

        static IEnumerator Fly(Player p, Vector3 aim)
        {
            _flying = true;
            Spin(p, false);
            yield return new WaitForSeconds(Windup);
            if (p == null) { _flying = false; yield break; }

            float targetRange = Plugin.ThrowRange.Value;
            // Speed is never below 5 m/s.
            float speed = Mathf.Max(5f, Plugin.ThrowSpeed.Value);
            Vector3 start = Rope.RightHand(p) + Vector3.up * 0.3f;
            Vector3 go = (aim - start);
            float s = Mathf.Min(go.magnitude, targetRange);
            float time = s / speed;
            // The upward term cancels gravity over the flight time, so the loop comes back to its
            // start height at the aim point. With s = 20 and speed = 25: time = 0.8 s, lift =
            // 9.81·0.8·0.5 ≈ 3.92 m/s, and 3.92·0.8 − 9.81·0.64/2 ≈ 0.
            Vector3 vel = go.normalized * speed + Vector3.up * (Gravity * time * 0.5f);

            // The random id links the SendStart and SendEnd broadcasts for this throw.
            int tid = UnityEngine.Random.Range(1, int.MaxValue);
            Show.SendStart(tid, start, vel, targetRange);

            LineRenderer rope = Rope.NewLine(null, "Evremex_ThrowRope");
            LineRenderer loop = NewLoop(null, "Evremex_ThrowLoop");
            Character caught = null;
            bool landed = false;
            float t = 0;
            List<RaycastHit> hits = new List<RaycastHit>();
            // Flight is capped at 3 s. The loop stops early on a catch, a landing or the player
            // leaving.
            while (t < 3f && p != null)
            {
                float dt = Time.deltaTime;
                t += dt;
                Vector3 hand = Rope.RightHand(p);
                Vector3 next = start + vel * dt;
                // The position uses the old velocity, then gravity is applied, one Euler step per
                // frame.
                vel += Vector3.down * Gravity * dt;

                Vector3 stretch = next - hand;
                // The rope cannot stretch past ThrowRange from the hand. The loop is held at that
                // length, loses its horizontal speed and keeps only falling speed.
                if (stretch.magnitude > targetRange)
                {
                    next = hand + stretch.normalized * targetRange;
                    vel = new Vector3(0, Mathf.Min(vel.y, 0), 0);
                }

                Vector3 move = next - start;
                if (move.sqrMagnitude > 0.000001f)
                {
                    hits.Clear();
                    hits.AddRange(Physics.SphereCastAll(start, LoopRadius, move.normalized, move.magnitude,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore));
                    // SphereCastAll returns hits in no set order. Sorting lets the nearest hit
                    // decide.
                    hits.Sort((x, y) => x.distance.CompareTo(y.distance));
                    bool stopped = false;
                    foreach (RaycastHit h in hits)
                    {
                        if (h.collider == null) continue;
                        Character c = h.collider.GetComponentInParent<Character>();
                        if (c == p) continue;
                        // The first living non-player character hit is caught. Any other hit is a
                        // surface.
                        if (c != null && !c.IsPlayer() && !c.IsDead()) { caught = c; stopped = true; break; }
                        // Unity reports colliders that overlap at the start of a sweep with
                        // distance 0 and point zero. These are skipped.
                        if (h.distance <= 0 && h.point == Vector3.zero) continue;
                        // The loop rests 5 cm off the surface along its normal.
                        next = h.point + h.normal * 0.05f;
                        landed = true;
                        stopped = true;
                        break;
                    }
                    if (stopped)
                    {
                        start = next;
                        if (caught != null || landed) break;
                    }
                }

                start = next;
                float ground = Ground(start);
                // Ground is the higher of terrain and water level, so the loop can land on water.
                if (start.y <= ground) { start.y = ground; landed = true; break; }

                // The loop tilts halfway between its travel direction and straight up.
                LayLoop(loop, start, (vel.normalized + Vector3.up).normalized, LoopRadius, t * 6f);
                // The last argument ramps from 0 to 0.4 over the first half second of flight.
                Rope.Lay(rope, hand, start, Mathf.Clamp01(t * 2f) * 0.4f);
                yield return null;
            }

            if (caught != null && p != null)
            {
                // the loop closes around its neck
                Transform neck = null;
                // For 0.15 s the loop shrinks from 0.45 to 0.18 around the neck point, following
                // the animal each frame.
                for (float f = 0; f < 0.15f && caught != null; f += Time.deltaTime)
                {
                    Vector3 spot = Rope.Neck(caught, ref neck);
                    LayLoop(loop, spot, Vector3.up, Mathf.Lerp(LoopRadius, 0.18f, f / 0.15f), f * 6f);
                    Rope.Lay(rope, Rope.RightHand(p), spot, 0.2f);
                    yield return null;
                }
                if (caught != null)
                    Plugin.Debug("[throw] the loop caught " + caught.GetHoverName()
                        + " (" + caught.name + ")");
                if (caught != null)
                    Show.SendEnd(tid, caught.GetZDOID(), caught.transform.position);
                Destroy(rope, loop);
                // _flying is cleared before Leash.OnHit, and only when the caught character is
                // alive.
                _flying = false;
                if (caught != null && !caught.IsDead())
                    Leash.OnHit(caught, p);
                yield break;
            }

            Plugin.Debug("[throw] missed: the loop " + (landed ? "landed" : "stopped")
                + " at " + start.ToString("0.0"));
            // A miss is broadcast with ZDOID.None and the resting point.
            Show.SendEnd(tid, ZDOID.None, start);
            // The loop lies on the ground for half a second before being dragged back.
            for (float f = 0; f < 0.5f && p != null; f += Time.deltaTime)
            {
                LayLoop(loop, start + Vector3.up * 0.03f, Vector3.up, LoopRadius, 0);
                Rope.Lay(rope, Rope.RightHand(p), start, 0.6f);
                yield return null;
            }
            // pick it back up off the ground
            Vector3 from = start;
            // The pickup lasts LoopRadius seconds (0.45 s).
            for (float f = 0; f < LoopRadius && p != null; f += Time.deltaTime)
            {
                Vector3 hand = Rope.RightHand(p);
                Vector3 at = Vector3.Lerp(from, hand, f / LoopRadius);
                // The height follows a cubic ease, so the loop drags low before lifting to the
                // hand, and never sinks below ground plus 3 cm.
                at.y = Mathf.Max(Ground(at) + 0.03f, Mathf.Lerp(from.y, hand.y, Mathf.Pow(f / LoopRadius, 3)));
                LayLoop(loop, at, Vector3.up, Mathf.Lerp(LoopRadius, 0.15f, f / LoopRadius), 0);
                Rope.Lay(rope, hand, at, 0.3f);
                yield return null;
            }
            Destroy(rope, loop);
            _flying = false;
        }

        internal static float Ground(Vector3 at)
        {
            // Without a ZoneSystem, ground is 100 m below the point and water is at −1000, so
            // nothing nearby stops the loop.
            float gh = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y - 100;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000;
            return Mathf.Max(gh, water);
        }

        static void Destroy(LineRenderer a, LineRenderer b)
        {
            if (a != null) UnityEngine.Object.Destroy(a.gameObject);
            if (b != null) UnityEngine.Object.Destroy(b.gameObject);
        }

        /// <summary>
        /// Returns the first character for which Tug.Is holds, or null.
        /// </summary>
        static Character TugTarget()
        {
            foreach (Character c in Character.GetAllCharacters())
                if (Tug.Is(c)) return c;
            return null;
        }

        // rope pulling the caught thing up into your hands, then clears away
        static IEnumerator Reel(Player p, Character from)
        {
            // Draws a rope from the animal's neck that slides into the hand over 0.3 s. The first
            // frame is drawn at the neck because t grows after the yield.
            if (p == null || from == null) yield break;
            LineRenderer line = Rope.NewLine(p.transform, "Evremex_Reel");
            Transform neck = null;
            Vector3 start = Rope.Neck(from, ref neck);
            float t = 0;
            while (t < 0.3f && p != null)
            {
                Vector3 hand = Rope.Hand(p);
                Rope.Lay(line, hand, Vector3.Lerp(start, hand, t / 0.3f), 0.6f);
                yield return null;
                t += Time.deltaTime;
            }
            if (line != null) UnityEngine.Object.Destroy(line.gameObject);
        }

        // ---- aiming reticle ----

        internal static void OnGUI()
        {
            // Runs for every GUI event while aiming, and each call repeats the Aimed sphere cast.
            if (!_aiming || Tug.Active) return;
            Player p = Player.m_localPlayer;
            // Opening the inventory or a menu cancels aiming.
            if (p == null || InventoryGui.IsVisible() || Menu.IsVisible()) { _aiming = false; return; }
            string why;
            Character target = Aimed(p, out why);

            string text;
            Color col;
            if (target == null)
            {
                text = "Lasso: aim at an animal";
                col = new Color(1, 1, 1, 0.75f);
            }
            else
            {
                float dist = Vector3.Distance(p.transform.position, target.transform.position);
                // Red means a problem, gold means already on your lasso, and green means a valid
                // target.
                if (why.Length > 0) { text = target.GetHoverName() + " - " + why; col = new Color(1, 0.45f, 0.35f); }
                else if (Leash.IsMine(target)) { text = target.GetHoverName() + " " + dist.ToString("0") + " m - on your lasso"; col = new Color(1, 0.85f, 0.4f); }
                else { text = target.GetHoverName() + " " + dist.ToString("0") + " m"; col = new Color(0.55f, 1, 0.5f); }
            }

            // The style is built lazily, because GUI.skin is only usable inside OnGUI.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label);
                _label.alignment = TextAnchor.UpperCenter;
                _label.fontSize = 18;
                _label.fontStyle = FontStyle.Bold;
            }
            // The label is a 500-px wide box centred horizontally, 28 px below the screen centre.
            Rect r = new Rect(Screen.width / 2f - 250, Screen.height / 2f + 28, 500, 30);
            // A black copy offset by 1 px is drawn first as a shadow. GUI.color is then reset to
            // white for other GUI code.
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, _label);
            GUI.color = col;
            GUI.Label(r, text, _label);
            GUI.color = Color.white;
        }
    }
}
