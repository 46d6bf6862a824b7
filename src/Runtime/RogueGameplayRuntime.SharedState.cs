/*
 * Holds the shared static state of the partial RogueGameplayRuntime class, along with helpers that
 * turn damage sources into known players and classify enemy attackers. It also scales the
 * PlayerData health-regen ceiling from cached base values and drains living players' health during
 * combat. TryCachePlayerDataBlock captures the base PlayerData values on its first successful
 * fetch, and every later multiplier write is computed from those bases. Players are indexed three
 * ways: by player id, by game object id and by Unity instance id. TryGetPlayer walks these lookups
 * in order and then falls back to the only known player. The file ends with tuning properties, a
 * services array and small immutable records used to carry per-hit, per-search and mobile-fire
 * state.
 */
using GameData;
using Gear;
using GTFO.API;
using Player;
using System;
using System.Collections;
using System.Collections.Generic;
using Agents;
using AIGraph;
using Enemies;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime.Services;
using SNetwork;
using UnityEngine;
using UnityEngine.Playables;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        /// <summary>
        /// Always writes cached base times multiplier, so repeated calls never compound. With a
        /// base of 0.5, a multiplier of 1.5 writes 0.75, a second 1.5 returns early, and a later 1
        /// writes 0.5 back.
        /// </summary>
        private static void ApplyPlayerDataHealthRegenRelMaxMultiplier(float multiplier)
        {
            // With writes disabled, the block is left alone and the tracker goes back to 1, so a
            // later enabled call with any multiplier other than 1 goes on to write.
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                _appliedHealthRegenRelMaxMultiplier = 1f;
                return;
            }

            try
            {
                // A failed fetch leaves the tracker unchanged, so the next call tries again.
                if (!TryCachePlayerDataBlock() || _playerDataBlock == null)
                {
                    return;
                }

                // Zero or negative input becomes 0.01, so the ceiling drops to 1% of base rather
                // than to zero or below. For example, -2 becomes 0.01.
                multiplier = Mathf.Max(0.01f, multiplier);
                // Skips the write and the log when the new multiplier matches the last applied one
                // within the shared epsilon constant.
                if (Mathf.Abs(_appliedHealthRegenRelMaxMultiplier - multiplier) < EtherealizationAimEpsilon)
                {
                    return;
                }

                // The tracker records the multiplier, not the resulting value, so the comparison
                // above stays in multiplier units.
                _appliedHealthRegenRelMaxMultiplier = multiplier;
                _playerDataBlock.healthRegenRelMax = _baseHealthRegenRelMax * multiplier;
                // Rate-limited under a fixed key with an interval argument of 2, so rapid changes
                // do not flood the log.
                RogueLogger.InfoRateLimited(
                    "PlayerDataHealthRegenRelMax",
                    $"[NeuralOverclock] PlayerData healthRegenRelMax {_baseHealthRegenRelMax:0.###} -> {_playerDataBlock.healthRegenRelMax:0.###}.",
                    2f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[NeuralOverclock] Failed to apply PlayerData healthRegenRelMax multiplier.", ex);
            }
        }

        /// <summary>
        /// Caches lazily. Once the block is held, this returns true without re-reading, so the base
        /// values are the ones present at the first successful fetch.
        /// </summary>
        private static bool TryCachePlayerDataBlock()
        {
            if (_playerDataBlock != null)
            {
                return true;
            }

            try
            {
                // Reads the PlayerData block with id 1U; a null result leaves nothing cached and
                // reports failure.
                _playerDataBlock = GameDataBlockBase<PlayerDataBlock>.GetBlock(1U);
                if (_playerDataBlock == null)
                {
                    return false;
                }

                // These bases must be captured before any multiplier writes the block, so that
                // every scaled value comes from the originals.
                _baseWalkMoveSpeed = _playerDataBlock.walkMoveSpeed;
                _baseRunMoveSpeed = _playerDataBlock.runMoveSpeed;
                _baseCrouchMoveSpeed = _playerDataBlock.crouchMoveSpeed;
                _baseAirMoveSpeed = _playerDataBlock.airMoveSpeed;
                _baseHealthRegenRelMax = _playerDataBlock.healthRegenRelMax;
                RogueLogger.Info($"Cached PlayerData movement speeds. Walk={_baseWalkMoveSpeed:0.00} Run={_baseRunMoveSpeed:0.00} Crouch={_baseCrouchMoveSpeed:0.00} Air={_baseAirMoveSpeed:0.00} HealthRegenRelMax={_baseHealthRegenRelMax:0.###}");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[StressResponse] Failed to cache PlayerData movement speeds.", ex);
                return false;
            }
        }

        /// <summary>
        /// For each living player with a damage component, lowers health by 1% of max health but
        /// never below 1. With HealthMax 25 and Health 10, the drain is 0.25, health becomes 9.75
        /// and the delta is -1. With Health 1.1, health becomes 1 and the delta is -0.4.
        /// </summary>
        private static void ApplyBloodDebtDrain()
        {
            var count = 0;
            foreach (var player in KnownPlayers.Values)
            {
                // Null, dead or damage-less entries are skipped without being counted.
                if (player == null || !player.Alive || player.Damage == null)
                {
                    continue;
                }

                try
                {
                    var health = player.Damage.Health;
                    // Max health is floored at 1, so the drain is never zero and the percent
                    // division below never divides by zero.
                    var healthMax = Mathf.Max(1F, player.Damage.HealthMax);
                    // Players at or below 1 HP are left alone, since the clamp could not lower
                    // them further.
                    if (health <= 1F)
                    {
                        continue;
                    }

                    var damage = healthMax * 0.01F;
                    var desiredHealth = Mathf.Max(1F, health - damage);
                    // Guards against a write that would not lower health.
                    if (desiredHealth >= health)
                    {
                        continue;
                    }

                    player.Damage.SendSetHealth(desiredHealth);
                    // Reports the change as a negative percentage of max health, matching the 1%
                    // drain unless the 1 HP clamp cut it short.
                    var healthDelta = (desiredHealth - health) / healthMax * 100F;
                    DispatchHealthChanged(player, healthDelta, "BloodDebtDrain");
                    count++;
                }
                catch (Exception ex)
                {
                    // A failure on one player is logged and the loop goes on with the rest, so one
                    // bad agent does not stop the drain.
                    RogueLogger.Error("[BloodDebt] Failed to apply health drain.", ex);
                }
            }

            // Logged on every call, including when no player was drained.
            RogueLogger.Info($"[BloodDebt] Drained 1% max health from {count} living players during combat, clamped above 1 HP.");
        }

        /// <summary>
        /// Resolves an agent to a player in this order: a direct PlayerAgent cast, the
        /// game-object-id map (positive ids only), the Unity-instance-id map (non-zero ids only),
        /// and then the single-player fallback. With exactly one known player, any non-null agent
        /// that fails the earlier steps resolves to that player.
        /// </summary>
        private static PlayerAgent TryGetPlayer(Agent agent)
        {
            if (agent == null)
            {
                return null;
            }

            if (agent is PlayerAgent typedPlayer)
            {
                return typedPlayer;
            }

            if (agent.GameObjectID > 0 && KnownPlayersByAgentId.TryGetValue(agent.GameObjectID, out var player))
            {
                return player;
            }

            var instanceId = agent.GetInstanceID();
            if (instanceId != 0 && KnownPlayersByUnityId.TryGetValue(instanceId, out player))
            {
                return player;
            }

            return TryGetSingleKnownPlayerFallback("damage source");
        }

        /// <summary>
        /// Returns a player only when exactly one is known; the foreach hands back that sole entry.
        /// </summary>
        private static PlayerAgent TryGetSingleKnownPlayerFallback(string reason)
        {
            if (KnownPlayers.Count != 1)
            {
                return null;
            }

            foreach (var player in KnownPlayers.Values)
            {
                // The counter is never reset here, so this log is written at most four times over
                // the class's lifetime.
                if (_singlePlayerFallbackLogCount < 4)
                {
                    _singlePlayerFallbackLogCount++;
                    RogueLogger.Info($"[BloodDebt] Using single known player fallback for {reason}. PlayerId={GetPlayerId(player)} AgentId={player.GameObjectID}");
                }

                return player;
            }

            return null;
        }

        /// <summary>
        /// Log lines are capped by a shared counter compared against
        /// InfraredVisibleRefreshMaxPerTick, so unresolved sources stop being logged once the cap
        /// is reached.
        /// </summary>
        private static void LogUnresolvedDamageSource(Agent sourceAgent)
        {
            if (_unresolvedDamageSourceLogCount >= InfraredVisibleRefreshMaxPerTick)
            {
                return;
            }

            _unresolvedDamageSourceLogCount++;
            // FullName can be null for some types, so the plain Name is used as a fallback.
            var sourceType = sourceAgent == null
                ? "null"
                : sourceAgent.GetType().FullName ?? sourceAgent.GetType().Name;
            var agentId = sourceAgent?.GameObjectID ?? 0;
            var instanceId = sourceAgent?.GetInstanceID() ?? 0;
            // Lists the known game object ids, so a log reader can see why the agent-id lookup
            // missed.
            var knownIds = string.Join(",", KnownPlayersByAgentId.Keys);
            RogueLogger.Info($"[BloodDebt] Enemy damage source was not resolved as a player. SourceType={sourceType} SourceAgentId={agentId} SourceUnityId={instanceId} KnownPlayerAgentIds=[{knownIds}] KnownPlayers={KnownPlayers.Count}");
        }

        /// <summary>
        /// Compares by player id rather than by reference, so two PlayerAgent objects that share an
        /// id count as the same player.
        /// </summary>
        private static bool IsSamePlayer(PlayerAgent left, PlayerAgent right)
        {
            return GetPlayerId(left) == GetPlayerId(right);
        }

        /// <summary>
        /// Prefers Owner and falls back to the base agent. It returns null when that agent is not
        /// an EnemyAgent. damageBase must be non-null because it is dereferenced directly.
        /// </summary>
        private static EnemyAgent GetEnemyFromDamageBase(Dam_EnemyDamageBase damageBase)
        {
            if (damageBase.Owner != null)
            {
                return damageBase.Owner;
            }

            return damageBase.GetBaseAgent() as EnemyAgent;
        }

        /// <summary>
        /// Null and PlayerAgent sources are rejected and EnemyAgent sources are accepted. Any other
        /// agent counts when its Type's string form contains "Enemy", ignoring case.
        /// </summary>
        private static bool IsEnemyAttackSourceForPlayer(Agent sourceAgent)
        {
            if (sourceAgent == null)
            {
                return false;
            }

            if (sourceAgent is PlayerAgent)
            {
                return false;
            }

            if (sourceAgent is EnemyAgent)
            {
                return true;
            }

            return sourceAgent.Type.ToString().IndexOf("Enemy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A source accepted only by the type-string test is not an EnemyAgent, so this returns
        /// null for it.
        /// </summary>
        private static EnemyAgent GetEnemyAttackSource(Agent sourceAgent)
        {
            if (!IsEnemyAttackSourceForPlayer(sourceAgent))
            {
                return null;
            }

            return sourceAgent as EnemyAgent;
        }

        /// <summary>
        /// Requires an active EnemyAgent in the player's own course node. An enemy in another node
        /// never qualifies, however close it stands.
        /// </summary>
        private static bool IsEnemyCloseEnoughForBufferPadding(Agent sourceAgent, PlayerAgent player)
        {
            if (!IsEnemyAttackSourceForPlayer(sourceAgent) || player == null || player.CourseNode == null || !(sourceAgent is EnemyAgent enemy) || enemy.CourseNode == null)
            {
                return false;
            }

            if (enemy.CourseNode != player.CourseNode || !IsActiveEnemy(enemy))
            {
                return false;
            }

            // With the default radius of 20, the limit is 22. A radius of -5 gives 2, the floor.
            var maxDistance = Mathf.Max(2F, BufferPaddingRadius + 2F);
            return Vector3.Distance(player.Position, enemy.Position) <= maxDistance;
        }

        /// <summary>
        /// Builds a short label for log messages; null agents print as "null".
        /// </summary>
        private static string DescribeAgent(Agent agent)
        {
            return agent == null
                ? "null"
                : agent.GetType().Name + "(type=" + agent.Type + ", id=" + agent.GameObjectID + ")";
        }

        /// <summary>
        /// Matches case-insensitively and returns true on the first hit. Null or empty text, or an
        /// empty token list, gives false.
        /// </summary>
        private static bool ContainsAny(string? text, params string[] tokens)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (var token in tokens)
            {
                // Empty tokens are skipped because IndexOf with an empty string returns 0 and
                // would match any text.
                if (!string.IsNullOrEmpty(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks a key from the enemy itself, then from the damage base's agent, then from the
        /// damage base component. It returns 0 when both arguments are null. A key taken from the
        /// component differs from one taken from its agent.
        /// </summary>
        private static ulong GetEnemyInstanceId(EnemyAgent enemy, Dam_EnemyDamageBase damageBase = null)
        {
            if (enemy != null)
            {
                return ToStableUnityKey(enemy.GetInstanceID());
            }

            if (damageBase != null)
            {
                var baseAgent = damageBase.GetBaseAgent();
                if (baseAgent != null)
                {
                    return ToStableUnityKey(baseAgent.GetInstanceID());
                }

                return ToStableUnityKey(damageBase.GetInstanceID());
            }

            return 0UL;
        }

        /// <summary>
        /// Reinterprets the int's bits as uint before widening, so negative ids keep 32 bits: -1
        /// becomes 4294967295, not a sign-extended 64-bit value. An id of 0 stays 0, the same value
        /// used for "no id".
        /// </summary>
        private static ulong ToStableUnityKey(int instanceId)
        {
            return instanceId == 0 ? 0UL : unchecked((uint)instanceId);
        }

        /// <summary>
        /// Raises the _mirroringResource flag on ResourceEffectRuntime while the action runs. The
        /// finally block lowers it even after a failure, and any exception is logged here rather
        /// than passed to the caller.
        /// </summary>
        private static void MirrorResource(Action action)
        {
            try
            {
                ResourceEffectRuntime._mirroringResource = true;
                action();
            }
            catch (Exception ex)
            {
                RogueLogger.Error("Failed to mirror resource effect.", ex);
            }
            finally
            {
                ResourceEffectRuntime._mirroringResource = false;
            }
        }

        /// <summary>
        /// Player id to agent; DescribeAgent-style lookups aside, TryGetPlayer reads the two
        /// int-keyed maps below, and the single-player fallback depends on this map's count.
        /// </summary>
        private static readonly Dictionary<ulong, PlayerAgent> KnownPlayers = new Dictionary<ulong, PlayerAgent>();
        /// <summary>
        /// Keys compare case-insensitively, so effect names differing only in case share one owner
        /// set.
        /// </summary>
        private static readonly Dictionary<string, HashSet<ulong>> LocalCardEffectOwners = new Dictionary<string, HashSet<ulong>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, PlayerAgent> KnownPlayersByAgentId = new Dictionary<int, PlayerAgent>();
        private static readonly Dictionary<int, PlayerAgent> KnownPlayersByUnityId = new Dictionary<int, PlayerAgent>();
        private static readonly HashSet<ulong> LoggedKnownPlayers = new HashSet<ulong>();
        /// <summary>
        /// Each stamp records the player, the time, and whether the hit was melee, weakspot or on a
        /// sleeping target.
        /// </summary>
        private static readonly Dictionary<ulong, List<PlayerDamageStamp>> RecentEnemyDamage = new Dictionary<ulong, List<PlayerDamageStamp>>();
        private static readonly Dictionary<ulong, LastFullChargeHit> LastFullChargeHits = new Dictionary<ulong, LastFullChargeHit>();
        private static readonly Dictionary<ulong, float> CoordinatedStrikeCooldowns = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> AppliedMoveSpeedBonuses = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, BulletWeapon> LastBulletWeaponsByPlayer = new Dictionary<ulong, BulletWeapon>();
        private static readonly Dictionary<ulong, Dictionary<ulong, float>> RecentAttackersByEnemy = new Dictionary<ulong, Dictionary<ulong, float>>();
        private static readonly Dictionary<ulong, float> CrossfireReadyAt = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> CrossfireBonusDamageByPlayer = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> BufferPaddingReadyAt = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> BoneChillMarkReadyAt = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> EtherealizationBlockedHealthByPlayer = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> RecentIncomingDamageModificationUntil = new Dictionary<ulong, float>();
        private static readonly Dictionary<int, PlayerAgent> ReviveTargetsByInteraction = new Dictionary<int, PlayerAgent>();
        private static readonly Dictionary<nint, WeaponPierceOverrideState> PenetrationProtocolPierceOverrides = new Dictionary<nint, WeaponPierceOverrideState>();
        private static readonly Dictionary<uint, PenetrationProtocolDamageSearchState> PenetrationProtocolHitsByDamageSearch = new Dictionary<uint, PenetrationProtocolDamageSearchState>();
        private static readonly Dictionary<int, float> StrongGlueBaseFadeDurations = new Dictionary<int, float>();
        private static readonly Dictionary<ulong, float> StrongGlueFoamTimeUntilByEnemy = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> StrongGlueBaseGlueFadeOutByEnemy = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, Dam_EnemyDamageBase> StrongGlueDamageBasesByEnemy = new Dictionary<ulong, Dam_EnemyDamageBase>();
        private static readonly Dictionary<int, StrongGlueBalanceOverride> StrongGlueBalanceOverrides = new Dictionary<int, StrongGlueBalanceOverride>();
        private static readonly Dictionary<int, EtherealizationColliderSet> EtherealizationColliderCache = new Dictionary<int, EtherealizationColliderSet>();
        /// <summary>
        /// These static collections are single shared instances that live for the whole class
        /// lifetime, so a user must clear them first or it will see entries left from an earlier
        /// call.
        /// </summary>
        private static readonly List<EnemyAgent> EtherealizationEnemyCache = new List<EnemyAgent>();
        private static readonly HashSet<int> EtherealizationEnemyCacheIds = new HashSet<int>();
        private static readonly Queue<AIG_CourseNode> EtherealizationNodeQueue = new Queue<AIG_CourseNode>();
        private static readonly Queue<AIG_CourseNode> RangeEnemyNodeQueue = new Queue<AIG_CourseNode>();
        private static readonly List<EnemyAgent> RangeEnemySearchResults = new List<EnemyAgent>();
        private static readonly HashSet<int> RangeEnemySearchIds = new HashSet<int>();
        private static readonly List<PlayerAgent> RangeEnemySearchSources = new List<PlayerAgent>();
        private static readonly List<EnemyAgent> ToolExplosionDamageTargets = new List<EnemyAgent>();
        private static readonly HashSet<int> PendingDirectMeleeDamage = new HashSet<int>();
        private static readonly Queue<BufferPaddingSearchRequest> BufferPaddingSearchQueue = new Queue<BufferPaddingSearchRequest>();
        private static readonly Queue<AIG_CourseNode> BufferPaddingNodeQueue = new Queue<AIG_CourseNode>();
        /// <summary>
        /// Pairs with the node queue above to hold integer node ids.
        /// </summary>
        private static readonly HashSet<int> BufferPaddingVisitedNodeIds = new HashSet<int>();
        private static readonly Queue<BufferPaddingStaggerRequest> BufferPaddingStaggerQueue = new Queue<BufferPaddingStaggerRequest>();
        private static readonly HashSet<ulong> BufferPaddingQueuedEnemyIds = new HashSet<ulong>();
        private static readonly List<Collider> EtherealizationColliderScratch = new List<Collider>();
        private static readonly List<Collider> EtherealizationWeakspotColliderScratch = new List<Collider>();
        private static readonly List<Collider> EtherealizationNonArmorColliderScratch = new List<Collider>();
        private static readonly List<ulong> CrossfireExpiredAttackers = new List<ulong>();
        private static readonly List<ulong> StrongGlueExpiredEnemyKeys = new List<ulong>();
        private static readonly List<int> StrongGlueExpiredBalanceKeys = new List<int>();
        private static readonly Dictionary<ulong, bool> PlayerFlashlightEnabled = new Dictionary<ulong, bool>();
        private static readonly RogueProcessedEventRegistry ProcessedEvents = new RogueProcessedEventRegistry();
        private static readonly RogueTriggerGuard TriggerGuard = new RogueTriggerGuard();
        private static readonly Queue<AIG_CourseNode> PenetrationProtocolNodeQueue = new Queue<AIG_CourseNode>();
        private static readonly Queue<uint> PenetrationProtocolDamageSearchOrder = new Queue<uint>();
        /// <summary>
        /// Nine service instances, created once at class initialization; iterating the array visits
        /// them in this order.
        /// </summary>
        private static readonly IRogueRuntimeService[] Services =
        {
            new PlayerBuffRuntime(), new WeaponEffectRuntime(), new MeleeEffectRuntime(), new ResourceEffectRuntime(), new ScanEffectRuntime(), new SentryEffectRuntime(), new EnemyStateRuntime(), new RuntimeCleanupService(), new NetworkAuthorityRuntime()
        };
        /// <summary>
        /// The applied multipliers start at 1, meaning no change has been written yet.
        /// </summary>
        private static float _appliedPlayerDataMoveMultiplier = 1F;
        private static float _appliedSilentProtocolCrouchMoveMultiplier = 1F;
        private static float _appliedHealthRegenRelMaxMultiplier = 1F;
        /// <summary>
        /// Starts far in the past, so any elapsed-time check against it passes on first use.
        /// </summary>
        private static float _etherealizationLastReticleFireAt = -999F;
        private static int _penetrationProtocolWorldMask = int.MinValue;
        private static int _penetrationProtocolEnemyMask = int.MinValue;
        private static uint _penetrationProtocolDamageSearchId = 32768U;
        /// <summary>
        /// A fixed buffer with room for 256 hits, allocated once and reused.
        /// </summary>
        private static readonly RaycastHit[] PenetrationProtocolRayHits = new RaycastHit[256];
        private static readonly List<EnemyAgent> PenetrationProtocolEnemyScratch = new List<EnemyAgent>();
        private static readonly HashSet<nint> PenetrationProtocolRayHitEnemies = new HashSet<nint>();
        /// <summary>
        /// Sorts hits by ascending distance, nearest first.
        /// </summary>
        private static readonly RaycastHitDistanceComparer PenetrationProtocolRayHitComparer = new RaycastHitDistanceComparer();
        /// <summary>
        /// Gates the PlayerData writes; ApplyPlayerDataHealthRegenRelMaxMultiplier checks it first.
        /// </summary>
        private static readonly bool PlayerMovementRuntimeWritesEnabled = true;

        public static float RapidHardeningFoamDurationMultiplier { get; set; } = 2F;
        public static float DoorSealExpertDurabilityPercent { get; set; } = 0.5F;
        public static float FoamChargeVolumePerDamage { get; set; } = 0.5F;
        public static float CrossfireWindowSeconds { get; set; } = 3F;
        public static float CrossfireCooldownSeconds { get; set; } = 3F;
        public static float CrossfireMaxHealthDamagePercent { get; set; } = 0.1F;
        /// <summary>
        /// Also sets the closeness limit in IsEnemyCloseEnoughForBufferPadding, as radius plus 2
        /// with a floor of 2.
        /// </summary>
        public static float BufferPaddingRadius { get; set; } = 20F;
        public static float BufferPaddingCooldownSeconds { get; set; } = 3F;
        public static float BufferPaddingStaggerDamage { get; set; } = 9999F;
        public static float BoneChillMarkCooldownSeconds { get; set; } = 3F;
        public static int PenetrationProtocolPierceLimit { get; set; } = 20;
        public static float EtherealizationAutoAimAngle { get; set; } = 30F;
        public static float EtherealizationAutoAimRange { get; set; } = 40F;
        /// <summary>
        /// Readable from outside, but only this class can change it.
        /// </summary>
        public static float WeaponRangeMultiplier { get; private set; } = 1F;
        public static float SilentProtocolCrouchMovePercent { get; set; } = 0.5F;
        public static float SilentProtocolMeleeDamagePercent { get; set; } = 0.25F;

        /// <summary>
        /// Keeps an archetype together with its original pierce settings, so whatever later changes
        /// them has the values needed to put them back.
        /// </summary>
        private readonly struct WeaponPierceOverrideState
        {
            public WeaponPierceOverrideState(ArchetypeDataBlock archetype, bool originalPiercingBullets, int originalPiercingDamageCountLimit)
            {
                Archetype = archetype;
                OriginalPiercingBullets = originalPiercingBullets;
                OriginalPiercingDamageCountLimit = originalPiercingDamageCountLimit;
            }

            public ArchetypeDataBlock Archetype { get; }

            public bool OriginalPiercingBullets { get; }

            public int OriginalPiercingDamageCountLimit { get; }
        }

        /// <summary>
        /// Counts distinct enemy keys within one damage search. Registering A gives true and 1, A
        /// again gives false and 1, and B gives true and 2.
        /// </summary>
        private sealed class PenetrationProtocolDamageSearchState
        {
            public bool TryRegisterUniqueEnemy(nint enemyKey, out int uniqueHitCount)
            {
                if (!_uniqueEnemies.Add(enemyKey))
                {
                    // A duplicate still reports the current count, so callers read the total
                    // either way.
                    uniqueHitCount = _uniqueEnemies.Count;
                    return false;
                }

                uniqueHitCount = _uniqueEnemies.Count;
                return true;
            }

            private readonly HashSet<nint> _uniqueEnemies = new HashSet<nint>();
        }

        /// <summary>
        /// Three collider arrays for one enemy: all of them, weakspots only, and non-armor only.
        /// </summary>
        private readonly struct EtherealizationColliderSet
        {
            public EtherealizationColliderSet(Collider[] all, Collider[] weakspots, Collider[] nonArmor)
            {
                All = all;
                Weakspots = weakspots;
                NonArmor = nonArmor;
            }

            public Collider[] All { get; }

            public Collider[] Weakspots { get; }

            public Collider[] NonArmor { get; }
        }

        /// <summary>
        /// An immutable snapshot of one locked target: the target, its position, the collider part,
        /// timing, weakspot flag, angle and distance.
        /// </summary>
        private readonly struct EtherealizationLockState
        {
            public EtherealizationLockState(EnemyAgent target, Vector3 targetPosition, float acquiredAt, float visibleUntil, bool isWeakspot, float angle, float distance, Collider targetPart)
            {
                TargetPart = targetPart;
                Target = target;
                TargetPosition = targetPosition;
                AcquiredAt = acquiredAt;
                VisibleUntil = visibleUntil;
                IsWeakspot = isWeakspot;
                Angle = angle;
                Distance = distance;
            }

            public Collider TargetPart { get; }

            public EnemyAgent Target { get; }

            public Vector3 TargetPosition { get; }

            public float AcquiredAt { get; }

            public float VisibleUntil { get; }

            public bool IsWeakspot { get; }

            public float Angle { get; }

            public float Distance { get; }
        }

        /// <summary>
        /// Unknown comes first, so it is the value of default(EtherealizationLimbKind).
        /// </summary>
        private enum EtherealizationLimbKind
        {
            Unknown,
            Disabled,
            Normal,
            Weakspot,
            Armor
        }

        /// <summary>
        /// Equal distances compare as 0, and Array.Sort is not stable, so hits at the same distance
        /// may come out in either order.
        /// </summary>
        private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit left, RaycastHit right)
            {
                return left.distance.CompareTo(right.distance);
            }
        }

        /// <summary>
        /// One hit by a player. wasSleepingTarget is optional and defaults to false.
        /// </summary>
        private readonly struct PlayerDamageStamp
        {
            public PlayerDamageStamp(ulong playerId, PlayerAgent player, float timestamp, bool isMelee, bool isWeakspot, bool wasSleepingTarget = false)
            {
                PlayerId = playerId;
                Player = player;
                Timestamp = timestamp;
                IsMelee = isMelee;
                IsWeakspot = isWeakspot;
                WasSleepingTarget = wasSleepingTarget;
            }

            public ulong PlayerId { get; }
            public PlayerAgent Player { get; }
            public float Timestamp { get; }
            public bool IsMelee { get; }
            public bool IsWeakspot { get; }
            public bool WasSleepingTarget { get; }
        }

        /// <summary>
        /// One queued search, holding its start node, origin, squared radius field, stagger amount
        /// and an enemy id to leave out.
        /// </summary>
        private readonly struct BufferPaddingSearchRequest
        {
            public BufferPaddingSearchRequest(PlayerAgent player, ulong playerId, AIG_CourseNode startNode, Vector3 origin, float radiusSq, float staggerDamage, ulong skipEnemyId)
            {
                Player = player;
                PlayerId = playerId;
                StartNode = startNode;
                Origin = origin;
                RadiusSq = radiusSq;
                StaggerDamage = staggerDamage;
                SkipEnemyId = skipEnemyId;
            }

            public PlayerAgent Player { get; }
            public ulong PlayerId { get; }
            public AIG_CourseNode StartNode { get; }
            public Vector3 Origin { get; }
            public float RadiusSq { get; }
            public float StaggerDamage { get; }
            public ulong SkipEnemyId { get; }
        }

        /// <summary>
        /// One queued stagger on an enemy, carrying both the enemy id and the player id so it can
        /// be matched against the queued-enemy set.
        /// </summary>
        private readonly struct BufferPaddingStaggerRequest
        {
            public BufferPaddingStaggerRequest(EnemyAgent enemy, PlayerAgent player, ulong playerId, ulong enemyId, float staggerDamage)
            {
                Enemy = enemy;
                Player = player;
                PlayerId = playerId;
                EnemyId = enemyId;
                StaggerDamage = staggerDamage;
            }

            public EnemyAgent Enemy { get; }
            public PlayerAgent Player { get; }
            public ulong PlayerId { get; }
            public ulong EnemyId { get; }
            public float StaggerDamage { get; }
        }

        /// <summary>
        /// Records which player landed a full-charge hit and when.
        /// </summary>
        private readonly struct LastFullChargeHit
        {
            public LastFullChargeHit(ulong playerId, float timestamp)
            {
                PlayerId = playerId;
                Timestamp = timestamp;
            }

            public ulong PlayerId { get; }
            public float Timestamp { get; }
        }

        /// <summary>
        /// Stretches one balancing block's glue fade-out time and can reset it. The base is clamped
        /// to at least 1 at construction, so Restore writes that clamped value: an original of 0.5
        /// comes back as 1.
        /// </summary>
        private sealed class StrongGlueBalanceOverride
        {
            public StrongGlueBalanceOverride(EnemyBalancingDataBlock balance, float baseGlueFadeOutTime, float activeUntil)
            {
                Balance = balance;
                BaseGlueFadeOutTime = Mathf.Max(1F, baseGlueFadeOutTime);
                ActiveUntil = activeUntil;
            }

            public EnemyBalancingDataBlock Balance { get; }
            public float BaseGlueFadeOutTime { get; }
            public float ActiveUntil { get; set; }

            /// <summary>
            /// Multipliers below 1 count as 1, so the fade-out never drops below base. With a base
            /// of 4, a multiplier of 2 writes 8, and 0.5 writes 4.
            /// </summary>
            public void Apply(float multiplier)
            {
                if (Balance == null)
                {
                    return;
                }

                Balance.GlueFadeOutTime = BaseGlueFadeOutTime * Mathf.Max(1F, multiplier);
            }

            public void Restore()
            {
                if (Balance == null)
                {
                    return;
                }

                Balance.GlueFadeOutTime = BaseGlueFadeOutTime;
            }
        }
    }

    /// <summary>
    /// Captures a player, its item holder and two running flags, recorded separately for locomotion
    /// and for the holder, to be restored later.
    /// </summary>
    public readonly struct RogueMobileFireActionState
    {
        public RogueMobileFireActionState(PlayerAgent player, FirstPersonItemHolder holder, bool restoreLocomotionRunning, bool restoreHolderRunning)
        {
            Player = player;
            Holder = holder;
            RestoreLocomotionRunning = restoreLocomotionRunning;
            RestoreHolderRunning = restoreHolderRunning;
        }

        public PlayerAgent Player { get; }

        public FirstPersonItemHolder Holder { get; }

        public bool RestoreLocomotionRunning { get; }

        public bool RestoreHolderRunning { get; }
    }

    /// <summary>
    /// Pairs an equippable item with the reloading flag to restore on it.
    /// </summary>
    public readonly struct RogueMobileFireReloadState
    {
        public RogueMobileFireReloadState(ItemEquippable item, bool restoreReloading)
        {
            Item = item;
            RestoreReloading = restoreReloading;
        }

        public ItemEquippable Item { get; }

        public bool RestoreReloading { get; }

    }

    /// <summary>
    /// Run-speed state: whether it is active, the speed scale, and an optional movement-modifier
    /// flag that defaults to false.
    /// </summary>
    public readonly struct RogueMobileFireRunSpeedState
    {
        public RogueMobileFireRunSpeedState(bool active, float speedScale, bool movementModifierActive = false)
        {
            Active = active;
            SpeedScale = speedScale;
            MovementModifierActive = movementModifierActive;
        }

        public bool Active { get; }

        public float SpeedScale { get; }

        public bool MovementModifierActive { get; }
    }
}
