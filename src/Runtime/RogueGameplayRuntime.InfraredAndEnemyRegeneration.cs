/*
 * Keeps thermal highlights on infrared-tagged enemies up to date, and runs several combat perks
 * that hook into hits, kills and enemy attacks. Highlight state lives in shared maps on
 * ScanEffectRuntime, keyed by enemy instance id. Scanner pulses and a throttled view check refresh
 * entries, and TickInfraredHighlights, driven with the current time, redraws live entries and
 * drops expired ones. Regeneration uses EnemyStateRuntime the same way: enemies seen in combat are
 * tracked for five seconds and healed once per second by TickCombatEnemyRegeneration, and their
 * limbs get a one-time health boost that is recorded so it can be restored. The other helpers
 * grant ammo, change player infection, scale backstab damage, refund rounds on weakspot hits and
 * heal players on kills, mostly logging or swallowing exceptions so one failing game object does
 * not stop the caller.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using Gear;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
    /// <summary>
    /// Convenience overload that derives the instance id from the enemy and its damage component,
    /// then forwards to the two-argument refresh.
    /// </summary>
    private static void TryRefreshInfraredHighlight(Enemies.EnemyAgent enemy)
    {
        TryRefreshInfraredHighlight(enemy, GetEnemyInstanceId(enemy, enemy?.Damage));
    }

    /// <summary>
    /// Refreshes highlights on tagged enemies near the player that the local camera can actually
    /// see, and returns how many were refreshed. Unlike the scanner path, it does not use the
    /// shared seen-set, so it relies only on the per-call cap to bound its work.
    /// </summary>
    private static int RefreshVisibleInfraredHighlights(Player.PlayerAgent player, Camera camera)
    {
        if (!InfraredCoreActive || player == null || camera == null) return 0;
        int refreshed = 0;
        foreach (var enemy in GetLivingEnemiesNearPosition(player, player.Position, InfraredVisibleRefreshRadius))
        {
            // The cap is checked before filtering, so only enemies that were really refreshed
            // count toward InfraredVisibleRefreshMaxPerTick.
            if (refreshed >= InfraredVisibleRefreshMaxPerTick) break;
            if (!IsInfraredTaggedEnemy(enemy)) continue;
            var visualBounds = GetEnemyVisualBounds(enemy);
            if (!IsEnemyInLocalView(camera, visualBounds)) continue;
            var enemyInstanceId = GetEnemyInstanceId(enemy, enemy?.Damage);
            // An id of zero marks an enemy that cannot be keyed in the highlight map, so it is
            // skipped rather than refreshed under a shared key.
            if (enemyInstanceId == 0UL) continue;
            TryRefreshInfraredHighlight(enemy, enemyInstanceId);
            refreshed++;
        }

        return refreshed;
    }

    /// <summary>
    /// Treats the enemy as visible if any of three points is visible: the bounds center, a point
    /// above it and a point below it. For extents.y = 1 the upper point sits 0.65 above the center.
    /// Tall enemies partly hidden behind cover still count this way.
    /// </summary>
    private static bool IsEnemyInLocalView(Camera camera, Bounds bounds)
    {
        if (camera == null) return false;
        var center = bounds.center;
        var extents = bounds.extents;
        return IsPointInLocalView(camera, center)
               || IsPointInLocalView(camera, center + Vector3.up * Mathf.Max(0.25f, extents.y * 0.65f))
               || IsPointInLocalView(camera, center - Vector3.up * Mathf.Max(0.15f, extents.y * EtherealizationAimTieBreakAngle));
    }

    /// <summary>
    /// A point counts as in view only if it projects in front of the camera and inside the
    /// viewport, with a 0.04 margin on each side, and nothing on the world mask lies between camera
    /// and point.
    /// </summary>
    private static bool IsPointInLocalView(Camera camera, Vector3 worldPosition)
    {
        try
        {
            var viewport = camera.WorldToViewportPoint(worldPosition);
            // z <= 0.05 rejects points behind or almost at the camera, where the x and y viewport
            // coordinates are meaningless.
            if (viewport.z <= 0.05f || viewport.x < -0.04f || viewport.x > 1.04f || viewport.y < -0.04f || viewport.y > 1.04f) return false;
            var mask = GetEtherealizationWorldMask();
            // Any hit on the mask between the camera and the point is taken as occlusion, so the
            // point is reported not visible.
            return !Physics.Linecast(camera.transform.position, worldPosition, mask);
        }
        catch
        {
            // Any failure in projection or the linecast is treated as not visible.
            return false;
        }
    }

    /// <summary>
    /// Refreshes highlights for every tagged enemy the bio scanner reports, using both its detected
    /// and taggable lists. If neither list yields anything, it falls back to a radius search around
    /// the local player.
    /// </summary>
    private static void RefreshInfraredHighlightsFromScanner(Gear.EnemyScanner scanner)
    {
        if (!InfraredCoreActive) return;

        // The shared seen-set de-duplicates enemies across both lists and the fallback. It must be
        // empty at the start, and it is cleared again at the end so no ids leak into the next
        // pulse.
        QualeTra.Runtime.Services.ScanEffectRuntime.InfraredScannerSeenEnemies.Clear();
        var refreshed = 0;
        refreshed += RefreshInfraredHighlightsFromList(scanner.m_enemiesDetected);
        refreshed += RefreshInfraredHighlightsFromList(scanner.m_taggableEnemies);

        if (refreshed <= 0 && TryResolveLocalPlayer(out var localPlayer, out _) && localPlayer != null)
        {
            // Uses the scanner's own radius when it is positive, otherwise 35, with a floor of 1.
            // For example, a radius of 0 gives 35 and a radius of 0.5 gives 1.
            var radius = Mathf.Max(1f, scanner.m_maxScanWorldRadius > 0f ? scanner.m_maxScanWorldRadius : 35f);
            foreach (var enemy in GetLivingEnemiesNearPosition(localPlayer, localPlayer.Position, radius))
            {
                if (!IsActiveBioScannerTarget(enemy) || !IsInfraredTaggedEnemy(enemy)) continue;
                var enemyInstanceId = GetEnemyInstanceId(enemy, enemy?.Damage);
                if (enemyInstanceId == 0UL || !QualeTra.Runtime.Services.ScanEffectRuntime.InfraredScannerSeenEnemies.Add(enemyInstanceId)) continue;
                TryRefreshInfraredHighlight(enemy, enemyInstanceId);
                refreshed++;
            }
        }

        if (refreshed > 0)
        {
            RogueLogger.InfoRateLimited("InfraredCore:ScannerRefresh", $"[InfraredCore] Refreshed thermal coatings for {refreshed} tagged enemies.", 2f);
        }

        QualeTra.Runtime.Services.ScanEffectRuntime.InfraredScannerSeenEnemies.Clear();
    }

    /// <summary>
    /// Walks an IL2CPP list by index and refreshes each tagged candidate whose id is new in the
    /// seen-set. The caller must have cleared InfraredScannerSeenEnemies first, or enemies
    /// refreshed in an earlier pulse would be skipped.
    /// </summary>
    private static int RefreshInfraredHighlightsFromList(Il2CppSystem.Collections.Generic.List<EnemyAgent> enemies)
    {
        if (enemies == null || enemies.Count <= 0) return 0;
        var refreshed = 0;
        for (int i = 0; i < enemies.Count; i++)
        {
            var enemy = enemies[i];
            if (!IsEtherealizationCandidate(enemy) || !IsInfraredTaggedEnemy(enemy)) continue;
            var enemyInstanceId = GetEnemyInstanceId(enemy, enemy?.Damage);
            if (enemyInstanceId == 0UL || !QualeTra.Runtime.Services.ScanEffectRuntime.InfraredScannerSeenEnemies.Add(enemyInstanceId)) continue;
            TryRefreshInfraredHighlight(enemy, enemyInstanceId);
            refreshed++;
        }

        return refreshed;
    }

    /// <summary>
    /// Per-frame maintenance entry point, passed the current game time. When the core is inactive,
    /// every highlight is cleared at once. Otherwise the work runs at most every 0.1 s, the
    /// visible-enemy refresh at most every 0.25 s, and each tracked highlight is then redrawn or
    /// removed.
    /// </summary>
    internal static void TickInfraredHighlights(float now)
    {
        if (!InfraredCoreActive)
        {
            ClearInfraredHighlights();
            return;
        }

        if (now < QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredHighlightMaintenanceAt) return;
        QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredHighlightMaintenanceAt = now + 0.1f;

        if (now >= QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredVisibleRefreshAt
            && TryResolveLocalPlayer(out var localPlayer, out _)
            && localPlayer != null)
        {
            var localCamera = TryGetLocalViewCamera();
            if (localCamera != null)
            {
                var refreshed = RefreshVisibleInfraredHighlights(localPlayer, localCamera);
                if (refreshed > 0)
                {
                    RogueLogger.InfoRateLimited("InfraredCore:VisibleRefresh", $"[InfraredCore] Refreshed bright thermal coatings for {refreshed} visible tagged enemies.", 2f);
                }
            }

            // The next visible refresh is scheduled even when no camera was found, so a missing
            // camera is retried only every 0.25 s.
            QualeTra.Runtime.Services.ScanEffectRuntime._nextInfraredVisibleRefreshAt = now + 0.25f;
        }

        // Expired ids are collected first and removed after the loop, so the map is not changed
        // while it is being enumerated.
        QualeTra.Runtime.Services.ScanEffectRuntime.InfraredExpiredEnemies.Clear();
        foreach (var pair in QualeTra.Runtime.Services.ScanEffectRuntime.InfraredHighlightsByEnemy)
        {
            var state = pair.Value;
            // An entry is dropped if its enemy is gone, no longer a candidate, no longer tagged,
            // or past its expiry time.
            if (state.Enemy == null || !IsEtherealizationCandidate(state.Enemy) || !IsInfraredTaggedEnemy(state.Enemy) || now > state.ExpiresAt)
            {
                QualeTra.Runtime.Services.ScanEffectRuntime.InfraredExpiredEnemies.Add(pair.Key);
                continue;
            }

            var visualBounds = GetEnemyVisualBounds(state.Enemy);
            // Stores the latest bounds on the state before the visual is redrawn with them.
            state.LastKnownPosition = visualBounds.center;
            state.LastKnownSize = visualBounds.size;
            state.Visual!.Refresh(state.Enemy, visualBounds, now, state.ExpiresAt);
        }

        foreach (var enemyInstanceId in QualeTra.Runtime.Services.ScanEffectRuntime.InfraredExpiredEnemies) RemoveInfraredHighlight(enemyInstanceId);
        QualeTra.Runtime.Services.ScanEffectRuntime.InfraredExpiredEnemies.Clear();
    }

    /// <summary>
    /// Returns the box a highlight should cover. Filtered collider bounds come first, then the
    /// union of enabled renderer bounds that pass the local-size filter, then a fixed 1.2 x 2 x 1.2
    /// box centered one unit above the enemy position.
    /// </summary>
    private static Bounds GetEnemyVisualBounds(Enemies.EnemyAgent enemy)
    {
        if (TryGetEnemyColliderBounds(enemy, out var colliderBounds)) return colliderBounds;

        try
        {
            var renderers = enemy.GetComponentsInChildren<Renderer>(true);
            var found = false;
            // This placeholder is replaced by the first accepted renderer bounds; it only matters
            // if the loop is skipped.
            var combined = new Bounds(enemy.Position + Vector3.up, Vector3.one);
            foreach (var renderer in renderers)
            {
                if (renderer == null || !renderer.enabled) continue;
                var bounds = renderer.bounds;
                if (!IsEnemyLocalBoundsCandidate(enemy, bounds)) continue;
                if (!found)
                {
                    combined = bounds;
                    found = true;
                }
                else
                {
                    combined.Encapsulate(bounds);
                }
            }

            if (found) return combined;
        }
        catch
        {
        }

        return new Bounds(enemy.Position + Vector3.up, new Vector3(1.2f, 2f, 1.2f));
    }

    /// <summary>
    /// Joins all enabled colliders, including those on inactive children. Damage colliders are
    /// always accepted, while other colliders must pass the size and distance filter. On failure
    /// the out value holds the same default box as GetEnemyVisualBounds.
    /// </summary>
    private static bool TryGetEnemyColliderBounds(Enemies.EnemyAgent enemy, out Bounds bounds)
    {
        bounds = new Bounds(enemy.Position + Vector3.up, new Vector3(1.2f, 2f, 1.2f));
        try
        {
            var colliders = enemy.GetComponentsInChildren<Collider>(true);
            var found = false;
            foreach (var collider in colliders)
            {
                if (collider == null || !collider.enabled) continue;
                if (!IsEtherealizationDamageCollider(collider) && !IsEnemyLocalBoundsCandidate(enemy, collider.bounds)) continue;
                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            if (!found) return false;

            // Bounds.Expand grows the total size, so this adds 0.08 to width and depth and 0.12 to
            // height around the joined box.
            bounds.Expand(new Vector3(0.08f, 0.12f, 0.08f));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects bounds whose center is more than 6 units from the enemy (36 is 6 squared) and bounds
    /// that are degenerate (0.02 or less on any axis) or oversized (more than 6 wide or deep, or
    /// more than 8 tall).
    /// </summary>
    private static bool IsEnemyLocalBoundsCandidate(Enemies.EnemyAgent enemy, Bounds bounds)
    {
        var delta = bounds.center - enemy.Position;
        if (delta.sqrMagnitude > 36f) return false;
        var size = bounds.size;
        return size.x <= 6f && size.y <= 8f && size.z <= 6f && size.x > 0.02f && size.y > 0.02f && size.z > 0.02f;
    }

    private static void ClearInfraredHighlights()
    {
        QualeTra.Runtime.Services.ScanEffectRuntime.ClearInfraredHighlightsState();
    }

    /// <summary>
    /// Destroys the highlight visual before dropping the map entry; an id that is not tracked is
    /// ignored.
    /// </summary>
    private static void RemoveInfraredHighlight(ulong enemyInstanceId)
    {
        if (!QualeTra.Runtime.Services.ScanEffectRuntime.InfraredHighlightsByEnemy.TryGetValue(enemyInstanceId, out var state)) return;
        state.Visual!.Destroy();
        QualeTra.Runtime.Services.ScanEffectRuntime.InfraredHighlightsByEnemy.Remove(enemyInstanceId);
    }

    /// <summary>
    /// A hit counts as a weakspot only if its collider carries an enemy damage limb of type
    /// Weakspot. A missing collider or any exception gives false.
    /// </summary>
    private static bool IsWeakspotHit(RaycastHit hit)
    {
        try
        {
            var limb = hit.collider != null ? hit.collider.GetComponent<Dam_EnemyDamageLimb>() : null;
            return limb != null && limb.m_type == eLimbDamageType.Weakspot;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers the weapon last tracked for this player, but only while that weapon is still owned
    /// by the same player. Otherwise it casts the wielded item, which gives null when it is not a
    /// bullet weapon.
    /// </summary>
    private static Gear.BulletWeapon TryGetCurrentBulletWeapon(Player.PlayerAgent player)
    {
        var playerId = GetPlayerId(player);
        if (LastBulletWeaponsByPlayer.TryGetValue(playerId, out var trackedWeapon) && trackedWeapon != null && trackedWeapon.Owner == player) return trackedWeapon;

        try
        {
            return player.FPItemHolder?.WieldedItem?.TryCast<Gear.BulletWeapon>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back from AimTarget to AimTargetBody to the agent position; an exception while reading
    /// the targets also ends at the position.
    /// </summary>
    private static Vector3 GetEnemyAimPosition(Enemies.EnemyAgent enemy)
    {
        try
        {
            if (enemy.AimTarget != null) return enemy.AimTarget.position;
            if (enemy.AimTargetBody != null) return enemy.AimTargetBody.position;
        }
        catch
        {
        }

        return enemy.Position;
    }

    /// <summary>
    /// If reading the owner throws, the player is treated as locally owned.
    /// </summary>
    private static bool IsLocallyOwned(Player.PlayerAgent player)
    {
        try
        {
            return player.Owner != null && player.Owner.IsLocal;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// With no configured id list, eligibility is decided by max health against a threshold of at
    /// least 40. For example, a configured threshold of 30 becomes 40, so an enemy with 50 max
    /// health qualifies. With a list, only listed data ids qualify.
    /// </summary>
    private static bool IsBulletTaxEligibleLargeEnemy(Enemies.EnemyAgent enemy)
    {
        if (BulletTaxLargeEnemyIds.Count == 0)
        {
            var hp = enemy.EnemyBalancingData?.Health?.HealthMax ?? 0f;
            var threshold = Mathf.Max(40f, BulletTaxLargeEnemyHealthThreshold);
            var eligible = hp >= threshold;
            RogueLogger.Info($"[BulletTax] EnemyDataID={enemy.EnemyDataID} HealthMax={hp:0.#} Threshold={threshold:0.#} Eligible={eligible}.");
            return eligible;
        }

        return BulletTaxLargeEnemyIds.Contains(enemy.EnemyDataID);
    }

    /// <summary>
    /// Grants the bullet-tax ammo share to every living known player and logs how many grants went
    /// through. Bots are skipped by TryGiveAmmoRel.
    /// </summary>
    private static void ApplyBulletTaxRefund(uint enemyDataId)
    {
        var refunded = 0;
        foreach (var player in KnownPlayers.Values)
        {
            if (player == null || !player.Alive) continue;
            if (TryGiveAmmoRel(player, BulletTaxAmmoStandardRel, BulletTaxAmmoSpecialRel, 0f, "[BulletTax]")) refunded++;
        }

        RogueLogger.Info($"[BulletTax] EnemyDataID={enemyDataId} refunded ammo to {refunded} players.");
    }

    private static void ApplyDataBackflow(uint enemyDataId, Player.PlayerAgent player)
    {
        if (player == null || !player.Alive) return;

        // Ammo and tool refunds roll independently, so one kill can trigger both. For example, an
        // ammo chance of 0.25 triggers on a roll of 0.2.
        var ammoRoll = UnityEngine.Random.value;
        var toolRoll = UnityEngine.Random.value;
        var ammoTriggered = ammoRoll <= DataBackflowAmmoChance;
        var toolTriggered = toolRoll <= DataBackflowToolChance;
        if (!ammoTriggered && !toolTriggered)
        {
            RogueLogger.Info(
                $"[DataBackflow] Tagged kill rolled no refund. EnemyDataID={enemyDataId} AmmoRoll={ammoRoll:0.00} ToolRoll={toolRoll:0.00}");
            return;
        }

        // The trigger count rises once per kill that refunded anything, not once per resource.
        QualeTra.Runtime.Services.ResourceEffectRuntime.DataBackflowTriggerCount++;
        if (ammoTriggered)
        {
            TryGiveAmmoRel(player, DataBackflowAmmoRel, DataBackflowAmmoRel, 0f, "[DataBackflow]");
        }

        if (toolTriggered)
        {
            TryGiveAmmoRel(player, 0f, 0f, DataBackflowToolRel, "[DataBackflow]");
        }

        RogueLogger.Info(
            $"[DataBackflow] Tagged kill refunded resources to player {GetPlayerId(player)}. EnemyDataID={enemyDataId} Ammo={ammoTriggered} Tool={toolTriggered}");
    }

    /// <summary>
    /// Returns true once the grant call completes for a player with a non-bot owner. A null owner
    /// or a bot owner gives false without any grant, and exceptions are logged and give false.
    /// </summary>
    private static bool TryGiveAmmoRel(Player.PlayerAgent player, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel, string source)
    {
        try
        {
            if (player.Owner == null || player.Owner.IsBot) return false;

            player.GiveAmmoRel(player, ammoStandardRel, ammoSpecialRel, ammoClassRel);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"{source} Failed to grant ammo/resource to player {FormatPlayerDebug(player)}.", ex);
            return false;
        }
    }

    /// <summary>
    /// Applies infection only when the source agent counts as an enemy attacker of players.
    /// </summary>
    private static void TryApplyToxicMutationInfectionFromEnemyAttack(Player.PlayerAgent player, string reason, Agent? sourceAgent, float infectionAmount)
    {
        if (!IsEnemyAttackSourceForPlayer(sourceAgent)) return;

        TryApplyToxicMutationInfection(player, reason, sourceAgent, infectionAmount);
    }

    /// <summary>
    /// Ranged hits carry no source agent, so a fixed ranged amount is used and only positive damage
    /// counts.
    /// </summary>
    private static void TryApplyToxicMutationInfectionFromRangedAttack(Player.PlayerAgent player, string reason, float damage)
    {
        if (damage <= 0f || player == null) return;

        TryApplyToxicMutationInfection(player, reason, null, ToxicMutationRangedInfectionOnEnemyAttack);
    }

    /// <summary>
    /// A per-player gate of 0.05 s stops a burst of hits from stacking infection in the same
    /// instant. The gate is set before the change is attempted, so a failed change still uses up
    /// the window. The amount is clamped to the range 0 to 1.
    /// </summary>
    private static void TryApplyToxicMutationInfection(Player.PlayerAgent player, string reason, Agent? sourceAgent, float infectionAmount)
    {
        if (!ToxicMutationActive || infectionAmount <= 0f || player?.Damage == null) return;

        var now = Time.time;
        var playerId = GetPlayerId(player);
        if (QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationInfectionReadyAt.TryGetValue(playerId, out var readyAt) && now < readyAt) return;
        QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationInfectionReadyAt[playerId] = now + 0.05f;

        RogueLogger.InfoRateLimited($"ToxicMutation:EnemyAttack:{GetPlayerId(player)}", $"[ToxicMutation] Attack from {DescribeAgent(sourceAgent)} applied {infectionAmount:P0} infection via {reason}.", 1f);
        TryModifyPlayerInfection(player, Mathf.Clamp01(infectionAmount), pInfectionMode.Add, pInfectionEffect.None, "[ToxicMutation]");
    }

    /// <summary>
    /// Boosts the enemy's limb health on every call, but tracks it for regeneration only while it
    /// is in combat. Each call rewrites the entry, so the five-second window restarts from the
    /// latest call.
    /// </summary>
    private static void RememberCombatEnemyForRegeneration(Enemies.EnemyAgent enemy, ulong enemyInstanceId)
    {
        if (!BrattyRegenerationActive || enemy == null || enemyInstanceId == 0UL || !enemy.Alive) return;
        TryApplyBrattyRegenerationLimbHealth(enemy);
        if (!IsEnemyInCombatState(enemy)) return;

        QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration[enemyInstanceId] = new QualeTra.Runtime.Services.CombatEnemyRegenState(enemy, Time.time + 5f);
    }

    private static void RememberBloodDebtCombatEnemy(Enemies.EnemyAgent enemy, ulong enemyInstanceId)
    {
    }

    /// <summary>
    /// Multiplies each limb's max and current health by five once per limb, keyed by the Unity
    /// instance id, and records the original values so they can be restored later. For example, max
    /// 10 and current 4 become max 50 and current 20.
    /// </summary>
    private static void TryApplyBrattyRegenerationLimbHealth(Enemies.EnemyAgent enemy)
    {
        if (!BrattyRegenerationActive || enemy?.Damage?.DamageLimbs == null) return;
        try
        {
            foreach (var limb in enemy.Damage.DamageLimbs)
            {
                if (limb == null) continue;
                var instanceId = limb.GetInstanceID();
                // Limbs already in the override map are skipped, so repeated calls never multiply
                // the same limb twice.
                if (instanceId == 0 || QualeTra.Runtime.Services.EnemyStateRuntime.BrattyRegenerationLimbHealthOverrides.ContainsKey(instanceId)) continue;
                var maxHealth = Mathf.Max(0.1f, limb.m_healthMax);
                var currentHealth = Mathf.Max(0f, limb.m_health);
                QualeTra.Runtime.Services.EnemyStateRuntime.BrattyRegenerationLimbHealthOverrides[instanceId] = new QualeTra.Runtime.Services.BrattyRegenerationLimbHealthState(limb, maxHealth, currentHealth);
                limb.m_healthMax = maxHealth * 5f;
                limb.m_health = Mathf.Min(limb.m_healthMax, currentHealth * 5f);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[BrattyRegeneration] Failed to increase enemy limb health.", ex);
        }
    }

    private static void RestoreBrattyRegenerationLimbHealthOverrides()
    {
        QualeTra.Runtime.Services.EnemyStateRuntime.RestoreBrattyRegenerationLimbHealthState();
    }

    /// <summary>
    /// Runs at most once per second while any enemy is tracked. Entries that died, outlived their
    /// window or left combat are removed after the loop, and every other entry gets one heal step.
    /// </summary>
    internal static void TickCombatEnemyRegeneration(float now)
    {
        if (!BrattyRegenerationActive || QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration.Count == 0 || now < QualeTra.Runtime.Services.EnemyStateRuntime._nextCombatEnemyRegenerationTickAt) return;
        QualeTra.Runtime.Services.EnemyStateRuntime._nextCombatEnemyRegenerationTickAt = now + 1f;

        QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegenerationExpiredEnemies.Clear();
        var healed = 0;
        foreach (var pair in QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration)
        {
            var enemy = pair.Value.Enemy;
            if (enemy == null || !enemy.Alive || now > pair.Value.TrackedUntil || !IsEnemyInCombatState(enemy))
            {
                QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegenerationExpiredEnemies.Add(pair.Key);
                continue;
            }

            if (TryHealCombatEnemy(enemy)) healed++;
        }

        foreach (var enemyInstanceId in QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegenerationExpiredEnemies) QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegeneration.Remove(enemyInstanceId);
        QualeTra.Runtime.Services.EnemyStateRuntime.CombatEnemyRegenerationExpiredEnemies.Clear();

        if (healed > 0) RogueLogger.InfoRateLimited("BrattyRegenerationTick", $"[BrattyRegeneration] Healed {healed} combat enemies.", 3f);
    }

    /// <summary>
    /// Adds BrattyRegenerationHealPerSecond once per call, capped at max health, and sends the new
    /// value through SendSetHealth. For example, max 100, current 95 and a rate of 10 give 100.
    /// Dead enemies, full-health enemies and gains of 0.001 or less return false.
    /// </summary>
    private static bool TryHealCombatEnemy(Enemies.EnemyAgent enemy)
    {
        try
        {
            var damageBase = enemy.Damage;
            if (damageBase == null) return false;

            var maxHealth = Mathf.Max(1f, damageBase.HealthMax);
            var currentHealth = damageBase.Health;
            if (currentHealth <= 0f || currentHealth >= maxHealth) return false;

            var healed = Mathf.Min(maxHealth, currentHealth + Mathf.Max(0f, BrattyRegenerationHealPerSecond));
            if (healed <= currentHealth + 0.001f) return false;

            damageBase.SendSetHealth(healed);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[BrattyRegeneration] Failed to heal combat enemy.", ex);
            return false;
        }
    }

    /// <summary>
    /// An enemy counts as in combat while it attacks or charges an attack, or otherwise while it
    /// has a valid target. Exceptions count as not in combat.
    /// </summary>
    private static bool IsEnemyInCombatState(Enemies.EnemyAgent enemy)
    {
        try
        {
            var locomotion = enemy.Locomotion;
            if (locomotion != null)
            {
                if (locomotion.IsAttacking() || locomotion.IsChargingAttack()) return true;
                return enemy.HasValidTarget();
            }

            return enemy.HasValidTarget();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the four damage reasons that count as enemy attacks, ignoring case.
    /// </summary>
    private static bool IsEnemyAttackDamageReason(string reason)
    {
        return string.Equals(reason, "MeleeDamage", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "BulletDamage", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "ExplosionDamage", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "IncomingDamage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces infection on a weakspot kill and counts these reductions per player. Every fifth
    /// reduction also plays the disinfection-pack effect: with a stored count of 4, the next kill
    /// makes 5 and uses the pack effect. The count advances only when the change succeeds.
    /// </summary>
    private static void ApplyToxicMutationWeakspotKillDisinfection(Player.PlayerAgent player)
    {
        if (!ToxicMutationActive || ToxicMutationWeakspotKillDisinfection <= 0f || player?.Damage == null) return;
        var playerId = GetPlayerId(player);
        var nextHitCount = QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationDisinfectionCounts.TryGetValue(playerId, out var current) ? current + 1 : 1;
        var effect = nextHitCount % 5 == 0 ? pInfectionEffect.DisinfectionPack : pInfectionEffect.None;
        if (TryModifyPlayerInfection(player, -Mathf.Clamp01(ToxicMutationWeakspotKillDisinfection), pInfectionMode.Add, effect, "[ToxicMutation]"))
        {
            QualeTra.Runtime.Services.EnemyStateRuntime.ToxicMutationDisinfectionCounts[playerId] = nextHitCount;
        }
    }

    /// <summary>
    /// Works only on the local player's damage component; for any other player the cast fails and
    /// the method returns false without changing anything.
    /// </summary>
    private static bool TryModifyPlayerInfection(Player.PlayerAgent player, float amount, pInfectionMode mode, pInfectionEffect effect, string source)
    {
        try
        {
            var localDamage = player.Damage?.TryCast<Dam_PlayerDamageLocal>();
            if (localDamage == null) return false;

            var infection = new pInfection
            {
                amount = amount,
                mode = mode,
                effect = effect
            };
            localDamage.ModifyInfection(infection, true, true);
            RogueLogger.InfoRateLimited($"{source}:Infection:{GetPlayerId(player)}", $"{source} Modified infection by {amount:P0}.", 1f);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"{source} Failed to modify player infection.", ex);
            return false;
        }
    }

    /// <summary>
    /// Public entry for other parts of the runtime, with the same behavior and return value as the
    /// private version.
    /// </summary>
    public static bool TryModifyPlayerInfectionPublic(Player.PlayerAgent player, float amount, pInfectionMode mode, pInfectionEffect effect, string source)
    {
        return TryModifyPlayerInfection(player, amount, mode, effect, source);
    }

    /// <summary>
    /// Raises damage when the player stands behind the enemy. The dot product of the enemy's facing
    /// and the direction to the player must be -0.25 or less, about 104.5 degrees or more off its
    /// forward. With a percent of 0.3, damage is multiplied by 1.3.
    /// </summary>
    private static void ApplyBackstabProtocol(Player.PlayerAgent player, Enemies.EnemyAgent enemy, ref float damage)
    {
        if (enemy == null) return;

        try
        {
            var toPlayer = player.Position - enemy.Position;
            // A player at nearly the same spot as the enemy has no usable direction, so no bonus
            // applies.
            if (toPlayer.sqrMagnitude <= 0.001f) return;
            if (Vector3.Dot(enemy.transform.forward, toPlayer.normalized) <= -0.25f)
            {
                damage *= 1f + Mathf.Max(0f, BackstabProtocolBackDamagePercent);
                RogueLogger.InfoRateLimited("BackstabProtocolBackHit", $"[BackstabProtocol] Back hit. Damage+{BackstabProtocolBackDamagePercent:P0}.", 2f);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[BackstabProtocol] Failed to evaluate hit position.", ex);
        }
    }

    /// <summary>
    /// On a weakspot hit, refunds one round to the current magazine, no more often than the
    /// per-player cooldown, which is at least 0.01 s. The cooldown starts before the refund is
    /// tried, so a failed refund still uses it up.
    /// </summary>
    private static void UpdatePrecisionRecycle(ulong playerId, bool isWeakspot, bool accountForPendingShot)
    {
        if (!isWeakspot) return;

        var now = Time.time;
        if (QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleReadyAt.TryGetValue(playerId, out var readyAt) && now < readyAt) return;
        QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleReadyAt[playerId] = now + Mathf.Max(0.01f, PrecisionRecycleCooldownSeconds);

        if (TryRefundOneCurrentWeaponRound(playerId, accountForPendingShot))
        {
            IncrementTrackedInt(QualeTra.Runtime.Services.WeaponEffectRuntime.PrecisionRecycleRefundCounts, playerId);
            RogueLogger.Info($"[PrecisionRecycle] Player {playerId} weakspot hit reloaded 1 round into the current magazine.");
        }
    }


    /// <summary>
    /// Heals a player by a fraction of max health, clamped to the range 0 to 1, and reports the
    /// gain as a percentage. For example, max 100, current 70 and 0.1 give 80 and report 10. A
    /// full-health player is left unchanged. When there is no damage component, or the direct path
    /// throws, GiveInternalHealth is used instead.
    /// </summary>
    private static void ApplyBloodDebtHeal(Player.PlayerAgent participant, float healPercent)
    {
        if (participant == null) return;

        try
        {
            healPercent = Mathf.Clamp01(healPercent);
            RegisterPlayer(participant);

            if (participant.Damage == null)
            {
                GiveInternalHealth(participant, healPercent);
                return;
            }

            var current = participant.Damage.Health;
            var maxHealth = Mathf.Max(1f, participant.Damage.HealthMax);
            var newHealth = Mathf.Min(maxHealth, current + maxHealth * healPercent);
            if (newHealth <= current) return;

            participant.Damage.SendSetHealth(newHealth);
            var healthPercent = (newHealth - current) / maxHealth * 100f;
            DispatchHealthChanged(participant, healthPercent, "BloodDebtKillHeal");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[BloodDebt] Direct kill-heal failed, falling back to GiveHealth.", ex);
            try
            {
                GiveInternalHealth(participant, Mathf.Clamp01(healPercent));
            }
            catch (Exception nested)
            {
                RogueLogger.Error("[BloodDebt] GiveHealth fallback failed.", nested);
            }
        }
    }

    /// <summary>
    /// Chooses the heal fraction by the killed enemy's max health: below 40 gives 3%, below 300
    /// gives 10%, and 300 or more gives 25%. For example, 250 gives 0.10.
    /// </summary>
    private static float GetBloodDebtKillHealPercent(float enemyMaxHealth)
    {
        if (enemyMaxHealth < 40f) return 0.03f;
        if (enemyMaxHealth < 300f) return 0.10f;
        return 0.25f;
    }
    }
}
