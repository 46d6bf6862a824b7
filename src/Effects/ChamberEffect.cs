/*
 * Arms the Chamber rule. It registers the local player as owner of this effect type, sets the
 * runtime flag, and stores the damage multiplier and ready time from card parameters, both
 * defaulting to 3.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class ChamberEffect : IRogueEffect {
    public string Type => "Chamber";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        var playerId = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.ChamberActive = true;
        RogueGameplayRuntime.ChamberDamageMultiplier = GetFloat(effect, "DamageMultiplier", 3f);
        RogueGameplayRuntime.ChamberReadySeconds = GetFloat(effect, "ReadySeconds", 3f);
        RogueLogger.Info($"[Chamber] Armed for player {playerId}. First bullet fired from a full magazine deals x{RogueGameplayRuntime.ChamberDamageMultiplier:0.#} damage on its next hit.");
    }

    /// <summary>
    /// Accepts double, float, long or int values; a missing key or any other type returns the
    /// fallback.
    /// </summary>
    private static float GetFloat(RogueCardEffect effect, string key, float fallback) {
        if (!effect.Parameters.TryGetValue(key, out var value)) return fallback;
        return value switch {
            double d => (float)d,
            float f => f,
            long l => l,
            int i => i,
            _ => fallback
        };
    }
}
