/*
 * Registers five lasso items, one per tier, each built from an existing prefab through a Setup
 * callback that fills in name, description, tinted icon and stats. The callback hides the source
 * model and parents a Coil object in its place. A coil icon is drawn once and then reused by every
 * tier, each with its own tint. Catches gives the description its growing list of animals per
 * tier. Set keeps the items by tier, so IsLasso can tell whether an item is one of them.
 */
using UnityEngine;

namespace Evremex
{
    // The lasso, in five tiers. Its loop catches the animal it touches: a tamed one joins the rope,
    // a wild one only after a tug of war (Tug). Tiers has the tier names.
    internal static class Lasso
    {
        internal static readonly ToolSet Set = new ToolSet(5);
        /// <summary>
        /// Index 0 is empty so the tier, 1 to 5, indexes the array directly.
        /// </summary>
        private static readonly string[] RopeOf = { "", "leather", "troll hide", "wolf hide",
            "linen and lox hide", "red jute" };
        private static Sprite _icon;
        internal static bool IsLasso(ItemDrop.ItemData item) => Set.Is(item);

        internal static void Init()
        {
            for (var tier = 1; tier <= 5; tier++)
            {
                // A for loop has a single variable for all its passes, so the Setup lambda
                // captures this copy; capturing tier itself would see 6 once the loop ends.
                var t = tier;
                // Tier 1 keeps the bare prefab name and the others get a suffix, so tier 3 becomes
                // Evremex_Lasso3.
                Set.ByTier[t] = Items.Add(new CustomItem
                {
                    PrefabName = t == 1 ? "Evremex_Lasso" : "Evremex_Lasso" + t,
                    Sources = new[] { "Club", "Torch" },
                    Recipe = Recipes.Lasso[t],
                    Setup = (p, src) =>
                    {
                        var shared = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                        shared.m_name = Loc.Key("lasso" + t, Tiers.Line[t] + " Lasso");
                        shared.m_description = Loc.Key("lasso" + t + "_desc",
                            $"A coil of {RopeOf[t]} rope, held in both hands. Hold the right mouse button to swing it, left to throw: the loop flies in an "
                            + $"arc and catches the animal it touches.\nCatches wild {Catches(t)} that haven't noticed you, after a tug of war. "
                            + "Holds any tamed animal.\nA quick right-click lets go. With animals on the rope, E on something you built ties them to it.");
                        shared.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[t], "Evremex_LassoIcon" + t) };
                        shared.m_maxStackSize = 1;
                        shared.m_weight = 1f;
                        shared.m_teleportable = true;
                        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                        shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                        // Damage, force and block are all zeroed, so a swing neither hurts nor
                        // blocks.
                        shared.m_damages = default; shared.m_damagesPerLevel = default;
                        shared.m_attackForce = 0f; shared.m_blockPower = 0f; shared.m_blockPowerPerLevel = 0f;
                        shared.m_useDurability = false;
                        shared.m_maxQuality = 1;
                        // The true argument reaches inactive children as well, so none of the
                        // source model shows; the coil added below comes after this loop and stays
                        // visible.
                        foreach (var r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                        foreach (var trail in p.GetComponentsInChildren<MeleeWeaponTrail>(true)) Object.DestroyImmediate(trail);
                        // The coiled rope, in the hands.
                        var attach = p.transform.Find("attach");
                        var carried = new GameObject("Evremex_Coil");
                        // If there is no attach child it falls back to the prefab root; false
                        // keeps the coil's local zero position under its parent.
                        carried.transform.SetParent(attach != null ? attach : p.transform, false);
                        carried.AddComponent<Coil>().Tint = Recipes.Tint[t];
                        Plugin.Debug("[lasso] attach child " + (attach != null ? "found" : "missing")
                            + "; the original is still called " + src.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    },
                });
            }
        }

        // Coil icon: three offset loops of rope and the loose end beside them.
        private static Sprite Icon()
        {
            var c = new Vector2(30f, 34f);
            var light = Items.LeatherLight;
            var dark = Items.LeatherDark;
            // The sprite is drawn on the first call only, and every tier tints this one cached
            // sprite.
            if (_icon) return _icon;
            return _icon = Items.MakeIcon("Evremex_LassoIcon", p =>
            {
                var outC = Color.clear;
                for (var ring = 0; ring < 3; ring++)
                {
                    // Each ring is shifted by (2.5, -1.5) per index, so ring 2 centres on (35,
                    // 31); scaling d.y by 1.25 flattens the circle into an ellipse.
                    var d = p - c - new Vector2(ring * 2.5f, -ring * 1.5f);
                    d.y *= 1.25f;
                    var r = d.magnitude;
                    // t is the distance from the ring's radius, 21 minus 1.2 per ring, so ring 0
                    // draws from 17.8 to 24.2.
                    var t = Mathf.Abs(r - (21f - ring * 1.2f));
                    if (!(t < 3.2f)) continue;
                    var swirl = Mathf.Sin(Mathf.Atan2(d.y, d.x) * 14f + r * .6f) * .5f + .5f;
                    var col = Color.Lerp(dark, light, .35f + .65f * swirl * (1f - t / 3.2f));
                    // Alpha stays at 1 up to about t 2.53, then fades to 0 at the band's edge,
                    // 3.2.
                    col.a = Mathf.Clamp01((3.2f - t) * 1.5f);
                    outC = Color.Lerp(outC, col, col.a);
                    outC.a = Mathf.Max(outC.a, col.a);
                }
                // The loose end
                var core = 46f + (p.y - 6f) * .35f;
                // A slanted strip 4.8 wide between y 4 and 22: its centre is at x 46 at y 6 and x
                // 51.6 at y 22.
                if (p.y > 4f && p.y < 22f && Mathf.Abs(p.x - core) < 2.4f)
                    outC = Color.Lerp(dark, light, .4f + .6f * (Mathf.Sin(p.y * 1.4f) * .5f + .5f));
                return outC;
            });
        }

        internal static string Catches(int tier)
        {
            // The list grows with tier, and tier must be 1 to 5: 0 leaves the list empty, and
            // above 5 runs past the array.
            var lines = new[] { "", "boars, deer and hens", "bears", "wolves", "lox", "hares and asksvin" };
            var said = new System.Collections.Generic.List<string>();
            for (var i = 1; i <= tier; i++) said.Add(lines[i]);
            var last = said[said.Count - 1];
            // Tier 1 gives "boars, deer and hens"; tier 3 gives "boars, deer and hens, bears and
            // wolves".
            return said.Count == 1 ? last : string.Join(", ", said.GetRange(0, said.Count - 1).ToArray()) + " and " + last;
        }
    }
}
