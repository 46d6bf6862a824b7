/*
 * Corruption effect that, on activation, turns on enemy regeneration by setting static flags on
 * RogueGameplayRuntime, with a heal rate of 5 per second. It ignores all of its arguments, and a
 * repeated activation just rewrites the same values.
 */
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption
{
    public sealed class BrattyRegenerationCorruptionEffect : ICorruptionEffect
    {
        public string CorruptionId => "corruption_bratty_regeneration";

        public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
        {
            RogueGameplayRuntime.BrattyRegenerationActive = true;
            RogueGameplayRuntime.BrattyRegenerationHealPerSecond = 5f;
            RogueLogger.Info("[BrattyRegeneration] Activated. Combat-state enemies regenerate 5 health per second and enemy limb health is multiplied by 5.");
        }
    }
}
