// Stand-in for Il2CppInterop: the root of every Il2Cpp proxy object (Pointer, Cast, TryCast).
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// A counter for fake addresses, raised by 16 per object; in Il2CppInterop, Pointer is the
        /// object's real native address.
        /// </summary>
        private static long s_nextPointer = 0x10000000;
        private IntPtr m_pointer;

        public Il2CppObjectBase()
        {
            m_pointer = NewFakePointer();
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            m_pointer = pointer == IntPtr.Zero ? NewFakePointer() : pointer;
        }

        /// <summary>A unique fake native address per object.</summary>
        public IntPtr Pointer => m_pointer;

        internal void AssignNewPointer()
        {
            m_pointer = NewFakePointer();
        }

        internal static IntPtr NewFakePointer()
        {
            return new IntPtr(Interlocked.Add(ref s_nextPointer, 16));
        }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T t)
            {
                return t;
            }
            throw new InvalidCastException("Can't cast object of type " + GetType().FullName + " to " + typeof(T).FullName);
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}
