/*
 * Makes a drake egg item wake with an element and, once woken, hatch into a baby drake after it
 * has been kept warm long enough. Harmony patches hook into pickup, drop lists, item use, fire
 * use, hover text and scene start. The egg's ZDO holds all of its state: the element, the warmed
 * seconds, the network time it was last seen warm and the fuel left at that moment. An offering
 * must set the element first; after that, the EggWarmer component that AddWarmer attaches to the
 * egg prefab counts warmth and finally calls Hatch. The Moder global key blocks both waking and
 * hatching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // THE EGG: an item on the ground. An offering wakes it with an element, then it has to be kept by a lit
    // fire until it hatches into a baby drake. While Moder lives it can be neither woken nor hatched.
    [HarmonyPatch]
    internal static class DrakeEgg
    {
        /// <summary>
        /// Prefab name of the egg; IsEgg and LayByFire compare item and object names against it.
        /// </summary>
        internal const string EggPrefab = "DragonEgg";
        /// <summary>
        /// Global key checked by ModerDead; until the world has it set, eggs neither wake nor
        /// hatch.
        /// </summary>
        private const string ModerKey = "defeated_dragon";
        /// <summary>
        /// Counts as unlimited fuel in seconds, so it caps any catch-up on time away without
        /// limiting it in practice.
        /// </summary>
        private const float Forever = 1e9f;
        /// <summary>
        /// Seconds of warmth collected so far; an offering resets it to 0 and the egg hatches when
        /// it reaches HatchSeconds.
        /// </summary>
        private static readonly int WarmKey = "Evremex_eggWarm".GetStableHashCode();
        /// <summary>
        /// Network time in milliseconds when the owner last found the egg warm; 0 means it has not
        /// been warm since it was last found cold.
        /// </summary>
        private static readonly int WarmAtKey = "Evremex_eggWarmAt".GetStableHashCode();
        /// <summary>
        /// Seconds of fuel left in the heating fire at the moment stored under WarmAtKey; it caps
        /// how much time away counts as warm.
        /// </summary>
        private static readonly int BurnKey = "Evremex_eggBurn".GetStableHashCode();

        internal static bool IsEgg(GameObject go)
        {
            return go != null && Utils.GetPrefabName(go) == EggPrefab;
        }

        internal static bool ModerDead()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(ModerKey);
        }

        private static bool On()
        {
            // The egg features are active only when the mod is enabled and the DrakeMounts setting
            // holds non-blank text.
            return Plugin.Enabled.Value && Plugin.DrakeMounts != null && (Plugin.DrakeMounts.Value ?? "").Trim().Length > 0;
        }

        // PICKING IT UP angers the wild drakes nearby: every untamed drake within range targets the player
        // who took it and is alerted.
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPrefix]
        private static void BeforePickup(Humanoid __instance, GameObject go, out Vector3 __state)
        {
            // The prefix records where the egg lay before the pickup removed it; Vector3.zero
            // tells the postfix the item was not an egg.
            __state = IsEgg(go) ? go.transform.position : Vector3.zero;
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPostfix]
        private static void AfterPickup(Humanoid __instance, bool __result, Vector3 __state)
        {
            // Only a successful pickup of an egg by the local player stirs the drakes, so no other
            // client runs this a second time.
            if (!__result || __state == Vector3.zero || !On() || __instance != Player.m_localPlayer) return;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Dead drakes, tamed drakes and non-drakes are skipped, which leaves only wild
                // drakes.
                if (c == null || c.IsDead() || c.IsTamed() || !Drake.Is(c)) continue;
                // Distance is measured from where the egg lay, not from the player.
                if (Vector3.Distance(c.transform.position, __state) > Plugin.DrakeEggAlertRange.Value) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                // m_targetCreature is not public, so Traverse sets it through reflection to the
                // player before Alert is called.
                Traverse.Create(ai).Field("m_targetCreature").SetValue(__instance);
                ai.Alert();
                n++;
            }
            if (n > 0)
            {
                __instance.Message(MessageHud.MessageType.Center,
                    n == 1 ? "A drake saw you take the egg!" : n + " drakes saw you take the egg!");
            }
            Plugin.Debug("[egg] taken from " + __state + ": " + n + " drakes come for it");
        }

        // Which offering wakes which element; anything else doesn't stir the egg.
        internal static int ElementOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return 0;
            switch (item.m_dropPrefab.name)
            {
                case "FreezeGland":
                case "Crystal": return Drake.Frost;
                case "SurtlingCore": return Drake.Fire;
                case "Ooze": return Drake.Poison;
                case "Obsidian": return Drake.Earth;
                case "Thunderstone": return Drake.Lightning;
            }
            return 0;
        }

        internal static string ItemOf(int el)
        {
            switch (el)
            {
                case Drake.Frost: return "FreezeGland";
                case Drake.Fire: return "SurtlingCore";
                case Drake.Poison: return "Ooze";
                case Drake.Earth: return "Obsidian";
                case Drake.Lightning: return "Thunderstone";
            }
            return null;
        }

        // A drake with an element also drops one of that element's item; freeze glands only come off a
        // frost drake.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPostfix]
        private static void ElementDrop(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (!On() || __result == null || ObjectDB.instance == null) return;
            Character me = __instance.GetComponent<Character>();
            if (me == null || !Drake.Is(me)) return;
            ZNetView nv = me.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            // The dead drake's stored element picks the item it also drops; with an element of 0,
            // ItemOf returns null and the drop list stays untouched.
            string will = ItemOf(nv.GetZDO().GetInt(Drake.ElementKey, 0));
            GameObject drop = will != null ? ObjectDB.instance.GetItemPrefab(will) : null;
            if (drop == null) return;

            int gone = 0;
            // Any drake with an element other than frost loses every FreezeGland entry; RemoveAll
            // returns how many were removed, and only that count feeds the log.
            if (will != "FreezeGland") gone = __result.RemoveAll(kv => kv.Key != null && kv.Key.name == "FreezeGland");
            if (gone > 0) Plugin.Debug("[egg] its freeze glands left out: not a frost drake");

            // No hatchling trophy from a drake that hatched from an egg.
            if (__result.RemoveAll(kv => kv.Key != null && kv.Key.name == "TrophyHatchling") > 0)
            {
                Plugin.Debug("[egg] no trophy: it hatched from an egg");
            }
            // Exactly one item of the element is added, on top of what remains in the stock list.
            __result.Add(new KeyValuePair<GameObject, int>(drop, 1));
            Plugin.Debug("[egg] a " + Drake.ElementName(nv.GetZDO().GetInt(Drake.ElementKey, 0)) +
                " drake died: it also drops 1 " + will);
        }

        // Using an item on a laid egg is the offering that wakes it.
        [HarmonyPatch(typeof(ItemDrop), "UseItem")]
        [HarmonyPrefix]
        private static bool GiveItem(ItemDrop __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning true lets the game's own UseItem run for anything that is not a laid egg,
            // or when the mod is off.
            if (!On() || !IsEgg(__instance.gameObject)) return true;
            Player p = user as Player;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (p == null || nv == null || !nv.IsValid()) return true; // an egg in a container or cart: stock behaviour
            // From here on, __result is true and the method returns false, so the game treats the
            // use as handled and skips its own code even when the offering is refused.
            __result = true;

            if (!ModerDead())
            {
                p.Message(MessageHud.MessageType.Center, "The egg is cold and still. Its mother still lives.");
                return false;
            }
            // A stack of eggs is refused because a single ZDO would otherwise carry one element
            // and one warmth count for several eggs.
            if (__instance.m_itemData.m_stack > 1)
            {
                p.Message(MessageHud.MessageType.Center, "Lay the eggs down one by one.");
                return false;
            }
            // An element already set means the egg is awake; a second offering cannot change it.
            if (nv.GetZDO().GetInt(Drake.ElementKey, 0) != 0)
            {
                p.Message(MessageHud.MessageType.Center, "This egg is already awake.");
                return false;
            }
            // Only an element's offering stirs the egg, and it picks the element.
            int element = ElementOf(item);
            if (element == 0)
            {
                p.Message(MessageHud.MessageType.Center, "The egg doesn't stir. It wants something else.");
                return false;
            }
            // Ownership is claimed before writing, so the ZDO writes are made by the owner.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(Drake.ElementKey, element);
            // Warmth starts again from zero at waking, whatever the ZDO held before.
            nv.GetZDO().Set(WarmKey, 0f);
            // Only one of the offered item is used up, even from a stack.
            p.GetInventory().RemoveItem(item, 1);
            p.Message(MessageHud.MessageType.Center,
                "The egg stirs: a " + Drake.ElementName(element).ToLowerInvariant() + " drake grows inside." +
                (Plugin.DrakeEggNeedsFire.Value ? " Keep it warm by a fire." : ""));
            Plugin.Debug("[egg] woken with " + item.m_dropPrefab.name + ": element " + element);
            return false;
        }

        private static string Choices()
        {
            return "Freeze Gland or Crystal (frost), Surtling Core (fire), Ooze (poison), Obsidian (earth), Thunderstone (lightning).";
        }

        // Using the egg on a fire lays it on the ground just beyond the fire, on the player's side.
        [HarmonyPatch(typeof(Fireplace), "UseItem")]
        [HarmonyPrefix]
        private static bool LayByFire(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only an egg used on a fire is handled here; any other item falls through to the
            // game's fireplace logic.
            if (!On() || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != EggPrefab) return true;
            Player p = user as Player;
            if (p == null) return true;
            __result = true;

            Vector3 hearth = __instance.transform.position;
            // The horizontal direction from the fire to the player sets which side the egg lands
            // on.
            Vector3 away = p.transform.position - hearth;
            away.y = 0f;
            // If the player stands on the fire's centre, there is no usable direction, so the egg
            // goes forward.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            // beyond the fire's collider, not just its center.
            Collider hearthCol = __instance.GetComponentInChildren<Collider>();
            // Without a collider the fire's radius counts as 0.6, giving a distance of 1.05.
            float hearthRadius = hearthCol != null ? Mathf.Max(hearthCol.bounds.extents.x, hearthCol.bounds.extents.z) : 0.6f;
            // Example: a collider extent of 0.5 gives 0.95; an extent of 2 gives 2.45, which is
            // clamped to 2.2.
            float dist = Mathf.Clamp(hearthRadius + 0.45f, 0.8f, 2.2f);
            Vector3 place = hearth + away * dist;
            // A ray from 2 m above the spot, reaching 6 m down, finds the ground or a building
            // piece; the egg is set 0.15 m above the hit point, and if nothing is hit it keeps the
            // fire's height.
            if (Physics.Raycast(place + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f,
                LayerMask.GetMask("terrain", "Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
            {
                place = hit.point + Vector3.up * 0.15f;
            }

            // The dropped egg faces back toward the fire.
            ItemDrop d = ItemDrop.DropItem(item, 1, place, Quaternion.LookRotation(-away));
            // Nothing dropped: the egg stays in the inventory.
            if (d == null) return false;
            // The egg is removed from the inventory only after DropItem returned an object.
            p.GetInventory().RemoveItem(item, 1);
            p.Message(MessageHud.MessageType.Center, ModerDead()
                ? (Plugin.DrakeEggNeedsFire.Value ? "You lay the egg by the fire. Make it an offering to wake it."
                                                  : "You lay the egg down. Make it an offering to wake it.")
                : "You lay the egg by the fire, but it stays cold: its mother still lives.");
            Plugin.Debug("[egg] laid by " + __instance.name + " at " + place);
            return false;
        }

        private static float HatchSeconds
        {
            // Example: 30 minutes gives 1800 s; 0.1 minutes would give 6 s, which is raised to the
            // 10 s floor.
            get { return Mathf.Max(10f, Plugin.DrakeHatchMinutes.Value * 60f); }
        }

        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        [HarmonyPostfix]
        private static void Hover(ItemDrop __instance, ref string __result)
        {
            if (!On() || !IsEgg(__instance.gameObject)) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // The note about drakes laying the egg is added before the Moder check, so it shows
            // even while hatching is blocked.
            if (DrakeBreed.Laid(__instance.m_itemData)) __result += "\n<color=#c8b48a>Laid by your drakes</color>";
            if (!ModerDead()) return;
            int element = nv.GetZDO().GetInt(Drake.ElementKey, 0);
            // An egg that is not yet woken shows only the offering prompt, with no hatching
            // progress.
            if (element == 0)
            {
                __result += "\n[<color=yellow><b>1-8</b></color>] <color=#9fd8ff>Make an offering</color>";
                Tips.Once("egg");
                return;
            }
            float warmed = nv.GetZDO().GetFloat(WarmKey, 0f);
            float needs = HatchSeconds;
            bool warm = Warm(__instance);
            // The percentage is the share of warmth collected, rounded down and capped: 900 of
            // 1800 s shows 50%, and any overshoot shows 100%.
            __result += "\n<color=#9fd8ff>" + Drake.ElementName(element) + " drake egg, " + (warm ? "warm" : "cold: lay it by a fire") +
                ". Hatching " + Mathf.FloorToInt(100f * Mathf.Clamp01(warmed / needs)) + "%</color>";
        }

        // Warm inside a heat area, or always when no fire is needed.
        private static bool Warm(ItemDrop egg)
        {
            if (!Plugin.DrakeEggNeedsFire.Value) return true;
            // The egg counts as warm if its position, within 0.5 m, lies inside any heat effect
            // area.
            return EffectArea.IsPointInsideArea(egg.transform.position, EffectArea.Type.Heat, 0.5f) != null;
        }

        // Seconds of fuel left in the fires heating the egg: unlimited for a fire that needs no fuel, a heat
        // source without a fire, or when no fire is needed.
        private static float BurnLeft(ItemDrop egg)
        {
            // When no fire is needed, fuel never limits the catch-up on time away.
            if (!Plugin.DrakeEggNeedsFire.Value) return Forever;
            float left = 0f;
            // Every layer is searched, and Collide includes trigger colliders, so heat areas built
            // on triggers are found as well.
            foreach (Collider col in Physics.OverlapSphere(egg.transform.position, 0.5f, ~0, QueryTriggerInteraction.Collide))
            {
                EffectArea a = col != null ? col.GetComponent<EffectArea>() : null;
                if (a == null || (a.m_type & EffectArea.Type.Heat) == 0) continue;
                Fireplace f = col.GetComponentInParent<Fireplace>();
                // A heat area with no Fireplace parent, or a fire with infinite fuel, ends the
                // search at once as unlimited.
                if (f == null || f.m_infiniteFuel) return Forever;
                ZNetView fnv = f.GetComponent<ZNetView>();
                if (fnv != null && fnv.IsValid())
                {
                    // Fuel units times seconds per unit gives the burn time, for example 3 × 5000
                    // = 15000 s; when several fires overlap, the largest counts.
                    left = Mathf.Max(left, fnv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) * f.m_secPerFuel);
                }
            }
            return left;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void AddWarmer(ZNetScene __instance)
        {
            GameObject prefab = __instance.GetPrefab(EggPrefab);
            // The check keeps a repeated ZNetScene Awake from adding a second warmer to the same
            // prefab.
            if (prefab != null && prefab.GetComponent<EggWarmer>() == null) prefab.AddComponent<EggWarmer>();
        }

        // WARMTH COUNTS SECONDS: every 5 s the owner adds 5 s while the egg is warm. Time spent away is counted
        // up to the fuel its fire had when the egg was last seen warm.
        internal class EggWarmer : MonoBehaviour
        {
            private ItemDrop _item;
            private ZNetView _nv;
            private float _next;

            private void Awake()
            {
                _item = GetComponent<ItemDrop>();
                _nv = GetComponent<ZNetView>();
                // The first tick comes 1 to 5 s after spawning, so many eggs loaded at once do not
                // all tick on the same frame.
                _next = Time.time + UnityEngine.Random.Range(1f, 5f);
            }

            private void Update()
            {
                if (Time.time < _next) return;
                // Everything below runs at most once every 5 s.
                _next = Time.time + 5f;
                if (!On() || _item == null || _nv == null || !_nv.IsValid()) return;
                // This runs on every client, before the owner check.
                if (DrakeBreed.Nested(_nv)) DrakeBreed.Stand(_item);
                // Only the owner writes warmth, so several clients never count the same seconds.
                if (!_nv.IsOwner()) return;
                ZDO z = _nv.GetZDO();
                int element = z.GetInt(Drake.ElementKey, 0);
                // A stacked egg doesn't warm or hatch.
                if (element == 0 || _item.m_itemData.m_stack > 1 || !ModerDead() || ZNet.instance == null) return;
                // Network time in milliseconds, the same unit that WarmAtKey stores.
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                long last = z.GetLong(WarmAtKey, 0L);
                float gain = 0f;
                if (last > 0)
                {
                    float away = (now - last) / 1000f;
                    // A gap over 15 s means the egg went unchecked, for example while no one was
                    // nearby; shorter gaps are ordinary ticks.
                    if (away > 15f)
                    {
                        // Time away counts only up to the fuel the fire had: 600 s away with 300 s
                        // of fuel gives 300 s.
                        gain = Mathf.Min(away, z.GetFloat(BurnKey, 0f));
                        if (gain > 0f) Plugin.Debug("[egg] " + Drake.ElementName(element) + " egg: " + Mathf.RoundToInt(away / 60f) +
                            " min away, " + Mathf.RoundToInt(gain / 60f) + " min of it kept warm");
                    }
                }
                bool warm = DrakeEgg.Warm(_item);
                if (warm)
                {
                    // While warm, a tick adds at least its 5 s; when catch-up is larger, it
                    // replaces the 5 s rather than adding to it.
                    gain = Mathf.Max(gain, 5f);
                    z.Set(WarmAtKey, now);
                    // The time and the fuel are saved on each warm tick, ready for the next time
                    // the egg is left unchecked.
                    z.Set(BurnKey, BurnLeft(_item));
                }
                else if (last != 0) z.Set(WarmAtKey, 0L);
                if (gain <= 0f) return;
                float w = z.GetFloat(WarmKey, 0f) + gain;
                z.Set(WarmKey, w);
                // Warmth is written before the hatch check, so the total is kept even if Hatch
                // fails.
                if (w >= HatchSeconds) Hatch(element);
            }

            private void Hatch(int el)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Drake.BabyPrefab) : null;
                // Without the baby prefab, Hatch returns before destroying the egg, so the next
                // tick tries again.
                if (prefab == null) { Plugin.Log.LogWarning("No " + Drake.BabyPrefab + " prefab: the egg can't hatch."); return; }

                // The baby spawns 0.3 m above the egg and faces a random direction.
                Vector3 pos = transform.position + Vector3.up * 0.3f;
                GameObject g = UnityEngine.Object.Instantiate(prefab, pos,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character c = g.GetComponent<Character>();
                ZNetView nv = g.GetComponent<ZNetView>();
                if (c == null || nv == null || !nv.IsValid()) return;
                // The egg's item data is handed to MakeBaby together with the element.
                Drake.MakeBaby(c, nv, el, pos, _item != null ? _item.m_itemData : null);

                // The Boar's birth effects from its Procreation component are reused as the
                // hatching effect.
                GameObject hatch = ZNetScene.instance.GetPrefab("Boar");
                Procreation pcr = hatch != null ? hatch.GetComponent<Procreation>() : null;
                if (pcr != null && pcr.m_birthEffects != null) pcr.m_birthEffects.Create(pos, Quaternion.identity);
                Player me = Player.m_localPlayer;
                // Only a local player within 30 m sees the hatching message.
                if (me != null && Vector3.Distance(me.transform.position, pos) < 30f)
                {
                    me.Message(MessageHud.MessageType.Center,
                        "A " + Drake.ElementName(el).ToLowerInvariant() + " drake hatched!" +
                        (nv.GetZDO().GetInt(Drake.GlowKey, 0) == 1 ? " Its eyes and horns glow!" : ""));
                }
                Plugin.Debug("[egg] hatched a " + Drake.ElementName(el) + " drake at " + pos + " (see its stars on it)");
                // The egg object is removed over the network after the baby has been made.
                _nv.Destroy();
            }
        }
    }
}
