using QualeTra.Core;
using QualeTra.Data;

namespace QualeTra.Effects;

/// <summary>
/// Handler for one card effect type. CardEffectDispatcher keys handlers by Type and calls Apply
/// with the effect record from the card JSON, the card it came from and the run's card state.
/// </summary>
public interface IRogueEffect
{
    string Type { get; }

    void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state);
}
