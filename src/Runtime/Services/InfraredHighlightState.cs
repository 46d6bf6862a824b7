/*
 * A per-enemy infrared highlight record kept in ScanEffectRuntime.InfraredHighlightsByEnemy, whose
 * Visual is destroyed when that map is cleared.
 */
using Enemies;
using UnityEngine;

namespace QualeTra.Runtime.Services
{
    internal sealed class InfraredHighlightState
    {
        public InfraredHighlightState(EnemyAgent enemy)
        {
            Enemy = enemy;
            LastKnownPosition = enemy.Position + Vector3.up;
            LastKnownSize = new Vector3(1.2f, 2f, 1.2f);
            // The record starts one unit above the enemy with a fixed default size, and expires
            // InfraredHighlightHoldSeconds (7.5) of game time after it is created.
            ExpiresAt = Time.time + ScanEffectRuntime.InfraredHighlightHoldSeconds;
        }

        public EnemyAgent Enemy { get; set; }
        public Vector3 LastKnownPosition { get; set; }
        public Vector3 LastKnownSize { get; set; }
        public float ExpiresAt { get; set; }
        public InfraredThermalVisualState Visual { get; } = new InfraredThermalVisualState();
    }
}
