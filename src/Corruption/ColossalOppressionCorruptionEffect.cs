/*
 * Activating the corruption_colossal_oppression card calls
 * ThirdWaveCardRuntime.ArmColossalOppression with three fixed values, the same call on every apply
 * or reapply.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class ColossalOppressionCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_colossal_oppression";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        ThirdWaveCardRuntime.ArmColossalOppression(30f, 0.1f, 100f);
    }
}
