/*
 * Arms explosive charge with the number of owned MineDeployer enhancement cards, a per-card chance
 * and a radius read from the card.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class ExplosiveChargeEffect : IRogueEffect {
    public string Type => "ExplosiveCharge";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        // The count comes from the run state and is 0 when state is null; the mine effects refresh
        // it through the helper when they arm while this is active.
        ToolCardRuntime.ArmExplosiveCharge(
            MineEffectCardCountHelper.CountOwnedMineDeployerCards(state),
            EffectParameters.GetFloat(effect, "ChancePerMineCard", 0.05f),
            EffectParameters.GetFloat(effect, "Radius", 3f));
    }
}
