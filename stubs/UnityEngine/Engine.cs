// Stand-in engine driver (not the engine's API): runs frames, sends the engine's messages by reflection
// (so Harmony patches on them take effect), runs coroutines and Invokes, destroys objects at the end of
// the frame, and holds the input the host sets. The host and the tests call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineDriver
    {
        internal sealed class Invocation
        {
            internal readonly MonoBehaviour owner;
            internal readonly string method;
            internal float at;
            internal readonly float repeat;
            internal Invocation(MonoBehaviour owner, string method, float at, float repeat) { this.owner = owner; this.method = method; this.at = at; this.repeat = repeat; }
        }

        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly List<KeyCode> releaseNext = new List<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int fixedSteps;

        /// <summary>Exceptions thrown by messages, coroutines and invokes (each is also printed, and the frame goes on).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>The mouse movement of the next frame (Input.GetAxis "Mouse X"/"Mouse Y"); cleared after it.</summary>
        public static Vector2 MouseDelta { get; set; }

        /// <summary>
        /// One frame: time advances; Start (once, before the first Update) and Update; Invokes and coroutines;
        /// one FixedUpdate step of Time.fixedDeltaTime, Physics.Step, then WaitForFixedUpdate coroutines;
        /// LateUpdate; OnGUI through GuiLog.Frame; the destroys that are due; then this frame's key edges are cleared.
        /// </summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            Input.mousePosition += new Vector3(MouseDelta.x, MouseDelta.y, 0f);
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.all)
                if (o is MonoBehaviour mb && !o.destroyed) list.Add(mb);

            foreach (MonoBehaviour mb in list)
                if (!mb.started && Running(mb, false))
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            foreach (MonoBehaviour mb in list) if (Running(mb, true)) Send(mb, "Update");
            RunInvokes();
            RunCoroutines(false);

            if (Time.timeScale > 0f)
            {
                Time.inFixedStep = true;
                foreach (MonoBehaviour mb in list) if (Running(mb, true)) Send(mb, "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                fixedSteps++;
                RunCoroutines(true);
                Time.inFixedStep = false;
            }

            foreach (MonoBehaviour mb in list) if (Running(mb, true)) Send(mb, "LateUpdate");
            GuiLog.Frame(() =>
            {
                foreach (MonoBehaviour mb in list) if (Running(mb, true)) Send(mb, "OnGUI");
            });

            DestroyDue();
            Input.down.Clear();
            Input.up.Clear();
            foreach (KeyCode k in releaseNext) KeyUp(k);
            releaseNext.Clear();
            MouseDelta = Vector2.zero;
        }

        /// <summary>Runs frames of 1/60 s for the given seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds * 60f - 1e-3f);
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>
        /// A fresh world, as a scene change: destroys every GameObject hierarchy (OnDisable/OnDestroy run) except
        /// those kept with DontDestroyOnLoad, and lets go of all input. Time keeps running; assets (materials,
        /// meshes, scriptable objects) are kept, as a scene change keeps them.
        /// </summary>
        public static void Reset()
        {
            foreach (Object o in Object.all.ToArray())
                if (o is GameObject g && !g.destroyed && g.transform.parent is null && !g.dontDestroy) DestroyNow(g);
            doomed.RemoveAll(d => d.obj.destroyed);
            Input.held.Clear();
            Input.down.Clear();
            Input.up.Clear();
            releaseNext.Clear();
            MouseDelta = Vector2.zero;
            Errors.Clear();
        }

        /// <summary>Holds a key (or mouse button: KeyCode.Mouse0/Mouse1) down from the next frame on.</summary>
        public static void KeyDown(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
        }

        /// <summary>Lets a held key go in the next frame.</summary>
        public static void KeyUp(KeyCode key)
        {
            if (Input.held.Remove(key)) Input.up.Add(key);
        }

        /// <summary>A tap: the key is down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key)
        {
            KeyDown(key);
            releaseNext.Add(key);
        }

        static bool Running(MonoBehaviour mb, bool mustHaveStarted) =>
            !mb.destroyed && mb.go != null && mb._enabled && mb.go.activeInHierarchy && mb.awoken && (!mustHaveStarted || mb.started);

        // An engine message: a method without parameters, of any access, on the type or a base of it.
        internal static void Send(Object target, string message)
        {
            MethodInfo m = Method(target.GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (message == "Start" && r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type k = type; m == null && k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(Object); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        /// <summary>Prints an exception as the engine's log does and keeps it in Errors.</summary>
        internal static void Report(Exception e)
        {
            Errors.Add(e);
            System.Console.Out.WriteLine("[Error  : Unity Log] " + e);
        }

        static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (Time.time < i.at || !invokes.Contains(i)) continue;
                if (i.repeat > 0f) i.at += i.repeat;
                else invokes.Remove(i);
                MethodInfo m = Method(i.owner.GetType(), i.method);
                if (m == null) { Report(new MissingMethodException("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.")); continue; }
                try { m.Invoke(i.owner, null); }
                catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) return null;
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Report(new InvalidOperationException("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!"));
                return null;
            }
            var co = new Coroutine(owner, routine, method);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs a coroutine up to its next wait; a yielded IEnumerator runs nested at once.
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                co.waitFixed = fixedSteps;
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co, bool fixedPhase)
        {
            switch (co.wait)
            {
                case WaitForFixedUpdate _: return fixedPhase && fixedSteps > co.waitFixed;
                case Coroutine other: return other.done;
                case WaitForSeconds _: return !fixedPhase && Time.frameCount > co.waitFrame && Time.time >= co.waitUntil;
                default: return !fixedPhase && Time.frameCount > co.waitFrame;
            }
        }

        static void RunCoroutines(bool fixedPhase)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                if (Ready(co, fixedPhase)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void DestroyDue()
        {
            while (true)
            {
                int i = doomed.FindIndex(d => d.at <= Time.time);
                if (i < 0) return;
                Object o = doomed[i].obj;
                doomed.RemoveAt(i);
                DestroyNow(o);
            }
        }

        // Destroys at once: OnDisable and OnDestroy (for those that woke), then the object is gone (== null).
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case Transform t:
                    Report(new InvalidOperationException("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead."));
                    return;
                case GameObject go:
                    var tree = new List<GameObject>(go.Tree());
                    foreach (GameObject g in tree)
                        foreach (Component c in g.components.ToArray())
                            if (c is MonoBehaviour mb) mb.Deactivated();
                    foreach (GameObject g in tree)
                        foreach (Component c in g.components.ToArray())
                            if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                    go.transform.SetParentRaw(null);
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.components) Gone(c);
                        g.MarkDestroyed();
                    }
                    return;
                case Component comp:
                    if (comp is MonoBehaviour b)
                    {
                        b.Deactivated();
                        if (b.awoken) Send(b, "OnDestroy");
                    }
                    comp.go?.components.Remove(comp);
                    Gone(comp);
                    return;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.MarkDestroyed();
                    return;
                default:
                    obj.MarkDestroyed();
                    return;
            }
        }

        static void Gone(Component c)
        {
            if (c is MonoBehaviour mb) invokes.RemoveAll(i => i.owner == mb);
            c.MarkDestroyed();
        }
    }
}
