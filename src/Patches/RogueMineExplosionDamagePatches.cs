using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

/// <summary>
/// Explicit mines use native GenericDamageComponent.ExplosionDamage as their
/// terminal explosion.  Blocking that one method removes the mine chain without
/// replacing the damage component or changing unrelated enemy hit detection.
/// </summary>
[HarmonyPatch]
public static class RogueMineExplosionDamagePatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GenericDamageComponent), nameof(GenericDamageComponent.ExplosionDamage))]
    public static bool GenericDamageComponent_ExplosionDamage_Prefix(GenericDamageComponent __instance)
    {
        // With the feature off, the native explosion always runs.
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            // Returning false skips the native ExplosionDamage, which is how a marked mine is kept
            // from going off in a chain.
            return !ToolCardRuntime.ShouldBlockMineExplosionDamage(__instance);
        }
        catch (Exception exception)
        {
            RogueLogger.Error("Rogue mine explosion-chain block patch failed.", exception);
            // On error the native explosion runs, so a failure never removes damage from the game.
            return true;
        }
    }
}
