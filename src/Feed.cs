/*
 * Lets the local player feed a tamed creature from the hotbar by intercepting Humanoid.UseItem.
 * The prefix checks totem range, diet and a cooldown read from the creature's ZDO, then removes
 * one item and sends an RPC carrying the heal amount. Eat handles that RPC, and only the owner
 * stamps the meal time, resets the game's taming timer and starts a ten-second heal. RegisterOn
 * has to run on a creature before the RPC can reach it. Other code reads the stamped time through
 * Fed and FedWithin, and FromPantry sends the same RPC without the hand checks.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Offer food from your hand to a tame creature, near a Beast Totem only.
    // The game's own feeding timer is reset afterwards, and the meal heals
    // the creature over a few seconds.
    //
    // Having eaten recently, by hand or from the manger, counts as fed.
    [HarmonyPatch]
    internal static class Feed
    {
        /// <summary>
        /// RPC name registered per creature in RegisterOn; its one argument is the heal amount in
        /// health points.
        /// </summary>
        private const string Rpc = "Evremex_HandFeed";

        /// <summary>
        /// ZDO key holding the network time of the last meal, so a FromPantry meal also starts the
        /// hand-feeding cooldown.
        /// </summary>
        private static readonly int FedAtKey =
            "Evremex_handfed".GetStableHashCode();

        /// <summary>
        /// Looked up by name through reflection and may come back null, which Eat checks before
        /// invoking it.
        /// </summary>
        private static readonly MethodInfo ResetTimer =
            AccessTools.Method(typeof(Tameable), "ResetFeedingTimer");

        // how eating heals, and how fast
        private const float HealLow = 0.25f;   // of max health, for common food
        private const float HealHigh = 0.4f;   // of max health, for exquisite food
        private const float HealSeconds = 10f;

        internal static void RegisterOn(Character c)
        {
            var nv = Leash.View(c);
            if (nv == null || nv.GetZDO() == null) return;
            // The sender is ignored; the lambda closes over this creature and its view.
            nv.Register<float>(Rpc, (sender, heal) => Eat(c, nv, heal));

            if (Drake.Is(c))
                SeaCourage.RegisterOn(c, nv);
        }

        private static float Now()
        {
            // Network time is used so that stamps written by one owner compare sensibly on another
            // client; Time.time is only a fallback when no ZNet exists.
            return ZNet.instance != null
                ? (float)ZNet.instance.GetTimeSeconds()
                : Time.time;
        }

        // fed out of the hand, or at the manger, within the last `seconds`
        internal static bool FedWithin(Character c, float seconds)
        {
            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return false;
            // An unfed creature reads as fed long ago: at time 500 the gap is 500 + 99999, far
            // beyond any normal window.
            var at = nv.GetZDO().GetFloat(FedAtKey, -99999f);
            return Now() - at <= seconds;
        }

        // ate recently, or tame and not hungry
        internal static bool Fed(Character c, float seconds = 600f)
        {
            if (FedWithin(c, seconds)) return true;
            var tame = c != null ? c.GetComponent<Tameable>() : null;
            // A creature never fed by hand still counts as fed if the game says it is tamed and
            // not hungry.
            return tame != null && tame.IsTamed() && !tame.IsHungry();
        }

        private static float HealFor(Character c, ItemDrop.ItemData item)
        {
            // Food value is clamped into 10..60 and mapped onto 25%..40% of max health; food 35
            // gives 0.325, so 65 health on a 200-health creature.
            return c.GetMaxHealth() * Mathf.Lerp(HealLow, HealHigh,
                Mathf.InverseLerp(10f, 60f, item.m_shared.m_food));
        }

        internal static void FromPantry(Character c, ItemDrop.ItemData item)
        {
            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return;
            nv.InvokeRPC(Rpc, HealFor(c, item));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static bool UseItem(Humanoid __instance, Inventory inventory,
            ItemDrop.ItemData item, bool fromInventoryGui, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, keep it cancelled.
            if (!__runOriginal) return false;
            // Returning true lets the game use the item as usual; false means the item use ends
            // here.
            if (!Plugin.Enabled.Value || !Plugin.HandFeeding.Value) return true;
            if (fromInventoryGui || item == null) return true;

            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            var hoverGo = player.GetHoverObject();
            var c = hoverGo != null ? hoverGo.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed())
                return true;
            if (!Leash.Eligible(c) || Sea.IsSeaMount(c)) return true;
            if (!Food.IsFood(c, item)) return true;

            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return true;

            var who = c.GetHoverName();

            // Once food is aimed at an eligible tame creature, refusals return false, so the
            // player does not eat the item instead.
            if (!Rest.NearTotem(c))
            {
                player.Message(MessageHud.MessageType.Center,
                    who + " eats from your hand only near a Beast Totem.");
                return false;
            }
            if (!Food.Accepts(c, item))
            {
                player.Message(MessageHud.MessageType.Center,
                    who + " won't eat that. Offer proper food.");
                return false;
            }

            var last = nv.GetZDO().GetFloat(FedAtKey, -9999f);
            // Fed at 1000 with a 300 s cooldown and now 1200 gives left = 100, shown as "(100 s)".
            var left = last + Plugin.HandFeedCooldown.Value - Now();
            if (left > 0f)
            {
                player.Message(MessageHud.MessageType.Center,
                    who + " isn't hungry yet (" + Mathf.CeilToInt(left) + " s).");
                return false;
            }

            var heal = HealFor(c, item);
            // Read before the RPC, so the message shows min(heal, missing): a heal of 65 with 20
            // missing reports +20, and 1 or less omits the health part.
            var missing = c.GetMaxHealth() - c.GetHealth();
            var courage = Drake.Is(c) ? SeaCourage.FoodSeconds(item) : 0f;
            // Read before SeaCourage.Feed, so the message can show the longer of the remaining and
            // the new courage time.
            var before = courage > 0f ? SeaCourage.Left(c) : 0f;

            (inventory ?? player.GetInventory()).RemoveOneItem(item);
            nv.InvokeRPC(Rpc, heal);
            if (courage > 0f) SeaCourage.Feed(nv, courage);

            var msg = who + " eats from your hand" + (missing > 1f
                ? ": +" + Mathf.RoundToInt(Mathf.Min(heal, missing)) + " health over "
                    + HealSeconds.ToString("0") + " s."
                : ".");
            if (courage > 0f)
                msg += "\nIt dares to fly over the sea for " +
                    SeaCourage.Clock(Mathf.Max(courage, before)) +
                    " (only time over deep water counts).";
            player.Message(MessageHud.MessageType.Center, msg);
            return false;
        }

        private static void Eat(Character c, ZNetView nv, float heal)
        {
            // Non-owners return at once, so the stamp, timer reset and healing happen only once,
            // on the owner.
            if (c == null || !nv.IsValid() || !nv.IsOwner()) return;

            // The cooldown and FedWithin count from this stamp.
            nv.GetZDO().Set(FedAtKey, Now());

            var tame = c.GetComponent<Tameable>();
            if (tame != null)
            {
                // Valheim: raises the taming meter while eaten from the hand;
                // put it back - this is feeding, not taming
                if (ResetTimer != null) ResetTimer.Invoke(tame, null);
                if (tame.m_sootheEffect != null)
                    tame.m_sootheEffect.Create(c.GetCenterPoint(), Quaternion.identity);
            }

            Drake.Fed(c, nv);

            if (heal > 0f)
                Plugin.Instance.StartCoroutine(HealSlowly(c, heal));

            Plugin.Debug("[feed] " + c.name + " hand fed, heal " +
                         heal.ToString("0") + " over " + HealSeconds + " s");
        }

        private static IEnumerator HealSlowly(Character c, float total)
        {
            // HealSeconds ticks, one per second, each giving total / HealSeconds; 65 becomes 6.5
            // per tick. Ticks skipped at full health or in battle are lost, not postponed.
            for (var i = 0; i < (int)HealSeconds; i++)
            {
                if (c == null || c.IsDead()) break;
                if (c.GetHealth() < c.GetMaxHealth() && !Rest.InBattle(c))
                    c.Heal(total / HealSeconds, i == 0);
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
