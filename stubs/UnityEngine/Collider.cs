// Stand-in for the engine's colliders (UnityEngine): Collider, BoxCollider, SphereCollider, CapsuleCollider and
// MeshCollider as plain shapes in world space (a MeshCollider is its mesh's bounds box); only what the mod uses.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        // The body on this object or the nearest parent.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space box around the shape; empty when the collider is off or its object inactive.
        public Bounds bounds =>
            enabled && gameObject.activeInHierarchy && GetShape(out Shape s) ? s.Bounds() : new Bounds(Vector3.zero, Vector3.zero);

        // The point of the collider nearest to `position` (the position itself when it is inside).
        public Vector3 ClosestPoint(Vector3 position) => GetShape(out Shape s) ? s.Closest(position) : position;

        // The shape in world space; false when there is none (e.g. a MeshCollider without a mesh).
        internal virtual bool GetShape(out Shape shape)
        {
            shape = default;
            return false;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }

        internal bool BoxShape(Vector3 center, Vector3 size, out Shape shape)
        {
            Vector3 half = Vector3.Scale(size, AbsScale(transform)) * 0.5f;
            shape = Shape.Box(transform.TransformPoint(center), transform.rotation,
                new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool GetShape(out Shape shape) => BoxShape(m_Center, m_Size, out shape);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override bool GetShape(out Shape shape)
        {
            Vector3 s = AbsScale(transform);
            shape = Shape.Sphere(transform.TransformPoint(m_Center), Math.Abs(m_Radius) * Math.Max(s.x, Math.Max(s.y, s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        // The axis the capsule lies along: 0 = X, 1 = Y, 2 = Z (local).
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override bool GetShape(out Shape shape)
        {
            Vector3 s = AbsScale(transform);
            Vector3 local = m_Direction == 0 ? Vector3.right : m_Direction == 2 ? Vector3.forward : Vector3.up;
            float along = m_Direction == 0 ? s.x : m_Direction == 2 ? s.z : s.y;
            float across = m_Direction == 0 ? Math.Max(s.y, s.z) : m_Direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float r = Math.Abs(m_Radius) * across;
            float half = Math.Max(0f, Math.Abs(m_Height) * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(m_Center), axis = transform.rotation * local;
            shape = Shape.Capsule(c - axis * half, c + axis * half, r);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Convex;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }

        internal override bool GetShape(out Shape shape)
        {
            shape = default;
            if (m_Mesh == null) return false;
            Bounds b = m_Mesh.bounds;
            return BoxShape(b.center, b.size, out shape);
        }
    }
}
