/*
 * Lets the local player saddle and ride tamed animals. A saddle is stored as a tier number in the
 * animal's ZDO; each mount polls that number and builds or removes a saddle model on the animal's
 * back bone. E presses on a saddled animal are routed to riding, renaming, saddle bags or saddle
 * removal. While riding, the static Riding field marks the one mount in use: the player's input is
 * stored by ApplyControlls, then Drive replaces the animal's AI with it. Speed, jump and camera
 * patches also consult Riding, and OnUseStop clears it. Sea mounts hand movement, seating and
 * dismounting to Sea.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Evremex;

// Tamed big animals can be saddled (tiered leather from what you caught them with) and ridden. The saddle shows on the animal, you sit on it, WASD drives it, E gets off. Everything is local: ZDOs carry over whoever owns the animal, so whoever sits on it must own it.
[HarmonyPatch]
internal class Mount : MonoBehaviour, IDoodadController
{
    // Lox pose: arms forward on its neck
    internal const string DefaultPose = "attach_lox";
    /// <summary>
    /// Multiplier shared by two places: the saddle model's half width (together with a further 0.4)
    /// and the pace a ridden deer is lifted to relative to a boar.
    /// </summary>
    private const float SaddleSize = 1.1f;
    /// <summary>
    /// Used twice: the press length in seconds after which UpdatePress treats E as held, and the
    /// vertical smoothing time of the camera post.
    /// </summary>
    private const float HoldTime = 0.45f;

    /// <summary>
    /// The mount the local player sits on, or null. Ride refuses to start while it is set,
    /// OnUseStop clears it, and every patch below compares against it to act only on the ridden
    /// animal.
    /// </summary>
    internal static Mount Riding;
    /// <summary>
    /// Attack state from the previous SetControls call, so Controls saddles once per click rather
    /// than every frame the button is down.
    /// </summary>
    private static bool _wasAttack;
    /// <summary>
    /// Set after a saddle is placed; while attack stays pressed it is swallowed, so the still-held
    /// button does not reach the player once the saddle has left the inventory.
    /// </summary>
    private static bool _muteAttack;

    /// <summary>
    /// Cached in Awake; many methods dereference _c and _nv without further checks.
    /// </summary>
    private Character _c;
    private ZNetView _nv;
    /// <summary>
    /// Created on the first Ride and kept afterwards; the player is attached to it, and PlaceSeat
    /// moves it onto the animal's back bone.
    /// </summary>
    private Transform _seat;
    /// <summary>
    /// Latest move input, look direction and run flag written by ApplyControlls and read by Drive
    /// and the speed patch.
    /// </summary>
    private Vector3 _move;
    private Vector3 _look;
    private bool _run;
    /// <summary>
    /// Auto-run is a toggle: _autoPrev remembers last frame's auto-run button so only its rising
    /// edge flips _autoRun.
    /// </summary>
    private bool _autoRun;
    private bool _autoPrev;
    // Sea mounts only: current speed; negative means backwards
    private float _seaSpeed;
    /// <summary>
    /// Travel direction. On land it keeps the last non-zero wish direction, so the animal keeps its
    /// course while slowing; at sea it is turned by sideways input.
    /// </summary>
    private Vector3 _heading;
    /// <summary>
    /// On land a 0..1 ramp toward full speed; at sea the sea speed divided by the top speed, so
    /// -1..1.
    /// </summary>
    private float _speed;

    /// <summary>
    /// The saddle model, the tier it was built for (a different tier forces a rebuild) and the next
    /// time Update may check again.
    /// </summary>
    private GameObject _look3d;
    private int _lookTier;
    private float _nextLook;
    /// <summary>
    /// Copy of Plugin.FitVersion; when the plugin bumps its counter, Update discards the model and
    /// re-places the seat so new fit values take effect.
    /// </summary>
    private int _fitVersion;
    /// <summary>
    /// Saddle pose in the animal root's space, kept before OnBack re-parents the model to the back
    /// bone.
    /// </summary>
    private Vector3 _saddleLocalPos;
    private Quaternion _saddleLocalRot = Quaternion.identity;
    private Vector3 _seatLocalPos;
    private Vector3 _avgPos;
    private Quaternion _avgRot = Quaternion.identity;
    private bool _avgSet;
    /// <summary>
    /// Throttle and previous ground state for the "left the ground" debug line in Drive.
    /// </summary>
    private float _nextHopLog;
    private bool _wasOnGround = true;

    internal Transform Seat => _seat;

    /// <summary>
    /// True only for the animal the local player rides; other players' mounts are not tracked here.
    /// </summary>
    internal static bool IsRidden(Character c) => Riding != null && Riding._c == c;

    // the animal the local player is riding, if any
    internal static Character RiddenCharacter() => Riding != null ? Riding._c : null;

    /// <summary>
    /// Delegates to Set, which holds the five registered saddle items by tier.
    /// </summary>
    internal static bool IsSaddle(ItemDrop.ItemData item) => Set.Is(item);

    internal static readonly ToolSet Set = new();

    // Which tier an animal is wearing: 0 none, 1 deer hide ... 5 carapace, carried as an int
    internal static readonly int SaddleKey = "Evremex_saddle".GetStableHashCode();

    // player ID of the rider, zero when free
    internal static readonly int RiderKey = "Evremex_rider".GetStableHashCode();

    /// <summary>
    /// Reflection handles to private game fields; Drive reads the AI's character through AIChar to
    /// decide whether an AI belongs to the ridden animal.
    /// </summary>
    private static readonly FieldInfo AIField = AccessTools.Field(typeof(Character), "m_baseAI");
    private static readonly FieldInfo AIChar = AccessTools.Field(typeof(BaseAI), "m_character");

    // The saddle sits on the animal's back bone. The rider leans and spreads the thighs per animal,
    // using the spine and thigh bones of the local player's humanoid rig, grabbed once while you ride.
    private Transform _trunk;
    /// <summary>
    /// Rider bones found by LeanRider. The *Set fields remember the local rotation last written to
    /// each bone, so Fresh can tell whether the animation has overwritten it since.
    /// </summary>
    private Transform _leanBone, _legLeft, _legRight;
    private Player _leanOwner;
    private Quaternion _leanSet;
    private Quaternion _leftSet, _rightSet;

    /// <summary>
    /// Indexed by saddle tier; entry 0 is empty because tier 0 means no saddle.
    /// </summary>
    private static readonly string[] Leather = { "", "deer hide", "troll hide", "wolf hide", "lox hide and linen", "carapace plates and red jute" };

    /// <summary>
    /// Cache of readable mesh copies keyed by the source mesh. A failed copy is stored as null,
    /// which the cache check in ReadableCopy treats as a miss.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> Copies = new Dictionary<Mesh, Mesh>();

    /// <summary>
    /// Camera state shared across frames: log throttle, smoothed post position and velocity, and
    /// current roll. The *Set flags make the next ride snap instead of easing in.
    /// </summary>
    private static float _camLog;
    private static readonly FieldInfo CamDistance = AccessTools.Field(typeof(GameCamera), "m_distance");
    private static bool _camSet;
    private static bool _camWorldSet;
    private static Vector3 _camLocal;
    private static Vector3 _camWorld;
    private static Vector3 _camVel;
    private static float _camY;
    private static float _camRoll;

    private static readonly FieldInfo SemanChar = AccessTools.Field(typeof(SEMan), "m_character");
    /// <summary>
    /// The game's static animator hash for the on-ground parameter, read with GetValue(null) and
    /// cast to int in KeepLegsGoing.
    /// </summary>
    private static readonly FieldInfo OnGroundHash = AccessTools.Field(typeof(Character), "s_onGround");
    private static readonly FieldInfo ZAnimField = AccessTools.Field(typeof(Character), "m_zanim");
    /// <summary>
    /// _raLog throttles the random-idle log. The deer multipliers start at -1 for "not computed";
    /// DeerEdge fills them once from the first deer it sees and reuses them for every deer.
    /// </summary>
    private static float _raLog;
    private static float _deerRun = -1f;
    private static float _deerWalk = -1f;

    /// <summary>
    /// A pending E press on an animal, whether it was an alt press, and when it started;
    /// UpdatePress resolves it into a short or held action.
    /// </summary>
    private static Character _pressOn;
    private static bool _pressAlt;
    private static float _pressAt;
    private static readonly MethodInfo TameInteract = AccessTools.Method(typeof(Tameable), "Interact");

    /// <summary>
    /// Previous-frame button states for edge detection in RideKeys.
    /// </summary>
    private static bool _wasCrouch;
    private static bool _wasAttack2;
    private static bool _wasAttack1;

    /// <summary>
    /// Jump heights for named kinds; JumpScale takes their square root. Other kinds get a value
    /// derived from body height.
    /// </summary>
    private static readonly Dictionary<string, float> JumpHeight = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Moose", 3f },
        { "Asksvin", 3f },
        { "Wolf", 2f },
    };

    /// <summary>
    /// Forward speed forced during the lunge after a hop, for the listed kinds only.
    /// </summary>
    private static readonly Dictionary<string, float> Lunge = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Asksvin", 9f },
    };

    /// <summary>
    /// Which character is lunging, at what speed and until when; KeepLunging reads these and clears
    /// _lunging when the lunge ends.
    /// </summary>
    private Character _lunging;
    private float _lungeSpeed;
    private float _lungeUntil;

    /// <summary>
    /// Registers five saddle items, tiers 1 to 5, each built from a club/torch source prefab with
    /// its tier's recipe and tinted icon.
    /// </summary>
    internal static void Init()
    {
        for (int i = 1; i <= 5; i++)
        {
            // Copies the loop variable so each Setup lambda captures its own tier. The lambdas run
            // later, when the loop variable would read 6.
            int tier = i;
            Set.ByTier[i] = Items.Add(new CustomItem
            {
                PrefabName = i == 1 ? "Evremex_Saddle" : "Evremex_Saddle" + i,
                Sources = new[] { "Club", "Torch" },
                Recipe = Recipes.Saddle[i],
                Setup = (prefab, source) =>
                {
                    // Turns the source weapon into a harmless two-handed item: no damage, force,
                    // block or durability, quality 1, a stack of one. Equipping it still puts it
                    // in the hands, where Controls intercepts the attack.
                    ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_name = Tiers.Line[tier] + " Saddle";
                    shared.m_description = "A saddle of " + Leather[tier] + ". Fits tamed " + Lasso.Catches(tier) + " big enough to carry you: look at the animal and press the saddle's hotbar key. Then E rides it. Alt + E takes the saddle off (on a controller: Shift + hold E).";
                    shared.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[tier], "Evremex_SaddleIcon" + tier) };
                    shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                    shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                    shared.m_damages = default;
                    shared.m_damagesPerLevel = default;
                    shared.m_attackForce = 0f;
                    shared.m_blockPower = 0f;
                    shared.m_useDurability = false;
                    shared.m_maxQuality = 1;
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 4f;
                    shared.m_teleportable = true;
                    // The source weapon's own renderers are hidden; the visible model comes from
                    // the SaddleItemLook child added below.
                    foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.enabled = false;
                    }
                    foreach (MeleeWeaponTrail trail in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
                    {
                        Object.DestroyImmediate(trail);
                    }
                    // The look object goes under the prefab's "attach" child when one exists,
                    // otherwise under the root.
                    Transform attach = prefab.transform.Find("attach");
                    GameObject look = new GameObject("Evremex_SaddleItem");
                    look.transform.SetParent(attach != null ? attach : prefab.transform, false);
                    look.AddComponent<SaddleItemLook>().Tier = tier;
                }
            });
        }
    }

    private void Awake()
    {
        _c = GetComponent<Character>();
        _nv = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Runs after animation each frame. A ridden sea mount hands its seat to Sea. A ridden land
    /// mount forces the seat, which is parented to an animated bone, back to the root's rotation so
    /// the rider stays level, then applies the rider lean.
    /// </summary>
    private void LateUpdate()
    {
        if (Riding == this && _seat != null && Sea.IsSeaMount(_c))
        {
            Sea.Ridden(_c, _seat);
            return;
        }
        bool ridden = Riding == this && _seat != null;
        if (_look3d == null && !ridden)
        {
            _avgSet = false;
            return;
        }
        if (ridden && !Sea.IsSeaMount(_c))
        {
            _seat.rotation = transform.rotation;
            LeanRider();
        }
    }

    /// <summary>
    /// Bends the local player's spine and thighs per animal kind. Angles come from SeatHeights
    /// fields 3 (lean), 5 (thighs) and 6 (spread), clamped. When all three are below 0.01 degrees
    /// nothing is touched.
    /// </summary>
    private void LeanRider()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Exporter.Busy) return;
        // For an entry "Lox:2.1:0.3:20", field 3 gives a lean of 20 degrees; fields 0, 1 and 2 are
        // kind, height and ahead.
        float lean = SeatNumber(3, -30f, 60f);
        float thighs = SeatNumber(5, -45f, 60f);
        float spread = SeatNumber(6, -10f, 50f);
        if (Mathf.Abs(lean) < 0.01f && Mathf.Abs(thighs) < 0.01f && Mathf.Abs(spread) < 0.01f) return;
        // Bones are searched once per player: the first bone named "Spine" and the first two whose
        // names end in "UpLeg". While no spine is found, the search repeats on every call and
        // nothing is bent.
        if (_leanOwner != player || _leanBone == null)
        {
            _leanOwner = player;
            _leanBone = _legLeft = _legRight = null;
            Transform left = null;
            Transform right = null;
            foreach (Transform bone in player.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == "Spine" && _leanBone == null)
                {
                    _leanBone = bone;
                }
                else if (bone.name.EndsWith("UpLeg", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (left == null) left = bone;
                    else if (right == null) right = bone;
                }
            }
            // The thigh with the larger x in the player's local space is the right one. If the
            // first one found is at x 0.1 and the second at -0.1, they are swapped.
            if (left != null && right != null && player.transform.InverseTransformPoint(left.position).x > player.transform.InverseTransformPoint(right.position).x)
            {
                Transform swap = left;
                left = right;
                right = swap;
            }
            _legLeft = left;
            _legRight = right;
            Plugin.Debug("[ride] rider bones: spine " + (_leanBone != null) + ", thighs " + (left != null ? left.name : "-") + " / " + (right != null ? right.name : "-"));
            if (_leanBone == null) return;
        }
        Vector3 side = player.transform.right;
        Vector3 ahead = player.transform.forward;
        // A bone is bent only when Fresh says the animation has reset it since the last write.
        // Without this check, a frame with no new animation pose would stack the lean again.
        if (Mathf.Abs(lean) >= 0.01f && Fresh(_leanBone, _leanSet))
        {
            _leanBone.rotation = Quaternion.AngleAxis(lean, side) * _leanBone.rotation;
            _leanSet = _leanBone.localRotation;
        }
        if (Mathf.Abs(thighs) < 0.01f && Mathf.Abs(spread) < 0.01f) return;
        // Both thighs are raised around the player's right axis; the spread uses opposite angles
        // around the forward axis so the legs open symmetrically.
        Quaternion raise = Quaternion.AngleAxis(-thighs, side);
        if (_legLeft != null && Fresh(_legLeft, _leftSet))
        {
            _legLeft.rotation = raise * Quaternion.AngleAxis(-spread, ahead) * _legLeft.rotation;
            _leftSet = _legLeft.localRotation;
        }
        if (_legRight != null && Fresh(_legRight, _rightSet))
        {
            _legRight.rotation = raise * Quaternion.AngleAxis(spread, ahead) * _legRight.rotation;
            _rightSet = _legRight.localRotation;
        }
    }

    /// <summary>
    /// True when the bone's local rotation differs by more than 0.01 degrees from the one this code
    /// last wrote, meaning something else has set it since.
    /// </summary>
    private static bool Fresh(Transform bone, Quaternion lastSet)
    {
        return Quaternion.Angle(bone.localRotation, lastSet) > 0.01f;
    }

    /// <summary>
    /// Seat field clamped to [min, max]; a missing or unparsable field gives 0, which LeanRider
    /// treats as "no change".
    /// </summary>
    private float SeatNumber(int index, float min, float max)
    {
        if (!SeatValue(index, out float value)) return 0f;
        return Mathf.Clamp(value, min, max);
    }

    /// <summary>
    /// SeatHeights field 4 names an attach animation. It is used only when it starts with
    /// "attach_"; otherwise, and always at sea, the default lox pose is used.
    /// </summary>
    internal string Pose()
    {
        if (Sea.IsSeaMount(_c)) return DefaultPose;
        string pose = SeatText(4);
        return pose.StartsWith("attach_") ? pose : DefaultPose;
    }

    /// <summary>
    /// SeatHeights is a comma-separated list of colon-separated entries keyed by Kind. The first
    /// entry for this kind with enough fields wins; the result is "" when there is none.
    /// </summary>
    private string SeatText(int index)
    {
        string kind = Kind(_c.gameObject);
        foreach (string entry in (Plugin.SeatHeights.Value ?? "").Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length > index && string.Equals(parts[0].Trim(), kind, System.StringComparison.OrdinalIgnoreCase))
                return parts[index].Trim();
        }
        return "";
    }

    /// <summary>
    /// Finds the bone the saddle and seat ride on: the first child named "Spine1", otherwise
    /// SpineNear's pick. A successful result is cached; a null result is searched again on the next
    /// call.
    /// </summary>
    private Transform Back()
    {
        if (_trunk != null) return _trunk;
        foreach (Transform bone in GetComponentsInChildren<Transform>(true))
        {
            if (bone.name == "Spine1")
            {
                _trunk = bone;
                break;
            }
        }
        if (_trunk == null) _trunk = SpineNear(Vector3.zero);
        if (_trunk != null) Plugin.Debug("[ride] " + _c.name + ": saddle rides on bone " + _trunk.name);
        return _trunk;
    }

    // The bone's pose relative to the animal root as the prefab has it, so the saddle doesn't follow the current animation frame
    private Matrix4x4 BackRest(Transform bone)
    {
        // Path of bones from the given bone up to, but not including, the animal root.
        List<Transform> chain = new List<Transform>();
        for (Transform t = bone; t != null && t != transform; t = t.parent)
        {
            chain.Add(t);
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        Transform match = prefab != null ? prefab.transform : null;
        // Walks the same names down the prefab from its root, so the bone's prefab counterpart is
        // found even though scene instances differ.
        for (int i = chain.Count - 1; i >= 0 && match != null; i--)
        {
            match = match.Find(chain[i].name);
        }
        Matrix4x4 rest = Matrix4x4.identity;
        if (match != null)
        {
            // Multiplies each ancestor's local transform in front, from the bone upward, giving
            // the bone's rest transform relative to the prefab root.
            for (Transform t = match; t != null && t != prefab.transform; t = t.parent)
            {
                rest = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * rest;
            }
            return rest;
        }
        // Without a prefab match, the bone's current pose relative to the root is used instead,
        // which includes the present animation frame.
        return transform.worldToLocalMatrix * bone.localToWorldMatrix;
    }

    /// <summary>
    /// Places t so that, with the bone at rest, it sits at pos and rot in the animal root's space;
    /// after that it follows the bone as it animates. Without a bone, t goes directly under the
    /// root.
    /// </summary>
    private void OnBack(Transform t, Vector3 pos, Quaternion rot, float scale)
    {
        Transform bone = Back();
        if (bone == null)
        {
            t.SetParent(transform, false);
            t.localPosition = pos;
            t.localRotation = rot;
            t.localScale = Vector3.one * scale;
            return;
        }
        Matrix4x4 rest = BackRest(bone);
        Matrix4x4 inverse = rest.inverse;
        // Scale is divided by the bone's rest scale so the world size stays as asked: with a bone
        // rest scale of 0.01 and a scale of 1, the local scale becomes 100. The 0.0001 floor keeps
        // the division finite.
        float boneScale = Mathf.Max(0.0001f, BackRest(bone).lossyScale.x);
        t.SetParent(bone, false);
        t.localPosition = inverse.MultiplyPoint3x4(pos);
        t.localRotation = inverse.rotation * rot;
        t.localScale = Vector3.one * (scale / boneScale);
    }

    /// <summary>
    /// True when SaddleFit has an entry whose key equals the plain prefab name. Fit itself looks
    /// for the "-Leather" key instead.
    /// </summary>
    private bool HasFit()
    {
        string prefab = Utils.GetPrefabName(_c.gameObject);
        foreach (string entry in (Plugin.SaddleFit.Value ?? "").Split(','))
        {
            if (string.Equals(entry.Split(':')[0].Trim(), prefab, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks at most twice a second whether the saddle model should exist, and builds, rebuilds or
    /// removes it to match.
    /// </summary>
    private void Update()
    {
        if (Time.time < _nextLook) return;
        _nextLook = Time.time + 0.5f;
        // Fit settings changed: the model is dropped so it is rebuilt below, and a land seat in
        // use is moved to the new seat position.
        if (_fitVersion != Plugin.FitVersion)
        {
            _fitVersion = Plugin.FitVersion;
            if (_look3d != null)
            {
                Destroy(_look3d);
                _look3d = null;
            }
            if (_seat != null && !Sea.IsSeaMount(_c)) PlaceSeat();
        }
        // A model is shown only while the plugin is on, the network view is valid, the ZDO holds a
        // tier above 0 and the animal is not a sea mount.
        bool show = Plugin.Enabled.Value && _c != null && _nv != null && _nv.IsValid() && Saddled(_c) && !Sea.IsSeaMount(_c);
        if (show && _look3d != null && _lookTier != SaddleTier(_c))
        {
            Destroy(_look3d);
            _look3d = null;
        }
        if (show && _look3d == null)
        {
            _lookTier = SaddleTier(_c);
            _look3d = MakeSaddle();
            // Returns right after building, so the next check comes half a second later.
            return;
        }
        if (!show && _look3d != null)
        {
            Destroy(_look3d);
            _look3d = null;
        }
    }

    private void OnDestroy()
    {
        if (_look3d != null) Destroy(_look3d);
    }

    /// <summary>
    /// Builds the saddle model as a child of the animal: a generated leather mesh sized to the body
    /// and the SaddleFit entry, set onto the seat point, tilted, and then re-parented to the back
    /// bone. Returns null when ObjectDB is missing or no renderer results.
    /// </summary>
    private GameObject MakeSaddle()
    {
        if (ObjectDB.instance == null) return null;
        GameObject holder = new GameObject("Evremex_SaddleLook");
        holder.transform.SetParent(transform, false);
        string source = null;
        Collider body = _c.GetComponent<Collider>();
        if (body == null) body = _c.GetComponentInChildren<Collider>();
        // The body width is halved, converted into root-local units by dividing by the root's
        // scale, then scaled by SaddleSize and 0.4. A capsule of radius 0.5 on a unit-scale animal
        // gives 0.5 × 1.0 × 1.1 × 0.4 = 0.22 before the fit width factor.
        float halfWidth = 0.5f * BodyWidth(body) / Mathf.Max(0.01f, transform.lossyScale.x) * SaddleSize * 0.4f;
        float[] fit = Fit();
        halfWidth *= Mathf.Clamp(fit[8], 0.2f, 3f);
        GameObject model = new GameObject("model");
        model.transform.SetParent(holder.transform, false);
        // Fit values 9 and 10 are passed on as the two shape parameters of the generated mesh.
        model.AddComponent<MeshFilter>().sharedMesh = SaddleMesh.Build(halfWidth, fit[9], fit[10]);
        model.AddComponent<MeshRenderer>().sharedMaterial = SaddleMesh.Material(SaddleTier(_c));
        source = "leather (back half width " + halfWidth.ToString("0.00") + ")";
        foreach (string prefabName in new string[0])
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Tameable tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
            if (tameable == null || tameable.m_saddle == null) continue;
            Transform saddle = tameable.m_saddle.transform;
            GameObject temp = new GameObject("Evremex_SaddleTmp");
            temp.SetActive(false);
            GameObject copy = Instantiate(saddle.gameObject, temp.transform, false);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                DestroyImmediate(behaviour);
            }
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                DestroyImmediate(rigidbody);
            }
            copy.transform.SetParent(holder.transform, false);
            Destroy(temp);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * saddle.rotation;
            copy.transform.localScale = saddle.lossyScale;
            foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.SetActive(true);
            }
            foreach (SkinnedMeshRenderer skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned.sharedMesh == null)
                {
                    DestroyImmediate(skinned);
                }
                else
                {
                    GameObject owner = skinned.gameObject;
                    Mesh mesh = skinned.sharedMesh;
                    Material[] materials = skinned.sharedMaterials;
                    DestroyImmediate(skinned);
                    owner.AddComponent<MeshFilter>().sharedMesh = mesh;
                    owner.AddComponent<MeshRenderer>().sharedMaterials = materials;
                }
            }
            if (copy.GetComponentsInChildren<Renderer>(true).Length == 0)
            {
                DestroyImmediate(copy);
            }
            else
            {
                source = prefabName + " " + saddle.name;
                break;
            }
        }
        if (source == null)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab("SaddleAsksvin");
            if (item == null) item = ObjectDB.instance.GetItemPrefab("SaddleLox");
            if (item == null)
            {
                Destroy(holder);
                return null;
            }
            foreach (Transform child in item.transform)
            {
                if (child.GetComponentInChildren<MeshRenderer>(true) != null || child.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    GameObject part = Instantiate(child.gameObject, holder.transform, false);
                    part.SetActive(true);
                }
            }
            source = item.name;
        }
        // Colliders, scripts and rigidbodies are removed so the model is only visual; Destroy
        // takes effect at the end of the frame.
        foreach (Collider collider in holder.GetComponentsInChildren<Collider>(true))
        {
            Destroy(collider);
        }
        foreach (MonoBehaviour behaviour in holder.GetComponentsInChildren<MonoBehaviour>(true))
        {
            Destroy(behaviour);
        }
        foreach (Rigidbody rigidbody in holder.GetComponentsInChildren<Rigidbody>(true))
        {
            Destroy(rigidbody);
        }
        Renderer[] renderers = holder.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            renderer.enabled = true;
        }
        // A holder with nothing to draw is discarded, and Update tries again on a later check.
        if (renderers.Length == 0)
        {
            Destroy(holder);
            return null;
        }
        Transform look = holder.transform;
        look.localPosition = Vector3.zero;
        look.localScale = Vector3.one;
        float scale = Mathf.Clamp(fit[0], 0.05f, 5f);
        look.localScale = Vector3.one * scale;
        // Bounds are measured in the animal root's space after scaling, with the holder still at
        // the root's origin.
        Bounds bounds = LocalBounds(holder);
        Vector3 seat = new Vector3(0f, SeatHeight(), SeatAhead());
        // Centres the model over the seat in x and z, and lifts it so its top sits 0.05 above the
        // seat height; the side, up and ahead fit offsets are then added. With a seat height of
        // 1.5 and a bounds top of 0.2, the shift is 1.35 and the top ends at 1.55.
        Vector3 shift = new Vector3(seat.x - bounds.center.x, seat.y - bounds.max.y + 0.05f, seat.z - bounds.center.z) + new Vector3(fit[7], fit[1], fit[2]);
        look.localPosition += shift;
        Vector3 pivot = bounds.center + shift;
        // Yaw from fit 5, pitch from fit 3 and roll from fit 6. The rotation is applied around the
        // shifted bounds centre, so tilting does not slide the saddle off the seat.
        Quaternion tilt = Quaternion.AngleAxis(fit[5], Vector3.up) * Quaternion.AngleAxis(-fit[3], Vector3.right) * Quaternion.AngleAxis(-fit[6], Vector3.forward);
        look.localRotation = tilt * look.localRotation;
        look.localPosition = pivot + tilt * (look.localPosition - pivot);
        _saddleLocalPos = holder.transform.localPosition;
        _saddleLocalRot = holder.transform.localRotation;
        OnBack(look, _saddleLocalPos, _saddleLocalRot, scale);
        Plugin.Debug("[ride] saddle shown on " + _c.name + " from " + source + ", scale " + scale.ToString("0.00"));
        return holder;
    }

    /// <summary>
    /// Normalises a prefab name to the kind used for seat entries and jump and lunge tables:
    /// "_spiritcaller" is stripped, then "_sleeping", and "Deer_White" becomes "Deer". For example,
    /// "Lox_sleeping" gives "Lox".
    /// </summary>
    internal static string Kind(GameObject go)
    {
        string name = Utils.GetPrefabName(go);
        if (name.EndsWith("_spiritcaller", System.StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - "_spiritcaller".Length);
        if (name.EndsWith("_sleeping", System.StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - "_sleeping".Length);
        if (string.Equals(name, "Deer_White", System.StringComparison.OrdinalIgnoreCase))
            name = "Deer";
        return name;
    }

    /// <summary>
    /// Key searched in SaddleFit, for example "Lox-Leather".
    /// </summary>
    internal static string FitKey(Character c)
    {
        return Kind(c.gameObject) + "-Leather";
    }

    // scale, up, ahead, pitch, (Asksvin flag), yaw, roll, side, width, and two shape values for the saddle model
    private float[] Fit()
    {
        string prefab = Utils.GetPrefabName(_c.gameObject);
        float asksvin = string.Equals(prefab, "Asksvin", System.StringComparison.OrdinalIgnoreCase) ? 1f : 0f;
        // Defaults: scale 1, no offsets or angles, width factor 1, shape values 0.8 and 0. The
        // Asksvin flag is set from the prefab name.
        float[] fit = { 1f, 0f, 0f, 0f, asksvin, 0f, 0f, 0f, 1f, 0.8f, 0f };
        string key = FitKey(_c);
        foreach (string entry in (Plugin.SaddleFit.Value ?? "").Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length < 2 || !string.Equals(parts[0].Trim(), key, System.StringComparison.OrdinalIgnoreCase)) continue;
            // Fields 1 to 11 fill indices 0 to 10. A field that does not parse keeps its earlier
            // value, and later matching entries override earlier ones.
            for (int i = 1; i < parts.Length && i <= 11; i++)
            {
                if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    fit[i - 1] = value;
            }
            // A scale of 0.01 or less would collapse the model, so it falls back to 1.
            if (fit[0] <= 0.01f) fit[0] = 1f;
        }
        return fit;
    }

    /// <summary>
    /// Box around every enabled mesh in the holder, in the animal root's space. Each mesh's eight
    /// bounding-box corners are transformed, so rotated parts are covered. With no mesh, the
    /// default zero box at the origin is returned.
    /// </summary>
    private Bounds LocalBounds(GameObject holder)
    {
        bool any = false;
        Bounds bounds = default;
        foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
        {
            Renderer renderer = filter.GetComponent<Renderer>();
            if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
            Bounds mesh = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // The bits of the corner index choose the sign per axis: corner 5 (binary 101)
                // gives (+x, -y, +z).
                Vector3 point = mesh.center + Vector3.Scale(mesh.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 local = transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!any)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }
        return bounds;
    }

    /// <summary>
    /// Removes the front part of a model along the animal's z axis. The limit is centre + extents ×
    /// keep: with a centre of 0, extents of 0.5 and keep 0.4, everything beyond z 0.2 goes. A keep
    /// of 0.999 or more changes nothing.
    /// </summary>
    private void CutFront(GameObject holder, float keep)
    {
        if (keep >= 0.999f) return;
        Bounds bounds = LocalBounds(holder);
        float limit = bounds.center.z + bounds.extents.z * Mathf.Clamp01(keep);
        int trimmed = 0;
        int hidden = 0;
        foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
        {
            Renderer renderer = filter.GetComponent<Renderer>();
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || renderer == null) continue;
            // Locked meshes are copied first; the triangle filter needs vertex positions from the
            // CPU.
            if (!mesh.isReadable) mesh = ReadableCopy(mesh);
            if (mesh != null && mesh.isReadable)
            {
                Vector3[] vertices = mesh.vertices;
                bool[] cut = new bool[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    cut[i] = transform.InverseTransformPoint(filter.transform.TransformPoint(vertices[i])).z > limit;
                }
                // The trimmed mesh is a new instance, so the shared source mesh used by other
                // objects is left intact.
                Mesh result = Instantiate(mesh);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] triangles = mesh.GetTriangles(sub);
                    List<int> kept = new List<int>(triangles.Length);
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        // A triangle is kept only when none of its three vertices lies beyond the
                        // limit.
                        if (!cut[triangles[t]] && !cut[triangles[t + 1]] && !cut[triangles[t + 2]])
                        {
                            kept.Add(triangles[t]);
                            kept.Add(triangles[t + 1]);
                            kept.Add(triangles[t + 2]);
                        }
                    }
                    result.SetTriangles(kept, sub);
                }
                result.RecalculateBounds();
                filter.sharedMesh = result;
                trimmed++;
            }
            else if (transform.InverseTransformPoint(renderer.bounds.center).z > limit)
            {
                renderer.enabled = false;
                hidden++;
            }
        }
        Plugin.Debug("[ride] saddle front cut at " + keep.ToString("0.00") + ": " + trimmed + " meshes trimmed, " + hidden + " parts hidden");
    }

    // Game meshes are often not readable from scripts; this copies one through its GPU buffers
    private static Mesh ReadableCopy(Mesh m)
    {
        // Reuses an earlier copy; a cached null falls through and the copy is attempted again.
        if (Copies.TryGetValue(m, out Mesh copy) && copy != null) return copy;
        try
        {
            copy = new Mesh();
            copy.name = m.name + " (Evremex)";
            // 32-bit indices, so the copy can hold any vertex count the source has.
            copy.indexFormat = IndexFormat.UInt32;
            int vertexCount = m.vertexCount;
            copy.SetVertexBufferParams(vertexCount, m.GetVertexAttributes());
            for (int stream = 0; stream < m.vertexBufferCount; stream++)
            {
                using (GraphicsBuffer buffer = m.GetVertexBuffer(stream))
                {
                    if (buffer == null) continue;
                    // Each vertex stream is copied as raw bytes, count × stride, keeping the
                    // source's attribute layout set just above.
                    byte[] data = new byte[buffer.count * buffer.stride];
                    buffer.GetData(data);
                    // Index checks are skipped here because the index data arrives afterwards.
                    copy.SetVertexBufferData(data, 0, 0, data.Length, stream, MeshUpdateFlags.DontValidateIndices);
                }
            }
            int[] indices;
            using (GraphicsBuffer indexBuffer = m.GetIndexBuffer())
            {
                // 16-bit index buffers are read as ushort and widened into the int array.
                bool shortIndices = m.indexFormat == IndexFormat.UInt16;
                int count = indexBuffer.count;
                indices = new int[count];
                if (shortIndices)
                {
                    ushort[] shorts = new ushort[count];
                    indexBuffer.GetData(shorts);
                    for (int i = 0; i < count; i++)
                    {
                        indices[i] = shorts[i];
                    }
                }
                else
                {
                    indexBuffer.GetData(indices);
                }
            }
            copy.subMeshCount = m.subMeshCount;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                SubMeshDescriptor descriptor = m.GetSubMesh(sub);
                int[] triangles = new int[descriptor.indexCount];
                for (int i = 0; i < descriptor.indexCount; i++)
                {
                    // The base vertex is added so the triangle lists hold absolute vertex indices.
                    // Bounds are left to the single RecalculateBounds below.
                    triangles[i] = indices[descriptor.indexStart + i] + descriptor.baseVertex;
                }
                copy.SetTriangles(triangles, sub, false);
            }
            copy.RecalculateBounds();
            Copies[m] = copy;
            Plugin.Debug("[ride] copied the locked mesh " + m.name + " (" + vertexCount + " vertices, " + m.subMeshCount + " parts)");
            return copy;
        }
        catch (System.Exception x)
        {
            Plugin.Log.LogWarning("Couldn't copy the saddle model " + m.name + ": " + x.Message);
            // Failure is logged and cached as null; callers get null and fall back to their
            // alternative.
            Copies[m] = null;
            return null;
        }
    }

    /// <summary>
    /// Runs after the game's camera update while riding a land mount. It moves the camera to the
    /// smoothed post above the seat, at the game's zoom distance along its current view direction,
    /// and adds a limited, smoothed roll.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    [HarmonyPostfix]
    private static void FloatingCamera(GameCamera __instance)
    {
        Mount mount = Riding;
        Player player = Player.m_localPlayer;
        // Not riding: the cached post is dropped so the next ride starts the camera at its target
        // instead of sweeping in from far away.
        if (mount == null || player == null || !Plugin.Enabled.Value || mount._c == null || Sea.IsSeaMount(mount._c) || !player.IsAttached())
        {
            _camSet = false;
            _camWorldSet = false;
            return;
        }
        Vector3 post = Post(mount);
        Transform cam = __instance.transform;
        Vector3 back = -cam.forward;
        // The game's zoom distance, with a floor of 0.5. A sphere cast from the post pulls the
        // camera in to 0.1 short of anything in the camera-blocking mask, but no closer than 0.3.
        float distance = CamDistance != null ? (float)CamDistance.GetValue(__instance) : 4f;
        distance = Mathf.Max(distance, 0.5f);
        if (Physics.SphereCast(post, Mathf.Max(0.05f, __instance.m_raycastWidth), back, out RaycastHit hit, distance, __instance.m_blockCameraMask, QueryTriggerInteraction.Ignore))
        {
            distance = Mathf.Max(0.3f, hit.distance - 0.1f);
        }
        cam.position = post + back * distance;
        // Looking almost straight up or down, a level rotation is ill-defined, so the game's
        // rotation is left as is.
        if (Mathf.Abs(cam.forward.y) < 0.98f)
        {
            Quaternion level = Quaternion.LookRotation(cam.forward, Vector3.up);
            // Measures how far the camera is rolled from level, scales that by CameraTilt and
            // clamps it to ±15 degrees.
            float roll = Vector3.SignedAngle(level * Vector3.up, cam.up, cam.forward);
            float target = Mathf.Clamp(roll * Plugin.CameraTilt.Value, -15f, 15f);
            // Frame-rate-independent easing: at 60 fps each frame moves 1 - e^(-2/60), about 3.3%,
            // of the way to the target.
            _camRoll = Mathf.Lerp(_camRoll, target, 1f - Mathf.Exp(-2f * Time.deltaTime));
            cam.rotation = Quaternion.AngleAxis(_camRoll, cam.forward) * level;
        }
        if (Time.time > _camLog)
        {
            _camLog = Time.time + 2f;
            Plugin.Debug("[camera] floating on " + mount._c.name + ": distance " + distance.ToString("0.0") + ", height " + (post.y - mount.transform.position.y).ToString("0.00"));
        }
    }

    // The point the camera looks from: above the seat, following sideways quickly and up and down slowly
    private static Vector3 Post(Mount m)
    {
        // Target is the root plus (seat height + 1) scaled by the root's height scale. A jump of
        // more than 5 m (squared distance 25) snaps the post instead of easing.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 target = m.transform.position + Vector3.up * ((m.SeatHeight() + 1f) * m.transform.lossyScale.y);
        if (!_camWorldSet || (_camWorld - target).sqrMagnitude > 25f)
        {
            _camWorld = target;
            _camVel = Vector3.zero;
            _camWorldSet = true;
        }
        Vector3 flatVel = new Vector3(_camVel.x, 0f, _camVel.z);
        // Horizontal motion is followed in 0.1 s and height in HoldTime (0.45 s), so a hop lifts
        // the camera gently while turns stay tight.
        Vector3 flat = Vector3.SmoothDamp(new Vector3(_camWorld.x, 0f, _camWorld.z), new Vector3(target.x, 0f, target.z), ref flatVel, 0.1f, float.PositiveInfinity, dt);
        float upVel = _camVel.y;
        float up = Mathf.SmoothDamp(_camWorld.y, target.y, ref upVel, HoldTime, float.PositiveInfinity, dt);
        _camWorld = new Vector3(flat.x, up, flat.z);
        _camVel = new Vector3(flatVel.x, upVel, flatVel.z);
        return _camWorld;
    }

    /// <summary>
    /// Sea seats sit on the root at the seat height and ahead. Land seats follow the back bone
    /// through OnBack, and their world rotation is then matched to the root.
    /// </summary>
    private void PlaceSeat()
    {
        if (_seat == null) return;
        if (Sea.IsSeaMount(_c))
        {
            _seat.SetParent(transform, false);
            _seat.localPosition = new Vector3(0f, SeatHeight(), SeatAhead());
            _seat.localRotation = Quaternion.identity;
            return;
        }
        _seatLocalPos = new Vector3(0f, SeatHeight(), SeatAhead());
        OnBack(_seat, _seatLocalPos, Quaternion.identity, 1f);
        _seat.rotation = transform.rotation;
    }

    /// <summary>
    /// Positions t at a world matrix relative to the trunk bone's bind pose taken from the skinned
    /// mesh, so it sits as if the bone were at rest. Without a bone, t is parented to the root at
    /// that world pose. Returns the bone used, or null.
    /// </summary>
    private Transform OnTrunk(Transform t, Matrix4x4 world)
    {
        Transform bone = SpineNear(Vector3.zero);
        if (bone == null)
        {
            t.SetParent(transform, true);
            t.position = world.GetColumn(3);
            t.rotation = world.rotation;
            return null;
        }
        Matrix4x4 rest = bone.localToWorldMatrix;
        try
        {
            SkinnedMeshRenderer skin = _c.GetComponentInChildren<SkinnedMeshRenderer>();
            // The bind pose is used only when the bone is among the skin's bones; otherwise the
            // bone's current world matrix remains the reference.
            int index = skin != null && skin.bones != null ? System.Array.IndexOf(skin.bones, bone) : -1;
            Matrix4x4[] bindposes = index >= 0 && skin.sharedMesh != null ? skin.sharedMesh.bindposes : null;
            if (bindposes != null && index < bindposes.Length)
            {
                rest = skin.transform.localToWorldMatrix * bindposes[index].inverse;
            }
        }
        catch (System.Exception x)
        {
            Plugin.Debug("[ride] no rest pose for " + bone.name + ": " + x.Message);
        }
        Matrix4x4 local = rest.inverse * world;
        t.SetParent(bone, false);
        t.localPosition = local.GetColumn(3);
        t.localRotation = local.rotation;
        t.localScale = local.lossyScale;
        return bone;
    }

    /// <summary>
    /// Horizontal width of a collider in world units. Capsules and spheres give a diameter times
    /// the larger horizontal scale: radius 0.4 with scale (1.2, 1, 0.9) gives 0.96. Boxes give the
    /// smaller of x and z; other colliders use their world bounds. Null or near-flat bounds give
    /// 0.6.
    /// </summary>
    internal static float BodyWidth(Collider body)
    {
        if (body == null) return 0.6f;
        Vector3 scale = body.transform.lossyScale;
        float flat = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        CapsuleCollider capsule = body as CapsuleCollider;
        if (capsule != null) return 2f * capsule.radius * flat;
        SphereCollider sphere = body as SphereCollider;
        if (sphere != null) return 2f * sphere.radius * flat;
        BoxCollider box = body as BoxCollider;
        if (box != null) return Mathf.Min(box.size.x * Mathf.Abs(scale.x), box.size.z * Mathf.Abs(scale.z));
        Vector3 size = body.bounds.size;
        // Written as a negation, so NaN sizes also fall back to 0.6.
        if (!(size.x > 0.05f) || !(size.z > 0.05f)) return 0.6f;
        return Mathf.Min(size.x, size.z);
    }

    /// <summary>
    /// Picks a central trunk bone from the animal's skinned mesh, ignoring bones whose names mark a
    /// side. The first pelvis or hip wins; otherwise the spine or back bone with the fewest parents
    /// up to the root; otherwise the skin's root bone.
    /// </summary>
    private Transform SpineNear(Vector3 at)
    {
        SkinnedMeshRenderer skin = _c.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skin == null || skin.bones == null) return null;
        Transform pelvis = null;
        Transform spine = null;
        int best = int.MaxValue;
        foreach (Transform bone in skin.bones)
        {
            if (bone == null) continue;
            string name = bone.name.ToLowerInvariant();
            if (name.EndsWith(".l") || name.EndsWith(".r") || name.EndsWith("_l") || name.EndsWith("_r") || name.Contains("left") || name.Contains("right")) continue;
            if (pelvis == null && (name.Contains("pelvis") || name.Contains("hip")))
            {
                pelvis = bone;
            }
            if (name.Contains("spine") || name.Contains("back"))
            {
                int depth = 0;
                for (Transform t = bone; t != null && t != transform; t = t.parent)
                {
                    depth++;
                }
                if (depth < best)
                {
                    best = depth;
                    spine = bone;
                }
            }
        }
        if (pelvis != null) return pelvis;
        if (spine != null) return spine;
        return skin.rootBone;
    }

    /// <summary>
    /// Union of renderer bounds in world space; the array must hold at least one renderer.
    /// </summary>
    private static Bounds WorldBounds(Renderer[] rs)
    {
        Bounds bounds = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++)
        {
            bounds.Encapsulate(rs[i].bounds);
        }
        return bounds;
    }

    internal static bool Saddled(Character c) => SaddleTier(c) > 0;

    /// <summary>
    /// Tier read from the animal's ZDO and clamped to 0..5, so it always indexes Leather and the
    /// tier tables; 0 means no saddle or no valid view.
    /// </summary>
    internal static int SaddleTier(Character c)
    {
        ZNetView view = Leash.View(c);
        if (view == null || !view.IsValid()) return 0;
        return Mathf.Clamp(view.GetZDO().GetInt(SaddleKey, 0), 0, 5);
    }

    /// <summary>
    /// Player ID stored by Ride; 0 when free or when the view is invalid.
    /// </summary>
    internal static long RiderOf(Character c)
    {
        ZNetView view = Leash.View(c);
        if (view == null || !view.IsValid()) return 0L;
        return view.GetZDO().GetLong(RiderKey, 0L);
    }

    /// <summary>
    /// Height of the collider's top above the root position; 0 without a collider.
    /// </summary>
    private static float Height(Character c)
    {
        Collider body = c.GetComponent<Collider>();
        if (body == null) body = c.GetComponentInChildren<Collider>();
        if (body == null) return 0f;
        return body.bounds.max.y - c.transform.position.y;
    }

    internal static bool BigEnough(Character c) => Height(c) >= Plugin.RideMinHeight.Value;

    /// <summary>
    /// NotRideable lists plain prefab names, not kinds, matched case-insensitively after trimming.
    /// </summary>
    internal static bool Rideable(Character c)
    {
        string prefab = Utils.GetPrefabName(c.gameObject);
        foreach (string entry in (Plugin.NotRideable.Value ?? "").Split(','))
        {
            if (string.Equals(entry.Trim(), prefab, System.StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// SeatHeights field 1 when present, otherwise 92% of the body height with a floor of 0.5. A
    /// height of 2.0 gives 1.84; a height of 0.4 gives 0.5.
    /// </summary>
    private float SeatHeight()
    {
        if (SeatValue(1, out float height)) return height;
        return Mathf.Max(0.5f, Height(_c) * 0.92f);
    }

    private float SeatAhead()
    {
        return SeatValue(2, out float ahead) ? ahead : 0f;
    }

    /// <summary>
    /// First entry for this kind whose field parses wins; an entry with an unparsable field is
    /// skipped in favour of later ones.
    /// </summary>
    private bool SeatValue(int index, out float value)
    {
        value = 0f;
        string kind = Kind(_c.gameObject);
        foreach (string entry in (Plugin.SeatHeights.Value ?? "").Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length > index && string.Equals(parts[0].Trim(), kind, System.StringComparison.OrdinalIgnoreCase)
                && float.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Starts riding. Ownership is claimed first, so the ZDO write below lands on this client. The
    /// animal is released from leash and tie, the seat is placed, the rider ID recorded and
    /// movement state reset. Riding is set before the player takes doodad control and attaches to
    /// the seat.
    /// </summary>
    private void Ride(Player p)
    {
        if (Riding != null) return;
        if (!_nv.IsOwner()) _nv.ClaimOwnership();
        if (Leash.Holder(_nv) != 0L) Leash.Release(_c, true);
        Tie.Untie(_c);
        if (_seat == null)
        {
            GameObject seat = new GameObject("Evremex_Seat");
            seat.transform.SetParent(transform, false);
            _seat = seat.transform;
        }
        PlaceSeat();
        _nv.GetZDO().Set(RiderKey, p.GetPlayerID());
        _move = Vector3.zero;
        // The starting heading is the animal's facing, flattened, so the first Drive call does not
        // turn it.
        _heading = Sea.IsSeaMount(_c) ? Sea.Facing(_c) : transform.forward;
        _heading.y = 0f;
        _speed = 0f;
        _seaSpeed = 0f;
        _autoRun = false;
        Riding = this;
        if (Sea.IsSeaMount(_c)) Sea.OnRide(_c);
        p.StartDoodadControl(this);
        // Attaches with the pose from Pose() and a 0.5 upward offset, with the animal as the
        // attach object.
        p.AttachStart(_seat, _c.gameObject, true, false, false, Pose(), Vector3.up * 0.5f, null);
        p.Message(MessageHud.MessageType.Center, "Riding " + _c.GetHoverName() + (Sea.IsSeaMount(_c) ? ". Crouch to get off." : ". E to get off."), 0, null, false);
        Plugin.Debug("[ride] on " + _c.name + ", seat at " + _seat.localPosition.ToString("0.00"));
    }

    /// <summary>
    /// Called when the player stops controlling the mount. Clears Riding, and clears the ZDO rider
    /// only if this client owns it and it still names this player. The player is then detached and
    /// put down, and the animal's AI is settled where it stands.
    /// </summary>
    public void OnUseStop(Player player)
    {
        if (Riding == this) Riding = null;
        if (_nv != null && _nv.IsValid() && _nv.IsOwner() && _nv.GetZDO().GetLong(RiderKey, 0L) == player.GetPlayerID())
        {
            _nv.GetZDO().Set(RiderKey, 0L);
        }
        if (player.IsAttached()) player.AttachStop();
        if (_c != null)
        {
            bool sea = Sea.IsSeaMount(_c);
            if (sea) Sea.OnGetOff(_c);
            // At sea the player is put on a nearby ship when Sea manages that, otherwise next to
            // the mount. On land Land pins the spot twice.
            if (!sea || !Sea.PlaceOnShip(player, _c))
            {
                player.transform.position = Beside();
            }
            if (!sea) Land(player, player.transform.position);
            // The AI stops, is calmed and takes the current spot as its patrol point, and Home
            // records it, so the animal stays rather than wandering back.
            BaseAI ai = _c.GetBaseAI();
            if (ai != null)
            {
                ai.StopMoving();
                Leash.Calm(ai);
                ai.SetPatrolPoint();
            }
            Home.Set(_c, transform.position);
        }
        Plugin.Debug("[ride] got off");
    }

    private static void Land(Player p, Vector3 at)
    {
        Place(p, at);
        // The second placement runs as a coroutine on the plugin object, one physics step later.
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LandAgain(p, at));
    }

    // Detaching can push the player back a physics step later; put them down again
    private static IEnumerator LandAgain(Player p, Vector3 at)
    {
        yield return new WaitForFixedUpdate();
        // Placed again only when still detached and pushed more than 0.3 m away.
        if (p != null && !p.IsAttached() && Vector3.Distance(p.transform.position, at) > 0.3f)
        {
            Place(p, at);
        }
    }

    /// <summary>
    /// Both the transform and the rigidbody are moved and the velocity zeroed, so no leftover
    /// physics motion carries the player off the spot.
    /// </summary>
    private static void Place(Player p, Vector3 at)
    {
        p.transform.position = at;
        Rigidbody body = p.GetComponent<Rigidbody>();
        if (body == null) return;
        body.position = at;
        body.velocity = Vector3.zero;
    }

    // A free spot on the ground next to the animal: left, right, behind, then ahead
    private Vector3 Beside()
    {
        Collider body = _c.GetComponent<Collider>();
        if (body == null) body = _c.GetComponentInChildren<Collider>();
        float half = 0.5f * BodyWidth(body);
        int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        Vector3 center = transform.position;
        Vector3[] sides = { -transform.right, transform.right, -transform.forward, transform.forward };
        foreach (Vector3 side in sides)
        {
            Vector3 spot = center + side * (half + 0.8f);
            if (Physics.Linecast(center + Vector3.up, spot + Vector3.up, mask, QueryTriggerInteraction.Ignore)) continue;
            // Ground height comes from a ray cast down from 3 m above over 8 m, otherwise from the
            // zone's terrain height, plus 0.05.
            if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, mask, QueryTriggerInteraction.Ignore))
            {
                spot.y = hit.point.y + 0.05f;
            }
            else if (ZoneSystem.instance != null)
            {
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.05f;
            }
            return spot;
        }
        // When every side is blocked, a sea mount drops the player to its left at a fixed height,
        // and a land mount puts them just above the seat, or above the animal when there is no
        // seat.
        if (Sea.IsSeaMount(_c))
        {
            Vector3 spot = center - transform.right * (half + 0.8f);
            spot.y = center.y + 0.3f;
            return spot;
        }
        if (_seat == null) return center + Vector3.up * (Height(_c) + 0.3f);
        return _seat.position + Vector3.up * 0.3f;
    }

    /// <summary>
    /// Doodad input from the game, stored for Drive. The auto-run button toggles on its rising
    /// edge. Pulling back (z below -0.1) cancels auto-run; while it is on, forward input under 0.1
    /// becomes 1, and run follows the held Run buttons.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (autoRun && !_autoPrev) _autoRun = !_autoRun;
        _autoPrev = autoRun;
        if (moveDir.z < -0.1f) _autoRun = false;
        if (_autoRun && moveDir.z < 0.1f) moveDir.z = 1f;
        if (_autoRun && !run) run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        _move = moveDir;
        _look = lookDir;
        _run = run;
    }

    public Component GetControlledComponent() => _c;

    /// <summary>
    /// The player's control position is the seat when there is one.
    /// </summary>
    public Vector3 GetPosition() => _seat != null ? _seat.position : transform.position;

    /// <summary>
    /// Control stays valid only while the animal lives, its view is valid and it still wears a
    /// saddle; removing the saddle elsewhere invalidates the ride.
    /// </summary>
    public bool IsValid()
    {
        return this != null && _c != null && !_c.IsDead() && _nv != null && _nv.IsValid() && Saddled(_c);
    }

    /// <summary>
    /// Replaces the ridden animal's AI for one update and returns true. It returns false for any
    /// other AI, so the UpdateAI prefixes let the game's AI run. Ownership is reclaimed so this
    /// client's movement is what syncs.
    /// </summary>
    internal static bool Drive(BaseAI ai, float dt)
    {
        Mount mount = Riding;
        if (mount == null || ai == null) return false;
        Character character = AIChar != null ? AIChar.GetValue(ai) as Character : null;
        if (character != mount._c) return false;
        if (!mount._nv.IsOwner()) mount._nv.ClaimOwnership();
        Leash.Calm(ai);
        // The camera look direction is flattened; when it is nearly vertical, the animal's own
        // facing is used.
        Vector3 look = mount._look;
        look.y = 0f;
        if (look.sqrMagnitude < 0.01f) look = character.transform.forward;
        look.Normalize();
        if (Sea.IsSeaMount(character))
        {
            if (mount._heading.sqrMagnitude < 0.01f) mount._heading = Sea.Facing(character);
            // Sideways input turns the heading by move.x × turn speed × dt degrees. With a turn
            // speed of 90 and full input, that is 90 degrees per second.
            mount._heading = Quaternion.Euler(0f, mount._move.x * Plugin.SerpentTurnSpeed.Value * dt, 0f) * mount._heading.normalized;
            float factor = Sea.SpeedFactor(character);
            // Forward input targets cruise speed, or sprint speed when running, scaled by
            // Sea.SpeedFactor; backward input targets the reverse speed; no input targets 0.
            float target = mount._move.z > 0.05f ? (mount._run ? Plugin.SerpentSpeed.Value : Plugin.SerpentCruiseSpeed.Value) * factor
                : mount._move.z < -0.05f ? -Plugin.SerpentReverseSpeed.Value : 0f;
            // The sprint acceleration applies only when speeding up forward while running; every
            // other change moves at 3 units per second.
            float accel = target > mount._seaSpeed && mount._run && target > 0f ? Plugin.SerpentSprintAccel.Value : 3f;
            mount._seaSpeed = Mathf.MoveTowards(mount._seaSpeed, target, accel * dt);
            // Running aground in the travel direction stops the mount at once.
            if (Mathf.Abs(mount._seaSpeed) > 0.05f && Sea.Aground(character, mount._heading * Mathf.Sign(mount._seaSpeed)))
            {
                mount._seaSpeed = 0f;
            }
            // Normalised for the rest of the code: a sea speed of 5 with a top speed of 10 gives
            // 0.5.
            mount._speed = Mathf.Clamp(mount._seaSpeed / Mathf.Max(1f, Plugin.SerpentSpeed.Value), -1f, 1f);
            if (Mathf.Abs(mount._seaSpeed) > 0.05f)
            {
                character.SetMoveDir(mount._heading * Mathf.Sign(mount._seaSpeed));
                character.SetRun(true);
            }
            else
            {
                character.SetMoveDir(Vector3.zero);
                character.SetRun(false);
            }
            character.SetLookDir(mount._heading, 0f);
            Sea.Steering(character, mount._heading, Mathf.Abs(mount._speed));
            Sea.Burn(character, dt);
            return true;
        }
        bool onGround = character.IsOnGround();
        if (mount._wasOnGround && !onGround && Time.time > mount._nextHopLog)
        {
            mount._nextHopLog = Time.time + 1f;
            Plugin.Debug("[ride] " + character.name + " left the ground (speed " + character.GetVelocity().magnitude.ToString("0.0") + ", up " + character.GetVelocity().y.ToString("0.0") + ")");
        }
        mount._wasOnGround = onGround;
        // Input is rotated into the flat camera frame, so W heads where the camera looks.
        Vector3 wish = Quaternion.LookRotation(look) * new Vector3(mount._move.x, 0f, mount._move.z);
        bool moving = wish.sqrMagnitude > 0.01f;
        if (moving) mount._heading = wish.normalized;
        // The speed ramps toward 1 at RideAcceleration per second and falls four times as fast.
        // With a value of 2, full speed takes 0.5 s and stopping 0.125 s.
        float rate = moving ? Plugin.RideAcceleration.Value : Plugin.RideAcceleration.Value * 4f;
        mount._speed = Mathf.MoveTowards(mount._speed, moving ? 1f : 0f, rate * dt);
        if (mount._speed > 0.05f && mount._heading.sqrMagnitude > 0.01f)
        {
            character.SetLookDir(look, 0f);
            character.SetMoveDir(mount._heading * mount._speed);
            // Runs only with run held and speed past 0.6, so the gait switches after the animal
            // has picked up pace.
            character.SetRun(mount._run && mount._speed > 0.6f);
        }
        else
        {
            // Below 5% with no key held the speed snaps to zero so the animal doesn't creep.
            if (!moving) mount._speed = 0f;
            character.SetMoveDir(Vector3.zero);
            character.SetRun(false);
        }
        return true;
    }

    // Keeps the ridden animal's legs in the running animation when it briefly leaves the ground
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    [HarmonyPostfix]
    private static void KeepLegsGoing(Character __instance)
    {
        Mount mount = Riding;
        if (mount == null || mount._c != __instance || !Plugin.Enabled.Value || OnGroundHash == null || ZAnimField == null) return;
        if (__instance.IsOnGround() || __instance.IsSwimming() || Sea.IsSeaMount(__instance)) return;
        // While the ridden animal is airborne, the animator's on-ground flag is forced true each
        // physics step.
        ZSyncAnimation anim = ZAnimField.GetValue(__instance) as ZSyncAnimation;
        if (anim != null) anim.SetBool((int)OnGroundHash.GetValue(null), true);
    }

    /// <summary>
    /// Before each random-animation step on the ridden animal, every random value and timer is
    /// zeroed, so idle variations do not play under the rider. The value names are logged at most
    /// every 10 s.
    /// </summary>
    [HarmonyPatch(typeof(RandomAnimation), "FixedUpdate")]
    [HarmonyPrefix]
    private static void NoRandomIdle(RandomAnimation __instance)
    {
        Mount mount = Riding;
        if (mount == null || mount._c == null || !Plugin.Enabled.Value || __instance.GetComponentInParent<Character>() != mount._c) return;
        foreach (RandomAnimation.RandomValue value in __instance.m_values)
        {
            value.m_timer = 0f;
            value.m_value = 0;
        }
        if (Time.time > _raLog)
        {
            _raLog = Time.time + 10f;
            List<string> names = new List<string>();
            foreach (RandomAnimation.RandomValue value in __instance.m_values)
            {
                names.Add(value.m_name + "(" + value.m_values + ")");
            }
            Plugin.Debug("[ride] " + mount._c.name + ": random idles held still: " + string.Join(", ", names.ToArray()));
        }
    }

    // Deer are slow for their size when ridden; they get at least a saddled boar's pace
    private static float DeerEdge(Character c, bool running)
    {
        // The factor is boar speed × SaddleSize ÷ deer speed, at least 1. A boar run of 7 and a
        // deer run of 5 gives 7 × 1.1 ÷ 5 = 1.54. It is computed from the first deer seen, for
        // running and walking separately.
        if (!string.Equals(Kind(c.gameObject), "Deer", System.StringComparison.OrdinalIgnoreCase)) return 1f;
        if (_deerRun < 0f)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
            Character boar = prefab != null ? prefab.GetComponent<Character>() : null;
            _deerRun = boar != null && c.m_runSpeed > 0.1f ? Mathf.Max(1f, boar.m_runSpeed * SaddleSize / c.m_runSpeed) : 1f;
            _deerWalk = boar != null && c.m_walkSpeed > 0.1f ? Mathf.Max(1f, boar.m_walkSpeed * SaddleSize / c.m_walkSpeed) : 1f;
            Plugin.Debug("[ride] deer run " + c.m_runSpeed.ToString("0.0") + " / walk " + c.m_walkSpeed.ToString("0.0")
                + (boar != null ? ", boar run " + boar.m_runSpeed.ToString("0.0") + " / walk " + boar.m_walkSpeed.ToString("0.0") : "")
                + ": deer boost x" + _deerRun.ToString("0.00") + " / x" + _deerWalk.ToString("0.00"));
        }
        return running ? _deerRun : _deerWalk;
    }

    /// <summary>
    /// Adjusts the ridden animal's speed after status effects. Sea mounts get their own sea speed
    /// outright; land mounts are scaled for walking, the deer boost, a fixed seal swim speed and
    /// movement direction.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    private static void Speed(SEMan __instance, ref float speed, Vector3 dir)
    {
        Mount mount = Riding;
        if (mount == null || !Plugin.Enabled.Value || SemanChar == null) return;
        if (SemanChar.GetValue(__instance) as Character != mount._c) return;
        if (Sea.IsSeaMount(mount._c))
        {
            speed = Mathf.Abs(mount._seaSpeed);
            return;
        }
        bool running = mount._run && mount._speed > 0.6f;
        if (!running) speed *= Plugin.RideWalkSpeed.Value;
        speed *= DeerEdge(mount._c, running);
        if (mount._c.IsSwimming() && string.Equals(Utils.GetPrefabName(mount._c.gameObject), "Seal", System.StringComparison.OrdinalIgnoreCase))
        {
            speed = mount._run ? 8f : 4f;
        }
        Vector3 flat = dir;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.0001f) return;
        // Direction factor: straight ahead keeps full speed, sideways gives RideSideSpeed, and
        // backwards also gives RideSideSpeed. With a side value of 0.5 and forward at 0.5, the
        // factor is 0.75.
        float forward = Vector3.Dot(flat.normalized, mount._c.transform.forward);
        float side = Plugin.RideSideSpeed.Value;
        speed *= forward >= 0f ? Mathf.Lerp(side, 1f, forward) : side;
    }

    /// <summary>
    /// High priority so the ride takes over before other prefixes. When Drive handles the animal,
    /// the original UpdateAI is skipped and reports true.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPriority(Priority.High)]
    private static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result)
    {
        if (!Plugin.Enabled.Value || !Drive(__instance, dt)) return true;
        __result = true;
        return false;
    }

    [HarmonyPriority(Priority.High)]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    private static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result)
    {
        if (!Plugin.Enabled.Value || !Drive(__instance, dt)) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Handles E on a saddled animal with a Mount. A cancelled call stays cancelled, and the hold
    /// repeats of E are swallowed. On keyboard, Alt takes the saddle off and the game's alt press
    /// renames. A plain press rides at once unless the animal carries bags; other presses are left
    /// to UpdatePress.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Interact")]
    [HarmonyPrefix]
    private static bool Interact(Player __instance, GameObject go, bool hold, bool alt, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || go == null) return true;
        Character animal = go.GetComponentInParent<Character>();
        if (animal == null || animal.IsPlayer() || !Saddled(animal) || animal.GetComponent<Mount>() == null) return true;
        if (Tie.Busy(__instance, animal)) return true;
        // Hold repeats are swallowed; UpdatePress measures holding itself.
        if (hold) return false;
        if (__instance.IsAttached() || __instance.GetDoodadController() != null) return false;
        // On a gamepad, or on a sea mount, alt presses are not handled here and fall through to
        // the timed press below.
        if (!Sea.IsSeaMount(animal) && !ZInput.IsGamepadActive())
        {
            if (AltKey())
            {
                TakeSaddleOff(__instance, animal);
                return false;
            }
            if (alt)
            {
                RenameNow(__instance, animal);
                return false;
            }
        }
        if (!alt && !Bags.IsPacker(animal))
        {
            TryRide(__instance, animal);
            return false;
        }
        _pressOn = animal;
        _pressAlt = alt;
        _pressAt = Time.time;
        return false;
    }

    // A short press rides (or renames with alt), holding opens the saddle bags (or takes the saddle off with alt)
    internal static void UpdatePress()
    {
        if (_pressOn == null) return;
        Player player = Player.m_localPlayer;
        Character animal = _pressOn;
        if (player == null || animal == null || animal.IsDead())
        {
            _pressOn = null;
            return;
        }
        bool held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        if (Time.time - _pressAt >= HoldTime)
        {
            _pressOn = null;
            if (_pressAlt)
            {
                TakeSaddleOff(player, animal);
                return;
            }
            Bags.Open(player, animal);
            return;
        }
        if (held) return;
        _pressOn = null;
        if (!_pressAlt)
        {
            TryRide(player, animal);
            return;
        }
        RenameNow(player, animal);
    }

    /// <summary>
    /// Alt is ignored while the console or chat has focus, so typing does not strip saddles.
    /// </summary>
    private static bool AltKey()
    {
        if (Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()) return false;
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    /// <summary>
    /// Calls the game's Tameable.Interact with hold false and alt true, which is the game's own
    /// rename path. Non-tameable animals use this plugin's Rename when it claims them.
    /// </summary>
    private static void RenameNow(Player p, Character c)
    {
        Tameable tameable = c.GetComponent<Tameable>();
        if (tameable != null && TameInteract != null)
        {
            TameInteract.Invoke(tameable, new object[] { p, false, true });
            return;
        }
        if (Rename.Ours(c)) Rename.Ask(c);
    }

    internal static string OffKey(Character c)
    {
        return !Sea.IsSeaMount(c) && !ZInput.IsGamepadActive() ? "Alt + E" : "Shift + hold E";
    }

    /// <summary>
    /// Tamed, rideable and free checks, in that order. A stored rider who is no longer among the
    /// players does not block, so a stale ZDO value does not lock the animal.
    /// </summary>
    private static void TryRide(Player p, Character c)
    {
        Mount mount = c.GetComponent<Mount>();
        if (mount == null) return;
        if (!c.IsTamed())
        {
            p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " isn't tamed.", 0, null, false);
            return;
        }
        if (!Rideable(c))
        {
            p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " can't be ridden.", 0, null, false);
            return;
        }
        long rider = RiderOf(c);
        if (rider != 0L && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
        {
            p.Message(MessageHud.MessageType.Center, "Someone is riding it.", 0, null, false);
            return;
        }
        if (p.IsAttached() || p.GetDoodadController() != null) return;
        mount.Ride(p);
    }

    /// <summary>
    /// While riding, claims the action keys. Jump becomes a hop on land. On land, the rising edges
    /// of primary and secondary attack make the animal attack, and all attack, block and dodge
    /// input is then cleared so the player does not act. At sea, crouch dismounts when Sea allows
    /// it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "SetControls")]
    [HarmonyPriority(Priority.High)]
    private static void RideKeys(Player __instance, ref bool jump, ref bool crouch, ref bool dodge, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        Mount mount = Riding;
        if (mount == null || !Plugin.Enabled.Value || __instance != Player.m_localPlayer || (__instance.GetDoodadController() as Mount) != mount)
        {
            _wasCrouch = false;
            return;
        }
        bool sea = Sea.IsSeaMount(mount._c);
        if (jump)
        {
            jump = false;
            if (!sea) mount.Hop();
        }
        if (sea)
        {
            dodge = attack = secondaryAttack = false;
        }
        else
        {
            bool primary = attack || attackHold;
            bool secondary = secondaryAttack || secondaryAttackHold || block || blockHold;
            if (primary && !_wasAttack1) Fight.Attack(mount._c, false);
            if (secondary && !_wasAttack2) Fight.Attack(mount._c, true);
            _wasAttack1 = primary;
            _wasAttack2 = secondary;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = false;
        }
        bool crouching = crouch;
        crouch = false;
        // On land, crouch is only tracked; dismounting there goes through E and OnUseStop.
        if (!sea)
        {
            _wasCrouch = crouching;
            return;
        }
        if (crouching && !_wasCrouch)
        {
            _wasCrouch = true;
            if (sea && !Sea.CanGetOff(mount._c))
            {
                __instance.Message(MessageHud.MessageType.Center, "Too far from land or a ship to get off.", 0, null, false);
                return;
            }
            __instance.StopDoodadControl();
            return;
        }
        _wasCrouch = crouching;
    }

    /// <summary>
    /// Square root of the table height, or of the body height ÷ 1.8 with a floor of 1. A moose at 3
    /// gives about 1.73; an unlisted 2.7 m animal gives 1.5 and a factor of about 1.22.
    /// </summary>
    internal static float JumpScale(Character c)
    {
        if (!JumpHeight.TryGetValue(Kind(c.gameObject), out float height))
        {
            height = Mathf.Max(1f, Height(c) / 1.8f);
        }
        return Mathf.Sqrt(height);
    }

    /// <summary>
    /// Holds the lunge's forward speed each physics step while keeping gravity's vertical speed.
    /// The lunge ends after 2 s, or on touching ground once the first 0.1 s (lungeUntil - 1.9) has
    /// passed, so it is not cut short on the take-off frame.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    [HarmonyPostfix]
    private static void KeepLunging(Character __instance)
    {
        Mount mount = Riding;
        if (mount == null || mount._lunging != __instance || !Plugin.Enabled.Value) return;
        if (Time.time > mount._lungeUntil || Time.time > mount._lungeUntil - 1.9f && __instance.IsOnGround())
        {
            mount._lunging = null;
            return;
        }
        Rigidbody body = __instance.GetComponent<Rigidbody>();
        if (body == null) return;
        Vector3 velocity = __instance.transform.forward * mount._lungeSpeed;
        velocity.y = body.velocity.y;
        body.velocity = velocity;
    }

    /// <summary>
    /// Jumps the ridden animal when it is grounded and the jump force setting is positive. The jump
    /// force is swapped in only for the Jump call and restored at once. Listed kinds also start a
    /// lunge, and the animator's jump trigger is reset.
    /// </summary>
    private void Hop()
    {
        if (_c == null || !_c.IsOnGround() || Plugin.RideJumpForce.Value <= 0f) return;
        if (!_nv.IsOwner()) _nv.ClaimOwnership();
        float jumpForce = _c.m_jumpForce;
        _c.m_jumpForce = Plugin.RideJumpForce.Value * JumpScale(_c);
        _c.Jump(true);
        _c.m_jumpForce = jumpForce;
        if (Lunge.TryGetValue(Kind(_c.gameObject), out float lunge))
        {
            _lunging = _c;
            _lungeSpeed = lunge;
            _lungeUntil = Time.time + 2f;
        }
        Animator animator = _c.GetComponentInChildren<Animator>();
        if (animator != null) animator.ResetTrigger("jump");
    }

    // An equipped saddle doesn't swing: attack puts it on the animal you look at
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static void Controls(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer) return;
        if (_muteAttack)
        {
            if (attack || attackHold)
            {
                attack = attackHold = false;
                return;
            }
            _muteAttack = false;
        }
        ItemDrop.ItemData saddle = Riding != null ? null : Holding(__instance);
        if (saddle == null)
        {
            _wasAttack = false;
            return;
        }
        // A press counts only when attack rises; holding the button does not saddle again.
        bool pressed = attack && !_wasAttack;
        _wasAttack = attack || attackHold;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        if (pressed)
        {
            UseSaddle(__instance, saddle);
            _muteAttack = true;
        }
    }

    /// <summary>
    /// Pressing the saddle's hotbar key while looking at a non-player character saddles it instead
    /// of equipping. Use from the inventory screen, or with nothing in view, runs normally.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    [HarmonyPrefix]
    private static bool UseItem(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!Plugin.Enabled.Value || fromInventoryGui || !IsSaddle(item)) return true;
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer) return true;
        GameObject hover = player.GetHoverObject();
        Character animal = hover != null ? hover.GetComponentInParent<Character>() : null;
        if (animal == null || animal.IsPlayer()) return true;
        UseSaddle(player, item);
        return false;
    }

    private static ItemDrop.ItemData Holding(Player p)
    {
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            if (IsSaddle(item) && p.IsItemEquiped(item)) return item;
        }
        return null;
    }

    /// <summary>
    /// Checks in order that the player is looking at a character with a valid view, that it is
    /// unsaddled, eligible, rideable, tamed and big enough (sea mounts are exempt from size), and
    /// that the saddle tier meets the animal's need. Each failure shows its own message.
    /// </summary>
    private static void UseSaddle(Player p, ItemDrop.ItemData saddle)
    {
        GameObject hover = p.GetHoverObject();
        Character animal = hover != null ? hover.GetComponentInParent<Character>() : null;
        if (animal == null || animal.IsPlayer())
        {
            p.Message(MessageHud.MessageType.Center, "Look at a tamed animal to saddle it.", 0, null, false);
            return;
        }
        string name = animal.GetHoverName();
        ZNetView view = Leash.View(animal);
        if (view == null || !view.IsValid()) return;
        if (Saddled(animal))
        {
            p.Message(MessageHud.MessageType.Center, name + " already wears a saddle (" + OffKey(animal) + " takes it off).", 0, null, false);
            return;
        }
        if (!Leash.Eligible(animal) || animal.GetComponent<Mount>() == null)
        {
            p.Message(MessageHud.MessageType.Center, "You can't saddle " + name + ".", 0, null, false);
            return;
        }
        if (!Rideable(animal))
        {
            p.Message(MessageHud.MessageType.Center, name + " can't be ridden.", 0, null, false);
            return;
        }
        if (!animal.IsTamed())
        {
            p.Message(MessageHud.MessageType.Center, name + " must be tamed first.", 0, null, false);
            return;
        }
        if (!BigEnough(animal) && !Sea.IsSeaMount(animal))
        {
            p.Message(MessageHud.MessageType.Center, name + " is too small to carry you.", 0, null, false);
            return;
        }
        int tier = Set.TierOf(saddle);
        int needed = Tiers.Animal(animal);
        if (tier < needed)
        {
            p.Message(MessageHud.MessageType.Center, "The " + saddle.m_shared.m_name + " doesn't fit " + name + ": you need " + Tiers.Need("Saddle", needed) + ".", 0, null, false);
            return;
        }
        // Ownership first, so the tier write is accepted. The saddle is unequipped before removal
        // so the hands are cleared.
        if (!view.IsOwner()) view.ClaimOwnership();
        view.GetZDO().Set(SaddleKey, tier, false);
        Favorite.MarkSaddled(view, tier);
        if (p.IsItemEquiped(saddle)) p.UnequipItem(saddle, false);
        p.GetInventory().RemoveItem(saddle, 1);
        Effects.Shake(0.8f);
        p.Message(MessageHud.MessageType.Center, name + " wears the " + saddle.m_shared.m_name + ". Press E to ride.", 0, null, false);
        Plugin.Debug("[ride] saddled " + animal.name + " with tier " + tier + " (height " + Height(animal).ToString("0.00") + " m)");
    }

    /// <summary>
    /// Refused while someone present rides it or its saddle bags hold anything. Otherwise the tier
    /// is cleared and that tier's saddle item returned; it is dropped one step ahead when the
    /// inventory is full.
    /// </summary>
    private static void TakeSaddleOff(Player p, Character c)
    {
        string name = c.GetHoverName();
        ZNetView view = Leash.View(c);
        int tier = SaddleTier(c);
        if (view == null || !view.IsValid() || tier == 0) return;
        if (RiderOf(c) != 0L && Leash.FindPlayer(RiderOf(c)) != null)
        {
            p.Message(MessageHud.MessageType.Center, "Someone is riding it.", 0, null, false);
            return;
        }
        if (!Bags.Empty(c))
        {
            p.Message(MessageHud.MessageType.Center, "Empty " + name + "'s saddle bags first.", 0, null, false);
            return;
        }
        if (!view.IsOwner()) view.ClaimOwnership();
        view.GetZDO().Set(SaddleKey, 0, false);
        GameObject prefab = Set.Prefab(tier);
        if (!p.GetInventory().AddItem(prefab, 1))
        {
            ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), 1, p.transform.position + p.transform.forward, Quaternion.identity);
        }
        p.Message(MessageHud.MessageType.Center, "You take the saddle off " + name + ".", 0, null, false);
    }

    /// <summary>
    /// Extra hover lines for a saddled animal: the tier name, then ride, bags, rename and
    /// saddle-off keys. An animal that can't be ridden shows only the saddle-off key, and a ridden
    /// one only "(ridden)".
    /// </summary>
    internal static string HoverLine(Character c)
    {
        if (!Plugin.Enabled.Value || c == null || !Saddled(c)) return "";
        string line = "\n<color=#d8b080>" + Tiers.Line[SaddleTier(c)] + " Saddle</color>";
        if (!Rideable(c))
        {
            return line + " (can't be ridden)\n[<color=yellow><b>" + OffKey(c) + "</b></color>] Take the saddle off";
        }
        long rider = RiderOf(c);
        if (rider != 0L && Leash.FindPlayer(rider) != null) return line + " (ridden)";
        string text = line + "\n[<color=yellow><b>E</b></color>] Ride";
        if (Bags.IsPacker(c)) text += "\n[<color=yellow><b>Hold E</b></color>] Saddle bags";
        if (c.GetComponent<Tameable>() != null || Rename.Ours(c)) text += "\n[<color=yellow><b>Shift + E</b></color>] Rename";
        return text + "\n[<color=yellow><b>" + OffKey(c) + "</b></color>] Take the saddle off";
    }

    // Drops the game's pet and rename lines from a rideable animal's hover text; E rides instead
    internal static string WithoutGameKeys(Character c, string text)
    {
        if (!Plugin.Enabled.Value || c == null || text == null || !Saddled(c) || !Rideable(c) || Sea.IsSeaMount(c) || Localization.instance == null) return text;
        string pet = Localization.instance.Localize("$hud_pet");
        string rename = Localization.instance.Localize("$hud_rename");
        List<string> lines = new List<string>();
        foreach (string line in text.Split('\n'))
        {
            // An empty localised text would match every line through Contains, so empty texts are
            // not used for filtering.
            if (pet.Length != 0 && line.Contains(pet)) continue;
            if (rename.Length != 0 && line.Contains(rename)) continue;
            lines.Add(line);
        }
        return string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// Draws the saddle icon per pixel. The seat band lies between two curves centred at x 32 with
    /// a half width of 26, and rises toward both ends. A dark strap drops at x 30 to a metal ring
    /// centred at (30, 8). At x 32 the band spans y 20 to 30, with dark 1.6-pixel edges.
    /// </summary>
    private static Sprite Icon()
    {
        Color light = Items.LeatherLight;
        Color dark = Items.LeatherDark;
        Color metal = new Color(0.7f, 0.7f, 0.66f);
        return Items.MakeIcon("Evremex_SaddleIcon", p =>
        {
            Color color = Color.clear;
            float x = (p.x - 32f) / 26f;
            if (Mathf.Abs(x) <= 1f)
            {
                float top = 40f - 10f * (1f - x * x) + (x < -0.7f ? (-0.7f - x) * 30f : 0f) + (x > 0.75f ? (x - 0.75f) * 22f : 0f);
                float bottom = 26f - 6f * (1f - x * x);
                if (p.y <= top && p.y >= bottom)
                {
                    float shade = (p.y - bottom) / Mathf.Max(1f, top - bottom);
                    color = Color.Lerp(dark, light, 0.3f + 0.6f * shade);
                    if (top - p.y < 1.6f || p.y - bottom < 1.6f) color = dark;
                }
            }
            if (Mathf.Abs(p.x - 30f) < 2f && p.y < 26f && p.y > 10f) color = dark;
            float ring = (p - new Vector2(30f, 8f)).magnitude;
            if (Mathf.Abs(ring - 5f) < 1.5f && p.y < 11f) color = metal;
            return color;
        });
    }
}
