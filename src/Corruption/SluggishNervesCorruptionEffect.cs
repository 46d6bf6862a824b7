/*
 * Corruption effect that enables the sluggish-nerves flag on RogueGameplayRuntime and sets its
 * stagger damage multiplier to 0.5. Its arguments are unused.
 */
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption
{
    public sealed class SluggishNervesCorruptionEffect : ICorruptionEffect
    {
        public string CorruptionId => "corruption_sluggish_nerves";

        public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
        {
            RogueGameplayRuntime.SluggishNervesActive = true;
            // Per its log message, 0.5 halves the player's stagger damage against enemies.
            RogueGameplayRuntime.SluggishNervesStaggerDamageMultiplier = 0.5f;
            RogueLogger.Info("[SluggishNerves] Activated. Player stagger damage against enemies is halved.");
        }
    }
}
