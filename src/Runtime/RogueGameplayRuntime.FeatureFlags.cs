/*
 * Exposes the game mode's feature switches and tuning values as static properties on this partial
 * runtime class. Some are stored here, while most forward reads and writes to per-area runtimes
 * such as scan, melee, weapon, resource, player buff and enemy state. GetActiveFeatureFlags folds
 * those switches, plus the active-skill and card runtimes, into one RogueFeatureFlags bitmask, and
 * HasRelevantFeatureActive tests a caller's mask against it. The count properties add up the sizes
 * of per-enemy and per-player state collections. Initialize stores the event dispatcher and
 * modifier registry before resetting the flags, and the blood debt methods arm or clear corruption
 * state.
 */
using System;
using System.Collections.Generic;
using GameData;
using Player;
using UnityEngine;
using Enemies;
using GTFO.API;
using Agents;
using BepInEx.Configuration;
using Gear;
using LevelGeneration;
using CellMenu;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.UI;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Dash;
using QualeTra.Runtime.Services;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        /// <summary>
        /// Stored directly on this class rather than forwarded; in this file both feed only the
        /// FoamEffects bit of GetActiveFeatureFlags.
        /// </summary>
        public static bool DoorSealExpertActive { get; set; }
        public static bool FoamChargeActive { get; set; }
        /// <summary>
        /// Forwarding property: the value lives in ScanEffectRuntime, so a write here and a write
        /// there are the same write and no second copy needs keeping in sync. The same pattern
        /// holds for every get/set pair below.
        /// </summary>
        public static bool TrackingCalibrationActive
        {
            get => ScanEffectRuntime.TrackingCalibrationActive;
            set => ScanEffectRuntime.TrackingCalibrationActive = value;
        }
        public static float TrackingCalibrationDamagePercent
        {
            get => ScanEffectRuntime.TrackingCalibrationDamagePercent;
            set => ScanEffectRuntime.TrackingCalibrationDamagePercent = value;
        }
        /// <summary>
        /// The field medic group forwards to FieldMedicRuntime; the active switch contributes both
        /// PlayerBuffs and InteractionEffects to the feature mask.
        /// </summary>
        public static bool FieldMedicActive
        {
            get => FieldMedicRuntime.Active;
            set => FieldMedicRuntime.Active = value;
        }
        public static float FieldMedicReviveSpeedPercent
        {
            get => FieldMedicRuntime.ReviveSpeedPercent;
            set => FieldMedicRuntime.ReviveSpeedPercent = value;
        }
        public static float FieldMedicRevivedMoveSpeedPercent
        {
            get => FieldMedicRuntime.RevivedMoveSpeedPercent;
            set => FieldMedicRuntime.RevivedMoveSpeedPercent = value;
        }
        public static float FieldMedicDebuffSeconds
        {
            get => FieldMedicRuntime.DebuffSeconds;
            set => FieldMedicRuntime.DebuffSeconds = value;
        }
        public static float FieldMedicDamageReductionPercent
        {
            get => FieldMedicRuntime.DamageReductionPercent;
            set => FieldMedicRuntime.DamageReductionPercent = value;
        }
        public static float FieldMedicProtectionSeconds
        {
            get => FieldMedicRuntime.ProtectionSeconds;
            set => FieldMedicRuntime.ProtectionSeconds = value;
        }
        /// <summary>
        /// The backstab values live in MeleeEffectRuntime; only the active switch takes part in the
        /// MeleeEffects bit, while the two damage percents are just passed through.
        /// </summary>
        public static bool BackstabProtocolActive
        {
            get => MeleeEffectRuntime.BackstabProtocolActive;
            set => MeleeEffectRuntime.BackstabProtocolActive = value;
        }
        public static float BackstabProtocolBackDamagePercent
        {
            get => MeleeEffectRuntime.BackstabProtocolBackDamagePercent;
            set => MeleeEffectRuntime.BackstabProtocolBackDamagePercent = value;
        }
        public static float BackstabProtocolFrontDamagePercent
        {
            get => MeleeEffectRuntime.BackstabProtocolFrontDamagePercent;
            set => MeleeEffectRuntime.BackstabProtocolFrontDamagePercent = value;
        }
        /// <summary>
        /// The precision recycle switch sets the WeaponEffects bit; its cooldown value has no
        /// effect on flag computation.
        /// </summary>
        public static bool PrecisionRecycleActive
        {
            get => WeaponEffectRuntime.PrecisionRecycleActive;
            set => WeaponEffectRuntime.PrecisionRecycleActive = value;
        }
        public static float PrecisionRecycleCooldownSeconds
        {
            get => WeaponEffectRuntime.PrecisionRecycleCooldownSeconds;
            set => WeaponEffectRuntime.PrecisionRecycleCooldownSeconds = value;
        }
        /// <summary>
        /// The data backflow values forward to ResourceEffectRuntime; its DataBackflowTaggedUntil
        /// collection is also counted in EnemyRuntimeStateCount.
        /// </summary>
        public static bool DataBackflowActive
        {
            get => ResourceEffectRuntime.DataBackflowActive;
            set => ResourceEffectRuntime.DataBackflowActive = value;
        }
        public static float DataBackflowToolChance
        {
            get => ResourceEffectRuntime.DataBackflowToolChance;
            set => ResourceEffectRuntime.DataBackflowToolChance = value;
        }
        public static float DataBackflowToolRel
        {
            get => ResourceEffectRuntime.DataBackflowToolRel;
            set => ResourceEffectRuntime.DataBackflowToolRel = value;
        }
        public static float DataBackflowAmmoChance
        {
            get => ResourceEffectRuntime.DataBackflowAmmoChance;
            set => ResourceEffectRuntime.DataBackflowAmmoChance = value;
        }
        public static float DataBackflowAmmoRel
        {
            get => ResourceEffectRuntime.DataBackflowAmmoRel;
            set => ResourceEffectRuntime.DataBackflowAmmoRel = value;
        }
        /// <summary>
        /// Both switches are stored here. Crossfire feeds EnemyStateEffects, and buffer padding
        /// feeds PlayerBuffs.
        /// </summary>
        public static bool CrossfireActive { get; set; }
        public static bool BufferPaddingActive { get; set; }
        /// <summary>
        /// Neural overclock sets two bits at once, PlayerBuffs and InteractionEffects.
        /// </summary>
        public static bool NeuralOverclockActive
        {
            get => PlayerBuffRuntime.NeuralOverclockActive;
            set => PlayerBuffRuntime.NeuralOverclockActive = value;
        }
        public static float NeuralOverclockResponseSpeedPercent
        {
            get => PlayerBuffRuntime.NeuralOverclockResponseSpeedPercent;
            set => PlayerBuffRuntime.NeuralOverclockResponseSpeedPercent = value;
        }
        public static float NeuralOverclockHealingLimitPercent
        {
            get => PlayerBuffRuntime.NeuralOverclockHealingLimitPercent;
            set => PlayerBuffRuntime.NeuralOverclockHealingLimitPercent = value;
        }
        /// <summary>
        /// Chronic therapy settings live in PlayerBuffRuntime, whose ChronicTherapyStates
        /// collection is counted in PlayerBuffStateCount.
        /// </summary>
        public static bool ChronicTherapyActive
        {
            get => PlayerBuffRuntime.ChronicTherapyActive;
            set => PlayerBuffRuntime.ChronicTherapyActive = value;
        }
        public static float ChronicTherapyDurationSeconds
        {
            get => PlayerBuffRuntime.ChronicTherapyDurationSeconds;
            set => PlayerBuffRuntime.ChronicTherapyDurationSeconds = value;
        }
        public static float ChronicTherapyHealPerSecondPercent
        {
            get => PlayerBuffRuntime.ChronicTherapyHealPerSecondPercent;
            set => PlayerBuffRuntime.ChronicTherapyHealPerSecondPercent = value;
        }
        /// <summary>
        /// Death sentence is the one scan switch that also sets EnemyStateEffects, in addition to
        /// ScanEffects.
        /// </summary>
        public static bool DeathSentenceActive
        {
            get => ScanEffectRuntime.DeathSentenceActive;
            set => ScanEffectRuntime.DeathSentenceActive = value;
        }
        public static int DeathSentenceMaxMarkedEnemies
        {
            get => ScanEffectRuntime.DeathSentenceMaxMarkedEnemies;
            set => ScanEffectRuntime.DeathSentenceMaxMarkedEnemies = value;
        }
        public static float DeathSentenceDamagePercent
        {
            get => ScanEffectRuntime.DeathSentenceDamagePercent;
            set => ScanEffectRuntime.DeathSentenceDamagePercent = value;
        }
        public static float DeathSentenceSpreadRadius
        {
            get => ScanEffectRuntime.DeathSentenceSpreadRadius;
            set => ScanEffectRuntime.DeathSentenceSpreadRadius = value;
        }
        /// <summary>
        /// The infrared core, efficient tracking and ultimate bio scanner switches below each set
        /// only ScanEffects; their radius, interval and speed values don't enter the mask.
        /// </summary>
        public static bool InfraredCoreActive
        {
            get => ScanEffectRuntime.InfraredCoreActive;
            set => ScanEffectRuntime.InfraredCoreActive = value;
        }
        public static bool EfficientTrackingActive
        {
            get => ScanEffectRuntime.EfficientTrackingActive;
            set => ScanEffectRuntime.EfficientTrackingActive = value;
        }
        public static float EfficientTrackingSpeedPercent
        {
            get => ScanEffectRuntime.EfficientTrackingSpeedPercent;
            set => ScanEffectRuntime.EfficientTrackingSpeedPercent = value;
        }
        public static bool UltimateBioScannerActive
        {
            get => ScanEffectRuntime.UltimateBioScannerActive;
            set => ScanEffectRuntime.UltimateBioScannerActive = value;
        }
        public static float UltimateBioScannerRadius
        {
            get => ScanEffectRuntime.UltimateBioScannerRadius;
            set => ScanEffectRuntime.UltimateBioScannerRadius = value;
        }
        public static float UltimateBioScannerInterval
        {
            get => ScanEffectRuntime.UltimateBioScannerInterval;
            set => ScanEffectRuntime.UltimateBioScannerInterval = value;
        }
        public static float UltimateBioScannerEfficientInterval
        {
            get => ScanEffectRuntime.UltimateBioScannerEfficientInterval;
            set => ScanEffectRuntime.UltimateBioScannerEfficientInterval = value;
        }
        /// <summary>
        /// Stored here; in this file it feeds only the EnemyStateEffects bit.
        /// </summary>
        public static bool BoneChillMarkActive { get; set; }
        /// <summary>
        /// The emergency evasion values forward to PlayerBuffRuntime; only the active switch is
        /// read by GetActiveFeatureFlags, where it sets PlayerBuffs.
        /// </summary>
        public static bool EmergencyEvasionActive
        {
            get => PlayerBuffRuntime.EmergencyEvasionActive;
            set => PlayerBuffRuntime.EmergencyEvasionActive = value;
        }
        public static float EmergencyEvasionWindowSeconds
        {
            get => PlayerBuffRuntime.EmergencyEvasionWindowSeconds;
            set => PlayerBuffRuntime.EmergencyEvasionWindowSeconds = value;
        }
        public static float EmergencyEvasionDamageThresholdPercent
        {
            get => PlayerBuffRuntime.EmergencyEvasionDamageThresholdPercent;
            set => PlayerBuffRuntime.EmergencyEvasionDamageThresholdPercent = value;
        }
        public static float EmergencyEvasionHealPercent
        {
            get => PlayerBuffRuntime.EmergencyEvasionHealPercent;
            set => PlayerBuffRuntime.EmergencyEvasionHealPercent = value;
        }
        public static float EmergencyEvasionMovePercent
        {
            get => PlayerBuffRuntime.EmergencyEvasionMovePercent;
            set => PlayerBuffRuntime.EmergencyEvasionMovePercent = value;
        }
        public static float EmergencyEvasionMoveSeconds
        {
            get => PlayerBuffRuntime.EmergencyEvasionMoveSeconds;
            set => PlayerBuffRuntime.EmergencyEvasionMoveSeconds = value;
        }
        public static float EmergencyEvasionCooldownSeconds
        {
            get => PlayerBuffRuntime.EmergencyEvasionCooldownSeconds;
            set => PlayerBuffRuntime.EmergencyEvasionCooldownSeconds = value;
        }
        /// <summary>
        /// Skilled hands sets WeaponEffects; the reload time multiplier is passed through
        /// unchanged.
        /// </summary>
        public static bool SkilledHandsActive
        {
            get => SkilledHandsRuntime.Active;
            set => SkilledHandsRuntime.Active = value;
        }
        public static float SkilledHandsReloadTimeMultiplier
        {
            get => SkilledHandsRuntime.ReloadTimeMultiplier;
            set => SkilledHandsRuntime.ReloadTimeMultiplier = value;
        }
        /// <summary>
        /// Only MobileFireActive reaches the feature mask. The three Allow sub-switches below are
        /// forwarded but never read in this file.
        /// </summary>
        public static bool MobileFireActive
        {
            get => WeaponEffectRuntime.MobileFireActive;
            set => WeaponEffectRuntime.MobileFireActive = value;
        }
        public static bool MobileFireAllowReloadWhileRunning
        {
            get => WeaponEffectRuntime.MobileFireAllowReloadWhileRunning;
            set => WeaponEffectRuntime.MobileFireAllowReloadWhileRunning = value;
        }
        public static bool MobileFireAllowAimWhileRunning
        {
            get => WeaponEffectRuntime.MobileFireAllowAimWhileRunning;
            set => WeaponEffectRuntime.MobileFireAllowAimWhileRunning = value;
        }
        public static bool MobileFireAllowFalling
        {
            get => WeaponEffectRuntime.MobileFireAllowFalling;
            set => WeaponEffectRuntime.MobileFireAllowFalling = value;
        }
        /// <summary>
        /// Bratty regeneration counts as a corruption effect: it sets both EnemyStateEffects and
        /// CorruptionEffects, and ResetCorruptionRuntimeFlags turns it off and puts its heal rate
        /// back to 5 per second.
        /// </summary>
        public static bool BrattyRegenerationActive
        {
            get => EnemyStateRuntime.BrattyRegenerationActive;
            set => EnemyStateRuntime.BrattyRegenerationActive = value;
        }
        public static float BrattyRegenerationHealPerSecond
        {
            get => EnemyStateRuntime.BrattyRegenerationHealPerSecond;
            set => EnemyStateRuntime.BrattyRegenerationHealPerSecond = value;
        }
        /// <summary>
        /// The toxic mutation infection and disinfection amounts are reset to 0.05, 0.02 and 0.03
        /// by ResetCorruptionRuntimeFlags.
        /// </summary>
        public static bool ToxicMutationActive
        {
            get => EnemyStateRuntime.ToxicMutationActive;
            set => EnemyStateRuntime.ToxicMutationActive = value;
        }
        public static float ToxicMutationMeleeInfectionOnEnemyAttack
        {
            get => EnemyStateRuntime.ToxicMutationMeleeInfectionOnEnemyAttack;
            set => EnemyStateRuntime.ToxicMutationMeleeInfectionOnEnemyAttack = value;
        }
        public static float ToxicMutationRangedInfectionOnEnemyAttack
        {
            get => EnemyStateRuntime.ToxicMutationRangedInfectionOnEnemyAttack;
            set => EnemyStateRuntime.ToxicMutationRangedInfectionOnEnemyAttack = value;
        }
        public static float ToxicMutationWeakspotKillDisinfection
        {
            get => EnemyStateRuntime.ToxicMutationWeakspotKillDisinfection;
            set => EnemyStateRuntime.ToxicMutationWeakspotKillDisinfection = value;
        }
        /// <summary>
        /// Sluggish nerves is another corruption switch; its stagger damage multiplier defaults
        /// back to 0.50 on corruption reset.
        /// </summary>
        public static bool SluggishNervesActive
        {
            get => EnemyStateRuntime.SluggishNervesActive;
            set => EnemyStateRuntime.SluggishNervesActive = value;
        }
        public static float SluggishNervesStaggerDamageMultiplier
        {
            get => EnemyStateRuntime.SluggishNervesStaggerDamageMultiplier;
            set => EnemyStateRuntime.SluggishNervesStaggerDamageMultiplier = value;
        }
        /// <summary>
        /// Gates the managed pierce budget below and sets both WeaponEffects and
        /// AdvancedWeaponRayEffects.
        /// </summary>
        public static bool PenetrationProtocolActive { get; set; }
        /// <summary>
        /// Clamps the configured pierce limit to at least 1, so a zero or negative setting still
        /// allows one pierce.
        /// </summary>
        public static int PenetrationProtocolLogicalPierceLimit => Math.Max(1, PenetrationProtocolPierceLimit);
        /// <summary>
        /// When the protocol is off, the budget equals the logical limit. When it is on, the budget
        /// is eight times that limit, capped at 200 but never below the logical limit. Examples: a
        /// limit of 3 gives 24; a limit of 30 gives 240, capped to 200; a limit of 250 gives 2000,
        /// capped to 200, and then raised back to 250 by the final Max.
        /// </summary>
        public static int PenetrationProtocolManagedPierceBudget
        {
            get
            {
                var logicalLimit = PenetrationProtocolLogicalPierceLimit;
                if (!PenetrationProtocolActive)
                {
                    return logicalLimit;
                }

                // Multiplying in long keeps a very large limit from overflowing int before the cap
                // is applied, so the cast after Math.Min always fits.
                var managedBudget = logicalLimit * 8L;
                var capped = (int)Math.Min(200L, managedBudget);
                return Math.Max(logicalLimit, capped);
            }
        }
        public static bool EtherealizationActive { get; set; }
        /// <summary>
        /// These range settings have private setters, so only code inside this class can change
        /// them. The override switch feeds WeaponEffects and AdvancedWeaponRayEffects.
        /// </summary>
        public static bool WeaponRangeOverrideActive { get; private set; }
        public static float WeaponRangeAdditiveMeters { get; private set; }
        public static float WeaponRangeMinimumMeters { get; private set; }
        public static float WeaponRangeMaximumMeters { get; private set; }
        public static bool WeaponRangeUseAimDirection { get; private set; }
        public static bool SilentProtocolActive { get; set; }

        /// <summary>
        /// This is the value view of KnownPlayers, handed out as a read-only collection. A
        /// non-empty KnownPlayers is what sets the PlayerRegistration bit.
        /// </summary>
        public static IReadOnlyCollection<PlayerAgent> Players => KnownPlayers.Values;
        public static int KnownPlayerCount => KnownPlayers.Count;
        /// <summary>
        /// This sums entries across every enemy-keyed collection, so an enemy tracked in several of
        /// them is counted once per collection. The result is an entry total, not a count of
        /// distinct enemies.
        /// </summary>
        public static int EnemyRuntimeStateCount =>
            RecentEnemyDamage.Count
            + StrongGlueDamageBasesByEnemy.Count
            + StrongGlueFoamTimeUntilByEnemy.Count
            + RewardEscalationRuntime.RuntimeStateCount
            + WavePressureRuntime.RuntimeStateCount
            + RecentAttackersByEnemy.Count
            + ResourceEffectRuntime.DataBackflowTaggedUntil.Count
            + EtherealizationColliderCache.Count;
        /// <summary>
        /// Counts only the recent-damage history, which is one term of EnemyRuntimeStateCount.
        /// </summary>
        public static int EnemyHitHistoryCount => RecentEnemyDamage.Count;
        /// <summary>
        /// Adds up per-player state across the buff, medic, melee, move speed, dash, temporary
        /// health and skill runtimes. Forbidden agitation adds a flat 1 when any skill exists
        /// instead of a per-player count.
        /// </summary>
        public static int PlayerBuffStateCount =>
            PlayerBuffRuntime.StressResponseStatuses.Count
            + PlayerBuffRuntime.ChronicTherapyStates.Count
            + FieldMedicRuntime.StateCount
            + MeleeEffectRuntime.SoulSiphonStacks.Count
            + AppliedMoveSpeedBonuses.Count
            + RogueDashRuntime.StateCount
            + TempHealthRuntime.StateCount
            + RogueTempHealthPulseRuntime.StateCount
            + RogueEscapePlanRuntime.StateCount
            + RogueFocusStanceRuntime.StateCount
            + (RogueForbiddenAgitationRuntime.HasAnySkill ? 1 : 0);

        /// <summary>
        /// Recomputes the whole mask on every call and returns true if any requested bit is set.
        /// Passing RogueFeatureFlags.None always yields false.
        /// </summary>
        public static bool HasRelevantFeatureActive(RogueFeatureFlags flags)
        {
            return (GetActiveFeatureFlags() & flags) != RogueFeatureFlags.None;
        }

        /// <summary>
        /// Starts from None and ORs in one bit per block. Blocks can overlap, so one switch may set
        /// several bits. For example, DeathSentenceActive alone yields ScanEffects |
        /// EnemyStateEffects, plus PlayerRegistration if any player is known.
        /// </summary>
        public static RogueFeatureFlags GetActiveFeatureFlags()
        {
            var flags = RogueFeatureFlags.None;

            // Player registration depends only on whether any player is known, not on any feature
            // switch.
            if (KnownPlayers.Count > 0)
            {
                flags |= RogueFeatureFlags.PlayerRegistration;
            }

            // Any one of these player, active-skill or card conditions sets PlayerBuffs.
            if (StressResponseActive
                || FieldMedicActive
                || ChronicTherapyActive
                || NeuralOverclockActive
                || SilentProtocolActive
                || BufferPaddingActive
                || EmergencyEvasionActive
                || DeusExMachinaRuntime.Active
                || TempHealthRuntime.HasAnyTempHealth
                || RogueDashRuntime.HasAnyDash
                || RogueTempHealthPulseRuntime.HasAnySkill
                || RogueFireCoverageRuntime.HasAnySkill
                || RogueEscapePlanRuntime.HasAnySkill
                || RogueElementalActiveSkillRuntime.HasAnySkill
                || RogueDecoyProtocolRuntime.HasAnySkill
                || RogueFocusStanceRuntime.HasAnySkill
                || RogueForbiddenAgitationRuntime.HasAnySkill
                || RogueBlindJusticeRuntime.Active
                || ToolCardRuntime.HasFoamEffects
                || SecondWaveCardRuntime.HasPlayerBuffs)
            {
                flags |= RogueFeatureFlags.PlayerBuffs;
            }

            // Hyperplasia reaction sets the same PlayerBuffs bit in a separate check; ORing a bit
            // that is already set changes nothing.
            if (HyperplasiaReactionActive)
            {
                flags |= RogueFeatureFlags.PlayerBuffs;
            }

            // Auto-aim reaching its stage, a weapon range override, focus stance or blind justice
            // each count as weapon effects alongside the regular weapon switches.
            if (ChamberActive
                || MoltenChamberActive
                || SettlementProtocolActive
                || PrecisionRecycleActive
                || PenetrationProtocolActive
                || SkilledHandsActive
                || MobileFireActive
                || EtherealizationActive
                || RogueProfessionRuntime.AutoAimStageReached
                || WeaponRangeOverrideActive
                || RogueFocusStanceRuntime.HasAnySkill
                || RogueBlindJusticeRuntime.Active
                || SecondWaveCardRuntime.HasWeaponEffects)
            {
                flags |= RogueFeatureFlags.WeaponEffects;
            }

            // Silent protocol appears here and also in the PlayerBuffs block, so it sets both
            // bits.
            if (ColdBladeRhythmActive
                || SoulSiphonStrikeActive
                || BackstabProtocolActive
                || SilentProtocolActive
                || ProminentBladeRuntime.Active
                || SecondWaveCardRuntime.HasMeleeEffects)
            {
                flags |= RogueFeatureFlags.MeleeEffects;
            }

            if (MutualSupplyActive || BulletTaxActive || DataBackflowActive)
            {
                flags |= RogueFeatureFlags.ResourceEffects;
            }

            if (StableFormationActive
                || DefenseCalibrationActive
                || DeathSentenceActive
                || InfraredCoreActive
                || EfficientTrackingActive
                || UltimateBioScannerActive)
            {
                flags |= RogueFeatureFlags.ScanEffects;
            }

            // Defense calibration sets both ScanEffects and SentryEffects; tool cards can set
            // SentryEffects on their own.
            if (DefenseCalibrationActive || ToolCardRuntime.HasSentryEffects)
            {
                flags |= RogueFeatureFlags.SentryEffects;
            }

            // Every corruption switch of the later block is also listed here, so any active
            // corruption implies EnemyStateEffects as well as CorruptionEffects.
            if (TrackingCalibrationActive
                || DeathSentenceActive
                || BoneChillMarkActive
                || CrossfireActive
                || BloodDebtActive
                || ExplosiveHeadActive
                || GiantRegenerationActive
                || BrattyRegenerationActive
                || ToxicMutationActive
                || SluggishNervesActive
                || RogueTempHealthPulseRuntime.HasAnySkill
                || RogueFocusStanceRuntime.HasAnySkill
                || SecondWaveCardRuntime.HasEnemyStateEffects
                || ThirdWaveCardRuntime.HasEnemyStateEffects)
            {
                flags |= RogueFeatureFlags.EnemyStateEffects;
            }

            // Tool card foam effects set both FoamEffects and PlayerBuffs.
            if (RapidHardeningActive || DoorSealExpertActive || FoamChargeActive || ToolCardRuntime.HasFoamEffects)
            {
                flags |= RogueFeatureFlags.FoamEffects;
            }

            // The mine and barrier bits come only from ToolCardRuntime.
            if (ToolCardRuntime.HasMineEffects)
            {
                flags |= RogueFeatureFlags.MineEffects;
            }

            if (ToolCardRuntime.HasBarrierEffects)
            {
                flags |= RogueFeatureFlags.BarrierEffects;
            }

            // Interaction effects come from field medic, neural overclock, any dash or the
            // temporary health pulse skill.
            if (FieldMedicActive || NeuralOverclockActive || RogueDashRuntime.HasAnyDash || RogueTempHealthPulseRuntime.HasAnySkill)
            {
                flags |= RogueFeatureFlags.InteractionEffects;
            }

            // Corruption is set by the six corruption switches or by corruption effects reported
            // by the second- or third-wave card runtimes.
            if (BloodDebtActive || ExplosiveHeadActive || GiantRegenerationActive || BrattyRegenerationActive || ToxicMutationActive || SluggishNervesActive
                || SecondWaveCardRuntime.HasCorruptionEffects
                || ThirdWaveCardRuntime.HasCorruptionEffects)
            {
                flags |= RogueFeatureFlags.CorruptionEffects;
            }

            // This is a subset of the WeaponEffects conditions plus the second-wave ray card
            // check; it marks features that alter weapon rays.
            if (PenetrationProtocolActive
                || EtherealizationActive
                || RogueProfessionRuntime.AutoAimStageReached
                || WeaponRangeOverrideActive
                || SecondWaveCardRuntime.HasAdvancedWeaponRayEffects)
            {
                flags |= RogueFeatureFlags.AdvancedWeaponRayEffects;
            }

            // Enemy catch-up depends only on EnemyCatchupRuntime.IsEnabled, not on any switch in
            // this class.
            if (EnemyCatchupRuntime.IsEnabled)
            {
                flags |= RogueFeatureFlags.EnemyCatchup;
            }

            return flags;
        }

        /// <summary>
        /// Assigns the event dispatcher and modifier registry first, then calls ResetFlags, so each
        /// initialization runs the reset with the new dependencies already in place.
        /// </summary>
        public static void Initialize(RogueEventDispatcher events, RogueModifierRegistry modifiers)
        {
            Events = events;
            Modifiers = modifiers;
            ResetFlags();
        }

        /// <summary>
        /// Does nothing unless blood debt is active and the drain isn't armed yet, so repeated
        /// calls don't restart its timing. When arming, it clears the combat-state flag and zeroes
        /// the next-bleed timestamp, so no timing carries over from an earlier arming.
        /// </summary>
        public static void EnableBloodDebtDrain(float now)
        {
            if (!BloodDebtActive || BloodDebtDrainEnabled)
            {
                return;
            }

            BloodDebtDrainEnabled = true;
            BloodDebtCombatStateActive = false;
            EnemyStateRuntime._nextBloodDebtBleedAt = 0f;
            RogueLogger.Info("[BloodDebt] Runtime bleed armed. Drain starts 3s after combat music state begins.");
        }

        /// <summary>
        /// Turns off every corruption switch, disarms the blood debt drain and clears its timing,
        /// and puts each corruption tuning value back to its default.
        /// </summary>
        public static void ResetCorruptionRuntimeFlags()
        {
            BloodDebtActive = false;
            BloodDebtDrainEnabled = false;
            BloodDebtCombatStateActive = false;
            EnemyStateRuntime._nextBloodDebtBleedAt = 0f;
            ExplosiveHeadActive = false;
            GiantRegenerationActive = false;
            BrattyRegenerationActive = false;
            // These literals are the defaults the corruption tuning values return to after each
            // reset.
            BrattyRegenerationHealPerSecond = 5f;
            ToxicMutationActive = false;
            ToxicMutationMeleeInfectionOnEnemyAttack = 0.05f;
            ToxicMutationRangedInfectionOnEnemyAttack = 0.02f;
            ToxicMutationWeakspotKillDisinfection = 0.03f;
            SluggishNervesActive = false;
            SluggishNervesStaggerDamageMultiplier = 0.50f;
            // Runs after bratty regeneration is switched off; it restores the limb health
            // overrides tied to that effect.
            RestoreBrattyRegenerationLimbHealthOverrides();
            // Clearing the per-enemy toxic mutation tables keeps infection timing and disinfection
            // counts from leaking into the next activation.
            EnemyStateRuntime.ToxicMutationInfectionReadyAt.Clear();
            EnemyStateRuntime.ToxicMutationDisinfectionCounts.Clear();
            // The wave card runtimes keep their own corruption state. This reset clears it so the
            // CorruptionEffects bit no longer depends on their earlier values.
            SecondWaveCardRuntime.ResetCorruptionEffects();
            ThirdWaveCardRuntime.ResetCorruptionEffects();
        }
    }
}
