/*
 * Arms foam readiness by registering the effect type and passing a single capacity fraction from
 * the card, default 1, to ToolCardRuntime.ArmFoamReadiness.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class FoamReadinessEffect : IRogueEffect {
    public string Type => "FoamReadiness";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmFoamReadiness(
            EffectParameters.GetFloat(effect, "CapacityPercent", 1f));
    }
}
