/*
 * Activating the corruption_isolated card calls SecondWaveCardRuntime.ArmIsolated with two fixed
 * values, whatever card or run state is supplied.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class IsolatedCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_isolated";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmIsolated(25f, 0.5f);
    }
}
