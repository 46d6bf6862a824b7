/*
 * Keeps per-run player buff switches, tuning numbers and per-player tracking tables in static
 * members shared by every instance. Reset goes through ResetState, which turns every switch off
 * and sets every number back to its initializer value. It then calls ClearRuntimeState to empty
 * the tables and zero the scalar fields. Tick passes the current time only to
 * RogueGameplayRuntime.TickChronicTherapy, so this service does not age out the other tables. The
 * small readonly structs at the end describe entries stored in those tables.
 */
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Effects;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.Services
{
    public sealed class PlayerBuffRuntime : IRogueRuntimeService
    {
        /// <summary>
        /// A 0.03 second window, kept next to the time and player id fields below.
        /// ClearRuntimeState zeroes those two fields together.
        /// </summary>
        internal const float StressResponseIncomingDamageDedupeWindow = 0.03f;
        /// <summary>
        /// Next scheduled chronic-therapy tick. It is set to 0 on reset so no due time carries over
        /// from an earlier run.
        /// </summary>
        internal static float _nextChronicTherapyTickAt;
        internal static float _lastStressResponseIncomingDamageAt;
        internal static ulong _lastStressResponseIncomingDamagePlayerId;

        public static bool StressResponseActive { get; set; }
        public static bool HyperplasiaReactionActive { get; set; }
        public static float HyperplasiaReactionTempHealthRatio { get; set; } = 0.5f;
        public static float HyperplasiaReactionMaxTempHealth { get; set; } = 100f;
        public static float HyperplasiaReactionDecayPerSecond { get; set; } = 1f;
        public static bool NeuralOverclockActive { get; set; }
        public static float NeuralOverclockResponseSpeedPercent { get; set; } = 1f;
        public static float NeuralOverclockHealingLimitPercent { get; set; } = 1f;
        public static bool ChronicTherapyActive { get; set; }
        public static float ChronicTherapyDurationSeconds { get; set; } = 50f;
        public static float ChronicTherapyHealPerSecondPercent { get; set; } = 0.01f;
        public static bool EmergencyEvasionActive { get; set; }
        public static float EmergencyEvasionWindowSeconds { get; set; } = 3f;
        /// <summary>
        /// These are fractions rather than whole percentages: 0.50 here means half and 0.25 below
        /// means a quarter.
        /// </summary>
        public static float EmergencyEvasionDamageThresholdPercent { get; set; } = 0.50f;
        public static float EmergencyEvasionHealPercent { get; set; } = 0.25f;
        public static float EmergencyEvasionMovePercent { get; set; } = 0.50f;
        public static float EmergencyEvasionMoveSeconds { get; set; } = 5f;
        public static float EmergencyEvasionCooldownSeconds { get; set; } = 3f;

        // 供插件 Runtime 只读统计扫描这些玩家状态数据；不要改它们的生命周期职责。
        internal static readonly Dictionary<ulong, StressResponseRuntimeStatus> StressResponseStatuses = new();
        /// <summary>
        /// Neither this table nor the expired-player list is included in StateCount.
        /// </summary>
        internal static readonly Dictionary<ulong, float> HealthBeforeChange = new();
        /// <summary>
        /// Each player gets a list of timestamped damage amounts rather than a single running
        /// total.
        /// </summary>
        internal static readonly Dictionary<ulong, List<RecentPlayerDamage>> RecentPlayerDamageByPlayer = new();
        internal static readonly Dictionary<ulong, float> EmergencyEvasionReadyAt = new();
        internal static readonly Dictionary<ulong, float> EmergencyEvasionActiveUntil = new();
        /// <summary>
        /// A player can hold several therapy entries at once, each with its own start and end time.
        /// </summary>
        internal static readonly Dictionary<ulong, List<ChronicTherapyState>> ChronicTherapyStates = new();
        internal static readonly List<ulong> ChronicTherapyExpiredPlayers = new();
        /// <summary>
        /// Sums five tables. HealthBeforeChange and ChronicTherapyExpiredPlayers are left out, so
        /// the count can be zero while those still hold entries.
        /// </summary>
        internal static int StateCount => StressResponseStatuses.Count + ChronicTherapyStates.Count + RecentPlayerDamageByPlayer.Count + EmergencyEvasionReadyAt.Count + EmergencyEvasionActiveUntil.Count;

        public void Reset()
        {
            ResetState();
        }

        public void Tick(float now)
        {
            TickState(now);
        }

        internal static void ResetState()
        {
            // 启用状态、数值和运行缓存必须从同一入口复位，本局与重开之间不能残留 buff。
            StressResponseActive = false;
            HyperplasiaReactionActive = false;
            HyperplasiaReactionTempHealthRatio = 0.5f;
            HyperplasiaReactionMaxTempHealth = 100f;
            HyperplasiaReactionDecayPerSecond = 1f;
            NeuralOverclockActive = false;
            NeuralOverclockResponseSpeedPercent = 1f;
            NeuralOverclockHealingLimitPercent = 1f;
            ChronicTherapyActive = false;
            ChronicTherapyDurationSeconds = 50f;
            ChronicTherapyHealPerSecondPercent = 0.01f;
            EmergencyEvasionActive = false;
            EmergencyEvasionWindowSeconds = 3f;
            EmergencyEvasionDamageThresholdPercent = 0.50f;
            EmergencyEvasionHealPercent = 0.25f;
            EmergencyEvasionMovePercent = 0.50f;
            EmergencyEvasionMoveSeconds = 5f;
            EmergencyEvasionCooldownSeconds = 3f;
            ClearRuntimeState();
        }

        /// <summary>
        /// Empties the tables and zeroes the three scalar fields but leaves switches and tuning
        /// alone. It can therefore drop tracked players while buffs stay enabled.
        /// </summary>
        internal static void ClearRuntimeState()
        {
            StressResponseStatuses.Clear();
            HealthBeforeChange.Clear();
            RecentPlayerDamageByPlayer.Clear();
            EmergencyEvasionReadyAt.Clear();
            EmergencyEvasionActiveUntil.Clear();
            ChronicTherapyStates.Clear();
            ChronicTherapyExpiredPlayers.Clear();
            _nextChronicTherapyTickAt = 0f;
            _lastStressResponseIncomingDamageAt = 0f;
            _lastStressResponseIncomingDamagePlayerId = 0;
        }

        internal static void TickState(float now)
        {
            // Keep state lifetime mechanical and isolated here. Effect rules stay in RogueGameplayRuntime.
            RogueGameplayRuntime.TickChronicTherapy(now);
        }
    }

    /// <summary>
    /// Immutable snapshot of one player's stress-response state: stacks, expiry time, and the
    /// damage and movement percentages in force. A change means storing a new value.
    /// </summary>
    internal readonly struct StressResponseRuntimeStatus
    {
        public StressResponseRuntimeStatus(ulong playerId, int stacks, float expiresAt, float damagePercent, float movePercent)
        {
            PlayerId = playerId;
            Stacks = stacks;
            ExpiresAt = expiresAt;
            DamagePercent = damagePercent;
            MovePercent = movePercent;
        }

        public ulong PlayerId { get; }
        public int Stacks { get; }
        public float ExpiresAt { get; }
        public float DamagePercent { get; }
        public float MovePercent { get; }
    }

    /// <summary>
    /// Immutable record tying one therapy run to its player and to its start and end times.
    /// </summary>
    internal readonly struct ChronicTherapyState
    {
        public ChronicTherapyState(PlayerAgent player, float startedAt, float expiresAt)
        {
            Player = player;
            StartedAt = startedAt;
            ExpiresAt = expiresAt;
        }

        public PlayerAgent Player { get; }
        public float StartedAt { get; }
        public float ExpiresAt { get; }
    }

    /// <summary>
    /// One damage amount together with the time it was recorded, stored in the per-player lists.
    /// </summary>
    internal readonly struct RecentPlayerDamage
    {
        public RecentPlayerDamage(float timestamp, float damage)
        {
            Timestamp = timestamp;
            Damage = damage;
        }

        public float Timestamp { get; }
        public float Damage { get; }
    }
}
