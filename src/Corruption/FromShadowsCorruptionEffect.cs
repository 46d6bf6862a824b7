/*
 * Activating the corruption_from_shadows card calls SecondWaveCardRuntime.ArmFromShadows with no
 * arguments, the same call on every apply or reapply.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class FromShadowsCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_from_shadows";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmFromShadows();
    }
}
