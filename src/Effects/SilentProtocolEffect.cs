/*
 * Arms silent protocol by registering the effect type as a local owner and setting the active
 * flag. It then stores the crouch movement and melee damage bonuses on the gameplay runtime and
 * logs them.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Silent Protocol: flashlight-off idle/crouch movement and melee damage bonuses.
/// </summary>
public sealed class SilentProtocolEffect : IRogueEffect
{
    public string Type => "SilentProtocol";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.SilentProtocolActive = true;
        RogueGameplayRuntime.SilentProtocolCrouchMovePercent = EffectParameters.GetFloat(effect, "CrouchMovePercent", 0.5f);
        RogueGameplayRuntime.SilentProtocolMeleeDamagePercent = EffectParameters.GetFloat(effect, "MeleeDamagePercent", 0.25f);
        // Both bonuses use the P0 format, so the defaults appear as 50% and 25%.
        RogueLogger.Info($"[SilentProtocol] Armed. Flashlight off grants crouch move +{RogueGameplayRuntime.SilentProtocolCrouchMovePercent:P0} and melee damage +{RogueGameplayRuntime.SilentProtocolMeleeDamagePercent:P0}.");
    }
}
