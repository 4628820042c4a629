// Stand-in for the Unity engine (UnityEngine core: Object, registry, Instantiate, Find*), written
// for HUD Plus's build and tests; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        private static int nextId;
        [NoClone] internal int instanceId;
        [NoClone] internal bool destroyed;
        [NoClone] private string objName = "";
        [NoClone] private HideFlags flags;

        public Object()
        {
            instanceId = ++nextId;
            Registry.Add(this);
        }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get => flags; set => flags = value; }
        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;
        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // Unity always defers Destroy until after the current frame's update loop. Here a call
            // made outside a frame, with no delay, destroys the object at once. Code that reads
            // the object, or sees OnDisable and OnDestroy run, right after such a call will behave
            // differently than in Unity.
            if (FrameRunner.InFrame || t > 0f) Registry.QueueDestroy(obj, t);
            else Registry.DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) Registry.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Cloner.Clone(original, parent, instantiateInWorldSpace);

        // Asset copy: a member-wise clone with a new identity (used for non-GameObject originals).
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.instanceId = ++nextId;
            c.destroyed = false;
            c.objName = objName + "(Clone)";
            Registry.Add(c);
            return c;
        }

        // ---- Find ----
        public static Object[] FindObjectsOfType(Type type) => Registry.Find(type, false, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Registry.Find(type, includeInactive, false).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Registry.FindT<T>(false, false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Registry.FindT<T>(includeInactive, false);
        public static Object FindObjectOfType(Type type) { var l = Registry.Find(type, false, false); return l.Count > 0 ? l[0] : null; }
        public static Object FindObjectOfType(Type type, bool includeInactive) { var l = Registry.Find(type, includeInactive, false); return l.Count > 0 ? l[0] : null; }
        public static T FindObjectOfType<T>() where T : Object { var a = Registry.FindT<T>(false, false); return a.Length > 0 ? a[0] : null; }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var a = Registry.FindT<T>(includeInactive, false); return a.Length > 0 ? a[0] : null; }
        /// <summary>
        /// The sort mode is ignored in every FindObjectsByType overload. Results come back in
        /// registry (creation) order. Unity sorts by instance ID only when asked to, and gives no
        /// fixed order for None.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Registry.Find(type, findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Registry.FindT<T>(false, false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Registry.FindT<T>(findObjectsInactive == FindObjectsInactive.Include, false);
    }

    /// <summary>Marks engine bookkeeping fields that Instantiate must not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCloneAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity's CreateInstance calls Awake and OnEnable on the new ScriptableObject. Here the
        /// constructor runs through Activator and nothing else, so those messages never fire.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: inactive ones and assets included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Registry.Find(type, true, true).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.FindT<T>(true, true);
    }

    /// <summary>Every live object, the behaviour list, deferred destroys and the lifecycle calls.</summary>
    internal static class Registry
    {
        internal static readonly List<Object> all = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        private static int deadCount;

        internal static void Add(Object o) => all.Add(o);

        internal static void Compact()
        {
            if (deadCount < 256) return;
            all.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(o => o.destroyed);
            deadCount = 0;
        }

        internal static List<Object> Find(Type type, bool includeInactive, bool includeAssets)
        {
            Compact();
            var res = new List<Object>();
            foreach (var o in all.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go is null)
                {
                    if (includeAssets) res.Add(o);
                    continue;
                }
                if (go.destroyed) continue;
                if (!includeAssets)
                {
                    // Scene queries skip inactive objects (unless asked) and DontSave objects.
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if ((o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                }
                res.Add(o);
            }
            return res;
        }

        internal static T[] FindT<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var l = Find(typeof(T), includeInactive, includeAssets);
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)l[i];
            return a;
        }

        internal static void QueueDestroy(Object o, float delay)
        {
            float at = delay > 0f ? Time.time + delay : float.NegativeInfinity;
            foreach (var p in pending) if (ReferenceEquals(p.obj, o) && p.at <= at) return;
            pending.Add((o, at));
        }

        /// <summary>End of frame: destroys everything queued whose time has come.</summary>
        internal static void FlushDestroys()
        {
            for (int guard = 0; guard < 16 && pending.Count > 0; guard++)
            {
                var due = new List<Object>();
                for (int i = pending.Count - 1; i >= 0; i--)
                    if (pending[i].at <= Time.time) { due.Insert(0, pending[i].obj); pending.RemoveAt(i); }
                if (due.Count == 0) break;
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t when !t.gameObject.destroying:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                default: MarkDead(o); break;
            }
        }

        private static void MarkDead(Object o)
        {
            o.destroyed = true;
            deadCount++;
        }

        private static void DestroyGameObject(GameObject go)
        {
            go.destroying = true;
            // Everything under it leaves the active hierarchy first (OnDisable), then goes.
            if (go.activeInHierarchy) DeactivateHierarchy(go);
            foreach (Transform child in go.transform.children.ToArray())
                if (!child.destroyed && !child.gameObject.destroyed) DestroyGameObject(child.gameObject);
            var comps = go.components.ToArray();
            for (int i = comps.Length - 1; i >= 1; i--) DestroyComponent(comps[i]);
            var tr = go.transform;
            tr.DetachFromParent();
            MarkDead(tr);
            go.components.Clear();
            MarkDead(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            var go = c.gameObject;
            if (c is Behaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b.awoken) Call(b, "OnDestroy");
            }
            go?.components.Remove(c);
            MarkDead(c);
            c.OnEngineDestroy();
        }

        // ---- lifecycle ----
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var mi)) return mi;
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Object); k = k.BaseType)
            {
                mi = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) break;
            }
            messages[(t, name)] = mi;
            return mi;
        }

        /// <summary>Calls a message such as Update on a behaviour; an exception is logged, as Unity does.</summary>
        internal static void Call(Behaviour b, string name)
        {
            var mi = Message(b.GetType(), name);
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour mb && !b.destroyed) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void AwakeAndEnable(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (!b.destroyed && b.enabled && !b.enabledCalled && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void ActivateHierarchy(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b && !b.destroyed) AwakeAndEnable(b);
            foreach (var child in go.transform.children.ToArray())
                if (!child.destroyed && child.gameObject.activeSelf) ActivateHierarchy(child.gameObject);
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray())
                if (!child.destroyed && child.gameObject.activeSelf) DeactivateHierarchy(child.gameObject);
            foreach (var c in go.components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed) continue;
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
            }
        }

        internal static void Reset()
        {
            pending.Clear();
            foreach (var o in all.ToArray())
            {
                if (o.destroyed) continue;
                if (o is GameObject go && go.transform.parent is null) { try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); } }
            }
            foreach (var o in all.ToArray()) if (!o.destroyed) { try { DestroyNow(o); } catch (Exception e) { Debug.LogException(e); } }
            all.Clear();
            behaviours.Clear();
            deadCount = 0;
        }
    }

    /// <summary>Instantiate: deep copy of a GameObject hierarchy and its components.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null) return original.CloneAsset();

            var map = new Dictionary<Object, Object>();
            var newGos = new List<GameObject>();
            GameObject root = CopyTree(srcGo, null, map, newGos);
            root.name = srcGo.name + "(Clone)";
            // Component fields, with references inside the hierarchy pointed at the copies.
            foreach (var kv in map)
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);

            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            else if (!worldPositionStays)
            {
                // A root copy keeps the original's world placement.
                root.transform.position = srcGo.transform.position;
                root.transform.rotation = srcGo.transform.rotation;
            }
            foreach (var go in newGos) go.building = false;
            if (root.activeInHierarchy) Registry.ActivateHierarchy(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, true);
            made.Add(go);
            go.layer = src.layer;
            go.tag = src.tag;
            go.activeSelfRaw = src.activeSelf;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.AttachRaw(parent);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachRaw(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children)
                if (!child.destroyed) CopyTree(child.gameObject, go.transform, map, made);
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NoCloneAttribute), false)) continue;
                    // Every instance field is copied here, private and non-serialized ones
                    // included. Plain class instances and dictionaries fall through to the default
                    // case and stay shared between the original and the copy. Unity's Instantiate
                    // copies only serialized fields and gives nested serializable classes their
                    // own copies.
                    f.SetValue(dst, CloneValue(f.GetValue(src), map));
                }
            }
            dst.OnCloned();
        }

        private static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case UnityEventBase e: return e.CloneFor(map);
                case Array arr:
                {
                    var na = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), map), i);
                    return na;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) nl.Add(CloneValue(item, map));
                    return nl;
                }
                default: return v;
            }
        }
    }
}
