/*
 * Prefix on GlueGun.FireBurtShots that lets the tool-card runtime change a foam burst's shot count
 * and shot delay before the game fires it. Prepare logs a warning and turns the patch off when the
 * (int, float, float, bool) overload cannot be found.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches;

// C-Foam ultimate changes shot cardinality and cadence at GlueGun.FireBurtShots.
[HarmonyPatch]
public static class RogueGlueGunBurstPatch
{
    public static bool Prepare()
    {
        if (TargetMethod() == null)
        {
            RogueLogger.Warning("Could not find GlueGun.FireBurtShots. Ultimate C-Foam burst-speed/cardinality patch will be unavailable.");
            return false;
        }

        return true;
    }

    public static System.Reflection.MethodBase? TargetMethod()
    {
        return AccessTools.Method(
            typeof(GlueGun),
            nameof(GlueGun.FireBurtShots),
            new[] { typeof(int), typeof(float), typeof(float), typeof(bool) });
    }

    public static void Prefix(GlueGun __instance, ref int shotCount, ref float shotDelay)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Both values are passed by ref, so whatever the runtime writes is what the game
            // fires; if it throws partway through, any values it already wrote are kept.
            ToolCardRuntime.ModifyGlueGunBurst(__instance, ref shotCount, ref shotDelay);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue ultimate foam burst patch failed.", ex);
        }
    }
}
