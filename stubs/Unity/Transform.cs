// Stand-in for the Unity engine (UnityEngine core: Transform, RectTransform, RectTransformUtility),
// written for HUD Plus's build and tests; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a parent-child tree of local position, rotation and scale, and gets world values by
    /// composing them up the parent chain, where a zero scale axis inverts to zero. SetParent keeps
    /// world values when asked and moves a detached root into the old root's scene. It runs
    /// Registry's activation or deactivation when the move changes activeInHierarchy. RectTransform
    /// routes local reads and writes through anchors, pivot and the parent's rect, but a root
    /// non-world-space canvas on the same object supplies position, rotation, scale and rect and
    /// ignores position writes. TakeOver puts a RectTransform in an existing Transform's place.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NoClone] internal Transform parentT;
        [NoClone] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        // Local values; a RectTransform derives its position from anchors, a root canvas is driven.
        internal virtual Vector3 GetLP() => m_LocalPosition;
        internal virtual void SetLP(Vector3 v) => m_LocalPosition = v;
        internal virtual Quaternion GetLR() => m_LocalRotation;
        internal virtual Vector3 GetLS() => m_LocalScale;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (!(t.parentT is null)) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => GetLP(); set => SetLP(value); }
        public Quaternion localRotation { get => GetLR(); set => m_LocalRotation = value.Normalized(); }
        public Vector3 localScale { get => GetLS(); set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => GetLR().eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT is null ? GetLP() : parentT.TransformPoint(GetLP());
            set => SetLP(parentT is null ? value : parentT.InverseTransformPoint(value));
        }
        public Quaternion rotation
        {
            get => parentT is null ? GetLR() : parentT.rotation * GetLR();
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT is null ? GetLS() : Vector3.Scale(parentT.lossyScale, GetLS());
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = GetLP() + GetLR() * Vector3.Scale(GetLS(), p);
            return parentT is null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = parentT is null ? p : parentT.InverseTransformPoint(p);
            v = Quaternion.Inverse(GetLR()) * (v - GetLP());
            return Vector3.Scale(v, Inv(GetLS()));
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        private static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            if (!(p is null) && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: '" + name + "' can't be parented under its own child.");
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            int scene = root.gameObject.sceneHandle;
            DetachFromParent();
            if (p is null) gameObject.sceneHandle = scene;
            else { parentT = p; p.children.Add(this); }
            if (worldPositionStays)
            {
                rotation = wr;
                m_LocalScale = p is null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
                position = wp;
            }
            OnParentChanged();
            bool nowActive = gameObject.activeInHierarchy;
            if (gameObject.building || wasActive == nowActive) return;
            if (nowActive) Registry.ActivateHierarchy(gameObject); else Registry.DeactivateHierarchy(gameObject);
        }

        internal virtual void OnParentChanged() { }

        internal void DetachFromParent()
        {
            if (parentT is null) return;
            parentT.children.Remove(this);
            parentT = null;
        }

        internal void AttachRaw(Transform p) { parentT = p; p.children.Add(this); }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var t = this; !(t is null); t = t.parentT) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        /// <summary>Path lookup among children ("a/b"), inactive children included.</summary>
        public Transform Find(string path)
        {
            if (path == null) return null;
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                foreach (var c in cur.children) if (!c.destroyed && c.gameObject.name == part) { hit = c; break; }
                if (hit is null) return null;
                cur = hit;
            }
            return cur;
        }

        public int GetSiblingIndex() => parentT is null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT is null) return;
            var l = parentT.children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        /// <summary>The rectangle in local space: size from the anchors and sizeDelta, origin at -pivot * size.</summary>
        public Rect rect
        {
            get
            {
                var cv = DrivingCanvas();
                if (cv != null)
                {
                    Vector2 s = cv.ScreenSizeInCanvasUnits();
                    return new Rect(-0.5f * s.x, -0.5f * s.y, s.x, s.y);
                }
                Vector2 size = Vector2.Scale(ParentRect().size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Rect ParentRect() => parentT is RectTransform prt ? prt.rect : new Rect(0, 0, 0, 0);

        // The point in the parent's space the anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 a = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return pr.min + Vector2.Scale(pr.size, a);
        }

        internal Canvas DrivingCanvas()
        {
            if (go == null) return null;
            var cv = go.GetComponent<Canvas>();
            return cv != null && cv.DrivesTransform ? cv : null;
        }

        internal override Vector3 GetLP()
        {
            var cv = DrivingCanvas();
            if (cv != null)
            {
                Vector3 w = cv.DrivenPosition();
                return parentT is null ? w : parentT.InverseTransformPoint(w);
            }
            Vector2 r = AnchorReference() + m_AnchoredPosition;
            return new Vector3(r.x, r.y, m_LocalPosition.z);
        }
        internal override void SetLP(Vector3 v)
        {
            if (DrivingCanvas() != null) return;
            m_AnchoredPosition = (Vector2)v - AnchorReference();
            m_LocalPosition.z = v.z;
        }
        internal override Quaternion GetLR()
        {
            var cv = DrivingCanvas();
            if (cv == null) return m_LocalRotation;
            Quaternion w = cv.DrivenRotation();
            return parentT is null ? w : Quaternion.Inverse(parentT.rotation) * w;
        }
        internal override Vector3 GetLS()
        {
            var cv = DrivingCanvas();
            if (cv == null) return m_LocalScale;
            float s = cv.DrivenScale();
            return new Vector3(s, s, s);
        }

        internal void TakeOver(Transform old)
        {
            Vector3 lp = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            if (!(old.parentT is null))
            {
                int i = old.parentT.children.IndexOf(old);
                parentT = old.parentT;
                parentT.children[i] = this;
            }
            foreach (var c in old.children) { c.parentT = this; children.Add(c); }
            old.children.Clear();
            old.parentT = null;
            SetLP(lp);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentRect().size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            if (corners == null || corners.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            if (corners == null || corners.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>World point to screen pixels: overlay (null camera) world space already is pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
