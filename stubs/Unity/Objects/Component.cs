// Stand-in for Unity: UnityEngine.Component, UnityEngine.Behaviour and UnityEngine.MonoBehaviour (with the message calls the frame loop makes).
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject != null ? m_gameObject.m_transform : null;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default(T);

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject != null ? m_gameObject.GetComponentInParent<T>() : default(T);

        /// <summary>Called right after AddComponent attached it.</summary>
        internal virtual void OnAdded()
        {
        }

        /// <summary>Lifecycle hook: Behaviour/MonoBehaviour re-evaluate Awake/OnEnable/OnDisable.</summary>
        internal virtual void RefreshState()
        {
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            // A Transform is left in place without a word here; Unity also refuses to destroy a
            // Transform, but logs an error telling the caller to destroy the GameObject instead.
            if (this is Transform)
            {
                // A Transform goes only with its GameObject.
                return;
            }
            BeforeDestroy();
            m_destroyed = true;
            m_gameObject?.RemoveComponent(this);
        }

        internal void DestroyFromGameObject()
        {
            if (m_destroyed)
            {
                return;
            }
            BeforeDestroy();
            m_destroyed = true;
        }

        /// <summary>MonoBehaviour sends OnDisable and OnDestroy here.</summary>
        internal virtual void BeforeDestroy()
        {
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                RefreshState();
            }
        }

        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableSent;
        private bool m_inDestroy;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            m_awoken = false;
            m_started = false;
            m_enableSent = false;
            m_inDestroy = false;
            m_coroutines = new List<Coroutine>();
        }

        internal override void RefreshState()
        {
            if (m_destroyed || m_gameObject == null)
            {
                return;
            }
            bool active = m_gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                StandIn.RegisterBehaviour(this);
                StandIn.SendMessage(this, "Awake");
                if (m_destroyed)
                {
                    return;
                }
                active = m_gameObject.activeInHierarchy;
            }
            bool shouldBeEnabled = active && enabled && m_awoken;
            if (shouldBeEnabled && !m_enableSent)
            {
                m_enableSent = true;
                StandIn.SendMessage(this, "OnEnable");
            }
            else if (!shouldBeEnabled && m_enableSent)
            {
                m_enableSent = false;
                StandIn.SendMessage(this, "OnDisable");
            }
            if (!active)
            {
                // Coroutines end when the GameObject goes inactive.
                m_coroutines.Clear();
            }
        }

        internal override void BeforeDestroy()
        {
            if (m_inDestroy)
            {
                return;
            }
            m_inDestroy = true;
            if (m_enableSent)
            {
                m_enableSent = false;
                StandIn.SendMessage(this, "OnDisable");
            }
            if (m_awoken)
            {
                StandIn.SendMessage(this, "OnDestroy");
            }
            m_coroutines.Clear();
        }

        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            Coroutine c = new Coroutine(this, routine);
            // Unity logs this error and returns null, but the stub returns a Coroutine that was
            // never added or stepped, so a caller's null check sees a value here.
            if (!isActiveAndEnabled)
            {
                StandIn.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return c;
            }
            m_coroutines.Add(c);
            // Like Unity, the routine runs up to its first yield at once.
            c.Step();
            if (c.Finished)
            {
                m_coroutines.Remove(c);
            }
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Finished = true;
                m_coroutines.Remove(routine);
            }
        }
    }

    /// <summary>A running coroutine; stepped once per frame by the frame loop.</summary>
    public sealed class Coroutine : Il2CppSystem.Object
    {
        private readonly Stack<Il2CppSystem.Collections.IEnumerator> m_stack = new Stack<Il2CppSystem.Collections.IEnumerator>();

        internal Coroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator routine)
        {
            Owner = owner;
            m_stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }

        internal bool Finished { get; set; }

        /// <summary>Runs the routine to its next yield; a yielded IEnumerator runs nested first.</summary>
        internal void Step()
        {
            while (!Finished && m_stack.Count > 0)
            {
                Il2CppSystem.Collections.IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Finished = true;
                    StandIn.LogException(e, Owner, "coroutine");
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                if (top.Current is Il2CppSystem.Collections.IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                // Whatever else is yielded only ends this step, and Step itself does not wait out
                // a time or a yielded Coroutine the way Unity does.
                return;
            }
            Finished = true;
        }
    }
}
