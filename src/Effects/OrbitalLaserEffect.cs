/*
 * Builds an orbital laser config from the card effect and passes it to the elemental active skill
 * runtime's orbital laser arming method for the local player.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

/// <summary>
/// Arms the Orbital Laser active skill: toggles a beam that seeks a nearby enemy, retargets periodically
/// and ticks damage every interval.
/// </summary>
public sealed class OrbitalLaserEffect : IRogueEffect
{
    public string Type => "OrbitalLaser";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // BeamRadius checks its own key first, then the generic Radius key, and finally falls back
        // to 1.1. Both lookups run on every call because the fallback is an ordinary argument.
        // Every other field reads a single key with its own default.
        RogueElementalActiveSkillRuntime.ArmOrbitalLaserForLocalPlayer(new RogueOrbitalLaserConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 10f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 20f),
            SearchRadius = EffectParameters.GetFloat(effect, "SearchRadius", 80f),
            BeamRadius = EffectParameters.GetFloat(effect, "BeamRadius", EffectParameters.GetFloat(effect, "Radius", 1.1f)),
            DamagePerSecond = EffectParameters.GetFloat(effect, "DamagePerSecond", 20f),
            TickInterval = EffectParameters.GetFloat(effect, "TickInterval", 1f),
            RetargetInterval = EffectParameters.GetFloat(effect, "RetargetInterval", 0.25f),
            MoveSpeed = EffectParameters.GetFloat(effect, "MoveSpeed", 5f)
        });
    }
}
