/*
 * Arms data backflow: Apply registers the effect type, raises the shared flag and stores two
 * chance/amount pairs read from the card, one for tools and one for ammo, and the log prints each
 * pair as chance/rel.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DataBackflowEffect : IRogueEffect {
    public string Type => "DataBackflow";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.DataBackflowActive = true;
        RogueGameplayRuntime.DataBackflowToolChance = EffectParameters.GetFloat(effect, "ToolChance", 0.05f);
        RogueGameplayRuntime.DataBackflowToolRel = EffectParameters.GetFloat(effect, "ToolRel", 0.05f);
        RogueGameplayRuntime.DataBackflowAmmoChance = EffectParameters.GetFloat(effect, "AmmoChance", 0.05f);
        RogueGameplayRuntime.DataBackflowAmmoRel = EffectParameters.GetFloat(effect, "AmmoRel", 0.05f);
        // All four values are fractions; with the 0.05 defaults each pair logs through P0 as
        // 5%/5%.
        RogueLogger.Info($"[DataBackflow] Armed. Tagged kills roll tool {RogueGameplayRuntime.DataBackflowToolChance:P0}/{RogueGameplayRuntime.DataBackflowToolRel:P0}, ammo {RogueGameplayRuntime.DataBackflowAmmoChance:P0}/{RogueGameplayRuntime.DataBackflowAmmoRel:P0}.");
    }
}
