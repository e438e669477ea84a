/*
 * Makes a tamed creature of the listed kinds attack with a weapon from its own inventory. Attack
 * claims network ownership, keeps only weapons that have an attack animation, sorts them by total
 * damage and equips the heaviest for a strong strike or the lightest otherwise before starting the
 * attack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    // Tame fighters strike on command with the attacks they carry.
    internal static class Fight
    {
        /// <summary>
        /// Matched case-insensitively against Mount.Kind of the creature's object.
        /// </summary>
        internal static readonly HashSet<string> Fighters =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Boar", "Wolf", "Bjorn", "Asksvin", "Hatchling",
            };

        internal static bool Fights(Character c)
        {
            return c != null && Fighters.Contains(Mount.Kind(c.gameObject));
        }

        // Swing what it carries: the heaviest for a strong strike, else the
        // lightest.
        internal static void Attack(Character c, bool strong)
        {
            if (!Fights(c)) return;
            var h = c as Humanoid;
            // Only a Humanoid has an inventory to draw from; a creature already mid-attack is left
            // alone.
            if (h == null || h.InAttack() || c.IsDead()) return;

            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return;
            // Ownership is claimed so the equip and attack run on this client.
            if (!nv.IsOwner()) nv.ClaimOwnership();

            var weapons = new List<ItemDrop.ItemData>();
            foreach (var item in h.GetInventory().GetAllItems())
            {
                if (item == null || !item.IsWeapon()) continue;
                if (item.m_shared.m_attack == null ||
                    string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation))
                    continue;   // nothing it can swing
                weapons.Add(item);
            }
            if (weapons.Count == 0)
            {
                Plugin.Debug("[fight] " + c.name + " has no attacks");
                return;
            }

            // Ascending by total damage, so index 0 is the lightest and the last is the heaviest;
            // equal damages may land in either order.
            weapons.Sort((a, b) => a.m_shared.m_damages.GetTotalDamage()
                .CompareTo(b.m_shared.m_damages.GetTotalDamage()));
            var w = strong ? weapons[weapons.Count - 1] : weapons[0];

            // with a single attack, a strong strike uses its secondary attack
            var combo = strong && weapons.Count == 1 && w.HaveSecondaryAttack();
            if (h.GetCurrentWeapon() != w) h.EquipItem(w, false);
            // Started with no target; the result is only logged.
            var went = h.StartAttack(null, combo);

            Plugin.Debug("[fight] " + c.name + (strong ? " strong " : " ") +
                         "attack " + w.m_shared.m_name + (combo ? " (second swing)" : "") +
                         ": " + (went ? "go" : "refused") + " (" + weapons.Count + " attacks)");
        }
    }
}
