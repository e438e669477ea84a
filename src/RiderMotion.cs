/*
 * Loads per-kind rider and saddle motion from JSON and samples it. Load reads the config-folder
 * riders.json, checking its write time at most every three seconds, and falls back to the embedded
 * resource only before the first load completes. Read builds Root, MountData, ClipData and
 * FrameData by hand from the parsed tree. Find picks a clip by kind and label. At interpolates two
 * neighbouring frames at a phase and blends the result toward identity by weight, writing into a
 * Frame that the caller keeps and reuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Evremex;

// The rider's seated motion and a ridden animal's saddle rig, per mount kind,
// read from riders.json: gait clips the rider plays while moving, the seat
// offset it settles to, and the saddle's own position and turn.
internal static class RiderMotion
{
    [Serializable]
    public class Root
    {
        public MountData[] mounts;
    }

    [Serializable]
    public class MountData
    {
        public string kind;
        public ClipData[] clips;
    }

    [Serializable]
    public class ClipData
    {
        public string label;
        public float cycle;
        public string[] bones;
        public FrameData[] frames;
    }

    [Serializable]
    public class FrameData
    {
        /// <summary>
        /// Four floats per bone, in the order of the clip's bones; At reads bone i starting at
        /// index i * 4.
        /// </summary>
        public float[] q;
        /// <summary>
        /// Three floats each for seat and sp, four for sq. Shorter or missing arrays give a zero
        /// offset or an identity turn.
        /// </summary>
        public float[] seat;
        public float[] sp;
        public float[] sq;
    }

    /// <summary>
    /// The last parsed data, which stays in place when a later read throws or the config file
    /// disappears.
    /// </summary>
    static Root _data;
    static bool _said;
    static DateTime _stamp;
    static float _nextCheck;
    static bool _loaded;
    static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "Evremex_models"), "riders.json");

    static Root Read(string text)
    {
        // When MiniJson.Arr returns null, the array built here has length zero.
        Dictionary<string, object> root = MiniJson.Obj(MiniJson.Parse(text));
        List<object> miList = MiniJson.Arr(MiniJson.Get(root, "mounts"));
        Root r = new Root { mounts = new MountData[miList != null ? miList.Count : 0] };
        for (int mi = 0; mi < r.mounts.Length; mi++)
        {
            Dictionary<string, object> m = MiniJson.Obj(miList[mi]);
            List<object> clipList = MiniJson.Arr(MiniJson.Get(m, "clips"));
            MountData md = new MountData { kind = MiniJson.Str(MiniJson.Get(m, "kind")), clips = new ClipData[clipList != null ? clipList.Count : 0] };
            for (int ci = 0; ci < md.clips.Length; ci++)
            {
                Dictionary<string, object> c = MiniJson.Obj(clipList[ci]);
                List<object> frameList = MiniJson.Arr(MiniJson.Get(c, "frames"));
                ClipData cd = new ClipData { label = MiniJson.Str(MiniJson.Get(c, "label")), cycle = MiniJson.Num(MiniJson.Get(c, "cycle"), 0f), bones = MiniJson.Strings(MiniJson.Get(c, "bones")), frames = new FrameData[frameList != null ? frameList.Count : 0] };
                for (int fi = 0; fi < cd.frames.Length; fi++)
                {
                    Dictionary<string, object> f = MiniJson.Obj(frameList[fi]);
                    cd.frames[fi] = new FrameData
                    {
                        q = MiniJson.Floats(MiniJson.Get(f, "q")),
                        seat = MiniJson.Floats(MiniJson.Get(f, "seat")),
                        sp = MiniJson.Floats(MiniJson.Get(f, "sp")),
                        sq = MiniJson.Floats(MiniJson.Get(f, "sq"))
                    };
                }
                md.clips[ci] = cd;
            }
            r.mounts[mi] = md;
        }
        return r;
    }

    // The copy in the config folder is read in place of the built-in one, so
    // the motion can be fitted without a rebuild. Reread only when the file's
    // time changes, at most every few seconds.
    static void Load()
    {
        // Once loaded, nothing is checked until _nextCheck passes.
        if (_loaded && Time.time < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.time + 3f;
        try
        {
            string file = FilePath;
            if (File.Exists(file))
            {
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                // With the same write time as the last read, the parsed data is kept.
                if (_loaded && stamp == _stamp)
                {
                    return;
                }
                _data = Read(File.ReadAllText(file));
                _stamp = stamp;
                Plugin.Debug("[rider] loaded riders.json from the config folder");
            }
            else if (!_loaded)
            {
                // The embedded copy is read only before the first Load completes, so deleting the
                // config file later keeps whatever was last read.
                using (Stream s = typeof(RiderMotion).Assembly.GetManifestResourceStream("Evremex.riders.json"))
                {
                    if (s != null)
                    {
                        using (StreamReader reader = new StreamReader(s))
                        {
                            _data = Read(reader.ReadToEnd());
                        }
                    }
                }
                if (_data != null && _data.mounts != null)
                {
                    Plugin.Debug("[rider] saddle and rider motion for " + _data.mounts.Length + " mounts");
                }
            }
            // The warning is logged once, however many checks find no mounts.
            if (_data == null || _data.mounts == null || _data.mounts.Length == 0)
            {
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogWarning("[rider] the saddle and rider motion data could not be read: no motion");
                }
            }
            _loaded = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[rider] couldn't read the rider motion: " + e.Message);
            // Marked loaded even on failure, so the next attempt waits for _nextCheck. Because
            // _stamp is unchanged, a failed config read is retried then.
            _loaded = true;
        }
    }

    static ClipData Find(string kind, string label)
    {
        Load();
        if (_data == null || _data.mounts == null)
        {
            return null;
        }
        foreach (MountData m in _data.mounts)
        {
            // Kind matches ignoring case. Only the first mount of that kind is searched, since the
            // loop returns from it.
            if (m == null || m.clips == null || !string.Equals(m.kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ClipData first = null;
            int have = 0;
            foreach (ClipData c in m.clips)
            {
                if (c == null || c.frames == null || c.frames.Length == 0)
                {
                    continue;
                }
                // The label match is exact and case-sensitive, and clips with no frames are never
                // returned.
                if (c.label == label)
                {
                    return c;
                }
                first = c;
                have++;
            }
            // A single-gait kind with exactly one clip keeps playing it
            // whatever label is asked for.
            return have == 1 && SingleGait(kind) ? first : null;
        }
        return null;
    }

    // Kinds whose one clip may stand in for any label.
    static bool SingleGait(string kind) => string.Equals(kind, "Seal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A kind counts as having motion when it has a run clip, or a single clip for a single-gait
    /// kind.
    /// </summary>
    internal static bool Has(string kind) => Find(kind, "run") != null;

    internal static bool HasClip(string kind, string label) => label != null && Find(kind, label) != null;

    // One frame of the motion and the rig data, blended with its neighbour by
    // the fractional frame position. Bones appear in the data's fixed order at
    // every frame; Turn belongs to that order.
    internal class Frame
    {
        internal string[] Bones;
        internal Quaternion[] Turn;
        internal Vector3 Seat;
        internal Vector3 SaddlePos;
        internal Quaternion SaddleTurn = Quaternion.identity;
        internal object Clip;           // identity only, cheap reference test
    }

    // Filled in at the given phase of the gait, weighted toward identity when
    // the rider is settling on or off a moving mount. True when a clip was read.
    internal static bool At(string kind, string label, float phase, float weight, Frame f)
    {
        ClipData c = Find(kind, label);
        if (c == null)
        {
            return false;
        }
        int n = c.frames.Length;
        // Phase wraps into 0..1 and scales to the frame count. With 8 frames, phase 1.3 gives 2.4,
        // so frames 2 and 3 blend at 0.4; phase 0.95 gives 7.6, blending frame 7 into frame 0.
        float span = Mathf.Repeat(phase, 1f) * n;
        int a = Mathf.FloorToInt(span) % n;
        int b = (a + 1) % n;
        float k = span - Mathf.Floor(span);
        FrameData fa = c.frames[a];
        FrameData fb = c.frames[b];
        int count = c.bones != null ? c.bones.Length : 0;
        // The frame's arrays are rebuilt only when the clip changes; otherwise they are
        // overwritten in place.
        if (f.Clip != c)
        {
            f.Clip = c;
            f.Bones = c.bones ?? new string[0];
            f.Turn = new Quaternion[count];
        }
        int i;
        for (i = 0; i < count; i++)
        {
            // A bone without four floats in either frame stays at identity.
            if (fa.q == null || fb.q == null || fa.q.Length < i * 4 + 4 || fb.q.Length < i * 4 + 4)
            {
                f.Turn[i] = Quaternion.identity;
                continue;
            }
            Quaternion qa = new Quaternion(fa.q[i * 4], fa.q[i * 4 + 1], fa.q[i * 4 + 2], fa.q[i * 4 + 3]);
            Quaternion qb = new Quaternion(fb.q[i * 4], fb.q[i * 4 + 1], fb.q[i * 4 + 2], fb.q[i * 4 + 3]);
            // Weight 0 gives identity and weight 1 the full interpolated turn. The same weight
            // scales Seat and SaddlePos below toward zero.
            f.Turn[i] = Quaternion.Slerp(Quaternion.identity, Quaternion.Slerp(qa, qb, k), weight);
        }
        f.Seat = V3(fa.seat, fb.seat, k) * weight;
        f.SaddlePos = V3(fa.sp, fb.sp, k) * weight;
        f.SaddleTurn = Quaternion.Slerp(Quaternion.identity, Quaternion.Slerp(Q4(fa.sq), Q4(fb.sq), k), weight);
        return true;
    }

    static Vector3 V3(float[] a, float[] b, float k)
    {
        if (a == null || b == null || a.Length < 3 || b.Length < 3)
        {
            return Vector3.zero;
        }
        return Vector3.Lerp(new Vector3(a[0], a[1], a[2]), new Vector3(b[0], b[1], b[2]), k);
    }

    static Quaternion Q4(float[] a)
    {
        if (a == null || a.Length < 4)
        {
            return Quaternion.identity;
        }
        return new Quaternion(a[0], a[1], a[2], a[3]);
    }
}
