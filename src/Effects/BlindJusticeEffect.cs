using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

/// <summary>
/// Blind Justice: arms the <see cref="RogueBlindJusticeRuntime"/> with hip-fire spread, ammo cost reduction,
/// weapon damage, fire rate and reload speed bonuses.
/// </summary>
public sealed class BlindJusticeEffect : IRogueEffect
{
    public string Type => "BlindJustice";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // HipFireSpreadMultiplier scales the spread directly, so 0.15 is 15% of normal spread, not
        // a reduction of 15%. The other fields are bonus fractions, so 0.40 is 40% less ammo cost.
        RogueBlindJusticeRuntime.ArmForLocalPlayer(new RogueBlindJusticeConfig
        {
            HipFireSpreadMultiplier = EffectParameters.GetFloat(effect, "HipFireSpreadMultiplier", 0.15f),
            AmmoCostReductionPercent = EffectParameters.GetFloat(effect, "AmmoCostReductionPercent", 0.40f),
            WeaponDamagePercent = EffectParameters.GetFloat(effect, "WeaponDamagePercent", 0.15f),
            FireRatePercent = EffectParameters.GetFloat(effect, "FireRatePercent", 0.20f),
            ReloadSpeedPercent = EffectParameters.GetFloat(effect, "ReloadSpeedPercent", 0.20f)
        });
    }
}
