/*
 * Lets a configured creature serve as a flying mount for the local rider. Is checks the creature
 * against the configured name list. OnRide restores the saved flight time and sets the drake
 * walking or flying. Drive runs each frame, turning input into movement while it drains or refills
 * that time. OnGetOff saves the time and puts back the speeds recorded at mount. Flight time lives
 * in static fields for the one ridden drake and is mirrored to its ZDO with a millisecond
 * timestamp, so time spent away refills it on the next mount. OnRide must run before Drive and
 * OnGetOff.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Uses the drake as a mount (Mount.Kind reports it as a "Drake") and
    // makes that mount fly: on foot it walks (takes off on a jump), in the
    // air Jump climbs and Crouch comes down. The flight bar drains in the
    // air and refills while the drake walks, over time or when it is fed.
    [HarmonyPatch]
    internal static partial class Drake
    {
        /// <summary>
        /// In OnGetOff, a drake still flying below this height over land is set down rather than
        /// left hovering.
        /// </summary>
        private const float LowAltitude = 3f;
        private const float ClimbShare = 0.70f; // climb rate is this share of the full rate
        /// <summary>
        /// Acceleration used only while walking; once airborne, Drive puts the creature's own
        /// acceleration back from _acc0.
        /// </summary>
        private const float FootAccel = 100f;
        /// <summary>
        /// While SeaCourage reports diving, Drive replaces the rider's vertical input with this
        /// value, which is then scaled by ClimbShare: 0.45 × 0.70 = 0.315 downward.
        /// </summary>
        private const float DiveRate = 0.45f;
        internal const float DeepWater = 1.2f;  // m of water: deeper counts as open sea
        private const float LandAt = 1.2f;      // terrain-relative height at which it lands
        internal const float StarDamage = 0.25f;
        internal const float StarSpeed = 0.10f;
        internal const float StarFlight = 5f;
        private const float SlimRadius = 0.72f; // body collider width/depth
        private const float SlimHeight = 0.85f; // body collider height
        /// <summary>
        /// Both Max (one extra section per star) and DrawBar (one drawn segment per this many
        /// seconds) use this value, so the bar's segments line up with star sections.
        /// </summary>
        private const float SectionSeconds = 5f;  // seconds per bar section
        /// <summary>
        /// Sideways share of walking input, applied after normalising, so strafing on foot runs at
        /// 70% of forward speed.
        /// </summary>
        private const float SideShare = 0.70f;
        private const float IdleShare = 0.25f;
        private const float BurstSlow = 0.5f;
        private const float HurryBy = 1.7f;
        private const float MoveShare = 0.5f;
        private const float AimHelpDegrees = 7f;
        private const float AimHelpNear = 4f;
        internal const float BeamSeconds = 1f;
        /// <summary>
        /// In OnRide this is also the share of Max below which a newly mounted drake starts tired;
        /// for example, with Max 30 it starts tired under 9 seconds of air.
        /// </summary>
        internal const float AimWeight = 0.3f;
        internal const float BeamReach = 70f;
        internal const float FrostMult = 1.1f;
        private const float BeamTick = 0.1f;
        private const float BeamRadius = 0.35f;
        private const float BeamWidth = 0.55f;
        private const float BeamSendHz = 15f;
        private const float BeamShake = 0.35f;
        private const string BeamRpc = "Evremex_FrostBeam";
        private const string HitName = "Evremex_Hit";
        private const float DefendSpikeCharge = 0.5f;
        internal const int Frost = 1;
        internal const int Fire = 2;
        internal const int Poison = 3;
        internal const int Earth = 4;
        internal const int Lightning = 5;
        /// <summary>
        /// KeepSize lerps a tamed drake's scale from this share of DrakeSize up to the full
        /// DrakeSize as it grows.
        /// </summary>
        private const float BabyShare = 0.4f;
        private const float HaloWidth = 3.2f;
        private const float MarkWidth = 0.09f;
        private const float Lift = 0.06f;
        private const float AssistDegrees = 5f;
        private const float AssistNear = 3f;
        private const float AimZoom = 0.86f;
        private const float PoisonSpread = 7f;
        private const float PoisonReach = 1.6f;
        private const float PoisonWide = 1.5f;
        private const float PoisonArea = 1.5f;
        private const float RollDecel = 2f;

        private const float RollMin = 7f;
        private const float RollMax = 22f;
        private const float RollSeconds = 6f;
        private const float RollDistance = 15f;
        private const float ShardSeek = 18f;
        internal const float ShardsShare = 0.5f;
        internal const float SpikeSeconds = 1.5f;
        internal const float SpikeReach = 60f;
        private const float SpikeAreaPerSize = 2.6f;
        private const float SpikeCorePerSize = 1.1f;
        private const float PushCentre = 420f;
        private const float PushEdge = 45f;
        private const string SpikeRpc = "Evremex_StoneSpike";
        internal static Character _spikeFoe;

        private static float _air;     // seconds of flight left
        private static bool _tired;    // out of air: grounded until it rests
        /// <summary>
        /// True while walking; Drive returns early from the walking branch, so this decides which
        /// half of Drive runs each frame.
        /// </summary>
        private static bool _onFoot;

        /// <summary>
        /// Over-sea result from the previous frame, so the sea message is said only when the drake
        /// crosses the shoreline.
        /// </summary>
        private static bool _wasSea;
        private static int _stars;           // drake stars at mount
        private static Character _speedOf;   // the mounted instance
        /// <summary>
        /// Time.time after which Drive writes the air to the ZDO again, every 2 seconds while
        /// riding.
        /// </summary>
        private static float _nextSave;
        private static float _nextSay;       // rate-limits the mount's messages to the player
        private static GameObject _bar; private static GuiBar[] _fills;
        private static Texture2D _px;        // 1x1 white
        private static GameObject _strike;
        private static bool _strikeLooked;
        private static float _nextShot;

        private static Character _aimFoe;
        private static float _shotCharge;
        private static float _chargeUsed;
        internal static bool Aiming;
        private static Vector3 _aimAt;
        private static GUIStyle _maxStyle;
        private static Character _pending;
        private static Player _pendingRider;
        private static float _startedAt;
        private static bool _launched;
        private static float _safeUntil;
        private static int _burstLeft;
        private static float _burstNext;
        private static float _burstEnd;
        private static Animator _slowed;
        private static float _slowedSpeed;
        private static Character _queuedC;
        private static Player _queuedRider;
        private static float _queuedAt;
        private static float _attackUntil;
        private static MethodInfo _isAlly;
        private static bool _allyLooked;
        private static Animator _hurried;
        private static float _hurriedSpeed;
        private static float _saved;
        private static BeamView _mine;
        private static Character _beamOwner;
        private static Player _beamRider;
        private static float _beamUntil;
        private static float _beamNextTick;
        private static float _beamNextSend;
        private static Character _beamFoe;
        private static float _beamOnFoe;
        private static int _beamMask;
        private static Material _glowMat;
        private static Material _coreMat;
        private static bool _effectsLogged;
        private static bool _passed;
        private static ZRoutedRpc _spikeRpcOn;
        private static ZRoutedRpc _beamRpcOn;
        private static bool _colRead;
        private static bool _colBody;
        private static float _bodyR, _bodyH;
        private static float _bodyUp;
        private static float _bodyFwd;
        private static bool _wasWaiting;
        private static bool _blizzardWaiting;
        private static bool _blizzardIconTried;
        private static Sprite _blizzardIcon;
        private static Character _timerOf;
        internal static int PaletteVersion;
        private static int _markUsed;
        private static Material _solid;
        private static Material _dashed;
        private static Material _haloSolid;
        private static Material _haloDashed;
        private static Transform _markRoot;
        private static int _groundMask;
        private static float _pushR;

        internal static bool Is(Character c)
        {
            // A missing config entry means nothing counts as a drake.
            if (c == null || Plugin.DrakeMounts == null)
            {
                return false;
            }
            // The kind is compared with each comma-separated entry of DrakeMounts, trimmed and
            // ignoring case, so a value of "x, Drake " matches a kind of "drake"; a null value is
            // treated as empty.
            string kind = Mount.Kind(c.gameObject);
            foreach (string name in (Plugin.DrakeMounts.Value ?? "").Split(','))
            {
                if (string.Equals(name.Trim(), kind, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Flight time: the configured base plus one section per drake star.
        private static float Max { get { return Mathf.Max(1f, Plugin.DrakeFlightSeconds.Value) + SectionSeconds * _stars; } }
        /// <summary>
        /// Stars are level minus one, clamped to 0..2: level 1 gives 0, level 3 gives 2, and any
        /// higher level still gives 2.
        /// </summary>
        internal static int Stars(Character c)
        {
            return c == null ? 0 : Mathf.Clamp(c.GetLevel() - 1, 0, 2);
        }

        // Hits harder per star the drake has: 25% per star.
        internal static float DamageOf(Character c)
        {
            // For example, 2 stars give 1 + 0.25 × 2 = 1.5.
            return 1f + StarDamage * Stars(c);
        }

        // Moves faster per star: 10% a star.
        private static float SpeedOf(Character c)
        {
            // For example, 2 stars give 1.2, which Drive multiplies into the walking and flying
            // speeds.
            return 1f + StarSpeed * Stars(c);
        }

        // Per-instance size: small when tamed and young, full size once
        // grown; wild ones stay full size.
        internal static void KeepSize(Character c)
        {
            if (!Is(c))
            {
                return;
            }
            // Lerp clamps Grown's result to 0..1; for example, DrakeSize 1 at Grown 0.5 gives 0.7.
            // With the mod disabled, or for an untamed drake, the scale is 1.
            float want = c.IsTamed()
                ? (Plugin.Enabled.Value ? Plugin.DrakeSize.Value * Mathf.Lerp(BabyShare, 1f, Grown(c)) : 1f)
                : 1f;
            // The transform is written only when the scale is off by more than 0.001, so calling
            // this repeatedly doesn't reset the scale each time.
            if (Mathf.Abs(c.transform.localScale.x - want) > 0.001f)
            {
                c.transform.localScale = Vector3.one * want;
            }
            if (c.IsTamed())
            {
                Shape(c);
            }
            // Tamed drakes get an empty alerted effect list.
            BaseAI ai = c.IsTamed() ? c.GetBaseAI() : null;
            // Replaced only while the list still holds prefabs, so a drake that was already
            // cleared doesn't get a fresh list on every call.
            if (ai != null && ai.m_alertedEffects != null
                && ai.m_alertedEffects.m_effectPrefabs != null
                && ai.m_alertedEffects.m_effectPrefabs.Length > 0)
            {
                ai.m_alertedEffects = new EffectList();
            }
        }

        // Thinner, a little shorter body collider, its bottom kept in place;
        // once per collider.
        private static void Slim(Character c)
        {
            CapsuleCollider col = c.GetCollider();
            // _slimmed holds collider instance IDs; Add returns false for one already done, so
            // repeated calls don't shrink the same collider again.
            if (col == null || !_slimmed.Add(col.GetInstanceID()))
            {
                return;
            }
            // The bottom is taken before resizing so the centre can be moved to keep it; for
            // example, centre 1 and height 2 give bottom 0, then height 1.7 and centre 0.85.
            float bottom = col.center.y - col.height / 2f;
            col.radius = col.radius * SlimRadius;
            // The height never drops below the new diameter, which a capsule needs to keep its
            // shape.
            col.height = Mathf.Max(col.height * SlimHeight, col.radius * 2f);
            Vector3 ctr = col.center;
            ctr.y = bottom + col.height / 2f;
            col.center = ctr;
            // Clearing past 400 IDs bounds the set's size; after a clear, earlier colliders are no
            // longer remembered.
            if (_slimmed.Count > 400)
            {
                _slimmed.Clear();
            }
        }

        internal static void OnRide(Character c)
        {
            KeepSafe(1f);
            KeepSize(c);
            // _stars is fixed at mount and Max depends on it, so it must be set before _air = Max
            // below.
            _stars = Stars(c);
            ZNetView nv = Leash.View(c);
            _air = Max;
            if (nv != null && nv.IsValid())
            {
                // The ZDO timestamp is network time in milliseconds, converted here to seconds;
                // the at > 0 check skips the refill when no positive timestamp is stored.
                double at = nv.GetZDO().GetLong(AirAtKey) / 1000.0;
                float stored = nv.GetZDO().GetFloat(AirKey, Max);
                float dry = ZNet.instance != null && at > 0
                    ? (float)(ZNet.instance.GetTimeSeconds() - at) : 0f;
                // Refills for the time away at the rest rate of Max/DrakeRestSeconds per second,
                // clamped to 0..Max; for example, Max 30, rest 60, 10 stored and 20 seconds away
                // give 10 + 20 × 0.5 = 20.
                _air = Mathf.Clamp(stored + Mathf.Max(0f, dry)
                    * (Max / Mathf.Max(1f, Plugin.DrakeRestSeconds.Value)), 0f, Max);
            }
            _tired = _air < Max * AimWeight;
            SeaCourage.OnRide(c);

            // Remembered so OnGetOff can restore them.
            _speedOf = c;
            // Drive overwrites these fields every frame from the config and the star bonus, so
            // they have to be captured here, before the first Drive.
            _slow = c.m_flySlowSpeed;
            _fast = c.m_flyFastSpeed;
            _jog0 = c.m_speed; _run0 = c.m_runSpeed; _acc0 = c.m_acceleration;
            // On foot: walk-only; flight waits for a jump press.
            _onFoot = Altitude(c) < LandAt;
            // Below LandAt a flying drake is set down; above it a grounded one is put in the air,
            // so the creature's state matches _onFoot.
            if (_onFoot)
            {
                if (c.IsFlying())
                {
                    c.Land();
                }
            }
            else if (!c.IsFlying())
            {
                c.TakeOff();
            }
            Plugin.Debug("[drake] on " + c.name + ": flight " + _air.ToString("0")
                + "/" + Max.ToString("0") + " s, own speeds " + _slow.ToString("0.0")
                + "/" + _fast.ToString("0.0"));
        }

        // On the ground, take off only when the drake isn't tired.
        // True = taking off.
        internal static bool TakeOffToAttack(Character c)
        {
            // Already airborne: there is nothing to do, so the result is false.
            if (!_onFoot && c.IsFlying())
            {
                return false;
            }
            // A tired drake stays on the ground until resting has filled its bar.
            if (_tired)
            {
                return false;
            }
            // _onFoot is cleared first so the next Drive takes the flying branch instead of
            // landing the drake again.
            _onFoot = false;
            c.TakeOff();
            return true;
        }

        internal static bool Tired { get { return _tired; } }

        internal static bool CanSpend(float seconds)
        {
            // The 0.001 slack lets a cost equal to the remaining air pass despite float rounding.
            return _air >= seconds - 0.001f;
        }

        internal static void Spend(float seconds)
        {
            // Floors at 0; Drive's tiring check then sees _air <= 0 on its next frame.
            _air = Mathf.Max(0f, _air - seconds);
        }

        internal static void OnGetOff(Character c)
        {
            OffAt = Time.time;
            // Air is saved before the recorded speeds are written back and _speedOf is cleared.
            Save(c);
            SeaCourage.OnGetOff(c);
            // The flying speeds are put back only on the creature recorded in OnRide, and only
            // when _slow is not negative.
            if (_speedOf == c && _slow >= 0f)
            {
                c.m_flySlowSpeed = _slow;
                c.m_flyFastSpeed = _fast;
            }
            if (_jog0 >= 0f)
            {
                c.m_speed = _jog0; c.m_runSpeed = _run0;
            }
            if (_acc0 >= 0f)
            {
                c.m_acceleration = _acc0;
            }
            _onFoot = false;
            _speedOf = null;
            // a drake flying low over land comes down
            if (c.IsFlying() && Altitude(c) < LowAltitude && !OverSea(c))
            {
                c.Land();
            }
        }

        private static void Save(Character c)
        {
            ZNetView nv = Leash.View(c);
            // Only the owner of the creature's network view writes, and only with a ZNet instance,
            // since the timestamp is network time.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null)
            {
                return;
            }
            // Air and its timestamp are written together so OnRide can add the refill for the gap
            // since this save.
            nv.GetZDO().Set(AirKey, _air);
            nv.GetZDO().Set(AirAtKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            SeaCourage.Save(c);
        }

        // Dismounting a flying drake: the use press is declined until it
        // has landed.
        [HarmonyPatch(typeof(Player), "StopDoodadControl")]
        [HarmonyPrefix]
        private static bool StayOn(Player __instance)
        {
            // Returning true lets the patched StopDoodadControl run; returning false cancels the
            // dismount.
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer
                || __instance.IsDead() || __instance.IsTeleporting())
            {
                return true;
            }
            // Only the local player's current ride on a live drake is guarded.
            Mount mount = __instance.GetDoodadController() as Mount;
            Character c = Mount.RiddenCharacter();
            if (mount == null || mount != Mount.Riding || c == null || c.IsDead() || !Is(c))
            {
                return true;
            }
            // Only a fresh Use press is declined; a call without that press in the same frame goes
            // through.
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse"))
            {
                return true;
            }
            // Walking on the ground: getting off is allowed.
            if (_onFoot && !c.IsFlying())
            {
                return true;
            }
            __instance.Message(MessageHud.MessageType.Center,
                "Land first to get off: fly down close to the ground and hold crouch.");
            return false;
        }

        // Height above the ground: terrain, structures under the creature or
        // the water surface, whichever is highest.
        internal static float Altitude(Character c)
        {
            Vector3 p = c.transform.position;
            // Without a ZoneSystem the ground estimate starts 1000 m below, so the raycast alone
            // decides.
            float ground = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(p)
                : p.y - 1000f;
            RaycastHit hit;
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // The ray starts 0.2 m above the position so a drake resting on a surface still hits
            // it; it reaches 300 m down.
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out hit, 300f, mask,
                QueryTriggerInteraction.Ignore))
            {
                ground = Mathf.Max(ground, hit.point.y);
            }
            if (ZoneSystem.instance != null)
            {
                // Because the water level acts as a floor, over water this measures height above
                // the surface; for example, y 33 with water at 30 and seabed at 10 gives 3.
                ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            }
            return p.y - ground;
        }

        // How deep the sea is under a point: the sea level over the ground's
        // surface (terrain or structures, whichever is higher); 0 on land.
        internal static float WaterDepth(Vector3 p)
        {
            if (ZoneSystem.instance == null)
            {
                return 0f;
            }
            float ground = ZoneSystem.instance.GetGroundHeight(p);
            RaycastHit hit;
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // The ray starts 2 m above the higher of the point and sea level, so a point
            // underwater still casts from above the surface down to the seabed or a structure.
            Vector3 up = new Vector3(p.x, Mathf.Max(p.y, ZoneSystem.instance.m_waterLevel) + 2f, p.z);
            if (Physics.Raycast(up, Vector3.down, out hit, 400f, mask, QueryTriggerInteraction.Ignore))
            {
                ground = Mathf.Max(ground, hit.point.y);
            }
            // For example, water at 30 and ground at 27 give 3 m, over DeepWater; ground above sea
            // level clamps to 0.
            return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - ground);
        }

        internal static bool OverSea(Character c)
        {
            return c != null && WaterDepth(c.transform.position) > DeepWater;
        }

        // True when the water `reach` metres ahead (or under the drake when
        // there is no direction) is deep and not getting shallower.
        private static bool SeaAhead(Character c, Vector3 dir)
        {
            // The default probe looks 2 m ahead, which is what walking uses.
            return SeaAhead(c, dir, 2f);
        }

        private static bool SeaAhead(Character c, Vector3 dir, float reach)
        {
            Vector3 p = c.transform.position;
            float bodyDepth = WaterDepth(p);
            // Flattened so a climbing or diving direction still probes straight ahead on the map.
            dir.y = 0f;
            // With no horizontal direction, only the water under the body is judged.
            if (dir.sqrMagnitude < 0.01f)
            {
                return bodyDepth > DeepWater;
            }
            float d = WaterDepth(p + dir.normalized * reach);
            // The 0.05 m slack lets water of equal depth count as sea ahead; water getting
            // shallower by more reads as heading to shore and isn't blocked. For example, body 3 m
            // and ahead 2.9 m give true; ahead 2.5 m gives false.
            return d > DeepWater && d >= bodyDepth - 0.05f;
        }

        private static bool Typing()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || TextInput.IsVisible() || Menu.IsVisible();
        }

        // Per-frame drive of the ridden drake. Forward follows the camera,
        // Jump climbs, Crouch comes down; crouching low over land lands it:
        // walk-only again.
        internal static void Drive(Character c, Vector3 fwd, Vector3 move, bool run, float dt)
        {
            // While the chat/console/menu is open the keys are typing into it:
            // no key may climb or dive.
            bool keys = !Typing();
            // vertical sums +1 for climb and -1 for dive, so holding both cancels to 0.
            float vertical = 0f;
            bool climb = keys && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
            bool dive = keys && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));

            // Over-carrying grounds the drake: it doesn't take off or climb,
            // and it only keeps moving while flying over the sea.
            bool heavy = Mount.TooHeavy();
            if (heavy)
            {
                if (climb || move.sqrMagnitude > 0.01f)
                {
                    Say("You carry too much: your drake won't "
                        + (_onFoot ? "walk or fly." : "fly on: it comes down."));
                }
                climb = false;
                if (_onFoot || !OverSea(c))
                {
                    move = Vector3.zero;
                }
            }
            if (climb)
            {
                vertical += 1f;
            }
            if (dive)
            {
                vertical -= 1f;
            }
            // Turns camera-relative stick input into world space for both walking and flying.
            Quaternion flat = Quaternion.LookRotation(fwd);
            if (_onFoot)
            {
                // A jump that takes off doesn't return, so the same frame goes on into the flying
                // half.
                if (climb && !_tired)
                {
                    _onFoot = false;
                    c.TakeOff();
                    Say("Your drake takes off.");
                }
                else
                {
                    if (c.IsFlying()) { c.Land(); }
                    // Resting refill at Max/DrakeRestSeconds per second, so a full refill takes
                    // DrakeRestSeconds (at least 1); for example, Max 30 and rest 60 give 0.5 per
                    // second.
                    _air = Mathf.Min(Max, _air + dt * (Max / Mathf.Max(1f, Plugin.DrakeRestSeconds.Value)));
                    // Tiredness clears only once the bar is full, within 0.01.
                    if (_tired && _air >= Max - 0.01f)
                    {
                        _tired = false;
                        Say("Your drake has rested: it can fly again.");
                    }
                    // Run speed is set equal to walk speed and SetRun(false) follows, so walking
                    // has a single speed.
                    c.m_speed = Plugin.DrakeGroundSpeed.Value * SpeedOf(c);
                    c.m_runSpeed = c.m_speed;
                    c.m_acceleration = FootAccel;
                    Vector3 local = new Vector3(move.x, 0f, move.z);
                    // Normalised only when longer than 1 so diagonal input isn't faster; sideways
                    // is then cut by SideShare.
                    if (local.sqrMagnitude > 1f) { local.Normalize(); }
                    local.x *= SideShare;
                    Vector3 onFoot = flat * local;
                    // A walk into deep water that isn't getting shallower is stopped, but the
                    // drake still turns to face fwd.
                    if (SeaAhead(c, onFoot))
                    {
                        onFoot = Vector3.zero;
                        Say("Your drake won't go into deep water: it senses sea serpents watching from below.");
                    }
                    c.SetLookDir(fwd);
                    c.SetMoveDir(onFoot);
                    c.SetRun(false);
                    // Saved every 2 seconds so the ZDO stays within about 2 seconds of the live
                    // air.
                    if (Time.time > _nextSave)
                    {
                        _nextSave = Time.time + 2f;
                        Save(c);
                    }
                    return;
                }
            }

            // Airborne from here (just took off or already up): acceleration
            // back (the 100 is ground walk), and keep flying.
            if (_acc0 >= 0f)
            {
                c.m_acceleration = _acc0;
            }
            if (!c.IsFlying())
            {
                c.TakeOff();
            }

            // Fly speeds are the config value times the star bonus; for example, DrakeSpeed 10
            // with 2 stars gives 12.
            c.m_flySlowSpeed = Plugin.DrakeSpeed.Value * SpeedOf(c);
            c.m_flyFastSpeed = Plugin.DrakeSprintSpeed.Value * SpeedOf(c);

            float alt = Altitude(c);
            bool sea = OverSea(c);
            bool brave = SeaCourage.Brave(c);
            // The message fires only on a change, and not while SeaCourage is diving.
            if (sea != _wasSea)
            {
                _wasSea = sea;
                if (sea && !SeaCourage.Diving)
                {
                    Say(brave ? "Your drake soars out over the sea, seeking vengeance on the serpents below."
                        : "Sea serpents are watching from below: your drake turns back to the shore.");
                }
            }

            // SeaCourage updates first, so Diving below reflects this frame.
            SeaCourage.Tick(c, sea, dt);
            bool diving = SeaCourage.Diving;
            // While diving, the rider's climb and dive input is replaced by a steady descent;
            // below 2 m the rider is thrown off and the rest of Drive is skipped.
            if (diving)
            {
                vertical = -DiveRate;
                if (alt < 2f)
                {
                    SeaCourage.ThrowOff(c);
                    return;
                }
            }
            // Just over sea level: stay up.
            if (sea && !diving && alt < LandAt + 1f)
            {
                vertical = Mathf.Max(vertical, 0.5f);
            }

            if (sea)
            {
                // Only a message: the lift to at least 0.5 above already keeps it from settling on
                // the water.
                if (dive && alt < LandAt + 1.5f)
                {
                    Say("Your drake can't land on deep water: fly to the shore.");
                }
            }
            // Terrain-relative: crouching low over land lands it on foot.
            if (alt < LandAt)
            {
                if (dive && !sea)
                {
                    _onFoot = true;
                    c.Land();
                    Say("Your drake lands. It walks now: jump to take off.");
                    return;
                }
            }
            // A brave drake over the sea doesn't spend its air.
            if (!sea || !brave)
            {
                _air = Mathf.Max(0f, _air - dt);
            }
            // Tiring is set once, when the air reaches 0, unless the drake is diving over sea.
            if (_air <= 0f && !_tired)
            {
                if (!sea || !diving)
                {
                    _tired = true;
                    Say("Your drake is tired: it comes down to rest.");
                }
            }
            if (_tired && sea)
            {
                // Over sea it stays up until it reaches land.
                if (!brave && !diving)
                {
                    Say("Your drake is tired: fly to land so it can rest.");
                }
            }
            else if (_tired)
            {
                vertical = -0.6f; // comes down on its own to rest
                // It lands below 1.5 m, which is higher than LandAt, so a tired drake comes down
                // without the rider holding crouch.
                if (alt < 1.5f)
                {
                    _onFoot = true;
                    c.Land();
                    Say("Your drake lands to rest. It flies again once its bar is full.");
                    return;
                }
            }
            // Over land a heavy drake descends and lands like a tired one; over sea, being heavy
            // only stopped climbing above.
            if (heavy && !sea)
            {
                vertical = -0.6f;
                if (alt < 1.5f)
                {
                    _onFoot = true;
                    c.Land();
                    Say("Your drake lands: you carry too much to fly.");
                    return;
                }
            }
            // Past DrakeMaxAltitude it stops climbing, and well past it
            // comes down on its own.
            float cap = Plugin.DrakeMaxAltitude.Value;
            // For example, with cap 100: above 104 it is forced down at least 0.4; between 100 and
            // 104 climbing is blocked but diving still works.
            if (alt > cap + 4f)
            {
                vertical = Mathf.Min(vertical, -0.4f);
            }
            else if (alt > cap)
            {
                vertical = Mathf.Min(vertical, 0f);
            }
            Vector3 look = flat * new Vector3(move.x, 0f, move.z);
            if (look.sqrMagnitude > 1f) { look.Normalize(); }
            // The probe reaches the larger of 3 m or 0.8 seconds of travel, so at 10 m/s it looks
            // 8 m ahead; a brave or diving drake isn't held back.
            if (!brave && !diving && look.sqrMagnitude > 0.01f)
            {
                if (SeaAhead(c, look, Mathf.Max(3f, c.GetVelocity().magnitude * 0.8f)))
                {
                    look = Vector3.zero;
                    Say("Your drake won't fly out over deep water: it senses sea serpents watching from below.");
                }
            }
            // Vertical is scaled by ClimbShare and added to the horizontal direction: a full climb
            // adds 0.7 up, and the tired descent of -0.6 becomes -0.42.
            Vector3 wanted = look + Vector3.up * vertical * ClimbShare;
            c.SetLookDir(fwd);
            c.SetMoveDir(wanted);
            // Sprint applies only while there is horizontal movement.
            c.SetRun(run && look.sqrMagnitude > 0.01f);

            if (Time.time > _nextSave)
            {
                _nextSave = Time.time + 2f;
                Save(c);
            }
        }

        // True when attacks in the air are allowed, or the drake is low.
        internal static bool MayAttack(Character c)
        {
            // With air attacks off, a drake below 4 m, measured by Altitude, may still attack.
            return Plugin.DrakeAttackInAir.Value || Altitude(c) < 4f;
        }

        // Feeding restores the drake's flight: the bar returns to full, and
        // the riding client resumes.
        internal static void Fed(Character c, ZNetView nv)
        {
            if (!Is(c) || nv == null || !nv.IsValid() || ZNet.instance == null)
            {
                return;
            }
            // Writes full air with the current time, so a later OnRide starts at Max with nothing
            // added.
            nv.GetZDO().Set(AirKey, Max);
            nv.GetZDO().Set(AirAtKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            // The live air and tiredness change only when the local rider is on this drake.
            if (Mount.RiddenCharacter() == c)
            {
                _air = Max;
                _tired = false;
            }
        }

        private static void Say(string s)
        {
            Player p = Player.m_localPlayer;
            // At most one message per second; messages within that second are dropped, not queued.
            if (p == null || Time.time < _nextSay)
            {
                return;
            }
            _nextSay = Time.time + 1f;
            p.Message(MessageHud.MessageType.Center, s);
        }

        // The rest transform of a bone relative to the creature root, read
        // from a posed copy of the prefab and cached per prefab. Looked up by
        // the bone's path relative to the creature root.
        internal static bool RestOf(Character c, Transform bone, out Matrix4x4 m)
        {
            m = Matrix4x4.identity;
            if (!Is(c) || bone == null || ZNetScene.instance == null)
            {
                return false;
            }
            // The cache is keyed by prefab name: the first call for a prefab builds the whole
            // table from a posed copy, and later calls only look up.
            string prefab = Utils.GetPrefabName(c.gameObject);
            Dictionary<string, Matrix4x4> d;
            if (!Rest.TryGetValue(prefab, out d))
            {
                d = new Dictionary<string, Matrix4x4>();
                GameObject src = ZNetScene.instance.GetPrefab(prefab);
                // A prefab that can't be found still stores an empty table, so later lookups fail
                // without retrying.
                if (src != null)
                {
                    GameObject holder;
                    GameObject p = PosedCopy(src, out holder);
                    try
                    {
                        if (p != null)
                        {
                            // Each matrix is relative to the copy's root, so the holder's position
                            // deep below the world cancels out.
                            Matrix4x4 inv = p.transform.worldToLocalMatrix;
                            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                            {
                                d[PathOf(p.transform, t)] = inv * t.localToWorldMatrix;
                            }
                        }
                    }
                    finally
                    {
                        // The holder is destroyed even if walking the copy throws.
                        UnityEngine.Object.Destroy(holder);
                    }
                }
                Rest[prefab] = d;
            }
            // The bone's path in the live creature must match one in the copy; PosedCopy rebuilds
            // the chain from the root to the animated part with the same names, so the paths line
            // up.
            return d.TryGetValue(PathOf(c.transform, bone), out m);
        }

        private static string PathOf(Transform root, Transform t)
        {
            // Names are joined from t up to, but not including, root; for example, root/Body/Neck
            // gives "Body/Neck", and t equal to root gives an empty path.
            string path = "";
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                path = path.Length == 0 ? cur.name : cur.name + "/" + path;
            }
            return path;
        }

        // Builds a local clone of the prefab's model part in its flying pose.
        // The model part is the prefab child that carries the Animator.
        // Returns the posed root (under a hidden holder at deep Y); the
        // caller destroys holder when done. Null when there is no posable
        // part.
        internal static GameObject PosedCopy(GameObject prefab, out GameObject holder)
        {
            // The holder stays inactive while the copy is built, so components on the clone aren't
            // woken.
            holder = new GameObject("Evremex_PoseTmp");
            holder.SetActive(false);
            holder.transform.position = new Vector3(0f, -5000f, 0f);

            Animator anim = prefab.GetComponentInChildren<Animator>(true);
            // An Animator on the prefab root itself isn't used. Even on a null return the holder
            // is set, so the caller's Destroy still cleans it up.
            if (anim == null || anim.gameObject == prefab)
            {
                Plugin.Debug("[drake] " + prefab.name + ": no model part to pose");
                return null;
            }

            GameObject root = new GameObject(prefab.name);
            root.transform.SetParent(holder.transform, false);
            Transform chain = root.transform;

            // Rebuild the ancestor chain between prefab root and animated part.
            List<Transform> path = new List<Transform>();
            // Collects ancestors from the Animator's parent up to the prefab root, then rebuilds
            // them top-down with the same local position, rotation and scale.
            for (Transform t = anim.transform.parent; t != null && t != prefab.transform; t = t.parent)
            {
                path.Add(t);
            }
            for (int i = path.Count - 1; i >= 0; i--)
            {
                GameObject g = new GameObject(path[i].name);
                g.transform.SetParent(chain, false);
                g.transform.localPosition = path[i].localPosition;
                g.transform.localRotation = path[i].localRotation;
                g.transform.localScale = path[i].localScale;
                chain = g.transform;
            }

            GameObject model = UnityEngine.Object.Instantiate(anim.gameObject, chain, false);
            model.name = anim.gameObject.name;
            model.transform.localPosition = anim.transform.localPosition;
            model.transform.localRotation = anim.transform.localRotation;
            model.transform.localScale = anim.transform.localScale;

            // Scripts are removed immediately, while the holder is still inactive, so none of them
            // runs on the copy.
            foreach (MonoBehaviour mb in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(mb);
            }
            if (model.GetComponentInChildren<Character>(true) != null)
            {
                Plugin.Log.LogWarning("[drake] model part of " + prefab.name
                    + " is a creature: not posed");
                return null;
            }
            // Sound, lights, colliders and rigidbodies are removed so the hidden copy makes no
            // noise, light or physics.
            foreach (AudioSource a in model.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(a);
            }
            foreach (Light l in model.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(l);
            }
            foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            foreach (Rigidbody rb in model.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            // Activated only now, after the stripping, so the Animator can be stepped.
            holder.SetActive(true);
            Animator ta = model.GetComponent<Animator>();
            if (ta != null)
            {
                ta.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The flying bool is set only when the controller has one by that name.
                foreach (AnimatorControllerParameter p in ta.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Bool && p.name == "flying")
                    {
                        ta.SetBool("flying", true);
                    }
                }
                // Thirty manual steps of 0.1 seconds advance about 3 seconds of animation so the
                // pose settles.
                for (int i = 0; i < 30; i++)
                {
                    ta.Update(0.1f);
                }
                Plugin.Debug("[drake] posed " + prefab.name + " in its flying pose");
            }
            else
            {
                Plugin.Debug("[drake] " + prefab.name + " has no animator: built pose");
            }
            // Returns the posed root, not the holder; RestOf reads matrices relative to this root.
            return root;
        }

        // Sectioned flight bar beneath the HUD's stamina bar while riding a
        // drake. Scales with the screen height.
        internal static void DrawBar()
        {
            Character c = Mount.RiddenCharacter();
            // Draws only during the Repaint event, since OnGUI runs for several events per frame.
            if (c == null || !Is(c) || Hud.instance == null || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The white pixel is made once and kept across scene loads, then tinted through
            // GUI.color.
            if (_px == null)
            {
                _px = new Texture2D(1, 1);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_px);
            }
            // s scales pixel sizes from a 1080-high screen; at 1440 it is about 1.33.
            float s = Screen.height / 1080f;
            // One segment per SectionSeconds; for example, a base of 20 with 2 stars gives Max 30
            // and 6 segments.
            int sections = Mathf.Max(1, Mathf.RoundToInt(Max / SectionSeconds));
            float segW = 54f * s, segH = 12f * s, gap = 4f * s;
            // For example, 6 segments at s = 1 take 6 × 54 + 5 × 4 = 344 px, centred horizontally.
            float totalW = sections * segW + (sections - 1) * gap;
            float x = (Screen.width - totalW) / 2f;
            float y = Screen.height * 0.845f;
            RectTransform root = Hud.instance.m_staminaBar2Root;
            if (root != null)
            {
                // GUI y runs down from the top while the RectTransform's position runs up, so the
                // bar root's y is subtracted from the screen height, offset by the HUD's scale.
                y = Screen.height - root.position.y - 58f * root.lossyScale.y - segH / 2f;
            }
            Color prev = GUI.color;
            Color fill = _tired
                ? new Color(0.9f, 0.32f, 0.26f)   // spent
                : new Color(0.5f, 0.85f, 1f);     // air left
            for (int i = 0; i < sections; i++)
            {
                Rect seg = new Rect(x + i * (segW + gap), y, segW, segH);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(new Rect(seg.x - 2f, seg.y - 2f, seg.width + 4f, seg.height + 4f), _px);
                GUI.color = new Color(0.2f, 0.22f, 0.25f, 0.9f);
                GUI.DrawTexture(seg, _px);
                // Each segment shows its own 5-second slice; with 12 seconds left, segments 0 and
                // 1 are full, segment 2 is 40% full and the rest are empty.
                float f = Mathf.Clamp01((_air - i * SectionSeconds) / SectionSeconds);
                if (f > 0f)
                {
                    GUI.color = fill;
                    GUI.DrawTexture(new Rect(seg.x, seg.y, seg.width * f, seg.height), _px);
                }
            }
            // GUI.color is restored so later GUI drawing isn't tinted.
            GUI.color = prev;
        }

    }
}
