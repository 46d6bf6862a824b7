/*
 * Arms mine danger dose with radius and damage fractions from the card, then refreshes the
 * explosive charge mine-card count.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class MineDangerDoseEffect : IRogueEffect {
    public string Type => "MineDangerDose";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmMineDangerDose(
            EffectParameters.GetFloat(effect, "RadiusPercent", 0.30f),
            EffectParameters.GetFloat(effect, "DamagePercent", 0.30f));
        // The helper does nothing here unless explosive charge is already active.
        MineEffectCardCountHelper.RefreshExplosiveChargeMineCardCount(state);
    }
}
