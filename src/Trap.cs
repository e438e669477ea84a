/*
 * Adds a craftable bear trap in five tiers, and the logic for setting it, springing it and holding
 * whatever it catches. Init registers the trap items. The UseItem prefix turns using one from the
 * hotbar into a networked trap piece built from BuildPrefab, with state kept in ZDO keys. On the
 * owning client, Update scans for animals every 0.2 s and Spring marks the catch. An RPC then
 * tells the animal's owner to store the trap's id and a release time. From then on, the UpdateAI
 * postfixes pin the animal beside the trap until that time passes or it is freed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// A bear trap: a tool you hotbar-use to set it on the ground in front of you. An animal that
    /// is standing on it catches and is held by the leg until it pulls free or the trap breaks.
    /// </summary>
    [HarmonyPatch]
    internal class Trap : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registers one inventory item per tier, 1 to 5. Tier 1 keeps the plain prefab name and
        /// higher tiers append the tier number, so tier 3 becomes "Evremex_Trap3".
        /// </summary>
        internal static void Init()
        {
            for (int t = 1; t <= 5; t++)
            {
                // The for variable is one variable shared by every iteration, so each Setup
                // closure needs its own copy; without it every lambda would see t after the loop
                // ends (6) and index past the name arrays.
                int tier = t;
                Set.ByTier[t] = Items.Add(new CustomItem
                {
                    PrefabName = t == 1 ? "Evremex_Trap" : "Evremex_Trap" + t,
                    Sources = new string[] { "Flint", "Stone" },
                    Recipe = Recipes.Trap[t],
                    Setup = (prefab, source) =>
                    {
                        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                        // Names and Jaws keep an empty entry at index 0, so a tier from 1 to 5
                        // indexes them directly.
                        shared.m_name = Names[tier];
                        shared.m_description = Jaws[tier] + " on a wooden spring. Use it from the hotbar to set it on the ground in front of you: it holds wild " + Lasso.Catches(tier) + " by the leg for a while. E picks it up, Shift+E sets it again.";
                        // One icon is drawn once and then tinted per tier, with a distinct sprite
                        // name for each tier.
                        shared.m_icons = new Sprite[] { Items.Tinted(Icon(), Recipes.Tint[tier], "Evremex_TrapIcon" + tier) };
                        // As a Consumable the item can be used from the hotbar, and that use is
                        // what the UseItem prefix intercepts.
                        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                        shared.m_maxStackSize = 10;
                        shared.m_weight = 2f;
                        shared.m_teleportable = true;
                    }
                });
            }
        }

        internal static bool IsTrapItem(ItemDrop.ItemData item)
        {
            return Set.Is(item);
        }

        /// <summary>
        /// Tier, armed, caught and blood state all live on the trap's ZDO, so every client reads
        /// the same values; HeldBy and HeldUntil are written on the caught animal's ZDO instead.
        /// </summary>
        private static readonly int TierKey = "Evremex_trapTier".GetStableHashCode();
        private static readonly string[] Names = { "", "Flint Trap", "Bronze Trap", "Silver Trap", "Black Metal Trap", "Carapace Trap" };
        private static readonly string[] Jaws = { "", "Flint jaws", "Bronze jaws", "Iron and silver jaws", "Black metal jaws", "Carapace jaws" };
        internal static readonly ToolSet Set = new ToolSet();

        internal const string PrefabName = "Evremex_TrapPiece";
        private const string RpcTrapped = "Evremex_Trapped";
        private static readonly int ArmedKey = "Evremex_armed".GetStableHashCode();
        private static readonly KeyValuePair<int, int> CaughtKey = ZDO.GetHashZDOID("Evremex_caught");
        internal static readonly KeyValuePair<int, int> HeldByKey = ZDO.GetHashZDOID("Evremex_trap");
        internal static readonly int HeldUntilKey = "Evremex_trapUntil".GetStableHashCode();
        private static readonly int BloodKey = "Evremex_blood".GetStableHashCode();
        /// <summary>
        /// BaseAI keeps its character in a non-public field, read by reflection in Hold.
        /// </summary>
        private static readonly FieldInfo AIChar = AccessTools.Field(typeof(BaseAI), "m_character");

        /// <summary>
        /// Scales the trap's model and plate, and is also the 1.5 second grace window in
        /// HeldOrJustFreed.
        /// </summary>
        private const float Size = 1.5f;
        private static GameObject _prefab;
        private static Sprite _icon;

        private ZNetView _nv;
        private Transform _jawA;
        private Transform _jawB;
        private GameObject _bloodDrops;
        private float _next;
        private bool _dressed;

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Returning true lets the game's own UseItem run, so every non-trap item, and any use
            // while the plugin is off, behaves as normal.
            if (!Plugin.Enabled.Value || !IsTrapItem(item))
            {
                return true;
            }
            Player player = __instance as Player;
            // Only the local player places traps, which keeps other clients from spawning a copy
            // of the same trap.
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }
            if (_prefab == null)
            {
                player.Message(MessageHud.MessageType.Center, "The trap isn't ready yet.");
                // Returning false skips the original method, so the item is not consumed when
                // nothing was placed.
                return false;
            }
            if (player.IsAttached() || player.InWater() || !player.IsOnGround())
            {
                player.Message(MessageHud.MessageType.Center, "Stand on solid ground to set a trap.");
                return false;
            }

            // The trap goes 1.3 m ahead of the player. The ray starts 2 m above that point and
            // reaches 4 m down, so it finds ground within about 2 m either side of foot height. If
            // it hits nothing, the zone system's ground height is used instead.
            Vector3 spot = player.transform.position + player.transform.forward * 1.3f;
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
            }
            else if (ZoneSystem.instance != null)
            {
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            }

            // A random yaw keeps traps from all facing the same way.
            GameObject trap = Instantiate(_prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView nv = trap.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Fresh traps start armed, clean, and with the tier of the item used; Tier later
                // reads this value back and clamps it to 1 to 5.
                nv.GetZDO().Set(ArmedKey, 1);
                nv.GetZDO().Set(BloodKey, 0);
                nv.GetZDO().Set(TierKey, Set.TierOf(item));
            }
            (inventory ?? player.GetInventory()).RemoveOneItem(item);
            Effects.Shake(0.4f);
            player.Message(MessageHud.MessageType.Center, "Trap set.");
            Plugin.Debug("[trap] set at " + spot.ToString("0.0"));
            return false;
        }

        /// <summary>
        /// Runs after every ZNetScene.Awake. The prefab is built only once, but it is added to each
        /// new scene's lists so the network can create instances from a name hash.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void RegisterPrefab(ZNetScene __instance)
        {
            if (_prefab == null)
            {
                _prefab = BuildPrefab();
            }
            // The Contains check stops a second Awake on the same list from adding a duplicate
            // entry.
            if (!__instance.m_prefabs.Contains(_prefab))
            {
                __instance.m_prefabs.Add(_prefab);
            }
            // The name-hash dictionary is private, so it is reached by reflection. The entry is
            // only written when the field turns out to be a Dictionary<int, GameObject>.
            object named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
            if (named is Dictionary<int, GameObject> map)
            {
                map[PrefabName.GetStableHashCode()] = _prefab;
            }
        }

        private static GameObject BuildPrefab()
        {
            GameObject holder = new GameObject("Evremex_TrapHolder");
            // The holder stays inactive, so the template's own ZNetView and Trap Awake never run.
            // Instances made from the child come out active, because the child's own active flag
            // is still true. DontDestroyOnLoad keeps the template alive across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject trap = new GameObject(PrefabName);
            trap.transform.SetParent(holder.transform, false);
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            // Falls back to the default layer if "piece_nonsolid" does not exist.
            if (layer < 0)
            {
                layer = 0;
            }
            trap.layer = layer;

            ZNetView nv = trap.AddComponent<ZNetView>();
            nv.m_persistent = true;

            // The plate is an invisible collider disc, 0.9 m wide and 0.09 m thick after scaling,
            // that gives the trap something to hover and interact with. The next line strips its
            // renderer and leaves the collider.
            Part(trap.transform, "plate", PrimitiveType.Cylinder, Size * new Vector3(0f, 0.03f, 0f), Size * new Vector3(0.6f, 0.03f, 0.6f), layer, true);
            UnityEngine.Object.DestroyImmediate(trap.transform.Find("plate").GetComponent<MeshRenderer>());

            // We build the geometry ourselves: one unit shaped like the in-world trap, then scaled.
            GameObject model = new GameObject("model");
            model.layer = layer;
            model.transform.SetParent(trap.transform, false);
            model.transform.localScale = Vector3.one * Size;
            Shape(model.transform, "wood", TrapModel.Wood(), layer);
            Shape(model.transform, "iron", TrapModel.Frame(), layer);
            // Both hinges sit at the same point. Update turns jawB 180 degrees about Y so the two
            // jaws close toward each other from opposite sides.
            Transform jawA = Hinge(model.transform, "jawA", new Vector3(0f, 0.045f, 0f), layer);
            Transform jawB = Hinge(model.transform, "jawB", new Vector3(0f, 0.045f, 0f), layer);
            Mesh jaw = TrapModel.Jaw();
            Shape(jawA, "iron", jaw, layer);
            Shape(jawB, "iron", jaw, layer);
            // The blood mesh starts hidden; Update shows it when the ZDO blood flag is 1.
            Shape(model.transform, "blood", TrapModel.Blood(), layer).SetActive(false);

            // Added last, so Trap.Awake on each instance can find the model children already in
            // place.
            trap.AddComponent<Trap>();
            return trap;
        }

        /// <summary>A pivot point the jaw swings about.</summary>
        private static Transform Hinge(Transform parent, string name, Vector3 at, int layer)
        {
            GameObject g = new GameObject(name);
            g.layer = layer;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            return g.transform;
        }

        private static GameObject Shape(Transform parent, string name, Mesh mesh, int layer)
        {
            GameObject g = new GameObject(name);
            g.layer = layer;
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            return g;
        }

        /// <summary>
        /// keepCollider false removes the primitive's built-in collider; only the plate call shown
        /// passes true.
        /// </summary>
        private static void Part(Transform parent, string name, PrimitiveType shape, Vector3 at, Vector3 size, int layer, bool keepCollider)
        {
            GameObject g = GameObject.CreatePrimitive(shape);
            g.name = name;
            g.layer = layer;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.transform.localScale = size;
            Collider col = g.GetComponent<Collider>();
            if (col != null && !keepCollider)
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
        }

        private float _jawAngle = -1f;
        private float _blood = -1f;
        private bool _wasArmed = true;
        private Color _tint = Color.white;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // The paths must match the child names that BuildPrefab creates.
            _jawA = transform.Find("model/jawA");
            _jawB = transform.Find("model/jawB");
            Transform b = transform.Find("model/blood");
            _bloodDrops = b != null ? b.gameObject : null;
        }

        /// <summary>The trap is built out of plain shapes; dress it in the real game's wood and iron.</summary>
        private void Dress()
        {
            // Retried every frame until ObjectDB exists and at least one material is found.
            // _dressed is only set once something has been found.
            if (_dressed || ObjectDB.instance == null)
            {
                return;
            }
            Material wood = Look("Wood");
            // Iron is looked up first, then IronScrap, then Flint, taking the first that returns a
            // material.
            Material iron = Look("Iron") ?? Look("IronScrap") ?? Look("Flint");
            if (wood == null && iron == null)
            {
                return;
            }
            _dressed = true;
            // A copy, so changing its colour for tier and blood does not recolour the game's own
            // item material.
            _ironMat = iron != null ? new Material(iron) : null;
            _tint = Recipes.Tint[Tier];
            // Dried blood over the metal.
            Material red = new Material(iron ?? wood);
            red.name = "Evremex_TrapBlood";
            red.mainTexture = null;
            red.color = new Color(0.32f, 0.02f, 0.02f);
            if (red.HasProperty("_Glossiness"))
            {
                red.SetFloat("_Glossiness", 0.7f);
            }
            // The true argument includes inactive children, so the hidden blood mesh gets its
            // material too.
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.name == "wood")
                {
                    if (wood != null)
                    {
                        mr.sharedMaterial = wood;
                    }
                }
                else if (mr.name == "iron")
                {
                    if (_ironMat != null)
                    {
                        mr.sharedMaterial = _ironMat;
                    }
                }
                else if (mr.name == "blood")
                {
                    mr.sharedMaterial = red;
                }
            }
        }

        private static Material Look(string item)
        {
            // Takes the first MeshRenderer under the item prefab, inactive ones included. The
            // result is null when either the prefab or a renderer is missing.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            MeshRenderer mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            return mr != null ? mr.sharedMaterial : null;
        }

        // The iron everything here is made of tints up with the tier, as every other set does.
        private Material _ironMat;

        private int Tier
        {
            get
            {
                // A missing tier value reads as 1. Values out of range are clamped, so Names[Tier]
                // and Recipes.Tint[Tier] stay in bounds.
                return _nv != null && _nv.IsValid() ? Mathf.Clamp(_nv.GetZDO().GetInt(TierKey, 1), 1, 5) : 1;
            }
        }

        private bool Armed
        {
            get
            {
                // Only an exact 1 counts as armed; a missing key reads as 0, meaning sprung.
                return _nv != null && _nv.IsValid() && _nv.GetZDO().GetInt(ArmedKey, 0) == 1;
            }
        }

        private ZDOID Caught
        {
            get
            {
                return _nv != null && _nv.IsValid() ? _nv.GetZDO().GetZDOID(CaughtKey) : ZDOID.None;
            }
        }

        private void Update()
        {
            if (_nv == null || !_nv.IsValid())
            {
                return;
            }
            Dress();
            bool armed = Armed;

            // An armed trap lies with its jaws at 0 degrees, and a sprung one swings them to 86.
            // At 900 degrees per second the swing takes about 0.1 s.
            float wanted = armed ? 0f : 86f;
            // _jawAngle starts at -1, so the first frame snaps straight to the target. A trap that
            // loads already sprung therefore shows no closing motion and no splash.
            bool first = _jawAngle < 0f;
            _jawAngle = first ? wanted : Mathf.MoveTowards(_jawAngle, wanted, Time.deltaTime * 900f);
            if (_jawA != null)
            {
                _jawA.localRotation = Quaternion.Euler(-_jawAngle, 0f, 0f);
            }
            if (_jawB != null)
            {
                _jawB.localRotation = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(-_jawAngle, 0f, 0f);
            }
            // Splash fires on the armed-to-sprung change on every client that sees it, not just
            // the owner.
            if (!first && _wasArmed && !armed)
            {
                Splash();
            }
            _wasArmed = armed;

            // Blood shows the moment the blade goes home, not when the animal finally works free.
            float bloody = _nv.GetZDO().GetInt(BloodKey, 0) == 1 ? 1f : 0f;
            if (bloody != _blood)
            {
                _blood = bloody;
                if (_bloodDrops != null)
                {
                    _bloodDrops.SetActive(bloody > 0f);
                }
                if (_ironMat != null)
                {
                    // Clean iron takes the tier tint, and a bloody trap lerps fully to a rust red.
                    _ironMat.color = Color.Lerp(_tint, new Color(0.62f, 0.26f, 0.24f), bloody);
                }
            }

            // Only the ZDO owner detects catches and clears stale ones, and only every 0.2 s.
            if (!_nv.IsOwner() || Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.2f;
            if (armed)
            {
                Watch();
            }
            else if (!Caught.IsNone() && Holding() == null)
            {
                // Whatever it held has wandered off; leave the trap empty rather than stuck.
                _nv.GetZDO().Set(CaughtKey, ZDOID.None);
            }
        }

        /// <summary>An animal walking onto a set trap springs it and is held by the leg.</summary>
        private void Watch()
        {
            Vector3 at = transform.position;
            float range = Plugin.TrapRadius.Value;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips players, the dead, the tamed, bosses, and anything Leash.Eligible rejects.
                // It also skips animals whose Tiers.Animal value is above this trap's tier, so a
                // tier 2 trap never catches a tier 3 animal.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss() || !Leash.Eligible(c) || Tiers.Animal(c) > Tier)
                {
                    continue;
                }
                // A lasso holds its animal at arm's length above the trap; don't snap shut on one in the air.
                Collider col = c.GetComponent<Collider>();
                // Collider.ClosestPoint needs a non-mesh or convex mesh collider. For other
                // colliders, or when there is none, the character's pivot position is used
                // instead.
                bool convex = col != null && !(col is MeshCollider m) || (col is MeshCollider m2 && m2.convex);
                Vector3 off = (convex ? col.ClosestPoint(at) : c.transform.position) - at;
                // More than 1.2 m above or below the trap is out of reach, whatever the horizontal
                // distance.
                if (Mathf.Abs(off.y) > 1.2f)
                {
                    continue;
                }
                off.y = 0f;
                if (off.magnitude <= range)
                {
                    Spring(c);
                    // At most one animal is sprung per scan, and Armed is already 0 by the next
                    // scan.
                    return;
                }
            }
        }

        private void Spring(Character c)
        {
            ZDO zdo = _nv.GetZDO();
            // The trap's own ZDO records that it has fired, what it caught and that it is bloody.
            // The animal's side is written only by the RPC handler on the animal's owner.
            zdo.Set(ArmedKey, 0);
            zdo.Set(CaughtKey, c.GetZDOID());
            zdo.Set(BloodKey, 1);
            ZNetView other = Leash.View(c);
            if (other != null && other.IsValid())
            {
                other.InvokeRPC(ZNetView.Everybody, RpcTrapped, _nv.GetZDO().m_uid);
            }
            // A local player within 12 m feels the snap as a camera shake.
            if (global::Player.m_localPlayer != null && Vector3.Distance(global::Player.m_localPlayer.transform.position, transform.position) < 12f)
            {
                Effects.Shake(1.2f);
            }
            Plugin.Debug("[trap] sprung on " + c.GetHoverName() + " (" + c.name + ")");
        }

        /// <summary>The moment it closes: the animal flinches and the trap throws off droplets of blood.</summary>
        private void Splash()
        {
            // Splash runs only when the blood flag is set, as it is when Spring fires.
            if (_nv.GetZDO().GetInt(BloodKey, 0) != 1)
            {
                return;
            }
            Vector3 at = transform.position + Vector3.up * 0.15f;
            // Caught may already be synced by now; when the animal cannot be found, only the blood
            // effect plays.
            GameObject caught = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Caught) : null;
            Character c = caught != null ? caught.GetComponent<Character>() : null;
            // A splash through the game's own hit effects makes the animal flinch.
            if (c != null && c.m_hitEffects != null)
            {
                c.m_hitEffects.Create(at, Quaternion.LookRotation(Vector3.up));
            }
            GameObject hit = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_BloodHit") : null;
            if (hit != null)
            {
                UnityEngine.Object.Instantiate(hit, at, Quaternion.LookRotation(Vector3.up));
            }
            Plugin.Debug("[trap] blood: " + (c != null ? c.name + " hit effect" : "no animal") + (hit != null ? " + vfx_BloodHit" : ""));
        }

        /// <summary>The animal a set-and-sprung trap is holding, while it is still in the world.</summary>
        private Character Holding()
        {
            ZDOID id = Caught;
            if (id.IsNone() || ZNetScene.instance == null)
            {
                return null;
            }
            // Returns the animal only if it still exists, is alive, and its own HeldBy value still
            // points at this trap's id. A released or re-caught animal no longer counts.
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.IsDead())
            {
                return null;
            }
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO().GetZDOID(HeldByKey) != _nv.GetZDO().m_uid)
            {
                return null;
            }
            return c;
        }

        // ------------- holding an animal whose body the game keeps driving -------------

        internal static void RegisterOn(Character c)
        {
            // Must be called for each character that can be trapped, or the Trapped RPC sent by
            // Spring has no handler.
            ZNetView nv = Leash.View(c);
            if (nv == null || nv.GetZDO() == null)
            {
                return;
            }
            nv.Register<ZDOID>(RpcTrapped, (sender, trap) =>
            {
                // Only the animal's owner writes its ZDO. The other clients receive the RPC and
                // ignore it.
                if (!nv.IsValid() || !nv.IsOwner())
                {
                    return;
                }
                nv.GetZDO().Set(HeldByKey, trap);
                // The hold ends at network time plus the configured seconds. For example, at time
                // 1000 with 30 seconds configured, HeldUntil becomes 1030.
                nv.GetZDO().Set(HeldUntilKey, (float)ZNet.instance.GetTimeSeconds() + Plugin.TrapHoldSeconds.Value);
            });
        }

        internal static bool IsHeld(Character c)
        {
            ZNetView nv = Leash.View(c);
            if (nv == null || !nv.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            ZDO zdo = nv.GetZDO();
            // Held only while both a trap id is stored and network time is still before HeldUntil.
            // A stale id after that time counts as free.
            bool held = !zdo.GetZDOID(HeldByKey).IsNone() && (float)ZNet.instance.GetTimeSeconds() < zdo.GetFloat(HeldUntilKey, 0f);
            if (held)
            {
                // The table is simply emptied once it passes 200 entries, so it stays small even
                // as characters come and go.
                if (LastSeenHeld.Count > 200)
                {
                    LastSeenHeld.Clear();
                }
                LastSeenHeld[c] = Time.time;
            }
            return held;
        }

        // The instant a trap throws one off, its AI still believes it is tethered until it works that out.
        private static readonly Dictionary<Character, float> LastSeenHeld = new Dictionary<Character, float>();

        internal static bool HeldOrJustFreed(Character c)
        {
            if (IsHeld(c))
            {
                return true;
            }
            // Also true for 1.5 seconds (Size) after IsHeld was last seen true. For example, last
            // seen at 10.0 still counts at 11.4 but not at 11.5.
            return c != null && LastSeenHeld.TryGetValue(c, out float seen) && Time.time - seen < Size;
        }

        /// <summary>
        /// Clears both keys on the animal; the trap's own Caught is cleared later by the trap
        /// owner's Update once Holding returns null.
        /// </summary>
        private static void Free(ZNetView nv)
        {
            nv.GetZDO().Set(HeldByKey, ZDOID.None);
            nv.GetZDO().Set(HeldUntilKey, 0f);
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPostfix]
        private static void MonsterHold(MonsterAI __instance)
        {
            Hold(__instance);
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI"), HarmonyPostfix]
        private static void AnimalHold(AnimalAI __instance)
        {
            Hold(__instance);
        }

        /// <summary>
        /// Runs after each AI update, on the animal's owner only. Hold releases the animal when its
        /// time is up, when Leash.Holder is nonzero, or when it is tamed or dead. It also releases
        /// it when the trap no longer exists. Otherwise it stops the AI's movement and drags the
        /// animal back toward the trap.
        /// </summary>
        private static void Hold(BaseAI ai)
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }
            Character c = AIChar != null ? AIChar.GetValue(ai) as Character : null;
            ZNetView nv = c != null ? Leash.View(c) : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            ZDO zdo = nv.GetZDO();
            ZDOID id = zdo.GetZDOID(HeldByKey);
            if (id.IsNone())
            {
                return;
            }
            if (!IsHeld(c) || Leash.Holder(nv) != 0 || c.IsTamed() || c.IsDead())
            {
                Free(nv);
                Plugin.Debug("[trap] " + c.GetHoverName() + " is free");
                return;
            }
            GameObject trap = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (trap == null)
            {
                Free(nv);
                return;
            }
            // The AI has already run this tick, so stopping its movement here cancels the step it
            // just planned.
            ai.StopMoving();
            Vector3 at = trap.transform.position;
            Vector3 pos = c.transform.position;
            Vector3 off = pos - at;
            off.y = 0f;
            // Pull it back to just short of the trap, on the side it is already standing.
            if (off.magnitude > 0.35f)
            {
                Vector3 to = new Vector3(at.x, pos.y, at.z) + off.normalized * 0.3f;
                Rigidbody rb = Leash.Body(c);
                // With a Rigidbody, the body is moved and its velocity zeroed so physics does not
                // carry it back out; otherwise the transform is set directly.
                if (rb != null)
                {
                    rb.position = to;
                    rb.velocity = Vector3.zero;
                }
                else
                {
                    c.transform.position = to;
                }
            }
        }

        public string GetHoverName()
        {
            return Names[Tier];
        }

        public float GetHoverOffset()
        {
            return 0.4f;
        }

        public string GetHoverText()
        {
            if (_nv == null || !_nv.IsValid())
            {
                return "";
            }
            string state;
            // Holding is only checked for a sprung trap; an armed trap cannot be holding anything.
            Character held = Armed ? null : Holding();
            if (Armed)
            {
                state = "<color=#d8b080>Set</color>";
            }
            else if (held != null)
            {
                state = "<color=#ff9060>Holding " + held.GetHoverName() + "</color>";
            }
            else
            {
                state = "<color=#a0a0a0>Sprung</color>";
            }
            string text = Names[Tier] + " (" + state + ")\n[<color=yellow><b>$KEY_Use</b></color>] Pick up";
            // The re-set hint appears only when the trap is sprung and empty, the same condition
            // Interact checks for alt.
            if (!Armed && held == null)
            {
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Set it again";
            }
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing, and neither does a trap whose network view is
            // gone.
            if (hold || _nv == null || !_nv.IsValid())
            {
                return false;
            }
            Player player = user as Player;
            if (player == null)
            {
                return false;
            }
            // Alt re-arms only a sprung, empty trap. Ownership is claimed before writing so the
            // ZDO changes are made by the owner. Re-arming also clears the catch and the blood.
            if (alt && !Armed && Holding() == null)
            {
                if (!_nv.IsOwner())
                {
                    _nv.ClaimOwnership();
                }
                _nv.GetZDO().Set(ArmedKey, 1);
                _nv.GetZDO().Set(CaughtKey, ZDOID.None);
                _nv.GetZDO().Set(BloodKey, 0);
                player.Message(MessageHud.MessageType.Center, "Trap set again.");
                return true;
            }
            // Plain use picks the trap up in any state, armed or holding. The trap is only
            // destroyed after the item is in the bag, so a full bag leaves it in place.
            if (!_nv.IsOwner())
            {
                _nv.ClaimOwnership();
            }
            if (!player.GetInventory().AddItem(Set.Prefab(Tier), 1))
            {
                player.Message(MessageHud.MessageType.Center, "Your bag is full.");
                return false;
            }
            // Destroyed through ZNetScene, which also removes the networked object on the other
            // clients.
            ZNetScene.instance.Destroy(gameObject);
            player.Message(MessageHud.MessageType.Center, "You pick up the trap.");
            return true;
        }

        /// <summary>
        /// Using an item on the trap has no effect.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private static Sprite Icon()
        {
            Color wood = new Color(0.55f, 0.38f, 0.2f);
            Color woodDark = new Color(0.3f, 0.2f, 0.1f);
            Color flint = new Color(0.55f, 0.58f, 0.62f);
            Color flintDark = new Color(0.28f, 0.3f, 0.34f);
            // The icon is drawn once and cached; Init tints it per tier.
            if (_icon != null)
            {
                return _icon;
            }
            // The callback returns one colour per pixel on a grid centred at 32,32, squashing the
            // vertical offset by 1.6 so circles become wide ovals. Inside 13 there is a striped
            // wood base. Around 22, within 3.5 either way, there is a ring of jaws. A dark wood
            // bar fills whatever is still transparent along the middle row.
            return _icon = Items.MakeIcon("Evremex_TrapIcon", (Vector2 p) =>
            {
                Color c = Color.clear;
                Vector2 center = new Vector2(32f, 32f);
                Vector2 off = p - center;
                // A wide oval: the jaws are the main thing, the base a flattened ellipse at the foot.
                off.y *= 1.6f;
                float d = off.magnitude;
                if (d < 13f)
                {
                    c = Color.Lerp(woodDark, wood, 0.5f + 0.5f * Mathf.Sin(p.x * 0.7f) * 0.5f);
                }
                if (Mathf.Abs(d - 22f) < 3.5f)
                {
                    float ang = Mathf.Atan2(off.y, off.x);
                    // |sin(9·angle)| peaks 18 times around the ring, giving 18 teeth.
                    float teeth = Mathf.Abs(Mathf.Sin(ang * 9f));
                    c = Color.Lerp(flintDark, flint, teeth);
                    // On the outer edge of the ring, low points between teeth are cut away, which
                    // leaves notches between the points.
                    if (d - 22f > 2f && teeth < 0.3f)
                    {
                        c = Color.clear;
                    }
                }
                if (Mathf.Abs(p.y - 32f) < 2f && Mathf.Abs(p.x - 32f) < 27f && d >= 13f && c.a == 0f)
                {
                    c = woodDark;
                }
                return c;
            });
        }
    }
}
