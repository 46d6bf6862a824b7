/*
 * Picks the enemy that a player's aim assist should lock onto and decides whether that enemy can
 * be reached, hit and seen. A time-gated breadth-first walk over course nodes fills a shared enemy
 * cache, following only portals whose bounds fall inside the aim cone. The cache is pruned of dead
 * enemies on every lookup. Each candidate then passes a cheap direction-and-range test, a
 * per-collider test that prefers weakspots, and a world linecast, and the lowest score wins. A
 * lock records the chosen target so later frames can re-check it with extra angle slack instead of
 * searching again.
 */
using Agents;
using AIGraph;
using Enemies;
using GameData;
using GTFO.API;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Resolves a raycast hit to an enemy's damage target and a nonzero key for that enemy. Any out
    /// value may already be set when the method returns false, so callers should trust them only on
    /// true.
    /// </summary>
    private static bool TryGetEnemyDamageableFromHit(RaycastHit hit, out IDamageable? damageable, out Agent? enemyAgent, out nint enemyKey)
    {
        damageable = null;
        enemyAgent = null;
        enemyKey = 0;

        Collider? collider = hit.collider;
        if (collider == null)
        {
            return false;
        }

        ColliderMaterial colliderMaterial = collider.GetComponent<ColliderMaterial>();
        // A damageable registered on the collider's ColliderMaterial takes priority; an
        // IDamageable component on the same collider is the fallback.
        damageable = colliderMaterial?.Damageable ?? collider.GetComponent<IDamageable>();
        if (damageable == null)
        {
            return false;
        }

        IDamageable? baseDamageable = damageable.GetBaseDamagable();
        // The agent comes from the base damageable when there is one, so a hit on a limb resolves
        // to the owning enemy rather than to the limb.
        enemyAgent = baseDamageable?.GetBaseAgent() ?? damageable.GetBaseAgent();
        if (enemyAgent == null || enemyAgent.Type != AgentType.Enemy)
        {
            return false;
        }

        // The key uses the first nonzero native object pointer, in this order: the agent, the base
        // damageable, then the damageable that was hit. A zero in all three rejects the hit.
        enemyKey = enemyAgent.Pointer;
        if (enemyKey == 0 && baseDamageable != null)
        {
            enemyKey = baseDamageable.Pointer;
        }

        if (enemyKey == 0)
        {
            enemyKey = damageable.Pointer;
        }

        return enemyKey != 0;
    }

    /// <summary>
    /// Returns the next search id from a static counter that is never handed out as 0.
    /// </summary>
    private static uint NextPenetrationProtocolDamageSearchId()
    {
        _penetrationProtocolDamageSearchId++;
        // When the increment wraps around to zero, the counter restarts at 32768 instead of 0.
        if (_penetrationProtocolDamageSearchId == 0)
        {
            _penetrationProtocolDamageSearchId = 32768;
        }

        return _penetrationProtocolDamageSearchId;
    }

    /// <summary>
    /// Breadth-first search over course-node portals that reports whether target can be reached
    /// from source. A null node, or the same node on both ends, counts as reachable. A node is
    /// marked as visited when it is dequeued, and the shared queue is emptied on every exit.
    /// </summary>
    private static bool IsPenetrationProtocolTargetReachable(AIG_CourseNode? source, AIG_CourseNode? target)
    {
        if (source == null || target == null || source.NodeID == target.NodeID)
        {
            return true;
        }

        // Taking a new global search id makes the marks left by earlier searches stale without
        // resetting every node.
        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;
        PenetrationProtocolNodeQueue.Clear();
        PenetrationProtocolNodeQueue.Enqueue(source);

        while (PenetrationProtocolNodeQueue.Count > 0)
        {
            AIG_CourseNode node = PenetrationProtocolNodeQueue.Dequeue();
            node.m_searchID = searchId;
            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                iLG_Door_Core? door = portal.m_door;
                // Only Apex and Apex_Conditional doors can block the walk; any other door type is
                // treated as if the portal had no door.
                if (door != null && door.DoorType != eLG_DoorType.Apex && door.DoorType != eLG_DoorType.Apex_Conditional)
                {
                    door = null;
                }

                // A blocking door lets the walk through only while it is Opening, Open or
                // Destroyed. For example, a closed Apex door skips that portal.
                if (door != null && door.LastStatus != eDoorStatus.Opening && door.LastStatus != eDoorStatus.Destroyed && door.LastStatus != eDoorStatus.Open)
                {
                    continue;
                }

                AIG_CourseNode? opposite = portal.GetOppositeNode(node);
                if (opposite == null || opposite.m_searchID == searchId)
                {
                    continue;
                }

                if (opposite.NodeID == target.NodeID)
                {
                    PenetrationProtocolNodeQueue.Clear();
                    return true;
                }

                PenetrationProtocolNodeQueue.Enqueue(opposite);
            }
        }

        PenetrationProtocolNodeQueue.Clear();
        return false;
    }

    /// <summary>
    /// Scans the cached enemies and returns the best visible hit together with its aim point,
    /// weakspot flag, camera angle and distance. On a miss, the angle and distance stay at
    /// float.MaxValue and target stays null.
    /// </summary>
    private static bool TryFindEtherealizationHit(
        PlayerAgent player,
        Vector3 origin,
        Vector3 direction,
        bool allowRefresh,
        out RaycastHit bestHit,
        out EnemyAgent? target,
        out Vector3 targetPosition,
        out bool targetIsWeakspot,
        out float targetAngle,
        out float targetDistance)
    {
        bestHit = default;
        target = null;
        targetPosition = Vector3.zero;
        targetIsWeakspot = false;
        targetAngle = float.MaxValue;
        targetDistance = float.MaxValue;

        float bestScore = float.MaxValue;
        float searchAngle = Mathf.Max(0.1f, EtherealizationAutoAimAngle);
        float searchRange = Mathf.Max(1f, EtherealizationAutoAimRange);
        // The coarse filter uses a wider range (4 units more) and a padded angle capped at 90
        // degrees. This keeps cos(candidateAngle) at or above 0 and lets the exact per-collider
        // test make the final range and angle cut.
        float enemyCandidateRange = searchRange + 4f;
        float enemyCandidateRangeSq = enemyCandidateRange * enemyCandidateRange;
        float candidateAngle = Mathf.Min(90f, searchAngle + EtherealizationSearchAnglePadding);
        float candidateMinDot = Mathf.Cos(candidateAngle * Mathf.Deg2Rad);
        Ray ray = new Ray(origin, direction);

        // The returned list is the live cache itself, so nothing in this loop may add enemies to
        // it or remove them.
        foreach (EnemyAgent enemy in GetCachedEtherealizationEnemies(player, ray, enemyCandidateRange, candidateAngle, allowRefresh))
        {
            Vector3 enemyAimPosition = GetEnemyAimPosition(enemy);
            if (!PassesEtherealizationCoarseAim(ray, enemyAimPosition, enemyCandidateRangeSq, candidateMinDot))
            {
                continue;
            }

            if (!TryGetEtherealizationEnemyHit(ray, searchRange, searchAngle, enemy, out RaycastHit hit, out var hitAngle, out var aimPoint, out var isWeakspot))
            {
                continue;
            }

            if (!CanSeeEtherealizationTarget(origin, hit, aimPoint))
            {
                continue;
            }

            float cameraDistance = Vector3.Angle(direction, aimPoint - origin);
            // Weakspot hits count as 0.1 units closer, clamped at 0. This matches the distance
            // adjustment made by TryGetEtherealizationBestWeakspotHit.
            float enemyDistance = Mathf.Max(0f, hit.distance - (isWeakspot ? 0.1f : 0f));
            float score = GetEtherealizationAimScore(cameraDistance, enemyDistance, searchRange, isWeakspot);
            // The test is written as a negation so that a NaN score is never accepted. It is also
            // strict, so an earlier enemy with an equal score keeps the slot.
            if (!(score < bestScore))
            {
                continue;
            }

            bestScore = score;
            targetIsWeakspot = isWeakspot;
            targetAngle = cameraDistance;
            targetDistance = enemyDistance;
            bestHit = hit;
            target = enemy;
            targetPosition = aimPoint;
        }

        return target != null;
    }

    /// <summary>
    /// Lower is better. The angle is split into buckets of EtherealizationAimTieBreakAngle degrees,
    /// each worth 1000, so any enemy in a smaller-angle bucket beats every enemy in a larger one.
    /// Within a bucket, the distance ratio from 0 to 1 breaks the tie, and a weakspot subtracts
    /// 0.05. For example, in bucket 0, a weakspot at 10 units with a range of 20 scores 0.5 - 0.05
    /// = 0.45.
    /// </summary>
    private static float GetEtherealizationAimScore(float screenAngle, float distance, float maxRange, bool isWeakspot)
    {
        float distanceRatio = maxRange > 0.01f ? Mathf.Clamp01(distance / maxRange) : 1f;
        // A range of 0.01 or less gives a ratio of 1, which avoids dividing by a near-zero range.
        float score = Mathf.Floor(screenAngle / EtherealizationAimTieBreakAngle) * 1000f + distanceRatio;
        if (isWeakspot)
        {
            score -= 0.05f;
        }

        return score;
    }

    /// <summary>
    /// Cheap check on a single aim position: the squared distance must be within range and the
    /// cosine of the angle to the ray must be at least minDot. Unity's Ray keeps its direction
    /// normalized, so dividing the dot product by the distance gives that cosine.
    /// </summary>
    private static bool PassesEtherealizationCoarseAim(Ray ray, Vector3 targetPosition, float maxRangeSq, float minDot)
    {
        Vector3 targetVector = targetPosition - ray.origin;
        float distanceSq = targetVector.sqrMagnitude;
        // A target sitting practically at the ray origin always passes, because no angle can be
        // measured for it.
        if (distanceSq <= EtherealizationAimEpsilon)
        {
            return true;
        }

        if (distanceSq > maxRangeSq)
        {
            return false;
        }

        float dot = Vector3.Dot(ray.direction, targetVector) / Mathf.Sqrt(distanceSq);
        return dot >= minDot;
    }

    /// <summary>
    /// Re-checks the locked target, or failing that the reticle target, against the current aim,
    /// and refreshes the lock on success. Only a dead or missing target clears the lock. A failed
    /// range, angle or visibility check returns false and leaves the lock as it was.
    /// </summary>
    private static bool TryGetEtherealizationLockedTarget(Vector3 origin, Vector3 direction, float now, out Vector3 targetPosition, out EnemyAgent? target)
    {
        targetPosition = Vector3.zero;
        // The null-forgiving uses below rely on IsEtherealizationCandidate returning false for
        // null.
        target = _etherealizationLock.Target ?? _etherealizationReticleTarget;
        if (!IsEtherealizationCandidate(target))
        {
            ClearEtherealizationLock();
            return false;
        }

        // The aim point is resolved with the lock's wider angle, which is the base angle plus
        // EtherealizationLockAngleSlack. A held lock therefore survives small aim drift that a
        // fresh search would reject.
        if (!TryResolveEtherealizationAimPoint(origin, direction, target!, out targetPosition, out bool isWeakspot, out float hitAngle, out float distance, out Collider? targetPart))
        {
            return false;
        }

        Vector3 toTarget = targetPosition - origin;
        float distanceSq = toTarget.sqrMagnitude;
        if (distanceSq <= EtherealizationAimEpsilon)
        {
            return false;
        }

        float maxRange = Mathf.Max(1f, EtherealizationAutoAimRange);
        if (distanceSq > maxRange * maxRange)
        {
            return false;
        }

        // This angle is measured to the resolved aim point, while the resolve step measured it to
        // each collider's closest point. Both checks must pass.
        float maxAngle = Mathf.Max(0.1f, EtherealizationAutoAimAngle) + EtherealizationLockAngleSlack;
        if (Vector3.Angle(direction, toTarget) > maxAngle)
        {
            return false;
        }

        // A world blocker fails the check only when it belongs to something other than this enemy.
        // A linecast that stops on the enemy's own body still counts as visible.
        if (Physics.Linecast(origin, targetPosition, out RaycastHit visibilityHit, GetEtherealizationWorldMask()) &&
            visibilityHit.collider != null &&
            !IsColliderFromEnemy(visibilityHit.collider, target))
        {
            return false;
        }

        // A nonzero AcquiredAt is kept, so the acquire time survives repeated refreshes, while the
        // fourth argument pushes the hold time forward to now plus
        // EtherealizationReticleHoldSeconds.
        _etherealizationLock = new EtherealizationLockState(
            target,
            targetPosition,
            _etherealizationLock.AcquiredAt > 0f ? _etherealizationLock.AcquiredAt : now,
            now + EtherealizationReticleHoldSeconds,
            isWeakspot,
            hitAngle,
            distance,
            targetPart);
        return true;
    }

    /// <summary>
    /// Overload for callers that need only the aim point; it discards the weakspot flag, angle,
    /// distance and collider.
    /// </summary>
    private static bool TryResolveEtherealizationAimPoint(Vector3 origin, Vector3 direction, EnemyAgent target, out Vector3 targetPosition)
    {
        return TryResolveEtherealizationAimPoint(origin, direction, target, out targetPosition, out _, out _, out _, out _);
    }

    /// <summary>
    /// Resolves one known enemy's aim point using the lock angle and the range clamped to at least
    /// 1. The raw hit distance is reported, without the weakspot adjustment that the search
    /// applies.
    /// </summary>
    private static bool TryResolveEtherealizationAimPoint(
        Vector3 origin,
        Vector3 direction,
        EnemyAgent target,
        out Vector3 targetPosition,
        out bool isWeakspot,
        out float hitAngle,
        out float distance,
        out Collider? targetPart)
    {
        targetPart = null;

        targetPosition = Vector3.zero;
        isWeakspot = false;
        hitAngle = float.MaxValue;
        distance = float.MaxValue;

        float maxRange = Mathf.Max(1f, EtherealizationAutoAimRange);
        float maxAngle = Mathf.Max(0.1f, EtherealizationAutoAimAngle) + EtherealizationLockAngleSlack;
        if (!TryGetEtherealizationEnemyHit(new Ray(origin, direction), maxRange, maxAngle, target, out RaycastHit hit, out hitAngle, out targetPosition, out isWeakspot))
        {
            return false;
        }

        distance = hit.distance;
        targetPart = hit.collider;
        return true;
    }

    /// <summary>
    /// Finds the best collider on one enemy. Any weakspot inside the cone wins outright, even when
    /// a non-armor part is better aligned. Otherwise, the non-armor part with the smallest angle to
    /// the ray wins, and within 0.001 degrees the nearer hit wins.
    /// </summary>
    private static bool TryGetEtherealizationEnemyHit(Ray ray, float range, float angle, EnemyAgent enemy, out RaycastHit bestHit, out float bestAngle, out Vector3 aimPoint, out bool bestIsWeakspot)
    {
        bestHit = default;
        bestAngle = float.MaxValue;
        aimPoint = Vector3.zero;
        bestIsWeakspot = false;

        float bestDistance = float.MaxValue;
        bool foundNonArmor = false;

        EtherealizationColliderSet colliderSet = GetCachedEtherealizationColliders(enemy);
        // The weakspot pass fills the same out values, so on a miss the non-armor loop starts from
        // its float.MaxValue angle and distance.
        if (TryGetEtherealizationBestWeakspotHit(colliderSet, ray, range, angle, out bestHit, out bestAngle, out aimPoint, out bestDistance))
        {
            bestIsWeakspot = true;
            return true;
        }

        Collider[] colliders = colliderSet.NonArmor;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (!IsEtherealizationNonArmorTargetCollider(collider))
            {
                continue;
            }

            if (!TryGetEtherealizationColliderHit(ray, range, angle, collider, out RaycastHit hit, out float colliderAngle, out Vector3 point))
            {
                continue;
            }

            float distance = hit.distance;
            // The 0.001-degree tolerance treats nearly equal angles as a tie. In that case, a
            // collider a hair further off-axis still wins if its hit is closer.
            if (colliderAngle > bestAngle + 0.001f)
            {
                continue;
            }

            if (Mathf.Abs(colliderAngle - bestAngle) <= 0.001f && distance >= bestDistance)
            {
                continue;
            }

            bestAngle = colliderAngle;
            bestDistance = distance;
            bestHit = hit;
            aimPoint = point;
            foundNonArmor = true;
        }

        return foundNonArmor;
    }

    /// <summary>
    /// Chooses among cached weakspots with the same angle-then-distance rule as the non-armor pass.
    /// Distance is shortened by 0.1 here, so compared distances are the adjusted ones.
    /// </summary>
    private static bool TryGetEtherealizationBestWeakspotHit(EtherealizationColliderSet colliderSet, Ray ray, float range, float angle, out RaycastHit bestHit, out float bestAngle, out Vector3 aimPoint, out float bestDistance)
    {
        bestHit = default;
        bestAngle = float.MaxValue;
        aimPoint = Vector3.zero;
        bestDistance = float.MaxValue;
        bool found = false;

        Collider[] weakspots = colliderSet.Weakspots;
        for (int i = 0; i < weakspots.Length; i++)
        {
            Collider collider = weakspots[i];
            // The limb kind is re-read at use time because a limb cached as a weakspot can be
            // destroyed later, and it then reports Disabled.
            if (GetEtherealizationLimbKind(collider) != EtherealizationLimbKind.Weakspot)
            {
                continue;
            }

            if (!TryGetEtherealizationColliderHit(ray, range, angle, collider, out RaycastHit hit, out float colliderAngle, out Vector3 point))
            {
                continue;
            }

            float distance = Mathf.Max(0f, hit.distance - 0.1f);
            if (colliderAngle > bestAngle + 0.001f)
            {
                continue;
            }

            if (Mathf.Abs(colliderAngle - bestAngle) <= 0.001f && distance >= bestDistance)
            {
                continue;
            }

            bestHit = hit;
            bestAngle = colliderAngle;
            bestDistance = distance;
            aimPoint = point;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Tests one collider: the closest point must be within range and within the cone angle, and a
    /// raycast toward that point must actually strike the collider.
    /// </summary>
    private static bool TryGetEtherealizationColliderHit(Ray ray, float range, float angle, Collider collider, out RaycastHit hit, out float colliderAngle, out Vector3 point)
    {
        hit = default;
        colliderAngle = float.MaxValue;
        point = Vector3.zero;

        if (collider == null || !collider.enabled)
        {
            return false;
        }

        // The angle is measured to the collider's nearest surface point rather than its center. A
        // large body off-axis can therefore still fall inside the cone.
        point = collider.ClosestPoint(ray.origin);
        Vector3 toCollider = point - ray.origin;
        float colliderDistance = toCollider.magnitude;
        // ClosestPoint returns the query position itself when that position lies inside the
        // collider. The bounds center then gives a usable direction instead.
        if (colliderDistance <= 0.01f)
        {
            point = collider.bounds.center;
            toCollider = point - ray.origin;
            colliderDistance = toCollider.magnitude;
        }

        if (colliderDistance <= 0.01f || colliderDistance > range)
        {
            return false;
        }

        colliderAngle = Vector3.Angle(ray.direction, toCollider);
        if (colliderAngle > angle)
        {
            return false;
        }

        if (!TryRaycastEtherealizationCollider(ray.origin, point, collider, range, out hit))
        {
            return false;
        }

        // The exact hit point replaces the closest point unless it lies within epsilon of the
        // world origin.
        point = hit.point.sqrMagnitude > EtherealizationAimEpsilon ? hit.point : point;
        return true;
    }

    /// <summary>
    /// Drops dead entries on every call, and rebuilds from the course graph at most once every 2
    /// seconds and only when allowRefresh is set. Between refreshes, enemies that newly enter the
    /// cone are not found.
    /// </summary>
    private static IReadOnlyList<EnemyAgent> GetCachedEtherealizationEnemies(PlayerAgent player, Ray ray, float range, float angle, bool allowRefresh)
    {
        float now = Time.time;
        PruneEtherealizationEnemyCache();
        if (allowRefresh && now >= _nextEtherealizationEnemyRefreshAt)
        {
            _nextEtherealizationEnemyRefreshAt = now + 2f;
            RefreshEtherealizationEnemiesFromCourseNodes(player, ray, range, angle);
        }

        // Refreshes only add entries, so enemies stay in the cache until pruned as dead or removed
        // explicitly, even after they leave the cone.
        return EtherealizationEnemyCache;
    }

    /// <summary>
    /// Breadth-first walk from the player's course node. It remembers live enemies within range in
    /// every node it visits, and it enters a neighbour only through a portal whose bounds touch the
    /// aim cone. Nodes are marked when queued, so each one is queued once.
    /// </summary>
    private static void RefreshEtherealizationEnemiesFromCourseNodes(PlayerAgent player, Ray ray, float range, float angle)
    {
        AIG_CourseNode? startNode = player.CourseNode;
        if (startNode == null)
        {
            return;
        }

        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;
        EtherealizationNodeQueue.Clear();
        EtherealizationNodeQueue.Enqueue(startNode);
        // The start node is marked before the loop so that no portal can lead back into it.
        startNode.m_searchID = searchId;
        float rangeSq = range * range;

        while (EtherealizationNodeQueue.Count > 0)
        {
            AIG_CourseNode node = EtherealizationNodeQueue.Dequeue();
            foreach (EnemyAgent enemy in node.m_enemiesInNode)
            {
                if (!IsEtherealizationCandidate(enemy))
                {
                    continue;
                }

                if (!IsEtherealizationEnemyBoundsInRange(ray, rangeSq, enemy))
                {
                    continue;
                }

                RememberEtherealizationEnemy(enemy);
            }

            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                AIG_CourseNode? opposite = portal.GetOppositeNode(node);
                if (opposite == null || opposite.m_searchID == searchId)
                {
                    continue;
                }

                bool inCone;
                try
                {
                    if (portal.m_cullPortal == null)
                    {
                        inCone = false;
                    }
                    else
                    {
                        // A portal without cull data, or one whose bounds throw, is skipped. The
                        // neighbour stays unmarked and can still be reached through another
                        // portal.
                        inCone = IsEtherealizationBoundsInCone(ray, range, angle, portal.m_cullPortal.m_portalBounds);
                    }
                }
                catch
                {
                    continue;
                }

                if (!inCone)
                {
                    continue;
                }

                opposite.m_searchID = searchId;
                EtherealizationNodeQueue.Enqueue(opposite);
            }
        }

        EtherealizationNodeQueue.Clear();
    }

    /// <summary>
    /// Checks the distance from the ray origin to the nearest point of the enemy's culling bounds.
    /// Degenerate bounds, or bounds that throw, fall back to the enemy's aim position. For example,
    /// the origin inside the bounds gives distance 0, which always passes.
    /// </summary>
    private static bool IsEtherealizationEnemyBoundsInRange(Ray ray, float rangeSq, EnemyAgent enemy)
    {
        try
        {
            Bounds bounds = enemy.MovingCuller?.Culler?.Bounds ?? default;
            if (bounds.size.sqrMagnitude > EtherealizationAimEpsilon)
            {
                return (ClosestPointOnEtherealizationBounds(bounds, ray.origin) - ray.origin).sqrMagnitude <= rangeSq;
            }
        }
        catch
        {
        }

        return (GetEnemyAimPosition(enemy) - ray.origin).sqrMagnitude <= rangeSq;
    }

    /// <summary>
    /// Conservative cone test for a box. The checks run from cheap to costly: range to the nearest
    /// point, a near-full-sphere angle, the origin inside the box, the box fully behind the ray, a
    /// ray hit, and then any corner inside the cone.
    /// </summary>
    private static bool IsEtherealizationBoundsInCone(Ray ray, float range, float angle, Bounds bounds)
    {
        if ((ClosestPointOnEtherealizationBounds(bounds, ray.origin) - ray.origin).sqrMagnitude > range * range)
        {
            return false;
        }

        if (angle >= 179.9f)
        {
            return true;
        }

        if (bounds.Contains(ray.origin))
        {
            return true;
        }

        // The behind-ray rejection applies only to cones of 90 degrees or less. A wider cone can
        // contain points with a negative forward component.
        if (angle <= 90f && IsEtherealizationBoundsBehindRay(ray, bounds))
        {
            return false;
        }

        // This catches a box that the ray pierces even though none of its corners lies inside a
        // narrow cone.
        if (bounds.IntersectRay(ray, out float rayDistance) && rayDistance <= range)
        {
            return true;
        }

        return IsAnyEtherealizationBoundsCornerInCone(ray, range, angle, bounds);
    }

    /// <summary>
    /// True when every point of the box has a negative projection onto the ray direction.
    /// </summary>
    private static bool IsEtherealizationBoundsBehindRay(Ray ray, Bounds bounds)
    {
        Vector3 delta = bounds.center - ray.origin;
        float forwardDistance = Vector3.Dot(ray.direction, delta);
        if (forwardDistance >= 0f)
        {
            return false;
        }

        Vector3 extents = bounds.extents;
        Vector3 direction = ray.direction;
        // Adding each extent times the absolute direction component gives the box's furthest reach
        // along the ray. For example, a center 5 units behind with a reach of 2 still stops at -3,
        // so the box is behind.
        float farthestForwardDistance = forwardDistance + extents.x * Mathf.Abs(direction.x) + extents.y * Mathf.Abs(direction.y) + extents.z * Mathf.Abs(direction.z);
        return farthestForwardDistance < 0f;
    }

    /// <summary>
    /// Returns true as soon as one of the eight corners lies within range and angle, or sits on the
    /// origin.
    /// </summary>
    private static bool IsAnyEtherealizationBoundsCornerInCone(Ray ray, float range, float angle, Bounds bounds)
    {
        float minDot = Mathf.Cos(angle * Mathf.Deg2Rad);
        float rangeSq = range * range;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        for (int x = 0; x < 2; x++)
        {
            for (int y = 0; y < 2; y++)
            {
                for (int z = 0; z < 2; z++)
                {
                    Vector3 corner = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z) - ray.origin;
                    float distanceSq = corner.sqrMagnitude;
                    if (distanceSq <= EtherealizationAimEpsilon)
                    {
                        return true;
                    }

                    if (distanceSq <= rangeSq && Vector3.Dot(ray.direction, corner.normalized) >= minDot)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Clamps each axis into the box, so a point inside the box returns itself.
    /// </summary>
    private static Vector3 ClosestPointOnEtherealizationBounds(Bounds bounds, Vector3 point)
    {
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        return new Vector3(
            Mathf.Clamp(point.x, min.x, max.x),
            Mathf.Clamp(point.y, min.y, max.y),
            Mathf.Clamp(point.z, min.z, max.z));
    }

    /// <summary>
    /// Adds a live enemy to the cache at most once, keyed by instance id. An id of 0 is never
    /// cached.
    /// </summary>
    private static void RememberEtherealizationEnemy(EnemyAgent enemy)
    {
        if (!IsEtherealizationCandidate(enemy))
        {
            return;
        }

        // Both per-enemy effects run on every refresh that reaches this enemy, including ones
        // where it is already cached.
        TryApplyBrattyRegenerationLimbHealth(enemy);
        RewardEscalationRuntime.TryApplyToEnemy(enemy);

        int instanceId = enemy.GetInstanceID();
        // HashSet.Add returns false for an id that is already present, which stops a duplicate
        // list entry.
        if (instanceId == 0 || !EtherealizationEnemyCacheIds.Add(instanceId))
        {
            return;
        }

        EtherealizationEnemyCache.Add(enemy);
    }

    /// <summary>
    /// Removes one enemy from the id set, the collider cache and the list. While scanning the list,
    /// it also drops destroyed entries.
    /// </summary>
    private static void RemoveEtherealizationEnemy(EnemyAgent? enemy)
    {
        if (enemy == null)
        {
            return;
        }

        int instanceId = enemy.GetInstanceID();
        if (instanceId != 0)
        {
            EtherealizationEnemyCacheIds.Remove(instanceId);
            EtherealizationColliderCache.Remove(instanceId);
        }

        // The list is walked backward so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = EtherealizationEnemyCache.Count - 1; i >= 0; i--)
        {
            EnemyAgent cached = EtherealizationEnemyCache[i];
            if (cached == null || cached.GetInstanceID() == instanceId)
            {
                EtherealizationEnemyCache.RemoveAt(i);
            }
        }

        // Only the reticle target clears the lock here; a lock held through
        // _etherealizationLock.Target alone is left in place.
        if (_etherealizationReticleTarget == enemy)
        {
            ClearEtherealizationLock();
        }
    }

    /// <summary>
    /// Removes every entry that fails IsEtherealizationCandidate, along with its id and cached
    /// colliders. For destroyed objects, only the list entry is removed.
    /// </summary>
    private static void PruneEtherealizationEnemyCache()
    {
        for (int i = EtherealizationEnemyCache.Count - 1; i >= 0; i--)
        {
            EnemyAgent? enemy = EtherealizationEnemyCache[i];
            if (IsEtherealizationCandidate(enemy))
            {
                continue;
            }

            if (enemy != null)
            {
                int instanceId = enemy.GetInstanceID();
                EtherealizationEnemyCacheIds.Remove(instanceId);
                EtherealizationColliderCache.Remove(instanceId);
            }

            EtherealizationEnemyCache.RemoveAt(i);
        }
    }

    /// <summary>
    /// Empties all target caches and the lock together, so no collider set outlives its enemy
    /// entry.
    /// </summary>
    private static void ClearEtherealizationTargetCaches()
    {
        EtherealizationColliderCache.Clear();
        EtherealizationEnemyCache.Clear();
        EtherealizationEnemyCacheIds.Clear();
        ClearEtherealizationLock();
    }

    /// <summary>
    /// Resetting the reticle search time to 0 makes the next search due immediately.
    /// </summary>
    private static void ClearEtherealizationLock()
    {
        _etherealizationLock = default(EtherealizationLockState);
        _etherealizationReticleTarget = null;
        _etherealizationReticleTargetVisibleUntil = 0f;
        _nextEtherealizationReticleSearchAt = 0f;
    }

    /// <summary>
    /// Builds, once per instance id, the enemy's damage colliders sorted into weakspot and
    /// non-armor arrays. Armor and destroyed limbs are left out of both arrays. Kinds are fixed at
    /// build time, so users re-check them.
    /// </summary>
    private static EtherealizationColliderSet GetCachedEtherealizationColliders(EnemyAgent enemy)
    {
        int instanceId = enemy.GetInstanceID();
        if (EtherealizationColliderCache.TryGetValue(instanceId, out EtherealizationColliderSet colliderSet))
        {
            return colliderSet;
        }

        // The scratch lists are shared statics, so they are cleared before the build and again
        // after it, and must not be in use elsewhere at the same time.
        EtherealizationColliderScratch.Clear();
        EtherealizationWeakspotColliderScratch.Clear();
        EtherealizationNonArmorColliderScratch.Clear();
        foreach (Collider collider in enemy.GetComponentsInChildren<Collider>())
        {
            if (!IsEtherealizationDamageCollider(collider))
            {
                continue;
            }

            EtherealizationColliderScratch.Add(collider);
            EtherealizationLimbKind limbKind = GetEtherealizationLimbKind(collider);
            // A collider with no resolvable limb is Unknown and goes into the non-armor array, so
            // it can still be targeted.
            if (limbKind == EtherealizationLimbKind.Weakspot)
            {
                EtherealizationWeakspotColliderScratch.Add(collider);
            }
            else if (limbKind != EtherealizationLimbKind.Armor && limbKind != EtherealizationLimbKind.Disabled)
            {
                EtherealizationNonArmorColliderScratch.Add(collider);
            }
        }

        colliderSet = new EtherealizationColliderSet(EtherealizationColliderScratch.ToArray(), EtherealizationWeakspotColliderScratch.ToArray(), EtherealizationNonArmorColliderScratch.ToArray());
        EtherealizationColliderScratch.Clear();
        EtherealizationWeakspotColliderScratch.Clear();
        EtherealizationNonArmorColliderScratch.Clear();
        EtherealizationColliderCache[instanceId] = colliderSet;
        return colliderSet;
    }

    /// <summary>
    /// Maps a collider to a targeting category. A missing limb or any exception gives Unknown, a
    /// destroyed limb gives Disabled, and any damage type other than Weakspot or Armor counts as
    /// Normal.
    /// </summary>
    private static EtherealizationLimbKind GetEtherealizationLimbKind(Collider collider)
    {
        try
        {
            Dam_EnemyDamageLimb? limb = ResolveEtherealizationDamageLimb(collider);
            if (limb == null)
            {
                return EtherealizationLimbKind.Unknown;
            }

            if (IsEtherealizationLimbDestroyed(limb))
            {
                return EtherealizationLimbKind.Disabled;
            }

            return limb.m_type switch
            {
                eLimbDamageType.Weakspot => EtherealizationLimbKind.Weakspot,
                eLimbDamageType.Armor => EtherealizationLimbKind.Armor,
                eLimbDamageType.Normal => EtherealizationLimbKind.Normal,
                _ => EtherealizationLimbKind.Normal
            };
        }
        catch
        {
            return EtherealizationLimbKind.Unknown;
        }
    }

    /// <summary>
    /// Looks for the limb on the collider first and then on its parents. Any exception gives null.
    /// </summary>
    private static Dam_EnemyDamageLimb? ResolveEtherealizationDamageLimb(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        try
        {
            return collider.GetComponent<Dam_EnemyDamageLimb>() ?? collider.GetComponentInParent<Dam_EnemyDamageLimb>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Normal and Unknown parts are targetable; Weakspot, Armor and Disabled are not.
    /// </summary>
    private static bool IsEtherealizationNonArmorTargetCollider(Collider collider)
    {
        EtherealizationLimbKind limbKind = GetEtherealizationLimbKind(collider);
        return limbKind == EtherealizationLimbKind.Normal || limbKind == EtherealizationLimbKind.Unknown;
    }

    /// <summary>
    /// A limb counts as destroyed when it is flagged as destroyed or its health is at or below 0.
    /// An exception counts as not destroyed.
    /// </summary>
    private static bool IsEtherealizationLimbDestroyed(Dam_EnemyDamageLimb limb)
    {
        try
        {
            return limb == null || limb.IsDestroyed || limb.m_health <= 0f;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Raycasts against this one collider only, so nothing else in the world can block it. It tries
    /// up to three rays: toward the target point, the same ray pulled back, and toward the bounds
    /// center.
    /// </summary>
    private static bool TryRaycastEtherealizationCollider(Vector3 origin, Vector3 targetPoint, Collider collider, float range, out RaycastHit hit)
    {
        hit = default;
        Vector3 lookVector = targetPoint - origin;
        if (lookVector.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            lookVector = collider.bounds.center - origin;
        }

        if (lookVector.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            return false;
        }

        Ray aimRay = new Ray(origin, lookVector.normalized);
        if (collider.Raycast(aimRay, out hit, range))
        {
            return true;
        }

        // Collider.Raycast does not guarantee hits when the ray starts inside a box,
        // sphere, or capsule, so feed it a slightly pulled-back ray before giving up.
        Ray insideSafeRay = aimRay;
        // The pull-back is 0.1, or half the range when the range is below 0.2. The range is
        // extended by 0.1 so the far end still reaches as far as the first ray did.
        insideSafeRay.origin -= insideSafeRay.direction * Mathf.Min(0.1f, range * 0.5f);
        if (collider.Raycast(insideSafeRay, out hit, range + 0.1f))
        {
            return true;
        }

        Ray colliderCenterRay = new Ray(origin, (collider.bounds.center - origin).normalized);
        return colliderCenterRay.direction.sqrMagnitude > EtherealizationAimEpsilon && collider.Raycast(colliderCenterRay, out hit, range);
    }

    /// <summary>
    /// A target is visible when the world-mask linecast hits nothing, or when the first collider it
    /// hits is on the same GameObject as the target hit. When the hit has no collider,
    /// fallbackPosition is tested instead.
    /// </summary>
    private static bool CanSeeEtherealizationTarget(Vector3 origin, RaycastHit hit, Vector3 fallbackPosition)
    {
        Vector3 testPosition = hit.collider != null ? hit.point : fallbackPosition;
        // A test point within epsilon of the world origin is treated as no target.
        if (testPosition.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            return false;
        }

        if (!Physics.Linecast(origin, testPosition, out RaycastHit visibilityHit, GetEtherealizationWorldMask()))
        {
            return true;
        }

        // Matching on the GameObject accepts a blocker that is another collider on the target's
        // own object, but not a separate child limb.
        return hit.collider != null && visibilityHit.collider != null && visibilityHit.collider.gameObject == hit.collider.gameObject;
    }
    /// <summary>
    /// Caches the layer mask after the first nonzero lookup. When none of the named layers exist,
    /// nothing is cached, the lookup repeats on every call, and Physics.AllLayers is returned.
    /// </summary>
    private static int GetEtherealizationWorldMask()
    {
        if (_etherealizationWorldMask != 0)
        {
            return _etherealizationWorldMask;
        }

        _etherealizationWorldMask = LayerMask.GetMask("Default", "Default_NoGraph", "Default_BlockGraph", "Dynamic", "ProjectileBlocker");
        return _etherealizationWorldMask != 0 ? _etherealizationWorldMask : Physics.AllLayers;
    }

    /// <summary>
    /// A candidate must be non-null and Alive and have a damage component with health above 0.
    /// </summary>
    private static bool IsEtherealizationCandidate(EnemyAgent? enemy)
    {
        if (enemy == null || !enemy.Alive)
        {
            return false;
        }

        try
        {
            return enemy.Damage != null && enemy.Damage.Health > 0f;
        }
        catch
        {
            // If reading the damage state throws, an enemy already known to be Alive is kept as a
            // candidate.
            return true;
        }
    }

    /// <summary>
    /// A collider counts for damage when it is enabled and carries an IDamageable directly or
    /// through its ColliderMaterial. Any exception rejects it.
    /// </summary>
    private static bool IsEtherealizationDamageCollider(Collider collider)
    {
        if (collider == null || !collider.enabled)
        {
            return false;
        }

        try
        {
            if (collider.GetComponent<IDamageable>() != null)
            {
                return true;
            }

            ColliderMaterial colliderMaterial = collider.GetComponent<ColliderMaterial>();
            return colliderMaterial != null && colliderMaterial.Damageable != null;
        }
        catch
        {
            return false;
        }
    }
}
