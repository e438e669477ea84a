using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    // All the thrown-lasso theatre in one place: the loop and rope around a throwing player
    // (including a slow idle spin), the lasso flying in the air, and what it looks like when
    // it lands over a critter. The throw rides on one routed RPC - 'started' (id + position
    // + velocity + limit: every client plays the same throw from the same numbers) and
    // 'ended' (which creature, none for a miss) - so what's here is only what you see: an
    // int on the player's ZDO for the idle spin, and the throw played as ropes remotely.
    internal static class Show
    {
        /// <summary>
        /// One routed RPC name carries both message kinds; the first int in each package picks
        /// which, so Start and End must stay distinct and the read order in OnMessage must match
        /// the write order in SendStart and SendEnd.
        /// </summary>
        const string Rpc = "Evremex_Throw";
        const int Start = 0, End = 1;

        static readonly int SpinKey = "Evremex_spin".GetStableHashCode();

        /// <summary>
        /// ZRoutedRpc.instance is replaced per session, so registration is tied to the instance it
        /// was made on and redone whenever a new one appears.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        static readonly Dictionary<Player, Spin> Spins = new Dictionary<Player, Spin>();
        /// <summary>
        /// Keyed by "sender:id" so throw ids from different players never collide; an ending waits
        /// here until the matching Fly coroutine picks it up.
        /// </summary>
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

        // idle spinning at chest height for local and remote players with the flag set, and
        // the endings waiting out their show - each frame.
        internal static void SetSpinning(Player p, bool on)
        {
            if (p == null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            // no valid ZDO yet: skip quietly.
            if (nv == null || !nv.IsValid()) return;
            int v = on ? 1 : 0;
            // Written only on change, so holding the spin on every frame does not dirty the ZDO
            // each time.
            if (nv.GetZDO().GetInt(SpinKey, 0) != v) nv.GetZDO().Set(SpinKey, v, false);
        }

        internal static void Update()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
            {
                ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMessage);
                _registeredOn = ZRoutedRpc.instance;
            }

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                // A dead player or one without a valid ZDO counts as not spinning, which tears
                // down any lines already drawn for them.
                bool on = nv != null && nv.IsValid() && !p.IsDead()
                    && nv.GetZDO().GetInt(SpinKey, 0) == 1;
                Spins.TryGetValue(p, out Spin s);
                if (!on)
                {
                    if (s != null) { Drop(s); Spins.Remove(p); }
                    continue;
                }
                if (s == null)
                {
                    s = new Spin
                    {
                        Loop = Throw.NewLoop(p.transform, "Evremex_SpinLoop"),
                        Rope = Rope.NewLine(p.transform, "Evremex_SpinRope")
                    };
                    Spins[p] = s;
                }
                Draw(p, s);
            }
            // players who left while spinning take their lines with them
            if (Spins.Count > 0)
            {
                // Keys are collected first and removed after the loop, since removing from a
                // Dictionary while enumerating it throws.
                List<Player> gone = null;
                foreach (var kv in Spins)
                    if (kv.Key == null) { (gone ?? (gone = new List<Player>())).Add(kv.Key); Drop(kv.Value); }
                if (gone != null) foreach (Player g in gone) Spins.Remove(g);
            }
        }

        static void Draw(Player p, Spin s)
        {
            // 1.6 turns per second, about 10 radians per second, independent of frame rate.
            s.Angle += Time.deltaTime * Mathf.PI * 2f * 1.6f;
            Vector3 hand = Rope.RightHand(p);
            Vector3 dir = new Vector3(Mathf.Cos(s.Angle), 0f, Mathf.Sin(s.Angle));
            Vector3 center = hand + Vector3.up * 0.45f + dir * 0.22f;
            Vector3 axis = (Vector3.up + dir * 0.3f).normalized;
            Throw.LayLoop(s.Loop, center, axis, 0.6f, s.Angle);
            // The rope tip is the hand projected onto the loop plane and pushed out to the 0.6 m
            // radius, so the rope meets the loop's rim.
            Vector3 tip = center + Vector3.ProjectOnPlane(hand - center, axis).normalized * 0.6f;
            Rope.Lay(s.Rope, hand, tip, 0f);
        }

        static void Drop(Spin s)
        {
            if (s.Loop != null) Object.Destroy(s.Loop.gameObject);
            if (s.Rope != null) Object.Destroy(s.Rope.gameObject);
        }

        // ---- the shared throw ----------------------------------------------------------

        internal static void SendStart(int id, Vector3 pos, Vector3 vel, float range)
        {
            var pkg = new ZPackage();
            pkg.Write(Start);
            pkg.Write(id);
            pkg.Write(pos);
            pkg.Write(vel);
            pkg.Write(range);
            Send(pkg);
        }

        internal static void SendEnd(int id, ZDOID caught, Vector3 at)
        {
            var pkg = new ZPackage();
            pkg.Write(End);
            pkg.Write(id);
            pkg.Write(caught);
            pkg.Write(at);
            Send(pkg);
        }

        static void Send(ZPackage p)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { p });
        }

        static void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                // The thrower already plays its own throw locally.
                if (sender == ZNet.GetUID()) return; // our own echo
                int what = pkg.ReadInt();
                int id = pkg.ReadInt();
                string key = sender + ":" + id;
                if (what == Start)
                {
                    Vector3 pos = pkg.ReadVector3(), vel = pkg.ReadVector3();
                    float range = pkg.ReadSingle();
                    Player who = Thrower(sender);
                    // Unknown thrower, or too far away to see: nothing to play.
                    if (who == null || Player.m_localPlayer == null) return;
                    // Beyond 120 m a remote throw is not drawn at all; a later End for it just
                    // sits in Endings.
                    if (Vector3.Distance(who.transform.position, Player.m_localPlayer.transform.position) > 120f) return;
                    Plugin.Instance.StartCoroutine(Fly(who, key, pos, vel, range));
                }
                else if (what == End)
                {
                    var e = new Ending { Caught = pkg.ReadZDOID(), At = pkg.ReadVector3(), When = Time.time };
                    Endings[key] = e;
                    // Endings nobody consumes, such as those for throws out of view, would pile
                    // up; past 30 they are all dropped at once, which can also cost a pending
                    // landing.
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

        // The lasso flying in the air, same for everyone: the same integration on the same
        // numbers. If the ending arrives while it's flying, it skips to the landing and the
        // fall to the hand; if there's no ending by the time the show runs out, it lands on
        // its own.
        static IEnumerator Fly(Player p, string key, Vector3 pos, Vector3 vel, float range)
        {
            LineRenderer rope = Rope.NewLine(null, "Evremex_ThrowRope");
            LineRenderer loop = Throw.NewLoop(null, "Evremex_ThrowLoop");
            float age = 0f;
            bool landed = false;
            Ending end = null;
            // Capped at 4 s of flight; a throw whose ending never comes lands where it is and
            // plays the miss.
            while (p != null && age < 4f)
            {
                // Checked before stepping, so an arriving ending cuts the flight at once.
                if (Endings.TryGetValue(key, out end)) { Endings.Remove(key); break; }
                float dt = Time.deltaTime;
                age += dt;
                Vector3 hand = Rope.RightHand(p);
                if (!landed)
                {
                    // Position advances with the old velocity before gravity is added, matching
                    // the thrower's integration so every client traces the same arc.
                    Vector3 nextP = pos + vel * dt;
                    vel += Vector3.down * 9.81f * dt;
                    Vector3 off = nextP - hand;
                    // The rope is taut at range: the lasso is pinned to the sphere around the hand
                    // and loses all horizontal speed, keeping only downward fall.
                    if (off.magnitude > range) { nextP = hand + off.normalized * range; vel = new Vector3(0f, Mathf.Min(vel.y, 0f), 0f); }
                    float gy = Throw.Ground(nextP);
                    if (nextP.y <= gy) { nextP.y = gy; landed = true; }
                    pos = nextP;
                }
                Throw.LayLoop(loop, pos + (landed ? Vector3.up * 0.03f : Vector3.zero),
                    landed ? Vector3.up : (vel.normalized + Vector3.up).normalized, 0.45f, age * 6f);
                Rope.Lay(rope, hand, pos, Mathf.Clamp01(age * 2f) * 0.4f);
                yield return null;
            }
            Character c = null;
            if (end != null && !end.Caught.IsNone() && ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.FindInstance(end.Caught);
                c = go != null ? go.GetComponent<Character>() : null;
            }
            if (c != null && p != null)
            {
                // it was all about the neck: the loop drops from the lasso to the neck
                Transform head = null;
                Vector3 from = pos, aim;
                for (float t = 0f; t < 0.2f && c != null && p != null; t += Time.deltaTime)
                {
                    aim = Rope.Neck(c, ref head);
                    Throw.LayLoop(loop, Vector3.Lerp(from, aim, t / 0.2f), Vector3.up, Mathf.Lerp(0.45f, 0.18f, t / 0.2f), t * 6f);
                    Rope.Lay(rope, Rope.RightHand(p), aim, 0.2f);
                    yield return null;
                }
            }
            else if (p != null)
            {
                // On a miss the sender's landing point replaces the locally simulated one, so all
                // clients show it in the same spot.
                if (end != null) pos = end.At;
                for (float t = 0f; t < 0.5f && p != null; t += Time.deltaTime)
                {
                    Throw.LayLoop(loop, pos + Vector3.up * 0.03f, Vector3.up, 0.45f, 0f);
                    Rope.Lay(rope, Rope.RightHand(p), pos, 0.6f);
                    yield return null;
                }
                // the loop is hauled back to the hand, dragging along the ground first and
                // lifting late
                Vector3 from = pos;
                for (float t = 0f; t < 0.45f && p != null; t += Time.deltaTime)
                {
                    Vector3 hand = Rope.RightHand(p);
                    Vector3 x = Vector3.Lerp(from, hand, t / 0.45f);
                    // Cubing t keeps the height near the start for most of the haul, e.g. at
                    // t/0.45 = 0.5 only an eighth of the rise is done; it is also never allowed
                    // below ground.
                    x.y = Mathf.Max(Throw.Ground(x) + 0.03f, Mathf.Lerp(from.y, hand.y, Mathf.Pow(t / 0.45f, 3f)));
                    Throw.LayLoop(loop, x, Vector3.up, Mathf.Lerp(0.45f, 0.15f, t / 0.45f), 0f);
                    Rope.Lay(rope, hand, x, 0.3f);
                    yield return null;
                }
            }
            if (rope != null) Object.Destroy(rope.gameObject);
            if (loop != null) Object.Destroy(loop.gameObject);
        }
    }
}
