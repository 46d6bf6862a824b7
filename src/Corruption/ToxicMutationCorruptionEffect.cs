/*
 * Corruption effect that turns on toxic mutation through static fields on RogueGameplayRuntime. It
 * sets melee and ranged hit infection amounts and a disinfection amount for weakspot kills, and
 * ignores its arguments.
 */
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption
{
    public sealed class ToxicMutationCorruptionEffect : ICorruptionEffect
    {
        public string CorruptionId => "corruption_toxic_mutation";

        public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
        {
            RogueGameplayRuntime.ToxicMutationActive = true;
            // Values are fractions matching the logged percentages: 0.05 is 5% per melee hit, 0.02
            // is 2% per ranged hit, and 0.03 is 3% removed per weakspot kill.
            RogueGameplayRuntime.ToxicMutationMeleeInfectionOnEnemyAttack = 0.05f;
            RogueGameplayRuntime.ToxicMutationRangedInfectionOnEnemyAttack = 0.02f;
            RogueGameplayRuntime.ToxicMutationWeakspotKillDisinfection = 0.03f;
            RogueLogger.Info("[ToxicMutation] Activated. Enemy melee hits add 5% infection; ranged hits add 2% infection; weakspot kills remove 3% infection.");
        }
    }
}
