/*
 * Arms the desperate sentry by registering the effect type and forwarding the card's damage,
 * firing interval, ammo count and radius to ToolCardRuntime.ArmDesperateSentry in that positional
 * order.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DesperateSentryEffect : IRogueEffect {
    public string Type => "DesperateSentry";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        ToolCardRuntime.ArmDesperateSentry(
            EffectParameters.GetFloat(effect, "Damage", 5f),
            EffectParameters.GetFloat(effect, "IntervalSeconds", 1f),
            EffectParameters.GetInt(effect, "Ammo", 200),
            EffectParameters.GetFloat(effect, "Radius", 60f));
    }
}
