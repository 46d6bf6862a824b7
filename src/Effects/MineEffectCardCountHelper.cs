/*
 * Shared helper for the mine effects: counts the owned MineDeployer enhancement cards in the run
 * state and pushes that count to explosive charge when it is active.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

internal static class MineEffectCardCountHelper {
    public static int CountOwnedMineDeployerCards(RogueState state) {
        // A null state counts as zero cards instead of being dereferenced.
        return state == null
            ? 0
            : RogueRewardCardRules.CountOwnedToolEnhancementCards(state.SelectedCards, "MineDeployer");
    }

    public static void RefreshExplosiveChargeMineCardCount(RogueState state) {
        if (ToolCardRuntime.ExplosiveChargeActive) {
            ToolCardRuntime.RefreshExplosiveChargeMineCardCount(CountOwnedMineDeployerCards(state));
        }
    }
}
