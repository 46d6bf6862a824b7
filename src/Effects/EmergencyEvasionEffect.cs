/*
 * Enables emergency evasion by writing its tuning values into static fields on the gameplay
 * runtime. Apply first registers the effect type as a local card effect owner. It then sets the
 * active flag, copies each parameter with its default, and logs a summary.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Emergency Evasion: after 50% max health damage in a 3s window, heal 25% max health and gain +50% movement for 5s.
/// </summary>
public sealed class EmergencyEvasionEffect : IRogueEffect
{
    public string Type => "EmergencyEvasion";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.EmergencyEvasionActive = true;
        RogueGameplayRuntime.EmergencyEvasionWindowSeconds = EffectParameters.GetFloat(effect, "WindowSeconds", 3f);
        RogueGameplayRuntime.EmergencyEvasionDamageThresholdPercent = EffectParameters.GetFloat(effect, "DamageThresholdPercent", 0.5f);
        RogueGameplayRuntime.EmergencyEvasionHealPercent = EffectParameters.GetFloat(effect, "HealPercent", 0.25f);
        RogueGameplayRuntime.EmergencyEvasionMovePercent = EffectParameters.GetFloat(effect, "MovePercent", 0.5f);
        RogueGameplayRuntime.EmergencyEvasionMoveSeconds = EffectParameters.GetFloat(effect, "MoveSeconds", 5f);
        // The cooldown defaults to the window length assigned above, so this line must stay after
        // the window is set. With no overrides, both are 3 seconds.
        RogueGameplayRuntime.EmergencyEvasionCooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", RogueGameplayRuntime.EmergencyEvasionWindowSeconds);
        // The P0 format renders the 0.5 threshold as a whole-number percentage, and the window and
        // cooldown print with at most one decimal.
        RogueLogger.Info($"[EmergencyEvasion] Armed. {RogueGameplayRuntime.EmergencyEvasionWindowSeconds:0.#}s burst damage threshold {RogueGameplayRuntime.EmergencyEvasionDamageThresholdPercent:P0}, heal {RogueGameplayRuntime.EmergencyEvasionHealPercent:P0}, move +{RogueGameplayRuntime.EmergencyEvasionMovePercent:P0}, cooldown {RogueGameplayRuntime.EmergencyEvasionCooldownSeconds:0.#}s.");
    }
}
