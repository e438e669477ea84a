using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // A fed serpent has a heart for the sea for a while. Food lights the "seacourage" countdown,
    // shown as a status icon next to hunger/stamina.
    //   Offering (default): the drake will FLY over deep water while the time runs, and dive into
    //                       the waves when it hits zero. Meat buys minutes, a full stew much more.
    //   Off:                the drake is never brave over the sea.
    //   Free:               never fear the sea.
    // Courage is stored on the ZDO.
    [HarmonyPatch]
    internal static class SeaCourage
    {
        internal const string Off = "Off";
        internal const string Offering = "Offering";
        internal const string Free = "Free";
        private const string Rpc = "Evremex_SeaFood";   // client -> owner: "seacourage of N seconds"
        const float MeatSeconds = 300f;
        const float StewSeconds = 900f;
        static readonly int Key = "Evremex_seaCourage".GetStableHashCode();
        static readonly float[] Warnings = { 60f, 30f, 10f };
        static float _left;
        static Character _ridden;
        internal static bool Diving;
        static StatusEffect _se;
        static readonly int SeHash = "Evremex_SeaCourage".GetStableHashCode();
        static readonly FieldInfo SeTime = AccessTools.Field(typeof(StatusEffect), "m_time");

        /// <summary>
        /// Any config value other than Off or Free counts as Offering, as does a missing config
        /// entry.
        /// </summary>
        internal static string Mode
        {
            get
            {
                string v = Plugin.DrakeOverSea != null ? Plugin.DrakeOverSea.Value : Offering;
                return v == Off || v == Free ? v : Offering;
            }
        }

        /// <summary>
        /// Returns 0 unless the mode is Offering. Raw SerpentMeat gives nothing here, though
        /// IsSerpent accepts it. Stew gives 900 s (15:00) and cooked meat gives 300 s (5:00).
        /// </summary>
        internal static float FoodSeconds(ItemDrop.ItemData item)
        {
            if (item == null || Mode != Offering) return 0f;
            // An item without a drop prefab matches no name and yields 0.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (prefab == "SerpentStew") return StewSeconds;
            if (prefab == "SerpentMeatCooked") return MeatSeconds;
            return 0f;
        }

        internal static bool IsSerpent(string prefab)
        {
            return prefab == "SerpentMeat" || prefab == "SerpentMeatCooked" || prefab == "SerpentStew";
        }

        /// <summary>
        /// Rounds up and never goes below zero. 59.2 s shows "1:00", 0.4 s shows "0:01" and 125 s
        /// shows "2:05". Minutes are not padded or wrapped, so 3600 s shows "60:00".
        /// </summary>
        internal static string Clock(float s)
        {
            int secs = Mathf.CeilToInt(Mathf.Max(0f, s));
            return (secs / 60) + ":" + (secs % 60).ToString("00");
        }

        // feeding may happen on a pet that is not the owner's, so it goes
        // to the ZDO owner who writes it
        internal static void RegisterOn(Character c, ZNetView nv)
        {
            nv.Register<float>(Rpc, (long sender, float seconds) => Fed(c, nv, seconds));
        }

        internal static void Feed(ZNetView nv, float seconds)
        {
            // Sent without a target, so it runs on the ZDO owner, the only side Fed accepts.
            nv.InvokeRPC(Rpc, seconds);
        }

        static void Fed(Character c, ZNetView nv, float seconds)
        {
            if (c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Feeding takes the larger value and does not add. Cooked meat (300) with 700 s left
            // keeps 700; stew with 100 s left sets 900.
            float now = Mathf.Max(nv.GetZDO().GetFloat(Key, 0f), seconds);
            nv.GetZDO().Set(Key, now);
            // Keeps the rider's live clock in step with the fed value; otherwise a later Save
            // would write the older clock back.
            if (_ridden == c) _left = now;
            Plugin.Debug("[sea] " + c.name + " fed serpent: sea courage " + now.ToString("0") + " s");
        }

        // may this drake go over deep water?
        internal static bool Brave(Character c)
        {
            string mode = Mode;
            if (mode == Free) return true;
            if (mode == Off) return false;
            // mounted, use the live clock (also covers an out-of-date ZDO with no owner to
            // write back); otherwise the stored value
            if (_ridden != c) return Left(c) > 0f;
            return _left > 0f;
        }

        internal static float Left(Character c)
        {
            ZNetView nv = Leash.View(c);
            return nv && nv.IsValid() ? nv.GetZDO().GetFloat(Key, 0f) : 0f;
        }

        /// <summary>
        /// Loads the stored courage into the live clock and ends any dive left over from an earlier
        /// ride.
        /// </summary>
        internal static void OnRide(Character c)
        {
            _ridden = c;
            _left = Left(c);
            Diving = false;
        }

        internal static void OnGetOff(Character c)
        {
            // Must run before _ridden is cleared, because Save only writes for the ridden drake.
            Save(c);
            if (_ridden == c) _ridden = null;
            Diving = false;
            Icon(false);
        }

        // write the current value back (owner only; idempotent)
        internal static void Save(Character c)
        {
            ZNetView nv = Leash.View(c);
            if (_ridden != c || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            nv.GetZDO().Set(Key, _left);
        }

        // called for the ridden drake: ticks the clock, drives the
        // icon and triggers the dive when it runs out over the sea
        internal static void Tick(Character c, bool sea, float dt)
        {
            // The icon is refreshed every tick, also over land, but the clock below only runs over
            // the sea.
            bool show = Mode == Offering && _ridden == c;
            Icon(show && _left > 0f);
            if (Diving && !sea) { Diving = false; Message("Your drake reaches land and calms down."); }
            if (!show || !sea || _left <= 0f) return;
            float before = _left;
            _left = Mathf.Max(0f, _left - dt);
            // Each threshold fires once per downward crossing; a single long dt past several
            // thresholds shows several messages.
            foreach (float w in Warnings)
                if (before > w && _left <= w)
                    Message("Your drake's courage over the sea runs low: " + Clock(_left) + " left. Head for land!");
            // Reaching zero is handled once: later ticks stop at the _left <= 0 check. Zero is
            // stored so RefuseRide and unridden Brave checks also see it.
            if (_left > 0f) return;
            Save(c);
            Icon(false);
            Diving = true;
            Message("Your drake's courage is gone: it dives towards the waves!");
            Plugin.Debug("[sea] courage ran out over the sea: diving");
        }

        // the drake throws its rider into the sea
        internal static void ThrowOff(Character c)
        {
            Diving = false;   // it has done its dramatic plunge, now calm
            SeaRescue.Mark(c, Player.m_localPlayer);
            Message("Your drake throws you off into the sea!");
            Plugin.Debug("[sea] rider thrown into the sea");
            Player p = Player.m_localPlayer;
            if (p != null) p.StopDoodadControl();
        }

        static void Message(string s)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, s);
        }

        static StatusEffect Make(ObjectDB db)
        {
            // The cached effect is reused once it has an icon; an earlier call made before the
            // item existed is completed here.
            if (_se != null && _se.m_icon != null) return _se;
            if (_se == null)
            {
                _se = ScriptableObject.CreateInstance<StatusEffect>();
                _se.name = "Evremex_SeaCourage";
                _se.m_name = Loc.Key("seacourage", "Sea courage");
                _se.m_tooltip = Loc.Key("seacourage_desc",
                    "Your drake dares to fly over the sea. The time runs only over deep water.");
                // Placeholder only; Icon rewrites m_ttl every tick.
                _se.m_ttl = 1f;
            }
            // borrow the icon of the game's cooked serpent meat
            GameObject prefab = db != null ? db.GetItemPrefab("SerpentMeatCooked") : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                _se.m_icon = item.m_itemData.m_shared.m_icons[0];
            return _se;
        }

        // the status effect is added to the ObjectDB once it holds its items
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void DbAwake(ObjectDB __instance) { Register(__instance); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        static void DbCopy(ObjectDB __instance) { Register(__instance); }

        static void Register(ObjectDB db)
        {
            // An ObjectDB without items has no icon to borrow, so registration waits for a filled
            // one.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            StatusEffect se = Make(db);
            // Awake and CopyOtherDB may both run, so the same instance is added only once.
            if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        }

        // set the icon's remaining time to the drake's live clock; remove when done
        static void Icon(bool show)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            SEMan se = p.GetSEMan();
            StatusEffect active = se.GetStatusEffect(SeHash);
            if (!show)
            {
                if (active != null) se.RemoveStatusEffect(SeHash, true);
                return;
            }
            if (active == null)
            {
                active = se.AddStatusEffect(Make(ObjectDB.instance));
                if (active == null) return;
            }
            // m_time counts up from when the effect was added, and the shown remaining time is
            // m_ttl minus m_time. So ttl = elapsed + left; with 40 s elapsed and 200 s left, ttl
            // is 240.
            float a = SeTime != null ? (float)SeTime.GetValue(active) : 0f;   // accumulated time
            active.m_ttl = a + _left;
        }
    }
}
