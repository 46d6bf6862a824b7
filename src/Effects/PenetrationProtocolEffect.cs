using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Penetration Protocol: the equipped weapon pierces up to the configured enemy count while no ammo is stowed in reserve.
/// </summary>
public sealed class PenetrationProtocolEffect : IRogueEffect
{
    public string Type => "PenetrationProtocol";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        // The pierce count is passed as an int straight to the runtime, which arms it with the
        // flag; this effect sets no flag itself.
        RogueGameplayRuntime.ArmPenetrationProtocol(EffectParameters.GetInt(effect, "PierceLimit", 20));
    }
}
