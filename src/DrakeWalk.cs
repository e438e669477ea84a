using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// The drake's walk on the ground, from drake_walk.json beside the model files, or the one built into this dll:
    /// bone rotations per frame, stepped by the distance it travels and eased in while it is on the ground.
    /// The file is read on a worker and looked at again every two seconds.
    /// </summary>
    internal class DrakeWalk : MonoBehaviour
    {
        [Serializable]
        public class WalkFrame
        {
            /// <summary>
            /// Four floats per bone, so bone i starts at index i*4.
            /// </summary>
            public float[] q;       // unit quaternion per walk bone, [x,y,z,w]
            public float[] root;    // the root's position, [x,y,z]
        }
        [Serializable]
        public class WalkFile
        {
            public float cycleSeconds;
            public float metresPerCycle;
            public string[] bones;
            public WalkFrame[] frames;
        }

        private static WalkFile _file;          // null until found; the built-in walk if there is no file on disk
        private static WalkFile _embedded;      // read once from Evremex.drake_walk.json in this dll
        private static string Path { get { return System.IO.Path.Combine(Paths.ConfigPath, "Evremex_models", "drake_walk.json"); } }

        /// <summary>The walk in a block of JSON, or null if it does not have the shape above.</summary>
        private static WalkFile Read(string text)
        {
            Dictionary<string, object> o = MiniJson.Obj(MiniJson.Parse(text));
            if (o == null) return null;
            var f = new WalkFile();
            // Missing numbers fall back to 0.8 s and 2 m per cycle.
            f.cycleSeconds = MiniJson.Num(MiniJson.Get(o, "cycleSeconds"), 0.8f);
            f.metresPerCycle = MiniJson.Num(MiniJson.Get(o, "metresPerCycle"), 2f);
            f.bones = MiniJson.Strings(MiniJson.Get(o, "bones"));
            List<object> frames = MiniJson.Arr(MiniJson.Get(o, "frames"));
            // Without a frames array the walk has zero frames, which Check rejects.
            f.frames = new WalkFrame[frames != null ? frames.Count : 0];
            for (int i = 0; i < f.frames.Length; i++)
            {
                Dictionary<string, object> fm = MiniJson.Obj(frames[i]);
                f.frames[i] = new WalkFrame { q = MiniJson.Floats(MiniJson.Get(fm, "q")), root = MiniJson.Floats(MiniJson.Get(fm, "root")) };
            }
            return f;
        }

        private static readonly object Lock = new object();
        private static float _nextCheck;        // when to look at the file again
        private static DateTime _stamp;
        private static bool _warned;
        private static bool _busy;              // one worker at a time
        private static bool _haveResult;        // the worker has an answer, applied by the next frame that comes this way.
        private static bool _resultNone;        // where the answer was the built-in one, not the file on disk
        private static WalkFile _result;
        private static string _resultMsg;
        private static WalkFile _bonesFor;

        private static WalkFile Load()
        {
            lock (Lock)
            {
                // The worker's answer is applied only here, on the main thread and under the lock,
                // so _file and _bonesFor change in one place.
                if (_haveResult)
                {
                    _haveResult = false;
                    if (_resultNone)
                    {
                        // The built-in walk may itself be null if it could not be read; then no
                        // drake walks.
                        if (_file != _embedded) _bonesFor = null;   // file removed: rebind to the built-in's bones
                        _file = _embedded;
                    }
                    else if (_result != null)
                    {
                        _file = _result;
                        _bonesFor = null;                           // bind to this file's bones, once
                    }
                    else if (_resultMsg != null) _file = null;      // a bad file: no drake walks
                    if (_resultMsg != null)
                    {
                        // Only a rejected file is a warning; loads and the built-in message go to
                        // debug.
                        if (_result == null && !_resultNone) Plugin.Log.LogWarning(_resultMsg); else Plugin.Debug(_resultMsg);
                    }
                    _result = null; _resultMsg = null; _resultNone = false;
                }
            }
            // _nextCheck is static, so all drakes share one check every 2 s.
            if (Time.time < _nextCheck) return _file;
            _nextCheck = Time.time + 2f;
            lock (Lock)
            {
                if (_busy) return _file;        // a check is already going: keep what we read before
                _busy = true;
            }
            // Stamp and file state are read here and handed over, so the worker needs nothing from
            // _file.
            DateTime known = _stamp;
            bool haveFile = _file != null && _file != _embedded;
            ThreadPool.QueueUserWorkItem(delegate { Check(known, haveFile); });
            return _file;
        }

        /// <summary>Reads the file on the worker: the answer waits for the next frame to come this way.</summary>
        private static void Check(DateTime known, bool haveFile)
        {
            WalkFile file = null;
            bool none = false;
            string msg = null;
            try
            {
                string path = Path;
                if (!File.Exists(path))
                {
                    // The built-in walk is read only once, and only when no file is on disk;
                    // _warned stays set, so a built-in that fails is not tried again.
                    if (_embedded == null && !_warned)
                    {
                        _warned = true;
                        using (Stream s = typeof(DrakeWalk).Assembly.GetManifestResourceStream("Evremex.drake_walk.json"))
                            if (s != null) using (var r = new StreamReader(s)) _embedded = Read(r.ReadToEnd());
                        if (_embedded == null || _embedded.frames == null || _embedded.frames.Length == 0) { _embedded = null; msg = "[walk] the drake walk could not be read"; }
                        else msg = "[walk] loaded the built-in walk: " + _embedded.frames.Length + " frames";
                    }
                    none = true;
                }
                else
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(path);
                    // Re-read when no file is loaded yet or its write time has changed; an
                    // untouched loaded file posts nothing.
                    if (!haveFile || stamp != known)
                    {
                        WalkFile f = Read(File.ReadAllText(path));
                        // _stamp moves only for a file that loads, so a rejected file is read
                        // again at the next check.
                        if (f == null || f.frames == null || f.frames.Length == 0 || f.bones == null) msg = "[walk] drake_walk.json has no frames or bones (" + (f == null ? "nothing read" : (f.frames == null ? 0 : f.frames.Length) + " frames, " + (f.bones == null ? 0 : f.bones.Length) + " bones") + ")";
                        else { file = f; _stamp = stamp; msg = "[walk] loaded " + f.frames.Length + " frames, " + f.bones.Length + " bones, " + f.metresPerCycle.ToString("0.0") + " m a cycle"; }
                    }
                }
            }
            catch (Exception e) { msg = "[walk] couldn't read drake_walk.json: " + e.Message; }
            lock (Lock)
            {
                _busy = false;
                // Nothing is posted when nothing changed, so the main thread keeps the walk it
                // has.
                if (none || file != null || msg != null) { _haveResult = true; _resultNone = none; _result = file; _resultMsg = msg; }
            }
        }

        /// <summary>The walk's place in its cycle, 0..1.</summary>
        internal float Phase { get { return Mathf.Repeat(_phase, 1f); } }

        private Character _c;
        private Transform[] _bones;             // walk-file bone i -> this drake's transform, null if missing
        private Transform _root;
        private WalkFile _mine;                 // the file the bone lookup was made for
        private void Awake() { _c = GetComponent<Character>(); _last = transform.position; }

        private void Bind(WalkFile f)
        {
            _mine = f;
            _bones = new Transform[f.bones.Length];
            var all = new Dictionary<string, Transform>();
            // Duplicate names keep the first one found in hierarchy order.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (!all.ContainsKey(t.name)) all[t.name] = t; // the first by each name
            for (int i = 0; i < f.bones.Length; i++)
            { Transform t; all.TryGetValue(f.bones[i], out t); _bones[i] = t; if (t == null) Plugin.Debug("[walk] no bone " + f.bones[i]); }
            _root = null;
            all.TryGetValue("Root", out _root);                     // not in the animated set: set directly each frame too
        }

        private Vector3 _last;
        private float _phase;                   // step count in strides (0..1 = one left+right cycle)
        private float _weight;                  // 0 flying .. 1 walking, eased
        private float _speed;                   // this drake's own measured ground speed, not the game's flags
        private bool _moving;                   // moving, with hysteresis
        private float _nextProbe;
        private Animator _an;

        /// <summary>
        /// Quaternion i..i+3 of a frame in the game's space: (x,y,z,w) -> (x,-y,-z,w).
        /// </summary>
        private static Quaternion Q(float[] a, int i) { return new Quaternion(a[i], -a[i + 1], -a[i + 2], a[i + 3]); }

        /// <summary>Occasional debug read of why the walk is or isn't applying, safe to ignore once it works.</summary>
        private void Probe(bool ground, float speed)
        {
            if (Time.time < _nextProbe) return;
            _nextProbe = Time.time + 1.5f;
            if (!ground) { Plugin.Debug("[walk] flying (speed " + speed.ToString("0.0") + " m/s), walk file with " + (_mine != null ? _mine.frames.Length : 0) + " frames"); return; }
            if (_an == null) _an = GetComponentInChildren<Animator>();
            if (_an == null) { Plugin.Debug("[walk] no animator"); return; }
            string st = "?";
            foreach (string cand in new[] { "Movement_Ground", "Movement_Flying", "Land", "Takeoff", "Jump", "attack", "In Water" })
                if (_an.GetCurrentAnimatorStateInfo(0).IsName(cand)) { st = cand; break; }
            Plugin.Debug("[walk] on the ground: state " + st + ", speed " + speed.ToString("0.0") + " m/s, animator forward_speed "
                + _an.GetFloat("forward_speed").ToString("0.0") + ", flying " + _an.GetBool("flying") + ", animator speed " + _an.speed.ToString("0.00") + ", moveDir " + _c.GetMoveDir().magnitude.ToString("0.0"));
        }

        private void LateUpdate()
        {
            if (_c == null || !Plugin.Enabled.Value || !_c.IsTamed() || _c.IsDead()) return;
            WalkFile f = Load();
            if (f == null)
            {
                return;
            }
            if (f != _mine) Bind(f);
            Vector3 v = _c.GetVelocity(); v.y = 0f;
            // Floored so a zero frame time cannot stall the smoothing and easing below.
            float dt = Mathf.Max(1e-4f, Time.deltaTime);
            // At 60 fps the factor is 0.2, so the speed closes a fifth of the gap each frame.
            _speed = Mathf.Lerp(_speed, v.magnitude, Mathf.Min(1f, dt * 12f));      // short smoothing, not a long glide
            bool ground = !_c.IsFlying();
            // Starts stepping above 0.05 m/s and stops only below 0.02 m/s, so speeds near one
            // threshold do not flicker.
            _moving = ground && (_moving ? _speed > 0.02f : _speed > 0.05f);
            bool stepping = _moving;
            Probe(ground, _speed);
            _weight = Mathf.Lerp(_weight, ground ? 1.0f : 0.0f, dt * 8f);      // ease on/off so takeoff/landing don't hard-cut
            // Returning before the phase keeps the stride where it was, so walking resumes from
            // the same step after a flight.
            if (_weight < 0.01f) return;                            // fully flying: leave the flying animator's pose alone
            // At 2 m/s with 2 m per cycle the phase gains 1 a second; the cycle length is floored
            // at 0.3 m.
            if (stepping) _phase += _speed * dt / Mathf.Max(0.3f, f.metresPerCycle);        // steps come from how far it travelled
            else if (_speed < 0.02f) _phase = Mathf.MoveTowards(_phase, Mathf.Round(_phase), dt * 0.6f);        // settle onto a whole step, plant foot down
            // With 8 frames and a phase of 2.3: scaled 2.4, frames 2 and 3, t 0.4; frame 7 blends
            // into frame 0.
            float scaled = Mathf.Repeat(_phase, 1f) * f.frames.Length;
            int fi = Mathf.FloorToInt(scaled) % f.frames.Length;
            int fi1 = (fi + 1) % f.frames.Length;
            float t = scaled - Mathf.Floor(scaled);
            var A = f.frames[fi].q;
            var B = f.frames[fi1].q;
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                // A bone whose frame holds fewer than four floats for it keeps the animator's
                // pose.
                if (b == null || A == null || B == null || A.Length < i * 4 + 4 || B.Length < i * 4 + 4) continue;
                Quaternion target = Quaternion.Slerp(Q(A, i * 4), Q(B, i * 4), t);
                // The weight blends from the animator's pose toward the walk, so takeoff and
                // landing fade rather than cut.
                b.localRotation = Quaternion.Slerp(b.localRotation, target, _weight);   // eased over the animator's pose
            }
            if (_root != null && f.frames[fi].root != null && f.frames[fi1].root != null && f.frames[fi].root.Length >= 3 && f.frames[fi1].root.Length >= 3)
            {
                float[] rA = f.frames[fi].root, rB = f.frames[fi1].root;
                // x is negated for the same mirroring as Q.
                var p = new Vector3(-Mathf.Lerp(rA[0], rB[0], t), Mathf.Lerp(rA[1], rB[1], t), Mathf.Lerp(rA[2], rB[2], t));
                _root.localPosition = Vector3.Lerp(_root.localPosition, p, _weight);
            }
        }
    }
}
