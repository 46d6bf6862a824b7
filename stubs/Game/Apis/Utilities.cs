// Stand-in for GTFO-API: the GTFO.API.Utilities namespace, which the plug-in imports but takes nothing from.
namespace GTFO.API.Utilities
{
    /// <summary>Only makes the namespace exist.</summary>
    public static class UtilitiesNamespace
    {
    }
}
