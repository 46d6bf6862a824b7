/*
 * Forwards the game's local player status HUD events to TempHealthHud: status start, health
 * visibility, player layer visibility, health updates, health bar changes and colour fade steps.
 * Each handler is a postfix, so TempHealthHud sees the game's state after the original call has
 * finished. Priority.Last on most handlers runs them after other postfixes on the same methods.
 * TempHealthHud does all the work; these methods only pass along the status instance and the
 * argument given to the original call.
 */
using GameData;
using QualeTra.UI;
using HarmonyLib;
using UnityEngine;

namespace QualeTra.Patches.UI
{
    [HarmonyPatch]
    public static class Patch_PUI_LocalPlayerStatus_TempHealth
    {
        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void StartPostfix(PUI_LocalPlayerStatus __instance)
        {
            TempHealthHud.OnNativeStatusStarted(__instance);
        }

        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "SetHealthVisible")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SetHealthVisiblePostfix(
            PUI_LocalPlayerStatus __instance,
            bool vis)
        {
            TempHealthHud.OnNativeHealthVisibilityChanged(__instance, vis);
        }

        [HarmonyPatch(typeof(PlayerGuiLayer), "SetVisible")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SetPlayerLayerVisiblePostfix(
            PlayerGuiLayer __instance,
            bool visible)
        {
            // Passes the layer's player status object, not the layer, so TempHealthHud gets the
            // same kind of object from every event.
            TempHealthHud.OnNativeLayerVisibilityChanged(
                __instance.m_playerStatus,
                visible);
        }

        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "UpdateHealth")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void UpdateHealthPostfix(PUI_LocalPlayerStatus __instance)
        {
            TempHealthHud.OnNativeHealthUpdated(__instance);
        }

        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "SetHealthbar")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SetHealthbarPostfix(
            PUI_LocalPlayerStatus __instance,
            SpriteRenderer bar)
        {
            TempHealthHud.OnNativeBarChanged(__instance, bar);
        }

        /// <summary>
        /// Patching MoveNext runs the handler each time the fade iterator advances, so colour
        /// changes are reported at each step of the fade, not only when it starts.
        /// </summary>
        [HarmonyPatch(
            typeof(PUI_LocalPlayerStatus._FadesBarColors_d__111),
            "MoveNext")]
        [HarmonyPostfix]
        private static void FadeBarsPostfix(
            PUI_LocalPlayerStatus._FadesBarColors_d__111 __instance)
        {
            // Passes the status object the fade iterator works on.
            TempHealthHud.OnNativeColorsChanged(__instance.__4__this);
        }

        [HarmonyPatch(
            typeof(PUI_LocalPlayerStatus._FadeWarningColors_d__110),
            "MoveNext")]
        [HarmonyPostfix]
        private static void FadeWarningPostfix(
            PUI_LocalPlayerStatus._FadeWarningColors_d__110 __instance)
        {
            TempHealthHud.OnNativeColorsChanged(__instance.__4__this);
        }
    }
}
