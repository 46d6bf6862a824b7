/*
 * Arms the SettlementProtocol rule for the local player, storing the number of kills required
 * (default 3) and the reload speed bonus fraction (default 1.25, logged as +125%).
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class SettlementProtocolEffect : IRogueEffect {
    public string Type => "SettlementProtocol";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.SettlementProtocolActive = true;
        // Not clamped; zero or negative values are stored unchanged.
        RogueGameplayRuntime.SettlementKillsRequired = EffectParameters.GetInt(effect, "KillsRequired", 3);
        RogueGameplayRuntime.SettlementReloadSpeedPercent = EffectParameters.GetFloat(effect, "ReloadSpeedPercent", 1.25f);
        RogueLogger.Info($"[SettlementProtocol] Armed. Kills required={RogueGameplayRuntime.SettlementKillsRequired}, reload speed +{RogueGameplayRuntime.SettlementReloadSpeedPercent:P0}.");
    }
}
