/*
 * Registers the effect type as a local owner, then arms the dimensional anchor skill for the local
 * player with the anchor duration and cooldown, which default to 30 and 60. No owner id is passed
 * to the skill config.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class DimensionalAnchorEffect : IRogueEffect
{
    public string Type => "DimensionalAnchor";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueDimensionalAnchorRuntime.ArmForLocalPlayer(new RogueDimensionalAnchorConfig
        {
            AnchorDuration = EffectParameters.GetFloat(effect, "AnchorDuration", 30f),
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 60f),
        });
    }
}
