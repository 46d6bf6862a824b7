// Stand-in for the game: namespaces the plug-in imports (FirstPersonItem, Gameplay) but takes no type from.
namespace FirstPersonItem
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class FirstPersonItemNamespace
    {
    }
}

namespace Gameplay
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class GameplayNamespace
    {
    }
}
