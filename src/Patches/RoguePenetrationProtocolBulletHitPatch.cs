/*
 * Prefix and postfix around BulletWeapon.BulletHit that bracket each hit with Velmelia enter and
 * exit calls and let the penetration-protocol runtime take over the game's hit handling. The value
 * returned by EnterBulletHit is carried in __state and handed back to ExitBulletHit.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RoguePenetrationProtocolBulletHitPatch
{
    public static bool Prepare()
    {
        return TargetMethod() != null;
    }

    public static System.Reflection.MethodBase? TargetMethod()
    {
        return AccessTools.Method(
            typeof(Gear.BulletWeapon),
            nameof(Gear.BulletWeapon.BulletHit),
            new[] { typeof(global::Weapon.WeaponHitData), typeof(bool), typeof(float), typeof(uint), typeof(bool) });
    }

    public static bool Prefix(global::Weapon.WeaponHitData weaponRayData, bool doDamage, uint damageSearchID, ref bool __result, out uint __state)
    {
        // Called before the try block, so the value exists even if the penetration handler throws;
        // Harmony runs the postfix even when the hit is skipped, which pairs it with an exit.
        __state = VelmeliaHeavyWeaponRuntime.EnterBulletHit(weaponRayData);
        try
        {
            // If the handler claims the hit, __result carries its verdict and the game's BulletHit
            // is skipped.
            if (RogueGameplayRuntime.TryHandlePenetrationProtocolBulletHit(weaponRayData, doDamage, damageSearchID, ref __result))
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue penetration protocol bullet-hit patch failed.", ex);
        }

        return true;
    }

    public static void Postfix(uint __state)
    {
        VelmeliaHeavyWeaponRuntime.ExitBulletHit(__state);
    }
}
