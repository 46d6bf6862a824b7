/*
 * Declares private state types nested in the partial ToolCardRuntime class for sentry drones,
 * their projectiles and target choice, plus two small enums. The drone and projectile types are
 * classes with settable properties, so ammo, timers, positions and visuals can change in place on
 * a stored instance. The aim cache entry and target candidate are readonly structs that must be
 * rebuilt to change.
 */
using GameData;
using Agents;
using Player;
using UnityEngine;
using AIGraph;
using Enemies;
using Gear;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Runtime.Services;
using SNetwork;
namespace QualeTra.Runtime;

public static partial class ToolCardRuntime
{
    private sealed class SentryDroneState
    {
        /// <summary>
        /// Visual and Seed are fixed at construction. Ammo and the next fire time start from the
        /// given values. The orbit and targeting fields start at their defaults: an orbit height of
        /// 1.45 and a zero offset, key and times.
        /// </summary>
        public SentryDroneState(GameObject visual, int ammo, float nextFireAt, int seed)
        {
            Visual = visual;
            Ammo = ammo;
            NextFireAt = nextFireAt;
            Seed = seed;
        }

        public GameObject Visual { get; }
        public int Ammo { get; set; }
        public float NextFireAt { get; set; }
        public int Seed { get; }
        public float OrbitHeight { get; set; } = 1.45f;
        public Vector3 OrbitLocalOffset { get; set; }
        public float NextOrbitRetargetAt { get; set; }
        public ulong LastTargetKey { get; set; }
        public float NextTargetLockSoundAt { get; set; }
    }

    /// <summary>
    /// Pairs a cached aim point with the time it stops being valid.
    /// </summary>
    private readonly struct EnemyAimPositionCacheEntry
    {
        public EnemyAimPositionCacheEntry(Vector3 position, float expiresAt)
        {
            Position = position;
            ExpiresAt = expiresAt;
        }

        public Vector3 Position { get; }
        public float ExpiresAt { get; }
    }

    /// <summary>
    /// A scored choice that bundles an enemy with the point to aim at.
    /// </summary>
    private readonly struct SentryTargetCandidate
    {
        public SentryTargetCandidate(EnemyAgent enemy, Vector3 aimPosition, float score)
        {
            Enemy = enemy;
            AimPosition = aimPosition;
            Score = score;
        }

        public EnemyAgent Enemy { get; }
        public Vector3 AimPosition { get; }
        public float Score { get; }
    }

    private sealed class SentryProjectileState
    {
        /// <summary>
        /// Stores three separate times: start, apply and expiry. The target position and visual
        /// stay settable after creation; every other value is fixed.
        /// </summary>
        public SentryProjectileState(PlayerAgent owner, EnemyAgent target, float damage, float staggerDamage, Vector3 startPosition, Vector3 targetPosition, GameObject visual, float startAt, float applyAt, float expiresAt, string reason, bool explodes, float explosionRadius)
        {
            Owner = owner;
            Target = target;
            Damage = damage;
            StaggerDamage = staggerDamage;
            StartPosition = startPosition;
            TargetPosition = targetPosition;
            Visual = visual;
            StartAt = startAt;
            ApplyAt = applyAt;
            ExpiresAt = expiresAt;
            Reason = reason;
            Explodes = explodes;
            ExplosionRadius = explosionRadius;
        }

        public PlayerAgent Owner { get; }
        public EnemyAgent Target { get; }
        public float Damage { get; }
        public float StaggerDamage { get; }
        public Vector3 StartPosition { get; }
        public Vector3 TargetPosition { get; set; }
        public GameObject Visual { get; set; }
        public float StartAt { get; }
        public float ApplyAt { get; }
        public float ExpiresAt { get; }
        public string Reason { get; }
        public bool Explodes { get; }
        public float ExplosionRadius { get; }
    }

    private enum EngineeringBarrierVisualStage
    {
        /// <summary>
        /// -1 keeps the unset stage distinct from Normal, which is 0.
        /// </summary>
        Uninitialized = -1,
        Normal = 0,
        Dim = 1,
        Cracked = 2
    }

    private enum MineMultiTroubleLayoutMode
    {
        Horizontal = 0,
        Vertical = 1
    }
}
