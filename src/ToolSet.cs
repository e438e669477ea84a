/*
 * Maps each tier to a custom item and works back from an item, or a prefab-name hash, to its tier.
 * Index 0 is left empty, and each lookup walks tiers 1 to _max in order and returns the first
 * match.
 */
using UnityEngine;

namespace Evremex
{
    /// <summary>Tiered custom items, indexed 1..Max, works for N tiers.</summary>
    internal class ToolSet
    {
        private readonly int _max;
        internal readonly CustomItem[] ByTier;
        internal ToolSet(int max = 5)
        {
            _max = max;
            // Sized max + 1 so that tier i sits at index i.
            ByTier = new CustomItem[max + 1];
        }

        internal int TierOf(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            for (int i = 1; i <= _max; i++)
            {
                if (ByTier[i] != null && ByTier[i].Is(item)) return i;
            }
            return 0;
        }

        internal bool Is(ItemDrop.ItemData item)
        {
            return TierOf(item) > 0;
        }

        internal GameObject Prefab(int tier)
        {
            // Out-of-range tiers are clamped, not rejected: with max 5, tier 0 gives tier 1's
            // prefab and tier 9 gives tier 5's.
            CustomItem it = ByTier[Mathf.Clamp(tier, 1, _max)];
            return it != null ? it.Prefab : null;
        }

        internal bool HasPrefab(int hash)
        {
            for (int i = 1; i <= _max; i++)
            {
                if (ByTier[i] != null && StringExtensionMethods.GetStableHashCode(ByTier[i].PrefabName) == hash) return true;
            }
            return false;
        }

        internal int Equipped(Player p)
        {
            if (p == null) return 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                int t = TierOf(it);
                // Gives the tier of the first equipped match in inventory order, not the highest
                // tier; 0 means none is equipped.
                if (t > 0 && p.IsItemEquiped(it)) return t;
            }
            return 0;
        }
    }
}
