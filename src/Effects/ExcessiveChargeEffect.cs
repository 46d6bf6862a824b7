/*
 * Arms excessive charge by registering the effect type and passing a shot count, damage, radius
 * and a visual radius multiplier from the card to ToolCardRuntime.ArmExcessiveCharge, in that
 * positional order.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class ExcessiveChargeEffect : IRogueEffect {
    public string Type => "ExcessiveCharge";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmExcessiveCharge(
            EffectParameters.GetInt(effect, "ShotsRequired", 10),
            EffectParameters.GetFloat(effect, "Damage", 10f),
            EffectParameters.GetFloat(effect, "Radius", 4f),
            EffectParameters.GetFloat(effect, "VisualRadiusMultiplier", 1f));
    }
}
