/*
 * Arms Deus Ex Machina by passing the run state, the source card's persistent id and ten tuning
 * values read from the card to DeusExMachinaRuntime.Arm; this file stores nothing itself.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DeusExMachinaEffect : IRogueEffect {
    public string Type => "DeusExMachina";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        // Arguments are positional and must match Arm's order: temp health settings, revive
        // fraction, base check interval, the three intervals keyed to living-player count, then
        // teleport spacing.
        DeusExMachinaRuntime.Arm(
            state,
            sourceCard.PersistentID,
            EffectParameters.GetFloat(effect, "TempHealthAmount", 20f),
            EffectParameters.GetFloat(effect, "MaxTempHealth", 20f),
            EffectParameters.GetFloat(effect, "TempHealthDecayPerSecond", 0f),
            EffectParameters.GetFloat(effect, "TempHealthDuration", -1f),
            EffectParameters.GetFloat(effect, "ReviveHealthPercent", 0.20f),
            EffectParameters.GetFloat(effect, "CheckInterval", 0.25f),
            EffectParameters.GetFloat(effect, "FourOrMoreLivingCheckInterval", 3f),
            EffectParameters.GetFloat(effect, "ThreeLivingCheckInterval", 2f),
            EffectParameters.GetFloat(effect, "TwoLivingCheckInterval", 1f),
            EffectParameters.GetFloat(effect, "TeleportSpacing", 1.2f));
    }
}
