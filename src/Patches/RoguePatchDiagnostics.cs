/*
 * Read-only switches. RoguePlayerAgentUpdatePatch.Prepare returns the first one to decide whether
 * Harmony applies that patch.
 */
namespace QualeTra.Patches;

internal static class RoguePatchDiagnostics
{
    public static readonly bool PlayerAgentUpdateRegistrationPatchEnabled = true;
    public static readonly bool InputMapperGameplayBlockPatchesEnabled = true;
}
