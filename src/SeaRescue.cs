using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // A drake that threw its rider into the sea comes back for them: it follows the
    // stored player (any distance, even across the sea) and lands beside them.
    [HarmonyPatch]
    internal static class SeaRescue
    {
        /// <summary>
        /// Stores the player ID of the thrown rider; 0 means nobody.
        /// </summary>
        internal static readonly int RiderKey = "Evremex_seaRider".GetStableHashCode();

        // the player this drake is coming for (0 none)
        internal static long Following(Character c)
        {
            ZNetView nv = Leash.View(c);
            return nv && nv.IsValid() ? nv.GetZDO().GetLong(RiderKey, 0L) : 0L;
        }

        internal static void Mark(Character c, Player p)
        {
            ZNetView nv = Leash.View(c);
            if (c == null || p == null || nv == null || !nv.IsValid()) return;
            // Ownership is taken so this write goes through and the rescue AI, which runs only on
            // the owner, runs here.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(RiderKey, p.GetPlayerID());
        }

        internal static void Clear(Character c, string why)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO().GetLong(RiderKey, 0L) == 0L) return;
            if (!nv.IsOwner()) return;
            nv.GetZDO().Set(RiderKey, 0L);
        }

        /// <summary>
        /// Deeper than 1.2 m counts as sea.
        /// </summary>
        static bool AtSea(Vector3 p) { return Drake.WaterDepth(p) > 1.2f; }
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        // mounting a drake whose courage is gone, anywhere the sea is involved (over it or on
        // its shore): no one rides it into the deep, whether they steered it there or jumped
        // on while it waited on the beach (it might plunge off any moment); feeding restores it
        internal static bool RefuseRide(Player p, Character c)
        {
            // Refuses only in Offering mode with no courage left, and only when the drake or the
            // player is at sea.
            if (!Drake.Is(c) || SeaCourage.Mode != "Offering" || SeaCourage.Left(c) > 0f) return false;
            if (!AtSea(c.transform.position) && !AtSea(p.transform.position)) return false;
            p.Message(MessageHud.MessageType.Center,
                c.GetHoverName() + " won't let you on over the sea: its courage is gone. Swim to land.");
            return true;
        }

        // fly to the stored player instead of following/wandering; runs BEFORE the vanilla
        // tamed-creature AI. When neither the drake nor the player is at sea it hands back
        // to normal control immediately.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        static bool Follow(MonsterAI __instance, float dt,
            Character ___m_character, ZNetView ___m_nview, ref bool __result)
        {
            var c = ___m_character;
            // Only the owner steers the rescue; everyone else keeps the vanilla AI.
            if (!Plugin.Enabled.Value || c == null || ___m_nview == null ||
                !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
            long needId = ___m_nview.GetZDO().GetLong(RiderKey, 0L);
            if (needId == 0 || !Drake.Is(c) || c.IsDead()) return true;
            if (Mount.IsRidden(c)) { Clear(c, "ridden again"); return true; }
            Player p = Leash.FindPlayer(needId);
            if (p == null) { Clear(c, "its rider is gone"); return true; }

            // Returning false skips the vanilla UpdateAI, and __result then reports the update as
            // handled.
            __result = true;
            // No move direction is set, so the drake holds where it is.
            if (p.IsDead()) return false;   // wait at the body until they respawn

            Vector3 pos = c.transform.position, ppos = p.transform.position;
            // neither the drake nor its rider involves the sea: go back to normal pet control
            // (a drake can be left idle out of reach while its rider swims or is over water)
            if (!AtSea(pos) && !AtSea(ppos)) { Clear(c, "back over land"); return true; }
            if (!c.IsFlying()) c.TakeOff();
            // land to the rider's right side (any direction), high enough to clear terrain,
            // and do not hover right next to them - point a few metres out to the side
            Vector3 side = Vector3.Cross(Vector3.up, p.transform.forward);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            const float Hover = 2f, Beside = 2.5f, Near = 1.5f;
            Vector3 want = ppos + side.normalized * Beside;
            // The target height is at least water level plus 2 m. With water at 30 and a swimmer
            // at 29.5, the drake aims for 32.
            want.y = Mathf.Max(ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : ppos.y, ppos.y) + Hover;
            Vector3 t = want - pos; t.y = 0f;
            // A height gap of 4 m or more gives full climb or descent speed; smaller gaps scale
            // down.
            float up = Mathf.Clamp((want.y - pos.y) * 0.25f, -1f, 1f);   // allow descending
            // Within 1.5 m horizontally only height is corrected, so the drake does not circle the
            // spot.
            Vector3 dir = (t.magnitude > Near ? t.normalized : Vector3.zero) + Vector3.up * up;
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            c.SetMoveDir(dir);
            c.SetRun(t.magnitude > 15f);
            // Once close, it turns to face the player instead of its travel direction.
            Vector3 look = t.sqrMagnitude > 0.5f ? t.normalized : ppos - pos;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) c.SetLookDir(look.normalized, 0f);
            return false;
        }

        // dying: a drake coming for this player is stored from the sea
        // and leaves after a moment
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        static void Died(Player __instance)
        {
            // Only the local player's own death is handled on this client.
            if (!Plugin.Enabled.Value || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                long id = __instance.GetPlayerID();
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && !c.IsDead() && Drake.Is(c) && Following(c) == id
                        && Favorite.StoreFromSea(__instance, c))
                        Plugin.Instance.StartCoroutine(Leave(c));
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[sea] " + ex); }
        }

        static System.Collections.IEnumerator Leave(Character c)
        {
            // a second for the death message
            yield return new WaitForSeconds(1.2f);
            // The drake may have been destroyed during the wait.
            if (c != null) Glow.Leave(c, true);
        }
    }
}
