/*
 * Keeps tamed creatures near a post: a tie anchor, the nearest totem within range, or a home point
 * stored on the creature's ZDO. Prefixes on the monster and animal AI updates call Run, which
 * either hands the frame back to the game's AI by returning true, or drives movement itself and
 * returns false with the AI result set to true. Per-creature wander and meal state sit in two
 * static dictionaries keyed by Character. Totem builds its piece prefab once and registers it with
 * ZNetScene, adds it to the hammer when an ObjectDB is ready, and keeps a static list of live
 * totems that Nearest scans.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>A tamed animal stays around a home point. If it is tied, that
    /// point is its anchor. Otherwise it is the nearest totem, or a spot stored
    /// on the creature. Hungry animals walk to dropped food nearby.</summary>
    [HarmonyPatch]
    internal static class Home
    {
        /// <summary>
        /// ZDO key for the stored home point. Run treats Vector3.zero under this key as no home
        /// yet.
        /// </summary>
        internal static readonly int HomeKey = "Evremex_home".GetStableHashCode();

        /// <summary>
        /// Sole argument handed to the game's FindClosestConsumableItem when GoEat looks for food.
        /// </summary>
        private const float FoodSearch = 15f;
        /// <summary>
        /// GoEat's answers to Run: EatNone lets the wandering logic go on, EatWalk means Run drives
        /// the walk to food, and EatGame hands the frame to the game's AI.
        /// </summary>
        private const int EatNone = 0, EatWalk = 1, EatGame = 2;

        /// <summary>
        /// Private BaseAI fields read by reflection. If a lookup fails the handle is null, and Run
        /// then finds no character or view and leaves the creature to the game.
        /// </summary>
        private static readonly FieldInfo AIView =
            AccessTools.Field(typeof(BaseAI), "m_nview");
        private static readonly FieldInfo AIChar =
            AccessTools.Field(typeof(BaseAI), "m_character");
        /// <summary>
        /// When this lookup fails, GoEat always answers EatNone.
        /// </summary>
        private static readonly MethodInfo FindFood =
            AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem");

        /// <summary>Stores the point the animal wanders around. It is kept in
        /// the creature's ZDO and resets the animal's current wander
        /// state.</summary>
        internal static void Set(Character c, Vector3 at)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return;
            // Ownership is claimed before the write, and Run only acts for the owning peer.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(HomeKey, at);
            // Dropping the wander state makes Run start a fresh idle timer around the new point on
            // its next update.
            States.Remove(c);
        }

        /// <summary>
        /// Neither map is pruned per creature; each is cleared entirely once it holds more than 200
        /// entries.
        /// </summary>
        private static readonly Dictionary<Character, Meal> Meals =
            new Dictionary<Character, Meal>();
        private static readonly Dictionary<Character, Wander> States =
            new Dictionary<Character, Wander>();

        /// <summary>
        /// Target is the stroll point and Moving tells whether the animal is walking to it. Until
        /// is when an idle spell ends, or the deadline for giving up a stroll.
        /// </summary>
        private class Wander
        {
            public Vector3 Target;
            public bool Moving;
            public float Until;
        }

        /// <summary>
        /// A cached food lookup. Until is when GoEat searches again, two seconds after the lookup.
        /// </summary>
        private class Meal
        {
            public ItemDrop Item;
            public float Until;
        }

        /// <summary>
        /// Returning false skips the game's UpdateAI, and __result then becomes its return value.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result)
        {
            return Run(__instance, dt, ref __result);
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI"), HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result)
        {
            return Run(__instance, dt, ref __result);
        }

        /// <summary>Clears the despawn-in-day and event-creature flags of a
        /// tamed monster, so it stays in the world. Sea mounts are
        /// skipped.</summary>
        private static void KeepForever(MonsterAI mai, Character c)
        {
            if (mai == null || Sea.IsSeaMount(c)) return;
            // Nothing is changed or logged unless a flag is still set, so the debug line appears
            // once per creature.
            if (!mai.DespawnInDay() && !mai.IsEventCreature()) return;
            mai.SetDespawnInDay(false);
            mai.SetEventCreature(false);
            Plugin.Debug("[home] " + c.name + " is tamed: it no longer leaves "
                + "when players are away");
        }

        /// <summary>Pulls the animal back toward a point four metres from its
        /// post. From far off it is set there at once. Otherwise it is moved
        /// there gradually. Its height follows the ground, and any velocity
        /// pointing away from the post is removed.</summary>
        private static void Pull(Character c, Vector3 post, Vector3 d, float dist, float dt)
        {
            // d is the flat offset from post to animal and dist its length, so back is the unit
            // direction from the post toward the animal.
            Vector3 back = d / dist;
            // Example: post at the origin and animal at (6, y, 8) gives dist 10, back (0.6, 0,
            // 0.8) and target (2.4, 0, 3.2). As dist is not above 10, the animal slides toward it
            // at 6 m/s.
            Vector3 target = post + back * 4f;
            Vector3 at = c.transform.position;
            // The slide works on x and z only; the height is set by the lines below.
            Vector3 step = dist > 10f
                ? target               // taken from far off, set her down by it
                : Vector3.MoveTowards(new Vector3(at.x, 0f, at.z),
                                      new Vector3(target.x, 0f, target.z), 6f * dt);
            // never drop more than a metre below where she stood
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(step, out float h, 1000))
                step.y = Mathf.Max(h, at.y - 1f);
            else
                step.y = at.y;
            // After a jump from beyond 10 m, the bare ground height replaces the one-metre floor,
            // so the animal can come down any distance.
            if (dist > 10f && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(step, out h, 1000))
                step.y = h;
            Rigidbody rb = Leash.Body(c);
            if (rb != null)
            {
                // Only the outward flat part of the velocity is removed. With v = (3, 1, 0) and
                // back = (1, 0, 0), along is 3 and v becomes (0, 1, 0).
                Vector3 v = rb.velocity;
                float along = Vector3.Dot(new Vector3(v.x, 0f, v.z), back);
                if (along > 0f) rb.velocity = v - back * along;
                // The body and the transform are both moved, so the new spot holds whether the
                // body or the transform is read next.
                rb.position = step;
            }
            c.transform.position = step;
        }

        /// <summary>
        /// Horizontal distance only; height differences are ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>A hungry tamed monster looks for consumable food within
        /// range and walks to it. When tied, it ignores food farther than five
        /// metres from its post. Once it is close, the game's own AI does the
        /// eating. Returns what was decided.</summary>
        private static int GoEat(MonsterAI mai, Character c, bool tied,
                                 Vector3 post, float dt)
        {
            Tameable tame = c.GetComponent<Tameable>();
            // Without a food list, the reflection handle or hunger, any cached meal is dropped.
            if (mai == null || tame == null || FindFood == null ||
                mai.m_consumeItems == null || mai.m_consumeItems.Count == 0 ||
                !tame.IsHungry())
            { Meals.Remove(c); return EatNone; }

            // A new search runs when nothing is cached, when the two seconds are up, or when the
            // cached item has been destroyed, since a destroyed Unity object compares equal to
            // null.
            if (!Meals.TryGetValue(c, out Meal m) || Time.time > m.Until ||
                m.Item == null)
            {
                m = new Meal
                {
                    Item = FindFood.Invoke(mai, new object[] { FoodSearch }) as ItemDrop,
                    Until = Time.time + 2f
                };
                Meals[c] = m;
                // The clear also removes the entry just added, but m is still used for this frame.
                if (Meals.Count > 200) Meals.Clear();
            }
            if (m.Item == null) return EatNone;
            Vector3 at = m.Item.transform.position;
            // The tie range is 2.5 m and the pull starts at 4.5 m, so food may lie a little beyond
            // where a tied animal can reach.
            if (tied && Flat(at, post) > 5f) return EatNone;
            // The walk stops one metre inside the game's consume range. Example: a range of 5 m
            // walks the animal until the food is 4 m away, and from then on EatGame lets the game
            // eat it.
            if (Flat(at, c.transform.position) > mai.m_consumeSearchRange - 1f)
            { Leash.MoveTo(mai, dt, at, false); return EatWalk; }
            return EatGame;
        }

        private static bool Run(BaseAI ai, float dt, ref bool result)
        {
            // With the plugin off, every creature runs the game's own AI.
            if (!Plugin.Enabled.Value) return true;
            Character c = AIChar != null ? AIChar.GetValue(ai) as Character : null;
            ZNetView nv = AIView != null ? AIView.GetValue(ai) as ZNetView : null;
            // Only the owning peer steers, and dead, untamed or player characters are left alone.
            if (c == null || nv == null || !nv.IsValid() || !nv.IsOwner()
                || c.IsDead() || !c.IsTamed() || c.IsPlayer())
                return true;
            // Runs before the ridden, held and trapped checks, so those monsters also lose the
            // despawn flags.
            KeepForever(ai as MonsterAI, c);
            if (Mount.IsRidden(c) || Leash.Holder(nv) != 0 || Trap.IsHeld(c))
                return true;

            bool tied = Tie.IsTied(c);
            if (tied)
            {
                // CheckPiece may end the tie, so the tie state is read again after it.
                Tie.CheckPiece(c);
                tied = Tie.IsTied(c);
                if (tied && Tie.Loose(c)) return true;
            }

            // Defend gets the anchor only when tied. While it is active the game's AI runs, but a
            // tied creature more than 4.5 m out is still pulled back toward 4 m.
            if (Defend.Active(ai, c, tied ? Tie.Anchor(c) : (Vector3?)null))
            {
                if (tied)
                {
                    Vector3 anchor = Tie.Anchor(c);
                    Vector3 off = c.transform.position - anchor;
                    off.y = 0f;
                    if (off.magnitude > 4.5f) Pull(c, anchor, off, off.magnitude, dt);
                }
                return true;
            }

            // An untied animal following a player is left to the game's AI.
            if (!tied && ai is MonsterAI following && following.GetFollowTarget() != null)
            {
                // Squeeze.Check gets only followed players, with a 4.5 m distance; the game's AI
                // still runs afterwards.
                GameObject target = following.GetFollowTarget();
                if (target.GetComponent<Player>() != null)
                    Squeeze.Check(ai, c, target.transform, 4.5f, false);
                return true;
            }
            // A tied monster loses any follow target, so it goes on to the anchor logic below.
            if (tied && ai is MonsterAI && (ai as MonsterAI).GetFollowTarget() != null)
                (ai as MonsterAI).SetFollowTarget(null);

            // Creatures with a Tameable that aren't tied stay with the game's AI while within
            // range of a totem, and fully when no totem is near. So the stored home point is only
            // used by creatures without one.
            bool stays = c.GetComponent<Tameable>() != null && !tied;
            Totem totem = tied ? null
                : Totem.Nearest(c.transform.position, Plugin.TotemRange.Value);
            Vector3 post;
            float range;
            if (tied)
            {
                post = Tie.Anchor(c);
                // Tied animals roam only 2.5 m around the anchor.
                range = 2.5f;
            }
            else if (totem != null)
            { post = totem.transform.position; range = Plugin.TotemRadius.Value; }
            else
            {
                if (stays) return true;
                ZDO zdo = nv.GetZDO();
                // On the first run the current spot is stored as home. A home exactly at the world
                // origin reads as unset and is replaced the same way.
                post = zdo.GetVec3(HomeKey, Vector3.zero);
                if (post == Vector3.zero)
                { post = c.transform.position; zdo.Set(HomeKey, post); }
                range = Plugin.WanderRadius.Value;
            }

            // Hungry: walk to the food, then let the game's AI eat it.
            int eat = GoEat(ai as MonsterAI, c, tied, post, dt);
            if (eat == EatGame) return true;
            // Calm runs before the walk is taken over, and the game's UpdateAI is skipped for this
            // frame.
            if (eat == EatWalk) { Leash.Calm(ai); result = true; return false; }

            Vector3 d = c.transform.position - post;
            d.y = 0f;
            float dist = d.magnitude;
            if (tied && dist > 4.5f)
                Pull(c, post, d, dist, dt);
            // Measured again because Pull may just have moved the creature.
            d = c.transform.position - post;
            d.y = 0f;
            dist = d.magnitude;
            // Within range, a Tameable creature near a totem is left to the game's AI.
            if (stays && dist <= range) return true;

            // From here on the game's UpdateAI is skipped and reported as having run.
            Leash.Calm(ai);
            result = true;

            Wander st;
            if (!States.TryGetValue(c, out st))
            { st = new Wander { Until = Time.time + Random.Range(1f, 4f) }; States[c] = st; }
            if (States.Count > 200) States.Clear();

            // Too far: head back, hurrying when they've strayed far.
            if (dist > range + 1.5f)
            {
                // The animal hurries beyond 25 m. The 1.5 m margin keeps it from switching back
                // and forth at the edge: with a radius of 10 m it turns back only past 11.5 m.
                Leash.MoveTo(ai, dt, post, dist > 25f);
                // Any stroll is cancelled, so once back inside it idles before strolling again.
                st.Moving = false;
                return false;
            }

            // Near the post: idle on it most of the time, walking about a
            // bit now and then.
            if (st.Moving)
            {
                Vector3 left = st.Target - c.transform.position; left.y = 0f;
                // A stroll ends within 1 m of its target or after its 8 s limit. Then comes an
                // idle spell of 4 to 11 s.
                if (left.magnitude < 1f || Time.time > st.Until)
                {
                    st.Moving = false;
                    st.Until = Time.time + Random.Range(4f, 11f);
                    ai.StopMoving();
                }
                else
                    Leash.MoveTo(ai, dt, st.Target, false);
            }
            else
            {
                ai.StopMoving();
                if (Time.time > st.Until)
                {
                    // Stroll targets fall in a disc of 0.8 times the range around the post. For a
                    // tied animal that is within 2 m of the anchor.
                    Vector2 c2 = Random.insideUnitCircle * range * 0.8f;
                    st.Target = post + new Vector3(c2.x, 0f, c2.y);
                    st.Moving = true;
                    st.Until = Time.time + 8f;
                }
            }
            return false;
        }
    }

    /// <summary>A pole crowned with a wreath, built with the hammer. Tamed
    /// animals within range that are neither tied nor following anyone keep
    /// within the totem radius of it.</summary>
    [HarmonyPatch]
    internal class Totem : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "Evremex_TotemPiece";
        /// <summary>
        /// Totems register here in Awake when they have a ZDO and leave in OnDestroy; Nearest skips
        /// entries whose view is gone.
        /// </summary>
        private static readonly List<Totem> All = new List<Totem>();
        private static GameObject _prefab;
        /// <summary>
        /// Set only once Dress has found both the wood material and the crown item, so a failed
        /// attempt is retried on the next AddToHammer.
        /// </summary>
        private static bool _dressed;

        /// <summary>
        /// Height of the pole's top; the wreath mount sits at this height.
        /// </summary>
        private const float PoleTop = 1.8f;
        private ZNetView _nv;

        internal static void Init()
        {
            // Prefabs are built lazily.
        }

        /// <summary>
        /// The range is inclusive, and of equally distant totems the one later in the list wins,
        /// since the test is &lt;=.
        /// </summary>
        internal static Totem Nearest(Vector3 at, float range)
        {
            Totem best = null;
            float bestDist = range;
            foreach (Totem t in All)
            {
                if (t == null || t._nv == null || !t._nv.IsValid()) continue;
                float d = Vector3.Distance(at, t.transform.position);
                if (d <= bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        // === The prefab =====================================================

        private static GameObject Prefab()
        {
            // Built once and shared by registration, the hammer setup and Dress.
            if (_prefab == null) _prefab = BuildPrefab();
            return _prefab;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void RegisterPrefab(ZNetScene __instance)
        {
            GameObject prefab = Prefab();
            if (!__instance.m_prefabs.Contains(prefab))
                __instance.m_prefabs.Add(prefab);
            // Also stored under the stable hash of its name, so a lookup by hash finds the prefab.
            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (namedField != null &&
                namedField.GetValue(__instance) is Dictionary<int, GameObject> named)
                named[PrefabName.GetStableHashCode()] = prefab;
            // Covers an ObjectDB that woke before the ZNetScene did.
            if (ObjectDB.instance != null)
                AddToHammer(ObjectDB.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void DBAwake(ObjectDB __instance) => AddToHammer(__instance);

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        private static void DBCopy(ObjectDB __instance) => AddToHammer(__instance);

        private static void AddToHammer(ObjectDB db)
        {
            // An ObjectDB with no items yet is skipped; the later Awake or CopyOtherDB postfix
            // tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            GameObject hammerPrefab = db.GetItemPrefab("Hammer");
            PieceTable table = hammerPrefab != null
                ? hammerPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                : null;
            if (table == null) return;
            GameObject prefab = Prefab();
            // Dressing comes first, so the prefab has its wood material and wreath before it goes
            // into the hammer.
            Dress(db);
            Piece piece = prefab.GetComponent<Piece>();
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Each run rebuilds the whole cost list, so repeated calls replace the requirements
            // rather than add to them. Unknown names or bad amounts are logged and skipped.
            foreach (string part in "Wood:10,Dandelion:6,LeatherScraps:2".Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) continue;
                GameObject item = db.GetItemPrefab(kv[0].Trim());
                if (item == null || !int.TryParse(kv[1].Trim(), out int amount))
                { Plugin.Log.LogWarning("Beast Totem cost: unknown item '" + part + "'."); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            piece.m_resources = reqs.ToArray();
            // Without a ZNetScene the station is left null.
            GameObject wb = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            piece.m_craftingStation = wb != null ? wb.GetComponent<CraftingStation>() : null;
            GameObject crown = Crown(db);
            // The icon is taken from the crown item only once; a set icon is kept.
            if (crown != null && piece.m_icon == null)
            {
                Sprite[] icons = crown.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0) piece.m_icon = icons[0];
            }
            // Repeated setup never adds the piece to the hammer twice.
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            Plugin.Debug("[totem] in the hammer: " + reqs.Count + " materials, station "
                + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
        }

        private static GameObject BuildPrefab()
        {
            // Parked inactive until its ZNetView is ready, so an instance can
            // never spawn against a null proto.
            GameObject holder = new GameObject("Evremex_TotemHolder");
            holder.SetActive(false);
            // The holder, and with it the template, lasts across scene loads.
            Object.DontDestroyOnLoad(holder);
            GameObject prefab = new GameObject(PrefabName);
            prefab.transform.SetParent(holder.transform, false);
            // Falls back to the default layer if no layer named "piece" exists.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = 0;
            prefab.layer = layer;

            ZNetView nv = prefab.AddComponent<ZNetView>();
            nv.m_persistent = true;

            // Unity's cylinder primitive is two units tall with a diameter of one. A y scale of
            // PoleTop / 2 gives a 1.8 m pole centred at 0.9 m, 0.14 m thick.
            Part(prefab.transform, "pole", PrimitiveType.Cylinder,
                new Vector3(0f, PoleTop / 2f, 0f), new Vector3(0.14f, PoleTop / 2f, 0.14f),
                layer, true);
            Part(prefab.transform, "bar", PrimitiveType.Cube,
                new Vector3(0f, PoleTop - 0.45f, 0f), new Vector3(0.7f, 0.07f, 0.07f),
                layer, false);
            Part(prefab.transform, "base", PrimitiveType.Cylinder,
                new Vector3(0f, 0.05f, 0f), new Vector3(0.45f, 0.05f, 0.45f),
                layer, true);

            // The wreath's mount, at the top of the pole.
            GameObject mount = new GameObject("skull");
            // Dress finds this mount by its name "skull".
            mount.layer = layer;
            mount.transform.SetParent(prefab.transform, false);
            mount.transform.localPosition = new Vector3(0f, PoleTop, 0f);

            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "Beast Totem";
            piece.m_description = "A pole crowned with a wreath of flowers. Tamed "
                + "animals around it that stray too far walk back to it, unless "
                + "they follow someone or are tied up.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = false;

            prefab.AddComponent<Totem>();
            return prefab;
        }

        /// <summary>
        /// Builds one primitive child. DestroyImmediate is used because the object belongs to a
        /// prefab template.
        /// </summary>
        private static void Part(Transform parent, string name, PrimitiveType shape,
                                 Vector3 at, Vector3 size, int layer, bool keepCollider)
        {
            GameObject o = GameObject.CreatePrimitive(shape);
            o.name = name;
            o.layer = layer;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = at;
            o.transform.localScale = size;
            Collider col = o.GetComponent<Collider>();
            if (col != null && !keepCollider) Object.DestroyImmediate(col);
        }

        /// <summary>
        /// Falls back to TrophyDeer when there is no HelmetMidsummerCrown item.
        /// </summary>
        private static GameObject Crown(ObjectDB db)
            => db.GetItemPrefab("HelmetMidsummerCrown") ?? db.GetItemPrefab("TrophyDeer");

        /// <summary>The pole, bar and base are given the material of the
        /// game's Wood item. The wreath is a copy of the crown item's model,
        /// stripped of its colliders and scripts.</summary>
        private static void Dress(ObjectDB db)
        {
            if (_dressed) return;
            GameObject wood = db.GetItemPrefab("Wood");
            Renderer woodRend = wood != null
                ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
            GameObject crown = Crown(db);
            if (woodRend == null || crown == null) return;
            _dressed = true;

            GameObject prefab = Prefab();
            // Runs before the wreath is added, so only the pole, bar and base get the wood
            // material.
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                mr.sharedMaterial = woodRend.sharedMaterial;

            Transform mount = prefab.transform.Find("skull");
            // The crown's "attach" child is copied when present; otherwise the first mesh object
            // found is copied.
            Transform attach = crown.transform.Find("attach");
            GameObject model;
            if (attach != null)
            {
                model = Object.Instantiate(attach.gameObject, mount, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
            }
            else
            {
                MeshFilter mf = crown.GetComponentInChildren<MeshFilter>(true);
                if (mf == null) return;
                model = Object.Instantiate(mf.gameObject, mount, false);
                model.transform.localPosition = Vector3.zero;
            }
            model.name = "model";
            foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (MonoBehaviour mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(mb);
            SetLayer(model.transform, prefab.layer);
            // The wreath is centred on the pole with its bottom at a fixed
            // height, whatever the mesh's own origin happens to be.
            Bounds b = default;
            bool any = false;
            // Collects the wreath's bounds in the prefab's space from the eight corners of each
            // mesh's local box. Bits 0, 1 and 2 of i pick the sign of x, y and z.
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds lb = mf.sharedMesh.bounds;
                Matrix4x4 toMount = prefab.transform.worldToLocalMatrix
                                    * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toMount.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            if (any)
            {
                // Centres the wreath over the pole and puts its bottom at 1.65 m, just below the
                // 1.8 m top. Example: a centre of (0.1, 1.9, -0.05) and a bottom at 1.7 give a
                // shift of (-0.1, -0.05, 0.05).
                Vector3 shift = new Vector3(-b.center.x, 1.65f - b.min.y, -b.center.z);
                // The shift is worked out in prefab space and turned into the mount's frame before
                // it is applied.
                model.transform.localPosition += Quaternion.Inverse(mount.localRotation) * shift;
                Plugin.Debug("[totem] top from " + crown.name
                    + (attach != null ? " attach" : " mesh") + ", size "
                    + b.size.ToString("0.00"));
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            // Recurses through every child, so the whole copied model ends on the piece layer.
            foreach (Transform child in t)
                SetLayer(child, layer);
        }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // Only objects with a ZDO are listed.
            if (_nv != null && _nv.GetZDO() != null) All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        public string GetHoverName() => "Beast Totem";

        public float GetHoverOffset() => 2f;

        public string GetHoverText()
        {
            if (_nv == null || !_nv.IsValid()) return "";
            int count = 0;
            // Counts every tamed non-player within TotemRange, tied and following ones included,
            // though only untied ones that follow no one are kept by the totem.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, transform.position)
                    <= Plugin.TotemRange.Value) count++;
            }
            return "Beast Totem\n<color=#d8b080>" + count + " tamed animal"
                + (count == 1 ? "" : "s") + " around</color>"
                + Favorite.TotemLine();
        }

        /// <summary>
        /// The totem has no interaction and accepts no items.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => false;

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    }
}
