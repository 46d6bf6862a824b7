/*
 * Two static runtimes throttle enemies that are alive and waiting for a tentacle permit. The
 * decision side puts such enemies into groups by their course node, picks up to two
 * representatives per enemy data ID in each group, and rotates that pick every half second; only
 * representatives and enemies inside an urgent window run their behaviour and keep native
 * navigation. Enemies in the same node also share one target player, re-chosen at most every half
 * second. The render side visits up to 16 waiting enemies per half-second tick in a round robin
 * and records their renderer settings, then turns off shadows and off-screen skinned updates for
 * those far from every living player, and restores them when a player comes near or the enemy
 * stops waiting. Both runtimes keep their state in static collections keyed by enemy key, so their
 * Tick methods must be called regularly to expire urgent windows and drop stale or invalid
 * entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AIGraph;
using Enemies;
using Player;

namespace QualeTra.Runtime
{
    internal static class EnemyDecisionLodRuntime
    {
        /// <summary>
        /// How long one set of representatives stands before RefreshRepresentatives re-picks,
        /// carrying on from each bucket's cursor.
        /// </summary>
        private const float RepresentativeSliceInterval = 0.5f;
        /// <summary>
        /// The cap applies per enemy data ID, so a group holding three enemy types can have up to
        /// six representatives.
        /// </summary>
        private const int RepresentativesPerEnemyDataId = 2;
        private const float SharedTargetRefreshInterval = 0.5f;
        /// <summary>
        /// NotifyUrgent opens this window, and inside it the enemy runs every behaviour call and
        /// keeps native navigation whether or not it is a representative.
        /// </summary>
        private const float UrgentFullRateDuration = 1.5f;
        /// <summary>
        /// Tick removes a group once this many seconds pass with no ShouldRunBehaviour or
        /// TryGetSharedTarget call for its node, since only those calls update LastSeenAt.
        /// </summary>
        private const float GroupStaleDuration = 6f;
        /// <summary>
        /// Groups is keyed by node, and GroupByEnemy is its reverse index. RegisterMember, Remove,
        /// PruneInvalidMembers and RemoveGroup keep the two in step, so a registered enemy sits in
        /// the Members list of one group.
        /// </summary>
        private static readonly Dictionary<GroupKey, GroupState> Groups = new Dictionary<GroupKey, GroupState>();
        private static readonly Dictionary<ulong, GroupKey> GroupByEnemy = new Dictionary<ulong, GroupKey>();
        private static readonly Dictionary<ulong, float> FullRateUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// Scratch lists that let Tick collect keys during enumeration and delete them afterwards,
        /// because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<GroupKey> RemoveGroupKeys = new List<GroupKey>();
        private static readonly List<ulong> RemoveEnemyKeys = new List<ulong>();

        /// <summary>
        /// Returning true lets the behaviour run. Only enemies that are alive and waiting for a
        /// permit are throttled. Null, dead, non-waiting, unkeyed and nodeless enemies all run at
        /// full rate.
        /// </summary>
        internal static bool ShouldRunBehaviour(EnemyBehaviour behaviour)
        {
            EnemyAgent enemy = behaviour?.m_ai?.m_enemyAgent;
            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) ||
                !EnemyCombatSlotRuntime.IsWaitingForTentaclePermit(enemy))
            {
                return true;
            }

            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            // A zero key or a missing node means the enemy cannot be grouped, so it is left
            // unthrottled.
            if (enemyKey == 0UL || !TryResolveGroup(enemy, out GroupKey groupKey))
            {
                return true;
            }

            float now = Time.time;
            if (FullRateUntil.TryGetValue(enemyKey, out float fullRateUntil) && now < fullRateUntil)
            {
                // An enemy that runs at full rate is taken out of the waiting ring, and
                // representatives below get the same treatment.
                EnemyCombatWaitingRingRuntime.Remove(enemy);
                return true;
            }

            GroupState group = GetOrCreateGroup(groupKey);
            // Members are registered lazily on their first throttled call. A newcomer resets the
            // group's refresh time, so the RefreshRepresentatives call just below re-picks at once
            // and can include it.
            RegisterMember(groupKey, group, enemy, enemyKey);
            group.LastSeenAt = now;
            RefreshRepresentatives(group, now);

            if (group.RepresentativeKeys.Contains(enemyKey))
            {
                EnemyCombatWaitingRingRuntime.Remove(enemy);
                return true;
            }

            // Non-representatives return false and skip this behaviour update until a later slice
            // picks them.
            return false;
        }

        /// <summary>
        /// Every enemy in a node shares one target player. The target is re-chosen when it is
        /// missing or dead, or when its half-second refresh expires. This path never registers the
        /// enemy as a member, so a group created here with no members is removed on the next Tick.
        /// </summary>
        internal static bool TryGetSharedTarget(
            EnemyAgent enemy,
            out PlayerAgent player,
            out Vector3 position)
        {
            player = null;
            position = default(Vector3);
            if (!TryResolveGroup(enemy, out GroupKey groupKey))
            {
                return false;
            }

            float now = Time.time;
            GroupState group = GetOrCreateGroup(groupKey);
            group.LastSeenAt = now;
            if (group.TargetPlayer == null || !group.TargetPlayer.Alive || now >= group.TargetRefreshAt)
            {
                // The nearest player is measured from whichever enemy's call triggers the refresh,
                // not from the group as a whole.
                group.TargetPlayer = FindClosestPlayerInNode(enemy);
                group.TargetRefreshAt = now + SharedTargetRefreshInterval;
            }

            // When the refresh finds no player, TargetPosition keeps its last value, but the
            // method still returns false because player is null.
            if (group.TargetPlayer != null)
            {
                group.TargetPosition = group.TargetPlayer.Position;
            }

            player = group.TargetPlayer;
            position = group.TargetPosition;
            return player != null;
        }

        /// <summary>
        /// This is a pure lookup that does not refresh representatives, so its answer can be up to
        /// one slice interval old.
        /// </summary>
        internal static bool IsRepresentative(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            return enemyKey != 0UL &&
                   GroupByEnemy.TryGetValue(enemyKey, out GroupKey groupKey) &&
                   Groups.TryGetValue(groupKey, out GroupState group) &&
                   group.RepresentativeKeys.Contains(enemyKey);
        }

        /// <summary>
        /// This is the same read-only lookup as IsRepresentative, plus the urgent window, which is
        /// checked against the current time even before Tick has removed an expired entry.
        /// </summary>
        internal static bool ShouldPreserveNativeNavigation(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == 0UL)
            {
                return false;
            }

            float now = Time.time;
            if (FullRateUntil.TryGetValue(enemyKey, out float fullRateUntil) && now < fullRateUntil)
            {
                return true;
            }

            return GroupByEnemy.TryGetValue(enemyKey, out GroupKey groupKey) &&
                   Groups.TryGetValue(groupKey, out GroupState group) &&
                   group.RepresentativeKeys.Contains(enemyKey);
        }

        /// <summary>
        /// Finds the position of the nearest other eligible representative of the same enemy data
        /// ID in the caller's group. Example: with representatives 3 and 5 units away, the first
        /// one's position is returned. If the caller is the only eligible representative, the
        /// result is false.
        /// </summary>
        internal static bool TryGetRepresentativeAnchor(EnemyAgent enemy, out Vector3 position)
        {
            position = default(Vector3);
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == 0UL ||
                !GroupByEnemy.TryGetValue(enemyKey, out GroupKey groupKey) ||
                !Groups.TryGetValue(groupKey, out GroupState group) ||
                !group.Buckets.TryGetValue(enemy.EnemyDataID, out EnemyTypeBucket bucket))
            {
                return false;
            }

            float bestDistanceSq = float.MaxValue;
            bool found = false;
            for (int i = 0; i < bucket.Representatives.Count; i++)
            {
                GroupMember representative = bucket.Representatives[i];
                // Skipping the caller stops a representative from anchoring to itself.
                if (representative.EnemyKey == enemyKey || !IsEligibleMember(representative))
                {
                    continue;
                }

                Vector3 candidatePosition = representative.Enemy.Position;
                float distanceSq = (enemy.Position - candidatePosition).sqrMagnitude;
                if (distanceSq >= bestDistanceSq)
                {
                    continue;
                }

                bestDistanceSq = distanceSq;
                position = candidatePosition;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Each call overwrites the entry, so the window always ends 1.5 seconds after the latest
        /// notification. Render reductions are undone at once, and group membership is left
        /// unchanged.
        /// </summary>
        internal static void NotifyUrgent(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == 0UL)
            {
                return;
            }

            FullRateUntil[enemyKey] = Time.time + UrgentFullRateDuration;
            EnemyRenderLodRuntime.Restore(enemy);
        }

        /// <summary>
        /// Detaches the enemy from the urgent table, the reverse index and its group, and deletes
        /// the group when that leaves it empty.
        /// </summary>
        internal static void Remove(EnemyAgent enemy)
        {
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == 0UL)
            {
                return;
            }

            FullRateUntil.Remove(enemyKey);
            if (!GroupByEnemy.TryGetValue(enemyKey, out GroupKey groupKey))
            {
                return;
            }

            GroupByEnemy.Remove(enemyKey);
            if (!Groups.TryGetValue(groupKey, out GroupState group))
            {
                return;
            }

            // The key comes out of RepresentativeKeys here, because RemoveMember only touches the
            // member lists and bucket representatives.
            bool wasRepresentative = group.RepresentativeKeys.Remove(enemyKey);
            RemoveMember(group, enemyKey);
            if (group.Members.Count == 0)
            {
                Groups.Remove(groupKey);
                return;
            }

            if (wasRepresentative)
            {
                // The refill happens straight away, so the bucket does not stay one representative
                // short until the next slice.
                FillRepresentativeVacancy(group, Time.time);
            }
        }

        /// <summary>
        /// Expires urgent windows, prunes members that are no longer eligible, and collects empty
        /// or stale groups for removal. Each pass collects keys first and deletes them afterwards.
        /// </summary>
        internal static void Tick(float now)
        {
            RemoveEnemyKeys.Clear();
            foreach (KeyValuePair<ulong, float> pair in FullRateUntil)
            {
                if (now >= pair.Value)
                {
                    RemoveEnemyKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveEnemyKeys.Count; i++)
            {
                FullRateUntil.Remove(RemoveEnemyKeys[i]);
            }

            RemoveGroupKeys.Clear();
            foreach (KeyValuePair<GroupKey, GroupState> pair in Groups)
            {
                GroupState group = pair.Value;
                // Pruning changes only the group's own lists and the reverse index, not Groups, so
                // it is allowed inside this enumeration.
                PruneInvalidMembers(pair.Key, group);
                // Example: a group last seen at 10 s is removed at 16 s, because 16 minus 10
                // reaches the 6-second limit.
                if (group.Members.Count == 0 || now - group.LastSeenAt >= GroupStaleDuration)
                {
                    RemoveGroupKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveGroupKeys.Count; i++)
            {
                RemoveGroup(RemoveGroupKeys[i]);
            }
        }

        /// <summary>
        /// Clears the decision state only. The render reductions are undone separately by
        /// EnemyRenderLodRuntime.Reset.
        /// </summary>
        internal static void Reset()
        {
            Groups.Clear();
            GroupByEnemy.Clear();
            FullRateUntil.Clear();
            RemoveGroupKeys.Clear();
            RemoveEnemyKeys.Clear();
        }

        private static GroupState GetOrCreateGroup(GroupKey groupKey)
        {
            if (!Groups.TryGetValue(groupKey, out GroupState group))
            {
                group = new GroupState();
                Groups[groupKey] = group;
            }

            return group;
        }

        /// <summary>
        /// Does nothing when the enemy is already in this group. When the enemy has moved from
        /// another node, it is removed from the old group's representatives and lists, and that
        /// group is left for Tick to clean up if it is now empty.
        /// </summary>
        private static void RegisterMember(GroupKey groupKey, GroupState group, EnemyAgent enemy, ulong enemyKey)
        {
            if (GroupByEnemy.TryGetValue(enemyKey, out GroupKey existingGroupKey))
            {
                if (existingGroupKey.Equals(groupKey))
                {
                    return;
                }

                if (Groups.TryGetValue(existingGroupKey, out GroupState oldGroup))
                {
                    oldGroup.RepresentativeKeys.Remove(enemyKey);
                    RemoveMember(oldGroup, enemyKey);
                }
            }

            GroupByEnemy[enemyKey] = groupKey;
            GroupMember member = new GroupMember(enemy, enemyKey, enemy.EnemyDataID);
            group.Members.Add(member);
            AddBucketMember(group, member);
            // A zero refresh time forces the next RefreshRepresentatives call to re-pick.
            group.NextRepresentativeRefreshAt = 0f;
        }

        /// <summary>
        /// Returns early unless the slice has expired or the group has no representatives at all.
        /// Otherwise every bucket is cleared and re-picked from its cursor. Example: a bucket
        /// holding A, B, C, D with the cursor at 0 yields A and B and leaves the cursor at 2, the
        /// next slice yields C and D, and the one after that yields A and B again.
        /// </summary>
        private static void RefreshRepresentatives(GroupState group, float now)
        {
            if (now < group.NextRepresentativeRefreshAt && group.RepresentativeKeys.Count > 0)
            {
                return;
            }

            group.RepresentativeKeys.Clear();
            foreach (EnemyTypeBucket bucket in group.Buckets.Values)
            {
                bucket.Representatives.Clear();
                AddBucketRepresentatives(group, bucket);
            }

            group.NextRepresentativeRefreshAt = now + RepresentativeSliceInterval;
        }

        /// <summary>
        /// Zeroing the refresh time makes the following call skip the slice check.
        /// </summary>
        private static void FillRepresentativeVacancy(GroupState group, float now)
        {
            group.NextRepresentativeRefreshAt = 0f;
            RefreshRepresentatives(group, now);
        }

        /// <summary>
        /// Scans at most Members.Count entries starting at the cursor, wrapping to the start, and
        /// stops after two picks. Example: with A not eligible and the cursor at 0, the picks are B
        /// and C. A bucket whose members are all ineligible gets no representative.
        /// </summary>
        private static void AddBucketRepresentatives(GroupState group, EnemyTypeBucket bucket)
        {
            if (bucket.Members.Count == 0)
            {
                return;
            }

            int remaining = Mathf.Min(RepresentativesPerEnemyDataId, bucket.Members.Count);
            int scanned = 0;
            while (remaining > 0 && scanned < bucket.Members.Count)
            {
                if (bucket.Cursor >= bucket.Members.Count)
                {
                    bucket.Cursor = 0;
                }

                GroupMember candidate = bucket.Members[bucket.Cursor];
                bucket.Cursor++;
                scanned++;
                if (!IsEligibleMember(candidate))
                {
                    continue;
                }

                // Only keys that are newly added to the group's set count toward the two picks.
                if (group.RepresentativeKeys.Add(candidate.EnemyKey))
                {
                    bucket.Representatives.Add(candidate);
                    remaining--;
                }
            }
        }

        private static void AddBucketMember(GroupState group, GroupMember member)
        {
            if (!group.Buckets.TryGetValue(member.EnemyDataId, out EnemyTypeBucket bucket))
            {
                bucket = new EnemyTypeBucket();
                group.Buckets[member.EnemyDataId] = bucket;
            }

            bucket.Members.Add(member);
        }

        /// <summary>
        /// Removes the matching member, drops it from the bucket's representatives, and deletes the
        /// bucket once it is empty.
        /// </summary>
        private static void RemoveBucketMember(GroupState group, GroupMember member)
        {
            if (!group.Buckets.TryGetValue(member.EnemyDataId, out EnemyTypeBucket bucket))
            {
                return;
            }

            for (int i = bucket.Members.Count - 1; i >= 0; i--)
            {
                if (bucket.Members[i].EnemyKey != member.EnemyKey)
                {
                    continue;
                }

                bucket.Members.RemoveAt(i);
                for (int j = bucket.Representatives.Count - 1; j >= 0; j--)
                {
                    if (bucket.Representatives[j].EnemyKey == member.EnemyKey)
                    {
                        bucket.Representatives.RemoveAt(j);
                    }
                }

                // This shift keeps the cursor on the same next member. Example: with A, B, C, D
                // and the cursor at 3 (D), removing B at index 1 leaves A, C, D with the cursor at
                // 2, still on D.
                if (bucket.Cursor > i)
                {
                    bucket.Cursor--;
                }
                break;
            }

            if (bucket.Members.Count == 0)
            {
                group.Buckets.Remove(member.EnemyDataId);
                return;
            }

            // Removing the last entry can leave the cursor one past the end, so it wraps back to
            // the start.
            if (bucket.Cursor >= bucket.Members.Count)
            {
                bucket.Cursor = 0;
            }
        }

        /// <summary>
        /// This is the same condition ShouldRunBehaviour throttles on, so members that die or
        /// receive their permit drop out at the next prune.
        /// </summary>
        private static bool IsEligibleMember(GroupMember member)
        {
            return member.Enemy != null &&
                   RogueGameplayRuntime.IsEnemyAlive(member.Enemy) &&
                   EnemyCombatSlotRuntime.IsWaitingForTentaclePermit(member.Enemy);
        }

        private static void PruneInvalidMembers(GroupKey groupKey, GroupState group)
        {
            bool hadInvalidRepresentative = false;
            // Walking backwards lets RemoveAt run without skipping the entry that shifts into the
            // freed slot.
            for (int i = group.Members.Count - 1; i >= 0; i--)
            {
                GroupMember member = group.Members[i];
                if (IsEligibleMember(member))
                {
                    continue;
                }

                // Representatives are refilled only when one of the removed members held that
                // role.
                hadInvalidRepresentative |= group.RepresentativeKeys.Remove(member.EnemyKey);
                GroupByEnemy.Remove(member.EnemyKey);
                group.Members.RemoveAt(i);
                RemoveBucketMember(group, member);
            }

            if (hadInvalidRepresentative)
            {
                FillRepresentativeVacancy(group, Time.time);
            }
        }

        /// <summary>
        /// Removes the first matching entry from the member list and its bucket. The reverse index
        /// and RepresentativeKeys are left for the callers to update.
        /// </summary>
        private static void RemoveMember(GroupState group, ulong enemyKey)
        {
            for (int i = group.Members.Count - 1; i >= 0; i--)
            {
                GroupMember member = group.Members[i];
                if (member.EnemyKey == enemyKey)
                {
                    group.Members.RemoveAt(i);
                    RemoveBucketMember(group, member);
                    return;
                }
            }
        }

        private static void RemoveGroup(GroupKey groupKey)
        {
            if (!Groups.TryGetValue(groupKey, out GroupState group))
            {
                return;
            }

            // Clearing the reverse index lets these enemies register again into a fresh group on
            // their next throttled call.
            for (int i = 0; i < group.Members.Count; i++)
            {
                GroupByEnemy.Remove(group.Members[i].EnemyKey);
            }

            Groups.Remove(groupKey);
        }

        /// <summary>
        /// A group is identified by the native pointer of the enemy's course node, so every enemy
        /// in one node shares a group. A zero pointer counts as no group. The cast to object makes
        /// a plain reference check that bypasses any overloaded == operator.
        /// </summary>
        private static bool TryResolveGroup(EnemyAgent enemy, out GroupKey groupKey)
        {
            groupKey = default(GroupKey);
            AIG_CourseNode courseNode = enemy.m_courseNode;
            if ((object)courseNode == null)
            {
                return false;
            }

            groupKey = new GroupKey(courseNode.Pointer.ToInt64());
            return groupKey.NodeId != 0L;
        }

        /// <summary>
        /// Considers only living players standing in the enemy's own course node, compared by
        /// reference, and picks the one at the smallest squared distance. Any exception during
        /// enumeration returns null, which makes TryGetSharedTarget report failure.
        /// </summary>
        private static PlayerAgent FindClosestPlayerInNode(EnemyAgent enemy)
        {
            PlayerAgent best = null;
            float bestDistanceSq = float.MaxValue;
            try
            {
                Il2CppSystem.Collections.Generic.List<PlayerAgent>.Enumerator enumerator = PlayerManager.PlayerAgentsInLevel.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    PlayerAgent player = enumerator.Current;
                    if (player == null || !player.Alive ||
                        (object)player.CourseNode == null ||
                        (object)enemy.CourseNode != (object)player.CourseNode)
                    {
                        continue;
                    }

                    float distanceSq = (enemy.Position - player.Position).sqrMagnitude;
                    if (distanceSq < bestDistanceSq)
                    {
                        bestDistanceSq = distanceSq;
                        best = player;
                    }
                }
            }
            catch
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// A group key is equal to another exactly when their node IDs are equal, and this equality
        /// is what the Groups dictionary uses.
        /// </summary>
        private readonly struct GroupKey : IEquatable<GroupKey>
        {
            internal GroupKey(long nodeId)
            {
                NodeId = nodeId;
            }

            internal long NodeId { get; }

            public bool Equals(GroupKey other)
            {
                return NodeId == other.NodeId;
            }

            public override bool Equals(object obj)
            {
                return obj is GroupKey && Equals((GroupKey)obj);
            }

            public override int GetHashCode()
            {
                return NodeId.GetHashCode();
            }
        }

        /// <summary>
        /// The enemy data ID is copied at registration time, and removal later uses this stored ID
        /// to find the member's bucket.
        /// </summary>
        private readonly struct GroupMember
        {
            internal GroupMember(EnemyAgent enemy, ulong enemyKey, uint enemyDataId)
            {
                Enemy = enemy;
                EnemyKey = enemyKey;
                EnemyDataId = enemyDataId;
            }

            internal EnemyAgent Enemy { get; }
            internal ulong EnemyKey { get; }
            internal uint EnemyDataId { get; }
        }

        /// <summary>
        /// A bucket holds the members that share one enemy data ID. Cursor is the index of the next
        /// candidate, and the wrap checks keep it inside the member list between refreshes.
        /// </summary>
        private sealed class EnemyTypeBucket
        {
            internal readonly List<GroupMember> Members = new List<GroupMember>();
            internal readonly List<GroupMember> Representatives = new List<GroupMember>(RepresentativesPerEnemyDataId);
            internal int Cursor;
        }

        /// <summary>
        /// Holds one node's members, their buckets, the set of current representative keys, the
        /// timestamps for staleness and re-picking, and the cached shared target.
        /// </summary>
        private sealed class GroupState
        {
            internal readonly List<GroupMember> Members = new List<GroupMember>();
            internal readonly Dictionary<uint, EnemyTypeBucket> Buckets = new Dictionary<uint, EnemyTypeBucket>();
            internal readonly HashSet<ulong> RepresentativeKeys = new HashSet<ulong>();
            internal float LastSeenAt;
            internal float NextRepresentativeRefreshAt;
            internal float TargetRefreshAt;
            internal PlayerAgent TargetPlayer;
            internal Vector3 TargetPosition;
        }
    }

    /// <summary>
    /// Reduces render cost for far-away enemies that are waiting for a permit, using the waiting
    /// list kept by EnemyCombatSlotRuntime.
    /// </summary>
    internal static class EnemyRenderLodRuntime
    {
        private const float TickInterval = 0.5f;
        /// <summary>
        /// The two distances form a hysteresis band. An enemy is first reduced only at 12 units or
        /// more and restored only at 10 or less. Example: an unreduced enemy at 11 units stays at
        /// full quality, while a reduced one at 11 units stays reduced.
        /// </summary>
        private const float ShadowDisableDistance = 12f;
        private const float ShadowRestoreDistance = 10f;
        /// <summary>
        /// With 40 waiting enemies, the cursor advances 16 per tick, so each enemy is visited again
        /// within three ticks, or 1.5 seconds.
        /// </summary>
        private const int ProcessLimit = 16;
        private static readonly List<EnemyAgent> WaitingEnemies = new List<EnemyAgent>();
        private static readonly Dictionary<ulong, RenderState> States = new Dictionary<ulong, RenderState>();
        private static readonly List<ulong> RemoveKeys = new List<ulong>();
        private static float s_nextTickAt;
        private static int s_cursor;

        internal static void Tick(float now)
        {
            if (now < s_nextTickAt)
            {
                return;
            }

            s_nextTickAt = now + TickInterval;
            EnemyCombatSlotRuntime.CopyWaitingEnemies(WaitingEnemies);
            // When nothing is waiting, every reduction is undone at once.
            if (WaitingEnemies.Count == 0)
            {
                RestoreAll();
                return;
            }

            // The waiting list can shrink between ticks, so a cursor past its end starts again at
            // zero.
            if (s_cursor >= WaitingEnemies.Count)
            {
                s_cursor = 0;
            }

            int processCount = Mathf.Min(ProcessLimit, WaitingEnemies.Count);
            for (int i = 0; i < processCount; i++)
            {
                EnemyAgent enemy = WaitingEnemies[(s_cursor + i) % WaitingEnemies.Count];
                Apply(enemy);
            }

            // Example: with 20 waiting and the cursor at 10, indices 10 to 19 and 0 to 5 are
            // processed, and the cursor becomes 26 mod 20, which is 6.
            s_cursor = (s_cursor + processCount) % WaitingEnemies.Count;
            // Prune also restores enemies that this tick did not visit but that are no longer
            // waiting or alive.
            Prune();
        }

        /// <summary>
        /// Does nothing for an enemy that has no captured state. It is also called from
        /// NotifyUrgent.
        /// </summary>
        internal static void Restore(EnemyAgent enemy)
        {
            ulong key = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (key == 0UL || !States.TryGetValue(key, out RenderState state))
            {
                return;
            }

            state.Restore();
            States.Remove(key);
        }

        internal static void Reset()
        {
            RestoreAll();
            WaitingEnemies.Clear();
            RemoveKeys.Clear();
            s_nextTickAt = 0f;
            s_cursor = 0;
        }

        private static void Apply(EnemyAgent enemy)
        {
            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                Restore(enemy);
                return;
            }

            ulong key = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (key == 0UL)
            {
                return;
            }

            // With no living players, the distance stays at float.MaxValue and the enemy counts as
            // far.
            float distanceSq = ClosestPlayerDistanceSq(enemy);
            if (!States.TryGetValue(key, out RenderState state))
            {
                // Enemies inside the disable distance are never captured, so no state is stored
                // for them.
                if (distanceSq < ShadowDisableDistance * ShadowDisableDistance)
                {
                    return;
                }

                state = RenderState.Capture(enemy);
                States[key] = state;
            }

            if (distanceSq <= ShadowRestoreDistance * ShadowRestoreDistance)
            {
                state.Restore();
                States.Remove(key);
                return;
            }

            // ApplyReduced runs on every visit while the enemy is far. The shadow step repeats
            // each time, while the animator culling and skinned steps run only on the first call.
            state.ApplyReduced();
        }

        /// <summary>
        /// Measures against every living player in any course node, unlike the node-bound search in
        /// the decision runtime. An exception keeps the best distance found up to that point.
        /// </summary>
        private static float ClosestPlayerDistanceSq(EnemyAgent enemy)
        {
            float best = float.MaxValue;
            try
            {
                Il2CppSystem.Collections.Generic.List<PlayerAgent>.Enumerator enumerator = PlayerManager.PlayerAgentsInLevel.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    PlayerAgent player = enumerator.Current;
                    if (player == null || !player.Alive)
                    {
                        continue;
                    }

                    float distanceSq = (enemy.Position - player.Position).sqrMagnitude;
                    if (distanceSq < best)
                    {
                        best = distanceSq;
                    }
                }
            }
            catch
            {
            }

            return best;
        }

        /// <summary>
        /// Restores and forgets every state whose enemy is null, dead or no longer waiting,
        /// deleting keys after the enumeration ends.
        /// </summary>
        private static void Prune()
        {
            RemoveKeys.Clear();
            foreach (KeyValuePair<ulong, RenderState> pair in States)
            {
                if (pair.Value.Enemy == null || !RogueGameplayRuntime.IsEnemyAlive(pair.Value.Enemy) ||
                    !EnemyCombatSlotRuntime.IsWaitingForTentaclePermit(pair.Value.Enemy))
                {
                    pair.Value.Restore();
                    RemoveKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveKeys.Count; i++)
            {
                States.Remove(RemoveKeys[i]);
            }
        }

        /// <summary>
        /// Restores every captured enemy before clearing the table, so no reduction outlives its
        /// state.
        /// </summary>
        private static void RestoreAll()
        {
            foreach (KeyValuePair<ulong, RenderState> pair in States)
            {
                pair.Value.Restore();
            }
            States.Clear();
        }

        /// <summary>
        /// Holds one enemy's original renderer settings and whether they are currently reduced.
        /// </summary>
        private sealed class RenderState
        {
            private readonly RendererEntry[] _renderers;
            private readonly SkinnedRendererEntry[] _skinnedRenderers;
            private bool _reduced;

            private RenderState(EnemyAgent enemy, RendererEntry[] renderers, SkinnedRendererEntry[] skinnedRenderers)
            {
                Enemy = enemy;
                _renderers = renderers;
                _skinnedRenderers = skinnedRenderers;
            }

            internal EnemyAgent Enemy { get; }

            /// <summary>
            /// Records each renderer's shadow mode and each skinned renderer's off-screen update
            /// flag, inactive children included. A null entry is recorded as shadows off or updates
            /// off.
            /// </summary>
            internal static RenderState Capture(EnemyAgent enemy)
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> renderers =
                    enemy.GetComponentsInChildren<Renderer>(true);
                RendererEntry[] renderEntries = new RendererEntry[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    renderEntries[i] = new RendererEntry(
                        renderer,
                        renderer != null ? renderer.shadowCastingMode : UnityEngine.Rendering.ShadowCastingMode.Off);
                }

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<SkinnedMeshRenderer> skinnedRenderers =
                    enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                SkinnedRendererEntry[] skinnedEntries = new SkinnedRendererEntry[skinnedRenderers.Length];
                for (int i = 0; i < skinnedRenderers.Length; i++)
                {
                    SkinnedMeshRenderer renderer = skinnedRenderers[i];
                    skinnedEntries[i] = new SkinnedRendererEntry(
                        renderer,
                        renderer != null && renderer.updateWhenOffscreen);
                }

                return new RenderState(enemy, renderEntries, skinnedEntries);
            }

            internal void ApplyReduced()
            {
                if (!_reduced)
                {
                    try
                    {
                        Enemy.SetAnimatorCullingEnabled(true);
                    }
                    catch
                    {
                    }

                    for (int i = 0; i < _skinnedRenderers.Length; i++)
                    {
                        SkinnedMeshRenderer renderer = _skinnedRenderers[i].Renderer;
                        if (renderer != null && renderer.updateWhenOffscreen)
                        {
                            renderer.updateWhenOffscreen = false;
                        }
                    }
                }

                for (int i = 0; i < _renderers.Length; i++)
                {
                    Renderer renderer = _renderers[i].Renderer;
                    if (renderer != null && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                    {
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
                _reduced = true;
            }

            /// <summary>
            /// Writes back only values that differ from the captured ones, and does nothing unless
            /// the state is currently reduced.
            /// </summary>
            internal void Restore()
            {
                if (!_reduced)
                {
                    return;
                }

                for (int i = 0; i < _skinnedRenderers.Length; i++)
                {
                    SkinnedRendererEntry entry = _skinnedRenderers[i];
                    if (entry.Renderer != null && entry.Renderer.updateWhenOffscreen != entry.UpdateWhenOffscreen)
                    {
                        entry.Renderer.updateWhenOffscreen = entry.UpdateWhenOffscreen;
                    }
                }

                for (int i = 0; i < _renderers.Length; i++)
                {
                    RendererEntry entry = _renderers[i];
                    if (entry.Renderer != null && entry.Renderer.shadowCastingMode != entry.ShadowMode)
                    {
                        entry.Renderer.shadowCastingMode = entry.ShadowMode;
                    }
                }
                _reduced = false;
            }
        }

        /// <summary>
        /// Pairs a skinned renderer with the off-screen update flag it had when captured.
        /// </summary>
        private readonly struct SkinnedRendererEntry
        {
            internal SkinnedRendererEntry(SkinnedMeshRenderer renderer, bool updateWhenOffscreen)
            {
                Renderer = renderer;
                UpdateWhenOffscreen = updateWhenOffscreen;
            }

            internal SkinnedMeshRenderer Renderer { get; }
            internal bool UpdateWhenOffscreen { get; }
        }

        /// <summary>
        /// Pairs a renderer with the shadow mode it had when captured.
        /// </summary>
        private readonly struct RendererEntry
        {
            internal RendererEntry(Renderer renderer, UnityEngine.Rendering.ShadowCastingMode shadowMode)
            {
                Renderer = renderer;
                ShadowMode = shadowMode;
            }

            internal Renderer Renderer { get; }
            internal UnityEngine.Rendering.ShadowCastingMode ShadowMode { get; }
        }
    }
}
