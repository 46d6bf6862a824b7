/*
 * Three weapon patches. Postfixes on Weapon's recoil offset getters pass each returned Vector3
 * through VelmeliaHeavyWeaponEffect. A prefix on FPS_RecoilSystem.ApplyRecoil swaps the recoil
 * data block for a modified one. A prefix on the first aim-start method found on
 * BulletWeaponArchetype cancels aiming when the blind-justice runtime says so.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Effects;
using QualeTra.Runtime;
using Player;
using UnityEngine;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueVelmeliaHeavyWeaponRecoilPatch
{
    public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // Only getters that exist are yielded, and all of them share the one postfix, which
        // rewrites a Vector3 result.
        foreach (var methodName in new[] { "GetRecoilPosOffset", "GetRecoilRotOffset", "GetRecoilCameraPosOffset", "GetRecoilCameraRotOffset" })
        {
            var method = AccessTools.Method(typeof(Weapon), methodName);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    public static void Postfix(Weapon __instance, ref Vector3 __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        __result = VelmeliaHeavyWeaponEffect.ModifyRecoilOffset(__instance, __result);
    }
}

[HarmonyPatch(typeof(FPS_RecoilSystem), nameof(FPS_RecoilSystem.ApplyRecoil))]
public static class RogueVelmeliaHeavyWeaponNativeRecoilPatch
{
    /// <summary>
    /// Set after the first failure and never cleared in the code shown, so a single exception turns
    /// off the native recoil rewrite for the rest of the process while the game's own recoil keeps
    /// applying.
    /// </summary>
    private static bool s_disabled;

    [HarmonyPrefix]
    public static void Prefix(ref GameData.RecoilDataBlock recoilData)
    {
        if (s_disabled || recoilData == null || !KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The ref parameter is replaced, so the game applies whatever block ModifyNativeRecoil
            // returns.
            recoilData = VelmeliaHeavyWeaponEffect.ModifyNativeRecoil(recoilData);
        }
        catch (Exception ex)
        {
            s_disabled = true;
            RogueLogger.Error("[VelmeliaHeavyWeapon] Native FPS recoil patch failed; original recoil remains active.", ex);
        }
    }
}

[HarmonyPatch]
public static class RogueBlindJusticeAimBlockPatch
{
    /// <summary>
    /// Candidates are tried in this order, and only the first one that exists is patched.
    /// </summary>
    private static readonly string[] CandidateMethodNames =
    {
        "OnZoomStart",
        "OnZoomStartSynced",
        "StartZoom",
        "StartAim",
        "OnAimStart",
        "EnterAim"
    };

    public static bool Prepare()
    {
        return TargetMethod() != null;
    }

    public static System.Reflection.MethodBase? TargetMethod()
    {
        foreach (var methodName in CandidateMethodNames)
        {
            var method = AccessTools.Method(typeof(Gear.BulletWeaponArchetype), methodName);
            if (method != null)
            {
                return method;
            }
        }

        return null;
    }

    public static bool Prefix(Gear.BulletWeaponArchetype __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            if (RogueBlindJusticeRuntime.ShouldBlockAim(__instance?.m_weapon?.Owner))
            {
                RogueLogger.InfoRateLimited("BlindJusticeAimBlock", "[BlindJustice] Blocked aiming.", 1f);
                // Returning false skips the aim-start method; the log line is rate-limited under
                // its key so repeated blocks don't flood the log.
                return false;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue blind justice aim-block patch failed.", ex);
        }

        // On an exception, or when the runtime does not block, aiming proceeds as normal.
        return true;
    }
}
