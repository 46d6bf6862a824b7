/*
 * Prefix and postfix around the four-argument Weapon.CastWeaponRay overload that let several
 * runtimes reshape a weapon ray before the game casts it, or replace the cast entirely. When the
 * auto-aim stage is reached or the advanced ray or barrier features are active, the prefix opens
 * an engineering-barrier pass-through window, adjusts the ray, and may short-circuit for a launch
 * or a wall pierce. Otherwise only the Velmelia adjustment and launch run. __state records whether
 * the window was opened, and the postfix closes it only in that case, so Begin and End stay
 * paired.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Effects;
using QualeTra.Runtime;
using Player;
using UnityEngine;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueEtherealizationWeaponRayPatch
{
    public static bool Prepare()
    {
        return TargetMethod() != null;
    }

    public static System.Reflection.MethodBase? TargetMethod()
    {
        return AccessTools.Method(
            typeof(Weapon),
            nameof(Weapon.CastWeaponRay),
            new[] { typeof(Transform), typeof(Weapon.WeaponHitData).MakeByRefType(), typeof(Vector3), typeof(int) });
    }

    public static bool Prefix(ref Weapon.WeaponHitData weaponRayData, Vector3 originPos, [HarmonyArgument(3)] ref int rayMask, ref bool __result, out bool __state)
    {
        // __state is set to false before anything can throw, so a path that never reaches Begin
        // makes the postfix skip End.
        __state = false;
        try
        {
            if (!KrpFeatureGate.IsEnabled)
            {
                return true;
            }

            // The weapon comes from the item wielded by the ray's owner; a null anywhere along
            // that chain gives a null weapon, which is handed on to the runtimes as it is.
            var weapon = weaponRayData?.owner?.FPItemHolder?.WieldedItem?.TryCast<Weapon>();
            if (RogueProfessionRuntime.AutoAimStageReached || RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.AdvancedWeaponRayEffects | RogueFeatureFlags.BarrierEffects))
            {
                __state = ToolCardRuntime.BeginEngineeringBarrierWeaponRayPassThrough();
                // Each step receives the ray after the previous steps have changed it, so the
                // launch and pierce checks see the fully adjusted data.
                RogueGameplayRuntime.ModifyWeaponRayBeforeCast(weapon, ref weaponRayData);
                RogueGameplayRuntime.TryApplyEtherealizationAutoAim(ref weaponRayData, originPos);
                SecondWaveCardRuntime.TryAdjustRussianEquipmentWeaponRay(weapon, ref weaponRayData, originPos);
                VelmeliaHeavyWeaponRuntime.AdjustPrairieFireRay(weapon, weaponRayData, originPos);
                if (VelmeliaHeavyWeaponRuntime.TryLaunch(weapon, weaponRayData, originPos))
                {
                    __result = false;
                    // Returning false skips the game's cast and reports false, but Harmony still
                    // runs the postfix, so the pass-through window opened above is closed.
                    return false;
                }

                var processed = false;
                // When the wall-pierce handler takes the ray, its processed flag becomes the
                // cast's result in place of the game's raycast.
                if (RogueGameplayRuntime.TryHandlePenetrationProtocolWallPierceRay(ref weaponRayData, originPos, ref processed))
                {
                    __result = processed;
                    return false;
                }

                // If the handler declines, the pierce logic may only alter the layer mask, and the
                // game's cast then runs with that mask.
                RogueGameplayRuntime.TryApplyPenetrationProtocolWallPierce(weaponRayData, ref rayMask);
                return true;
            }

            // Without the advanced features, only the Velmelia adjustment and launch still apply.
            VelmeliaHeavyWeaponRuntime.AdjustPrairieFireRay(weapon, weaponRayData, originPos);
            if (VelmeliaHeavyWeaponRuntime.TryLaunch(weapon, weaponRayData, originPos))
            {
                __result = false;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue etherealization weapon-ray patch failed.", ex);
            // On any exception the game's own cast runs.
            return true;
        }
    }

    public static void Postfix(bool __state)
    {
        if (!__state)
        {
            return;
        }

        try
        {
            ToolCardRuntime.EndEngineeringBarrierWeaponRayPassThrough();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue engineering barrier weapon-ray restore failed.", ex);
        }
    }
}
