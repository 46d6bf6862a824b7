/*
 * Enables hyperplasia reaction by registering the effect type as a local owner. It then sets the
 * active flag and stores three tuning values as static state on the gameplay runtime before
 * logging them.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Hyperplasia Reaction: incoming damage grants a percentage of damage as decaying temporary health.
/// </summary>
public sealed class HyperplasiaReactionEffect : IRogueEffect
{
    public string Type => "HyperplasiaReaction";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.HyperplasiaReactionActive = true;
        RogueGameplayRuntime.HyperplasiaReactionTempHealthRatio = EffectParameters.GetFloat(effect, "TempHealthRatio", 0.5f);
        RogueGameplayRuntime.HyperplasiaReactionMaxTempHealth = EffectParameters.GetFloat(effect, "MaxTempHealth", 100f);
        RogueGameplayRuntime.HyperplasiaReactionDecayPerSecond = EffectParameters.GetFloat(effect, "DecayPerSecond", 1f);
        // The ratio prints as a percentage, the cap with at most one decimal, and the decay with
        // at most two decimals. With the defaults, the log shows 50%, 100 and 1.
        RogueLogger.Info($"[HyperplasiaReaction] Armed. Incoming damage grants {RogueGameplayRuntime.HyperplasiaReactionTempHealthRatio:P0} as temp health, capped at {RogueGameplayRuntime.HyperplasiaReactionMaxTempHealth:0.#}, decaying {RogueGameplayRuntime.HyperplasiaReactionDecayPerSecond:0.##}/s.");
    }
}
