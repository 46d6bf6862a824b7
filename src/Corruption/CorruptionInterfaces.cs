using QualeTra.Events;
using QualeTra.Modifiers;

namespace QualeTra.Corruption;

/// <summary>
/// Handler for one corruption card, looked up by CorruptionId and activated by
/// CorruptionCardManager when the card's phase is applied.
/// </summary>
public interface ICorruptionEffect
{
    string CorruptionId { get; }

    void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers);
}

/// <summary>
/// A rule that may swap an enemy id at spawn. CorruptionEnemyReplacementSystem keeps at most one
/// rule per SourceId.
/// </summary>
public interface IEnemyReplacementRule
{
    string SourceId { get; }

    bool ShouldReplace(EnemySpawnContext context, uint originalEnemyId);

    uint GetReplacementId(EnemySpawnContext context, uint originalEnemyId);
}
