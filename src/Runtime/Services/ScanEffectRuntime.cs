/*
 * Holds the switches, tuning values and per-player and per-enemy bookkeeping for scanner effects,
 * all in static members, so the instance only adapts them to IRogueRuntimeService. Reset writes
 * the tuning defaults back, then empties every collection and schedule time stamp, destroying
 * highlight visuals first. Tick passes the current time to RogueGameplayRuntime, which runs the
 * bio scanner step and then the infrared highlight step.
 */
using System.Collections.Generic;
using UnityEngine;
using Enemies;

namespace QualeTra.Runtime.Services
{
    public sealed class ScanEffectRuntime : IRogueRuntimeService
    {
        /// <summary>
        /// Any value set here is seen by every caller until ResetState writes the defaults back.
        /// </summary>
        public static bool StableFormationActive { get; set; }
        public static float StableFormationDamageReductionPerExtraPlayer { get; set; } = 0.05f;
        public static float StableFormationDamageBonusPercent { get; set; } = 0.05f;
        public static bool DefenseCalibrationActive { get; set; }
        public static float DefenseCalibrationLockSpeedPercent { get; set; } = 0.2f;
        public static float DefenseCalibrationAmmoCostPercent { get; set; } = 0.3f;
        public static bool TrackingCalibrationActive { get; set; }
        public static float TrackingCalibrationDamagePercent { get; set; } = 0.1f;
        public static bool DeathSentenceActive { get; set; }
        public static int DeathSentenceMaxMarkedEnemies { get; set; } = 3;
        public static float DeathSentenceDamagePercent { get; set; } = 0.15f;
        public static float DeathSentenceSpreadRadius { get; set; } = 10.0f;
        public static bool InfraredCoreActive { get; set; }
        public static bool EfficientTrackingActive { get; set; }
        public static float EfficientTrackingSpeedPercent { get; set; } = 0.5f;
        public static bool UltimateBioScannerActive { get; set; }
        public static float UltimateBioScannerRadius { get; set; } = 50.0f;
        public static float UltimateBioScannerInterval { get; set; } = 16.0f;
        public static float UltimateBioScannerEfficientInterval { get; set; } = 8.0f;

        internal const float InfraredHighlightHoldSeconds = 7.5f;
        internal const float InfraredHighlightMaintenanceInterval = 0.1f;
        internal const float InfraredVisibleRefreshInterval = 0.25f;

        /// <summary>
        /// Per-player and per-enemy state keyed by ulong ids. ClearRuntimeState empties the
        /// enemy-to-player mark map and the player-to-set mark map together.
        /// </summary>
        internal static readonly Dictionary<ulong, ScanPresence> ActiveScanPlayers = new Dictionary<ulong, ScanPresence>();
        internal static readonly Dictionary<ulong, float> DefenseCalibrationAmmoRefundCarry = new Dictionary<ulong, float>();
        internal static readonly Dictionary<ulong, float> TrackingCalibrationBonusDamageByPlayer = new Dictionary<ulong, float>();
        internal static readonly Dictionary<ulong, ulong> DeathSentenceMarkedByEnemy = new Dictionary<ulong, ulong>();
        internal static readonly Dictionary<ulong, HashSet<ulong>> DeathSentenceMarkedEnemiesByPlayer = new Dictionary<ulong, HashSet<ulong>>();
        internal static readonly Dictionary<ulong, InfraredHighlightState> InfraredHighlightsByEnemy = new Dictionary<ulong, InfraredHighlightState>();
        /// <summary>
        /// Reusable scratch collections that are cleared with the rest of the runtime state.
        /// InfraredExpiredEnemies is cleared inside ClearInfraredHighlightsState instead.
        /// </summary>
        internal static readonly List<ulong> DeathSentenceExpiredEnemies = new List<ulong>();
        internal static readonly List<ulong> InfraredExpiredEnemies = new List<ulong>();
        internal static readonly HashSet<ulong> InfraredScannerSeenEnemies = new HashSet<ulong>();
        internal static readonly List<EnemyAgent> DeathSentenceSpreadCandidates = new List<EnemyAgent>();
        internal static readonly List<ulong> ScanExpiredPlayers = new List<ulong>();
        /// <summary>
        /// Unlike the other maps here, this one is keyed by int and holds one EnemyScannerTuning
        /// per key.
        /// </summary>
        internal static readonly Dictionary<int, EnemyScannerTuning> EnemyScannerTuningByInstance = new Dictionary<int, EnemyScannerTuning>();
        /// <summary>
        /// Time stamps for the next bio scanner run, highlight maintenance pass and visible
        /// refresh. ClearRuntimeState sets all three to zero.
        /// </summary>
        internal static float _nextUltimateBioScannerAt;
        internal static float _nextInfraredHighlightMaintenanceAt;
        internal static float _nextInfraredVisibleRefreshAt;
        /// <summary>
        /// Sums six collections. The player-to-marks map, the scratch lists and the seen-enemy set
        /// are left out, so a result of zero does not mean those are empty.
        /// </summary>
        internal static int StateCount =>
            ActiveScanPlayers.Count +
            DefenseCalibrationAmmoRefundCarry.Count +
            TrackingCalibrationBonusDamageByPlayer.Count +
            DeathSentenceMarkedByEnemy.Count +
            InfraredHighlightsByEnemy.Count +
            EnemyScannerTuningByInstance.Count;

        public void Reset() => ResetState();
        public void Tick(float now) => TickState(now);

        /// <summary>
        /// Writes back the same defaults the property initializers use, so a default changed in one
        /// place must also be changed in the other. For example, StableFormationDamageBonusPercent
        /// returns to 0.05 and DeathSentenceMaxMarkedEnemies returns to 3.
        /// </summary>
        internal static void ResetState()
        {
            StableFormationActive = false; StableFormationDamageReductionPerExtraPlayer = 0.05f; StableFormationDamageBonusPercent = 0.05f;
            DefenseCalibrationActive = false; DefenseCalibrationLockSpeedPercent = 0.2f; DefenseCalibrationAmmoCostPercent = 0.3f;
            TrackingCalibrationActive = false; TrackingCalibrationDamagePercent = 0.1f;
            DeathSentenceActive = false; DeathSentenceMaxMarkedEnemies = 3; DeathSentenceDamagePercent = 0.15f; DeathSentenceSpreadRadius = 10.0f;
            InfraredCoreActive = false; EfficientTrackingActive = false; EfficientTrackingSpeedPercent = 0.5f;
            UltimateBioScannerActive = false; UltimateBioScannerRadius = 50.0f; UltimateBioScannerInterval = 16.0f; UltimateBioScannerEfficientInterval = 8.0f;
            ClearRuntimeState();
        }

        internal static void ClearRuntimeState()
        {
            ActiveScanPlayers.Clear(); DefenseCalibrationAmmoRefundCarry.Clear(); TrackingCalibrationBonusDamageByPlayer.Clear();
            DeathSentenceMarkedByEnemy.Clear(); DeathSentenceMarkedEnemiesByPlayer.Clear();
            // Goes through ClearInfraredHighlightsState rather than a plain Clear, so each
            // highlight's visual is destroyed before its entry is dropped.
            ClearInfraredHighlightsState();
            DeathSentenceExpiredEnemies.Clear(); InfraredScannerSeenEnemies.Clear(); DeathSentenceSpreadCandidates.Clear(); ScanExpiredPlayers.Clear(); EnemyScannerTuningByInstance.Clear();
            _nextUltimateBioScannerAt = 0f; _nextInfraredHighlightMaintenanceAt = 0f; _nextInfraredVisibleRefreshAt = 0f;
        }

        internal static void ClearInfraredHighlightsState()
        {
            // Visuals are destroyed while their entries are still reachable. Clearing the
            // dictionary first would leave no reference here through which to destroy them.
            foreach (InfraredHighlightState highlight in InfraredHighlightsByEnemy.Values)
                highlight.Visual.Destroy();
            InfraredHighlightsByEnemy.Clear();
            InfraredExpiredEnemies.Clear();
        }

        /// <summary>
        /// On each call, the bio scanner step runs before the infrared highlight step, and both
        /// receive the same time value.
        /// </summary>
        internal static void TickState(float now)
        {
            RogueGameplayRuntime.TickUltimateBioScanner(now);
            RogueGameplayRuntime.TickInfraredHighlights(now);
        }
    }
}
