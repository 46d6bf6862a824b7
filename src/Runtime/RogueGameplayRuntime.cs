/*
 * Card effects that change how player weapons fire and how healing reaches the player.
 * Etherealization blocks health-pack healing through intercept hooks: they zero the heal amount,
 * remember the pre-heal health, and can later roll it back. It also steers weapon rays toward a
 * locked enemy, and that lock is re-searched at most once per short interval. Penetration Protocol
 * either removes world layers from a weapon ray's mask or replaces the ray with its own pass over
 * nearby course nodes, applying sorted enemy hits through BulletHit under one damage search id. A
 * bullet-hit guard caps how many unique enemies each damage search may damage. All state lives in
 * static fields shared across these paths, including the lock, scratch buffers, lazily built layer
 * masks and a bounded per-search hit cache.
 */
using System;
using System.Collections.Generic;
using GameData;
using QualeTra.Core;
using QualeTra.UI;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        private const uint BioTrackerPlayerOfflineGearId = 18;
        private const uint FoamPlayerOfflineGearId = 17;
        private const uint MineDeployerPlayerOfflineGearId = 20;
        private const uint SentryPlayerOfflineGearId = 23;
        private const uint BioTrackerBaseItemId = 28;
        private const uint FoamBaseItemId = 73;
        private const uint MineDeployerBaseItemId = 37;
        private const uint SentryBaseItemId = 97;
        private const uint BioTrackerToolMainPartId = 10;
        private const uint FoamToolMainPartId = 15;
        private const uint MineDeployerToolMainPartId = 12;
        private const uint SentryToolMainPartId = 9;
        private const uint FoamToolDeliveryPartId = 4;
        private const uint MineDeployerToolDeliveryPartId = 2;
        private const uint MineDeployerToolPayloadPartId = 1;
        private const int PenetrationProtocolManagedPierceBudgetMultiplier = 8;
        private const int PenetrationProtocolManagedPierceBudgetCap = 200;
        /// <summary>
        /// Upper bound on the per-damage-search hit states kept at once;
        /// GetOrCreatePenetrationProtocolDamageSearchState evicts the oldest entry first when the
        /// count reaches this value.
        /// </summary>
        private const int PenetrationProtocolMaxTrackedDamageSearches = 128;
        private const int BufferPaddingSearchNodesPerFrame = 2;
        private const int BufferPaddingStaggersPerFrame = 4;
        private const int BufferPaddingMaxPendingSearches = 4;
        private const int BufferPaddingMaxQueuedStaggers = 64;
        private const float BloodDebtCombatStartDelaySeconds = 3f;
        private const float BloodDebtBleedIntervalSeconds = 0.5f;
        /// <summary>
        /// Sentinel for "mask not computed yet". Because int.MinValue is used rather than 0, a
        /// computed mask that really is 0 can still be told apart from an unset one.
        /// </summary>
        private const int UninitializedLayerMask = int.MinValue;
        private static QualeTra.UI.AutoAimIrisReticle _etherealizationReticle;
        /// <summary>
        /// While this is true, both health-pack intercepts and the rollback return without acting,
        /// so a heal granted during that window passes through unchanged.
        /// </summary>
        private static bool _allowInternalHealthGrant;
        private static bool _deathSentenceIgnoreLimit;
        private static Gear.BulletWeapon _activeFiringBulletWeapon;
        private static GameData.PlayerDataBlock _playerDataBlock;
        private static float _baseWalkMoveSpeed;
        private static float _baseRunMoveSpeed;
        private static float _baseCrouchMoveSpeed;
        private static float _baseAirMoveSpeed;
        private static float _baseHealthRegenRelMax;
        private static float _nextPlayerRuntimeModifierAt;
        private static int _unresolvedDamageSourceLogCount;
        private static int _singlePlayerFallbackLogCount;
        private static int _soulSiphonTraceLogCount;
        private static BufferPaddingSearchRequest _bufferPaddingActiveSearch;
        private static bool _bufferPaddingSearchActive;
        private static float _nextStrongGlueMaintenanceAt;
        private static float _nextEtherealizationEnemyRefreshAt;
        private static float _nextEtherealizationShotSearchAt;
        private static float _nextEtherealizationReticleSearchAt;
        private static Enemies.EnemyAgent _etherealizationReticleTarget;
        /// <summary>
        /// Current autoaim lock. TryRefreshEtherealizationLock overwrites it on each successful
        /// search and clears it when a search or its preconditions fail.
        /// </summary>
        private static EtherealizationLockState _etherealizationLock;
        private static Vector3 _etherealizationLastReticleTargetPos;
        private static float _etherealizationReticleProgress;
        private static float _etherealizationReticleFireBlend;
        private static float _etherealizationReticleTargetVisibleUntil;
        /// <summary>
        /// Starts at the sentinel so the mask can be filled in lazily on first use.
        /// </summary>
        private static int _etherealizationWorldMask = UninitializedLayerMask;
        private static bool _toolExplosionDamageTargetsInUse;
        private const float EtherealizationEnemyRefreshInterval = 2f;
        private const float EtherealizationReticleHoldSeconds = 1.15f;
        /// <summary>
        /// Minimum spacing between full target searches, 0.04 s, which allows at most about 25
        /// searches per second. Shots fired between searches reuse the current lock.
        /// </summary>
        private const float EtherealizationShotSearchInterval = 0.04f;
        private const float EtherealizationReticleSearchInterval = 0.1f;
        private const float EtherealizationReticleFirePulseSeconds = 0.16f;
        private const float EtherealizationReticleFireTightenSpeed = 18f;
        private const float EtherealizationReticleFireReleaseSpeed = 5f;
        /// <summary>
        /// Constants in the Etherealization group below tune the reticle and lock timing.
        /// AimEpsilon is compared against squared magnitudes throughout the file, so any vector
        /// shorter than 0.01 units counts as missing.
        /// </summary>
        private const float EtherealizationSearchBoundsPadding = 4f;
        private const float EtherealizationSearchAnglePadding = 15f;
        private const float EtherealizationLockAngleSlack = 1.5f;
        /// <summary>
        /// Extra time after a lock's VisibleUntil during which its stored position may still be
        /// returned while searches are throttled.
        /// </summary>
        private const float EtherealizationLockGraceSeconds = 0.18f;
        private const float EtherealizationAimTieBreakAngle = 0.35f;
        private const float EtherealizationWeakspotBufferDist = 0.1f;
        private const float EtherealizationAimEpsilon = 0.0001f;
        private const float InfraredVisibleRefreshRadius = 45f;
        private const float InfraredVisibleScreenMargin = 0.04f;
        private const int InfraredVisibleRefreshMaxPerTick = 10;
        private const uint EtherealizationStartupSoundId = 2986651032;

        /// <summary>
        /// Turns on Etherealization autoaim and resets reticle state so that no target from an
        /// earlier arm carries over. The angle is clamped to at least 0.1. A range at or below 0
        /// means unlimited (positive infinity); any other range is clamped to at least 1, so 0.5
        /// becomes 1 and -3 becomes infinity.
        /// </summary>
        public static void ArmEtherealization(float autoAimAngle, float autoAimRange)
        {
            EtherealizationActive = true;

            EtherealizationAutoAimAngle = Mathf.Max(0.1f, autoAimAngle);
            EtherealizationAutoAimRange = autoAimRange <= 0f
                ? float.PositiveInfinity
                : Mathf.Max(1f, autoAimRange);
            _etherealizationReticleTarget = null;
            _etherealizationReticleFireBlend = 0f;
            // Puts the last fire time well in the past, so nothing reads as having fired just now.
            _etherealizationLastReticleFireAt = -999f;
            _etherealizationReticleTargetVisibleUntil = 0f;
            _nextEtherealizationReticleSearchAt = 0f;
            // Sets the skin first and then reapplies it to weapons that already exist; the second
            // step is what updates those weapons.
            KrpWeaponSkinRuntime.SetActiveRuntimeSkin("etherealization");
            ApplyActiveWeaponSkinToKnownWeapons();
            string rangeText = float.IsPositiveInfinity(EtherealizationAutoAimRange)
                ? "unlimited"
                : $"{EtherealizationAutoAimRange:0.###}m";
            RogueLogger.Info("[Etherealization] Armed. Health pack healing disabled; permanent weapon autoaim enabled. range=" + rangeText);
        }

        /// <summary>
        /// Arms Penetration Protocol with a pierce limit of at least 1, so 0 or a negative value
        /// becomes 1. It then applies the pierce override to every weapon already recorded in
        /// LastBulletWeaponsByPlayer, because those weapons were set up before arming.
        /// </summary>
        public static void ArmPenetrationProtocol(int pierceLimit)
        {
            PenetrationProtocolActive = true;
            PenetrationProtocolPierceLimit = Math.Max(1, pierceLimit);
            EnsurePenetrationProtocolLayerMasks();
            foreach (var weapon in LastBulletWeaponsByPlayer.Values)
            {
                ApplyPenetrationProtocolPierceOverride(weapon);
            }
            RogueLogger.Info($"[PenetrationProtocol] Armed. Player bullet weapons now pierce world blockers with logical pierce limit {PenetrationProtocolLogicalPierceLimit}.");
        }

        /// <summary>
        /// Blocks a direct health-pack heal. It returns true after zeroing amountRel only when
        /// Etherealization is active, no internal grant is running, the receiver exists, the amount
        /// is positive, and the receiver either owns the card locally or is the local player. When
        /// it returns false, amountRel is left as it was.
        /// </summary>
        public static bool TryInterceptEtherealizationHealthPack(
            Player.PlayerAgent receiver,
            Player.PlayerAgent giver,
            ref float amountRel)
        {
            if (!EtherealizationActive
                || _allowInternalHealthGrant
                || receiver == null
                || amountRel <= 0f
                || (!IsLocalCardEffectOwner("Etherealization", receiver) && !IsLocalPlayer(receiver)))
            {
                return false;
            }

            RegisterPlayer(receiver);
            RegisterPlayer(giver);
            amountRel = 0f;
            // The key includes the player id, so each player's message is rate-limited separately,
            // at most once every 2 seconds.
            RogueLogger.InfoRateLimited(
                $"EtherealizationHealthPackBlocked:{GetPlayerId(receiver)}",
                "[Etherealization] Blocked health pack healing.",
                2f);
            return true;
        }

        /// <summary>
        /// Blocks synced add-health data under the same conditions as the health-pack intercept.
        /// The health value is read and written with a 100 scale argument, and a value at or below
        /// 0 is left alone.
        /// </summary>
        public static bool TryInterceptEtherealizationAddHealth(
            Dam_PlayerDamageBase damageBase,
            ref pAddHealthData data)
        {
            if (!EtherealizationActive
                || _allowInternalHealthGrant
                || damageBase?.Owner == null
                || (!IsLocalCardEffectOwner("Etherealization", damageBase.Owner) && !IsLocalPlayer(damageBase.Owner)))
            {
                return false;
            }

            if (data.health.Get(100f) <= 0f)
            {
                return false;
            }

            Player.PlayerAgent player = damageBase.Owner;
            RegisterPlayer(player);
            ulong playerId = GetPlayerId(player);
            if (player.Damage != null)
            {
                // Saves the player's health from before the heal, keyed by player id, so
                // RollbackEtherealizationAddHealth can restore it if the heal arrives by another
                // path. Nothing is saved when Damage is null, so a later rollback for that player
                // does nothing.
                EtherealizationBlockedHealthByPlayer[playerId] = player.Damage.Health;
            }

            data.health.Set(0f, 100f);
            RogueLogger.InfoRateLimited(
                $"EtherealizationAddHealthBlocked:{playerId}",
                "[Etherealization] Blocked synced health-pack healing.",
                2f);
            return true;
        }

        /// <summary>
        /// Same gate as the Etherealization add-health intercept, but keyed on ChronicTherapy. The
        /// incoming heal is queued through QueueChronicTherapy before its synced value is zeroed,
        /// so the player still gets it later. No pre-heal health is stored, so the Etherealization
        /// rollback never applies to these heals.
        /// </summary>
        public static bool TryInterceptChronicTherapyAddHealth(
            Dam_PlayerDamageBase damageBase,
            ref pAddHealthData data)
        {
            if (!ChronicTherapyActive
                || _allowInternalHealthGrant
                || damageBase?.Owner == null
                || (!IsLocalCardEffectOwner("ChronicTherapy", damageBase.Owner) && !IsLocalPlayer(damageBase.Owner)))
            {
                return false;
            }

            if (data.health.Get(100f) <= 0f)
            {
                return false;
            }

            Player.PlayerAgent player = damageBase.Owner;
            RegisterPlayer(player);
            QueueChronicTherapy(player);
            data.health.Set(0f, 100f);
            RogueLogger.InfoRateLimited(
                $"ChronicTherapyAddHealthBlocked:{GetPlayerId(player)}",
                "[ChronicTherapy] Converted synced health-pack healing into delayed healing.",
                2f);
            return true;
        }

        /// <summary>
        /// Undoes a blocked add-health heal that still raised the player's health. It runs only
        /// behind the same gate as the intercept and only when a stored pre-heal value exists for
        /// the player.
        /// </summary>
        public static void RollbackEtherealizationAddHealth(Dam_PlayerDamageBase damageBase)
        {
            if (!EtherealizationActive
                || _allowInternalHealthGrant
                || damageBase?.Owner == null
                || (!IsLocalCardEffectOwner("Etherealization", damageBase.Owner) && !IsLocalPlayer(damageBase.Owner)))
            {
                return;
            }

            Player.PlayerAgent player = damageBase.Owner;
            RegisterPlayer(player);
            ulong playerId = GetPlayerId(player);
            if (!EtherealizationBlockedHealthByPlayer.TryGetValue(playerId, out float healthBeforeBlockedHeal))
            {
                return;
            }

            // The stored value is removed before the restore is attempted, so each blocked heal
            // can be rolled back at most once, even if SendSetHealth throws.
            EtherealizationBlockedHealthByPlayer.Remove(playerId);
            try
            {
                var dam = player.Damage;
                // The 0.001 tolerance ignores float noise. Example: stored 0.5 with current 0.8
                // sends SetHealth(0.5), while current 0.5005 does nothing.
                if (dam == null || dam.Health <= healthBeforeBlockedHeal + 0.001f)
                {
                    return;
                }

                dam.SendSetHealth(healthBeforeBlockedHeal);
                RogueLogger.InfoRateLimited(
                    $"EtherealizationAddHealthRollback:{playerId}",
                    "[Etherealization] Rolled back health-pack healing that bypassed GiveHealth.",
                    2f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Etherealization] Failed to rollback blocked health-pack healing.", ex);
            }
        }


        /// <summary>
        /// Redirects a weapon ray toward the locked target. The steps are: apply the profession's
        /// autoaim parameters, build the shot context, require local ownership, refresh or reuse
        /// the lock, then overwrite the ray direction. Any failure returns early and leaves the ray
        /// untouched, and exceptions are logged rather than thrown.
        /// </summary>
        public static void TryApplyEtherealizationAutoAim(ref Weapon.WeaponHitData weaponRayData, Vector3 originPos)
        {
            try
            {
                ApplyProfessionAutoAimParameters();
                if (!TryGetEtherealizedShotContext(ref weaponRayData, originPos, out Player.PlayerAgent player, out ulong playerId, out Vector3 origin, out Vector3 direction))
                {
                    return;
                }

                if (!IsLocallyOwned(player))
                {
                    return;
                }

                float now = Time.time;
                if (!TryRefreshEtherealizationLock(player, origin, direction, now, allowRefresh: true, out Vector3 targetPos, out _))
                {
                    return;
                }

                Vector3 aimDir = targetPos - origin;
                // Returns when the target sits on the origin, because normalizing a near-zero
                // vector would give a meaningless direction.
                if (aimDir.sqrMagnitude <= EtherealizationAimEpsilon)
                {
                    return;
                }

                // Spread and angular offsets are cleared so the shot travels exactly along the aim
                // direction instead of being scattered around it.
                weaponRayData.randomSpread = 0f;
                weaponRayData.angOffsetX = 0f;
                weaponRayData.angOffsetY = 0f;

                weaponRayData.fireDir = aimDir.normalized;
                weaponRayData.hasFireDir = true;

                RogueLogger.InfoRateLimited(
                    "EtherealizationAutoAim",
                    $"[Etherealization] Autoaim redirected weapon ray for player {playerId}.",
                    1f
                );
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Etherealization] Failed to apply weapon ray autoaim.", ex);
            }
        }


        /// <summary>
        /// Returns the position to aim at for this player, if any. Searches are throttled to one
        /// per EtherealizationShotSearchInterval. Between searches it first tries the existing
        /// locked target, then falls back to the stored lock position. A failed search clears the
        /// lock, but a zero origin or direction returns false and keeps the lock.
        /// </summary>
        private static bool TryRefreshEtherealizationLock(
            Player.PlayerAgent player,
            Vector3 origin,
            Vector3 direction,
            float now,
            bool allowRefresh,
            out Vector3 targetPos,
            out Enemies.EnemyAgent target)
        {
            targetPos = Vector3.zero;
            target = null;
            // Either Etherealization or the profession's autoaim stage is enough to allow autoaim;
            // a dead or missing player always clears the lock.
            if ((!EtherealizationActive && !RogueProfessionRuntime.AutoAimStageReached)
                || (player == null || !player.Alive))
            {
                ClearEtherealizationLock();
                return false;
            }

            if (origin.sqrMagnitude <= EtherealizationAimEpsilon
                || direction.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                return false;
            }

            RegisterPlayer(player);
            direction.Normalize();

            if (now < _nextEtherealizationShotSearchAt)
            {
                if (TryGetEtherealizationLockedTarget(origin, direction, now, out targetPos, out target))
                {
                    _etherealizationReticleTargetVisibleUntil = now + EtherealizationReticleHoldSeconds;
                    _etherealizationReticleTarget = target;
                    return true;
                }

                // Grace fallback. Example: a lock visible until 10.0 s still returns its stored
                // position at 10.15 s, because the limit is 10.0 + 0.18 = 10.18, but not at 10.2
                // s.
                if (_etherealizationLock.Target != null
                    && now <= _etherealizationLock.VisibleUntil + EtherealizationLockGraceSeconds)
                {
                    target = _etherealizationLock.Target;
                    targetPos = _etherealizationLock.TargetPosition;
                    return targetPos.sqrMagnitude > EtherealizationAimEpsilon;
                }

                return false;
            }

            // The next search time is pushed forward before searching, so a search that fails
            // still waits a full interval before the next one.
            _nextEtherealizationShotSearchAt = now + EtherealizationShotSearchInterval;

            if (!TryFindEtherealizationHit(
                    player,
                    origin,
                    direction,
                    allowRefresh,
                    out RaycastHit rayHit,
                    out target,
                    out targetPos,
                    out bool hitWasExact,
                    out float lockHalfWidth,
                    out float hitAngle)
                || target == null)
            {
                ClearEtherealizationLock();
                return false;
            }

            // The new lock records the target, the aim point, the lock time, a visibility deadline
            // 1.15 s ahead, whether the hit was exact, the lock half-width, the hit angle and the
            // collider that was hit.
            _etherealizationLock = new EtherealizationLockState(
                target,
                targetPos,
                now,
                now + EtherealizationReticleHoldSeconds,
                hitWasExact,
                lockHalfWidth,
                hitAngle,
                rayHit.collider
            );
            _etherealizationReticleTarget = target;
            _etherealizationReticleTargetVisibleUntil = now + EtherealizationReticleHoldSeconds;
            return true;
        }

        /// <summary>
        /// Refreshes the lock from the player's current aim without needing a shot. It acts only
        /// when targeting is active, the weapon has an owner, the owner is local, and the weapon is
        /// the item currently wielded. An exception while reading the wielded item counts as "not
        /// wielded".
        /// </summary>
        private static void TryRefreshEtherealizationLockForHeldWeapon(Gear.BulletWeapon weapon, float now)
        {
            if (!IsAutoAimTargetingActive || weapon?.Owner == null)
            {
                return;
            }

            ApplyProfessionAutoAimParameters();
            Player.PlayerAgent player = weapon.Owner;
            if (!IsLocallyOwned(player))
            {
                return;
            }

            try
            {
                if (player.FPItemHolder?.WieldedItem != weapon)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            if (!TryBuildEtherealizationAim(player, player.Position, out Vector3 origin, out Vector3 direction))
            {
                return;
            }

            TryRefreshEtherealizationLock(
                player,
                origin,
                direction,
                now,
                allowRefresh: true,
                out _,
                out _
            );
        }

        /// <summary>
        /// Mask-only form of wall piercing: world-blocker layers are removed from the ray's mask. A
        /// mask that is already 0 is left alone, and so is every case where the world mask came out
        /// as 0.
        /// </summary>
        public static void TryApplyPenetrationProtocolWallPierce(
            Weapon.WeaponHitData weaponRayData,
            ref int layerMask)
        {
            try
            {
                if (!PenetrationProtocolActive || layerMask == 0)
                {
                    return;
                }

                Player.PlayerAgent player = TryGetPlayer(weaponRayData.owner);
                if (player == null)
                {
                    return;
                }

                RegisterPlayer(player);
                if (!IsLocalCardEffectOwner("PenetrationProtocol", player))
                {
                    return;
                }

                EnsurePenetrationProtocolLayerMasks();
                if (_penetrationProtocolWorldMask == 0)
                {
                    return;
                }

                int originalMask = layerMask;
                // Example: Default|EnemyDamagable becomes EnemyDamagable. A mask containing only
                // Default becomes 0, which the next step replaces.
                layerMask &= ~_penetrationProtocolWorldMask;
                if (layerMask == 0 && _penetrationProtocolEnemyMask != 0)
                {
                    // Keep Unity's ordinary long Raycast path alive, but make it effectively enemies-only.
                    layerMask = _penetrationProtocolEnemyMask;
                }

                // Logs only when the mask actually changed.
                if (layerMask != originalMask)
                {
                    RogueLogger.InfoRateLimited(
                        "PenetrationProtocolWallPierce",
                        "[PenetrationProtocol] Weapon ray now ignores world blockers while preserving range and pierce limits.",
                        2f);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[PenetrationProtocol] Failed to apply wall-piercing weapon ray mask.", ex);
            }
        }

        /// <summary>
        /// Replaces the weapon's ray with a custom one. It returns true with result set and
        /// maxRayDist zeroed only when at least one enemy hit was applied. In every other case it
        /// returns false with maxRayDist left in place, although fireDir has already been
        /// normalized and written by then.
        /// </summary>
        public static bool TryHandlePenetrationProtocolWallPierceRay(
            ref Weapon.WeaponHitData weaponRayData,
            Vector3 originPos,
            ref bool result)
        {
            try
            {
                if (!PenetrationProtocolActive)
                {
                    return false;
                }

                Player.PlayerAgent player = TryGetPlayer(weaponRayData.owner);
                if (player == null)
                {
                    return false;
                }

                RegisterPlayer(player);
                if (!IsLocalCardEffectOwner("PenetrationProtocol", player))
                {
                    return false;
                }

                EnsurePenetrationProtocolLayerMasks();
                if (_penetrationProtocolEnemyMask == 0)
                {
                    return false;
                }

                Vector3 origin = ResolveWeaponRayOrigin(player, weaponRayData, originPos);
                Vector3 direction = ResolveWeaponRayDirection(player, weaponRayData);
                if (origin.sqrMagnitude <= EtherealizationAimEpsilon
                    || direction.sqrMagnitude <= EtherealizationAimEpsilon)
                {
                    return false;
                }

                direction.Normalize();
                weaponRayData.fireDir = direction;
                weaponRayData.hasFireDir = true;

                // A non-positive or tiny range (0.01 or less) means there is nothing to trace.
                float maxDistance = Mathf.Max(0f, weaponRayData.maxRayDist);
                if (maxDistance <= 0.01f)
                {
                    return false;
                }

                var ray = new Ray(origin, direction);
                int rayHitCount = FindPenetrationProtocolEnemyHits(player, ray, maxDistance);
                if (rayHitCount <= 0)
                {
                    return false;
                }

                // Cleared before use so that de-duplication applies to this ray only. It is
                // cleared again afterwards and in the catch block, so no enemy pointers are left
                // over between rays.
                PenetrationProtocolRayHitEnemies.Clear();

                int enemyHitCount = 0;
                int logicalPierceTarget = PenetrationProtocolLogicalPierceLimit;
                // One shared damage search id for every hit on this ray, so
                // TryHandlePenetrationProtocolBulletHit counts them all together against the
                // pierce limit.
                uint manualDamageSearchId = NextPenetrationProtocolDamageSearchId();
                for (int i = 0;
                     i < rayHitCount && enemyHitCount < logicalPierceTarget;
                     i++)
                {
                    RaycastHit hit = PenetrationProtocolRayHits[i];
                    if (!TryGetEnemyDamageableFromHit(hit, out _, out _, out nint enemyPointer))
                    {
                        continue;
                    }

                    // Each enemy is hit at most once per ray, through the game's
                    // own BulletHit so that normal impact effects still apply.
                    if (!PenetrationProtocolRayHitEnemies.Add(enemyPointer))
                    {
                        continue;
                    }

                    // rayHit and maxRayDist are rewritten on the shared struct before each
                    // BulletHit call, so every call sees its own hit.
                    weaponRayData.rayHit = hit;
                    weaponRayData.maxRayDist = maxDistance;
                    if (!Gear.BulletWeapon.BulletHit(weaponRayData, true, 0f, manualDamageSearchId, true))
                    {
                        continue;
                    }

                    enemyHitCount++;
                }

                PenetrationProtocolRayHitEnemies.Clear();

                if (enemyHitCount <= 0)
                {
                    return false;
                }

                result = enemyHitCount > 0;
                // maxRayDist=0 suppresses the original ray traversal; the hits
                // above have already been applied.
                weaponRayData.maxRayDist = 0f;
                RogueLogger.InfoRateLimited(
                    "PenetrationProtocolWallPierceCustomRay",
                    $"[PenetrationProtocol] Custom wall-piercing ray applied {enemyHitCount} enemy hits.",
                    1f);
                return true;
            }
            catch (Exception ex)
            {
                PenetrationProtocolRayHitEnemies.Clear();
                RogueLogger.Error("[PenetrationProtocol] Failed to handle custom wall-piercing weapon ray.", ex);
                return false;
            }
        }

        /// <summary>
        /// Collects at most one nearest hit per candidate enemy into PenetrationProtocolRayHits and
        /// returns how many entries are valid. Entries past that count may hold stale data from
        /// earlier rays.
        /// </summary>
        private static int FindPenetrationProtocolEnemyHits(Player.PlayerAgent owner, Ray ray, float maxDistance)
        {
            int rayHitCount = 0;
            IReadOnlyList<Enemies.EnemyAgent> enemies = GetPenetrationProtocolEnemiesForRay(owner, ray, maxDistance);
            for (int enemyIndex = 0;
                 enemyIndex < enemies.Count;
                 enemyIndex++)
            {
                Enemies.EnemyAgent enemy = enemies[enemyIndex];
                if (!IsEtherealizationCandidate(enemy))
                {
                    continue;
                }

                if (!TryGetPenetrationProtocolEnemyHit(
                        ray,
                        maxDistance,
                        enemy,
                        out RaycastHit hit))
                {
                    continue;
                }

                PenetrationProtocolRayHits[rayHitCount++] = hit;
                // Once the buffer is full, any further enemies are dropped. Because sorting
                // happens afterwards, a dropped enemy may have been closer than enemies that were
                // kept.
                if (rayHitCount >= PenetrationProtocolRayHits.Length)
                {
                    break;
                }
            }

            // Penetration must preserve the original hit-order semantics. Enemies are
            // gathered in course-node order, not by distance along this ray, while the
            // pierce limit counts hits in ray order.
            if (rayHitCount > 1)
            {
                Array.Sort(
                    PenetrationProtocolRayHits,
                    0,
                    rayHitCount,
                    PenetrationProtocolRayHitComparer);
            }

            return rayHitCount;
        }

        /// <summary>
        /// Breadth-first search over course nodes that returns candidate enemies whose bounds fall
        /// within range of the ray. The returned list is the shared scratch list, so the caller
        /// must finish with it before the next call. An owner with no course node gets an empty
        /// list.
        /// </summary>
        private static IReadOnlyList<Enemies.EnemyAgent> GetPenetrationProtocolEnemiesForRay(
            Player.PlayerAgent owner,
            Ray ray,
            float maxDistance)
        {
            PenetrationProtocolEnemyScratch.Clear();
            AIGraph.AIG_CourseNode sourceNode = owner?.CourseNode;
            if (sourceNode == null)
            {
                return PenetrationProtocolEnemyScratch;
            }

            // A fresh search id from the game's global counter marks visited nodes without a
            // separate visited set; nodes holding an older id count as unvisited.
            AIGraph.AIG_SearchID.IncrementSearchID();
            ushort searchId = AIGraph.AIG_SearchID.SearchID;
            PenetrationProtocolNodeQueue.Clear();

            // The source node is marked before it is enqueued, so a portal leading back to it is
            // skipped.
            sourceNode.m_searchID = searchId;
            PenetrationProtocolNodeQueue.Enqueue(sourceNode);

            // The search starts at the owner's course node and spreads to adjacent
            // nodes through portals that are currently passable.
            float maxSearchDistanceSqr = maxDistance * maxDistance;
            while (PenetrationProtocolNodeQueue.Count > 0)
            {
                AIGraph.AIG_CourseNode node = PenetrationProtocolNodeQueue.Dequeue();
                var enemies = node.m_enemiesInNode;
                Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent>.Enumerator enemyEnumerator = enemies.GetEnumerator();
                while (enemyEnumerator.MoveNext())
                {
                    Enemies.EnemyAgent enemy = enemyEnumerator.Current;
                    if (IsEtherealizationCandidate(enemy)
                        && IsEtherealizationEnemyBoundsInRange(
                            ray,
                            maxSearchDistanceSqr,
                            enemy))
                    {
                        PenetrationProtocolEnemyScratch.Add(enemy);
                    }
                }

                var portals = node.m_portals;
                Il2CppSystem.Collections.Generic.List<AIGraph.AIG_CoursePortal>.Enumerator portalEnumerator = portals.GetEnumerator();
                while (portalEnumerator.MoveNext())
                {
                    AIGraph.AIG_CoursePortal portal = portalEnumerator.Current;
                    AIGraph.AIG_CourseNode other = portal.GetOppositeNode(node);
                    if (other == null || other.m_searchID == searchId)
                    {
                        continue;
                    }

                    if (!IsPenetrationProtocolPortalReachable(portal))
                    {
                        continue;
                    }

                    // Nodes are marked when they are enqueued rather than when dequeued, so each
                    // node enters the queue at most once, even if several portals reach it.
                    other.m_searchID = searchId;
                    PenetrationProtocolNodeQueue.Enqueue(other);
                }
            }

            PenetrationProtocolNodeQueue.Clear();
            return PenetrationProtocolEnemyScratch;
        }

        /// <summary>
        /// Decides whether the search may cross a portal. Only Security and Apex doors can block;
        /// any other door type is treated as no door. A blocking door is passable while Open,
        /// Opening or Destroyed. If reading the door throws, the portal counts as passable.
        /// </summary>
        private static bool IsPenetrationProtocolPortalReachable(AIGraph.AIG_CoursePortal portal)
        {
            try
            {
                LevelGeneration.iLG_Door_Core door = portal.m_door;
                if (door != null &&
                    door.DoorType != LevelGeneration.eLG_DoorType.Security &&
                    door.DoorType != LevelGeneration.eLG_DoorType.Apex)
                {
                    door = null;
                }

                return door == null ||
                       door.LastStatus == LevelGeneration.eDoorStatus.Open ||
                       door.LastStatus == LevelGeneration.eDoorStatus.Destroyed ||
                       door.LastStatus == LevelGeneration.eDoorStatus.Opening;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Finds the nearest collider hit on one enemy. Weakspot colliders are tested before
        /// non-armor colliders, and the strict less-than comparison means that on an equal distance
        /// the weakspot hit is kept. Only colliders in these two cached sets are tested.
        /// </summary>
        private static bool TryGetPenetrationProtocolEnemyHit(
            Ray ray,
            float maxDistance,
            Enemies.EnemyAgent enemy,
            out RaycastHit bestHit)
        {
            bestHit = default;
            float bestDistance = float.MaxValue;
            bool found = false;

            EtherealizationColliderSet colliders = GetCachedEtherealizationColliders(enemy);
            for (int colliderIndex = 0; colliderIndex < colliders.Weakspots.Length; colliderIndex++)
            {
                if (!TryRaycastPenetrationProtocolCollider(
                        ray,
                        maxDistance,
                        colliders.Weakspots[colliderIndex],
                        out RaycastHit hit))
                {
                    continue;
                }

                if (hit.distance < bestDistance)
                {
                    bestHit = hit;
                    bestDistance = hit.distance;
                    found = true;
                }
            }

            for (int colliderIndex = 0; colliderIndex < colliders.NonArmor.Length; colliderIndex++)
            {
                if (!TryRaycastPenetrationProtocolCollider(
                        ray,
                        maxDistance,
                        colliders.NonArmor[colliderIndex],
                        out RaycastHit hit))
                {
                    continue;
                }

                if (hit.distance < bestDistance)
                {
                    bestHit = hit;
                    bestDistance = hit.distance;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Collider.Raycast tests this one collider alone and ignores all other geometry, which is
        /// what lets the custom ray reach enemies behind walls. Colliders rejected by
        /// IsEtherealizationDamageCollider, and exceptions, give false.
        /// </summary>
        private static bool TryRaycastPenetrationProtocolCollider(
            Ray ray,
            float maxDistance,
            Collider collider,
            out RaycastHit hit)
        {
            hit = default;
            if (!IsEtherealizationDamageCollider(collider))
            {
                return false;
            }

            try
            {
                return collider.Raycast(ray, out hit, maxDistance);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guard on each bullet hit that limits unique enemies per damage search. It acts only when
        /// the effect is active, damage is being dealt and the search id is non-zero. A return of
        /// false lets the hit proceed normally; true means it was handled with result set to false.
        /// </summary>
        public static bool TryHandlePenetrationProtocolBulletHit(
            Weapon.WeaponHitData weaponRayData,
            bool doDamage,
            uint damageSearchID,
            ref bool result)
        {
            if (!PenetrationProtocolActive || !doDamage || damageSearchID == 0)
            {
                return false;
            }

            try
            {
                Player.PlayerAgent player = TryGetPlayer(weaponRayData.owner);
                if (player == null || !IsLocalCardEffectOwner("PenetrationProtocol", player))
                {
                    return false;
                }

                if (!TryGetEnemyDamageableFromHit(weaponRayData.rayHit, out IDamageable damageable, out _, out nint enemyPointer))
                {
                    return false;
                }

                var state = GetOrCreatePenetrationProtocolDamageSearchState(damageSearchID);
                // A repeat hit on an enemy already counted in this search is suppressed and is not
                // counted again.
                if (!state.TryRegisterUniqueEnemy(enemyPointer, out int uniqueHitIndex))
                {
                    // This enemy was already hit in this damage search; mark it so
                    // it is not considered again.
                    if (damageable != null)
                    {
                        damageable.TempSearchID = damageSearchID;
                    }

                    result = false;
                    return true;
                }

                // Unique hits at or below the limit proceed. Example: with a limit of 3, the hit
                // registered with index 4 falls through to the suppression below.
                if (uniqueHitIndex <= PenetrationProtocolLogicalPierceLimit)
                {
                    return false;
                }

                if (damageable != null)
                {
                    // Suppress only this overflow object for the rest of the
                    // current damage search; different objects still proceed.
                    damageable.TempSearchID = damageSearchID;
                }

                result = false;
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[PenetrationProtocol] Bullet hit guard failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Bounded cache of per-damage-search hit state. At 128 entries, creating a new id first
        /// evicts the oldest ids in insertion order, so a long-running session keeps only recent
        /// searches. Looking up an existing id never evicts anything and does not refresh its
        /// position in the order.
        /// </summary>
        private static PenetrationProtocolDamageSearchState GetOrCreatePenetrationProtocolDamageSearchState(uint damageSearchID)
        {
            if (PenetrationProtocolHitsByDamageSearch.TryGetValue(damageSearchID, out PenetrationProtocolDamageSearchState state))
            {
                return state;
            }

            while (PenetrationProtocolHitsByDamageSearch.Count >= PenetrationProtocolMaxTrackedDamageSearches
                   && PenetrationProtocolDamageSearchOrder.Count > 0)
            {
                uint oldestDamageSearchId = PenetrationProtocolDamageSearchOrder.Dequeue();
                PenetrationProtocolHitsByDamageSearch.Remove(oldestDamageSearchId);
            }

            state = new PenetrationProtocolDamageSearchState();
            PenetrationProtocolHitsByDamageSearch[damageSearchID] = state;
            PenetrationProtocolDamageSearchOrder.Enqueue(damageSearchID);
            return state;
        }

        /// <summary>
        /// Builds the origin and direction for an autoaimed shot. Origin falls back from camera
        /// position to originPos to fireAtPos. Direction falls back from camera ray to fireDir to
        /// the player's forward vector. Without the profession autoaim stage, the shooter must
        /// locally own Etherealization. The returned direction is normalized.
        /// </summary>
        private static bool TryGetEtherealizedShotContext(
            ref Weapon.WeaponHitData weaponRayData,
            Vector3 originPos,
            out Player.PlayerAgent player,
            out ulong playerId,
            out Vector3 origin,
            out Vector3 direction)
        {
            player = null;
            playerId = 0;
            origin = Vector3.zero;
            direction = Vector3.zero;
            if (!EtherealizationActive && !RogueProfessionRuntime.AutoAimStageReached)
            {
                return false;
            }

            Player.PlayerAgent candidate = TryGetPlayer(weaponRayData.owner);
            if (candidate == null)
            {
                return false;
            }

            RegisterPlayer(candidate);
            ulong candidatePlayerId = GetPlayerId(candidate);
            if (!RogueProfessionRuntime.AutoAimStageReached
                && !IsLocalCardEffectOwner("Etherealization", candidatePlayerId))
            {
                return false;
            }

            FPSCamera fpsCamera = candidate.FPSCamera;
            Vector3 candidateOrigin = fpsCamera != null
                ? fpsCamera.Position
                : Vector3.zero;
            if (candidateOrigin.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateOrigin = originPos;
            }
            if (candidateOrigin.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateOrigin = weaponRayData.fireAtPos;
            }

            Vector3 candidateDirection = fpsCamera != null
                ? fpsCamera.CameraRayDir
                : Vector3.zero;
            if (candidateDirection.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateDirection = weaponRayData.hasFireDir
                    ? weaponRayData.fireDir
                    : Vector3.zero;
            }
            if (candidateDirection.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateDirection = candidate.transform.forward;
            }

            if (candidateOrigin.sqrMagnitude <= EtherealizationAimEpsilon
                || candidateDirection.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                return false;
            }

            player = candidate;
            playerId = candidatePlayerId;
            origin = candidateOrigin;
            direction = candidateDirection.normalized;
            return true;
        }

        /// <summary>
        /// Same origin fallback chain as the shot context, but with no effect gating. It can return
        /// a zero vector, which the caller rejects.
        /// </summary>
        private static Vector3 ResolveWeaponRayOrigin(Player.PlayerAgent owner, Weapon.WeaponHitData weaponRayData, Vector3 originPos)
        {
            FPSCamera fpsCamera = owner.FPSCamera;
            Vector3 candidateOrigin = fpsCamera != null
                ? fpsCamera.Position
                : Vector3.zero;
            if (candidateOrigin.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateOrigin = originPos;
            }
            if (candidateOrigin.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                candidateOrigin = weaponRayData.fireAtPos;
            }

            return candidateOrigin;
        }

        /// <summary>
        /// Here fireDir takes precedence over the camera, the reverse of the shot context, so a
        /// direction already written into fireDir, for example by TryApplyEtherealizationAutoAim,
        /// is kept.
        /// </summary>
        private static Vector3 ResolveWeaponRayDirection(Player.PlayerAgent owner, Weapon.WeaponHitData weaponRayData)
        {
            if (weaponRayData.hasFireDir && weaponRayData.fireDir.sqrMagnitude > EtherealizationAimEpsilon)
            {
                return weaponRayData.fireDir;
            }

            FPSCamera fpsCamera = owner.FPSCamera;
            if (fpsCamera != null && fpsCamera.CameraRayDir.sqrMagnitude > EtherealizationAimEpsilon)
            {
                return fpsCamera.CameraRayDir;
            }

            return owner.transform != null ? owner.transform.forward : Vector3.zero;
        }

        /// <summary>
        /// Both masks are built once, on the first call that finds either one still at the
        /// sentinel. Later calls return immediately, and the world mask is what gets stripped from
        /// weapon ray masks while the enemy mask becomes the replacement.
        /// </summary>
        private static void EnsurePenetrationProtocolLayerMasks()
        {
            if (_penetrationProtocolWorldMask != UninitializedLayerMask
                && _penetrationProtocolEnemyMask != UninitializedLayerMask)
            {
                return;
            }

            _penetrationProtocolWorldMask = LayerMask.GetMask("Default", "Default_NoGraph", "Default_BlockGraph", "ProjectileBlocker");
            _penetrationProtocolEnemyMask = LayerMask.GetMask("EnemyDamagable", "Dynamic");
        }
    }
}
