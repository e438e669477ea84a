/*
 * Handles a ridden drake's attacks and the aiming aids around them. FireAt and EruptAt briefly
 * swap the shared aim fields (_aimAt, _attackMult, _chargeUsed and others), call the spawners,
 * then restore those fields. SwitchDrake parks the old drake's next-shot time and loads the new
 * one's. Element, growth and palette lookups read the drake's ZDO and the plugin settings;
 * palettes and measured sizes are cached in statics. Every camera LateUpdate, Preview eases the
 * zoom and calls Draw, which dispatches per element to drawers that simulate flights (Fly), snap
 * points to the ground (Ground) and trace shapes into the shared _pts buffer before handing them
 * to Paint.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    internal static partial class Drake
    {
        /// <summary>Fires at a picked foe regardless of the aim point.</summary>
        static void FireAt(Character c, Shot s, Character foe, bool first)
        {
            // Saves the four shared aim fields so the finally block can put them back even if
            // Spawn throws; anything reading them during Spawn sees the foe-specific values
            // instead.
            Vector3 a = _aimAt; Character f = _aimFoe; float m = _attackMult, ch = _chargeUsed;
            int el = ElementOf(c);
            // Only lightning keeps the foe as its target; every other element aims at the foe's
            // centre point with no locked target.
            try { _aimAt = foe.GetCenterPoint(); _aimFoe = el == Lightning ? foe : null;
                _attackMult = el == Frost && Plugin.DrakeFrostShards.Value > 0 ? 1.2f : 1f;
                // The charge is reset to 0 and the source argument is null, so this shot ignores
                // whatever the rider was charging.
                _chargeUsed = 0f; Spawn(c, null, s, first); }
            finally { _aimAt = a; _aimFoe = f; _attackMult = m; _chargeUsed = ch; }
        }

        /// <summary>Erupts a spike at the foe's feet with half the charge.</summary>
        static void EruptAt(Character c, Character foe)
        {
            // _spikeFoe is not saved here: the finally block always clears it to null.
            Vector3 a = _aimAt; float m = _attackMult, ch = _chargeUsed;
            try
            {
                _aimAt = foe.transform.position; _spikeFoe = foe;
                _chargeUsed = 0.5f;
                // Half charge scales the multiplier halfway between 1 and the configured maximum;
                // with a maximum of 3 this gives 1 + 0.5 × 2 = 2.
                _attackMult = 1f + 0.5f * (Plugin.DrakeEarthChargeMax.Value - 1f);
                Erupt(c);
            }
            finally { _aimAt = a; _attackMult = m; _chargeUsed = ch; _spikeFoe = null; }
        }

        /// <summary>Saves the previous drake's cooldown and restores the new one's.</summary>
        static void SwitchDrake(Character now)
        {
            // dt is the outgoing drake's cooldown; the 1.5 s fallback is never used, because the
            // block below only runs when there is an outgoing drake.
            float dt = _timerOf != null ? CooldownOf(ElementOf(_timerOf)) : 1.5f;
            if (_timerOf != null)
            {
                float next = _nextShot;
                // A pending shot or an unfinished burst, or a stored time implausibly far ahead,
                // is replaced by one cooldown from now. With Time.time 100 and dt 3, a stored 200
                // exceeds 108, so 103 is kept.
                if (_pending != null || _burstLeft > 0 || next > Time.time + dt + 5f) next = Time.time + dt;   // mid-action: one cooldown from now
                // Waits are keyed by Unity instance ID, which is unique only among live objects in
                // this session.
                _waits[_timerOf.GetInstanceID()] = next;
                // Past 200 entries the whole map is dropped, so every remembered cooldown is lost
                // at once.
                if (_waits.Count > 200) _waits.Clear();
            }
            // Both calls receive null and false before the per-shot state is cleared, so no
            // pending shot or burst carries over to the new drake.
            Slow(null, false);
            Hurry(null, false);
            _pending = null; _burstLeft = 0; _queuedC = null; _saved = 0f;
            // A drake with no stored wait gets 0, so it can fire immediately.
            _nextShot = now != null && _waits.TryGetValue(now.GetInstanceID(), out float w) ? w : 0f;
            _timerOf = now; _cdEnd = -1f;
            _wasWaiting = false; _readyAt = -10f;
        }

        /// <summary>Display name of an element.</summary>
        internal static string ElementName(int el) => el switch
        {
            Fire => "Fire",
            Poison => "Poison",
            Earth => "Earth",
            Lightning => "Lightning",
            _ => "Frost",
        };

        /// <summary>Hatchling prefab for new drakes: the first entry of the mounts list, falling back to "Hatchling".</summary>
        internal static string BabyPrefab
        {
            // The first non-blank comma-separated entry wins: "A, B" gives "A", and " , " or an
            // empty setting falls back to "Hatchling".
            get { foreach (string s in (Plugin.DrakeMounts.Value ?? "").Split(',')) if (s.Trim().Length > 0) return s.Trim(); return "Hatchling"; }
        }

        /// <summary>Element from the ZDO; frost when unmarked or out of range.</summary>
        internal static int ElementOf(Character c)
        {
            ZNetView view = Leash.View(c);
            // A missing or invalid view reads as 0, which the range check below turns into Frost.
            int el = view != null && view.IsValid() ? view.GetZDO().GetInt(ElementKey, 0) : 0;
            return el < 1 || el > Lightning ? Frost : el;
        }

        /// <summary>Hatching from an egg: marks the baby with its element and birth time, rolls its glow and level, tames it and sets its home.</summary>
        internal static void MakeBaby(Character baby, ZNetView nv, int el, Vector3 home, ItemDrop.ItemData egg)
        {
            ZDO z = nv.GetZDO();
            z.Set(ElementKey, el);
            z.Set(BornKey, Breed.Now());
            // An egg without parent data counts as zero parents, zero stars and zero glow, and
            // these zeros then drive the glow chance and the level roll.
            if (!DrakeBreed.Parents(egg, out int parents, out int childStars, out int glow))
                parents = childStars = glow = 0;                   // egg without parent data
            if (UnityEngine.Random.value < DrakeBreed.GlowChance(glow))
                z.Set(GlowKey, 1);
            // The element, birth time, glow and halter keys are written to the ZDO before the
            // level, tame and home calls below.
            z.Set(Halter.Key, 1);
            int lvl = DrakeBreed.RollLevel(parents, childStars);
            if (DrakeBreed.Laid(egg)) Plugin.Debug($"[nest] hatched from laid egg: parents {parents}+{childStars} stars, {glow} glowing -> level {lvl}");
            // Level 1 is the default, so SetLevel is skipped for it.
            if (lvl > 1) baby.SetLevel(lvl);
            baby.SetTamed(true);
            Home.Set(baby, home);
            KeepSize(baby);
            baby.Land();
        }

        /// <summary>Growth 0..1: 0 at birth, 1 after DrakeGrowMinutes; 1 when no birth time is set.</summary>
        internal static float Grown(Character c)
        {
            ZNetView view = Leash.View(c);
            if (view == null || !view.IsValid()) return 1f;
            // A birth time of 0 or less means no birth time was recorded, so the creature counts
            // as fully grown.
            float born = view.GetZDO().GetFloat(BornKey, 0f);
            if (born <= 0f) return 1f;
            // The divisor is at least 60 s, so a grow setting of zero or less cannot divide by
            // zero. Example: with 30 minutes (1800 s) and a birth 900 s ago, growth is 0.5.
            return Mathf.Clamp01((Breed.Now() - born) / Mathf.Max(60f, Plugin.DrakeGrowMinutes.Value * 60f));
        }

        /// <summary>Minutes of growth left (0 once grown).</summary>
        internal static int MinutesToGrow(Character c) => Mathf.CeilToInt((1f - Grown(c)) * Plugin.DrakeGrowMinutes.Value);

        /// <summary>Adds the per-instance components: DrakeLook, DrakeGround and DrakeWalk.</summary>
        internal static void Attach(Character c)
        {
            // Each component is added only if it is missing, so repeated calls are harmless.
            if (!Is(c)) return;
            if (c.GetComponent<DrakeLook>() == null) c.gameObject.AddComponent<DrakeLook>();
            if (c.GetComponent<DrakeGround>() == null) c.gameObject.AddComponent<DrakeGround>();
            if (c.GetComponent<DrakeWalk>() == null) c.gameObject.AddComponent<DrakeWalk>();
        }

        /// <summary>
        /// Drops every cached palette and bumps PaletteVersion, so any code tracking that counter
        /// sees a new value after a colour setting changes.
        /// </summary>
        internal static void ColorsChanged()
        {
            Palettes.Clear();   // resolved per element, re-read on next use
            PaletteVersion++;
        }

        /// <summary>Colour scheme from the per-element text of <paramref name="el"/> (scales/wings/horns/eyes/glow);
        /// unknown elements read as element 1</summary>
        internal static Palette PaletteOf(int el)
        {
            // Out-of-range elements fall back to Frost before the cache lookup, so they share
            // Frost's cached entry.
            if (el < Frost || el > Lightning) el = Frost;
            if (Palettes.TryGetValue(el, out Palette p)) return p;
            p = new Palette();
            var elements = Plugin.DrakeColors;
            // Settings are indexed by el − 1; a missing settings array or entry leaves the palette
            // empty.
            string text = elements != null && elements[el - 1] != null ? elements[el - 1].Value : "";
            // The text format is comma-separated key:colour pairs. A part with no colon or with
            // more than one colon is skipped, and a repeated key lets the later value win.
            foreach (string part in (text ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) continue;
                string key = kv[0].Trim().ToLowerInvariant();
                // An unparsable colour becomes null, which clears scales, wings, horns or eyes.
                // Glow instead keeps its existing value, as shown below.
                Color? color = ColorUtility.TryParseHtmlString(kv[1].Trim(), out Color parsed) ? parsed : (Color?)null;
                switch (key)
                {
                    case "scales": p.Scales = color; break;
                    case "wings": p.Wings = color; break;
                    case "horns": p.Horns = color; break;
                    case "eyes": p.Eyes = color; break;
                    case "glow": if (color.HasValue) p.Glow = color.Value; break;
                }
            }
            // The result is cached until ColorsChanged clears it.
            Palettes[el] = p;
            return p;
        }

        /// <summary>Attack preview while aiming from a ridden drake, plus the aiming zoom for frost and fire.</summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        static void Preview(GameCamera __instance)
        {
            // _markUsed counts the markers drawn this frame; the loop at the end disables every
            // pooled marker past that count.
            _markUsed = 0;
            Character c = Mount.RiddenCharacter();
            Player pl = Player.m_localPlayer;
            bool on = Plugin.Enabled.Value && c != null && pl != null && Aiming && Is(c) && !c.IsDead();
            int el = on ? ElementOf(c) : 0;
            // The zoom factor moves toward AimZoom at 0.8 per second while aiming frost or fire,
            // and back toward 1 otherwise; a gap of 0.4 closes in 0.5 s.
            _zoom = Mathf.MoveTowards(_zoom, on && (el == Frost || el == Fire) ? AimZoom : 1f, Time.deltaTime * 0.8f);
            // The field of view is only overridden below 0.999, so at rest the camera keeps
            // whatever LateUpdate set.
            if (_zoom < 0.999f) Zoom(__instance, _zoom);
            if (on && Plugin.DrakeAttackPreview.Value)
            {
                try { Draw(c, pl, el); }
                catch (Exception ex)
                {
                    // Preview exceptions are logged at most once every 10 s, so a failure that
                    // repeats every frame does not flood the log.
                    if (Time.time - _previewErrorAt > 10f)
                    {
                        _previewErrorAt = Time.time;
                        Plugin.Log.LogWarning($"Attack preview: {ex}");
                    }
                }
            }
            for (int i = _markUsed; i < _marks.Count; i++)   // hide the marks not used this frame
                if (_marks[i] != null && _marks[i].enabled) _marks[i].enabled = false;
        }

        /// <summary>Scales the field of view of the main and sky cameras by <paramref name="k"/>.</summary>
        static void Zoom(GameCamera gc, float k)
        {
            // Scales gc.m_fov rather than the camera's current field of view, so applying the
            // factor every frame does not compound.
            float baseFov = gc.m_fov * k;
            // CamMain and CamSky are reflected accessors; if either is missing, that camera is
            // left alone.
            Camera main = CamMain != null ? CamMain.GetValue(gc) as Camera : null;
            Camera sky = CamSky != null ? CamSky.GetValue(gc) as Camera : null;
            if (main != null) main.fieldOfView = baseFov;
            if (sky != null) sky.fieldOfView = baseFov;
        }

        /// <summary>Draws the preview for the element's attack.</summary>
        static void Draw(Character c, Player rider, int el)
        {
            Shot s = ShotOf(el);
            if (s == null || s.Prefab == null) return;
            Vector3 aim = AimPoint(c, rider);
            // Lightning, earth and poison each draw their own shapes. Only the remaining elements
            // reach FoeFor, and beam elements skip the foe marker entirely.
            if (el == Lightning) { DrawLightning(c, aim, s); return; }
            if (el == Earth) { DrawSpike(c, aim); return; }
            if (el == Poison) { DrawSpray(c, aim, s); return; }
            Character foe = UsesBeam(el) ? null : FoeFor(c, aim, el, s);
            if (foe != null) MarkFoe(foe);
        }

        /// <summary>The foe under the aim within the element's reach; none for the other elements.</summary>
        static Character FoeFor(Character c, Vector3 aim, int el, Shot s)
        {
            // Lightning searches 5 m beyond its strike range, so a foe slightly out of reach is
            // still marked; DrawLightning then clamps the strike point.
            if (el == Lightning) return AimFoe(c, aim, Plugin.DrakeLightningRange.Value + 5f, 7f, 4f);
            if (el == Earth) return AimFoe(c, aim, 65f, 7f, 4f);
            if ((el == Frost || el == Fire) && s != null) return AimFoe(c, aim, Reach(s, el), 5f, 3f);
            return null;
        }

        /// <summary>The shot's reach: speed times lifetime, clamped to 20..150 m.</summary>
        static float Reach(Shot s, int el)
        {
            Projectile fly = s.Prefab != null ? s.Prefab.GetComponent<Projectile>() : null;
            // The lifetime falls back to 4 s when there is no projectile or no positive ttl.
            // Example: a speed of 40 × 4 s = 160, which is clamped to 150 m.
            float ttl = fly != null && fly.m_ttl > 0f ? fly.m_ttl : 4f;
            return Mathf.Clamp(ShotSpeed(s.Attack, el) * ttl, 20f, 150f);
        }

        /// <summary>Aims ahead of a moving foe: flight time from distance and speed, re-aimed twice, lead capped at 2 s.</summary>
        static Vector3 Lead(Vector3 from, Character foe, float speed)
        {
            Vector3 v = foe.GetVelocity();
            Vector3 at = foe.GetCenterPoint();
            // Two passes refine the lead point. Example: a foe 30 m away and a speed of 30 give t
            // = 1 s; at 5 m/s the point moves 5 m, and the second pass re-times the flight to that
            // moved point.
            for (int i = 0; i < 2; i++)
            {
                // The speed floor of 5 keeps slow or zero speeds from producing huge flight times;
                // the lead itself is capped at 2 s.
                float t = Vector3.Distance(from, at) / Mathf.Max(5f, speed);
                at = foe.GetCenterPoint() + v * Mathf.Min(t, 2f);
            }
            return at;
        }

        /// <summary>Red marker on a foe: a circle at its feet and a bobbing arrow above its head, sized by the foe.</summary>
        static void MarkFoe(Character foe)
        {
            Vector3 at;
            // If no ground is found within 1 m above and 4 m below the feet, the circle is drawn
            // at the feet lifted by Lift.
            if (!Ground(foe.transform.position, 1f, 4f, out at)) at = foe.transform.position + Vector3.up * Lift;
            Circle(at, foe.GetRadius() + 0.35f, false);
            Transform view = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (view == null) return;
            // The arrow size is half the foe's radius, clamped to 0.25–0.8: a radius of 0.4 gives
            // 0.25, a radius of 1 gives 0.5.
            float size = Mathf.Clamp(foe.GetRadius() * 0.5f, 0.25f, 0.8f);
            // The arrow bobs 0.08 m up and down at 4 radians per second above the top point.
            Vector3 head = foe.GetTopPoint() + Vector3.up * (DiveRate + size + 0.08f * Mathf.Sin(Time.time * 4f));
            Vector3 umbrella = view.right;   // arrow parallel to the screen
            _pts.Clear();
            // The three points form a downward V with its tip at head, built along the camera's
            // right vector so it always faces the screen.
            _pts.Add(head + (Vector3.up - umbrella) * size);
            _pts.Add(head);
            _pts.Add(head + (Vector3.up + umbrella) * size);
            Paint(_pts, false, false, false, 0.07f);
        }

        /// <summary>Lightning spot within range, with its damage ring and, when different, its push ring.</summary>
        static void DrawLightning(Character c, Vector3 aim, Shot s)
        {
            Vector3 hand = c.GetHeadPoint();
            float range = Plugin.DrakeLightningRange.Value;
            Character foe = FoeFor(c, aim, Lightning, s);
            Vector3 point = aim;
            // A foe within range is struck at its feet; otherwise the line runs to its centre
            // point, and the clamp below shortens it.
            if (foe != null) point = Vector3.Distance(hand, foe.transform.position) <= range ? foe.transform.position : foe.GetCenterPoint();
            if (Vector3.Distance(hand, point) > range)                               // clamp to the strike's own range
            {
                point = hand + (point - hand).normalized * range;
                // A clamped point is dropped onto the terrain height, but never below the water
                // level.
                if (ZoneSystem.instance != null) point.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(point), ZoneSystem.instance.m_waterLevel);
            }
            Areas(s, out float dmg, out float push);
            Vector3 head;
            if (!Ground(point, 2f, 30f, out head)) head = point + Vector3.up * Lift;
            Circle(head, dmg, false);
            // The push ring is drawn only when the two radii differ by more than 0.3 m, so
            // near-equal radii show a single ring.
            if (push > 0f && Mathf.Abs(push - dmg) > 0.3f) Circle(head, push, true);
            if (foe != null) MarkFoe(foe);
        }

        /// <summary>Damage and push radii of a lightning strike, measured once from the prefabs (4 m damage when nothing is found).</summary>
        static void Areas(Shot s, out float dmg, out float push)
        {
            // A negative _dmgR means the radii have not been measured yet; once set, they stay for
            // the session even if the prefabs change.
            if (_dmgR < 0f)
            {
                _dmgR = 0f; _pushR = 0f;
                List<string> log = new List<string>();
                GameObject strike = Prefab("lightningAOE") ?? Strike();
                // The strike prefab is skipped when it is the shot's own prefab, so that prefab is
                // not measured twice.
                if (strike != null && strike != s.Prefab) AddAreas(strike, true, 0f, log);
                if (s.Prefab != null) AddAreas(s.Prefab, false, s.Item != null ? s.Item.m_shared.m_attackForce : 0f, log);
                // If nothing dealt damage, the damage radius falls back to 4 m; the push radius
                // may stay 0, which hides its ring.
                if (_dmgR <= 0f) _dmgR = 4f;
                Plugin.Debug("[preview] lightning areas: " + string.Join("; ", log.ToArray()) + " -> damage " + _dmgR.ToString("0.0") + " m, push " + _pushR.ToString("0.0") + " m");
            }
            dmg = _dmgR; push = _pushR;
        }

        /// <summary>Measures a prefab's Aoe components and its projectile area into the damage and push radii.</summary>
        static void AddAreas(GameObject g, bool strike, float hitPush, List<string> log)
        {
            foreach (Aoe a in g.GetComponentsInChildren<Aoe>(true))
            {
                if (a == null) continue;
                // An Aoe that uses the attack's settings, or the strike's root Aoe, counts as
                // dealing the attack's damage. Its push comes from hitPush, except on the strike,
                // where it is 0.
                bool net = a.m_useAttackSettings || (strike && a.gameObject == g);
                float forces = net ? (strike ? 0f : hitPush) : a.m_attackForce;
                bool pushes = forces > 0f || a.m_knockBackForce > 0f || a.m_launchForceMinMax.y > 0f;
                bool deals = net || a.m_damage.GetTotalDamage() > 0f;
                // Radii only ever grow: the largest damaging area and the largest pushing area
                // across all components win.
                if (deals) _dmgR = Mathf.Max(_dmgR, a.m_radius);
                if (pushes) _pushR = Mathf.Max(_pushR, a.m_radius);
                log.Add($"{g.name}/{a.name} r {a.m_radius.ToString("0.0")}{(deals ? " damage" : "")}{(pushes ? $" push (force {forces.ToString("0")}, knockback {a.m_knockBackForce.ToString("0")}, launch {a.m_launchForceMinMax.y.ToString("0")})" : "")}");
            }
            Projectile strikeFly = g.GetComponent<Projectile>();
            if (strikeFly != null && strikeFly.m_aoe > 0f)
            {
                _dmgR = Mathf.Max(_dmgR, strikeFly.m_aoe);
                // The projectile's own area counts as push only when the shot's item has an attack
                // force.
                if (hitPush > 0f) _pushR = Mathf.Max(_pushR, strikeFly.m_aoe);
                log.Add($"{g.name} projectile area r {strikeFly.m_aoe.ToString("0.0")}");
            }
        }

        /// <summary>Width of the rock shot, measured once from its meshes and ray radius, at most 4 m.</summary>
        static float RockWidth(Shot s)
        {
            // Measured once per session; any positive cached value is returned as is.
            if (_rockWidth > 0f) return _rockWidth;
            float width = 0f;
            foreach (MeshFilter mf in s.Prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                // Bounds are scaled by world scale, and the wider of x and z is used, so the
                // rock's height is ignored.
                Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                width = Mathf.Max(width, Mathf.Max(size.x, size.z));
            }
            Projectile fly = s.Prefab.GetComponent<Projectile>();
            if (fly != null) width = Mathf.Max(width, fly.m_rayRadius * 2f);
            // A result under 0.1 m falls back to 1 m, and the final value is capped at 4 m.
            if (width < 0.1f) width = 1f;
            _rockWidth = Mathf.Min(width, 4f);
            Plugin.Debug("[preview] rock width " + _rockWidth.ToString("0.00") + " m (ray radius " + (fly != null ? fly.m_rayRadius.ToString("0.00") : "?") + ", ttl " + (fly != null ? fly.m_ttl.ToString("0.0") : "?") + ")");
            return _rockWidth;
        }

        /// <summary>Lobbed rock: its flight strip, rings at the landing and, with rolling on, the 15 m roll over terrain.</summary>
        static void DrawRock(Character c, Vector3 aim, Shot s)
        {
            float u = ChargeNow();
            float speed = ShotSpeedAt(s.Attack, Earth, u);
            float grav = EarthGravityAt(s, u);
            Vector3 hand = c.GetHeadPoint();
            Vector3 dir = Lob(hand, aim, speed, grav);
            // Charge widens the strip and the hit radius: at u = 1, both are 1.8 times their base
            // values.
            float grow = 1f + u * 0.8f;
            float width = RockWidth(s) * grow;
            Projectile fly = s.Prefab.GetComponent<Projectile>();
            float radius = (fly != null ? fly.m_rayRadius : 0.3f) * grow;
            float ttl = fly != null && fly.m_ttl > 0f ? fly.m_ttl : 10f;
            // The flight starts 1.2 m out along the aim direction, scaled up for drakes larger
            // than scale 1.
            Vector3 from = hand + dir * 1.2f * Mathf.Max(1f, c.transform.localScale.x);
            bool landed = Fly(from, dir * speed, grav, ttl, radius, _path, out _, out Vector3 endVel, out RaycastHit hit);
            Stripes(_path, width, false);
            if (!landed) return;
            Vector3 mark = hit.point + hit.normal * Lift;
            // Two rings mark the landing: half the width, and that half-width times DiveRate.
            Ring(mark, hit.normal, width * 0.5f);
            Ring(mark, hit.normal, width * 0.5f * DiveRate);
            bool onTerrain = hit.collider != null && hit.collider.GetComponentInParent<Heightmap>() != null;
            Vector3 roll = new Vector3(endVel.x, 0f, endVel.z);
            // The roll is drawn only on terrain, with rolling enabled, and only if the landing
            // velocity has a horizontal part.
            if (Plugin.DrakeEarthRoll.Value && onTerrain && roll.sqrMagnitude > 0.01f)
            {
                _path.Clear();
                roll.Normalize();
                // The roll is drawn as 21 points, 0.75 m apart over 15 m, raised 0.5 m so that
                // Stripes can snap them down onto the slope.
                for (float d = 0f; d <= 15f; d += 0.75f) _path.Add(hit.point + roll * d + Vector3.up * 0.5f);
                Stripes(_path, width, true);
            }
        }

        /// <summary>Ground strip under a path: points about every 0.6 m snapped to the ground, drawn as two side lines
        /// <paramref name="width"/> apart.</summary>
        static void Stripes(List<Vector3> path, float width, bool dashed)
        {
            if (path.Count < 2) return;
            List<Vector3> kept = new List<Vector3>();
            Vector3 prev = path[0];
            float runned = 0f;
            // Distance is measured horizontally; a point is kept after each 0.6 m, and the first
            // and last points are always tried. Points with no ground beneath them are dropped.
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 to = path[i] - prev;
                to.y = 0f;
                runned += to.magnitude;
                if (i == 0 || runned >= 0.6f || i == path.Count - 1)
                {
                    runned = 0f;
                    if (Ground(path[i], 0.5f, 300f, out Vector3 grip)) kept.Add(grip);
                }
                prev = path[i];
            }
            if (kept.Count < 2) return;
            // Each side line sits half the width from the centre, with a minimum half-width of
            // 0.15 m.
            float half = Mathf.Max(0.15f, width * 0.5f);
            for (int side = -1; side <= 1; side += 2)
            {
                _pts.Clear();
                for (int i = 0; i < kept.Count; i++)
                {
                    Vector3 before = kept[Mathf.Max(0, i - 1)];
                    Vector3 next = kept[Mathf.Min(kept.Count - 1, i + 1)];
                    // The direction at each point is taken from its two neighbours, or from itself
                    // at the ends, so corners get an averaged side offset.
                    Vector3 along = next - before; along.y = 0f;
                    if (along.sqrMagnitude < 0.0001f) continue;                                                              // doubled point: no side point for it
                    // Crossing up with the path direction gives the horizontal perpendicular; side
                    // −1 and side +1 produce the two lines.
                    Vector3 slot = Vector3.Cross(Vector3.up, along.normalized) * (half * side);
                    Vector3 off = kept[i] + slot;
                    _pts.Add(Ground(off, 2f, 4f, out Vector3 offGrip) ? offGrip : off);
                }
                Paint(_pts, false, dashed, true, MarkWidth);
            }
        }

        /// <summary>Poison spray area: six shots across the spread at two elevations, their landings joined into one closed strip.</summary>
        static void DrawSpray(Character c, Vector3 aim, Shot s)
        {
            Vector3 hand = c.GetHeadPoint();
            Vector3 forward = (aim - hand).normalized;
            if (forward.sqrMagnitude < 0.01f) return;
            Quaternion basis = Quaternion.LookRotation(forward);
            Vector3 from = hand + forward * 1.2f * Mathf.Max(1f, c.transform.localScale.x);     // the shots' own muzzle offset
            float dart = ShotSpeedAt(s.Attack, Poison, 0f);
            Projectile fly = s.Prefab.GetComponent<Projectile>();
            float grav = fly != null ? fly.m_gravity : 0f;
            float lifetime = (fly != null && fly.m_ttl > 0f ? fly.m_ttl : 4f) * PoisonReach;
            _near.Clear(); _far.Clear();
            // Six shots sweep from −7° to +7° in steps of 2.8°. The +7° pitch tilts down for the
            // near edge, and −7° tilts up for the far edge.
            for (int k = 0; k <= 5; k++)
            {
                float sweep = Mathf.Lerp(-7f, 7f, k / 5f);
                // The near edge needs every low shot to land; if any misses, nothing is drawn this
                // frame.
                if (!Fly(from, basis * (Quaternion.Euler(7f, sweep, 0f) * Vector3.forward) * dart, grav, lifetime, 0f, null, out _, out _, out RaycastHit hit)) return;
                _near.Add(hit.point + hit.normal * Lift);
                Vector3 push;
                if (Fly(from, basis * (Quaternion.Euler(-7f, sweep, 0f) * Vector3.forward) * dart, grav, lifetime, 0f, null, out Vector3 end, out _, out hit)) push = hit.point + hit.normal * Lift;
                else if (!Ground(end, 0.5f, 300f, out push)) return;
                _far.Add(push);
            }
            _pts.Clear();
            _pts.AddRange(_near);
            // Six near points plus six far points in reverse make a 12-point outline.
            for (int i = _far.Count - 1; i >= 0; i--) _pts.Add(_far[i]);   // near ring out, far ring back: one closed strip
            Paint(_pts, true, false, true, MarkWidth);
        }

        /// <summary>Widens a spray projectile: longer life, wider ray, an area that spares buildings.</summary>
        static void Wider(Projectile fly)
        {
            // Changes the projectile in place. DrawSpray multiplies the prefab's lifetime by the
            // same PoisonReach factor, so the preview matches the widened shot.
            fly.m_ttl *= PoisonReach;
            // The ray radius becomes at least 0.2 × 1.5 = 0.3 m.
            fly.m_rayRadius = Mathf.Max(fly.m_rayRadius, 0.2f) * 1.5f;
            fly.m_aoe = Mathf.Max(fly.m_aoe, 1.5f);
            fly.m_aoeSkipWearNTear = true;
        }

        /// <summary>Simulates a flight in 0.05 s steps until it hits the ground layers or the water, or its lifetime ends;
        /// optionally records the path.</summary>
        static bool Fly(Vector3 pos, Vector3 vel, float gravity, float ttl, float radius, List<Vector3> path, out Vector3 end, out Vector3 endVel, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (path != null)
            {
                path.Clear();
                path.Add(pos);
            }
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
            // Simple Euler steps: gravity is applied before each move. A 4 s lifetime gives 80
            // steps.
            for (float t = 0f; t < ttl; t += 0.05f)
            {
                vel += Vector3.down * (gravity * 0.05f);
                Vector3 step = vel * 0.05f;
                float len = step.magnitude;
                if (len > 0.0001f)
                {
                    // A radius above 0.01 sweeps a sphere; otherwise a thin ray is cast. Both
                    // ignore triggers.
                    bool hitting = radius > 0.01f
                        ? Physics.SphereCast(pos, radius, step / len, out hit, len, GroundMask(), QueryTriggerInteraction.Ignore)
                        : Physics.Raycast(pos, step / len, out hit, len, GroundMask(), QueryTriggerInteraction.Ignore);
                    if (hitting)
                    {
                        end = hit.point;
                        endVel = vel;
                        if (path != null) path.Add(hit.point);
                        return true;
                    }
                }
                pos += step;
                if (pos.y < water)
                {
                    // A water landing builds a hit with only its point and an up normal; its
                    // collider stays null, so DrawRock treats it as not terrain.
                    hit.point = new Vector3(pos.x, water, pos.z);
                    hit.normal = Vector3.up;
                    end = hit.point;
                    endVel = vel;
                    if (path != null) path.Add(hit.point);
                    return true;
                }
                if (path != null) path.Add(pos);
            }
            // When the lifetime runs out, end is the last position reached and hit stays default.
            end = pos;
            endVel = vel;
            return false;
        }

        /// <summary>
        /// The mask is built once; 0 serves as the not-yet-built marker, so a mask matching no
        /// layers would be rebuilt on every call.
        /// </summary>
        static int GroundMask()
        {
            if (_groundMask == 0) _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            return _groundMask;
        }

        /// <summary>Ground point under <paramref name="p"/>, lifted slightly and never below the water surface.</summary>
        static bool Ground(Vector3 p, float above, float depth, out Vector3 at)
        {
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
            // The ray starts above the point and reaches depth below it, so slightly buried points
            // still find their surface.
            if (Physics.Raycast(p + Vector3.up * above, Vector3.down, out RaycastHit hit, above + depth, GroundMask(), QueryTriggerInteraction.Ignore))
            {
                at = hit.point + hit.normal * Lift;
                if (at.y < water) at.y = water + Lift;
                return true;
            }
            // With no hit, a point whose search reaches below the water level snaps to the water
            // surface.
            if (p.y - depth < water)
            {
                at = new Vector3(p.x, water + Lift, p.z);
                return true;
            }
            // On failure the point comes back unchanged with false, and callers choose their own
            // fallback.
            at = p;
            return false;
        }

        /// <summary>Earth spike at the aim or the foe's feet: its area and core rings where it rises.</summary>
        static void DrawSpike(Character c, Vector3 aim)
        {
            float u = ChargeNow();
            Vector3 head, base_;
            Character foe = FoeFor(c, aim, Earth, null);
            if (foe != null)
            {
                // A foe under the aim overrides the aim point with its feet, matching EruptAt.
                aim = foe.transform.position;
                MarkFoe(foe);
            }
            // Nothing is drawn when SpikeSpot finds no place for the spike.
            if (!SpikeSpot(c, aim, out head, out base_)) return;
            Vector3 at = head + Vector3.up * Lift;
            Circle(at, SpikeArea(u), false);
            Circle(at, SpikeCore(u), false);
        }

        /// <summary>Circle with its points snapped to the terrain</summary>
        static void Circle(Vector3 center, float r, bool dashed)
        {
            if (r < 0.05f) return;
            // Roughly 10 points per metre, kept between 24 and 72: r = 1 gives 24, r = 5 gives 50,
            // r = 10 gives 72.
            int n = Mathf.Clamp(Mathf.RoundToInt(r * 10f), 24, 72);
            _pts.Clear();
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                Vector3 want = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                // A point with no ground beneath it keeps the centre's height.
                _pts.Add(Ground(want, 3f, 6f, out Vector3 grip) ? grip : new Vector3(want.x, center.y, want.z));
            }
            Paint(_pts, true, dashed, true, MarkWidth);
        }

        /// <summary>Ring in the plane of the hit surface (walls included); on level ground a flat circle</summary>
        static void Ring(Vector3 center, Vector3 normal, float r)
        {
            // Normals with y above 0.7 (slopes under about 45°) fall back to a ground-snapped
            // circle.
            if (normal.y > 0.7f) { Circle(center, r, false); return; }
            // along is horizontal and lies in the surface; across completes the in-plane basis.
            // The fallback only matters for normals pointing almost straight up or down.
            Vector3 along = Vector3.Cross(normal, Vector3.up).normalized;
            if (along.sqrMagnitude < 0.01f) along = Vector3.right;
            Vector3 across = Vector3.Cross(normal, along);
            _pts.Clear();
            const int n = 32;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                // These 32 points lie exactly in the surface plane and are not snapped to the
                // ground.
                _pts.Add(center + (along * Mathf.Cos(a) + across * Mathf.Sin(a)) * r);
            }
            Paint(_pts, true, false, false, MarkWidth);
        }
    }
}
