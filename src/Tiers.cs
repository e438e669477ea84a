using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Tiers of the tools and of the beasts they work on.
    /// </summary>
    internal static class Tiers
    {
        internal const int Max = 5;                                      // the Carapace: top of the tools' track

        /// <summary>
        /// Line has seven entries, so saddle tier 6 has a name.
        /// </summary>
        internal const int Saddles = 6;                                  // the saddles' track reaches one further

        /// <summary>Tier names, index = tier.</summary>
        internal static readonly string[] Line = { "", "Leather", "Troll", "Wolf", "Lox", "Carapace", "Drake" };

        /// <summary>
        /// The lookup ignores case on the Mount.Kind name. A listed kind skips the biome and health
        /// weighing.
        /// </summary>
        private static readonly Dictionary<string, int> Species = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", 1 },
            { "Boar_piggy", 1 },
            { "Deer", 1 },
            { "Hen", 1 },
            { "Chicken", 1 },
            { "Bjorn", 2 },
            { "Wolf", 3 },
            { "Wolf_cub", 3 },
            { "Hatchling", 3 },
            { "Lox", 4 },
            { "Lox_Calf", 4 },
            { "Hare", 5 },
            { "Asksvin", 5 },
            { "Asksvin_hatchling", 5 },
        };

        /// <summary>
        /// A beast's tier: a known kind has its own, anything else is weighed by
        /// where it lives and by its health, clamped to 1..Max.
        /// </summary>
        internal static int Animal(Character c)
        {
            if (c == null) return 1;

            // A sea mount is checked before the table and is always tier 1 here.
            if (Sea.IsSeaMount(c)) return 1;

            int named;
            if (Species.TryGetValue(Mount.Kind(c.gameObject), out named)) return named;

            // A creature that is none of those is weighed
            // by where it lives, then by how much there is of it.
            int byBiome;
            // The biome comes from where the creature stands now, so one unlisted creature can
            // rate differently in different places.
            switch (Heightmap.FindBiome(c.transform.position))
            {
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.BlackForest: byBiome = 2; break;
                case Heightmap.Biome.Mountain:  byBiome = 3; break;
                case Heightmap.Biome.Plains:    byBiome = 4; break;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Mistlands: byBiome = 5; break;
                default:                        byBiome = 1; break;
            }
            // Its own base health, as OfPrefab weighs a prefab: the health Toughness gives a tame doesn't count.
            float hp = c.m_health;
            // Health alone tops out at 4, and only the biome reaches 5. A 250 hp creature rates
            // max(1, 3) = 3 in the Meadows, but 5 in the Mistlands.
            int byHealth = hp >= 600f ? 4 : hp >= 200f ? 3 : hp >= 60f ? 2 : 1;
            return Mathf.Clamp(Mathf.Max(byBiome, byHealth), 1, Max);
        }

        /// <summary>
        /// A species' tier without spawning one: a known kind has its own,
        /// anything else goes by the prefab's health.
        /// </summary>
        internal static int OfPrefab(string prefab)
        {
            int named;
            if (Species.TryGetValue(prefab ?? "", out named)) return named;

            // With no scene or an unknown prefab, health is 0 and the tier is 1. No biome is
            // weighed here, so this can rate below Animal.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            float hp = c != null ? c.m_health : 0f;
            return hp >= 600f ? 4 : hp >= 200f ? 3 : hp >= 60f ? 2 : 1;
        }

        /// <summary>
        /// The tier a beast is worked with: the Animal tier, but a sea mount
        /// counts as tier 2 here.
        /// </summary>
        internal static int Tug(Character c)
        {
            if (c != null && Sea.IsSeaMount(c)) return 2;
            return Animal(c);
        }

        /// <summary>
        /// What to say when a beast is too strong for the tool in hand:
        /// "a X tool or better".
        /// </summary>
        internal static string Need(string tool, int tier)
        {
            // The tier is clamped to 1..Max, so this never names the blank entry or tier 6.
            return "a " + Line[Mathf.Clamp(tier, 1, Max)] + " " + tool + " or better";
        }
    }
}
