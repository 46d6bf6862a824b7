/*
 * Skips EnemyBehaviour.UpdateState through a Harmony prefix whenever
 * EnemyDecisionLodRuntime.ShouldRunBehaviour returns false for that enemy behaviour.
 */
using HarmonyLib;
using Enemies;
namespace QualeTra.Patches
{
    [HarmonyPatch(typeof(EnemyBehaviour), nameof(EnemyBehaviour.UpdateState))]
    static class EnemyDecisionLodPatches
    {
        [HarmonyPrefix]
        static bool UpdateStatePrefix(EnemyBehaviour __instance)
        {
            return Runtime.EnemyDecisionLodRuntime.ShouldRunBehaviour(__instance);
        }
    }
}
