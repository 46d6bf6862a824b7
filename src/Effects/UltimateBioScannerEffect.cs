/*
 * Arms the ultimate bio scanner by registering the effect type, setting the flag and storing a
 * radius and two scan intervals from the card in shared runtime fields.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class UltimateBioScannerEffect : IRogueEffect {
    public string Type => "UltimateBioScanner";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.UltimateBioScannerActive = true;
        RogueGameplayRuntime.UltimateBioScannerRadius = EffectParameters.GetFloat(effect, "Radius", 50f);
        RogueGameplayRuntime.UltimateBioScannerInterval = EffectParameters.GetFloat(effect, "IntervalSeconds", 16f);
        // The log pairs this second interval with EfficientTracking; with the defaults the two
        // intervals log as 16s/8s.
        RogueGameplayRuntime.UltimateBioScannerEfficientInterval = EffectParameters.GetFloat(effect, "EfficientIntervalSeconds", 8f);
        RogueLogger.Info($"[UltimateBioScanner] Armed. Auto-scan radius={RogueGameplayRuntime.UltimateBioScannerRadius:0.#}m interval={RogueGameplayRuntime.UltimateBioScannerInterval:0.#}s/{RogueGameplayRuntime.UltimateBioScannerEfficientInterval:0.#}s with EfficientTracking.");
    }
}
