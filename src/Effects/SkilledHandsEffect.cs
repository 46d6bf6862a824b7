using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Skilled Hands: idle bullet weapons refill from stowed ammo after the configured reload duration, without granting ammo.
/// </summary>
public sealed class SkilledHandsEffect : IRogueEffect
{
    public string Type => "SkilledHands";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.SkilledHandsActive = true;
        // This multiplies the reload time rather than speeding it up: 2 means a stowed weapon
        // refills after twice its normal reload duration.
        RogueGameplayRuntime.SkilledHandsReloadTimeMultiplier = EffectParameters.GetFloat(effect, "ReloadTimeMultiplier", 2f);
        RogueLogger.Info($"[SkilledHands] Armed. Stowed bullet weapons refill their magazine after x{RogueGameplayRuntime.SkilledHandsReloadTimeMultiplier:0.##} reload time without granting reserve ammo.");
    }
}
