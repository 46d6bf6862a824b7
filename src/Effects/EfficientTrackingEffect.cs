/*
 * Arms efficient tracking by registering the effect type, setting the shared flag and storing one
 * speed bonus fraction from the card; the 0.50 default logs through P0 as +50%.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class EfficientTrackingEffect : IRogueEffect {
    public string Type => "EfficientTracking";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.EfficientTrackingActive = true;
        RogueGameplayRuntime.EfficientTrackingSpeedPercent = EffectParameters.GetFloat(effect, "SpeedPercent", 0.50f);
        RogueLogger.Info($"[EfficientTracking] Armed. Bio Tracker scan/recharge speed +{RogueGameplayRuntime.EfficientTrackingSpeedPercent:P0}.");
    }
}
