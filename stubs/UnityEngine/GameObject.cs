// Stand-in for the engine's GameObject (UnityEngine): components, activation, component searches and
// primitives (with real cube/sphere/cylinder meshes), only what the mod uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool _active = true;
        Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept, unlike Unity, which accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set here, unlike Unity, which throws when the tag is not defined in
        /// the project. CompareTag here is plain string equality, so an undefined tag simply
        /// compares false.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = TreeState();
            _active = value;
            ApplyActivation(before);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        // Used when a RectTransform is added: it takes the Transform's place, hierarchy and values.
        internal void ReplaceTransform(Transform t)
        {
            Transform old = _transform;
            t.go = this;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            Transform p = old.parent;
            if (p != null)
            {
                int i = p.children.IndexOf(old);
                p.children[i] = t;
                t._parent = p;
            }
            foreach (Transform child in old.children) { child._parent = t; t.children.Add(child); }
            old.children.Clear();
            components[components.IndexOf(old)] = t;
            _transform = t;
            old.MarkDestroyed();
        }

        // The activity of every GameObject under this one, before a change, to fire what changed after it.
        internal List<(GameObject go, bool was)> TreeState()
        {
            var list = new List<(GameObject, bool)>();
            foreach (GameObject g in Tree()) list.Add((g, g.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (g, was) in before)
            {
                if (g.destroyed || g.activeInHierarchy == was) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (was) mb.Deactivated();
                    else if (g.activeInHierarchy) mb.Activated();
                }
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in _transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        // Awake and OnEnable for the components of a hierarchy that just became alive.
        internal void WakeTree()
        {
            foreach (GameObject g in Tree())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && g.activeInHierarchy) mb.Activated();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return _transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activated();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject g in Tree())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.components) if (c is T t) return t;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (GameObject g in Tree())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.components) if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (GameObject g in Tree())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; !(t is null); t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components) if (c is T found) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = _transform; !(t is null); t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components) if (c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        // A primitive: mesh filter with the shape's shared mesh, a renderer with the shared default material, and a collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Any type value other than Cube or Sphere takes the cylinder path. That includes a
            // cast of Unity's values for Capsule, Plane or Quad. It gets the cylinder mesh and a
            // CapsuleCollider, and it is named by its number, such as "1". Unity builds the
            // asked-for primitive instead.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        static Material defaultMaterial;
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // Unity's built-in sphere and cylinder meshes have other vertex and triangle counts
            // than these. Code that reads their mesh data sees other numbers here. The cube's 24
            // vertices and 12 triangles match Unity's.
            const int S = 24;
            if (type == PrimitiveType.Cube)
            {
                // Unit cube; per face p0..p3 wound so the face looks outward.
                Vector3[] normals = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
                foreach (Vector3 n in normals)
                {
                    Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(u, n);
                    Vector3 c = n * 0.5f;
                    int b = v.Count;
                    v.Add(c - u * 0.5f - w * 0.5f); uv.Add(new Vector2(0f, 0f));
                    v.Add(c - u * 0.5f + w * 0.5f); uv.Add(new Vector2(0f, 1f));
                    v.Add(c + u * 0.5f + w * 0.5f); uv.Add(new Vector2(1f, 1f));
                    v.Add(c + u * 0.5f - w * 0.5f); uv.Add(new Vector2(1f, 0f));
                    tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            }
            else if (type == PrimitiveType.Sphere)
            {
                // Radius 0.5, rings from the top down.
                const int R = 12;
                for (int i = 0; i <= R; i++)
                    for (int j = 0; j <= S; j++)
                    {
                        float th = Mathf.PI * i / R, ph = 2f * Mathf.PI * j / S;
                        v.Add(0.5f * new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)));
                        uv.Add(new Vector2((float)j / S, 1f - (float)i / R));
                    }
                for (int i = 0; i < R; i++)
                    for (int j = 0; j < S; j++)
                    {
                        int a = i * (S + 1) + j, b = a + 1, c = a + S + 1, d = c + 1;
                        tri.AddRange(new[] { a, b, c, b, d, c });
                    }
            }
            else
            {
                // Cylinder: radius 0.5, height 2, with caps.
                for (int j = 0; j <= S; j++)
                {
                    float ph = 2f * Mathf.PI * j / S, x = 0.5f * Mathf.Cos(ph), z = 0.5f * Mathf.Sin(ph);
                    v.Add(new Vector3(x, -1f, z)); uv.Add(new Vector2((float)j / S, 0f));
                    v.Add(new Vector3(x, 1f, z)); uv.Add(new Vector2((float)j / S, 1f));
                }
                for (int j = 0; j < S; j++)
                {
                    int a = 2 * j, c = a + 1, b = a + 2, d = a + 3;
                    tri.AddRange(new[] { a, c, b, b, c, d });
                }
                foreach (float y in new[] { 1f, -1f })
                {
                    int center = v.Count;
                    v.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                    for (int j = 0; j <= S; j++)
                    {
                        float ph = 2f * Mathf.PI * j / S;
                        v.Add(new Vector3(0.5f * Mathf.Cos(ph), y, 0.5f * Mathf.Sin(ph)));
                        uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ph), 0.5f + 0.5f * Mathf.Sin(ph)));
                    }
                    for (int j = 0; j < S; j++)
                    {
                        int p = center + 1 + j;
                        if (y > 0f) tri.AddRange(new[] { center, p + 1, p });
                        else tri.AddRange(new[] { center, p, p + 1 });
                    }
                }
            }
            m = new Mesh();
            m.name = type.ToString();
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = tri.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return meshes[type] = m;
        }
    }
}
