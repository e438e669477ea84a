/*
 * Exports models for a saddle editor as JSON files under the BepInEx config folder's
 * Evremex_models directory. Each call of Exporter.Update first advances the rider state machine in
 * UpdateRider, then, once per enabling of ExportForEditor, writes each listed animal prefab's LOD0
 * skinned meshes, with uvs, triangles and an embedded texture, from a throwaway copy in its stock
 * pose. The rider half waits until the player has been on a land mount for two seconds. It saves
 * the rider's meshes with joint weights and then steps through every attach_* animator pose a few
 * seconds apart, saving meshes and bone transforms for each. Fast builds compiled field getters
 * for two private BaseAI fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Dev tool for saddle fitting (config ExportForEditor). Once in a world it writes, to
    // BepInEx/config/Evremex_models/*.json, each listed animal's meshes in its stock pose with
    // the texture embedded. Once the player rides, it also writes the rider's meshes and the bone
    // rotations of every riding pose the game's animator has.
    internal static class Exporter
    {
        /// <summary>
        /// Comma-separated prefab names; Update splits on commas, drops empty entries and trims
        /// each name.
        /// </summary>
        private const string EditorAnimals = "Boar,Wolf,Deer,Bjorn,Lox,Asksvin,Seal,Moose,Hatchling";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Time the current mounting was first seen; -1 means no mounting is being timed.
        /// </summary>
        private static float _ridingSince = -1f;
        /// <summary>
        /// Time at which the pose now shown is captured and the next one set.
        /// </summary>
        private static float _poseAt;
        /// <summary>
        /// Non-null only while the pose cycle runs; with _prepUntil it drives Busy and the branch
        /// taken in UpdateRider.
        /// </summary>
        private static List<string> _poses;
        private static int _poseIndex;
        /// <summary>
        /// The pose that was active when the cycle began; its animator bool is set again when the
        /// cycle ends.
        /// </summary>
        private static string _homePose;
        /// <summary>
        /// End of the short wait before the first rider capture; 0 means no wait is set.
        /// </summary>
        private static float _prepUntil;
        /// <summary>
        /// Set after the animal pass so that it runs only once; cleared when a rider export starts.
        /// </summary>
        private static bool _modelsDone;
        /// <summary>
        /// Reflected private Player field holding the name of the current attach animation.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AttachAnim = AccessTools.Field(typeof(Player), "m_attachAnimation");

        /// <summary>
        /// True from the start of the 0.3 s wait until the pose cycle finishes or is dropped.
        /// </summary>
        internal static bool Busy { get { return _poses != null || _prepUntil > 0f; } }

        /// <summary>
        /// A timer-driven state machine: it idles, times the mounting, waits, takes the first
        /// capture and builds the pose list, then captures one pose per step until the list runs
        /// out.
        /// </summary>
        private static void UpdateRider()
        {
            Mount m = Mount.Riding;
            Player p = Player.m_localPlayer;
            // Sea mounts are excluded, so the rider export never runs on them.
            bool mounted = m != null && p != null &&
                           m.Seat != null && p.IsAttached() && !Sea.IsSeaMount(m.GetComponent<Character>());
            if (_poses != null)
            {
                // On dismount during the cycle, the bool of the pose being shown is cleared and
                // the list is dropped, which ends the cycle.
                if (!mounted)
                {
                    if (p != null && _poseIndex < _poses.Count)
                        p.GetComponent<ZSyncAnimation>().SetBool(_poses[_poseIndex], false);
                    _poses = null;
                    return;
                }
                // Each pose is captured only once its timer expires: 0.2 s after the start for the
                // first pose and 1.5 s after each later bool is set.
                if (Time.time < _poseAt) return;
                ZSyncAnimation za = p.GetComponent<ZSyncAnimation>();
                // A failed capture is logged and the cycle still moves on to the next pose.
                try
                {
                    string pose = _poses[_poseIndex];
                    Save(m, p, "Rider_" + pose, false);
                    SaveBones(p, pose);
                    za.SetBool(pose, false);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[export] rider pose: " + e); }
                _poseIndex++;
                if (_poseIndex < _poses.Count)
                {
                    za.SetBool(_poses[_poseIndex], true);
                    _poseAt = Time.time + 1.5f;
                    return;
                }
                // After the last pose, the original pose is switched back on.
                za.SetBool(_homePose, true);
                Plugin.Log.LogInfo("[export] rider saved in " + _poses.Count + " poses: " +
                                   string.Join(", ", _poses.ToArray()));
                p.Message(MessageHud.MessageType.Center, "Evremex: rider saved in " +
                                                         _poses.Count + " poses for the saddle editor");
                _poses = null;
                return;
            }
            // the rider export waits until the player has been mounted for two seconds, then a
            // short moment more, and cycles through the poses the game rides in
            if (!Plugin.ExportForEditor.Value || !mounted) { _ridingSince = -1f; _prepUntil = 0f; return; }
            if (_ridingSince < 0f) { _ridingSince = Time.time; return; }
            if (Time.time - _ridingSince < 2f) return;
            // The first call past two seconds only arms a 0.3 s wait; the capture happens on a
            // later call.
            if (_prepUntil <= 0f)
            {
                _prepUntil = Time.time + 0.3f;
                return;
            }
            if (Time.time < _prepUntil) return;
            _prepUntil = 0f;
            // Clearing the option makes the rider export run once per enabling, and the idle
            // branch stays shut while the cycle runs.
            Plugin.ExportForEditor.Value = false;
            // With _modelsDone cleared, enabling the option again also repeats the animal export.
            _modelsDone = false;
            try
            {
                // the game's current riding pose, with joint weights
                Save(m, p, "Rider", true);
                SaveBones(p, (AttachAnim.GetValue(p) as string) ?? "attach_lox");
                // every riding pose the game has: the animator's bool parameters named attach_*
                _homePose = (AttachAnim.GetValue(p) as string) ?? "attach_lox";
                _poses = new List<string>();
                Animator a = p.GetComponentInChildren<Animator>();
                foreach (AnimatorControllerParameter ap in a.parameters)
                    if (ap.type == AnimatorControllerParameterType.Bool && ap.name.StartsWith("attach_"))
                        _poses.Add(ap.name);
                Plugin.Log.LogInfo("[export] riding poses the game has: " + string.Join(", ", _poses.ToArray()));
                // each captured and saved in turn, the current one first
                _poses.Remove(_homePose);
                _poses.Insert(0, _homePose);
                var za = p.GetComponent<ZSyncAnimation>();
                za.SetBool(_homePose, true);
                _poseIndex = 0;
                _poseAt = Time.time + 0.2f;
                p.Message(MessageHud.MessageType.Center, "Evremex: saving your riding poses, hold still a few seconds");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[export] rider: " + e); _poses = null; }
        }

        private static void Save(Mount m, Player p, string file, bool full)
        {
            Transform seat = m.Seat;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"name\":\"").Append(file).Append("\"");
            // the rider's spine and thigh bones, in the seat's space
            Transform[] hips = Joints(p, seat);
            string[] hn = { "spine", "hipL", "hipR" };
            for (int h = 0; h < 3; h++)
                if (hips[h] != null)
                {
                    // Only joints that were found are written, as seat-space [x,y,z] keys.
                    Vector3 v = seat.InverseTransformPoint(hips[h].position);
                    sb.Append(",\"" + hn[h] + "\":[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]");
                }

            sb.Append(",\"parts\":[");
            bool first = true;
            int count = 0;
            // Only renderers on active objects are visited, and disabled ones or ones without a
            // mesh are skipped.
            foreach (SkinnedMeshRenderer sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!sk.enabled || sk.sharedMesh == null) continue;
                Mesh baked = new Mesh();
                sk.BakeMesh(baked, true);
                // Maps the baked mesh's local space to the seat's space.
                Matrix4x4 map = seat.worldToLocalMatrix * sk.transform.localToWorldMatrix;

                if (!first) sb.Append(",");
                first = false;
                // Weights uses the player's right vector as the twist axis; its text goes in
                // through Part's extra argument.
                if (full) Part(sb, sk.name, baked, map, sk.sharedMaterial, Weights(sk, baked, hips, p.transform.right));
                else
                {
                    Vector3[] v = baked.vertices;
                    sb.Append("{\"name\":\"").Append(sk.name).Append("\",\"v\":[");
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 w = map.MultiplyPoint3x4(v[i]);
                        if (i > 0) sb.Append(",");
                        sb.Append(F(w.x)).Append(",").Append(F(w.y)).Append(",").Append(F(w.z));
                    }
                    sb.Append("]}");
                }
                UnityEngine.Object.Destroy(baked);
                count++;
            }
            sb.Append("]}");
            string dir = Path.Combine(Paths.ConfigPath, "Evremex_models");
            Directory.CreateDirectory(dir);
            // Overwrites any earlier file of the same name.
            File.WriteAllText(Path.Combine(dir, file + ".json"), sb.ToString());
            Plugin.Log.LogInfo("[export] " + file + " saved: " + count + " meshes, on " + m.name);
        }

        // the rider's spine bone and its two thigh bones, the one further left of the seat first
        private static Transform[] Joints(Player p, Transform seat)
        {
            // Takes the first transform named "Spine" and the first two ending in "UpLeg"
            // (case-insensitive), in hierarchy order. Any of the three may stay null.
            Transform spine = null, a = null, b = null;
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Spine" && spine == null) spine = t;
                else if (t.name.EndsWith("UpLeg", StringComparison.OrdinalIgnoreCase))
                {
                    if (a == null) a = t; else if (b == null) b = t;
                }
            }
            // Sorts by seat-space x, smaller first. For example, a at x=0.1 and b at x=-0.1 are
            // swapped so that the -0.1 leg comes first.
            if (a != null && b != null && seat.InverseTransformPoint(a.position).x >
                                          seat.InverseTransformPoint(b.position).x)
            { Transform s = a; a = b; b = s; }
            return new Transform[] { spine, a, b };
        }

        // How far each vertex follows each joint: the joint is turned 20 degrees, the mesh baked
        // again, and each vertex's movement compared with the movement the full turn would give it,
        // clamped to 0..1.
        private static string Weights(SkinnedMeshRenderer sk, Mesh rest, Transform[] joints, Vector3 axis)
        {
            // Each joint found adds a key ws, wl or wr holding one weight per vertex. Joints that
            // are missing add no key, and with none found the result is empty.
            StringBuilder w = new StringBuilder();
            string[] n = { "ws", "wl", "wr" };
            Vector3[] at = rest.vertices;
            Matrix4x4 map = sk.transform.localToWorldMatrix;
            Quaternion twist = Quaternion.AngleAxis(20f, axis);
            for (int j = 0; j < 3; j++)
            {
                Transform t = joints[j];
                if (t == null) continue;
                // The joint is turned, the mesh baked, and the rotation restored at once, so the
                // rider's pose is left as it was.
                Quaternion r = t.rotation;
                t.rotation = twist * r;
                Mesh baked = new Mesh();
                sk.BakeMesh(baked, true);
                t.rotation = r;
                Vector3[] after = baked.vertices;
                UnityEngine.Object.Destroy(baked);
                Vector3 pivot = t.position;
                w.Append(",\"" + n[j] + "\":[");
                for (int i = 0; i < at.Length; i++)
                {
                    Vector3 o = map.MultiplyPoint3x4(at[i]), m = map.MultiplyPoint3x4(after[i]);
                    // full is how far the vertex would move if it turned rigidly 20 degrees about
                    // the joint.
                    Vector3 full = pivot + twist * (o - pivot) - o;
                    float den = full.magnitude;
                    // For example, a full move of 0.1 with an actual move of 0.05 gives 0.5.
                    // Vertices almost on the pivot (den ≤ 0.0005) get 0.
                    float q = den > 0.0005f ? Mathf.Clamp01((m - o).magnitude / den) : 0f;
                    if (i > 0) w.Append(",");
                    // Weights below 0.005 are written as "0", others with at most two decimals;
                    // 0.456 becomes "0.46".
                    w.Append(q < 0.005f ? "0" : q.ToString("0.##", Inv));
                }
                w.Append("]");
            }
            return w.ToString();
        }

        // writes a baked mesh's vertices (map: bake space to wanted space), uvs, triangles and texture
        private static void Part(StringBuilder sb, string name, Mesh baked, Matrix4x4 m, Material mat, string extra = "")
        {
            // Writes one part object with keys v, uv, t and tex. extra goes in just before the
            // closing brace, so it must begin with a comma, as Weights' output does.
            Vector3[] v = baked.vertices;
            Vector2[] uv = baked.uv;
            int[] tr = baked.triangles;
            sb.Append("{\"name\":\"").Append(name).Append("\",\"v\":[");
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 w = m.MultiplyPoint3x4(v[i]);
                if (i > 0) sb.Append(",");
                sb.Append(F(w.x)).Append(",").Append(F(w.y)).Append(",").Append(F(w.z));
            }
            sb.Append("],\"uv\":[");
            for (int i = 0; i < uv.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(F(uv[i].x)).Append(",").Append(F(uv[i].y));
            }
            sb.Append("],\"t\":[");
            for (int i = 0; i < tr.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(tr[i].ToString());
            }
            sb.Append("],\"tex\":\"").Append(Png(mat)).Append("\"").Append(extra).Append("}");
        }

        // Runs in the world once, writes one json per animal.
        internal static void Update()
        {
            // The rider step runs on every call, ahead of the gates below, so it does not depend
            // on the animal pass.
            UpdateRider();
            if (!Plugin.ExportForEditor.Value || _modelsDone) return;
            // Waits until the local player, the scene and the object database exist.
            if (Player.m_localPlayer == null || ZNetScene.instance == null || ObjectDB.instance == null)
                return;
            string dir = Path.Combine(Paths.ConfigPath, "Evremex_models");
            Directory.CreateDirectory(dir);
            int done = 0;
            foreach (string name in EditorAnimals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = name.Trim();
                if (n.Length == 0) continue;
                // One animal's failure is logged and does not stop the others. done counts only
                // exports that wrote at least one part.
                try { if (Export(n, dir)) done++; }
                catch (Exception e) { Plugin.Log.LogWarning("[export] " + n + ": " + e); }
            }
            // Marked done even if no animal was written, so the pass does not retry every call.
            _modelsDone = true;
            Plugin.Log.LogInfo("[export] saved " + done + " animal models to " + dir);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Evremex: " + done + " animal models saved for the saddle editor" +
                " (now ride an animal to save your poses)");
        }

        private static bool Export(string name, string dir)
        {
            GameObject pre = ZNetScene.instance.GetPrefab(name);
            if (pre == null) { Plugin.Log.LogInfo("[export] no prefab " + name); return false; }
            Character ch = pre.GetComponent<Character>();
            // the drake exports from its own posed copy
            GameObject hide = null, tmp = null;
            // Drakes use Drake.PosedCopy; if that gives no copy, its holder is destroyed and the
            // stock copy below is used.
            if (ch != null && Drake.Is(ch))
            {
                tmp = Drake.PosedCopy(pre, out hide);
                if (tmp == null) { UnityEngine.Object.Destroy(hide); hide = null; }
            }
            if (tmp == null)
            {
                // a copy under an inactive holder, at the holder's origin, in the prefab's stock pose
                hide = new GameObject("Evremex_ExportTmp");
                // An inactive parent keeps the instantiated copy inactive while its scripts are
                // stripped below.
                hide.SetActive(false);
                tmp = UnityEngine.Object.Instantiate(pre, hide.transform, false);
                tmp.transform.localPosition = Vector3.zero;
                tmp.transform.localRotation = Quaternion.identity;
            }
            try
            {
                // Every script on the copy is removed before baking, including inactive ones.
                foreach (MonoBehaviour mb in tmp.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(mb);
                Transform export = tmp.transform;

                List<SkinnedMeshRenderer> lod0 = Lod0(tmp);

                StringBuilder sb = new StringBuilder();
                sb.Append("{\"name\":\"").Append(name).Append("\"");
                // body width and height from the copy's collider, the prefab's if the copy has none
                Collider col = tmp.GetComponent<Collider>();
                if (col == null) col = tmp.GetComponentInChildren<Collider>(true);
                Transform span = export;
                if (col == null)
                {
                    col = pre.GetComponent<Collider>();
                    if (col == null) col = pre.GetComponentInChildren<Collider>(true);
                    span = pre.transform;
                }
                // The width is divided by the copy's world x scale, which is clamped to at least
                // 0.01. For example, a width of 1.6 at scale 2 is written as 0.8.
                float ex = Mathf.Max(0.01f, export.lossyScale.x);
                sb.Append(",\"bodyWidth\":").Append(F(Mount.BodyWidth(col) / ex));
                sb.Append(",\"height\":").Append(F(TopOf(col, span)));
                Transform spineMark = null;
                foreach (Transform t in tmp.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Spine1") { spineMark = t; break; }
                // Writes "Spine1" when that bone exists, otherwise an empty string.
                sb.Append(",\"spine\":\"").Append(spineMark != null ? spineMark.name : "").Append("\"");
                // the drake's rider gets the inverse of the configured drake size
                Character sp = pre.GetComponent<Character>();
                if (sp != null && Drake.Is(sp))
                    sb.Append(",\"riderScale\":").Append(F(1f / Mathf.Max(0.1f, Plugin.DrakeSize.Value)));
                sb.Append(",\"parts\":[");
                bool first = true;
                foreach (SkinnedMeshRenderer sk in lod0)
                {
                    if (sk.sharedMesh == null) continue;
                    Mesh baked = new Mesh();
                    sk.BakeMesh(baked, true);
                    // mesh space to the copy's own space
                    Matrix4x4 map = export.worldToLocalMatrix * sk.transform.localToWorldMatrix;
                    Vector3[] v = baked.vertices;
                    Vector2[] uv = baked.uv;
                    int[] tr = baked.triangles;
                    // bakes that came out empty are skipped
                    if (v.Length == 0 || tr.Length == 0) continue;
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append("{\"name\":\"").Append(sk.name).Append("\",\"v\":[");
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 w = map.MultiplyPoint3x4(v[i]);
                        if (i > 0) sb.Append(",");
                        sb.Append(F(w.x)).Append(",").Append(F(w.y)).Append(",").Append(F(w.z));
                    }
                    sb.Append("],\"uv\":[");
                    for (int i = 0; i < uv.Length; i++)
                    {
                        if (i > 0) sb.Append(",");
                        sb.Append(F(uv[i].x)).Append(",").Append(F(uv[i].y));
                    }
                    sb.Append("],\"t\":[");
                    for (int i = 0; i < tr.Length; i++)
                    {
                        if (i > 0) sb.Append(",");
                        sb.Append(tr[i].ToString());
                    }
                    sb.Append("],\"tex\":\"").Append(Png(sk.sharedMaterial)).Append("\"}");
                    UnityEngine.Object.Destroy(baked);
                }
                sb.Append("]}");
                File.WriteAllText(Path.Combine(dir, name + ".json"), sb.ToString());
                Plugin.Log.LogInfo("[export] " + name + ": " + lod0.Count + " meshes, spine " +
                                   (spineMark != null ? "Spine1" : "none"));
                // True only when at least one part was written.
                return !first;
            }
            finally { UnityEngine.Object.Destroy(hide); }
        }

        // the prefab's skinned renderers of LOD level 0, all of them if there is no lod group
        private static List<SkinnedMeshRenderer> Lod0(GameObject g)
        {
            // Collects the skinned renderers in the first LOD of the first LOD group found,
            // including inactive ones.
            List<SkinnedMeshRenderer> list = new List<SkinnedMeshRenderer>();
            LODGroup lg = g.GetComponentInChildren<LODGroup>(true);
            if (lg != null)
            {
                LOD[] lods = lg.GetLODs();
                if (lods.Length > 0)
                    foreach (Renderer r in lods[0].renderers)
                    {
                        SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                        if (sk != null) list.Add(sk);
                    }
            }
            // With no LOD group, or no skinned renderer in LOD0, every skinned renderer is used,
            // inactive ones included.
            if (list.Count == 0) list.AddRange(g.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            return list;
        }

        /// <summary>
        /// Returns the collider's top in root's space, or 1 with no collider. A capsule centered at
        /// y 0.8 with height 1.6 gives 1.6 in its own space. Other collider types use the collider
        /// transform's origin.
        /// </summary>
        private static float TopOf(Collider col, Transform root)
        {
            if (col == null) return 1f;
            float yc = 0f;
            CapsuleCollider cap = col as CapsuleCollider;
            BoxCollider bx = col as BoxCollider;
            SphereCollider sph = col as SphereCollider;
            if (cap != null) yc = cap.center.y + cap.height / 2f;
            else if (bx != null) yc = bx.center.y + bx.size.y / 2f;
            else if (sph != null) yc = sph.center.y + sph.radius;
            // Only the y of the center is used, because only the y of the result is returned.
            Vector3 top = col.transform.TransformPoint(new Vector3(0f, yc, 0f));
            return root.InverseTransformPoint(top).y;
        }

        // the material's main texture, drawn at 512x512 and returned as a jpeg data url
        private static string Png(Material mat)
        {
            Texture tex = mat != null ? mat.mainTexture : null;
            if (tex == null) return "";
            // Blit scales a texture of any size to 512x512 on the GPU.
            RenderTexture rt = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32,
                                                          RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture, so it is swapped in and the
            // previous one put back afterwards.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            // RGB24 drops any alpha channel.
            Texture2D tex2 = new Texture2D(512, 512, TextureFormat.RGB24, false);
            tex2.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
            tex2.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // Encoded as JPEG at quality 85 and returned as a base64 data URL.
            byte[] png = tex2.EncodeToJPG(85);
            UnityEngine.Object.Destroy(tex2);
            return "data:image/jpeg;base64," + Convert.ToBase64String(png);
        }

        // Each riding pose: local rotation and local position of every bone under the rider's animator
        private static void SaveBones(Player p, string pose)
        {
            // Failures are logged with the message only and do not stop the pose cycle.
            try
            {
                Animator anim = p.GetComponentInChildren<Animator>();
                if (anim == null) return;
                Transform root = anim.transform;
                StringBuilder sb = new StringBuilder("{\"pose\":\"" + pose + "\",\"bones\":{");
                bool first = true;
                // Includes the animator's own transform and any inactive bones.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!first) sb.Append(",");
                    first = false;
                    Quaternion q = t.localRotation;
                    Vector3 lp = t.localPosition;
                    // Each bone is written as [qx,qy,qz,qw,px,py,pz] in its parent's space.
                    sb.Append("\"").Append(t.name).Append("\":[")
                      .Append(F(q.x)).Append(",").Append(F(q.y)).Append(",").Append(F(q.z)).Append(",").Append(F(q.w))
                      .Append(",").Append(F(lp.x)).Append(",").Append(F(lp.y)).Append(",").Append(F(lp.z)).Append("]");
                }
                sb.Append("}}");
                string dir = Path.Combine(Paths.ConfigPath, "Evremex_models");
                Directory.CreateDirectory(dir);
                // One file per pose; a repeat of the same pose overwrites it.
                File.WriteAllText(Path.Combine(dir, "Rider_bones_" + pose + ".json"), sb.ToString());
                Plugin.Log.LogInfo("[export] rider bones in " + pose + " saved");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[export] bones: " + e.Message); }
        }

        /// <summary>
        /// Invariant culture with at most four decimals; 1.23456 becomes "1.2346" and 2 becomes
        /// "2".
        /// </summary>
        private static string F(float x)
        {
            return x.ToString("0.####", Inv);
        }
    }

    // Field getters compiled from expression trees, with a reflection fallback if compiling fails
    internal static class Fast
    {
        /// <summary>
        /// Builds a compiled lambda reading the field. If compiling throws, it uses reflection
        /// instead, which returns default(R) for a null instance.
        /// </summary>
        private static Func<T, R> Getter<T, R>(string field)
        {
            var fi = AccessTools.Field(typeof(T), field);
            try
            {
                var o = System.Linq.Expressions.Expression.Parameter(typeof(T), "o");
                return System.Linq.Expressions.Expression.Lambda<Func<T, R>>(
                    System.Linq.Expressions.Expression.Field(o, fi), o).Compile();
            }
            catch (Exception) { return x => x == null ? default(R) : (R)fi.GetValue(x); }
        }

        /// <summary>
        /// Reads BaseAI's private m_character and m_nview fields.
        /// </summary>
        internal static readonly Func<BaseAI, Character> AIChar = Getter<BaseAI, Character>("m_character");
        internal static readonly Func<BaseAI, ZNetView> AIView = Getter<BaseAI, ZNetView>("m_nview");
    }
}
