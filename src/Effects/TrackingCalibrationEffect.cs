/*
 * Arms tracking calibration by setting the shared flag and storing a damage fraction read under
 * the MarkedEnemyDamagePercent key; the 0.10 default logs through P0 as +10%.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class TrackingCalibrationEffect : IRogueEffect {
    public string Type => "TrackingCalibration";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.TrackingCalibrationActive = true;
        RogueGameplayRuntime.TrackingCalibrationDamagePercent = EffectParameters.GetFloat(effect, "MarkedEnemyDamagePercent", 0.10f);
        RogueLogger.Info($"[TrackingCalibration] Armed. Tagged enemy damage +{RogueGameplayRuntime.TrackingCalibrationDamagePercent:P0}.");
    }
}
