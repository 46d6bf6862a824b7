/*
 * Throttles PlayerAgent.Update postfix work to once every half second per agent, keyed by Unity
 * instance ID. It then keeps the runtime driver alive and, when the feature gate is on, registers
 * the player. The throttle is stamped before the gate check, so the driver check still runs at
 * most every 0.5 seconds per agent while the feature is off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

/// <summary>
/// Registers players from real PlayerAgent updates, at most every half second per agent.
/// </summary>
[HarmonyPatch]
public static class RoguePlayerAgentUpdatePatch
{
    /// <summary>
    /// Maps an agent's instance ID to the Time.time at which it may register next. Entries stay
    /// until ClearRuntimeState is called.
    /// </summary>
    private static readonly Dictionary<int, float> NextPlayerRegisterAt = new();

    public static int PendingRegistrationCount => NextPlayerRegisterAt.Count;

    public static void ClearRuntimeState() => NextPlayerRegisterAt.Clear();

    public static bool Prepare() => RoguePatchDiagnostics.PlayerAgentUpdateRegistrationPatchEnabled;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player.PlayerAgent), nameof(Player.PlayerAgent.Update))]
    public static void PlayerAgent_Update_Postfix(Player.PlayerAgent __instance)
    {
        Safe(() =>
        {
            if (__instance == null)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            float now = Time.time;
            // If stamped at 10.0, updates at 10.2 and 10.4 return here, and the first update at or
            // after 10.5 proceeds.
            if (NextPlayerRegisterAt.TryGetValue(id, out float until) && now < until)
            {
                return;
            }

            NextPlayerRegisterAt[id] = now + 0.5f;
            RoguePlugin.EnsureRuntimeDriverAliveFromPatch();
            if (!KrpFeatureGate.IsEnabled)
            {
                return;
            }

            RogueGameplayRuntime.RegisterPlayer(__instance);
        });
    }

    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            RogueLogger.Error("Rogue player update registration patch failed.", exception);
        }
    }
}
