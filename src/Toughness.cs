using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

// Combat stats of tame creatures by their tier (Tiers.Animal): maximum health
// never falls below the tier's configured floor, and non-ranged hits they
// deal are scaled by the tier's configured factor. No effect on wild
// creatures, sea mounts, bosses, or the player.
[HarmonyPatch]
internal static class Toughness
{
    private static float[] _health;
    private static float[] _damage;
    private static string _hSeen, _dSeen;

    private static float[] Parse(string s, ref string seen, ref float[] cache, float fallback)
    {
        // The cached array is reused only while the config string is unchanged, and any edit
        // reparses it.
        if (cache != null && s == seen) return cache;
        seen = s;
        var parts = (s ?? "").Split(',');
        var v = new float[6];
        // Slot 0 stays unused so tiers 1 to 5 index directly. A missing or unparsable entry takes
        // the fallback. For example, "100,abc" with fallback 0 gives [0,100,0,0,0,0].
        for (var i = 1; i <= 5; i++)
            v[i] = i - 1 < parts.Length && float.TryParse(parts[i - 1].Trim(),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
                ? f : fallback;
        cache = v;
        return v;
    }

    private static bool Applies(Character c) => c != null
        && Plugin.Enabled.Value && !c.IsPlayer() && c.IsTamed()
        && !Sea.IsSeaMount(c) && !c.IsBoss();

    internal static float HealthFloor(Character c)
        => Parse(Plugin.TamedHealth.Value, ref _hSeen, ref _health, 0f)[
            Mathf.Clamp(Tiers.Animal(c), 1, 5)];
    internal static float DamageFactor(Character c)
        => Mathf.Max(0.1f, Parse(Plugin.TamedDamage.Value, ref _dSeen, ref _damage, 1f)[
            Mathf.Clamp(Tiers.Animal(c), 1, 5)]);

    [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    private static void Base(Character __instance, ref float __result)
    {
        if (!Applies(__instance)) return;
        // The floor only raises the base maximum and never lowers it.
        __result = Mathf.Max(__result, HealthFloor(__instance));
    }

    // On taming the owner refreshes the maximum health, then applies a stored
    // health share once and clears it.
    [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
    [HarmonyPostfix]
    private static void Tamed(Character __instance)
    {
        var nv = Leash.View(__instance);
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        if (Applies(__instance)) Refresh(__instance);

        var share = nv.GetZDO().GetFloat(Favorite.HpShareKey, 0f);
        if (share <= 0f) return;
        nv.GetZDO().Set(Favorite.HpShareKey, 0f);
        // A share of 0.999 or more leaves health as it is. Otherwise health never drops below 1.
        if (share < 0.999f)
            __instance.SetHealth(Mathf.Max(1f, __instance.GetMaxHealth() * Mathf.Clamp01(share)));
    }

    // A tame loaded into the world has its maximum health set up again by its
    // owner, through SetupMaxHealth.
    [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "Start")]
    private static void LoadedHumanoid(Humanoid __instance) => Loaded(__instance);

    [HarmonyPatch(typeof(Character), "Start")]
    [HarmonyPostfix]
    private static void Loaded(Character __instance)
    {
        if (!Applies(__instance)) return;
        var nv = Leash.View(__instance);
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        Refresh(__instance);
    }

    private static void Refresh(Character c)
    {
        var before = c.GetMaxHealth();
        Traverse.Create(c).Method("SetupMaxHealth").GetValue();
        var after = c.GetMaxHealth();
        // Only a tame at or near its old maximum (within 0.5) is topped up to the new one, so a
        // wounded tame keeps its current health.
        if (after > before + 0.5f && c.GetHealth() >= before - 0.5f) c.SetHealth(after);
        if (after > before + 0.5f)
            Plugin.Debug($"[tough] {c.name} (tier {Tiers.Animal(c)}): health {before:0} -> {after:0}");
    }

    // Scales the non-ranged hits that tame creatures deal.
    [HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPrefix]
    private static void Harder(HitData hit)
    {
        if (hit == null) return;
        var attacker = hit.GetAttacker();
        if (!Applies(attacker) || hit.m_ranged) return;
        hit.m_damage.Modify(DamageFactor(attacker));
    }
}
