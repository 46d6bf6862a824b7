/*
 * Speeds up enemies that are chasing players from far away during an active survival wave, and
 * restores them when they get close or the wave ends. Survival-wave start and stop hooks maintain
 * the set of active waves. On the host or offline, Tick prunes finished waves each second. While
 * any wave is active, it rescans enemies at an interval that grows with the enemy count. A scan
 * walks the course graph outward from the living players' nodes and records each qualifying enemy
 * with an expiry time. GetMovementMultiplier and ApplyPathMoveAnimator read those records,
 * re-check each enemy on use, and scale its animator speed, remembering the base speed for
 * restoring.
 */
using System;
using System.Collections.Generic;
using Agents;
using AIGraph;
using Enemies;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static class EnemyCatchupRuntime
    {
        private const float DefaultScanInterval = 0.5f;
        private const float WaveScanInterval = 1f;
        private const float DefaultMultiplier = 2f;
        private const float MinSafeMultiplier = 1f;
        /// <summary>
        /// Enemies within 20 units of any living player are never accelerated. Squared distances
        /// are compared against 400. Example: an enemy 15 units away gives 225, which is at most
        /// 400, so it is excluded.
        /// </summary>
        private const float NearbyPlayerDisableDistance = 20f;
        private const float NearbyPlayerDisableDistanceSq = NearbyPlayerDisableDistance * NearbyPlayerDisableDistance;

        /// <summary>
        /// ActiveEnemies maps an enemy key to its catch-up record. AcceleratedAnimators maps an
        /// animator instance id to its speed before acceleration. Waves are keyed by hash code, in
        /// a set for the alarm test and in a dictionary whose values are polled for state. The
        /// remaining collections are scratch buffers reused across scans.
        /// </summary>
        private static readonly Dictionary<ulong, EnemyCatchupState> ActiveEnemies = new Dictionary<ulong, EnemyCatchupState>();
        private static readonly Dictionary<int, AnimatorSpeedState> AcceleratedAnimators = new Dictionary<int, AnimatorSpeedState>();
        private static readonly HashSet<int> ActiveSurvivalWaves = new HashSet<int>();
        private static readonly Dictionary<int, SurvivalWave> ActiveSurvivalWaveRefs = new Dictionary<int, SurvivalWave>();
        private static readonly Queue<AIG_CourseNode> EnemyNodeQueue = new Queue<AIG_CourseNode>();
        private static readonly HashSet<int> PlayerNodeKeys = new HashSet<int>();
        private static readonly HashSet<ulong> SeenEnemyKeys = new HashSet<ulong>();
        private static readonly List<ulong> StaleEnemyKeys = new List<ulong>();
        private static readonly List<int> StaleSurvivalWaveKeys = new List<int>();

        private static bool _enabled = true;
        private static float _multiplier = DefaultMultiplier;
        private static float _scanInterval = DefaultScanInterval;
        private static float _nextScanAt;
        private static float _nextWaveScanAt;
        /// <summary>
        /// Enemy count seen by the last scan, used to lengthen the next scan interval.
        /// </summary>
        private static int _lastObservedEnemyCount;

        public static bool IsEnabled
        {
            // Requires both the local switch and KrpFeatureGate.IsRunEnabled. When either is off,
            // Tick and ApplyPathMoveAnimator clear all acceleration.
            get { return _enabled && KrpFeatureGate.IsRunEnabled; }
        }

        public static bool IsAlarmActive
        {
            get { return ActiveSurvivalWaves.Count > 0; }
        }

        public static int ActiveEnemyCount
        {
            get { return ActiveEnemies.Count; }
        }

        public static void Configure(bool enabled, float multiplier, float scanInterval)
        {
            _enabled = enabled;
            // The multiplier is floored at 1 so enemies are never slowed, and the scan interval is
            // clamped to 0.5..2 seconds. Turning the feature off resets wave tracking and restores
            // every accelerated animator at once.
            _multiplier = Mathf.Max(MinSafeMultiplier, multiplier);
            _scanInterval = Mathf.Clamp(scanInterval, 0.5f, 2f);

            if (!_enabled)
            {
                Reset();
            }
        }

        public static void OnSurvivalWaveStarted(SurvivalWave wave)
        {
            // Waves that start while the feature is disabled are not recorded. A null wave maps to
            // key 0 and is ignored.
            if (!IsEnabled)
            {
                return;
            }

            var key = GetSurvivalWaveKey(wave);
            if (key != 0)
            {
                ActiveSurvivalWaves.Add(key);
                ActiveSurvivalWaveRefs[key] = wave;
            }
        }

        public static void OnSurvivalWaveStopped(SurvivalWave wave)
        {
            // This runs even when disabled, so tracking drains. Once the last wave stops, every
            // accelerated enemy is restored.
            var key = GetSurvivalWaveKey(wave);
            if (key != 0)
            {
                ActiveSurvivalWaves.Remove(key);
                ActiveSurvivalWaveRefs.Remove(key);
            }

            if (ActiveSurvivalWaves.Count == 0)
            {
                ClearActiveEnemies();
            }
        }

        public static void Reset()
        {
            ActiveSurvivalWaves.Clear();
            ActiveSurvivalWaveRefs.Clear();
            // Zeroing both scan times makes the next enabled Tick prune waves and scan
            // immediately.
            _nextScanAt = 0f;
            _nextWaveScanAt = 0f;
            _lastObservedEnemyCount = 0;
            ClearActiveEnemies();
        }

        public static void Tick(float now, IReadOnlyCollection<PlayerAgent> players)
        {
            // Checks run in this sequence: disabled, no players, not host, wave pruning, alarm,
            // then scan throttle. An empty player list returns without clearing anything. A client
            // that is not the host drops all acceleration, so only the host or an offline game
            // accelerates.
            if (!IsEnabled)
            {
                Reset();
                return;
            }

            if (players.Count == 0)
            {
                return;
            }

            if (!IsHostLike())
            {
                ClearActiveEnemies();
                return;
            }

            if (now >= _nextWaveScanAt)
            {
                _nextWaveScanAt = now + WaveScanInterval;
                PruneInactiveSurvivalWaves();
            }

            if (!IsAlarmActive)
            {
                ClearActiveEnemies();
                return;
            }

            if (now < _nextScanAt)
            {
                return;
            }

            // Example: with a base interval of 0.5 and 50 enemies seen last scan, the next scan
            // comes 1.25 seconds later.
            _nextScanAt = now + GetEffectiveScanInterval();
            RefreshCatchupEnemies(players);
        }

        /// <summary>
        /// Returns 1 unless the enemy holds a current record. State and distance to
        /// RogueGameplayRuntime.Players are re-checked on every call, so an enemy that starts
        /// attacking or reaches a player drops back to normal speed before the next scan.
        /// </summary>
        public static float GetMovementMultiplier(EnemyAgent enemy)
        {
            if (!IsEnabled || enemy == null)
            {
                return 1f;
            }

            var key = GetEnemyKey(enemy);
            if (!ActiveEnemies.ContainsKey(key))
            {
                return 1f;
            }

            if (!IsMovementStateSafe(enemy))
            {
                ActiveEnemies.Remove(key);
                RestoreAnimator(enemy);
                return 1f;
            }

            if (IsEnemyNearLivingPlayer(enemy, RogueGameplayRuntime.Players))
            {
                ActiveEnemies.Remove(key);
                RestoreAnimator(enemy);
                return 1f;
            }

            return _multiplier;
        }

        /// <summary>
        /// Scales the path-move animator by the enemy's multiplier. The base speed is captured only
        /// on first acceleration, floored at 0.01, so repeated calls set base times multiplier
        /// instead of compounding: base 1 with multiplier 2 stays at 2. Multipliers at or below
        /// 1.0001 count as normal, which restores the animator and forgets the stored base.
        /// </summary>
        public static void ApplyPathMoveAnimator(ES_PathMoveBase pathMove)
        {
            if (pathMove == null)
            {
                return;
            }

            if (!IsEnabled)
            {
                ClearActiveEnemies();
                return;
            }

            try
            {
                var locomotion = pathMove.m_locomotion;
                var animator = locomotion?.m_animator;
                if (animator == null)
                {
                    return;
                }

                var multiplier = GetMovementMultiplier(locomotion.m_agent);
                var key = animator.GetInstanceID();
                if (multiplier > 1.0001f)
                {
                    if (!AcceleratedAnimators.TryGetValue(key, out var state))
                    {
                        state = new AnimatorSpeedState(animator, Mathf.Max(0.01f, animator.speed));
                        AcceleratedAnimators[key] = state;
                    }

                    animator.speed = state.BaseSpeed * multiplier;
                    return;
                }

                if (AcceleratedAnimators.TryGetValue(key, out var restoreState))
                {
                    animator.speed = restoreState.BaseSpeed;
                    AcceleratedAnimators.Remove(key);
                }
            }
            catch (Exception exception)
            {
                RogueLogger.Error("[EnemyCatchup] Failed to apply path-move animator multiplier.", exception);
            }
        }

        /// <summary>
        /// Restores and forgets the stored base speed of this enemy's animator if one was recorded.
        /// Any exception is swallowed and leaves the animator as it is.
        /// </summary>
        public static void RestoreAnimator(EnemyAgent enemy)
        {
            try
            {
                var animator = enemy?.Locomotion?.m_animator;
                if (animator == null)
                {
                    return;
                }

                var key = animator.GetInstanceID();
                if (AcceleratedAnimators.TryGetValue(key, out var state))
                {
                    animator.speed = state.BaseSpeed;
                    AcceleratedAnimators.Remove(key);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The thresholds never shorten the configured interval. At 25 or more enemies the interval
        /// is at least 0.8 s, at 49 or more at least 1.25 s, and at 65 or more at least 1.5 s. A
        /// configured 2 s stays 2 s.
        /// </summary>
        private static float GetEffectiveScanInterval()
        {
            var enemyCount = _lastObservedEnemyCount;
            if (enemyCount >= 65)
            {
                return Mathf.Max(_scanInterval, 1.5f);
            }

            if (enemyCount >= 49)
            {
                return Mathf.Max(_scanInterval, 1.25f);
            }

            if (enemyCount >= 25)
            {
                return Mathf.Max(_scanInterval, 0.8f);
            }

            return _scanInterval;
        }

        /// <summary>
        /// Breadth-first search from the living players' nodes through portals. Incrementing the
        /// global search id and stamping each node with it marks visited nodes without a separate
        /// set, and also dedupes players who share a node. Only enemies in nodes reachable this way
        /// are examined.
        /// </summary>
        private static void RefreshCatchupEnemies(IReadOnlyCollection<PlayerAgent> players)
        {
            var playerNodeKeys = BuildPlayerNodeSet(players);
            SeenEnemyKeys.Clear();

            AIG_SearchID.IncrementSearchID();
            var searchId = AIG_SearchID.SearchID;
            EnemyNodeQueue.Clear();

            foreach (var player in players)
            {
                if (player == null || !player.Alive || player.CourseNode == null)
                {
                    continue;
                }

                var node = player.CourseNode;
                if (((AIG_CourseGraphMember)node).m_searchID == searchId)
                {
                    continue;
                }

                ((AIG_CourseGraphMember)node).m_searchID = searchId;
                EnemyNodeQueue.Enqueue(node);
            }

            while (EnemyNodeQueue.Count > 0)
            {
                var node = EnemyNodeQueue.Dequeue();

                foreach (var enemy in node.m_enemiesInNode)
                {
                    if (enemy == null)
                    {
                        continue;
                    }

                    var key = GetEnemyKey(enemy);
                    if (key == 0)
                    {
                        continue;
                    }

                    SeenEnemyKeys.Add(key);
                    if (ShouldAccelerate(enemy, playerNodeKeys, players))
                    {
                        // Accepted enemies get a record valid for three base scan intervals, for
                        // example 1.5 s at 0.5 s. Rejected ones lose their record and animator
                        // boost at once.
                        ActiveEnemies[key] = new EnemyCatchupState(enemy, Time.time + _scanInterval * 3f);
                    }
                    else
                    {
                        ActiveEnemies.Remove(key);
                        RestoreAnimator(enemy);
                    }
                }

                foreach (var portal in node.m_portals)
                {
                    var nextNode = portal.GetOppositeNode(node);
                    if (nextNode == null || ((AIG_CourseGraphMember)nextNode).m_searchID == searchId)
                    {
                        continue;
                    }

                    ((AIG_CourseGraphMember)nextNode).m_searchID = searchId;
                    EnemyNodeQueue.Enqueue(nextNode);
                }
            }

            EnemyNodeQueue.Clear();
            // Records for enemies this scan did not reach, or that are past their expiry, are
            // restored and removed. Keys are collected first because the dictionary cannot change
            // while it is enumerated.
            _lastObservedEnemyCount = SeenEnemyKeys.Count;
            StaleEnemyKeys.Clear();
            foreach (var activeEnemy in ActiveEnemies)
            {
                if (!SeenEnemyKeys.Contains(activeEnemy.Key)
                    || Time.time > activeEnemy.Value.ValidUntil)
                {
                    StaleEnemyKeys.Add(activeEnemy.Key);
                    RestoreAnimator(activeEnemy.Value.Enemy);
                }
            }

            foreach (var staleEnemyKey in StaleEnemyKeys)
            {
                ActiveEnemies.Remove(staleEnemyKey);
            }

            StaleEnemyKeys.Clear();
            SeenEnemyKeys.Clear();
        }

        private static void PruneInactiveSurvivalWaves()
        {
            // A wave is dropped when its reference is null or its state is None or Finished. If
            // anything throws, all wave tracking is cleared, so Tick's alarm check right after
            // restores every enemy.
            if (!IsEnabled || ActiveSurvivalWaveRefs.Count == 0)
            {
                return;
            }

            try
            {
                StaleSurvivalWaveKeys.Clear();
                foreach (var entry in ActiveSurvivalWaveRefs)
                {
                    if (entry.Value == null || !IsSurvivalWaveActive(entry.Value))
                    {
                        StaleSurvivalWaveKeys.Add(entry.Key);
                    }
                }

                foreach (var key in StaleSurvivalWaveKeys)
                {
                    ActiveSurvivalWaves.Remove(key);
                    ActiveSurvivalWaveRefs.Remove(key);
                }

                StaleSurvivalWaveKeys.Clear();
            }
            catch (Exception exception)
            {
                RogueLogger.Error("[EnemyCatchup] Failed to prune active survival waves.", exception);
                ActiveSurvivalWaves.Clear();
                ActiveSurvivalWaveRefs.Clear();
                StaleSurvivalWaveKeys.Clear();
            }
        }

        private static bool IsSurvivalWaveActive(SurvivalWave wave)
        {
            // A wave whose state cannot be read counts as inactive.
            try
            {
                var state = wave.m_state;
                return state != SurvivalWave.eSurvivalWaveState.None
                    && state != SurvivalWave.eSurvivalWaveState.Finished;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills and returns the shared PlayerNodeKeys set, so the result is only valid until the
        /// next call.
        /// </summary>
        private static HashSet<int> BuildPlayerNodeSet(IReadOnlyCollection<PlayerAgent> players)
        {
            PlayerNodeKeys.Clear();
            foreach (var player in players)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                var node = ((Agent)player).CourseNode;
                if (node != null)
                {
                    PlayerNodeKeys.Add(GetNodeKey(node));
                }
            }

            return PlayerNodeKeys;
        }

        /// <summary>
        /// Acceleration requires a living enemy with a valid target, not attacking or charging, and
        /// more than 20 units from every living player. It must be in PathMove or InCombat, and in
        /// a course node no living player occupies. The listed states are rejected before the final
        /// PathMove/InCombat test.
        /// </summary>
        private static bool ShouldAccelerate(EnemyAgent enemy, HashSet<int> playerNodeKeys, IReadOnlyCollection<PlayerAgent> players)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            if (!enemy.HasValidTarget())
            {
                return false;
            }

            if (!IsMovementStateSafe(enemy))
            {
                return false;
            }

            if (IsEnemyNearLivingPlayer(enemy, players))
            {
                return false;
            }

            var locomotion = enemy.Locomotion;
            if (locomotion.IsAttacking() || locomotion.IsChargingAttack())
            {
                return false;
            }

            var state = locomotion.CurrentStateEnum;
            if (state == ES_StateEnum.Hibernate
                || state == ES_StateEnum.JumpToSpit
                || state == ES_StateEnum.Disable
                || state == ES_StateEnum.JumpFromSpit
                || state == ES_StateEnum.Calm
                || state == ES_StateEnum.Stunned
                || state == ES_StateEnum.ScreamWarning
                || state == ES_StateEnum.FleeOutOfSight
                || state == ES_StateEnum.SpecialAttack
                || state == ES_StateEnum.Tantrum
                || state == ES_StateEnum.ExplWarning
                || state == ES_StateEnum.ExplWarningImmortal)
            {
                return false;
            }

            if (state != ES_StateEnum.PathMove && state != ES_StateEnum.InCombat)
            {
                return false;
            }

            var courseNode = ((Agent)enemy).CourseNode;
            return courseNode != null && !playerNodeKeys.Contains(GetNodeKey(courseNode));
        }

        private static bool IsEnemyNearLivingPlayer(EnemyAgent enemy, IReadOnlyCollection<PlayerAgent> players)
        {
            if (players.Count == 0)
            {
                return false;
            }

            var enemyPosition = enemy.Position;
            foreach (var player in players)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                if ((player.Position - enemyPosition).sqrMagnitude <= NearbyPlayerDisableDistanceSq)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A lighter check shared with GetMovementMultiplier: alive, locomotion present, not
        /// attacking or charging, and in PathMove or InCombat.
        /// </summary>
        private static bool IsMovementStateSafe(EnemyAgent enemy)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            var locomotion = enemy.Locomotion;
            if (locomotion == null || locomotion.IsAttacking() || locomotion.IsChargingAttack())
            {
                return false;
            }

            var state = locomotion.CurrentStateEnum;
            return state == ES_StateEnum.PathMove || state == ES_StateEnum.InCombat;
        }

        /// <summary>
        /// Active enemies are restored through RestoreAnimator. Any animators still recorded are
        /// then reset directly from their stored base, covering those whose enemy record was
        /// already gone.
        /// </summary>
        private static void ClearActiveEnemies()
        {
            if (ActiveEnemies.Count == 0 && AcceleratedAnimators.Count == 0)
            {
                return;
            }

            foreach (var enemy in ActiveEnemies.Values)
            {
                RestoreAnimator(enemy.Enemy);
            }

            ActiveEnemies.Clear();

            foreach (var animatorState in AcceleratedAnimators.Values)
            {
                if (animatorState.Animator != null)
                {
                    animatorState.Animator.speed = animatorState.BaseSpeed;
                }
            }

            AcceleratedAnimators.Clear();
        }

        /// <summary>
        /// Offline, without a master, or when the network query throws, this peer is treated as the
        /// host. Online with a master, only the master qualifies.
        /// </summary>
        private static bool IsHostLike()
        {
            try
            {
                if (!SNetwork.SNet.IsOnline || !SNetwork.SNet.HasMaster)
                {
                    return true;
                }

                return SNetwork.SNet.IsMaster;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Keys reinterpret the instance id as unsigned and keep 0 for null, so id -1234 becomes
        /// 4294966062.
        /// </summary>
        private static ulong GetEnemyKey(EnemyAgent enemy)
        {
            return enemy == null ? 0UL : ToStableUnityKey(enemy.GetInstanceID());
        }

        /// <summary>
        /// Falls back to the node's hash code when NodeID is 0.
        /// </summary>
        private static int GetNodeKey(AIG_CourseNode node)
        {
            return node.NodeID == 0 ? node.GetHashCode() : node.NodeID;
        }

        private static int GetSurvivalWaveKey(SurvivalWave wave)
        {
            return wave == null ? 0 : wave.GetHashCode();
        }

        private static ulong ToStableUnityKey(int instanceId)
        {
            return instanceId == 0 ? 0UL : unchecked((uint)instanceId);
        }

        /// <summary>
        /// Holds the enemy reference so its animator can be restored when the record goes stale.
        /// Also holds the Time.time after which the record expires.
        /// </summary>
        private sealed class EnemyCatchupState
        {
            public EnemyCatchupState(EnemyAgent enemy, float validUntil)
            {
                Enemy = enemy;
                ValidUntil = validUntil;
            }

            public EnemyAgent Enemy { get; }

            public float ValidUntil { get; }
        }

        /// <summary>
        /// Pairs an animator with its speed before acceleration, so ClearActiveEnemies can reset it
        /// without going through an enemy.
        /// </summary>
        private sealed class AnimatorSpeedState
        {
            public AnimatorSpeedState(Animator animator, float baseSpeed)
            {
                Animator = animator;
                BaseSpeed = baseSpeed;
            }

            public Animator Animator { get; }

            public float BaseSpeed { get; }
        }
    }
}
