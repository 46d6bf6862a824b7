/*
 * Activating the corruption_flesh_craving card calls SecondWaveCardRuntime.ArmFleshCraving with
 * one fixed value, whatever card or run state is passed in.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class FleshCravingCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_flesh_craving";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmFleshCraving(2.5f);
    }
}
