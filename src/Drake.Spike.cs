/*
 * Raises a stone spike for a drake and wounds the enemies around it; the rest of the file holds
 * shared static state for the partial class and two small behaviours for defensive attacks. Erupt
 * aims the spike, leading a chosen foe, and SpikeSpot moves that point onto the ground within
 * reach. The spike's position, charge and a random seed go out over a routed RPC so that every
 * peer that registered OnSpike draws the same stone. Damage is dealt only on the erupting side, by
 * SpikeHits. RegisterSpike must run once an RPC manager exists, or peers receive nothing to draw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    internal static partial class Drake
    {
        /// <summary>
        /// Both radii grow with SpikeSize; for example, charge 1 gives size 1.8 and a full-strength
        /// core of 1.98 m.
        /// </summary>
        internal static float SpikeArea(float charge) { return SpikeAreaPerSize * SpikeSize(charge); }
        internal static float SpikeCore(float charge) { return 1.1f * SpikeSize(charge); }


        /// <summary>
        /// Returns false when the spot lies in deep water, and the caller then lays no spike.
        /// </summary>
        static bool SpikeSpot(Character c, Vector3 aim, out Vector3 at, out Vector3 normal)
        {
            Vector3 from = c.transform.position;
            Vector3 run = aim - from;
            // A far aim is pulled back along the same line to exactly SpikeReach from the caster.
            if (run.magnitude > SpikeReach) aim = from + run.normalized * SpikeReach;
            normal = Vector3.up;
            RaycastHit hit;
            // Casts straight down from 3 m above the aim. On a miss, the unchanged aim point and
            // an upward normal are used.
            if (Physics.Raycast(aim + Vector3.up * 3f, Vector3.down, out hit, SpikeReach,
                GroundMask(), QueryTriggerInteraction.Ignore))
            { at = hit.point; normal = hit.normal; }
            else at = aim;
            // In the sea there is no ground to rise from; a spike is not laid there.
            if (ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel - 0.5f) return false;
            return true;
        }


        static void Erupt(Character c)
        {
            // The charge is read from shared state, which must be set before Erupt is called.
            float charge = _chargeUsed;
            Vector3 at, normal;
            // A zero _aimAt counts as "no stored aim", so a fresh aim point is computed.
            Vector3 aim = _aimAt != Vector3.zero ? _aimAt : AimPoint(c, Player.m_localPlayer);
            // A remembered spike foe comes first. The mount's aim foe is used only while this
            // drake is being ridden.
            Character foe = _spikeFoe != null ? _spikeFoe
                : Mount.RiddenCharacter() == c ? _aimFoe : null;
            if (foe != null && !foe.IsDead()
                && Vector3.Distance(c.transform.position, foe.transform.position) <= 65f)
            {
                // Only horizontal speed is used for leading. A foe moving at 6 m/s is aimed 0.9 m
                // ahead.
                Vector3 run = foe.GetVelocity(); run.y = 0f;
                aim = foe.transform.position + run * 0.15f;
                Plugin.Debug("[spike] follows " + foe.name);
            }
            if (!SpikeSpot(c, aim, out at, out normal))
            { if (Mount.RiddenCharacter() == c) Say("The stone can't rise from deep water."); return; }
            // The seed travels with the message, so each peer builds the same random shape from
            // it.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            // Target 0L is the broadcast address. Without an RPC manager, the spike is raised
            // locally instead.
            if (ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(at); pkg.Write(normal); pkg.Write(charge); pkg.Write(seed);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, SpikeRpc, pkg);
            }
            else StoneSpike.Raise(at, normal, SpikeSize(charge), seed);
            // The spike is drawn by message, but damage is applied once, here, by the erupting
            // side.
            SpikeHits(c, at, charge);
            Plugin.Debug("[spike] at " + at.ToString("0.0") + ", charge " + charge.ToString("0.00")
                + ", size " + SpikeSize(charge).ToString("0.00"));
        }

        /// <summary>
        /// The size grows linearly with charge: 0 gives 1, 1 gives 1.8, 2 gives 2.6.
        /// </summary>
        static float SpikeSize(float charge) { return 1f + charge * 0.8f; }

        /// <summary>
        /// Inside the core every hit is at full strength. Between the core and the reach, strength
        /// falls off linearly to the edge.
        /// </summary>
        static void SpikeHits(Character c, Vector3 at, float charge)
        {
            float reach = SpikeArea(charge), core = SpikeCore(charge);
            // The base blunt damage is the configured attack damage doubled, then scaled by the
            // attack multiplier and the drake's own damage factor.
            float blunt = Plugin.DrakeAttackDamage.Value * 2f * _attackMult * DamageOf(c), n = 0;
            foreach (Character o in Character.GetAllCharacters())
            {
                // Players (the local player included), allies and non-enemies of the drake are
                // never hit.
                if (o == null || o == c || o.IsDead() || o.IsPlayer() || o == Player.m_localPlayer
                    || IsAlly(o) || !BaseAI.IsEnemy(c, o)) continue;
                Vector3 delta = o.transform.position - at;
                float upDelta = delta.y;
                delta.y = 0f;
                // Distance is measured flat to the target's edge. A target 3 m away with radius 1
                // counts as 2 m.
                float reckoned = Mathf.Max(0f, delta.magnitude - o.GetRadius());
                // The vertical window runs from 2 m below the spike to 2.5 + 3.5 × size above it;
                // size 1.8 allows up to 8.8 m.
                if (reckoned > reach || upDelta < -2f || upDelta > 2.5f + 3.5f * SpikeSize(charge)) continue;
                float nearness = reckoned <= core ? 1f
                    : 1f - Mathf.InverseLerp(core, reach, reckoned);
                HitData hit = new HitData();
                // Blunt damage runs from half at the reach edge to full inside the core.
                hit.m_damage.m_blunt = blunt * Mathf.Lerp(0.5f, 1f, nearness);
                // Push uses the square of nearness, so it drops quickly away from the centre.
                // Charge then raises it by half per unit.
                hit.m_pushForce = Mathf.Lerp(PushEdge, PushCentre, nearness * nearness) * (1f + 0.5f * charge);
                // Stagger ranges from 1 at the edge to 3 in the core.
                hit.m_staggerMultiplier = 1f + 2f * nearness;
                // A target standing almost on the spike's centre gets a random horizontal push
                // direction, because its offset is too small to normalise.
                Vector3 away = delta.sqrMagnitude > 0.01f ? delta.normalized
                    : UnityEngine.Random.insideUnitSphere; away.y = 0f;
                // The launch direction mixes outward with upward. The upward share rises from
                // BabyShare at the edge to 1.3 in the core.
                hit.m_dir = (away.normalized + Vector3.up * Mathf.Lerp(BabyShare, 1.3f, nearness)).normalized;
                hit.m_point = o.GetCenterPoint();
                hit.m_ranged = true; hit.m_dodgeable = true; hit.m_blockable = true;
                hit.m_toolTier = 2; hit.m_hitType = HitData.HitType.EnemyHit;
                hit.SetAttacker(c);
                o.Damage(hit); n++;
            }
            if (n > 0) Plugin.Debug("[spike] hit " + n + " enemies (reach " + reach.ToString("0.0")
                + " m, full strength within " + core.ToString("0.0") + " m)");
        }

        /// <summary>
        /// Registration happens once per RPC manager instance. A new manager is registered again,
        /// and a repeat call on the same one does nothing.
        /// </summary>
        internal static void RegisterSpike()
        {
            ZRoutedRpc mgr = ZRoutedRpc.instance;
            if (mgr == null || mgr == _spikeRpcOn) return;
            mgr.Register<ZPackage>(SpikeRpc, OnSpike);
            _spikeRpcOn = mgr;
        }

        /// <summary>
        /// Reads the package in the order Erupt wrote it: position, normal, charge, seed.
        /// </summary>
        static void OnSpike(long sender, ZPackage p)
        {
            try
            {
                Vector3 at = p.ReadVector3(), normal = p.ReadVector3();
                float charge = p.ReadSingle();
                int seed = p.ReadInt();
                // Spikes more than 200 m from the local player are not drawn. With no local
                // player, they are always drawn.
                if (Player.m_localPlayer != null
                    && Vector3.Distance(Player.m_localPlayer.transform.position, at) > 200f) return;
                // Only the visual is raised here. The erupting side has already dealt the damage.
                StoneSpike.Raise(at, normal, SpikeSize(charge), seed);
            }
            catch (Exception e) { Plugin.Debug("[spike] bad message: " + e.Message); }
        }



        /// <summary>
        /// Stable hashes give the same key on every run and machine, unlike string.GetHashCode.
        /// </summary>
        static readonly int AirKey = StringExtensionMethods.GetStableHashCode("Evremex_air");
        static readonly int AirAtKey = StringExtensionMethods.GetStableHashCode("Evremex_airAt");

        static float _slow = -1f, _fast = -1f, _jog0 = -1f, _run0 = -1f, _acc0 = -1f;
        static readonly HashSet<int> _slimmed = new HashSet<int>();

        internal static float OffAt = -100f;

        static readonly Dictionary<string, Dictionary<string, Matrix4x4>> Rest
            = new Dictionary<string, Dictionary<string, Matrix4x4>>();

        static readonly Dictionary<int, Shot> Shots = new Dictionary<int, Shot>();
        /// <summary>
        /// Reflection handle for Attack's private owner field.
        /// </summary>
        static readonly FieldInfo AttackOwner = AccessTools.Field(typeof(Attack), "m_character");
        static readonly Dictionary<Character, float> _dealt = new Dictionary<Character, float>();
        static float _starMult = 1f;
        static int _drakeHitFrame = -1;

        static float _burnMult = 1f;
        /// <summary>
        /// Reflection handles for SE_Burning's private remaining and per-hit fire damage fields.
        /// </summary>
        static readonly FieldInfo BurnLeft = AccessTools.Field(typeof(SE_Burning), "m_fireDamageLeft");
        static readonly FieldInfo BurnPerHit = AccessTools.Field(typeof(SE_Burning), "m_fireDamagePerHit");

        static readonly string[] BeamStartSounds = { "sfx_dragon_coldbreath_start" };
        static readonly string[] BeamLoopSounds = { "sfx_dragon_coldbreath_trailon", "sfx_goblinking_beam" };
        /// <summary>
        /// Holds one volume per loop sound, in the same order as BeamLoopSounds.
        /// </summary>
        static readonly float[] BeamLoopVolume = { 1f, 0.5f };
        internal class Palette
        {
            internal Color? Scales, Wings, Horns, Eyes;
            internal Color Glow = Color.white;
        }
        internal static readonly int ElementKey = StringExtensionMethods.GetStableHashCode("Evremex_element");
        static readonly int BornKey = StringExtensionMethods.GetStableHashCode("Evremex_drakeBorn");
        internal static readonly int GlowKey = StringExtensionMethods.GetStableHashCode("Evremex_drakeGlow");
        static readonly Dictionary<int, Palette> Palettes = new Dictionary<int, Palette>();
        static readonly Dictionary<string, GameObject> _sfx = new Dictionary<string, GameObject>();

        /// <summary>
        /// Visual state of one beam: timing, end point, line renderers, lights and the sound
        /// objects it owns.
        /// </summary>
        class BeamView
        {
            internal Character Drake;
            internal float Start, Until;
            internal float NextSplash;
            internal Vector3 End;
            internal Vector3 Target;
            internal bool HasEnd;
            internal GameObject Root;
            internal LineRenderer Glow;
            internal LineRenderer Core;
            internal Light Mouth;
            internal Light Hit;
            internal List<GameObject> Sounds = new List<GameObject>();
        }
        static readonly Color Red = new Color(1f, 0.16f, 0.1f, 0.95f);
        static readonly Color Halo = new Color(1f, 0.1f, 0.05f, 0.3f);
        class HitShape
        {
            internal string Bone;
            internal Vector3 A, B;
            internal float R;
        }
        static readonly Dictionary<ZDOID, BeamView> _theirs = new Dictionary<ZDOID, BeamView>();
        static readonly List<HitShape> _hitShapes = new List<HitShape>();
        static readonly HashSet<int> _shaped = new HashSet<int>();
        static readonly Dictionary<int, Sprite> _elIcons = new Dictionary<int, Sprite>();
        static float _cdEnd = -1f, _cdTotal = 1f;
        static float _readyAt = -10f, _blizzardReadyAt = -10f;  // when each breath is back

        static readonly FieldInfo AiTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        static readonly Dictionary<int, float> _waits = new Dictionary<int, float>();
        static readonly List<Vector3> _pts = new List<Vector3>();

        static readonly List<Vector3> _path = new List<Vector3>();
        static readonly List<LineRenderer> _marks = new List<LineRenderer>();
        static readonly List<Vector3> _near = new List<Vector3>(), _far = new List<Vector3>();
        static readonly FieldInfo CamMain = AccessTools.Field(typeof(GameCamera), "m_camera");
        static readonly FieldInfo CamSky = AccessTools.Field(typeof(GameCamera), "m_skyCamera");
        static float _zoom = 1f, _previewErrorAt = -100f;
        static float _dmgR = -1f, _rockWidth = -1f;
        static float _attackMult = 1f;
        static float _chargeStart = -1f;
        static readonly Dictionary<Projectile, RockInfo> _rocks = new Dictionary<Projectile, RockInfo>();
        static readonly FieldInfo DidHit = AccessTools.Field(typeof(Projectile), "m_didHit");
        static readonly FieldInfo MVel = AccessTools.Field(typeof(Projectile), "m_vel");
        static readonly FieldInfo DidBounce = AccessTools.Field(typeof(Projectile), "m_didBounce");
        static readonly Dictionary<Projectile, Ice> _ice = new Dictionary<Projectile, Ice>();
        static readonly Dictionary<Projectile, Character> _shardSkip = new Dictionary<Projectile, Character>();
        class RockInfo
        {
            internal float Charge;
            internal float Size = 1f;
            internal bool Rolling;
            internal float RollStart;
            internal float Spin;
            internal float Rolled;
            internal HashSet<Character> Hit = new HashSet<Character>();
        }

        class Ice
        {
            internal Character Owner;
            internal Shot Shot;
            internal HitData Hit;
            internal float Speed;
        }

        class Shot
        {
            internal ItemDrop.ItemData Item;
            internal Attack Attack;
            internal GameObject Prefab;
            internal bool AtTarget;
            internal string From;
        }

        /// <summary>
        /// Runs a one-second beam at a foe. It follows the foe, streams its end point to peers and
        /// deals damage in ticks.
        /// </summary>
        class DefendBeam : MonoBehaviour
        {
            Character _c;
            Character _foe;
            Character _struck;
            BeamView _view;
            Vector3 _end;
            float _until, _nextTick, _nextSend, _onFoe;

            /// <summary>
            /// The view is created once and reused on later calls. The first LateUpdate sends and
            /// checks for damage at once, because _nextSend is 0 and _nextTick is now.
            /// </summary>
            internal void Begin(Character foe)
            {
                _c = GetComponent<Character>();
                _foe = foe;
                _until = Time.time + 1f;
                _nextTick = Time.time;
                _nextSend = 0f;
                _onFoe = 0f;
                _struck = null;
                _end = foe.GetCenterPoint();
                if (_view == null) _view = NewView("defend");
                Open(_view, _c, 1f);
                // Code 0 is sent when the beam opens. Updates use 1, and Stop sends 2.
                Send(_c, 0, Vector3.zero, 1f);
                enabled = true;
            }

            /// <summary>
            /// Disabling the component stops LateUpdate until the next Begin.
            /// </summary>
            void Stop()
            {
                if (_c != null) Send(_c, 2, Vector3.zero, 0f);
                if (_view != null) Close(_view);
                enabled = false;
            }

            void LateUpdate()
            {
                // The beam ends if the drake dies, is mounted or its second runs out.
                if (_c == null || _c.IsDead() || Mount.RiddenCharacter() == _c || Time.time >= _until)
                { Stop(); return; }
                // Frame-rate independent easing. At 60 fps, about 12.5% of the gap to the foe's
                // centre is closed each frame.
                if (_foe != null && !_foe.IsDead())
                    _end = Vector3.Lerp(_end, _foe.GetCenterPoint(),
                        1f - Mathf.Exp(-8f * Time.deltaTime));
                Vector3 from, dir;
                MouthOf(_c, _end, out from, out dir);
                Character struck;
                Vector3 at = BeamHit(_c, from, dir, out struck);
                _view.End = at;
                _view.HasEnd = true;
                Draw(_view, from, at, dir);
                // Positions go out at most 15 times a second, along with the beam time still left.
                if (Time.time >= _nextSend)
                {
                    _nextSend = Time.time + (1f / 15f);
                    Send(_c, 1, at, _until - Time.time);
                }
                // A struck character counts as a target only if it is a living enemy that is
                // neither a player nor an ally.
                Character target = struck != null && struck != _c && !struck.IsDead()
                    && !struck.IsPlayer() && !IsAlly(struck)
                    && BaseAI.IsEnemy(_c, struck) ? struck : null;
                // Time on target restarts whenever the struck character changes, and it is passed
                // to BeamDamage.
                if (target != _struck) { _struck = target; _onFoe = 0f; }
                if (target != null) _onFoe += Time.deltaTime;
                // Damage ticks every 0.1 s, so a full beam gives about ten ticks.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + 0.1f;
                if (target != null)
                    BeamDamage(_c, target, at, dir, _onFoe);
            }

            /// <summary>
            /// The beam's visual root belongs to this component and is removed with it.
            /// </summary>
            void OnDestroy()
            {
                if (_view != null && _view.Root != null) Destroy(_view.Root);
            }
        }

        /// <summary>
        /// Fires Left shots at Foe, Every seconds apart.
        /// </summary>
        class DefendStream : MonoBehaviour
        {
            internal Character Foe;
            internal Shot S;
            internal int Left;
            internal float Every, Next;

            void Update()
            {
                // Nothing happens when no shots are left or the next shot isn't due yet.
                if (Left <= 0 || Time.time < Next) return;
                Character c = GetComponent<Character>();
                // The remaining shots are cancelled when the drake or the foe is gone or dead, or
                // when the drake is mounted.
                if (c == null || c.IsDead() || Foe == null || Foe.IsDead()
                    || Mount.RiddenCharacter() == c) { Left = 0; return; }
                // The next time is set before firing, so a full period separates each pair of
                // shots.
                Next = Time.time + Every;
                Left--;
                FireAt(c, S, Foe, false);
            }
        }
    }
}
