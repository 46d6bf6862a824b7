/*
 * Holds per-run enemy effect switches, their tuning values and per-enemy tracking tables in static
 * members, so every instance of this service reads and writes the same state. Reset returns
 * switches and tuning to their defaults and then empties the tables. Tick passes the current time
 * to RogueGameplayRuntime, first to combat regeneration and then to the blood-debt drain.
 * ClearRuntimeState can also be called on its own to drop tracked enemies without changing which
 * effects are switched on. Limb health overrides are written back onto the live limbs before their
 * table is emptied.
 */
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Effects;
using Player;
using StateMachines;
using UnityEngine;
using Agents;
using Enemies;
using QualeTra.Localization;
using ChainedPuzzles;
using Enemies.SeasonalVariations;
using Gear;


namespace QualeTra.Runtime.Services
{
    public sealed class EnemyStateRuntime : IRogueRuntimeService
    {
        internal const float ToxicMutationIncomingDamageDedupeWindow = 0.05f;
        internal const int ToxicMutationDisinfectionEffectInterval = 5;
        /// <summary>
        /// Scheduled times for the next blood-debt bleed and the next regeneration tick.
        /// ClearRuntimeState sets both to 0, so no schedule carries into the next run.
        /// </summary>
        internal static float _nextBloodDebtBleedAt;
        internal static float _nextCombatEnemyRegenerationTickAt;

        public static bool BloodDebtActive { get; set; }
        public static bool BloodDebtDrainEnabled { get; internal set; }
        internal static bool BloodDebtCombatStateActive { get; set; }
        public static bool ExplosiveHeadActive { get; set; }
        public static bool GiantRegenerationActive { get; set; }
        public static bool BrattyRegenerationActive { get; set; }
        public static float BrattyRegenerationHealPerSecond { get; set; } = 5f;
        public static bool ToxicMutationActive { get; set; }
        public static float ToxicMutationMeleeInfectionOnEnemyAttack { get; set; } = ToxicMutationIncomingDamageDedupeWindow;
        public static float ToxicMutationRangedInfectionOnEnemyAttack { get; set; } = 0.02f;
        public static float ToxicMutationWeakspotKillDisinfection { get; set; } = 0.03f;
        public static bool SluggishNervesActive { get; set; }
        public static float SluggishNervesStaggerDamageMultiplier { get; set; } = 0.5f;

        // 供插件 Runtime 只读统计扫描这些敌人级状态；不要改它们的生命周期职责。
        internal static readonly Dictionary<ulong, float> ToxicMutationInfectionReadyAt = new();
        internal static readonly Dictionary<ulong, int> ToxicMutationDisinfectionCounts = new();
        /// <summary>
        /// Regeneration and blood-debt tracking are keyed by enemy id. Each entry holds the enemy
        /// and the time until which it stays tracked.
        /// </summary>
        internal static readonly Dictionary<ulong, CombatEnemyRegenState> CombatEnemyRegeneration = new();
        internal static readonly Dictionary<ulong, CombatEnemyRegenState> BloodDebtCombatEnemies = new();
        /// <summary>
        /// Keyed by an int, unlike the ulong enemy ids used by the other tables. Each value keeps a
        /// limb's health from before the override so it can be put back.
        /// </summary>
        internal static readonly Dictionary<int, BrattyRegenerationLimbHealthState> BrattyRegenerationLimbHealthOverrides = new();
        /// <summary>
        /// Scratch lists for ids whose tracking has run out. They are cleared on reset but are not
        /// counted in StateCount.
        /// </summary>
        internal static readonly List<ulong> CombatEnemyRegenerationExpiredEnemies = new();
        internal static readonly List<ulong> BloodDebtExpiredCombatEnemies = new();
        /// <summary>
        /// Sums the entries of the five tables and leaves out the two expired-id lists.
        /// </summary>
        internal static int StateCount => ToxicMutationInfectionReadyAt.Count + ToxicMutationDisinfectionCounts.Count + CombatEnemyRegeneration.Count + BloodDebtCombatEnemies.Count + BrattyRegenerationLimbHealthOverrides.Count;

        public void Reset()
        {
            ResetState();
        }

        public void Tick(float now)
        {
            // Keep state lifetime mechanical and isolated here. Effect rules stay in RogueGameplayRuntime.
            TickRegenerationState(now);
            TickBloodDebtState(now);
        }

        /// <summary>
        /// Each property is set back to the same value as its initializer, so a default has to be
        /// changed in both places.
        /// </summary>
        internal static void ResetState()
        {
            BloodDebtActive = false;
            BloodDebtDrainEnabled = false;
            BloodDebtCombatStateActive = false;
            ExplosiveHeadActive = false;
            GiantRegenerationActive = false;
            BrattyRegenerationActive = false;
            BrattyRegenerationHealPerSecond = 5f;
            ToxicMutationActive = false;
            ToxicMutationMeleeInfectionOnEnemyAttack = ToxicMutationIncomingDamageDedupeWindow;
            ToxicMutationRangedInfectionOnEnemyAttack = 0.02f;
            ToxicMutationWeakspotKillDisinfection = 0.03f;
            SluggishNervesActive = false;
            SluggishNervesStaggerDamageMultiplier = 0.5f;
            ClearRuntimeState();
        }

        /// <summary>
        /// Also turns off the two blood-debt flags, so a call to this method alone still disables
        /// the drain and the combat state.
        /// </summary>
        internal static void ClearRuntimeState()
        {
            ToxicMutationInfectionReadyAt.Clear();
            ToxicMutationDisinfectionCounts.Clear();
            CombatEnemyRegeneration.Clear();
            BloodDebtCombatEnemies.Clear();
            // Runs before the tables are reset, so overridden limbs get their saved health back.
            // Without it, those limbs would keep the changed values with no record left to undo
            // them.
            RestoreBrattyRegenerationLimbHealthState();
            CombatEnemyRegenerationExpiredEnemies.Clear();
            BloodDebtExpiredCombatEnemies.Clear();
            BloodDebtDrainEnabled = false;
            BloodDebtCombatStateActive = false;
            _nextBloodDebtBleedAt = 0f;
            _nextCombatEnemyRegenerationTickAt = 0f;
        }

        internal static void RestoreBrattyRegenerationLimbHealthState()
        {
            // An empty table means no limb was changed, so nothing is written.
            if (BrattyRegenerationLimbHealthOverrides.Count == 0)
            {
                return;
            }

            foreach (var state in BrattyRegenerationLimbHealthOverrides.Values)
            {
                state.Restore();
            }
            BrattyRegenerationLimbHealthOverrides.Clear();
        }

        internal static void TickRegenerationState(float now)
        {
            RogueGameplayRuntime.TickCombatEnemyRegeneration(now);
        }

        internal static void TickBloodDebtState(float now)
        {
            RogueGameplayRuntime.TickBloodDebtDrain(now);
        }
    }

    /// <summary>
    /// Immutable pair of a tracked enemy and the time its tracking ends. To extend tracking, a new
    /// value has to be stored.
    /// </summary>
    internal readonly struct CombatEnemyRegenState
    {
        public CombatEnemyRegenState(EnemyAgent enemy, float trackedUntil)
        {
            Enemy = enemy;
            TrackedUntil = trackedUntil;
        }

        public EnemyAgent Enemy { get; }
        public float TrackedUntil { get; }
    }

    internal sealed class BrattyRegenerationLimbHealthState
    {
        public BrattyRegenerationLimbHealthState(Dam_EnemyDamageLimb limb, float healthMax, float health)
        {
            Limb = limb;
            HealthMax = healthMax;
            Health = health;
        }

        public Dam_EnemyDamageLimb Limb { get; }
        public float HealthMax { get; }
        public float Health { get; }

        /// <summary>
        /// Writes the saved maximum back and clamps health to it. For example, a saved max of 100
        /// and a saved health of 120 give a health of 100. A null limb is skipped.
        /// </summary>
        public void Restore()
        {
            if (Limb == null)
            {
                return;
            }

            Limb.m_healthMax = HealthMax;
            Limb.m_health = Mathf.Min(HealthMax, Health);
        }
    }
}
