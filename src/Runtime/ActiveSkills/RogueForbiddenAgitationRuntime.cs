/*
 * Runs a timed active skill for each player. A normalized config is armed locally or received over
 * the network, and a key press starts an active window and a cooldown. While the window lasts, the
 * host releases tentacle strikes at a fixed rate against the nearest live enemy in front of the
 * owner, heals the owner after each damaging hit and grants a movement-speed modifier. All
 * per-player timing lives in State records keyed by player id in one static dictionary, which the
 * local trigger path, the network receive handlers and the host tick all share. Each strike is
 * drawn locally and broadcast as start and end points, and a short-lived component renders it as a
 * wavy, fading line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gear;
using Enemies;
using QualeTra.Core;
using QualeTra.Modifiers;
using QualeTra.Networking;
using QualeTra.Localization;
using QualeTra.UI;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public static class RogueForbiddenAgitationRuntime
    {
        /// <summary>
        /// Per-player timing record. ReadyAt, ActiveUntil and NextAttackAt are absolute times on
        /// the Time.time clock, so comparing them with now decides the cooldown, the activity and
        /// the attack cadence.
        /// </summary>
        private sealed class State
        {
            public ulong PlayerId;
            public bool HasSkill;
            public RogueForbiddenAgitationConfig Config { get; private set; } = new();
            public float ReadyAt;
            public float ActiveUntil;
            public float NextAttackAt;

            /// <summary>
            /// Needs both an armed skill and a future ActiveUntil, so a State with HasSkill false
            /// is never active whatever its times are.
            /// </summary>
            public bool IsActive(float now) => HasSkill && now < ActiveUntil;

            /// <summary>
            /// Replaces only the config and the armed flag and leaves ReadyAt and ActiveUntil
            /// alone, so re-arming during an active window or a cooldown does not reset either.
            /// </summary>
            public void Configure(ulong playerId, RogueForbiddenAgitationConfig config)
            {
                PlayerId = playerId;
                Config = config;
                HasSkill = true;
            }
        }

        private const uint DamageGearCategoryId = 61402;
        private static readonly Dictionary<ulong, State> StatesByPlayer = [];
        /// <summary>
        /// Reusable buffer for the non-allocating overlap query; any colliders beyond its 256 slots
        /// are not returned and never compete for nearest enemy.
        /// </summary>
        private static readonly Collider[] EnemyColliders = new Collider[256];
        /// <summary>
        /// Scratch set so an enemy with several overlapping colliders is evaluated once; it is
        /// cleared before and after each search.
        /// </summary>
        private static readonly HashSet<int> SeenEnemyIds = [];
        /// <summary>
        /// -1 marks the layer mask as unresolved; FindNearestEnemy fills it on first use and Reset
        /// puts it back to -1.
        /// </summary>
        private static int _enemyMask = -1;
        /// <summary>
        /// Unscaled time of the last blocked-activation log line, used by LogBlocked to throttle
        /// output.
        /// </summary>
        private static float _lastBlockedLogAt;

        /// <summary>
        /// True as soon as any player has a State entry, including remote players registered only
        /// through a received config.
        /// </summary>
        public static bool HasAnySkill => StatesByPlayer.Count > 0;

        /// <summary>
        /// Constant false: this skill restricts only shooting, through ShouldBlockShooting.
        /// </summary>
        public static bool ShouldBlockLocalInput => false;

        /// <summary>
        /// Returns true only for the local player while their window is active; null, remote
        /// players and unarmed players always get false.
        /// </summary>
        public static bool ShouldBlockShooting(PlayerAgent? player)
        {
            if (player == null || !RogueGameplayRuntime.IsLocalPlayer(player))
            {
                return false;
            }

            var playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out var state) && state.IsActive(Time.time);
        }

        public static void ArmForLocalPlayer(RogueForbiddenAgitationConfig config)
        {
            var player = RogueGameplayRuntime.TryGetLocalPlayer();
            // Without a local player the state is stored under id 1 and no config is sent, so the
            // arming stays local.
            var playerId = player == null ? 1UL : RogueGameplayRuntime.GetPlayerId(player);
            // The same clamped config is stored and sent, so sender and receivers hold identical
            // values.
            var normalized = Normalize(config);
            GetOrCreateState(playerId).Configure(playerId, normalized);
            if (player != null)
            {
                SendNetworkConfig(player, normalized);
            }

            RogueLogger.Info($"[ForbiddenAgitation] Armed for player {playerId}. Duration={normalized.Duration:0.#}s, cooldown={normalized.Cooldown:0.#}s, range={normalized.Range:0.#}m, rate={normalized.AttacksPerSecond:0.#}/s, damage={normalized.Damage:0.#}, heal={normalized.HealPerHit:0.#}, move=+{normalized.MoveSpeedPercent:P0}.");
        }

        /// <summary>
        /// Called every frame. Input is checked on every peer, but strikes, movement-modifier
        /// cleanup and owner-death handling run only on the host authority.
        /// </summary>
        public static void Tick(float now, KeyCode activeKey)
        {
            if (!HasAnySkill)
            {
                return;
            }

            var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            if (localPlayer != null && RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, localPlayer, "ForbiddenAgitation", LogBlocked))
            {
                TryTriggerLocal(localPlayer, now, activeKey);
            }

            if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
            {
                return;
            }

            foreach (var kv in StatesByPlayer)
            {
                var state = kv.Value;
                if (!state.IsActive(now))
                {
                    // Inactive states have their movement modifier source cleared on every host
                    // tick, so the modifier is dropped on the first tick after the window ends.
                    ClearMoveModifier(state.PlayerId);
                    continue;
                }

                // A missing or dead owner ends the window early: setting ActiveUntil to now makes
                // IsActive false from this tick on.
                if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(kv.Key, out var owner) || owner == null || !owner.Alive)
                {
                    state.ActiveUntil = now;
                    ClearMoveModifier(state.PlayerId);
                    continue;
                }

                TickState(owner, state, now);
            }
        }

        /// <summary>
        /// Returns false when there is no local player id or no armed state. The active window
        /// takes priority over the cooldown display because the cooldown starts at the same moment
        /// and is usually still running. Outside the window, READY shows once the cooldown
        /// remaining reaches zero or less.
        /// </summary>
        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) || !StatesByPlayer.TryGetValue(playerId, out var state) || !state.HasSkill)
            {
                return false;
            }

            var activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            var cooldownRemaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            if (activeRemaining > 0f)
            {
                status = new ActiveSkillHudStatus(
                    "forbidden_agitation",
                    RogueLocalization.Pick("FORBIDDEN AGITATION", "禁忌躁动"),
                    RogueLocalization.Format("ACTIVE {0:0.0}s", "生效 {0:0.0}秒", activeRemaining),
                    false,
                    true,
                    false,
                    cooldownRemaining,
                    state.Config.Cooldown,
                    activeRemaining,
                    state.Config.Duration,
                    new Color(0.78f, 0.12f, 0.08f, 1f));
                return true;
            }

            var ready = cooldownRemaining <= 0f;
            status = new ActiveSkillHudStatus(
                "forbidden_agitation",
                RogueLocalization.Pick("FORBIDDEN AGITATION", "禁忌躁动"),
                ready ? RogueLocalization.Pick("READY", "就绪") : RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", cooldownRemaining),
                ready,
                false,
                false,
                cooldownRemaining,
                state.Config.Cooldown,
                0f,
                state.Config.Duration,
                new Color(0.78f, 0.12f, 0.08f, 1f));
            return true;
        }

        /// <summary>
        /// Reads the whole payload before validating it, so the reader always moves past the full
        /// message even when it is rejected. The layout must match SendNetworkConfig: owner id, an
        /// unused ulong, then seven floats in the same order. Player id 0 is refused.
        /// </summary>
        public static bool ReceiveNetworkConfig(BinaryReader reader, bool isHost)
        {
            var playerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            var config = Normalize(new RogueForbiddenAgitationConfig
            {
                Duration = reader.ReadSingle(),
                Cooldown = reader.ReadSingle(),
                Range = reader.ReadSingle(),
                Damage = reader.ReadSingle(),
                AttacksPerSecond = reader.ReadSingle(),
                HealPerHit = reader.ReadSingle(),
                MoveSpeedPercent = reader.ReadSingle()
            });

            if (playerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(playerId, isHost))
            {
                return false;
            }

            GetOrCreateState(playerId).Configure(playerId, config);
            return true;
        }

        /// <summary>
        /// Accepted only for players that already have an armed State, so a config must have been
        /// applied before its trigger.
        /// </summary>
        public static bool ReceiveNetworkTrigger(BinaryReader reader, bool isHost)
        {
            var playerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            _ = reader.ReadSingle();
            if (playerId == 0 || !StatesByPlayer.TryGetValue(playerId, out var state) || !state.HasSkill)
            {
                return false;
            }

            // The active window starts on the local clock; the sender's timestamp is read only to
            // keep the payload layout aligned.
            var now = Time.time;
            // The host re-checks that the owner is alive and not cooling down against its own
            // ReadyAt. It then starts the window with fromNetwork true, which applies the move
            // modifier without broadcasting again.
            if (isHost)
            {
                if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out var owner) || owner == null || !owner.Alive || RogueDeveloperActiveSkillCooldown.IsCoolingDown(owner, now, state.ReadyAt))
                {
                    return false;
                }

                StartState(owner, state, now, true);
                return true;
            }

            // Non-host peers only mirror the timing, which feeds the HUD and the shooting block.
            // No move modifier is applied here, and Tick returns before the strike loop on
            // non-hosts.
            state.ReadyAt = now + state.Config.Cooldown;
            state.ActiveUntil = now + state.Config.Duration;
            state.NextAttackAt = now;
            return true;
        }

        /// <summary>
        /// Both ids are skipped and only the two points are used; non-finite points are rejected
        /// before they reach the renderer.
        /// </summary>
        public static bool ReceiveNetworkStrike(BinaryReader reader, bool isHost)
        {
            _ = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            var start = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var end = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (!IsFinite(start) || !IsFinite(end))
            {
                return false;
            }

            SpawnTentacleVisual(start, end);
            return true;
        }

        /// <summary>
        /// Movement modifiers are cleared while the states still exist, because once the dictionary
        /// is emptied Tick has no state left to clear them from.
        /// </summary>
        public static void Reset()
        {
            foreach (var state in StatesByPlayer.Values)
            {
                ClearMoveModifier(state.PlayerId);
            }

            StatesByPlayer.Clear();
            SeenEnemyIds.Clear();
            _enemyMask = -1;
        }

        /// <summary>
        /// Ignores presses for unarmed players, outside an in-level expedition, while dead or
        /// without a damage component, while already active, or while cooling down.
        /// </summary>
        private static void TryTriggerLocal(PlayerAgent player, float now, KeyCode activeKey)
        {
            var playerId = RogueGameplayRuntime.GetPlayerId(player);
            if (!StatesByPlayer.TryGetValue(playerId, out var state) || !state.HasSkill)
            {
                return;
            }

            if (!IsInPlayableExpedition() || !player.Alive || player.Damage == null || state.IsActive(now) || RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                return;
            }

            StartState(player, state, now, false, activeKey);
        }

        /// <summary>
        /// The cooldown and the active window both start at now, so the cooldown runs in parallel
        /// with the window. With Duration 8 and Cooldown 30 triggered at 100, the window ends at
        /// 108 and the skill is ready at 130. Setting NextAttackAt to now lets the first strike
        /// fire on the next host tick.
        /// </summary>
        private static void StartState(PlayerAgent player, State state, float now, bool fromNetwork, KeyCode? activeKey = null)
        {
            state.ReadyAt = now + state.Config.Cooldown;
            state.ActiveUntil = now + state.Config.Duration;
            state.NextAttackAt = now;
            // The modifier expires together with the window, at ActiveUntil.
            if (state.Config.MoveSpeedPercent > 0f)
            {
                ApplyMoveModifier(state.PlayerId, state.ActiveUntil, state.Config.MoveSpeedPercent);
            }

            // Only a local key trigger consumes the key and broadcasts. The config goes out ahead
            // of the trigger because ReceiveNetworkTrigger drops triggers for players without an
            // armed State.
            if (!fromNetwork && activeKey.HasValue)
            {
                RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey.Value);
                SendNetworkConfig(player, state.Config);
                RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.ForbiddenAgitationTrigger, writer =>
                {
                    RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                    writer.Write(now);
                });
            }

            RogueLogger.Info($"[ForbiddenAgitation] Player {state.PlayerId} entered forbidden agitation for {state.Config.Duration:0.#} seconds.");
        }

        /// <summary>
        /// Catches up on missed attacks by advancing NextAttackAt one interval per strike, with at
        /// most four strikes per call. At 5 attacks per second the interval is 0.2 s; after a 0.5 s
        /// stall three strikes fire and NextAttackAt ends 0.1 s ahead of now. A longer backlog
        /// keeps NextAttackAt behind and is worked off four strikes per later tick. The 0.001
        /// tolerance keeps float drift from delaying a strike that is due exactly now.
        /// </summary>
        private static void TickState(PlayerAgent owner, State state, float now)
        {
            var interval = 1f / Mathf.Max(0.1f, state.Config.AttacksPerSecond);
            var guard = 0;
            while (state.IsActive(now) && now + 0.001f >= state.NextAttackAt && guard++ < 4)
            {
                TryReleaseTentacle(owner, state);
                state.NextAttackAt += interval;
            }
        }

        /// <summary>
        /// Starts at chest height with up to 0.35 m of random jitter, so consecutive tentacles do
        /// not coincide. The owner is healed only when the damage call reports success.
        /// </summary>
        private static void TryReleaseTentacle(PlayerAgent owner, State state)
        {
            var enemy = FindNearestEnemy(owner, state.Config.Range);
            var start = owner.Position + Vector3.up * 0.9f + UnityEngine.Random.insideUnitSphere * 0.35f;
            Vector3 end;
            if (enemy != null)
            {
                end = enemy.Position + Vector3.up * 0.8f;
                if (RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, owner, state.Config.Damage, state.Config.Damage * 2f, DamageGearCategoryId, "ForbiddenAgitation"))
                {
                    HealOwner(owner, state.Config.HealPerHit);
                }
            }
            else
            {
                var direction = RandomForwardDirection(owner);
                direction.y = Mathf.Clamp(direction.y, -0.25f, 0.65f);
                direction.Normalize();
                end = start + direction * UnityEngine.Random.Range(5f, state.Config.Range);
            }

            SpawnTentacleVisual(start, end);
            // Payload matches ReceiveNetworkStrike: owner id, an unused ulong, then start and end
            // as xyz floats. The host has already drawn this strike locally.
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.ForbiddenAgitationStrike, writer =>
            {
                writer.Write(RogueGameplayRuntime.GetPlayerId(owner));
                writer.Write(0UL);
                writer.Write(start.x);
                writer.Write(start.y);
                writer.Write(start.z);
                writer.Write(end.x);
                writer.Write(end.y);
                writer.Write(end.z);
            });
        }

        /// <summary>
        /// Picks the live enemy nearest by squared distance that shares the owner's dimension and
        /// lies in the forward hemisphere; returns null if none qualifies.
        /// </summary>
        private static EnemyAgent? FindNearestEnemy(PlayerAgent owner, float range)
        {
            _enemyMask = _enemyMask >= 0 ? _enemyMask : LayerManager.MASK_ENEMY_DAMAGABLE;
            var count = Physics.OverlapSphereNonAlloc(owner.Position, range, EnemyColliders, _enemyMask, QueryTriggerInteraction.UseGlobal);
            // Cleared first so ids left from an earlier search cannot exclude enemies.
            SeenEnemyIds.Clear();

            EnemyAgent? best = null;
            var bestDistance = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(EnemyColliders[i]);
                if (enemy == null || !SeenEnemyIds.Add(enemy.GetInstanceID()) || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }

                if (enemy.DimensionIndex != owner.DimensionIndex || !IsInForwardHemisphere(owner, enemy.Position))
                {
                    continue;
                }

                var distance = (enemy.Position - owner.Position).sqrMagnitude;
                if (distance >= bestDistance)
                {
                    continue;
                }

                best = enemy;
                bestDistance = distance;
            }

            SeenEnemyIds.Clear();
            return best;
        }

        /// <summary>
        /// Compares on the horizontal plane only, so enemies almost directly above or below count
        /// as in front. A dot product of zero or more accepts up to 90 degrees either side, exactly
        /// sideways included.
        /// </summary>
        private static bool IsInForwardHemisphere(PlayerAgent owner, Vector3 worldPosition)
        {
            var toEnemy = worldPosition - owner.Position;
            toEnemy.y = 0f;
            if (toEnemy.sqrMagnitude <= 0.0001f)
            {
                return true;
            }

            return Vector3.Dot(GetPlanarForward(owner), toEnemy.normalized) >= 0f;
        }

        private static Vector3 RandomForwardDirection(PlayerAgent owner)
        {
            var forward = GetPlanarForward(owner);
            var yaw = UnityEngine.Random.Range(-90f, 90f);
            var direction = Quaternion.AngleAxis(yaw, Vector3.up) * forward;
            return direction;
        }

        /// <summary>
        /// Uses the camera forward when there is a camera, otherwise the transform. It is
        /// flattened, and when looking straight up or down it falls back to world forward so the
        /// result is never a zero vector.
        /// </summary>
        private static Vector3 GetPlanarForward(PlayerAgent owner)
        {
            var forward = owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.0001f)
            {
                forward = Vector3.forward;
            }

            return forward.normalized;
        }

        /// <summary>
        /// Caps the new health at HealthMax and sends nothing when the gain is 0.01 or less, as at
        /// full health. Health 95 of 100 with amount 10 sends 100. Exceptions go to a rate-limited
        /// log rather than escaping into the tick.
        /// </summary>
        private static void HealOwner(PlayerAgent owner, float amount)
        {
            try
            {
                if (owner.Damage == null || amount <= 0f)
                {
                    return;
                }

                var before = owner.Damage.Health;
                var nextHealth = Mathf.Min(owner.Damage.HealthMax, before + amount);
                if (nextHealth <= before + 0.01f)
                {
                    return;
                }

                owner.Damage.SendSetHealth(nextHealth);
                RogueGameplayRuntime.OnPlayerHealthAdded(owner, "ForbiddenAgitationHit");
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ForbiddenAgitationHeal", "[ForbiddenAgitation] Heal failed: " + ex.Message, 2f);
            }
        }

        /// <summary>
        /// Visual failures are caught and logged so a failing spawn cannot stop damage or
        /// broadcasting for the strike.
        /// </summary>
        private static void SpawnTentacleVisual(Vector3 start, Vector3 end)
        {
            try
            {
                RogueNativeTentacleLash.Spawn(start, end);
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ForbiddenAgitationVisual", "[ForbiddenAgitation] Tentacle visual failed: " + ex.Message, 2f);
            }
        }

        /// <summary>
        /// One source id per player, the same id ClearMoveModifier removes. The refresh request
        /// follows the change so the new speed is picked up.
        /// </summary>
        private static void ApplyMoveModifier(ulong playerId, float expiresAt, float moveSpeedPercent)
        {
            RogueGameplayRuntime.Modifiers?.AddOrReplace(new RogueModifier
            {
                SourceId = MoveModifierSource(playerId),
                Kind = RogueModifierKind.MovementSpeed,
                Percent = moveSpeedPercent,
                Stacks = 1,
                ExpiresAt = expiresAt
            });
            RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
        }

        private static void ClearMoveModifier(ulong playerId)
        {
            RogueGameplayRuntime.Modifiers?.ClearSource(MoveModifierSource(playerId));
        }

        private static string MoveModifierSource(ulong playerId)
        {
            return $"card:ForbiddenAgitation:{playerId}";
        }

        private static State GetOrCreateState(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out var state))
            {
                state = new State { PlayerId = playerId };
                StatesByPlayer[playerId] = state;
            }

            return state;
        }

        /// <summary>
        /// Clamps each field to a fixed range: Duration 0.1–60 s, Range 1–60 m, AttacksPerSecond
        /// 1–30, MoveSpeedPercent 0–3. Cooldown and Damage have only a 0.1 floor and HealPerHit
        /// only a 0 floor. For example, AttacksPerSecond 0 becomes 1 and Range 100 becomes 60.
        /// </summary>
        private static RogueForbiddenAgitationConfig Normalize(RogueForbiddenAgitationConfig config)
        {
            return new RogueForbiddenAgitationConfig
            {
                Duration = Mathf.Clamp(config.Duration, 0.1f, 60f),
                Cooldown = Mathf.Max(0.1f, config.Cooldown),
                Range = Mathf.Clamp(config.Range, 1f, 60f),
                Damage = Mathf.Max(0.1f, config.Damage),
                AttacksPerSecond = Mathf.Clamp(config.AttacksPerSecond, 1f, 30f),
                HealPerHit = Mathf.Max(0f, config.HealPerHit),
                MoveSpeedPercent = Mathf.Clamp(config.MoveSpeedPercent, 0f, 3f)
            };
        }

        /// <summary>
        /// If querying the game state throws, activation is treated as allowed rather than blocked.
        /// </summary>
        private static bool IsInPlayableExpedition()
        {
            try
            {
                return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Guards against NaN or infinite coordinates from a network payload before they are used
        /// as positions.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Field order here defines the layout ReceiveNetworkConfig reads back, so the two must
        /// change together.
        /// </summary>
        private static void SendNetworkConfig(PlayerAgent player, RogueForbiddenAgitationConfig config)
        {
            RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.ForbiddenAgitationConfig, writer =>
            {
                writer.Write(RogueGameplayRuntime.GetPlayerId(player));
                writer.Write(0UL);
                writer.Write(config.Duration);
                writer.Write(config.Cooldown);
                writer.Write(config.Range);
                writer.Write(config.Damage);
                writer.Write(config.AttacksPerSecond);
                writer.Write(config.HealPerHit);
                writer.Write(config.MoveSpeedPercent);
            });
        }

        /// <summary>
        /// Logs at most once per second of unscaled time, so pausing or time scaling does not
        /// change the throttle.
        /// </summary>
        private static void LogBlocked(string message)
        {
            if (Time.unscaledTime < _lastBlockedLogAt + 1f)
            {
                return;
            }

            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info($"[ForbiddenAgitation] {message}");
        }
    }

    /// <summary>
    /// Self-destroying line effect. Initialize must be called after the component is added to
    /// create the LineRenderer; Update then animates it and destroys the object once it is 0.38 s
    /// old.
    /// </summary>
    public sealed class ForbiddenAgitationTentacleVisual : MonoBehaviour
    {
        private static Material? _sharedMaterial;
        private LineRenderer? _line;
        private Vector3 _start;
        private Vector3 _end;
        private float _age;
        private float _seed;

        public ForbiddenAgitationTentacleVisual(IntPtr ptr) : base(ptr)
        {
        }

        public void Initialize(Vector3 start, Vector3 end)
        {
            _start = start;
            _end = end;
            _seed = UnityEngine.Random.Range(0f, 100f);

            _line = gameObject.AddComponent<LineRenderer>();
            _line.positionCount = 10;
            _line.useWorldSpace = true;
            _line.widthMultiplier = 0.055f;
            _line.numCapVertices = 2;
            // One material is created on first use and shared by every instance.
            _sharedMaterial ??= new Material(Shader.Find("Sprites/Default")) { color = new Color(0.55f, 0.03f, 0.02f, 0.95f) };
            _line.sharedMaterial = _sharedMaterial;
            _line.startColor = new Color(1f, 0.26f, 0.06f, 0.95f);
            _line.endColor = new Color(0.24f, 0.01f, 0.01f, 0.25f);
            UpdateLine();
        }

        /// <summary>
        /// If Initialize was never called, _line stays null and nothing is drawn, but the age still
        /// advances and the object is still destroyed.
        /// </summary>
        public void Update()
        {
            _age += Time.deltaTime;
            if (_age >= 0.38f)
            {
                Destroy(gameObject);
                return;
            }

            UpdateLine();
        }

        /// <summary>
        /// Builds a basis across the strike: side is horizontal unless the strike is vertical, when
        /// it falls back to world right, and lift is perpendicular to both. Taper rises from 0 to 1
        /// at mid-life and returns to 0 at 0.38 s, so the wave and the arc swell and settle. At age
        /// 0.19 the midpoint is lifted 0.08 m and sways by up to 0.14 m.
        /// </summary>
        private void UpdateLine()
        {
            if (_line == null)
            {
                return;
            }

            var delta = _end - _start;
            var length = delta.magnitude;
            var forward = length > 0.001f ? delta / length : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, forward);
            if (side.sqrMagnitude < 0.001f)
            {
                side = Vector3.right;
            }

            side.Normalize();
            var lift = Vector3.Cross(forward, side).normalized;
            var taper = Mathf.Sin(Mathf.Clamp01(_age / 0.38f) * Mathf.PI);
            for (var i = 0; i < _line.positionCount; i++)
            {
                // Spreads the ten points evenly from start (t 0) to end (t 1).
                var t = i / (float)(_line.positionCount - 1);
                var wave = Mathf.Sin(_seed + t * 18f + _age * 30f) * 0.14f * taper;
                var arc = Mathf.Sin(t * Mathf.PI) * 0.08f * taper;
                _line.SetPosition(i, Vector3.Lerp(_start, _end, t) + side * wave + lift * arc);
            }
        }
    }
}
