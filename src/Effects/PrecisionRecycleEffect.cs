/*
 * Arms precision recycle by registering the effect type, setting the flag and storing one cooldown
 * from the card.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class PrecisionRecycleEffect : IRogueEffect {
    public string Type => "PrecisionRecycle";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.PrecisionRecycleActive = true;
        RogueGameplayRuntime.PrecisionRecycleCooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", 0.75f);
        // Formatted with 0.## rather than 0.#, so the 0.75 default logs as 0.75s instead of
        // rounding to 0.8s.
        RogueLogger.Info($"[PrecisionRecycle] Armed. Weakspot bullets reload 1 round into the current magazine every {RogueGameplayRuntime.PrecisionRecycleCooldownSeconds:0.##}s.");
    }
}
