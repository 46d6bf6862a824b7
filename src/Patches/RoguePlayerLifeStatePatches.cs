/*
 * Attaches a postfix to every declared PlayerLocomotion method named ChangeState, found by
 * reflection. Prepare returns false when none exist, so Harmony skips the class. The postfix
 * passes the locomotion instance and a fixed source label to PlayerLifeStateRuntime only while the
 * feature gate is on and listeners exist. It logs any exception without changing the native state
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

/// <summary>
/// Observes native player locomotion state changes without changing
/// their outcome.
/// </summary>
[HarmonyPatch]
public static class RoguePlayerLifeStatePatches
{
    public static bool Prepare()
    {
        return TargetMethods().Any();
    }

    public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Player.PlayerLocomotion)))
        {
            if (method.Name == nameof(Player.PlayerLocomotion.ChangeState))
            {
                yield return method;
            }
        }
    }

    public static void Postfix(Player.PlayerLocomotion __instance)
    {
        // Checking listeners first avoids the delegate and try block on every state change when
        // nobody observes them.
        if (!KrpFeatureGate.IsEnabled || !PlayerLifeStateRuntime.HasListeners)
        {
            return;
        }

        Safe(() => PlayerLifeStateRuntime.OnPlayerLocomotionStateChanged(
            __instance,
            "PlayerLocomotion.ChangeState"));
    }

    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            RogueLogger.Error("Rogue player life-state patch failed.", exception);
        }
    }
}
