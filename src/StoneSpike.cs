using System.Collections.Generic;
using UnityEngine;

namespace Evremex;

// The earth rock raised where Drake's blow lands: a main spike built from a vertex grid of stacked, randomly jittered rings, leaning
// with the struck face, and a ring of shards and boulders around it. Every part rises out of the ground with a small overshoot,
// stands for a moment and sinks back in, after which the object removes itself.
internal class StoneSpike : MonoBehaviour
{
    const float Rise = 0.14f;             // seconds to reach full height
    const float Sink = 0.35f;

    // The brief life: rise, stand, sink.
    float _born, _size;
    bool _shook;

    readonly List<Transform> _parts = new();
    readonly List<Vector3> _up = new();     // the position raised out to
    readonly List<Vector3> _down = new();   // and the one buried to
    readonly List<float> _delay = new();
    readonly List<Mesh> _meshes = new();    // the meshes built for this spike alone

    static Material _mat;              // the stone material, taken once from Rubble
    static GameObject _thud;           // the troll's rock-hit sound

    // === the shapes ===

    // Raised at the point Drake's blow struck, leaning partway toward the face it struck.
    internal static void Raise(Vector3 at, Vector3 normal, float size, int seed)
    {
        // Fetched before the stone is built, so that Rubble knows the rock's mesh and material for the chunks below.
        GameObject rock = Drake.EarthRock();
        if (rock != null) Rubble.Learn(rock);
        // If Rubble has no material yet, this is tried again on the next raise; Part then leaves
        // the renderer's default material.
        if (_mat == null) _mat = Rubble.RockMat;
        var rnd = new System.Random(seed);
        // Any normal shorter than 0.1 counts as missing.
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        // The spike leans only partway from straight up toward the face's normal.
        Vector3 outD = Vector3.Slerp(Vector3.up, normal.normalized, Sink);
        Vector3 axis = outD.normalized;
        var go = new GameObject("Evremex_StoneSpike");
        go.transform.position = at;
        var sp = go.AddComponent<StoneSpike>();
        sp._born = Time.time; sp._size = size;

        float height = 3.4f * size, radius = 0.85f * size;

        // The main mass: a small random tilt, then a random turn about its own axis.
        Quaternion twist = Quaternion.AngleAxis(Range(rnd, 4f, 14f), Quaternion.AngleAxis(Range(rnd, 0f, 360f), Vector3.up) * Vector3.right);
        GameObject body = Part(go, "spike", SpikeMesh(rnd, height, radius), _mat);
        sp._meshes.Add(body.GetComponent<MeshFilter>().sharedMesh);
        body.transform.rotation = Quaternion.FromToRotation(Vector3.up, axis) * twist * Quaternion.AngleAxis(Range(rnd, 0f, 360f), Vector3.up);
        // Buried 0.3 past its own height so even the tip starts hidden; raised, its open foot
        // stays Sink × size below the strike point.
        sp.Add(body.transform, at - axis * (height + 0.3f), at - axis * (Sink * size), 0f);

        // The loose rock around it: every third piece a shard, the rest boulders of the earth rock's own mesh, each set on the ground
        // below it and rising a little after the spike.
        int fragments = 6 + rnd.Next(4);
        for (int i = 0; i < fragments; i++)
        {
            // Each piece falls within the first 0.6 of its own slot, so pieces keep their order
            // round the ring; with 8 pieces, piece 2 lies between 90 and 117 degrees.
            float off = (i + (float)rnd.NextDouble() * 0.6f) / fragments * 360f;
            Vector3 dir = Quaternion.AngleAxis(off, Vector3.up) * Vector3.forward;
            float dist = Range(rnd, 0.95f, 1.8f) * size;
            Vector3 spot = at + dir * dist;
            // Finds ground from 3 above to 5 below the spot; on a miss the piece keeps the strike
            // point's height.
            if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out var gh, 8f, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore))
                spot = gh.point;
            float delay = Range(rnd, 0.02f, 0.12f);

            if (i % 3 == 0 || Rubble.RockMesh == null)          // a shard - shards also stand in when no rock mesh is known yet
            {
                float span = Range(rnd, 1.5f, 2.6f) * size;
                var shard = Part(go, "shard", SpikeMesh(rnd, span, Range(rnd, 0.42f, 0.66f) * size), _mat);
                sp._meshes.Add(shard.GetComponent<MeshFilter>().sharedMesh);
                // Nearly upright, tipped a little outward from the centre.
                Quaternion tip = Quaternion.FromToRotation(Vector3.up, (Vector3.up + dir * Range(rnd, 0.3f, 0.7f)).normalized);
                shard.transform.rotation = tip * Quaternion.AngleAxis(Range(rnd, 0f, 360f), Vector3.up);
                // Raised, the shard keeps a quarter of its length buried to hide its open foot.
                sp.Add(shard.transform, spot - Vector3.up * (span + 0.2f), spot - Vector3.up * (span * 0.25f), delay);
            }
            else                                                // a boulder: the earth rock's own mesh, randomly squashed and turned
            {
                float r = Range(rnd, 0.75f, 1.35f) * size;
                var boulder = Part(go, "stone", Rubble.RockMesh, Rubble.RockMat);
                // Dividing by RockSpan makes the boulder about r across whatever the mesh's own
                // size is; the Max guards a zero span.
                boulder.transform.localScale = new Vector3(1f, Range(rnd, 0.7f, 1.3f), 1f) * (r / Mathf.Max(0.01f, Rubble.RockSpan));
                boulder.transform.rotation = Quaternion.Euler(Range(rnd, 0f, 360f), Range(rnd, 0f, 360f), Range(rnd, 0f, 360f));
                sp.Add(boulder.transform, spot - Vector3.up * (r + 0.2f), spot - Vector3.up * (r * 0.25f), delay);
            }
        }

        Rubble.Burst(at, axis, size, 12, earth: true);
        if (Plugin.DrakeEarthCrater.Value) Crater.Make(at, normal, size * 1.3f, true, true);

        // The earth rock's own hit effects, skipping any that are networked objects.
        var rockHit = rock != null ? rock.GetComponent<Projectile>() : null;
        if (rockHit != null && rockHit.m_hitEffects != null && rockHit.m_hitEffects.m_effectPrefabs != null)
            foreach (var fx in rockHit.m_hitEffects.m_effectPrefabs)
            {
                if (fx != null && fx.m_enabled && fx.m_prefab != null && fx.m_prefab.GetComponent<ZNetView>() == null)
                    UnityEngine.Object.Instantiate(fx.m_prefab, at, Quaternion.identity);
            }

        var thud = Thud();
        if (thud != null) UnityEngine.Object.Instantiate(thud, at, Quaternion.identity);

        // The camera shakes harder the closer it is and the bigger the spike.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        float camDist = cam != null ? Vector3.Distance(cam.position, at) : 0f;
        // Strength falls from 0.9 at 5 m to 0.2 at 70 m, scaled from 0.7 at size 1 to 1.2 at size
        // 1.8; with no camera the distance is 0 and the shake is full.
        Effects.Shake(Mathf.Lerp(0.9f, 0.2f, Mathf.InverseLerp(5f, 70f, camDist)) * (0.7f + 0.5f * (size - 1f) / 0.8f));
    }

    // === the rock's own sounds: resolved from the scene ===

    static bool _thudLooked;

    static GameObject Thud()
    {
        // The search runs once, after ZNetScene exists; a null result is cached too.
        if (_thudLooked || ZNetScene.instance == null) return _thud;
        _thudLooked = true;
        // The troll's default items: the hit sound of a thrown projectile first, else an item's own hit effect, else a known sound by name.
        var init = ZNetScene.instance.GetPrefab("Troll");
        Humanoid h = init != null ? init.GetComponent<Humanoid>() : null;
        GameObject hit = null, dead = null;
        var seen = new System.Collections.Generic.List<string>();
        if (h != null && h.m_defaultItems != null)
            foreach (var it in h.m_defaultItems)
            {
                var drop = it != null ? it.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared;
                var projectile = shared.m_attack != null ? shared.m_attack.m_attackProjectile : null;
                var proj = projectile != null ? projectile.GetComponent<Projectile>() : null;
                if (proj != null)
                {
                    var pHit = Sfx(proj.m_hitEffects, it.name, seen);
                    if (pHit != null && hit == null) hit = pHit;
                }
                var iHit = Sfx(shared.m_hitEffect, it.name, seen);
                if (iHit != null && dead == null) dead = iHit;
            }
        // A thrown projectile's hit sound is preferred over an item's own hit effect.
        _thud = hit != null ? hit : dead;
        if (_thud == null) foreach (var name in new[] { "sfx_troll_rock_destroyed", "sfx_rock_destroyed", "sfx_rock_hit" })
            { _thud = ZNetScene.instance.GetPrefab(name); if (_thud != null) break; }
        Plugin.Debug("[spike] troll sounds: " + (seen.Count > 0 ? string.Join(", ", seen.ToArray()) : "none") + "; the spike uses " + (_thud != null ? _thud.name : "none"));
        return _thud;
    }

    // The first enabled sound effect in the list that is not a networked object; every candidate found is noted in seen.
    static GameObject Sfx(EffectList list, string from, System.Collections.Generic.List<string> seen)
    {
        GameObject pick = null;
        if (list == null || list.m_effectPrefabs == null) return null;
        foreach (var e in list.m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || e.m_prefab.GetComponent<ZNetView>() != null) continue;
            // Counts as a sound if it carries a ZSFX anywhere, inactive children included, or its
            // name starts with "sfx_".
            if (e.m_prefab.GetComponentInChildren<ZSFX>(true) == null && !e.m_prefab.name.StartsWith("sfx_")) continue;
            seen.Add(from + ":" + e.m_prefab.name);
            if (pick == null) pick = e.m_prefab;
        }
        return pick;
    }

    void Add(Transform t, Vector3 down, Vector3 upPos, float delay)
    {
        // Placed buried at once, so the part never shows at the strike point before the first
        // Update.
        t.position = down;
        // The four lists stay parallel: index i in each belongs to the same part.
        _parts.Add(t);
        _down.Add(down);
        _up.Add(upPos);
        _delay.Add(delay);
    }

    // === the vertex grid ===

    // A stack of seven-point rings, each a little turned from the last and narrowing as it climbs, every point jittered in angle and
    // radius, the whole column bending toward a random lean. The top ring closes onto a single tip; the foot stays open.
    static Mesh SpikeMesh(System.Random rnd, float height, float radius)
    {
        float[] shape = { 0f, 0.22f, 0.45f, 0.68f, 0.86f };
        var rings = new List<Vector3[]>();
        float twist = 0;
        Vector2 lean = new Vector2(Range(rnd, -0.12f, 0.12f), Range(rnd, -0.12f, 0.12f)) * height;
        foreach (float f in shape)
        {
            var ring = new Vector3[7];
            // For example, at f = 0.86 the envelope is about 0.19 × radius; the foot ring has the
            // full radius.
            float envelope = radius * Mathf.Pow(1f - f, 0.85f);   // narrows as it climbs
            twist += Range(rnd, 4f, 14f);
            for (int i = 0; i < 7; i++)
            {
                float a = (i / 7f * 360f + twist + Range(rnd, -9f, 9f)) * Mathf.Deg2Rad;
                float dist = envelope * Range(rnd, 0.78f, 1.18f);
                // The lean grows with f squared, so the foot stays centred and the bend gathers
                // toward the tip, which takes the full lean.
                ring[i] = new Vector3(Mathf.Cos(a) * dist + lean.x * f * f, f * height, Mathf.Sin(a) * dist + lean.y * f * f);
            }
            rings.Add(ring);
        }
        var tip = new Vector3(lean.x, height, lean.y);

        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var tri = new List<int>();
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            for (int i = 0; i < 7; i++)
            {
                int j = (i + 1) % 7;
                float u0 = i / 7f * 2f, u1 = (i + 1) / 7f * 2f;      // the texture wraps twice round the rock
                if (r < rings.Count - 1)
                {
                    var up = rings[r + 1];
                    // V is height / 2, so the texture repeats once per two mesh units of height.
                    Quad(v, uv, tri, ring[i], ring[j], up[j], up[i], u0, u1, ring[i].y / 2f, up[i].y / 2f);
                }
                else                                       // the last ring closes onto the tip
                {
                    // Every triangle gets its own vertices, here and in Quad, so
                    // RecalculateNormals gives flat facets rather than smooth shading.
                    int k = v.Count;
                    v.Add(ring[i]); v.Add(tip); v.Add(ring[j]);
                    uv.Add(new Vector2(u0, ring[i].y / 2f));
                    uv.Add(new Vector2((u0 + u1) / 2f, tip.y / 2f));
                    uv.Add(new Vector2(u1, ring[j].y / 2f));
                    tri.Add(k); tri.Add(k + 1); tri.Add(k + 2);
                }
            }
        }

        // Wound so each face points away from the column's bent axis at its own height.
        for (int t = 0; t < tri.Count; t += 3)
        {
            var a = v[tri[t]]; var b = v[tri[t + 1]]; var c = v[tri[t + 2]];
            Vector3 centre = (a + b + c) / 3f;
            float frac = Mathf.Clamp01(centre.y / Mathf.Max(0.01f, height));
            // The axis bends by frac squared, the same curve the rings use.
            Vector3 top = new Vector3(lean.x * frac * frac, centre.y, lean.y * frac * frac);
            // Flips any triangle whose face normal points toward the axis, so every face is wound
            // the same way relative to the outside.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), centre - top) < 0f)
            {
                int s = tri[t + 1]; tri[t + 1] = tri[t + 2]; tri[t + 2] = s;
            }
        }

        var mesh = new Mesh { name = "Evremex_spike" };
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }

    static void Quad(List<Vector3> v, List<Vector2> uv, List<int> tri, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u0, float u1, float v0, float v1)
    {
        int k = v.Count;
        v.Add(a); v.Add(d); v.Add(b);
        uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0, v1)); uv.Add(new Vector2(u1, v0));
        v.Add(b); v.Add(d); v.Add(c);
        uv.Add(new Vector2(u1, v0)); uv.Add(new Vector2(u0, v1)); uv.Add(new Vector2(u1, v1));
        for (int i = 0; i < 6; i++) tri.Add(k + i);
    }

    static float Range(System.Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);

    static GameObject Part(GameObject root, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, true);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        if (mat != null) r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return go;
    }

    void OnDestroy()
    {
        foreach (var m in _meshes) if (m != null) Destroy(m);
    }

    void Update()
    {
        float t = Time.time - _born;
        for (int i = 0; i < _parts.Count; i++)
        {
            var tr = _parts[i];
            // A part destroyed elsewhere is skipped.
            if (tr == null) continue;
            // A fast ease-out rise overshooting by 8%, a settle back to full height, a stand, then a smooth sink.
            float local = t - _delay[i];
            float heave;
            if (local <= 0f) heave = 0f;
            else if (local < Rise)
            {
                float k = local / Rise;
                heave = 1f - (1f - k) * (1f - k) * (1f - k);
                heave *= 1.08f;
            }
            else if (local < 0.22f) heave = Mathf.Lerp(1.08f, 1f, (local - Rise) / 0.08f);
            else if (t < 1.15f) heave = 1f;
            else heave = 1f - Mathf.SmoothStep(0f, 1f, (t - 1.15f) / Sink);
            // Unclamped, so the 1.08 overshoot lifts the part past its raised position.
            tr.position = Vector3.LerpUnclamped(_down[i], _up[i], heave);
        }
        // Guards the dust burst so it fires only once.
        if (!_shook && t > 1.15f)
        {
            _shook = true;
            // A smaller dust burst as it starts to sink.
            Rubble.Burst(transform.position, Vector3.up, _size * 0.6f, 4, earth: true);
        }
        if (t >= 1.5f) Destroy(gameObject);
    }
}
