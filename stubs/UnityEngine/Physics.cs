// Stand-in for the engine's Physics, RaycastHit and QueryTriggerInteraction (UnityEngine): queries answered
// from every enabled collider of an active object as a simple shape in world space, filtered by layer
// mask and trigger setting; Step integrates rigidbodies. Only what the mod uses (plus Step for the driver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,   // triggers are hit (the engine's default global setting)
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; m_Point = point; m_Normal = normal; m_Distance = distance;
        }

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // --- Rays and sweeps ---

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>
        /// The hits come back sorted by distance through Sweep, while Unity returns RaycastAll and
        /// SphereCastAll results in no defined order. Code that relies on this order works here but
        /// may not in the engine.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // --- Overlaps ---

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, queryTriggerInteraction))
                if (s.Distance(position) <= radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, queryTriggerInteraction))
                if (s.Distance(point0, point1) <= radius) found.Add(c);
            return found.ToArray();
        }

        // --- Simulation (called by the engine driver after FixedUpdate) ---

        // Gravity and velocity move every non-kinematic body; a body stops on the first solid collider
        // (not its own) in its way and loses the velocity into it.
        internal static void Step(float dt)
        {
            const float skin = 0.05f;
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb == null || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                // The body moves as a point: a single ray from its position, started skin behind
                // it, decides whether it is blocked, so its collider's size never stops it
                // earlier. Drag, mass, bounciness and collision messages play no part, unlike
                // Unity's solver, which collides whole collider shapes, applies drag and sends the
                // OnCollision callbacks.
                Vector3 move = rb.linearVelocity * dt;
                float len = move.magnitude;
                if (len > 1e-6f)
                {
                    Vector3 dir = move / len, start = rb.position - dir * skin;
                    if (Blocked(rb, start, dir, len + skin, out RaycastHit hit))
                    {
                        rb.position = start + dir * hit.distance;
                        float into = Vector3.Dot(rb.linearVelocity, hit.normal);
                        if (into < 0f) rb.linearVelocity -= hit.normal * into;
                    }
                    else rb.position += move;
                }
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 1e-12f)
                    rb.rotation = Quaternion.AngleAxis(w.magnitude * dt * (180f / (float)Math.PI), w.normalized) * rb.rotation;
            }
        }

        private static bool Blocked(Rigidbody rb, Vector3 origin, Vector3 dir, float length, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (RaycastHit h in Sweep(origin, 0f, dir, length, AllLayers, QueryTriggerInteraction.Ignore, true))
            {
                if (h.collider.attachedRigidbody == rb) continue;
                hit = h; any = true;
                break;
            }
            return any;
        }

        // --- Shared ---

        private static IEnumerable<(Collider, Shape)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.GetShape(out Shape s)) yield return (c, s);
            }
        }

        // A ray (radius 0) or sphere sweep, hits sorted by distance. A shape the start already touches is
        // not hit by a ray or a single sweep; a sweep for all hits reports it at distance 0 with a zero point
        // and the normal against the direction, as the engine does.
        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            float dl = direction.magnitude;
            if (dl < 1e-9f) return hits;
            Vector3 d = direction / dl;
            foreach (var (c, s) in Candidates(layerMask, q))
            {
                if ((origin - s.Closest(origin)).sqrMagnitude <= radius * radius)
                {
                    if (all && radius > 0f) hits.Add(new RaycastHit(c, Vector3.zero, -d, 0f));
                    continue;
                }
                if (s.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit(c, origin + d * t - n * radius, n, t));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }
}
