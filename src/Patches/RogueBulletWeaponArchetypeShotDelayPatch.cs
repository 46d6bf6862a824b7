/*
 * Harmony postfix that lets the rogue gameplay runtime rescale the value returned by
 * BulletWeaponArchetype.ShotDelay, passing it the weapon's owner, or null when the weapon is
 * missing. Prepare turns the patch off when the method cannot be resolved.
 */
using System;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

// Bullet weapons expose cadence mostly through ShotDelay.
[HarmonyPatch]
public static class RogueBulletWeaponArchetypeShotDelayPatch
{
    public static bool Prepare()
    {
        return TargetMethod() != null;
    }

    public static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Gear.BulletWeaponArchetype), nameof(Gear.BulletWeaponArchetype.ShotDelay));
    }

    public static void Postfix(Gear.BulletWeaponArchetype __instance, ref float __result)
    {
        // While the feature gate is off, the game's delay is returned unchanged.
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            __result = RogueGameplayRuntime.ModifyShotDelay(__instance.m_weapon?.Owner, __result);
        }
        catch (Exception ex)
        {
            // If the runtime throws, the assignment never happens and __result keeps the game's
            // delay.
            RogueLogger.Error("Rogue shot-delay patch failed.", ex);
        }
    }
}
