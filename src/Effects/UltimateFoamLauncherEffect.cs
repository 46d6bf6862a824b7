/*
 * Arms the ultimate foam launcher by registering the effect type and passing a projectile
 * multiplier, a per-burst projectile cap and a spread multiplier from the card to ToolCardRuntime.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class UltimateFoamLauncherEffect : IRogueEffect {
    public string Type => "UltimateFoamLauncher";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmUltimateFoamLauncher(
            EffectParameters.GetFloat(effect, "ProjectileMultiplier", 3f),
            EffectParameters.GetInt(effect, "MaxProjectilesPerBurst", 36),
            EffectParameters.GetFloat(effect, "SpreadMultiplier", 1.5f));
    }
}
