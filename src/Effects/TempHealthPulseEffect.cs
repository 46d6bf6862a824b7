/*
 * Reads the temp health pulse tuning from the card effect and arms the temp health pulse runtime
 * for the local player with the resulting config.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class TempHealthPulseEffect : IRogueEffect
{
    public string Type => "TempHealthPulse";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // Amount, decay and duration each accept a specific key with a shorter shared key as the
        // fallback. CooldownReductionOnKill falls back to KillCooldownReductionSeconds and then to
        // 0. With no keys set, TempHealthDuration is -1, StaggerDamage is 9999, and IncludeSelf
        // and OnlyActiveEnemies are both true.
        RogueTempHealthPulseRuntime.ArmForLocalPlayer(new RogueTempHealthPulseConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 20f),
            Radius = EffectParameters.GetFloat(effect, "Radius", 30f),
            TempHealthAmount = EffectParameters.GetFloat(effect, "TempHealthAmount", EffectParameters.GetFloat(effect, "Amount", 25f)),
            MaxTempHealth = EffectParameters.GetFloat(effect, "MaxTempHealth", 25f),
            TempHealthDecayPerSecond = EffectParameters.GetFloat(effect, "TempHealthDecayPerSecond", EffectParameters.GetFloat(effect, "DecayPerSecond", 1f)),
            TempHealthDuration = EffectParameters.GetFloat(effect, "TempHealthDuration", EffectParameters.GetFloat(effect, "Duration", -1f)),
            StaggerDamage = EffectParameters.GetFloat(effect, "StaggerDamage", 9999f),
            IncludeSelf = EffectParameters.GetBool(effect, "IncludeSelf", true),
            OnlyActiveEnemies = EffectParameters.GetBool(effect, "OnlyActiveEnemies", true),
            CooldownReductionOnKill = EffectParameters.GetFloat(effect, "CooldownReductionOnKill",
                EffectParameters.GetFloat(effect, "KillCooldownReductionSeconds", 0f))
        });
    }
}
