using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// The taming halter, one per tier. Hover a wild beast caught with your lasso and use a halter of its
    /// tier (or higher) from the hotbar: it is tamed at once, no feeding needed. Lower tiers are refused,
    /// and a tamed beast is never retamed.
    /// </summary>
    [HarmonyPatch]
    internal static class Halter
    {
        internal static readonly ToolSet Set = new ToolSet();
        internal static bool IsHalter(ItemDrop.ItemData item) => Set.Is(item);

        /// <summary>An animal that still needs the halter: any untamed one.</summary>
        internal static bool NeedsHalter(Character c) => c != null && !c.IsTamed();
        /// <summary>
        /// Set to 1 on taming; Wears reads it, and any other value counts as no halter.
        /// </summary>
        internal static readonly int Key = StringExtensionMethods.GetStableHashCode("Evremex_halter");
        private static readonly MethodInfo InteractAnim = AccessTools.Method(typeof(Humanoid), "DoInteractAnimation");
        private static readonly MethodInfo TameMethod = AccessTools.Method(typeof(Tameable), "Tame");

        internal static bool Wears(Character c)
        {
            ZNetView nv = Leash.View(c);
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(Key, 0) == 1;
        }

        // All tiers share the icon shape; only the tint and the strap material differ.
        private static readonly string[] Stuff = { "", "Leather straps", "Troll hide straps", "Wolf hide straps",
                                                   "Linen straps with lox hide", "Red jute straps" };
        internal static void Init()
        {
            // One halter per tier; tier 1 keeps the original prefab name so existing inventories survive.
            for (int tier = 1; tier <= 5; tier++)
            {
                // Copy of the loop variable so each Setup closure keeps its own tier.
                int t = tier;
                Set.ByTier[tier] = Items.Add(new CustomItem
                {
                    PrefabName = tier == 1 ? "Evremex_Halter" : "Evremex_Halter" + tier,
                    Sources = new[] { "LeatherScraps", "DeerHide" },
                    Recipe = Recipes.Halter[tier],
                    Setup = (p, src) =>
                    {
                        ItemDrop.ItemData.SharedData d = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                        d.m_name = Tiers.Line[t] + " Halter";
                        d.m_description = Stuff[t] + " for an animal's head. Tames wild " + Lasso.Catches(t) + ": catch one with the lasso, hover it and press the halter's hotbar key. It is tamed at once.";
                        d.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[t], "Evremex_HalterIcon" + t) };
                        d.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        d.m_maxStackSize = 10;
                        d.m_weight = 0.5f;
                        d.m_teleportable = true;
                    },
                });
            }
        }

        // Taming is gated on the halter: any other taming of an eligible beast is blocked.
        private static bool _taming;

        [HarmonyPatch(typeof(Tameable), "Tame")]
        [HarmonyPrefix]
        private static bool OnlyByHalter(Tameable __instance)
        {
            if (!Plugin.Enabled.Value || _taming)
            {
                return true;
            }
            Character c = __instance.GetComponent<Character>();
            // Sea beasts excepted.
            if (c == null || Sea.IsSeaMount(c) || !Leash.Eligible(c))
            {
                return true;
            }
            Plugin.Debug("[halter] blocked taming without a halter on " + c.name);
            return false;
        }

        // Feeding never advances the taming timer while the mod is enabled.
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        [HarmonyPrefix]
        private static bool NoFeedTaming() => !Plugin.Enabled.Value;

        // Hotbar: taming a hovered wild beast. The rules:
        //   - already tamed                            -> refused
        //   - not caught with your lasso first         -> refused
        //   - a halter below the beast's tier          -> refused with the needed name
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (!Plugin.Enabled.Value || fromInventoryGui || !IsHalter(item))
            {
                return true;
            }
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer)
            {
                return true;
            }
            var hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer())
            {
                return true; // hovering nothing: ordinary use
            }
            string name = c.GetHoverName();
            if (c.IsTamed())
            {
                Say(p, name + " is already tamed.");
                return false;
            }
            // Only a beast on this player's lasso and not also held by a Tug can be haltered.
            if (!Leash.IsMine(c) || Tug.Is(c))
            {
                Say(p, "Catch " + name + " with your lasso first.");
                return false;
            }
            int need = Tiers.Animal(c);
            int tier = Set.TierOf(item);
            // Tier is a floor: any halter at or above the animal's tier fits.
            if (tier < need)
            {
                Say(p, "The " + item.m_shared.m_name + " won't fit " + name + ": you need " + Tiers.Need("Halter", need) + ".");
                return false;
            }
            ZNetView nv = Leash.View(c);
            // The ZDO write and taming must happen on the owner, so ownership is claimed first.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
            }
            nv.GetZDO().Set(Key, 1);
            Tameable tr = c.GetComponent<Tameable>();
            // The flag is cleared in finally so an exception inside Tame cannot leave taming
            // permanently unblocked.
            _taming = true;
            try
            {
                if (tr != null && TameMethod != null)
                {
                    TameMethod.Invoke(tr, null); // the vanilla taming
                }
                else
                {
                    c.SetTamed(true);
                }
            }
            finally
            {
                _taming = false;
            }
            // Covers Tame leaving the beast untamed, which would otherwise spend the halter for
            // nothing.
            if (!c.IsTamed())
            {
                c.SetTamed(true); // belt and braces
            }
            Home.Set(c, c.transform.position);
            Leash.Follow(c, p); // the new keeper tethers at once, no re-catch
            (inventory ?? p.GetInventory()).RemoveOneItem(item);
            // Arm swing: the vanilla humanoid interact animation.
            if (InteractAnim != null)
            {
                InteractAnim.Invoke(p, new object[] { hover });
            }
            Effects.Shake(1f);
            Say(p, name + " wears the halter: tamed!");
            Plugin.Debug("[halter] tamed " + name + " (" + c.name + ")");
            return false; // consume the click: the halter is used up
        }

        private static void Say(Player p, string msg)
        {
            p.Message(MessageHud.MessageType.Center, msg);
        }

        private static Sprite _icon;

        // A leather ring with a straight pin through it, a metal ring at the pin's base and a dark tip below.
        private static Sprite Icon()
        {
            // Built once and cached; every tier tints this same sprite.
            if (_icon != null)
            {
                return _icon;
            }
            Color light = Items.LeatherLight, dark = Items.LeatherDark, metal = new Color(0.72f, 0.72f, 0.68f);
            Vector2 ring = new Vector2(30f, 36f);
            return _icon = Items.MakeIcon("Evremex_HalterIcon", p =>
            {
                Vector2 d = p - ring;
                // Squeezing x makes the ring slightly wider than tall.
                d.x *= 0.85f;
                float r = d.magnitude;
                Color c = Color.clear;
                if (Mathf.Abs(r - 20f) < 3.4f)
                {
                    float sh = Mathf.Abs(r - 20f) > 2.2f ? 0.25f : 1f;
                    c = Color.Lerp(dark, light, 0.4f * sh + 0.2f);
                }
                if (Mathf.Abs(p.x - 30f) < 3f && p.y > 14f && p.y < 58f)
                {
                    c = Color.Lerp(dark, light, 0.75f);
                }
                float jewel = (p - new Vector2(30f, 14f)).magnitude; // the metal ring at the pin's base
                if (Mathf.Abs(jewel - 5.5f) < 1.6f)
                {
                    c = metal;
                }
                float cx = 30f + (14f - p.y) * 0.2f;
                if (p.y < 9f && p.y > 1f && Mathf.Abs(p.x - cx) < 1.8f)
                {
                    c = dark;
                }
                return c;
            });
        }
    }
}
