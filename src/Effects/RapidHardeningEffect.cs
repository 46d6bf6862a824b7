/*
 * Arms the RapidHardening rule for the local player and stores the enemy glue duration multiplier,
 * default 2. The value is not range-checked, so 0.5 is stored as given.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class RapidHardeningEffect : IRogueEffect {
    public string Type => "RapidHardening";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.RapidHardeningActive = true;
        RogueGameplayRuntime.RapidHardeningFoamDurationMultiplier = EffectParameters.GetFloat(effect, "FoamDurationMultiplier", 2f);
        RogueLogger.Info($"[StrongGlue] Armed. Enemy glue fade/stuck duration x{RogueGameplayRuntime.RapidHardeningFoamDurationMultiplier:0.##}.");
    }
}
