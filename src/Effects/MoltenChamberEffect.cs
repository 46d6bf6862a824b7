/*
 * Enables the molten chamber bonus by registering the effect type as a local owner. It stores the
 * per-stack percentage, grace time, decay interval and stack cap as shared state on the gameplay
 * runtime, then writes a log line.
 */
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Molten Chamber: each fired bullet grants a percentage bullet-damage bonus that holds briefly after firing stops.
/// </summary>
public sealed class MoltenChamberEffect : IRogueEffect
{
    public string Type => "MoltenChamber";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.MoltenChamberActive = true;
        RogueGameplayRuntime.MoltenChamberDamagePercentPerStack = EffectParameters.GetFloat(effect, "DamagePercentPerStack", 0.01f);
        RogueGameplayRuntime.MoltenChamberGraceSeconds = EffectParameters.GetFloat(effect, "GraceSeconds", 0.5f);
        RogueGameplayRuntime.MoltenChamberDecayIntervalSeconds = EffectParameters.GetFloat(effect, "DecayIntervalSeconds", 0.05f);
        RogueGameplayRuntime.MoltenChamberMaxStacks = EffectParameters.GetInt(effect, "MaxStacks", 200);
        // MaxStacks is the only value read as an integer, and it is left out of the message. The
        // P0 format shows the 0.01 per-stack default as 1%.
        RogueLogger.Info($"[MoltenChamber] Armed. Each shot grants +{RogueGameplayRuntime.MoltenChamberDamagePercentPerStack:P0} weapon damage until firing stops for {RogueGameplayRuntime.MoltenChamberGraceSeconds:0.##}s, then decays every {RogueGameplayRuntime.MoltenChamberDecayIntervalSeconds:0.##}s.");
    }
}
