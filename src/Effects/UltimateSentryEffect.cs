/*
 * Arms the ultimate sentry by registering the effect type and passing one integer extra count from
 * the card, default 1, to ToolCardRuntime.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class UltimateSentryEffect : IRogueEffect {
    public string Type => "UltimateSentry";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmUltimateSentry(EffectParameters.GetInt(effect, "ExtraCount", 1));
    }
}
