/*
 * Arms the FoamCharge rule for the local player, storing the fraction of dealt damage turned into
 * enemy glue volume. Negative values are raised to 0, so -1 stores 0 and 0.5 stays 0.5.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Effects;

public sealed class FoamChargeEffect : IRogueEffect {
    public string Type => "FoamCharge";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        var playerId = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.FoamChargeActive = true;
        RogueGameplayRuntime.FoamChargeVolumePerDamage = Mathf.Max(0f, EffectParameters.GetFloat(effect, "FoamVolumePerDamage", 0.5f));
        RogueLogger.Info($"[FoamCharge] Armed for player {playerId}. Damage injects {RogueGameplayRuntime.FoamChargeVolumePerDamage:P0} of dealt damage as enemy glue volume.");
    }
}
