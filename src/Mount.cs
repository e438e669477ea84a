/*
 * Lets the local player saddle a tamed creature and ride it. Saddle items hold a tier, and putting
 * one on writes that tier into the creature's ZDO under SaddleKey, which every client reads to
 * show a saddle model on the creature's back bone. The input path runs from Interact or
 * UpdatePress to TryRide and then Ride, which writes the player's id under RiderKey, sets the
 * static Riding and attaches the player as doodad controller. From then on ApplyControlls stores
 * the keys each frame and Drive, called from the AI patches, turns them into movement in place of
 * the creature's AI. OnUseStop undoes all of this. Update rebuilds the saddle look twice a second,
 * and LateUpdate bends the saddle, seat and rider with the animation frame from RiderMotion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Riding: craft a Saddle and put it on a tamed animal, then E rides it. The rider
    // holds the animal like a doodad (StartDoodadControl), the controls come in through
    // ApplyControlls, and while the animal is ridden its own AI is replaced by Drive.
    // The saddle shows on the animal's back and moves with the bone it sits on.

    [HarmonyPatch]
    internal class Mount : MonoBehaviour, IDoodadController
    {
        /// <summary>
        /// Animator bool put on the rider when no other pose applies. Pose falls back to it for
        /// Sea.IsSeaMount creatures and when the seat config's pose column doesn't begin with
        /// "attach_".
        /// </summary>
        internal const string DefaultPose = "attach_lox";
        /// <summary>
        /// Multiplies the saddle's half width in MakeSaddle: half = body half width × 1.1 × 0.4.
        /// For a body 2 m wide at scale 1 that is 1 × 1.1 × 0.4 = 0.44 m.
        /// </summary>
        const float SaddleSize = 1.1f;
        /// <summary>
        /// While aiming, FloatingCamera moves the camera this far to the right, scaled by the 0..1
        /// shoulder blend.
        /// </summary>
        const float ShoulderSide = 1.4f;
        const float ShoulderUp = 0.35f;
        /// <summary>
        /// Factor applied to the zoom distance when fully aimed. FloatingCamera never lets the
        /// result go below 1.5 m.
        /// </summary>
        const float ShoulderDistance = 0.6f;
        /// <summary>
        /// Rate of _shoulder per second, so the slide from 0 to 1 takes 1/4 = 0.25 s at any
        /// framerate.
        /// </summary>
        const float ShoulderSpeed = 4f;
        /// <summary>
        /// UpdatePress treats an E press lasting 0.45 s or more as a hold (bags, or taking the
        /// saddle off) and anything shorter as a tap.
        /// </summary>
        const float HoldTime = 0.45f;
        /// <summary>
        /// Keeping checks the saddle every 0.5 s for 6 s, which is about 12 checks after each
        /// saddling.
        /// </summary>
        const float KeepSeconds = 6f;
        const float KeepEvery = 0.5f;

        // The loop itself is in RiderMotion.cs.
        readonly RiderMotion.Frame _motion = new RiderMotion.Frame();
        /// <summary>
        /// Saddle rotation relative to the creature root at rest, set by MakeSaddle. MoveSaddle
        /// multiplies the motion frame's SaddleTurn onto it.
        /// </summary>
        Quaternion _saddleLocalRot = Quaternion.identity;
        // The saddle is one thing on the creature's back: the body part it stands on, at its
        // rest pose (BackRest), with the scale the saddle was made at.
        float _saddleK = 1f;
        /// <summary>
        /// Inverse of the back bone's rest matrix relative to the creature root. It turns
        /// root-space positions into bone-local ones. EnsureBack caches it for the bone in
        /// _backFor.
        /// </summary>
        Matrix4x4 _backInv = Matrix4x4.identity;
        /// <summary>
        /// X scale of the back bone's rest matrix, floored at 0.0001 so dividing a child's scale by
        /// it can't divide by zero.
        /// </summary>
        float _backBs = 1f;
        /// <summary>
        /// Ground flag from the previous Drive step. It is used only to log the moment the creature
        /// leaves the ground.
        /// </summary>
        bool _wasOnGround = true;

        /// <summary>
        /// Transform the rider is attached to. On game mounts LateUpdate copies the game's attach
        /// point into it each frame.
        /// </summary>
        internal Transform Seat { get { return _seat; } }

        /// <summary>
        /// Compares against the single static Riding, so it is true only for a creature the local
        /// player rides.
        /// </summary>
        internal static bool IsRidden(Character c) { return Riding != null && Riding._c == c; }
        internal static Character RiddenCharacter() { return Riding == null ? null : Riding._c; }

        /// <summary>
        /// Holds the six saddle tiers. Init fills ByTier[1] to ByTier[6].
        /// </summary>
        internal static readonly ToolSet Set = new ToolSet(6);
        /// <summary>
        /// ZDO key for the saddle tier, 0 to 6, where 0 means no saddle. A stable string hash gives
        /// every client the same key.
        /// </summary>
        internal static readonly int SaddleKey = "Evremex_saddle".GetStableHashCode();
        /// <summary>
        /// ZDO key for the rider's player id, where 0 means nobody. Ride writes it and OnUseStop
        /// clears it.
        /// </summary>
        internal static readonly int RiderKey = "Evremex_rider".GetStableHashCode();

        /// <summary>
        /// The Mount the local player rides, or null. Ride returns early while it is set, so there
        /// is at most one at a time.
        /// </summary>
        internal static Mount Riding;
        /// <summary>
        /// Attack state from the previous SetControls call. Controls uses it to act only on a new
        /// press.
        /// </summary>
        static bool _wasAttack;
        /// <summary>
        /// Set after a saddle is used. Controls swallows attack input until the button is released,
        /// so the same press can't also swing.
        /// </summary>
        static bool _muteAttack;

        Character _c;
        ZNetView _nv;
        Transform _seat;
        /// <summary>
        /// True while the ZDO names a rider and the local player isn't riding this creature. Update
        /// recomputes it twice a second.
        /// </summary>
        bool _othersRide;
        /// <summary>
        /// Latest movement input stored by ApplyControlls and read by Drive.
        /// </summary>
        Vector3 _move;
        /// <summary>
        /// Camera look direction from ApplyControlls. Drive flattens it and uses it as the frame
        /// for movement keys.
        /// </summary>
        Vector3 _look;
        bool _run;
        /// <summary>
        /// Sprint chosen while auto-run is on. It is captured from the run key when auto-run starts
        /// and flipped by Run when ToggleRun is set.
        /// </summary>
        bool _autoSprint;
        bool _autoRun;
        /// <summary>
        /// Auto-run button state from the previous call, so the toggle fires once per press and not
        /// every frame it is held.
        /// </summary>
        bool _autoPrev;
        /// <summary>
        /// Signed sea speed in m/s. It is negative when reversing, and Speed substitutes its
        /// absolute value for the game's speed.
        /// </summary>
        float _seaSpeed;
        /// <summary>
        /// Flat direction the creature is driven along. It keeps its last value when keys are
        /// released.
        /// </summary>
        Vector3 _heading;
        /// <summary>
        /// Land throttle ramped between 0 and 1 by Drive. For sea mounts it holds _seaSpeed divided
        /// by SerpentSpeed, clamped to -1..1.
        /// </summary>
        float _speed;

        /// <summary>
        /// Indexed by tier. Index 0 is empty because tiers start at 1.
        /// </summary>
        static readonly string[] Leather = { "", "deer hide", "troll hide", "wolf hide",
            "lox hide and linen", "carapace plates and red jute", "wolf fur, silver and a drake trophy" };

        /// <summary>
        /// Saddle model currently shown, or null. Update rebuilds it whenever it is destroyed.
        /// </summary>
        GameObject _look3d;
        /// <summary>
        /// Tier the current model was built for. A different tier in the ZDO makes Update rebuild
        /// the model.
        /// </summary>
        int _lookTier;
        /// <summary>
        /// Next time the throttled part of Update runs, 0.5 s after the previous run.
        /// </summary>
        float _nextLook;
        /// <summary>
        /// Compared with Plugin.FitVersion. A change destroys the model so it is rebuilt with new
        /// fit numbers.
        /// </summary>
        int _fitVersion;

        /// <summary>
        /// Saddle position in creature-root space before any motion. MoveSaddle turns it around
        /// _saddleCentre.
        /// </summary>
        Vector3 _saddleLocalPos;
        Vector3 _seatLocalPos;
        /// <summary>
        /// Cleared whenever LateUpdate has nothing to show or move.
        /// </summary>
        bool _avgSet;

        /// <summary>
        /// Throttle for the "left the ground" log: at most once a second.
        /// </summary>
        float _nextHopLog;

        /// <summary>
        /// Cached back bone, found by Back. Once found it is never searched for again.
        /// </summary>
        Transform _trunk;
        Animator _anim;
        /// <summary>
        /// Blend weight of the rider-motion loop, eased 0 to 1 at 5 per second, so a full fade
        /// takes 0.2 s.
        /// </summary>
        float _motionW;
        /// <summary>
        /// Loop now playing: "walk", "run", "idle" or null. It stays set while the weight fades
        /// out.
        /// </summary>
        string _motionLabel;
        float _motionLogAt;
        /// <summary>
        /// Seat local position on the back bone at rest. MoveSeat adds the frame's offset to it and
        /// restores it when motion stops.
        /// </summary>
        Vector3 _seatBase;
        /// <summary>
        /// Pivot in root space that saddle turns revolve around: the model's bounds centre after
        /// placement.
        /// </summary>
        Vector3 _saddleCentre;
        /// <summary>
        /// Bone that _backInv and _backBs were computed for. It is set to null to force EnsureBack
        /// to recompute.
        /// </summary>
        Transform _backFor;

        /// <summary>
        /// Set while motion has moved the seat or saddle, so the rest pose is written once when
        /// motion stops, not every frame.
        /// </summary>
        bool _seatMoved, _saddleMoved;

        /// <summary>
        /// Hash of the creature animator's forward speed parameter, read by Motion as a second
        /// speed estimate.
        /// </summary>
        static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");

        // RIDER

        Transform _leanBone;        // the rider's spine, for the lean
        /// <summary>
        /// The rider's two thighs, sorted so the left one has the smaller x in the player's own
        /// space.
        /// </summary>
        Transform _legLeft, _legRight;
        /// <summary>
        /// Player the cached bones belong to. If the local player changes, the bones are searched
        /// again.
        /// </summary>
        Player _leanOwner;
        /// <summary>
        /// Last local rotations written to the spine and thighs. Fresh compares them to tell
        /// whether the animator has rewritten the bone since.
        /// </summary>
        Quaternion _leanSet, _leftSet, _rightSet;
        /// <summary>
        /// Bone name to the first transform of that name under the rider, used to find the bones a
        /// motion frame names.
        /// </summary>
        readonly Dictionary<string, Transform> _riderBones = new Dictionary<string, Transform>();
        /// <summary>
        /// Last rotation written to each frame-driven bone. A bone still at that rotation was not
        /// reset by the animator, so it is not turned again.
        /// </summary>
        readonly Dictionary<Transform, Quaternion> _turned = new Dictionary<Transform, Quaternion>();

        // Another player riding this creature gets the riding pose put on here too.
        Player _otherRider;
        /// <summary>
        /// Pose bool set on the other rider, kept so it can be switched off when they leave or the
        /// pose changes.
        /// </summary>
        string _otherPose;

        /// <summary>
        /// Throttle for the random-idle log: at most once every 10 s.
        /// </summary>
        static float _raLog;
        /// <summary>
        /// Deer speed multipliers. -1 means not yet computed; DeerEdge computes both once and then
        /// reuses them.
        /// </summary>
        static float _deerRun = -1f;
        static float _deerWalk = -1f;
        /// <summary>
        /// Creature on which an E press is waiting to be read as tap or hold. UpdatePress resolves
        /// it.
        /// </summary>
        static Character _pressOn;
        static bool _pressAlt;
        static float _pressAt;
        /// <summary>
        /// Tameable's non-public Interact, called by RenameNow with the alt flag set.
        /// </summary>
        static readonly System.Reflection.MethodInfo TameInteract = AccessTools.Method(typeof(Tameable), "Interact");
        /// <summary>
        /// Earliest time the "too heavy" message may show again, 4 s after the previous one.
        /// </summary>
        static float _nextHeavySay;
        static bool _wasCrouch;
        /// <summary>
        /// Previous primary and special attack states while riding. Attacks and drake shots fire
        /// only on a new press.
        /// </summary>
        static bool _wasAttack1, _wasAttack2;

        /// <summary>
        /// Target jump height per kind, ignoring case. JumpScale takes its square root. Moose gives
        /// √3 ≈ 1.73 times RideJumpForce.
        /// </summary>
        static readonly Dictionary<string, float> JumpHeight = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Moose", 3f },
            { "Asksvin", 3f },
            { "Wolf", 2f },
        };
        /// <summary>
        /// Forward speed in m/s that KeepLunging holds after a hop for the kinds listed.
        /// </summary>
        static readonly Dictionary<string, float> Lunge = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Asksvin", 9f },
        };
        /// <summary>
        /// Creature now lunging, or null. KeepLunging clears it when the lunge ends.
        /// </summary>
        Character _lunging;
        float _lungeSpeed;
        /// <summary>
        /// Time the lunge started plus 2 s. KeepLunging also ends the lunge on landing once 0.1 s
        /// have passed.
        /// </summary>
        float _lungeUntil;
        /// <summary>
        /// Tier that Keeping restores. 0 stops the coroutine, which TakeSaddleOff relies on.
        /// </summary>
        int _keepTier;

        /// <summary>
        /// Reflection handles for non-public fields. The patches that use them return early when a
        /// field isn't found.
        /// </summary>
        static readonly System.Reflection.FieldInfo SemanChar = AccessTools.Field(typeof(SEMan), "m_character");
        static readonly System.Reflection.FieldInfo OnGroundHash = AccessTools.Field(typeof(Character), "s_onGround");
        static readonly System.Reflection.FieldInfo ZAnimField = AccessTools.Field(typeof(Character), "m_zanim");

        internal static bool IsSaddle(ItemDrop.ItemData item) { return Set.Is(item); }

        /// <summary>
        /// Registers six saddle items with their recipes. Tier 1 keeps the plain prefab name and
        /// the others get a suffix, as in "Evremex_Saddle3". The Setup closure is run later, so it
        /// reads the per-iteration copy `tier`. Capturing the shared loop variable i would leave
        /// every closure seeing 7.
        /// </summary>
        internal static void Init()
        {
            for (int i = 1; i <= 6; i++)
            {
                int tier = i;
                Set.ByTier[i] = Items.Add(new CustomItem
                {
                    PrefabName = i == 1 ? "Evremex_Saddle" : "Evremex_Saddle" + i,
                    Sources = new[] { "Club", "Torch" },
                    Recipe = Recipes.Saddle[i],
                    Setup = (p, src) =>
                    {
                        // Edits the new prefab's shared item data: name, description, tinted icon
                        // and stats.
                        ItemDrop.ItemData.SharedData s = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                        s.m_name = Loc.Key("saddle" + tier, Tiers.Line[tier] + " Saddle");
                        // Tier 6 gets its own fit text. Other tiers take the catch list from
                        // Lasso.Catches.
                        s.m_description = Loc.Key("saddle" + tier + "_desc", "A saddle of " + Leather[tier] + ". Fits tamed "
                            + (tier == 6 ? "drakes, the only saddle they take, and any other animal" : Lasso.Catches(tier))
                            + " big enough to carry you: look at the animal and press the saddle's hotbar key. Then E rides it. Alt + E takes the saddle off (on a controller: Shift + hold E).");
                        s.m_icons = new[] { Items.Tinted(Icon(), Recipes.Tint[tier], "Evremex_SaddleIcon" + tier) };
                        // Typed as a two-handed weapon so the saddle sits in the hands, where
                        // Holding looks for it. Damage, force and block are all zeroed, so
                        // swinging it does nothing.
                        s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                        s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                        s.m_damages = default(HitData.DamageTypes);
                        s.m_damagesPerLevel = default(HitData.DamageTypes);
                        s.m_attackForce = 0f;
                        s.m_blockPower = 0f;
                        s.m_useDurability = false;
                        s.m_maxQuality = 1;
                        s.m_maxStackSize = 10;
                        s.m_weight = 4f;
                        s.m_teleportable = true;
                        // Hides the source prefab's renderers and removes its weapon trails. The
                        // visible shape comes from SaddleItemLook on a child under "attach", or
                        // under the root when there is no "attach".
                        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                        foreach (MeleeWeaponTrail trail in p.GetComponentsInChildren<MeleeWeaponTrail>(true)) DestroyImmediate(trail);
                        Transform attach = p.transform.Find("attach");
                        GameObject look = new GameObject("Evremex_SaddleItem");
                        look.transform.SetParent(attach != null ? attach : p.transform, false);
                        look.AddComponent<SaddleItemLook>().Tier = tier;
                    }
                });
            }
        }

        void Awake()
        {
            // Caches the creature's components. Most members assume _c and _nv were set here.
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
        }

        void LateUpdate()
        {
            // A ridden sea mount hands the seat to Sea.Ridden. None of the back-bone saddle or
            // seat work below applies to it.
            if (Riding == this && _seat != null && Sea.IsSeaMount(_c))
            {
                Sea.Ridden(_c, _seat);
                return;
            }
            bool riding = Riding == this && _seat != null;
            // Keeps another player's seat turned with the creature, because the seat sits on a
            // bone that sways with the animation.
            if (_othersRide && _seat != null && !Sea.IsSeaMount(_c)) _seat.rotation = transform.rotation;
            // Nothing to show and not riding: there is no model or seat to move this frame.
            if (_look3d == null && !riding)
            {
                _avgSet = false;
                return;
            }
            bool land = !Sea.IsSeaMount(_c);
            if (riding && land) _seat.rotation = transform.rotation;
            // On a game mount the seat copies the game's attach point, so anything reading Seat or
            // GetPosition gets the real seat.
            if (riding && _gameSeat != null)
            {
                _seat.position = _gameSeat.position;
                _seat.rotation = _gameSeat.rotation;
            }
            // One motion frame is computed and shared by saddle, seat and rider, so all three
            // follow the same phase. LateUpdate runs after animation, so these offsets sit on top
            // of the animated pose.
            RiderMotion.Frame frame = land ? Motion() : null;
            // Skipped for the game's own saddle copy, which already sits under the game's saddle
            // parent.
            if (_look3d != null && land && !_gameSaddle) MoveSaddle(frame);
            // On game mounts the game's attach point sets the rider's place and pose, so the seat
            // is not moved and the rider is not posed here.
            if (riding && land && _gameSeat == null)
            {
                MoveSeat(frame);
                RiderPose(frame);
            }
        }

        /// <summary>
        /// Chooses a rider loop ("walk", "run", "idle") from the creature's animator state and
        /// speed, then fades the loop's weight in or out. It asks RiderMotion.At to fill the reused
        /// _motion frame. It returns null when the option is off, there is no animator, the weight
        /// has faded out, or At fails.
        /// </summary>
        RiderMotion.Frame Motion()
        {
            if (!Plugin.RiderMotionOn.Value || _c == null) return null;
            if (_anim == null) _anim = GetComponentInChildren<Animator>();
            if (_anim == null) return null;
            AnimatorStateInfo state = _anim.GetCurrentAnimatorStateInfo(0);
            // Grounded drakes count as moving in any animator state.
            bool moving = state.IsName("Movement") || state.IsName("Movement_Flying") || state.IsName("Movement_Ground")
                || Drake.Is(_c) && !_c.IsFlying();
            Vector3 vel = _c.GetVelocity();
            vel.y = 0f;
            // Takes the larger of flat velocity and the animator's forward speed, so either source
            // alone can register motion.
            float speed = Mathf.Max(vel.magnitude, Mathf.Abs(_anim.GetFloat(ForwardSpeed)));
            bool drake = Drake.Is(_c);
            bool flying = _c.IsFlying();
            string label;
            // Drakes have hysteresis: from "idle", "run" needs speed above 1.2, but "run" is kept
            // until speed falls to 0.5 or below, so 0.8 keeps whichever was playing. Other
            // creatures run above the midpoint of walk and run speeds: with walk 2 and run 8 the
            // line is 5.
            if (drake) label = !flying ? "walk" : speed > (_motionLabel == "run" ? 0.5f : 1.2f) ? "run" : "idle";
            else if (moving && speed > 0.05f) label = speed > 0.5f * (_c.m_walkSpeed + _c.m_runSpeed) ? "run" : "walk";
            else if (moving || state.IsName("Idle")) label = "idle";
            else label = null;
            string kind = Kind(_c.gameObject);
            // A label with no clip for this kind counts as no loop, so the current loop fades out.
            if (!RiderMotion.HasClip(kind, label)) label = null;
            // Label changes are logged at most twice a second.
            if (label != _motionLabel && Time.time >= _motionLogAt)
            {
                _motionLogAt = Time.time + 0.5f;
                Plugin.Debug("[rider] " + kind + ": " + (_motionLabel ?? "no loop") + " -> " + (label ?? "no loop")
                    + " (speed " + speed.ToString("0.00") + (drake ? flying ? ", flying" : ", on the ground" : "") + ")");
            }
            // A new label switches at once and its weight rises. Without a label the old loop
            // keeps playing while it fades, then clears below 0.01.
            if (label != null)
            {
                _motionLabel = label;
                _motionW = Mathf.MoveTowards(_motionW, 1f, Time.deltaTime * 5f);
            }
            else
            {
                _motionW = Mathf.MoveTowards(_motionW, 0f, Time.deltaTime * 5f);
                if (_motionW < 0.01f) _motionLabel = null;
            }
            if (_motionLabel == null || _motionW < 0.01f) return null;
            // Phase is the animator's normalized time. A grounded walking drake uses
            // DrakeWalk.Phase so the rider keeps step with the legs.
            float phase = state.normalizedTime;
            if (drake && !flying && _motionLabel == "walk")
            {
                DrakeWalk walk = _c.GetComponent<DrakeWalk>();
                if (walk != null) phase = walk.Phase;
            }
            if (!RiderMotion.At(kind, _motionLabel, phase, _motionW, _motion)) return null;
            return _motion;
        }

        /// <summary>
        /// Recomputes the back bone's inverse rest matrix and scale only when the bone changes. It
        /// returns false when there is no back bone, and callers then leave the transform as it is.
        /// </summary>
        bool EnsureBack()
        {
            Transform back = Back();
            if (back == null) return false;
            if (_backFor != back)
            {
                Matrix4x4 rest = BackRest(back);
                _backInv = rest.inverse;
                _backBs = Mathf.Max(0.0001f, rest.lossyScale.x);
                _backFor = back;
            }
            return true;
        }

        /// <summary>
        /// Converts a root-space pose into the back bone's local space using its rest matrix, not
        /// its live pose. Dividing by the rest scale keeps the world size: a bone at rest scale
        /// 0.01 gets localScale 1.1 / 0.01 = 110 for scale 1.1.
        /// </summary>
        void SetOnBack(Transform t, Vector3 pos, Quaternion rot, float scale)
        {
            if (!EnsureBack()) return;
            t.localPosition = _backInv.MultiplyPoint3x4(pos);
            t.localRotation = _backInv.rotation * rot;
            t.localScale = Vector3.one * (scale / _backBs);
        }

        /// <summary>
        /// With no frame, the rest pose is written back once. Otherwise the saddle revolves around
        /// _saddleCentre by SaddleTurn and then shifts by SaddlePos, both in root space, before
        /// conversion to bone space.
        /// </summary>
        void MoveSaddle(RiderMotion.Frame f)
        {
            Transform t = _look3d.transform;
            if (f == null)
            {
                if (!_saddleMoved) return;
                _saddleMoved = false;
                SetOnBack(t, _saddleLocalPos, _saddleLocalRot, _saddleK);
                return;
            }
            Quaternion turn = f.SaddleTurn;
            Vector3 centre = _saddleCentre;
            SetOnBack(t, centre + turn * (_saddleLocalPos - centre) + f.SaddlePos, turn * _saddleLocalRot, _saddleK);
            _saddleMoved = true;
        }

        /// <summary>
        /// The seat is a child of the back bone, and _seatBase is its rest position there. The
        /// frame's Seat offset is in root space, so it is converted with MultiplyVector, a
        /// direction without translation.
        /// </summary>
        void MoveSeat(RiderMotion.Frame f)
        {
            if (f == null)
            {
                if (_seatMoved)
                {
                    _seatMoved = false;
                    _seat.localPosition = _seatBase;
                }
                return;
            }
            if (!EnsureBack()) return;
            _seat.localPosition = _seatBase + _backInv.MultiplyVector(f.Seat);
            _seatMoved = true;
        }

        /// <summary>
        /// Bends the local player's spine and thighs by the seat config's lean (column 3,
        /// -30..60°), legs-up (column 5, -45..60°) and legs-out (column 6, -10..50°), then adds the
        /// frame's bone turns. It does nothing when all three are under 0.01° and there are no
        /// frame bones.
        /// </summary>
        void RiderPose(RiderMotion.Frame f)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Exporter.Busy) return;
            float lean = SeatNumber(3, -30f, 60f);
            float legsUp = SeatNumber(5, -45f, 60f);
            float legsOut = SeatNumber(6, -10f, 50f);
            bool tuned = Mathf.Abs(lean) >= 0.01f || Mathf.Abs(legsUp) >= 0.01f || Mathf.Abs(legsOut) >= 0.01f;
            bool bones = f != null && f.Bones != null && f.Bones.Length > 0;
            if (!tuned && !bones) return;
            // Bones are searched once per player. With no Spine found, _leanBone stays null and
            // the search runs again the next frame.
            if (_leanOwner != p || _leanBone == null)
            {
                _leanOwner = p;
                _leanBone = _legLeft = _legRight = null;
                _riderBones.Clear();
                _turned.Clear();
                Transform first = null, second = null;
                foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                {
                    // Keeps the first transform of each name, so repeated names further down the
                    // hierarchy don't replace it.
                    if (!_riderBones.ContainsKey(t.name)) _riderBones[t.name] = t;
                    if (t.name == "Spine" && _leanBone == null) _leanBone = t;
                    else if (t.name.EndsWith("UpLeg", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first two bones ending in "UpLeg" are taken as the thighs. Their
                        // order is fixed below.
                        if (first == null) first = t;
                        else if (second == null) second = t;
                    }
                }
                // Swaps the pair if the first lies to the right, so _legLeft always has the
                // smaller local x.
                if (first != null && second != null
                    && p.transform.InverseTransformPoint(first.position).x > p.transform.InverseTransformPoint(second.position).x)
                {
                    Transform swap = first;
                    first = second;
                    second = swap;
                }
                _legLeft = first;
                _legRight = second;
                Plugin.Debug("[ride] rider bones: spine " + (_leanBone != null) + ", thighs "
                    + (first != null ? first.name : "-") + " / " + (second != null ? second.name : "-"));
                if (_leanBone == null) return;
            }
            Vector3 right = p.transform.right;
            Vector3 forward = p.transform.forward;
            // A bone is turned only after the animator has rewritten it. Turning it again without
            // that would add the lean every frame and spin it.
            if (Fresh(_leanBone, _leanSet))
            {
                // Lean turns about the player's world right axis. The frame's bone turn then goes
                // on top in local space.
                if (Mathf.Abs(lean) >= 0.01f) _leanBone.rotation = Quaternion.AngleAxis(lean, right) * _leanBone.rotation;
                TurnBone(_leanBone, f);
                _leanSet = _leanBone.localRotation;
            }
            // Both legs lift by the same angle about the right axis, but spread about the forward
            // axis with opposite signs, so they open symmetrically.
            Quaternion up = Quaternion.AngleAxis(-legsUp, right);
            bool legs = Mathf.Abs(legsUp) >= 0.01f || Mathf.Abs(legsOut) >= 0.01f;
            if (_legLeft != null && Fresh(_legLeft, _leftSet))
            {
                if (legs) _legLeft.rotation = up * Quaternion.AngleAxis(-legsOut, forward) * _legLeft.rotation;
                TurnBone(_legLeft, f);
                _leftSet = _legLeft.localRotation;
            }
            if (_legRight != null && Fresh(_legRight, _rightSet))
            {
                if (legs) _legRight.rotation = up * Quaternion.AngleAxis(legsOut, forward) * _legRight.rotation;
                TurnBone(_legRight, f);
                _rightSet = _legRight.localRotation;
            }
            if (!bones) return;
            for (int i = 0; i < f.Bones.Length; i++)
            {
                Transform bone;
                // Spine and thighs were already turned above together with the tuning, so they are
                // skipped here.
                if (!_riderBones.TryGetValue(f.Bones[i], out bone) || bone == _leanBone || bone == _legLeft || bone == _legRight) continue;
                Quaternion last;
                // A bone still at the rotation written last frame wasn't reset by the animator, so
                // turning it again would compound.
                if (_turned.TryGetValue(bone, out last) && Quaternion.Angle(bone.localRotation, last) <= 0.01f) continue;
                bone.localRotation = bone.localRotation * f.Turn[i];
                _turned[bone] = bone.localRotation;
            }
        }

        /// <summary>
        /// Applies only the first frame entry whose name matches the bone. It does nothing without
        /// a frame or bone list.
        /// </summary>
        static void TurnBone(Transform bone, RiderMotion.Frame f)
        {
            if (f == null || f.Bones == null) return;
            for (int i = 0; i < f.Bones.Length; i++)
            {
                if (f.Bones[i] == bone.name)
                {
                    bone.localRotation = bone.localRotation * f.Turn[i];
                    return;
                }
            }
        }

        // The animator rewrote the bone since we last turned it.
        static bool Fresh(Transform bone, Quaternion lastSet)
        {
            // More than 0.01° from the last written rotation means the animator has reset the bone
            // since.
            return Quaternion.Angle(bone.localRotation, lastSet) > 0.01f;
        }

        /// <summary>
        /// Missing or unparsable config gives 0, so an unset column doesn't turn anything.
        /// </summary>
        float SeatNumber(int index, float min, float max)
        {
            float v;
            if (!SeatValue(index, out v)) return 0f;
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>
        /// Pose priority: sea mounts use the default, game mounts use their game saddle's
        /// animation, otherwise column 4 of the seat config is used when it begins with "attach_",
        /// and the default is used in every other case.
        /// </summary>
        internal string Pose()
        {
            if (Sea.IsSeaMount(_c)) return DefaultPose;
            Sadle game = GameSadle();
            if (game != null) return game.m_attachAnimation;
            string pose = SeatText(4);
            if (!pose.StartsWith("attach_")) return DefaultPose;
            return pose;
        }

        /// <summary>
        /// Seat config rows are separated by commas, and their fields by colons, with the kind
        /// first. The first row for this kind that has the column wins, and no match gives "".
        /// </summary>
        string SeatText(int index)
        {
            string kind = Kind(_c.gameObject);
            foreach (string row in (Plugin.SeatHeights.Value ?? "").Split(','))
            {
                string[] parts = row.Split(':');
                if (parts.Length > index && string.Equals(parts[0].Trim(), kind, StringComparison.OrdinalIgnoreCase))
                    return parts[index].Trim();
            }
            return "";
        }

        Transform Back()
        {
            // The first result is cached, so the bone search runs at most until a bone is found.
            if (_trunk != null) return _trunk;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // A bone named "Spine1" anywhere under the creature is preferred. Otherwise
                // SpineNear picks one.
                if (t.name == "Spine1")
                {
                    _trunk = t;
                    break;
                }
            }
            if (_trunk == null) _trunk = SpineNear(Vector3.zero);
            if (_trunk != null) Plugin.Debug("[ride] " + _c.name + ": saddle rides on bone " + _trunk.name);
            return _trunk;
        }

        // The bone's rest place relative to the creature: from the prefab's own untouched copy.
        Matrix4x4 BackRest(Transform bone)
        {
            // Returns the bone's rest matrix relative to the creature root. Drake.RestOf is tried
            // first. Otherwise the bone's name path is followed through the prefab's own copy and
            // its local TRS values are multiplied up to the prefab root.
            Matrix4x4 rest;
            if (Drake.RestOf(_c, bone, out rest)) return rest;
            List<Transform> chain = new List<Transform>();
            // Names from the bone up to, but not including, the creature root. They are walked
            // back top-down with Find, one child level at a time.
            for (Transform t = bone; t != null && t != transform; t = t.parent) chain.Add(t);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
            Transform found = prefab != null ? prefab.transform : null;
            for (int i = chain.Count - 1; i >= 0 && found != null; i--) found = found.Find(chain[i].name);
            if (found != null)
            {
                Matrix4x4 m = Matrix4x4.identity;
                for (Transform t = found; t != null && t != prefab.transform; t = t.parent)
                    m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
                return m;
            }
            // Without a prefab match the live, possibly animated, pose is used.
            return transform.worldToLocalMatrix * bone.localToWorldMatrix;
        }

        /// <summary>
        /// Like SetOnBack, but it also reparents t to the back bone and recomputes the rest matrix
        /// without caching it. With no back bone, t goes under the creature root with the pose as
        /// given.
        /// </summary>
        void OnBack(Transform t, Vector3 pos, Quaternion rot, float scale)
        {
            Transform back = Back();
            if (back == null)
            {
                t.SetParent(transform, false);
                t.localPosition = pos;
                t.localRotation = rot;
                t.localScale = Vector3.one * scale;
                return;
            }
            Matrix4x4 rest = BackRest(back);
            Matrix4x4 inv = rest.inverse;
            float bs = Mathf.Max(0.0001f, rest.lossyScale.x);
            t.SetParent(back, false);
            t.localPosition = inv.MultiplyPoint3x4(pos);
            t.localRotation = inv.rotation * rot;
            t.localScale = Vector3.one * (scale / bs);
        }

        /// <summary>
        /// Shows another player as seated on this client. The pose bool is set on their animator
        /// every frame and is switched off when the rider changes, leaves, or the pose name
        /// changes. The local player is excluded because their own ride sets their pose.
        /// </summary>
        void OtherRiderPose()
        {
            Player who = null;
            if (_othersRide && Plugin.Enabled.Value)
            {
                who = Leash.FindPlayer(_nv.GetZDO().GetLong(RiderKey, 0L));
                if (who == Player.m_localPlayer) who = null;
            }
            if (_otherRider != null && _otherRider != who)
            {
                SetPose(_otherRider, _otherPose, false);
                _otherRider = null;
            }
            if (who == null) return;
            string pose = Pose();
            if (_otherRider == null || pose != _otherPose)
            {
                if (_otherRider != null) SetPose(_otherRider, _otherPose, false);
                Animator a = who.GetComponentInChildren<Animator>();
                Plugin.Debug("[ride] " + who.GetPlayerName() + " rides " + _c.name + " here: their riding pose " + pose
                    + (a != null && a.GetBool(pose) ? " had come with them" : " had NOT come with them: put on"));
                _otherRider = who;
                _otherPose = pose;
            }
            SetPose(who, pose, true);
        }

        static void SetPose(Player p, string pose, bool on)
        {
            // Writes the animator bool only when it differs. A null player or empty pose is
            // ignored.
            if (p == null || string.IsNullOrEmpty(pose)) return;
            Animator a = p.GetComponentInChildren<Animator>();
            if (a != null && a.GetBool(pose) != on) a.SetBool(pose, on);
        }

        void Update()
        {
            // Runs every frame. The rest of Update is throttled to once every 0.5 s.
            if (_otherRider != null || _othersRide) OtherRiderPose();
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.5f;
            Drake.KeepSize(_c);
            if (_fitVersion != Plugin.FitVersion)
            {
                // The fit numbers changed, so a new saddle is made.
                _fitVersion = Plugin.FitVersion;
                // The model is destroyed here and rebuilt further down in the same pass, with the
                // new fit numbers.
                if (_look3d != null) { Destroy(_look3d); _look3d = null; }
                if (_seat != null && !Sea.IsSeaMount(_c)) PlaceSeat();
            }
            // The ZDO names a rider who isn't the local player, so a seat is made here for their
            // pose and rotation.
            if (Riding != this && _nv != null && _nv.IsValid() && _nv.GetZDO().GetLong(RiderKey) != 0)
            {
                // Someone else rides this animal: it needs a seat here too.
                if (_seat == null)
                {
                    GameObject seat = new GameObject("Evremex_Seat");
                    seat.transform.SetParent(transform, false);
                    _seat = seat.transform;
                    PlaceSeat();
                    Plugin.Debug("[ride] seat made for another player's ride on " + _c.name);
                }
                _othersRide = true;
            }
            else _othersRide = false;
            bool saddled = Plugin.Enabled.Value && _c != null && _nv != null && _nv.IsValid()
                && Saddled(_c) && !Sea.IsSeaMount(_c);
            // A changed saddle tier, or a game saddle put on or taken off since the model was
            // built, discards the model. The build below runs in the same pass.
            if (saddled && _look3d != null && _lookTier != SaddleTier(_c))
            { Destroy(_look3d); _look3d = null; }
            if (saddled && _look3d != null && _gameSaddle
                && GameSaddleOn() != _gameSaddleWasOn)
            { Destroy(_look3d); _look3d = null; }
            // The build ends this pass early. The next check waits for the next half-second.
            if (saddled && _look3d == null)
            {
                _lookTier = SaddleTier(_c);
                _look3d = MakeSaddle();
                return;
            }
            if (!saddled && _look3d != null) { Destroy(_look3d); _look3d = null; }
        }

        void OnDestroy()
        {
            // Removes the saddle model and switches off the pose still set on another rider.
            if (_look3d != null) Destroy(_look3d);
            if (_otherRider != null) SetPose(_otherRider, _otherPose, false);
        }

        // GAME SADDLES are replaced: their recipes go off and the game's own saddle item
        // isn't accepted by the animal.
        static readonly string[] GameMounts = { "Lox", "Asksvin", "Moose" };
        /// <summary>
        /// Item prefab names that any Tameable prefab uses as its saddle item. FindGameSaddles
        /// fills it.
        /// </summary>
        static readonly HashSet<string> _gameSaddles = new HashSet<string>();
        /// <summary>
        /// _gameSaddle marks a model taken from the game's own saddle. _gameSaddleWasOn records
        /// whether that saddle was worn at build time, so Update rebuilds when it changes.
        /// </summary>
        bool _gameSaddle, _gameSaddleWasOn;
        /// <summary>
        /// The game saddle's attach point while riding a game mount, otherwise null. LateUpdate
        /// copies it into the seat.
        /// </summary>
        Transform _gameSeat;

        /// <summary>
        /// Collects saddle item names from all prefabs that have a Tameable. HashSet.Add returns
        /// false for names already seen, so each is logged once.
        /// </summary>
        static void FindGameSaddles()
        {
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Tameable t = prefab != null ? prefab.GetComponent<Tameable>() : null;
                if (t != null && t.m_saddleItem != null && _gameSaddles.Add(t.m_saddleItem.gameObject.name))
                    Plugin.Debug("[saddle] the game's " + t.m_saddleItem.gameObject.name + " (" + prefab.name + ") is replaced by Evremex saddles");
            }
        }

        /// <summary>
        /// Turns off every enabled recipe whose item is in the game-saddle set. It needs both
        /// ObjectDB recipes and ZNetScene prefabs; with no scene yet the set stays empty and
        /// nothing is turned off.
        /// </summary>
        static void NoGameSaddleRecipes()
        {
            if (!Plugin.Enabled.Value || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;
            FindGameSaddles();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r != null && r.m_item != null && r.m_enabled && _gameSaddles.Contains(r.m_item.gameObject.name))
                {
                    r.m_enabled = false;
                    Plugin.Debug("[saddle] the game's " + r.m_item.gameObject.name + " recipe is off");
                }
            }
        }

        /// <summary>
        /// Runs after ObjectDB wakes. The ZNetScene hook below repeats the work, so whichever wakes
        /// later finds both in place.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void OnObjectDB() { NoGameSaddleRecipes(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void OnScene() { NoGameSaddleRecipes(); }

        /// <summary>
        /// Refuses a game saddle item on any tame. The item matches by its drop prefab name, or by
        /// sharing the animal's saddle item name while not being one of the six tiers. The call is
        /// reported as handled and the original is skipped.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "UseItem")]
        static bool NoGameSaddle(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Plugin.Enabled.Value || item == null) return true;
            bool game = item.m_dropPrefab != null && _gameSaddles.Contains(item.m_dropPrefab.name);
            if (!game && __instance.m_saddleItem != null)
                game = item.m_shared.m_name == __instance.m_saddleItem.m_itemData.m_shared.m_name && !IsSaddle(item);
            if (!game) return true;
            if (user != null) user.Message(MessageHud.MessageType.Center, "This animal takes a Evremex saddle.");
            __result = true;
            return false;
        }

        /// <summary>
        /// Returns the game's saddle component only for the kinds in GameMounts, and only when its
        /// attach point and attach animation are both set.
        /// </summary>
        Sadle GameSadle()
        {
            if (!IsGameMount()) return null;
            Tameable t = _c.GetComponent<Tameable>();
            if (t == null || t.m_saddle == null || t.m_saddle.m_attachPoint == null
                || string.IsNullOrEmpty(t.m_saddle.m_attachAnimation)) return null;
            return t.m_saddle;
        }

        bool IsGameMount()
        {
            string t = Kind(gameObject);
            foreach (string m in GameMounts) if (string.Equals(t, m, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Reads the game's own saddle flag from the creature's ZDO.
        /// </summary>
        bool GameSaddleOn()
        {
            Tameable t = _c != null ? _c.GetComponent<Tameable>() : null;
            ZNetView v = Leash.View(_c);
            return t != null && t.m_saddle != null && v != null && v.IsValid()
                && v.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
        }

        /// <summary>
        /// If the game's saddle is already worn, an empty placeholder is returned, so _look3d is
        /// set and no second saddle is built. Otherwise the game saddle part is copied and cleaned,
        /// then placed under the same parent with the same local pose. It returns null, and clears
        /// _gameSaddle, when the copy has nothing to render.
        /// </summary>
        GameObject GameSaddleLook()
        {
            Tameable t = _c.GetComponent<Tameable>();
            if (t == null || t.m_saddle == null) return null;
            _gameSaddle = true;
            _gameSaddleWasOn = GameSaddleOn();
            Transform g = t.m_saddle.transform;
            if (_gameSaddleWasOn)
            {
                // The game's saddle is already on: it shows as it is.
                Plugin.Debug("[ride] " + _c.name + " wears the game's own saddle too: that one shows");
                GameObject shown = new GameObject("Evremex_SaddleLook");
                shown.transform.SetParent(transform, false);
                return shown;
            }
            // A COPY, made inactive so its parts' awake scripts don't run mid-copy, cleaned,
            // then put under this creature at the saddle's own place.
            GameObject hold = new GameObject("Evremex_SaddleTmp");
            // The holder is made inactive before copying, so the copy is born inactive and its
            // Awake methods don't run while it is being stripped.
            hold.SetActive(false);
            GameObject c = Instantiate(g.gameObject, hold.transform, false);
            c.name = "Evremex_SaddleLook";
            // Removal is repeated three times, so components that couldn't be removed while others
            // still depended on them go on a later pass.
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour mb in c.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) DestroyImmediate(mb);
            foreach (Collider co in c.GetComponentsInChildren<Collider>(true)) DestroyImmediate(co);
            foreach (Rigidbody rb in c.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
            // Shares the game saddle's parent and local pose, so the copy follows the same bone as
            // the game's saddle would.
            c.transform.SetParent(g.parent, false);
            c.transform.localPosition = g.localPosition;
            c.transform.localRotation = g.localRotation;
            c.transform.localScale = g.localScale;
            Destroy(hold);
            c.SetActive(true);
            int renderers = 0;
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; renderers++; }
            if (renderers == 0) { Destroy(c); _gameSaddle = false; return null; }
            Plugin.Debug("[ride] saddle shown on " + _c.name + ": the game's own " + g.name
                + " (" + renderers + " parts)");
            return c;
        }

        /// <summary>
        /// Builds the leather saddle. Its width comes from the body collider, scaled by fit column
        /// 9. Its top is placed at the seat, then offsets and turns from Fit are applied. The
        /// result is reparented onto the back bone. Game mounts try their own saddle first.
        /// </summary>
        GameObject MakeSaddle()
        {
            if (ObjectDB.instance == null) return null;
            _gameSaddle = false;
            if (IsGameMount())
            {
                // A creature that has a game saddle of its own shows that one.
                GameObject gl = GameSaddleLook();
                if (gl != null) return gl;
            }
            GameObject holder = new GameObject("Evremex_SaddleLook");
            holder.transform.SetParent(transform, false);
            string made = null;
            // Fit from the body shape: how wide across the flanks the creature is.
            Collider bodyCol = _c.GetComponent<Collider>();
            if (bodyCol == null) bodyCol = _c.GetComponentInChildren<Collider>();
            float lossy = Mathf.Max(0.01f, transform.lossyScale.x);
            // The collider's world width is divided by the root's scale to get root-local units. A
            // capsule of radius 0.5 at scale 1 gives width 1, so width = 0.5 and half = 0.5 × 1.1
            // × 0.4 = 0.22.
            float width = 0.5f * BodyWidth(bodyCol) / lossy;		// half width, metres, work scale
            float half = width * SaddleSize * 0.4f;	// back half across
            float[] tune = Fit();
            // Fit column 9 multiplies the width, clamped to 0.2..3. Columns 10 and 11 go to the
            // mesh builder.
            half *= Mathf.Clamp(tune[8], 0.2f, 3f);
            GameObject rendererHolder = new GameObject("model");
            rendererHolder.transform.SetParent(holder.transform, false);
            rendererHolder.AddComponent<MeshFilter>().sharedMesh = SaddleMesh.Build(half, tune[9], tune[10]);
            rendererHolder.AddComponent<MeshRenderer>().sharedMaterial = SaddleMesh.Material(SaddleTier(_c));
            made = "leather (back half width " + half.ToString("0.00") + ")";
            foreach (Collider co in holder.GetComponentsInChildren<Collider>(true)) Destroy(co);
            foreach (MonoBehaviour mb in holder.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(mb);
            foreach (Rigidbody rb in holder.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            int parts = 0;
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; parts++; }
            // A model with no enabled renderer is dropped, and null tells Update to try again on
            // the next pass.
            if (parts == 0) { Destroy(holder); return null; }
            Transform t = holder.transform;
            t.localPosition = Vector3.zero;
            t.localScale = Vector3.one;
            // Fit column 1 scales the whole saddle, clamped to 0.05..5.
            float s = Mathf.Clamp(tune[0], 0.05f, 5f);
            t.localScale = Vector3.one * s;
            // Bounds are taken in creature-root space after scaling, so the placement below uses
            // real sizes.
            Bounds b = LocalBounds(holder);
            // The saddle's top goes to the seat, then the fit numbers move it.
            Vector3 seat = new Vector3(0f, SeatHeight(), SeatAhead());
            // Centres the model over the seat in x and z, with its top 0.05 above seat height,
            // then adds side, up and ahead from the fit. With seat height 1.5 and bounds max y
            // 0.2, the model moves up 1.35 and its top ends at 1.55.
            Vector3 place = new Vector3(seat.x - b.center.x, seat.y - b.max.y + 0.05f, seat.z - b.center.z)
                + new Vector3(tune[7], tune[1], tune[2]);
            t.localPosition += place;
            // Local axes (x pitch, y yaw, z roll) turn the saddle around its own middle.
            Vector3 rest = b.center + place;
            // Yaw (column 6), pitch (column 4) and roll (column 7) turn the model about its own
            // placed centre, so turning doesn't shift it off the seat.
            Quaternion turn = Quaternion.AngleAxis(tune[5], Vector3.up) * Quaternion.AngleAxis(-tune[3], Vector3.right)
                * Quaternion.AngleAxis(-tune[6], Vector3.forward);
            t.localRotation = turn * t.localRotation;
            t.localPosition = rest + turn * (t.localPosition - rest);
            // The root-space rest pose is saved for MoveSaddle. OnBack then moves the model onto
            // the back bone. Clearing _backFor makes EnsureBack recompute for the new setup.
            _saddleLocalPos = t.localPosition;
            _saddleLocalRot = t.localRotation;
            OnBack(t, _saddleLocalPos, _saddleLocalRot, s);
            _saddleCentre = rest;
            _saddleK = s;
            _saddleMoved = false;
            _backFor = null;
            Plugin.Debug("[ride] saddle shown on " + _c.name + " from " + made + ", scale " + s.ToString("0.00"));
            return holder;
        }

        internal static string Kind(GameObject g)
        {
            // Strips "_spiritcaller", then "_sleeping", and maps Deer_White to Deer, so variants
            // share config rows. Because of that order, "A_sleeping_spiritcaller" becomes "A", but
            // "A_spiritcaller_sleeping" becomes "A_spiritcaller".
            string name = Utils.GetPrefabName(g);
            if (name.EndsWith("_spiritcaller", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - "_spiritcaller".Length);
            if (name.EndsWith("_sleeping", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - "_sleeping".Length);
            if (string.Equals(name, "Deer_White", StringComparison.OrdinalIgnoreCase)) name = "Deer";
            return name;
        }

        internal static string FitKey(Character c)
        {
            return Kind(c.gameObject) + "-Leather";
        }

        // scale, up, ahead, pitch, (Asksvin flag), yaw, roll, side, width, two shape numbers
        float[] Fit()
        {
            // Defaults are scale 1, all offsets and turns 0, width 1, and shape numbers 0.8 and 0.
            // Rows look like "Kind-Leather:v1:…:v11", where value i goes to slot i-1 and
            // unparsable values keep the slot. "Boar-Leather:1.2:0.1" gives scale 1.2 and up 0.1.
            // A later matching row overwrites an earlier one.
            string prefab = Utils.GetPrefabName(_c.gameObject);
            float[] fit = { 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0.8f, 0f };
            fit[4] = string.Equals(prefab, "Asksvin", StringComparison.OrdinalIgnoreCase) ? 1f : 0f;
            string key = FitKey(_c);
            foreach (string row in (Plugin.SaddleFit.Value ?? "").Split(','))
            {
                string[] parts = row.Split(':');
                if (parts.Length < 2 || !string.Equals(parts[0].Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                for (int i = 1; i < parts.Length && i <= 11; i++)
                {
                    float v;
                    if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) fit[i - 1] = v;
                }
                // A scale of 0.01 or less from the config is reset to 1, so the saddle can't
                // shrink to nothing.
                if (fit[0] <= 0.01f) fit[0] = 1f;
            }
            return fit;
        }

        /// <summary>
        /// Each enabled mesh's eight bounding corners are carried into creature-root space and
        /// wrapped in one box. It returns empty bounds at the origin when there is no mesh.
        /// </summary>
        Bounds LocalBounds(GameObject holder)
        {
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (MeshFilter mf in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer r = mf.GetComponent<Renderer>();
                if (mf.sharedMesh == null || r == null || !r.enabled) continue;
                Bounds mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else bounds.Encapsulate(local);
                }
            }
            return bounds;
        }

        // The mount's camera: behind the animal, aimed at the top of its body.
        static bool _camSet;
        /// <summary>
        /// False until the first smoothed position is set. It is cleared whenever the ride ends, so
        /// the next ride starts at the creature.
        /// </summary>
        static bool _camWorldSet;
        /// <summary>
        /// Aim blend, 0..1. It moves at ShoulderSpeed per second while the ridden drake is aiming.
        /// </summary>
        static float _shoulder;
        /// <summary>
        /// Smoothed camera anchor and its SmoothDamp velocity, carried between frames by Post.
        /// </summary>
        static Vector3 _camWorld, _camVel;
        static float _camRoll, _camLog;
        /// <summary>
        /// The game camera's zoom distance, read each frame. If the field isn't found, 4 m is used.
        /// </summary>
        static readonly System.Reflection.FieldInfo CamDistance = AccessTools.Field(typeof(GameCamera), "m_distance");

        /// <summary>
        /// Runs after the game's camera update and replaces its position while the local player
        /// rides a land mount. The camera sits behind a smoothed anchor above the creature, slides
        /// to the shoulder while aiming, stops short of walls, and eases its roll.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        static void FloatingCamera(GameCamera __instance)
        {
            Mount m = Riding;
            Player p = Player.m_localPlayer;
            if (m == null || p == null || !Plugin.Enabled.Value || m._c == null || Sea.IsSeaMount(m._c)
                || !p.IsAttached()) { _camSet = false; _camWorldSet = false; return; }
            Vector3 post = Post(m);
            Transform trans = __instance.transform;
            Vector3 back = -trans.forward;
            float dist = CamDistance != null ? (float)CamDistance.GetValue(__instance) : 4f;
            if (dist < 0.5f) dist = 0.5f;
            // Aiming: the camera slides sideways off the animal and pulls closer.
            // Time-based, so the slide is the same on any framerate.
            bool aiming = Drake.Aiming && Drake.Is(m._c);
            // Moves by time, not by frame: at 4 per second a full slide takes 0.25 s at any
            // framerate.
            _shoulder = Mathf.MoveTowards(_shoulder, aiming ? 1 : 0, Time.deltaTime * ShoulderSpeed);
            if (_shoulder > 0f)
            {
                // SmoothStep eases both ends. The sideways shift is cut to 0.1 short of any
                // blocking surface between the anchor and the shoulder.
                float blend = Mathf.SmoothStep(0f, 1f, _shoulder);
                Vector3 shift = Vector3.ProjectOnPlane(trans.right, Vector3.up).normalized * ShoulderSide * blend
                    + Vector3.up * ShoulderUp * blend;
                float reach = shift.magnitude;
                RaycastHit shiftHit;
                if (reach > 0.01f && Physics.SphereCast(post, Mathf.Max(0.05f, __instance.m_raycastWidth),
                    shift / reach, out shiftHit, reach, __instance.m_blockCameraMask, QueryTriggerInteraction.Ignore))
                    shift = shift / reach * Mathf.Max(0f, shiftHit.distance - 0.1f);
                post += shift;
                // The distance pulls toward 0.6 of the zoom, never below 1.5 m: zoom 6 aims for
                // 3.6 and zoom 2 for 1.5.
                dist = Mathf.Lerp(dist, Mathf.Max(1.5f, dist * ShoulderDistance), blend);
            }
            RaycastHit hit;
            // Stops 0.1 short of anything behind the anchor, but no closer than 0.3 m.
            if (Physics.SphereCast(post, Mathf.Max(0.05f, __instance.m_raycastWidth), back, out hit,
                dist, __instance.m_blockCameraMask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.3f, hit.distance - 0.1f);
            Vector3 pos = post + back * dist;
            trans.position = pos;
            // The camera's roll eases toward the tilt of the view, scaled by the camera tilt setting.
            if (Mathf.Abs(trans.forward.y) < 0.98f)
            {
                Quaternion o = Quaternion.LookRotation(trans.forward, Vector3.up);
                // Measures the camera's current roll against level. Scaled by CameraTilt and
                // clamped to ±15°, it eases in at rate 2, about 86% after one second.
                float angle = Vector3.SignedAngle(o * Vector3.up, trans.up, trans.forward);
                float want = Mathf.Clamp(angle * Plugin.CameraTilt.Value, -15f, 15f);
                _camRoll = Mathf.Lerp(_camRoll, want, 1f - Mathf.Exp(-2f * Time.deltaTime));
                trans.rotation = Quaternion.AngleAxis(_camRoll, trans.forward) * o;
            }
            if (Time.time > _camLog)
            {
                _camLog = Time.time + 2f;
                Plugin.Debug("[camera] floating on " + m._c.name + ": distance " + dist.ToString("0.0")
                    + ", height " + (post.y - m.transform.position.y).ToString("0.00"));
            }
        }

        // Where the camera wants to be this frame: above the animal, smoothed.
        static Vector3 Post(Mount m)
        {
            // The target is (seat height + 1) × root scale above the creature. Horizontal
            // smoothing takes 0.1 s and height 0.45 s, so bumps are damped more than turns. A
            // target more than 5 m away (25 = 5²) resets the anchor and its velocity.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 now = m.transform.position;
            Vector3 wanted = now + Vector3.up * ((m.SeatHeight() + 1f) * m.transform.lossyScale.y);
            // A fresh ride (or a teleport) starts at the animal, not somewhere old.
            if (!_camWorldSet || (_camWorld - wanted).sqrMagnitude > 25f)
            {
                _camWorld = wanted; _camVel = Vector3.zero; _camWorldSet = true;
            }
            Vector3 v = new Vector3(_camVel.x, 0, _camVel.z);
            Vector3 pos = Vector3.SmoothDamp(new Vector3(_camWorld.x, 0, _camWorld.z),
                new Vector3(wanted.x, 0, wanted.z), ref v, 0.1f, Mathf.Infinity, dt);
            float vy = _camVel.y;
            float y = Mathf.SmoothDamp(_camWorld.y, wanted.y, ref vy, 0.45f, Mathf.Infinity, dt);
            _camWorld = new Vector3(pos.x, y, pos.z);
            _camVel = new Vector3(v.x, vy, v.z);
            return _camWorld;
        }

        void PlaceSeat()
        {
            // Sea mounts keep the seat directly under the root at seat height and ahead, with no
            // bone. Land mounts put it on the back bone through OnBack.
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
            // Facing is set in world space after parenting, so the seat faces the creature
            // whatever the bone's rotation.
            _seat.rotation = transform.rotation;
            // Rest position on the bone, which MoveSeat offsets from. Clearing _backFor forces
            // EnsureBack to recompute.
            _seatBase = _seat.localPosition;
            _seatMoved = false;
            _backFor = null;
        }

        internal static float BodyWidth(Collider body)
        {
            // Full width of the body collider, using the larger of the x and z scales for round
            // shapes. A box takes the smaller of its scaled x and z sizes: size (1, ·, 3) at scale
            // 1 gives 1. Without a collider, or with bounds of 0.05 or less, 0.6 is used.
            if (body == null) return 0.6f;
            Vector3 scale = body.transform.lossyScale;
            float s = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            CapsuleCollider capsule = body as CapsuleCollider;
            if (capsule != null) return 2f * capsule.radius * s;
            SphereCollider sphere = body as SphereCollider;
            if (sphere != null) return 2f * sphere.radius * s;
            BoxCollider box = body as BoxCollider;
            if (box != null) return Mathf.Min(box.size.x * Mathf.Abs(scale.x), box.size.z * Mathf.Abs(scale.z));
            Vector3 size = body.bounds.size;
            if (!(size.x > 0.05f) || !(size.z > 0.05f)) return 0.6f;
            return Mathf.Min(size.x, size.z);
        }

        // The pelvis or hip if there is one, otherwise the spine bone nearest the root.
        Transform SpineNear(Vector3 at)
        {
            // Ignores bones whose names mark a side. The first "pelvis" or "hip" bone wins.
            // Otherwise the "spine" or "back" bone with the fewest parents up to the creature root
            // is chosen, and failing that the mesh's root bone.
            SkinnedMeshRenderer smr = _c.GetComponentInChildren<SkinnedMeshRenderer>();
            if (smr == null || smr.bones == null) return null;
            Transform hip = null;
            Transform spine = null;
            int best = int.MaxValue;
            foreach (Transform bone in smr.bones)
            {
                if (bone == null) continue;
                string n = bone.name.ToLowerInvariant();
                if (n.EndsWith(".l") || n.EndsWith(".r") || n.EndsWith("_l") || n.EndsWith("_r")
                    || n.Contains("left") || n.Contains("right")) continue;
                if (hip == null && (n.Contains("pelvis") || n.Contains("hip"))) hip = bone;
                if (n.Contains("spine") || n.Contains("back"))
                {
                    int depth = 0;
                    for (Transform t = bone; t != null && t != transform; t = t.parent) depth++;
                    if (depth < best)
                    {
                        best = depth;
                        spine = bone;
                    }
                }
            }
            if (hip != null) return hip;
            if (spine != null) return spine;
            return smr.rootBone;
        }

        /// <summary>
        /// Saddled means a tier above 0 in the ZDO.
        /// </summary>
        internal static bool Saddled(Character c) { return SaddleTier(c) > 0; }

        internal static int SaddleTier(Character c)
        {
            ZNetView v = Leash.View(c);
            if (v == null || !v.IsValid()) return 0;
            // Clamped to 0..6, so a stray ZDO value still indexes the tier tables safely.
            return Mathf.Clamp(v.GetZDO().GetInt(SaddleKey, 0), 0, 6);
        }

        /// <summary>
        /// Returns 0 without a valid network view, the same as when nobody rides.
        /// </summary>
        internal static long RiderOf(Character c)
        {
            ZNetView v = Leash.View(c);
            if (v == null || !v.IsValid()) return 0L;
            return v.GetZDO().GetLong(RiderKey, 0L);
        }

        /// <summary>
        /// Height of the collider's top above the creature's position, 0 without a collider.
        /// BigEnough compares it with RideMinHeight.
        /// </summary>
        static float Height(Character c)
        {
            Collider col = c.GetComponent<Collider>();
            if (col == null) col = c.GetComponentInChildren<Collider>();
            if (col == null) return 0f;
            return col.bounds.max.y - c.transform.position.y;
        }

        internal static bool BigEnough(Character c) { return Height(c) >= Plugin.RideMinHeight.Value; }

        /// <summary>
        /// Young animals and prefabs named in the NotRideable list (comma separated, case ignored)
        /// can't be ridden.
        /// </summary>
        internal static bool Rideable(Character c)
        {
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (Herd.Young(c)) return false;
            foreach (string n in (Plugin.NotRideable.Value ?? "").Split(','))
                if (string.Equals(n.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Seat config column 1, otherwise 92% of body height with a 0.5 m minimum: height 2 gives
        /// 1.84.
        /// </summary>
        float SeatHeight()
        {
            float v;
            if (SeatValue(1, out v)) return v;
            return Mathf.Max(0.5f, Height(_c) * 0.92f);
        }

        float SeatAhead()
        {
            float v;
            if (!SeatValue(2, out v)) return 0f;
            return v;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same under every locale. The first
        /// matching row with a parsable column wins.
        /// </summary>
        bool SeatValue(int index, out float value)
        {
            value = 0f;
            string kind = Kind(_c.gameObject);
            foreach (string row in (Plugin.SeatHeights.Value ?? "").Split(','))
            {
                string[] parts = row.Split(':');
                if (parts.Length > index && string.Equals(parts[0].Trim(), kind, StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing while another ride is active or Sea.RefuseRide objects. It takes ownership
        /// before writing the ZDO, frees the animal from leash and tie, places the seat, and
        /// records the rider. It resets steering state and sets Riding before attaching, so Drive
        /// and the patches see this ride from the first frame.
        /// </summary>
        void Ride(Player p)
        {
            if (Riding != null) return;
            if (SeaRescue.RefuseRide(p, _c)) return;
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
            Orders.Rode(_c);
            _move = Vector3.zero;
            _heading = Sea.IsSeaMount(_c) ? Sea.Facing(_c) : transform.forward;
            _heading.y = 0f;
            _speed = 0f;
            _seaSpeed = 0f;
            _autoRun = false;
            _autoSprint = false;
            Riding = this;
            if (Sea.IsSeaMount(_c)) Sea.OnRide(_c);
            if (Drake.Is(_c)) Drake.OnRide(_c);
            // Sets the recorded peak air height to where the player stands.
            ResetFall(p, p.transform.position.y);
            // The player becomes this Mount's doodad controller before attaching, so input reaches
            // ApplyControlls.
            p.StartDoodadControl(this);
            Sadle game = GameSadle();
            _gameSeat = game != null ? game.m_attachPoint : null;
            // Game mounts attach at the game's own attach point with its animation and detach
            // offset. Other mounts attach at _seat with Pose() and a 0.5 m upward detach offset.
            if (game != null)
            {
                _seat.position = _gameSeat.position;
                _seat.rotation = _gameSeat.rotation;
                p.AttachStart(_gameSeat, _c.gameObject, true, false, false, game.m_attachAnimation, game.m_detachOffset, null);
                Plugin.Debug("[ride] " + _c.name + ": the game's own seat and pose (" + game.m_attachAnimation + ")");
            }
            else
            {
                p.AttachStart(_seat, _c.gameObject, true, false, false, Pose(), Vector3.up * 0.5f, null);
            }
            p.Message(MessageHud.MessageType.Center, "Riding " + _c.GetHoverName()
                + (Sea.IsSeaMount(_c) ? ". Crouch to get off."
                    : Drake.Is(_c) ? ". Jump climbs, crouch goes down. E to get off near the ground." : ". E to get off."));
            Plugin.Debug("[ride] on " + _c.name + ", seat at " + _seat.localPosition.ToString("0.00")
                + ", speeds: walk " + _c.m_walkSpeed.ToString("0.0") + ", jog " + _c.m_speed.ToString("0.0")
                + ", run " + _c.m_runSpeed.ToString("0.0") + ", swim " + _c.m_swimSpeed.ToString("0.0") + " m/s");
        }

        /// <summary>
        /// Clears Riding, and clears RiderKey only when this client owns the ZDO and the key names
        /// this player. It detaches the player and puts them down beside the creature, or on a ship
        /// for sea mounts, then stops the AI, calms it and sets its home at the spot.
        /// </summary>
        public void OnUseStop(Player player)
        {
            if (Riding == this) Riding = null;
            _gameSeat = null;
            if (_nv != null && _nv.IsValid() && _nv.IsOwner() && _nv.GetZDO().GetLong(RiderKey, 0L) == player.GetPlayerID())
                _nv.GetZDO().Set(RiderKey, 0L);
            if (player.IsAttached()) player.AttachStop();
            if (_c != null)
            {
                bool sea = Sea.IsSeaMount(_c);
                if (sea) Sea.OnGetOff(_c);
                if (Drake.Is(_c)) Drake.OnGetOff(_c);
                // A land mount's rider goes beside the animal. A sea mount's rider goes there only
                // when Sea.PlaceOnShip returns false.
                if (!sea || !Sea.PlaceOnShip(player, _c)) player.transform.position = Beside();
                if (!sea) Land(player, player.transform.position);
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

        /// <summary>
        /// Places the player now and again after one physics step, in case the first step pushed
        /// them away.
        /// </summary>
        static void Land(Player p, Vector3 at)
        {
            Place(p, at);
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LandAgain(p, at));
        }

        // One physics step later the rider may have been pushed off the spot: put back.
        static IEnumerator LandAgain(Player p, Vector3 at)
        {
            // Re-places only if the player is still free, not teleporting, and more than 0.3 m
            // from the spot.
            yield return new WaitForFixedUpdate();
            if (p != null && !p.IsAttached() && !p.IsTeleporting() && Vector3.Distance(p.transform.position, at) > 0.3f)
                Place(p, at);
        }

        static void ResetFall(Player p, float y)
        {
            try
            {
                // Failures in setting the field through reflection are ignored.
                Traverse.Create(p).Field("m_maxAirAltitude").SetValue(y);
            }
            catch (Exception)
            {
            }
        }

        static void Place(Player p, Vector3 at)
        {
            // Sets both the transform and the rigidbody and zeroes velocity, so the body doesn't
            // carry momentum into the new spot.
            ResetFall(p, at.y);
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body == null) return;
            body.position = at;
            body.velocity = Vector3.zero;
        }

        // A free spot on the ground beside the animal to get off to.
        Vector3 Beside()
        {
            // Tries left, right, behind and ahead at half body width + 0.8 m: a 1.6 m wide animal
            // gives 1.6 m from its centre. A direction is skipped if a line at 1 m height is
            // blocked. Height comes from a ray cast 8 m down from 3 m up, or the zone's ground
            // height, plus 0.05.
            Collider col = _c.GetComponent<Collider>();
            if (col == null) col = _c.GetComponentInChildren<Collider>();
            float half = 0.5f * BodyWidth(col);
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            Vector3 from = transform.position;
            Vector3[] dirs = { -transform.right, transform.right, -transform.forward, transform.forward };
            foreach (Vector3 dir in dirs)
            {
                Vector3 spot = from + dir * (half + 0.8f);
                if (Physics.Linecast(from + Vector3.up, spot + Vector3.up, mask, QueryTriggerInteraction.Ignore)) continue;
                RaycastHit hit;
                if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out hit, 8f, mask, QueryTriggerInteraction.Ignore))
                    spot.y = hit.point.y + 0.05f;
                else if (ZoneSystem.instance != null)
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.05f;
                return spot;
            }
            // Every side blocked: sea mounts drop the rider 0.3 m above the root on the left; land
            // mounts put them 0.3 m above the seat.
            if (Sea.IsSeaMount(_c))
            {
                Vector3 side = from - transform.right * (half + 0.8f);
                side.y = from.y + 0.3f;
                return side;
            }
            if (_seat == null) return from + Vector3.up * (Height(_c) + 0.3f);
            return _seat.position + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Called each frame with the rider's input. Auto-run flips on a new press and captures the
        /// run key as sprint. Backward input cancels it, and while it is on, forward is forced.
        /// Heavy riders on land mounts other than drakes get all movement zeroed and a throttled
        /// message.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (autoRun && !_autoPrev)
            {
                _autoRun = !_autoRun;
                _autoSprint = _autoRun && run;
            }
            _autoPrev = autoRun;
            if (moveDir.z < -0.1f) _autoRun = false;
            if (_autoRun && moveDir.z < 0.1f) moveDir.z = 1f;
            if (_autoRun)
            {
                // With the ToggleRun preference set, the Run button flips sprint. Otherwise
                // holding Run sprints during auto-run.
                if (PlayerPrefs.GetInt("ToggleRun", 0) == 1)
                {
                    if (ZInput.GetButtonDown("Run") || ZInput.GetButtonDown("JoyRun")) _autoSprint = !_autoSprint;
                    run = _autoSprint;
                }
                else if (!run) run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            }
            else _autoSprint = false;
            _move = moveDir;
            _look = lookDir;
            _run = run;
            if (TooHeavy() && _c != null && !Sea.IsSeaMount(_c) && !Drake.Is(_c))
            {
                if (_move.sqrMagnitude > 0.01f || _autoRun)
                    SayHeavy("You carry too much: " + _c.GetHoverName() + " won't move.");
                _move = Vector3.zero;
                _run = false;
                _autoRun = false;
                _autoSprint = false;
            }
        }

        public Component GetControlledComponent() { return _c; }

        public Vector3 GetPosition() { return _seat == null ? transform.position : _seat.position; }

        public bool IsValid()
        {
            // False once the creature is destroyed or dead, its network view is invalid, or its
            // saddle is gone.
            return this != null && _c != null && !_c.IsDead() && _nv != null && _nv.IsValid() && Saddled(_c);
        }

        // Runs in place of the ridden animal's own AI.
        internal static bool Drive(BaseAI ai, float dt)
        {
            // Called from the AI prefixes every AI step. It returns false for any creature other
            // than the ridden one, so their own AI runs. For the ridden one it claims ownership,
            // calms the AI, and steers by the stored input, then returns true.
            Mount m = Riding;
            if (m == null || ai == null) return false;
            Character c = Fast.AIChar.Invoke(ai);
            if (c != m._c) return false;
            if (!m._nv.IsOwner()) m._nv.ClaimOwnership();
            Leash.Calm(ai);
            Vector3 look = m._look;
            look.y = 0f;
            // No usable look direction: the creature's facing is used.
            if (look.sqrMagnitude < 0.01f) look = c.transform.forward;
            look.Normalize();
            if (Sea.IsSeaMount(c))
            {
                if (m._heading.sqrMagnitude < 0.01f) m._heading = Sea.Facing(c);
                // Sea steering turns the heading by move.x × SerpentTurnSpeed degrees per second:
                // at 60°/s and dt 0.02, full left or right turns it 1.2° per step.
                m._heading = Quaternion.Euler(0f, m._move.x * Plugin.SerpentTurnSpeed.Value * dt, 0f) * m._heading.normalized;
                float factor = Sea.SpeedFactor(c);
                // Forward picks sprint or cruise speed times Sea.SpeedFactor, backward picks
                // reverse speed, and no key picks 0. Speed rises at SerpentSprintAccel only when
                // sprinting toward a higher positive target, otherwise at 3 m/s².
                float target = m._move.z > 0.05f ? (m._run ? Plugin.SerpentSpeed.Value : Plugin.SerpentCruiseSpeed.Value) * factor
                    : m._move.z < -0.05f ? -Plugin.SerpentReverseSpeed.Value : 0f;
                float accel = target > m._seaSpeed && m._run && target > 0f ? Plugin.SerpentSprintAccel.Value : 3f;
                m._seaSpeed = Mathf.MoveTowards(m._seaSpeed, target, accel * dt);
                // Being aground in the direction of travel stops the sea speed at once.
                if (Mathf.Abs(m._seaSpeed) > 0.05f && Sea.Aground(c, m._heading * Mathf.Sign(m._seaSpeed))) m._seaSpeed = 0f;
                m._speed = Mathf.Clamp(m._seaSpeed / Mathf.Max(1f, Plugin.SerpentSpeed.Value), -1f, 1f);
                if (Mathf.Abs(m._seaSpeed) > 0.05f)
                {
                    c.SetMoveDir(m._heading * Mathf.Sign(m._seaSpeed));
                    c.SetRun(true);
                }
                else
                {
                    c.SetMoveDir(Vector3.zero);
                    c.SetRun(false);
                }
                c.SetLookDir(m._heading, 0f);
                Sea.Steering(c, m._heading, Mathf.Abs(m._speed));
                Sea.Burn(c, dt);
                return true;
            }
            if (Drake.Is(c))
            {
                Drake.Drive(c, look, m._move, m._run, dt);
                return true;
            }
            bool onGround = c.IsOnGround();
            if (m._wasOnGround && !onGround && Time.time > m._nextHopLog)
            {
                m._nextHopLog = Time.time + 1f;
                Plugin.Debug("[ride] " + c.name + " left the ground (speed " + c.GetVelocity().magnitude.ToString("0.0")
                    + ", up " + c.GetVelocity().y.ToString("0.0") + ")");
            }
            m._wasOnGround = onGround;
            // Keys are taken relative to the view: looking north, pure right input gives a wish
            // pointing east.
            Vector3 wish = Quaternion.LookRotation(look) * new Vector3(m._move.x, 0f, m._move.z);
            bool pressed = wish.sqrMagnitude > 0.01f;
            if (pressed) m._heading = wish.normalized;
            // Slowing down is four times faster than speeding up: at RideAcceleration 2, reaching
            // full speed takes 0.5 s and stopping takes 0.125 s.
            float rate = pressed ? Plugin.RideAcceleration.Value : Plugin.RideAcceleration.Value * 4f;
            m._speed = Mathf.MoveTowards(m._speed, pressed ? 1f : 0f, rate * dt);
            if (m._speed > 0.05f && m._heading.sqrMagnitude > 0.01f)
            {
                c.SetLookDir(look, 0f);
                c.SetMoveDir(m._heading * m._speed);
                // Run is passed on only above 0.6 throttle, which Speed also uses to choose walk
                // or run scaling.
                c.SetRun(m._run && m._speed > 0.6f);
            }
            else
            {
                // Below 0.05 with no key held the speed snaps to 0, so the animal stops outright
                // instead of creeping.
                if (!pressed) m._speed = 0f;
                c.SetMoveDir(Vector3.zero);
                c.SetRun(false);
            }
            return true;
        }

        // Bumpy ground flickers the ridden animal's ground flag: its legs keep walking.
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        [HarmonyPostfix]
        static void KeepLegsGoing(Character __instance)
        {
            // Runs after the creature's fixed update. While the ridden land creature is airborne
            // and not swimming, its animator's ground bool is forced true. Sea mounts and drakes
            // are left alone.
            Mount m = Riding;
            if (m == null || m._c != __instance || !Plugin.Enabled.Value || OnGroundHash == null || ZAnimField == null) return;
            if (__instance.IsOnGround() || __instance.IsSwimming() || Sea.IsSeaMount(__instance) || Drake.Is(__instance)) return;
            ZSyncAnimation zanim = ZAnimField.GetValue(__instance) as ZSyncAnimation;
            if (zanim != null) zanim.SetBool((int)OnGroundHash.GetValue(null), true);
        }

        /// <summary>
        /// Before each random-animation step on the ridden creature, every timer and value is
        /// zeroed, so no random idle plays under the rider. The held values are logged at most
        /// every 10 s.
        /// </summary>
        [HarmonyPatch(typeof(RandomAnimation), "FixedUpdate")]
        [HarmonyPrefix]
        static void NoRandomIdle(RandomAnimation __instance)
        {
            Mount m = Riding;
            if (m == null || m._c == null || !Plugin.Enabled.Value || __instance.GetComponentInParent<Character>() != m._c) return;
            foreach (RandomAnimation.RandomValue v in __instance.m_values)
            {
                v.m_timer = 0f;
                v.m_value = 0;
            }
            if (Time.time > _raLog)
            {
                _raLog = Time.time + 10f;
                List<string> names = new List<string>();
                foreach (RandomAnimation.RandomValue v in __instance.m_values) names.Add(v.m_name + "(" + v.m_values + ")");
                Plugin.Debug("[ride] " + m._c.name + ": random idles held still: " + string.Join(", ", names.ToArray()));
            }
        }

        // Deer get at least the boar's speeds (a little more) when ridden.
        static float DeerEdge(Character c, bool running)
        {
            // Non-deer get 1. A deer gets max(1, boar speed × 1.1 / deer speed): boar run 6 and
            // deer run 5 give 6.6 / 5 = 1.32. Both factors are stored in statics the first time,
            // so every later deer reuses them.
            if (!string.Equals(Kind(c.gameObject), "Deer", StringComparison.OrdinalIgnoreCase)) return 1f;
            if (_deerRun < 0f)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
                Character boar = prefab != null ? prefab.GetComponent<Character>() : null;
                _deerRun = boar != null && c.m_runSpeed > 0.1f ? Mathf.Max(1f, boar.m_runSpeed * 1.1f / c.m_runSpeed) : 1f;
                _deerWalk = boar != null && c.m_walkSpeed > 0.1f ? Mathf.Max(1f, boar.m_walkSpeed * 1.1f / c.m_walkSpeed) : 1f;
                Plugin.Debug("[ride] deer run " + c.m_runSpeed.ToString("0.0") + " / walk " + c.m_walkSpeed.ToString("0.0")
                    + (boar != null ? ", boar run " + boar.m_runSpeed.ToString("0.0") + " / walk " + boar.m_walkSpeed.ToString("0.0") : "")
                    + ": deer boost x" + _deerRun.ToString("0.00") + " / x" + _deerWalk.ToString("0.00"));
            }
            return running ? _deerRun : _deerWalk;
        }

        /// <summary>
        /// Adjusts the ridden creature's speed after status effects. Sea mounts take |_seaSpeed|
        /// directly and drakes are untouched. Walking scales by RideWalkSpeed, deer get their edge,
        /// and a swimming Seal is set to 8 or 4. Last, speed is scaled by how much the direction
        /// points ahead.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        [HarmonyPostfix]
        static void Speed(SEMan __instance, ref float speed, Vector3 dir)
        {
            Mount m = Riding;
            if (m == null || !Plugin.Enabled.Value || SemanChar == null) return;
            if (SemanChar.GetValue(__instance) as Character != m._c) return;
            if (Sea.IsSeaMount(m._c))
            {
                speed = Mathf.Abs(m._seaSpeed);
                return;
            }
            if (Drake.Is(m._c)) return;
            bool running = m._run && m._speed > 0.6f;
            if (!running) speed *= Plugin.RideWalkSpeed.Value;
            speed *= DeerEdge(m._c, running);
            if (m._c.IsSwimming() && string.Equals(Utils.GetPrefabName(m._c.gameObject), "Seal", StringComparison.OrdinalIgnoreCase))
                speed = m._run ? 8f : 4f;
            Vector3 flat = dir;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f) return;
            float ahead = Vector3.Dot(flat.normalized, m._c.transform.forward);
            float side = Plugin.RideSideSpeed.Value;
            // Straight ahead keeps full speed, sideways gives RideSideSpeed, and anything behind
            // gives the side value too. With side 0.5 and ahead 0.5, the factor is lerp(0.5, 1,
            // 0.5) = 0.75.
            speed *= ahead >= 0f ? Mathf.Lerp(side, 1f, ahead) : side;
        }

        /// <summary>
        /// Runs first among prefixes. When Drive handles the creature, its own UpdateAI is skipped
        /// and reports true.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!Plugin.Enabled.Value || !Drive(__instance, dt)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Same handover for creatures driven by AnimalAI.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result)
        {
            if (!Plugin.Enabled.Value || !Drive(__instance, dt)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Takes over E on a saddled non-player creature that has a Mount. Nothing happens if
        /// another prefix already stopped the original. Hold repeats are swallowed. On keyboard,
        /// with sea mounts excepted, Alt takes the saddle off and alt (Shift) renames. A plain
        /// press on a non-packer rides at once. Every other press is handed to UpdatePress.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Interact")]
        static bool Interact(Player __instance, GameObject go, bool hold, bool alt, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || go == null) return true;
            Character c = go.GetComponentInParent<Character>();
            if (c == null || c.IsPlayer() || !Saddled(c) || c.GetComponent<Mount>() == null) return true;
            if (Tie.Busy(__instance, c)) return true;
            // Repeated hold events are swallowed. UpdatePress times the hold itself from the first
            // press.
            if (hold) return false;
            if (__instance.IsAttached() || __instance.GetDoodadController() != null) return false;
            if (!Sea.IsSeaMount(c) && !ZInput.IsGamepadActive())
            {
                if (AltKey())
                {
                    TakeSaddleOff(__instance, c);
                    return false;
                }
                if (alt)
                {
                    RenameNow(__instance, c);
                    return false;
                }
            }
            if (!alt && !Bags.IsPacker(c))
            {
                TryRide(__instance, c);
                return false;
            }
            // Tap or hold: decided in UpdatePress.
            _pressOn = c;
            _pressAlt = alt;
            _pressAt = Time.time;
            return false;
        }

        /// <summary>
        /// Resolves a pending press. Once 0.45 s have passed since the press, it opens the bags, or
        /// with alt takes the saddle off, whether or not Use is still down. A release before then
        /// rides, or with alt renames. A dead or missing player or creature drops the press.
        /// </summary>
        internal static void UpdatePress()
        {
            if (_pressOn == null) return;
            Player p = Player.m_localPlayer;
            Character c = _pressOn;
            if (p == null || c == null || c.IsDead())
            {
                _pressOn = null;
                return;
            }
            bool held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            if (Time.time - _pressAt >= HoldTime)
            {
                _pressOn = null;
                if (_pressAlt) TakeSaddleOff(p, c);
                else Bags.Open(p, c);
                return;
            }
            if (held) return;
            _pressOn = null;
            if (!_pressAlt) TryRide(p, c);
            else RenameNow(p, c);
        }

        static bool AltKey()
        {
            // Ignored while the console is open or chat has focus, so typing with Alt doesn't
            // strip a saddle.
            if (global::Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()) return false;
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Calls the tame's Interact with hold false and alt true to open its rename. Only without
        /// a Tameable does the module's own rename run.
        /// </summary>
        static void RenameNow(Player p, Character c)
        {
            Tameable t = c.GetComponent<Tameable>();
            if (t != null && TameInteract != null)
            {
                TameInteract.Invoke(t, new object[] { p, false, true });
                return;
            }
            if (Rename.Ours(c)) Rename.Ask(c);
        }

        internal static string OffKey(Character c)
        {
            // Controllers and sea mounts use Shift + hold E, because Alt + E is only read on
            // keyboard for land mounts.
            if (!Sea.IsSeaMount(c) && !ZInput.IsGamepadActive()) return "Alt + E";
            return "Shift + hold E";
        }

        /// <summary>
        /// Checks in order: tame, rideable, not held by a rider who is still present, the player
        /// free, and not encumbered. A rider id left by a player who can no longer be found doesn't
        /// block.
        /// </summary>
        static void TryRide(Player p, Character c)
        {
            Mount m = c.GetComponent<Mount>();
            if (m == null) return;
            if (!c.IsTamed())
            {
                p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " isn't tamed.");
                return;
            }
            if (!Rideable(c))
            {
                p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " can't be ridden.");
                return;
            }
            long rider = RiderOf(c);
            if (rider != 0L && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
            {
                p.Message(MessageHud.MessageType.Center, "Someone is riding it.");
                return;
            }
            if (p.IsAttached() || p.GetDoodadController() != null) return;
            if (p.IsEncumbered())
            {
                p.Message(MessageHud.MessageType.Center, "You carry too much to ride " + c.GetHoverName() + ".");
                return;
            }
            m.Ride(p);
        }

        internal static bool TooHeavy()
        {
            Player p = Player.m_localPlayer;
            return p != null && p.IsEncumbered();
        }

        static void SayHeavy(string what)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < _nextHeavySay) return;
            _nextHeavySay = Time.time + 4f;
            p.Message(MessageHud.MessageType.Center, what);
        }

        /// <summary>
        /// Ends the ride before a teleport and returns the creature, so the caller can use
        /// RideAgain afterwards. Sea mounts are never carried. OnUseStop is called again only if
        /// StopDoodadControl didn't already end this ride.
        /// </summary>
        internal static Character LeaveForPortal(Player p)
        {
            Mount m = Riding;
            if (m == null || m._c == null || Sea.IsSeaMount(m._c)) return null;
            Character c = m._c;
            p.StopDoodadControl();
            if (Riding == m) m.OnUseStop(p);
            return c;
        }

        /// <summary>
        /// Succeeds only when the creature still has a valid, saddled Mount and the player is free.
        /// It reports whether Riding was actually set.
        /// </summary>
        internal static bool RideAgain(Player p, Character c)
        {
            Mount m = c != null ? c.GetComponent<Mount>() : null;
            if (m == null || !m.IsValid() || Riding != null || p.IsAttached() || p.GetDoodadController() != null) return false;
            m.Ride(p);
            return Riding == m;
        }

        // Building while riding: the build key doesn't throw the rider off.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "StopDoodadControl")]
        [HarmonyPriority(Priority.High)]
        static bool StayOnWhileBuilding(Player __instance)
        {
            // Cancels leaving the ride when Use is pressed in place mode while the local player
            // controls the ridden Mount. Dead or teleporting players always stop as usual.
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || __instance.IsDead() || __instance.IsTeleporting()) return true;
            if (Riding == null || __instance.GetDoodadController() as Mount != Riding || !__instance.InPlaceMode()) return true;
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return true;
            return false;
        }

        /// <summary>
        /// Rewrites the rider's buttons before the player sees them. Jump becomes the mount's hop
        /// on land, attacks become the mount's attacks or drake shots fired on new presses, and all
        /// of them are cleared from the player. Crouch is cleared too; on a sea mount a new press
        /// gets off when Sea.CanGetOff allows.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static void RideKeys(Player __instance, ref bool jump, ref bool crouch, ref bool dodge, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            Mount m = Riding;
            if (m == null || !Plugin.Enabled.Value || __instance != Player.m_localPlayer || __instance.GetDoodadController() as Mount != m)
            {
                _wasCrouch = false;
                return;
            }
            bool sea = Sea.IsSeaMount(m._c);
            bool drake = Drake.Is(m._c);
            if (jump)
            {
                jump = false;
                if (!sea && !drake) m.Hop();
            }
            if (sea)
            {
                dodge = attack = secondaryAttack = false;
            }
            else if (drake)
            {
                // For drakes, block doubles as aiming, which also drives the camera's shoulder
                // slide.
                Drake.Aiming = block || blockHold;
                bool fire = attack || attackHold;
                Drake.Trigger(m._c, __instance, fire, _wasAttack1);
                _wasAttack1 = fire;
                _wasAttack2 = false;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = false;
            }
            else
            {
                bool hit = attack || attackHold;
                bool special = block || blockHold;
                // Block acts as the special attack. Each fires once per new press, not while held.
                if (hit && !_wasAttack1) Fight.Attack(m._c, false);
                if (special && !_wasAttack2) Fight.Attack(m._c, true);
                _wasAttack1 = hit;
                _wasAttack2 = special;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = false;
            }
            bool down = crouch;
            crouch = false;
            if (!sea)
            {
                _wasCrouch = down;
                return;
            }
            if (down && !_wasCrouch)
            {
                _wasCrouch = true;
                if (!Sea.CanGetOff(m._c))
                {
                    __instance.Message(MessageHud.MessageType.Center, "Too far from land or a ship to get off.");
                    return;
                }
                __instance.StopDoodadControl();
                return;
            }
            _wasCrouch = down;
        }

        /// <summary>
        /// Listed kinds use their table height. Others use max(1, body height / 1.8): 3.6 m gives 2
        /// and 1.2 m gives 1. The jump force is scaled by the square root, √2 ≈ 1.41 in the first
        /// case.
        /// </summary>
        internal static float JumpScale(Character c)
        {
            float h;
            if (!JumpHeight.TryGetValue(Kind(c.gameObject), out h)) h = Mathf.Max(1f, Height(c) / 1.8f);
            return Mathf.Sqrt(h);
        }

        /// <summary>
        /// After each fixed update of the lunging creature, forward velocity is held at the lunge
        /// speed and vertical velocity is kept. It stops 2 s after the hop, or on touching ground
        /// once 0.1 s have passed (2 − 1.9).
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        static void KeepLunging(Character __instance)
        {
            Mount m = Riding;
            if (m == null || m._lunging != __instance || !Plugin.Enabled.Value) return;
            if (Time.time > m._lungeUntil || Time.time > m._lungeUntil - 1.9f && __instance.IsOnGround())
            {
                m._lunging = null;
                return;
            }
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null) return;
            Vector3 v = __instance.transform.forward * m._lungeSpeed;
            v.y = body.velocity.y;
            body.velocity = v;
        }

        /// <summary>
        /// Only grounded creatures with a positive RideJumpForce hop. The jump force is swapped in
        /// just for this Jump call and then restored, so the creature's own jumps are unchanged.
        /// The jump trigger is reset afterwards.
        /// </summary>
        void Hop()
        {
            if (_c == null || !_c.IsOnGround() || Plugin.RideJumpForce.Value <= 0f) return;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            float force = _c.m_jumpForce;
            _c.m_jumpForce = Plugin.RideJumpForce.Value * JumpScale(_c);
            _c.Jump(true);
            _c.m_jumpForce = force;
            float lunge;
            if (Lunge.TryGetValue(Kind(_c.gameObject), out lunge))
            {
                _lunging = _c;
                _lungeSpeed = lunge;
                _lungeUntil = Time.time + 2f;
            }
            Animator a = _c.GetComponentInChildren<Animator>();
            if (a != null) a.ResetTrigger("jump");
        }

        // A saddle in hand: attack puts it on the animal looked at.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        static void Controls(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // While holding a saddle and not riding, attack is taken over: a new press applies the
            // saddle to the creature in view, and all attack input is cleared. After that, attack
            // stays muted until the button is released.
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
        /// Using a saddle from the hotbar while looking at a non-player creature applies it. Uses
        /// from the inventory screen go through the original.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        static bool UseItem(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (!Plugin.Enabled.Value || fromInventoryGui || !IsSaddle(item)) return true;
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return true;
            GameObject hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer()) return true;
            UseSaddle(p, item);
            return false;
        }

        /// <summary>
        /// The right hand is checked before the left.
        /// </summary>
        static ItemDrop.ItemData Holding(Player p)
        {
            ItemDrop.ItemData right = Hands.Right(p);
            ItemDrop.ItemData left = Hands.Left(p);
            if (IsSaddle(right)) return right;
            if (IsSaddle(left)) return left;
            return null;
        }

        /// <summary>
        /// Refuses with a message unless the creature in view is an unsaddled, eligible, rideable,
        /// tamed animal big enough to carry a rider (sea mounts and drakes skip the size check).
        /// Drakes must be fully grown and take only tier 6. The saddle tier must reach
        /// Tiers.Animal, so tier 2 on an animal needing 3 is refused. On success the tier is
        /// written, one saddle is used up, and the Keeping guard starts.
        /// </summary>
        static void UseSaddle(Player p, ItemDrop.ItemData saddle)
        {
            GameObject hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer())
            {
                p.Message(MessageHud.MessageType.Center, "Look at a tamed animal to saddle it.");
                return;
            }
            string name = c.GetHoverName();
            ZNetView v = Leash.View(c);
            if (v == null || !v.IsValid()) return;
            if (Saddled(c))
            {
                p.Message(MessageHud.MessageType.Center, name + " already wears a saddle (" + OffKey(c) + " takes it off).");
                return;
            }
            if (!Leash.Eligible(c) || c.GetComponent<Mount>() == null)
            {
                p.Message(MessageHud.MessageType.Center, "You can't saddle " + name + ".");
                return;
            }
            if (!Rideable(c))
            {
                p.Message(MessageHud.MessageType.Center, name + " can't be ridden.");
                return;
            }
            if (!c.IsTamed())
            {
                p.Message(MessageHud.MessageType.Center, name + " must be tamed first.");
                return;
            }
            if (!BigEnough(c) && !Sea.IsSeaMount(c) && !Drake.Is(c))
            {
                p.Message(MessageHud.MessageType.Center, name + " is too small to carry you.");
                return;
            }
            int tier = Set.TierOf(saddle);
            int need = Tiers.Animal(c);
            if (Drake.Is(c) && Drake.Grown(c) < 1f)
            {
                p.Message(MessageHud.MessageType.Center, name + " is still a baby: grown in about " + Drake.MinutesToGrow(c) + " min.");
                return;
            }
            if (Drake.Is(c) && tier != 6)
            {
                p.Message(MessageHud.MessageType.Center, name + " only takes a Drake Saddle.");
                return;
            }
            if (tier < need)
            {
                p.Message(MessageHud.MessageType.Center, "The " + Loc.Text(saddle.m_shared.m_name) + " doesn't fit " + name
                    + ": you need " + Tiers.Need("Saddle", need) + ".");
                return;
            }
            // Ownership is taken first, so the tier write comes from the owner.
            if (!v.IsOwner()) v.ClaimOwnership();
            v.GetZDO().Set(SaddleKey, tier);
            Favorite.MarkSaddled(v, tier);
            if (p.IsItemEquiped(saddle)) p.UnequipItem(saddle, false);
            p.GetInventory().RemoveItem(saddle, 1);
            Effects.Shake(0.8f);
            p.Message(MessageHud.MessageType.Center, name + " wears the " + Loc.Text(saddle.m_shared.m_name) + ". Press E to ride.");
            Plugin.Debug("[ride] saddled " + c.name + " with tier " + tier + " (height " + Height(c).ToString("0.00") + " m)");
            Mount m = c.GetComponent<Mount>();
            if (m != null) m.KeepSaddle(tier);
        }

        // For a few seconds after saddling, the saddle is put back if it gets lost.
        internal void KeepSaddle(int tier)
        {
            // Restarts the guard, so a second saddling resets the 6 s window. Stopping by name
            // works because it was started by name.
            _keepTier = tier;
            StopCoroutine("Keeping");
            StartCoroutine("Keeping");
        }

        /// <summary>
        /// Every 0.5 s for 6 s, the tier is written back if the ZDO no longer holds it. It stops
        /// early once _keepTier is 0 or the view is gone, and ends by clearing _keepTier.
        /// </summary>
        IEnumerator Keeping()
        {
            float until = Time.time + KeepSeconds;
            while (Time.time < until)
            {
                yield return new WaitForSeconds(KeepEvery);
                if (_keepTier == 0 || _nv == null || !_nv.IsValid()) yield break;
                ZDO zdo = _nv.GetZDO();
                if (zdo.GetInt(SaddleKey, 0) != _keepTier)
                {
                    if (!_nv.IsOwner()) _nv.ClaimOwnership();
                    zdo.Set(SaddleKey, _keepTier);
                    Favorite.MarkSaddled(_nv, _keepTier);
                    Plugin.Debug("[ride] the saddle on " + _c.name + " was lost right after saddling (another game still ran it): put back");
                }
            }
            _keepTier = 0;
        }

        /// <summary>
        /// Refuses while someone present still rides or the bags aren't empty. The guard is stopped
        /// before the tier is zeroed, so Keeping can't put the saddle back. The saddle returns to
        /// the inventory, or is dropped 1 m ahead when it doesn't fit.
        /// </summary>
        static void TakeSaddleOff(Player p, Character c)
        {
            string name = c.GetHoverName();
            ZNetView v = Leash.View(c);
            int tier = SaddleTier(c);
            if (v == null || !v.IsValid() || tier == 0) return;
            if (RiderOf(c) != 0L && Leash.FindPlayer(RiderOf(c)) != null)
            {
                p.Message(MessageHud.MessageType.Center, "Someone is riding it.");
                return;
            }
            if (!Bags.Empty(c))
            {
                p.Message(MessageHud.MessageType.Center, "Empty " + name + "'s saddle bags first.");
                return;
            }
            Mount m = c.GetComponent<Mount>();
            if (m != null) m._keepTier = 0;
            if (!v.IsOwner()) v.ClaimOwnership();
            v.GetZDO().Set(SaddleKey, 0);
            GameObject prefab = Set.Prefab(tier);
            if (!p.GetInventory().AddItem(prefab, 1))
                ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), 1,
                    p.transform.position + p.transform.forward, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center, "You take the saddle off " + name + ".");
        }

        /// <summary>
        /// Empty text for unsaddled creatures. An unrideable saddled creature shows only the
        /// take-off key, and a ridden one with a present rider shows "(ridden)". Ride is hidden
        /// when Tie.CanTake holds, and bags and rename appear only when they apply.
        /// </summary>
        internal static string HoverLine(Character c)
        {
            if (!Plugin.Enabled.Value || c == null || !Saddled(c)) return "";
            string line = "\n<color=#d8b080>" + Tiers.Line[SaddleTier(c)] + " Saddle</color>";
            if (!Rideable(c))
                return line + " (can't be ridden)\n[<color=yellow><b>" + OffKey(c) + "</b></color>] Take the saddle off";
            long rider = RiderOf(c);
            if (rider != 0L && Leash.FindPlayer(rider) != null) return line + " (ridden)";
            string text = line + (Tie.CanTake(Player.m_localPlayer, c) ? "" : "\n[<color=yellow><b>E</b></color>] Ride");
            if (Bags.IsPacker(c)) text += "\n[<color=yellow><b>Hold E</b></color>] Saddle bags";
            if (c.GetComponent<Tameable>() != null || Rename.Ours(c)) text += "\n[<color=yellow><b>Shift + E</b></color>] Rename";
            return text + "\n[<color=yellow><b>" + OffKey(c) + "</b></color>] Take the saddle off";
        }

        // The game's own pet and rename lines go from a saddled animal's hover text.
        internal static string WithoutGameKeys(Character c, string text)
        {
            // Drops hover rows that contain the localized pet or rename text on saddled, rideable
            // land creatures. An empty localized string is skipped, because every row contains "",
            // which would remove them all.
            if (!Plugin.Enabled.Value || c == null || text == null || !Saddled(c) || !Rideable(c) || Sea.IsSeaMount(c)
                || Localization.instance == null) return text;
            string pet = Localization.instance.Localize("$hud_pet");
            string rename = Localization.instance.Localize("$hud_rename");
            List<string> kept = new List<string>();
            foreach (string row in text.Split('\n'))
            {
                if (pet.Length != 0 && row.Contains(pet)) continue;
                if (rename.Length != 0 && row.Contains(rename)) continue;
                kept.Add(row);
            }
            return string.Join("\n", kept.ToArray());
        }

        /// <summary>
        /// Draws the icon pixel by pixel. The body sits between two curves over a band centred on
        /// column 32, with x scaled to -1..1 across 26 pixels and the top raised at both ends. It
        /// shades from dark to light going up, with a 1.6-pixel dark edge. A dark vertical band and
        /// a metal-coloured ring of radius 5 near (30, 8), cut above y 11, are drawn over it.
        /// </summary>
        static Sprite Icon()
        {
            Color light = Items.LeatherLight;
            Color dark = Items.LeatherDark;
            Color metal = new Color(0.7f, 0.7f, 0.66f);
            return Items.MakeIcon("Evremex_SaddleIcon", p =>
            {
                Color col = Color.clear;
                float x = (p.x - 32f) / 26f;
                if (Mathf.Abs(x) <= 1f)
                {
                    float top = 40f - 10f * (1f - x * x) + (x < -0.7f ? (-0.7f - x) * 30f : 0f) + (x > 0.75f ? (x - 0.75f) * 22f : 0f);
                    float bottom = 26f - 6f * (1f - x * x);
                    if (p.y <= top && p.y >= bottom)
                    {
                        float t = (p.y - bottom) / Mathf.Max(1f, top - bottom);
                        col = Color.Lerp(dark, light, 0.3f + 0.6f * t);
                        if (top - p.y < 1.6f || p.y - bottom < 1.6f) col = dark;
                    }
                }
                if (Mathf.Abs(p.x - 30f) < 2f && p.y < 26f && p.y > 10f) col = dark;
                float ring = (p - new Vector2(30f, 8f)).magnitude;
                if (Mathf.Abs(ring - 5f) < 1.5f && p.y < 11f) col = metal;
                return col;
            });
        }
    }
}
