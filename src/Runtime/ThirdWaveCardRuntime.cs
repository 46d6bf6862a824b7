/*
 * Runs a set of card effects that change player and enemy behaviour: enemy movement buffs and
 * slows, a stand-still damage stack, a flashlight that slows enemies and revives downed teammates,
 * and team temporary health granted on kills. Arm methods store clamped settings in static fields
 * and per-player dictionaries, and Tick advances the timed effects from the game clock. Enemy
 * hooks keep a table of enemy records under a key that peers agree on, and the Receive methods
 * apply the same effects from network payloads. When the host has authority it applies an effect
 * itself, and otherwise it sends a request. Reset clears every table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QualeTra.Core;
using QualeTra.Networking;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Contexts;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    /// <summary>
    /// All state is static and lives until Reset or ResetCorruptionEffects runs. None of the
    /// collections are locked, so every call has to come from one thread.
    /// </summary>
    public static class ThirdWaveCardRuntime
    {
        /// <summary>
        /// Per-enemy state, stored under the key from ResolveEnemyKey. HatredUntil is an absolute
        /// time on the same clock as the now passed to Tick. Nothing here lowers SeraphSlowPercent:
        /// it only grows toward the owner's cap until the record is removed at death or by Reset.
        /// </summary>
        private sealed class EnemyRecord
        {
            public ulong Key { get; set; }
            public Enemies.EnemyAgent Enemy { get; set; }
            /// <summary>
            /// Holds the highest HealthMax seen across registrations, so a later lower reading
            /// never shrinks it.
            /// </summary>
            public float MaxHealth { get; set; }
            /// <summary>
            /// Worked out at each registration against the large-enemy threshold in force at that
            /// moment. A later change of threshold takes effect only when the enemy registers
            /// again.
            /// </summary>
            public bool IsLarge { get; set; }
            public float HatredUntil { get; set; }
            public float SeraphSlowPercent { get; set; }
        }

        /// <summary>
        /// The first group of fields holds settings clamped when the effect is armed. The rest is
        /// runtime state updated by TickDeepRooted.
        /// </summary>
        private sealed class DeepRootedState
        {
            public ulong OwnerId { get; set; }
            public float StationarySeconds { get; set; }
            public float SecondsPerStack { get; set; }
            public float DamagePercentPerStack { get; set; }
            public float DamageReductionPerStack { get; set; }
            public int MaxStacks { get; set; }
            /// <summary>
            /// Stored squared so it can be compared directly with sqrMagnitude without a square
            /// root. For example, a tolerance of 0.5 m becomes 0.25.
            /// </summary>
            public float MovementToleranceSq { get; set; }
            public bool Initialized { get; set; }
            /// <summary>
            /// The anchor that movement is measured against. It moves only when the player leaves
            /// the tolerance, so slow drift adds up until it crosses the tolerance.
            /// </summary>
            public Vector3 LastPosition { get; set; }
            public float StationarySince { get; set; }
            /// <summary>
            /// Throttles the stationary check to once every 0.1 s.
            /// </summary>
            public float NextCheckAt { get; set; }
            public int Stacks { get; set; }
        }

        /// <summary>
        /// NextScanAt is runtime state kept inside the config object. Replacing the config, whether
        /// by arming again or by receiving one, resets it to zero, so the next tick scans at once.
        /// </summary>
        private sealed class EyeConfig
        {
            public float SlowPercentPerSecond { get; set; }
            public float MaxSlowPercent { get; set; }
            public float ReviveExposureSeconds { get; set; }
            public float ScanInterval { get; set; }
            public float FallbackRange { get; set; }
            public float FallbackAngle { get; set; }
            public float NextScanAt { get; set; }
        }

        /// <summary>
        /// Tracks how long one downed teammate has stayed lit. Triggered stops the revive request
        /// from being sent again while the same exposure goes on.
        /// </summary>
        private sealed class EyeReviveState
        {
            public ulong TargetId { get; set; }
            public float StartedAt { get; set; }
            public float LastSeenAt { get; set; }
            public bool Triggered { get; set; }
        }

        /// <summary>
        /// Enemy records, keyed by the replicator key once it is known and by the local key until
        /// then.
        /// </summary>
        private static readonly Dictionary<ulong, EnemyRecord> EnemiesByKey = new();
        /// <summary>
        /// Maps each enemy's local key to its replicator key, so keys sent over the network match
        /// on every peer.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> SyncedKeyByLocalKey = new();
        private static readonly Dictionary<ulong, DeepRootedState> DeepRootedByPlayer = new();
        private static readonly Dictionary<ulong, EyeConfig> EyeConfigsByOwner = new();
        private static readonly Dictionary<ulong, EyeReviveState> EyeReviveByOwner = new();
        private static readonly Dictionary<ulong, CooperativeSurgeConfig> CooperativeSurgeByOwner = new();
        /// <summary>
        /// Flashlight range and angle cached per settings id. A fallback shape is cached as well,
        /// so the first config's fallback values stay with that id until Reset.
        /// </summary>
        private static readonly Dictionary<uint, FlashlightShape> FlashlightShapes = new();
        /// <summary>
        /// Shared buffer for the non-allocating sphere cast. Any hits beyond 64 in one scan are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit[] FlashlightHits = new RaycastHit[64];
        /// <summary>
        /// Removes duplicates within one scan, because several colliders of the same enemy can be
        /// hit.
        /// </summary>
        private static readonly HashSet<ulong> FlashlightEnemyKeys = new();

        private static float _hatredRadius = 15f;
        private static float _hatredSpeedPercent = 0.25f;
        private static float _hatredDuration = 5f;
        /// <summary>
        /// Shared by Hatred and Colossal Oppression: arming either one overwrites the threshold for
        /// both.
        /// </summary>
        private static float _largeEnemyHealthThreshold = 100f;

        private static float _oppressionRadius = 30f;
        private static float _oppressionSlowPerEnemy = 0.1f;
        private static bool _hatredActive;
        private static bool _colossalOppressionActive;
        /// <summary>
        /// The move-speed penalty from Colossal Oppression, applied only to the player recorded in
        /// _localOppressionPlayerId.
        /// </summary>
        private static float _localOppressionSlow;
        private static ulong _localOppressionPlayerId;
        /// <summary>
        /// The next time Colossal Oppression recounts nearby enemies. Setting it to zero makes the
        /// next Tick run the recount.
        /// </summary>
        private static float _nextEnemyMaintenanceAt;
        private const float EnemyMaintenanceInterval = 0.25f;
        private const int MaxFlashlightEnemyTargetsPerScan = 12;

        /// <summary>
        /// True while any effect can change enemy state. Eye of the Seraph counts as soon as any
        /// owner has a config.
        /// </summary>
        public static bool HasEnemyStateEffects
            => _hatredActive || _colossalOppressionActive || EyeConfigsByOwner.Count > 0;

        public static bool HasCorruptionEffects => _hatredActive || _colossalOppressionActive;

        /// <summary>
        /// Enables Hatred and clamps its inputs. For example, a radius of 500 is stored as 100 m
        /// and a duration of 0 as 0.1 s. Arming again replaces the settings without clearing timers
        /// already running on enemies.
        /// </summary>
        public static void ArmHatred(float radius, float speedPercent, float duration, float largeEnemyHealthThreshold)
        {
            _hatredActive = true;
            _hatredRadius = Mathf.Clamp(radius, 1f, 100f);
            _hatredSpeedPercent = Mathf.Clamp(speedPercent, 0f, 3f);
            _hatredDuration = Mathf.Clamp(duration, 0.1f, 60f);
            _largeEnemyHealthThreshold = Mathf.Max(1f, largeEnemyHealthThreshold);
            RogueLogger.Info($"[Hatred] Activated. Large enemy deaths grant nearby enemies +{_hatredSpeedPercent:P0} speed for {_hatredDuration:0.#}s within {_hatredRadius:0.#}m.");
        }

        /// <summary>
        /// Enables Colossal Oppression with its slow per enemy capped at 0.9. Resetting the
        /// maintenance timer makes the next Tick recount straight away instead of waiting up to
        /// 0.25 s.
        /// </summary>
        public static void ArmColossalOppression(float radius, float slowPerEnemy, float largeEnemyHealthThreshold)
        {
            _colossalOppressionActive = true;
            _oppressionRadius = Mathf.Clamp(radius, 1f, 100f);
            _oppressionSlowPerEnemy = Mathf.Clamp(slowPerEnemy, 0f, 0.9f);
            _largeEnemyHealthThreshold = Mathf.Max(1f, largeEnemyHealthThreshold);
            _nextEnemyMaintenanceAt = 0f;
            RogueLogger.Info($"[ColossalOppression] Activated. Each large enemy within {_oppressionRadius:0.#}m slows the local player by {_oppressionSlowPerEnemy:P0}.");
        }

        /// <summary>
        /// Replaces any existing state for the owner, so arming again clears accumulated stacks and
        /// the stationary timer. An owner id of 0 is ignored. The log shows the arguments as
        /// passed, before clamping.
        /// </summary>
        public static void ArmDeepRooted(
            ulong ownerId,
            float stationarySeconds,
            float secondsPerStack,
            float damagePercentPerStack,
            float damageReductionPerStack,
            int maxStacks,
            float movementTolerance)
        {
            if (ownerId == 0) return;
            DeepRootedByPlayer[ownerId] = new DeepRootedState
            {
                OwnerId = ownerId,
                StationarySeconds = Mathf.Clamp(stationarySeconds, 0.1f, 30f),
                SecondsPerStack = Mathf.Clamp(secondsPerStack, 0.1f, 10f),
                DamagePercentPerStack = Mathf.Clamp(damagePercentPerStack, 0f, 2f),
                DamageReductionPerStack = Mathf.Clamp(damageReductionPerStack, 0f, 0.5f),
                MaxStacks = Mathf.Clamp(maxStacks, 1, 20),
                MovementToleranceSq = Mathf.Pow(Mathf.Clamp(movementTolerance, 0.01f, 1f), 2f)
            };
            RogueLogger.Info($"[DeepRooted] Armed for player {ownerId}. Stand still {stationarySeconds:0.#}s, max {maxStacks} stacks.");
        }

        /// <summary>
        /// Stores a normalised config and a fresh revive state for the owner. It then sends the
        /// config to peers, but only when a local player exists at that moment. An owner id of 0 is
        /// ignored.
        /// </summary>
        public static void ArmEyeOfTheSeraph(
            ulong ownerId,
            float slowPercentPerSecond,
            float maxSlowPercent,
            float reviveExposureSeconds,
            float scanInterval,
            float fallbackRange,
            float fallbackAngle)
        {
            if (ownerId == 0) return;
            var config = NormalizeEyeConfig(new EyeConfig
            {
                SlowPercentPerSecond = slowPercentPerSecond,
                MaxSlowPercent = maxSlowPercent,
                ReviveExposureSeconds = reviveExposureSeconds,
                ScanInterval = scanInterval,
                FallbackRange = fallbackRange,
                FallbackAngle = fallbackAngle
            });
            EyeConfigsByOwner[ownerId] = config;
            EyeReviveByOwner[ownerId] = new EyeReviveState();

            var owner = RogueGameplayRuntime.TryGetLocalPlayer();
            if (owner != null) SendEyeConfig(owner, config);
            RogueLogger.Info($"[EyeOfTheSeraph] Armed for player {ownerId}. Slow={config.SlowPercentPerSecond:P0}/s to {config.MaxSlowPercent:P0}; revive={config.ReviveExposureSeconds:0.#}s.");
        }

        /// <summary>
        /// Stores a normalised per-owner config, which is read later by
        /// BroadcastCooperativeSurgePulse when an enemy dies on the host. The config is sent to
        /// peers when a local player exists.
        /// </summary>
        public static void ArmCooperativeSurge(ulong ownerId, float tempHealthPerKill, float maxTempHealth, float decayPerSecond)
        {
            if (ownerId == 0) return;
            var config = NormalizeCooperativeConfig(new CooperativeSurgeConfig
            {
                TempHealthPerKill = tempHealthPerKill,
                MaxTempHealth = maxTempHealth,
                DecayPerSecond = decayPerSecond
            });
            CooperativeSurgeByOwner[ownerId] = config;

            var owner = RogueGameplayRuntime.TryGetLocalPlayer();
            if (owner != null) SendCooperativeConfig(owner, config);
            RogueLogger.Info($"[CooperativeSurge] Armed for player {ownerId}. +{config.TempHealthPerKill:0.#} team temp health per kill, cap={config.MaxTempHealth:0.#}, decay={config.DecayPerSecond:0.#}/s.");
        }

        /// <summary>
        /// Deep Rooted is called every time and throttles itself to 0.1 s. Colossal Oppression
        /// recounts at most every 0.25 s. Eye of the Seraph throttles itself by its own scan
        /// interval.
        /// </summary>
        public static void Tick(float now)
        {
            TickDeepRooted(now);
            if (now >= _nextEnemyMaintenanceAt)
            {
                _nextEnemyMaintenanceAt = now + EnemyMaintenanceInterval;
                TickColossalOppression();
            }
            TickEyeOfTheSeraph(now);
        }

        /// <summary>
        /// Registers under the resolved key. If the sync mapping is not known yet this is the local
        /// key, and OnEnemySyncSpawned moves the record later.
        /// </summary>
        public static void OnEnemySetup(Enemies.EnemyAgent enemy)
        {
            if (enemy == null) return;
            RegisterEnemy(enemy, ResolveEnemyKey(enemy));
        }

        /// <summary>
        /// Prefers the replicator key from the spawn data and falls back to the local key when that
        /// key is 0.
        /// </summary>
        public static void OnEnemySyncSpawned(Enemies.EnemySync sync, Enemies.pEnemySpawnData spawnData)
        {
            var enemy = sync?.m_agent;
            if (enemy == null) return;
            var key = spawnData.replicationData.ReplicatorKey;
            if (key == 0ul) key = RogueGameplayRuntime.GetEnemyKey(enemy);
            var local = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (local != 0ul && key != 0ul)
            {
                // If a record was already stored under the local key, it moves to the replicator
                // key so its timers and slow carry over. For example, local 7 and replicator 42:
                // the record under 7 is removed, its Key becomes 42, and it is stored under 42.
                SyncedKeyByLocalKey[local] = key;
                if (local != key && EnemiesByKey.TryGetValue(local, out var old))
                {
                    EnemiesByKey.Remove(local);
                    old.Key = key;
                    EnemiesByKey[key] = old;
                }
            }
            // Registers again to refresh the agent reference and max health under the final key.
            RegisterEnemy(enemy, key);
        }

        /// <summary>
        /// The Hatred burst runs before the record is removed, and the dead enemy's key is passed
        /// so the burst skips it. Only the host broadcasts the Cooperative Surge pulse, so one kill
        /// grants health once.
        /// </summary>
        public static void OnEnemyDead(RogueKillContext killContext)
        {
            var key = ResolveEnemyKey(killContext.Enemy);
            // The kill context's max health decides whether the kill counts as large, not the
            // stored record. This means a kill counts even if the enemy never registered.
            var largeKill = killContext.EnemyMaxHealth >= _largeEnemyHealthThreshold;
            if (_hatredActive && largeKill)
                ApplyHatredBurst(killContext.Enemy, key, killContext.Timestamp);
            if (RogueActiveSkillNetworkBridge.IsHostAuthority() && CooperativeSurgeByOwner.Count > 0)
                BroadcastCooperativeSurgePulse();
            // Removes the record under both the resolved key and the local key, and the key
            // mapping too, so the tables do not keep records for dead enemies.
            if (key != 0) EnemiesByKey.Remove(key);
            var local = RogueGameplayRuntime.GetEnemyKey(killContext.Enemy);
            if (local != 0ul)
            {
                SyncedKeyByLocalKey.Remove(local);
                if (local != key) EnemiesByKey.Remove(local);
            }
        }

        /// <summary>
        /// Scales outgoing damage linearly with stacks. For example, 3 stacks at 0.1 each give 1.3
        /// times the damage. Players without Deep Rooted, or with zero stacks, are left unchanged.
        /// </summary>
        public static void ModifyOutgoingEnemyDamage(PlayerAgent player, ref float damage)
        {
            if (player == null || damage <= 0f) return;
            if (!DeepRootedByPlayer.TryGetValue(RogueGameplayRuntime.GetPlayerId(player), out var state)) return;
            if (state.Stacks <= 0) return;
            damage *= 1f + state.Stacks * state.DamagePercentPerStack;
        }

        public static void ModifyIncomingDamage(PlayerAgent player, ref float damage)
        {
            if (player == null || damage <= 0f) return;
            if (!DeepRootedByPlayer.TryGetValue(RogueGameplayRuntime.GetPlayerId(player), out var state)) return;
            if (state.Stacks <= 0) return;
            // The total reduction is capped at 90%. For example, 4 stacks at 0.15 give 0.6, so the
            // damage is multiplied by 0.4. At most 20 stacks at 0.5 each would be 10, which is
            // clamped to 0.9.
            var reduction = Mathf.Clamp(state.Stacks * state.DamageReductionPerStack, 0f, 0.9f);
            damage *= 1f - reduction;
        }

        /// <summary>
        /// Starts from the silent-infiltration percent and subtracts the oppression slow only for
        /// the player the slow was computed for. Every other player gets the base value.
        /// </summary>
        public static float GetPlayerMoveSpeedPercent(ulong playerId, float now)
        {
            var percent = RogueSilentInfiltrationRuntime.GetLocalMoveSpeedPercent(playerId, now);
            if (playerId == _localOppressionPlayerId) percent -= _localOppressionSlow;
            return percent;
        }

        /// <summary>
        /// Enemies without a record move at the normal 1x speed. Otherwise Hatred adds speed while
        /// its timer runs, and the Seraph slow, capped at 0.9, scales it down. For example, (1 +
        /// 0.25) × (1 - 0.4) = 0.75, and the result is clamped to the range 0.05 to 4.
        /// </summary>
        public static float GetEnemyMovementMultiplier(Enemies.EnemyAgent enemy, float now)
        {
            if (enemy == null || !EnemiesByKey.TryGetValue(ResolveEnemyKey(enemy), out var record)) return 1f;
            var speedPercent = now < record.HatredUntil ? _hatredSpeedPercent : 0f;
            return Mathf.Clamp((1f + speedPercent) * (1f - Mathf.Clamp(record.SeraphSlowPercent, 0f, 0.9f)), 0.05f, 4f);
        }

        /// <summary>
        /// Builds the HUD text for the local player's stacks, damage bonus and reduction. Fixed
        /// text is returned when there is no local player or no Deep Rooted state.
        /// </summary>
        public static string GetDeepRootedStatusText()
        {
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var id) || !DeepRootedByPlayer.TryGetValue(id, out var state))
                return "Roots 0/5";
            // These are raw products without the 0.9 cap that ModifyIncomingDamage applies, so the
            // DR shown can be higher than the reduction actually applied.
            var damageBonus = state.Stacks * state.DamagePercentPerStack;
            var reductionPercent = state.Stacks * state.DamageReductionPerStack;
            return $"Roots {state.Stacks}/{state.MaxStacks}  DMG +{damageBonus:P0}  DR {reductionPercent:P1}";
        }

        /// <summary>
        /// The whole payload is read before validation, so the reader is consumed the same way
        /// whether or not the config is applied. The payload starts with two 64-bit values, and
        /// only the first is used, as the owner. A config that is applied replaces the owner's
        /// revive state as well.
        /// </summary>
        public static bool ReceiveEyeConfig(BinaryReader reader, bool isHost)
        {
            var owner = reader.ReadUInt64();
            reader.ReadUInt64();
            var config = NormalizeEyeConfig(new EyeConfig
            {
                SlowPercentPerSecond = reader.ReadSingle(),
                MaxSlowPercent = reader.ReadSingle(),
                ReviveExposureSeconds = reader.ReadSingle(),
                ScanInterval = reader.ReadSingle(),
                FallbackRange = reader.ReadSingle(),
                FallbackAngle = reader.ReadSingle()
            });
            if (owner == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(owner, isHost)) return false;
            EyeConfigsByOwner[owner] = config;
            EyeReviveByOwner[owner] = new EyeReviveState();
            return true;
        }

        /// <summary>
        /// Limits each received exposure to the slow a sender could add over the longer of one
        /// maintenance interval or two scan intervals. For example, at 0.2/s with a 0.25 s scan,
        /// the limit is max(0.25, 0.5) × 0.2 = 0.1, while a normal sender sends 0.2 × 0.25 = 0.05.
        /// </summary>
        public static bool ReceiveEyeExposure(BinaryReader reader, bool isHost)
        {
            var owner = reader.ReadUInt64();
            reader.ReadUInt64();
            var enemy = reader.ReadUInt64();
            var delta = reader.ReadSingle();
            if (owner == 0 || enemy == 0 || !EyeConfigsByOwner.TryGetValue(owner, out var config)) return false;
            var maxDelta = config.SlowPercentPerSecond * Mathf.Max(EnemyMaintenanceInterval, config.ScanInterval * 2f);
            return ApplyEyeExposure(enemy, Mathf.Clamp(delta, 0f, maxDelta), config.MaxSlowPercent);
        }

        /// <summary>
        /// Only the host performs revives. A client just reports whether the ids are non-zero.
        /// </summary>
        public static bool ReceiveEyeRevive(BinaryReader reader, bool isHost)
        {
            var owner = reader.ReadUInt64();
            reader.ReadUInt64();
            var target = reader.ReadUInt64();
            if (!isHost) return owner != 0 && target != 0;
            if (owner == 0 || target == 0 || !EyeConfigsByOwner.TryGetValue(owner, out var config)) return false;
            return TryExecuteEyeRevive(owner, target, config);
        }

        /// <summary>
        /// Reads all three floats before checking the owner, then stores the normalised config if
        /// the bridge says this player's state should be applied here.
        /// </summary>
        public static bool ReceiveCooperativeConfig(BinaryReader reader, bool isHost)
        {
            var owner = reader.ReadUInt64();
            reader.ReadUInt64();
            var config = NormalizeCooperativeConfig(new CooperativeSurgeConfig
            {
                TempHealthPerKill = reader.ReadSingle(),
                MaxTempHealth = reader.ReadSingle(),
                DecayPerSecond = reader.ReadSingle()
            });
            if (owner == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(owner, isHost)) return false;
            CooperativeSurgeByOwner[owner] = config;
            return true;
        }

        /// <summary>
        /// The pulse is applied on clients only. The host already applied it to every player in
        /// BroadcastCooperativeSurgePulse before sending. Values are clamped again on receipt, for
        /// example the amount is capped at 16.
        /// </summary>
        public static bool ReceiveCooperativePulse(BinaryReader reader, bool isHost)
        {
            reader.ReadUInt64();
            reader.ReadUInt64();
            var amount = Mathf.Clamp(reader.ReadSingle(), 0f, 16f);
            var cap = Mathf.Clamp(reader.ReadSingle(), 0.1f, 100f);
            var decay = Mathf.Clamp(reader.ReadSingle(), 0f, 10f);
            if (isHost || amount <= 0f) return false;
            ApplyCooperativePulseToLocalPlayer(amount, cap, decay);
            return true;
        }

        /// <summary>
        /// Turns off Hatred and Colossal Oppression and restores their defaults. It clears Hatred
        /// timers on enemies but leaves any Seraph slow and the Deep Rooted, Eye and Cooperative
        /// Surge state untouched. The refresh request makes the removed movement penalty take
        /// effect.
        /// </summary>
        public static void ResetCorruptionEffects()
        {
            _hatredActive = false;
            _colossalOppressionActive = false;
            _hatredRadius = 15f;
            _hatredSpeedPercent = 0.25f;
            _hatredDuration = 5f;
            _oppressionRadius = 30f;
            _oppressionSlowPerEnemy = 0.1f;
            _largeEnemyHealthThreshold = 100f;
            _localOppressionSlow = 0f;
            _localOppressionPlayerId = 0;
            foreach (var r in EnemiesByKey.Values) r.HatredUntil = 0f;
            RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
        }

        /// <summary>
        /// Full clear: corruption defaults plus every table and cache, with the maintenance timer
        /// reset so the next Tick runs the recount.
        /// </summary>
        public static void Reset()
        {
            ResetCorruptionEffects();
            EnemiesByKey.Clear();
            SyncedKeyByLocalKey.Clear();
            DeepRootedByPlayer.Clear();
            EyeConfigsByOwner.Clear();
            EyeReviveByOwner.Clear();
            CooperativeSurgeByOwner.Clear();
            FlashlightShapes.Clear();
            FlashlightEnemyKeys.Clear();
            _nextEnemyMaintenanceAt = 0f;
        }

        /// <summary>
        /// Advances only the local player's state. Entries armed for other players are never ticked
        /// here, so their stacks stay at 0 on this peer. The first sample after arming only sets
        /// the anchor and the start time.
        /// </summary>
        private static void TickDeepRooted(float now)
        {
            var local = RogueGameplayRuntime.TryGetLocalPlayer();
            if (local == null || !DeepRootedByPlayer.TryGetValue(RogueGameplayRuntime.GetPlayerId(local), out var state)) return;
            if (now < state.NextCheckAt) return;
            state.NextCheckAt = now + 0.1f;
            var position = local.Position;
            if (!state.Initialized)
            {
                state.Initialized = true;
                state.LastPosition = position;
                state.StationarySince = now;
                return;
            }
            // Leaving the tolerance restarts the stationary timer and re-anchors at the new
            // position. Any stacks drop to 0 at once.
            if ((position - state.LastPosition).sqrMagnitude > state.MovementToleranceSq)
            {
                state.LastPosition = position;
                state.StationarySince = now;
                if (state.Stacks != 0)
                {
                    state.Stacks = 0;
                    RogueLogger.InfoRateLimited($"DeepRootedCleared:{state.OwnerId}", $"[DeepRooted] Player {state.OwnerId} moved; stacks cleared.", 1f);
                }
                return;
            }
            // Stacks start once StationarySeconds have passed and add one per SecondsPerStack
            // after that. For example, with 2 s and 1 s per stack: 1.9 s gives 0, 2.0 s gives 1,
            // 3.5 s gives 1 + floor(1.5) = 2, and the count is capped at MaxStacks.
            var stationary = now - state.StationarySince;
            var newStacks = stationary < state.StationarySeconds
                ? 0
                : Mathf.Clamp(1 + Mathf.FloorToInt((stationary - state.StationarySeconds) / state.SecondsPerStack), 0, state.MaxStacks);
            if (newStacks != state.Stacks)
            {
                state.Stacks = newStacks;
                RogueLogger.InfoRateLimited($"DeepRootedStacks:{state.OwnerId}", $"[DeepRooted] Player {state.OwnerId} stacks={state.Stacks}/{state.MaxStacks}.", 0.8f);
            }
        }

        /// <summary>
        /// Counts living large enemies in the local player's dimension within the radius and turns
        /// the count into a slow. For example, 3 enemies × 0.1 give 0.3, capped at 0.9. When the
        /// effect is off or there is no local player, an existing slow is cleared.
        /// </summary>
        private static void TickColossalOppression()
        {
            var local = _colossalOppressionActive ? RogueGameplayRuntime.TryGetLocalPlayer() : null;
            if (local == null)
            {
                if (_localOppressionSlow > 0f)
                {
                    _localOppressionSlow = 0f;
                    RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
                }
                return;
            }
            var nearby = 0;
            var radiusSq = _oppressionRadius * _oppressionRadius;
            foreach (var record in EnemiesByKey.Values)
            {
                var enemy = record.Enemy;
                if (!record.IsLarge || enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)) continue;
                if (enemy.DimensionIndex != local.DimensionIndex) continue;
                if ((enemy.Position - local.Position).sqrMagnitude <= radiusSq) nearby++;
            }
            var slow = Mathf.Clamp(nearby * _oppressionSlowPerEnemy, 0f, 0.9f);
            var playerId = RogueGameplayRuntime.GetPlayerId(local);
            // A refresh is requested only when the player changes or the slow changes by more than
            // 0.0001, so a steady count does not request a refresh every 0.25 s.
            if (playerId == _localOppressionPlayerId && Mathf.Abs(slow - _localOppressionSlow) <= 0.0001f) return;
            _localOppressionPlayerId = playerId;
            _localOppressionSlow = slow;
            RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
            RogueLogger.InfoRateLimited("ColossalOppressionLocal", $"[ColossalOppression] Nearby large enemies={nearby}; move speed -{slow:P0}.", 1f);
        }

        /// <summary>
        /// Each scan sweeps the flashlight beam. Enemies in the cone before the first obstruction
        /// get a slow exposure. The nearest downed or dead teammate in the cone moves toward a
        /// revive. With no usable flashlight, the revive timer is reset only once the exposure has
        /// gone stale.
        /// </summary>
        private static void TickEyeOfTheSeraph(float now)
        {
            var owner = RogueGameplayRuntime.TryGetLocalPlayer();
            if (owner == null || !owner.Alive || !EyeConfigsByOwner.TryGetValue(RogueGameplayRuntime.GetPlayerId(owner), out var config) || now < config.NextScanAt) return;
            // The next scan time is advanced before any early return, so a failed scan waits a
            // full interval before trying again.
            config.NextScanAt = now + config.ScanInterval;
            if (!TryGetFlashlightCast(owner, config, out var origin, out var direction, out var range, out var angle))
            {
                ResetEyeReviveIfStale(RogueGameplayRuntime.GetPlayerId(owner), now, config.ScanInterval);
                return;
            }

            // If the physics-query budget refuses, the scan is skipped without touching the revive
            // state.
            if (!KrpSelfBudgetRuntime.TryConsumePhysicsQueries(1, false)) return;

            // The beam radius comes from the cone width at a tenth of the range. For example, a
            // 60° angle and a 20 m range give tan(30°) × 20 × 0.1 ≈ 1.15 m, kept between 0.35 and
            // 1.25 m.
            var beamRadius = Mathf.Clamp(Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad) * range * 0.1f, 0.35f, 1.25f);
            var hitCount = Physics.SphereCastNonAlloc(origin, beamRadius, direction, FlashlightHits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Starts just past the range, so with no blocking geometry every hit passes the
            // distance test below.
            var obstructionDistance = range + 0.1f;
            for (var i = 0; i < hitCount && i < FlashlightHits.Length; i++)
            {
                // The first pass finds the nearest hit that belongs to neither an enemy nor a
                // player. That hit is treated as the wall that stops the beam.
                var collider = FlashlightHits[i].collider;
                if (collider == null || collider.GetComponentInParent<Enemies.EnemyAgent>() != null
                    || collider.GetComponentInParent<PlayerAgent>() != null)
                    continue;
                obstructionDistance = Mathf.Min(obstructionDistance, FlashlightHits[i].distance);
            }

            FlashlightEnemyKeys.Clear();
            PlayerAgent downedTarget = null;
            var bestDownedDistance = float.MaxValue;
            var flashlightEnemyTargets = 0;
            var minDot = Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad);
            for (var i = 0; i < hitCount && i < FlashlightHits.Length; i++)
            {
                var hit = FlashlightHits[i];
                // Hits more than 0.5 m behind the nearest obstruction are ignored, so the light
                // does not reach through walls.
                if (hit.collider == null || hit.distance > obstructionDistance + 0.5f) continue;
                var enemy = hit.collider.GetComponentInParent<Enemies.EnemyAgent>();
                if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy) && IsInsideFlashlightCone(origin, direction, enemy.Position, range, minDot))
                {
                    // Registering here lets exposure apply to enemies whose setup hook did not
                    // create a record.
                    RegisterEnemy(enemy, ResolveEnemyKey(enemy));
                    var enemyKey = ResolveEnemyKey(enemy);
                    if (enemyKey != 0 && FlashlightEnemyKeys.Add(enemyKey))
                    {
                        // A flashlight can sweep through a crowd; keep per-scan replication bounded.
                        if (flashlightEnemyTargets < MaxFlashlightEnemyTargetsPerScan)
                        {
                            flashlightEnemyTargets++;
                            // The delta equals one scan's worth of slow. For example, 0.2 per
                            // second × 0.25 s = 0.05.
                            SendEyeExposure(owner, enemyKey, config.SlowPercentPerSecond * config.ScanInterval);
                        }
                    }
                    continue;
                }

                // A hit that is not a living enemy in the cone is checked as a teammate. Only a
                // downed or dead player other than the owner, inside the cone, is a candidate, and
                // the nearest such hit wins.
                var player = hit.collider.GetComponentInParent<PlayerAgent>();
                if (player == null || player == owner || !PlayerLifeStateRuntime.IsPlayerDownedOrDead(player)
                    || !IsInsideFlashlightCone(origin, direction, player.Position, range, minDot)
                    || hit.distance >= bestDownedDistance)
                    continue;
                downedTarget = player;
                bestDownedDistance = hit.distance;
            }
            // Called even when no teammate was found, so a null target lets the revive timer
            // expire.
            TickEyeRevive(owner, downedTarget, now, config);
        }

        /// <summary>
        /// Starts from the eye position, the facing direction and the fallback shape. It returns
        /// false when there is no enabled flashlight on the wielded item, or when reading it
        /// throws. In those cases the out values still hold the defaults.
        /// </summary>
        private static bool TryGetFlashlightCast(PlayerAgent owner, EyeConfig config, out Vector3 origin, out Vector3 direction, out float range, out float angle)
        {
            origin = owner.EyePosition;
            direction = owner.Forward;
            range = config.FallbackRange;
            angle = config.FallbackAngle;
            try
            {
                var item = owner.FPItemHolder?.WieldedItem;
                var flashlight = item?.AttachedFlashlight;
                if (item == null || flashlight == null || !item.HasFlashlight || !flashlight.IsEnabled) return false;
                if (flashlight.m_lightAlign != null) origin = flashlight.m_lightAlign.position;
                var aimed = item.GetFlashlightForward();
                // The aimed direction is used only if it is not near zero. Otherwise the facing
                // direction stays.
                if (aimed.sqrMagnitude > 0.001f) direction = aimed.normalized;
                var shape = ResolveFlashlightShape(flashlight.m_settingsID, config);
                range = shape.Range;
                angle = shape.Angle;
                return direction.sqrMagnitude > 0.001f;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("EyeOfTheSeraphFlashlight", $"[EyeOfTheSeraph] Flashlight state lookup failed: {ex.Message}", 3f);
                return false;
            }
        }

        /// <summary>
        /// Looks up the settings data block once per non-zero id and caches the result. Values at
        /// or below 0.1 m of range or 1° of angle are replaced by the fallback, and the
        /// FlashlightShape constructor clamps them again. Id 0 always uses the fallback and is
        /// never cached.
        /// </summary>
        private static FlashlightShape ResolveFlashlightShape(uint settingsId, EyeConfig config)
        {
            if (settingsId != 0 && FlashlightShapes.TryGetValue(settingsId, out var cached)) return cached;
            var shape = new FlashlightShape(config.FallbackRange, config.FallbackAngle);
            try
            {
                var settings = settingsId != 0 ? GameData.FlashlightSettingsDataBlock.GetBlock(settingsId) : null;
                if (settings != null)
                {
                    shape = new FlashlightShape(
                        settings.range > 0.1f ? settings.range : config.FallbackRange,
                        settings.angle > 1f ? settings.angle : config.FallbackAngle);
                }
            }
            catch { /* keep the fallback shape */ }
            if (settingsId != 0) FlashlightShapes[settingsId] = shape;
            return shape;
        }

        /// <summary>
        /// Requires the target to be within range, not on top of the origin, and within the
        /// half-angle. For example, for a 60° cone the dot product with the beam direction must be
        /// at least cos(30°) ≈ 0.866.
        /// </summary>
        private static bool IsInsideFlashlightCone(Vector3 origin, Vector3 direction, Vector3 target, float range, float cosHalfAngle)
        {
            var offset = target - origin;
            var sqrDistance = offset.sqrMagnitude;
            return sqrDistance <= range * range && sqrDistance > 0.001f && Vector3.Dot(direction, offset.normalized) >= cosHalfAngle;
        }

        /// <summary>
        /// Illumination counts as continuous while the same teammate is seen again within 2.5 scan
        /// intervals. For example, with a 0.25 s interval a gap longer than 0.625 s, or a switch to
        /// another teammate, restarts the timer.
        /// </summary>
        private static void TickEyeRevive(PlayerAgent owner, PlayerAgent target, float now, EyeConfig config)
        {
            var ownerId = RogueGameplayRuntime.GetPlayerId(owner);
            if (!EyeReviveByOwner.TryGetValue(ownerId, out var state))
            {
                state = new EyeReviveState();
                EyeReviveByOwner[ownerId] = state;
            }
            if (target == null)
            {
                ResetEyeReviveIfStale(ownerId, now, config.ScanInterval);
                return;
            }
            var targetId = RogueGameplayRuntime.GetPlayerId(target);
            if (targetId == 0) return;
            if (state.TargetId != targetId || now - state.LastSeenAt > config.ScanInterval * 2.5f)
            {
                state.TargetId = targetId;
                state.StartedAt = now;
                state.Triggered = false;
            }
            state.LastSeenAt = now;
            // Once ReviveExposureSeconds of continuous light have passed, one revive request is
            // sent. Triggered then stays set until the target changes or the exposure goes stale.
            if (state.Triggered || now - state.StartedAt < config.ReviveExposureSeconds) return;
            state.Triggered = true;
            SendEyeRevive(owner, targetId);
        }

        /// <summary>
        /// Clears the target and the trigger once nothing has been seen for 2.5 intervals.
        /// LastSeenAt is kept, so this repeats harmlessly on later scans.
        /// </summary>
        private static void ResetEyeReviveIfStale(ulong ownerId, float now, float interval)
        {
            if (!EyeReviveByOwner.TryGetValue(ownerId, out var state) || now - state.LastSeenAt <= interval * 2.5f) return;
            state.TargetId = 0;
            state.StartedAt = 0f;
            state.Triggered = false;
        }

        /// <summary>
        /// Speeds up every other living registered enemy in the same dimension within the radius of
        /// the dead enemy. Max keeps a longer timer that is already running. For example, until 12
        /// against a new 10 keeps 12.
        /// </summary>
        private static void ApplyHatredBurst(Enemies.EnemyAgent source, ulong sourceKey, float now)
        {
            var radiusSq = _hatredRadius * _hatredRadius;
            var count = 0;
            foreach (var record in EnemiesByKey.Values)
            {
                var enemy = record.Enemy;
                if (record.Key == sourceKey || enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)) continue;
                if (enemy.DimensionIndex != source.DimensionIndex) continue;
                if ((enemy.Position - source.Position).sqrMagnitude > radiusSq) continue;
                record.HatredUntil = Mathf.Max(record.HatredUntil, now + _hatredDuration);
                count++;
            }
            RogueLogger.Info($"[Hatred] Large enemy death empowered {count} nearby enemies for {_hatredDuration:0.#}s.");
        }

        /// <summary>
        /// Key 0 is never stored. If reading health throws, the previous MaxHealth and IsLarge stay
        /// as they were, but the agent reference is still updated.
        /// </summary>
        private static void RegisterEnemy(Enemies.EnemyAgent enemy, ulong key)
        {
            if (key == 0) return;
            if (!EnemiesByKey.TryGetValue(key, out var record))
            {
                record = new EnemyRecord { Key = key };
                EnemiesByKey[key] = record;
            }
            record.Enemy = enemy;
            try
            {
                record.MaxHealth = Mathf.Max(record.MaxHealth, enemy.Damage?.HealthMax ?? 0f);
                record.IsLarge = record.MaxHealth >= _largeEnemyHealthThreshold;
            }
            catch { }
        }

        /// <summary>
        /// Returns the replicator key when a non-zero mapping exists, and otherwise the local key,
        /// which may be 0.
        /// </summary>
        private static ulong ResolveEnemyKey(Enemies.EnemyAgent enemy)
        {
            var local = RogueGameplayRuntime.GetEnemyKey(enemy);
            return local != 0 && SyncedKeyByLocalKey.TryGetValue(local, out var synced) && synced != 0 ? synced : local;
        }

        /// <summary>
        /// Adds the delta up to the cap. For example, 0.5 + 0.05 gives 0.55, and at a cap of 0.6
        /// two more scans stop at 0.6. It fails for unknown, missing or dead enemies, or for a
        /// delta that is not positive.
        /// </summary>
        private static bool ApplyEyeExposure(ulong enemyKey, float delta, float maxSlow)
        {
            if (delta <= 0f || !EnemiesByKey.TryGetValue(enemyKey, out var record) || record.Enemy == null || !RogueGameplayRuntime.IsEnemyAlive(record.Enemy)) return false;
            record.SeraphSlowPercent = Mathf.Min(maxSlow, record.SeraphSlowPercent + delta);
            return true;
        }

        /// <summary>
        /// The field order after the owner must match the order ReceiveEyeConfig reads.
        /// </summary>
        private static void SendEyeConfig(PlayerAgent owner, EyeConfig config)
            => RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.EyeOfTheSeraphConfig, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, owner);
                writer.Write(config.SlowPercentPerSecond);
                writer.Write(config.MaxSlowPercent);
                writer.Write(config.ReviveExposureSeconds);
                writer.Write(config.ScanInterval);
                writer.Write(config.FallbackRange);
                writer.Write(config.FallbackAngle);
            });

        /// <summary>
        /// On the host, the exposure is applied locally before the trigger is sent. A client only
        /// sends it, and the host applies it through ReceiveEyeExposure.
        /// </summary>
        private static void SendEyeExposure(PlayerAgent owner, ulong enemyKey, float delta)
        {
            if (RogueActiveSkillNetworkBridge.IsHostAuthority() && EyeConfigsByOwner.TryGetValue(RogueGameplayRuntime.GetPlayerId(owner), out var config))
                ApplyEyeExposure(enemyKey, delta, config.MaxSlowPercent);
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.EyeOfTheSeraphExposure, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, owner);
                writer.Write(enemyKey);
                writer.Write(delta);
            });
        }

        /// <summary>
        /// The host resolves the revive directly. A client sends a request that only the host acts
        /// on.
        /// </summary>
        private static void SendEyeRevive(PlayerAgent owner, ulong targetId)
        {
            var ownerId = RogueGameplayRuntime.GetPlayerId(owner);
            if (RogueActiveSkillNetworkBridge.IsHostAuthority())
            {
                if (EyeConfigsByOwner.TryGetValue(ownerId, out var config)) TryExecuteEyeRevive(ownerId, targetId, config);
                return;
            }
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.EyeOfTheSeraphRevive, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, owner);
                writer.Write(targetId);
            });
        }

        /// <summary>
        /// Requires both players to resolve, to share a dimension, to be within FallbackRange + 5 m
        /// of each other, and the target to be downed or dead. For example, a 30 m fallback range
        /// allows up to 35 m, checked as a squared distance of 1225.
        /// </summary>
        private static bool TryExecuteEyeRevive(ulong ownerId, ulong targetId, EyeConfig config)
        {
            if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out var owner) || owner == null
                || !RogueActiveSkillNetworkBridge.TryResolvePlayer(targetId, out var target) || target == null
                || owner.DimensionIndex != target.DimensionIndex
                || (owner.Position - target.Position).sqrMagnitude > Mathf.Pow(config.FallbackRange + 5f, 2f)
                || !PlayerLifeStateRuntime.IsPlayerDownedOrDead(target)) return false;
            try
            {
                Agents.AgentReplicatedActions.PlayerReviveAction(target, owner, target.Position);
                PlayerLifeStateRuntime.RegisterOrRefresh(target, "EyeOfTheSeraphRevive");
                RogueLogger.Info($"[EyeOfTheSeraph] Player {ownerId} revived player {targetId} after continuous illumination.");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EyeOfTheSeraph] Failed to revive illuminated teammate.", ex);
                return false;
            }
        }

        /// <summary>
        /// The three floats must stay in the order ReceiveCooperativeConfig reads them.
        /// </summary>
        private static void SendCooperativeConfig(PlayerAgent owner, CooperativeSurgeConfig config)
            => RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.CooperativeSurgeConfig, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, owner);
                writer.Write(config.TempHealthPerKill);
                writer.Write(config.MaxTempHealth);
                writer.Write(config.DecayPerSecond);
            });

        /// <summary>
        /// Combines every armed owner into one pulse: amounts are added, and the highest cap and
        /// the highest decay are kept. For example, owners with 2 and 3 per kill give 5. The host
        /// applies the pulse to all players before sending it to clients.
        /// </summary>
        private static void BroadcastCooperativeSurgePulse()
        {
            var amount = 0f;
            var cap = 0f;
            var decay = 0f;
            foreach (var config in CooperativeSurgeByOwner.Values)
            {
                amount += config.TempHealthPerKill;
                cap = Mathf.Max(cap, config.MaxTempHealth);
                decay = Mathf.Max(decay, config.DecayPerSecond);
            }
            if (amount <= 0f) return;
            ApplyCooperativePulseToHostPlayers(amount, cap, decay);
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.CooperativeSurgePulse, writer =>
            {
                // These two 64-bit values fill the header slots that ReceiveCooperativePulse reads
                // and discards.
                writer.Write(0UL);
                writer.Write(RogueEventSync.GetLocalLookup());
                writer.Write(amount);
                writer.Write(cap);
                writer.Write(decay);
            });
        }

        /// <summary>
        /// Grants temporary health to every known living player on the host. Dead players are
        /// skipped.
        /// </summary>
        private static void ApplyCooperativePulseToHostPlayers(float amount, float cap, float decay)
        {
            foreach (var player in PlayerLifeStateRuntime.GetKnownPlayers("CooperativeSurgePulse"))
            {
                if (!PlayerLifeStateRuntime.IsPlayerAlive(player)) continue;
                TempHealthRuntime.AddTempHealth(player, amount, cap, decay, -1f, false);
            }
        }

        private static void ApplyCooperativePulseToLocalPlayer(float amount, float cap, float decay)
        {
            var player = RogueGameplayRuntime.TryGetLocalPlayer();
            if (!PlayerLifeStateRuntime.IsPlayerAlive(player)) return;
            TempHealthRuntime.AddTempHealth(player, amount, cap, decay, -1f, false);
        }

        /// <summary>
        /// Used both for arming locally and for received payloads, so both paths end up with the
        /// same ranges.
        /// </summary>
        private static EyeConfig NormalizeEyeConfig(EyeConfig config)
        {
            config.SlowPercentPerSecond = Mathf.Clamp(config.SlowPercentPerSecond, 0f, 1f);
            config.MaxSlowPercent = Mathf.Clamp(config.MaxSlowPercent, 0f, 0.9f);
            config.ReviveExposureSeconds = Mathf.Clamp(config.ReviveExposureSeconds, 1f, 60f);
            config.ScanInterval = Mathf.Clamp(config.ScanInterval, 0.05f, 1f);
            config.FallbackRange = Mathf.Clamp(config.FallbackRange, 2f, 100f);
            config.FallbackAngle = Mathf.Clamp(config.FallbackAngle, 5f, 100f);
            return config;
        }

        private static CooperativeSurgeConfig NormalizeCooperativeConfig(CooperativeSurgeConfig config)
        {
            config.TempHealthPerKill = Mathf.Clamp(config.TempHealthPerKill, 0.1f, 10f);
            config.MaxTempHealth = Mathf.Clamp(config.MaxTempHealth, 0.1f, 100f);
            config.DecayPerSecond = Mathf.Clamp(config.DecayPerSecond, 0f, 10f);
            return config;
        }

        private sealed class CooperativeSurgeConfig
        {
            public float TempHealthPerKill { get; set; }
            public float MaxTempHealth { get; set; }
            public float DecayPerSecond { get; set; }
        }

        /// <summary>
        /// Clamps to the same range and angle limits as NormalizeEyeConfig, whatever values the
        /// settings data holds.
        /// </summary>
        private readonly struct FlashlightShape
        {
            public FlashlightShape(float range, float angle)
            {
                Range = Mathf.Clamp(range, 2f, 100f);
                Angle = Mathf.Clamp(angle, 5f, 100f);
            }

            public float Range { get; }
            public float Angle { get; }
        }
    }
}
