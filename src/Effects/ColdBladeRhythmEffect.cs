/*
 * Arms the ColdBladeRhythm rule by registering the local player as owner and copying the
 * charge-speed, per-stack speed, duration and stack-limit parameters into RogueGameplayRuntime,
 * then logging them.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Effects;

public sealed class ColdBladeRhythmEffect : IRogueEffect {
    public string Type => "ColdBladeRhythm";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.ColdBladeRhythmActive = true;
        RogueGameplayRuntime.ColdBladeChargeSpeedPercent = EffectParameters.GetFloat(effect, "ChargeSpeedPercent", 1f);
        // NextChargeSpeedPercent, itself defaulting to 1, is passed as the fallback when reading
        // StackChargeSpeedPercent.
        RogueGameplayRuntime.ColdBladeNextChargeSpeedPercent = EffectParameters.GetFloat(effect, "StackChargeSpeedPercent", EffectParameters.GetFloat(effect, "NextChargeSpeedPercent", 1f));
        RogueGameplayRuntime.ColdBladeNextChargeDuration = EffectParameters.GetFloat(effect, "DurationSeconds", 8f);
        // Clamped to at least 1, so a MaxStacks of 0 or -2 is stored as 1.
        RogueGameplayRuntime.ColdBladeMaxStacks = Mathf.Max(1, EffectParameters.GetInt(effect, "MaxStacks", 1));
        RogueLogger.Info($"[RapidExecution] Armed. Charge +{RogueGameplayRuntime.ColdBladeChargeSpeedPercent:P0}, kill stacks +{RogueGameplayRuntime.ColdBladeNextChargeSpeedPercent:P0} each, max {RogueGameplayRuntime.ColdBladeMaxStacks}, duration {RogueGameplayRuntime.ColdBladeNextChargeDuration:0.#}s.");
    }
}
