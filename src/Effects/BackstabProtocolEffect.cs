/*
 * Arms a backstab damage bonus: Apply registers this effect type as a local card-effect owner,
 * turns on the shared flag and copies the back and front damage fractions from the card into
 * runtime fields.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class BackstabProtocolEffect : IRogueEffect {
    public string Type => "BackstabProtocol";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.BackstabProtocolActive = true;
        // These are fractions, not percents: the 0.50 default prints through P0 in the log as
        // +50%.
        RogueGameplayRuntime.BackstabProtocolBackDamagePercent = EffectParameters.GetFloat(effect, "BackDamagePercent", 0.50f);
        RogueGameplayRuntime.BackstabProtocolFrontDamagePercent = EffectParameters.GetFloat(effect, "FrontDamagePercent", 0f);
        RogueLogger.Info($"[BackstabProtocol] Armed. Back damage +{RogueGameplayRuntime.BackstabProtocolBackDamagePercent:P0}; no frontal damage penalty.");
    }
}
