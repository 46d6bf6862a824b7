/*
 * Activating the corruption_toxic_projection card calls SecondWaveCardRuntime.ArmToxicProjection
 * with three fixed values, whatever card or run state is passed in.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class ToxicProjectionCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_toxic_projection";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmToxicProjection(0.5f, 5f, 0.05f);
    }
}
