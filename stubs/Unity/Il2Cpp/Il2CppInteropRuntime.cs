// Stand-in for Il2CppInterop: Il2CppType, ClassInjector (registers nothing) and HideFromIl2CppAttribute.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>()
        {
            return Il2CppSystem.Type.From(typeof(T));
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Nothing to register: the stand-in runs the managed class as it is.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Class)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // src imports this namespace (RogueGameplayRuntime.EnemyQueries.cs) without using anything from it; this keeps the namespace present.
    internal static class NamespaceMarker
    {
    }
}
