// Stand-in for Il2CppSystem (Il2Cppmscorlib): Collections.IEnumerator and Collections.Generic.List<T> wrapping managed ones.
using System;

namespace Il2CppSystem.Collections
{
    /// <summary>An Il2Cpp enumerator; here it wraps a managed System.Collections.IEnumerator.</summary>
    public class IEnumerator : Il2CppSystem.Object
    {
        private readonly System.Collections.IEnumerator m_inner;

        public IEnumerator(System.Collections.IEnumerator inner)
        {
            m_inner = inner;
        }

        public virtual bool MoveNext()
        {
            return m_inner != null && m_inner.MoveNext();
        }

        /// <summary>The current item; a managed IEnumerator is handed out wrapped, so coroutines can nest.</summary>
        public virtual Il2CppSystem.Object Current
        {
            get
            {
                object current = m_inner?.Current;
                if (current is Il2CppSystem.Object o)
                {
                    return o;
                }
                if (current is System.Collections.IEnumerator nested)
                {
                    return new IEnumerator(nested);
                }
                return null;
            }
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> m_items = new System.Collections.Generic.List<T>();

        public List()
        {
        }

        public int Count => m_items.Count;

        public T this[int index] => m_items[index];

        public void Add(T item)
        {
            m_items.Add(item);
        }

        public bool Remove(T item)
        {
            return m_items.Remove(item);
        }

        public bool Contains(T item)
        {
            return m_items.Contains(item);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        public class Enumerator : Il2CppSystem.Object
        {
            private readonly T[] m_snapshot;
            private int m_index = -1;

            internal Enumerator(List<T> list)
            {
                // The items are copied up front, so adding or removing during a foreach neither
                // throws nor shows up in the loop, unlike the .NET List<T> enumerator, which
                // throws InvalidOperationException on the next MoveNext after the list changes.
                m_snapshot = list.m_items.ToArray();
            }

            public bool MoveNext()
            {
                m_index++;
                return m_index < m_snapshot.Length;
            }

            public T Current => m_index >= 0 && m_index < m_snapshot.Length ? m_snapshot[m_index] : default(T);
        }
    }
}
