/*
 * Immutable value carrying one enemy's thermal readout: its numeric id and agent, a box given by
 * center and size, an expiry time and a tagged flag, all set once in the constructor and exposed
 * through getter-only properties.
 */
using Enemies;
using UnityEngine;

namespace QualeTra.Runtime;

public readonly struct InfraredThermalSnapshot
{
    public InfraredThermalSnapshot(ulong enemyId, EnemyAgent enemy, Vector3 center, Vector3 size, float expiresAt, bool isTagged)
    {
        EnemyId = enemyId;
        Enemy = enemy;
        Center = center;
        Size = size;
        ExpiresAt = expiresAt;
        IsTagged = isTagged;
    }

    public ulong EnemyId { get; }
    public EnemyAgent Enemy { get; }
    public Vector3 Center { get; }
    public Vector3 Size { get; }
    public float ExpiresAt { get; }
    public bool IsTagged { get; }
}
