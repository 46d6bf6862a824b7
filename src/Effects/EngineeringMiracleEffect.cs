/*
 * Arms engineering miracle by registering the effect type and passing charge counts, a charge
 * cooldown, a barrier item id and barrier health from the card to ToolCardRuntime.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class EngineeringMiracleEffect : IRogueEffect {
    public string Type => "EngineeringMiracle";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        // The item id is read as int and cast to uint, so a negative value wraps to a large id in
        // the default unchecked context.
        ToolCardRuntime.ArmEngineeringMiracle(
            EffectParameters.GetInt(effect, "InitialCharges", 2),
            EffectParameters.GetInt(effect, "MaxCharges", 2),
            EffectParameters.GetFloat(effect, "ChargeCooldown", 90f),
            (uint)EffectParameters.GetInt(effect, "BarrierItemId", 157),
            EffectParameters.GetFloat(effect, "BarrierHealth", 20f));
    }
}
