/*
 * After the game updates its watermark, RogueWatermarkOverride.Apply runs on it; the ordering
 * attributes put this postfix after the listed Harmony ID's patches and at last priority.
 */
using HarmonyLib;
using QualeTra.Runtime;

namespace QualeTra.Patches.UI
{
    [HarmonyPatch(typeof(PUI_Watermark), nameof(PUI_Watermark.UpdateWatermark))]
    [HarmonyAfter("com.dak.MTFO")]
    [HarmonyPriority(Priority.Last)]
    internal static class Patch_PUI_Watermark_UpdateWatermark
    {
        private static void Postfix(PUI_Watermark __instance)
        {
            RogueWatermarkOverride.Apply(__instance);
        }
    }
}
