// Stand-in for UnityEngine: MonoBehaviour lifecycle, coroutines, Time, and the engine loop that drives them (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
        private System.Threading.CancellationTokenSource destroyToken;
        public System.Threading.CancellationToken destroyCancellationToken
        {
            get
            {
                destroyToken ??= new System.Threading.CancellationTokenSource();
                if (destroyed) destroyToken.Cancel();
                return destroyToken.Token;
            }
        }
        internal void CancelDestroyToken() => destroyToken?.Cancel();
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame, phase;
        internal double until;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public static class Time
    {
        internal static double now, unscaledNow;
        internal static float delta, unscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float time => (float)now;
        public static double timeAsDouble => now;
        /// <summary>
        /// This always equals time, because each frame is exactly one fixed step; in Unity,
        /// fixedTime lags behind time during Update whenever frames and fixed steps do not line up.
        /// </summary>
        public static float fixedTime => (float)now;
        public static double fixedTimeAsDouble => now;
        public static float deltaTime => delta;
        public static float unscaledTime => (float)unscaledNow;
        public static double unscaledTimeAsDouble => unscaledNow;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;

        internal static void Advance()
        {
            frameCount++;
            delta = timeScale > 0f ? fixedDeltaTime : 0f;
            unscaledDelta = fixedUnscaledDeltaTime;
            now += delta;
            unscaledNow += unscaledDelta;
        }
        internal static void Reset()
        {
            now = unscaledNow = 0; delta = unscaledDelta = 0f; frameCount = 0;
            fixedDeltaTime = 0.02f; timeScale = 1f;
        }
    }

    // The one stand-in engine loop: Step() runs one frame (one fixed step of Time.fixedDeltaTime).
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static bool inStep;
        internal static int phase; // 1 fixed, 2 after physics, 3 update

        public static void Step()
        {
            if (inStep) throw new InvalidOperationException("EngineLoop.Step is not re-entrant");
            inStep = true;
            try
            {
                Time.Advance();
                Lifecycle.RunStarts();
                if (Time.deltaTime > 0f)
                {
                    phase = 1;
                    Lifecycle.Each("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                    phase = 2;
                    Coroutines.Resume(2);
                }
                phase = 3;
                Lifecycle.RunStarts();
                Lifecycle.Each("Update");
                Coroutines.Resume(3);
                Lifecycle.Each("LateUpdate");
                Mirror.NetworkServer.NetworkLateUpdate();
                GUI.BeginFrame();
                // OnGUI runs once per frame here, while Unity calls it several times a frame, once
                // for each GUI event such as Layout and Repaint.
                Lifecycle.Each("OnGUI");
                UnityEngine.InputSystem.Keyboard.EndFrame();
            }
            finally
            {
                phase = 0;
                inStep = false;
                Lifecycle.FlushDestroys();
            }
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        // Destroys every object at once (OnDisable/OnDestroy run), stops coroutines, and resets Time and Random.
        public static void Reset()
        {
            inStep = false; phase = 0;
            for (int guard = 0; objects.Count > 0 && guard < 100; guard++)
                foreach (GameObject go in EngineLoop.objects.ToArray())
                    if ((object)go.transform?.m_Parent == null) Lifecycle.DestroyNow(go);
            objects.Clear();
            Lifecycle.pending.Clear();
            Coroutines.running.Clear();
            Time.Reset();
            Random.Reset();
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static readonly List<Object> pending = new List<Object>();

        internal static MethodInfo Find(Type type, string name, int arity)
        {
            if (methods.TryGetValue((type, name, arity), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                foreach (MethodInfo c in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (c.Name == name && c.GetParameters().Length == arity && !c.IsGenericMethodDefinition) { m = c; break; }
            return methods[(type, name, arity)] = m;
        }

        // Calls a message method (private or public, in the type or a base type) if it exists; exceptions are logged.
        internal static object Send(Object target, string name, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), name, args.Length);
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        // For other stand-ins (physics contacts etc.): sends a message with one argument (or none, if the method takes
        // none) to every MonoBehaviour on the GameObject, enabled or not, as Unity does for collision messages.
        internal static void Message(GameObject go, string name, object arg)
        {
            if (go is null || go.destroyed) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (Find(mb.GetType(), name, 1) != null) Send(mb, name, arg);
                    else Send(mb, name);
                }
        }

        internal static void Attach(GameObject go, Transform t) { t.m_GameObject = go; go.components.Insert(0, t); }

        internal static Component Add(GameObject go, Type type)
        {
            // A destroyed GameObject gives null here, where Unity's AddComponent on a destroyed
            // object throws MissingReferenceException.
            if (go.destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                Transform old = go.transform;
                if (type.IsInstanceOfType(old)) return old;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.m_GameObject = go;
                t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
                t.m_Parent = old.m_Parent;
                if ((object)old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
                foreach (Transform c in old.m_Children) { c.m_Parent = t; t.m_Children.Add(c); }
                old.m_Children.Clear(); old.destroyed = true;
                go.components[0] = t;
                return t;
            }
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                if (r.m_Type0 != null && go.GetComponent(r.m_Type0) == null) Add(go, r.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = go;
            go.components.Add(component);
            if (component is MonoBehaviour mb) RefreshOne(mb);
            return component;
        }

        internal static void RefreshOne(MonoBehaviour mb)
        {
            if (mb.destroyed || (object)mb.m_GameObject == null) return;
            bool active = mb.m_GameObject.activeInHierarchy;
            if (active && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); active = mb.m_GameObject.activeInHierarchy && !mb.destroyed; }
            bool on = active && mb.enabled;
            if (on && !mb.onEnabled) { mb.onEnabled = true; Send(mb, "OnEnable"); }
            else if (!on && mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
            if (!active) Coroutines.StopAll(mb);
        }

        internal static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.transform.m_Children.ToArray()) Subtree(c.m_GameObject, into);
        }

        internal static void Refresh(GameObject root)
        {
            var all = new List<GameObject>();
            Subtree(root, all);
            foreach (GameObject go in all)
                if (!go.destroyed)
                    foreach (Component c in go.components.ToArray())
                        if (c is MonoBehaviour mb) RefreshOne(mb);
        }

        private static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
            return o;
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in EngineLoop.objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components) if (c is MonoBehaviour mb && mb.onEnabled) list.Add(mb);
            var keyed = new List<(int, int, MonoBehaviour)>(list.Count);
            for (int i = 0; i < list.Count; i++) keyed.Add((Order(list[i].GetType()), i, list[i]));
            keyed.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            for (int i = 0; i < keyed.Count; i++) list[i] = keyed[i].Item3;
            return list;
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live())
                if (!mb.started && mb.onEnabled && !mb.destroyed)
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
        }

        internal static void Each(string message)
        {
            foreach (MonoBehaviour mb in Live())
                if (mb.started && mb.onEnabled && !mb.destroyed) Send(mb, message);
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Outside Step the object is destroyed at once, while Unity's Destroy always waits
            // until after the current frame's update loop; here only calls made during Step wait,
            // until FlushDestroys.
            if (EngineLoop.inStep) { if (!pending.Contains(obj)) pending.Add(obj); }
            else DestroyNow(obj);
        }

        internal static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                Object[] now = pending.ToArray();
                pending.Clear();
                foreach (Object o in now) DestroyNow(o);
            }
        }

        private static void Retire(MonoBehaviour mb)
        {
            if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
            if (mb.awoken) Send(mb, "OnDestroy");
            Coroutines.StopAll(mb);
            mb.CancelDestroyToken();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject root)
            {
                var all = new List<GameObject>();
                Subtree(root, all);
                foreach (GameObject go in all)
                    foreach (Component c in go.components.ToArray())
                        if (c is MonoBehaviour mb && mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
                foreach (GameObject go in all)
                    foreach (Component c in go.components.ToArray())
                        if (c is MonoBehaviour mb) Retire(mb);
                Transform t = root.transform;
                if ((object)t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
                foreach (GameObject go in all)
                {
                    go.destroyed = true;
                    foreach (Component c in go.components) c.destroyed = true;
                    EngineLoop.objects.Remove(go);
                }
            }
            else if (obj is Transform) return;
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb) Retire(mb);
                component.destroyed = true;
                component.m_GameObject?.components.Remove(component);
            }
            else obj.destroyed = true;
        }
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null || owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in running) if (co.owner == (object)owner) co.done = true;
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); if (co.stack.Count == 0) co.done = true; continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.frame = Time.frameCount;
                co.phase = EngineLoop.phase;
                if (y is WaitForSeconds s) co.until = Time.timeAsDouble + s.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, int phase)
        {
            bool later = Time.frameCount > co.frame;
            switch (co.wait)
            {
                case WaitForFixedUpdate _: return phase == 2 && (later || co.phase < 2);
                case Coroutine other: return phase == 3 && other.done;
                case WaitForSeconds _: return phase == 3 && later && Time.timeAsDouble >= co.until - 1e-5;
                default: return phase == 3 && later;
            }
        }

        internal static void Resume(int phase)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (Ready(co, phase)) Advance(co);
            }
            running.RemoveAll(c => c.done);
        }
    }
}
