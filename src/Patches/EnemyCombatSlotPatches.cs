/*
 * Skips EAB_MovingEnemeyTentacle.Trigger through a Harmony prefix whenever
 * EnemyCombatSlotRuntime.CanTrigger returns false for that instance.
 */
using HarmonyLib;

namespace QualeTra.Patches
{
    [HarmonyPatch(typeof(EAB_MovingEnemeyTentacle), nameof(EAB_MovingEnemeyTentacle.Trigger))]
    static class EnemyCombatSlotPatches
    {
        [HarmonyPrefix]
        static bool TriggerPrefix(EAB_MovingEnemeyTentacle __instance)
        {
            return Runtime.EnemyCombatSlotRuntime.CanTrigger(__instance);
        }
    }
}
