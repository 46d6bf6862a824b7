/*
 * Registers a local owner and arms ThirdWaveCardRuntime with the slow added per second and its
 * cap, the revive exposure time, the scan interval, and the fallback range and angle. These are
 * read from the effect parameters and default to 0.05, 0.50, 10, 0.10, 40 and 35.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class EyeOfTheSeraphEffect : IRogueEffect
{
    public string Type => "EyeOfTheSeraph";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        ulong ownerId = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ThirdWaveCardRuntime.ArmEyeOfTheSeraph(
            ownerId,
            EffectParameters.GetFloat(effect, "SlowPercentPerSecond", 0.05f),
            EffectParameters.GetFloat(effect, "MaxSlowPercent", 0.50f),
            EffectParameters.GetFloat(effect, "ReviveExposureSeconds", 10f),
            EffectParameters.GetFloat(effect, "ScanInterval", 0.10f),
            EffectParameters.GetFloat(effect, "FallbackRange", 40f),
            EffectParameters.GetFloat(effect, "FallbackAngle", 35f));
    }
}
