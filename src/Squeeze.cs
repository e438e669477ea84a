using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Gets an animal unstuck on its way to a target.
    ///
    /// It watches how close the animal has come. While it keeps closing in,
    /// nothing is done. Once it has made no progress for a while, it is steered
    /// straight at the target; if that does not help either, it is moved to
    /// the target.
    ///
    /// "Stuck" is measured against the best the animal has done, not against
    /// the frame before it, so a closer approach of more than half a metre is
    /// needed to restart the clock.
    /// </summary>
    internal static class Squeeze
    {
        /// <summary>Seconds without progress before the animal is steered straight at its target.</summary>
        private const float StraightAfter = 1.5f;
        /// <summary>
        /// Seconds without progress before the animal is moved to the target.
        /// </summary>
        private const float StuckSeconds = 4f;

        /// <summary>
        /// Beyond this flat distance from the target nothing is forced.
        /// </summary>
        private const float MaxReach = 20f;

        private class State
        {
            public float Best;
            public float Since;
        }

        private static readonly Dictionary<Character, State> States = new Dictionary<Character, State>();
        /// <summary>
        /// Null when the method is not found; then the steering step is skipped and only the move
        /// remains.
        /// </summary>
        private static readonly MethodInfo MoveTowards
            = AccessTools.Method(typeof(BaseAI), "MoveTowards", new[] { typeof(Vector3), typeof(bool) });

        internal static void Forget(Character c) { States.Remove(c); }

        /// <summary>
        /// Height is ignored, so standing above or below the target does not count as distance.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        /// <summary>
        /// Called once per frame while the animal has a target and has not yet
        /// reached it.
        /// </summary>
        internal static void Check(BaseAI ai, Character c, Transform target, float near, bool run)
        {
            // Sea mounts and swimming animals are left alone.
            if (ai == null || c == null || target == null || Sea.IsSeaMount(c) || c.IsSwimming()) { Forget(c); return; }

            Vector3 pos = c.transform.position;
            Vector3 goal = target.position;
            float d = Flat(pos, goal);
            // Close enough already, or too far to be worth forcing.
            if (d <= near || d > MaxReach) { Forget(c); return; }

            State s;
            if (!States.TryGetValue(c, out s))
            {
                s = new State { Best = d, Since = Time.time };
                States[c] = s;
                // Past 100 animals the whole table is cleared, and every animal starts its clock
                // again.
                if (States.Count > 100) States.Clear();
                return;
            }
            // With a best of 8.0 m, the animal must get under 7.5 m to reset the clock.
            if (d < s.Best - 0.5f) { s.Best = d; s.Since = Time.time; return; }

            float stuck = Time.time - s.Since;
            if (stuck > StuckSeconds)
            {
                // A little scatter around the target, just above it.
                Vector3 off = Random.insideUnitCircle * 0.7f;
                // insideUnitCircle gives x and y, and y is used here as the z offset; the point
                // lies within 0.7 m of the target, 0.1 m above it.
                Vector3 dest = new Vector3(goal.x + off.x, goal.y + 0.1f, goal.z + off.y);
                Rigidbody body = Leash.Body(c);
                // Velocity is cleared so the animal does not carry its old motion through the
                // move; the body and the transform are both moved.
                if (body != null) { body.velocity = Vector3.zero; body.position = dest; }
                c.transform.position = dest;
                // A fresh entry is made on the next check, so the clock starts again from the new
                // spot.
                Forget(c);
                Plugin.Debug("[squeeze] " + c.name + " was stuck " + d.ToString("0.0")
                    + " m away: pulled through to " + target.name);
            }
            else if (stuck > StraightAfter && MoveTowards != null)
            {
                // Flattened and normalised, so only the direction is passed on.
                Vector3 to = goal - pos;
                to.y = 0f;
                MoveTowards.Invoke(ai, new object[] { to.normalized, run });
            }
        }
    }
}
