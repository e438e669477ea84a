/*
 * Decides whether a tamed monster should fight: it must carry a usable weapon, and an enemy must
 * be near it or near its post. Both answers are cached per character, the weapon check until the
 * table is cleared and the threat check for 0.75 seconds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

internal static class Defend
{
    private sealed class Look
    {
        public float Until;
        public bool Threat;
    }

    private static readonly Dictionary<Character, Look> Looks = new();
    private static readonly Dictionary<Character, bool> Fighters = new();

    internal static bool CanFight(Character c)
    {
        if (Fighters.TryGetValue(c, out bool known))
            return known;
        bool weapon = false;
        if (c is Humanoid h && h.GetInventory() != null)
        {
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
            {
                if (item != null && item.IsWeapon() && item.m_shared.m_attack != null
                    && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation))
                {
                    weapon = true;
                    break;
                }
            }
        }
        // The cache is emptied once it holds more than 300 characters, which bounds its size.
        if (Fighters.Count > 300)
            Fighters.Clear();
        Fighters[c] = weapon;
        return weapon;
    }

    internal static bool Active(BaseAI ai, Character c, Vector3? post)
    {
        if (!Plugin.TamedDefend.Value || !(ai is MonsterAI) || c == null || !c.IsTamed() || Sea.IsSeaMount(c)
            || !CanFight(c))
            return false;
        if (Looks.TryGetValue(c, out Look look) && Time.time < look.Until)
            return look.Threat;
        if (look == null)
        {
            look = new Look();
            Looks[c] = look;
            // Clearing after the insert leaves the table empty, but the local look still serves
            // this call.
            if (Looks.Count > 300)
                Looks.Clear();
        }
        look.Until = Time.time + 0.75f;
        look.Threat = false;
        float leash = Plugin.DefendRange.Value;
        foreach (Character o in Character.GetAllCharacters())
        {
            // Players, tamed characters, dead characters and those with AnimalAI never count as
            // threats.
            if (o == null || o == c || o.IsDead() || o.IsPlayer() || o.IsTamed())
                continue;
            BaseAI their = o.GetBaseAI();
            if (their == null || their is AnimalAI || !BaseAI.IsEnemy(c, o))
                continue;
            // Distance is measured flat, ignoring height. With a post it is taken from the post
            // minus 4 units, so with a range of 10, an enemy 13 units from the post counts as a
            // threat.
            Vector3 p = post.HasValue ? post.Value : c.transform.position;
            Vector3 d = o.transform.position - p;
            d.y = 0f;
            float dist = d.magnitude - (post.HasValue ? 4f : 0f);
            if (dist <= leash)
            {
                look.Threat = true;
                break;
            }
        }
        if (look.Threat)
            Plugin.Debug("[defend] " + c.name + " sees a threat: it fights");
        return look.Threat;
    }
}
