/*
 * Arms nano protection by registering the effect type and passing temp health per foam and a temp
 * health cap from the card to ToolCardRuntime.ArmNanoProtection.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class NanoProtectionEffect : IRogueEffect {
    public string Type => "NanoProtection";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmNanoProtection(
            EffectParameters.GetFloat(effect, "TempHealthPerFoam", 3f),
            EffectParameters.GetFloat(effect, "MaxTempHealth", 50f));
    }
}
