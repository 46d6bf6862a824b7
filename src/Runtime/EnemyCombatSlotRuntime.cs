/*
 * Limits how many enemies may run a moving tentacle attack at once while the run feature gate is
 * on and this machine is the master, and queues the rest in arrival order. CanTrigger is called
 * before an attack. It renews a permit the enemy already holds, grants a new one while fewer than
 * TeamTentacleAttackerCap are held, or queues the enemy and refuses. MarkTriggerResult and Release
 * hand permits back, a throttled maintenance pass expires stale ones, and each freed slot promotes
 * queued enemies. Granting a permit or releasing by enemy also clears that enemy's waiting-ring
 * goal and its render and decision LOD state; Tick drives those runtimes.
 */
using System;
using System.Collections.Generic;
using Enemies;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime
{
    internal static class EnemyCombatSlotRuntime
    {
        /// <summary>
        /// Compared against PermitsByEnemy.Count, so the cap counts enemies holding permits, not
        /// abilities.
        /// </summary>
        internal const int TeamTentacleAttackerCap = 12;
        /// <summary>
        /// Seconds a permit may exist without its tentacle ever becoming allocated before
        /// maintenance expires it.
        /// </summary>
        private const float IdlePermitTimeout = 5f;
        /// <summary>
        /// Minimum gap between maintenance passes; CanTrigger and Tick both call TickMaintenance,
        /// and the first call after the gap does the work.
        /// </summary>
        private const float MaintenanceInterval = 0.25f;

        /// <summary>
        /// Per-enemy permit record. Because it is a class, maintenance can update its fields while
        /// enumerating PermitsByEnemy without modifying the dictionary.
        /// </summary>
        private sealed class PermitState
        {
            internal EnemyAgent Enemy;
            internal EAB_MovingEnemeyTentacle Ability;
            internal float LastActivityAt;
            internal bool AttackStarted;
            /// <summary>
            /// Set once the tentacle is seen allocated; after that, losing the allocation ends the
            /// permit instead of the idle timeout.
            /// </summary>
            internal bool EverAllocated;

            internal PermitState(EnemyAgent enemy, EAB_MovingEnemeyTentacle ability, float now)
            {
                Enemy = enemy;
                Ability = ability;
                LastActivityAt = now;
                AttackStarted = false;
                EverAllocated = false;
            }
        }

        /// <summary>
        /// Snapshot of a queued request; the key is kept so QueuedEnemyKeys can be updated even
        /// after the enemy reference has become null.
        /// </summary>
        private readonly struct QueueEntry
        {
            internal readonly EnemyAgent Enemy;
            internal readonly ulong EnemyKey;
            internal readonly EAB_MovingEnemeyTentacle Ability;

            internal QueueEntry(EnemyAgent enemy, ulong enemyKey, EAB_MovingEnemeyTentacle ability)
            {
                Enemy = enemy;
                EnemyKey = enemyKey;
                Ability = ability;
            }
        }

        private static readonly Dictionary<ulong, PermitState> PermitsByEnemy = new Dictionary<ulong, PermitState>();
        /// <summary>
        /// Ability instance IDs mapped to the key of the enemy holding the permit; one enemy can
        /// have several entries if more than one of its abilities triggers while it is permitted.
        /// </summary>
        private static readonly Dictionary<int, ulong> EnemyByActiveAbility = new Dictionary<int, ulong>();
        /// <summary>
        /// Membership test for waiting: a WaitingQueue entry whose key is no longer here is skipped
        /// by CopyWaitingEnemies and does not count as waiting.
        /// </summary>
        private static readonly HashSet<ulong> QueuedEnemyKeys = new HashSet<ulong>();
        private static readonly Queue<QueueEntry> WaitingQueue = new Queue<QueueEntry>();
        /// <summary>
        /// Scratch list that defers removals until enumeration ends, because removing from a
        /// dictionary while iterating it throws.
        /// </summary>
        private static readonly List<ulong> ExpiredPermitKeys = new List<ulong>();
        private static readonly List<int> ExpiredAbilityKeys = new List<int>();
        private static float s_nextMaintenanceAt;

        internal static int ActiveTentacleAttackerCount => PermitsByEnemy.Count;
        internal static int WaitingTentacleAttackerCount => QueuedEnemyKeys.Count;

        /// <summary>
        /// Clears output first, then adds queued enemies in queue order, skipping null or dead ones
        /// and entries whose key has left QueuedEnemyKeys.
        /// </summary>
        internal static void CopyWaitingEnemies(List<EnemyAgent> output)
        {
            output.Clear();
            if (!KrpFeatureGate.IsRunEnabled || !SNet.IsMaster || WaitingQueue.Count == 0)
                return;

            foreach (QueueEntry entry in WaitingQueue)
            {
                if (entry.Enemy == null ||
                    !QueuedEnemyKeys.Contains(entry.EnemyKey) ||
                    !RogueGameplayRuntime.IsEnemyAlive(entry.Enemy))
                    continue;
                output.Add(entry.Enemy);
            }
        }

        internal static bool IsWaitingForTentaclePermit(EnemyAgent enemy)
        {
            // Off the master or with the gate off, nothing is reported as waiting; a queued enemy
            // that also holds a permit is not waiting either.
            if (enemy == null || !KrpFeatureGate.IsRunEnabled || !SNet.IsMaster)
                return false;
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            return enemyKey != 0UL &&
                   QueuedEnemyKeys.Contains(enemyKey) &&
                   !PermitsByEnemy.ContainsKey(enemyKey);
        }

        internal static bool CanTrigger(EAB_MovingEnemeyTentacle ability)
        {
            // Uncontrolled cases (gate off, client, null or dead owner, zero key or ID) are always
            // allowed to trigger.
            if (!ShouldControl(ability, out EnemyAgent enemy, out ulong enemyKey, out int abilityKey))
                return true;

            float now = Time.time;
            // Maintenance runs first so that expired permits free their slots before the cap check
            // below.
            TickMaintenance(now);

            // An existing permit is re-armed: the idle clock restarts and this ability is mapped,
            // so a second ability of the same enemy shares the one permit.
            if (PermitsByEnemy.TryGetValue(enemyKey, out PermitState state))
            {
                state.Enemy = enemy;
                state.LastActivityAt = now;
                state.AttackStarted = false;
                PermitsByEnemy[enemyKey] = state;
                EnemyByActiveAbility[abilityKey] = enemyKey;
                return true;
            }

            if (PermitsByEnemy.Count < TeamTentacleAttackerCap)
            {
                GrantPermit(enemy, enemyKey, ability);
                return true;
            }

            // At the cap, the trigger is refused and the enemy is queued (Enqueue ignores a repeat
            // request); it gets a permit later through PromoteWaitingEnemies.
            Enqueue(enemy, enemyKey, ability);
            return false;
        }

        internal static void MarkTriggerResult(EAB_MovingEnemeyTentacle ability, bool succeeded)
        {
            if (ability == null)
                return;
            // A failed trigger gives the permit back at once; a success marks the attack started
            // and refreshes its activity time.
            if (!succeeded)
            {
                Release(ability);
                return;
            }

            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(ability.m_owner);
            if (enemyKey == 0UL || !PermitsByEnemy.TryGetValue(enemyKey, out PermitState state))
                return;
            state.AttackStarted = true;
            state.LastActivityAt = Time.time;
            PermitsByEnemy[enemyKey] = state;
        }

        internal static void Release(EAB_MovingEnemeyTentacle ability)
        {
            if (ability == null)
                return;
            // The lookup goes by ability ID first; an unmapped ability falls back to releasing by
            // owner, which also drops queue membership and LOD state.
            int abilityKey = ability.GetInstanceID();
            if (EnemyByActiveAbility.TryGetValue(abilityKey, out ulong enemyKey))
            {
                ReleasePermit(enemyKey);
                return;
            }

            Release(ability.m_owner);
        }

        internal static void Release(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == 0UL)
                return;
            ReleasePermit(enemyKey);
            // Removing the key makes CopyWaitingEnemies and IsWaitingForTentaclePermit stop
            // reporting the enemy as waiting.
            QueuedEnemyKeys.Remove(enemyKey);
            EnemyCombatWaitingRingRuntime.Remove(enemy);
            EnemyRenderLodRuntime.Restore(enemy);
            EnemyDecisionLodRuntime.Remove(enemy);
        }

        internal static void Tick(float now)
        {
            if (!KrpFeatureGate.IsRunEnabled || !SNet.IsMaster)
            {
                // The count check keeps Reset from running every frame when nothing is held.
                if (PermitsByEnemy.Count > 0 || QueuedEnemyKeys.Count > 0)
                    Reset();
                return;
            }

            // Maintenance runs before the waiting ring, so enemies promoted in this pass are no
            // longer steered as waiters.
            TickMaintenance(now);
            EnemyCombatWaitingRingRuntime.Tick(now);
            EnemyRenderLodRuntime.Tick(now);
            EnemyDecisionLodRuntime.Tick(now);
        }

        internal static void Reset()
        {
            PermitsByEnemy.Clear();
            EnemyByActiveAbility.Clear();
            QueuedEnemyKeys.Clear();
            WaitingQueue.Clear();
            ExpiredPermitKeys.Clear();
            EnemyCombatWaitingRingRuntime.Reset();
            EnemyRenderLodRuntime.Reset();
            EnemyDecisionLodRuntime.Reset();
            s_nextMaintenanceAt = 0f;
        }

        private static void TickMaintenance(float now)
        {
            // Example: a pass at t=10.0 sets the next to 10.25, and calls in between return
            // immediately.
            if (now < s_nextMaintenanceAt)
                return;
            s_nextMaintenanceAt = now + MaintenanceInterval;

            ExpiredPermitKeys.Clear();
            foreach (var pair in PermitsByEnemy)
            {
                PermitState state = pair.Value;
                bool allocated = IsCurvyAllocated(state.Ability);
                if (allocated)
                {
                    state.EverAllocated = true;
                    state.LastActivityAt = now;
                }
                // A permit expires when the enemy is gone or dead, when a tentacle that was
                // allocated no longer is, or when it was never allocated and has been idle for
                // IdlePermitTimeout. Example: granted at t=10 and never allocated, it expires on
                // the first pass at or after t=15.
                if (state.Enemy == null ||
                    !RogueGameplayRuntime.IsEnemyAlive(state.Enemy) ||
                    (state.EverAllocated && !allocated) ||
                    (!state.EverAllocated && now - state.LastActivityAt >= IdlePermitTimeout))
                    ExpiredPermitKeys.Add(pair.Key);
            }

            foreach (ulong enemyKey in ExpiredPermitKeys)
                RemovePermit(enemyKey);
            ExpiredPermitKeys.Clear();
            PromoteWaitingEnemies();
        }

        /// <summary>
        /// Returns false without queuing when the key is already present, so an enemy has at most
        /// one live queue entry.
        /// </summary>
        private static bool Enqueue(EnemyAgent enemy, ulong enemyKey, EAB_MovingEnemeyTentacle ability)
        {
            if (!QueuedEnemyKeys.Add(enemyKey))
                return false;
            WaitingQueue.Enqueue(new QueueEntry(enemy, enemyKey, ability));
            return true;
        }

        private static void PromoteWaitingEnemies()
        {
            // Dequeues in FIFO order until the cap is reached or the queue is empty; null,
            // ability-less or dead entries are discarded without using a slot.
            while (PermitsByEnemy.Count < TeamTentacleAttackerCap && WaitingQueue.Count > 0)
            {
                QueueEntry entry = WaitingQueue.Dequeue();
                QueuedEnemyKeys.Remove(entry.EnemyKey);
                if (entry.Enemy == null || entry.Ability == null ||
                    !RogueGameplayRuntime.IsEnemyAlive(entry.Enemy))
                    continue;
                GrantPermit(entry.Enemy, entry.EnemyKey, entry.Ability);
            }
        }

        /// <summary>
        /// Replaces any existing permit for the key, and takes the enemy out of waiting: its ring
        /// goal is dropped and its render and decision LOD state are undone.
        /// </summary>
        private static void GrantPermit(EnemyAgent enemy, ulong enemyKey, EAB_MovingEnemeyTentacle ability)
        {
            int abilityKey = ability.GetInstanceID();
            PermitsByEnemy[enemyKey] = new PermitState(enemy, ability, Time.time);
            EnemyByActiveAbility[abilityKey] = enemyKey;
            QueuedEnemyKeys.Remove(enemyKey);
            EnemyCombatWaitingRingRuntime.Remove(enemy);
            EnemyRenderLodRuntime.Restore(enemy);
            EnemyDecisionLodRuntime.Remove(enemy);
        }

        private static void ReleasePermit(ulong enemyKey)
        {
            // Promotion happens only when a permit actually existed.
            if (!RemovePermit(enemyKey))
                return;
            PromoteWaitingEnemies();
        }

        private static bool RemovePermit(ulong enemyKey)
        {
            if (!PermitsByEnemy.Remove(enemyKey))
                return false;
            // Every ability ID mapped to this enemy is removed, not only the one being released,
            // so no mapping points at a freed permit.
            if (EnemyByActiveAbility.Count > 0)
            {
                ExpiredAbilityKeys.Clear();
                foreach (var pair in EnemyByActiveAbility)
                {
                    if (pair.Value == enemyKey)
                        ExpiredAbilityKeys.Add(pair.Key);
                }
                foreach (int abilityKey in ExpiredAbilityKeys)
                    EnemyByActiveAbility.Remove(abilityKey);
                ExpiredAbilityKeys.Clear();
            }
            return true;
        }

        private static bool ShouldControl(EAB_MovingEnemeyTentacle ability,
            out EnemyAgent enemy, out ulong enemyKey, out int abilityKey)
        {
            enemy = ability?.m_owner;
            enemyKey = 0UL;
            abilityKey = 0;
            if (!KrpFeatureGate.IsRunEnabled || !SNet.IsMaster || ability == null ||
                enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                return false;
            enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            abilityKey = ability.GetInstanceID();
            return enemyKey != 0UL && abilityKey != 0;
        }

        /// <summary>
        /// Any exception from the tentacle query counts as not allocated; for a permit that was
        /// ever allocated, maintenance then expires it.
        /// </summary>
        private static bool IsCurvyAllocated(EAB_MovingEnemeyTentacle ability)
        {
            try
            {
                return ability != null && ability.m_tentacle != null && ability.m_tentacle.CurvyAllocated();
            }
            catch
            {
                return false;
            }
        }
    }
}
