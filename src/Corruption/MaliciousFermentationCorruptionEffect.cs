/*
 * Activating the corruption_malicious_fermentation card calls
 * SecondWaveCardRuntime.ArmMaliciousFermentation with four fixed values; the same call repeats on
 * each apply or reapply.
 */
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption;

public sealed class MaliciousFermentationCorruptionEffect : ICorruptionEffect
{
    public string CorruptionId => "corruption_malicious_fermentation";

    public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
    {
        SecondWaveCardRuntime.ArmMaliciousFermentation(0.25f, 3.0f, 0.05f, 10.0f);
    }
}
