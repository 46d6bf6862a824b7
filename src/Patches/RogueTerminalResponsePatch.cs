/*
 * Postfix on the terminal interpreter's UpdateTerminalScreen(string, bool) overload that hands the
 * interpreter to RogueGameplayRuntime.AccelerateTerminalResponse after every screen update while
 * the feature gate is on. Prepare turns the patch off when that overload cannot be found.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using LevelGeneration;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueTerminalResponsePatch
{
    public static bool Prepare()
    {
        return TargetMethod() != null;
    }

    public static System.Reflection.MethodBase? TargetMethod()
    {
        return AccessTools.Method(
            typeof(LG_ComputerTerminalCommandInterpreter),
            nameof(LG_ComputerTerminalCommandInterpreter.UpdateTerminalScreen),
            new Type[] { typeof(string), typeof(bool) });
    }

    public static void Postfix(LG_ComputerTerminalCommandInterpreter __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // As a postfix, it runs only after the game's update has finished, so the runtime sees
            // the screen state that update produced.
            RogueGameplayRuntime.AccelerateTerminalResponse(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue terminal response patch failed.", ex);
        }
    }
}
