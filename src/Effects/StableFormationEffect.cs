/*
 * Arms the StableFormation rule, storing a damage reduction fraction per extra player and a
 * general damage bonus fraction, both defaulting to 0.05. Unlike most rules here, it registers no
 * local effect owner.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Effects;

public sealed class StableFormationEffect : IRogueEffect {
    public string Type => "StableFormation";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.StableFormationActive = true;
        RogueGameplayRuntime.StableFormationDamageReductionPerExtraPlayer = EffectParameters.GetFloat(effect, "DamageReductionPerExtraPlayer", 0.05f);
        RogueGameplayRuntime.StableFormationDamageBonusPercent = EffectParameters.GetFloat(effect, "DamageBonusPercent", 0.05f);
        RogueLogger.Info($"[StableFormation] Armed. Damage reduction per extra scan player={RogueGameplayRuntime.StableFormationDamageReductionPerExtraPlayer:P0}, all damage +{RogueGameplayRuntime.StableFormationDamageBonusPercent:P0}.");
    }
}
