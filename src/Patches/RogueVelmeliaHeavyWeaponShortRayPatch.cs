/*
 * Prefix on the three-argument Weapon.CastWeaponRay overload, which has no origin parameter, that
 * applies the Velmelia heavy-weapon ray adjustment and may replace the cast with a launch. It
 * matches the fallback path of the four-argument patch but works out the origin itself.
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
public static class RogueVelmeliaHeavyWeaponShortRayPatch
{
    public static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(Weapon),
            nameof(Weapon.CastWeaponRay),
            new[] { typeof(Transform), typeof(Weapon.WeaponHitData).MakeByRefType(), typeof(int) });
    }

    public static bool Prefix(Transform muzzle, ref Weapon.WeaponHitData weaponRayData, ref bool __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            var weapon = weaponRayData?.owner?.FPItemHolder?.WieldedItem?.TryCast<Weapon>();
            // The origin is the muzzle position when a muzzle is given, otherwise the ray's
            // fireAtPos, and Vector3.zero when the ray data is null as well.
            var originPos = muzzle != null ? muzzle.position : weaponRayData?.fireAtPos ?? Vector3.zero;
            VelmeliaHeavyWeaponRuntime.AdjustPrairieFireRay(weapon, weaponRayData, originPos);
            if (VelmeliaHeavyWeaponRuntime.TryLaunch(weapon, weaponRayData, originPos))
            {
                __result = false;
                // A launch skips the game's cast and reports false as its result.
                return false;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Velmelia heavy weapon short-ray patch failed.", ex);
        }

        // On an exception, or when no launch happens, the game's cast runs with whatever
        // adjustment was already applied.
        return true;
    }
}
