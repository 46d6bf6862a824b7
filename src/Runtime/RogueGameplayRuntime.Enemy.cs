/*
 * Enemy-side gameplay effects: direct and area tool damage, forced staggers, a per-tick budgeted
 * counter-stagger queue, Death Sentence mark bookkeeping and infrared highlight refreshes. Area
 * damage gathers targets by walking course nodes through portals near the blast, then sends each
 * target through the same single-enemy damage path. Counter-stagger work goes in through
 * EnqueueBufferPaddingSearch and is drained a few items at a time by TickBufferPaddingRuntime,
 * which has to be called every tick. Death Sentence state lives in two ScanEffectRuntime maps,
 * enemy to owner and owner to enemy set, which the register, prune and remove helpers keep paired.
 * Most helpers reuse shared static scratch collections, and the explosion target list is handed
 * out through a rent/return pair.
 */
using GTFO.API;
using Agents;
using AIGraph;
using BepInEx.Unity.IL2CPP;
using Enemies;
using GameData;
using Gear;
using QualeTra.Core;
using QualeTra.Networking;
using LevelGeneration;
using Player;
using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Runtime.Services;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Returns true only when the enemy's health visibly dropped or the hit killed it. A false
    /// result means the enemy was skipped or the damage had no effect. Damage is floored at 0.1 and
    /// stagger at 0, so a call always deals some damage. A hitreact is requested only when
    /// forceHitreact is set and the final stagger is positive.
    /// </summary>
    public static bool ApplyToolDamageToEnemy(EnemyAgent enemy, PlayerAgent player, float damage, float staggerDamage, uint gearCategoryId, string reason, bool forceHitreact = true, bool isMelee = false)
    {
        try
        {
            // Dead or damage-less enemies are rejected before any modifiers or feedback run, so an
            // explosion that reaches a corpse does not count it as hit.
            if (enemy == null || player == null || enemy.Damage == null || !IsEnemyAlive(enemy))
            {
                return false;
            }

            EnsureEnemyReinforcementsApplied(enemy);

            Dam_EnemyDamageBase enemyDamage = enemy.Damage;
            Vector3 hitPosition = enemy.Position;
            Vector3 shotDirection = hitPosition - player.Position;
            // When the player stands on the enemy's position, the offset is too short to
            // normalise, so the player's facing is used as the shot direction.
            if (shotDirection.sqrMagnitude < EtherealizationAimEpsilon)
            {
                shotDirection = player.transform.forward;
            }
            shotDirection.Normalize();

            float healthBefore = enemyDamage.Health;
            float finalDamage = Mathf.Max(0.1f, damage);
            float finalStagger = Mathf.Max(0f, staggerDamage);
            bool requestHitreact = forceHitreact && finalStagger > 0f;

            // Melee hits run the shared damage modifiers here, with the melee flag set, and are
            // then clamped again. The modifiers can push values out of range, for example a
            // negative stagger becomes 0.
            if (isMelee)
            {
                OnEnemyDamage(enemyDamage, player, ref finalDamage, ref finalStagger, false, true, false);
                finalDamage = Mathf.Max(0.1f, finalDamage);
                finalStagger = Mathf.Max(0f, finalStagger);
                // The instance id stays marked for the length of ProcessReceivedDamage. Code that
                // runs inside that call can call ConsumePendingDirectMeleeDamage to recognise this
                // hit as a direct melee hit whose modifiers were already applied.
                PendingDirectMeleeDamage.Add(enemy.GetInstanceID());
            }

            try
            {
                enemyDamage.ProcessReceivedDamage(
                    finalDamage,
                    player,
                    hitPosition,
                    shotDirection,
                    requestHitreact ? ES_HitreactType.Medium : ES_HitreactType.Light,
                    requestHitreact,
                    -1,
                    finalStagger,
                    DamageNoiseLevel.None,
                    gearCategoryId
                );
            }
            finally
            {
                // The finally block removes the id even if the damage call throws or nobody
                // consumed it. Without it, a stale id would make the enemy's next ordinary hit
                // look like a direct melee hit.
                if (isMelee)
                {
                    PendingDirectMeleeDamage.Remove(enemy.GetInstanceID());
                }
            }

            // The health delta needs a 0.01 margin, so float noise does not count as a hit.
            // Example: health 100 before and 99.995 after is not a hit, while 99.98 is.
            bool killedByTool = healthBefore > 0f && !IsEnemyAlive(enemy);
            bool confirmsDamage = enemyDamage.Health < healthBefore - 0.01f || killedByTool;
            // Feedback is also reported for a hit by the local player on a mortal enemy when this
            // peer lacks host authority. In that case the local health reading may not change even
            // though the hit went out.
            if (confirmsDamage || (!enemyDamage.IsImortal && IsLocalPlayer(player) && !RogueEventSync.IsHostAuthority()))
            {
                RogueDamageFeedbackSync.Report(player, hitPosition, killedByTool);
            }

            if (!confirmsDamage)
            {
                RogueLogger.InfoRateLimited(
                    reason + ":NoDamageDelta",
                    $"[{reason}] Tool damage produced no health delta.",
                    1f
                );
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[{reason}] Failed to apply tool damage.", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true only for the first call after the id was added, because the id is removed as it
    /// is read. It returns false for null, for an id that was never pending and for an id already
    /// consumed.
    /// </summary>
    public static bool ConsumePendingDirectMeleeDamage(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        return PendingDirectMeleeDamage.Remove(enemy.GetInstanceID());
    }

    /// <summary>
    /// Collects living enemies whose body position or aim position lies within the radius of
    /// center, damages each one and returns how many were actually hurt. A null player gives 0.
    /// </summary>
    public static int ApplyToolExplosionDamage(PlayerAgent player, Vector3 center, float radius, float damage, float staggerDamage, uint gearCategoryId, string reason)
    {
        if (player == null)
        {
            return 0;
        }

        List<EnemyAgent> targets = RentToolExplosionDamageTargets();
        float clampedRadius = Mathf.Max(0.1f, radius);
        float radiusSq = clampedRadius * clampedRadius;
        // The reachable-enemy search is centred on the player, so its radius must cover the
        // distance to the blast plus the blast radius. Example: radius 5 and a player 10 away from
        // center give max(7, 17) = 17.
        float nodeSearchRadius = Mathf.Max(clampedRadius + 2f, Vector3.Distance(player.Position, center) + clampedRadius + 2f);

        try
        {
            foreach (EnemyAgent enemy in GetLivingEnemiesReachableFromPlayer(player, nodeSearchRadius))
            {
                if (!IsEnemyAlive(enemy))
                {
                    continue;
                }

                // An enemy is skipped only when both its feet and its aim point are outside the
                // blast. A tall enemy whose torso is in range is still hit.
                if ((enemy.Position - center).sqrMagnitude > radiusSq && (GetEnemyAimPosition(enemy) - center).sqrMagnitude > radiusSq)
                {
                    continue;
                }

                targets.Add(enemy);
            }

            return ApplyToolExplosionDamageToTargets(targets, player, damage, staggerDamage, gearCategoryId, reason);
        }
        finally
        {
            // The target list goes back to the pool even if damage throws. Otherwise the shared
            // list would stay marked in use and every later explosion would allocate a new one.
            ReturnToolExplosionDamageTargets(targets);
        }
    }

    /// <summary>
    /// Like ApplyToolExplosionDamage, but it finds targets with a breadth-first walk of course
    /// nodes starting at startNode, or at the player's node if startNode is null. If neither node
    /// exists, it falls back to the player-centred search.
    /// </summary>
    public static int ApplyToolExplosionDamageAt(
        PlayerAgent player,
        AIG_CourseNode startNode,
        Vector3 center,
        float radius,
        float damage,
        float staggerDamage,
        uint gearCategoryId,
        string reason
    )
    {
        if (player == null)
        {
            return 0;
        }

        AIG_CourseNode actualStartNode = startNode ?? player.CourseNode;
        if (actualStartNode == null)
        {
            return ApplyToolExplosionDamage(player, center, radius, damage, staggerDamage, gearCategoryId, reason);
        }

        List<EnemyAgent> targets = RentToolExplosionDamageTargets();
        float clampedRadius = Mathf.Max(0.1f, radius);
        float radiusSq = clampedRadius * clampedRadius;

        try
        {
            RangeEnemySearchResults.Clear();
            RangeEnemySearchIds.Clear();
            RangeEnemyNodeQueue.Clear();
            // Incrementing the global search id gives this walk a fresh visited mark. A node
            // counts as visited when its m_searchID equals the current id, so no per-node reset is
            // needed between walks.
            AIG_SearchID.IncrementSearchID();
            ushort currentSearchId = AIG_SearchID.SearchID;
            actualStartNode.m_searchID = currentSearchId;
            RangeEnemyNodeQueue.Enqueue(actualStartNode);

            while (RangeEnemyNodeQueue.Count > 0)
            {
                AIG_CourseNode currentNode = RangeEnemyNodeQueue.Dequeue();
                foreach (EnemyAgent enemy in currentNode.m_enemiesInNode)
                {
                    if (!IsEnemyAlive(enemy))
                    {
                        continue;
                    }

                    int enemyInstanceId = enemy.GetInstanceID();
                    // Enemies can be listed in more than one node, so the id set stops them being
                    // damaged twice. An id of 0 is not recorded and is never deduplicated.
                    if (enemyInstanceId != 0 && !RangeEnemySearchIds.Add(enemyInstanceId))
                    {
                        continue;
                    }

                    // Range uses the closest point on the enemy's culling bounds, or its position
                    // as a fallback, with the aim point as a second chance.
                    if (!IsEnemyPositionInRange(center, radiusSq, enemy) &&
                        (GetEnemyAimPosition(enemy) - center).sqrMagnitude > radiusSq)
                    {
                        continue;
                    }

                    targets.Add(enemy);
                }

                foreach (AIG_CoursePortal portal in currentNode.m_portals)
                {
                    AIG_CourseNode oppositeNode = portal.GetOppositeNode(currentNode);
                    // The walk crosses a portal only when the portal's bounds come within the
                    // blast radius of center, so the search stays near the blast instead of
                    // flooding the level.
                    if (oppositeNode == null || oppositeNode.m_searchID == currentSearchId || !IsPortalNearPosition(center, radiusSq, portal))
                    {
                        continue;
                    }

                    oppositeNode.m_searchID = currentSearchId;
                    RangeEnemyNodeQueue.Enqueue(oppositeNode);
                }
            }

            return ApplyToolExplosionDamageToTargets(targets, player, damage, staggerDamage, gearCategoryId, reason);
        }
        finally
        {
            // The node queue and id set are shared statics, so they are emptied even on an
            // exception. The next search would otherwise start with leftovers.
            RangeEnemyNodeQueue.Clear();
            RangeEnemySearchIds.Clear();
            ReturnToolExplosionDamageTargets(targets);
        }
    }

    /// <summary>
    /// Hands out the shared static target list when it is free and marks it in use. If an explosion
    /// is already holding it, for example through a nested call set off by damage, a new
    /// 16-capacity list is returned so the outer caller's targets are not cleared.
    /// </summary>
    private static List<EnemyAgent> RentToolExplosionDamageTargets()
    {
        if (_toolExplosionDamageTargetsInUse)
        {
            return new List<EnemyAgent>(16);
        }

        _toolExplosionDamageTargetsInUse = true;
        ToolExplosionDamageTargets.Clear();
        return ToolExplosionDamageTargets;
    }

    /// <summary>
    /// Always clears the list. The in-use flag is released only when the list passed in is the
    /// shared one, so returning a fallback list cannot free the shared list while an outer caller
    /// still holds it.
    /// </summary>
    private static void ReturnToolExplosionDamageTargets(List<EnemyAgent> targets)
    {
        targets.Clear();
        if (ReferenceEquals(targets, ToolExplosionDamageTargets))
        {
            _toolExplosionDamageTargetsInUse = false;
        }
    }

    /// <summary>
    /// Liveness is checked again per target because an earlier hit in the same loop can kill an
    /// enemy, for example through chained effects. Only calls that return true from
    /// ApplyToolDamageToEnemy are counted.
    /// </summary>
    private static int ApplyToolExplosionDamageToTargets(List<EnemyAgent> targets, PlayerAgent player, float damage, float staggerDamage, uint gearCategoryId, string reason)
    {
        int hitCount = 0;
        for (int i = 0; i < targets.Count; i++)
        {
            EnemyAgent enemy = targets[i];
            if (!IsEnemyAlive(enemy))
            {
                continue;
            }

            if (!ApplyToolDamageToEnemy(enemy, player, damage, staggerDamage, gearCategoryId, reason))
            {
                continue;
            }

            hitCount++;
        }

        return hitCount;
    }

    /// <summary>
    /// Queues a counter-stagger search around the player's current node and position and returns
    /// false when it was not queued. A request is rejected when the player has no course node or
    /// when 4 requests are already pending. The radius is floored at 0.1 and stored squared, so
    /// radius 0 gives 0.01. Stagger damage is floored at 1.
    /// </summary>
    private static bool EnqueueBufferPaddingSearch(PlayerAgent player, ulong playerId, float radius, ulong skipEnemyId)
    {
        if (player == null || player.CourseNode == null)
        {
            return false;
        }

        const int maxPendingSearches = 4;
        if (BufferPaddingSearchQueue.Count >= maxPendingSearches)
        {
            return false;
        }

        float cappedRadius = Mathf.Max(0.1f, radius);
        BufferPaddingSearchQueue.Enqueue(new BufferPaddingSearchRequest(
            player,
            playerId,
            player.CourseNode,
            player.Position,
            cappedRadius * cappedRadius,
            Mathf.Max(1f, BufferPaddingStaggerDamage),
            skipEnemyId
        ));
        return true;
    }

    /// <summary>
    /// Called once per tick. When the effect is inactive, all pending searches and staggers are
    /// dropped so nothing fires after it ends. Otherwise searches run first so that enemies they
    /// queue can be staggered in the same tick.
    /// </summary>
    private static void TickBufferPaddingRuntime(float now)
    {
        _ = now;
        if (!BufferPaddingActive)
        {
            ClearBufferPaddingRuntimeWork();
            return;
        }

        ProcessBufferPaddingSearches();
        ProcessBufferPaddingStaggers();
    }

    /// <summary>
    /// Does at most 2 node visits per tick. Each search dequeues its start node, queues eligible
    /// enemies from that node and then finishes. A search whose node queue is already empty
    /// finishes without using budget.
    /// </summary>
    private static void ProcessBufferPaddingSearches()
    {
        int nodesProcessed = 0;
        while (nodesProcessed < 2)
        {
            if (!_bufferPaddingSearchActive && !BeginNextBufferPaddingSearch())
            {
                return;
            }

            if (BufferPaddingNodeQueue.Count == 0)
            {
                FinishBufferPaddingSearch();
                continue;
            }

            AIG_CourseNode currentNode = BufferPaddingNodeQueue.Dequeue();
            nodesProcessed++;

            foreach (EnemyAgent enemy in currentNode.m_enemiesInNode)
            {
                TryQueueBufferPaddingEnemy(enemy, _bufferPaddingActiveSearch);
            }

            FinishBufferPaddingSearch();
        }
    }

    /// <summary>
    /// Promotes the oldest pending request to the active search and seeds the node queue and
    /// visited set with its start node. It returns false when nothing is pending, which ends the
    /// tick's search work.
    /// </summary>
    private static bool BeginNextBufferPaddingSearch()
    {
        if (BufferPaddingSearchQueue.Count == 0)
        {
            return false;
        }

        _bufferPaddingActiveSearch = BufferPaddingSearchQueue.Dequeue();
        _bufferPaddingSearchActive = true;
        BufferPaddingNodeQueue.Clear();
        BufferPaddingVisitedNodeIds.Clear();
        BufferPaddingNodeQueue.Enqueue(_bufferPaddingActiveSearch.StartNode);
        BufferPaddingVisitedNodeIds.Add(GetCourseNodeKey(_bufferPaddingActiveSearch.StartNode));
        return true;
    }

    private static void FinishBufferPaddingSearch()
    {
        _bufferPaddingSearchActive = false;
        BufferPaddingNodeQueue.Clear();
        BufferPaddingVisitedNodeIds.Clear();
    }

    /// <summary>
    /// Filters an enemy against the request's stored origin and radius, then queues a stagger. The
    /// enemy is skipped if its id is 0, it is the request's skip id or it is already queued. If the
    /// stagger queue is full, the id just added to the set is removed again so the enemy can be
    /// queued later.
    /// </summary>
    private static void TryQueueBufferPaddingEnemy(EnemyAgent enemy, BufferPaddingSearchRequest request)
    {
        if (enemy == null || !IsBufferPaddingEnemyEligible(enemy, request.Player, request.Origin, request.RadiusSq))
        {
            return;
        }

        ulong enemyId = GetEnemyInstanceId(enemy, null);
        if (enemyId == 0 || enemyId == request.SkipEnemyId || !BufferPaddingQueuedEnemyIds.Add(enemyId))
        {
            return;
        }

        if (BufferPaddingStaggerQueue.Count >= BufferPaddingMaxQueuedStaggers)
        {
            BufferPaddingQueuedEnemyIds.Remove(enemyId);
            return;
        }

        BufferPaddingStaggerQueue.Enqueue(new BufferPaddingStaggerRequest(
            enemy,
            request.Player,
            request.PlayerId,
            enemyId,
            request.StaggerDamage
        ));
    }

    /// <summary>
    /// Applies at most 4 queued staggers per tick. Each id leaves the dedup set as it is dequeued,
    /// so the enemy can be queued again by a later search. Eligibility is checked again against the
    /// player's current position and the current BufferPaddingRadius, because both may have changed
    /// since the request was queued.
    /// </summary>
    private static void ProcessBufferPaddingStaggers()
    {
        int staggersProcessed = 0;
        while (staggersProcessed < 4 && BufferPaddingStaggerQueue.Count > 0)
        {
            BufferPaddingStaggerRequest request = BufferPaddingStaggerQueue.Dequeue();
            BufferPaddingQueuedEnemyIds.Remove(request.EnemyId);
            staggersProcessed++;

            if (request.Player == null || !request.Player.Alive || request.Enemy == null || !request.Enemy.Alive)
            {
                continue;
            }

            float cappedRadius = Mathf.Max(0.1f, BufferPaddingRadius);
            if (!IsBufferPaddingEnemyEligible(request.Enemy, request.Player, request.Player.Position, cappedRadius * cappedRadius))
            {
                continue;
            }

            if (TryForceStaggerEnemy(request.Enemy, request.Player, request.StaggerDamage, "BufferPaddingQueued"))
            {
                RogueLogger.InfoRateLimited(
                    $"BufferPaddingQueued:{request.PlayerId}",
                    $"[BufferPadding] Applied queued counter-stagger for player {request.PlayerId}.",
                    1f
                );
            }
        }
    }

    /// <summary>
    /// Resets every queue, set and active-search field to its idle state, so the next search begins
    /// from an empty queue.
    /// </summary>
    private static void ClearBufferPaddingRuntimeWork()
    {
        BufferPaddingSearchQueue.Clear();
        BufferPaddingNodeQueue.Clear();
        BufferPaddingVisitedNodeIds.Clear();
        BufferPaddingStaggerQueue.Clear();
        BufferPaddingQueuedEnemyIds.Clear();
        _bufferPaddingSearchActive = false;
        _bufferPaddingActiveSearch = default;
    }

    /// <summary>
    /// An enemy qualifies only when it shares the player's course node, passes the candidate and
    /// active checks and has its bounds within the radius of origin. A missing node on either side
    /// disqualifies it.
    /// </summary>
    private static bool IsBufferPaddingEnemyEligible(EnemyAgent enemy, PlayerAgent player, Vector3 origin, float radiusSq)
    {
        if (player == null || player.CourseNode == null || enemy == null || enemy.CourseNode == null)
        {
            return false;
        }

        return enemy.CourseNode == player.CourseNode &&
               IsEtherealizationCandidate(enemy) &&
               IsActiveEnemy(enemy) &&
               IsEnemyPositionInRange(origin, radiusSq, enemy);
    }

    /// <summary>
    /// A NodeID of 0 cannot serve as a key, so the node's hash code is used instead.
    /// </summary>
    private static int GetCourseNodeKey(AIG_CourseNode node)
    {
        return node.NodeID != 0 ? node.NodeID : node.GetHashCode();
    }

    /// <summary>
    /// Measures from origin to the nearest point of the enemy's culling bounds, so large enemies
    /// count as in range when any part of them is close. Missing or near-zero bounds, or an
    /// exception while reading them, fall back to the enemy's position.
    /// </summary>
    private static bool IsEnemyPositionInRange(Vector3 origin, float radiusSq, EnemyAgent enemy)
    {
        try
        {
            Bounds bounds = enemy.MovingCuller?.Culler?.Bounds ?? default;
            if (bounds.size.sqrMagnitude > EtherealizationAimEpsilon)
            {
                return (ClosestPointOnEtherealizationBounds(bounds, origin) - origin).sqrMagnitude <= radiusSq;
            }
        }
        catch
        {
        }

        return (enemy.Position - origin).sqrMagnitude <= radiusSq;
    }

    /// <summary>
    /// A portal without a cull portal, or one whose bounds throw when read, counts as out of range,
    /// so breadth-first walks never cross it.
    /// </summary>
    private static bool IsPortalNearPosition(Vector3 origin, float radiusSq, AIG_CoursePortal portal)
    {
        try
        {
            if (portal.m_cullPortal == null)
            {
                return false;
            }

            return (ClosestPointOnEtherealizationBounds(portal.m_cullPortal.m_portalBounds, origin) - origin).sqrMagnitude <= radiusSq;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only a living player with a course node can act as a source for a reachable-enemy search.
    /// </summary>
    private static bool IsReachableEnemySearchSource(PlayerAgent? player)
    {
        return player != null && player.Alive && player.CourseNode != null;
    }

    /// <summary>
    /// Returns true if any player in RangeEnemySearchSources has the enemy within range. The result
    /// depends on how that shared list is filled before the call.
    /// </summary>
    private static bool IsEnemyNearAnyReachableSource(EnemyAgent enemy, float radiusSq)
    {
        foreach (PlayerAgent player in RangeEnemySearchSources)
        {
            if (IsEnemyPositionInRange(player.Position, radiusSq, enemy))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same as the enemy check, but it tests a portal's bounds against every source player.
    /// </summary>
    private static bool IsPortalNearAnyReachableSource(AIG_CoursePortal portal, float radiusSq)
    {
        foreach (PlayerAgent player in RangeEnemySearchSources)
        {
            if (IsPortalNearPosition(player.Position, radiusSq, portal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A portal with no door, or with an open, destroyed or unlocked door, can be searched through.
    /// If the door status cannot be read, the portal is treated as open so the search is not cut
    /// short.
    /// </summary>
    private static bool IsPortalOpenForReachableEnemySearch(AIG_CoursePortal portal)
    {
        try
        {
            iLG_Door_Core? door = portal.m_door;
            return door == null ||
                door.LastStatus == eDoorStatus.Open ||
                door.LastStatus == eDoorStatus.Destroyed ||
                door.LastStatus == eDoorStatus.Unlocked;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Tries two ways to stagger. First a zero-damage hit with a Heavy hitreact and stagger floored
    /// at 1, then a direct hitreact. Returns false when neither Heavy nor Medium is allowed or when
    /// anything throws. Without a hitreact component it returns whether the damage path was
    /// available.
    /// </summary>
    internal static bool TryForceStaggerEnemy(EnemyAgent enemy, PlayerAgent source, float staggerDamage, string reason)
    {
        try
        {
            // Per-enemy modifiers are applied first so the stagger hits an enemy that already has
            // its limb health and reward scaling.
            TryApplyBrattyRegenerationLimbHealth(enemy);
            RewardEscalationRuntime.TryApplyToEnemy(enemy);

            Vector3 hitDir = enemy.Position - source.Position;
            if (hitDir.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                hitDir = enemy.transform.forward;
            }

            Dam_EnemyDamageBase enemyDamage = enemy.Damage;
            if (enemyDamage != null)
            {
                try
                {
                    enemyDamage.ProcessReceivedDamage(
                        0f,
                        source,
                        enemy.Position,
                        hitDir.normalized,
                        ES_HitreactType.Heavy,
                        true,
                        -1,
                        Mathf.Max(1f, staggerDamage),
                        DamageNoiseLevel.None,
                        0u
                    );
                }
                catch (Exception damageEx)
                {
                    // A failed damage call is only logged, so the direct hitreact below can still
                    // stagger the enemy.
                    RogueLogger.Error($"[{reason}] Stagger damage fallback failed; trying direct hitreact.", damageEx);
                }
            }

            ES_HitreactBase hitreact = enemy.Locomotion?.Hitreact;
            if (hitreact == null)
            {
                return enemyDamage != null;
            }

            // Heavy is tried first, then Medium. Light is never used, so an enemy that allows
            // neither is reported as not staggered.
            ES_HitreactType hitreactType = ES_HitreactType.Heavy;
            if (!hitreact.CanHitreact(hitreactType, true))
            {
                hitreactType = ES_HitreactType.Medium;
                if (!hitreact.CanHitreact(hitreactType, true))
                {
                    return false;
                }
            }

            ImpactDirection impactDir = ES_Hitreact.GetDirection(enemy.transform, hitDir.normalized);
            hitreact.ActivateState(hitreactType, impactDir, true, source, enemy.Position, DamageNoiseLevel.None);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[{reason}] Failed to force enemy stagger.", ex);
            return false;
        }
    }

    /// <summary>
    /// Staggers a tagged enemy again when it is re-marked, at most once per cooldown per enemy, and
    /// only on the peer that owns the card effect for the source player.
    /// </summary>
    private static void TryTriggerBoneChillMark(EnemyAgent enemy, ulong enemyInstanceId, PlayerAgent source)
    {
        if (enemy == null || enemyInstanceId == 0 || source == null || !IsEnemyTagged(enemy))
        {
            return;
        }

        float now = Time.time;
        if (!IsLocalCardEffectOwner("BoneChillMark", source) ||
            (BoneChillMarkReadyAt.TryGetValue(enemyInstanceId, out float readyAt) && now < readyAt))
        {
            return;
        }

        // The cooldown starts before the stagger is attempted, so a failed stagger still waits out
        // the cooldown. The cooldown is floored at 0.01 s.
        BoneChillMarkReadyAt[enemyInstanceId] = now + Mathf.Max(0.01f, BoneChillMarkCooldownSeconds);
        if (TryForceStaggerEnemy(enemy, source, BufferPaddingStaggerDamage, "BoneChillMark"))
        {
            RogueLogger.InfoRateLimited(
                $"BoneChillMark:{enemyInstanceId}",
                $"[BoneChillMark] Forced stagger on re-marked enemy {enemyInstanceId}.",
                1f
            );
        }
    }

    /// <summary>
    /// Returns false only when the marker's limit blocks the tag. Every other path returns true so
    /// the tag request goes ahead. A mark is registered only after the request passes the owner,
    /// existing-mark and limit checks.
    /// </summary>
    private static bool TryRegisterDeathSentenceTagRequest(EnemyAgent enemy, PlayerAgent source, ulong enemyInstanceId, bool wasTagged, bool ignoreLimit)
    {
        if (enemy == null || source == null || enemyInstanceId == 0)
        {
            return true;
        }

        ulong playerId = GetPlayerId(source);
        if (playerId == 0)
        {
            return true;
        }

        if (!IsLocalCardEffectOwner("DeathSentence", playerId))
        {
            return true;
        }

        // An enemy already marked by this player needs no new registration. An enemy marked by
        // another player and already tagged keeps that owner. An untagged enemy with another owner
        // gets re-registered to this player below.
        if (ScanEffectRuntime.DeathSentenceMarkedByEnemy.TryGetValue(enemyInstanceId, out ulong existingOwner))
        {
            if (existingOwner == playerId)
            {
                return true;
            }

            if (wasTagged)
            {
                return true;
            }
        }

        if (!ignoreLimit)
        {
            PruneDeathSentenceMarksForPlayer(playerId);
            // The limit is floored at 1. Example: a configured limit of 0 still allows one marked
            // enemy.
            if (GetDeathSentenceMarkCount(playerId) >= Mathf.Max(1, DeathSentenceMaxMarkedEnemies))
            {
                RogueLogger.InfoRateLimited(
                    $"DeathSentenceLimit:{playerId}",
                    $"[DeathSentence] Tag request blocked because player {playerId} already has {DeathSentenceMaxMarkedEnemies} marked enemies.",
                    1f
                );
                return false;
            }
        }

        RegisterDeathSentenceMark(playerId, enemyInstanceId);
        RogueLogger.InfoRateLimited(
            $"DeathSentenceMark:{playerId}",
            $"[DeathSentence] Registered Bio Tracker mark for player {playerId}.",
            1f
        );
        return true;
    }

    /// <summary>
    /// Writes both directions of the mark, enemy to owner and owner to set, creating the owner's
    /// set on first use. Both maps must change together or the count and prune logic drift apart.
    /// </summary>
    private static void RegisterDeathSentenceMark(ulong playerId, ulong enemyInstanceId)
    {
        ScanEffectRuntime.DeathSentenceMarkedByEnemy[enemyInstanceId] = playerId;
        if (!ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.TryGetValue(playerId, out HashSet<ulong>? enemyIds))
        {
            enemyIds = new HashSet<ulong>();
            ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer[playerId] = enemyIds;
        }

        enemyIds.Add(enemyInstanceId);
    }

    private static int GetDeathSentenceMarkCount(ulong playerId)
    {
        return ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.TryGetValue(playerId, out HashSet<ulong>? enemyIds)
            ? enemyIds.Count
            : 0;
    }

    /// <summary>
    /// Drops ids from the player's set that no longer have any owner entry in the enemy map.
    /// Expired ids are gathered into a scratch list first because a HashSet cannot be changed while
    /// it is being enumerated.
    /// </summary>
    private static void PruneDeathSentenceMarksForPlayer(ulong playerId)
    {
        if (!ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.TryGetValue(playerId, out HashSet<ulong>? enemyIds) || enemyIds.Count == 0)
        {
            return;
        }

        ScanEffectRuntime.DeathSentenceExpiredEnemies.Clear();
        foreach (ulong enemyId in enemyIds)
        {
            if (!ScanEffectRuntime.DeathSentenceMarkedByEnemy.ContainsKey(enemyId))
            {
                ScanEffectRuntime.DeathSentenceExpiredEnemies.Add(enemyId);
            }
        }

        foreach (ulong enemyId in ScanEffectRuntime.DeathSentenceExpiredEnemies)
        {
            enemyIds.Remove(enemyId);
        }

        ScanEffectRuntime.DeathSentenceExpiredEnemies.Clear();
    }

    /// <summary>
    /// Removes the enemy from both maps and deletes the owner's set once it is empty, so
    /// GetDeathSentenceMarkCount then returns 0 for that owner.
    /// </summary>
    private static void RemoveDeathSentenceMark(ulong enemyInstanceId)
    {
        if (enemyInstanceId == 0 || !ScanEffectRuntime.DeathSentenceMarkedByEnemy.TryGetValue(enemyInstanceId, out ulong playerId))
        {
            return;
        }

        ScanEffectRuntime.DeathSentenceMarkedByEnemy.Remove(enemyInstanceId);
        if (ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.TryGetValue(playerId, out HashSet<ulong>? enemyIds))
        {
            enemyIds.Remove(enemyInstanceId);
            if (enemyIds.Count == 0)
            {
                ScanEffectRuntime.DeathSentenceMarkedEnemiesByPlayer.Remove(playerId);
            }
        }
    }

    /// <summary>
    /// Spreads a marked enemy's Death Sentence to nearby untagged enemies, using only the marker's
    /// free slots. It runs only on the peer that owns the mark's card effect.
    /// </summary>
    private static void TrySpreadDeathSentenceMark(EnemyAgent? sourceEnemy, ulong sourceEnemyId)
    {
        if (!DeathSentenceActive ||
            sourceEnemy == null ||
            sourceEnemyId == 0 ||
            !ScanEffectRuntime.DeathSentenceMarkedByEnemy.TryGetValue(sourceEnemyId, out ulong playerId) ||
            !IsLocalCardEffectOwner("DeathSentence", playerId))
        {
            return;
        }

        PruneDeathSentenceMarksForPlayer(playerId);
        // Stale marks are pruned before free slots are counted. Example: a limit of 5 with 3 live
        // marks leaves 2 new tags for this spread.
        int remainingSlots = Mathf.Max(0, DeathSentenceMaxMarkedEnemies - GetDeathSentenceMarkCount(playerId));
        if (remainingSlots <= 0)
        {
            return;
        }

        // If the marking player is not known, a single known player is used as a fallback. With no
        // player there is no position or search source, so the spread stops.
        PlayerAgent? markerPlayer = ResolvePlayerById(playerId) ?? TryGetSingleKnownPlayerFallback("death sentence spread");
        if (markerPlayer == null)
        {
            return;
        }

        ScanEffectRuntime.DeathSentenceSpreadCandidates.Clear();
        float cappedRadius = Mathf.Max(0.1f, DeathSentenceSpreadRadius);
        foreach (EnemyAgent enemy in GetLivingEnemiesNearPosition(markerPlayer, sourceEnemy.Position, cappedRadius))
        {
            if (enemy == null || enemy == sourceEnemy || IsEnemyTagged(enemy))
            {
                continue;
            }

            ScanEffectRuntime.DeathSentenceSpreadCandidates.Add(enemy);
        }

        int tagsRequested = 0;
        // The candidate list is complete before any tag is requested. Only successful requests use
        // a slot, so rejected candidates do not waste the remaining count.
        foreach (EnemyAgent enemy in ScanEffectRuntime.DeathSentenceSpreadCandidates)
        {
            if (tagsRequested >= remainingSlots)
            {
                break;
            }

            if (RequestDeathSentenceTag(enemy, markerPlayer, ignoreLimit: false))
            {
                tagsRequested++;
            }
        }

        ScanEffectRuntime.DeathSentenceSpreadCandidates.Clear();
        if (tagsRequested > 0)
        {
            RogueLogger.InfoRateLimited(
                $"DeathSentenceSpread:{playerId}",
                $"[DeathSentence] Spread mark to {tagsRequested} nearby enemy/enemies.",
                1f
            );
        }
    }

    /// <summary>
    /// Registers the mark and then asks the tool sync to tag the enemy. It returns false for a dead
    /// or null enemy, a blocked registration or an exception.
    /// </summary>
    private static bool RequestDeathSentenceTag(EnemyAgent enemy, PlayerAgent markerPlayer, bool ignoreLimit)
    {
        if (enemy == null || markerPlayer == null || !enemy.Alive)
        {
            return false;
        }

        try
        {
            // The ignore-limit choice stays visible in a static field only for the length of this
            // call. The finally block resets it to false so later tag requests fall back to the
            // limit.
            _deathSentenceIgnoreLimit = ignoreLimit;
            ulong enemyInstanceId = GetEnemyInstanceId(enemy, enemy.Damage);
            if (!TryRegisterDeathSentenceTagRequest(enemy, markerPlayer, enemyInstanceId, IsEnemyTagged(enemy), ignoreLimit))
            {
                return false;
            }

            ToolSyncManager.WantToTagEnemy(enemy);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[DeathSentence] Failed to request enemy tag.", ex);
            return false;
        }
        finally
        {
            _deathSentenceIgnoreLimit = false;
        }
    }

    /// <summary>
    /// Looks in the known-player cache first, then checks whether the local player has this id and
    /// caches it when it does. Returns null for id 0 or when no player matches.
    /// </summary>
    private static PlayerAgent? ResolvePlayerById(ulong playerId)
    {
        if (playerId == 0)
        {
            return null;
        }

        if (KnownPlayers.TryGetValue(playerId, out PlayerAgent? knownPlayer) && knownPlayer != null)
        {
            return knownPlayer;
        }

        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent? localPlayer) &&
                localPlayer != null &&
                GetPlayerId(localPlayer) == playerId)
            {
                RegisterPlayer(localPlayer);
                return localPlayer;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[DeathSentence] Failed to resolve marker player.", ex);
        }

        return null;
    }

    /// <summary>
    /// A collider belongs to the enemy when its transform is the enemy's own or any descendant of
    /// it. Exceptions count as not belonging.
    /// </summary>
    private static bool IsColliderFromEnemy(Collider collider, EnemyAgent enemy)
    {
        if (collider == null || enemy == null)
        {
            return false;
        }

        try
        {
            return collider.transform == enemy.transform || collider.transform.IsChildOf(enemy.transform);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A candidate counts as an active bio scanner target if it has a valid target, is aggressive
    /// or patrolling, or is in the detected list. If the AI state cannot be read, the enemy is
    /// treated as active.
    /// </summary>
    private static bool IsActiveBioScannerTarget(EnemyAgent enemy)
    {
        if (!IsEtherealizationCandidate(enemy))
        {
            return false;
        }

        try
        {
            EnemyAI? ai = enemy.GetComponent<EnemyAI>();
            AgentMode mode = ai?.Mode ?? default;
            return enemy.HasValidTarget() ||
                mode == AgentMode.Agressive ||
                mode == AgentMode.Patrolling ||
                enemy.IsInDetectedList;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Creates the enemy's highlight on first sight and otherwise reuses it. Each call moves the
    /// highlight to the enemy's current visual bounds and pushes expiry to 7.5 s from now, so a
    /// highlight lasts only while it keeps being refreshed.
    /// </summary>
    private static void TryRefreshInfraredHighlight(EnemyAgent enemy, ulong enemyInstanceId)
    {
        if (!InfraredCoreActive ||
            enemy == null ||
            enemyInstanceId == 0 ||
            !IsEtherealizationCandidate(enemy) ||
            !IsInfraredTaggedEnemy(enemy))
        {
            return;
        }

        try
        {
            if (!ScanEffectRuntime.InfraredHighlightsByEnemy.TryGetValue(enemyInstanceId, out InfraredHighlightState? highlight))
            {
                highlight = new InfraredHighlightState(enemy);
                ScanEffectRuntime.InfraredHighlightsByEnemy[enemyInstanceId] = highlight;
            }

            Bounds bounds = GetEnemyVisualBounds(enemy);
            highlight.Enemy = enemy;
            highlight.LastKnownPosition = bounds.center;
            highlight.LastKnownSize = bounds.size;
            highlight.ExpiresAt = Time.time + 7.5f;
            highlight.Visual.Refresh(enemy, bounds, Time.time, highlight.ExpiresAt);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[InfraredCore] Failed to refresh enemy highlight.", ex);
        }
    }
}
