using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// A WALKING drake: it takes off only when it has walked for a while or follows you far off, there is no random air.
    /// Hovering still and low, it lands again.
    /// </summary>
    internal class DrakeGround : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;
        private MonsterAI _ai;
        private float _still;
        private float _lastLand;
        private float _walking;
        private bool _set;

        /// <summary>How far you may go from where you stood before its wings open.</summary>
        private const float FollowFlyAfter = 3f;
        /// <summary>How long you have to stand still before that spot counts as where you rest.</summary>
        private const float FollowLandAfter = 3f;
        private float _youStill;
        private bool _hasRest;
        private bool _wing;
        private Vector3 _restAt;

        /// <summary>
        /// Distance on the ground plane only, ignoring height: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        /// <summary>
        /// A home drake stops when you do and takes off again when you start to go. True while this drake
        /// follows you, so the walk-or-fly logic below leaves it alone.
        /// </summary>
        private bool FollowYou(bool wants)
        {
            Player you;
            if (!Home.FollowsYou(_c, out you))
            {
                // Forgetting the rest spot makes the first frame of a new follow take your
                // position as it, so it does not fly off at once.
                _hasRest = false; _youStill = 0f;
                if (_wing) { _wing = false; }
                return false;
            }

            Vector3 youAt = you.transform.position;
            Vector3 moving = you.GetVelocity(); moving.y = 0f;
            // Seconds you have been nearly still, below 0.5 m/s across the ground; any faster
            // frame resets it to zero.
            _youStill = moving.magnitude < 0.5f ? _youStill + Time.deltaTime : 0f;

            // Keep the last place it saw you still.
            if (!_hasRest || _youStill > FollowLandAfter) { _restAt = youAt; _hasRest = true; }

            // Measured from the rest spot, not from the drake: with the rest spot at the origin
            // and you 4 m off, 4 > 3 and it flies.
            bool farOff = Flat(youAt, _restAt) > FollowFlyAfter;
            if (farOff != _wing)
            {
                _wing = farOff;
                Plugin.Debug("[drake] " + _c.name + (farOff ? " flies after you" : ": you stopped, it may land"));
            }

            // You moved away from where you stood: its wings open and it follows you.
            _walking = 0f;
            if (!_c.IsFlying())
            {
                // At least 1 s after the last landing call, so landing and takeoff cannot flip
                // back and forth every frame.
                if (farOff && !_c.InAttack() && Time.time - _lastLand > 1f)
                {
                    _c.TakeOff();
                    _still = 0f;
                }
                return true;     // on the ground: nothing more to decide this frame
            }

            // It is in the air. It comes down once you stop, so it walks the last stretch to you.
            if (farOff || wants || _c.InAttack()) { _still = 0f; return true; }
            _still += Time.deltaTime;
            // Following lands sooner than free hovering (0.5 s against 1.5 s), at the same 5 m
            // height and 2 s spacing.
            if (_still > 0.5f && Drake.Altitude(_c) < 5f && Time.time - _lastLand > 2f)
            {
                _lastLand = Time.time;
                _c.Land();
            }
            return true;
        }

        private void Update()
        {
            // Only the owner's copy steers the drake, so a single client issues TakeOff and Land.
            if (_c == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner() || _c.IsDead() || !Plugin.Enabled.Value) return;
            if (!_c.IsTamed()) return;
            // With you on it, you are the one who decides.
            if (Mount.RiddenCharacter() == _c) { _still = 0f; return; }

            bool leashed = Leash.Holder(_nv) != 0;             // a lasso brings it down
            // This does not return: a leashed drake still goes on to the walk-or-fly steps below,
            // with following skipped.
            if (leashed && _c.IsFlying() && !_c.InAttack() && Drake.Altitude(_c) < 8f
                && Time.time - _lastLand > 1f)
            {
                _lastLand = Time.time;
                _c.Land();
                Plugin.Debug("[drake] led on a lasso: landed");
            }

            // Defending: it takes to the air to fight.
            if (!leashed && _ai != null && Defend.Active(_ai, _c))
            {
                _still = 0f;
                if (!_c.IsFlying() && !_c.InAttack() && Time.time - _lastLand > 1f)
                {
                    _c.TakeOff();
                    Plugin.Debug("[drake] " + _c.name + " takes off to fight");
                }
                return;
            }

            // Reached only on frames past the defend return, and never undone, since _set stays
            // true.
            if (!_set && _ai != null)        // once: no random flights, and low when it flies
            {
                _set = true;
                _ai.m_randomFly = false;
                _ai.m_flyAltitudeMin = 1.2f;
                _ai.m_flyAltitudeMax = 2.5f;
            }

            // A sqrMagnitude of 0.04 is a move direction of length 0.2.
            bool wants = _c.GetMoveDir().sqrMagnitude > 0.04f;      // the AI wants to move

            // A leashed drake skips following and is handled only by the steps below.
            if (!leashed && FollowYou(wants)) return;

            if (!_c.IsFlying())
            {
                // Time spent wanting to move on the ground; any still frame resets it, so only
                // unbroken walking leads to takeoff.
                _walking = wants ? _walking + Time.deltaTime : 0f;
                if (wants && !_c.InAttack() && !leashed && _walking > Plugin.DrakeWalkSeconds.Value)
                {
                    _c.TakeOff();
                    _still = 0f; _walking = 0f;
                }
                return;
            }

            // It is flying. On a lasso, moving or attacking, leave it be.
            if (leashed) return;
            if (wants || _c.InAttack()) { _still = 0f; return; }
            _still += Time.deltaTime;
            // Hovering still and low for a while: it sets down.
            if (_still > 1.5f && Drake.Altitude(_c) < 5f && Time.time - _lastLand > 2f)
            {
                _lastLand = Time.time;
                _c.Land();
            }
        }
    }
}
