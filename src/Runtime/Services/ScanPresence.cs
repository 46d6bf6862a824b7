/*
 * An immutable snapshot of a player count, a position and an expiry time, stored per ulong key in
 * ScanEffectRuntime.ActiveScanPlayers.
 */
using UnityEngine;

namespace QualeTra.Runtime.Services
{
    internal readonly struct ScanPresence
    {
        public ScanPresence(int playerCount, Vector3 position, float expiresAt)
        {
            PlayerCount = playerCount;
            Position = position;
            ExpiresAt = expiresAt;
        }

        public int PlayerCount { get; }
        public Vector3 Position { get; }
        public float ExpiresAt { get; }
    }
}
