/*
 * Postfixes on EnemyLocomotion that scale an enemy's top speed by three runtime multipliers and
 * restore its animator once the catch-up boost is gone. The speed postfix multiplies the game's
 * result by each factor in turn, so the factors compound; for example 1.5 × 0.8 × 1.0 gives 1.2
 * times the base speed. The state-change postfix runs after every ChangeState call and checks the
 * catch-up multiplier again.
 */
using System;
using Enemies;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueEnemyCatchupPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyLocomotion), nameof(EnemyLocomotion.GetMaxMovementSpeed))]
    public static void EnemyLocomotion_GetMaxMovementSpeed_Postfix(EnemyLocomotion __instance, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // A null locomotion or agent is passed on as null to each runtime.
            var agent = __instance?.m_agent;
            __result *= EnemyCatchupRuntime.GetMovementMultiplier(agent);
            __result *= QualeTra.Runtime.ActiveSkills.RogueDecoyProtocolRuntime.GetEnemyMovementMultiplier(agent);
            __result *= ThirdWaveCardRuntime.GetEnemyMovementMultiplier(agent, UnityEngine.Time.time);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue enemy catch-up movement-speed patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyLocomotion), nameof(EnemyLocomotion.ChangeState))]
    public static void EnemyLocomotion_ChangeState_RestoreCatchup_Postfix(EnemyLocomotion __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() =>
        {
            // The 1.0001 threshold treats a multiplier at 1, or within float noise of it, as no
            // boost, so the animator is restored only once catch-up no longer speeds this agent.
            if (EnemyCatchupRuntime.GetMovementMultiplier(__instance?.m_agent) <= 1.0001f)
            {
                EnemyCatchupRuntime.RestoreAnimator(__instance?.m_agent);
            }
        });
    }

    /// <summary>
    /// Logs and swallows any exception so that a runtime failure does not propagate into the game's
    /// locomotion code.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue enemy catch-up patch failed.", ex);
        }
    }
}
