/*
 * Only registers VIP as a local card effect owner and writes a log line. No effect parameters are
 * read here.
 */
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class VipEffect : IRogueEffect
{
    public string Type => "VIP";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueLogger.Info("[VIP] Reward rarity weighting armed for future card draws.");
    }
}
