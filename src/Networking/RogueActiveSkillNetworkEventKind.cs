namespace QualeTra.Networking;

/// <summary>
/// Kind byte of an active-skill network message. It is written to the wire as one byte, so every
/// value is fixed; add new kinds at the end with a new number and never renumber. 0 is left unused
/// so that a zeroed byte is never a valid kind.
/// </summary>
public enum RogueActiveSkillNetworkEventKind : byte
{
    TempHealthPulseConfig = 1,
    TempHealthPulseTrigger = 2,
    DecoyProtocolConfig = 3,
    DecoyProtocolTrigger = 4,
    FireCoverageConfig = 5,
    FireCoverageTrigger = 6,
    SoulfireConfig = 7,
    SoulfireTrigger = 8,
    OrbitalLaserConfig = 9,
    OrbitalLaserTrigger = 10,
    EngineeringMiracleConfig = 11,
    EngineeringMiracleTrigger = 12,
    EscapePlanConfig = 13,
    EscapePlanTrigger = 14,
    SilentInfiltrationConfig = 15,
    SilentInfiltrationTrigger = 16,
    DimensionalAnchorConfig = 17,
    DimensionalAnchorPlace = 18,
    DimensionalAnchorReturn = 19,
    EyeOfTheSeraphConfig = 20,
    EyeOfTheSeraphExposure = 21,
    EyeOfTheSeraphRevive = 22,
    CooperativeSurgeConfig = 23,
    CooperativeSurgePulse = 24,
    SiphonBlackHoleConfig = 25,
    SiphonBlackHolePlace = 26,
    PurifyingFlameConfig = 27,
    PurifyingFlamePlace = 28,
    ForbiddenAgitationConfig = 29,
    ForbiddenAgitationTrigger = 30,
    ForbiddenAgitationStrike = 31,
    DeveloperActiveSkillCooldown = 32
}
