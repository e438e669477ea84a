using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Evremex
{
    // A critter that isn't getting closer to its target: straight at it from 1.5 s
    // without progress, and moved through to it after 4 s stuck - just beside the
    // target, slightly above it.
    internal static class Squeeze
    {
        /// <summary>
        /// MaxReach: beyond 20 m flat distance nothing is tracked, so a distant critter is never
        /// pulled across the map.
        /// </summary>
        const float StraightAfter = 1.5f, StuckSeconds = 4f, MaxReach = 20f;

        // MoveTowards(Vector3 dir, bool run): the straight line at its target. Looked up
        // by reflection; if it's not found, the straight line disappears and the nudge
        // is left.
        static readonly MethodInfo MoveTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards",
            new System.Type[] { typeof(Vector3), typeof(bool) });

        class State
        {
            public float Best, Since;
        }

        /// <summary>
        /// Entries are dropped whenever a check fails or the critter arrives; past 100 entries the
        /// whole table is cleared and tracking restarts.
        /// </summary>
        static readonly Dictionary<Character, State> States = new Dictionary<Character, State>();

        internal static void Forget(Character c) { States.Remove(c); }

        /// <summary>
        /// Height is ignored so slopes and jumps don't count as progress.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        internal static void Check(BaseAI ai, Character c, Transform target, float near, bool run)
        {
            if (ai == null || c == null || target == null || Sea.IsSeaMount(c) || c.IsSwimming())
            {
                Forget(c);
                return;
            }

            Vector3 pos = c.transform.position, tgt = target.position;
            float dist = Flat(pos, tgt);
            // Inside the near distance the critter has arrived, so its stuck timer is reset.
            if (dist <= near || dist > MaxReach)
            {
                Forget(c);
                return;
            }
            State s;
            if (!States.TryGetValue(c, out s))
            {
                // The first sighting only starts the clock; nothing is forced on it.
                States[c] = new State { Best = dist, Since = Time.time };
                if (States.Count > 100) States.Clear();
                return;
            }
            // Progress must beat the best distance by over 0.5 m to restart the timer, so small
            // oscillations still count as stuck.
            if (dist < s.Best - 0.5f) { s.Best = dist; s.Since = Time.time; return; }

            float stuck = Time.time - s.Since;
            if (stuck > StuckSeconds)
            {
                // up to 0.7 m of jitter around the target
                Vector2 j = Random.insideUnitCircle * 0.7f;
                Vector3 spot = new Vector3(tgt.x + j.x, tgt.y + 0.1f, tgt.z + j.y);
                Rigidbody body = Leash.Body(c);
                if (body != null)
                {
                    body.velocity = Vector3.zero;
                    // The rigidbody is moved and stopped as well as the transform, so physics does
                    // not carry it back or keep old momentum.
                    body.position = spot;
                }
                c.transform.position = spot;
                Forget(c);
                Plugin.Debug("[squeeze] " + c.name + " was stuck " + dist.ToString("0.0")
                    + " m away: pulled through to " + target.name);
            }
            else if (stuck > StraightAfter && MoveTowards != null)
            {
                Vector3 dir = tgt - pos;
                dir.y = 0f;
                // The direction is flattened and normalized, so it only steers horizontally.
                MoveTowards.Invoke(ai, new object[] { dir.normalized, run });
            }
        }
    }
}
