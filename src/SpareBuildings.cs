using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Keeps tamed animals from damaging structures that players have placed.
    ///
    /// The gate sits on the consequence rather than on the AI: a placed
    /// structure refuses a hit that came from a tamed animal. The player's own
    /// hits and hits from untamed creatures are untouched.
    /// </summary>
    [HarmonyPatch]
    internal static class SpareBuildings
    {
        /// <summary>
        /// Where a tamed animal recently hit, and for how long and how near a
        /// hit with no attacker at all still counts as part of that attack.
        /// </summary>
        private const float Linger = 30f;
        /// <summary>
        /// Compared as a squared distance: a hit within 10 m, that is 100 squared, counts as near.
        /// </summary>
        private const float Reach = 10f;
        private static readonly List<Vector4> Recent = new List<Vector4>();

        // Damage is where a hit starts and RPC_Damage is where the owner of the
        // piece applies it, so both are gated.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static bool Sent(WearNTear __instance, HitData hit) { return !Spare(__instance, hit); }

        /// <summary>
        /// When a Harmony prefix returns false, the game's method is skipped, so a spared hit is
        /// dropped whole.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Landed(WearNTear __instance, HitData hit) { return !Spare(__instance, hit); }

        private static bool Spare(WearNTear wnt, HitData hit)
        {
            if (!Plugin.Enabled.Value || !Plugin.SpareBuildings.Value
                || wnt == null || hit == null) return false;

            Piece piece = wnt.GetComponent<Piece>();
            // Only pieces placed by a player are spared; any other piece takes the hit as usual.
            if (piece == null || !piece.IsPlacedByPlayer()) return false;

            Vector3 where = wnt.transform.position;
            Character attacker = hit.GetAttacker();
            if (attacker == null)
            {
                // A hit with no attacker at all is spared only close to, and
                // shortly after, a tamed animal's hit.
                if (!hit.m_attacker.IsNone() || !NearRecent(where)) return false;
                Plugin.Debug("[spare] " + wnt.name + " hit with no attacker (fire "
                    + hit.m_damage.m_fire.ToString("0.#") + ", lightning " + hit.m_damage.m_lightning.ToString("0.#")
                    + ", total " + hit.GetTotalDamage().ToString("0.#")
                    + ") right after a tamed animal's attack there: no damage");
                return true;
            }
            if (attacker.IsPlayer() || !attacker.IsTamed()) return false;

            // Only hits by tamed animals are recorded, so a hit with no attacker is judged only
            // against those.
            Remember(where);
            Plugin.Debug("[spare] " + attacker.name + " hit " + wnt.name + ": no damage (tamed)");
            return true;
        }

        private static void Remember(Vector3 p)
        {
            float now = Time.time;
            // Old entries are pruned on every hit, and the list is capped at 32.
            Recent.RemoveAll(v => now - v.w > Linger);
            // After pruning, a full list drops its oldest entry, so there are never more than 32.
            if (Recent.Count >= 32) Recent.RemoveAt(0);
            Recent.Add(new Vector4(p.x, p.y, p.z, now));
        }

        private static bool NearRecent(Vector3 p)
        {
            float now = Time.time;
            foreach (Vector4 v in Recent)
                if (now - v.w <= Linger && (new Vector3(v.x, v.y, v.z) - p).sqrMagnitude < Reach * Reach) return true;
            return false;
        }
    }
}
