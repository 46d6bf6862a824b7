/*
 * Holds one process-wide run flag that Initialize resets to false without raising Changed;
 * SetRunEnabled raises Changed only when the value actually flips.
 */
using System;
using QualeTra.Core;

namespace QualeTra.Runtime;

public static class KrpFeatureGate
{
    private static bool s_runEnabled;

    public static event Action<bool>? Changed;

    public static bool IsRunEnabled => s_runEnabled;

    /// <summary>
    /// Constant true, independent of the run flag.
    /// </summary>
    public static bool IsEnabled => true;

    public static void Initialize()
    {
        s_runEnabled = false;
        RogueLogger.Info("[KRP Gate] Initialized. KRP activates automatically when every lobby player is running KRP.");
    }

    public static void SetRunEnabled(bool enabled, string source)
    {
        if (s_runEnabled == enabled)
        {
            return;
        }

        s_runEnabled = enabled;
        RogueLogger.Info($"[KRP Gate] Effective run state {(enabled ? "enabled" : "disabled")} by {source}.");
        Changed?.Invoke(enabled);
    }
}
