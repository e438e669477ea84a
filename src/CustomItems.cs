/*
 * Adds mod items to the game by cloning an existing item prefab and letting each item's callback
 * reshape the clone. Items are queued with Add. Postfixes on ZNetScene.Awake and on ObjectDB.Awake
 * and CopyOtherDB each try to build every queued item, and an item is cloned at most once, by the
 * first pass that finds one of its sources. The clone then goes into the scene's prefab list and
 * name lookup and into the ObjectDB item list. When that list grows, the ObjectDB's registers are
 * rebuilt through reflection, and each built item's recipe is created or refreshed. MakeIcon and
 * Tinted are separate helpers that draw or recolour sprites at runtime.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Items the mod adds whole: a prefab cloned from a game one and set up by its own callback,
    /// registered with the scene and the ObjectDB, with a recipe.
    /// </summary>
    internal class CustomItem
    {
        internal string PrefabName;
        /// <summary>
        /// Source prefab names, tried in order; the first one found in the list being searched is
        /// the one cloned.
        /// </summary>
        internal string[] Sources;
        /// <summary>
        /// Called once, right after cloning, with the clone and the source it came from.
        /// </summary>
        internal Action<GameObject, GameObject> Setup;
        internal Recipes.R Recipe;
        /// <summary>
        /// Null until built; once set, Build returns it and never clones again.
        /// </summary>
        internal GameObject Prefab;

        /// <summary>
        /// Shared item data of the built prefab, looked up on the first call to Is that has a
        /// prefab.
        /// </summary>
        private ItemDrop.ItemData.SharedData _shared;

        /// <summary>
        /// Matches first by reference to the prefab's shared data, which catches any item holding
        /// that same object; otherwise it falls back to comparing the drop prefab's name, which
        /// also works before Prefab is built.
        /// </summary>
        internal bool Is(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (Prefab != null)
            {
                if (_shared == null)
                {
                    ItemDrop drop = Prefab.GetComponent<ItemDrop>();
                    if (drop != null) _shared = drop.m_itemData.m_shared;
                }
                if (_shared != null && item.m_shared == _shared) return true;
            }
            return item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }
    }

    [HarmonyPatch]
    internal static class Items
    {
        /// <summary>
        /// Found by reflection; when it is null, the refresh after adding items is skipped.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// When the value read from this field is not an int-to-GameObject dictionary, items still
        /// go into m_prefabs but not into the name lookup.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Every item queued with Add, in the order added; both the scene pass and the ObjectDB
        /// pass walk it.
        /// </summary>
        private static readonly List<CustomItem> All = new List<CustomItem>();
        internal static readonly Color LeatherLight = new Color(0.78f, 0.60f, 0.38f);
        internal static readonly Color LeatherDark = new Color(0.36f, 0.24f, 0.13f);

        internal static CustomItem Add(CustomItem item)
        {
            All.Add(item);
            return item;
        }

        private static GameObject _holder;

        /// <summary>
        /// The find function decides which list supplies the source, so whichever pass runs first
        /// does the cloning. Returns null while none of the sources exists, and a later pass then
        /// tries again.
        /// </summary>
        private static GameObject Build(CustomItem item, System.Func<string, GameObject> find)
        {
            if (item.Prefab != null) return item.Prefab;
            GameObject source = null;
            foreach (string name in item.Sources)
            {
                source = find(name);
                if (source != null) break;
            }
            if (source == null) return null;
            // Clones go under an inactive holder, so they stay inactive templates.
            if (_holder == null)
            {
                _holder = new GameObject("Evremex_Prefabs");
                _holder.SetActive(false);
                // Keeps the holder and its templates across scene loads, so the cached Prefab
                // stays valid.
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            clone.name = item.PrefabName;
            // Points the item data back at the clone, so drops made from it, and the name check in
            // CustomItem.Is, resolve to the new item instead of the source.
            clone.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = clone;
            // Prefab is set before Setup runs, so the item counts as built even if Setup throws.
            item.Prefab = clone;
            item.Setup(clone, source);
            Plugin.Debug("[items] built " + item.PrefabName + " from " + source.name);
            return clone;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDBAwake(ObjectDB __instance) { Register(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void ObjectDBCopy(ObjectDB __instance) { Register(__instance); }

        /// <summary>Builds the items and adds them to the scene's prefab list and name lookup.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            var named = NamedPrefabs != null ? NamedPrefabs.GetValue(__instance) as Dictionary<int, GameObject> : null;
            foreach (CustomItem i in All)
            {
                CustomItem item = i;
                System.Func<string, GameObject> find = null;
                find = delegate(string n) {
                    return __instance.m_prefabs.Find(delegate(GameObject g) {
                        return g != null && g.name == n;
                    });
                };
                GameObject clone = Build(item, find);
                if (clone == null)
                {
                    Plugin.Log.LogWarning("Could not build " + i.PrefabName + ": no source item found.");
                    continue;
                }
                // The Contains guard keeps repeated scene awakes from listing the same clone
                // twice.
                if (!__instance.m_prefabs.Contains(clone)) __instance.m_prefabs.Add(clone);
                // Keyed by the stable hash of PrefabName; assigning through the indexer replaces
                // an existing entry instead of throwing.
                if (named != null) named[i.PrefabName.GetStableHashCode()] = clone;
            }
            // Also registers with an ObjectDB that is already live, so clones built here reach its
            // item list and get recipes without waiting for another ObjectDB postfix.
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
        }

        private static void Register(ObjectDB db)
        {
            // With an empty item list there is nothing to clone from, and recipes would find no
            // ingredients.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            bool added = false;
            foreach (CustomItem i in All)
            {
                CustomItem item = i;
                System.Func<string, GameObject> find = null;
                find = delegate(string n) {
                    return db.m_items.Find(delegate(GameObject g) {
                        return g != null && g.name == n;
                    });
                };
                GameObject clone = Build(item, find);
                if (clone == null) continue;
                // added is set only for new entries, so the register refresh runs only when the
                // list actually changed.
                if (!db.m_items.Contains(clone)) { db.m_items.Add(clone); added = true; }
            }
            // Rebuilds the database's lookups so that GetItemPrefab, which AddRecipe uses for
            // ingredients, can find the new items.
            if (added && UpdateRegisters != null) UpdateRegisters.Invoke(db, null);
            // Recipes come in a second pass, after every clone is in the list, and they also cover
            // items built by an earlier pass.
            foreach (CustomItem i in All) if (i.Prefab != null) AddRecipe(db, i);
        }

        /// <summary>
        /// Adds or updates the item's recipe: the cost as item:amount pairs, an optional station
        /// and a station level of at least 1.
        /// </summary>
        private static void AddRecipe(ObjectDB db, CustomItem item)
        {
            ItemDrop drop = item.Prefab.GetComponent<ItemDrop>();
            // Reuses a recipe that already points at this drop, so repeated registration updates
            // it in place instead of adding duplicates.
            Recipe existing = db.m_recipes.Find(delegate(Recipe r) {
                return r != null && r.m_item == drop;
            });
            // A null or blank station makes a hand recipe.
            var stationName = (item.Recipe.Station ?? "").Trim();
            CraftingStation station = null;
            if (stationName.Length > 0)
            {
                GameObject stationPrefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(stationName) : null;
                if (stationPrefab == null) return; // no station, no recipe
                // A found prefab without a CraftingStation component leaves station null, which
                // also makes a hand recipe.
                station = stationPrefab.GetComponent<CraftingStation>();
            }
            var costs = new List<Piece.Requirement>();
            // For example, "Wood:10, Resin:2" yields two requirements. An entry without exactly
            // one colon is skipped silently, and a null or empty cost gives no requirements at
            // all.
            foreach (string part in (item.Recipe.Cost ?? "").Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2) continue;
                GameObject res = db.GetItemPrefab(pair[0].Trim());
                int amount;
                // Unknown item names and non-integer amounts are logged and dropped, while the
                // rest of the recipe is still built.
                if (res == null || !int.TryParse(pair[1].Trim(), out amount))
                {
                    Plugin.Log.LogWarning(item.PrefabName + " recipe: unknown item '" + part + "'.");
                    continue;
                }
                costs.Add(new Piece.Requirement { m_resItem = res.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            if (existing == null)
            {
                existing = ScriptableObject.CreateInstance<Recipe>();
                existing.name = "Recipe_" + item.PrefabName;
                db.m_recipes.Add(existing);
            }
            existing.m_item = drop;
            existing.m_amount = 1;
            existing.m_enabled = true;
            existing.m_craftingStation = station;
            // A level of 0 or below becomes 1.
            existing.m_minStationLevel = Mathf.Max(1, item.Recipe.Level);
            existing.m_resources = costs.ToArray();
            Plugin.Debug("[items] recipe " + item.PrefabName + ": " + costs.Count + " ingredients at "
                + (station != null ? station.name : "hand"));
        }

        /// <summary>
        /// Builds a 64 by 64 sprite by sampling the callback at each pixel's centre. Texture rows
        /// start at the bottom, so the bottom-left pixel is sampled at (0.5, 0.5). The pivot is the
        /// middle.
        /// </summary>
        internal static Sprite MakeIcon(string name, Func<Vector2, Color> pixel)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    tex.SetPixel(x, y, pixel(new Vector2(x + 0.5f, y + 0.5f)));
            // Apply uploads the pixels set above; without it, the changes stay on the CPU copy
            // only.
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Returns a new sprite in which each colour channel is multiplied by the tint and alpha is
        /// kept. For example, a (0.5, 0.5, 0.5) pixel under LeatherLight becomes (0.39, 0.30,
        /// 0.19). A null sprite or a white tint returns the input itself. It copies the sprite's
        /// whole texture, which must be readable for GetPixels.
        /// </summary>
        internal static Sprite Tinted(Sprite s, Color tint, string name)
        {
            if (s == null || tint == Color.white) return s;
            Texture2D src = s.texture;
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            Color[] px = src.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                px[i] = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
            }
            tex.SetPixels(px);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, src.width, src.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
