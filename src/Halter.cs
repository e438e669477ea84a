using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // The halter: five tiers, each a crafted item. Catch a creature with the
    // lasso, hover it and use the halter: if the halter's tier is high enough
    // for the animal, it goes on after a moment and the creature is tamed.
    [HarmonyPatch]
    internal static class Halter
    {
        /// <summary>
        /// Indexed by tier 1 to 5, as Init fills it.
        /// </summary>
        internal static readonly ToolSet Set = new ToolSet(5);

        internal static bool IsHalter(ItemDrop.ItemData item) => Set.Is(item);

        // Anything not tamed yet still needs a halter.
        internal static bool NeedsHalter(Character c)
        {
            return c != null && !c.IsTamed();
        }

        /// <summary>
        /// Only the value 1 counts as wearing.
        /// </summary>
        internal static readonly int Key = "Evremex_halter".GetStableHashCode();

        // Whether a halter is on it.
        internal static bool Wears(Character c)
        {
            ZNetView nv = Leash.View(c);
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(Key, 0) == 1;
        }

        internal static void Init()
        {
            for (int n = 1; n <= 5; n++)
            {
                // A per-pass copy, so each Setup closure keeps its own tier rather than the loop's
                // final value.
                int tier = n;
                Set.ByTier[n] = Items.Add(new CustomItem
                {
                    PrefabName = n == 1 ? "Evremex_Halter" : "Evremex_Halter" + n,
                    Sources = new[] { "LeatherScraps", "DeerHide" },
                    Recipe = Recipes.Halter[n],
                    Setup = (p, src) =>
                    {
                        ItemDrop.ItemData.SharedData s = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                        // Stuff is indexed by tier; its slot 0 is never read.
                        s.m_name = Loc.Key("halter" + tier, Tiers.Line[tier] + " Halter");
                        s.m_description = Loc.Key("halter" + tier + "_desc",
                            Stuff[tier] + " for an animal's head. Tames wild " + Lasso.Catches(tier) + ": catch one with the lasso, hover it and press the halter's hotbar key. It is tamed at once.");
                        s.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[tier], "Evremex_HalterIcon" + tier) };
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        s.m_maxStackSize = 10;
                        s.m_weight = 0.5f;
                        s.m_teleportable = true;
                    },
                });
            }
        }

        // Only the halter tames: vanilla taming is blocked on creatures that can
        // be leashed, except sea mounts and our own call.
        private static bool _taming;

        [HarmonyPatch(typeof(Tameable), "Tame")]
        [HarmonyPrefix]
        private static bool OnlyByHalter(Tameable __instance)
        {
            // _taming is true only during PutOn's own call to Tame.
            if (!Plugin.Enabled.Value || _taming) return true;          // our own call (PutOn): let it through

            Character c = __instance.GetComponent<Character>();
            // Sea mounts and creatures the leash does not take keep vanilla taming.
            if (c == null || Sea.IsSeaMount(c) || !Leash.Eligible(c)) return true;

            Plugin.Debug("[halter] blocked taming without a halter on " + c.name);
            return false;
        }

        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        [HarmonyPrefix]
        private static bool NoFeedTaming()
        {
            // While the mod is on, feeding never advances taming, because false skips the vanilla
            // method.
            return !Plugin.Enabled.Value;
        }

        // The halter being put on, and where it comes from.
        private static Character _putting;
        private static ItemDrop.ItemData _puttingItem;
        private static Inventory _puttingInv;   // remove from the right bag
        private static float _puttingDone;
        private static readonly MethodInfo InteractAnim = AccessTools.Method(typeof(Humanoid), "DoInteractAnimation");
        private static readonly MethodInfo TameMethod = AccessTools.Method(typeof(Tameable), "Tame");
        private static readonly string[] Stuff = { "", "Leather straps", "Troll hide straps", "Wolf hide straps", "Linen straps with lox hide", "Red jute straps" };

        private const float PutOnTime = 1.2f;

        // Using a halter on a caught creature starts putting it on.
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Only hotbar use puts a halter on; use from the inventory screen goes the vanilla
            // way.
            if (!Plugin.Enabled.Value || fromInventoryGui || !IsHalter(item)) return true;
            if (!(__instance is Player p) || p != Player.m_localPlayer) return true;

            // The put-on state is static, so only one put-on can run at a time.
            if (_putting != null)
            {
                Say(p, "You're already putting a halter on " + _putting.GetHoverName() + ".");
                return false;
            }

            GameObject hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c != null && c.IsPlayer()) c = null;
            if (c == null) c = OnMyRope(p);             // standing by the one you are tying
            if (c == null) return true;

            string name = c.GetHoverName();
            if (c.IsTamed()) { Say(p, name + " is already tamed."); return false; }
            if (!Leash.IsMine(c) || Tug.Is(c)) { Say(p, "Catch " + name + " with your lasso first."); return false; }

            // The halter's tier must be at least the animal's.
            int need = Tiers.Animal(c);
            // A tier 3 animal refuses a tier 2 halter; any tier of 3 or more fits.
            int set = Set.TierOf(item);
            if (set < need)
            {
                Say(p, "The " + Loc.Text(item.m_shared.m_name) + " won't fit " + name + ": you need " + Tiers.Need("Halter", need) + ".");
                return false;
            }

            // A little time to put it on: an animal's head is not a belt-loop.
            _putting = c;
            _puttingItem = item;
            _puttingInv = inventory ?? p.GetInventory();
            _puttingDone = Time.time + PutOnTime;
            // The animation is optional: if the method is not found, nothing plays.
            InteractAnim?.Invoke(p, new object[] { c.gameObject });
            Say(p, "Putting the halter on " + name + "...");
            // False stops vanilla UseItem from also handling the halter.
            return false;
        }

        // The nearest one of yours that is on the rope.
        private static Character OnMyRope(Player p)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character o in Leash.Mine())
            {
                if (o == null || o.IsDead() || o.IsTamed() || Tug.Is(o)) continue;
                float d = Vector3.Distance(o.transform.position, p.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = o;
                }
            }
            return best;
        }

        // The put-on runs against a timer: if the creature gets loose, dies, or
        // the halter leaves the bag first, nothing is put on.
        internal static void Update()
        {
            if (_putting == null && _puttingItem == null) return;

            Player p = Player.m_localPlayer;
            Character c = _putting;
            // Checked on every call until the time is up; any failure cancels without using up the
            // halter.
            if (p == null || c == null || c.IsDead() || !Leash.IsMine(c) || Tug.Is(c) || c.IsTamed()
                || _puttingInv == null || !_puttingInv.ContainsItem(_puttingItem))
            {
                // No failure message if the creature got tamed by other means.
                if (p != null && c != null && !c.IsTamed()) Say(p, "The halter didn't go on.");
                _putting = null;
                _puttingItem = null;
                _puttingInv = null;
                return;
            }
            if (Time.time < _puttingDone) return;

            ItemDrop.ItemData item = _puttingItem;
            Inventory inv = _puttingInv;
            // Cleared before PutOn, so nothing is left pending even if PutOn throws.
            _putting = null;
            _puttingItem = null;
            _puttingInv = null;
            PutOn(p, c, item, inv);
        }

        private static void PutOn(Player p, Character c, ItemDrop.ItemData item, Inventory inventory)
        {
            string name = c.GetHoverName();

            // Mark it as wearing a halter.
            ZNetView nv = Leash.View(c);
            // The halter flag and the taming are written to the ZDO, which needs ownership.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(Halter.Key, 1);

            // Tame it through vanilla's own call, let through by _taming.
            Tameable t = c.GetComponent<Tameable>();
            // The finally block resets _taming even if Tame throws; left set, it would let every
            // vanilla tame through.
            _taming = true;
            try
            {
                if (t != null && TameMethod != null) TameMethod.Invoke(t, null);
                else c.SetTamed(true);
            }
            finally
            {
                _taming = false;
            }
            // A fallback for when the vanilla call ran but left it untamed.
            if (!c.IsTamed()) c.SetTamed(true);

            // Its home is where it was tamed.
            Home.Set(c, c.transform.position);

            // On the rope: Follow reacts to Tamed, which has arrived by now.
            Leash.Follow(c, p);

            // The halter is used up.
            inventory.RemoveOneItem(item);
            Effects.Shake(1f);
            Say(p, name + " wears the halter: tamed!");
            Plugin.Debug("[halter] tamed " + name + " (" + c.name + ")");
        }

        private static void Say(Player p, string msg)
        {
            p.Message(MessageHud.MessageType.Center, msg);
        }

        private static Sprite _icon;

        // A halter: a leather ring, a strap down the middle, a grey bit and a
        // slanting nose strap.
        private static Sprite Icon()
        {
            Color leatherLight = Items.LeatherLight;
            Color leatherDark = Items.LeatherDark;
            Color metal = new Color(0.72f, 0.72f, 0.68f);
            Vector2 ctr = new Vector2(30f, 36f);
            // Built once, then returned from the cache.
            if (_icon != null) return _icon;
            return _icon = Items.MakeIcon("Evremex_HalterIcon", p =>
            {
                Vector2 d = p - ctr;
                d.x *= 0.85f;                          // the ring a bit taller than wide
                float r = d.magnitude;
                Color c = Color.clear;

                // The ring: a dark rim and a lighter middle.
                if (Mathf.Abs(r - 20f) < 3.4f)
                {
                    // The band is 3.4 px either side of radius 20; the outer part past 2.2 px uses
                    // Lerp 0.3, the core 0.6.
                    float inner = Mathf.Abs(r - 20f) > 2.2f ? 0.25f : 1f;
                    c = Color.Lerp(leatherDark, leatherLight, 0.4f * inner + 0.2f);
                }

                // A strap down the middle.
                if (Mathf.Abs(p.x - 30f) < 3f && p.y > 14f && p.y < 58f) c = Color.Lerp(leatherDark, leatherLight, 0.75f);

                // The bit: a grey ring.
                Vector2 bitC = new Vector2(30f, 14f);
                float br = (p - bitC).magnitude;
                // Each later test overwrites the colour, so the bit lies over the strap.
                if (Mathf.Abs(br - 5.5f) < 1.6f) c = metal;

                // A dark, slanting strap under the bit.
                float hc = 30f + (14f - p.y) * 0.2f;
                // Shifts 0.2 px per pixel of height: x = 32.6 at y = 1 and 31 at y = 9.
                if (p.y < 9f && p.y > 1f && Mathf.Abs(p.x - hc) < 1.8f) c = leatherDark;
                return c;
            });
        }
    }
}
