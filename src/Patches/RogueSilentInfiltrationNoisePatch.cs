/*
 * Postfix on the PlayerAgent.Noise getter that lets the silent-infiltration runtime rewrite the
 * noise type a player reports.
 */
using System;
using Agents;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using Player;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueSilentInfiltrationNoisePatch
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.Noise), MethodType.Getter)]
    public static void PlayerAgent_Noise_Getter_Postfix(PlayerAgent __instance, ref Agent.NoiseType __result)
    {
        // When the gate is off or HasAnySkill is false, the game's noise type passes through
        // without any runtime call.
        if (!KrpFeatureGate.IsEnabled || !RogueSilentInfiltrationRuntime.HasAnySkill)
        {
            return;
        }

        try
        {
            RogueSilentInfiltrationRuntime.ModifyNoise(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Silent infiltration noise patch failed.", ex);
        }
    }
}
