// Stand-in for Unity: UnityEngine.GameObject (components, activity, hierarchy through its Transform).
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();

        internal readonly List<Component> ComponentList = new List<Component>();
        internal Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Init(true);
        }

        private GameObject(string name, bool withTransform)
        {
            this.name = name;
            Init(withTransform);
        }

        private void Init(bool withTransform)
        {
            if (withTransform)
            {
                Transform t = new Transform();
                Attach(t);
                m_transform = t;
            }
            s_live.Add(this);
        }

        internal static List<GameObject> LiveObjects()
        {
            return new List<GameObject>(s_live);
        }

        public Transform transform => m_transform;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed)
                {
                    return false;
                }
                Transform p = m_transform != null ? m_transform.m_parent : null;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            RefreshHierarchyState();
        }

        /// <summary>Re-evaluates Awake/OnEnable/OnDisable for this object, its components and its children.</summary>
        internal void RefreshHierarchyState()
        {
            if (m_destroyed)
            {
                return;
            }
            foreach (Component c in ComponentList.ToArray())
            {
                c.RefreshState();
            }
            if (m_transform != null)
            {
                foreach (Transform child in m_transform.m_children.ToArray())
                {
                    child.gameObject.RefreshHierarchyState();
                }
            }
        }

        internal void StartLifecycle()
        {
            RefreshHierarchyState();
        }

        // ---- Components ----

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            ComponentList.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("AddComponent needs a Component type, got " + componentType);
            }
            if (componentType.IsAbstract)
            {
                throw new ArgumentException("Can't add abstract component " + componentType.FullName);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform))
                {
                    return m_transform;
                }
                Transform replacement = (Transform)CreateComponent(componentType);
                Attach(replacement);
                if (m_transform != null)
                {
                    replacement.TakeOver(m_transform);
                    ComponentList.Remove(m_transform);
                    m_transform.m_destroyed = true;
                }
                m_transform = replacement;
                return replacement;
            }
            Component c = CreateComponent(componentType);
            Attach(c);
            c.OnAdded();
            c.RefreshState();
            return c;
        }

        /// <summary>Uses the parameterless constructor if there is one, else the (IntPtr) one with a fresh fake pointer.</summary>
        internal static Component CreateComponent(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ConstructorInfo ctor = type.GetConstructor(flags, null, Type.EmptyTypes, null);
            try
            {
                if (ctor != null)
                {
                    return (Component)ctor.Invoke(null);
                }
                ConstructorInfo ptrCtor = type.GetConstructor(flags, null, new[] { typeof(IntPtr) }, null);
                if (ptrCtor != null)
                {
                    return (Component)ptrCtor.Invoke(new object[] { Il2CppObjectBase.NewFakePointer() });
                }
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            throw new MissingMethodException("No parameterless or (IntPtr) constructor on " + type.FullName);
        }

        /// <summary>UI components (graphics, canvases) live on a RectTransform.</summary>
        internal void EnsureRectTransform()
        {
            if (!(m_transform is RectTransform))
            {
                AddComponent<RectTransform>();
            }
        }

        internal void RemoveComponent(Component c)
        {
            ComponentList.Remove(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in ComponentList)
            {
                if (!c.m_destroyed && c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        private void CollectComponents<T>(List<T> into)
        {
            foreach (Component c in ComponentList)
            {
                if (!c.m_destroyed && c is T t)
                {
                    into.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default(T);
            }
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(list, includeInactive);
            return new Il2CppArrayBase<T>(list.ToArray());
        }

        private void CollectInChildren<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            CollectComponents(into);
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.CollectInChildren(into, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            // No activity check is made on the way up; Unity's GetComponentInParent without
            // includeInactive skips components on inactive GameObjects.
            Transform t = m_transform;
            while (t != null)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
                t = t.m_parent;
            }
            return default(T);
        }

        // ---- Primitives ----

        /// <summary>A GameObject with a MeshFilter (a named mesh), a MeshRenderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            // The filter gets a new Mesh that carries only the primitive's name, not the built-in
            // primitive geometry that Unity assigns.
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            filter.sharedMesh = mesh;
            // Like Unity, a primitive's renderer comes with the default material.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                default:
                    // A plain Collider's bounds are the Transform's unit box.
                    go.AddComponent<Collider>();
                    break;
            }
            return go;
        }

        // ---- Destroy ----

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying)
            {
                return;
            }
            m_destroying = true;
            if (m_transform != null)
            {
                foreach (Transform child in m_transform.m_children.ToArray())
                {
                    child.gameObject.DestroyNow();
                }
            }
            foreach (Component c in ComponentList.ToArray())
            {
                c.DestroyFromGameObject();
            }
            m_destroyed = true;
            if (m_transform != null && m_transform.m_parent != null)
            {
                m_transform.m_parent.m_children.Remove(m_transform);
            }
            s_live.Remove(this);
        }

        internal bool m_destroying;

        // ---- Instantiate helpers ----

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name, false);
            copy.m_activeSelf = m_activeSelf;
            copy.layer = layer;
            copy.tag = tag;
            copy.hideFlags = hideFlags;
            map[this] = copy;
            foreach (Component c in ComponentList)
            {
                if (c.m_destroyed)
                {
                    continue;
                }
                // MemberwiseClone copies every field, serialized or not, and leaves reference-type
                // fields such as lists shared with the original; Unity's Instantiate copies only
                // serialized fields and gives the copy its own collections.
                Component cc = (Component)c.MemberwiseClone();
                copy.Attach(cc);
                map[c] = cc;
                if (c == m_transform)
                {
                    copy.m_transform = (Transform)cc;
                }
            }
            Transform ct = copy.m_transform;
            ct.m_parent = null;
            ct.m_children = new List<Transform>();
            foreach (Transform child in m_transform.m_children)
            {
                GameObject childCopy = child.gameObject.CloneHierarchy(map);
                childCopy.m_transform.m_parent = ct;
                ct.m_children.Add(childCopy.m_transform);
            }
            return copy;
        }

        /// <summary>Points fields of the copied components that referred into the original hierarchy at the copies.</summary>
        internal static void RemapReferences(Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Object value in new List<Object>(map.Values))
            {
                if (!(value is Component component) || component is Transform)
                {
                    continue;
                }
                for (Type t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(flags))
                    {
                        // Only fields whose declared type derives from Object are redirected, so
                        // references kept inside arrays or lists still point into the original
                        // hierarchy, unlike Unity, which remaps those too.
                        if (f.IsInitOnly || !typeof(Object).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }
                        object current = f.GetValue(component);
                        if (current is Object o && map.TryGetValue(o, out Object replacement))
                        {
                            f.SetValue(component, replacement);
                        }
                    }
                }
            }
        }
    }
}
