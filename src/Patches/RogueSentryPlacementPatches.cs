/*
 * Harmony hooks let the tool-card runtime veto native sentry placement while the feature gate is
 * on, once in the placement check and again in the ground-placement call, so a blocked sentry
 * neither passes the check nor gets placed.
 */
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Patches
{
    [HarmonyPatch]
    public static class RogueSentryPlacementPatches
    {
        [HarmonyPatch(typeof(SentryGunFirstPerson), nameof(SentryGunFirstPerson.CheckCanPlace))]
        [HarmonyPostfix]
        public static void SentryGunFirstPerson_CheckCanPlace_Postfix(SentryGunFirstPerson __instance, ref bool __result)
        {
            // Returning early when the native check already failed means the runtime is consulted
            // only to turn true into false, so the patch never allows a placement the game
            // refused.
            if (!KrpFeatureGate.IsEnabled || !__result)
            {
                return;
            }

            try
            {
                if (ToolCardRuntime.ShouldBlockNativeSentryPlacement(__instance))
                {
                    __result = false;
                }
            }
            catch (System.Exception exception)
            {
                RogueLogger.Error("Rogue sentry placement check patch failed.", exception);
            }
        }

        [HarmonyPatch(typeof(SentryGunFirstPerson), nameof(SentryGunFirstPerson.PlaceOnGround))]
        [HarmonyPrefix]
        public static bool SentryGunFirstPerson_PlaceOnGround_Prefix(SentryGunFirstPerson __instance)
        {
            if (!KrpFeatureGate.IsEnabled)
            {
                return true;
            }

            try
            {
                return !ToolCardRuntime.ShouldBlockNativeSentryPlacement(__instance);
            }
            catch (System.Exception exception)
            {
                RogueLogger.Error("Rogue sentry placement patch failed.", exception);
                // Returning true on an exception lets the original placement run as if unpatched.
                return true;
            }
        }
    }
}
