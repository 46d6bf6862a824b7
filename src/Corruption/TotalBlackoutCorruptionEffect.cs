/*
 * Activating the corruption_total_blackout card calls SecondWaveCardRuntime.ArmTotalBlackout with
 * no arguments, the same call on every apply or reapply.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class TotalBlackoutCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_total_blackout";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmTotalBlackout();
    }
}
