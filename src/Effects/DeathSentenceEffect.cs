/*
 * Arms death sentence by registering the effect type, flagging it active and storing a
 * marked-enemy cap, a damage bonus fraction and a spread radius from the card in shared runtime
 * fields.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DeathSentenceEffect : IRogueEffect {
    public string Type => "DeathSentence";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.DeathSentenceActive = true;
        // The only integer parameter here, read with GetInt; the cap defaults to 3 and does not
        // appear in the log line.
        RogueGameplayRuntime.DeathSentenceMaxMarkedEnemies = EffectParameters.GetInt(effect, "MaxMarkedEnemies", 3);
        RogueGameplayRuntime.DeathSentenceDamagePercent = EffectParameters.GetFloat(effect, "DamageBonusPercent", 0.15f);
        RogueGameplayRuntime.DeathSentenceSpreadRadius = EffectParameters.GetFloat(effect, "SpreadRadius", 10f);
        RogueLogger.Info($"[DeathSentence] Armed. Player damage tags enemies, marked enemy damage +{RogueGameplayRuntime.DeathSentenceDamagePercent:P0}, spread radius {RogueGameplayRuntime.DeathSentenceSpreadRadius:0.#}m.");
    }
}
