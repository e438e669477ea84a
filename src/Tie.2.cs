using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

// A tamed creature on your lasso can be tied to a building piece or a tree.
// Use the lasso on the anchor: the knot is stored on the creature's ZDO,
// a hit loosens it for a while, and using the lasso on a tied creature
// unties it and takes it back on the lasso.
[HarmonyPatch]
internal static class Tie
{
    internal const float Length = 4f;
    private const float LooseSeconds = 20f;
    private static readonly int AtKey = "Evremex_tie".GetStableHashCode();
    private static readonly int LooseKey = "Evremex_tieLoose".GetStableHashCode();
    private static readonly KeyValuePair<int, int> PieceKey = ZDO.GetHashZDOID("Evremex_tiePiece");

    private static ZDO Zdo(Character c)
    {
        var v = Leash.View(c);
        return v != null && v.IsValid() ? v.GetZDO() : null;
    }

    // Network time when available, else local time.
    private static float Now() => ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

    internal static bool IsTied(Character c)
    {
        var z = Zdo(c);
        // The knot position doubles as the tied flag: any non-zero vector means tied.
        return z != null && z.GetVec3(AtKey, Vector3.zero) != Vector3.zero;
    }

    internal static Vector3 Anchor(Character c)
    {
        var z = Zdo(c);
        return z != null ? z.GetVec3(AtKey, Vector3.zero) : Vector3.zero;
    }

    internal static bool Loose(Character c)
    {
        var z = Zdo(c);
        return z != null && Now() < z.GetFloat(LooseKey, 0f);
    }

    internal static void Untie(Character c)
    {
        var v = Leash.View(c);
        if (v == null || !v.IsValid() || !IsTied(c)) return;
        // Claiming ownership first lets this client write the cleared fields to the shared ZDO.
        if (!v.IsOwner()) v.ClaimOwnership();
        v.GetZDO().Set(AtKey, Vector3.zero);
        v.GetZDO().Set(LooseKey, 0f);
        v.GetZDO().Set(PieceKey, ZDOID.None);
        Plugin.Debug($"[tie] untied {c.name}");
    }

    // Clears the knot directly on a ZDO.
    internal static void Clear(ZDO z)
    {
        // Does nothing when no knot is stored, so it never rewrites an untied ZDO.
        if (z == null || z.GetVec3(AtKey, Vector3.zero) == Vector3.zero) return;
        z.Set(AtKey, Vector3.zero);
        z.Set(LooseKey, 0f);
        z.Set(PieceKey, ZDOID.None);
    }

    // A tied creature while a lasso is equipped.
    internal static bool Busy(Player p, Character c) => IsTied(c) && Lasso.Set.Equipped(p) > 0;

    // Using the lasso on a tied creature unties it onto your lasso; using it
    // on a piece or tree ties every tamed creature on your lasso there.
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "Interact")]
    [HarmonyPrefix]
    private static bool Interact(Player __instance, GameObject go, bool hold, bool alt)
    {
        // Returning true hands the interaction back to the game; any early exit here leaves
        // vanilla behaviour untouched.
        if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || hold || alt
            || go == null || Tug.Active || Lasso.Set.Equipped(__instance) == 0) return true;
        var player = __instance;
        var creature = go.GetComponentInParent<Character>();
        // On a tied creature: untie it and take it onto your lasso.
        if (creature != null && !creature.IsPlayer())
        {
            if (!IsTied(creature)) return true;   // not tied
            // Untying counts toward the leash limit, so at the limit the creature stays tied and
            // the click is consumed.
            if (Leash.CountMine(player.GetPlayerID()) >= Plugin.MaxLeashed.Value)
            {
                player.Message(MessageHud.MessageType.Center, $"You can't hold more than {Plugin.MaxLeashed.Value} animals at once.");
                return false;
            }
            Untie(creature);
            Leash.CatchTamed(creature, player);
            player.Message(MessageHud.MessageType.Center, $"You untie {creature.GetHoverName()}. It's on your lasso.");
            return false;
        }
        var piece = go.GetComponentInParent<Piece>();
        Component anchor = piece;
        if (anchor == null) anchor = go.GetComponentInParent<TreeBase>();
        if (anchor == null) return true;
        var captives = Leash.Mine();
        if (captives.Count == 0) return true;
        var col = go.GetComponent<Collider>();
        if (col == null) col = go.GetComponentInParent<Collider>();
        // The knot sits at the point of the collider closest to the hand; a
        // non-convex mesh uses its bounds instead, and a tree ties at its
        // trunk at hand height.
        var hand = Rope.Hand(player);
        // Collider.ClosestPoint only works on convex colliders, so a non-convex MeshCollider falls
        // back to its bounds, and a missing collider falls back to a point one unit above the
        // anchor.
        var convex = col != null && !(col is MeshCollider mc && !mc.convex);
        var knot = !convex
            ? (col != null ? col.bounds.ClosestPoint(hand) : anchor.transform.position + Vector3.up)
            : col.ClosestPoint(hand);
        // Trees tie at the trunk centre, at hand height but never lower than half a unit above the
        // tree's base; e.g. a hand at y 10 on a tree at y 12 ties at y 12.5.
        if (piece == null)
            knot = new Vector3(anchor.transform.position.x,
                Mathf.Max(hand.y, anchor.transform.position.y + 0.5f), anchor.transform.position.z);
        // A knot at exactly the world origin would be indistinguishable from "untied", since
        // IsTied treats Vector3.zero as no knot; nudging it up keeps it stored.
        if (knot == Vector3.zero) knot += Vector3.up * 0.01f;   // zero reads as untied
        var pz = anchor.GetComponent<ZNetView>();
        var what = piece != null ? Localization.instance.Localize(piece.m_name) : "tree";
        var tied = 0; var wild = 0; var names = "";
        foreach (var c in captives)
        {
            if (c == null || Tug.Is(c)) continue;
            // Wild captives are counted but left on the lasso, only to pick the message shown when
            // nothing got tied.
            if (!c.IsTamed()) { wild++; continue; }   // wild never holds at all
            var v = Leash.View(c);
            // The creature is released from the lasso before the knot is written; the ownership
            // claim then lets this client write the ZDO.
            Leash.Release(c, true);
            if (!v.IsOwner()) v.ClaimOwnership();
            v.GetZDO().Set(AtKey, knot);
            v.GetZDO().Set(LooseKey, 0f);
            // The piece id is stored so CheckPiece can free the creature once that piece's ZDO is
            // gone; trees and pieces without a valid view store None, which CheckPiece skips.
            v.GetZDO().Set(PieceKey, pz != null && pz.IsValid() ? pz.GetZDO().m_uid : ZDOID.None);
            tied++;
            names += (names.Length > 0 ? ", " : "") + c.GetHoverName();
        }
        if (tied > 0)
            player.Message(MessageHud.MessageType.Center, $"You tie {names} to the {what}.");
        else if (wild > 0)
            player.Message(MessageHud.MessageType.Center, "Tame it first: a wild animal would chew through the rope.");
        Plugin.Debug($"[tie] tied {tied} at {knot.ToString("0.0")} ({anchor.name})");
        return false;
    }

    // A hit knocks the knot loose for 20s.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPostfix]
    private static void Hit(Character __instance, HitData hit)
    {
        if (!Plugin.Enabled.Value || __instance == null || __instance.IsPlayer() || !IsTied(__instance)) return;
        var v = Leash.View(__instance);
        // Only the owner writes the loose time, so every client reads one shared deadline from the
        // ZDO.
        if (v == null || !v.IsOwner()) return;   // the owner's copy decides
        // Loose holds an absolute deadline in network time; Loose() compares Now() against it, and
        // zero means never loose.
        v.GetZDO().Set(LooseKey, Now() + LooseSeconds);
        Plugin.Debug($"[tie] {__instance.name} was hit: the knot slips");
    }

    // The piece the creature is tied to is gone: free it where it stands
    // and make that its home.
    internal static void CheckPiece(Character c)
    {
        var z = Zdo(c);
        if (z == null || ZDOMan.instance == null) return;
        var pid = z.GetZDOID(PieceKey);
        // A piece id of None, or a piece ZDO still known to ZDOMan, leaves the creature tied.
        if (pid.IsNone() || ZDOMan.instance.GetZDO(pid) != null) return;
        Untie(c);
        Home.Set(c, c.transform.position);
        Plugin.Debug($"[tie] {c.name}'s post is gone: it's free");
    }

    internal static string HoverLine(Character c)
    {
        if (!Plugin.Enabled.Value || c == null || !IsTied(c)) return "";
        var me = Player.m_localPlayer;
        var s = "\n<color=#d8b080>Tied up</color>";
        if (me != null && Lasso.Set.Equipped(me) > 0) s += "\n[<color=yellow><b>E</b></color>] Untie";
        return s;
    }
}
