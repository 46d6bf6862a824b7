// Stand-in for Unity: UnityEngine.Transform and UnityEngine.RectTransform (parent/children, local and world placement).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// World placement is never cached: position, rotation, scale and the matrices are worked out
    /// on each read by walking up m_parent, so a change to any ancestor shows at once in every
    /// descendant. SetParent, the sibling calls and TakeOver each rewrite a child's m_parent and
    /// its parent's m_children together, which keeps the two in step.
    /// </summary>
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        /// <summary>Used when a RectTransform replaces the plain Transform of a GameObject.</summary>
        internal void TakeOver(Transform old)
        {
            m_localPosition = old.m_localPosition;
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            m_children = old.m_children;
            foreach (Transform child in m_children)
            {
                child.m_parent = this;
            }
            if (m_parent != null)
            {
                int index = m_parent.m_children.IndexOf(old);
                if (index >= 0)
                {
                    m_parent.m_children[index] = this;
                }
            }
            old.m_parent = null;
            old.m_children = new List<Transform>();
        }

        // ---- Hierarchy ----

        public Transform parent => m_parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            // Unity throws a UnityException with this message for a bad index, whereas this stub
            // throws ArgumentOutOfRangeException, so a catch written for one type will not catch
            // the other.
            if (index < 0 || index >= m_children.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return m_children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent))
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                // Unity refuses to make an object its own descendant.
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = ReferenceEquals(parent, null) ? null : parent;
            if (m_parent != null)
            {
                m_parent.m_children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = m_parent != null ? m_parent.lossyScale : Vector3.one;
                m_localScale = Div(worldScale, ps);
            }
            m_gameObject?.RefreshHierarchyState();
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1E-12f ? a : a / b;

        /// <summary>Component-wise a / b, leaving a component as it is where b's is zero.</summary>
        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null))
            {
                return false;
            }
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Finds a child by name; "a/b" walks down the path.</summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public void SetAsLastSibling()
        {
            // A Transform with no parent is left as it is here, whereas Unity reorders a root
            // object among the scene's roots.
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Add(this);
            }
        }

        public void SetAsFirstSibling()
        {
            // As in SetAsLastSibling, a root Transform is not moved, whereas Unity moves it to the
            // front of the scene's roots.
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Insert(0, this);
            }
        }

        // ---- Local placement ----

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = Quaternion.Normalized(value);
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_localRotation.eulerAngles;
            set => m_localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        // ---- World placement ----

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>
        /// Internal here, whereas Unity makes lossyScale public, so code outside this assembly
        /// cannot read it from the stub.
        /// </summary>
        internal Vector3 lossyScale
        {
            get
            {
                if (m_parent == null)
                {
                    return m_localScale;
                }
                return Vector3.Scale(m_parent.lossyScale, m_localScale);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
            {
                localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition), m_localScale);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = m_localRotation * Vector3.Scale(m_localScale, v);
            return m_parent == null ? inParent : m_parent.TransformVector(inParent);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = m_parent == null ? v : m_parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(m_localRotation) * inParent, m_localScale);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : local * m_parent.worldToLocalMatrix;
            }
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; } = Vector2.zero;
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += delta * (Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += delta * pivot;
            }
        }

        /// <summary>With equal anchors on that axis the size is sizeDelta; this stand-in has no parent rect, so it sets sizeDelta.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal)
            {
                s.x = size;
            }
            else
            {
                s.y = size;
            }
            sizeDelta = s;
        }
    }
}
