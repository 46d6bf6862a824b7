/*
 * Registers the Etherealization type as a local card effect owner. It then reads the auto-aim
 * angle and range, defaulting to 30 and 40, and passes both to the gameplay runtime's arming
 * method.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Etherealization: gains Aim Assist and passive enemy auto-aim assistance.
/// </summary>
public sealed class EtherealizationEffect : IRogueEffect
{
    public string Type => "Etherealization";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        var aimAngle = EffectParameters.GetFloat(effect, "AutoAimAngle", 30f);
        var aimRange = EffectParameters.GetFloat(effect, "AutoAimRange", 40f);
        RogueGameplayRuntime.ArmEtherealization(aimAngle, aimRange);
    }
}
