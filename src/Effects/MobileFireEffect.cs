/*
 * Switches on mobile fire by registering the effect type as a local owner. It then writes the
 * active flag and three permission toggles into gameplay runtime state and logs which actions are
 * enabled.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Mobile Fire: allows bullet weapons to fire while the player is running or falling.
/// </summary>
public sealed class MobileFireEffect : IRogueEffect
{
    public string Type => "MobileFire";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.MobileFireActive = true;
        RogueGameplayRuntime.MobileFireAllowReloadWhileRunning = EffectParameters.GetBool(effect, "AllowReloadWhileRunning", true);
        RogueGameplayRuntime.MobileFireAllowAimWhileRunning = EffectParameters.GetBool(effect, "AllowAimWhileRunning", true);
        RogueGameplayRuntime.MobileFireAllowFalling = EffectParameters.GetBool(effect, "AllowFalling", false);
        // The message appends ", reload" and ", and aim" only when those toggles are on. The
        // falling toggle does not appear in the log.
        RogueLogger.Info($"[MobileFire] Armed. Bullet weapons can fire{(RogueGameplayRuntime.MobileFireAllowReloadWhileRunning ? ", reload" : string.Empty)}{(RogueGameplayRuntime.MobileFireAllowAimWhileRunning ? ", and aim" : string.Empty)} while running.");
    }
}
