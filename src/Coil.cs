/*
 * Coil draws a still rope coil as an 81-point LineRenderer in its object's own space, styled like
 * the other ropes and then tinted. Rubble learns a rock mesh once from a sample rock and builds
 * earth-coloured cube materials lazily. Its Burst spawns short-lived chip objects and seeds each
 * one's velocity, spin and lifetime. Each chip's Update then moves it under gravity, shrinks it
 * late in life and destroys it.
 */
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    internal class Coil : MonoBehaviour
    {
        /// <summary>
        /// Read only once, in Start, where it is multiplied into the styled colour, so changing it
        /// after Start does nothing.
        /// </summary>
        public Color Tint = Color.white;
        private LineRenderer _line;

        private void Start()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = false;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // 81 points, one for each i from 0 to 80 in the loop below.
            _line.positionCount = 81;
            // Four loose turns with a slight wobble, in the object's own space, drawn in the same Rope.Style as
            // the held ropes and then tinted.
            for (int i = 0; i <= 80; i++)
            {
                // Twenty points make one full turn, so i = 80 reaches t = 8π.
                float t = i / 20f * Mathf.PI * 2f;
                float r = 0.13f + 0.008f * Mathf.Sin(i * 0.7f);
                float drop = (i / 80f) * 0.05f;
                _line.SetPosition(i, new Vector3(Mathf.Cos(t) * r + drop, -0.02f + drop * 0.4f, Mathf.Sin(t) * r * 1.15f));
            }
            Rope.Style(_line);
            // Set after Style because Style resets the width to the configured rope width.
            _line.startWidth = _line.endWidth = 0.028f;
            // Tints whatever colour Style chose, with alpha forced to 1: white for the game
            // material gives the bare Tint, while the fallback tan gets darkened by it.
            _line.startColor = new Color(_line.startColor.r * Tint.r, _line.startColor.g * Tint.g, _line.startColor.b * Tint.b, 1f);
            _line.endColor = _line.startColor;
        }
    }
    // Short-lived chips thrown off a hit: copies of a learned rock mesh and its material, or plain cubes in
    // earth colours.
    internal class Rubble : MonoBehaviour
    {
        private static Mesh _rockMesh;
        private static Material _rockMat;
        private static Material[] _earth;
        private static Mesh _cube;
        private static float _rockSpan = 1f;
        internal static Mesh RockMesh { get { return _rockMesh; } }
        internal static Material RockMat { get { return _rockMat; } }
        internal static float RockSpan { get { return _rockSpan; } }
        internal static void Learn(GameObject rock)
        {
            // Only the first non-null rock is learned; every later call returns at once.
            if (_rockMesh != null || rock == null) return;
            float best = 0f;
            foreach (MeshFilter f in rock.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (f.sharedMesh == null || r == null || r.sharedMaterial == null) continue;
                Bounds b = f.sharedMesh.bounds;
                float span = Mathf.Max(b.size.x, Mathf.Max(f.sharedMesh.bounds.size.y, f.sharedMesh.bounds.size.z));
                // Keeps the child mesh whose largest bounding dimension is biggest, with that
                // mesh's own material.
                if (span > best) { best = span; _rockMesh = f.sharedMesh; _rockMat = r.sharedMaterial; _rockSpan = span; }
            }
            Plugin.Debug("[drake] rock chips: " + (_rockMesh != null ? "copies of " + _rockMesh.name : "no rock mesh found, plain lumps"));
        }
        private static bool Earth()
        {
            // Cached after the first call; an empty array records that the shader was missing, and
            // it is not searched for again.
            if (_earth != null) return _earth.Length > 0;
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) { _earth = new Material[0]; return false; }
            // Three earth shades and one stone grey.
            Color[] cols = { new Color(0.23f, 0.16f, 0.1f), new Color(0.3f, 0.21f, 0.13f), new Color(0.17f, 0.12f, 0.08f), new Color(0.36f, 0.33f, 0.3f) };
            _earth = new Material[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                _earth[i] = new Material(s); _earth[i].color = cols[i];
                Object.DontDestroyOnLoad(_earth[i]);
            }
            // The primitive exists only to borrow Unity's cube mesh and is destroyed at once.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = box.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(box);
            return true;
        }
        /// <summary>
        /// Per-chip state, filled in by Burst right after AddComponent and read by Update.
        /// </summary>
        private Vector3 _vel;
        private Vector3 _spin;
        private float _born;
        private float _life;
        // A small burst of chips, thrown over a half-sphere about the normal.
        internal static void Burst(Vector3 at, Vector3 normal, float size, int count, bool earth)
        {
            // A near-zero normal cannot be normalised, so it falls back to straight up.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            normal.Normalize();
            bool hasEarth = Earth();
            for (int i = 0; i < count; i++)
            {
                // On earth most chips are earth; otherwise a chip is rock whenever a rock mesh is known.
                bool rock = _rockMesh != null && (!earth || !(Random.value < 0.7f));
                // Such chips are skipped, so count is an upper bound on what appears.
                if (!rock && !hasEarth) continue;
                GameObject go = new GameObject("Evremex_Rubble");
                MeshFilter mf = go.AddComponent<MeshFilter>();
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                float k = Random.Range(0.12f, 0.30f) * size;
                if (rock)
                {
                    mf.sharedMesh = _rockMesh; mr.sharedMaterial = _rockMat;
                    // Dividing by the rock's span makes the chip's largest side about k: with size
                    // 1, k = 0.2 and span 2, the scale is 0.1.
                    go.transform.localScale = Vector3.one * (k / Mathf.Max(0.01f, _rockSpan));
                }
                else
                {
                    // The integer Random.Range excludes 3, so earth chips use the three earth
                    // shades and all others use the grey at index 3.
                    mf.sharedMesh = _cube; mr.sharedMaterial = _earth[earth ? Random.Range(0, 3) : 3];
                    go.transform.localScale = new Vector3(k, k * Random.Range(0.6f, 1f), k * Random.Range(0.8f, 1.2f)) * 0.8f;
                }
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                go.transform.position = at + normal * 0.2f;
                go.transform.rotation = Random.rotation;
                Rubble rb = go.AddComponent<Rubble>();
                Vector3 dir = Random.onUnitSphere;
                if (Vector3.Dot(dir, normal) < 0.2f) dir = Vector3.Reflect(dir, normal);
                // Leaning the direction toward the normal and normalising it keeps chips flying
                // outward at 5 to 11 units per second.
                rb._vel = (dir + normal * 0.6f).normalized * Random.Range(5f, 11f);
                rb._spin = Random.onUnitSphere * Random.Range(180f, 540f);
                rb._born = Time.time;
                rb._life = Random.Range(0.7f, 1.2f);
            }
        }
        private void Update()
        {
            float dt = Time.deltaTime;
            // A constant downward pull of 22 units per second squared.
            _vel += Vector3.down * 22f * dt;
            transform.position += _vel * dt;
            transform.Rotate(_spin * dt);
            float age = Time.time - _born;
            // After 60% of its life a chip shrinks each frame: at dt ≈ 0.0167 its scale is
            // multiplied by about 0.958.
            if (age > _life * 0.6f) transform.localScale *= Mathf.Max(0f, 1f - dt * 2.5f);
            // Chips last 0.7 to 1.2 seconds, as drawn in Burst.
            if (age >= _life) Destroy(gameObject);
        }
    }
}
