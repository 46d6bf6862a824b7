/*
 * Steers enemies that are queued for a tentacle permit onto a loose ring around their target. Tick
 * runs every 0.25 s, takes the waiting list from EnemyCombatSlotRuntime and handles up to
 * MaxEnemiesPerTick enemies per pass, using a round-robin cursor. Each enemy gets a NavMesh goal
 * at a per-enemy radius around either its shared target or a representative anchor from
 * EnemyDecisionLodRuntime. That goal is cached by enemy key for GoalRefreshInterval.
 * EnemyCombatSlotRuntime calls Remove when an enemy is granted a permit or released.
 */
using System.Collections.Generic;
using Enemies;
using Player;
using UnityEngine;
using UnityEngine.AI;

namespace QualeTra.Runtime
{
    internal static class EnemyCombatWaitingRingRuntime
    {
        private const float TickInterval = 0.25f;
        private const int MaxEnemiesPerTick = 12;
        private const float CandidateRange = 12f;
        private const float WaitingRadiusMin = 5.5f;
        private const float WaitingRadiusRange = 2.5f;
        private const float NavMeshSampleRadius = 1.25f;
        private const float RepresentativeFollowerRadiusMin = 1.5f;
        private const float RepresentativeFollowerRadiusRange = 2f;
        private const float GoalRefreshInterval = 0.75f;

        /// <summary>
        /// A cached goal is reused only while the target player is unchanged and the refresh time
        /// has not passed.
        /// </summary>
        private readonly struct WaitingGoalState
        {
            internal readonly ulong PlayerKey;
            internal readonly Vector3 Goal;
            internal readonly float RefreshAt;

            internal WaitingGoalState(ulong playerKey, Vector3 goal, float refreshAt)
            {
                PlayerKey = playerKey;
                Goal = goal;
                RefreshAt = refreshAt;
            }
        }

        private static readonly List<EnemyAgent> WaitingEnemies = new List<EnemyAgent>();
        private static readonly Dictionary<ulong, WaitingGoalState> WaitingGoals = new Dictionary<ulong, WaitingGoalState>();
        private static float s_nextTickAt;
        /// <summary>
        /// Index into WaitingEnemies where the next pass resumes.
        /// </summary>
        private static int s_cursor;

        internal static void Tick(float now)
        {
            if (now < s_nextTickAt)
                return;
            s_nextTickAt = now + TickInterval;

            EnemyCombatSlotRuntime.CopyWaitingEnemies(WaitingEnemies);
            if (WaitingEnemies.Count == 0)
            {
                s_cursor = 0;
                return;
            }

            // The list may have shrunk since the last pass, so a cursor past its end restarts at
            // zero.
            if (s_cursor >= WaitingEnemies.Count)
                s_cursor = 0;
            // The second bound stops an enemy from being processed twice in one pass. Example:
            // with 20 waiters and cursor 0, a pass handles 0–11 and leaves the cursor at 12; the
            // next pass handles 12–19 and then 0–3, leaving it at 4.
            for (int i = 0; i < MaxEnemiesPerTick && i < WaitingEnemies.Count; i++)
            {
                EnemyAgent enemy = WaitingEnemies[s_cursor];
                s_cursor++;
                if (s_cursor >= WaitingEnemies.Count)
                    s_cursor = 0;
                ApplyWaitingGoal(enemy, now);
            }
        }

        internal static void Remove(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey != 0UL)
                WaitingGoals.Remove(enemyKey);
        }

        internal static void Reset()
        {
            WaitingEnemies.Clear();
            WaitingGoals.Clear();
            s_nextTickAt = 0f;
            s_cursor = 0;
        }

        private static void ApplyWaitingGoal(EnemyAgent enemy, float now)
        {
            if (enemy == null || !EnemyCombatSlotRuntime.IsWaitingForTentaclePermit(enemy) ||
                enemy.AI == null)
                return;
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            // When native navigation should be kept, the cached goal is dropped and the agent's
            // NavMesh goal is left untouched.
            if (EnemyDecisionLodRuntime.ShouldPreserveNativeNavigation(enemy))
            {
                WaitingGoals.Remove(enemyKey);
                return;
            }
            if (!EnemyDecisionLodRuntime.TryGetSharedTarget(enemy, out PlayerAgent target,
                    out Vector3 targetPosition) || target == null)
                return;
            ulong playerKey = RogueGameplayRuntime.GetPlayerId(target);
            // Within the refresh window the cached goal is re-applied without sampling the NavMesh
            // again.
            if (WaitingGoals.TryGetValue(enemyKey, out WaitingGoalState state) &&
                state.PlayerKey == playerKey && now < state.RefreshAt)
            {
                enemy.AI.NavmeshAgentGoal = state.Goal;
                return;
            }

            bool farFromLocalPlayer = EnemyDecisionLodRuntime.TryGetRepresentativeAnchor(enemy,
                out Vector3 representativePosition);
            // With a representative anchor, the ring forms around it instead of the target and
            // uses the smaller radius and distance band.
            Vector3 ringCenter = farFromLocalPlayer ? representativePosition : targetPosition;
            Vector3 fromTarget = enemy.Position - ringCenter;
            fromTarget.y = 0f;
            // Within 0.5 m horizontally the direction is unreliable, so an angle of key mod 360
            // degrees is used instead, which spreads coincident enemies apart.
            if (fromTarget.sqrMagnitude < 0.25f)
            {
                float fallbackAngle = (enemyKey % 360UL) * Mathf.Deg2Rad;
                fromTarget = new Vector3(Mathf.Cos(fallbackAngle), 0f, Mathf.Sin(fallbackAngle));
            }
            else
            {
                fromTarget.Normalize();
            }

            // Key mod 11 gives 0..10, scaled to 0..1, so the normal ring spans 5.5–8 m and the
            // anchor ring 1.5–3.5 m. Example: key 27 gives 5, so 5.5 + 0.5 × 2.5 = 6.75 m.
            float radius = farFromLocalPlayer
                ? RepresentativeFollowerRadiusMin + (enemyKey % 11UL) / 10f * RepresentativeFollowerRadiusRange
                : WaitingRadiusMin + (enemyKey % 11UL) / 10f * WaitingRadiusRange;
            Vector3 desired = ringCenter + fromTarget * radius;
            // Height comes from the enemy, so the NavMesh sample searches near its own floor
            // level.
            desired.y = enemy.Position.y;
            // If no NavMesh point lies within 1.25 m of the desired spot, the cache entry is
            // dropped and the current goal stays as it is.
            if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, NavMeshSampleRadius, NavMesh.AllAreas))
            {
                WaitingGoals.Remove(enemyKey);
                return;
            }

            Vector3 fromCenter = hit.position - ringCenter;
            fromCenter.y = 0f;
            // Keep this local to the waiting group: do not snap a nearby waiter or one trapped
            // in an adjacent path/courtyard area toward a distant prey node.
            float minSq = farFromLocalPlayer ? 0.75f * 0.75f : 4.5f * 4.5f;
            float maxSq = farFromLocalPlayer ? 5f * 5f : 9f * 9f;
            // The snapped point must lie 4.5–9 m from the center, or 0.75–5 m around an anchor;
            // otherwise nothing is applied this pass.
            if (fromCenter.sqrMagnitude < minSq || fromCenter.sqrMagnitude > maxSq)
            {
                WaitingGoals.Remove(enemyKey);
                return;
            }

            WaitingGoals[enemyKey] = new WaitingGoalState(playerKey, hit.position,
                now + GoalRefreshInterval);
            enemy.AI.NavmeshAgentGoal = hit.position;
        }

        private static PlayerAgent FindClosestPlayerInNode(EnemyAgent enemy)
        {
            PlayerAgent best = null;
            float bestSq = CandidateRange * CandidateRange;
            try
            {
                for (int i = 0; i < PlayerManager.PlayerAgentsInLevel.Count; i++)
                {
                    PlayerAgent player = PlayerManager.PlayerAgentsInLevel[i];
                    if (player == null || !player.Alive || player.CourseNode == null ||
                        enemy.CourseNode != player.CourseNode)
                        continue;
                    Vector3 offset = enemy.Position - player.Position;
                    offset.y = 0f;
                    float distanceSq = offset.sqrMagnitude;
                    if (distanceSq > bestSq)
                        continue;
                    bestSq = distanceSq;
                    best = player;
                }
            }
            catch
            {
                return null;
            }
            return best;
        }
    }
}
