/*
 * Activating the corruption_rotten_infrastructure card calls
 * SecondWaveCardRuntime.ArmRottenInfrastructure with one fixed value; the same call repeats on
 * each apply or reapply.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class RottenInfrastructureCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_rotten_infrastructure";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmRottenInfrastructure(0.25f);
    }
}
