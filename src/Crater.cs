using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// A little fog of dust when a beast goes down. Two layers: a slightly transparent soil stamp on
    /// the ground and transparent dust sprites rising around it. Destroys itself; caps on how many can exist.
    /// </summary>
    internal class Crater : MonoBehaviour
    {
        /// <summary>
        /// Total lifetime in seconds. The stamp fades over the last FadeTime seconds, so it holds
        /// full alpha until 3.5 s.
        /// </summary>
        private const float Life = 5f;
        private const float FadeTime = 1.5f;
        private const float GrowTime = 0.12f;

        /// <summary>
        /// Holds at most 10 craters, oldest first. Entries whose crater already expired and
        /// destroyed itself stay queued until dequeued.
        /// </summary>
        private static readonly Queue<GameObject> Alive = new Queue<GameObject>();
        private static Sprite _soil;
        private static Sprite _puff;

        private float _born;
        private float _size;
        private SpriteRenderer _decal;

        /// <summary>
        /// Builds the soil and dust sprites once. The soil stamp has no circle outline:
        /// - a noisy/lumpy perimeter (angular-noise radius, with a high-frequency term), so the
        ///   outline is never a smooth circle;
        /// - patchy thickness: per-texel noise scales the deposit up and down, so
        ///   some places are thin and no direction is a uniformly stronger collar;
        /// - narrow angular dust spokes reaching out past the perimeter.
        /// Plus a lightly varied brown tint (per-texel noise).
        /// </summary>
        private static bool Ready()
        {
            // Built once and shared, so every crater uses the same soil shape. If creation throws,
            // nothing is cached and the next call tries again.
            if (_soil != null && _puff != null) return true;
            try
            {
                Texture2D soil = MakeSoil();
                Texture2D puff = MakePuff();
                // At 64 pixels per unit the 128-pixel soil sprite is 2 units wide at scale 1, and
                // the 64-pixel puff is 1 unit.
                _soil = Sprite.Create(soil, new Rect(0f, 0f, soil.width, soil.height), new Vector2(0.5f, 0.5f), 64f);
                _puff = Sprite.Create(puff, new Rect(0f, 0f, puff.width, puff.height), new Vector2(0.5f, 0.5f), 64f);
                // Both sprites and textures outlive scene loads, so later calls reuse them.
                DontDestroyOnLoad(_soil);
                DontDestroyOnLoad(_puff);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static Texture2D MakeSoil()
        {
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Drawn once per texture, so all craters share this outline. The random spin in Make
            // varies how it looks.
            float phase = Random.value * 6.28f, phaseB = Random.value * 6.28f, phaseC = Random.value * 6.28f;
            const int pools = 9;
            float[] theta = new float[pools], sigma = new float[pools];
            for (int i = 0; i < pools; i++) { theta[i] = Random.value * 6.2832f; sigma[i] = Random.Range(0.7f, 1f); }
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps texel centres to -1..1. For example, x = 0 gives 0.5 / 128 * 2 - 1 =
                    // -0.992.
                    float dx = (x + 0.5f) / n * 2f - 1f;
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Atan2(dy, dx);
                    // The border radius stays within 0.5 ± 0.20, so 0.30..0.70. Corners and edges
                    // of the texture are always empty, which keeps the Clamp wrap seamless.
                    float border = 0.5f + 0.10f * Mathf.Sin(a * 3f + phase)
                                       + 0.06f * Mathf.Sin(a * 7f + phaseB)
                                       + 0.04f * Mathf.Sin(a * 13f + phaseC);
                    // Full inside border - 0.16 and zero at the border. With border 0.5, r = 0.42
                    // gives 0.5.
                    float deposit = Mathf.Clamp01((border - r) / 0.16f);
                    float puff = 0f;
                    for (int i = 0; i < pools; i++)
                    {
                        // Angular distance to the spoke in radians, wrapped into 0..π.
                        float dth = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, theta[i] * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                        // Spoke width: at 0.09 rad off-axis the weight is about 0.36. A spoke
                        // starts at r 0.2, is full by 0.4, and ends at its sigma (0.7..1).
                        float pool = Mathf.Exp(-(dth * dth) / 0.008f) * Mathf.Clamp01((r - 0.2f) / 0.2f) * Mathf.Clamp01((sigma[i] - r) / 0.2f);
                        // Overlapping spokes take the maximum rather than adding up.
                        if (pool > puff) puff = pool;
                    }

                    // Per-texel HIGH-frequency break-up, independent around the whole circumference,
                    // so the deposit is never uniform everywhere -> no uniform-ring collar.
                    float patch = Random.value;
                    // The noise keeps alpha between 70% and 100% of the stronger layer.
                    float alpha = Mathf.Max(deposit, puff * 0.85f) * (0.7f + 0.3f * patch);

                    // Per-texel tint variation: a lighter brown blended toward a dark brown by a
                    // radial term (darker at the centre) plus a noise term, so the tint is not flat.
                    float lift = Mathf.Clamp01(1f - r / 0.4f);
                    // The lift term is 1 at the centre and 0 from r 0.4 outwards, so the centre is
                    // always the dark brown.
                    Color tint = Color.Lerp(new Color(0.30f, 0.22f, 0.14f), new Color(0.10f, 0.07f, 0.045f), Mathf.Clamp01(lift + 0.25f * patch));
                    tint.a = alpha;
                    px[y * n + x] = tint;
                }
            }

            tex.SetPixels(px);
            tex.Apply();
            DontDestroyOnLoad(tex);
            return tex;
        }

        private static Texture2D MakePuff()
        {
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f;
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Squared falloff: r = 0.5 gives alpha 0.25, and alpha is zero at r ≥ 1.
                    float a = Mathf.Clamp01(1f - r);
                    px[y * n + x] = new Color(1f, 1f, 1f, a * a);
                }
            }

            tex.SetPixels(px);
            tex.Apply();
            DontDestroyOnLoad(tex);
            return tex;
        }

        internal static void Make(Vector3 at, Vector3 normal, float size, bool big, bool decal)
        {
            if (!Ready()) return;
            // A near-zero normal cannot be normalized, so up is used instead.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            normal.Normalize();
            // Slopes over 35° are pulled 40% of the way from up towards the normal. A 90° wall
            // normal ends up at 36°.
            if (Vector3.Angle(normal, Vector3.up) > 35f) normal = Vector3.Slerp(Vector3.up, normal, 0.4f).normalized;

            GameObject go = new GameObject("Evremex_Crater");
            // Lifted slightly along the normal so the stamp sits above the surface rather than in
            // it.
            go.transform.position = at + normal * 0.07f;
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.value * 360f);

            // _size is half of this. With the 2-unit sprite, the stamp's full width equals
            // baseSize: 2.6 × size, or 4.2 when big.
            float baseSize = (big ? 4.2f : 2.6f) * size;

            Crater crater = go.AddComponent<Crater>();
            crater._born = Time.time;
            crater._size = baseSize / 2f;

            // Soil stamp.
            if (decal)
            {
                var r = go.AddComponent<SpriteRenderer>();
                r.sprite = _soil;
                r.color = new Color(1f, 1f, 1f, 0.92f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                crater._decal = r;
                // Starts at 60% of full size. Update grows it.
                go.transform.localScale = Vector3.one * (crater._size * 0.6f);
            }

            // Parented, so the dust is removed together with the crater. Its particles simulate in
            // world space.
            Dust(go.transform, at, normal, size, big);

            Alive.Enqueue(go);
            while (Alive.Count > 10)
            {
                GameObject old = Alive.Dequeue();
                if (old != null) Destroy(old);
            }
        }

        private static void Dust(Transform parent, Vector3 at, Vector3 normal, float size, bool big)
        {
            var go = new GameObject("dust");
            go.transform.position = at + normal * 0.25f;
            go.transform.rotation = Quaternion.LookRotation(normal);
            go.transform.SetParent(parent, true);

            var ps = go.AddComponent<ParticleSystem>();
            // Duration can only be set while stopped, and a freshly added system may already be
            // playing.
            ps.Stop();

            var main = ps.main;
            main.duration = 0.5f;
            main.loop = false;
            main.playOnAwake = false;
            // At most 1.5 s, well inside Life, so the crater's destruction never cuts particles
            // short.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, FadeTime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 4.5f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f * size, 1.9f * size);
            // Spawn in dust-brown, and fade out via colorOverLifetime below.
            main.startColor = new Color(0.5f, 0.4f, 0.29f, 0.6f);
            // A small negative gravity makes the dust drift upwards.
            main.gravityModifier = -0.04f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // In radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // A single burst at time zero: 18 particles when big, 9 otherwise.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(big ? 18 : 9)) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f * size;

            // Alpha-fade the particle (opaque -> transparent over lifetime): this is the smoke
            // dissolving.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0.45f, 0.45f), new GradientAlphaKey(0f, 1f) },
            };
            // Grow the particle as it fades, so the puff spreads out while it dissolves.
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // The multiplier goes from 0.5 to 1.5. A 1.9 start size ends at 2.85.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 1.5f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            Shader shader = Shader.Find("Sprites/Default");
            // If any of these is missing, the default particle material stays.
            if (renderer != null && shader != null && _puff != null)
            {
                // One material per crater. OnDestroy destroys it.
                var mat = new Material(shader);
                mat.mainTexture = _puff.texture;
                renderer.material = mat;
            }

            ps.Play();
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (_decal != null)
            {
                // grows to full over GrowTime, then holds
                transform.localScale = Vector3.one * _size * (0.6f + 0.4f * Mathf.Clamp01(age / GrowTime));
                // holds its alpha for most of its life, then fades over its last FadeTime seconds
                float alpha = 0.92f * Mathf.Clamp01((Life - age) / FadeTime);
                _decal.color = new Color(1f, 1f, 1f, alpha);
            }

            if (age >= Life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The per-crater materials are not freed with the GameObject, so they are destroyed
            // here.
            foreach (var r in GetComponentsInChildren<ParticleSystemRenderer>())
                if (r != null && r.material != null) Destroy(r.material);
        }
    }
}
