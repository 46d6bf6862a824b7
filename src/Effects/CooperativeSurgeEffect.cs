/*
 * Registers a local owner for CooperativeSurge and arms it in ThirdWaveCardRuntime with the card's
 * per-kill temporary health, its cap and its decay rate, which default to 1, 25 and 1 per second.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class CooperativeSurgeEffect : IRogueEffect
{
    public string Type => "CooperativeSurge";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        ulong ownerId = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ThirdWaveCardRuntime.ArmCooperativeSurge(
            ownerId,
            EffectParameters.GetFloat(effect, "TempHealthPerKill", 1f),
            EffectParameters.GetFloat(effect, "MaxTempHealth", 25f),
            EffectParameters.GetFloat(effect, "DecayPerSecond", 1f));
    }
}
