/*
 * Reads the focus stance cooldown, duration and bonus values from the card effect, each with its
 * own default. It then arms the focus stance runtime for the local player with the resulting
 * config.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects;

public sealed class FocusStanceEffect : IRogueEffect
{
    public string Type => "FocusStance";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // Each key is looked up separately, so a card can override any subset of these values and
        // keep the defaults for the rest.
        RogueFocusStanceRuntime.ArmForLocalPlayer(new RogueFocusStanceConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 60f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 10f),
            FireRatePercent = EffectParameters.GetFloat(effect, "FireRatePercent", 0.5f),
            WeakspotDamagePercent = EffectParameters.GetFloat(effect, "WeakspotDamagePercent", 0.5f),
            AmmoCostReductionPercent = EffectParameters.GetFloat(effect, "AmmoCostReductionPercent", 0.5f),
            ReloadSpeedPercent = EffectParameters.GetFloat(effect, "ReloadSpeedPercent", 0.5f),
            WeakspotKillExtensionSeconds = EffectParameters.GetFloat(effect, "WeakspotKillExtensionSeconds", 2f)
        });
    }
}
