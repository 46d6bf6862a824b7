// Stand-in for Il2CppSystem (Il2Cppmscorlib): Object, Type, Action<T>.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public Type GetIl2CppType()
        {
            return Type.From(GetType());
        }

        /// <summary>A shallow copy with its own Pointer.</summary>
        public new Object MemberwiseClone()
        {
            Object copy = (Object)base.MemberwiseClone();
            copy.AssignNewPointer();
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned()
        {
        }
    }

    public class Type : Object
    {
        private readonly System.Type m_type;

        internal Type(System.Type type)
        {
            m_type = type;
        }

        internal static Type From(System.Type type)
        {
            return new Type(type);
        }

        public string Name => m_type.Name;

        public string FullName => m_type.FullName;

        public override string ToString()
        {
            return m_type.FullName;
        }

        public override bool Equals(object obj)
        {
            return obj is Type other && other.m_type == m_type;
        }

        public override int GetHashCode()
        {
            return m_type.GetHashCode();
        }
    }

    public class Action<T> : Object
    {
        private System.Action<T> m_action;

        public Action(System.Action<T> action)
        {
            m_action = action;
        }

        public void Invoke(T arg)
        {
            m_action?.Invoke(arg);
        }

        public static implicit operator Action<T>(System.Action<T> action)
        {
            return action == null ? null : new Action<T>(action);
        }

        public static Action<T> operator +(Action<T> left, Action<T> right)
        {
            if (left == null) return right;
            if (right == null) return left;
            return new Action<T>((System.Action<T>)System.Delegate.Combine(left.m_action, right.m_action));
        }
    }
}
