using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// A straw rug as a drake nest.
    ///
    /// Every so many game days (from config), two grown tamed drakes close to a straw rug lay a drake egg on it. A drake
    /// whose egg still lies there waits until it is taken. If too many grown drakes are around, nothing is laid.
    ///
    /// The parents' stars, glow and element are written onto the egg (customData). The stars a hatchling gets are rolled
    /// from its parents' stars, and its chance to glow rises with each glowing parent.
    /// </summary>
    [HarmonyPatch]
    internal static class DrakeBreed
    {
        internal const string NestPrefab = "rug_straw";
        /// <summary>What is written onto an egg a nest laid.</summary>
        internal const string LaidKey = "Evremex_laid";

        /// <summary>What is written onto an egg, from whose drakes it came: the first parent's stars (0-2), the second's,
        /// then the glow of each, then the element of each, as one comma-separated line.</summary>
        internal const string ParentsKey = "Evremex_parents";

        /// <summary>
        /// Drakes within this distance of the rug can lay on it, and an egg is looked for this
        /// close to a rug. Drakes out to CountRange count towards the crowd limit, and rugs out to
        /// that range from the player are checked.
        /// </summary>
        private const float NestReach = 12f;
        private const float CountRange = 100f;
        private const float EggOnNest = 1.2f;
        /// <summary>
        /// The ReadyKey value is the game time when this drake may next lay. 0 means its clock has
        /// not started yet.
        /// </summary>
        private static readonly int ReadyKey = StringExtensionMethods.GetStableHashCode("Evremex_eggReady");
        /// <summary>
        /// The WaitingKey value is where this drake's egg was dropped. Vector3.zero means it has no
        /// egg out.
        /// </summary>
        private static readonly int WaitingKey = StringExtensionMethods.GetStableHashCode("Evremex_eggAt");
        private static readonly int NestedKey = StringExtensionMethods.GetStableHashCode("Evremex_nested");
        private static readonly List<Piece> _pieces = new List<Piece>();
        private static float _next;

        private static float Period
        {
            get
            {
                // If EnvMan is missing or the day length is unset, a day is taken as 1800 s.
                float secs = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800f;
                // The period is never below 60 s. For example, 0.5 days × 1800 s gives 900 s,
                // while 0.01 days × 1800 s gives 18 s, which is raised to 60 s.
                return Mathf.Max(60f, Plugin.DrakeEggEveryDays.Value * secs);
            }
        }

        internal static void Update()
        {
            // This runs at most once every 10 s, however often it is called.
            if (Time.time < _next) return;
            _next = Time.time + 10f;

            Player player = Player.m_localPlayer;
            // A day count of 0 or less turns nesting off.
            if (player == null || ZNet.instance == null || ObjectDB.instance == null || Plugin.DrakeEggEveryDays.Value <= 0f) return;
            // A blank DrakeMounts setting also turns nesting off.
            if (!Plugin.Enabled.Value || Plugin.DrakeMounts == null || (Plugin.DrakeMounts.Value ?? "").Trim().Length == 0) return;

            _pieces.Clear();
            Piece.GetAllPiecesInRadius(player.transform.position, CountRange, _pieces);
            foreach (Piece rug in _pieces)
            {
                if (rug == null || Utils.GetPrefabName(rug.gameObject) != NestPrefab) continue;
                ZNetView rv = rug.GetComponent<ZNetView>();
                // Only the rug's owner lays on it. Each ZDO has one owner, so two clients never
                // lay on the same rug.
                if (rv == null || !rv.IsValid() || !rv.IsOwner()) continue;
                // One failing rug is logged and the rest are still checked.
                try { Nest(rug); }
                catch (Exception e) { Plugin.Log.LogWarning("[nest] " + e.Message); }
            }
        }

        /// <summary>Lays an egg on this rug if two grown tamed drakes close to it are due, and not too many are around.</summary>
        private static void Nest(Piece rug)
        {
            Vector3 at = rug.transform.position;
            // A nest holds one egg at a time.
            if (EggNear(at, EggOnNest) != null) return;

            float now = Breed.Now();
            var free = new List<Character>();
            int near = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !Drake.Is(c) || Drake.Grown(c) < 1f) continue;
                float d = Vector3.Distance(c.transform.position, at);
                if (d > CountRange) continue;
                // Every grown tamed drake within 100 m counts towards the crowd limit. This
                // includes drakes that are waiting, unowned, or out of reach.
                near++;
                if (d > NestReach) continue;
                ZNetView nv = Leash.View(c);
                // Only drakes whose ZDO this client owns are considered, because their clocks get
                // written.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                ZDO z = nv.GetZDO();
                if (Waiting(z, now)) continue;

                float ready = z.GetFloat(ReadyKey, 0f);
                if (ready <= 0f)
                {
                    // Not yet decided: its clock starts the first time it is looked at.
                    z.Set(ReadyKey, now + Period);
                    continue;
                }
                // A pair can lay only once both drakes have reached their ReadyKey time.
                if (ready > now) continue;
                free.Add(c);
            }
            // The cap is never below 2. With DrakeMaxNear at 4, three grown drakes are allowed and
            // a fourth blocks laying. Clocks first seen in this pass have still been started
            // above.
            if (near >= Mathf.Max(2, Plugin.DrakeMaxNear.Value)) return;
            if (free.Count < 2) return;

            // The first two ready drakes, in character-list order, become the parents. Any others
            // keep waiting.
            Lay(rug, free[0], free[1], now);
        }

        /// <summary>If this drake is waiting out an egg, while the egg is still up: true.
        /// If the egg has gone, its clock starts again, and it is skipped this once: true.
        /// If it never has an egg, false.</summary>
        private static bool Waiting(ZDO z, float now)
        {
            Vector3 at = z.GetVec3(WaitingKey, Vector3.zero);
            // An egg dropped exactly at the world origin would read as no egg.
            if (at == Vector3.zero) return false;
            // Unloaded, it cannot be taken, so it keeps until it is seen again.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, at) > CountRange) return true;
            // The egg is looked for at its drop spot, not at the drake.
            if (EggNear(at, EggOnNest) != null) return true;

            z.Set(WaitingKey, Vector3.zero);
            z.Set(ReadyKey, now + Period);
            Plugin.Debug("[nest] a drake's egg was taken: its next one in " + Mathf.RoundToInt(Period / 60f) + " min");
            // True here too: the drake sits out this pass and then waits a full period before
            // laying again.
            return true;
        }

        private static ItemDrop EggNear(Vector3 at, float range)
        {
            // The sphere is raised 0.3 m off the rug, covers every layer, and ignores triggers.
            foreach (Collider c in Physics.OverlapSphere(at + Vector3.up * 0.3f, range, ~0, QueryTriggerInteraction.Ignore))
            {
                // The collider may sit on a child of the drop, so the ItemDrop is found on a
                // parent.
                ItemDrop item = c != null ? c.GetComponentInParent<ItemDrop>() : null;
                if (item != null && DrakeEgg.IsEgg(item.gameObject)) return item;
            }
            return null;
        }

        /// <summary>A drake's stars (0-2), from its level (1-3).</summary>
        private static int Stars(Character c)
        {
            // Level 1 means no star. Levels outside 1-3 are clamped, so level 4 also gives 2
            // stars.
            return Mathf.Clamp(c.GetLevel() - 1, 0, 2);
        }

        /// <summary>Drops one egg on the rug, writes the two parents onto it, and sets both drakes waiting for it.</summary>
        private static void Lay(Piece rug, Character a, Character b, float now)
        {
            GameObject eggPrefab = ObjectDB.instance.GetItemPrefab("DragonEgg");
            ItemDrop eggRef = eggPrefab != null ? eggPrefab.GetComponent<ItemDrop>() : null;
            // Without the DragonEgg prefab nothing is laid and neither drake's clock changes.
            if (eggRef == null) return;

            ZDO za = Leash.View(a).GetZDO();
            ZDO zb = Leash.View(b).GetZDO();
            int sa = za.GetInt(Drake.ElementKey, 0);
            int sb = zb.GetInt(Drake.ElementKey, 0);

            ItemDrop.ItemData item = eggRef.m_itemData.Clone();
            item.m_stack = 1;
            item.m_dropPrefab = eggPrefab;
            item.m_customData[LaidKey] = "1";
            // One line: the stars of each parent, then the glow of each, then the element of each.
            item.m_customData[ParentsKey] = Stars(a) + "," + Stars(b) + "," + za.GetInt(Drake.GlowKey, 0) + "," + zb.GetInt(Drake.GlowKey, 0) + "," + sa + "," + sb;

            Vector3 spot = rug.transform.position + Vector3.up * 0.25f;
            ItemDrop drop = ItemDrop.DropItem(item, 1, spot, Quaternion.identity);
            // If the drop fails, both drakes stay free and try again on a later pass.
            if (drop == null) return;
            ZNetView egg = drop.GetComponent<ZNetView>();
            if (egg != null && egg.IsValid()) egg.GetZDO().Set(NestedKey, 1, false);
            // Kept still so it cannot roll beyond EggOnNest. An egg outside that radius would let
            // the nest lay again and free the parents.
            Stand(drop);

            foreach (ZDO z in new[] { za, zb })
            {
                // Waiting looks for the egg at this spot, 0.25 m above the rug.
                z.Set(WaitingKey, spot);
                z.Set(ReadyKey, now + Period);
            }

            Plugin.Debug("[nest] " + a.GetHoverName() + " and " + b.GetHoverName() + " laid an egg on the straw rug at "
                + spot.ToString("0") + " (" + item.m_customData[ParentsKey] + ")");
            Player mine = Player.m_localPlayer;
            // Only a player within 30 m of the egg is told.
            if (mine != null && Vector3.Distance(mine.transform.position, spot) < 30f)
                mine.Message(MessageHud.MessageType.Center, "Your drakes laid an egg on the straw rug!");
        }

        /// <summary>Holds an egg still and upright.</summary>
        internal static void Stand(ItemDrop egg)
        {
            Rigidbody rb = egg.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
            }
            egg.transform.rotation = Quaternion.identity;
        }

        /// <summary>Whether a drop is an egg a nest laid (marked on its ZDO when it was dropped).</summary>
        internal static bool Nested(ZNetView nv)
        {
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(NestedKey, 0) == 1;
        }

        // What is known about a nest and its drakes, kept for a second at a time: the status line is asked for every
        // frame while a nest is pointed at.
        private static float _statusAt;
        private static Vector3 _statusFor;
        private static string _status = "";

        //  A hover. Without one the rug is not a hover target at all, so there is nothing to read there.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void AddNestHover(ZNetScene __instance)
        {
            GameObject rug = __instance.GetPrefab(NestPrefab);
            // A rug that is already a hover target keeps its own. A second Awake does not add a
            // second NestHover.
            if (rug != null && rug.GetComponent<Hoverable>() == null && rug.GetComponent<NestHover>() == null)
                rug.AddComponent<NestHover>();
        }

        internal class NestHover : MonoBehaviour, Hoverable
        {
            public float GetHoverOffset() { return 0.2f; }
            public string GetHoverName()
            {
                Piece p = GetComponent<Piece>();
                return p != null && Localization.instance != null ? Localization.instance.Localize(p.m_name) : "Straw rug";
            }
            public string GetHoverText()
            {
                // An empty string shows no hover text.
                if (!Plugin.Enabled.Value || GetComponent<ZNetView>() == null || !GetComponent<ZNetView>().IsValid()) return "";
                string s = DrakeBreed.NestStatus(transform.position);
                return s.Length > 0 ? GetHoverName() + "\n<color=#c8b48a>" + s + "</color>" : "";
            }
        }

        /// <summary>Why a nest here is not making, when one cannot, or when it is about to.</summary>
        internal static string NestStatus(Vector3 at)
        {
            // The last answer is reused for up to 1 s, and only for the same spot within 0.1 m
            // (0.01 squared).
            if (Time.time < _statusAt && (at - _statusFor).sqrMagnitude < 0.01f) return _status;
            _statusAt = Time.time + 1f;
            _statusFor = at;
            try { _status = Status(at); }
            catch (Exception e) { _status = ""; Plugin.Log.LogWarning("[nest] " + e.Message); }
            return _status;
        }

        private static string Status(Vector3 at)
        {
            if (Plugin.DrakeEggEveryDays.Value <= 0f || ZNet.instance == null) return "";
            float now = Breed.Now();
            int nearby = 0, grownNear = 0, freeNear = 0;
            var waiting = new List<float>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Unlike Nest, this only reads and never writes, so ownership is not required.
                if (c == null || c.IsDead() || !c.IsTamed() || !Drake.Is(c)) continue;
                float d = Vector3.Distance(c.transform.position, at);
                if (d > CountRange) continue;
                nearby++;
                if (Drake.Grown(c) < 1f) continue;
                grownNear++;
                if (d > NestReach) continue;
                freeNear++;
                ZNetView nv = Leash.View(c);
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                // Drakes that have an egg out are left out of the timing.
                if (z.GetVec3(WaitingKey, Vector3.zero) != Vector3.zero) continue;
                waiting.Add(z.GetFloat(ReadyKey, 0f));
            }
            // With no tamed drake within 100 m, the rug shows nothing extra.
            if (nearby == 0) return "";

            int cap = Mathf.Max(2, Plugin.DrakeMaxNear.Value);
            // Checked in the same order as Nest: an egg on the rug, then the crowd cap, then the
            // drakes in reach.
            if (EggNear(at, EggOnNest) != null) return "Drake nest: an egg waits here. Take it and they lay another.";
            if (grownNear >= cap) return "Drake nest: too many drakes around (" + grownNear + " grown within 100 m; fewer than " + cap + ", please).";
            if (freeNear < 2) return "Drake nest: needs two grown tamed drakes close by (" + freeNear + " now).";
            if (waiting.Count < 2) return "Drake nest: its drakes wait until their last egg is taken.";

            // Sorted ascending, waiting[1] is the later clock of the two soonest, which is when a
            // pair becomes ready. 0 (not started) sorts first.
            waiting.Sort();
            if (waiting[1] <= 0f) return "Drake nest: the drakes are settling in.";
            float wait = waiting[1] - now;
            if (wait <= 0f) return "Drake nest: an egg is coming soon.";
            // For example, 3725 s rounds up to 63 min and reads "1 h 3 min".
            int mins = Mathf.CeilToInt(wait / 60f);
            return "Drake nest: next egg in about " + (mins >= 60 ? mins / 60 + " h " + mins % 60 + " min" : mins + " min") + ".";
        }

        //  Making a hatchling

        /// <summary>Whether this egg was laid in a nest.</summary>
        internal static bool Laid(ItemDrop.ItemData item)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(LaidKey, out v) && v == "1";
        }

        /// <summary>The two parents' stars (0-2) and how many of them glowed, as written onto the egg when it was laid.</summary>
        internal static bool Parents(ItemDrop.ItemData item, out int s1, out int s2, out int glowing)
        {
            s1 = s2 = glowing = 0;
            string v;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(ParentsKey, out v)) return false;
            string[] p = v.Split(',');
            // Fewer than four fields means no parents.
            if (p.Length < 4) return false;
            // An unreadable field counts as 0.
            int.TryParse(p[0], out s1);
            int.TryParse(p[1], out s2);
            int a, b;
            int.TryParse(p[2], out a);
            int.TryParse(p[3], out b);
            // Only a value of exactly 1 counts as glowing.
            glowing = (a == 1 ? 1 : 0) + (b == 1 ? 1 : 0);
            return true;
        }

        // Chance a hatchling gets two stars / one star, by the parents' stars added up (0 through 4).
        private static readonly float[] Two = { 0.10f, 0.15f, 0.20f, 0.30f, 0.40f };
        /// <summary>
        /// For example, at tier 2 a roll gives two stars 20%, one star 45%, and none 35%. At tier 4
        /// the split is 40%, 45% and 15%.
        /// </summary>
        private static readonly float[] One = { 0.35f, 0.40f, 0.45f, 0.45f, 0.45f };

        /// <summary>Rolls the hatchling's level (1-3) from the two parents' stars: the more stars between them, the
        /// likelier a star or two.</summary>
        internal static int RollLevel(int s1, int s2)
        {
            // Out-of-range stars are clamped so the index always falls within the tables.
            int tier = Mathf.Clamp(s1 + s2, 0, 4);
            float roll = UnityEngine.Random.value;
            if (roll < Two[tier]) return 3;
            if (roll < Two[tier] + One[tier]) return 2;
            return 1;
        }

        /// <summary>The chance a hatchling is born glowing: the configured chance, raised once more for each glowing parent.</summary>
        internal static float GlowChance(int glowing)
        {
            // For example, a configured 0.05 with two glowing parents gives 0.15. The result never
            // exceeds 1.
            return Mathf.Clamp01(Plugin.DrakeGlowChance.Value * (1 + Mathf.Clamp(glowing, 0, 2)));
        }

        // An egg a nest laid is refused by any item stand that holds drake eggs.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        private static bool NotWorthy(ItemStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Other items, and stands that do not take DragonEgg, go through unchanged.
            if (!Plugin.Enabled.Value || !Laid(item) || __instance.m_supportedItems == null) return true;
            bool eggStand = false;
            foreach (ItemDrop supported in __instance.m_supportedItems)
                if (supported != null && supported.gameObject.name == "DragonEgg") { eggStand = true; break; }
            if (!eggStand) return true;
            if (user != null) user.Message(MessageHud.MessageType.Center, "This egg is not worthy.");
            // The original UseItem is skipped, and the use reports as handled so no other handler
            // picks it up.
            __result = true;
            return false;
        }
    }
}
