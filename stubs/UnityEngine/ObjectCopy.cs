// Stand-in for the engine's Object.Instantiate (UnityEngine): copies an object, or a GameObject with its
// whole hierarchy, by the engine's serialization rule.
// Copy rule: each component is made with its constructor (field initializers run), then its serialized
// fields are copied: for script types (game and mod) the public and [SerializeField] instance fields that
// are not [NonSerialized] or readonly and whose type the engine serializes (primitives, enums, strings,
// Objects, engine structs/classes, [Serializable] classes/structs, and 1-D arrays / List<T> of those);
// for the engine's own types (namespace UnityEngine*/TMPro) every instance field, as the engine keeps their
// native state. Arrays, Lists, dictionaries and serializable plain classes are deep-copied; references to
// Objects inside the copied hierarchy point to the copies, others are kept. Awake/OnEnable run on the copies
// (those active in the hierarchy) after the whole hierarchy is built and placed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static Object Instantiate(Object original) => Clone(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, false, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // A plain Object (material, mesh, scriptable object...).
                Type type = original.GetType();
                Object copy;
                if (IsEngine(type)) { copy = (Object)original.MemberwiseClone(); copy.Register(); }
                else copy = (Object)Activator.CreateInstance(type, true);
                map[original] = copy;
                CopyFields(original, copy, type, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) so.Wake();
                return copy;
            }

            var pairs = new List<(Component from, Component to)>();
            GameObject root = Build(src, null, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
                CopyFields(from, to, from.GetType(), map);
            }

            Transform st = src.transform, t = root.transform;
            if (placed)
            {
                t.SetParentRaw(parent);
                t.position = position;
                t.rotation = rotation;
            }
            else if (parent != null && !worldStays) t.SetParentRaw(parent);
            else
            {
                Vector3 scale = st.lossyScale;
                t.SetParentRaw(parent);
                t.position = st.position;
                t.rotation = st.rotation;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                t.localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }

            if (root.activeInHierarchy) root.WakeTree();
            return (Object)map[original];
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            if (src.transform is RectTransform) go.ReplaceTransform(new RectTransform());
            go.layer = src.layer;
            go.tag = src.tag;
            go._active = src._active;
            go.hideFlags = src.hideFlags;
            map[src] = go;

            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            if (parent != null) t.SetParentRaw(parent);
            map[st] = t;
            pairs.Add((st, t));

            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.children)
                Build(child.gameObject, t, map, pairs);
            return go;
        }

        internal static bool IsEngine(Type t) =>
            t.Assembly == typeof(Object).Assembly && t.Namespace != null
            && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || t.Namespace == "TMPro");

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // The fields an Instantiate copies, from the type down to (not into) the engine's base classes.
        static FieldInfo[] CopiedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type k = type; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component)
                 && k != typeof(Behaviour) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject)
                 && k != typeof(Transform) && k != typeof(GameObject); k = k.BaseType)
            {
                bool engine = IsEngine(k);
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (engine || (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && Serialized(f.FieldType))
                        list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        static bool Serialized(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !IsCollection(t.GetElementType()) && Serialized(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !IsCollection(e) && Serialized(e); }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            return IsEngine(t) || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsCollection(Type t) => t.IsArray || IsList(t);

        static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in CopiedFields(type))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static readonly Dictionary<Type, bool> deepCache = new Dictionary<Type, bool>();

        // Whether a struct holds anything a copy must follow (references other than strings).
        static bool Deep(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (deepCache.TryGetValue(t, out bool d)) return d;
            deepCache[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (ft == typeof(string)) continue;
                if (!ft.IsValueType || Deep(ft)) { d = true; break; }
            }
            return deepCache[t] = d;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (t.IsValueType)
            {
                if (!Deep(t)) return v;
                object box = RuntimeHelpers.GetUninitializedObject(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(box, CopyValue(f.GetValue(v), map));
                return box;
            }
            // A plain object reached twice maps to one copy here, so shared references stay
            // shared. The engine's serializer writes each reference out on its own, so its copy
            // holds two separate objects.
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                Type e = t.GetElementType();
                if (!e.IsPrimitive && !e.IsEnum && e != typeof(string))
                    for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (IsList(t))
            {
                var c = (IList)Activator.CreateInstance(t);
                map[v] = c;
                foreach (object e in (IList)v) c.Add(CopyValue(e, map));
                return c;
            }
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var c = (IDictionary)Activator.CreateInstance(t);
                map[v] = c;
                foreach (DictionaryEntry e in d) c[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                return c;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && t.GetConstructor(Type.EmptyTypes) != null
                && t.GetMethod("Add", t.GetGenericArguments()) is MethodInfo add)
            {
                // HashSet<T> and the like.
                object c = Activator.CreateInstance(t);
                map[v] = c;
                foreach (object e in (IEnumerable)v) add.Invoke(c, new[] { CopyValue(e, map) });
                return c;
            }
            if (t.IsClass && !(v is Delegate) && !(v is MemberInfo) && Serialized(t))
            {
                // The copy is made as the value's own run-time type, so a subclass instance stays
                // a subclass. The engine's serializer stores such a field as its declared type and
                // drops the subclass part.
                object c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                map[v] = c;
                // Nested serializable classes are copied to any depth here, while the engine's
                // serializer stops at a depth limit of 10 and warns.
                CopyFields(v, c, t, map);
                return c;
            }
            return v;
        }
    }
}
