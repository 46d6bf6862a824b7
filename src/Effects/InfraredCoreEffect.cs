/*
 * Arms infrared core by registering the effect type and setting its shared flag; it reads no card
 * parameters, so the effect entry's values play no part here.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class InfraredCoreEffect : IRogueEffect {
    public string Type => "InfraredCore";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.InfraredCoreActive = true;
        RogueLogger.Info("[InfraredCore] Armed. Tagged enemies gain wall-visible thermal coatings.");
    }
}
