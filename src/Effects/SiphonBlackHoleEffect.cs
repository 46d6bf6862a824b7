/*
 * Registers the effect type as a local owner, then arms the siphon black hole skill for the local
 * player. Its duration, cooldown, range, pull radius and pull speed are read from the effect
 * parameters and default to 8, 30, 20, 20 and 12.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class SiphonBlackHoleEffect : IRogueEffect
{
    public string Type => "SiphonBlackHole";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueSiphonBlackHoleRuntime.ArmForLocalPlayer(new RogueSiphonBlackHoleConfig
        {
            Duration = EffectParameters.GetFloat(effect, "Duration", 8f),
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 30f),
            Range = EffectParameters.GetFloat(effect, "Range", 20f),
            PullRadius = EffectParameters.GetFloat(effect, "PullRadius", 20f),
            PullSpeed = EffectParameters.GetFloat(effect, "PullSpeed", 12f)
        });
    }
}
