/*
 * Activating the corruption_hatred card calls ThirdWaveCardRuntime.ArmHatred with four fixed
 * values, whatever card or run state is supplied.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class HatredCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_hatred";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        ThirdWaveCardRuntime.ArmHatred(15f, 0.25f, 5f, 100f);
    }
}
