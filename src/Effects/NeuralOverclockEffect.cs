/*
 * Arms neural overclock by registering the effect type, setting the flag and storing response
 * speed and healing limit fractions, then applies the health regen limit and logs both values.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class NeuralOverclockEffect : IRogueEffect {
    public string Type => "NeuralOverclock";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.NeuralOverclockActive = true;
        RogueGameplayRuntime.NeuralOverclockResponseSpeedPercent = EffectParameters.GetFloat(effect, "ResponseSpeedPercent", 1.00f);
        RogueGameplayRuntime.NeuralOverclockHealingLimitPercent = EffectParameters.GetFloat(effect, "HealingLimitPercent", 1.00f);
        // Called after both fields are assigned, so anything it reads from them sees this card's
        // values.
        RogueGameplayRuntime.ApplyNeuralOverclockHealthRegenLimit();
        RogueLogger.Info($"[NeuralOverclock] Armed. Terminal response speed +{RogueGameplayRuntime.NeuralOverclockResponseSpeedPercent:P0}; healing limit +{RogueGameplayRuntime.NeuralOverclockHealingLimitPercent:P0}.");
    }
}
