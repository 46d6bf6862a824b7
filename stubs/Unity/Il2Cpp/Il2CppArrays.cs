// Stand-in for Il2CppInterop: Il2Cpp arrays, here wrapping managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] m_items;

        internal Il2CppArrayBase(T[] items)
        {
            m_items = items ?? new T[0];
        }

        public int Length => m_items.Length;

        public int Count => m_items.Length;

        public T this[int index]
        {
            get => m_items[index];
            set => m_items[index] = value;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)m_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        /// <summary>A managed copy of the elements.</summary>
        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            if (array == null)
            {
                return null;
            }
            return (T[])array.m_items.Clone();
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size])
        {
        }

        public Il2CppReferenceArray(T[] arr) : base((T[])arr.Clone())
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] arr)
        {
            return arr == null ? null : new Il2CppReferenceArray<T>(arr);
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size])
        {
        }

        public Il2CppStructArray(T[] arr) : base((T[])arr.Clone())
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] arr)
        {
            return arr == null ? null : new Il2CppStructArray<T>(arr);
        }
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size])
        {
        }

        public Il2CppStringArray(string[] arr) : base((string[])arr.Clone())
        {
        }
    }
}
