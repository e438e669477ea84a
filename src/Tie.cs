using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Tie tamed animals on your lasso to a building piece or a tree, and take
    /// a tied one back onto the lasso. A wild beast would chew through the rope,
    /// so only tamed ones are tied.
    /// </summary>
    [HarmonyPatch]
    internal static class Tie
    {
        /// <summary>
        /// The tie point lives on the animal's ZDO. Vector3.zero means free, so a real tie point
        /// must never be exactly zero.
        /// </summary>
        private static readonly int AtKey = StringExtensionMethods.GetStableHashCode("Evremex_tie");        // Vec3, zero = not tied
        /// <summary>
        /// This holds an absolute network time in seconds. The knot is loose until then, and 0 or
        /// any past time means it holds.
        /// </summary>
        private static readonly int LooseKey = StringExtensionMethods.GetStableHashCode("Evremex_tieLoose"); // time until the knot holds again

        internal const float Length = 4f;                                // walk range from the anchor

        private const float LooseSeconds = 20f;                          // it's been struck: loose while this lasts

        /// <summary>Walk range from the knot, a little longer for a big beast.</summary>
        internal static float Reach(Character c)
        {
            // A radius of 1.5 gives 4 + (1.5 - 0.5) * 2 = 6. A radius of 0.5 or less, or a null
            // character, gives just 4.
            return Length + (c != null ? Mathf.Max(0f, c.GetRadius() - 0.5f) * 2f : 0f);
        }

        private static ZDO Zdo(Character c)
        {
            ZNetView view = Leash.View(c);
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static float Now()
        {
            // Network time lets a deadline written by the owner be compared on other peers.
            // Time.time is used only when there is no ZNet instance.
            return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
        }

        internal static bool IsTied(Character c)
        {
            ZDO z = Zdo(c);
            return z != null && z.GetVec3(AtKey, Vector3.zero) != Vector3.zero;
        }

        internal static Vector3 Anchor(Character c)
        {
            ZDO z = Zdo(c);
            return z != null ? z.GetVec3(AtKey, Vector3.zero) : Vector3.zero;
        }

        internal static bool Loose(Character c)
        {
            ZDO z = Zdo(c);
            // The default of 0 makes this false when no hit was ever recorded.
            return z != null && Now() < z.GetFloat(LooseKey, 0f);
        }

        internal static void Untie(Character c)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid() || !IsTied(c)) return;
            // Writes to the ZDO go through the owner, so ownership is claimed first.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(AtKey, Vector3.zero);
            nv.GetZDO().Set(LooseKey, 0f);
            // All three keys are reset together, so no loose deadline or piece id outlives the
            // tie.
            nv.GetZDO().Set(PieceKey, ZDOID.None);
            Plugin.Debug("[tie] untied " + c.name);
        }

        /// <summary>Clears the tie straight on a ZDO.</summary>
        internal static void Clear(ZDO z)
        {
            // An untied ZDO is left unwritten.
            if (z == null || z.GetVec3(AtKey, Vector3.zero) == Vector3.zero) return;
            z.Set(AtKey, Vector3.zero);
            z.Set(LooseKey, 0f);
            z.Set(PieceKey, ZDOID.None);
        }

        /// <summary>The creature is tied and the player holds a lasso.</summary>
        internal static bool Busy(Player p, Character c)
        {
            return IsTied(c) && Lasso.Set.Equipped(p) > 0;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Interact(Player __instance, GameObject go, bool hold, bool alt)
        {
            if (!Plugin.Enabled.Value) return true;
            // Returning true lets the game's own Interact run, and false consumes the tap. Only
            // the local player's plain tap is taken over.
            if (__instance != Player.m_localPlayer || hold || alt || go == null) return true;
            if (Tug.Active || Lasso.Set.Equipped(__instance) == 0) return true;

            Player player = __instance;

            // An animal: a tame, free one goes on your lasso; a tied one is
            // untied onto your lasso.
            Character animalHit = go.GetComponentInParent<Character>();
            if (animalHit != null && !animalHit.IsPlayer())
            {
                if (!IsTied(animalHit))
                {
                    if (!CanTake(player, animalHit)) return true;
                    // The cap counts animals already on this player's lasso.
                    if (Leash.CountMine(player.GetPlayerID()) >= Plugin.MaxLeashed.Value)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            "You can't hold more than " + Plugin.MaxLeashed.Value + " animals at once.");
                        return false;                                // this tap was meant to add one
                    }
                    Leash.CatchTamed(animalHit, player);
                    player.Message(MessageHud.MessageType.Center, animalHit.GetHoverName() + " is on your lasso.");
                    return false;
                }
                // Already tied: taking it unties it onto your lasso.
                if (Leash.CountMine(player.GetPlayerID()) >= Plugin.MaxLeashed.Value)
                {
                    player.Message(MessageHud.MessageType.Center,
                        "You can't hold more than " + Plugin.MaxLeashed.Value + " animals at once.");
                    return false;
                }
                // The tie is cleared before the lasso takes the animal, so it is never tied and
                // held at once.
                Untie(animalHit);
                Leash.CatchTamed(animalHit, player);
                player.Message(MessageHud.MessageType.Center,
                    "You untie " + animalHit.GetHoverName() + ". It's on your lasso.");
                return false;
            }

            Piece anchor = go.GetComponentInParent<Piece>();        // a post, a fence, a wall
            // A building piece wins over a tree. A tree is only looked for when no Piece is found.
            Component atComponent = (Component)anchor ?? go.GetComponentInParent<TreeBase>();
            if (atComponent == null) return true;

            List<Character> creatures = Leash.Mine();
            if (creatures.Count == 0) return true;

            Collider hit = go.GetComponent<Collider>() ?? go.GetComponentInParent<Collider>();
            Vector3 hand = Rope.Hand(player);
            // Collider.ClosestPoint needs a convex collider. A non-convex MeshCollider falls back
            // to its bounding box, and with no collider the point is 1 m above the anchor.
            bool realHit = hit != null && (!(hit is MeshCollider) || ((MeshCollider)hit).convex);
            Vector3 point = realHit ? hit.ClosestPoint(hand)
                : (hit != null ? hit.bounds.ClosestPoint(hand) : atComponent.transform.position + Vector3.up);
            // For a tree the point goes onto the trunk's axis at hand height, but at least 0.5
            // above its base. With a base at y=30 and the hand at y=29.2, the point is at y=30.5.
            if (anchor == null) // a tree trunk: tie at your hand's height
                point = new Vector3(atComponent.transform.position.x,
                    Mathf.Max(hand.y, atComponent.transform.position.y + 0.5f),
                    atComponent.transform.position.z);
            if (point == Vector3.zero) point += Vector3.up * 0.01f; // exactly-zero is the "free" marker

            ZNetView nv = atComponent.GetComponent<ZNetView>();
            string what = anchor != null ? Localization.instance.Localize(anchor.m_name) : "tree";
            int tied = 0, wild = 0;
            string names = "";
            foreach (Character c in creatures)
            {
                if (c == null || Tug.Is(c)) continue;
                // A wild animal stays on the lasso and is only counted for the message.
                if (!c.IsTamed()) { wild++; continue; }  // a wild beast chews through rope
                ZNetView v = Leash.View(c);
                Leash.Release(c, true);                  // off the lasso
                if (!v.IsOwner()) v.ClaimOwnership();
                v.GetZDO().Set(AtKey, point);
                v.GetZDO().Set(LooseKey, 0f);
                // The anchor's ZDO id lets CheckPiece free the animal once the anchor is
                // destroyed. An anchor without a valid ZNetView stores None and is never checked.
                v.GetZDO().Set(PieceKey, nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None);
                tied++;
                names += (names.Length > 0 ? ", " : "") + c.GetHoverName();
            }
            if (tied > 0)
                player.Message(MessageHud.MessageType.Center, "You tie " + names + " to the " + what + ".");
            else if (wild > 0)
                player.Message(MessageHud.MessageType.Center,
                    "Tame it first: a wild animal would chew through the rope.");
            Plugin.Debug("[tie] tied " + tied + " at " + point.ToString("0.0") + " (" + atComponent.name + ")");
            // The tap is consumed even when nothing got tied, for example when every animal is
            // wild.
            return false;
        }

        /// <summary>Can the lasso take this animal? Tame, not tied, no one holding it, not ridden, not a sea mount.</summary>
        internal static bool CanTake(Player p, Character c)
        {
            if (p == null || c == null || Lasso.Set.Equipped(p) == 0) return false;
            if (!c.IsTamed() || !Leash.Eligible(c) || IsTied(c)) return false;
            ZNetView v = Leash.View(c);
            // A holder of 0 means no one holds it.
            return v != null && v.IsValid() && Leash.Holder(v) == 0L
                && !Mount.IsRidden(c) && !Sea.IsSeaMount(c);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        private static void Hit(Character __instance, HitData hit)
        {
            if (!Plugin.Enabled.Value || __instance == null || __instance.IsPlayer()) return;
            if (!IsTied(__instance)) return;
            ZNetView v = Leash.View(__instance);
            // Only the owner writes the deadline, so peers don't write it against each other.
            if (v == null || !v.IsOwner()) return;   // one place decides: the animal's owner
            // Each hit restarts the window instead of adding to it. A hit at t=100 is loose until
            // 120, and another hit at 115 pushes that to 135.
            v.GetZDO().Set(LooseKey, Now() + LooseSeconds);  // a blow slips the knot: free motion briefly
            Plugin.Debug("[tie] " + __instance.name + " was hit: the knot slips");
        }

        /// <summary>The post the beast is tied to is gone: it is free again.</summary>
        internal static void CheckPiece(Character c)
        {
            ZDO z = Zdo(c);
            if (z == null || ZDOMan.instance == null) return;
            ZDOID pid = z.GetZDOID(PieceKey);
            // A missing ZDO for a stored piece id is taken as the post being destroyed.
            if (pid.IsNone() || ZDOMan.instance.GetZDO(pid) != null) return;
            Untie(c);
            // The tie is cleared before the rest spot is set.
            Home.Set(c, c.transform.position); // keep where it stood as the rest spot
            Plugin.Debug("[tie] " + c.name + "'s post is gone: it's free");
        }

        /// <summary>
        /// A ZDOID is stored under a pair of hashed keys, hence a pair instead of an int.
        /// </summary>
        private static readonly KeyValuePair<int, int> PieceKey = ZDO.GetHashZDOID("Evremex_tiePiece");

        /// <summary>Hover text for an animal: tied state and what E does.</summary>
        internal static string HoverLine(Character c)
        {
            if (!Plugin.Enabled.Value || c == null) return "";
            Player p = Player.m_localPlayer;
            if (!IsTied(c))
                return CanTake(p, c) ? "\n[<color=yellow><b>E</b></color>] Take on your lasso" : "";
            string s = "\n<color=#d8b080>Tied up</color>";
            if (p != null && Lasso.Set.Equipped(p) > 0) s += "\n[<color=yellow><b>E</b></color>] Untie";
            return s;
        }
    }
}
