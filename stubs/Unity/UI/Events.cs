// Stand-in for Unity: UnityEngine.Events (UnityAction, UnityEvent) as Button.onClick uses them.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                m_listeners.Add(call);
            }
        }

        /// <summary>Calls every listener in the order they were added.</summary>
        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray())
            {
                listener();
            }
        }
    }
}
