/*
 * Activating the corruption_sediment_carapace card calls SecondWaveCardRuntime.ArmSedimentCarapace
 * with one fixed value, whatever card or run state is passed in.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class SedimentCarapaceCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_sediment_carapace";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmSedimentCarapace(0.75f);
    }
}
