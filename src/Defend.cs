/*
 * Decides each tick whether a tamed, armed creature should fight. Active gates on the settings and
 * on CanFight, then picks an anchor through Anchor and FixedAnchor and decides whether the
 * creature has strayed too far and must walk back. If it may stay, Active scans the shared Threats
 * list for an enemy close enough, and on a hit calls Ready to make the creature alert.
 * Per-creature state lives in a Look record in Looks, re-evaluated at most every 0.75 s, and
 * Returning reads the same record to report the walk-back target.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>Decides when a tamed monster fights: only armed creatures defend, only against hostile
    /// creatures near the spot they are anchored to, and they turn back when they chase too far.</summary>
    internal static class Defend
    {
        /// <summary>
        /// Cache of the CanFight answer per creature, so the inventory is scanned once per creature
        /// and not every tick.
        /// </summary>
        private static readonly Dictionary<Character, bool> Fighters = new Dictionary<Character, bool>();

        /// <summary>A creature only defends when its inventory holds a weapon with an attack
        /// animation. The answer is cached per creature.</summary>
        internal static bool CanFight(Character c)
        {
            if (Fighters.TryGetValue(c, out bool can)) return can;
            can = false;
            if (c is Humanoid h && h.GetInventory() != null)
                foreach (var item in h.GetInventory().GetAllItems())
                    if (item != null && item.IsWeapon() && item.m_shared.m_attack != null &&
                        !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation))
                    { can = true; break; }

            // When the cache passes 300 entries it is emptied whole, not trimmed, and this
            // creature's answer is stored fresh afterwards.
            if (Fighters.Count > 300) Fighters.Clear();
            Fighters[c] = can;
            return can;
        }

        /// <summary>Every living, untamed, non-player creature with a non-animal AI. The list is
        /// rebuilt at most every half second.</summary>
        internal static List<Character> Threats()
        {
            // Every caller within the same half second gets the same list instance, so callers
            // must not modify it. The -99 start value makes the first call always rebuild.
            if (Time.time - _threatsAt < 0.5f) return _threats;
            _threatsAt = Time.time;
            _threats.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                BaseAI ai = c.GetBaseAI();
                if (ai == null || ai is AnimalAI) continue; // only hostile NPCs count as a threat
                _threats.Add(c);
            }
            return _threats;
        }
        private static readonly List<Character> _threats = new List<Character>();
        private static float _threatsAt = -99f;

        // Range checks are measured from the spot a defender is anchored to, not from the creature,
        // so its aggro circle doesn't slide along with it.
        private const float ChaseRoom = 12f;   // headroom beyond the leash
        private const float KeepFighting = 5f; // fight on this much past the limit once engaged

        /// <summary>
        /// Horizontal distance only, so height differences on slopes or ledges don't push a
        /// creature in or out of range.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// A fixed anchor clears the remembered spot. Without one, the creature's position at the
        /// first such call is kept in l.From and returned until cleared or moved. Such an anchor is
        /// game-led, so the walk-back rule applies to it.
        /// </summary>
        private static Vector3 Anchor(BaseAI ai, Character c, Vector3? post, Defend.Look l, out bool fromSpot, out bool gameLed)
        {
            fromSpot = false;
            Vector3 have;
            if (FixedAnchor(ai, c, post, out have, out gameLed))
            {
                l.HasFrom = false;
                return have;
            }
            fromSpot = true;
            gameLed = true;
            if (!l.HasFrom)
            {
                l.From = c.transform.position;
                l.HasFrom = true;
            }
            return l.From;
        }

        /// <summary>
        /// Sources are tried in priority order: explicit post, stay order, leash holder, follow-you
        /// owner, the game's own follow target, then nearest totem. Only the game follow target
        /// sets gameLed.
        /// </summary>
        private static bool FixedAnchor(BaseAI ai, Character c, Vector3? post, out Vector3 at, out bool gameLed)
        {
            at = Vector3.zero;
            gameLed = false;
            if (post.HasValue)
            {
                at = post.Value;
                return true;
            }

            if (Orders.StayAt(c, out at)) return true;
            Player chase = Leash.FindPlayer(Leash.Holder(Fast.AIView.Invoke(ai)));
            if (chase != null)
            {
                at = chase.transform.position;
                return true;
            }

            Player follower;
            if (Home.FollowsYou(c, out follower))
            {
                at = follower.transform.position;
                return true;
            }

            MonsterAI home = ai as MonsterAI;
            GameObject follow = home != null ? home.GetFollowTarget() : null;
            if (follow != null)
            {
                at = follow.transform.position;
                gameLed = true;
                return true;
            }

            Totem post2 = Totem.Nearest(c.transform.position, Plugin.TotemRange.Value);
            if (post2 != null)
            {
                at = post2.transform.position;
                return true;
            }

            return false;
        }

        /// <summary>Makes the creature alert instead of fleeing, so it faces and attacks what is
        /// in range.</summary>
        private static readonly System.Reflection.MethodInfo SetAlertedM = AccessTools.Method(typeof(BaseAI), "SetAlerted");

        /// <summary>
        /// Must run before alerting: with m_fleeIfNotAlerted set, the creature would run away
        /// instead of engaging.
        /// </summary>
        internal static void Ready(BaseAI ai, Character c)
        {
            MonsterAI alertable = ai as MonsterAI;
            if (alertable == null) return;
            if (alertable.m_fleeIfNotAlerted)
            {
                alertable.m_fleeIfNotAlerted = false;
                Plugin.Debug("[defend] " + c.name + " no longer runs from enemies before it is alerted");
            }

            // SetAlerted is called by reflection, and only when the method was found and the AI is
            // not already alerted.
            if (!ai.IsAlerted() && SetAlertedM != null)
                SetAlertedM.Invoke(ai, new object[] { true });
        }

        /// <summary>The spot a defender that chased too far is walking back to, while it does.</summary>
        internal static bool Returning(Character c, out Vector3 to)
        {
            to = Vector3.zero;
            Defend.Look l;
            // Only a creature with an active walk-back (Back set by Active) reports a target.
            if (c == null || !Defend.Looks.TryGetValue(c, out l) || !l.Back)
                return false;

            to = l.BackTo;
            return true;
        }

        private static readonly Dictionary<Character, Defend.Look> Looks = new Dictionary<Character, Defend.Look>();
        /// <summary>
        /// Per-creature decision state: Threat is the last answer, valid until Until. Back and
        /// BackTo describe a walk-back, and From is the remembered spot for creatures without a
        /// fixed anchor.
        /// </summary>
        private class Look
        {
            public bool Threat, Back, HasFrom;
            public float Until, BackUntil;
            public Vector3 From, BackTo;
        }

        internal static bool Active(BaseAI ai, Character c, Vector3? post = null)
        {
            if (!Plugin.TamedDefend.Value || !(ai is MonsterAI) || c == null || !c.IsTamed()
                || Sea.IsSeaMount(c) || !CanFight(c)) return false;

            Defend.Look l;
            // The cached answer is reused for 0.75 s. After that an existing Look is reused and
            // recomputed.
            if (Defend.Looks.TryGetValue(c, out l) && Time.time < l.Until) return l.Threat;
            if (l == null)
            {
                l = new Defend.Look();
                Defend.Looks[c] = l;
                if (Defend.Looks.Count > 300) Defend.Looks.Clear();
            }
            l.Until = Time.time + 0.75f;

            // The previous answer is kept as engaged, so an engaged fighter gets the KeepFighting
            // margin below.
            bool engaged = l.Threat;
            bool away = l.Back;
            l.Threat = false;
            Vector3 anchor;
            bool fromSpot;
            bool gameLed;
            anchor = Anchor(ai, c, post, l, out fromSpot, out gameLed);

            float limit = Plugin.ChaseLimit.Value;
            float back = Flat(c.transform.position, anchor);
            // Walk-back only applies to game-led anchors. Example with limit 20: it starts once
            // the creature is beyond 32 m, then continues while it is farther than 10 m or for 4 s
            // after starting, whichever lasts longer.
            bool retreat = gameLed && (back > limit + ChaseRoom
                || (away && (back > limit * 0.5f || Time.time < l.BackUntil)));
            // BackUntil is set only on the transition into retreat, so the 4 s minimum is not
            // extended each evaluation.
            if (retreat && !away)
            {
                l.BackUntil = Time.time + 4f;
                Plugin.Debug("[defend] " + c.name + " chased " + back.ToString("0") + " m away: it comes back");
            }
            l.Back = retreat;
            l.BackTo = anchor;
            // A returning creature never reports a threat, so it doesn't turn around mid-retreat.
            if (retreat) return false;

            float range = Plugin.DefendRange.Value;
            foreach (Character other in Threats())
            {
                if (other == null || other == c || other.IsDead() || !BaseAI.IsEnemy(c, other)) continue;
                // Enemies too far from the anchor are ignored. Once engaged, the cutoff grows by 5
                // m so a fight at the edge doesn't flicker on and off.
                if (Flat(other.transform.position, anchor) > limit + (engaged ? KeepFighting : 0f))
                    continue;

                // With a post, distance is measured from the post and reduced by Tie.Reach.
                // Otherwise it is measured from the creature itself.
                Vector3 near = post.HasValue ? post.Value : c.transform.position;
                Vector3 gap = other.transform.position - near;
                gap.y = 0f;
                float dist = gap.magnitude - (post.HasValue ? Tie.Reach(c) : 0f);
                // For a fixed non-post anchor, an enemy close to the anchor counts even if the
                // creature itself is farther away.
                if (!post.HasValue && !fromSpot)
                    dist = Mathf.Min(dist, Flat(other.transform.position, anchor));
                if (dist <= range)
                {
                    l.Threat = true;
                    break;
                }
            }

            // Reset only when no threat was found, so the spot stays put during a fight and the
            // creature's chase is measured from where it started.
            if (!l.Threat)
            {
                // Without a fixed anchor the spot follows the creature while nothing threatens it.
                if (fromSpot) l.From = c.transform.position;
            }

            if (l.Threat) Ready(ai, c);
            if (l.Threat && !engaged) Plugin.Debug("[defend] " + c.name + " sees a threat: it fights");
            else if (!l.Threat && engaged) Plugin.Debug("[defend] " + c.name + ": no enemy within reach any more");
            return l.Threat;
        }
    }
}
