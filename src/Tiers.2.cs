/*
 * Assigns creatures a difficulty tier from 1 to 5 and ties tiers to tool items and crafting
 * recipes. Tiers.Animal picks a creature's tier. ToolSet holds one item per tier of a tool kind
 * and finds which tier an item, or the player's equipped item, belongs to. Recipes keeps per-tier
 * costs, stations and tints indexed the same way. Slot 0 stays empty throughout, so a tier number
 * indexes arrays directly and 0 means "no tier".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evremex;

// Difficulty tiers (1 leather, 2 troll, 3 wolf, 4 lox, 5 carapace). A
// known species has a fixed tier; any other creature gets the higher of
// its biome's tier and a tier from its maximum health.
internal static class Tiers
{
    internal const int Max = 5;
    /// <summary>
    /// Slot 0 is blank so tier numbers index the names directly.
    /// </summary>
    internal static readonly string[] Line = { "", "Leather", "Troll", "Wolf", "Lox", "Carapace" };
    /// <summary>
    /// Matching ignores case, so "lox_calf" finds the "Lox_Calf" entry.
    /// </summary>
    private static readonly Dictionary<string, int> Species =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Boar"] = 1, ["Boar_piggy"] = 1, ["Deer"] = 1, ["Hen"] = 1, ["Chicken"] = 1,
            ["Bjorn"] = 2,
            ["Wolf"] = 3, ["Wolf_cub"] = 3,
            ["Lox"] = 4, ["Lox_Calf"] = 4,
            ["Hare"] = 5, ["Asksvin"] = 5, ["Asksvin_hatchling"] = 5,
        };

    internal static int Animal(Character c)
    {
        // A missing creature gets the lowest tier rather than 0.
        if (c == null) return 1;
        // Sea mounts count as tier 1.
        if (Sea.IsSeaMount(c)) return 1;
        // A listed species returns its fixed tier before biome or health is looked at.
        if (Species.TryGetValue(Mount.Kind(c.gameObject), out var line)) return line;
        var biome = Heightmap.FindBiome(c.transform.position);
        int crest;
        switch (biome)
        {
            case Heightmap.Biome.Swamp:
            case Heightmap.Biome.BlackForest: crest = 2; break;
            case Heightmap.Biome.Mountain: crest = 3; break;
            case Heightmap.Biome.Plains: crest = 4; break;
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.DeepNorth:
            case Heightmap.Biome.Mistlands: crest = 5; break;
            default: crest = 1; break;
        }
        var hp = c.GetMaxHealth();
        // Health alone tops out at 4, so tier 5 only comes from a species entry or a tier-5 biome;
        // e.g. 250 hp gives 3.
        int weight = hp >= 600f ? 4 : hp >= 200f ? 3 : hp >= 60f ? 2 : 1;
        // Example: a 250 hp creature in the Black Forest has crest 2 and weight 3, so its tier is
        // 3.
        return Mathf.Clamp(Mathf.Max(crest, weight), 1, Max);
    }

    /// <summary>
    /// Sea mounts count as tier 2 here, while Animal gives them 1.
    /// </summary>
    internal static int Tug(Character c) => c != null && Sea.IsSeaMount(c) ? 2 : Animal(c);

    /// <summary>
    /// The tier is clamped before indexing; e.g. Need("lasso", 9) gives "a Carapace lasso or
    /// better".
    /// </summary>
    internal static string Need(string tool, int tier) =>
        $"a {Line[Mathf.Clamp(tier, 1, Max)]} {tool} or better";
}

// One tool kind, one item per tier.
internal class ToolSet
{
    /// <summary>
    /// Tiers.Max + 1 slots so the index equals the tier; slot 0 is never filled.
    /// </summary>
    internal readonly CustomItem[] ByTier = new CustomItem[Tiers.Max + 1];

    internal int TierOf(ItemDrop.ItemData item)
    {
        if (item == null) return 0;
        // Tiers are checked from 1 upward and the first match wins; 0 means the item is not in
        // this set.
        for (var i = 1; i <= Tiers.Max; i++)
            if (ByTier[i] != null && ByTier[i].Is(item)) return i;
        return 0;
    }

    internal bool Is(ItemDrop.ItemData item) => TierOf(item) > 0;

    /// <summary>
    /// Out-of-range tiers are clamped; an empty slot gives null.
    /// </summary>
    internal GameObject Prefab(int tier) => ByTier[Mathf.Clamp(tier, 1, Tiers.Max)]?.Prefab;

    /// <summary>
    /// Compares the stable hash of each prefab name, the same hashing used for the tie keys.
    /// </summary>
    internal bool HasPrefab(int hash)
    {
        for (var i = 1; i <= Tiers.Max; i++)
            if (ByTier[i] != null && ByTier[i].PrefabName.GetStableHashCode() == hash) return true;
        return false;
    }

    internal int Equipped(Player p)
    {
        if (p == null) return 0;
        // Returns the tier of the first equipped item of this set in inventory order, or 0 if none
        // is equipped.
        foreach (var it in p.GetInventory().GetAllItems())
        {
            var tier = TierOf(it);
            if (tier > 0 && p.IsItemEquiped(it)) return tier;
        }
        return 0;
    }
}

// Recipes by tier; index 0 is unused.
internal static class Recipes
{
    internal struct R { internal string Cost; internal string Station; internal int Level; }
    internal const string Totem = "Wood:10,Dandelion:6,LeatherScraps:2";

    private static R Make(string cost, string station, int level) =>
        new R { Cost = cost, Station = station, Level = level };

    /// <summary>
    /// Indexed by tier; Level is the crafting station level needed.
    /// </summary>
    internal static readonly R[] Lasso =
    {
        default,
        Make("LeatherScraps:4,DeerHide:1", "piece_workbench", 1),
        Make("TrollHide:3,LeatherScraps:2", "piece_workbench", 2),
        Make("WolfPelt:3,TrollHide:2", "piece_workbench", 3),
        Make("LinenThread:6,LoxPelt:2", "piece_workbench", 3),
        Make("JuteRed:4,Carapace:2", "blackforge", 1),
    };

    internal static readonly R[] Trap =
    {
        default,
        Make("Flint:4,Wood:2,LeatherScraps:2", "piece_workbench", 1),
        Make("Bronze:3,Wood:2", "forge", 1),
        Make("Iron:3,Silver:1,FineWood:2", "forge", 2),
        Make("BlackMetal:3,FineWood:2", "forge", 3),
        Make("Carapace:4,YggdrasilWood:2", "blackforge", 1),
    };

    internal static readonly R[] Halter =
    {
        default,
        Make("LeatherScraps:3,DeerHide:1", "piece_workbench", 1),
        Make("TrollHide:2,LeatherScraps:2", "piece_workbench", 2),
        Make("WolfPelt:2,TrollHide:2", "piece_workbench", 3),
        Make("LinenThread:4,LoxPelt:1", "piece_workbench", 3),
        Make("JuteRed:2,Carapace:1", "blackforge", 1),
    };

    internal static readonly R[] Saddle =
    {
        default,
        Make("DeerHide:4,LeatherScraps:6,Wood:2", "piece_workbench", 2),
        Make("TrollHide:5,LeatherScraps:4,FineWood:2", "piece_workbench", 2),
        Make("WolfPelt:6,TrollHide:4,FineWood:2", "piece_workbench", 3),
        Make("LoxPelt:4,LinenThread:6,FineWood:4", "piece_workbench", 3),
        Make("Carapace:6,JuteRed:4,YggdrasilWood:4", "blackforge", 1),
    };

    /// <summary>
    /// Indexed by tier like the recipes; slot 0 and tier 1 stay white.
    /// </summary>
    internal static readonly Color[] Tint =
    {
        Color.white, Color.white,
        new Color(0.62f, 0.78f, 0.92f),   // troll: glacial blue
        new Color(0.88f, 0.88f, 0.92f),   // wolf: silver
        new Color(1f, 0.86f, 0.55f),      // lox: gold
        new Color(0.55f, 0.5f, 0.8f),     // carapace: violet
    };
}
