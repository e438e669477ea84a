using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    internal static class Fight
    {
        /// <summary>Animals that fight with their own attacks when told to.</summary>
        private static readonly HashSet<string> Fighters = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Boar", "Wolf", "Bjorn", "Asksvin"
        };
        /// <summary>
        /// The kind is matched case-insensitively; anything outside the set is never commanded.
        /// </summary>
        internal static bool Fights(Character c) =>
            c != null && Fighters.Contains(Mount.Kind(c.gameObject));

        /// <summary>
        /// A combat command: one of the beast's own attacks, run on the owner through Humanoid.StartAttack.
        /// </summary>
        internal static void Attack(Character c, bool strong)
        {
            if (!Fights(c))
            {
                return;
            }
            Humanoid h = c as Humanoid;
            if (h == null || h.InAttack() || c.IsDead())
            {
                return; // mid-swing or dead: the command is ignored
            }
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            // StartAttack acts on the owner's copy, so this client takes ownership before
            // equipping and swinging.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
            }
            // The beast's own repertoire: the weapons in its inventory that have an attack animation.
            List<ItemDrop.ItemData> attacks = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
            {
                if (item != null && item.IsWeapon() && item.m_shared.m_attack != null
                    && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation))
                {
                    attacks.Add(item);
                }
            }
            if (attacks.Count == 0)
            {
                Plugin.Debug("[fight] " + c.name + " has no attacks");
                return;
            }
            // Sorted by total damage ascending; ties keep no fixed order, so equal-damage attacks
            // may swap between calls.
            attacks.Sort((a, b) => a.m_shared.m_damages.GetTotalDamage().CompareTo(b.m_shared.m_damages.GetTotalDamage()));
            // Basic: the weakest attack; Strong: the hardest.
            ItemDrop.ItemData weapon = strong ? attacks[attacks.Count - 1] : attacks[0];
            // The secondary attack of the same weapon only when the beast has a single attack.
            bool secondary = strong && attacks.Count == 1 && weapon.HaveSecondaryAttack();
            if (h.GetCurrentWeapon() != weapon)
            {
                h.EquipItem(weapon, false);
            }
            // StartAttack can refuse; the result is only logged, and the equipped weapon stays
            // changed.
            bool went = h.StartAttack(null, secondary);
            Plugin.Debug(string.Concat("[fight] ", c.name, strong ? " strong " : " ", "attack ", weapon.m_shared.m_name,
                secondary ? " (second swing)" : "", ": ", went ? "go" : "refused", " (", attacks.Count, " attacks)"));
        }

    }
}
