// Stand-in for the engine's Component, Behaviour, MonoBehaviour and ScriptableObject (UnityEngine):
// component access, enabling, coroutines and Invoke; the messages themselves are called by EngineDriver.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && !destroyed && go != null)
                {
                    if (value) mb.Activated();
                    else mb.Deactivated(false);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;

        // Awake the first time the object is active, then OnEnable when enabled and active.
        internal void Activated()
        {
            if (destroyed || !go.activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                EngineDriver.Send(this, "Awake");
            }
            if (_enabled && !live && !destroyed && go.activeInHierarchy)
            {
                live = true;
                EngineDriver.Send(this, "OnEnable");
            }
        }

        // OnDisable when it stops being enabled and active; a deactivated object also loses its coroutines.
        internal void Deactivated(bool stopCoroutines = true)
        {
            if (stopCoroutines) StopAllCoroutines();
            if (!live) return;
            live = false;
            EngineDriver.Send(this, "OnDisable");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineDriver.Start(this, routine, null);

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = EngineDriver.Method(GetType(), methodName);
            if (m == null)
            {
                EngineDriver.Report(new MissingMethodException("Coroutine '" + methodName + "' couldn't be started!"));
                return null;
            }
            return EngineDriver.Start(this, (IEnumerator)m.Invoke(this, null), methodName);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in EngineDriver.coroutines)
                if (c.owner == this && c.routine == routine) c.done = true;
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in EngineDriver.coroutines)
                if (c.owner == this && c.method == methodName) c.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineDriver.coroutines)
                if (c.owner == this) c.done = true;
        }

        public void Invoke(string methodName, float time) => EngineDriver.invokes.Add(new EngineDriver.Invocation(this, methodName, Time.time + time, 0f));

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineDriver.invokes.Add(new EngineDriver.Invocation(this, methodName, Time.time + time, repeatRate));

        public void CancelInvoke() => EngineDriver.invokes.RemoveAll(i => i.owner == this);
        public void CancelInvoke(string methodName) => EngineDriver.invokes.RemoveAll(i => i.owner == this && i.method == methodName);
        public bool IsInvoking() => EngineDriver.invokes.Exists(i => i.owner == this);
        public bool IsInvoking(string methodName) => EngineDriver.invokes.Exists(i => i.owner == this && i.method == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }

        internal void Wake()
        {
            EngineDriver.Send(this, "Awake");
            EngineDriver.Send(this, "OnEnable");
        }
    }
}
