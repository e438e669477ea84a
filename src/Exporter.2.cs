/*
 * Writes game meshes as JSON files under the Evremex_models folder in the config path, for a
 * saddle editor. Update is the entry point. It first advances the rider capture. Then, while the
 * export flag is on and the animals are not yet done, it exports each listed animal prefab once,
 * baked into its root's space. The rider capture starts after two seconds of riding with the flag
 * on. It saves a full "Rider" file, then steps through every attach_ animator bool, saving a
 * vertex-only snapshot per pose, and finally switches the starting pose back on. The static fields
 * carry this progress from one call to the next, and Busy reports it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>
/// Builds the model files for the saddle editor.
///
/// Evremex_ExportForEditor = true: once the world is loaded, each animal in the list is
/// saved from its prefab as .json. Riding an animal afterwards saves the rider too.
/// </summary>
internal static class Exporter
{
    // animals saved for the editor, by prefab name
    private const string EditorAnimals = "Boar,Wolf,Deer,Bjorn,Lox,Asksvin,Seal,Moose";

    /// <summary>
    /// Records every riding pose the player's controller has, for the editor's pose switch.
    /// Ride an animal with Evremex_ExportForEditor = true: we remember the pose you were
    /// in, then step through every attach_ pose the game has and save the rider on each,
    /// named after it. When the last one is saved, your riding pose is back.
    /// </summary>
    private static float _poseAt;
    /// <summary>
    /// Non-null only while a pose cycle runs; holds the attach_ names in save order, with the
    /// starting pose first. Setting it to null ends the cycle.
    /// </summary>
    private static List<string> _poses;
    /// <summary>
    /// Index into _poses of the pose now shown and saved next.
    /// </summary>
    private static int _poseIndex;
    /// <summary>
    /// The attach animation the player was in when capture began; it is saved first and switched
    /// back on after the last pose.
    /// </summary>
    private static string _homePose;
    /// <summary>
    /// Time the first rider save waits for; 0 means no wait is scheduled. Any positive value counts
    /// as busy.
    /// </summary>
    private static float _prepUntil;
    internal static bool Busy => _poses != null || _prepUntil > 0f;

    /// <summary>
    /// Reflection handle for Player's private m_attachAnimation, read to learn which riding pose is
    /// current.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AttachAnim = AccessTools.Field(typeof(Player), "m_attachAnimation");
    /// <summary>
    /// Time riding was first seen with export on; -1 means the timer is not running.
    /// </summary>
    private static float _ridingSince = -1f;
    /// <summary>
    /// Set after the animal prefabs are exported, so Update does not export them again each frame.
    /// </summary>
    private static bool _modelsDone;

    private static void UpdateRider()
    {
        var m = Mount.Riding;
        var p = Player.m_localPlayer;
        // Counts as riding only with a mount, a local player and a seat, the player attached, and
        // a mount that Sea.IsSeaMount rejects.
        var rider = m != null && p != null && m.Seat != null && p.IsAttached() && !Sea.IsSeaMount(m.GetComponent<Character>());
        // A pose cycle is running: this branch handles it and always returns, so the start logic
        // below is skipped.
        if (_poses != null)
        {
            if (!rider) // got off mid taking: put them back
            {
                // Clears the pose currently shown; the bound check keeps the index inside the
                // list.
                if (p != null && _poseIndex < _poses.Count)
                    p.GetComponent<ZSyncAnimation>().SetBool(_poses[_poseIndex], false);
                _poses = null;
                return;
            }
            // Gives the animator time to settle into the pose set last: 0.2 s before the first
            // save, 1.5 s between later ones.
            if (Time.time < _poseAt) return;
            var zs = p.GetComponent<ZSyncAnimation>();
            try
            {
                var pose = _poses[_poseIndex];
                // Saves vertices only to Rider_<pose>.json, then clears that bool so a single
                // attach_ pose is on at a time.
                Save(m, p, "Rider_" + pose, false);
                zs.SetBool(pose, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[export] rider pose: " + e); }
            // Advances even when the save threw, so one failing pose cannot stall the cycle.
            _poseIndex++;
            if (_poseIndex < _poses.Count)
            {
                zs.SetBool(_poses[_poseIndex], true);
                _poseAt = Time.time + 1.5f;
            }
            else
            {
                // The starting pose was saved first and cleared like the others, so turning it on
                // here restores the rider's original pose.
                zs.SetBool(_homePose, true);
                Plugin.Log.LogInfo("[export] rider saved in " + _poses.Count + " poses: " + string.Join(", ", _poses.ToArray()));
                p.Message(MessageHud.MessageType.Center, "Evremex: rider saved in " + _poses.Count + " poses for the saddle editor");
                _poses = null;
            }
            return;
        }
        // Any frame with export off or without riding resets both timers, so the two seconds must
        // be continuous riding.
        if (!Plugin.ExportForEditor.Value || !rider) { _ridingSince = -1f; _prepUntil = 0f; return; }
        // The first riding frame only records the time.
        if (_ridingSince < 0) { _ridingSince = Time.time; return; }
        if (Time.time - _ridingSince < 2f) return;
        // Example: riding first seen at t=10, a frame at t=12.0 schedules t=12.3, and the save
        // runs on the first frame at or after 12.3.
        if (_prepUntil <= 0f) { _prepUntil = Time.time + 0.3f; return; } // let the local seat reads apply first
        if (Time.time < _prepUntil) return;
        _prepUntil = 0f;
        Plugin.ExportForEditor.Value = false; // take it just once
        // Update exports animals only while the flag is on, so they are exported again the next
        // time the flag is switched on.
        _modelsDone = false; // and make sure the animal models get done again, with this game's models
        try
        {
            // The full save adds uvs, triangles, texture and joint weights.
            Save(m, p, "Rider", true);
            // Falls back to attach_lox when the field holds null or a non-string.
            _homePose = AttachAnim.GetValue(p) as string ?? "attach_lox";
            _poses = new List<string>();
            var anim = p.GetComponentInChildren<Animator>();
            // Takes every Bool animator parameter whose name starts with attach_.
            foreach (var pr in anim.parameters)
                if (pr.type == AnimatorControllerParameterType.Bool && pr.name.StartsWith("attach_")) _poses.Add(pr.name);
            Plugin.Log.LogInfo("[export] riding poses the game has: " + string.Join(", ", _poses.ToArray()));
            // Remove then insert puts the starting pose at index 0 exactly once, and inserts it
            // even if the animator lacks it.
            _poses.Remove(_homePose);
            _poses.Insert(0, _homePose);
            var zs = p.GetComponent<ZSyncAnimation>();
            zs.SetBool(_homePose, true);
            _poseIndex = 0;
            _poseAt = Time.time + 0.2f;
            p.Message(MessageHud.MessageType.Center, "Evremex: saving your riding poses, hold still a few seconds");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[export] rider: " + e); _poses = null; }
    }

    // The rider's meshes in the seat's space, with the spine and hip joints. The full save also
    // carries uvs, triangles, texture and how much each vertex follows each joint.
    private static void Save(Mount m, Player p, string file, bool full)
    {
        // All coordinates in the rider files are relative to this seat transform.
        var seat = m.Seat;
        var sb = new StringBuilder();
        sb.Append("{\"name\":\"").Append(file).Append("\"");
        // Always three slots: spine, left hip, right hip; null slots are left out of the JSON and
        // skipped by Weights.
        var joints = Joints(p, seat);
        var keys = new[] { "spine", "hipL", "hipR" };
        for (int i = 0; i < 3; i++)
        {
            if (joints[i] == null) continue;
            // Joint position in seat-local space, written as [x,y,z].
            var j = seat.InverseTransformPoint(joints[i].position);
            sb.Append(",\"").Append(keys[i]).Append("\":[").Append(F(j.x)).Append(",").Append(F(j.y)).Append(",").Append(F(j.z)).Append("]");
        }

        sb.Append(",\"parts\":[");
        bool first = true;
        int count = 0;
        // Passing false leaves out inactive objects; the enabled check below also drops disabled
        // renderers.
        foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (!sk.enabled || sk.sharedMesh == null) continue;
            var baked = new Mesh();
            // Bakes the current animated pose into a temporary mesh, so each saved file captures
            // the pose shown at that moment.
            sk.BakeMesh(baked, true);
            // Composite matrix taking the renderer's local space to seat-local space.
            var toSeat = seat.worldToLocalMatrix * sk.transform.localToWorldMatrix;
            if (!first) sb.Append(",");
            first = false;
            if (full)
                Part(sb, sk.name, baked, toSeat, sk.sharedMaterial, Weights(sk, baked, joints, p.transform.right));
            else
            {
                var verts = baked.vertices;
                sb.Append("{\"name\":\"").Append(sk.name).Append("\",\"v\":[");
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = toSeat.MultiplyPoint3x4(verts[i]);
                    if (i > 0) sb.Append(",");
                    sb.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
                }
                sb.Append("]}");
            }
            // The temporary mesh is destroyed once its data is written.
            UnityEngine.Object.Destroy(baked);
            count++;
        }
        sb.Append("]}");

        var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_models");
        Directory.CreateDirectory(dir);
        // Overwrites any earlier file with the same name.
        File.WriteAllText(System.IO.Path.Combine(dir, file + ".json"), sb.ToString());
        Plugin.Log.LogInfo("[export] " + file + " saved: " + count + " meshes, on " + m.name);
    }

    // spine, left hip, right hip; left is the one further to the seat's left
    private static Transform[] Joints(Player p, Transform seat)
    {
        Transform spine = null, left = null, right = null;
        foreach (var t in p.GetComponentsInChildren<Transform>(true))
        {
            // The first Transform named exactly Spine is kept.
            if (t.name == "Spine" && spine == null) spine = t;
            else if (t.name.EndsWith("UpLeg", StringComparison.OrdinalIgnoreCase))
            {
                // The first two names ending in UpLeg, in any case, are taken; any further matches
                // are ignored.
                if (left == null) left = t;
                else if (right == null) right = t;
            }
        }
        // Orders the hips so left has the smaller seat-local x. Example: left at x=0.1 and right
        // at x=-0.1 are swapped.
        if (left != null && right != null && seat.InverseTransformPoint(left.position).x > seat.InverseTransformPoint(right.position).x)
        {
            var swap = left;
            left = right;
            right = swap;
        }
        return new[] { spine, left, right };
    }

    // Turn each joint a little, bake again and compare: how far a vertex moved against how far
    // it would move if stuck to that joint is its weight for it
    private static string Weights(SkinnedMeshRenderer sk, Mesh rest, Transform[] joints, Vector3 axis)
    {
        var sb = new StringBuilder();
        var keys = new[] { "ws", "wl", "wr" };
        var verts = rest.vertices;
        var toWorld = sk.transform.localToWorldMatrix;
        // A 20° turn about the given axis; Save passes the player's right vector.
        var turn = Quaternion.AngleAxis(20f, axis);
        for (int j = 0; j < 3; j++)
        {
            var joint = joints[j];
            if (joint == null) continue;
            var was = joint.rotation;
            // The joint is bent only for the bake and restored at once, so the rider is not left
            // in a bent pose.
            joint.rotation = turn * was;
            var bent = new Mesh();
            sk.BakeMesh(bent, true);
            joint.rotation = was;
            var moved = bent.vertices;
            UnityEngine.Object.Destroy(bent);
            var pivot = joint.position;
            sb.Append(",\"").Append(keys[j]).Append("\":[");
            for (int i = 0; i < verts.Length; i++)
            {
                var at = toWorld.MultiplyPoint3x4(verts[i]);
                var now = toWorld.MultiplyPoint3x4(moved[i]);
                // Distance the vertex would travel if rigidly turned about the joint. Example: 0.5
                // m from the pivot, square to the axis, gives about 0.174. A real move of 0.087
                // then gives weight 0.5.
                var stuck = (pivot + turn * (at - pivot) - at).magnitude;
                // Vertices almost on the pivot get 0 instead of dividing by a near-zero distance;
                // results are clamped to 0..1.
                var w = stuck > 0.0005f ? Mathf.Clamp01((now - at).magnitude / stuck) : 0f;
                if (i > 0) sb.Append(",");
                // Weights under 0.005 are written as 0, the rest with up to two decimals.
                sb.Append(w < 0.005f ? "0" : w.ToString("0.##", Inv));
            }
            sb.Append("]");
        }
        // Starts with a comma, so Part can append it straight after the tex field.
        return sb.ToString();
    }

    /// <summary>
    /// Writes one mesh object: flattened v triples in m's space, uv pairs, triangle indices in t,
    /// tex, then the extra fields.
    /// </summary>
    private static void Part(StringBuilder sb, string name, Mesh baked, Matrix4x4 m, Material mat, string extra = "")
    {
        var verts = baked.vertices;
        var uvs = baked.uv;
        var tris = baked.triangles;
        sb.Append("{\"name\":\"").Append(name).Append("\",\"v\":[");
        for (int i = 0; i < verts.Length; i++)
        {
            var v = m.MultiplyPoint3x4(verts[i]);
            if (i > 0) sb.Append(",");
            sb.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
        }
        sb.Append("],\"uv\":[");
        for (int i = 0; i < uvs.Length; i++)
        {
            if (i > 0) sb.Append(",");
            sb.Append(F(uvs[i].x)).Append(",").Append(F(uvs[i].y));
        }
        sb.Append("],\"t\":[");
        for (int i = 0; i < tris.Length; i++)
        {
            if (i > 0) sb.Append(",");
            sb.Append(tris[i]);
        }
        sb.Append("],\"tex\":\"").Append(Png(mat)).Append("\"").Append(extra).Append("}");
    }

    internal static void Update()
    {
        // The rider capture advances on every call, even after the animals are done.
        UpdateRider();
        if (!Plugin.ExportForEditor.Value || _modelsDone) return;
        // Waits until the local player, scene and object database exist.
        if (Player.m_localPlayer == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
        var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_models");
        Directory.CreateDirectory(dir);
        int saved = 0;
        foreach (var n in EditorAnimals.Split(','))
        {
            var name = n.Trim();
            if (name.Length == 0) continue;
            try { if (Export(name, dir)) saved++; }
            catch (Exception e) { Plugin.Log.LogWarning("[export] " + name + ": " + e); }
        }
        // Marked done even if some animals failed, so failures are logged once rather than retried
        // every frame.
        _modelsDone = true;
        Plugin.Log.LogInfo("[export] saved " + saved + " animal models to " + dir);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            "Evremex: " + saved + " animal models saved for the saddle editor (now ride an animal to save your poses)");
        // leave the export flag on: riding an animal next saves the rider
    }

    private static bool Export(string name, string dir)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) { Plugin.Log.LogInfo("[export] no prefab " + name); return false; }

        // Instantiate under a disabled parent so nothing runs, strip its scripts, bake LOD 0, clean up.
        var holder = new GameObject("Evremex_ExportTmp");
        // The holder is inactive before instantiating, so the copy's components never wake.
        holder.SetActive(false);
        var go = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        try
        {
            // DestroyImmediate removes every script now, before any baking.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(mb);
            var root = go.transform;
            var renderers = Lod0(go);

            var sb = new StringBuilder();
            sb.Append("{\"name\":\"").Append(name).Append("\"");

            // how wide and tall the body is, from its collider, in this model's own units
            var col = go.GetComponent<Collider>();
            if (col == null) col = go.GetComponentInChildren<Collider>(true);
            // lossyScale.x, floored at 0.01 so the division below cannot blow up.
            var scale = Mathf.Max(0.01f, root.lossyScale.x);
            // Mount.BodyWidth of the collider, divided by the scale to give model units.
            sb.Append(",\"bodyWidth\":").Append(F(Mount.BodyWidth(col) / scale));
            sb.Append(",\"height\":").Append(F(TopOf(col, root)));

            // the Spine1 bone where the model has one; left empty otherwise
            Transform spine = null;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == "Spine1") { spine = t; break; }
            // The spine field is always present: Spine1 or an empty string.
            sb.Append(",\"spine\":\"").Append(spine != null ? spine.name : "").Append("\"");

            sb.Append(",\"parts\":[");
            bool first = true;
            foreach (var sk in renderers)
            {
                if (sk.sharedMesh == null) continue;
                var baked = new Mesh();
                sk.BakeMesh(baked, true);
                // put everything in the root's space
                var m = root.worldToLocalMatrix * sk.transform.localToWorldMatrix;
                var verts = baked.vertices;
                var uvs = baked.uv;
                var tris = baked.triangles;
                if (verts.Length == 0 || tris.Length == 0) continue; // skip empty meshes
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"name\":\"").Append(sk.name).Append("\",\"v\":[");
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = m.MultiplyPoint3x4(verts[i]);
                    if (i > 0) sb.Append(",");
                    sb.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
                }
                sb.Append("],\"uv\":[");
                for (int i = 0; i < uvs.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(F(uvs[i].x)).Append(",").Append(F(uvs[i].y));
                }
                sb.Append("],\"t\":[");
                for (int i = 0; i < tris.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(tris[i]);
                }
                sb.Append("],\"tex\":\"").Append(Png(sk.sharedMaterial)).Append("\"}");
                UnityEngine.Object.Destroy(baked);
            }
            sb.Append("]}");

            File.WriteAllText(System.IO.Path.Combine(dir, name + ".json"), sb.ToString());
            Plugin.Log.LogInfo("[export] " + name + ": " + renderers.Count + " meshes, spine " + (spine != null ? "Spine1" : "none"));
            // True only when at least one part was written.
            return !first;
        }
        finally
        {
            // Destroying the holder also removes the instantiated copy beneath it.
            UnityEngine.Object.Destroy(holder);
        }
    }

    // LOD0 only: the others are the same animal at lower detail, or vanish in the distance
    private static List<SkinnedMeshRenderer> Lod0(GameObject g)
    {
        var list = new List<SkinnedMeshRenderer>();
        // Only the first LODGroup found is used, and only its level 0.
        var lod = g.GetComponentInChildren<LODGroup>(true);
        if (lod != null)
        {
            var lods = lod.GetLODs();
            if (lods.Length > 0)
                foreach (var r in lods[0].renderers)
                {
                    var smr = r as SkinnedMeshRenderer;
                    if (smr != null) list.Add(smr);
                }
        }
        // With no LODGroup or no skinned level-0 renderers, every skinned renderer is taken,
        // inactive ones included.
        if (list.Count == 0)
            list.AddRange(g.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        return list;
    }

    // How tall the body reaches, whatever shape its collider is, in model units, root-local
    private static float TopOf(Collider col, Transform root)
    {
        // With no collider, the height is 1.
        if (col == null) return 1f;
        float cy = 0f;
        var cap = col as CapsuleCollider;
        var box = col as BoxCollider;
        var sph = col as SphereCollider;
        // Top of the shape in the collider's local y. Example: a capsule with center y 0.8 and
        // height 1.2 gives 1.4. Other collider types use the collider's origin.
        if (cap != null) cy = cap.center.y + cap.height / 2f;
        else if (box != null) cy = box.center.y + box.size.y / 2f;
        else if (sph != null) cy = sph.center.y + sph.radius;
        // Converts the point to world space, then to root-local space, and keeps its y.
        return root.InverseTransformPoint(col.transform.TransformPoint(new Vector3(0f, cy, 0f))).y;
    }

    private static string Png(Material mat)
    {
        var tex = mat != null ? mat.mainTexture : null;
        if (tex == null) return "";
        // Blitting into a 512×512 temporary texture resamples any source size to 512, so every
        // saved texture is that size.
        var rt = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The active render texture is saved here and restored after ReadPixels, which reads from
        // whatever is active.
        var prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        var t = new Texture2D(512, 512, TextureFormat.RGB24, false);
        t.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
        t.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        // Encodes as JPEG at quality 85 and returns a base64 data URI; with no material or texture
        // the result is an empty string.
        var png = t.EncodeToJPG(85);
        UnityEngine.Object.Destroy(t);
        return "data:image/jpeg;base64," + Convert.ToBase64String(png);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Invariant culture keeps the decimal point as '.', whatever the locale; up to four decimals,
    /// so 1.23456 gives 1.2346 and 2 gives 2.
    /// </summary>
    private static string F(float x) => x.ToString("0.####", Inv);
}
