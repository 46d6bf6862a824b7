/*
 * Holds per-run melee effect switches, their tuning numbers and per-id tracking tables as static
 * members shared by every instance. Reset sets each value back to its declared default and then
 * empties the tables. Tick is empty, so this service never ages out soul-siphon stacks, cold-blade
 * stacks or their expiry times. Within this class, those entries are removed only by
 * ClearRuntimeState.
 */
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Effects;
using Player;
using UnityEngine;
using ChainedPuzzles;
using Gear;


namespace QualeTra.Runtime.Services
{
    public sealed class MeleeEffectRuntime : IRogueRuntimeService
    {
        public static bool SoulSiphonStrikeActive { get; set; }
        public static bool ColdBladeRhythmActive { get; set; }
        public static float ColdBladeChargeSpeedPercent { get; set; } = 1f;
        public static float ColdBladeNextChargeSpeedPercent { get; set; } = 1f;
        public static float ColdBladeNextChargeDuration { get; set; } = 8f;
        public static int ColdBladeMaxStacks { get; set; } = 1;
        public static bool BackstabProtocolActive { get; set; }
        public static float BackstabProtocolBackDamagePercent { get; set; } = 0.50f;
        public static float BackstabProtocolFrontDamagePercent { get; set; } = 0f;
        public static float SoulSiphonMeleeDamagePercent { get; set; } = 0.05f;
        public static int SoulSiphonMaxStacks { get; set; } = 25;

        // 供插件 Runtime 只读统计扫描这些敌人级状态；不要改它们的生命周期职责。
        internal static readonly Dictionary<ulong, int> SoulSiphonStacks = new();
        /// <summary>
        /// A dictionary keeps one RecentMeleeHit per key, so storing a new hit for a key overwrites
        /// the earlier one.
        /// </summary>
        internal static readonly Dictionary<ulong, RecentMeleeHit> LastMeleeHitsByPlayer = new();
        internal static readonly Dictionary<ulong, int> ColdBladeStacks = new();
        internal static readonly Dictionary<ulong, float> ColdBladeStackExpiresAt = new();
        /// <summary>
        /// Counts entries across all four tables. An id with cold-blade stacks and an expiry time
        /// therefore counts twice.
        /// </summary>
        internal static int StateCount => SoulSiphonStacks.Count + LastMeleeHitsByPlayer.Count + ColdBladeStacks.Count + ColdBladeStackExpiresAt.Count;

        public void Reset()
        {
            ResetState();
        }

        public void Tick(float now)
        {
        }

        /// <summary>
        /// These defaults match the property initializers. For example, soul siphon starts at 25
        /// max stacks and 0.05, and cold blade at 1 max stack. Keep both places in step.
        /// </summary>
        internal static void ResetState()
        {
            SoulSiphonStrikeActive = false;
            SoulSiphonMeleeDamagePercent = 0.05f;
            SoulSiphonMaxStacks = 25;
            ColdBladeRhythmActive = false;
            ColdBladeChargeSpeedPercent = 1f;
            ColdBladeNextChargeSpeedPercent = 1f;
            ColdBladeNextChargeDuration = 8f;
            ColdBladeMaxStacks = 1;
            BackstabProtocolActive = false;
            BackstabProtocolBackDamagePercent = 0.50f;
            BackstabProtocolFrontDamagePercent = 0f;
            ClearRuntimeState();
        }

        internal static void ClearRuntimeState()
        {
            SoulSiphonStacks.Clear();
            LastMeleeHitsByPlayer.Clear();
            ColdBladeStacks.Clear();
            ColdBladeStackExpiresAt.Clear();
        }
    }

    /// <summary>
    /// Immutable snapshot of one hit: the target id, when it happened, whether it hit a weakspot
    /// and whether the target was sleeping.
    /// </summary>
    internal readonly struct RecentMeleeHit
    {
        public RecentMeleeHit(ulong enemyInstanceId, float timestamp, bool isWeakspot, bool wasSleepingTarget)
        {
            EnemyInstanceId = enemyInstanceId;
            Timestamp = timestamp;
            IsWeakspot = isWeakspot;
            WasSleepingTarget = wasSleepingTarget;
        }

        public ulong EnemyInstanceId { get; }
        public float Timestamp { get; }
        public bool IsWeakspot { get; }
        public bool WasSleepingTarget { get; }
    }
}
