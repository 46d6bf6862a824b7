/*
 * Arms coordinated coverage by registering this effect type as a local owner and handing the
 * card's damage and cooldown to ToolCardRuntime.ArmCoordinatedCoverage; this file writes no fields
 * itself and logs nothing.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class CoordinatedCoverageEffect : IRogueEffect {
    public string Type => "CoordinatedCoverage";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmCoordinatedCoverage(
            EffectParameters.GetFloat(effect, "Damage", 5f),
            EffectParameters.GetFloat(effect, "CooldownSeconds", 0.05f));
    }
}
