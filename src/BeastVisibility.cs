/*
 * Runs a slowing storm around the foe of the drake the local player rides, and mirrors it on other
 * peers. Begin builds a GameObject carrying a Blizzard at the foe and dresses it with particles
 * cloned from the poison status effect. It then broadcasts a routed message, from which each other
 * peer builds its own copy, kept in _remote by the drake's ZDOID. Every frame Update keeps the
 * storm on its foe, and every quarter second it marks nearby enemies in the static _slowed and
 * _slowBy tables. A Harmony postfix on SEMan reads those marks through SpeedFactor to cut their
 * speed. Feed adds ice, which widens both the reach and the look, and Register must run before any
 * peer messages arrive.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System;

namespace Evremex {
    // The storm a ridden drake lays on its foe. While it lasts, the foe and the owner's enemies inside
    // its reach are slowed. The reach and the look grow with the ice fed into it. Other players get a
    // copy through a routed message.
    internal class Blizzard : MonoBehaviour
    {
        internal const float Seconds = 6f;
        internal const float Radius = 5f;
        internal const float Slow = 0.5f; // half speed on the ground
        private const float LookScale = 10f;
        private const float PuffSize = 0.6f;
        /// <summary>
        /// Multiplies max particles and emission rates; a system allowing 90 particles ends up with
        /// Mathf.RoundToInt(999.99999) = 1000.
        /// </summary>
        private const float MoreParticles = 11.111111f;
        private const string Rpc = "Evremex_Blizzard";
        /// <summary>
        /// With this ice, Built gives 0.35 + 0.65 * 0.15 = 0.4475, so a fresh storm reaches about
        /// 2.24 m plus the target's radius.
        /// </summary>
        private const float StartIce = 0.15f;

        private static Blizzard _current;   // at most one storm - blowing anew replaces it
        /// <summary>
        /// Begin refuses before this time. It is set to Seconds after a start and reset to 0 when a
        /// local storm's foe dies.
        /// </summary>
        private static float _nextBlizzard;

        private static GameObject _lookPrefab;
        /// <summary>
        /// This is set only once ObjectDB exists, so the poison lookup runs once even when it finds
        /// nothing. Calls made earlier leave it unset and try again later.
        /// </summary>
        private static bool _lookTried;
        private static bool _shapesLogged;
        /// <summary>
        /// The ZRoutedRpc instance that already holds the handler, so Register can be called
        /// repeatedly and registers again only on a new instance.
        /// </summary>
        private static ZRoutedRpc _rpcOn;

        private static readonly Color Icy = new Color(0.85f, 0.93f, 1f, 1f);
        /// <summary>
        /// Maps each marked character to the time its slow lapses. The table is shared by the local
        /// storm and all remote copies.
        /// </summary>
        private static readonly Dictionary<Character, float> _slowed = new Dictionary<Character, float>();
        /// <summary>
        /// The speed factor for each marked character, always written together with _slowed.
        /// </summary>
        private static readonly Dictionary<Character, float> _slowBy = new Dictionary<Character, float>();
        /// <summary>
        /// Copies built from other peers' messages, at most one per drake.
        /// </summary>
        private static readonly Dictionary<ZDOID, Blizzard> _remote = new Dictionary<ZDOID, Blizzard>();

        internal Character Owner;
        internal Character Foe;
        internal float Until;
        /// <summary>
        /// True for copies built from messages. They never send, and they never reset the local
        /// cooldown.
        /// </summary>
        private bool _theirs;
        private ZDOID _drakeId;
        /// <summary>
        /// Throttles ice updates to one message per 0.1 s.
        /// </summary>
        private float _nextSend;
        private GameObject _look;
        private float _nextTick;
        private bool _ending;
        private float _ice = StartIce;
        private readonly List<ParticleSystem> _ps = new List<ParticleSystem>();

        internal static void Begin(Character drake, Character foe)
        {
            // Only the drake the local player rides, per Mount.RiddenCharacter, can start a storm,
            // and never on itself or on a missing or dead foe.
            if (drake == null || foe == null || foe.IsDead() || foe == drake || Mount.RiddenCharacter() != drake) {
                return;
            }
            // The cooldown equals the storm's length, so a new storm starts six seconds after the
            // last one unless that one's foe died.
            if (Time.time < _nextBlizzard) {
                return;
            }
            if (_current != null) {
                // End sends the "over" message because the old storm is still _current, so peers
                // drop it before the new start message arrives.
                _current.End(false);
            }
            _nextBlizzard = Time.time + Seconds;
            Blizzard storm = Make(drake, foe, Seconds, StartIce);
            _current = storm;
            // Message 0 tells every other peer to build its own copy.
            storm.Send(0, storm._ice);
            Plugin.Debug("[blizzard] on " + foe.name + " for " + Seconds.ToString("0") + " s (" + storm._ps.Count + " particle systems)");
        }

        private static Blizzard Make(Character drake, Character foe, float seconds, float ice)
        {
            GameObject go = new GameObject(Rpc);
            go.transform.position = foe.transform.position;
            Blizzard storm = go.AddComponent<Blizzard>();
            storm.Owner = drake;
            storm.Foe = foe;
            storm.Until = Time.time + seconds;
            storm._ice = ice;
            // This id keys the remote copies; while it is None, Send does nothing.
            storm._drakeId = drake.GetZDOID();
            storm.Dress();
            return storm;
        }

        // what: 0 a new storm, 1 new ice, 2 the storm is over
        private void Send(int what, float ice)
        {
            // Copies from other peers never send, so a message is never echoed back.
            if (_theirs || ZRoutedRpc.instance == null || _drakeId.IsNone()) {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(_drakeId);
            pkg.Write(what);
            pkg.Write(Foe != null ? Foe.GetZDOID() : ZDOID.None);
            // Sends the time left, not an absolute time, so the receiver counts it from its own
            // Time.time in Make.
            pkg.Write(Mathf.Max(0f, Until - Time.time));
            pkg.Write(ice);
            // Target 0L sends to every peer, including this one, which is why OnMessage drops its
            // own session id.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _rpcOn) {
                return;
            }
            rpc.Register<ZPackage>(Rpc, new Action<long, ZPackage>(OnMessage));
            _rpcOn = rpc;
        }

        private static void OnMessage(long sender, ZPackage p)
        {
            try {
                // Fields are read in the order Send writes them. A short package throws and ends
                // in the catch below.
                ZDOID drakeId = p.ReadZDOID();
                int what = p.ReadInt();
                ZDOID foeId = p.ReadZDOID();
                float seconds = p.ReadSingle();
                float ice = p.ReadSingle();
                if (sender == ZDOMan.GetSessionID()) {
                    return;
                }
                Blizzard storm;
                _remote.TryGetValue(drakeId, out storm);
                // A destroyed copy compares equal to null in Unity. Destroyed or ending entries
                // are dropped so the message can build a fresh copy.
                if (storm == null || storm._ending) {
                    _remote.Remove(drakeId);
                    storm = null;
                }
                if (what == 2) {
                    if (storm != null) {
                        storm.End(false);
                    }
                    return;
                }
                // An ice update with no known copy also builds one, so a peer that missed the
                // start still sees the storm with the remaining time and ice.
                if (what == 0 || storm == null) {
                    if (storm != null) {
                        storm.End(false);
                    }
                    if (ZNetScene.instance == null) {
                        return;
                    }
                    // If either the drake or the foe is not loaded on this peer, nothing is shown.
                    GameObject drakeGo = ZNetScene.instance.FindInstance(drakeId);
                    GameObject foeGo = ZNetScene.instance.FindInstance(foeId);
                    Character drake = drakeGo != null ? drakeGo.GetComponent<Character>() : null;
                    Character foe = foeGo != null ? foeGo.GetComponent<Character>() : null;
                    if (drake == null || foe == null || foe.IsDead()) {
                        return;
                    }
                    storm = Make(drake, foe, seconds, ice);
                    storm._theirs = true;
                    _remote[drakeId] = storm;
                    return;
                }
                // Only a live copy and an ice update reach this point.
                storm.SetIce(ice);
            }
            catch (Exception e) {
                Plugin.Debug("[blizzard] bad message: " + e.Message);
            }
        }

        private void SetIce(float ice)
        {
            // The clamp keeps ice at most 1, which Feed relies on to detect the moment it fills.
            _ice = Mathf.Clamp01(ice);
            if (_look != null) {
                _look.transform.localScale = Vector3.one * LookScale * Built(_ice);
            }
        }

        // The look is borrowed from the poison status effect: its first start effect that carries particles.
        private static GameObject LookPrefab()
        {
            if (_lookTried) {
                return _lookPrefab;
            }
            if (ObjectDB.instance == null) {
                return null;
            }
            _lookTried = true;
            StatusEffect poison = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison"));
            List<string> names = new List<string>();
            if (poison != null && poison.m_startEffects != null && poison.m_startEffects.m_effectPrefabs != null) {
                foreach (EffectList.EffectData effect in poison.m_startEffects.m_effectPrefabs) {
                    if (effect == null || effect.m_prefab == null) {
                        continue;
                    }
                    names.Add(effect.m_prefab.name);
                    // Takes the first prefab with a particle system anywhere beneath it, inactive
                    // children included.
                    if (_lookPrefab == null && effect.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null) {
                        _lookPrefab = effect.m_prefab;
                    }
                }
            }
            Plugin.Debug("[blizzard] poison effects: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none") + " -> look " + (_lookPrefab != null ? _lookPrefab.name : "none"));
            return _lookPrefab;
        }

        private void Dress()
        {
            GameObject prefab = LookPrefab();
            if (prefab == null) {
                return;
            }
            List<string> shapes = new List<string>();
            GameObject look = Instantiate<GameObject>(prefab, transform);
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            // The clone stays local: removing ZNetView keeps it out of network sync, and removing
            // TimedDestruction leaves its lifetime to End.
            foreach (ZNetView view in look.GetComponentsInChildren<ZNetView>(true)) {
                Destroy(view);
            }
            foreach (TimedDestruction timed in look.GetComponentsInChildren<TimedDestruction>(true)) {
                Destroy(timed);
            }
            foreach (ParticleSystem ps in look.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy scaling lets the transform scale set from LookScale and Built reach
                // the particles themselves.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Looping keeps the particles emitting until End stops them.
                main.loop = true;
                main.startColor = Recolour(main.startColor);
                main.maxParticles = Mathf.RoundToInt(main.maxParticles * MoreParticles);
                main.startSizeMultiplier *= PuffSize;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTimeMultiplier *= MoreParticles;
                emission.rateOverDistanceMultiplier *= MoreParticles;
                ParticleSystem.ShapeModule shape = ps.shape;
                shapes.Add(ps.name + " " + (shape.enabled ? shape.shapeType + " r" + shape.radius.ToString("0.00") : "no shape") + " size " + main.startSizeMultiplier.ToString("0.00") + " rate " + emission.rateOverTimeMultiplier.ToString("0"));
                ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
                if (overLife.enabled) {
                    overLife.color = Recolour(overLife.color);
                }
                ParticleSystemRenderer psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                // Reading .material gives this renderer its own material copy, so tinting it
                // leaves the shared prefab alone; the original alpha is kept.
                if (psRenderer != null && psRenderer.material != null && psRenderer.material.HasProperty("_Color")) {
                    Color old = psRenderer.material.color;
                    psRenderer.material.color = new Color(Icy.r, Icy.g, Icy.b, old.a);
                }
                ps.Play(true);
                _ps.Add(ps);
            }
            _look = look;
            // At the starting ice of 0.15 the scale is 10 * 0.4475 = 4.475.
            look.transform.localScale = Vector3.one * LookScale * Built(_ice);
            look.SetActive(true);
            if (!_shapesLogged) {
                _shapesLogged = true;
                Plugin.Debug("[blizzard] look x" + LookScale.ToString("0") + ": " + string.Join("; ", shapes.ToArray()));
            }
        }

        private static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient g)
        {
            // Any other mode is treated as a single colour.
            switch (g.mode) {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Tint(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tint(g.colorMin), Tint(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin), Tint(g.gradientMax));
                default:
                    return new ParticleSystem.MinMaxGradient(Tint(g.color));
            }
        }

        private static Color Tint(Color c)
        {
            // The brightness floor keeps dark source colours icy; a colour whose brightest channel
            // is 0.2 becomes Icy times 0.55, which is (0.4675, 0.5115, 0.55).
            float bright = Mathf.Max(0.55f, c.maxColorComponent);
            return new Color(Icy.r * bright, Icy.g * bright, Icy.b * bright, c.a);
        }

        private static Gradient Tint(Gradient g)
        {
            if (g == null) {
                return null;
            }
            // colorKeys returns a copy, so editing it and building a new Gradient leaves the
            // source gradient untouched.
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) {
                keys[i].color = Tint(keys[i].color);
            }
            Gradient tinted = new Gradient();
            tinted.SetKeys(keys, g.alphaKeys);
            return tinted;
        }

        // The reach and the look scale with the ice: a third at the start, in full once filled.
        private static float Built(float ice)
        {
            // Ice 0 gives 0.35 and ice 1 gives 1, so the reach runs from 1.75 m to 5 m and the
            // speed factor from 0.825 to 0.5.
            return 0.35f + 0.65f * Mathf.Clamp01(ice);
        }

        internal static void Feed(float amount)
        {
            Blizzard storm = _current;
            // Only the local current storm is fed; remote copies change only through messages.
            if (storm == null || storm._ending || amount <= 0f) {
                return;
            }
            float before = storm._ice;
            storm.SetIce(storm._ice + amount);
            // Besides the throttle, the moment ice fills is always sent, so peers see the full
            // size at once.
            if (Time.time >= storm._nextSend || (storm._ice >= 1f && before < 1f)) {
                storm._nextSend = Time.time + 0.1f;
                storm.Send(1, storm._ice);
            }
            if (before < 1f && storm._ice >= 1f) {
                Plugin.Debug("[blizzard] full of ice");
            }
        }

        private void Update()
        {
            if (_ending) {
                return;
            }
            // A vanished or dead foe ends the storm with died set, which lifts the cooldown.
            if (Foe == null || Foe.IsDead()) {
                End(true);
                return;
            }
            if (Time.time >= Until) {
                End(false);
                return;
            }
            transform.position = Foe.transform.position;
            if (Time.time < _nextTick) {
                return;
            }
            // Scans every 0.25 s and marks each hit for 0.4 s, so a slow outlasts the gap between
            // scans and lapses soon after the target leaves the storm.
            _nextTick = Time.time + 0.25f;
            Vector3 centre = Foe.transform.position;
            foreach (Character c in Character.GetAllCharacters()) {
                // Players and the owner are never slowed. Others count only if they are the foe or
                // an enemy of the owner per BaseAI.IsEnemy.
                if (c == null || c.IsDead() || c == Owner || c.IsPlayer()) {
                    continue;
                }
                if (c != Foe && (Owner == null || !BaseAI.IsEnemy(Owner, c))) {
                    continue;
                }
                Vector3 offset = c.transform.position - centre;
                // Distance is measured flat, ignoring height.
                offset.y = 0f;
                if (offset.magnitude > Radius * Built(_ice) + c.GetRadius()) {
                    continue;
                }
                _slowed[c] = Time.time + 0.4f;
                // With ice full the factor is 1 - 0.5 * 1 = 0.5; at the start it is 1 - 0.5 *
                // 0.4475, about 0.776.
                _slowBy[c] = 1f - Slow * Built(_ice);
            }
            // Entries are never removed one by one. Past 100 entries both tables are cleared, and
            // slows resume at the next scan.
            if (_slowed.Count > 100) {
                _slowed.Clear();
                _slowBy.Clear();
            }
        }

        private void End(bool died)
        {
            if (_ending) {
                return;
            }
            _ending = true;
            // Only the local current storm clears _current and tells peers the storm is over.
            if (_current == this) {
                _current = null;
                Send(2, _ice);
            }
            Blizzard known;
            if (_theirs && _remote.TryGetValue(_drakeId, out known) && known == this) {
                _remote.Remove(_drakeId);
            }
            // After a local foe's death the next hit may start a new storm at once.
            if (died && !_theirs) {
                _nextBlizzard = 0f;
            }
            Plugin.Debug("[blizzard] over" + (died ? ": the enemy died, the next hit makes a new blizzard" : ""));
            // Stopping emission lets the particles already out fade, and the object is destroyed
            // 2.5 s later.
            foreach (ParticleSystem ps in _ps) {
                if (ps != null) {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            Destroy(gameObject, 2.5f);
        }

        /// <summary>
        /// Seconds left until Begin will accept a new storm, never negative.
        /// </summary>
        internal static float WaitLeft()
        {
            return Mathf.Max(0f, _nextBlizzard - Time.time);
        }

        internal static float SpeedFactor(Character c)
        {
            float until;
            // Characters that are null, unmarked or whose mark has lapsed keep full speed.
            if (c == null || !_slowed.TryGetValue(c, out until) || Time.time >= until) {
                return 1f;
            }
            float by;
            if (!_slowBy.TryGetValue(c, out by)) {
                return Slow;
            }
            return by;
        }
    }

    /// <summary>
    /// Applies the storm's slow by scaling the speed SEMan computes, whenever the plugin is
    /// enabled.
    /// </summary>
    [HarmonyPatch]
    internal static class BlizzardSlow
    {
        /// <summary>
        /// Reflection on SEMan's m_character field; if the field is not found, the patch does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo SemanChar = AccessTools.Field(typeof(SEMan), "m_character");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static void Slowed(SEMan __instance, ref float speed)
        {
            if (!Plugin.Enabled.Value || SemanChar == null) {
                return;
            }
            Character c = SemanChar.GetValue(__instance) as Character;
            float factor = Blizzard.SpeedFactor(c);
            // The factor only ever lowers speed; an unslowed character's speed is left untouched.
            if (factor < 1f) {
                speed = speed * factor;
            }
        }
    }
}
