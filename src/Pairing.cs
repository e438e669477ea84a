using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>Two of your own tame animals of the same kind standing together, content, for long
/// enough make the game's procreation go ahead.</summary>
[HarmonyPatch]
internal static class Pairing
{
    /// <summary>
    /// A mate's ZDOID is kept in two keys: UserID as a long and ID as an int. The uint/int casts
    /// round-trip the bits.
    /// </summary>
    private static readonly int MateUserKey = "Evremex_mateU".GetStableHashCode();
    private static readonly int MateIdKey = "Evremex_mateI".GetStableHashCode();
    private static readonly int LoveKey = "Evremex_love".GetStableHashCode();
    internal const float PairRange = 6f;

    /// <summary>How long a pair must be together before a baby is on the way.</summary>
    internal static float TogetherSeconds(Character c) => 240f;

    /// <summary>Who may be part of a pair: fed, alert to nothing, and at least half healthy.</summary>
    internal static bool Content(Character c)
    {
        if (c == null || c.IsDead() || !Feed.Fed(c, 600f)) { return false; }
        var ai = c.GetComponent<BaseAI>();
        if (ai != null && ai.IsAlerted()) { return false; }

        // At least half health: with a maximum of 200, it needs 100.
        return c.GetHealth() >= c.GetMaxHealth() * 0.5f;
    }

    private static ZDOID MateOf(ZDO z)
    {
        long u = z.GetLong(MateUserKey, 0);
        int i = z.GetInt(MateIdKey, 0);
        // Both keys zero reads as no mate.
        return u == 0 && i == 0 ? ZDOID.None : new ZDOID(u, (uint)i);
    }

    private static void SetMate(ZDO z, ZDOID id)
    {
        z.Set(MateUserKey, id.UserID);
        z.Set(MateIdKey, (int)id.ID);
    }

    /// <summary>Total order on the pair, so only one of the two does the counting.</summary>
    private static bool Leads(ZDOID a, ZDOID b) => a.UserID != b.UserID ? a.UserID < b.UserID : a.ID < b.ID;

    private static float Step(ZDOID id, float every)
    {
        float now = Breed.Now();
        bool had = _last.TryGetValue(id, out float at);
        _last[id] = now;
        // Time since this animal's last tick, capped at twice the interval; the first tick counts
        // 0. With every at 30 and a 200 s gap, 60 s counts. _last lives only in memory, so after a
        // reload the first tick adds nothing.
        return had ? Mathf.Clamp(now - at, 0f, every * 2f) : 0f;
    }

    /// <summary>Finds a mate of the same kind beside this animal and, once both have chosen each
    /// other, are content and have been together long enough, says whether to breed.</summary>
    internal static bool Tick(Character c, ZNetView nv, float every, System.Func<Character, bool> sameKind, bool full)
    {
        ZDO z = nv.GetZDO();
        ZDOID id = z.m_uid;
        float passed = Step(id, every);
        Character mate = Find(c, z, sameKind);
        ZDOID current = MateOf(z);
        var theirNv = mate != null ? Leash.View(mate) : null;
        ZDOID theirRef = mate != null ? theirNv.GetZDO().m_uid : ZDOID.None;
        // Gaining, losing or changing a mate restarts the count at zero.
        if (theirRef != current)
        {
            SetMate(z, theirRef);
            z.Set(LoveKey, 0f);
            if (mate != null) { Plugin.Debug("[pair] " + c.name + " pairs with " + mate.name); }
        }

        // Only the leader counts and can return true. The other animal only keeps its mate
        // pointer.
        if (mate == null || !Leads(id, theirRef)) { return false; }
        ZDO theirZdo = theirNv.GetZDO();
        if (MateOf(theirZdo) != id) { return false; } // they have not chosen us back yet
        // Crowding or an unfit animal pauses the count. The stored time is kept, but this tick's
        // passed time is lost.
        if (full || !Content(c) || !Content(mate)) { return false; }
        float together = z.GetFloat(LoveKey, 0f) + passed;
        // With ticks every 30 s, eight ticks reach 240.
        if (together < TogetherSeconds(c)) { z.Set(LoveKey, together); return false; }
        // Reset, so the next baby needs a full span again.
        z.Set(LoveKey, 0f);
        Breed.Effect("m_loveEffects", c.transform.position);
        Plugin.Debug("[pair] " + c.name + " and its partner: a baby on the way");
        return true;
    }

    private static Character Find(Character c, ZDO z, System.Func<Character, bool> sameKind)
    {
        ZDOID me = z.m_uid;
        ZDOID kept = MateOf(z);
        if (!kept.IsNone() && ZNetScene.instance != null)
        {
            var go = ZNetScene.instance.FindInstance(kept);
            var m = go != null ? go.GetComponent<Character>() : null;
            var nv = m != null ? Leash.View(m) : null;
            ZDOID theirs = nv != null && nv.IsValid() ? MateOf(nv.GetZDO()) : ZDOID.None;
            // The current mate is held out to 9 m (1.5 × PairRange), wider than the 6 m needed to
            // pick a new one, so pairs near the edge don't flip. It is dropped if it has chosen
            // another.
            if (m != null && !m.IsDead() && sameKind.Invoke(m) && Vector3.Distance(m.transform.position, c.transform.position) <= PairRange * 1.5f && (theirs.IsNone() || theirs == me))
            {
                return m;
            }
        }

        Character best = null;
        float bestD = PairRange;
        foreach (var o in Character.GetAllCharacters())
        {
            if (o == null || o == c || o.IsDead() || !sameKind.Invoke(o)) { continue; }
            float d = Vector3.Distance(o.transform.position, c.transform.position);
            // The search range shrinks to the nearest candidate found so far.
            if (d > bestD) { continue; }
            var nv = Leash.View(o);
            if (nv == null || !nv.IsValid()) { continue; }
            ZDOID theirs = MateOf(nv.GetZDO());
            // A candidate whose partner is someone else still counts as free unless that partner
            // is loaded, alive and within 9 m of it.
            if (!theirs.IsNone() && theirs != me && Taken(theirs, o)) { continue; }
            best = o;
            bestD = d;
        }

        return best;
    }

    /// <summary>Whether a beast's own partner is loaded, alive and still near it.</summary>
    private static bool Taken(ZDOID partner, Character of)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(partner) : null;
        var m = go != null ? go.GetComponent<Character>() : null;
        return m != null && !m.IsDead() && Vector3.Distance(m.transform.position, of.transform.position) <= PairRange * 1.5f;
    }

    private static readonly Dictionary<ZDOID, float> _last = new Dictionary<ZDOID, float>();

    /// <summary>Together so far, 0 to 1, for the hover line; -1 when there is no mate that has
    /// chosen this one back.</summary>
    internal static float Progress(Character c)
    {
        var mine = Leash.View(c);
        if (mine == null || !mine.IsValid()) { return -1f; }
        ZDO z = mine.GetZDO();
        ZDOID id = MateOf(z);
        if (id.IsNone()) { return -1f; }
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var nv = go != null ? go.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid() || MateOf(nv.GetZDO()) != z.m_uid) { return -1f; }
        // Only the leader accumulates, so the larger of the two stored values is the real count,
        // whichever animal is hovered.
        float sofar = Mathf.Max(z.GetFloat(LoveKey, 0f), nv.GetZDO().GetFloat(LoveKey, 0f));
        return Mathf.Clamp01(sofar / TogetherSeconds(c));
    }

    /// <summary>The hover line for one of your animals: only once a pairing is under way, with how
    /// far it is and what holds it back.</summary>
    internal static string HoverLine(Character c)
    {
        if (!Plugin.Enabled.Value || c == null || !c.IsTamed()) { return ""; }
        float together = Progress(c);
        if (together < 0f) { return ""; }
        string why = Waiting(c);
        return "\n<color=#e8a0b0>With a partner: " + Mathf.RoundToInt(together * 100f) + "%</color>"
             + (why != null ? "\n<color=#b8b0a0>Waiting: " + why + "</color>" : "");
    }

    private static string Waiting(Character c)
    {
        // The crowding check is chosen by kind: hares, then herd breeders, then the game's own
        // limits.
        if (Breed.IsHare(c)
            ? Breed.Full(c)
            : Herd.Breeds(c) ? Herd.Full(c) : Full(c)) { return "too many of its kind around"; }
        var nv = Leash.View(c);
        var m = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(MateOf(nv.GetZDO())) : null;
        Character mate = m != null ? m.GetComponent<Character>() : null;
        // This animal's reason comes first; the partner's is shown only when this one is fit.
        string mine = Unfit(c);
        if (mine != null) { return mine; }
        string theirs = mate != null ? Unfit(mate) : null;
        return theirs == null ? null : "its partner: " + theirs;
    }

    /// <summary>The content check, with the names the owner reads.</summary>
    private static string Unfit(Character c)
    {
        // The same conditions as Content, in order, so the first failing one is named.
        if (!Feed.Fed(c, 600f)) { return "hungry"; }
        var ai = c.GetComponent<BaseAI>();
        if (ai != null && ai.IsAlerted()) { return "frightened"; }
        return c.GetHealth() < c.GetMaxHealth() * 0.5f ? "hurt" : null;
    }

    /// <summary>
    /// False when the reflected method was not found.
    /// </summary>
    internal static bool Pregnant(Procreation pr) => pr != null && IsPregnant != null && (bool)IsPregnant.Invoke(pr, null);
    private static readonly MethodInfo MakePregnant = AccessTools.Method(typeof(Procreation), "MakePregnant");
    private static readonly MethodInfo IsPregnant = AccessTools.Method(typeof(Procreation), "IsPregnant");

    /// <summary>Replaces the game's procreation check for tame animals: a pair of the same kind
    /// that has been together long enough makes this one pregnant.</summary>
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    [HarmonyPrefix]
    private static bool Procreate(Procreation __instance, ZNetView ___m_nview, Character ___m_character, Tameable ___m_tameable, GameObject ___m_myPrefab)
    {
        // Returning true lets the game's own Procreate run: when disabled, not the owner, not
        // tame, or already pregnant.
        if (!Plugin.Enabled.Value || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) { return true; }
        if (___m_tameable == null || !___m_tameable.IsTamed() || ___m_character == null) { return true; }
        if (Pregnant(__instance)) { return true; }
        string kind = Mount.Kind(___m_character.gameObject);
        // Crowding is worked out before Tick, so pairing still updates when full; only the
        // counting stops.
        bool crowded = Full(__instance, ___m_myPrefab);
        if (Tick(___m_character, ___m_nview, __instance.m_updateInterval,
                o => o.IsTamed() && Mount.Kind(o.gameObject) == kind && o.GetComponent<Procreation>() != null,
                crowded) && MakePregnant != null)
        {
            MakePregnant.Invoke(__instance, null);
        }

        // False skips the game's own check for every tame animal that gets here, whether it bred
        // or not.
        return false;
    }

    private static bool Full(Procreation pr, GameObject myPrefab)
    {
        var pos = pr.transform.position;
        int n = 0;
        // Adults and offspring both count toward m_maxCreatures within m_totalCheckRange. A
        // missing prefab drops the adult count.
        if (myPrefab != null) { n += SpawnSystem.GetNrOfInstances(myPrefab, pos, pr.m_totalCheckRange, false, false); }
        if (pr.m_offspring != null) { n += SpawnSystem.GetNrOfInstances(pr.m_offspring, pos, pr.m_totalCheckRange, false, false); }
        return n >= pr.m_maxCreatures;
    }

    /// <summary>Whether there already are too many of this animal around for another to be wanted,
    /// counted with the game's own procreation limits.</summary>
    internal static bool Full(Character c)
    {
        var pr = c.GetComponent<Procreation>();
        if (pr == null) { return false; }
        // The prefab is looked up by the instance's name. If none is found, only offspring are
        // counted.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
        return Full(pr, prefab);
    }
}
