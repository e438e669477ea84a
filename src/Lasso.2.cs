/*
 * Defines the lasso as five tiered items, each cloned from a Club or Torch prefab through Items.
 * Init queues one CustomItem per tier and records it in Set. Items later calls Setup on each
 * clone, which turns it into a non-damaging two-handed item, hides the copied model and hangs a
 * tinted Coil from it. The icon is drawn once, cached, and then tinted per tier.
 */
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// The animal-catching lasso: a two-handed item whose thrown loop catches the animal it touches.
    /// </summary>
    internal static class Lasso
    {
        internal static readonly ToolSet Set = new ToolSet();
        /// <summary>
        /// Indexed by tier 1 to 5; slot 0 is unused.
        /// </summary>
        private static readonly string[] RopeOf = { "", "leather", "troll hide", "wolf hide",
            "linen and lox hide", "red jute" };
        private static Sprite _icon;

        internal static bool IsLasso(ItemDrop.ItemData item) => Set.Is(item);

        internal static void Init()
        {
            // one prefab per tier; tier 1 keeps the plain name
            for (int tier = 1; tier <= 5; tier++)
            {
                // A per-iteration copy: the lambda would otherwise capture the shared loop
                // variable and see 6 after the loop.
                int t = tier;
                Set.ByTier[tier] = Items.Add(new CustomItem
                {
                    PrefabName = tier == 1 ? "Evremex_Lasso" : "Evremex_Lasso" + tier,
                    Sources = new[] { "Club", "Torch" },
                    Recipe = Recipes.Lasso[tier],
                    Setup = (p, src) => Setup(p, src, t)
                });
            }
        }

        /// <summary>
        /// Called by Items.Build once per tier, on a clone that is already named and parented.
        /// </summary>
        private static void Setup(GameObject p, GameObject src, int tier)
        {
            var item = p.GetComponent<ItemDrop>();
            var shared = item.m_itemData.m_shared;
            shared.m_name = Tiers.Line[tier] + " Lasso";
            shared.m_description =
                "A coil of " + RopeOf[tier] + " rope, held in both hands. Hold the right mouse button to "
                + "swing it, left to throw: the loop flies in an arc and catches the animal it touches.\n"
                + "Catches wild " + Catches(tier) + " that haven't noticed you, after a tug of war. Holds any tamed animal.\n"
                + "A quick right-click lets go. With animals on the rope, E on something you built ties them to it.";
            // per-material colour tint of the pixel art for the upgraded tiers
            shared.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[tier], "Evremex_LassoIcon" + tier) };
            // A single, light, non-stacking item that can pass through portals.
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            // Damage and block values are cleared, so the copied weapon deals no damage and gives
            // no block.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = 0;
            shared.m_blockPower = 0;
            shared.m_blockPowerPerLevel = 0;
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            // hide the copied model
            foreach (var r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // no swing trail
            foreach (var trail in p.GetComponentsInChildren<MeleeWeaponTrail>(true))
                UnityEngine.Object.DestroyImmediate(trail);

            // the coil shown in the hand hangs from the attach point when there is one
            var attach = p.transform.Find("attach");
            var coil = new GameObject("Evremex_Coil");
            // Falls back to the prefab root when the copied model has no child named attach.
            coil.transform.SetParent(attach != null ? attach : p.transform, false);
            coil.AddComponent<Coil>().Tint = Recipes.Tint[tier];
            Plugin.Debug("[lasso] attach child " + (attach != null ? "found" : "missing")
                + "; the original is still called " + src.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        internal static string Catches(int tier)
        {
            // Index 0 is empty so that tier numbers match the indices, as in RopeOf.
            string[] names = { "", "boars, deer and hens", "bears", "wolves", "lox", "hares and asksvin" };
            var parts = new System.Collections.Generic.List<string>();
            for (int t = 1; t <= tier; t++) parts.Add(names[t]);
            string last = parts[parts.Count - 1];
            // Lists every tier up to the given one, e.g. tier 3 gives "boars, deer and hens, bears
            // and wolves"; tier 1 returns the first entry alone.
            return parts.Count == 1 ? last : string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + last;
        }

        /// <summary>A coil of rope seen from above: concentric ellipses with a hanging loop end.</summary>
        private static Sprite Icon()
        {
            if (_icon != null) return _icon;
            var c = new Vector2(30f, 34f);
            var light = Items.LeatherLight;
            var dark = Items.LeatherDark;
            return _icon = Items.MakeIcon("Evremex_LassoIcon", (Vector2 p) =>
            {
                var px = UnityEngine.Color.clear;
                for (int ring = 0; ring < 3; ring++)
                {
                    // Each ring is shifted by (2.5, -1.5) per index from the centre (30,34), and
                    // scaling y by 1.25 flattens it into an ellipse.
                    var d = p - c - new Vector2(ring * 2.5f, -ring * 1.5f);
                    d.y *= 1.25f;
                    float r = d.magnitude;
                    // Distance from the ring's radius of 21 minus 1.2 per ring; pixels within 3.2
                    // of it belong to the rope band.
                    float band = Mathf.Abs(r - (21f - ring * 1.2f));
                    if (band < 3.2f)
                    {
                        // A sine of 14 times the angle plus the radius draws diagonal strand
                        // stripes along the band.
                        float w = Mathf.Sin(Mathf.Atan2(d.y, d.x) * 14f + r * 0.6f) * 0.5f + 0.5f;
                        var col = UnityEngine.Color.Lerp(dark, light, 0.35f + 0.65f * w * (1f - band / 3.2f));
                        col.a = Mathf.Clamp01((3.2f - band) * 1.5f);
                        // Later rings are blended over earlier ones, and alpha keeps the strongest
                        // coverage seen so far.
                        px = UnityEngine.Color.Lerp(px, col, col.a);
                        px.a = Mathf.Max(px.a, col.a);
                    }
                }
                // Slanted loop end: a 4.8-pixel-wide strip whose x grows by 0.35 per row, drawn
                // only for y between 4 and 22, near the bottom of the icon.
                float lx = 46f + (p.y - 6) * 0.35f;
                if (p.y > 4 && p.y < 22 && Mathf.Abs(p.x - lx) < 2.4f)
                    px = UnityEngine.Color.Lerp(dark, light, 0.40f + 0.60f * (Mathf.Sin(p.y * 1.4f) * 0.5f + 0.5f));
                return px;
            });
        }
    }
}
