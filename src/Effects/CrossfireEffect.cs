/*
 * Arms the crossfire bonus by setting the shared flag and storing a focus window, a cooldown and a
 * max-health damage fraction read from the card, then logging them.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class CrossfireEffect : IRogueEffect {
    public string Type => "Crossfire";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.CrossfireActive = true;
        RogueGameplayRuntime.CrossfireWindowSeconds = EffectParameters.GetFloat(effect, "WindowSeconds", 3f);
        RogueGameplayRuntime.CrossfireCooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", 3f);
        // A fraction of max health: the 0.10 default logs via P0 as +10%.
        RogueGameplayRuntime.CrossfireMaxHealthDamagePercent = EffectParameters.GetFloat(effect, "MaxHealthDamagePercent", 0.10f);
        RogueLogger.Info($"[Crossfire] Armed. Two-player focus fire deals +{RogueGameplayRuntime.CrossfireMaxHealthDamagePercent:P0} max health, cooldown {RogueGameplayRuntime.CrossfireCooldownSeconds:0.#}s per target.");
    }
}
