using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Hand-feeding: using a food item from the hotbar while hovering one of your tamed animals feeds it,
    /// at most once per configured cooldown. The meal heals 25-40 % of the animal's max health over
    /// 10 seconds; richer food heals more.
    /// </summary>
    [HarmonyPatch]
    internal static class Feed
    {
        private const string Rpc = "Evremex_HandFeed";
        /// <summary>
        /// Stored as a float in the animal's ZDO, so every client reads the same last-fed time; RPC
        /// and key names must stay unchanged or older saves and peers lose track.
        /// </summary>
        private static readonly int FedAtKey = StringExtensionMethods.GetStableHashCode("Evremex_handfed");

        // The heal range and how long the healing is spread over.
        private const float HealLow = 0.25f;
        private const float HealHigh = 0.4f;
        private const float HealSeconds = 10f;

        internal static void RegisterOn(Character c)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || nv.GetZDO() == null)
            {
                return;
            }
            nv.Register<float>(Rpc, (sender, heal) => Eat(c, nv, heal));
        }

        /// <summary>Seconds on the same clock the hunger timer uses.</summary>
        private static float Now() => ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>True while the animal has taken a hand-feeding within the last seconds.</summary>
        internal static bool FedWithin(Character c, float seconds)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid())
            {
                return false;
            }
            // Default -99999 keeps an unfed animal outside any window, including a zero-second
            // one.
            float fedAt = nv.GetZDO().GetFloat(FedAtKey, -99999f);
            return Now() - fedAt <= seconds;
        }

        /// <summary>
        /// An item is food for the animal: any consumable with food, stamina or eitr value, or an item on
        /// the animal's own eat list.
        /// </summary>
        private static bool IsFood(Character c, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f))
            {
                return true;
            }
            MonsterAI ai = c.GetComponent<MonsterAI>();
            return ai != null && ai.m_consumeItems != null
                   && ai.m_consumeItems.Exists(f => f != null && f.m_itemData.m_shared.m_name == shared.m_name);
        }

        // The lightest food heals the low share, a full portion (60+ food) the high share, and the rest
        // grow smoothly with the food value.
        private const float LightestFood = 10f;
        private static readonly MethodInfo ResetTimer = AccessTools.Method(typeof(Tameable), "ResetFeedingTimer");

        // Hotbar: a food item used while hovering one of your tamed animals is eaten from your hand.
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui, bool __runOriginal)
        {
            // Another prefix already skipped the original call, so this one stays out as well.
            if (!__runOriginal)
            {
                return false;
            }
            if (!Plugin.Enabled.Value || !Plugin.HandFeeding.Value || fromInventoryGui || item == null)
            {
                return true;
            }
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer)
            {
                return true;
            }
            GameObject hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || !Leash.Eligible(c) || Sea.IsSeaMount(c))
            {
                return true;
            }
            if (!IsFood(c, item))
            {
                return true;
            }
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid())
            {
                return true;
            }
            string name = c.GetHoverName();
            // With no stored time the default lies far in the past, so a never-fed animal always
            // gets a negative wait and can eat at once.
            float wait = nv.GetZDO().GetFloat(FedAtKey, -9999f) + Plugin.HandFeedCooldown.Value - Now();
            if (wait > 0f)
            {
                p.Message(MessageHud.MessageType.Center, name + " isn't hungry yet (" + Mathf.CeilToInt(wait) + " s).");
                return false;
            }
            // InverseLerp clamps, so food of 10 or less heals 25 % and 60 or more heals 40 %; food
            // 35 gives 0.5 and a 32.5 % share.
            float share = Mathf.Lerp(HealLow, HealHigh, Mathf.InverseLerp(LightestFood, 60f, item.m_shared.m_food));
            // Example: a 200-health animal fed food 35 heals 65 in total, 6.5 per second.
            float heal = c.GetMaxHealth() * share;
            float missing = c.GetMaxHealth() - c.GetHealth();
            (inventory ?? p.GetInventory()).RemoveOneItem(item);
            nv.InvokeRPC(Rpc, heal);
            p.Message(MessageHud.MessageType.Center, name + " eats from your hand"
                + (missing > 1f
                    ? ": +" + Mathf.RoundToInt(Mathf.Min(heal, missing)) + " health over " + HealSeconds.ToString("0") + " s."
                    : "."));
            return false;
        }

        /// <summary>Owner side: the animal eats: the feeding timer resets, a sound, and the healing spread over 10 s.</summary>
        private static void Eat(Character c, ZNetView nv, float heal)
        {
            if (c == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            // Stamped on the owner, the same clock Now() reads, so the cooldown works across
            // clients.
            nv.GetZDO().Set(FedAtKey, Now());
            Tameable tr = c.GetComponent<Tameable>();
            if (tr != null)
            {
                if (ResetTimer != null)
                {
                    ResetTimer.Invoke(tr, null);
                }
                if (tr.m_sootheEffect != null)
                {
                    tr.m_sootheEffect.Create(c.GetCenterPoint(), Quaternion.identity);
                }
            }
            // The heal is fixed when used; the shown number caps at the missing health but the
            // ticks below apply the full amount.
            if (heal > 0f)
            {
                Plugin.Instance.StartCoroutine(HealSlowly(c, heal));
            }
            Plugin.Debug(string.Concat("[feed] ", c.name, " hand fed, heal ", heal.ToString("0"), " over ", HealSeconds, " s"));
        }

        /// <summary>Heals the total evenly over HealSeconds (10 ticks, the first also showing a hit number).</summary>
        private static System.Collections.IEnumerator HealSlowly(Character c, float total)
        {
            // The coroutine runs on the plugin, so it outlives the animal; the null and dead check
            // guards each tick.
            for (int i = 0; i < (int)HealSeconds; i++)
            {
                if (c == null || c.IsDead())
                {
                    yield break;
                }
                if (c.GetHealth() < c.GetMaxHealth())
                {
                    // Ticks that land at full health are skipped rather than banked, so an animal
                    // healed elsewhere gets less of the meal.
                    c.Heal(total / HealSeconds, i == 0);
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
