// Stand-in for the engine's Object (UnityEngine): instance ids, names, the live-object registry,
// Destroy at the end of the frame and the "destroyed object == null" rule. Instantiate is in ObjectCopy.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        // Every live Object in creation order; destroyed ones are dropped lazily.
        internal static readonly List<Object> all = new List<Object>();
        static int lastId, deadCount;

        int id;
        string _name = "";
        internal bool destroyed;
        internal bool dontDestroy;

        public Object() { Register(); }

        internal void Register()
        {
            id = ++lastId;
            destroyed = false;
            all.Add(this);
        }

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            destroyed = true;
            if (++deadCount > 256 && deadCount > all.Count / 2)
            {
                all.RemoveAll(o => o.destroyed);
                deadCount = 0;
            }
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public override int GetHashCode() => id;

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o is null && other != null) return false;
            return Same(this, o);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // The engine's rule: a destroyed Object equals null, two live Objects are equal only if they are the same.
        static bool Same(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return x.destroyed;
            if (xNull) return y.destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => !Same(exists, null);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            EngineDriver.doomed.Add((obj, Time.time + t));
        }

        /// <summary>
        /// allowDestroyingAssets is never passed on, so an object is handed to DestroyNow whatever
        /// its value. The engine refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineDriver.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            // This stub swaps a child GameObject for its root and marks the whole hierarchy. The
            // engine instead warns that DontDestroyOnLoad only works for root GameObjects and does
            // not keep a child.
            if (target is GameObject g) target = g.transform.root.gameObject;
            if (target != null) target.dontDestroy = true;
        }

        // Live objects of a type; components and GameObjects only while active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in all)
                if (o is T t && Findable(o)) list.Add(t);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (Object o in all)
                if (type.IsInstanceOfType(o) && Findable(o)) list.Add(o);
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in all)
                if (o is T t && Findable(o)) return t;
            return null;
        }

        static bool Findable(Object o)
        {
            if (o.destroyed) return false;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }
    }
}
