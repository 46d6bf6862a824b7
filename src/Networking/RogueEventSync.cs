/*
 * Gives networking code shared helpers for host authority, player lookup ids and player
 * resolution, and its Tick drives two sync components. Host checks treat offline play, a missing
 * master or an SNet exception as host, so single-player runs take the host path. Lookup id 0 means
 * "unknown" throughout, and lookup failures return 0 instead of throwing.
 */
using Player;
using SNetwork;
using QualeTra.Runtime;

namespace QualeTra.Networking;
public static class RogueEventSync
{
    public static void Tick()
    {
        // The active-skill bridge ticks before damage feedback sync on every call.
        RogueActiveSkillNetworkBridge.Tick();
        RogueDamageFeedbackSync.Tick();
    }

    public static bool IsHostAuthority()
    {
        try
        {
            return !SNet.IsOnline || !SNet.HasMaster || SNet.IsMaster;
        }
        catch
        {
            return true;
        }
    }

    public static bool IsFromCurrentHost(ulong sender)
    {
        try
        {
            if (!SNet.IsOnline || !SNet.HasMaster || SNet.Master == null)
            {
                return true;
            }

            ulong master = GetLookup(SNet.Master);
            // A zero on either side counts as unknown and is accepted, so a sender of 0 passes
            // even when the master's lookup is nonzero.
            return sender == 0UL || master == 0UL || sender == master;
        }
        catch
        {
            return true;
        }
    }

    public static ulong GetLocalLookup()
    {
        try
        {
            return SNet.HasLocalPlayer && SNet.LocalPlayer != null
                ? GetLookup(SNet.LocalPlayer)
                : 0UL;
        }
        catch
        {
            return 0UL;
        }
    }

    public static ulong GetLookup(SNet_Player? player)
    {
        try
        {
            return player != null ? player.Lookup : 0UL;
        }
        catch
        {
            return 0UL;
        }
    }

    public static bool TryResolvePlayer(ulong playerId, out PlayerAgent? player)
    {
        player = null;
        if (playerId == 0UL)
        {
            return false;
        }

        foreach (PlayerAgent? candidate in RogueGameplayRuntime.Players)
        {
            if (candidate == null)
            {
                continue;
            }

            try
            {
                // Each candidate is registered before its id is read, and a candidate that throws
                // is skipped so the search goes on.
                RogueGameplayRuntime.RegisterPlayer(candidate);
                if (RogueGameplayRuntime.GetPlayerId(candidate) == playerId)
                {
                    player = candidate;
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    public static bool ShouldApplyStateForPlayer(ulong playerId, bool isHost)
    {
        // The host applies state for any player, while a client applies it only when the id
        // matches its own local player id.
        return isHost || (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localId) && localId == playerId);
    }
}
