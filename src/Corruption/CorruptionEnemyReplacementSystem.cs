/*
 * Keeps an ordered list of enemy replacement rules, at most one per source id, and asks them in
 * turn which enemy id should spawn.
 */
using System.Collections.Generic;
using System.Linq;
using QualeTra.Core;

namespace QualeTra.Corruption;

public sealed class CorruptionEnemyReplacementSystem
{
    private readonly List<IEnemyReplacementRule> _rules = new();

    public IReadOnlyList<IEnemyReplacementRule> Rules => _rules;

    /// <summary>
    /// Re-registering a source replaces its old rule and moves it to the end of the order.
    /// </summary>
    public void Register(IEnemyReplacementRule rule)
    {
        _rules.RemoveAll(existing => existing.SourceId == rule.SourceId);
        _rules.Add(rule);
        RogueLogger.Info($"Registered enemy replacement rule from {rule.SourceId}.");
    }

    public void ClearForSource(string sourceId)
    {
        _rules.RemoveAll(rule => rule.SourceId == sourceId);
    }

    public void Clear()
    {
        _rules.Clear();
    }

    /// <summary>
    /// The first rule that accepts wins, and its replacement is returned as is without being
    /// offered to later rules; with no match, the original id comes back.
    /// </summary>
    public uint Resolve(EnemySpawnContext context, uint originalEnemyId)
    {
        foreach (IEnemyReplacementRule rule in _rules)
        {
            if (rule.ShouldReplace(context, originalEnemyId))
            {
                return rule.GetReplacementId(context, originalEnemyId);
            }
        }

        return originalEnemyId;
    }

    public string Dump()
    {
        return _rules.Count == 0
            ? "EnemyReplacementRules=(none)"
            : "EnemyReplacementRules=" + string.Join(", ", _rules.Select(rule => rule.SourceId));
    }
}
