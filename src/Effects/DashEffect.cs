using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.Dash;

namespace QualeTra.Effects;

/// <summary>
/// Arms the Dash runtime for the local player. Exposes the full dash config (cooldown,
/// duration, speed, DR — during and after dash, kill-based cooldown reduction, direction mode) as card
/// effect parameters so Dash-granting cards can tune it via the effect's Parameters map.
/// </summary>
public sealed class DashEffect : IRogueEffect
{
    public string Type => "Dash";

    /// <summary>
    /// Every field has a default, so an effect with an empty parameter map still arms a full dash.
    /// </summary>
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // CooldownReductionOnKill takes the newer key first and falls back to the older
        // "KillCooldownReductionSeconds" key. The fallback is always evaluated, so when both keys
        // are present, the newer one wins. By default no kill reduction and no lingering damage
        // reduction apply.
        var config = new RogueDashConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 10f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 0.44f),
            SpeedMultiplier = EffectParameters.GetFloat(effect, "SpeedMultiplier", 4.5f),
            DamageReductionDuringDash = EffectParameters.GetFloat(effect, "DamageReductionDuringDash", 0.5f),
            AfterDamageReductionSeconds = EffectParameters.GetFloat(effect, "AfterDamageReductionSeconds", 0f),
            CooldownReductionOnKill = EffectParameters.GetFloat(effect, "CooldownReductionOnKill",
                EffectParameters.GetFloat(effect, "KillCooldownReductionSeconds", 0f)),
            DirectionMode = EffectParameters.GetEnum(effect, "DirectionMode", RogueDashDirectionMode.InputOrForward),
            ConsumeStamina = EffectParameters.GetBool(effect, "ConsumeStamina", false),
            DisableShootingDuringDash = EffectParameters.GetBool(effect, "DisableShootingDuringDash", true),
            DisableInteractionDuringDash = EffectParameters.GetBool(effect, "DisableInteractionDuringDash", true)
        };

        RogueDashRuntime.ArmForLocalPlayer(config);
    }
}
