// Stand-in for Unity: UnityEngine.Object (name, instance id, Unity's null test on destroyed objects, Instantiate, Destroy, Find).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object : Il2CppSystem.Object
    {
        private static int s_nextInstanceId = 0;

        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;

        public Object()
        {
            m_instanceId = NextInstanceId();
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            m_instanceId = NextInstanceId();
        }

        private static int NextInstanceId()
        {
            return Interlocked.Increment(ref s_nextInstanceId);
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            m_instanceId = NextInstanceId();
            m_destroyed = false;
            m_dontDestroyOnLoad = false;
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return m_destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            // Plain reference equality here, so a destroyed object's Equals(null) is false;
            // Unity's Equals uses the same null test as ==, where a destroyed object equals null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Destroys at once, or after t seconds of game time.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (t > 0f)
            {
                StandIn.ScheduleDestroy(obj, Time.time + t);
                return;
            }
            // With no delay the object is torn down at once and tests as null right after this
            // call, while Unity holds a plain Destroy until the end of the current frame.
            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>Marks the object destroyed; GameObject and Component add their own clean-up.</summary>
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target))
            {
                return;
            }
            target.m_dontDestroyOnLoad = true;
            if (target is Component c && c.gameObject != null)
            {
                c.gameObject.m_dontDestroyOnLoad = true;
            }
        }

        // ---- Find ----

        /// <summary>Components of type T on live GameObjects that are active in the hierarchy.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.LiveObjects())
            {
                if (typeof(T) == typeof(GameObject))
                {
                    if (go.activeInHierarchy) found.Add(go as T);
                    continue;
                }
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.ComponentList)
                {
                    if (c is T t && !c.m_destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, position, rotation);
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceGo == null && sourceComponent != null)
            {
                sourceGo = sourceComponent.gameObject;
            }
            if (sourceGo == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = sourceGo.CloneHierarchy(map);
            clone.name = sourceGo.name + "(Clone)";
            GameObject.RemapReferences(map);

            Transform t = clone.transform;
            if (parent != null)
            {
                if (worldPositionStays)
                {
                    Vector3 p = sourceGo.transform.position;
                    Quaternion r = sourceGo.transform.rotation;
                    t.SetParent(parent, false);
                    t.position = p;
                    t.rotation = r;
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            if (position.HasValue)
            {
                t.position = position.Value;
            }
            if (rotation.HasValue)
            {
                t.rotation = rotation.Value;
            }
            clone.StartLifecycle();

            if (original is GameObject)
            {
                return clone;
            }
            return map.TryGetValue(sourceComponent, out Object mapped) ? mapped : null;
        }
    }
}
