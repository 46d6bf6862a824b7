/*
 * Arms the chronic therapy change by flagging it active and storing a duration and a per-second
 * heal fraction from the card in shared runtime fields, then logging both.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class ChronicTherapyEffect : IRogueEffect {
    public string Type => "ChronicTherapy";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.ChronicTherapyActive = true;
        RogueGameplayRuntime.ChronicTherapyDurationSeconds = EffectParameters.GetFloat(effect, "DurationSeconds", 50f);
        // Stored as a fraction: the 0.01 default logs through P0 as 1%.
        RogueGameplayRuntime.ChronicTherapyHealPerSecondPercent = EffectParameters.GetFloat(effect, "HealPerSecondPercent", 0.01f);
        RogueLogger.Info($"[ChronicTherapy] Armed. Medipack healing becomes {RogueGameplayRuntime.ChronicTherapyHealPerSecondPercent:P0}/s for {RogueGameplayRuntime.ChronicTherapyDurationSeconds:0.#}s.");
    }
}
