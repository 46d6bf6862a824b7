/*
 * Keeps per-player effect timers and kill attribution, and answers area queries for living
 * enemies. The two tick methods take the current time from their caller. They advance Molten
 * Chamber stack decay and Chronic Therapy healing by reading and rewriting static per-player
 * dictionaries held in WeaponEffectRuntime and PlayerBuffRuntime. TrackEnemyDamage stores hits per
 * enemy, and TryGetRecentKillerStamp and the Soul Siphon helpers read them back to decide which
 * player gets credit for a kill. The four GetLivingEnemies queries walk the course-node graph
 * breadth first through portals and fill and return the same shared result list, so each call
 * overwrites the previous result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIGraph;
using Agents;
using Gear;
using GameData;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime.Services;
using QualeTra.UI;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    // Constant tick to update molten chamber stacks.
    internal static void TickMoltenChamber(float now)
    {
        // Decays each player's stacks once the grace period after their last shot has passed,
        // removing one stack per elapsed decay interval. Nothing happens when the effect is off or
        // no player holds stacks. Changes are collected in two scratch collections and applied
        // after the loop, so the stack dictionary is not modified while it is being enumerated.
        if (!MoltenChamberActive || WeaponEffectRuntime.MoltenChamberStacks.Count == 0)
        {
            return;
        }

        // A negative grace is treated as zero, and the interval is floored at 0.01 s so the
        // division below never uses zero or a negative divisor.
        float gracePeriod = Mathf.Max(0.0f, MoltenChamberGraceSeconds);
        float decayInterval = Mathf.Max(0.01f, MoltenChamberDecayIntervalSeconds);
        WeaponEffectRuntime.MoltenChamberExpiredPlayers.Clear();
        WeaponEffectRuntime.MoltenChamberDecayUpdates.Clear();

        foreach (KeyValuePair<ulong, int> entry in WeaponEffectRuntime.MoltenChamberStacks)
        {
            ulong playerId = entry.Key;
            int stacks = entry.Value;
            if (stacks <= 0)
            {
                WeaponEffectRuntime.MoltenChamberExpiredPlayers.Add(playerId);
                continue;
            }

            // A player with no recorded shot gets lastShotAt 0, so their decay starts at the grace
            // period measured from time zero.
            WeaponEffectRuntime.MoltenChamberLastShotAt.TryGetValue(playerId, out float lastShotAt);
            float decayStartsAt = lastShotAt + gracePeriod;
            if (now < decayStartsAt)
            {
                continue;
            }

            // A stored schedule earlier than the decay start is pushed forward to it, so a newer
            // shot always restarts the full grace period before any stack is lost.
            float nextDecayAt = WeaponEffectRuntime.MoltenChamberNextDecayAt.TryGetValue(playerId, out float storedNextDecayAt)
                ? Mathf.Max(storedNextDecayAt, decayStartsAt)
                : decayStartsAt;
            if (now < nextDecayAt)
            {
                continue;
            }

            // Counts every interval boundary passed, which catches up when ticks were missed.
            // Example: grace 2, interval 0.5, last shot at 10, 5 stacks, now 13.2, no stored
            // schedule: nextDecayAt = 12, elapsed = floor(1.2 / 0.5) + 1 = 3, remaining = 2, and
            // the next decay is scheduled at 12 + 1.5 = 13.5.
            int elapsedIntervals = Mathf.FloorToInt((now - nextDecayAt) / decayInterval) + 1;
            int remainingStacks = stacks - Math.Max(1, elapsedIntervals);
            if (remainingStacks <= 0)
            {
                WeaponEffectRuntime.MoltenChamberExpiredPlayers.Add(playerId);
            }
            else
            {
                WeaponEffectRuntime.MoltenChamberDecayUpdates[playerId] = remainingStacks;
                WeaponEffectRuntime.MoltenChamberNextDecayAt[playerId] = nextDecayAt + (elapsedIntervals * decayInterval);
            }
        }

        foreach (KeyValuePair<ulong, int> decayUpdate in WeaponEffectRuntime.MoltenChamberDecayUpdates)
        {
            WeaponEffectRuntime.MoltenChamberStacks[decayUpdate.Key] = decayUpdate.Value;
        }

        // Expired players lose all three per-player entries, so a later shot starts from a clean
        // state.
        foreach (ulong expiredPlayerId in WeaponEffectRuntime.MoltenChamberExpiredPlayers)
        {
            WeaponEffectRuntime.MoltenChamberStacks.Remove(expiredPlayerId);
            WeaponEffectRuntime.MoltenChamberLastShotAt.Remove(expiredPlayerId);
            WeaponEffectRuntime.MoltenChamberNextDecayAt.Remove(expiredPlayerId);
        }

        // The scratch collections are emptied again so they hold nothing between ticks.
        WeaponEffectRuntime.MoltenChamberDecayUpdates.Clear();
        WeaponEffectRuntime.MoltenChamberExpiredPlayers.Clear();
    }

    // Reset active state of temporary buff.
    private static void ClearMoltenChamberRuntime()
    {
        WeaponEffectRuntime.ClearMoltenChamberState();
    }

    private static void DispatchResourcePackUsed(PlayerAgent user, PlayerAgent target, string resourceType, float amount)
    {
        // Raises the resource-pack event stamped with Time.time, with both ids resolved through
        // GetPlayerId. When no event hub is set, nothing is sent.
        Events?.OnResourcePackUsed(new ResourcePackUsedContext
        {
            UserPlayerId = GetPlayerId(user),
            TargetPlayerId = GetPlayerId(target),
            ResourceType = resourceType,
            Amount = amount,
            Timestamp = Time.time
        });
    }

    private static void TrackEnemyDamage(
        ulong enemyInstanceId,
        PlayerAgent player,
        float timestamp,
        bool isMelee,
        bool isWeakspot,
        bool wasSleepingTarget)
    {
        // Keeps one list of hits per enemy key in arrival order, which TryGetRecentKillerStamp
        // reads from the end to attribute kills.
        if (!RecentEnemyDamage.TryGetValue(enemyInstanceId, out List<PlayerDamageStamp> stamps))
        {
            stamps = [];
            RecentEnemyDamage[enemyInstanceId] = stamps;
        }

        // Every call drops stamps more than five seconds older than this hit, which keeps the list
        // limited to recent damage.
        stamps.RemoveAll(stamp => timestamp - stamp.Timestamp > 5.0f);
        ulong playerId = GetPlayerId(player);
        if (stamps.Count > 0)
        {
            int lastIndex = stamps.Count - 1;
            PlayerDamageStamp lastStamp = stamps[lastIndex];
            // A hit from the same player within 0.2 s of the last stamp is merged into that stamp,
            // taking the newer timestamp and OR-ing the flags. Example: hits at 10.00 and 10.15
            // become one stamp at 10.15. A hit at 10.40 is 0.25 s after that and starts a new
            // stamp. A chain of hits each under 0.2 s apart keeps extending one stamp.
            if (lastStamp.PlayerId == playerId && timestamp - lastStamp.Timestamp <= 0.2f)
            {
                stamps[lastIndex] = new PlayerDamageStamp(
                    playerId,
                    player,
                    timestamp,
                    lastStamp.IsMelee || isMelee,
                    lastStamp.IsWeakspot || isWeakspot,
                    lastStamp.WasSleepingTarget || wasSleepingTarget);
                return;
            }
        }

        stamps.Add(new PlayerDamageStamp(playerId, player, timestamp, isMelee, isWeakspot, wasSleepingTarget));
    }

    private static bool TryConsumeChamberShot(ulong playerId)
    {
        float time = Time.time;
        // Returns true while the player's chamber window is open. For players not in
        // ChamberShotgunPlayers, the first success uses up the window and sets the next-ready time
        // at least 0.05 s ahead. Players in that set keep the window, so every call before expiry
        // succeeds. With no window at all, the result is false.
        if (WeaponEffectRuntime.ChamberShotExpiresAt.TryGetValue(playerId, out float expiresAt))
        {
            if (time <= expiresAt)
            {
                if (!WeaponEffectRuntime.ChamberShotgunPlayers.Contains(playerId))
                {
                    WeaponEffectRuntime.ChamberShotExpiresAt.Remove(playerId);
                    WeaponEffectRuntime.ChamberNextReadyAt[playerId] = time + Mathf.Max(0.05f, ChamberReadySeconds);
                }

                return true;
            }

            // An expired window is discarded together with the player's membership in
            // ChamberShotgunPlayers, and false follows.
            WeaponEffectRuntime.ChamberShotExpiresAt.Remove(playerId);
            WeaponEffectRuntime.ChamberShotgunPlayers.Remove(playerId);
        }

        return false;
    }

    private static bool TryGetSoulSiphonKillPlayer(ulong enemyInstanceId, PlayerDamageStamp? killerStamp, out ulong playerId)
    {
        // A melee killing blow attributes the kill directly.
        if (killerStamp.HasValue && killerStamp.Value.IsMelee)
        {
            playerId = killerStamp.Value.PlayerId;
            return true;
        }

        // Otherwise the first melee hit from the last two seconds that struck this enemy or
        // carries enemy id 0 is used. When several players qualify, dictionary enumeration order
        // decides, not recency.
        foreach (KeyValuePair<ulong, RecentMeleeHit> meleeHit in MeleeEffectRuntime.LastMeleeHitsByPlayer)
        {
            RecentMeleeHit recent = meleeHit.Value;
            if (Time.time - recent.Timestamp > 2.0f)
            {
                continue;
            }

            if (recent.EnemyInstanceId != 0 && recent.EnemyInstanceId != enemyInstanceId)
            {
                continue;
            }

            playerId = meleeHit.Key;
            RogueLogger.Info($"[SoulSiphonStrike] Using recent melee fallback for kill attribution. Player={playerId} Enemy={enemyInstanceId} Weakspot={recent.IsWeakspot}");
            return true;
        }

        playerId = 0;
        return false;
    }

    private static PlayerDamageStamp? TryGetRecentKillerStamp(ulong enemyInstanceId, Agent lastDamageInflictor)
    {
        // Three sources are tried in order: this enemy's own stamps, then the newest stamp
        // recorded against any enemy, then the game's last damage inflictor. Walking from the end
        // returns the newest stamp within five seconds, because TrackEnemyDamage appends in
        // arrival order.
        if (RecentEnemyDamage.TryGetValue(enemyInstanceId, out List<PlayerDamageStamp> stamps))
        {
            for (int i = stamps.Count - 1; i >= 0; i--)
            {
                PlayerDamageStamp stamp = stamps[i];
                if (Time.time - stamp.Timestamp <= 5.0f)
                {
                    return stamp;
                }
            }
        }

        if (TryGetRecentGlobalDamageStamp(out PlayerDamageStamp globalStamp))
        {
            RogueLogger.Info($"[Runtime] Using recent global damage fallback for kill attribution. Player={globalStamp.PlayerId} EnemyKey={enemyInstanceId} Melee={globalStamp.IsMelee} Weakspot={globalStamp.IsWeakspot}");
            return globalStamp;
        }

        // The last-resort stamp is created with the current time and all flags false, so it never
        // counts as melee, weakspot or sleeping-target damage.
        PlayerAgent? fallbackPlayer = TryGetPlayer(lastDamageInflictor);
        if (fallbackPlayer != null && TryGetPlayerId(fallbackPlayer, out ulong fallbackPlayerId))
        {
            RegisterPlayer(fallbackPlayer);
            return new PlayerDamageStamp(fallbackPlayerId, fallbackPlayer, Time.time, false, false, false);
        }

        return null;
    }

    private static bool TryGetRecentGlobalDamageStamp(out PlayerDamageStamp stamp)
    {
        float now = Time.time;
        PlayerDamageStamp? best = null;
        // Scans every enemy's stamp list and keeps the stamp with the greatest timestamp among
        // those passing the age check. On equal timestamps the first one found is kept.
        foreach (KeyValuePair<ulong, List<PlayerDamageStamp>> entry in RecentEnemyDamage)
        {
            foreach (PlayerDamageStamp candidate in entry.Value)
            {
                if (now - candidate.Timestamp > EtherealizationLockAngleSlack)
                {
                    continue;
                }

                if (!best.HasValue || candidate.Timestamp > best.Value.Timestamp)
                {
                    best = candidate;
                }
            }
        }

        if (best.HasValue)
        {
            stamp = best.Value;
            return true;
        }

        stamp = default;
        return false;
    }

    private static void ApplySoulSiphonStrikeStack(ulong playerId)
    {
        // Stacks rise by one per call up to the cap, which is never below 1. Example with a cap of
        // 3: successive calls give 1, 2, 3, 3.
        int stacks = 1;
        if (MeleeEffectRuntime.SoulSiphonStacks.TryGetValue(playerId, out int currentStacks))
        {
            stacks = Mathf.Min(currentStacks + 1, Mathf.Max(1, SoulSiphonMaxStacks));
        }

        MeleeEffectRuntime.SoulSiphonStacks[playerId] = stacks;
        // The SourceId depends only on the player, so each call submits the same identity with the
        // new stack count rather than a separate entry per kill.
        Modifiers?.AddOrReplace(new RogueModifier
        {
            SourceId = $"card:SoulSiphonStrike:{playerId}:melee",
            Kind = RogueModifierKind.MeleeDamage,
            Percent = SoulSiphonMeleeDamagePercent,
            Stacks = stacks
        });
        RogueLogger.Info($"[SoulSiphonStrike] Player {playerId} melee damage stacks={stacks}, total +{stacks * SoulSiphonMeleeDamagePercent:P0}.");
    }

    private static void QueueChronicTherapy(PlayerAgent? player)
    {
        // Each call adds an independent heal state lasting at least 0.1 s. When one player has
        // several states, each of them heals on every tick.
        RegisterPlayer(player);
        ulong playerId = GetPlayerId(player);
        float now = Time.time;
        if (!PlayerBuffRuntime.ChronicTherapyStates.TryGetValue(playerId, out List<ChronicTherapyState> states))
        {
            states = [];
            PlayerBuffRuntime.ChronicTherapyStates[playerId] = states;
        }

        states.Add(new ChronicTherapyState(player!, now, now + Mathf.Max(0.1f, ChronicTherapyDurationSeconds)));
        // Brings the next tick forward to no later than one second from now, or to now when no
        // tick was scheduled (a value of 0 or less). Example: a pending tick at now + 5 becomes
        // now + 1, so a new heal starts within a second.
        PlayerBuffRuntime._nextChronicTherapyTickAt = Mathf.Min(PlayerBuffRuntime._nextChronicTherapyTickAt <= 0.0f ? now : PlayerBuffRuntime._nextChronicTherapyTickAt, now + 1.0f);
        RogueLogger.Info($"[ChronicTherapy] Queued delayed self-heal for player {playerId}: {ChronicTherapyHealPerSecondPercent:P0}/s for {ChronicTherapyDurationSeconds:0.#}s. ActiveStacks={states.Count}.");
    }

    // Constant tick to execute the heal per second
    internal static void TickChronicTherapy(float now)
    {
        // Runs at most once per second. _nextChronicTherapyTickAt gates the method and is moved
        // one second ahead before any work is done.
        if (PlayerBuffRuntime.ChronicTherapyStates.Count == 0 || now < PlayerBuffRuntime._nextChronicTherapyTickAt)
        {
            return;
        }

        PlayerBuffRuntime._nextChronicTherapyTickAt = now + 1f;
        PlayerBuffRuntime.ChronicTherapyExpiredPlayers.Clear();

        // For all players
        foreach (KeyValuePair<ulong, List<ChronicTherapyState>> entry in PlayerBuffRuntime.ChronicTherapyStates)
        {
            ulong playerId = entry.Key;
            List<ChronicTherapyState> states = entry.Value;

            // For all therapy going on, on this player
            for (int i = states.Count - 1; i >= 0; i--)
            {
                // States are walked backward so RemoveAt does not skip the next element. States
                // with a dead or missing player, or past their expiry, are removed without
                // healing.
                ChronicTherapyState state = states[i];
                PlayerAgent player = state.Player;
                if (player == null || !player.Alive || player.Damage == null || now > state.ExpiresAt)
                {
                    states.RemoveAt(i);
                    continue;
                }

                try
                {
                    // Measure the per second ratio
                    float currentHealth = player.Damage.Health;
                    float maxHealth = Mathf.Max(1f, player.Damage.HealthMax);
                    // The heal is a fraction of max health, capped at max. Example: max 100,
                    // percent 0.02 and health 50 give 52, and (52 − 50) / 100 × 100 = 2 percent
                    // goes to DispatchHealthChanged. At full health nothing is sent.
                    float healAmount = maxHealth * Mathf.Max(0f, ChronicTherapyHealPerSecondPercent);
                    float nextHealth = Mathf.Min(maxHealth, currentHealth + healAmount);

                    if (nextHealth > currentHealth)
                    {
                        player.Damage.SendSetHealth(nextHealth); // Heal the player in full that ratio
                        DispatchHealthChanged(player, (nextHealth - currentHealth) / maxHealth * 100f, "ChronicTherapyTick");
                    }

                    // After healing, a state whose expiry falls within 0.01 s of this tick is
                    // dropped now rather than on the next tick.
                    if (now + 0.01f >= state.ExpiresAt)
                    {
                        states.RemoveAt(i);
                    }
                }
                catch (Exception ex)
                {
                    // A failure drops only this state, and other states and players keep ticking.
                    states.RemoveAt(i);
                    RogueLogger.Error("[ChronicTherapy] Failed to apply heal tick.", ex);
                }
            }

            // Players with no states left are removed after the outer loop, because the dictionary
            // is still being enumerated here.
            if (states.Count == 0)
            {
                PlayerBuffRuntime.ChronicTherapyExpiredPlayers.Add(playerId);
            }
        }

        foreach (ulong playerId in PlayerBuffRuntime.ChronicTherapyExpiredPlayers)
        {
            PlayerBuffRuntime.ChronicTherapyStates.Remove(playerId);
        }
        PlayerBuffRuntime.ChronicTherapyExpiredPlayers.Clear();
    }

    private static void TryTriggerBufferPadding(PlayerAgent? player, Agent? sourceAgent)
    {
        // Only the local owner of the card effect acts, and each player can trigger at most once
        // per cooldown.
        if (!BufferPaddingActive || player == null || !IsLocalCardEffectOwner("BufferPadding", player))
        {
            return;
        }

        RegisterPlayer(player);
        ulong playerId = GetPlayerId(player);
        float now = Time.time;

        if (BufferPaddingReadyAt.TryGetValue(playerId, out float readyAt) && now < readyAt)
        {
            return;
        }

        // The cooldown starts before any stagger is tried, so a trigger that staggers nothing
        // still uses it.
        BufferPaddingReadyAt[playerId] = now + Mathf.Max(0.01f, BufferPaddingCooldownSeconds);
        float radius = Mathf.Max(0.1f, BufferPaddingRadius);
        int stunned = 0;
        ulong sourceEnemyKey = 0;
        EnemyAgent? attacker = GetEnemyAttackSource(sourceAgent);
        // An eligible attacker within the radius (passed squared) is staggered at once. Its key,
        // or 0 when there is none, is passed to the queued area search.
        if (attacker != null && IsBufferPaddingEnemyEligible(attacker, player, player.Position, radius * radius))
        {
            sourceEnemyKey = GetEnemyInstanceId(attacker, null);
            if (TryForceStaggerEnemy(attacker, player, BufferPaddingStaggerDamage, "BufferPadding"))
            {
                stunned++;
            }
        }

        bool searchQueued = EnqueueBufferPaddingSearch(player, playerId, radius, sourceEnemyKey);
        RogueLogger.Info($"[BufferPadding] Player {playerId} triggered melee counter-stagger. Immediate={stunned}, queuedSearch={searchQueued}, radius={radius:0.#}m.");
    }

    public static IReadOnlyList<EnemyAgent> GetLivingEnemiesInRadius(PlayerAgent source, float radius)
    {
        // Breadth-first walk over course nodes from the player's node. A fresh global search id
        // marks visited nodes, and only portals near the origin are crossed. The returned list is
        // one shared instance cleared by every range query here, so callers must read it before
        // the next query.
        RangeEnemySearchResults.Clear();
        if (source == null || source.CourseNode == null)
        {
            return RangeEnemySearchResults;
        }

        // The radius is floored at 0.1 m and then squared, so distance checks compare squared
        // lengths; for example, radius 5 gives 25.
        float radiusSqr = Mathf.Max(0.1f, radius);
        radiusSqr *= radiusSqr;
        Vector3 origin = source.Position;
        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;
        RangeEnemyNodeQueue.Clear();

        source.CourseNode.m_searchID = searchId;
        RangeEnemyNodeQueue.Enqueue(source.CourseNode);
        while (RangeEnemyNodeQueue.Count > 0)
        {
            AIG_CourseNode node = RangeEnemyNodeQueue.Dequeue();
            foreach (EnemyAgent enemy in node.m_enemiesInNode)
            {
                if (!IsEtherealizationCandidate(enemy))
                {
                    continue;
                }

                // Reinforcements are applied to every living enemy met in a visited node,
                // including enemies outside the radius.
                TryApplyBrattyRegenerationLimbHealth(enemy);
                RewardEscalationRuntime.TryApplyToEnemy(enemy);
                if (IsEnemyPositionInRange(origin, radiusSqr, enemy))
                {
                    RangeEnemySearchResults.Add(enemy);
                }
            }

            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                AIG_CourseNode nextNode = portal.GetOppositeNode(node);
                if (nextNode == null || nextNode.m_searchID == searchId || !IsPortalNearPosition(origin, radiusSqr, portal))
                {
                    continue;
                }

                nextNode.m_searchID = searchId;
                RangeEnemyNodeQueue.Enqueue(nextNode);
            }
        }

        RangeEnemyNodeQueue.Clear();
        return RangeEnemySearchResults;
    }

    public static IReadOnlyList<EnemyAgent> GetLivingEnemiesReachableFromPlayer(PlayerAgent player, float radius)
    {
        // Uses the same traversal but crosses only portals accepted by
        // IsPortalOpenForReachableEnemySearch, and applies no reinforcements. Instance ids
        // deduplicate the results, but an id of 0 is always added.
        RangeEnemySearchResults.Clear();
        RangeEnemySearchIds.Clear();
        RangeEnemySearchSources.Clear();
        RangeEnemyNodeQueue.Clear();
        if (!IsReachableEnemySearchSource(player))
        {
            return RangeEnemySearchResults;
        }

        float radiusSqr = Mathf.Max(0.1f, radius);
        radiusSqr *= radiusSqr;
        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;

        // The player is recorded as the only source, and the id and source sets are cleared again
        // before returning.
        RangeEnemySearchSources.Add(player);
        player.CourseNode.m_searchID = searchId;
        RangeEnemyNodeQueue.Enqueue(player.CourseNode);
        while (RangeEnemyNodeQueue.Count > 0)
        {
            AIG_CourseNode node = RangeEnemyNodeQueue.Dequeue();
            foreach (EnemyAgent enemy in node.m_enemiesInNode)
            {
                if (!IsEtherealizationCandidate(enemy) || !IsEnemyPositionInRange(player.Position, radiusSqr, enemy))
                {
                    continue;
                }

                int instanceId = enemy.GetInstanceID();
                if (instanceId == 0 || RangeEnemySearchIds.Add(instanceId))
                {
                    RangeEnemySearchResults.Add(enemy);
                }
            }

            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                AIG_CourseNode nextNode = portal.GetOppositeNode(node);
                if (nextNode == null || nextNode.m_searchID == searchId || !IsPortalOpenForReachableEnemySearch(portal) || !IsPortalNearPosition(player.Position, radiusSqr, portal))
                {
                    continue;
                }

                nextNode.m_searchID = searchId;
                RangeEnemyNodeQueue.Enqueue(nextNode);
            }
        }

        RangeEnemyNodeQueue.Clear();
        RangeEnemySearchIds.Clear();
        RangeEnemySearchSources.Clear();
        return RangeEnemySearchResults;
    }

    public static IReadOnlyList<EnemyAgent> GetLivingEnemiesReachableFromPlayers(IReadOnlyCollection<PlayerAgent> players, float radius)
    {
        RangeEnemySearchResults.Clear();
        RangeEnemySearchIds.Clear();
        RangeEnemySearchSources.Clear();
        RangeEnemyNodeQueue.Clear();

        float radiusSqr = Mathf.Max(0.1f, radius);
        radiusSqr *= radiusSqr;
        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;

        // Each valid player with a node becomes a source even when its node is already queued, so
        // two players in one node both count for distance checks while the node is enqueued once.
        foreach (PlayerAgent player in players)
        {
            if (!IsReachableEnemySearchSource(player))
            {
                continue;
            }

            AIG_CourseNode node = player.CourseNode;
            if (node == null)
            {
                continue;
            }

            RangeEnemySearchSources.Add(player);
            if (node.m_searchID == searchId)
            {
                continue;
            }

            node.m_searchID = searchId;
            RangeEnemyNodeQueue.Enqueue(node);
        }

        // When no listed player qualifies, the local player is tried as the only source. If there
        // is still none, the empty shared list is returned.
        if (RangeEnemySearchSources.Count == 0)
        {
            PlayerAgent localPlayer = TryGetLocalPlayer();
            AIG_CourseNode localNode = localPlayer?.CourseNode;
            if (IsReachableEnemySearchSource(localPlayer) && localNode != null)
            {
                RangeEnemySearchSources.Add(localPlayer!);
                localNode.m_searchID = searchId;
                RangeEnemyNodeQueue.Enqueue(localNode);
            }
        }

        if (RangeEnemySearchSources.Count == 0)
        {
            RangeEnemySearchIds.Clear();
            return RangeEnemySearchResults;
        }

        while (RangeEnemyNodeQueue.Count > 0)
        {
            AIG_CourseNode node = RangeEnemyNodeQueue.Dequeue();
            foreach (EnemyAgent enemy in node.m_enemiesInNode)
            {
                // An enemy is kept when it is near any collected source, not only the player whose
                // node led here. Portals are filtered the same way.
                if (!IsEtherealizationCandidate(enemy) || !IsEnemyNearAnyReachableSource(enemy, radiusSqr))
                {
                    continue;
                }

                int instanceId = enemy.GetInstanceID();
                if (instanceId == 0 || RangeEnemySearchIds.Add(instanceId))
                {
                    RangeEnemySearchResults.Add(enemy);
                }
            }

            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                AIG_CourseNode nextNode = portal.GetOppositeNode(node);
                if (nextNode == null || nextNode.m_searchID == searchId || !IsPortalOpenForReachableEnemySearch(portal) || !IsPortalNearAnyReachableSource(portal, radiusSqr))
                {
                    continue;
                }

                nextNode.m_searchID = searchId;
                RangeEnemyNodeQueue.Enqueue(nextNode);
            }
        }

        RangeEnemyNodeQueue.Clear();
        RangeEnemySearchIds.Clear();
        RangeEnemySearchSources.Clear();
        return RangeEnemySearchResults;
    }

    private static IReadOnlyList<EnemyAgent> GetLivingEnemiesNearPosition(PlayerAgent source, Vector3 origin, float radius)
    {
        // The source player only supplies the starting node, and distance is measured from origin,
        // which may lie elsewhere. Unlike GetLivingEnemiesInRadius, reinforcements are applied
        // only to enemies within range.
        RangeEnemySearchResults.Clear();
        if (source == null || source.CourseNode == null)
        {
            return RangeEnemySearchResults;
        }

        float radiusSqr = Mathf.Max(0.1f, radius);
        radiusSqr *= radiusSqr;
        AIG_SearchID.IncrementSearchID();
        ushort searchId = AIG_SearchID.SearchID;
        RangeEnemyNodeQueue.Clear();

        source.CourseNode.m_searchID = searchId;
        RangeEnemyNodeQueue.Enqueue(source.CourseNode);
        while (RangeEnemyNodeQueue.Count > 0)
        {
            AIG_CourseNode node = RangeEnemyNodeQueue.Dequeue();
            foreach (EnemyAgent enemy in node.m_enemiesInNode)
            {
                if (!IsEtherealizationCandidate(enemy) || !IsEnemyPositionInRange(origin, radiusSqr, enemy))
                {
                    continue;
                }

                TryApplyBrattyRegenerationLimbHealth(enemy);
                RewardEscalationRuntime.TryApplyToEnemy(enemy);
                RangeEnemySearchResults.Add(enemy);
            }

            foreach (AIG_CoursePortal portal in node.m_portals)
            {
                AIG_CourseNode nextNode = portal.GetOppositeNode(node);
                if (nextNode == null || nextNode.m_searchID == searchId || !IsPortalNearPosition(origin, radiusSqr, portal))
                {
                    continue;
                }

                nextNode.m_searchID = searchId;
                RangeEnemyNodeQueue.Enqueue(nextNode);
            }
        }

        RangeEnemyNodeQueue.Clear();
        return RangeEnemySearchResults;
    }

    public static IReadOnlyList<EnemyAgent> GetRecentlyKnownLivingEnemies()
    {
        // The cache is pruned first, and the cache instance itself is returned.
        PruneEtherealizationEnemyCache();
        return EtherealizationEnemyCache;
    }

    public static bool IsEnemyAlive(EnemyAgent enemy)
    {
        return IsEtherealizationCandidate(enemy);
    }

    public static bool IsActiveEnemy(EnemyAgent enemy)
    {
        return IsActiveBioScannerTarget(enemy);
    }

    public static bool IsTaggedEnemy(EnemyAgent enemy)
    {
        return IsEnemyTagged(enemy);
    }

    /// <summary>
    /// Applies the same two reinforcement steps that the radius searches apply to the enemies they
    /// visit.
    /// </summary>
    public static void EnsureEnemyReinforcementsApplied(EnemyAgent enemy)
    {
        TryApplyBrattyRegenerationLimbHealth(enemy);
        RewardEscalationRuntime.TryApplyToEnemy(enemy);
    }

    public static ulong GetEnemyKey(EnemyAgent enemy)
    {
        // The null-conditional passes null damage when enemy is null, leaving that case to
        // GetEnemyInstanceId.
        return GetEnemyInstanceId(enemy, enemy?.Damage);
    }

    public static void GetInfraredThermalSnapshots(List<InfraredThermalSnapshot> output, float now)
    {
        // The output list belongs to the caller and is cleared first, so it comes back empty
        // whenever the effect is off or nothing qualifies.
        output.Clear();
        if (!InfraredCoreActive || ScanEffectRuntime.InfraredHighlightsByEnemy.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<ulong, InfraredHighlightState> entry in ScanEffectRuntime.InfraredHighlightsByEnemy)
        {
            InfraredHighlightState state = entry.Value;
            // Entries that are expired, dead or no longer infrared-tagged are skipped but stay in
            // the dictionary.
            if (state.Enemy == null || now > state.ExpiresAt || !IsEtherealizationCandidate(state.Enemy))
            {
                continue;
            }

            if (!IsInfraredTaggedEnemy(state.Enemy))
            {
                continue;
            }

            output.Add(new InfraredThermalSnapshot(entry.Key, state.Enemy, state.LastKnownPosition, state.LastKnownSize, state.ExpiresAt, true));
        }
    }
}
