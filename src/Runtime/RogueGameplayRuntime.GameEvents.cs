/*
 * Game-event hooks apply the active card effects to outgoing enemy damage and stagger, record
 * per-player and per-enemy combat state, and pass results on to the other runtimes and to Events.
 * OnEnemyDamage changes damage and staggerMulti through ref parameters in a fixed order, so later
 * percentage bonuses are taken from damage that earlier steps have already scaled. OnEnemyDead
 * looks up the enemy's recent damage to find a killer, runs the kill effects, and then clears
 * every per-enemy dictionary entry for that enemy key. Players are keyed by a numeric id from
 * TryGetPlayerId, where 0 means the player could not be identified. Terminal, crouch and
 * flashlight hooks adjust timers, arguments or movement overrides for the local card owner.
 */
using System;
using System.Collections.Generic;
using Player;
using Agents;
using Enemies;
using Gear;
using UnityEngine;
using TMPro;
using GTFO.API;
using Il2CppInterop.Runtime;
using QualeTra.Core;
using QualeTra.Effects;
using QualeTra.Modifiers;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Contexts;
using QualeTra.Runtime.Services;
using QualeTra.Runtime.Dash;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        /// <summary>
        /// Returns early, leaving damage and staggerMulti untouched, when the source does not
        /// resolve to a player. Multipliers stack by multiplication. For example, damage 10 with a
        /// StableFormation bonus of 0.2 becomes 12, and a 1.5 focus-stance weakspot multiplier then
        /// makes it 18. Hooks further down, such as ToolCardRuntime, Crossfire and the events, each
        /// receive the damage value as it stands at that point.
        /// </summary>
        public static void OnEnemyDamage(
            Dam_EnemyDamageBase damageBase,
            Agent sourceAgent,
            ref float damage,
            ref float staggerMulti,
            bool isWeakspot,
            bool isMelee,
            bool wasSleepingTarget = false)
        {
            var player = TryGetPlayer(sourceAgent);
            if (player == null)
            {
                // A non-player source is only logged, and only while BloodDebt is active; no other
                // state changes.
                if (BloodDebtActive)
                {
                    LogUnresolvedDamageSource(sourceAgent);
                }
                return;
            }

            RegisterPlayer(player);

            // This id is the key for every per-player dictionary and every source-prefix lookup
            // below.
            var attackerPlayerId = GetPlayerId(player);
            var targetEnemy = GetEnemyFromDamageBase(damageBase);
            TryApplyBrattyRegenerationLimbHealth(targetEnemy);
            RewardEscalationRuntime.TryApplyToEnemy(targetEnemy);
            RememberEtherealizationEnemy(targetEnemy);
            // Later steps treat a key of 0 as unusable: the DeathSentence checks skip such
            // enemies.
            var enemyInstanceId = GetEnemyInstanceId(targetEnemy, damageBase);
            // Falls back to 0 when no enemy could be resolved from the damage base.
            var enemyDataId = targetEnemy?.EnemyDataID ?? 0u;

            SecondWaveCardRuntime.OnEnemySeen(targetEnemy, enemyInstanceId);

            if (StableFormationActive && StableFormationDamageBonusPercent > 0f)
            {
                // The bonus is a fraction: 0.25 multiplies damage by 1.25.
                damage *= 1f + StableFormationDamageBonusPercent;
            }
            // Only modifiers whose source starts with this player's StressResponse prefix are
            // summed, so one player's bonus never raises another player's damage.
            var stressWeaponDamagePercent = Modifiers?.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, $"card:StressResponse:{attackerPlayerId}:", Time.time) ?? 0f;
            if (stressWeaponDamagePercent > 0f)
            {
                damage *= 1f + stressWeaponDamagePercent;
            }

            if (isMelee)
            {
                // A provisional entry with enemy key 0 is stored before the modifiers run. It is
                // replaced with the real enemy key at the end of the method.
                MeleeEffectRuntime.LastMeleeHitsByPlayer[attackerPlayerId] = new RecentMeleeHit(
                    0UL,
                    Time.time,
                    isWeakspot,
                    wasSleepingTarget);
                var soulSiphonMeleePercent = Modifiers?.GetTotalPercentForSourcePrefix(
                    RogueModifierKind.MeleeDamage,
                    $"card:SoulSiphonStrike:{attackerPlayerId}:",
                    Time.time) ?? 0f;
                if (soulSiphonMeleePercent > 0f)
                {
                    damage *= 1f + soulSiphonMeleePercent;
                }
                if (SilentProtocolActive &&
                    IsLocalCardEffectOwner("SilentProtocol", player) &&
                    IsPlayerFlashlightOff(player))
                {
                    // The 0.01 floor keeps damage positive even when the percent is -1 or lower;
                    // for example, -1.5 would otherwise give a negative factor.
                    damage *= Mathf.Max(0.01f, 1f + SilentProtocolMeleeDamagePercent);
                    RogueLogger.InfoRateLimited("SilentProtocolMelee", $"[SilentProtocol] Flashlight-off melee damage +{SilentProtocolMeleeDamagePercent:P0}.", 2f);
                }
                // The counter caps this trace at 12 log lines for the whole run.
                if (SoulSiphonStrikeActive &&
                    IsLocalCardEffectOwner("SoulSiphonStrike", attackerPlayerId) &&
                    _soulSiphonTraceLogCount < 12)
                {
                    _soulSiphonTraceLogCount++;
                    RogueLogger.Info($"[SoulSiphonStrike] Saw melee damage. Player={attackerPlayerId} Weakspot={isWeakspot} Damage={damage:0.##}");
                }
            }
            else if (ChamberActive &&
                     IsLocalCardEffectOwner("Chamber", attackerPlayerId) &&
                     TryConsumeChamberShot(attackerPlayerId))
            {
                // The card, ownership and consumption checks run in that order, so a chambered
                // shot is consumed only for a ranged hit by the active card's owner. The
                // multiplier's floor of 1 means a consumed shot never lowers damage.
                damage *= Mathf.Max(1f, ChamberDamageMultiplier);
                RogueLogger.Info($"[Chamber] Player {attackerPlayerId} consumed chambered shot. Damage multiplier x{ChamberDamageMultiplier:0.#}.");
            }
            if (!isMelee)
            {
                // MoltenChamber scales only ranged hits, by the current stack count.
                ApplyMoltenChamberDamage(attackerPlayerId, ref damage);
            }

            if (!isMelee && isWeakspot)
            {
                // Values of 1 or lower are ignored, so focus stance can only raise weakspot
                // damage.
                var weakspotMultiplier = RogueFocusStanceRuntime.GetWeakspotDamageMultiplier(player);
                if (weakspotMultiplier > 1f)
                {
                    damage *= weakspotMultiplier;
                    RogueLogger.InfoRateLimited($"FocusStanceWeakspot:{attackerPlayerId}", $"[FocusStance] Weakspot damage multiplier x{weakspotMultiplier:0.##}.", 1f);
                }
            }

            // The profession runtime returns a replacement value rather than a factor, so its
            // result overwrites damage.
            damage = RogueProfessionRuntime.ModifyOutgoingDamage(player, damage, isWeakspot);

            if (!isMelee)
            {
                var blindJusticeMultiplier = RogueBlindJusticeRuntime.GetDamageMultiplier(player);
                if (blindJusticeMultiplier > 1f)
                {
                    damage *= blindJusticeMultiplier;
                    RogueLogger.InfoRateLimited($"BlindJusticeDamage:{attackerPlayerId}", $"[BlindJustice] Weapon damage multiplier x{blindJusticeMultiplier:0.##}.", 1f);
                }
            }

            if (TrackingCalibrationActive)
            {
                var damageTargetEnemy = GetEnemyFromDamageBase(damageBase);
                if (IsEnemyTagged(damageTargetEnemy))
                {
                    // The bonus is a share of the damage so far. Damage 50 at 0.1 gives a bonus of
                    // 5, making 55, and the 5 is also added to this player's tracked total.
                    var bonusDamage = damage * TrackingCalibrationDamagePercent;
                    damage += bonusDamage;
                    AddTrackedFloat(ScanEffectRuntime.TrackingCalibrationBonusDamageByPlayer, attackerPlayerId, bonusDamage);
                    RogueLogger.InfoRateLimited("TrackingCalibrationDamage", $"[TrackingCalibration] Tagged enemy damage +{TrackingCalibrationDamagePercent:P0}.", 2f);
                }
            }

            // A marked enemy needs a non-zero key. A negative percent is clamped to 0, so the
            // bonus cannot reduce damage.
            if (DeathSentenceActive && DeathSentenceDamagePercent > 0f &&
                enemyInstanceId != 0UL &&
                ScanEffectRuntime.DeathSentenceMarkedByEnemy.TryGetValue(enemyInstanceId, out _))
            {
                var bonusDamage = damage * Mathf.Max(0f, DeathSentenceDamagePercent);
                damage += bonusDamage;
                RogueLogger.InfoRateLimited("DeathSentenceDamage", $"[DeathSentence] Marked enemy damage +{DeathSentenceDamagePercent:P0}.", 2f);
            }

            // This runs after the bonus check above, so the hit that requests the mark does not
            // itself get the marked-enemy bonus.
            if (DeathSentenceActive &&
                targetEnemy != null &&
                enemyInstanceId != 0UL &&
                IsLocalCardEffectOwner("DeathSentence", attackerPlayerId) &&
                !ScanEffectRuntime.DeathSentenceMarkedByEnemy.ContainsKey(enemyInstanceId))
            {
                RequestDeathSentenceTag(targetEnemy, player, true);
            }

            if (SluggishNervesActive)
            {
                // Only the stagger multiplier is scaled; damage is unchanged, and the 0.01 floor
                // keeps stagger from reaching zero.
                staggerMulti *= Mathf.Max(0.01f, SluggishNervesStaggerDamageMultiplier);
                RogueLogger.InfoRateLimited(
                    "SluggishNervesDamage",
                    $"[SluggishNerves] Stagger damage multiplier x{SluggishNervesStaggerDamageMultiplier:0.##}.",
                    3f);
            }

            // The second-wave hook may change both damage and stagger; the third-wave hook changes
            // only damage.
            SecondWaveCardRuntime.ModifyEnemyDamage(player, targetEnemy, enemyInstanceId, ref damage, ref staggerMulti, isMelee);
            ThirdWaveCardRuntime.ModifyOutgoingEnemyDamage(player, ref damage);

            RememberCombatEnemyForRegeneration(targetEnemy, enemyInstanceId);
            RememberBloodDebtCombatEnemy(targetEnemy, enemyInstanceId);

            RememberTaggedEnemy(targetEnemy, enemyInstanceId);
            // The tool cards see damage before the Backstab, Crossfire and coordinated heavy
            // strike adjustments below.
            ToolCardRuntime.OnPlayerDamagedEnemy(player, targetEnemy, damage, isMelee, isWeakspot);

            if (BackstabProtocolActive && IsLocalCardEffectOwner("BackstabProtocol", attackerPlayerId))
            {
                ApplyBackstabProtocol(player, targetEnemy, ref damage);
            }

            if (!isMelee && PrecisionRecycleActive && IsLocalCardEffectOwner("PrecisionRecycle", attackerPlayerId))
            {
                UpdatePrecisionRecycle(attackerPlayerId, isWeakspot, true);
            }

            if (CrossfireActive)
            {
                TryApplyCrossfire(attackerPlayerId, targetEnemy, enemyInstanceId, ref damage);
            }

            // Foam and explosive charges receive the damage after Crossfire has been applied.
            TryApplyFoamCharge(player, attackerPlayerId, damageBase, targetEnemy, damage);
            ToolCardRuntime.TryApplyExplosiveCharge(player, targetEnemy, damage, isMelee);

            var rewardChargeValue = 0f;
            if (isMelee)
            {
                // The conditions short-circuit. A hit of 20 or more counts as full charge without
                // calling ConsumeRecentFullCharge, so a recorded full charge is left in place. For
                // example, a 25-damage hit gives 1 and consumes nothing. Ranged hits keep 0.
                rewardChargeValue = damage >= 20f ||
                                    ProminentBladeRuntime.ConsumeRecentFullCharge(attackerPlayerId) ||
                                    ProminentBladeRuntime.IsFullChargeMeleeDamage(damage)
                    ? 1f
                    : 0f;
                // rewardChargeValue is only ever 0 or 1, so this test means a full-charge melee
                // hit.
                if (rewardChargeValue >= 0.95f && CoordinatedHeavyStrikeActive)
                {
                    TryApplyCoordinatedHeavyStrike(attackerPlayerId, enemyInstanceId, ref damage);
                }
            }
            if (isMelee)
            {
                // Replaces the provisional entry with the real enemy key.
                MeleeEffectRuntime.LastMeleeHitsByPlayer[attackerPlayerId] = new RecentMeleeHit(
                    enemyInstanceId,
                    Time.time,
                    isWeakspot,
                    wasSleepingTarget);
            }
            // Timestamped tracking of the hit, recorded after all the modifiers above.
            TrackEnemyDamage(enemyInstanceId, player, Time.time, isMelee, isWeakspot, wasSleepingTarget);
            // Events receive the final damage after every modifier in this method.
            Events?.OnEnemyDamaged(new QualeTra.Events.EnemyDamagedContext
            {
                AttackerPlayerId = attackerPlayerId,
                EnemyInstanceId = enemyInstanceId,
                EnemyDataId = enemyDataId,
                Damage = damage,
                IsWeakspot = isWeakspot,
                IsMelee = isMelee,
                Timestamp = Time.time
            });
            if (isMelee)
            {
                // Melee hits also raise a separate event that carries the 0 or 1 charge value.
                Events?.OnMeleeHit(new QualeTra.Events.MeleeHitContext
                {
                    AttackerPlayerId = attackerPlayerId,
                    EnemyInstanceId = enemyInstanceId,
                    EnemyDataId = enemyDataId,
                    ChargeValue = rewardChargeValue,
                    Timestamp = Time.time
                });
            }
        }

        /// <summary>
        /// A second damage hook with a different parameter set. It takes damage by value and
        /// applies no modifiers, but it records the same tracking, regeneration and BloodDebt state
        /// and raises the damaged event. The sleeping-target flag is always false here.
        /// </summary>
        public static void OnEnemyAgentTakeDamage(
            EnemyAgent enemy,
            float damage,
            Agent sourceAgent,
            bool isWeakspot,
            bool isMelee = false)
        {
            var player = TryGetPlayer(sourceAgent);
            if (player == null)
            {
                if (BloodDebtActive)
                {
                    LogUnresolvedDamageSource(sourceAgent);
                }
                return;
            }

            RegisterPlayer(player);
            TryApplyBrattyRegenerationLimbHealth(enemy);
            RewardEscalationRuntime.TryApplyToEnemy(enemy);
            RememberEtherealizationEnemy(enemy);
            var enemyInstanceId = GetEnemyInstanceId(enemy);
            SecondWaveCardRuntime.OnEnemySeen(enemy, enemyInstanceId);
            RememberTaggedEnemy(enemy, enemyInstanceId);
            if (CrossfireActive)
            {
                // Records the attacker for Crossfire without changing damage.
                RecordCrossfireAttacker(GetPlayerId(player), enemyInstanceId, Time.time, true);
            }

            if (PrecisionRecycleActive)
            {
                // Passes false as the third argument, where OnEnemyDamage passes true.
                UpdatePrecisionRecycle(GetPlayerId(player), isWeakspot, false);
            }

            TrackEnemyDamage(enemyInstanceId, player, Time.time, isMelee, isWeakspot, false);
            RememberCombatEnemyForRegeneration(enemy, enemyInstanceId);
            RememberBloodDebtCombatEnemy(enemy, enemyInstanceId);
            Events?.OnEnemyDamaged(new QualeTra.Events.EnemyDamagedContext
            {
                AttackerPlayerId = GetPlayerId(player),
                EnemyInstanceId = enemyInstanceId,
                EnemyDataId = enemy.EnemyDataID,
                Damage = damage,
                IsWeakspot = isWeakspot,
                IsMelee = isMelee,
                Timestamp = Time.time
            });
        }

        /// <summary>
        /// Forwards a broken weakpoint limb to the profession runtime. It exits on null inputs or a
        /// negative limb id. Any exception is caught and logged under a rate-limited key, so a
        /// failure here never reaches the caller.
        /// </summary>
        public static void OnWeakpointLimbBroken(Dam_EnemyDamageBase damageBase, Agent sourceAgent, int limbId)
        {
            if (damageBase == null || sourceAgent == null || limbId < 0)
            {
                return;
            }

            try
            {
                // A plain managed cast is tried first; TryCast handles an agent that is only
                // reachable through the Il2Cpp type system.
                var player = sourceAgent as PlayerAgent ?? sourceAgent.TryCast<PlayerAgent>();
                var enemy = GetEnemyFromDamageBase(damageBase);
                if (player != null && enemy != null)
                {
                    // The Unity instance id is passed here, not the runtime's enemy key from
                    // GetEnemyInstanceId.
                    RogueProfessionRuntime.OnWeakpointBroken(player, enemy.GetInstanceID(), limbId);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ProfessionWeakpointBreak", $"[Profession] Weakpoint break tracking failed: {ex.Message}", 2f);
            }
        }

        /// <summary>
        /// Returns true on every path except when DeathSentence is active, in which case the result
        /// comes from TryRegisterDeathSentenceTagRequest. Null or dead enemies, and attempts where
        /// no player can be resolved, also return true. The player is the local player, or the
        /// single-known-player fallback when the local lookup fails or throws.
        /// </summary>
        public static bool OnWantToTagEnemy(EnemyAgent enemy)
        {
            if (enemy == null || !enemy.Alive)
            {
                return true;
            }

            RememberEtherealizationEnemy(enemy);

            PlayerAgent? player = null;
            try
            {
                if (PlayerManager.TryGetLocalPlayerAgent(out var localPlayer) && localPlayer != null)
                {
                    player = localPlayer;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[BoneChillMark] Failed to resolve local player for tag attempt.", ex);
            }

            if (player == null)
            {
                player = TryGetSingleKnownPlayerFallback("bone chill tag");
            }

            if (player == null)
            {
                return true;
            }

            RegisterPlayer(player);
            var enemyInstanceId = GetEnemyInstanceId(enemy, enemy.Damage);
            // Captured before the tag request event, so BoneChillMark and DeathSentence see the
            // state as it was before this attempt.
            var wasAlreadyTagged = IsEnemyTagged(enemy);
            Events?.OnEnemyTagRequested(new QualeTra.Events.EnemyTagRequestedContext
            {
                SourcePlayerId = GetPlayerId(player),
                EnemyInstanceId = enemyInstanceId,
                EnemyDataId = enemy.EnemyDataID,
                WasAlreadyTagged = wasAlreadyTagged,
                Timestamp = Time.time
            });
            TryApplyBrattyRegenerationLimbHealth(enemy);
            RewardEscalationRuntime.TryApplyToEnemy(enemy);
            // BoneChillMark triggers only when an enemy that was already tagged is tagged again.
            if (BoneChillMarkActive && wasAlreadyTagged)
            {
                TryTriggerBoneChillMark(enemy, enemyInstanceId, player);
            }
            return DeathSentenceActive
                ? TryRegisterDeathSentenceTagRequest(enemy, player, enemyInstanceId, wasAlreadyTagged, _deathSentenceIgnoreLimit)
                : true;
        }

        /// <summary>
        /// Runs the kill effects once per enemy key. Etherealization tracking is removed before the
        /// duplicate check, so that happens even for repeated death events.
        /// </summary>
        public static void OnEnemyDead(EnemyAgent enemy)
        {
            var enemyInstanceId = GetEnemyInstanceId(enemy);
            var enemyDataId = enemy.EnemyDataID;
            RemoveEtherealizationEnemy(enemy);
            // A repeated death event for the same key only drops the recent damage list, then
            // returns without running any kill effects.
            if (!ProcessedEvents.TryMarkEnemy(enemyInstanceId, "EnemyDead"))
            {
                RecentEnemyDamage.Remove(enemyInstanceId);
                RogueLogger.Info($"[Runtime] Ignored duplicate enemy death event. EnemyKey={enemyInstanceId}");
                return;
            }

            RewardEscalationRuntime.ForgetEnemyHealth(enemyInstanceId);
            VelmeliaHeavyWeaponRuntime.ForgetEnemy(enemy);
            // The killer is taken from the recent damage stamps together with the enemy's last
            // damage inflictor. When no stamp is found, the kill context gets a null killer, id 0
            // and false flags.
            var recentStamp = TryGetRecentKillerStamp(enemyInstanceId, enemy.LastDamageInflictor);
            var enemyMaxHealth = GetEnemyMaxHealthForRewardCharge(enemy);
            var wasTaggedForToolCards = IsEnemyTagged(enemy);
            var killContext = new RogueKillContext(
                enemy,
                recentStamp?.Player,
                recentStamp?.PlayerId ?? 0UL,
                enemyInstanceId,
                enemyDataId,
                enemyMaxHealth,
                recentStamp?.IsMelee ?? false,
                recentStamp?.IsWeakspot ?? false,
                recentStamp?.WasSleepingTarget ?? false,
                wasTaggedForToolCards,
                Time.time);
            Events?.OnEnemyKilled(killContext.ToEventContext());
            // The profession runtime is called even without a killer; it receives a null player in
            // that case.
            RogueProfessionRuntime.OnEnemyKilled(
                killContext.KillerPlayer,
                killContext.EnemyMaxHealth,
                killContext.LastHitWasMelee,
                killContext.LastHitWasWeakspot);
            if (killContext.HasKiller)
            {
                // Heavy-weapon kill credit needs a ranged last hit and a recorded last bullet
                // weapon for the killer.
                if (!killContext.LastHitWasMelee &&
                    LastBulletWeaponsByPlayer.TryGetValue(killContext.KillerPlayerId, out var killerBulletWeapon))
                {
                    VelmeliaHeavyWeaponEffect.OnEnemyKilled(killerBulletWeapon);
                }

                RogueDashRuntime.OnEnemyKilled(killContext.KillerPlayerId);
                RogueFocusStanceRuntime.OnEnemyKilled(killContext.KillerPlayerId, killContext.LastHitWasWeakspot);
                RogueTempHealthPulseRuntime.OnEnemyKilled(killContext.KillerPlayerId);
                ToolCardRuntime.OnEnemyKilled(enemy, killContext.KillerPlayer, killContext.LastHitWasWeakspot, killContext.WasTaggedForToolCards);
            }

            // BloodDebt heals every player who damaged the enemy within the last 5 seconds. For
            // example, stamps at t=100 and t=103 with a death at t=106 include only the second,
            // which is 3 s old.
            if (BloodDebtActive)
            {
                if (!RecentEnemyDamage.TryGetValue(enemyInstanceId, out var recentStamps))
                {
                    recentStamps = new List<PlayerDamageStamp>();
                }

                var livePlayer = TryGetPlayer(enemy.LastDamageInflictor);
                if (livePlayer != null)
                {
                    RegisterPlayer(livePlayer);
                    // The resolved last inflictor gets a fresh stamp at the current time, so that
                    // player always qualifies. When the list came from RecentEnemyDamage, this
                    // adds to the stored list, which is removed at the end of the method.
                    recentStamps.Add(new PlayerDamageStamp(
                        GetPlayerId(livePlayer),
                        livePlayer,
                        Time.time,
                        killContext.LastHitWasMelee,
                        killContext.LastHitWasWeakspot,
                        killContext.WasSleepingTarget));
                }

                var participants = new Dictionary<ulong, PlayerAgent>();
                foreach (var stamp in recentStamps)
                {
                    if (Time.time - stamp.Timestamp > 5f)
                    {
                        continue;
                    }

                    // Keying by player id removes duplicates, so each player is healed once
                    // however many stamps they have.
                    participants[stamp.PlayerId] = stamp.Player;
                }

                if (participants.Count == 0)
                {
                    // With no recent participants, the heal goes to the single-known-player
                    // fallback, if there is one.
                    var fallbackPlayer = TryGetSingleKnownPlayerFallback("kill heal");
                    if (fallbackPlayer != null)
                    {
                        participants[GetPlayerId(fallbackPlayer)] = fallbackPlayer;
                    }
                }

                // One percent, based on the enemy's max health, is applied to every participant
                // alike.
                var healPercent = GetBloodDebtKillHealPercent(killContext.EnemyMaxHealth);
                foreach (var participant in participants.Values)
                {
                    ApplyBloodDebtHeal(participant, healPercent);
                }

                RogueLogger.Info($"[BloodDebt] Restored {healPercent:P0} health to {participants.Count} participants. EnemyKey={killContext.EnemyInstanceId} EnemyMaxHealth={killContext.EnemyMaxHealth:0.#}");
            }

            if (SoulSiphonStrikeActive &&
                TryGetSoulSiphonKillPlayer(killContext.EnemyInstanceId, recentStamp, out var killerPlayerId) &&
                IsLocalCardEffectOwner("SoulSiphonStrike", killerPlayerId))
            {
                ApplySoulSiphonStrikeStack(killerPlayerId);
            }

            // Settlement magazine kills count only kills whose last hit was ranged.
            if (SettlementProtocolActive &&
                killContext.HasKiller &&
                !killContext.LastHitWasMelee &&
                IsLocalCardEffectOwner("SettlementProtocol", killContext.KillerPlayerId))
            {
                IncrementSettlementMagazineKills(killContext.KillerPlayerId);
            }

            if (ColdBladeRhythmActive &&
                killContext.HasKiller &&
                IsLocalCardEffectOwner("ColdBladeRhythm", killContext.KillerPlayerId))
            {
                ApplyColdBladeNextChargeBuff(killContext.KillerPlayerId);
            }

            // Bullet tax has no killer or ownership requirement; only the large-enemy check
            // applies.
            if (BulletTaxActive && IsBulletTaxEligibleLargeEnemy(enemy))
            {
                ResourceEffectRuntime.BulletTaxTriggerCount++;
                ApplyBulletTaxRefund(enemyDataId);
            }

            if (DataBackflowActive && killContext.HasKiller &&
                IsLocalCardEffectOwner("DataBackflow", killContext.KillerPlayerId) && WasEnemyTaggedForDataBackflow(enemy, enemyInstanceId))
            {
                ApplyDataBackflow(enemyDataId, killContext.KillerPlayer);
            }

            if (DeathSentenceActive)
            {
                TrySpreadDeathSentenceMark(enemy, enemyInstanceId);
            }

            if (ToxicMutationActive && killContext.KillerPlayer != null && killContext.LastHitWasWeakspot)
            {
                ApplyToxicMutationWeakspotKillDisinfection(killContext.KillerPlayer);
            }

            SecondWaveCardRuntime.OnEnemyDead(killContext);
            ThirdWaveCardRuntime.OnEnemyDead(killContext);

            // ExplosiveHead only writes a log line here; no explosion damage is dealt.
            if (ExplosiveHeadActive)
            {
                RogueLogger.Info($"[ExplosiveHead] Enemy {enemyInstanceId} died. Explosion damage is pending until a safe explosion spawn API is selected.");
            }

            // The cleanup runs last, so every effect earlier in this method still sees the enemy's
            // stamps, marks and tag state before they are removed.
            RecentEnemyDamage.Remove(enemyInstanceId);
            RecentAttackersByEnemy.Remove(enemyInstanceId);
            CrossfireReadyAt.Remove(enemyInstanceId);
            ResourceEffectRuntime.DataBackflowTaggedUntil.Remove(enemyInstanceId);
            RemoveDeathSentenceMark(enemyInstanceId);
            RemoveInfraredHighlight(enemyInstanceId);
            StrongGlueFoamTimeUntilByEnemy.Remove(enemyInstanceId);
            StrongGlueBaseGlueFadeOutByEnemy.Remove(enemyInstanceId);
            StrongGlueDamageBasesByEnemy.Remove(enemyInstanceId);
            RewardEscalationRuntime.ForgetEnemyHealth(enemyInstanceId);
            BoneChillMarkReadyAt.Remove(enemyInstanceId);
            EnemyStateRuntime.CombatEnemyRegeneration.Remove(enemyInstanceId);
            EnemyStateRuntime.BloodDebtCombatEnemies.Remove(enemyInstanceId);
            SecondWaveCardRuntime.OnEnemyRemoved(enemyInstanceId);
        }

        /// <summary>
        /// Takes the larger of the damage component's HealthMax and the balancing data's HealthMax.
        /// Each read has its own try, so a failing source leaves the other in place. For example,
        /// 100 and 120 give 120. The result is 0 for a null enemy or when both reads fail.
        /// </summary>
        private static float GetEnemyMaxHealthForRewardCharge(EnemyAgent enemy)
        {
            if (enemy == null)
            {
                return 0f;
            }

            var maxHealth = 0f;
            try
            {
                if (enemy.Damage != null)
                {
                    maxHealth = Mathf.Max(maxHealth, enemy.Damage.HealthMax);
                }
            }
            catch
            {
            }

            try
            {
                maxHealth = Mathf.Max(maxHealth, enemy.EnemyBalancingData?.Health?.HealthMax ?? 0f);
            }
            catch
            {
            }

            return maxHealth;
        }

        /// <summary>
        /// Changes the array in place, dividing every positive float argument by the speed factor
        /// and leaving all other entries alone. For example, a percent of 0.5 gives speed 1.5, so
        /// 3.0 becomes 2.0. A negative percent such as -0.5 gives speed 0.5 and doubles the values.
        /// The 0.01 floor avoids division by zero.
        /// </summary>
        public static void ModifyTerminalOutputArguments(object[]? args)
        {
            if (!NeuralOverclockActive || args == null || args.Length == 0 || !IsLocalCardEffectOwner("NeuralOverclock", TryGetLocalPlayer()))
            {
                return;
            }

            var speed = Mathf.Max(0.01f, 1f + NeuralOverclockResponseSpeedPercent);
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] is float value && value > 0f)
                {
                    args[i] = value / speed;
                }
            }
        }

        /// <summary>
        /// Speeds up the interpreter's timers by taking extra time off them on each call, scaled by
        /// Time.deltaTime. Called once per frame, this makes the timers run speed times as fast.
        /// Here the speed is floored at 1, so a negative percent never slows the terminal.
        /// </summary>
        public static void AccelerateTerminalResponse(LevelGeneration.LG_ComputerTerminalCommandInterpreter? interpreter)
        {
            if (!NeuralOverclockActive || interpreter == null || !IsLocalCardEffectOwner("NeuralOverclock", TryGetLocalPlayer()))
            {
                return;
            }

            try
            {
                var speed = Mathf.Max(1f, 1f + NeuralOverclockResponseSpeedPercent);
                // A speed at or barely above 1 would subtract next to nothing, so the timers are
                // left alone.
                if (speed <= 1.0001f)
                {
                    return;
                }

                // For example, a percent of 1.0 gives speed 2, so at a 0.016 s frame an extra
                // 0.016 s is taken off each running timer, clamped at 0.
                var extraDelta = Time.deltaTime * (speed - 1f);
                if (interpreter.m_drawLineTimer > 0f)
                {
                    interpreter.m_drawLineTimer = Mathf.Max(0f, interpreter.m_drawLineTimer - extraDelta);
                }

                // The waiting-loop timer is shortened only while the interpreter is in its waiting
                // loop.
                if (interpreter.m_isInWaitingLoop && interpreter.m_waitingLoopTimer > 0f)
                {
                    interpreter.m_waitingLoopTimer = Mathf.Max(0f, interpreter.m_waitingLoopTimer - extraDelta);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[NeuralOverclock] Failed to accelerate terminal timers.", ex);
            }
        }

        /// <summary>
        /// The crouch flag is not read. The change only registers the player and re-applies the
        /// SilentProtocol move speed override at the current time.
        /// </summary>
        public static void OnPlayerCrouchStateChanged(PlayerAgent player, bool isCrouching)
        {
            if (player == null)
            {
                return;
            }
            RegisterPlayer(player);
            if (SilentProtocolActive)
            {
                ApplySilentProtocolCrouchMoveSpeedOverride(Time.time);
            }
        }

        /// <summary>
        /// The owning player is taken from the item's first-person holder. The flashlight state is
        /// stored per player id whether or not SilentProtocol is active.
        /// </summary>
        public static void OnFlashlightStateChanged(ItemEquippable item, bool enabled)
        {
            if (item?.FPItemHolder?.m_owner == null)
            {
                return;
            }

            var player = item.FPItemHolder.m_owner;
            RegisterPlayer(player);
            var playerId = GetPlayerId(player);
            PlayerFlashlightEnabled[playerId] = enabled;
            if (SilentProtocolActive)
            {
                ApplySilentProtocolCrouchMoveSpeedOverride(Time.time);
            }
        }

        /// <summary>
        /// Returns 0 when no id can be formed, the same value other methods here treat as no
        /// player.
        /// </summary>
        public static ulong GetPlayerId(PlayerAgent player)
        {
            if (!TryGetPlayerId(player, out var playerId))
            {
                return 0UL;
            }

            return playerId;
        }

        /// <summary>
        /// Ids come from separate ranges so the sources do not overlap for ordinary values. Slot 0
        /// gives 1 and slot 3 gives 4. Without a slot, GameObjectID 42 gives 1000042. As a last
        /// resort, instance id -123 gives 2000123. An instance id of 0 yields false and id 0.
        /// </summary>
        public static bool TryGetPlayerId(PlayerAgent player, out ulong playerId)
        {
            playerId = 0UL;
            if (player == null)
            {
                return false;
            }

            var slot = GetPlayerSlotIndexSafe(player);
            if (slot >= 0)
            {
                playerId = (ulong)slot + 1UL;
                return true;
            }

            if (player.GameObjectID > 0)
            {
                playerId = 1000000UL + (ulong)player.GameObjectID;
                return true;
            }

            var instanceId = player.GetInstanceID();
            if (instanceId == 0)
            {
                return false;
            }

            playerId = 2000000UL + (ulong)Math.Abs(instanceId);
            return true;
        }

        /// <summary>
        /// Returns -1 if reading the slot throws, so TryGetPlayerId moves on to the next source.
        /// </summary>
        private static int GetPlayerSlotIndexSafe(PlayerAgent player)
        {
            try
            {
                return player.PlayerSlotIndex;
            }
            catch
            {
                return -1;
            }
        }

        private static float GetMutualSupplyMirrorRatio()
        {
            // Keeps the mirror ratio between 0 and 5 whatever value is configured.
            return Mathf.Clamp(MutualSupplyMirrorRatio, 0f, 5f);
        }

        /// <summary>
        /// Uses up the stored health-before value, so it serves a single change. The entry is
        /// removed even when the current health cannot be read. The result is in percentage points:
        /// 80 before and 65 now gives -15. Without a stored value, the caller's fallbackDelta is
        /// returned.
        /// </summary>
        private static float CaptureHealthDelta(PlayerAgent player, float fallbackDelta)
        {
            var playerId = GetPlayerId(player);
            if (PlayerBuffRuntime.HealthBeforeChange.TryGetValue(playerId, out var previousHealth))
            {
                PlayerBuffRuntime.HealthBeforeChange.Remove(playerId);
                if (TryGetHealthPercent(player, out var currentHealth))
                {
                    return currentHealth - previousHealth;
                }
            }

            return fallbackDelta;
        }

        /// <summary>
        /// Health is expressed as 0 to 100 of max health. Max is floored at 1 so a zero max cannot
        /// divide by zero.
        /// </summary>
        private static bool TryGetHealthPercent(PlayerAgent player, out float health)
        {
            health = 0f;
            try
            {
                if (player.Damage == null)
                {
                    return false;
                }

                var max = Mathf.Max(1f, player.Damage.HealthMax);
                health = (player.Damage.Health / max) * 100f;
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Health] Failed to read player health.", ex);
                return false;
            }
        }

        private static void DispatchHealthChanged(PlayerAgent player, float delta, string reason)
        {
            if (!StressResponseActive && Events == null)
            {
                return;
            }

            // The context carries the change in NewHealth, with OldHealth always 0, so consumers
            // must read NewHealth as a delta, not a health level.
            Events?.OnHealthChanged(new QualeTra.Events.HealthChangedContext
            {
                PlayerId = GetPlayerId(player),
                OldHealth = 0f,
                NewHealth = delta,
                Reason = reason,
                Timestamp = Time.time
            });
        }

        /// <summary>
        /// Drops a second report for the same player within 0.03 s. For example, hits at 10.00 and
        /// 10.02 send one event, while a hit at 10.04 sends another. Damage is sent as a negative
        /// value whatever its sign.
        /// </summary>
        private static void DispatchStressResponseIncomingDamage(PlayerAgent player, float damage, string reason)
        {
            if (!StressResponseActive || damage <= 0f)
            {
                return;
            }

            var now = Time.time;
            var playerId = GetPlayerId(player);
            if (PlayerBuffRuntime._lastStressResponseIncomingDamagePlayerId == playerId &&
                now - PlayerBuffRuntime._lastStressResponseIncomingDamageAt <= 0.03f)
            {
                return;
            }

            PlayerBuffRuntime._lastStressResponseIncomingDamagePlayerId = playerId;
            PlayerBuffRuntime._lastStressResponseIncomingDamageAt = now;
            DispatchHealthChanged(player, -Mathf.Abs(damage), reason);
        }

        /// <summary>
        /// Stamps the player and time without dispatching anything, which suppresses a
        /// DispatchStressResponseIncomingDamage call for that player within the next 0.03 s.
        /// </summary>
        private static void MarkStressResponseIncomingDamageDispatched(PlayerAgent player)
        {
            if (!StressResponseActive)
            {
                return;
            }

            PlayerBuffRuntime._lastStressResponseIncomingDamagePlayerId = GetPlayerId(player);
            PlayerBuffRuntime._lastStressResponseIncomingDamageAt = Time.time;
        }

        private static void TryApplyHyperplasiaReaction(PlayerAgent player, float damage)
        {
            if (!HyperplasiaReactionActive || damage <= 0f || HyperplasiaReactionTempHealthRatio <= 0f || !IsLocalCardEffectOwner("HyperplasiaReaction", player))
            {
                return;
            }

            // For example, 20 damage at a ratio of 0.25 adds 5 temporary health, up to the
            // configured maximum.
            var tempHealthGain = damage * HyperplasiaReactionTempHealthRatio;
            TempHealthRuntime.AddTempHealth(player, tempHealthGain, HyperplasiaReactionMaxTempHealth, HyperplasiaReactionDecayPerSecond, -1f, true);
        }

        /// <summary>
        /// Adds one stack, capped at the maximum, which is floored at 1. It records the shot time
        /// and pushes the next decay to now plus the grace period, so each shot restarts the grace
        /// window.
        /// </summary>
        private static void AddMoltenChamberStack(ulong playerId)
        {
            if (!MoltenChamberActive || playerId == 0UL || !IsLocalCardEffectOwner("MoltenChamber", playerId))
            {
                return;
            }

            var now = Time.time;
            var max = Math.Max(1, MoltenChamberMaxStacks);
            WeaponEffectRuntime.MoltenChamberStacks.TryGetValue(playerId, out var current);
            WeaponEffectRuntime.MoltenChamberStacks[playerId] = Mathf.Min(max, current + 1);
            WeaponEffectRuntime.MoltenChamberLastShotAt[playerId] = now;
            WeaponEffectRuntime.MoltenChamberNextDecayAt[playerId] = now + Mathf.Max(0f, MoltenChamberGraceSeconds);
        }

        private static void ApplyMoltenChamberDamage(ulong playerId, ref float damage)
        {
            if (!MoltenChamberActive || damage <= 0f || playerId == 0UL || !IsLocalCardEffectOwner("MoltenChamber", playerId) ||
                !WeaponEffectRuntime.MoltenChamberStacks.TryGetValue(playerId, out var stacks) ||
                stacks <= 0)
            {
                return;
            }

            // The bonus is linear in stacks: 0.05 per stack with 4 stacks gives 0.2, so damage is
            // multiplied by 1.2. A negative per-stack value becomes 0, and no bonus is applied.
            var bonusPercent = Mathf.Max(0f, MoltenChamberDamagePercentPerStack) * stacks;
            if (bonusPercent <= 0f)
            {
                return;
            }

            damage *= 1f + bonusPercent;
            RogueLogger.InfoRateLimited($"MoltenChamberDamage:{playerId}", $"[MoltenChamber] Player {playerId} has {stacks} stacks. Weapon damage +{bonusPercent:P0}.", 1f);
        }
    }
}
