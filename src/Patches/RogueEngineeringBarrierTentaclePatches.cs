/*
 * Postfix on each tentacle ray step: when the native check reports a hit and barrier effects are
 * active, ToolCardRuntime decides whether the hit landed on a player barrier, and if so the result
 * is forced to false. Errors are logged and leave the native result unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

/// <summary>Blocks only native enemy tentacle rays that hit a player barrier.</summary>
[HarmonyPatch]
public static class RogueEngineeringBarrierTentaclePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MovingEnemyTentacleBase), nameof(MovingEnemyTentacleBase.StepTentacleRayCheck))]
    public static void MovingEnemyTentacleBase_StepTentacleRayCheck_Postfix(
        MovingEnemyTentacleBase __instance,
        ref RaycastHit rayHit,
        ref bool __result)
    {
        // Misses need no blocking and return before any runtime lookup.
        if (!__result || !RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            if (ToolCardRuntime.OnEngineeringMiracleTentacleRayHit(__instance, rayHit))
            {
                __result = false;
            }
        }
        catch (Exception exception)
        {
            RogueLogger.Error("Rogue engineering barrier tentacle-hit patch failed.", exception);
        }
    }
}
