/*
 * Gates host-only work: IsHost logs an SNet read failure and falls back to host mode, and
 * TryRunHostOnly logs a warning and refuses for non-hosts. Corruption rolling runs only after that
 * gate passes.
 */
using System;
using SNetwork;
using QualeTra.Core;
using QualeTra.Corruption;

namespace QualeTra.Networking;

public sealed class RogueHostAuthority
{
    public bool IsHost()
    {
        try
        {
            return !SNet.IsOnline || !SNet.HasMaster || SNet.IsMaster;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Failed to read SNet host authority. Falling back to host mode.", ex);
            return true;
        }
    }

    public bool TryRunHostOnly(string operationName)
    {
        if (IsHost())
        {
            return true;
        }

        RogueLogger.Warning("Blocked non-host operation: " + operationName);
        return false;
    }

    public bool TryRollCorruptions(
        CorruptionCardManager corruptions,
        string expeditionId,
        string difficulty,
        int? seed = null)
    {
        if (!TryRunHostOnly("RollCorruptions"))
        {
            return false;
        }

        // The lobby roll runs before ApplyPreGeneration, and a blocked client returns false before
        // either step runs.
        corruptions.RollForLobby(expeditionId, difficulty, seed, 1);
        corruptions.ApplyPreGeneration();
        return true;
    }
}
