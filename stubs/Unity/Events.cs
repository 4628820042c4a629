// Stand-in for the Unity engine (UnityEngine.Events and UnityEngine.EventSystems), written for
// HUD Plus's build and tests; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>
    /// Listeners come in two kinds, as in Unity: persistent ones (saved with the object; copied by
    /// Instantiate; can only be switched off) and runtime ones (AddListener; not copied).
    /// </summary>
    public abstract class UnityEventBase
    {
        internal sealed class Persistent { public Object target; public Delegate call; public UnityEventCallState state; }

        internal readonly List<Persistent> persistent = new List<Persistent>();
        internal readonly List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;
        public UnityEventCallState GetPersistentListenerState(int index) => persistent[index].state;
        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            if (index < 0 || index >= persistent.Count) throw new ArgumentOutOfRangeException(nameof(index));
            persistent[index].state = state;
        }
        public void RemoveAllListeners() => runtime.Clear();

        internal void AddPersistentRaw(Delegate call)
            => persistent.Add(new Persistent { target = call.Target as Object, call = call, state = UnityEventCallState.RuntimeOnly });

        // The live calls, persistent first, as a snapshot.
        internal List<Delegate> Calls()
        {
            var l = new List<Delegate>();
            foreach (var p in persistent) if (p.state != UnityEventCallState.Off && (p.target is null || !p.target.destroyed)) l.Add(p.call);
            l.AddRange(runtime);
            return l;
        }

        /// <summary>Instantiate's copy: persistent listeners only, re-targeted at the copies.</summary>
        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var e = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var p in persistent)
            {
                Object target = p.target;
                Delegate call = p.call;
                if (!(target is null) && map.TryGetValue(target, out var mapped))
                {
                    target = mapped;
                    if (!call.Method.IsStatic && ReferenceEquals(call.Target, p.target))
                        call = Delegate.CreateDelegate(call.GetType(), mapped, call.Method);
                }
                e.persistent.Add(new Persistent { target = target, call = call, state = p.state });
            }
            return e;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { if (call != null) runtime.Add(call); }
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        /// <summary>Not Unity runtime API (the editor's UnityEventTools does this): adds a persistent listener.</summary>
        public void AddPersistentListener(UnityAction call) { if (call != null) AddPersistentRaw(call); }

        public void Invoke()
        {
            foreach (var d in Calls())
            {
                try { ((UnityAction)d)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { if (call != null) runtime.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        /// <summary>Not Unity runtime API (the editor's UnityEventTools does this): adds a persistent listener.</summary>
        public void AddPersistentListener(UnityAction<T0> call) { if (call != null) AddPersistentRaw(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var d in Calls())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem cur;
        /// <summary>
        /// This getter searches with FindObjectOfType and caches what it finds. In Unity, current
        /// only returns the first enabled EventSystem it has registered, or null when there is
        /// none.
        /// </summary>
        public static EventSystem current { get => cur != null ? cur : (cur = FindObjectOfType<EventSystem>()); set => cur = value; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub drops the argument. Unity keeps the given EventSystem on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>
    /// This stub carries only position and button. Unity's PointerEventData also has members such
    /// as the press and hover targets, click count and delta.
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }
}
