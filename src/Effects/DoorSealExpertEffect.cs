/*
 * Arms the DoorSealExpert rule by registering the local owner, setting the runtime flag and
 * storing the door foam durability bonus, default 0.5, which the log shows as +50%.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class DoorSealExpertEffect : IRogueEffect {
    public string Type => "DoorSealExpert";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.DoorSealExpertActive = true;
        RogueGameplayRuntime.DoorSealExpertDurabilityPercent = EffectParameters.GetFloat(effect, "DoorFoamDurabilityPercent", 0.5f);
        RogueLogger.Info($"[DoorSealExpert] Armed. Door glue durability +{RogueGameplayRuntime.DoorSealExpertDurabilityPercent:P0}.");
    }
}
