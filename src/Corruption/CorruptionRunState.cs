/*
 * Holds plain data for the corruption system: a run snapshot, a single from-to enemy id mapping,
 * and the context passed to replacement rules at spawn.
 */
using System.Collections.Generic;
using QualeTra.Events;

namespace QualeTra.Corruption;

/// <summary>
/// Produced by CorruptionCardManager.CreateSnapshot; on restore the ids are looked up in the pool
/// again, so ids it doesn't hold are lost.
/// </summary>
public sealed class CorruptionRunSnapshot
{
    public int Seed { get; set; }

    public string ExpeditionId { get; set; } = string.Empty;

    public string Difficulty { get; set; } = string.Empty;

    public List<string> ActiveCorruptionIds { get; set; } = new();

    public int BonusCorruptionsEarned { get; set; }

    public bool PreGenerationReady { get; set; }

    public bool HasShownIntroUi { get; set; }
}

public sealed class EnemyReplacementEntry
{
    public uint FromEnemyId { get; set; }

    public uint ToEnemyId { get; set; }

    public string Category { get; set; } = string.Empty;
}

public sealed class EnemySpawnContext
{
    public string Source { get; set; } = string.Empty;

    public string ZoneAlias { get; set; } = string.Empty;

    public bool IsAlarmWave { get; set; }

    public bool IsObjectiveEnemy { get; set; }
}
