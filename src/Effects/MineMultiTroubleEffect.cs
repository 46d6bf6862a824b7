/*
 * Arms mine multi trouble with a mine cap and spacing from the card, then refreshes the explosive
 * charge mine-card count through the helper.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class MineMultiTroubleEffect : IRogueEffect {
    public string Type => "MineMultiTrouble";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmMineMultiTrouble(
            EffectParameters.GetInt(effect, "MaxMines", 5),
            EffectParameters.GetFloat(effect, "Spacing", 0.5f));
        // Runs after arming; the helper skips it when explosive charge is inactive.
        MineEffectCardCountHelper.RefreshExplosiveChargeMineCardCount(state);
    }
}
