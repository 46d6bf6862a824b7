/*
 * Keeps percentage modifiers identified by source id and kind, with at most one entry for each
 * pair. Totals add Percent times Stacks for the requested kind after pruning expired entries.
 * Normal pruning is throttled to once per 0.25 time units, and Dump forces it. All time values
 * come from the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualeTra.Modifiers
{
    public sealed class RogueModifierRegistry
    {
        private readonly List<RogueModifier> _modifiers = new List<RogueModifier>();

        /// <summary>
        /// Starts at zero, so the first call with a non-negative time prunes.
        /// </summary>
        private float _nextCleanupAt;

        public IReadOnlyList<RogueModifier> Modifiers => _modifiers;

        public int ActiveCount => _modifiers.Count;

        public void AddOrReplace(RogueModifier modifier)
        {
            // Matching uses string equality, which is ordinal and case-sensitive, unlike the
            // prefix methods, which ignore case.
            _modifiers.RemoveAll(existing => existing.SourceId == modifier.SourceId && existing.Kind == modifier.Kind);
            _modifiers.Add(modifier);
        }

        public void ClearSource(string sourceId)
        {
            _modifiers.RemoveAll(modifier => modifier.SourceId == sourceId);
        }

        public void ClearSourcePrefix(string sourcePrefix)
        {
            _modifiers.RemoveAll(modifier =>
                modifier.SourceId.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Example: a call at now=10 prunes and sets the next cleanup to 10.25. A call at 10.1
        /// skips pruning, so an entry that expired at 10.05 still counts until 10.25.
        /// </summary>
        public void RemoveExpired(float now)
        {
            if (now < _nextCleanupAt)
            {
                return;
            }

            _nextCleanupAt = now + 0.25f;
            _modifiers.RemoveAll(modifier => modifier.IsExpired(now));
        }

        public void ForceRemoveExpired(float now)
        {
            // Prunes regardless of the throttle and resets it, so the next throttled call waits
            // 0.25 from now.
            _nextCleanupAt = now + 0.25f;
            _modifiers.RemoveAll(modifier => modifier.IsExpired(now));
        }

        public float GetTotalPercent(RogueModifierKind kind, float now)
        {
            RemoveExpired(now);

            var total = 0f;
            for (var i = 0; i < _modifiers.Count; i++)
            {
                var modifier = _modifiers[i];
                if (modifier.Kind != kind)
                {
                    continue;
                }
                // Percent 0.1 with 3 stacks adds 0.3. Entries are summed, not compounded.
                total += modifier.Percent * modifier.Stacks;
            }

            return total;
        }

        public float GetTotalPercentForSourcePrefix(RogueModifierKind kind, string sourcePrefix, float now)
        {
            RemoveExpired(now);

            var total = 0f;
            for (var i = 0; i < _modifiers.Count; i++)
            {
                var modifier = _modifiers[i];
                if (modifier.Kind != kind)
                {
                    continue;
                }
                // The prefix test ignores case, as in ClearSourcePrefix.
                if (!modifier.SourceId.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                total += modifier.Percent * modifier.Stacks;
            }

            return total;
        }

        public string Dump(float now)
        {
            ForceRemoveExpired(now);
            if (_modifiers.Count == 0)
            {
                return "Modifiers=(none)";
            }

            return "Modifiers=" + string.Join(", ", _modifiers.Select(modifier =>
                $"{modifier.SourceId}:{modifier.Kind}:{modifier.Percent:P0}x{modifier.Stacks}"));
        }
    }
}
