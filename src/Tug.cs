using UnityEngine;

namespace Evremex
{
    /// <summary>Tough and strong beasts are not lured, they are fought: tap S
    /// to pull the animal in while it pulls back, and answer the prompts it
    /// throws at you. Win and it is caught, waiting for a halter; lose and it
    /// breaks free.</summary>
    internal static class Tug
    {
        // What a missed prompt takes off the bar, and how long the miss flash
        // and the digging-in after a press last.
        private const float MissCost = 0.4f;

        // ---- state for the one animal being fought ------------------------

        private static Character _target;
        /// <summary>
        /// Tier is clamped to 1..5 on start, which keeps the index inside every per-tier table in
        /// this class.
        /// </summary>
        private static int _tier;

        /// <summary>1 is winning the tug, 0 is losing it.</summary>
        private static float _progress;
        /// <summary>
        /// Bar lost per second to the animal pulling back, already scaled by the AnimalPull
        /// setting.
        /// </summary>
        private static float _pull;
        /// <summary>
        /// A random phase for each fight, so different fights do not sway in step.
        /// </summary>
        private static float _seed;

        /// <summary>Where the bar is drawn, easing toward the real value so a
        /// good hit reads as pulling it over rather than snapping.</summary>
        private static float _shown;
        /// <summary>
        /// Until this time the player shows the digging-in pose; every S press pushes it forward.
        /// </summary>
        private static float _digUntil;

        // The prompts the animal can throw at you.
        private enum Kind { None, Tap, Hold, Mouse }

        // How hard each tier pulls back, in bar per second.
        private static readonly float[] PullByTier = { 0f, 0.12f, 0.15f, 0.18f, 0.21f, 0.24f };

        private static Kind _kind;
        /// <summary>
        /// Tap and hold use -1 or 1; mouse uses 0 for left and 1 for right.
        /// </summary>
        private static int _side;            // which side of the rope, and for the mouse which button
        private static float _eventEnd;
        private static float _nextEvent;
        private static float _flash;

        // for a hold prompt
        private static float _held;           // how long the hold key has been down
        private static bool _holding;         // holding it right now

        /// <summary>
        /// Starts at -9 so AteRightClick is false from the beginning: Time.time minus -9 is at
        /// least 9, well past the 0.6 window.
        /// </summary>
        private static float _rightClickAt = -9f;

        private static Texture2D _white;
        private static GUIStyle _style;
        private static GUIStyle _key;
        private static GUIStyle _small;

        /// <summary>How far from the player the animal is allowed to get
        /// while it is being fought.</summary>
        private static float TugRope => Mathf.Max(4f,
            Plugin.SlowDistance.Value);

        /// <summary>
        /// Only one fight at a time; starting another replaces the target without releasing the one
        /// before.
        /// </summary>
        internal static bool Active => _target != null;
        internal static bool Is(Character c) => c != null && c == _target;

        /// <summary>Whether a right click belongs to the tug: during a mouse
        /// prompt, or shortly after a right click was taken by one.</summary>
        internal static bool AteRightClick => (_target != null && _kind == Kind.Mouse)
            || Time.time - _rightClickAt < 0.6f;

        internal static void Forget(Character c)
        {
            // Digging is switched off here as well, or the player would stay in the pose after the
            // target is gone.
            if (c == _target) { _target = null; Effects.SetDigging(Player.m_localPlayer, false); }
        }

        internal static void Start(Character c, Player p)
        {
            var view = Leash.View(c);
            // Ownership is taken before writing to the ZDO, so the holder ID written next actually
            // sticks.
            view.ClaimOwnership();
            view.GetZDO().Set(Leash.Key, p.GetPlayerID());
            Leash.Caught(c);

            _target = c;
            // Tiers.Tug is clamped to 1..5 so that PullByTier and the other tables can be indexed
            // without going out of range.
            _tier = Mathf.Clamp(Tiers.Tug(c), 1, 5);
            _progress = _shown = Plugin.StartProgress.Value;
            _pull = PullByTier[_tier] * Plugin.AnimalPull.Value;
            _seed = Random.value * 10f;
            _kind = Kind.None;
            // A first pause of 1.2 to 2 seconds before any prompt, however low EveryMin is for the
            // tier.
            _nextEvent = Time.time + Random.Range(1.2f, 2f);

            Effects.Shake(1.5f);
            p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " fights the rope! Tap S to pull.");
            Plugin.Debug("[tug] start on " + c.GetHoverName() + " tier " + _tier + ", pulls " + _pull.ToString("0.00") + "/s");
        }

        internal static void LetGo()
        {
            if (_target == null) return;
            var c = _target;
            _target = null;
            Effects.SetDigging(Player.m_localPlayer, false);
            Leash.Release(c);
            Plugin.Debug("[tug] let go");
        }

        /// <summary>Runs the tug each frame: S pulls the bar up, the animal
        /// pulls it down, and from tier 2 prompts come and go.</summary>
        internal static void Update()
        {
            if (_target == null) return;
            var p = Player.m_localPlayer;
            // The fight ends without a result if the player or animal dies, or if another player
            // now holds the leash.
            if (p == null || p.IsDead() || _target.IsDead() || Leash.Holder(Leash.View(_target)) != p.GetPlayerID())
            {
                var gone = _target;
                _target = null;
                Effects.SetDigging(p, false);
                // The leash is only released when the animal is alive and there is a local player
                // to release it from.
                if (gone != null && !gone.IsDead() && p != null)
                    Leash.Release(gone);
                Plugin.Debug("[tug] stopped");
                return;
            }

            var view = Leash.View(_target);
            // Ownership is claimed again every frame, because the animal's ZDO can pass to another
            // peer while it is being fought.
            if (!view.IsOwner()) view.ClaimOwnership();

            if (Input.GetKeyDown(KeyCode.S))
            {
                _progress += Plugin.PullPerPress.Value;
                // Digging lasts MissCost (0.4 s) after each press, so steady tapping keeps the
                // pose on all the time.
                _digUntil = Time.time + MissCost;
            }
            Effects.SetDigging(p, Time.time < _digUntil);

            // the animal's steady pull back
            _progress -= _pull * Time.deltaTime;

            // Tier 1 has no prompts; its Window, HoldTime and Every entries are all 0 and are
            // never read.
            if (_tier >= 2)
            {
                if (_kind == Kind.None)
                {
                    if (Time.time >= _nextEvent) NewEvent();
                }
                else UpdateEvent();
            }

            // Progress is not clamped here: a press or hit can push it past 1, or a miss below 0,
            // and the result is decided on that same frame.
            if (_progress >= 1f) Win(p);
            else if (_progress <= 0f) Lose(p);
        }

        private static void NewEvent()
        {
            // tier 2 only taps, tier 3 adds holds, tier 4 and up adds the mouse
            int choices = _tier >= 4 ? 3 : _tier >= 3 ? 2 : 1;
            // Kind values 1..choices, so the order of the enum matters: Tap is 1, Hold is 2, Mouse
            // is 3.
            _kind = (Kind)(1 + Random.Range(0, choices));
            // Mouse prompts pick a button index (0 or 1); key prompts pick a direction (-1 or 1),
            // matching how _side is read below.
            _side = _kind == Kind.Mouse ? Random.Range(0, 2) : (Random.value < 0.5f ? -1 : 1);
            _eventEnd = Time.time + Window[_tier];
            _held = 0f; _holding = false;
            Effects.Shake(_kind == Kind.Mouse ? 1.8f : 1.2f);
        }

        private static void UpdateEvent()
        {
            switch (_kind)
            {
                case Kind.Tap:
                {
                    bool wantA = Input.GetKeyDown(KeyCode.A), wantD = Input.GetKeyDown(KeyCode.D);
                    // A positive side wants A and a negative side wants D, matching the box drawn
                    // on the left or the right of the bar.
                    bool right = _side > 0 ? wantA : wantD;
                    bool other = _side > 0 ? wantD : wantA;
                    if (right) Good(0.1f);
                    else if (other || Time.time > _eventEnd) Bad();
                    break;
                }
                case Kind.Hold:
                {
                    var held = _side > 0 ? KeyCode.A : KeyCode.D;
                    var off = _side > 0 ? KeyCode.D : KeyCode.A;
                    // Tapping the opposite key is a miss at once, even in the middle of a hold.
                    if (Input.GetKeyDown(off)) { Bad(); break; }
                    if (Input.GetKey(held))
                    {
                        _holding = true;
                        _held += Time.deltaTime;
                        // With a HoldTime of 1.3 at tier 3, the key has to stay down about 1.3
                        // seconds in total; Window is not checked again once holding has started.
                        if (_held >= HoldTime[_tier]) Good(0.14f);
                    }
                    else if (_holding) Bad();
                    else if (Time.time > _eventEnd) Bad();
                    break;
                }
                case Kind.Mouse:
                {
                    bool left = Input.GetMouseButtonDown(0), right = Input.GetMouseButtonDown(1);
                    // The click time is stored so that AteRightClick keeps swallowing right clicks
                    // for 0.6 s after the prompt ends.
                    if (right) _rightClickAt = Time.time;
                    bool want = _side == 0 ? left : right, other = _side == 0 ? right : left;
                    if (want) Good(0.12f);
                    else if (other || Time.time > _eventEnd) Bad();
                    break;
                }
            }
        }

        private static void Good(float gain)
        {
            _progress += gain;
            Effects.Shake(0.6f);
            EndEvent();
        }

        private static void Bad()
        {
            _progress -= MissCost;
            _flash = Time.time + MissCost;
            Effects.Shake(3f);
            EndEvent();
        }

        private static void EndEvent()
        {
            _kind = Kind.None;
            _holding = false;
            // Per-tier gap: at tier 5 the next prompt comes 0.9 to 1.5 seconds after this one
            // ends.
            _nextEvent = Time.time + Random.Range(EveryMin[_tier], EveryMax[_tier]);
        }

        private static void Win(Player p)
        {
            var c = _target;
            _target = null;
            Effects.SetDigging(p, false);
            Effects.Shake(2.5f);

            string name = c.GetHoverName();
            // _target is already cleared, so this message uses the local c.
            p.Message(MessageHud.MessageType.Center, name + " is caught! Put " + Tiers.Need("Halter", Tiers.Animal(c)) + " on it to tame it.");

            // On a win the leash is kept under a grace state and not released.
            Leash.Grace(c);
            Plugin.Debug("[tug] won: " + name);
        }

        private static void Lose(Player p)
        {
            var c = _target;
            _target = null;
            Effects.SetDigging(p, false);
            Effects.Shake(2f);
            Leash.Release(c);
            p.Message(MessageHud.MessageType.Center, c.GetHoverName() + " broke free!");
            Plugin.Debug("[tug] lost: " + c.GetHoverName());
        }

        /// <summary>Moves the fought animal: it strains away from the player,
        /// sideways toward a key prompt's side, and is never let further than
        /// the rope.</summary>
        internal static void Drive(BaseAI ai, Character c, Player p, float dt)
        {
            var origin = p.transform.position;
            var target = c.transform.position;
            var pull = target - origin;
            pull.y = 0f;
            // When the animal is within 0.1 of the player, the direction falls back to straight
            // behind the player, so normalizing never meets a zero vector.
            if (pull.sqrMagnitude < 0.01f) pull = -p.transform.forward;
            pull.Normalize();

            // Side is camera right when there is a camera, so the strain matches the A/D box on
            // screen; otherwise it is the perpendicular to the pull.
            var side = GameCamera.instance != null
                ? GameCamera.instance.transform.right
                : Vector3.Cross(Vector3.up, pull);
            side.y = 0f;
            side.Normalize();

            Vector3 goal;
            // The goal is always set past the rope length, so the animal keeps straining and the
            // clamp below is what holds it back.
            if (_kind == Kind.Tap || _kind == Kind.Hold)
                goal = origin + pull * TugRope + side * (_side * 9f);
            else if (_kind == Kind.Mouse)
                goal = origin + pull * (TugRope + 8f);
            else
                goal = origin + pull * (TugRope + 4f) + side * Mathf.Sin(Time.time * 1.6f + _seed) * 4f;

            Leash.MoveTo(ai, dt, goal, run: true);

            // never let it get further than the rope
            var away = target - origin;
            away.y = 0f;
            // The clamp is flat: height is ignored, and the animal keeps its own y.
            if (away.magnitude <= TugRope) return;
            var limit = origin + away.normalized * TugRope;
            limit.y = target.y;
            c.transform.position = limit;
            var body = Leash.Body(c);
            if (body == null) return;
            body.position = limit;
            // Only the outward part of the velocity is removed, so the animal can still move
            // sideways or toward the player.
            var v = body.linearVelocity;
            float into = Vector3.Dot(v, away.normalized);
            if (into > 0f) body.linearVelocity = v - away.normalized * into;
        }

        // ---- user interface ------------------------------------------------

        /// <summary>The tug bar below the middle of the screen, with its
        /// caption, and the current prompt: a key box beside the bar for a
        /// tap or hold, or a mouse box above it, each with a draining timer.</summary>
        internal static void OnGUI()
        {
            if (_target == null) return;

            // The texture and styles are made on first use: GUI.skin can only be read inside
            // OnGUI.
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
                _key = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 30, fontStyle = FontStyle.Bold };
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            }

            // Uses unscaled time so the bar still eases when the game is paused or slowed; the
            // factor 12 gives about 20% per frame at 60 fps.
            _shown = Mathf.Lerp(_shown, Mathf.Clamp01(_progress), Time.unscaledDeltaTime * 12f);

            float w = 420f, h = 26f;
            float x = (Screen.width - w) / 2f, y = Screen.height * 0.7f;
            var bar = new Rect(x, y, w, h);
            // The border turns red for MissCost (0.4 s) after a miss.
            bool flash = Time.time < _flash;
            GUI.color = flash ? new Color(0.7f, 0.1f, 0.05f, 0.8f) : new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(new Rect(x - 3f, y - 3f, w + 6f, h + 6f), _white);
            GUI.color = new Color(0.25f, 0.18f, 0.1f, 0.9f);
            GUI.DrawTexture(bar, _white);
            GUI.color = Color.Lerp(new Color(0.85f, 0.25f, 0.15f), new Color(0.45f, 0.85f, 0.3f), _shown);
            GUI.DrawTexture(new Rect(x, y, w * _shown, h), _white);

            var name = _target.GetHoverName();
            // One star per tier, from 1 to 5.
            string letters = "Pull " + name + " in!  Tap  S   " + new string('*', _tier);
            Label(new Rect(x - 100f, y - 32f, w + 200f, 28f), letters, _style, new Color(1f, 0.92f, 0.7f));

            // the prompt, in a pulsing gold
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 18f);
            var gold = new Color(1f, 0.85f, 0.35f, pulse);
            if (_kind == Kind.Tap || _kind == Kind.Hold)
            {
                bool right = _side > 0;
                float size = 46f;
                // A positive side (key A) draws the box to the left of the bar, and D draws it to
                // the right.
                float bx = right ? x - size - 18f : x + w + 18f;
                var box = new Rect(bx, bar.center.y - size / 2f, size, size);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(box, _white);

                // the time left under the key - or, while holding, how much
                // of the hold is done
                float fill = _kind == Kind.Hold && _holding
                    ? Mathf.Clamp01(_held / HoldTime[_tier])
                    : Mathf.Clamp01((_eventEnd - Time.time) / Window[_tier]);
                GUI.color = _kind == Kind.Hold && _holding ? new Color(0.45f, 0.9f, 0.35f, 1f) : gold;
                GUI.DrawTexture(new Rect(box.x, box.yMax - 5f, box.width * fill, 5f), _white);

                Label(box, right ? "A" : "D", _key, gold);
                string what = _kind == Kind.Hold
                    ? (right ? "< HOLD" : "HOLD >") : (right ? "< tap!" : "tap! >");
                Label(new Rect(box.x - 40f, box.y - 26f, box.width + 80f, 24f), what, _style, gold);
            }
            else if (_kind == Kind.Mouse)
            {
                // above the bar and its caption
                float w2 = 90f, h2 = 44f;
                // The box is placed higher than the 32-pixel caption above the bar, with room for
                // its own label, so the two do not overlap.
                var box = new Rect(bar.center.x - w2 / 2f, y - 40f - h2 - 34f, w2, h2);
                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                GUI.DrawTexture(box, _white);
                GUI.color = gold;
                float fill = Mathf.Clamp01((_eventEnd - Time.time) / Window[_tier]);
                GUI.DrawTexture(new Rect(box.x, box.yMax - 5f, box.width * fill, 5f), _white);
                Label(box, _side == 0 ? "LMB" : "RMB", _key, gold);
                Label(new Rect(box.x - 80f, box.y - 24f, box.width + 160f, 22f),
                    _side == 0 ? "it rears! left click" : "it rears! right click", _small, gold);
            }
            GUI.color = Color.white;
        }

        private static void Label(Rect r, string text, GUIStyle style, Color col)
        {
            // A one-pixel drop shadow whose alpha follows the text colour, so a fading prompt
            // fades its shadow with it.
            GUI.color = new Color(0f, 0f, 0f, 0.85f * col.a);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
            GUI.color = col;
            GUI.Label(r, text, style);
        }

        // How long a prompt waits for an answer, by tier.
        private static readonly float[] Window = { 0f, 0f, 1.1f, 1.0f, 0.90f, 0.70f };

        // How long a hold prompt's key has to be down before it counts, by
        // tier; letting go early is a miss.
        private static readonly float[] HoldTime = { 0f, 0f, 0f, 1.3f, 1.2f, 1.0f };

        // The gap between prompts, by tier.
        private static readonly float[] EveryMin = { 0f, 0f, 1.8f, 1.5f, 1.2f, 0.9f };
        /// <summary>
        /// Index 0 and 1 are unused; prompts only run from tier 2 upward.
        /// </summary>
        private static readonly float[] EveryMax = { 0f, 0f, 2.8f, 2.4f, 2.0f, 1.5f };
    }
}
