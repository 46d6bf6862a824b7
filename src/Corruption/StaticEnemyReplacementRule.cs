/*
 * Swaps enemy ids at spawn using a fixed from-to table. Objective enemies and excluded ids are
 * never replaced, and any other id is swapped only if the table contains it.
 */
using System.Collections.Generic;
using System.Linq;

namespace QualeTra.Corruption
{
    public sealed class StaticEnemyReplacementRule : IEnemyReplacementRule
    {
        private readonly Dictionary<uint, uint> _map;
        private readonly HashSet<uint> _excludedEnemyIds;

        public StaticEnemyReplacementRule(string sourceId, IEnumerable<EnemyReplacementEntry> entries, IEnumerable<uint> excludedEnemyIds = null)
        {
            SourceId = sourceId;
            // ToDictionary throws on a repeated FromEnemyId, so each source id may appear only
            // once in the entries.
            _map = entries.ToDictionary(entry => entry.FromEnemyId, entry => entry.ToEnemyId);
            _excludedEnemyIds = excludedEnemyIds == null ? new HashSet<uint>() : new HashSet<uint>(excludedEnemyIds);
        }

        public string SourceId { get; }

        public bool ShouldReplace(EnemySpawnContext context, uint originalEnemyId)
        {
            // The objective and exclusion checks take precedence over the table, so an id listed
            // in both the table and the exclusions stays unreplaced.
            if (context.IsObjectiveEnemy || _excludedEnemyIds.Contains(originalEnemyId)) return false;
            return _map.ContainsKey(originalEnemyId);
        }

        public uint GetReplacementId(EnemySpawnContext context, uint originalEnemyId)
        {
            // Falls back to the original id, so callers may call this without checking
            // ShouldReplace first. Example: table {10→20}, excluded {10} returns 10.
            return ShouldReplace(context, originalEnemyId) ? _map[originalEnemyId] : originalEnemyId;
        }
    }
}
