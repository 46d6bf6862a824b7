/*
 * Arms the DefenseCalibration rule for the local player, storing the lock-speed bonus and the ammo
 * cost reduction fraction in RogueGameplayRuntime.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Effects;

public sealed class DefenseCalibrationEffect : IRogueEffect {
    public string Type => "DefenseCalibration";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.DefenseCalibrationActive = true;
        RogueGameplayRuntime.DefenseCalibrationLockSpeedPercent = EffectParameters.GetFloat(effect, "LockSpeedPercent", 0.2f);
        var legacyCost = EffectParameters.GetFloat(effect, "AmmoCostPercent", -0.3f);
        // AmmoCostReductionPercent is read with the magnitude of AmmoCostPercent as its fallback;
        // the default -0.3 gives 0.3. The result is clamped to 0..1, so the effective cost of 1
        // minus it stays between 0% and 100% of base.
        RogueGameplayRuntime.DefenseCalibrationAmmoCostPercent = Mathf.Clamp01(EffectParameters.GetFloat(effect, "AmmoCostReductionPercent", Mathf.Abs(legacyCost)));
        RogueLogger.Info($"[DefenseCalibration] Armed. Players standing in scan circles consume {RogueGameplayRuntime.DefenseCalibrationAmmoCostPercent:P0} less ammo; effective cost is {1f - RogueGameplayRuntime.DefenseCalibrationAmmoCostPercent:P0} of base.");
    }
}
