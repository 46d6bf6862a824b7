// Stand-in for the game: namespaces the plug-in imports (ShopContent, Plugins, Modifiers) but takes no type from.
namespace ShopContent
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class ShopContentNamespace
    {
    }
}

namespace Plugins
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class PluginsNamespace
    {
    }
}

namespace Modifiers
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class ModifiersNamespace
    {
    }
}
