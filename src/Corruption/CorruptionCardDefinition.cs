/*
 * Describes the card file's shape: a schema version plus the list of cards.
 */
using System.Collections.Generic;

namespace QualeTra.Corruption
{
    public sealed class CorruptionCardDefinition
    {
        public int SchemaVersion { get; set; } = 1;
        public List<CorruptionCard> Cards { get; set; } = new List<CorruptionCard>();
    }
}
