/*
 * Prefix on WorldEventManager.ExecuteEvent_Internal that intercepts warden objective events before
 * the game runs them. An event is either suppressed by the second-wave card runtime or claimed by
 * RoguePlugin's reward handler. In both cases the game's method is skipped and __result is set to
 * true; otherwise the game executes the event.
 */
using System;
using System.Reflection;
using GameData;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueWardenObjectiveEventPatches
{
    public static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(WorldEventManager), "ExecuteEvent_Internal");
    }

    public static bool Prepare()
    {
        if (TargetMethod() == null)
        {
            RogueLogger.Warning("Could not find WorldEventManager.ExecuteEvent_Internal. KRP WardenObjective reward events will be unavailable.");
            return false;
        }
        return true;
    }

    public static bool Prefix(WardenObjectiveEventData eData, float currentDuration, ref bool __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            // Suppression is checked first, so a suppressed event never reaches the plugin's
            // handler.
            if (SecondWaveCardRuntime.ShouldSuppressWardenObjectiveEvent(eData))
            {
                __result = true;
                return false;
            }

            if (!RoguePlugin.TryHandleWardenObjectiveEvent(eData, currentDuration))
            {
                return true;
            }

            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("KRP WardenObjective reward event patch failed.", ex);
            // On an exception the game's method runs, so the event still executes.
            return true;
        }
    }
}
