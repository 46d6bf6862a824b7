/*
 * Arms the ultimate mine deployer with damage and radius values from the card, then refreshes the
 * explosive charge mine-card count.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class UltimateMineDeployerEffect : IRogueEffect {
    public string Type => "UltimateMineDeployer";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmUltimateMineDeployer(
            EffectParameters.GetFloat(effect, "Damage", 0f),
            EffectParameters.GetFloat(effect, "Radius", 5f));
        // Skipped inside the helper unless explosive charge is active.
        MineEffectCardCountHelper.RefreshExplosiveChargeMineCardCount(state);
    }
}
