/*
 * Hooks from the game's weapon, movement, glue, door-foam and revive code are routed here, and the
 * card effects each run gates on are applied. The Begin/End method pairs change live game state
 * for the length of one original game method: running flags, the reloading flag or run speed
 * scale. Each Begin returns a struct holding the old values, and the caller must pass it to the
 * matching End afterwards so those values are put back. The glue methods share several
 * dictionaries keyed by enemy instance id and by balancing data hash. TickStrongGlue re-applies
 * the longer fade-out times from those dictionaries and undoes them once they expire or the card
 * turns off. Reload completion is found by comparing each weapon's IsReloading flag with the value
 * stored on the previous call.
 */
using System;
using Agents;
using Enemies;
using Gear;
using GameData;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Services;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Weapons with no owner are ignored. Otherwise the pierce, hip-fire spread and skin overrides
    /// are applied, the weapon is registered and dropped from the stowed list, and the owner's
    /// magazine kill count is set to zero so a freshly drawn weapon starts counting from nothing.
    /// </summary>
    public static void OnBulletWeaponWield(BulletWeapon weapon)
    {
        if (weapon?.Owner == null)
        {
            return;
        }

        ApplyPenetrationProtocolPierceOverride(weapon);
        RogueBlindJusticeRuntime.ApplyHipFireSpreadOverride(weapon);
        RegisterBulletWeapon(weapon);
        KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
        SkilledHandsRuntime.RemoveStowedWeapon(weapon);
        WeaponEffectRuntime.MagazineKillCounts[GetPlayerId(weapon.Owner)] = 0;
    }

    /// <summary>
    /// There is no owner check here, unlike the wield and reload handlers. The weapon is registered
    /// and a stowed reload is queued for it.
    /// </summary>
    public static void OnBulletWeaponUnwield(BulletWeapon weapon)
    {
        RegisterBulletWeapon(weapon);
        SkilledHandsRuntime.QueueStowedReload(weapon);
    }

    /// <summary>
    /// This handler is called repeatedly and re-applies the weapon overrides each time. It raises
    /// the reload-completed event only on the call where IsReloading goes from true to false. For
    /// example, a stored true and a current false fire the event once; on the next call the stored
    /// value is false, so it returns early.
    /// </summary>
    public static void OnBulletWeaponReloadState(BulletWeapon weapon)
    {
        if (weapon?.Owner == null)
        {
            return;
        }

        ApplyPenetrationProtocolPierceOverride(weapon);
        RogueBlindJusticeRuntime.ApplyHipFireSpreadOverride(weapon);
        RegisterBulletWeapon(weapon);
        KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
        TryRefreshEtherealizationLockForHeldWeapon(weapon, Time.time);
        var instanceId = weapon.GetInstanceID();
        var reloading = weapon.IsReloading;
        // A weapon with no stored entry counts as not reloading, so the first call ever seen for a
        // weapon cannot report a completion.
        var previousState = WeaponEffectRuntime.ReloadingLastFrame.TryGetValue(instanceId, out var last) && last;
        // The current flag is stored before any early return so that the next call always compares
        // against this one.
        WeaponEffectRuntime.ReloadingLastFrame[instanceId] = reloading;

        if (!previousState || reloading)
        {
            return;
        }

        var playerId = GetPlayerId(weapon.Owner);
        Events?.OnWeaponReloadCompleted(new WeaponReloadCompletedContext
        {
            PlayerId = playerId,
            WeaponInstanceId = instanceId,
            ArchetypeId = weapon.ArchetypeID,
            CurrentClip = weapon.GetCurrentClip(),
            MaxClip = weapon.GetMaxClip(),
            Timestamp = Time.time
        });
        // After a completed reload the kill count restarts. The settlement buff is also consumed:
        // Remove returns true only when the entry existed, so the message is logged once per
        // empowered reload.
        WeaponEffectRuntime.MagazineKillCounts[playerId] = 0;
        if (WeaponEffectRuntime.SettlementReloadReady.Remove(playerId))
        {
            RogueLogger.Info($"[SettlementProtocol] Player {playerId} completed empowered reload. Buff consumed.");
        }
    }

    /// <summary>
    /// Only the locomotion flag is returned. EndMobileFireAction(player, bool) rebuilds the state
    /// with RestoreHolderRunning set to false, so this pair puts back locomotion running only and
    /// never the holder's running flag.
    /// </summary>
    public static bool TryBeginMobileFireAction(PlayerAgent player)
    {
        return TryBeginMobileFireActionState(player).RestoreLocomotionRunning;
    }

    /// <summary>
    /// While the mobile fire conditions hold, both the locomotion and item holder running flags are
    /// cleared, so the action is treated as if the player were not running. Which flags were true
    /// is recorded so that End sets back only those. A default state has every flag false and null
    /// references, which makes End do nothing.
    /// </summary>
    public static RogueMobileFireActionState TryBeginMobileFireActionState(PlayerAgent player)
    {
        if (!ShouldApplyMobileFire(player))
        {
            return default;
        }

        var holder = player?.FPItemHolder;
        var localPlayerRunning = player?.Locomotion?.IsRunning == true;
        var holderRunning = holder?.IsRunning ?? false;
        if (localPlayerRunning)
        {
            player.Locomotion.IsRunning = false;
        }
        if (holderRunning && holder != null)
        {
            holder.IsRunning = false;
        }

        MaintainMobileFireHolderState(holder);
        return new RogueMobileFireActionState(player, holder, localPlayerRunning, holderRunning);
    }

    public static RogueMobileFireActionState TryBeginMobileFireActionState(BulletWeaponArchetype archetype)
    {
        if (!MobileFireActive || archetype == null || !IsLocalCardEffectOwner("MobileFire", archetype.m_owner))
        {
            return default;
        }

        return TryBeginMobileFireActionState(archetype.m_owner);
    }

    public static RogueMobileFireActionState TryBeginMobileFireReloadCheck(PlayerInventoryBase inventory)
    {
        if (!MobileFireActive || !MobileFireAllowReloadWhileRunning || inventory == null || !IsLocalCardEffectOwner("MobileFire", inventory.Owner))
        {
            return default;
        }

        return TryBeginMobileFireActionState(inventory.Owner);
    }

    public static RogueMobileFireActionState TryBeginMobileFireAimInput(FirstPersonItemHolder holder)
    {
        if (!MobileFireActive || !MobileFireAllowAimWhileRunning || holder == null || !IsLocalCardEffectOwner("MobileFire", holder.m_owner))
        {
            return default;
        }

        var state = TryBeginMobileFireActionState(holder.m_owner);
        if (state.Holder != null)
        {
            // These two aim flags are set each time but are not part of the returned state, so
            // EndMobileFireAction does not undo them.
            state.Holder.ExtItemAimAllowed = true;
            state.Holder.AllowRotToAimPos = true;
        }

        return state;
    }

    /// <summary>
    /// IsReloading on the wielded item is briefly cleared around the stand state's update and the
    /// old value is returned. EndMobileFireStandUpdate must be called with the result to set it
    /// back; a default result restores nothing.
    /// </summary>
    public static RogueMobileFireReloadState TryBeginMobileFireStandUpdate(PLOC_Stand stand)
    {
        if (!MobileFireActive || !MobileFireAllowReloadWhileRunning || stand?.m_owner?.FPItemHolder?.WieldedItem == null || !IsLocalCardEffectOwner("MobileFire", stand.m_owner))
        {
            return default;
        }

        var owner = stand.m_owner;
        if (!ShouldApplyMobileFire(owner))
        {
            return default;
        }

        var wieldedItem = owner.FPItemHolder.WieldedItem;
        var wasReloading = wieldedItem.IsReloading;
        if (wasReloading)
        {
            wieldedItem.IsReloading = false;
        }

        return new RogueMobileFireReloadState(wieldedItem, wasReloading);
    }

    public static void EndMobileFireStandUpdate(RogueMobileFireReloadState state)
    {
        if (state.RestoreReloading && state.Item != null)
        {
            state.Item.IsReloading = true;
        }
    }

    /// <summary>
    /// Two separate speed changes are applied here: the move speed multiplier, and a 0.75 factor
    /// while reloading under mobile fire. The original scale is captured before either change, so
    /// End writes back exactly that value whichever changes ran. Example: scale 1.0, multiplier 1.2
    /// and reloading gives 1.0 × 1.2 × 0.75 = 0.9 during the update, then End restores 1.0.
    /// </summary>
    public static RogueMobileFireRunSpeedState TryBeginMobileFireRunFixedUpdate(PLOC_Run run)
    {
        if (run == null)
        {
            return default;
        }

        var originalSpeedScale = run.m_speedScale;
        var applyEtherealizationMovement = false;
        var moveMultiplier = GetMoveSpeedMultiplier(run.m_owner);
        // Multipliers within EtherealizationAimEpsilon of 1 are treated as no change and leave the
        // scale alone.
        if (Mathf.Abs(moveMultiplier - 1f) > EtherealizationAimEpsilon)
        {
            run.m_speedScale *= moveMultiplier;
            applyEtherealizationMovement = true;
            RogueLogger.InfoRateLimited(
                $"MovementRunState:{GetPlayerId(run.m_owner)}",
                $"[Movement] Applied PLOC_Run speed scale x{moveMultiplier:0.00}.",
                1f);
        }

        // When mobile fire does not apply, a restoring state is still returned if the move
        // multiplier already changed the scale, so that change is undone too.
        if (!MobileFireActive || !MobileFireAllowReloadWhileRunning || run?.m_owner?.FPItemHolder?.WieldedItem == null || !IsLocalCardEffectOwner("MobileFire", run.m_owner))
        {
            if (!applyEtherealizationMovement)
            {
                return default;
            }

            return new RogueMobileFireRunSpeedState(true, originalSpeedScale, true);
        }

        var owner = run.m_owner;
        var wieldedItem = owner.FPItemHolder.WieldedItem;
        // The reload slowdown needs mobile fire to apply to the owner and the item to be reloading
        // at this moment.
        if (!ShouldApplyMobileFire(owner) || !wieldedItem.IsReloading)
        {
            if (!applyEtherealizationMovement)
            {
                return default;
            }

            return new RogueMobileFireRunSpeedState(true, originalSpeedScale, true);
        }

        run.m_speedScale *= 0.75f;
        return new RogueMobileFireRunSpeedState(true, originalSpeedScale, applyEtherealizationMovement);
    }

    /// <summary>
    /// Only an active state restores anything, and it writes back the scale captured before any
    /// multiplier was applied.
    /// </summary>
    public static void EndMobileFireRunFixedUpdate(PLOC_Run run, RogueMobileFireRunSpeedState state)
    {
        if (state.Active && run != null)
        {
            run.m_speedScale = state.SpeedScale;
        }
    }

    public static void EndMobileFireAction(PlayerAgent player, bool restoreRunning)
    {
        // The holder running flag is passed as false, so only locomotion running can be restored
        // through this overload.
        EndMobileFireAction(new RogueMobileFireActionState(player, player?.FPItemHolder, restoreRunning, false));
    }

    /// <summary>
    /// Each flag is set back to true only if Begin found it true and cleared it.
    /// </summary>
    public static void EndMobileFireAction(RogueMobileFireActionState state)
    {
        if (state.RestoreLocomotionRunning)
        {
            if (state.Player?.Locomotion != null)
            {
                state.Player.Locomotion.IsRunning = true;
            }
        }

        if (state.RestoreHolderRunning && state.Holder != null)
        {
            state.Holder.IsRunning = true;
        }
    }

    /// <summary>
    /// For the local player holding a bullet weapon, the item-down trigger is cleared when a run
    /// starts, so the weapon stays raised instead of lowering.
    /// </summary>
    public static void OnMobileFireRunStart(FirstPersonItemHolder holder)
    {
        if (!MobileFireActive || holder == null || !IsLocalCardEffectOwner("MobileFire", holder.m_owner) || holder.WieldedItem?.TryCast<BulletWeapon>() == null)
        {
            return;
        }

        if (!IsLocalPlayer(holder.m_owner))
        {
            return;
        }

        holder.ItemDownTrigger = false;
        RogueLogger.InfoRateLimited("MobileFireRunStart", "[MobileFire] Kept bullet weapon raised during run.", 1f);
    }

    public static void MaintainFirstPersonItemHolderState(FirstPersonItemHolder holder)
    {
        MaintainMobileFireHolderState(holder);
        RogueBlindJusticeRuntime.MaintainAimBlock(holder);
    }

    /// <summary>
    /// Three flags are cleared on every call, because the game may set them again each frame while
    /// running. The same owner and weapon checks as the run-start hook apply.
    /// </summary>
    private static void MaintainMobileFireHolderState(FirstPersonItemHolder holder)
    {
        if (!MobileFireActive || holder == null || !IsLocalCardEffectOwner("MobileFire", holder.m_owner) || holder.WieldedItem?.TryCast<BulletWeapon>() == null)
        {
            return;
        }

        if (!IsLocalPlayer(holder.m_owner))
        {
            return;
        }

        holder.ItemDownTrigger = false;
        holder.ItemHiddenTrigger = false;
        holder.ForceItemHidden = false;
    }

    /// <summary>
    /// This returns true for the local card owner wielding a bullet weapon while running. While
    /// falling it returns true only if MobileFireAllowFalling is set. Every other case returns
    /// false.
    /// </summary>
    public static bool ShouldApplyMobileFire(PlayerAgent player)
    {
        if (!MobileFireActive || player == null || !IsLocalPlayer(player) || !IsLocalCardEffectOwner("MobileFire", player) || player.FPItemHolder?.WieldedItem?.TryCast<BulletWeapon>() == null)
        {
            return false;
        }

        if (player.Locomotion?.IsRunning == true)
        {
            return true;
        }

        return MobileFireAllowFalling && (player.FPItemHolder?.IsFalling ?? false);
    }

    /// <summary>
    /// The profession change runs first, then each speed multiplier divides the time. Only
    /// multipliers above 1 are used, so values of 1 or less never lengthen a reload. Example: 2.0s
    /// with focus 1.25 gives 1.6s, and a settlement percent of 0.5 then gives 1.6 / 1.5 ≈ 1.07s.
    /// </summary>
    public static float ModifyReloadTime(PlayerAgent player, float reloadTime)
    {
        reloadTime = RogueProfessionRuntime.ModifyReloadTime(player, reloadTime);

        var focusReloadMultiplier = RogueFocusStanceRuntime.GetReloadSpeedMultiplier(player);
        if (focusReloadMultiplier > 1f)
        {
            reloadTime /= focusReloadMultiplier;
        }

        var blindReloadMultiplier = RogueBlindJusticeRuntime.GetReloadSpeedMultiplier(player);
        if (blindReloadMultiplier > 1f)
        {
            reloadTime /= blindReloadMultiplier;
        }

        if (!SettlementProtocolActive || player == null || !IsLocalCardEffectOwner("SettlementProtocol", player))
        {
            return reloadTime;
        }

        var playerId = GetPlayerId(player);
        // The settlement bonus applies only while the player's ready entry exists. The
        // reload-state handler removes that entry when a reload completes.
        if (!WeaponEffectRuntime.SettlementReloadReady.ContainsKey(playerId))
        {
            return reloadTime;
        }

        // Negative percents are clamped to 0, so the divisor is never below 1.
        var multiplier = 1f + Mathf.Max(0f, SettlementReloadSpeedPercent);
        return reloadTime / multiplier;
    }

    /// <summary>
    /// Focus and blind-justice multipliers above 1 shorten the delay between shots. Values of 1 or
    /// less leave it as it is.
    /// </summary>
    public static float ModifyShotDelay(PlayerAgent player, float shotDelay)
    {
        var focusFireRateMultiplier = RogueFocusStanceRuntime.GetFireRateMultiplier(player);
        if (focusFireRateMultiplier > 1f)
        {
            shotDelay /= focusFireRateMultiplier;
        }

        var blindFireRateMultiplier = RogueBlindJusticeRuntime.GetFireRateMultiplier(player);
        if (blindFireRateMultiplier > 1f)
        {
            shotDelay /= blindFireRateMultiplier;
        }

        return shotDelay;
    }

    public static void OnSentryDetectionUpdate(SentryGunInstance_Detection detection)
    {
    }

    public static void ModifySentryBulletCost(SentryGunInstance sentry, ref float cost)
    {
    }

    /// <summary>
    /// This only lengthens the fade. The multiplier is clamped to at least 1, and it applies only
    /// when the local player owns the card.
    /// </summary>
    public static void ModifyEnemyGlueFadeOutTime(ref float duration)
    {
        if (RapidHardeningActive && IsLocalCardEffectOwner("RapidHardening", TryGetLocalPlayer()))
        {
            duration *= Mathf.Max(1f, RapidHardeningFoamDurationMultiplier);
        }
    }

    /// <summary>
    /// Damage dealt to a living enemy is turned into added glue volume. Example: 50 damage at 0.02
    /// volume per damage injects 1.0 volume. A negative rate is clamped to 0, and amounts of 0.001
    /// or less are skipped.
    /// </summary>
    private static void TryApplyFoamCharge(PlayerAgent player, ulong playerId, Dam_EnemyDamageBase damageBase, EnemyAgent enemy, float damage)
    {
        if (!FoamChargeActive || player == null || playerId == 0 || damageBase == null || enemy == null || !enemy.Alive || damage <= 0f || !IsLocalCardEffectOwner("FoamCharge", playerId))
        {
            return;
        }

        var volumePerDamage = Mathf.Max(0f, FoamChargeVolumePerDamage);
        var injectedVolume = damage * volumePerDamage;
        if (injectedVolume <= 0.001f)
        {
            return;
        }

        try
        {
            // No expansion volume and a scale of 1 are given, so only the computed volume is
            // added.
            var volume = new GlueVolumeDesc
            {
                volume = injectedVolume,
                expandVolume = 0f,
                currentScale = 1f
            };

            damageBase.AddToTotalGlueVolume(null, volume);
            RogueLogger.InfoRateLimited(
                $"FoamCharge:{playerId}",
                $"[FoamCharge] Injected {injectedVolume:0.##} glue volume from {damage:0.##} dealt damage.",
                1f);
        }
        catch (Exception e)
        {
            // A failure in the game call is logged rather than thrown, so the damage path that
            // called this keeps running.
            RogueLogger.Error("[FoamCharge] Failed to inject enemy glue volume.", e);
        }
    }

    /// <summary>
    /// For foam from an owner of this card, volume and expandVolume are scaled together. The enemy
    /// is then tracked until now + base fade × multiplier + 0.5s. Example: a balance fade of 8
    /// gives a base of 7.2, and a multiplier of 2 gives now + 14.4 + 0.5 = now + 14.9.
    /// </summary>
    public static void ModifyEnemyGlueVolume(Dam_EnemyDamageBase damageBase, GlueGunProjectile projectile, ref GlueVolumeDesc volume)
    {
        if (!RapidHardeningActive || damageBase == null || !ToolCardRuntime.IsFoamProjectileCardOwner("RapidHardening", projectile))
        {
            return;
        }

        try
        {
            var multiplier = Mathf.Max(1f, RapidHardeningFoamDurationMultiplier);
            volume.volume *= multiplier;
            volume.expandVolume *= multiplier;

            var enemy = GetEnemyFromDamageBase(damageBase);
            var enemyKey = GetEnemyInstanceId(enemy, damageBase);
            // A zero key means no instance id could be found, so the enemy is not tracked, though
            // the volume is still scaled.
            if (enemyKey != 0)
            {
                var baseFadeTime = GetStrongGlueBaseFadeTime(enemy, enemyKey);
                var activeUntil = Time.time + baseFadeTime * multiplier + 0.5f;
                StrongGlueFoamTimeUntilByEnemy[enemyKey] = activeUntil;
                StrongGlueDamageBasesByEnemy[enemyKey] = damageBase;
                ApplyStrongGlueFadeOutOverride(enemy, activeUntil);
            }

            RogueLogger.InfoRateLimited(
                "StrongGlueVolume",
                $"[StrongGlue] Multiplied glue volume and EnemyBalancingData.GlueFadeOutTime x{multiplier:0.##}.",
                2f);
        }
        catch (Exception e)
        {
            RogueLogger.Error("[StrongGlue] Failed to multiply enemy glue volume.", e);
        }
    }

    /// <summary>
    /// Only enemies already tracked by ModifyEnemyGlueVolume are handled. Their expiry is pushed to
    /// at least now + max(1, base) × multiplier + 0.5, and taking the max means it is never
    /// shortened.
    /// </summary>
    public static void OnEnemyGlueVolumeUpdated(Dam_EnemyDamageBase damageBase)
    {
        if (!RapidHardeningActive || damageBase == null)
        {
            return;
        }

        try
        {
            var enemy = damageBase.Owner;
            var balance = enemy?.EnemyBalancingData;
            var baseDurationHint = balance == null ? 0f : Mathf.Max(0f, balance.GlueFadeOutTime * 0.9f);
            var enemyKey = GetEnemyInstanceId(enemy, damageBase);
            if (enemyKey == 0 || !StrongGlueFoamTimeUntilByEnemy.TryGetValue(enemyKey, out var until))
            {
                return;
            }

            if (enemyKey != 0)
            {
                baseDurationHint = GetStrongGlueBaseFadeTime(enemy, enemyKey);
                var activeUntil = Mathf.Max(
                    until,
                    Time.time + Mathf.Max(1f, baseDurationHint) * Mathf.Max(1f, RapidHardeningFoamDurationMultiplier) + 0.5f);
                StrongGlueFoamTimeUntilByEnemy[enemyKey] = activeUntil;
                StrongGlueDamageBasesByEnemy[enemyKey] = damageBase;
                ApplyStrongGlueFadeOutOverride(enemy, activeUntil);
            }

            // The stuck-in-glue state is lengthened only while the enemy is stuck. The tracking
            // update above happens either way.
            if (!damageBase.IsStuckInGlue)
            {
                return;
            }

            var state = enemy?.Locomotion?.StuckInGlue;
            if (state == null)
            {
                return;
            }

            ExtendStrongGlueState(state, "glue-volume", baseDurationHint);
        }
        catch (Exception e)
        {
            RogueLogger.Error("[StrongGlue] Failed to extend enemy glue fade duration.", e);
        }
    }

    /// <summary>
    /// The fade-out of one stuck state is stretched to its base duration times the multiplier. The
    /// base is cached per state object, so repeated calls do not compound. Example: base 6,
    /// multiplier 2 and current 6 give a target of 12 and a delta of 6.
    /// </summary>
    public static void ExtendStrongGlueState(ES_StuckInGlue stuck, string reason, float baseDurationHint = 0f)
    {
        if (!RapidHardeningActive || stuck == null)
        {
            return;
        }

        try
        {
            var enemy = stuck.m_enemyAgent;
            var enemyKey = GetEnemyInstanceId(enemy, enemy?.Damage);
            // Untracked enemies are left alone, so glue from other sources keeps its normal fade.
            if (enemyKey == 0 || !StrongGlueFoamTimeUntilByEnemy.ContainsKey(enemyKey))
            {
                return;
            }

            var currentFadeOut = Mathf.Max(0f, stuck.m_fadeOutDuration);
            // The hash is taken through the Il2Cpp object type. That hash is the cache key for the
            // base duration.
            var baseHashCode = ((Il2CppSystem.Object)(object)stuck).GetHashCode();
            if (!StrongGlueBaseFadeDurations.TryGetValue(baseHashCode, out var baseDuration) || baseDuration <= 0f)
            {
                // The first time a state is seen, the larger of the hint and its current fade is
                // used as its base. A base of zero or less cannot be scaled, so the state is
                // skipped.
                baseDuration = Mathf.Max(baseDurationHint, currentFadeOut);
                if (baseDuration <= 0f)
                {
                    return;
                }

                StrongGlueBaseFadeDurations[baseHashCode] = baseDuration;
            }

            var targetDuration = Mathf.Max(
                currentFadeOut,
                baseDuration * Mathf.Max(1f, RapidHardeningFoamDurationMultiplier));
            // Gains of 0.01s or less are ignored, so calls after the first extension change
            // nothing.
            if (targetDuration <= currentFadeOut + 0.01f)
            {
                return;
            }

            var delta = targetDuration - currentFadeOut;
            stuck.m_fadeOutDuration = targetDuration;
            // Once the fade has started, the timer is pushed forward by the added time so the fade
            // ends later. Before that, the timer is only raised to at least Clock.Time.
            if (stuck.m_glueFadeOutTriggered)
            {
                stuck.m_fadeOutTimer += delta;
            }
            else
            {
                stuck.m_fadeOutTimer = Mathf.Max(stuck.m_fadeOutTimer, Clock.Time);
            }

            RogueLogger.InfoRateLimited(
                "StrongGlueFadeExtended",
                $"[StrongGlue] Extended stuck glue fade duration to {targetDuration:0.##}s via {reason}.",
                2f);
        }
        catch (Exception e)
        {
            RogueLogger.Error("[StrongGlue] Failed to extend stuck glue state.", e);
        }
    }

    /// <summary>
    /// When the card is off, every glue dictionary is emptied and the balancing data is restored on
    /// each tick. When it is on, maintenance runs at most every 0.5s.
    /// </summary>
    private static void TickStrongGlue(float now)
    {
        if (!RapidHardeningActive)
        {
            if (StrongGlueBaseFadeDurations.Count > 0)
            {
                StrongGlueBaseFadeDurations.Clear();
            }
            if (StrongGlueFoamTimeUntilByEnemy.Count > 0)
            {
                StrongGlueFoamTimeUntilByEnemy.Clear();
            }
            if (StrongGlueBaseGlueFadeOutByEnemy.Count > 0)
            {
                StrongGlueBaseGlueFadeOutByEnemy.Clear();
            }
            if (StrongGlueDamageBasesByEnemy.Count > 0)
            {
                StrongGlueDamageBasesByEnemy.Clear();
            }
            RestoreStrongGlueBalanceOverrides();
            return;
        }

        if (now < _nextStrongGlueMaintenanceAt)
        {
            return;
        }

        _nextStrongGlueMaintenanceAt = now + 0.5f;

        try
        {
            // Even with no enemies tracked, balance overrides are still ticked so that expired
            // ones get restored.
            if (StrongGlueFoamTimeUntilByEnemy.Count == 0)
            {
                TickStrongGlueBalanceOverrides(now);
                return;
            }

            // Expired keys are gathered first and removed after the loop, because removing from a
            // dictionary inside foreach over it throws.
            StrongGlueExpiredEnemyKeys.Clear();
            foreach (var pair in StrongGlueFoamTimeUntilByEnemy)
            {
                if (now > pair.Value)
                {
                    StrongGlueExpiredEnemyKeys.Add(pair.Key);
                    continue;
                }

                // An enemy with no stored damage base keeps its expiry entry but is not
                // maintained.
                if (!StrongGlueDamageBasesByEnemy.TryGetValue(pair.Key, out var damageBase) || damageBase == null)
                {
                    continue;
                }

                ApplyStrongGlueFadeOutOverride(damageBase.Owner, pair.Value);
                if (!damageBase.IsStuckInGlue)
                {
                    continue;
                }

                ExtendStrongGlueState(damageBase.Owner?.Locomotion?.StuckInGlue, "runtime-maintain", GetStrongGlueBaseFadeTime(damageBase.Owner, pair.Key));
            }

            foreach (var key in StrongGlueExpiredEnemyKeys)
            {
                StrongGlueFoamTimeUntilByEnemy.Remove(key);
                StrongGlueBaseGlueFadeOutByEnemy.Remove(key);
                StrongGlueDamageBasesByEnemy.Remove(key);
            }
            StrongGlueExpiredEnemyKeys.Clear();
            TickStrongGlueBalanceOverrides(now);
        }
        catch (Exception e)
        {
            RogueLogger.Error("[StrongGlue] Runtime glue scan failed.", e);
        }
    }

    /// <summary>
    /// The result is 90% of the enemy's original glue fade-out time, at least 1. The per-enemy
    /// cache is tried first, then the base stored in the balance override, then the live field. A
    /// null balance uses 8. Example: a fade of 10 gives 9.
    /// </summary>
    private static float GetStrongGlueBaseFadeTime(EnemyAgent enemy, ulong enemyKey)
    {
        if (enemyKey != 0 && StrongGlueBaseGlueFadeOutByEnemy.TryGetValue(enemyKey, out var cachedBaseGlueFadeOut) && cachedBaseGlueFadeOut > 0f)
        {
            return Mathf.Max(1f, cachedBaseGlueFadeOut * 0.9f);
        }

        var balance = enemy?.EnemyBalancingData;
        var balanceKey = GetStrongGlueBalanceKey(balance);
        // The override keeps the value captured before it was applied, so the live field, which
        // Apply may already have changed, is not read back here.
        var baseGlueFadeOutTime = balance == null
            ? 8f
            : StrongGlueBalanceOverrides.TryGetValue(balanceKey, out var strongGlueBalanceOverride)
                ? Mathf.Max(1f, strongGlueBalanceOverride.BaseGlueFadeOutTime)
                : Mathf.Max(1f, balance.GlueFadeOutTime);
        if (enemyKey != 0)
        {
            StrongGlueBaseGlueFadeOutByEnemy[enemyKey] = baseGlueFadeOutTime;
        }

        return Mathf.Max(1f, baseGlueFadeOutTime * 0.9f);
    }

    /// <summary>
    /// One override exists per balancing data object, keyed by its hash, so every enemy sharing
    /// that object shares one override. ActiveUntil only ever grows. The base fade is captured only
    /// when the override is first created.
    /// </summary>
    private static void ApplyStrongGlueFadeOutOverride(EnemyAgent enemy, float activeUntil)
    {
        if (!RapidHardeningActive || enemy?.EnemyBalancingData == null)
        {
            return;
        }

        try
        {
            var balance = enemy.EnemyBalancingData;
            var balanceKey = GetStrongGlueBalanceKey(balance);
            if (balanceKey == 0)
            {
                return;
            }

            if (!StrongGlueBalanceOverrides.TryGetValue(balanceKey, out var strongGlueBalanceOverride))
            {
                strongGlueBalanceOverride = new StrongGlueBalanceOverride(balance, Mathf.Max(1f, balance.GlueFadeOutTime), activeUntil);
            }

            strongGlueBalanceOverride.ActiveUntil = Mathf.Max(strongGlueBalanceOverride.ActiveUntil, activeUntil);
            strongGlueBalanceOverride.Apply(Mathf.Max(1f, RapidHardeningFoamDurationMultiplier));
            StrongGlueBalanceOverrides[balanceKey] = strongGlueBalanceOverride;

            RogueLogger.InfoRateLimited(
                "StrongGlueBalanceFade",
                $"[StrongGlue] EnemyBalancingData.GlueFadeOutTime {strongGlueBalanceOverride.BaseGlueFadeOutTime:0.##} -> {balance.GlueFadeOutTime:0.##}.",
                2f);
        }
        catch (Exception e)
        {
            RogueLogger.Error("[StrongGlue] Failed to override EnemyBalancingData.GlueFadeOutTime.", e);
        }
    }

    /// <summary>
    /// Expired overrides have their balance data restored and are dropped; the rest are re-applied
    /// with the current multiplier. As above, removal happens after the loop.
    /// </summary>
    private static void TickStrongGlueBalanceOverrides(float now)
    {
        if (StrongGlueBalanceOverrides.Count == 0)
        {
            return;
        }

        StrongGlueExpiredBalanceKeys.Clear();
        foreach (var pair in StrongGlueBalanceOverrides)
        {
            var strongGlueBalanceOverride = pair.Value;
            if (now > strongGlueBalanceOverride.ActiveUntil)
            {
                strongGlueBalanceOverride.Restore();
                StrongGlueExpiredBalanceKeys.Add(pair.Key);
                continue;
            }

            strongGlueBalanceOverride.Apply(Mathf.Max(1f, RapidHardeningFoamDurationMultiplier));
        }

        foreach (var key in StrongGlueExpiredBalanceKeys)
        {
            StrongGlueBalanceOverrides.Remove(key);
        }

        StrongGlueExpiredBalanceKeys.Clear();
    }

    /// <summary>
    /// Every balance override is restored and then forgotten; TickStrongGlue calls this whenever
    /// the card is off.
    /// </summary>
    private static void RestoreStrongGlueBalanceOverrides()
    {
        if (StrongGlueBalanceOverrides.Count == 0)
        {
            return;
        }

        foreach (var pair in StrongGlueBalanceOverrides)
        {
            pair.Value.Restore();
        }

        StrongGlueBalanceOverrides.Clear();
    }

    /// <summary>
    /// A null balance maps to 0, which ApplyStrongGlueFadeOutOverride treats as no key.
    /// </summary>
    private static int GetStrongGlueBalanceKey(EnemyBalancingDataBlock balance)
    {
        return balance == null ? 0 : ((Il2CppSystem.Object)(object)balance).GetHashCode();
    }

    /// <summary>
    /// Door foam from an owner of the card gets its volume and expandVolume scaled by 1 + percent.
    /// Example: a percent of 0.5 gives 1.5.
    /// </summary>
    public static void ModifyGlueOnDoorPacket(ref ProjectileManager.pSpawnGlueOnDoor data)
    {
        if (!DoorSealExpertActive || !ToolCardRuntime.IsFoamSyncCardOwner("DoorSealExpert", data.syncID))
        {
            return;
        }

        var multiplier = 1f + Mathf.Max(0f, DoorSealExpertDurabilityPercent);
        // volumeDesc is a struct field, so it is copied out, changed and written back, or the
        // change would be lost.
        var volume = data.volumeDesc;
        volume.volume *= multiplier;
        volume.expandVolume *= multiplier;
        data.volumeDesc = volume;
    }
    /// <summary>
    /// The revived player is recorded under the interaction's instance id so that the completion
    /// handler can find the target later.
    /// </summary>
    public static void OnReviveSetup(Interact_Revive interaction, PlayerAgent owner)
    {
        if (interaction != null && owner != null)
        {
            ReviveTargetsByInteraction[interaction.GetInstanceID()] = owner;
        }

        if (PlayerLifeStateRuntime.HasListeners)
        {
            PlayerLifeStateRuntime.OnReviveSetup(interaction, owner);
        }
        FieldMedicRuntime.OnReviveSetup(interaction, owner);
    }

    public static float ModifyReviveSpeed(Interact_Revive interaction, PlayerAgent source, float deltaTime)
    {
        return FieldMedicRuntime.ModifyReviveSpeed(interaction, source, deltaTime);
    }

    /// <summary>
    /// The target is looked up before the field medic and life-state handlers run. The revive event
    /// is raised only when both source and target are known, and both are registered before their
    /// ids are read.
    /// </summary>
    public static void OnReviveCompleted(Interact_Revive interaction, PlayerAgent source)
    {
        var target = TryResolveReviveTargetForEvent(interaction, source);
        FieldMedicRuntime.OnReviveCompleted(interaction, source);
        if (PlayerLifeStateRuntime.HasListeners)
        {
            PlayerLifeStateRuntime.OnReviveCompleted(interaction, source);
        }
        if (source != null && target != null)
        {
            RegisterPlayer(source);
            RegisterPlayer(target);
            Events?.OnPlayerRevived(new PlayerRevivedContext
            {
                SourcePlayerId = GetPlayerId(source),
                TargetPlayerId = GetPlayerId(target),
                Timestamp = Time.time
            });
        }
    }

    /// <summary>
    /// The stored target is preferred and is removed once used. Otherwise the interaction's own
    /// target is used. Any target that is the same player as the source is rejected. Errors are
    /// swallowed and give null.
    /// </summary>
    private static PlayerAgent TryResolveReviveTargetForEvent(Interact_Revive interaction, PlayerAgent source)
    {
        if (interaction == null)
        {
            return null;
        }

        try
        {
            var interactionId = interaction.GetInstanceID();
            if (ReviveTargetsByInteraction.TryGetValue(interactionId, out var storedTarget) && storedTarget != null)
            {
                if (source == null || !IsSamePlayer(storedTarget, source))
                {
                    ReviveTargetsByInteraction.Remove(interactionId);
                    return storedTarget;
                }
            }

            var nativeTarget = interaction.m_interactTargetAgent;
            if (nativeTarget != null)
            {
                if (source == null || !IsSamePlayer(nativeTarget, source))
                {
                    return nativeTarget;
                }
            }
        }
        catch
        {
            // Interaction target lookup is best-effort.
        }

        return null;
    }

    /// <summary>
    /// A null player gives the text "null". Otherwise the id is shown with slot, agent and Unity
    /// instance ids.
    /// </summary>
    private static string FormatPlayerDebug(PlayerAgent player)
    {
        if (player == null)
        {
            return "null";
        }

        return $"{GetPlayerId(player)}(slot={player.PlayerSlotIndex}, agent={player.GameObjectID}, unity={player.GetInstanceID()})";
    }

    public static void SetStressResponseStatus(ulong playerId, int stacks, float expiresAt, float damagePercent, float movePercent)
    {
        // Each call replaces the whole status for that player id.
        PlayerBuffRuntime.StressResponseStatuses[playerId] = new StressResponseRuntimeStatus(
            playerId,
            stacks,
            expiresAt,
            damagePercent,
            movePercent);
    }
    public static int RewardEscalationStacks => RewardEscalationRuntime.Stacks;

    /// <summary>
    /// The same count and source go to both the reward escalation and the wave pressure stacks,
    /// keeping them in step.
    /// </summary>
    public static void AddRewardEscalationStacks(int count, string source)
    {
        RewardEscalationRuntime.AddStacks(count, source);
        WavePressureRuntime.AddStacks(count, source);
    }

    public static void SetRewardEscalationStacks(int count, string source)
    {
        RewardEscalationRuntime.SetStacks(count, source);
        WavePressureRuntime.SetStacks(count, source);
    }

    /// <summary>
    /// Whichever text is empty is left out. When both are present they are joined by a newline.
    /// </summary>
    public static string GetRewardEscalationStatusText()
    {
        var rewardText = RewardEscalationRuntime.GetStatusText();
        var waveText = WavePressureRuntime.GetStatusText();
        if (string.IsNullOrEmpty(rewardText))
        {
            return waveText;
        }

        return string.IsNullOrEmpty(waveText)
            ? rewardText
            : rewardText + "\n" + waveText;
    }

    /// <summary>
    /// Both status texts are always joined by the separator, even when one of them is empty.
    /// </summary>
    public static string GetRuntimeStatusText(float now)
    {
        return GetStressResponseStatusText(now) + "    /    " + GetSoulSiphonStatusText();
    }
}
