/*
 * Arms mine precision tuning with placement and detection ranges from the card, both defaulting to
 * 30, then refreshes the explosive charge mine-card count.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class MinePrecisionTuningEffect : IRogueEffect {
    public string Type => "MinePrecisionTuning";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmMinePrecisionTuning(
            EffectParameters.GetFloat(effect, "PlacementRange", 30f),
            EffectParameters.GetFloat(effect, "DetectionRange", 30f));
        // The helper does nothing unless explosive charge is active.
        MineEffectCardCountHelper.RefreshExplosiveChargeMineCardCount(state);
    }
}
