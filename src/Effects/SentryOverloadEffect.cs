/*
 * Arms sentry overload by registering the effect type and passing damage and fire rate fractions,
 * both defaulting to 0.35, to ToolCardRuntime.ArmSentryOverload.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class SentryOverloadEffect : IRogueEffect {
    public string Type => "SentryOverload";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmSentryOverload(
            EffectParameters.GetFloat(effect, "DamagePercent", 0.35f),
            EffectParameters.GetFloat(effect, "FireRatePercent", 0.35f));
    }
}
