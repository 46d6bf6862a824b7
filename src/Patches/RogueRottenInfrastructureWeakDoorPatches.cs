/*
 * Two prefixes on LG_WeakDoor_Destruction that let the second-wave card runtime rewrite a weak
 * door's starting health during Setup and each incoming damage amount before the game handles it.
 * Both values are passed by ref, so the runtime's changes take effect in the patched methods. The
 * other Setup parameters are declared only to match the signature; just the instance and core are
 * forwarded.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using LevelGeneration;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueRottenInfrastructureWeakDoorPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LG_WeakDoor_Destruction), nameof(LG_WeakDoor_Destruction.Setup))]
    public static void WeakDoorDestruction_Setup_Prefix(
        LG_WeakDoor_Destruction __instance,
        iLG_Door_Core core,
        CellSoundPlayer sound,
        ref float health,
        LG_DoorBladeCuller culler,
        LG_Gate gate)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Runs before Setup, so any changed health is the value the door is set up with.
            SecondWaveCardRuntime.ModifyRottenInfrastructureWeakDoorSetup(__instance, core, ref health);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("KRP rotten infrastructure weak-door setup patch failed.", ex);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LG_WeakDoor_Destruction), nameof(LG_WeakDoor_Destruction.HandleIncomingDamage))]
    public static void WeakDoorDestruction_HandleIncomingDamage_Prefix(LG_WeakDoor_Destruction __instance, ref float damage)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Runs on every hit, so a change here applies to each damage amount separately before
            // the game's handler sees it.
            SecondWaveCardRuntime.ModifyRottenInfrastructureWeakDoorDamage(__instance, ref damage);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("KRP rotten infrastructure weak-door damage patch failed.", ex);
        }
    }

}
