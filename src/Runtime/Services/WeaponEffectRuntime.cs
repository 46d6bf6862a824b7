/*
 * Holds static switches, tuning values and per-player state for weapon effects behind a thin
 * IRogueRuntimeService instance. Reset restores each tuning value to its initializer default, then
 * empties every state collection, clearing the molten chamber group through its own method. Tick
 * only forwards the time to RogueGameplayRuntime.TickMoltenChamber, so the molten chamber is the
 * only group advanced on a timer from here.
 */
using System.Collections.Generic;

namespace QualeTra.Runtime.Services
{
    public sealed class WeaponEffectRuntime : IRogueRuntimeService
    {
        /// <summary>
        /// Static settings shared by all callers. Each default appears twice, here and in
        /// ResetState.
        /// </summary>
        public static bool ChamberActive { get; set; }
        public static float ChamberDamageMultiplier { get; set; } = 3.0f;
        public static float ChamberReadySeconds { get; set; } = 3.0f;
        public static bool MoltenChamberActive { get; set; }
        public static float MoltenChamberDamagePercentPerStack { get; set; } = 0.01f;
        public static float MoltenChamberGraceSeconds { get; set; } = 0.5f;
        public static float MoltenChamberDecayIntervalSeconds { get; set; } = 0.05f;
        public static int MoltenChamberMaxStacks { get; set; } = 200;
        public static bool SettlementProtocolActive { get; set; }
        public static int SettlementKillsRequired { get; set; } = 3;
        public static float SettlementReloadSpeedPercent { get; set; } = 1.25f;
        public static bool PrecisionRecycleActive { get; set; }
        public static float PrecisionRecycleCooldownSeconds { get; set; } = 0.5f;
        public static bool MobileFireActive { get; set; }
        public static bool MobileFireAllowReloadWhileRunning { get; set; } = true;
        public static bool MobileFireAllowAimWhileRunning { get; set; } = true;
        /// <summary>
        /// Starts false like the other switches without initializers, and ResetState explicitly
        /// sets it back to false.
        /// </summary>
        public static bool MobileFireAllowFalling { get; set; }

        /// <summary>
        /// Per-player state keyed by ulong ids, except ReloadingLastFrame, which uses int keys.
        /// </summary>
        internal static readonly Dictionary<ulong, float> ChamberNextReadyAt = new Dictionary<ulong, float>();
        internal static readonly Dictionary<ulong, float> ChamberShotExpiresAt = new Dictionary<ulong, float>();
        internal static readonly HashSet<ulong> ChamberShotgunPlayers = new HashSet<ulong>();
        internal static readonly Dictionary<ulong, int> MoltenChamberStacks = new Dictionary<ulong, int>();
        internal static readonly Dictionary<ulong, float> MoltenChamberLastShotAt = new Dictionary<ulong, float>();
        internal static readonly Dictionary<ulong, float> MoltenChamberNextDecayAt = new Dictionary<ulong, float>();
        /// <summary>
        /// A scratch list and per-player update counts that sit beside the molten chamber maps.
        /// ClearMoltenChamberState empties them together with the stacks.
        /// </summary>
        internal static readonly List<ulong> MoltenChamberExpiredPlayers = new List<ulong>();
        internal static readonly Dictionary<ulong, int> MoltenChamberDecayUpdates = new Dictionary<ulong, int>();
        internal static readonly Dictionary<ulong, int> MagazineKillCounts = new Dictionary<ulong, int>();
        internal static readonly Dictionary<ulong, bool> SettlementReloadReady = new Dictionary<ulong, bool>();
        internal static readonly Dictionary<int, bool> ReloadingLastFrame = new Dictionary<int, bool>();
        internal static readonly Dictionary<ulong, int> WeakspotStreaksByPlayer = new Dictionary<ulong, int>();
        internal static readonly Dictionary<ulong, float> PrecisionRecycleReadyAt = new Dictionary<ulong, float>();
        internal static readonly Dictionary<ulong, int> PrecisionRecycleRefundCounts = new Dictionary<ulong, int>();
        /// <summary>
        /// Counts eight maps. ChamberShotgunPlayers, four of the molten chamber collections and
        /// PrecisionRecycleRefundCounts are left out, so the result can be zero while those still
        /// hold entries.
        /// </summary>
        internal static int StateCount =>
            ChamberNextReadyAt.Count +
            ChamberShotExpiresAt.Count +
            MoltenChamberStacks.Count +
            MagazineKillCounts.Count +
            SettlementReloadReady.Count +
            ReloadingLastFrame.Count +
            WeakspotStreaksByPlayer.Count +
            PrecisionRecycleReadyAt.Count;

        public void Reset() => ResetState();
        public void Tick(float now) => TickState(now);

        /// <summary>
        /// For example, ChamberDamageMultiplier goes back to 3.0, MoltenChamberMaxStacks to 200 and
        /// SettlementKillsRequired to 3, matching the initializers, before ClearRuntimeState runs.
        /// </summary>
        internal static void ResetState()
        {
            ChamberActive = false; ChamberDamageMultiplier = 3.0f; ChamberReadySeconds = 3.0f;
            MoltenChamberActive = false; MoltenChamberDamagePercentPerStack = 0.01f; MoltenChamberGraceSeconds = 0.5f; MoltenChamberDecayIntervalSeconds = 0.05f; MoltenChamberMaxStacks = 200;
            SettlementProtocolActive = false; SettlementKillsRequired = 3; SettlementReloadSpeedPercent = 1.25f;
            PrecisionRecycleActive = false; PrecisionRecycleCooldownSeconds = 0.5f;
            MobileFireActive = false; MobileFireAllowReloadWhileRunning = true; MobileFireAllowAimWhileRunning = true; MobileFireAllowFalling = false;
            ClearRuntimeState();
        }

        internal static void ClearRuntimeState()
        {
            ChamberNextReadyAt.Clear(); ChamberShotExpiresAt.Clear(); ChamberShotgunPlayers.Clear();
            // Delegates to ClearMoltenChamberState, so the five molten chamber collections are
            // emptied by the same code here and wherever that method is called on its own.
            ClearMoltenChamberState();
            MagazineKillCounts.Clear(); SettlementReloadReady.Clear(); ReloadingLastFrame.Clear();
            WeakspotStreaksByPlayer.Clear(); PrecisionRecycleReadyAt.Clear(); PrecisionRecycleRefundCounts.Clear();
        }

        internal static void ClearMoltenChamberState()
        {
            MoltenChamberStacks.Clear(); MoltenChamberLastShotAt.Clear(); MoltenChamberNextDecayAt.Clear(); MoltenChamberDecayUpdates.Clear(); MoltenChamberExpiredPlayers.Clear();
        }

        internal static void TickState(float now) => RogueGameplayRuntime.TickMoltenChamber(now);
    }
}
