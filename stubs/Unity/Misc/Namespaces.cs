// Stand-in for Unity: UnityEngine.Playables and UnityEngine.Scripting, which src imports without using any type from them.
namespace UnityEngine.Playables
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Scripting
{
    internal static class NamespaceMarker
    {
    }
}
