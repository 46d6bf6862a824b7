/*
 * Arms field medic by registering the effect type, flagging it active and storing five values from
 * the card: revive speed, revived move speed, debuff length, damage reduction and protection
 * length.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class FieldMedicEffect : IRogueEffect {
    public string Type => "FieldMedic";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.FieldMedicActive = true;
        RogueGameplayRuntime.FieldMedicReviveSpeedPercent = EffectParameters.GetFloat(effect, "ReviveSpeedPercent", 1.00f);
        RogueGameplayRuntime.FieldMedicRevivedMoveSpeedPercent = EffectParameters.GetFloat(effect, "RevivedMoveSpeedPercent", 0f);
        RogueGameplayRuntime.FieldMedicDebuffSeconds = EffectParameters.GetFloat(effect, "DebuffSeconds", 0f);
        RogueGameplayRuntime.FieldMedicDamageReductionPercent = EffectParameters.GetFloat(effect, "DamageReductionPercent", 0.50f);
        RogueGameplayRuntime.FieldMedicProtectionSeconds = EffectParameters.GetFloat(effect, "ProtectionSeconds", 20f);
        // Only revive speed, reduction and protection are logged; the defaults print as +100%, 50%
        // and 20s.
        RogueLogger.Info($"[FieldMedic] Armed. Revive speed +{RogueGameplayRuntime.FieldMedicReviveSpeedPercent:P0}; rescuer and revived player take {RogueGameplayRuntime.FieldMedicDamageReductionPercent:P0} less damage for {RogueGameplayRuntime.FieldMedicProtectionSeconds:0.#}s after revive.");
    }
}
