// Stand-in for the game: what the tools share (placement indicator, tool sync, glue volume, the projectile manager and projectile types).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Enemies;
using Player;
using UnityEngine;

/// <summary>The ghost that shows where a tool would be placed.</summary>
public class ToolPlacementIndicator : MonoBehaviour
{
    public ToolPlacementIndicator() : base()
    {
    }

    public ToolPlacementIndicator(System.IntPtr pointer) : base(pointer)
    {
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }

    /// <summary>Enabled means the spot is allowed (shown in the "can place" look).</summary>
    public void SetPlacementEnabled(bool enabled)
    {
    }
}

/// <summary>Tool actions that every client learns about. A tag request marks the enemy as tagged.</summary>
public static class ToolSyncManager
{
    /// <summary>Every tag request in order, for the host or a test to read.</summary>
    public static List<EnemyAgent> TagRequests { get; } = new List<EnemyAgent>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WantToTagEnemy(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return;
        }

        TagRequests.Add(enemy);
        enemy.IsTagged = true;
    }
}

/// <summary>An amount of glue: what is added now, what it grows by, and its current scale.</summary>
public struct GlueVolumeDesc
{
    public float volume;
    public float expandVolume;
    public float currentScale;
}

/// <summary>What a projectile is; the value picks how the projectile system spawns it.</summary>
public enum ProjectileType
{
    None = 0,
    WeakPlayerDropItem = 9
}

/// <summary>
/// Spawns glue projectiles and glue on doors. Fired projectiles are kept in Projectiles (live ones) and
/// glue put on doors in GlueOnDoors, for the host or a test to read.
/// </summary>
public static class ProjectileManager
{
    /// <summary>Glue stuck on a door, as sent to every client.</summary>
    public struct pSpawnGlueOnDoor
    {
        public uint syncID;
        public GlueVolumeDesc volumeDesc;
    }

    private static uint s_nextSyncID = 1;

    public static List<GlueGunProjectile> Projectiles { get; } = new List<GlueGunProjectile>();

    public static List<pSpawnGlueOnDoor> GlueOnDoors { get; } = new List<pSpawnGlueOnDoor>();

    /// <summary>Fires one glue projectile from pos with the given velocity; it grows by expandVolume where it lands.</summary>
    public static GlueGunProjectile WantToFireGlue(PlayerAgent sourceAgent, Vector3 pos, Vector3 velocity, float expandVolume, bool isLocal)
    {
        GameObject go = new GameObject("GlueGunProjectile");
        go.transform.position = pos;
        GlueGunProjectile projectile = go.AddComponent<GlueGunProjectile>();
        projectile.m_owner = sourceAgent;
        projectile.m_velocity = velocity;
        projectile.m_expandVolume = expandVolume;
        projectile.m_isLocal = isLocal;
        projectile.SyncID = s_nextSyncID++;
        Projectiles.Add(projectile);
        return projectile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoSpawnGlueOnDoor(pSpawnGlueOnDoor data)
    {
        GlueOnDoors.Add(data);
    }
}
