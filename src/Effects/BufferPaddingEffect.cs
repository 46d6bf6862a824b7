/*
 * Arms the buffer padding reaction: Apply registers the effect type, sets the flag and stores a
 * radius, a cooldown and a stagger damage value from the card's parameters in shared runtime
 * fields, then logs them.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class BufferPaddingEffect : IRogueEffect {
    public string Type => "BufferPadding";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.BufferPaddingActive = true;
        RogueGameplayRuntime.BufferPaddingRadius = EffectParameters.GetFloat(effect, "Radius", 20f);
        RogueGameplayRuntime.BufferPaddingCooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", 3f);
        RogueGameplayRuntime.BufferPaddingStaggerDamage = EffectParameters.GetFloat(effect, "StaggerDamage", 9999f);
        // Radius and cooldown print with 0.#, so a 20 radius logs as 20m and a 2.25 cooldown as
        // 2.3s.
        RogueLogger.Info($"[BufferPadding] Armed. Incoming melee staggers enemies within {RogueGameplayRuntime.BufferPaddingRadius:0.#}m every {RogueGameplayRuntime.BufferPaddingCooldownSeconds:0.#}s.");
    }
}
