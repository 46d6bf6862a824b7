namespace QualeTra.Corruption;

/// <summary>
/// When a corruption card takes effect. Card JSON names these values (parsed by name, ignoring
/// case), so the names must stay as they are.
/// </summary>
public enum CorruptionApplyPhase
{
    PreGeneration,
    Runtime,
    Event
}

/// <summary>
/// Progress of the corruption side of a run, from lobby selection to the reveal after landing.
/// </summary>
public enum CorruptionRunPhase
{
    None,
    LobbySelected,
    Rolled,
    PreGenerationApplied,
    LevelLoading,
    ExpeditionStarted,
    Revealed
}
