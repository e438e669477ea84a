/*
 * Decides whether an item counts as food for a creature and whether that creature will take it, by
 * reducing items to diet flags. Raw items get their flags from the Base name table; anything
 * crafted takes the union of its ingredients' flags, found by walking recipes, cooking stations
 * and fermenters. That ingredient graph and its memo are rebuilt lazily whenever the ObjectDB
 * instance or its item count changes. A creature's diet comes from Eats by kind, drakes are fixed
 * to meat and fish, and items its MonsterAI already consumes are accepted regardless.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // what a thing eats, by the food's nature; everything below also
    // answers for anything made from food (bread eaten from your hand)
    internal static class Food
    {
        /// <summary>
        /// Bit flags let a diet and an item's contents be OR-combined; a single shared bit is a
        /// match.
        /// </summary>
        [Flags]
        internal enum Type
        {
            None = 0, Berries = 1, Veg = 2, Grain = 4,
            Meat = 8, Fish = 16, Honey = 32,
        }

        // base foods
        private static readonly Dictionary<string, Type> Base =
            new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        // what each kind of animal eats
        private static readonly Dictionary<string, Type> Eats =
            new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) {
            { "Boar", Type.Berries | Type.Veg },
            { "Deer", Type.Berries | Type.Veg | Type.Grain },
            { "Hare", Type.Berries | Type.Veg },
            { "Lox", Type.Berries | Type.Grain },
            { "Moose", Type.Veg | Type.Grain },
            { "Hen", Type.Grain },
            { "Asksvin", Type.Meat | Type.Fish },
            { "Wolf", Type.Meat | Type.Fish },
            { "Bjorn", Type.Berries | Type.Meat | Type.Fish | Type.Honey },
            { "Unbjorn", Type.Berries | Type.Meat | Type.Fish | Type.Honey },
            { "Seal", Type.Fish },
        };

        private static Type EatsOf(Character c)
        {
            if (c == null) return Type.None;
            if (Drake.Is(c)) return Type.Meat | Type.Fish;
            Type t;
            var kind = Mount.Kind(c.gameObject);
            // Null creatures and kinds missing from Eats give None, which Accepts reads as "eats
            // anything".
            return Eats.TryGetValue(kind ?? "", out t) ? t : Type.None;
        }

        internal static string Names(Type t)
        {
            var parts = new List<string>();
            if ((t & Type.Berries) != 0) parts.Add("berries");
            if ((t & Type.Veg) != 0) parts.Add("vegetables");
            if ((t & Type.Grain) != 0) parts.Add("grain and seeds");
            if ((t & Type.Meat) != 0) parts.Add("meat");
            if ((t & Type.Fish) != 0) parts.Add("fish");
            if ((t & Type.Honey) != 0) parts.Add("honey");
            // Fixed order, berries first and honey last; None gives an empty string.
            return string.Join(", ", parts.ToArray());
        }

        internal static string EatsLine(Character c)
        {
            var t = EatsOf(c);
            // A Boar yields "berries, vegetables, and dishes made with them".
            return t != Type.None
                ? Names(t) + ", and dishes made with them"
                : "any food";
        }

        internal static bool IsFood(Character c, ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var s = item.m_shared;
            // A consumable with any food, stamina or eitr value counts as food whatever its name.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f))
                return true;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Fish) return true;
            if (Wild(c, item)) return true;   // the creature's own world
            // Otherwise only raw items listed in Base count, by prefab name.
            return Base.ContainsKey(PrefabOf(item) ?? "");
        }

        // what this creature already eats from its own world
        private static bool Wild(Character c, ItemDrop.ItemData item)
        {
            var ai = c != null ? c.GetComponent<MonsterAI>() : null;
            var name = item.m_shared.m_name;
            // Compared by the shared item name, not by prefab.
            return ai != null && ai.m_consumeItems != null &&
                   ai.m_consumeItems.Exists(f => f != null &&
                       f.m_itemData.m_shared.m_name == name);
        }

        // what it will accept from your hand
        internal static bool Accepts(Character c, ItemDrop.ItemData item)
        {
            if (!IsFood(c, item)) return false;
            // The creature's native consume list outranks the Eats table.
            if (Wild(c, item)) return true;
            var t = EatsOf(c);
            if (t == Type.None) return true;   // no known diet: feed anything
            // A Wolf (Meat|Fish) offered a dish made from RawMeat and Barley gets Meat|Grain,
            // which shares Meat, so it is accepted.
            return (TypesOf(item) & t) != 0;
        }

        internal static Type TypesOf(ItemDrop.ItemData item)
        {
            if (item == null) return Type.None;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
                return Type.Fish;
            var name = PrefabOf(item);
            return name != null ? TypesOf(name) : Type.None;
        }

        private static string PrefabOf(ItemDrop.ItemData item)
        {
            // The drop prefab name is preferred; otherwise the first ObjectDB item with the same
            // shared name wins, and null comes back when there is no database or no match.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (ObjectDB.instance == null) return null;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return go.name;
            }
            return null;
        }

        /// <summary>
        /// The database and item count the graph was built from, compared in Build to skip
        /// redundant rebuilds.
        /// </summary>
        private static ObjectDB _db;
        private static int _dbItems;
        /// <summary>
        /// Product prefab name to the distinct prefab names it is made from.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _madeFrom =
            new Dictionary<string, List<string>>();
        /// <summary>
        /// Finished results, plus the top-level prefab being computed, held as None.
        /// </summary>
        private static readonly Dictionary<string, Type> _types =
            new Dictionary<string, Type>();   // memo, cycles: in progress = None

        private static readonly HashSet<string> _foods =
            new HashSet<string>();

        private static void Add(Type t, string names)
        {
            foreach (var n in names.Split(','))
                Base[n.Trim()] = t;
        }

        static Food()
        {
            Add(Type.Berries, "Raspberry,Blueberries,Cloudberry,Vineberry");
            Add(Type.Veg, "Carrot,Turnip,Onion,Mushroom,MushroomYellow,MushroomBlue,"
                + "MushroomJotunPuffs,MushroomMagecap,MushroomSmokePuff,"
                + "Fiddleheadfern,Dandelion,Thistle");
            Add(Type.Grain, "Barley,Flax,CarrotSeeds,TurnipSeeds,OnionSeeds,Acorn,"
                + "BeechSeeds,BirchSeeds,FirCone,PineCone");
            Add(Type.Meat, "RawMeat,DeerMeat,WolfMeat,LoxMeat,SerpentMeat,HareMeat,"
                + "ChickenMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,"
                + "NeckTail,Entrails,BjornMeat");
            Add(Type.Fish, "FishRaw,FishAnglerRaw");
            Add(Type.Honey, "Honey");
        }

        private static void Ingredient(string item, string from)
        {
            List<string> b;
            if (!_madeFrom.TryGetValue(item, out b))
                _madeFrom[item] = b = new List<string>();
            // An ingredient shared by several recipes for the same product is listed once.
            if (!b.Contains(from)) b.Add(from);
        }

        private static Type Find(string prefab, int depth)
        {
            Type own;
            // A base item keeps its own flag and its ingredients are never consulted.
            if (Base.TryGetValue(prefab, out own)) return own;
            // Chains deeper than this contribute nothing; this also ends cycles that do not pass
            // through the top-level prefab.
            if (depth > 6) return Type.None;
            List<string> ins;
            // Neither base nor made from anything: no food type.
            if (!_madeFrom.TryGetValue(prefab, out ins)) return Type.None;
            var t = Type.None;
            Type it;
            foreach (var name in ins)
            {
                if (Base.TryGetValue(name, out it)) t |= it;   // immediate value
                else if (_types.TryGetValue(name, out it)) t |= it;   // memo
                else t |= Find(name, depth + 1);
            }
            return t;
        }

        private static void Build()
        {
            var db = ObjectDB.instance;
            // The same database with an unchanged item count keeps the old graph; any change
            // clears both maps.
            if (db == null || (db == _db && db.m_items.Count == _dbItems)) return;
            _db = db;
            _dbItems = db.m_items.Count;
            _madeFrom.Clear();
            _types.Clear();

            // cooking, smoking and aging: output is made from its inputs
            foreach (var r in db.m_recipes)
            {
                // Every required resource of a recipe counts as an ingredient of its output.
                if (r == null || r.m_item == null || r.m_resources == null) continue;
                foreach (var req in r.m_resources)
                    if (req != null && req.m_resItem != null)
                        Ingredient(r.m_item.gameObject.name, req.m_resItem.gameObject.name);
            }
            // Cooking stations and fermenters add single-input conversions, output made from
            // input.
            if (ZNetScene.instance != null)
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    var cs = go.GetComponent<CookingStation>();
                    if (cs != null && cs.m_conversion != null)
                        foreach (var cv in cs.m_conversion)
                            if (cv != null && cv.m_from != null && cv.m_to != null)
                                Ingredient(cv.m_to.gameObject.name, cv.m_from.gameObject.name);
                    var fr = go.GetComponent<Fermenter>();
                    if (fr != null && fr.m_conversion != null)
                        foreach (var cv in fr.m_conversion)
                            if (cv != null && cv.m_from != null && cv.m_to != null)
                                Ingredient(cv.m_to.gameObject.name, cv.m_from.gameObject.name);
                }
            Plugin.Debug("[food] " + _madeFrom.Count + " things made from others");
        }

        private static Type TypesOf(string prefab)
        {
            Build();
            Type t;
            if (_types.TryGetValue(prefab, out t)) return t;
            // The None placeholder means a cycle that leads back to this prefab reads None from
            // the memo instead of recursing.
            _types[prefab] = Type.None;   // breaks ingredient cycles
            t = Find(prefab, 0);
            _types[prefab] = t;
            return t;
        }
    }
}
