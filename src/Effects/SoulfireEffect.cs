using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

/// <summary>
/// Arms the Soulfire cone active skill: toggles an aim-direction cone of fire that damages
/// enemies inside it, ticking damage every interval.
/// </summary>
public sealed class SoulfireEffect : IRogueEffect
{
    public string Type => "Soulfire";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // AngleDegrees falls back to the "Angle" alias, and the degree-named key wins when both
        // are set.
        RogueElementalActiveSkillRuntime.ArmSoulfireForLocalPlayer(new RogueSoulfireConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 10f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 10f),
            Radius = EffectParameters.GetFloat(effect, "Radius", 15f),
            AngleDegrees = EffectParameters.GetFloat(effect, "AngleDegrees", EffectParameters.GetFloat(effect, "Angle", 60f)),
            DamagePerSecond = EffectParameters.GetFloat(effect, "DamagePerSecond", 10f),
            TickInterval = EffectParameters.GetFloat(effect, "TickInterval", 1f),
            VisualItemId = (uint)EffectParameters.GetInt(effect, "VisualItemId", 113),
            VisualSpacing = EffectParameters.GetFloat(effect, "VisualSpacing", 3f)
        });
    }
}
