/*
 * Builds a decoy protocol config from the card effect's parameters and arms the decoy runtime for
 * the local player. Several settings read a specific key first and fall back to a shorter shared
 * key. TempHealthAmount falls back to "Amount", and the decay rate falls back to "DecayPerSecond".
 * TempHealthDuration and ActiveDuration both fall back to the same "Duration" key.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class DecoyProtocolEffect : IRogueEffect
{
    public string Type => "DecoyProtocol";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // A single Duration parameter therefore sets both the temp-health lifetime and the active
        // time, each defaulting to 15 seconds. The decay rate defaults to 0 when neither decay key
        // is present.
        RogueDecoyProtocolRuntime.ArmForLocalPlayer(new RogueDecoyProtocolConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 40f),
            TempHealthAmount = EffectParameters.GetFloat(effect, "TempHealthAmount", EffectParameters.GetFloat(effect, "Amount", 50f)),
            MaxTempHealth = EffectParameters.GetFloat(effect, "MaxTempHealth", 50f),
            TempHealthDecayPerSecond = EffectParameters.GetFloat(effect, "TempHealthDecayPerSecond", EffectParameters.GetFloat(effect, "DecayPerSecond", 0f)),
            TempHealthDuration = EffectParameters.GetFloat(effect, "TempHealthDuration", EffectParameters.GetFloat(effect, "Duration", 15f)),
            Radius = EffectParameters.GetFloat(effect, "Radius", 1000f),
            ActiveDuration = EffectParameters.GetFloat(effect, "ActiveDuration", EffectParameters.GetFloat(effect, "Duration", 15f)),
            MaintainInterval = EffectParameters.GetFloat(effect, "MaintainInterval", 0.25f),
            EnemySpeedPercent = EffectParameters.GetFloat(effect, "EnemySpeedPercent", 0.5f),
            DeathExplosionRadius = EffectParameters.GetFloat(effect, "DeathExplosionRadius", 15f),
            DeathExplosionDamage = EffectParameters.GetFloat(effect, "DeathExplosionDamage", 50f),
            OnlyActiveEnemies = EffectParameters.GetBool(effect, "OnlyActiveEnemies", true)
        });
    }
}
