/*
 * Resets the static state of the roguelike card and effect runtime and keeps a lookup of player
 * agents under several kinds of id. ResetFlags is the deep reset: it turns card flags off, puts
 * tuning values back to defaults, empties the per-player and per-enemy tables, rewinds the timers
 * and resets the helper runtimes. ClearLevelRuntime empties most of the same tables and timers but
 * leaves card flags and tuning values alone, and it also forgets the registered players.
 * RegisterPlayer fills the player tables, and the lookup methods ask PlayerManager first, then
 * fall back to the remembered players. Card effects record their local owner per effect type,
 * using player 1 as a placeholder until the real local id can be resolved.
 */
using System;
using System.Collections.Generic;
using GameData;
using Player;
using Agents;
using Enemies;
using Plugins;
using QualeTra.Core;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Turns the card flags listed here off and writes their tuning fields back to literal
    /// defaults, so values changed during one run do not carry into the next. It then resets the
    /// helper runtimes, empties the shared tables, zeroes the scheduled-tick times and removes the
    /// reticle. Registered players in KnownPlayers are kept; only ClearLevelRuntime drops them.
    /// </summary>
    public static void ResetFlags()
    {
        MutualSupplyActive = false;
        // Tuning values are rewritten even though their flag is being switched off, so a later
        // activation starts from these numbers rather than from whatever was last in use.
        MutualSupplyMirrorRatio = 0.75f;
        CoordinatedHeavyStrikeActive = false;
        StressResponseActive = false;
        BloodDebtActive = false;
        BloodDebtDrainEnabled = false;
        BloodDebtCombatStateActive = false;
        ExplosiveHeadActive = false;
        GiantRegenerationActive = false;
        ChamberActive = false;
        ChamberDamageMultiplier = 3f;
        ChamberReadySeconds = 3f;
        MoltenChamberActive = false;
        MoltenChamberDamagePercentPerStack = 0.01f;
        MoltenChamberGraceSeconds = 0.50f;
        MoltenChamberDecayIntervalSeconds = 0.05f;
        // Takes the penetration pierce budget cap constant instead of a literal, so this stack
        // limit always equals that cap after a reset.
        MoltenChamberMaxStacks = PenetrationProtocolManagedPierceBudgetCap;
        HyperplasiaReactionActive = false;
        HyperplasiaReactionTempHealthRatio = 0.50f;
        HyperplasiaReactionMaxTempHealth = 100f;
        HyperplasiaReactionDecayPerSecond = 1f;
        SoulSiphonStrikeActive = false;
        SoulSiphonMeleeDamagePercent = 0.05f;
        SoulSiphonMaxStacks = 25;
        BulletTaxActive = false;
        BulletTaxAmmoStandardRel = 0.05f;
        BulletTaxAmmoSpecialRel = 0.05f;
        // A new set is allocated rather than the old one cleared, so code still holding the
        // previous set keeps its old contents and no longer sees this field's updates.
        BulletTaxLargeEnemyIds = new HashSet<uint>();
        BulletTaxLargeEnemyHealthThreshold = 40f;
        ColdBladeRhythmActive = false;
        ColdBladeChargeSpeedPercent = 1f;
        ColdBladeNextChargeSpeedPercent = 1f;
        ColdBladeNextChargeDuration = 8f;
        ColdBladeMaxStacks = 1;
        StableFormationActive = false;
        StableFormationDamageReductionPerExtraPlayer = 0.05f;
        StableFormationDamageBonusPercent = 0.05f;
        DefenseCalibrationActive = false;
        DefenseCalibrationLockSpeedPercent = 0.2f;
        DefenseCalibrationAmmoCostPercent = 0.3f;
        SettlementProtocolActive = false;
        SettlementKillsRequired = 3;
        SettlementReloadSpeedPercent = 1.25f;
        RapidHardeningActive = false;
        RapidHardeningFoamDurationMultiplier = 2f;
        DoorSealExpertActive = false;
        DoorSealExpertDurabilityPercent = 0.5f;
        FoamChargeActive = false;
        FoamChargeVolumePerDamage = 0.5f;
        TrackingCalibrationActive = false;
        TrackingCalibrationDamagePercent = 0.10f;
        // FieldMedicRuntime is touched twice: Reset here among the settings, and ClearRuntime
        // further down among the tables. SkilledHandsRuntime follows the same pattern.
        FieldMedicRuntime.Reset();
        BackstabProtocolActive = false;
        BackstabProtocolBackDamagePercent = 0.50f;
        BackstabProtocolFrontDamagePercent = 0f;
        PrecisionRecycleActive = false;
        PrecisionRecycleCooldownSeconds = 0.50f;
        DataBackflowActive = false;
        DataBackflowToolChance = 0.05f;
        DataBackflowToolRel = 0.05f;
        DataBackflowAmmoChance = 0.05f;
        DataBackflowAmmoRel = 0.05f;
        CrossfireActive = false;
        CrossfireWindowSeconds = 3f;
        CrossfireCooldownSeconds = 3f;
        CrossfireMaxHealthDamagePercent = 0.10f;
        BufferPaddingActive = false;
        BufferPaddingRadius = 20f;
        BufferPaddingCooldownSeconds = 3f;
        BufferPaddingStaggerDamage = 9999f;
        NeuralOverclockActive = false;
        NeuralOverclockResponseSpeedPercent = 1f;
        NeuralOverclockHealingLimitPercent = 1f;
        ChronicTherapyActive = false;
        ChronicTherapyDurationSeconds = 50f;
        ChronicTherapyHealPerSecondPercent = 0.01f;
        DeathSentenceActive = false;
        DeathSentenceMaxMarkedEnemies = 3;
        DeathSentenceDamagePercent = 0.15f;
        DeathSentenceSpreadRadius = 10f;
        InfraredCoreActive = false;
        EfficientTrackingActive = false;
        EfficientTrackingSpeedPercent = 0.5f;
        UltimateBioScannerActive = false;
        UltimateBioScannerRadius = 50f;
        UltimateBioScannerInterval = 16f;
        UltimateBioScannerEfficientInterval = 8f;
        BoneChillMarkActive = false;
        BoneChillMarkCooldownSeconds = 3f;
        EmergencyEvasionActive = false;
        EmergencyEvasionWindowSeconds = 3f;
        EmergencyEvasionDamageThresholdPercent = 0.50f;
        EmergencyEvasionHealPercent = 0.25f;
        EmergencyEvasionMovePercent = 0.50f;
        EmergencyEvasionMoveSeconds = 5f;
        EmergencyEvasionCooldownSeconds = 3f;
        SkilledHandsRuntime.Reset();
        MobileFireActive = false;
        MobileFireAllowReloadWhileRunning = true;
        MobileFireAllowAimWhileRunning = true;
        MobileFireAllowFalling = false;
        BrattyRegenerationActive = false;
        BrattyRegenerationHealPerSecond = 5f;
        ToxicMutationActive = false;
        ToxicMutationMeleeInfectionOnEnemyAttack = 0.05f;
        ToxicMutationRangedInfectionOnEnemyAttack = 0.02f;
        ToxicMutationWeakspotKillDisinfection = 0.03f;
        SluggishNervesActive = false;
        SluggishNervesStaggerDamageMultiplier = 0.5f;
        // Runs while PenetrationProtocolPierceOverrides still holds its entries; that table is
        // emptied only further down, after this restore.
        RestorePenetrationProtocolPierceOverrides();
        PenetrationProtocolActive = false;
        PenetrationProtocolPierceLimit = 20;
        EtherealizationActive = false;
        EtherealizationAutoAimAngle = 30f;
        EtherealizationAutoAimRange = 40f;
        // The weapon range override and the active runtime skin are dropped together with the
        // Etherealization settings just above.
        DisableWeaponRangeOverride();
        KrpWeaponSkinRuntime.ClearActiveRuntimeSkin();
        SilentProtocolActive = false;
        SilentProtocolCrouchMovePercent = 0.50f;
        SilentProtocolMeleeDamagePercent = 0.25f;
        // Move speed bonuses applied at runtime are restored before the dash and active-skill
        // runtimes are reset.
        RestoreRuntimeMoveSpeedBonuses();

        // The dash and active-skill runtimes are reset in the same order as in ClearLevelRuntime.
        QualeTra.Runtime.Dash.RogueDashRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueTempHealthPulseRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueFireCoverageRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueEscapePlanRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueElementalActiveSkillRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RoguePurifyingFlameRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueDecoyProtocolRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueFocusStanceRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueDimensionalAnchorRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueSiphonBlackHoleRuntime.Reset();
        RogueBlindJusticeRuntime.Reset();
        // A full Reset is used here, whereas ClearLevelRuntime calls
        // SecondWaveCardRuntime.ClearLevelRuntime instead.
        SecondWaveCardRuntime.Reset();
        ThirdWaveCardRuntime.Reset();
        DeusExMachinaRuntime.Reset();
        PlayerLifeStateRuntime.Clear();
        ProminentBladeRuntime.Reset();
        ToolCardRuntime.Reset();
        TempHealthRuntime.Reset();
        // With this table empty, IsLocalCardEffectOwner returns false for every effect until
        // RegisterLocalCardEffectOwner is called again for it.
        LocalCardEffectOwners.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.StressResponseStatuses.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.HealthBeforeChange.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.ActiveScanPlayers.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry.Clear();
        RecentEnemyDamage.Clear();
        LastFullChargeHits.Clear();
        CoordinatedStrikeCooldowns.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberNextReadyAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberShotExpiresAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberShotgunPlayers.Clear();
        ClearMoltenChamberRuntime();
        QualeTra.Runtime.Services.MeleeEffectRuntime.SoulSiphonStacks.Clear();
        QualeTra.Runtime.Services.MeleeEffectRuntime.LastMeleeHitsByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.MagazineKillCounts.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.SettlementReloadReady.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ReloadingLastFrame.Clear();
        LastBulletWeaponsByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.WeakspotStreaksByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleReadyAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleRefundCounts.Clear();
        FieldMedicRuntime.ClearRuntime();
        RecentAttackersByEnemy.Clear();
        CrossfireReadyAt.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.TrackingCalibrationBonusDamageByPlayer.Clear();
        CrossfireBonusDamageByPlayer.Clear();
        QualeTra.Runtime.Services.ResourceEffectRuntime.DataBackflowTaggedUntil.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DeathSentenceMarkedByEnemy.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.Clear();
        ClearInfraredHighlights();
        QualeTra.Runtime.Services.ScanEffectRuntime.EnemyScannerTuningByInstance.Clear();
        // The two trigger counters are plain integers, so they are zeroed rather than cleared.
        QualeTra.Runtime.Services.ResourceEffectRuntime.BulletTaxTriggerCount = 0;
        QualeTra.Runtime.Services.ResourceEffectRuntime.DataBackflowTriggerCount = 0;
        BufferPaddingReadyAt.Clear();
        ClearBufferPaddingRuntimeWork();
        BoneChillMarkReadyAt.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.RecentPlayerDamageByPlayer.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.EmergencyEvasionReadyAt.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.EmergencyEvasionActiveUntil.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationInfectionReadyAt.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationDisinfectionCounts.Clear();
        SkilledHandsRuntime.ClearRuntime();
        QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.BloodDebtCombatEnemies.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.ChronicTherapyStates.Clear();
        EtherealizationBlockedHealthByPlayer.Clear();
        RecentIncomingDamageModificationUntil.Clear();
        ReviveTargetsByInteraction.Clear();
        PenetrationProtocolPierceOverrides.Clear();
        PenetrationProtocolHitsByDamageSearch.Clear();
        PenetrationProtocolDamageSearchOrder.Clear();
        StrongGlueBaseFadeDurations.Clear();
        StrongGlueFoamTimeUntilByEnemy.Clear();
        StrongGlueBaseGlueFadeOutByEnemy.Clear();
        StrongGlueDamageBasesByEnemy.Clear();
        // RewardEscalationRuntime and WavePressureRuntime get a full Reset here, but
        // ClearLevelRuntime only calls their RestoreOverrides.
        RewardEscalationRuntime.Reset();
        WavePressureRuntime.Reset();
        RestoreBrattyRegenerationLimbHealthOverrides();
        // This method restores the strong glue balance overrides but does not empty
        // StrongGlueBalanceOverrides afterwards, unlike ClearLevelRuntime.
        RestoreStrongGlueBalanceOverrides();
        ClearEtherealizationTargetCaches();
        PlayerFlashlightEnabled.Clear();
        ProcessedEvents.Clear();
        TriggerGuard.Clear();
        BloodDebtCombatStateActive = false;
        // Next-tick timestamps go back to 0f, so no periodic check waits on a schedule carried
        // over from the previous run.
        QualeTra.Runtime.Services.EnemyStateRuntime._nextBloodDebtBleedAt = 0f;
        _nextPlayerRuntimeModifierAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._nextChronicTherapyTickAt = 0f;
        _nextStrongGlueMaintenanceAt = 0f;
        QualeTra.Runtime.Services.EnemyStateRuntime._nextCombatEnemyRegenerationTickAt = 0f;
        _nextEtherealizationEnemyRefreshAt = 0f;
        _nextEtherealizationShotSearchAt = 0f;
        _nextEtherealizationReticleSearchAt = 0f;
        QualeTra.Runtime.Services.ScanEffectRuntime._nextUltimateBioScannerAt = 0f;
        QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredHighlightMaintenanceAt = 0f;
        QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredVisibleRefreshAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._lastStressResponseIncomingDamageAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._lastStressResponseIncomingDamagePlayerId = 0UL;
        _etherealizationReticleTarget = null;
        _etherealizationLock = default;
        _etherealizationLastReticleTargetPos = UnityEngine.Vector3.zero;
        _etherealizationReticleProgress = 0f;
        _etherealizationReticleFireBlend = 0f;
        // Puts the last reticle fire time far in the past, so any time elapsed since the last
        // reticle shot reads as long ago.
        _etherealizationLastReticleFireAt = -999f;
        _etherealizationReticleTargetVisibleUntil = 0f;
        _unresolvedDamageSourceLogCount = 0;
        _singlePlayerFallbackLogCount = 0;
        _soulSiphonTraceLogCount = 0;
        _etherealizationWorldMask = 0;
        // Both penetration layer masks go back to UninitializedLayerMask. ClearLevelRuntime does
        // not touch these two masks.
        _penetrationProtocolWorldMask = UninitializedLayerMask;
        _penetrationProtocolEnemyMask = UninitializedLayerMask;
        _allowInternalHealthGrant = false;
        _deathSentenceIgnoreLimit = false;
        // Service reset and reticle destruction come last, after all tables and timers have been
        // cleared.
        ResetServices();
        DestroyEtherealizationReticle();
    }

    /// <summary>
    /// Clears per-level state between levels. Card flags and tuning values keep their current
    /// values, so active cards stay on. The helper runtimes, shared tables and timers are reset as
    /// in ResetFlags. Unlike ResetFlags, this method empties the player lookup tables, so players
    /// must be registered again.
    /// </summary>
    public static void ClearLevelRuntime()
    {
        RestorePenetrationProtocolPierceOverrides();
        RestoreRuntimeMoveSpeedBonuses();

        QualeTra.Runtime.Dash.RogueDashRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueTempHealthPulseRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueFireCoverageRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueEscapePlanRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueElementalActiveSkillRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RoguePurifyingFlameRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueDecoyProtocolRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueFocusStanceRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueDimensionalAnchorRuntime.Reset();
        QualeTra.Runtime.ActiveSkills.RogueSiphonBlackHoleRuntime.Reset();
        RogueBlindJusticeRuntime.Reset();
        DeusExMachinaRuntime.Reset();
        PlayerLifeStateRuntime.Clear();
        // SecondWaveCardRuntime gets its level-only clear here rather than a full Reset.
        SecondWaveCardRuntime.ClearLevelRuntime();
        ThirdWaveCardRuntime.Reset();
        ProminentBladeRuntime.Reset();
        ToolCardRuntime.Reset();
        TempHealthRuntime.Reset();
        // Only the overrides of these two runtimes are restored; the rest of their state survives
        // the level change.
        RewardEscalationRuntime.RestoreOverrides();
        WavePressureRuntime.RestoreOverrides();
        // Runs before StrongGlueBalanceOverrides is cleared further down, so the restore still
        // sees the recorded entries.
        RestoreStrongGlueBalanceOverrides();
        RestoreBrattyRegenerationLimbHealthOverrides();
        // All player tables are dropped. RegisterPlayer, called from most lookups in this class,
        // refills them the next time a player is resolved.
        KnownPlayers.Clear();
        LocalCardEffectOwners.Clear();
        KnownPlayersByAgentId.Clear();
        KnownPlayersByUnityId.Clear();
        // Clearing LoggedKnownPlayers makes each player's registration log again after the level
        // change.
        LoggedKnownPlayers.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.StressResponseStatuses.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.HealthBeforeChange.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.ActiveScanPlayers.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry.Clear();
        RecentEnemyDamage.Clear();
        LastFullChargeHits.Clear();
        CoordinatedStrikeCooldowns.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberNextReadyAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberShotExpiresAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ChamberShotgunPlayers.Clear();
        ClearMoltenChamberRuntime();
        QualeTra.Runtime.Services.MeleeEffectRuntime.SoulSiphonStacks.Clear();
        QualeTra.Runtime.Services.MeleeEffectRuntime.LastMeleeHitsByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.MagazineKillCounts.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.SettlementReloadReady.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.ReloadingLastFrame.Clear();
        LastBulletWeaponsByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.WeakspotStreaksByPlayer.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleReadyAt.Clear();
        QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleRefundCounts.Clear();
        FieldMedicRuntime.ClearRuntime();
        RecentAttackersByEnemy.Clear();
        CrossfireReadyAt.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.TrackingCalibrationBonusDamageByPlayer.Clear();
        CrossfireBonusDamageByPlayer.Clear();
        QualeTra.Runtime.Services.ResourceEffectRuntime.DataBackflowTaggedUntil.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DeathSentenceMarkedByEnemy.Clear();
        QualeTra.Runtime.Services.ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.Clear();
        ClearInfraredHighlights();
        QualeTra.Runtime.Services.ScanEffectRuntime.EnemyScannerTuningByInstance.Clear();
        QualeTra.Runtime.Services.ResourceEffectRuntime.BulletTaxTriggerCount = 0;
        QualeTra.Runtime.Services.ResourceEffectRuntime.DataBackflowTriggerCount = 0;
        BufferPaddingReadyAt.Clear();
        ClearBufferPaddingRuntimeWork();
        BoneChillMarkReadyAt.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.RecentPlayerDamageByPlayer.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.EmergencyEvasionReadyAt.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.EmergencyEvasionActiveUntil.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationInfectionReadyAt.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationDisinfectionCounts.Clear();
        SkilledHandsRuntime.ClearRuntime();
        QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration.Clear();
        QualeTra.Runtime.Services.EnemyStateRuntime.BloodDebtCombatEnemies.Clear();
        QualeTra.Runtime.Services.PlayerBuffRuntime.ChronicTherapyStates.Clear();
        EtherealizationBlockedHealthByPlayer.Clear();
        RecentIncomingDamageModificationUntil.Clear();
        ReviveTargetsByInteraction.Clear();
        PenetrationProtocolPierceOverrides.Clear();
        PenetrationProtocolHitsByDamageSearch.Clear();
        PenetrationProtocolDamageSearchOrder.Clear();
        StrongGlueBaseFadeDurations.Clear();
        StrongGlueFoamTimeUntilByEnemy.Clear();
        StrongGlueBaseGlueFadeOutByEnemy.Clear();
        StrongGlueDamageBasesByEnemy.Clear();
        StrongGlueBalanceOverrides.Clear();
        ClearEtherealizationTargetCaches();
        PlayerFlashlightEnabled.Clear();
        ProcessedEvents.Clear();
        TriggerGuard.Clear();
        // Only this method resets the resource mirroring guard; ResetFlags leaves it as it is.
        QualeTra.Runtime.Services.ResourceEffectRuntime._mirroringResource = false;
        _allowInternalHealthGrant = false;
        _deathSentenceIgnoreLimit = false;
        // Drain and combat state are switched off, but BloodDebtActive itself keeps its value.
        BloodDebtDrainEnabled = false;
        BloodDebtCombatStateActive = false;
        QualeTra.Runtime.Services.EnemyStateRuntime._nextBloodDebtBleedAt = 0f;
        _nextPlayerRuntimeModifierAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._nextChronicTherapyTickAt = 0f;
        _nextStrongGlueMaintenanceAt = 0f;
        QualeTra.Runtime.Services.EnemyStateRuntime._nextCombatEnemyRegenerationTickAt = 0f;
        _nextEtherealizationEnemyRefreshAt = 0f;
        _nextEtherealizationShotSearchAt = 0f;
        _nextEtherealizationReticleSearchAt = 0f;
        QualeTra.Runtime.Services.ScanEffectRuntime._nextUltimateBioScannerAt = 0f;
        // Unlike ResetFlags, the infrared highlight maintenance timer is not reset here.
        QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredVisibleRefreshAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._lastStressResponseIncomingDamageAt = 0f;
        QualeTra.Runtime.Services.PlayerBuffRuntime._lastStressResponseIncomingDamagePlayerId = 0UL;
        _etherealizationReticleTarget = null;
        _etherealizationLock = default;
        _etherealizationLastReticleTargetPos = UnityEngine.Vector3.zero;
        _etherealizationReticleProgress = 0f;
        _etherealizationReticleFireBlend = 0f;
        _etherealizationLastReticleFireAt = -999f;
        _etherealizationReticleTargetVisibleUntil = 0f;
        _unresolvedDamageSourceLogCount = 0;
        _singlePlayerFallbackLogCount = 0;
        _soulSiphonTraceLogCount = 0;
        _etherealizationWorldMask = 0;
        DestroyEtherealizationReticle();
    }

    /// <summary>
    /// Stores the agent under its player id, under its agent id when that is positive, and under
    /// its Unity instance id when that is non-zero. Later registrations overwrite earlier ones, so
    /// the most recent agent for an id wins. Agents whose player id cannot be resolved are skipped
    /// entirely.
    /// </summary>
    public static void RegisterPlayer(PlayerAgent player)
    {
        if (!TryGetPlayerId(player, out ulong playerId))
        {
            return;
        }

        KnownPlayers[playerId] = player;
        if (player.GameObjectID > 0)
        {
            KnownPlayersByAgentId[player.GameObjectID] = player;
        }

        int unityId = player.GetInstanceID();
        if (unityId != 0)
        {
            KnownPlayersByUnityId[unityId] = player;
        }

        // HashSet.Add returns false for an id already seen, so each player id is logged once until
        // ClearLevelRuntime empties the set.
        if (LoggedKnownPlayers.Add(playerId))
        {
            RogueLogger.Info($"Registered player for rogue runtime. PlayerId={playerId} Slot={GetPlayerSlotIndexSafe(player)} AgentId={player.GameObjectID} UnityId={unityId}");
        }
    }

    /// <summary>
    /// A remembered entry that compares equal to null makes this return false, even though the key
    /// exists.
    /// </summary>
    internal static bool TryGetKnownPlayer(ulong playerId, out PlayerAgent player)
    {
        if (KnownPlayers.TryGetValue(playerId, out PlayerAgent rememberedPlayer))
        {
            player = rememberedPlayer;
            return player != null;
        }

        player = null;
        return false;
    }

    /// <summary>
    /// Public entry point for the internal lookup; it adds nothing to it.
    /// </summary>
    public static bool TryGetKnownPlayerPublic(ulong playerId, out PlayerAgent player)
    {
        return TryGetKnownPlayer(playerId, out player);
    }

    /// <summary>
    /// Asks PlayerManager first and registers the agent it returns. If that agent's id is 0, the
    /// method returns false without scanning the remembered players. Only when PlayerManager has no
    /// local agent, or throws, is the remembered set searched.
    /// </summary>
    public static bool TryGetLocalPlayerId(out ulong playerId)
    {
        playerId = 0UL;

        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayer) && localPlayer != null)
            {
                RegisterPlayer(localPlayer);
                playerId = GetPlayerId(localPlayer);
                return playerId != 0UL;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[Player] Failed to resolve local player id.", ex);
        }

        // Takes the first remembered entry that IsLocallyOwned accepts. Dictionary order is not
        // defined, so if several entries qualify, which one is picked is arbitrary.
        foreach (KeyValuePair<ulong, PlayerAgent> remembered in KnownPlayers)
        {
            if (remembered.Value == null)
            {
                continue;
            }

            if (IsLocallyOwned(remembered.Value))
            {
                playerId = remembered.Key;
                return playerId != 0UL;
            }
        }

        return false;
    }

    /// <summary>
    /// Records the local player as owner of the given effect type and returns the id used. A blank
    /// effect type records nothing and returns 0.
    /// </summary>
    public static ulong RegisterLocalCardEffectOwner(string effectType)
    {
        if (string.IsNullOrWhiteSpace(effectType))
        {
            return 0UL;
        }

        // When the local id cannot be resolved yet, id 1 is stored as a placeholder. For example,
        // registering effect "A" before the local agent exists leaves owners {1}; a later
        // IsLocalCardEffectOwner("A", 7) with local id 7 replaces 1 by 7 and returns true.
        if (!TryGetLocalPlayerId(out ulong playerId) || playerId == 0UL)
        {
            playerId = 1UL;
            RogueLogger.Warning($"[CardOwner] Could not resolve local player for {effectType}; using player 1 fallback.");
        }

        // The owner set is created on first use. Adding the same id again has no effect, because
        // it is a HashSet.
        if (!LocalCardEffectOwners.TryGetValue(effectType, out HashSet<ulong> owners))
        {
            owners = new HashSet<ulong>();
            LocalCardEffectOwners[effectType] = owners;
        }

        owners.Add(playerId);
        return playerId;
    }

    /// <summary>
    /// Registers the player first, so its id and the lookup tables are current, then checks
    /// ownership by id.
    /// </summary>
    public static bool IsLocalCardEffectOwner(string effectType, PlayerAgent player)
    {
        if (player == null)
        {
            return false;
        }

        RegisterPlayer(player);
        return IsLocalCardEffectOwner(effectType, GetPlayerId(player));
    }

    /// <summary>
    /// A 0 id, a blank effect type, or no owners all return false.
    /// </summary>
    public static bool IsLocalCardEffectOwner(string effectType, ulong playerId)
    {
        if (string.IsNullOrWhiteSpace(effectType) || playerId == 0UL)
        {
            return false;
        }

        if (!LocalCardEffectOwners.TryGetValue(effectType, out HashSet<ulong> owners) || owners.Count == 0)
        {
            return false;
        }

        if (owners.Contains(playerId))
        {
            return true;
        }

        // The placeholder is replaced only when the queried id equals the resolved local id, so a
        // remote player can never take it over. After the swap, later checks for that effect match
        // directly.
        if (owners.Contains(1UL) && TryGetLocalPlayerId(out ulong localPlayerId) && localPlayerId == playerId)
        {
            owners.Remove(1UL);
            owners.Add(localPlayerId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns PlayerManager's local agent when one is available. On a missing agent or an
    /// exception, it defers to the single-known-player fallback, passing a label that names this
    /// caller.
    /// </summary>
    public static PlayerAgent TryGetLocalPlayer()
    {
        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayer) && localPlayer != null)
            {
                RegisterPlayer(localPlayer);
                return localPlayer;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[Runtime] Failed to resolve local player.", ex);
        }

        return TryGetSingleKnownPlayerFallback("local player bridge");
    }

    /// <summary>
    /// Matches the player against PlayerManager's local agent by reference or by Unity instance id.
    /// Exceptions there are swallowed without logging.
    /// </summary>
    public static bool IsLocalPlayer(PlayerAgent player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayer) && localPlayer != null)
            {
                return localPlayer == player || localPlayer.GetInstanceID() == player.GetInstanceID();
            }
        }
        catch
        {
        }

        // Reached when PlayerManager has no local agent or threw; ownership is then judged by
        // IsLocallyOwned.
        return IsLocallyOwned(player);
    }

    /// <summary>
    /// Resolves an item's owner from Owner first, then from the first-person holder's m_owner. Each
    /// read has its own try, so a throw in the first still lets the second run. A found owner is
    /// registered; a null item or no owner gives null.
    /// </summary>
    private static PlayerAgent ResolveItemOwner(ItemEquippable item)
    {
        try
        {
            if (item?.Owner != null)
            {
                RegisterPlayer(item.Owner);
                return item.Owner;
            }
        }
        catch
        {
        }

        try
        {
            PlayerAgent owner = item?.FPItemHolder?.m_owner;
            if (owner != null)
            {
                RegisterPlayer(owner);
                return owner;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the local player's first-person camera. If that is unavailable, it returns the
    /// camera of any remembered player that is locally owned. Failing both, it returns Camera.main.
    /// </summary>
    public static UnityEngine.Camera TryGetLocalViewCamera()
    {
        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayer) && localPlayer != null)
            {
                RegisterPlayer(localPlayer);
                if (localPlayer.FPSCamera?.m_camera != null)
                {
                    return localPlayer.FPSCamera.m_camera;
                }
            }
        }
        catch
        {
        }

        foreach (PlayerAgent player in KnownPlayers.Values)
        {
            // Each player is checked inside its own try, so one broken entry does not stop the
            // scan of the others.
            try
            {
                if (player?.FPSCamera?.m_camera != null && IsLocallyOwned(player))
                {
                    return player.FPSCamera.m_camera;
                }
            }
            catch
            {
            }
        }

        // Camera.main is Unity's camera tagged MainCamera. It is null when no such camera exists,
        // so callers must still handle null.
        return UnityEngine.Camera.main;
    }
}
