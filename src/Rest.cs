/*
 * Replaces the game's regeneration for tamed creatures, sea mounts excepted, with healing that
 * happens only near a totem and out of battle. Both AI update postfixes call Tick on the owning
 * client. Tick times each creature through _checked and heals once two seconds or more have
 * passed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Rest
{
    const float CheckEvery = 2f;
    const float HealMinutes = 5f;

    /// <summary>
    /// Holds the last check time per Unity instance id. It is emptied past 512 entries, after which
    /// each creature starts over with a first tick that does not heal.
    /// </summary>
    readonly static Dictionary<int, float> _checked = new Dictionary<int, float>();

    internal static bool NearTotem(Character c)
    {
        return c != null && Totem.Nearest(c.transform.position, Plugin.TotemRange.Value) != null;
    }

    // Alerted, or a monster still holding onto a target.
    internal static bool InBattle(Character c)
    {
        BaseAI ai = c != null ? c.GetComponent<BaseAI>() : null;
        if (ai == null)
        {
            return false;
        }
        if (ai.IsAlerted())
        {
            return true;
        }
        MonsterAI m = ai as MonsterAI;
        return m != null && m.GetTargetCreature() != null;
    }

    static bool Ours(Character c)
    {
        return Plugin.Enabled.Value && c != null && !c.IsPlayer() && c.IsTamed() && !Sea.IsSeaMount(c);
    }

    // The game's own regeneration is switched off for tamed animals: they
    // heal only near a totem.
    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration"), HarmonyPrefix]
    static bool Regen(Character ___m_character)
    {
        return !Ours(___m_character);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPostfix]
    static void Monster(Character ___m_character, ZNetView ___m_nview)
    {
        Tick(___m_character, ___m_nview);
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI"), HarmonyPostfix]
    static void Animal(Character ___m_character, ZNetView ___m_nview)
    {
        Tick(___m_character, ___m_nview);
    }

    static void Tick(Character c, ZNetView nv)
    {
        if (!Ours(c) || nv == null || !nv.IsValid() || !nv.IsOwner())
        {
            return;
        }
        // Timed off the clock.
        int id = c.GetInstanceID();
        float now = Time.time;
        float last;
        if (!_checked.TryGetValue(id, out last))
        {
            _checked[id] = now;
            return;
        }
        float elapsed = now - last;
        if (elapsed < CheckEvery)
        {
            return;
        }
        _checked[id] = now;
        if (_checked.Count > 512)
        {
            _checked.Clear();
        }

        if (!c.IsDead() && c.GetHealth() < c.GetMaxHealth() && NearTotem(c) && !InBattle(c))
        {
            // Heals full health over 300 seconds, counting at most 10 seconds per step. With max
            // 300 and elapsed 2 it heals 2; a 60 second gap still heals only 10.
            c.Heal(c.GetMaxHealth() * Mathf.Min(elapsed, 10f) / 300f, true);
        }
    }
}
