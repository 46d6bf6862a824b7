// Stand-in for the game: namespaces the plug-in imports (AK, Globals, Enemies.SeasonalVariations) but takes no type from.
namespace AK
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class AKNamespace
    {
    }
}

namespace Globals
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class GlobalsNamespace
    {
    }
}

namespace Enemies.SeasonalVariations
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class SeasonalVariationsNamespace
    {
    }
}
