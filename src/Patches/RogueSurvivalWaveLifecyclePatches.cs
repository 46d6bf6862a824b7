/*
 * Hooks SurvivalWave lifecycle methods found by name and forwards wave start and wave stop to the
 * enemy catch-up runtime. TargetMethods yields whichever start and stop names exist on
 * SurvivalWave. One Prefix and one Postfix serve all of them and tell them apart by the patched
 * method's name. A stop is reported before the game's method runs, and a start after it returns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueSurvivalWaveLifecyclePatches
{
    private static readonly string[] StartMethodNames =
    {
        "OnSpawn",
        "StartWave"
    };

    private static readonly string[] StopMethodNames =
    {
        "StopEvent",
        "DeSpawn",
        "OnDespawn"
    };

    public static bool Prepare()
    {
        // Only the first element is pulled, so Prepare succeeds when at least one candidate name
        // resolves.
        return TargetMethods().GetEnumerator().MoveNext();
    }

    public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var method in ResolveMethods(StartMethodNames))
        {
            yield return method;
        }

        foreach (var method in ResolveMethods(StopMethodNames))
        {
            yield return method;
        }
    }
    public static void Prefix(SurvivalWave __instance, System.Reflection.MethodBase __originalMethod)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // The comparison is exact and ordinal, so a start method passing through this prefix does
        // nothing.
        if (Array.Exists(StopMethodNames, name => string.Equals(name, __originalMethod.Name, StringComparison.Ordinal)))
        {
            Safe(() => EnemyCatchupRuntime.OnSurvivalWaveStopped(__instance));
        }
    }

    public static void Postfix(SurvivalWave __instance, System.Reflection.MethodBase __originalMethod)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // A stop method passing through the postfix is ignored here, because it was already
        // reported in the prefix.
        if (Array.Exists(StartMethodNames, name => string.Equals(name, __originalMethod.Name, StringComparison.Ordinal)))
        {
            Safe(() => EnemyCatchupRuntime.OnSurvivalWaveStarted(__instance));
        }
    }

    private static IEnumerable<System.Reflection.MethodBase> ResolveMethods(string[] methodNames)
    {
        foreach (var methodName in methodNames)
        {
            // Names that do not resolve are skipped, so a missing method simply goes unpatched.
            var method = AccessTools.Method(typeof(SurvivalWave), methodName);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Logs and swallows exceptions so that a runtime failure does not break the wave's own
    /// lifecycle call.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue survival-wave lifecycle patch failed.", ex);
        }
    }
}
