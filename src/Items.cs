/*
 * Builds custom items from existing game prefabs and registers them with the scene and item
 * database, together with their recipes. Items queued with Add are built lazily by Build, which
 * clones the first source prefab it finds and caches the clone on the item. Whichever of ZNetScene
 * or ObjectDB wakes first creates that clone, and every later registration reuses it. Register
 * then adds the missing clones to the database, refreshes it through reflection and writes one
 * recipe per built item. MakeIcon and Tinted draw and recolour the runtime sprites used as item
 * icons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Runtime registration of custom items. Each prefab is cloned from an existing item, adjusted,
    /// and then registered with ObjectDB and ZNetScene together with its recipe.
    /// </summary>
    [HarmonyPatch]
    internal static class Items
    {
        // Resolved once at startup; a missing member disables the step that needs it.
        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// When this field cannot be resolved, the scene's hash table is left alone and only
        /// m_prefabs receives the clones.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Queue of every item passed to Add, visited in insertion order by both registration
        /// paths.
        /// </summary>
        private static readonly List<CustomItem> All = new List<CustomItem>();

        /// <summary>
        /// Created on first build and kept inactive, so the clones parented under it stay inactive
        /// and survive scene loads.
        /// </summary>
        private static GameObject _holder;

        /// <summary>
        /// Returns the same item so callers can keep a reference to it, as Lasso does per tier.
        /// </summary>
        internal static CustomItem Add(CustomItem item) { All.Add(item); return item; }

        private static GameObject Build(CustomItem item, Func<string, GameObject> find)
        {
            // A built prefab is cached, so later calls from either registration path return the
            // same clone.
            if (item.Prefab != null) return item.Prefab;
            GameObject source = null;
            // Sources are tried in order and the first hit wins; for { "Club", "Torch" }, Torch is
            // used only when Club is absent.
            foreach (var name in item.Sources)
            {
                source = find(name);
                if (source != null) break;
            }
            // The caller decides what to do with a missing source: the scene path logs a warning,
            // the database path skips silently.
            if (source == null) return null;

            if (_holder == null)
            {
                _holder = new GameObject("Evremex_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            // The name is set explicitly because lookups by name, including the hash in
            // ZNetSceneAwake, must match PrefabName.
            go.name = item.PrefabName;
            // the inventory drops carried items from this prefab
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            item.Prefab = go;
            // Setup runs after Prefab is assigned, and receives both the clone and the source it
            // was copied from.
            item.Setup(go, source);
            Plugin.Debug("[items] built " + item.PrefabName + " from " + source.name);
            return go;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        static void ObjectDBAwake(ObjectDB __instance) { Register(__instance); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        static void ObjectDBCopy(ObjectDB __instance) { Register(__instance); }

        // Add the prefabs to the scene as well, registered by the name hash the game uses on lookups.
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        static void ZNetSceneAwake(ZNetScene __instance)
        {
            var hashed = NamedPrefabs != null
                ? NamedPrefabs.GetValue(__instance) as Dictionary<int, GameObject> : null;
            foreach (var item in All)
            {
                // Sources are looked up by exact name among the scene's prefabs, skipping null
                // entries.
                var go = Build(item, n => __instance.m_prefabs.Find(g => g != null && g.name == n));
                if (go == null)
                {
                    Plugin.Log.LogWarning("Could not build " + item.PrefabName + ": no source item found.");
                    continue;
                }
                // The Contains check keeps a repeated Awake from adding the same clone twice.
                if (!__instance.m_prefabs.Contains(go)) __instance.m_prefabs.Add(go);
                // The indexer overwrites an existing entry instead of throwing on a duplicate
                // hash.
                if (hashed != null) hashed[item.PrefabName.GetStableHashCode()] = go;
            }
            // When ObjectDB already exists, catch up as well.
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
        }

        private static void Register(ObjectDB db)
        {
            // A database with no items yet is skipped; a later CopyOtherDB or the catch-up call
            // from ZNetSceneAwake registers into it.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            bool added = false;
            foreach (var item in All)
            {
                var go = Build(item, n => db.m_items.Find(g => g != null && g.name == n));
                if (go == null) continue;
                // Only genuinely new entries set added, so the reflected refresh is not repeated
                // on calls that change nothing.
                if (!db.m_items.Contains(go)) { db.m_items.Add(go); added = true; }
            }
            if (added && UpdateRegisters != null) UpdateRegisters.Invoke(db, null);
            // Recipes are written for every built item on every call, including items that were
            // already registered.
            foreach (var item in All) if (item.Prefab != null) AddRecipe(db, item);
        }

        private static void AddRecipe(ObjectDB db, CustomItem item)
        {
            var drop = item.Prefab.GetComponent<ItemDrop>();
            // An existing recipe for this item is reused, so repeated registrations update it in
            // place rather than duplicating it.
            var recipe = db.m_recipes.Find(r => r != null && r.m_item == drop);
            // Recipe.m_craftingStation is a prefab reference, not a name string.
            CraftingStation station = null;
            // A null or blank station means a hand recipe with no crafting station.
            string stationName = (item.Recipe.Station ?? "").Trim();
            if (stationName.Length > 0)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(stationName) : null;
                // An unknown station, or no scene yet, writes no recipe this time; the catch-up
                // call in ZNetSceneAwake retries later.
                if (prefab == null) return;
                station = prefab.GetComponent<CraftingStation>();
            }
            var cost = new List<Piece.Requirement>();
            // Cost is a list of Name:amount pairs, e.g. "Wood:10,Resin:2" gives two requirements;
            // an empty string yields one empty part, which is skipped.
            foreach (var part in (item.Recipe.Cost ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                var ing = db.GetItemPrefab(kv[0].Trim());
                // An unknown prefab or a non-integer amount drops only that ingredient, and the
                // recipe is still written.
                if (ing == null || !int.TryParse(kv[1].Trim(), out int amount))
                {
                    Plugin.Log.LogWarning(item.PrefabName + " recipe: unknown item '" + part + "'.");
                    continue;
                }
                cost.Add(new Piece.Requirement { m_resItem = ing.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item.PrefabName;
                db.m_recipes.Add(recipe);
            }
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            // Levels below one are raised to one, e.g. 0 becomes 1.
            recipe.m_minStationLevel = Mathf.Max(1, item.Recipe.Level);
            recipe.m_resources = cost.ToArray();
            Plugin.Debug("[items] recipe " + item.PrefabName + ": " + cost.Count + " ingredients at "
                + (station != null ? station.name : "hand"));
        }

        /// <summary>64x64 sprite drawn pixel by pixel.</summary>
        internal static Sprite MakeIcon(String name, Func<Vector2, Color> pixel)
        {
            // Every pixel is sampled at its centre, e.g. pixel (0,0) at (0.5,0.5), and Texture2D
            // row 0 is the bottom row.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    tex.SetPixel(x, y, pixel(new Vector2(x + 0.5f, y + 0.5f)));
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }
        internal const int Size = 64;

        /// <summary>A per-material color tint of the pixel art for upgraded tiers.</summary>
        internal static Sprite Tinted(Sprite s, Color tint, string name)
        {
            // A white tint would change nothing, so the original sprite is returned without making
            // a new texture.
            if (s == null || tint == Color.white) return s;
            var src = s.texture;
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            var px = src.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // Colour channels are multiplied and alpha is kept, e.g. tint (0.5,1,1) halves red
                // and leaves transparency as it is.
                px[i] = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
            }
            t.SetPixels(px);
            t.Apply();
            var o = Sprite.Create(t, new Rect(0, 0, src.width, src.height), new Vector2(0.5f, 0.5f));
            o.name = name;
            return o;
        }
        internal static readonly Color LeatherLight = new Color(0.78f, 0.60f, 0.38f);
        internal static readonly Color LeatherDark = new Color(0.36f, 0.24f, 0.13f);
    }
}
