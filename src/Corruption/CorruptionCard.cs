/*
 * Holds one corruption card's data: an id, names and descriptions with separate zh and en
 * variants, a tier and threat score, a disabled flag, the phases it applies in and its enemy
 * replacement entries.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;

namespace QualeTra.Corruption
{
    public sealed class CorruptionCard
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Name_zh { get; set; } = string.Empty;
        public string Name_en { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Description_zh { get; set; } = string.Empty;
        public string Description_en { get; set; } = string.Empty;

        public string Tier { get; set; } = "Minor";
        public int ThreatScore { get; set; } = 1;

        public bool Disabled { get; set; }

        public List<CorruptionApplyPhase> ApplyPhases { get; set; } = new List<CorruptionApplyPhase>();

        public List<EnemyReplacementEntry> EnemyReplacementMap { get; set; } = new List<EnemyReplacementEntry>();

        /// <summary>
        /// A linear search of ApplyPhases; with an empty list, the card reports no phase at all.
        /// </summary>
        public bool HasPhase(CorruptionApplyPhase phase) => ApplyPhases.Contains(phase);
    }
}
