using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

/// <summary>
/// Arms the Punishment active skill: strikes a nearby enemy, chains the lightning between nearby
/// enemies, and staggers each one it strikes.
/// </summary>
public sealed class PunishmentEffect : IRogueEffect
{
    public string Type => "Punishment";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // SearchRadius picks the first target, while the smaller JumpRadius limits each chain hop.
        // A MaxJumps of 10 bounds the chain, and the 9999 stagger default is passed per struck
        // enemy.
        RogueElementalActiveSkillRuntime.ArmPunishmentForLocalPlayer(new RoguePunishmentConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 10f),
            SearchRadius = EffectParameters.GetFloat(effect, "SearchRadius", 60f),
            JumpRadius = EffectParameters.GetFloat(effect, "JumpRadius", 18f),
            MaxJumps = EffectParameters.GetInt(effect, "MaxJumps", 10),
            Damage = EffectParameters.GetFloat(effect, "Damage", 15f),
            StaggerDamage = EffectParameters.GetFloat(effect, "StaggerDamage", 9999f),
            ChainSpeed = EffectParameters.GetFloat(effect, "ChainSpeed", 10f),
            ArcLifetime = EffectParameters.GetFloat(effect, "ArcLifetime", 0.28f)
        });
    }
}
