/*
 * Immutable record of one player's life-state change, carrying the player, their id, the old and
 * new states, a reason string, and flags for moving into or out of DownedOrDead.
 */
using Player;

namespace QualeTra.Runtime;

public readonly struct PlayerLifeStateChangedContext
{
    public PlayerLifeStateChangedContext(
        PlayerAgent player,
        ulong playerId,
        PlayerLifeStateKind previousState,
        PlayerLifeStateKind currentState,
        string reason)
    {
        Player = player;
        PlayerId = playerId;
        PreviousState = previousState;
        CurrentState = currentState;
        Reason = reason;
    }

    public PlayerAgent Player { get; }
    public ulong PlayerId { get; }
    public PlayerLifeStateKind PreviousState { get; }
    public PlayerLifeStateKind CurrentState { get; }
    public string Reason { get; }

    /// <summary>
    /// True only on the edge into DownedOrDead. A change from DownedOrDead to DownedOrDead gives
    /// false.
    /// </summary>
    public bool BecameDownedOrDead => PreviousState != PlayerLifeStateKind.DownedOrDead && CurrentState == PlayerLifeStateKind.DownedOrDead;
    /// <summary>
    /// True only for DownedOrDead to Alive. Reaching Alive from any other state gives false.
    /// </summary>
    public bool BecameAlive => PreviousState == PlayerLifeStateKind.DownedOrDead && CurrentState == PlayerLifeStateKind.Alive;
}
