// Stand-in for the Unity engine (UnityEngine core: GameObject, Component, Behaviour,
// MonoBehaviour, coroutines), written for HUD Plus's build and tests; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NoClone] internal readonly List<Component> components = new List<Component>();
        [NoClone] internal bool activeSelfRaw = true;
        [NoClone] internal int sceneHandle;
        [NoClone] internal bool destroying;
        [NoClone] internal bool building;     // true while Instantiate assembles the copy
        private int layerValue;
        private string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, false, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool rect, bool building)
        {
            this.name = name;
            this.building = building;
            sceneHandle = SceneManager.ActiveHandle;
            var tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            components.Add(tr);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public GameObject gameObject => this;
        /// <summary>
        /// This stub stores any int. Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get => layerValue; set => layerValue = value; }
        /// <summary>
        /// This stub accepts any string and turns null into Untagged, and CompareTag only compares
        /// strings. Unity throws when setting a tag that is not defined, and CompareTag logs an
        /// error for an undefined tag.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }
        public bool CompareTag(string t) => tagValue == t;
        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfRaw) return false;
                var p = transform?.parent;
                return p is null || p.gameObject.activeInHierarchy;
            }
        }
        public Scene scene
        {
            get
            {
                var r = transform?.root;
                return new Scene(r is null ? sceneHandle : r.gameObject.sceneHandle);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfRaw = value;
            if (building) return;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Registry.ActivateHierarchy(this); else Registry.DeactivateHierarchy(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                return SwapToRect();
            }
            // This stub does not check DisallowMultipleComponent. Unity refuses a second component
            // of such a type on the same GameObject.
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a concrete Component type");
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (need != null && GetComponent(need) is null) AddComponent(need);
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            AttachRaw(c);
            if (c is Behaviour b && activeInHierarchy && !building) Registry.AwakeAndEnable(b);
            return c;
        }

        internal void AttachRaw(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Registry.behaviours.Add(mb);
            c.OnAttached();
        }

        private RectTransform SwapToRect()
        {
            var old = transform;
            var rt = new RectTransform { go = this };
            rt.TakeOver(old);
            components[0] = rt;
            old.destroyed = true;
            return rt;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) l.Add(t);
            return l.ToArray();
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(this, type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>();
            Collect(this, typeof(T), includeInactive, l, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(this, type, includeInactive, l, false);
            return l.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>();
            Collect(this, typeof(T), includeInactive, l, false);
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }

        // Depth first: this object, then each child in sibling order.
        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components)
            {
                if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                into.Add(c);
                if (firstOnly) return;
            }
            foreach (var child in go.transform.children)
            {
                if (child.destroyed) continue;
                Collect(child.gameObject, type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            var a = ParentsOf(type, includeInactive, true);
            return a.Count > 0 ? a[0] : null;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            var a = ParentsOf(typeof(T), includeInactive, true);
            return a.Count > 0 ? (T)(object)a[0] : default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = ParentsOf(typeof(T), includeInactive, false);
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }

        private List<Component> ParentsOf(Type type, bool includeInactive, bool firstOnly)
        {
            var l = new List<Component>();
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                {
                    if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                    l.Add(c);
                    if (firstOnly) return l;
                }
            }
            return l;
        }
    }

    public class Component : Object
    {
        [NoClone] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => go != null && go.CompareTag(t);

        internal virtual void OnAttached() { }
        internal virtual void OnCloned() { }
        internal virtual void OnEngineDestroy() { }

        public Component GetComponent(Type type) => go?.GetComponent(type);
        public T GetComponent<T>() => go != null ? go.GetComponent<T>() : default;
        public Component[] GetComponents(Type type) => go?.GetComponents(type) ?? new Component[0];
        public T[] GetComponents<T>() => go?.GetComponents<T>() ?? new T[0];
        public Component GetComponentInChildren(Type t) => go?.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => go?.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => go != null ? go.GetComponentInChildren<T>(false) : default;
        public T GetComponentInChildren<T>(bool includeInactive) => go != null ? go.GetComponentInChildren<T>(includeInactive) : default;
        public Component[] GetComponentsInChildren(Type t) => go?.GetComponentsInChildren(t, false) ?? new Component[0];
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => go?.GetComponentsInChildren(t, includeInactive) ?? new Component[0];
        public T[] GetComponentsInChildren<T>() => go?.GetComponentsInChildren<T>(false) ?? new T[0];
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go?.GetComponentsInChildren<T>(includeInactive) ?? new T[0];
        public Component GetComponentInParent(Type t) => go?.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => go?.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => go != null ? go.GetComponentInParent<T>(false) : default;
        public T GetComponentInParent<T>(bool includeInactive) => go != null ? go.GetComponentInParent<T>(includeInactive) : default;
        public T[] GetComponentsInParent<T>() => go?.GetComponentsInParent<T>(false) ?? new T[0];
        public T[] GetComponentsInParent<T>(bool includeInactive) => go?.GetComponentsInParent<T>(includeInactive) ?? new T[0];
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        [NoClone] internal bool awoken, enabledCalled, started;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (destroyed || go == null || go.building || !go.activeInHierarchy) return;
                if (value) Registry.AwakeAndEnable(this);
                else if (enabledCalled) { enabledCalled = false; Registry.Call(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledValue && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NoClone] internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            routines.Add(co);
            co.Advance();   // runs at once up to its first yield
            if (co.done) routines.Remove(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            routines.Remove(routine);
        }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in routines.ToArray())
                if (co.Holds(routine)) StopCoroutine(co);
        }
        public void StopAllCoroutines()
        {
            foreach (var co in routines) co.done = true;
            routines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (var co in routines.ToArray())
            {
                if (destroyed || go == null || !go.activeInHierarchy) return;
                if (co.done) { routines.Remove(co); continue; }
                co.Advance();
                if (co.done) routines.Remove(co);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A yield value that keeps the coroutine waiting while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeD + waitTime;
                if (Time.realtimeD + 1e-6 < until) return true;
                until = -1;
                return false;
            }
        }
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run first).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private int waitFrame = -1;         // resume only in a later frame than this one
        private double waitUntil = double.NegativeInfinity;   // scaled time
        private Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Holds(IEnumerator e) { foreach (var x in stack) if (ReferenceEquals(x, e)) return true; return false; }

        internal void Advance()
        {
            if (done) return;
            if (Time.frameCount <= waitFrame) return;
            if (Time.timeD + 1e-6 < waitUntil) return;
            if (waitFor != null && !waitFor.done) return;
            waitFor = null;
            waitUntil = double.NegativeInfinity;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (done) return;   // stopped from inside
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case WaitForSeconds w:
                        waitUntil = Time.timeD + w.seconds;
                        waitFrame = Time.frameCount;
                        return;
                    case Coroutine c:
                        waitFor = c;
                        if (c.done) continue;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    // In this stub, any other yield value waits exactly one frame. In Unity, an
                    // AsyncOperation keeps the coroutine waiting until it completes, and
                    // WaitForEndOfFrame resumes later in the same frame.
                    default:   // null and anything else: next frame
                        waitFrame = Time.frameCount;
                        return;
                }
            }
            done = true;
        }
    }
}
