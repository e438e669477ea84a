/*
 * Adds a placeable totem built from primitive shapes, with a crown model on top, which players
 * build with the hammer and open into a window. The template is built once under an inactive
 * holder. It is registered in the scene's prefab lists when ZNetScene wakes, and it is put in the
 * hammer's piece table, with its cost and workbench, whenever an ObjectDB wakes or copies another.
 * The first of those calls that finds both wood and a crown gives it materials and its top model.
 * Placed instances that have a ZDO join a static list used by Nearest and feed from their pantry
 * on a timer. Each totem stores a radius and shape in its ZDO, and Edge turns these into the
 * distance from the totem to its zone's outline in a given direction.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Evremex
{
    [HarmonyPatch]
    internal class Totem : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "Evremex_TotemPiece";
        private const float PoleTop = 1.8f;

        /// <summary>
        /// Live placed totems, added in Awake and removed in OnDestroy. The template never wakes
        /// under its inactive holder, so it is never in this list.
        /// </summary>
        private static readonly List<Totem> All = new List<Totem>();
        /// <summary>
        /// The template, built on first use by Prefab and shared by registration, the hammer and
        /// Dress.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Set only when Dress has found both wood and a crown, so failed attempts are retried.
        /// </summary>
        private static bool _dressed;

        private ZNetView _nv;

        internal static void Init() { }

        /// <summary>
        /// Returns the closest valid totem within range, or null. bestDist starts at range, so
        /// farther totems never qualify, and because of &lt;=, a later totem at an equal distance
        /// replaces an earlier one. Destroyed entries and those with an invalid net view are
        /// skipped.
        /// </summary>
        internal static Totem Nearest(Vector3 at, float range)
        {
            Totem best = null;
            float bestDist = range;
            foreach (Totem t in All)
            {
                if (t == null || t._nv == null || !t._nv.IsValid()) continue;
                float d = Vector3.Distance(at, t.transform.position);
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            return best;
        }

        private static GameObject Prefab()
        {
            if (_prefab == null) _prefab = BuildPrefab();
            return _prefab;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void RegisterPrefab(ZNetScene __instance)
        {
            // Runs on every scene awake; the Contains check and the dictionary assignment keep the
            // prefab from being listed twice.
            GameObject prefab = Prefab();
            Pantry.Dress(prefab);
            if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            // The name lookup is keyed by the stable hash of PrefabName; if the value is not that
            // dictionary type, only m_prefabs is updated.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance)
                as Dictionary<int, GameObject>;
            if (named != null) named[PrefabName.GetStableHashCode()] = prefab;
            // Covers an ObjectDB that already exists when the scene wakes.
            if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void DBAwake(ObjectDB __instance) { AddToHammer(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void DBCopy(ObjectDB __instance) { AddToHammer(__instance); }

        /// <summary>
        /// Puts the totem in the hammer's build menu: its cost, the workbench as its station,
        /// and the crown's icon if it has none.
        /// </summary>
        private static void AddToHammer(ObjectDB db)
        {
            // Skipped while the database has no items, since the hammer, wood and crown cannot be
            // found yet.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = hammer != null
                ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return;
            GameObject piece = Prefab();
            // Dress runs before the icon step and does nothing after its first success.
            Dress(db);
            Piece p = piece.GetComponent<Piece>();
            var costs = new List<Piece.Requirement>();
            // The cost is fixed here as name:amount pairs, giving 10 Wood, 6 Dandelion and 2
            // LeatherScraps when all three exist.
            foreach (string part in "Wood:10,Dandelion:6,LeatherScraps:2".Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2) continue;
                GameObject item = db.GetItemPrefab(pair[0].Trim());
                int amount;
                // A missing item is logged and left out, so the totem can cost less than listed.
                if (item == null || !int.TryParse(pair[1].Trim(), out amount))
                {
                    Plugin.Log.LogWarning("Beast Totem cost: unknown item '" + part + "'.");
                    continue;
                }
                costs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            // Requirements are rebuilt on each call, so they point at the current database's item
            // components.
            p.m_resources = costs.ToArray();
            GameObject table2 = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            // Without a workbench prefab, the station is null.
            p.m_craftingStation = table2 != null ? table2.GetComponent<CraftingStation>() : null;
            GameObject crown = Crown(db);
            // Only fills an empty icon, so the first icon set stays.
            if (crown != null && p.m_icon == null)
            {
                Sprite[] icons = crown.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0) p.m_icon = icons[0];
            }
            // Contains keeps the piece from being added again on later ObjectDB wakes.
            if (!table.m_pieces.Contains(piece)) table.m_pieces.Add(piece);
            Plugin.Debug("[totem] in the hammer: " + costs.Count + " materials, station "
                + (p.m_craftingStation != null ? p.m_craftingStation.name : "none"));
        }

        /// <summary>
        /// Smallest zone radius, in metres, that Radius and SetArea allow.
        /// </summary>
        internal const float AreaMin = 3f;

        /// <summary>
        /// The root is a child of an inactive holder that is kept across scene loads, so the
        /// template itself never wakes or feeds; only placed copies are live totems.
        /// </summary>
        private static GameObject BuildPrefab()
        {
            var holder = new GameObject("Evremex_TotemHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var root = new GameObject(PrefabName);
            root.transform.SetParent(holder.transform, false);
            // Falls back to layer 0 when no layer is named piece.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = 0;
            root.layer = layer;
            ZNetView nv = root.AddComponent<ZNetView>();
            nv.m_persistent = true;
            // Unity's cylinder is 2 units tall and 1 wide, so a y scale of PoleTop*0.5 centred at
            // PoleTop*0.5 makes a pole 0.14 m wide that spans 0 to 1.8 m.
            Part(root.transform, "pole", PrimitiveType.Cylinder,
                new Vector3(0f, PoleTop * 0.5f, 0f), new Vector3(0.14f, PoleTop * 0.5f, 0.14f), layer, true);
            // Crossbar 0.7 m wide at 1.35 m, without a collider.
            Part(root.transform, "bar", PrimitiveType.Cube,
                new Vector3(0f, PoleTop - 0.45f, 0f), new Vector3(0.7f, 0.07f, 0.07f), layer, false);
            // Base disc 0.45 m across and 0.1 m thick, resting on the ground.
            Part(root.transform, "base", PrimitiveType.Cylinder,
                new Vector3(0f, 0.05f, 0f), new Vector3(0.45f, 0.05f, 0.45f), layer, true);
            // Where the crown model goes: the top of the pole.
            var skull = new GameObject("skull");
            skull.layer = layer;
            skull.transform.SetParent(root.transform, false);
            skull.transform.localPosition = new Vector3(0f, PoleTop, 0f);
            Piece piece = root.AddComponent<Piece>();
            piece.m_name = Loc.Key("totem", "Beast Totem");
            piece.m_description = Loc.Key("totem_desc",
                "A pole crowned with a wreath of flowers. Tamed animals around it that stray too far walk back to it, unless they follow someone or are tied up.");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = false;
            root.AddComponent<Totem>();
            Pantry.AddTo(root, nv);
            return root;
        }

        /// <summary>
        /// Creates one primitive child. DestroyImmediate removes an unwanted collider at once
        /// rather than at the end of the frame, so the template never carries it.
        /// </summary>
        private static void Part(Transform parent, string name, PrimitiveType shape,
            Vector3 at, Vector3 size, int layer, bool keepCollider)
        {
            GameObject g = GameObject.CreatePrimitive(shape);
            g.name = name;
            g.layer = layer;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.transform.localScale = size;
            Collider c = g.GetComponent<Collider>();
            if (c != null && !keepCollider) UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>The model for the top: the flower crown if present, the deer trophy as a fallback.</summary>
        private static GameObject Crown(ObjectDB db)
        {
            return db.GetItemPrefab("HelmetMidsummerCrown") ?? db.GetItemPrefab("TrophyDeer");
        }

        /// <summary>
        /// Once: gives the totem's parts the wood's material and puts a copy of the crown's
        /// model on top of the pole.
        /// </summary>
        private static void Dress(ObjectDB db)
        {
            // Returns without setting _dressed when the wood's renderer or both crown items are
            // missing, so a later ObjectDB can retry.
            if (_dressed) return;
            GameObject wood = db.GetItemPrefab("Wood");
            Renderer mat = wood != null ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
            GameObject crown = Crown(db);
            if (mat == null || crown == null) return;
            _dressed = true;
            GameObject p = Prefab();
            // Runs before the crown copy is added, so only the primitives take the wood's material
            // and the crown keeps its own.
            foreach (MeshRenderer r in p.GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterial = mat.sharedMaterial;
            Transform skull = p.transform.Find("skull");
            // attach is looked for only as a direct child of the crown.
            Transform attach = crown.transform.Find("attach");
            GameObject model;
            if (attach != null)
            {
                // The attach copy starts at the skull anchor with no offset or turn; the bounds
                // step below moves it.
                model = UnityEngine.Object.Instantiate(attach.gameObject, skull, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
            }
            else
            {
                // Trophies have no attach anchor: the first descendant with a mesh.
                MeshFilter mf = crown.GetComponentInChildren<MeshFilter>(true);
                if (mf == null) return;
                // Only that one mesh object and its children are copied, and its own rotation is
                // kept.
                model = UnityEngine.Object.Instantiate(mf.gameObject, skull, false);
                model.transform.localPosition = Vector3.zero;
            }
            model.name = "model";
            // Colliders and scripts are stripped, so the copy is only a visual: it neither blocks
            // movement nor runs item code on the totem.
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (MonoBehaviour m in model.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
            // Applies the totem's layer down the whole copied hierarchy.
            SetLayer(model.transform, p.layer);
            // Centre it over the pole and lift it so the meshes' lowest point sits on the deck.
            var box = new Bounds();
            bool any = false;
            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds local = f.sharedMesh.bounds;
                // Maps each mesh's local points into the totem root's frame, the frame that deck
                // is measured in.
                Matrix4x4 toSkull = p.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                // The 8 corners of each mesh's local bounds: bits 0, 1 and 2 of i pick the sign on
                // x, y and z, so i = 5 gives (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 at = toSkull.MultiplyPoint3x4(corner);
                    // The first corner seeds the box and the rest grow it, so the box spans every
                    // mesh's corners.
                    if (!any) { box = new Bounds(at, Vector3.zero); any = true; } else box.Encapsulate(at);
                }
            }
            if (any)
            {
                const float deck = 1.65f; // height of the model's base, in the totem's frame
                // Moves the box centre onto the pole's axis and its bottom to 1.65 m, just below
                // the 1.8 m pole top. For example, a box centred at (0.1, y, -0.05) with its
                // bottom at 1.9 shifts by (-0.1, -0.25, 0.05).
                Vector3 up = new Vector3(-box.center.x, deck - box.min.y, -box.center.z);
                // The offset is in the totem's frame; undoing the skull's rotation turns it into
                // the model's parent frame.
                model.transform.localPosition += Quaternion.Inverse(skull.localRotation) * up;
                Plugin.Debug("[totem] top from " + crown.name + (attach != null ? " attach" : " mesh")
                    + ", size " + box.size.ToString("0.00"));
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform c in t) SetLayer(c, layer);
        }

        private void Awake()
        {
            // Only instances with a ZDO are tracked and fed. The first feed comes 5 to 15 s after
            // waking, which spreads out totems that load together, and then every 30 s.
            _nv = GetComponent<ZNetView>();
            if (_nv != null && _nv.GetZDO() != null)
            {
                All.Add(this);
                InvokeRepeating("FeedFromPantry", UnityEngine.Random.Range(5f, 15f), 30f);
            }
        }

        private void FeedFromPantry() { Pantry.Feed(this, _nv); }

        /// <summary>
        /// Removing here keeps All free of destroyed totems; removing one that was never added does
        /// nothing.
        /// </summary>
        private void OnDestroy() { All.Remove(this); }

        /// <summary>The largest radius allowed: four fifths of the totem range, at least 4 m.</summary>
        internal static float AreaMax { get { return Mathf.Max(4f, Mathf.Floor(Plugin.TotemRange.Value * 0.8f)); } }

        /// <summary>
        /// ZDO key for the radius; a stored 0 or no value means the configured default applies.
        /// </summary>
        internal static readonly int AreaKey = "Evremex_totemArea".GetStableHashCode();

        /// <summary>Radius for this totem: what was set at it, or the configured default while none has been.</summary>
        internal float Radius
        {
            get
            {
                // A stored value is clamped between 3 and AreaMax. With TotemRange 20, AreaMax is
                // 16 and a stored 25 reads as 16; with range 4, floor(3.2) = 3 is raised to 4. The
                // default is returned unclamped.
                float r = _nv != null && _nv.IsValid() ? _nv.GetZDO().GetFloat(AreaKey, 0f) : 0f;
                return r > 0f ? Mathf.Clamp(r, AreaMin, AreaMax) : Plugin.TotemRadius.Value;
            }
        }

        /// <summary>The marked zone's shape: circle, square, pentagon or hexagon.</summary>
        private static readonly int[] Sides = { 0, 4, 5, 6 };
        /// <summary>
        /// Indexes match Sides, so shape 0 is the circle, with 0 sides.
        /// </summary>
        internal static readonly string[] ShapeNames = { "Circle", "Square", "Pentagon", "Hexagon" };
        /// <summary>
        /// ZDO key for the shape index; when unset, it reads as 0, the circle.
        /// </summary>
        internal static readonly int ShapeKey = "Evremex_totemShape".GetStableHashCode();

        internal int Shape
        {
            // Stored values out of range are clamped to 0-3, and an invalid net view reads as the
            // circle.
            get { return _nv != null && _nv.IsValid() ? Mathf.Clamp(_nv.GetZDO().GetInt(ShapeKey, 0), 0, ShapeNames.Length - 1) : 0; }
        }

        /// <summary>The totem's turn, negated, in radians.</summary>
        internal static float YawOf(Transform t) { return -t.eulerAngles.y * Mathf.Deg2Rad; }

        /// <summary>Distance from the marked centre to its outline, in that direction.</summary>
        internal static float Edge(int shape, float radius, float yaw, float angle)
        {
            // An out-of-range shape is clamped to the nearest valid one.
            int sides = Sides[Mathf.Clamp(shape, 0, Sides.Length - 1)];
            if (sides == 0) return radius; // circle
            // The radius is the polygon's apothem.
            float step = Mathf.PI * 2f / sides;
            // d is the angle from the middle of the nearest side, in [-step/2, step/2). That side
            // lies at distance radius, so the outline is at radius/cos(d). For a square of radius
            // 4 with no turn, angle 45° gives d = 0 and 4 m, while 0° gives d = -45° and 4/cos 45°
            // ≈ 5.66 m, at a corner.
            float d = Mathf.Repeat(angle - yaw, step) - step * 0.5f;
            return radius / Mathf.Cos(d);
        }

        /// <summary>
        /// The yaw is negated because Unity's turn about y runs opposite to angles measured by
        /// Atan2(z, x), so subtracting it turns the outline with the totem.
        /// </summary>
        internal float EdgeDir(float angle) { return Edge(Shape, Radius, YawOf(transform), angle); }

        internal float EdgeAt(Vector3 at)
        {
            Vector3 d = at - transform.position;
            // The angle is measured from +x toward +z in the horizontal plane; height is ignored.
            return EdgeDir(Mathf.Atan2(d.z, d.x));
        }

        internal void SetArea(float radius, int shape)
        {
            // Does nothing without a valid net view.
            if (_nv == null || !_nv.IsValid()) return;
            // Claims ownership first so this client can write the ZDO values.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            // The radius is rounded to whole metres and clamped, so 7.6 is stored as 8 and 1 as 3.
            _nv.GetZDO().Set(AreaKey, Mathf.Clamp(Mathf.Round(radius), AreaMin, AreaMax));
            _nv.GetZDO().Set(ShapeKey, Mathf.Clamp(shape, 0, ShapeNames.Length - 1), false);
        }


        public string GetHoverName() { return Loc.Text("$evremex_totem"); }

        public float GetHoverOffset() { return 2f; }

        /// <summary>Counts the tamed animals in range and shows the area and the pantry.</summary>
        public string GetHoverText()
        {
            // Counts every tamed non-player character within TotemRange of this totem, not only
            // those inside its marked zone; an animal near several totems is counted by each of
            // them.
            if (_nv == null || !_nv.IsValid()) return "";
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsPlayer() && c.IsTamed()
                    && Vector3.Distance(c.transform.position, transform.position) <= Plugin.TotemRange.Value) count++;
            }
            return "Beast Totem\n"
                + "<color=#d8b080>" + count + " tamed animal" + (count == 1 ? "" : "s") + " around</color>\n"
                + "<color=#b8b0a0>" + ShapeNames[Shape] + ", " + Mathf.RoundToInt(Radius) + " m</color>\n"
                + "<color=#b8b0a0>Pantry: " + Pantry.Count(this) + " food</color>\n"
                + "[<color=yellow><b>E</b></color>] Open" + Favorite.TotemLine();
        }

        /// <summary>Opens the totem window for the local player while the mod is enabled.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, use by another character or a disabled mod each return false
            // without opening the window.
            if (hold || user != Player.m_localPlayer || !Plugin.Enabled.Value) return false;
            TotemWindow.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
