using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    // The lasso is drawn in the world: the spinning loop above the hand, and the throw
    // that flies out, tightens around a caught drake's neck or comes back into the hand.
    // Everyone else sees it too: owner->all relay over an RPC, with local playback.
    internal static class Show
    {
        const string Rpc = "Evremex_Throw";
        /// <summary>
        /// First int of every package; it selects the layout read in OnMessage.
        /// </summary>
        const int Start = 0, End = 1;
        /// <summary>
        /// A new ZRoutedRpc instance means a new session, so the handler is registered again, once
        /// per instance.
        /// </summary>
        static ZRoutedRpc _registeredOn;

        // spin animations, also carried in the player's ZDO so everyone agrees
        static readonly int SpinKey = "Evremex_spin".GetStableHashCode();
        static readonly Dictionary<Player, Spin> Spins = new Dictionary<Player, Spin>();

        // last known end of each throw, by sender and throw id
        static readonly Dictionary<string, Ending> Endings = new Dictionary<string, Ending>();

        class Spin
        {
            public LineRenderer Loop, Rope;
            public float Angle;
        }

        class Ending
        {
            public ZDOID Caught;
            public Vector3 At;
            public float When;
        }

        internal static void SetSpinning(Player p, bool on)
        {
            if (p == null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            int want = on ? 1 : 0;
            // Writes only on change, so repeated calls with the same state leave the ZDO
            // untouched.
            if (nv.GetZDO().GetInt(SpinKey, 0) != want) nv.GetZDO().Set(SpinKey, want);
        }

        // every frame: everyone's animations and the drawing
        internal static void Update()
        {
            var zrpc = ZRoutedRpc.instance;
            if (zrpc != null && zrpc != _registeredOn) { zrpc.Register<ZPackage>(Rpc, OnMessage); _registeredOn = zrpc; }

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                // Dead or invalid players stop spinning, and their line objects are destroyed
                // below.
                bool spin = nv != null && nv.IsValid() && !p.IsDead() && nv.GetZDO().GetInt(SpinKey, 0) == 1;
                Spins.TryGetValue(p, out Spin s);

                if (!spin)
                {
                    if (s != null) { Drop(s); Spins.Remove(p); }
                    continue;
                }
                if (s == null)
                {
                    s = new Spin { Loop = Throw.NewLoop(p.transform, "Evremex_SpinLoop"), Rope = Rope.NewLine(p.transform, "Evremex_SpinRope") };
                    Spins[p] = s;
                }
                Draw(p, s);
            }

            // players that vanished while spinning (disconnected)
            if (Spins.Count > 0)
            {
                List<Player> gone = null;
                foreach (var kv in Spins)
                    if (kv.Key == null) { if (gone == null) gone = new List<Player>(); gone.Add(kv.Key); Drop(kv.Value); }
                if (gone != null) foreach (Player p in gone) Spins.Remove(p);
            }
        }

        // the rope swings like a skipping rope: rotating around the body at hand height
        static void Draw(Player p, Spin s)
        {
            // 2π × 1.6 ≈ 10.05 radians per second.
            const float Win = 3.1415927f * 2f * 1.6f;   // 1.6 turns/sec
            s.Angle += Time.deltaTime * Win;
            Vector3 hand = Rope.RightHand(p);
            Vector3 off = new Vector3(Mathf.Cos(s.Angle), 0f, Mathf.Sin(s.Angle));
            // The loop centre sits 0.45 m above the hand and circles it at 0.22 m.
            Vector3 loop = hand + Vector3.up * 0.45f + off * 0.22f;
            Vector3 face = (Vector3.up + off * 0.3f).normalized;   // loop stays mostly horizontal
            Throw.LayLoop(s.Loop, loop, face, 0.6f, s.Angle);
            // The rope runs from the hand to the loop's rim, 0.6 m from the centre in the loop
            // plane towards the hand.
            Vector3 lead = loop + Vector3.ProjectOnPlane(hand - loop, face).normalized * 0.6f;
            Rope.Lay(s.Rope, hand, lead, 0f);
        }

        static void Drop(Spin s)
        {
            if (s.Loop != null) Object.Destroy(s.Loop.gameObject);
            if (s.Rope != null) Object.Destroy(s.Rope.gameObject);
        }

        // --- network: broadcast owner->all, playback locally for everyone else ---------

        internal static void SendStart(int id, Vector3 pos, Vector3 vel, float range)
        {
            var p = new ZPackage();
            // The field order must match the reads in OnMessage: kind, id, position, velocity,
            // range.
            p.Write(Start); p.Write(id); p.Write(pos); p.Write(vel); p.Write(range);
            Send(p);
        }

        internal static void SendEnd(int id, ZDOID caught, Vector3 at)
        {
            var p = new ZPackage();
            p.Write(End); p.Write(id); p.Write(caught); p.Write(at);
            Send(p);
        }

        static void Send(ZPackage p)
        {
            // Target 0 reaches every peer; the sender's own copy is dropped in OnMessage.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, p);
        }

        static void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                if (sender == ZNet.GetUID()) return;   // our own throw is already shown locally
                int what = pkg.ReadInt();
                int id = pkg.ReadInt();
                // Throw ids are per sender, so the sender is part of the key.
                string key = sender + ":" + id;
                if (what == Start)
                {
                    Vector3 pos = pkg.ReadVector3(), vel = pkg.ReadVector3();
                    float range = pkg.ReadSingle();
                    Player p = Thrower(sender);
                    if (p == null || Player.m_localPlayer == null) return;
                    // Throws farther than 120 m from the local player are not played.
                    if (Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position) > 120f) return;
                    Plugin.Instance.StartCoroutine(Fly(p, key, pos, vel, range));
                }
                else if (what == End)
                {
                    // remember the end so the playback can go on from there
                    Endings[key] = new Ending { Caught = pkg.ReadZDOID(), At = pkg.ReadVector3(), When = Time.time };
                    // An ending whose throw was never played is never removed by Fly, so the table
                    // is wiped past 30 entries. A playback still running then ends by landing or
                    // by its 4 s limit.
                    if (Endings.Count > 30) Endings.Clear();
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Lasso message failed: " + ex.Message); }
        }

        static Player Thrower(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID().UserID == sender) return p;
            return null;
        }

        // --- animations ----------------------------------------------------------------------

        // the loop leaves the hand and flies with gravity until it lands or the thrower's
        // end message arrives; a caught drake gets the loop tightened around its neck,
        // otherwise the loop lies where the throw ended and comes back into the hand
        static System.Collections.IEnumerator Fly(Player p, string key, Vector3 pos, Vector3 vel, float range)
        {
            var line = Rope.NewLine(null, "Evremex_ThrowRope");
            var loop = Throw.NewLoop(null, "Evremex_ThrowLoop");
            float elapsed = 0f;
            bool landed = false;
            Ending end = null;

            // Playback stops after 4 s even if no end message arrives.
            while (p != null && elapsed < 4f)
            {
                if (Endings.TryGetValue(key, out end))
                {
                    Endings.Remove(key);
                    break;
                }

                float t = Time.deltaTime;
                elapsed += t;
                Vector3 hand = Rope.RightHand(p);

                if (!landed)
                {
                    // The position advances with the velocity from before this frame's gravity.
                    Vector3 nextPos = pos + vel * t;
                    vel += Vector3.down * 9.81f * t;

                    Vector3 step2 = nextPos - hand;
                    // The rope's length bounds the loop to a sphere of radius range around the
                    // hand.
                    if (step2.magnitude > range)
                    {
                        nextPos = hand + step2.normalized * range;
                        vel = new Vector3(0f, Mathf.Min(vel.y, 0f), 0f);   // the rope's length stops it
                    }

                    float g = Throw.Ground(nextPos);
                    // Once landed, the loop stays put until the end message or the time limit.
                    if (nextPos.y <= g) { nextPos.y = g; landed = true; }

                    pos = nextPos;
                }

                Throw.LayLoop(loop,
                    pos + (landed ? new Vector3(0f, 0.03f, 0f) : Vector3.zero),
                    landed ? Vector3.up : (vel.normalized + Vector3.up).normalized,
                    0.45f,
                    elapsed * 6f);
                // Sag grows from 0 to 0.4 over the first half second.
                Rope.Lay(line, hand, pos, Mathf.Clamp01(elapsed * 2f) * 0.4f);
                yield return null;
            }

            // where is the drake right now (it may have walked since the end message)?
            Character c = null;
            // A caught drake not present in this scene falls through to the missed-throw
            // animation.
            if (end != null && !end.Caught.IsNone() && ZNetScene.instance != null)
            {
                GameObject cgo = ZNetScene.instance.FindInstance(end.Caught);
                c = cgo != null ? cgo.GetComponent<Character>() : null;
            }

            if (c != null && p != null)
            {
                // tighten: the loop closes in around the NECK, the rope follows the drake
                Transform bone = null;
                Vector3 start = pos;
                const float Dur = 0.2f;
                // Over 0.2 s the loop moves to the neck and shrinks from 0.45 to 0.18.
                for (float tt = 0f; tt < Dur && c != null && p != null; tt += Time.deltaTime)
                {
                    Vector3 neck = Rope.Neck(c, ref bone);
                    Throw.LayLoop(loop, Vector3.Lerp(start, neck, tt / Dur), Vector3.up, Mathf.Lerp(0.45f, 0.18f, tt / Dur), tt * 6f);
                    Rope.Lay(line, Rope.RightHand(p), neck, 0.2f);
                    yield return null;
                }
            }
            else if (p != null)
            {
                // The thrower's reported end point replaces the local simulation.
                if (end != null) pos = end.At;   // where the owner's throw ended
                // nobody caught: the loop lies on the ground where it ended up
                for (float tt = 0f; tt < 0.5f && p != null; tt += Time.deltaTime)
                {
                    Throw.LayLoop(loop, pos + new Vector3(0f, 0.03f, 0f), Vector3.up, 0.45f, 0f);
                    Rope.Lay(line, Rope.RightHand(p), pos, 0.6f);
                    yield return null;
                }

                // retract back into the hand
                Vector3 from = pos;
                for (float tt = 0f; tt < 0.45f && p != null; tt += Time.deltaTime)
                {
                    Vector3 now = Rope.RightHand(p);
                    Vector3 l = Vector3.Lerp(from, now, tt / 0.45f);
                    // Horizontal movement is linear, but height follows the cube of progress, so
                    // the loop stays low and rises late. Halfway it has covered 12.5% of the
                    // climb. It never dips below 3 cm above the ground.
                    l.y = Mathf.Max(Throw.Ground(l) + 0.03f, Mathf.Lerp(from.y, now.y, Mathf.Pow(tt / 0.45f, 3f)));
                    Throw.LayLoop(loop, l, Vector3.up, Mathf.Lerp(0.45f, 0.15f, tt / 0.45f), 0f);
                    Rope.Lay(line, now, l, 0.3f);
                    yield return null;
                }
            }

            // Also reached when the thrower vanishes mid-animation, since every loop checks p.
            if (line != null) Object.Destroy(line.gameObject);
            if (loop != null) Object.Destroy(loop.gameObject);
        }
    }
}
