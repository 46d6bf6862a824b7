/*
 * Handles combat, movement and scan hooks for the static gameplay runtime. Incoming player damage
 * is adjusted here, and a burst of damage can trigger an emergency heal and speed buff. Firing a
 * bullet weapon applies ammo refunds, weapon skins and chamber arming. Enemy hits can gain
 * crossfire or coordinated heavy-strike bonuses. Most state is kept in dictionaries keyed by the
 * id that GetPlayerId returns after RegisterPlayer. OnBulletWeaponFire fills
 * LastBulletWeaponsByPlayer for the round refund and the skin pass, and OnBioscanUpdated fills
 * ActiveScanPlayers, which the DefenseCalibration refund reads.
 */
using Agents;
using Enemies;
using Gear;
using GameData;
using SNetwork;
using System;
using System.Collections.Generic;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime.Services;
using Player;
using ChainedPuzzles;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        /// <summary>
        /// Sums each player's damage over a sliding window and fires the heal and move buff once
        /// that sum exceeds a share of max health. For example, max health 25 and a threshold of
        /// 0.4 give 10, so hits of 4, 4 and 3 inside the window total 11 and trigger it. A sum
        /// exactly equal to the threshold does not trigger.
        /// </summary>
        private static void TryTriggerEmergencyEvasion(PlayerAgent player, float damage, string reason)
        {
            // The ownership check means only the local owner of the card runs this, so the buff is
            // applied once per player rather than once on every client.
            if (!EmergencyEvasionActive
                || damage <= 0f
                || player?.Damage == null
                || !player.Alive
                || !IsLocalCardEffectOwner("EmergencyEvasion", player))
            {
                return;
            }

            RegisterPlayer(player);
            ulong playerId = GetPlayerId(player);
            float now = Time.time;
            // While the cooldown is running, damage is not even recorded, so only hits taken after
            // the ready time count toward the next trigger.
            if (PlayerBuffRuntime.EmergencyEvasionReadyAt.TryGetValue(playerId, out float readyAt) && now < readyAt)
            {
                return;
            }

            float window = Mathf.Max(0.1f, EmergencyEvasionWindowSeconds);
            if (!PlayerBuffRuntime.RecentPlayerDamageByPlayer.TryGetValue(playerId, out List<RecentPlayerDamage> history))
            {
                history = new List<RecentPlayerDamage>();
                PlayerBuffRuntime.RecentPlayerDamageByPlayer[playerId] = history;
            }

            // The new hit is added before pruning, and its age is zero, so it always survives the
            // prune and always counts.
            history.Add(new RecentPlayerDamage(now, damage));
            PruneRecentPlayerDamage(history, now, window);

            float windowDamage = 0f;
            foreach (RecentPlayerDamage entry in history)
            {
                windowDamage += entry.Damage;
            }

            // Max(1) keeps the threshold defined when HealthMax is zero. A percent clamped to 0
            // gives a zero threshold, so any positive damage would trigger.
            float maxHealth = Mathf.Max(1f, player.Damage.HealthMax);
            float threshold = maxHealth * Mathf.Clamp01(EmergencyEvasionDamageThresholdPercent);
            if (windowDamage <= threshold)
            {
                return;
            }

            // Clearing the history means damage taken before this trigger can never count toward
            // the next one.
            history.Clear();
            PlayerBuffRuntime.EmergencyEvasionReadyAt[playerId] = now + Mathf.Max(0.1f, EmergencyEvasionCooldownSeconds);
            ApplyEmergencyEvasion(player, playerId, reason);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        /// An entry exactly `window` seconds old is kept; only strictly older ones are removed.
        /// </summary>
        private static void PruneRecentPlayerDamage(List<RecentPlayerDamage> history, float now, float window)
        {
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (now - history[i].Timestamp > window)
                {
                    history.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Heals a share of max health, capped at max, then adds a movement modifier. For example,
        /// max 100, current 30 and a heal share of 0.25 give 55, reported as 25%; from 90 the heal
        /// stops at 100 and is reported as 10%. Any failure is logged and not rethrown.
        /// </summary>
        private static void ApplyEmergencyEvasion(PlayerAgent player, ulong playerId, string reason)
        {
            try
            {
                Dam_PlayerDamageBase locallyVisibleDamage = player.Damage;
                if (locallyVisibleDamage == null)
                {
                    return;
                }

                float maxHealth = Mathf.Max(1f, locallyVisibleDamage.HealthMax);
                float currentHealth = locallyVisibleDamage.Health;
                float healAmount = maxHealth * Mathf.Clamp01(EmergencyEvasionHealPercent);
                float nextHealth = Mathf.Min(maxHealth, currentHealth + healAmount);
                // Gains of 0.001 or less are skipped, so a player already at full health sends no
                // health update and no event.
                if (nextHealth > currentHealth + 0.001f)
                {
                    locallyVisibleDamage.SendSetHealth(nextHealth);
                    float healPercent = (nextHealth - currentHealth) / maxHealth * 100f;
                    DispatchHealthChanged(player, healPercent, "EmergencyEvasionHeal");
                }

                // The source id holds the player id, so a repeat trigger replaces this player's
                // modifier instead of stacking a second one.
                Modifiers?.AddOrReplace(new RogueModifier
                {
                    SourceId = $"card:EmergencyEvasion:{playerId}:move",
                    Kind = RogueModifierKind.MovementSpeed,
                    Percent = EmergencyEvasionMovePercent,
                    Stacks = 1,
                    ExpiresAt = Time.time + Mathf.Max(0.1f, EmergencyEvasionMoveSeconds)
                });
                // Uses the same 0.1-second floor as the modifier's ExpiresAt, so both end at the
                // same time.
                PlayerBuffRuntime.EmergencyEvasionActiveUntil[playerId] = Time.time + Mathf.Max(0.1f, EmergencyEvasionMoveSeconds);
                _nextPlayerRuntimeModifierAt = 0f;

                RogueLogger.Info($"[EmergencyEvasion] Player {playerId} triggered from {reason}. Heal={EmergencyEvasionHealPercent:P0}, move +{EmergencyEvasionMovePercent:P0} for {EmergencyEvasionMoveSeconds:0.#}s.");
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EmergencyEvasion] Failed to apply emergency heal/move buff.", ex);
            }
        }

        /// <summary>
        /// Sets _allowInternalHealthGrant only for the length of the GiveHealth call. The finally
        /// restores the earlier value, so a nested call or a throw leaves the flag as it was.
        /// </summary>
        private static void GiveInternalHealth(PlayerAgent participant, float amountRel)
        {
            bool previous = _allowInternalHealthGrant;
            try
            {
                _allowInternalHealthGrant = true;
                participant.GiveHealth(participant, amountRel);
            }
            finally
            {
                _allowInternalHealthGrant = previous;
            }
        }

        /// <summary>
        /// Adds one round to the player's last fired weapon and returns true only if the clip
        /// actually changed. With accountForPendingShot the cap becomes maxClip + 1, because the
        /// shot being fired will take one back: a full 30/30 goes to 31 and ends at 30. Without it,
        /// a full clip stays at 30 and the method returns false.
        /// </summary>
        private static bool TryRefundOneCurrentWeaponRound(ulong playerId, bool accountForPendingShot)
        {
            if (!LastBulletWeaponsByPlayer.TryGetValue(playerId, out BulletWeapon weapon) || weapon == null)
            {
                return false;
            }

            try
            {
                int clip = weapon.GetCurrentClip();
                int maxClip = weapon.GetMaxClip();
                // A weapon that reports no magazine size gets no refund.
                if (maxClip <= 0)
                {
                    return false;
                }

                int pendingCost = accountForPendingShot ? 1 : 0;
                int nextClip = Mathf.Clamp(clip + 1, pendingCost, maxClip + pendingCost);
                if (nextClip == clip)
                {
                    return false;
                }

                weapon.SetCurrentClip(nextClip);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[PrecisionRecycle] Failed to refund current-weapon round.", ex);
                return false;
            }
        }

        /// <summary>
        /// Collects pending refunds from three sources and adds them to the current clip. All three
        /// TryConsume calls run on every shot, so each source's pending refund is used up even when
        /// another source has already granted rounds.
        /// </summary>
        private static void TryApplyAmmoCostRefunds(BulletWeapon weapon)
        {
            if (weapon?.Owner == null)
            {
                return;
            }

            try
            {
                int refund = 0;
                if (Runtime.ActiveSkills.RogueFocusStanceRuntime.TryConsumeAmmoRefund(weapon.Owner, out int focusRefund))
                {
                    refund += focusRefund;
                }

                if (RogueBlindJusticeRuntime.TryConsumeAmmoRefund(weapon.Owner, out int blindJusticeRefund))
                {
                    refund += blindJusticeRefund;
                }

                if (TryConsumeDefenseCalibrationAmmoRefund(weapon.Owner, out int defenseRefund))
                {
                    refund += defenseRefund;
                }

                if (refund <= 0)
                {
                    return;
                }

                int before = weapon.GetCurrentClip();
                int max = weapon.GetMaxClip();
                if (max <= 0)
                {
                    return;
                }

                // Capped at the magazine size. For example, 28 plus a refund of 3 with a max of 30
                // becomes 30, so 2 rounds are logged. A full clip returns early without syncing.
                int after = Mathf.Clamp(before + refund, 0, max);
                if (after <= before)
                {
                    return;
                }

                weapon.SetCurrentClip(after);

                // The clip is already written at this point. The status refresh and the backpack
                // sync each have their own try, so a failure in one does not skip the other.
                try
                {
                    weapon.UpdateAmmoStatus();
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[WeaponAmmo] Failed to refresh weapon ammo status after refund.", ex);
                }

                try
                {
                    PlayerBackpackManager.SendLocalAmmoData();
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[WeaponAmmo] Failed to sync ammo data after refund.", ex);
                }

                // Logs at most once a second per player.
                RogueLogger.InfoRateLimited(
                    $"AmmoCostRefund:{GetPlayerId(weapon.Owner)}",
                    $"[WeaponAmmo] Refunded {after - before} current-clip round(s). Clip={after}/{max}.",
                    1.0f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[WeaponAmmo] Failed to apply ammo-cost refund.", ex);
            }
        }

        /// <summary>
        /// Gives back ammo only while the player stands in an unexpired scan circle. The percent
        /// builds up per shot and pays out in whole rounds. With 0.3: shots carry 0.3, 0.6 and 0.9
        /// with no refund, then 1.2 refunds 1 round and leaves 0.2.
        /// </summary>
        private static bool TryConsumeDefenseCalibrationAmmoRefund(PlayerAgent player, out int roundsToRefund)
        {
            roundsToRefund = 0;
            if (!DefenseCalibrationActive || player == null)
            {
                return false;
            }

            RegisterPlayer(player);
            ulong playerId = GetPlayerId(player);
            // A player id of 0 means the player could not be resolved, and it is never treated as
            // an owner.
            if (playerId == 0 || !IsLocalCardEffectOwner("DefenseCalibration", playerId))
            {
                return false;
            }

            float now = Time.time;
            RemoveExpiredScanPlayers(now);
            // Expiry is checked again here, since an entry can still be present with ExpiresAt
            // before now. Leaving the circle throws away any partial carry.
            if (!ScanEffectRuntime.ActiveScanPlayers.TryGetValue(playerId, out ScanPresence presence)
                || now > presence.ExpiresAt)
            {
                ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry.Remove(playerId);
                return false;
            }

            // Because the percent is clamped to at most 1 and the leftover carry stays below 1,
            // each call refunds at most one round.
            float ammoCostPercent = Mathf.Clamp01(DefenseCalibrationAmmoCostPercent);
            if (ammoCostPercent <= 0f)
            {
                return false;
            }

            float carry = ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry.TryGetValue(playerId, out float existingCarry)
                ? existingCarry
                : 0f;
            carry += ammoCostPercent;
            // The epsilon lets a float sum such as 0.9999 from repeated additions still count as
            // one whole round.
            roundsToRefund = Mathf.FloorToInt(carry + EtherealizationAimEpsilon);
            if (roundsToRefund <= 0)
            {
                ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry[playerId] = carry;
                return false;
            }

            // Max(0) stops the carry going slightly negative when the epsilon rounds it up, for
            // example 0.99999 becoming one round.
            ScanEffectRuntime.DefenseCalibrationAmmoRefundCarry[playerId] = Mathf.Max(0f, carry - roundsToRefund);
            RogueLogger.InfoRateLimited(
                $"DefenseCalibrationAmmo:{playerId}",
                $"[DefenseCalibration] Scan-circle ammo reduction refunded {roundsToRefund} round(s).",
                1.0f);
            return true;
        }

        /// <summary>
        /// Hands the weapon to SkilledHandsRuntime only when its instance id is nonzero. The active
        /// skin is applied in either case.
        /// </summary>
        private static void RegisterBulletWeapon(BulletWeapon weapon)
        {
            if (weapon == null)
            {
                return;
            }

            if (weapon.GetInstanceID() != 0)
            {
                SkilledHandsRuntime.RegisterWeapon(weapon);
            }

            KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
        }

        /// <summary>
        /// Reapplies the active skin to each player's last fired weapon and to the weapons
        /// SkilledHandsRuntime knows about.
        /// </summary>
        private static void ApplyActiveWeaponSkinToKnownWeapons()
        {
            foreach (BulletWeapon weapon in LastBulletWeaponsByPlayer.Values)
            {
                KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
            }

            SkilledHandsRuntime.ApplyActiveSkinToKnownWeapons();
        }

        /// <summary>
        /// Adds a share of the enemy's max health to this hit when another player has hit the same
        /// enemy within the crossfire window, with a cooldown per enemy. For example, max health
        /// 400 and a share of 0.05 add 20. The attacker is recorded before the cooldown check, so
        /// timestamps stay current even during cooldown.
        /// </summary>
        private static void TryApplyCrossfire(ulong playerId, EnemyAgent enemy, ulong enemyInstanceId, ref float damage)
        {
            if (enemy == null || enemyInstanceId == 0)
            {
                return;
            }

            float now = Time.time;
            if (!RecordCrossfireAttacker(playerId, enemyInstanceId, now, pruneExpired: true))
            {
                return;
            }

            if (CrossfireReadyAt.TryGetValue(enemyInstanceId, out float readyAt) && now < readyAt)
            {
                return;
            }

            // Uses the enemy's balanced max health, not its current health. If that data is
            // missing the result is 0, and the bonus is skipped.
            float maxHealth = enemy.EnemyBalancingData?.Health?.HealthMax ?? 0f;
            if (maxHealth <= 0f)
            {
                return;
            }

            float extraDamage = maxHealth * Mathf.Max(0f, CrossfireMaxHealthDamagePercent);
            damage += extraDamage;
            AddTrackedFloat(CrossfireBonusDamageByPlayer, playerId, extraDamage);
            CrossfireReadyAt[enemyInstanceId] = now + Mathf.Max(0.01f, CrossfireCooldownSeconds);
            // The bonus is reported as its own damage event, flagged as neither weakspot nor
            // melee.
            Events?.OnEnemyDamaged(new EnemyDamagedContext
            {
                AttackerPlayerId = playerId,
                EnemyInstanceId = enemyInstanceId,
                EnemyDataId = enemy.EnemyDataID,
                Damage = extraDamage,
                IsWeakspot = false,
                IsMelee = false,
                Timestamp = now
            });
            RogueLogger.Info($"[Crossfire] Enemy={enemyInstanceId} received an extra +{extraDamage:0.#} damage from coordinated attackers.");
        }

        /// <summary>
        /// Returns true if any other player hit this enemy within CrossfireWindowSeconds, then
        /// records this player's hit time. A player's own earlier hits therefore never count.
        /// </summary>
        private static bool RecordCrossfireAttacker(ulong playerId, ulong enemyInstanceId, float now, bool pruneExpired)
        {
            if (playerId == 0 || enemyInstanceId == 0)
            {
                return false;
            }

            if (!RecentAttackersByEnemy.TryGetValue(enemyInstanceId, out Dictionary<ulong, float> attackers))
            {
                attackers = new Dictionary<ulong, float>();
                RecentAttackersByEnemy[enemyInstanceId] = attackers;
            }

            bool crossfire = false;
            if (pruneExpired)
            {
                // Expired keys are collected into CrossfireExpiredAttackers first and removed
                // after the loop, because removing from a Dictionary while enumerating it throws.
                CrossfireExpiredAttackers.Clear();
                foreach (KeyValuePair<ulong, float> pair in attackers)
                {
                    if (now - pair.Value > CrossfireWindowSeconds)
                    {
                        CrossfireExpiredAttackers.Add(pair.Key);
                    }
                    else if (pair.Key != playerId)
                    {
                        crossfire = true;
                    }
                }

                foreach (ulong expired in CrossfireExpiredAttackers)
                {
                    attackers.Remove(expired);
                }

                CrossfireExpiredAttackers.Clear();
            }
            else
            {
                // Without pruning, the loop stops at the first match and stale entries are left in
                // place, but they are still ignored through the window check.
                foreach (KeyValuePair<ulong, float> pair in attackers)
                {
                    if (pair.Key != playerId && now - pair.Value <= CrossfireWindowSeconds)
                    {
                        crossfire = true;
                        break;
                    }
                }
            }

            attackers[playerId] = now;
            return crossfire;
        }

        /// <summary>
        /// Adds bonus melee damage when a different player made the last recorded hit on this enemy
        /// within 3 seconds, with an 8-second cooldown per enemy. The bonus is the larger of 5 and
        /// 20%: 10 becomes 15, and 100 becomes 120.
        /// </summary>
        private static bool TryApplyCoordinatedHeavyStrike(ulong playerId, ulong enemyInstanceId, ref float damage)
        {
            float now = Time.time;
            bool bonusApplied = false;
            if (LastFullChargeHits.TryGetValue(enemyInstanceId, out LastFullChargeHit lastHit) &&
                lastHit.PlayerId != playerId &&
                now - lastHit.Timestamp <= 3.0f)
            {
                if (!CoordinatedStrikeCooldowns.TryGetValue(enemyInstanceId, out float readyAt) || now >= readyAt)
                {
                    damage += Mathf.Max(5f, damage * 0.2f);
                    CoordinatedStrikeCooldowns[enemyInstanceId] = now + 8f;
                    bonusApplied = true;
                    RogueLogger.Info($"[CoordinatedHeavyStrike] Added bonus melee damage to enemy {enemyInstanceId}.");
                }
            }

            // Every call becomes the new last hit, bonus or not. Two hits in a row from the same
            // player therefore never earn the bonus.
            LastFullChargeHits[enemyInstanceId] = new LastFullChargeHit(playerId, now);
            return bonusApplied;
        }

        /// <summary>
        /// Runs in this order: scan expiry, the field medic tick, then the health-regen multiplier,
        /// which is the product of two multipliers (1.5 × 1.2 gives 1.8). The per-player speed loop
        /// runs only when there is movement work. The crouch speed override is applied on both
        /// paths.
        /// </summary>
        private static void ApplyPlayerRuntimeModifiers(float now)
        {
            RemoveExpiredScanPlayers(now);
            FieldMedicRuntime.Tick(now);
            ApplyPlayerDataHealthRegenRelMaxMultiplier(GetNeuralOverclockHealthRegenLimitMultiplier(null) * RogueProfessionRuntime.GetHealthRegenMultiplier());
            if (!HasRuntimeMoveSpeedWork(now))
            {
                ApplySilentProtocolCrouchMoveSpeedOverride(now);
                return;
            }

            foreach (KeyValuePair<ulong, PlayerAgent> pair in KnownPlayers)
            {
                ulong playerId = pair.Key;
                PlayerAgent player = pair.Value;
                float movementPercent = GetPlayerMovementPercent(playerId, now);
                ApplyMoveSpeedBonus(playerId, player, movementPercent);
                ApplyForcedLocalMoveSpeedIfNeeded(playerId, player, now);
            }

            ApplySilentProtocolCrouchMoveSpeedOverride(now);
        }

        private static bool HasRuntimeMoveSpeedWork(float now)
        {
            if (FieldMedicRuntime.HasPendingForcedSlow)
            {
                return true;
            }

            // While any bonus is recorded as applied, the per-player loop keeps running, even
            // after every source below has turned off.
            if (AppliedMoveSpeedBonuses.Count > 0)
            {
                return true;
            }

            // When no movement source is active, the method returns without working out each
            // player's percent.
            if (!StressResponseActive
                && !FieldMedicActive
                && !EmergencyEvasionActive
                && !QualeTra.Runtime.ActiveSkills.RogueEscapePlanRuntime.HasAnyActiveMoveSpeed(now)
                && !QualeTra.Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.HasAnySkill
                && !ThirdWaveCardRuntime.HasCorruptionEffects
                && !SecondWaveCardRuntime.HasPlayerBuffs)
            {
                return false;
            }

            // Otherwise any known player whose movement percent is nonzero, beyond the epsilon, is
            // enough to need the loop.
            foreach (ulong playerId in KnownPlayers.Keys)
            {
                if (Mathf.Abs(GetPlayerMovementPercent(playerId, now)) > EtherealizationAimEpsilon)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null player gets the neutral multiplier of 1.
        /// </summary>
        public static float GetMoveSpeedMultiplier(PlayerAgent player)
        {
            return player == null ? 1f : GetMoveSpeedMultiplier(GetPlayerId(player));
        }

        public static float GetMoveSpeedMultiplier(PlayerLocomotion locomotion)
        {
            return locomotion == null ? 1f : GetMoveSpeedMultiplier(locomotion.m_owner);
        }

        /// <summary>
        /// The multiplier is 1 plus the movement percent, with a floor of 0.01. For example, -0.3
        /// gives 0.7, and -1.5 is raised to 0.01.
        /// </summary>
        public static float GetMoveSpeedMultiplier(ulong playerId)
        {
            float movementPercent = GetPlayerMovementPercent(playerId, Time.time);
            return Mathf.Max(0.01f, 1f + movementPercent);
        }

        /// <summary>
        /// Adds the base charge-speed percent, the per-stack percent times the current stacks, and
        /// any active modifiers for this player's card source, with a floor of 0.05. For example,
        /// 0.1 + 0.05 × 3 gives 1.25. Players who do not own the card get 1.
        /// </summary>
        public static float GetColdBladeMeleeSpeedMultiplier(PlayerAgent player)
        {
            if (!ColdBladeRhythmActive || player == null || !IsLocalCardEffectOwner("ColdBladeRhythm", player))
            {
                return 1f;
            }

            ulong playerId = GetPlayerId(player);
            float multiplier = ColdBladeChargeSpeedPercent;
            // Pruning runs before the stacks are read, so expired stacks do not add speed.
            PruneColdBladeStacks(playerId, Time.time);
            if (MeleeEffectRuntime.ColdBladeStacks.TryGetValue(playerId, out int stacks) && stacks > 0)
            {
                multiplier += Mathf.Max(0f, ColdBladeNextChargeSpeedPercent) * stacks;
            }

            multiplier += Modifiers?.GetTotalPercentForSourcePrefix(RogueModifierKind.MeleeChargeSpeed, $"card:ColdBladeRhythm:{playerId}:", Time.time) ?? 0f;
            return Mathf.Max(0.05f, 1f + multiplier);
        }

        /// <summary>
        /// Forwards the charge state to ProminentBladeRuntime and passes the owner to
        /// SecondWaveCardRuntime. The owner is null when chargeState or its weapon is null.
        /// </summary>
        public static void AccelerateRapidExecutionCharge(MWS_ChargeUp chargeState)
        {
            ProminentBladeRuntime.TrackChargeState(chargeState);
            SecondWaveCardRuntime.OnMeleeChargeUpdate(chargeState?.m_weapon?.Owner);
        }

        public static void OnMeleeChargeReleased(MWS_ChargeUp chargeState)
        {
            ProminentBladeRuntime.TrackChargeRelease(chargeState);
        }

        public static void OnMeleeHeavyAttackStarted(MWS_AttackHeavy attackState)
        {
            ProminentBladeRuntime.OnMeleeHeavyAttackStarted(attackState);
        }

        /// <summary>
        /// The katana backup handler runs before ProminentBladeRuntime for each hit.
        /// </summary>
        public static void OnMeleeWeaponAttackDamage(MeleeWeaponFirstPerson weapon, MeleeWeaponDamageData data, bool isPush)
        {
            VelmeliaBackupMeleeRuntime.OnKatanaAttackHit(weapon, data, isPush);
            ProminentBladeRuntime.OnMeleeWeaponAttackDamage(weapon, data, isPush);
        }

        public static void AccelerateRapidExecutionWeaponTimers(MeleeWeaponFirstPerson weapon)
        {
            ProminentBladeRuntime.TickMeleeWeapon(weapon);
        }

        /// <summary>
        /// Records a presence entry for each player on the scan, holding the scan's player count
        /// and position. Each entry expires 0.25 seconds later, so a player counts as on the scan
        /// only while updates keep arriving.
        /// </summary>
        public static void OnBioscanUpdated(ChainedPuzzles.CP_Bioscan_Core core)
        {
            if (core == null || (!StableFormationActive && !DefenseCalibrationActive))
            {
                return;
            }

            try
            {
                Il2CppSystem.Collections.Generic.List<PlayerAgent> players = core.PlayersOnScan;
                if (players == null || players.Count <= 0)
                {
                    return;
                }

                // The count is the raw list size, so null entries, which are skipped below, are
                // still counted.
                int count = players.Count;
                float expiresAt = Time.time + 0.25f;
                for (int i = 0; i < players.Count; i++)
                {
                    PlayerAgent player = players[i];
                    if (player == null)
                    {
                        continue;
                    }

                    RegisterPlayer(player);
                    ScanEffectRuntime.ActiveScanPlayers[GetPlayerId(player)] = new ScanPresence(count, player.Position, expiresAt);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Bioscan] Failed to update scan presence.", ex);
            }
        }
        /// <summary>
        /// Speeds up the owner's enemy scanner by dividing its delay and recharge by 1 plus the
        /// bonus percent. The infrared refresh runs before the EfficientTracking check, so it still
        /// happens without that card.
        /// </summary>
        public static void OnEnemyScannerUpdated(EnemyScanner scanner)
        {
            if (scanner == null || (!InfraredCoreActive && !EfficientTrackingActive && !DeathSentenceActive))
            {
                return;
            }

            try
            {
                PlayerAgent owner = ResolveItemOwner(scanner);
                if (owner == null)
                {
                    return;
                }

                if (InfraredCoreActive && IsLocalCardEffectOwner("InfraredCore", owner))
                {
                    RefreshInfraredHighlightsFromScanner(scanner);
                }

                if (!EfficientTrackingActive || !IsLocalCardEffectOwner("EfficientTracking", owner))
                {
                    return;
                }

                int scannerId = scanner.GetInstanceID();
                // The original delay and recharge are cached once per scanner instance. Later
                // divisions start from those base values, so they do not compound over repeated
                // updates. For example, base 2 with 0.5 gives 1.333 each time.
                if (!ScanEffectRuntime.EnemyScannerTuningByInstance.TryGetValue(scannerId, out EnemyScannerTuning tuning))
                {
                    tuning = new EnemyScannerTuning(Mathf.Max(0.01f, scanner.m_scanDelay), Mathf.Max(0.01f, scanner.m_rechargeDuration));
                    ScanEffectRuntime.EnemyScannerTuningByInstance[scannerId] = tuning;
                }

                float speedBonus = 1f + Mathf.Max(0f, EfficientTrackingSpeedPercent);
                scanner.m_scanDelay = Mathf.Max(0.01f, tuning.BaseScanDelay / speedBonus);
                scanner.m_rechargeDuration = Mathf.Max(0.01f, tuning.BaseRechargeDuration / speedBonus);
                // Takes an extra deltaTime × percent off a running scan timer, never going below
                // 0.
                if (scanner.m_scanTimer > 0f)
                {
                    scanner.m_scanTimer = Mathf.Max(0f, scanner.m_scanTimer - Time.deltaTime * Mathf.Max(0f, EfficientTrackingSpeedPercent));
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[BioScanner] Failed to apply scanner tuning.", ex);
            }
        }

        /// <summary>
        /// Every interval, tags active enemies near the local player that are not yet
        /// infrared-tagged, and refreshes highlights on tagged ones. The interval has a 0.5-second
        /// minimum and uses the shorter setting when EfficientTracking is active.
        /// </summary>
        internal static void TickUltimateBioScanner(float now)
        {
            if (!UltimateBioScannerActive)
            {
                // Resetting to 0 makes the first tick after reactivation only schedule the next
                // run, so it waits a full interval before scanning.
                ScanEffectRuntime._nextUltimateBioScannerAt = 0f;
                return;
            }

            if (!TryResolveLocalPlayer(out PlayerAgent localPlayer, out ulong localPlayerId) || localPlayer == null)
            {
                return;
            }

            if (!IsLocalCardEffectOwner("UltimateBioScanner", localPlayerId))
            {
                return;
            }

            float interval = EfficientTrackingActive
                ? Mathf.Max(0.5f, UltimateBioScannerEfficientInterval)
                : Mathf.Max(0.5f, UltimateBioScannerInterval);
            if (ScanEffectRuntime._nextUltimateBioScannerAt <= 0f)
            {
                ScanEffectRuntime._nextUltimateBioScannerAt = now + interval;
                return;
            }

            if (now < ScanEffectRuntime._nextUltimateBioScannerAt)
            {
                return;
            }

            ScanEffectRuntime._nextUltimateBioScannerAt = now + interval;
            int tagged = 0;
            int infraredRefreshed = 0;
            foreach (EnemyAgent enemy in GetLivingEnemiesNearPosition(localPlayer, localPlayer.Position, Mathf.Max(1f, UltimateBioScannerRadius)))
            {
                if (enemy == null || !IsActiveBioScannerTarget(enemy))
                {
                    continue;
                }

                bool infraredTagged = IsInfraredTaggedEnemy(enemy);
                if (!infraredTagged && RequestDeathSentenceTag(enemy, localPlayer, true))
                {
                    tagged++;
                    // The tag is read again after the request, so an enemy tagged just now also
                    // gets its infrared refresh.
                    infraredTagged = IsInfraredTaggedEnemy(enemy);
                }

                if (InfraredCoreActive && IsLocalCardEffectOwner("InfraredCore", localPlayerId) && infraredTagged)
                {
                    TryRefreshInfraredHighlight(enemy);
                    infraredRefreshed++;
                }
            }

            RogueLogger.InfoRateLimited(
                $"UltimateBioScanner:{localPlayerId}",
                $"[UltimateBioScanner] Auto-tagged {tagged} active enemies and refreshed {infraredRefreshed} thermal coatings within {UltimateBioScannerRadius:0.#}m.",
                2.0f);
        }

        /// <summary>
        /// Tries PlayerManager first. If that fails or throws, falls back to the first known player
        /// that is locally owned. A resolved player with id 0 still returns false.
        /// </summary>
        private static bool TryResolveLocalPlayer(out PlayerAgent player, out ulong playerId)
        {
            player = null;
            playerId = 0;

            try
            {
                if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localAgent) &&
                    localAgent != null)
                {
                    player = localAgent;
                    RegisterPlayer(player);
                    playerId = GetPlayerId(player);
                    return playerId != 0;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Player] Failed to resolve local player.", ex);
            }

            foreach (KeyValuePair<ulong, PlayerAgent> pair in KnownPlayers)
            {
                if (pair.Value != null && IsLocallyOwned(pair.Value))
                {
                    player = pair.Value;
                    playerId = pair.Key;
                    return playerId != 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Each overload reads damage on a scale of 100 and runs its own side effects.
        /// TryModifyIncomingDamage then adjusts the damage by ref, and the value is written back
        /// and marked only when that method reports a change.
        /// </summary>
        public static void ModifyIncomingDamage(PlayerAgent player, ref pBulletDamageData data)
        {
            float damage = data.damage.Get(100f);
            TryApplyToxicMutationInfectionFromRangedAttack(player, "IncomingBullet", damage);
            SecondWaveCardRuntime.OnIncomingEnemyRangedDamage(player, damage, null);
            if (TryModifyIncomingDamage(player, ref damage))
            {
                data.damage.Set(damage, 100f);
                MarkRecentIncomingDamageModification(player);
            }
        }

        public static void ModifyIncomingDamage(PlayerAgent player, ref pFullDamageData data)
        {
            // Full damage data skips the toxic infection check; it triggers buffer padding only
            // for positive damage from a known player.
            float damage = data.damage.Get(100f);
            if (damage > 0f && player != null)
            {
                TryTriggerBufferPadding(player, null);
            }
            if (TryModifyIncomingDamage(player, ref damage))
            {
                data.damage.Set(damage, 100f);
                MarkRecentIncomingDamageModification(player);
            }
        }

        public static void ModifyIncomingDamage(PlayerAgent player, ref pExplosionDamageData data)
        {
            float damage = data.damage.Get(100f);
            TryApplyToxicMutationInfectionFromRangedAttack(player, "IncomingExplosion", damage);
            if (TryModifyIncomingDamage(player, ref damage))
            {
                data.damage.Set(damage, 100f);
                MarkRecentIncomingDamageModification(player);
            }
        }

        public static void ModifyIncomingDamage(PlayerAgent player, ref pSmallDamageData data)
        {
            float damage = data.damage.Get(100f);
            TryApplyToxicMutationInfectionFromRangedAttack(player, "IncomingSmallDamage", damage);
            if (TryModifyIncomingDamage(player, ref damage))
            {
                data.damage.Set(damage, 100f);
                MarkRecentIncomingDamageModification(player);
            }
        }

        /// <summary>
        /// The clip is read before the refunds below change it, so ClipBeforeShot and the chamber
        /// check see the state before this shot.
        /// </summary>
        public static void OnBulletWeaponFire(BulletWeapon weapon, bool isShotgun = false)
        {
            if (weapon == null || weapon.Owner == null)
            {
                return;
            }

            isShotgun = isShotgun || weapon is Shotgun;

            RegisterPlayer(weapon.Owner);
            ulong playerId = GetPlayerId(weapon.Owner);
            int clipBeforeShot = weapon.GetCurrentClip();
            int maxClip = weapon.GetMaxClip();
            // The weapon is stored before the refunds, so TryRefundOneCurrentWeaponRound always
            // targets the weapon fired most recently.
            LastBulletWeaponsByPlayer[playerId] = weapon;
            RegisterBulletWeapon(weapon);
            ApplyPenetrationProtocolPierceOverride(weapon);
            RogueBlindJusticeRuntime.ApplyHipFireSpreadOverride(weapon);
            TryApplyAmmoCostRefunds(weapon);
            if (IsLocalCardEffectOwner("MoltenChamber", playerId))
            {
                AddMoltenChamberStack(playerId);
            }
            KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
            // The reticle fire time is kept only for a living, locally owned shooter.
            if (weapon.Owner.Alive && IsLocallyOwned(weapon.Owner))
            {
                if (RogueProfessionRuntime.AutoAimStageReached || (EtherealizationActive && IsLocalCardEffectOwner("Etherealization", weapon.Owner)))
                {
                    _etherealizationLastReticleFireAt = Time.time;
                }
            }
            Events?.OnWeaponFired(new WeaponFiredContext
            {
                PlayerId = playerId,
                WeaponInstanceId = weapon.GetInstanceID(),
                ArchetypeId = weapon.ArchetypeID,
                ClipBeforeShot = clipBeforeShot,
                MaxClip = maxClip,
                IsShotgun = isShotgun,
                Timestamp = Time.time
            });

            if (!ChamberActive || !IsLocalCardEffectOwner("Chamber", playerId))
            {
                return;
            }

            // Only the first shot from a full magazine arms the chamber bonus, which lasts until
            // the ready time. If isShotgun is false the player is removed from the shotgun set, so
            // no shotgun flag is left over from an earlier shot.
            if (clipBeforeShot >= maxClip)
            {
                float readyAt = Time.time + Mathf.Max(0.05f, ChamberReadySeconds);
                WeaponEffectRuntime.ChamberShotExpiresAt[playerId] = readyAt;
                WeaponEffectRuntime.ChamberNextReadyAt[playerId] = readyAt;
                if (isShotgun)
                {
                    WeaponEffectRuntime.ChamberShotgunPlayers.Add(playerId);
                }
                else
                {
                    WeaponEffectRuntime.ChamberShotgunPlayers.Remove(playerId);
                }

                RogueLogger.Info($"[Chamber] Player {playerId} fired first bullet in magazine. Next hit for this shot is armed.");
            }
            else
            {
                // Any other shot disarms the bonus and pushes the next ready time back by the same
                // delay.
                WeaponEffectRuntime.ChamberShotExpiresAt.Remove(playerId);
                WeaponEffectRuntime.ChamberShotgunPlayers.Remove(playerId);
                WeaponEffectRuntime.ChamberNextReadyAt[playerId] = Time.time + Mathf.Max(0.05f, ChamberReadySeconds);
            }
        }

    }
}
