/*
 * Activating the corruption_paranoia_patrols card calls SecondWaveCardRuntime.ArmParanoiaPatrols
 * with one fixed value, whatever card or run state is passed in.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class ParanoiaPatrolsCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_paranoia_patrols";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmParanoiaPatrols(0.2f);
    }
}
