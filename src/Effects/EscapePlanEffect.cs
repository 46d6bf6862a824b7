/*
 * Packs the escape plan tuning from the card effect's parameters into a config and hands it to the
 * escape plan runtime, which arms it for the local player. Each setting is read by key, with a
 * default used when the key is absent.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class EscapePlanEffect : IRogueEffect
{
    public string Type => "EscapePlan";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // FoamPelletsPerBurst is read as an integer, while every other value is a float. The -1
        // default for FoamExpandVolume is passed on unchanged.
        RogueEscapePlanRuntime.ArmForLocalPlayer(new RogueEscapePlanConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 45f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 5f),
            MoveSpeedPercent = EffectParameters.GetFloat(effect, "MoveSpeedPercent", 0.3f),
            FoamPelletsPerBurst = EffectParameters.GetInt(effect, "FoamPelletsPerBurst", 4),
            BurstsPerSecond = EffectParameters.GetFloat(effect, "BurstsPerSecond", 4f),
            FoamVelocity = EffectParameters.GetFloat(effect, "FoamVelocity", 18f),
            FoamExpandVolume = EffectParameters.GetFloat(effect, "FoamExpandVolume", -1f),
            SpreadAngle = EffectParameters.GetFloat(effect, "SpreadAngle", 18f),
            RearOffset = EffectParameters.GetFloat(effect, "RearOffset", 0.8f),
            UpOffset = EffectParameters.GetFloat(effect, "UpOffset", 1.1f)
        });
    }
}
