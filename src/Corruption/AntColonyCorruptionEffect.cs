/*
 * Activating the corruption_ant_colony card calls SecondWaveCardRuntime.ArmAntColony with four
 * fixed values, the same call whatever card or run state is passed in.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class AntColonyCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_ant_colony";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmAntColony(0.2f, 0.25f, 0.35f, 10.0f);
    }
}
