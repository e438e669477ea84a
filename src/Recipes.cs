using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// The recipes, all in one place: each is an ingredient list in
    /// "A:4,B:2" form plus the crafting station and its level.
    /// </summary>
    internal static class Recipes
    {
        /// <summary>
        /// The cost is kept as the raw "Item:count,..." text.
        /// </summary>
        private static R Make(string cost, string station, int level)
        {
            return new R { Cost = cost, Station = station, Level = level };
        }

        /// <summary>Cost of the totem.</summary>
        internal const string Totem = "Wood:10,Dandelion:6,LeatherScraps:2";

        /// <summary>Index = tier, 1..5.</summary>
        internal static readonly R[] Lasso =
        {
            new R(),                                                             // unused (index 0)
            Make("LeatherScraps:4,DeerHide:1",                   "piece_workbench", 1), // Leather
            Make("TrollHide:3,LeatherScraps:2",                  "piece_workbench", 2), // Troll
            Make("WolfPelt:3,TrollHide:2",                       "piece_workbench", 3), // Wolf
            Make("LinenThread:6,LoxPelt:2",                      "piece_workbench", 3), // Lox
            Make("JuteRed:4,Carapace:2",                         "blackforge",      1), // Carapace (Mistlands)
        };

        /// <summary>
        /// Trap is indexed by tier the same way as Lasso.
        /// </summary>
        internal static readonly R[] Trap =
        {
            new R(),
            Make("Flint:4,Wood:2,LeatherScraps:2",        "piece_workbench", 1), // Leather
            Make("Bronze:3,Wood:2",                       "forge",           1), // Troll
            Make("Iron:3,Silver:1,FineWood:2",            "forge",           2), // Wolf
            Make("BlackMetal:3,FineWood:2",               "forge",           3), // Lox
            Make("Carapace:4,YggdrasilWood:2",            "blackforge",      1), // Carapace
        };

        /// <summary>
        /// Halter is indexed by tier the same way, and its costs run lower than the lasso's.
        /// </summary>
        internal static readonly R[] Halter =
        {
            new R(),
            Make("LeatherScraps:3,DeerHide:1",            "piece_workbench", 1), // Leather
            Make("TrollHide:2,LeatherScraps:2",          "piece_workbench", 2), // Troll
            Make("WolfPelt:2,TrollHide:2",               "piece_workbench", 3), // Wolf
            Make("LinenThread:4,LoxPelt:1",              "piece_workbench", 3), // Lox
            Make("JuteRed:2,Carapace:1",                 "blackforge",      1), // Carapace
        };

        /// <summary>Index = saddle tier, 1..6.</summary>
        internal static readonly R[] Saddle =
        {
            new R(),                                                                  // unused (index 0)
            Make("DeerHide:4,LeatherScraps:6,Wood:2",                     "piece_workbench", 2),
            Make("TrollHide:5,LeatherScraps:4,FineWood:2",                "piece_workbench", 2),
            Make("WolfPelt:6,TrollHide:4,FineWood:2",                     "piece_workbench", 3),
            Make("LoxPelt:4,LinenThread:6,FineWood:4",                    "piece_workbench", 3),
            Make("Carapace:6,JuteRed:4,YggdrasilWood:4",                  "blackforge",      1),
            Make("TrophyHatchling:1,WolfPelt:6,Silver:4,FreezeGland:4",   "piece_workbench", 4),
        };

        /// <summary>Colour for each saddle tier.</summary>
        internal static readonly Color[] Tint =
        {
            Color.white,                                                      // blank
            Color.white,                                                      // Leather
            new Color(0.62f, 0.78f, 0.92f), // Troll: blue
            new Color(0.88f, 0.88f, 0.92f), // Wolf: silver
            new Color(1.00f, 0.86f, 0.55f), // Lox: gold
            new Color(0.55f, 0.50f, 0.80f), // Carapace: blue-violet
            new Color(0.62f, 0.86f, 1.00f), // tier 6: cold blue
        };

        /// <summary>
        /// The default R at index 0 has a null Cost and Station and a Level of 0.
        /// </summary>
        internal struct R
        {
            internal string Cost;
            internal string Station;
            internal int Level;
        }
    }
}
