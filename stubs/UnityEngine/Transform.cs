// Stand-in for UnityEngine.Transform and RectTransform: a real hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a parent/child tree in which every read of world position and rotation composes
    /// through the parent chain, and RectTransform derives local position from anchors, pivot and
    /// anchoredPosition. By default, reparenting keeps the world pose and passes activation changes
    /// to the runtime.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; OnLocalPositionSet(); }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        internal virtual void OnLocalPositionSet() { }

        internal void SetLocalPositionSilently(Vector3 value) => m_LocalPosition = value;

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation, while Unity reads lossyScale from
        /// the world matrix, so the two disagree under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
                Runtime.MoveToScene(m_GameObject, p.m_GameObject);
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 parentScale = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            OnParentChanged();
            bool isActive = m_GameObject.activeInHierarchy;
            if (isActive && !wasActive) Runtime.Activate(m_GameObject);
            else if (!isActive && wasActive) Runtime.Deactivate(m_GameObject);
        }

        internal virtual void OnParentChanged() { }

        private static float Div(float a, float b) => Math.Abs(b) < 1E-12f ? a : a / b;

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return m_Parent != null ? m_Parent.TransformPoint(local) : local;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_Parent != null ? m_Parent.InverseTransformPoint(point) : point;
            Vector3 unrotated = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(Div(unrotated.x, m_LocalScale.x), Div(unrotated.y, m_LocalScale.y), Div(unrotated.z, m_LocalScale.z));
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (t == p) return true;
            }
            return false;
        }

        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : Runtime.RootSiblingIndex(m_GameObject);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null)
            {
                Runtime.SetRootSiblingIndex(m_GameObject, index);
                return;
            }
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform child in m_Children.ToArray()) child.SetParent(null, true);
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; SyncLocalPosition(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; SyncLocalPosition(); } }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; SyncLocalPosition(); }
        }

        /// <summary>The size of the parent's rect, or the 1920x1080 screen at the root.</summary>
        private Vector2 ParentSize() => m_Parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        private Vector2 AnchorReference()
        {
            Vector2 parentSize = ParentSize();
            Vector2 parentPivot = m_Parent is RectTransform p ? p.pivot : new Vector2(0.5f, 0.5f);
            Vector2 anchorCenter = Vector2.Lerp(m_AnchorMin, m_AnchorMax, 0.5f);
            Vector2 offset = Vector2.Scale(anchorCenter - parentPivot, parentSize);
            Vector2 stretchPivotShift = Vector2.Scale(Vector2.Scale(m_AnchorMax - m_AnchorMin, parentSize), m_Pivot - new Vector2(0.5f, 0.5f));
            return offset + stretchPivotShift;
        }

        private void SyncLocalPosition()
        {
            Vector2 reference = AnchorReference();
            SetLocalPositionSilently(new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, localPosition.z));
        }

        internal override void OnLocalPositionSet()
        {
            Vector2 reference = AnchorReference();
            m_AnchoredPosition = new Vector2(localPosition.x - reference.x, localPosition.y - reference.y);
        }

        internal override void OnParentChanged() => OnLocalPositionSet();

        public Rect rect
        {
            get
            {
                // Without a RectTransform parent, the anchor spread here scales the screen size,
                // while Unity's RectTransform uses a zero parent size then. At the default screen,
                // anchors stretched from 0 to 1 give 1920x1080 plus sizeDelta here, but sizeDelta
                // alone in Unity.
                Vector2 size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentSize());
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            int i = (int)axis;
            Vector2 delta = m_SizeDelta;
            delta[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

    }
}
