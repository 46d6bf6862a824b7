/*
 * Registers a local DeepRooted owner and arms ThirdWaveCardRuntime with the stationary and
 * per-stack timings, the damage bonus and reduction per stack, the stack cap and the movement
 * tolerance. These default to 3, 1, 0.05, 0.025, 5 and 0.08. This MaxStacks comes from the effect
 * parameters, not from the card's MaxStacks field.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DeepRootedEffect : IRogueEffect
{
    public string Type => "DeepRooted";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        ulong ownerId = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ThirdWaveCardRuntime.ArmDeepRooted(
            ownerId,
            EffectParameters.GetFloat(effect, "StationarySeconds", 3f),
            EffectParameters.GetFloat(effect, "SecondsPerStack", 1f),
            EffectParameters.GetFloat(effect, "DamagePercentPerStack", 0.05f),
            EffectParameters.GetFloat(effect, "DamageReductionPerStack", 0.025f),
            EffectParameters.GetInt(effect, "MaxStacks", 5),
            EffectParameters.GetFloat(effect, "MovementTolerance", 0.08f));
    }
}
