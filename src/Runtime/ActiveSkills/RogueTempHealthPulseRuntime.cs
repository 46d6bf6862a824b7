/*
 * Runs a per-player active skill that staggers nearby reachable enemies and grants temporary
 * health to players in range, then starts a cooldown. Configs reach StatesByPlayer through
 * ArmForLocalPlayer or ReceiveNetworkConfig, and NormalizeConfig clamps each one on the way in. A
 * local key press goes Tick, then TryTriggerLocalPulse, then CanTrigger, then ExecutePulse, which
 * sets the cooldown and sends config and trigger messages. The host runs the same ExecutePulse for
 * received triggers using its own clock. Kills can pull the cooldown earlier, and a state armed
 * under the fallback id 1 is moved to the real id when it is first looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.UI;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    /// <summary>
    /// Skill tunables; the field order here matches the wire order used by SendNetworkConfig and
    /// ReceiveNetworkConfig.
    /// </summary>
    public sealed class RogueTempHealthPulseConfig
    {
        public float Cooldown { get; set; } = 20f;
        public float Radius { get; set; } = 30f;
        public float TempHealthAmount { get; set; } = 25f;
        public float MaxTempHealth { get; set; } = 25f;
        public float TempHealthDecayPerSecond { get; set; } = 1f;
        /// <summary>
        /// NormalizeConfig passes this through unclamped, so the default -1 reaches
        /// TempHealthRuntime.AddTempHealth as is.
        /// </summary>
        public float TempHealthDuration { get; set; } = -1f;
        public float StaggerDamage { get; set; } = 9999f;
        public bool IncludeSelf { get; set; } = true;
        public bool OnlyActiveEnemies { get; set; } = true;
        /// <summary>
        /// Defaults to 0, so OnEnemyKilled changes nothing unless a config sets it.
        /// </summary>
        public float CooldownReductionOnKill { get; set; }
    }

    public static class RogueTempHealthPulseRuntime
    {
        /// <summary>
        /// Keyed by player id; may briefly hold the fallback key 1 until TryGetStateForPlayer moves
        /// it.
        /// </summary>
        private static readonly Dictionary<ulong, RogueTempHealthPulseState> StatesByPlayer = new Dictionary<ulong, RogueTempHealthPulseState>();
        /// <summary>
        /// Cached layer mask; 0 means it has not been resolved yet.
        /// </summary>
        private static int _pulseWorldMask;
        /// <summary>
        /// Unscaled time of the last blocked-activation message, used for LogBlocked's one-second
        /// throttle.
        /// </summary>
        private static float _lastBlockedLogAt;

        public static int StateCount => StatesByPlayer.Count;

        /// <summary>
        /// Scans every state, so a state that exists but was never configured does not count.
        /// </summary>
        public static bool HasAnySkill
        {
            get
            {
                foreach (RogueTempHealthPulseState state in StatesByPlayer.Values)
                {
                    if (state.HasSkill)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static void ArmForLocalPlayer(RogueTempHealthPulseConfig config)
        {
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId))
            {
                // With no known local id, the state is parked under 1; TryGetStateForPlayer
                // re-keys it once the real id appears.
                playerId = 1UL;
            }

            RogueTempHealthPulseConfig normalized = NormalizeConfig(config);
            RogueTempHealthPulseState state = GetOrCreateState(playerId);
            state.Configure(playerId, normalized);
            // The normalized copy is broadcast, so receivers normalize values that are already in
            // range.
            SendNetworkConfig(playerId, normalized);

            RogueLogger.Info(
                $"[TempHealthPulse] Armed for player {playerId}. Radius={normalized.Radius:0.#}m, temp={normalized.TempHealthAmount:0.#}/{normalized.MaxTempHealth:0.#}, decay={normalized.TempHealthDecayPerSecond:0.##}/s, cooldown={normalized.Cooldown:0.#}s, kill CDR={normalized.CooldownReductionOnKill:0.#}s.");
        }

        public static void Tick(float now, KeyCode activeKey)
        {
            if (!HasAnySkill)
            {
                return;
            }

            Player.PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
            // LogBlocked is passed as the callback for messages about why the key press was
            // rejected.
            if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, player, "TempHealthPulse", LogBlocked))
            {
                return;
            }

            TryTriggerLocalPulse(now, activeKey);
        }

        public static string GetStatusText(float now)
        {
            if (!HasAnySkill)
            {
                return string.Empty;
            }

            RogueTempHealthPulseState? state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return string.Empty;
            }

            // A remaining time of 0 or less counts as ready; otherwise it is shown with one
            // decimal.
            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            return remaining <= 0f
                ? RogueLocalization.Pick("Pulse READY", "脉冲就绪")
                : RogueLocalization.Format("Pulse CD {0:0.0}s", "脉冲冷却 {0:0.0}秒", remaining);
        }

        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            if (!HasAnySkill)
            {
                return false;
            }

            // The local state is resolved the same way as in GetStatusText, falling back to any
            // armed state.
            RogueTempHealthPulseState? state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return false;
            }

            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            bool ready = remaining <= 0.0f;
            status = new ActiveSkillHudStatus(
                "emergency_pulse",
                RogueLocalization.Pick("EMERGENCY PULSE", "应急脉冲"),
                ready ? RogueLocalization.Pick("READY", "就绪") : RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", remaining),
                ready,
                false,
                false,
                remaining,
                state.Config.Cooldown,
                0.0f,
                0.1f,
                new Color(0.35f, 0.92f, 0.95f, 1f),
                20,
                0,
                0);
            return true;
        }

        public static void Reset()
        {
            // Drops every state, so all configs and cooldowns are lost; the cached layer mask and
            // log throttle are kept.
            StatesByPlayer.Clear();
        }

        public static bool ReceiveNetworkConfig(BinaryReader reader, bool isHost)
        {
            // Read order must mirror SendNetworkConfig: player id, a discarded ulong, seven
            // floats, two bools, then an optional float.
            ulong playerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            // The whole payload is read before the player check, so the reader is fully consumed
            // even when the message is rejected.
            var config = NormalizeConfig(new RogueTempHealthPulseConfig
            {
                Cooldown = reader.ReadSingle(),
                Radius = reader.ReadSingle(),
                TempHealthAmount = reader.ReadSingle(),
                MaxTempHealth = reader.ReadSingle(),
                TempHealthDecayPerSecond = reader.ReadSingle(),
                TempHealthDuration = reader.ReadSingle(),
                StaggerDamage = reader.ReadSingle(),
                IncludeSelf = reader.ReadBoolean(),
                OnlyActiveEnemies = reader.ReadBoolean(),
                CooldownReductionOnKill = reader.BaseStream.Position + sizeof(float) <= reader.BaseStream.Length ? reader.ReadSingle() : 0f
            });

            // An id of 0 is never stored; the bridge decides whether this peer should hold state
            // for that player.
            if (playerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(playerId, isHost))
            {
                return false;
            }

            GetOrCreateState(playerId).Configure(playerId, config);
            RogueLogger.Info($"[TempHealthPulse] Network config applied for player {playerId}. Host={isHost}.");
            return true;
        }

        public static bool ReceiveNetworkTrigger(BinaryReader reader, bool isHost)
        {
            // Payload is the owner id, a second ulong and the sender's Time.time, and the last two
            // are discarded.
            ulong playerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            _ = reader.ReadSingle();
            // Only the host executes network triggers; clients return false after reading the
            // payload.
            if (!isHost || playerId == 0)
            {
                return false;
            }

            if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out Player.PlayerAgent player) || player == null)
            {
                RogueLogger.InfoRateLimited($"TempHealthPulseNetworkNoPlayer:{playerId}", $"[TempHealthPulse] Host could not resolve network trigger owner {playerId}.", 2f);
                return false;
            }

            // The host needs a config received earlier for this player, which is why ExecutePulse
            // sends the config before the trigger.
            if (!TryGetStateForPlayer(playerId, out RogueTempHealthPulseState state) || state == null || !state.HasSkill)
            {
                RogueLogger.InfoRateLimited($"TempHealthPulseNetworkNoConfig:{playerId}", $"[TempHealthPulse] Host received trigger without config for player {playerId}.", 2f);
                return false;
            }

            // Host time is used, so a sender clock that runs ahead or behind cannot shift the
            // cooldown.
            return ExecutePulse(player, playerId, state, Time.time, true, null);
        }

        /// <summary>
        /// Returns a new clamped copy and leaves the input untouched. MaxTempHealth falls back to
        /// TempHealthAmount when it is 0 or less. For example, amount 40 with max 0 gives max 40,
        /// and amount 0 with max 0 gives 0.1. StaggerDamage is at least 1, and Cooldown and Radius
        /// are at least 0.1.
        /// </summary>
        private static RogueTempHealthPulseConfig NormalizeConfig(RogueTempHealthPulseConfig config)
        {
            return new RogueTempHealthPulseConfig
            {
                Cooldown = Mathf.Max(0.1f, config.Cooldown),
                Radius = Mathf.Max(0.1f, config.Radius),
                TempHealthAmount = Mathf.Max(0f, config.TempHealthAmount),
                MaxTempHealth = Mathf.Max(0.1f, config.MaxTempHealth > 0f ? config.MaxTempHealth : config.TempHealthAmount),
                TempHealthDecayPerSecond = Mathf.Max(0f, config.TempHealthDecayPerSecond),
                TempHealthDuration = config.TempHealthDuration,
                StaggerDamage = Mathf.Max(1f, config.StaggerDamage),
                IncludeSelf = config.IncludeSelf,
                OnlyActiveEnemies = config.OnlyActiveEnemies,
                CooldownReductionOnKill = Mathf.Max(0f, config.CooldownReductionOnKill)
            };
        }

        public static void OnEnemyKilled(ulong playerId)
        {
            // Player id 0 and players without an armed state are ignored; the lookup may also
            // re-key a fallback state.
            if (playerId == 0 || !TryGetStateForPlayer(playerId, out RogueTempHealthPulseState state) || state == null || !state.HasSkill)
            {
                return;
            }

            float reduction = Mathf.Max(0f, state.Config.CooldownReductionOnKill);
            if (reduction <= 0f)
            {
                return;
            }

            float oldReadyAt = state.ReadyAt;
            // Pulls ReadyAt earlier but never below the current time. For example, at time 100
            // with ReadyAt 115 and a reduction of 5, ReadyAt becomes 110. With ReadyAt 102 it
            // becomes 100, which means ready.
            state.ReadyAt = Mathf.Max(Time.time, state.ReadyAt - reduction);
            // Logs only when ReadyAt actually moved, so kills during a finished cooldown stay
            // silent.
            if (state.ReadyAt < oldReadyAt - 0.001f)
            {
                RogueLogger.InfoRateLimited(
                    $"TempHealthPulseKillCdr:{playerId}",
                    $"[TempHealthPulse] Kill reduced cooldown by {reduction:0.#}s. Remaining={Mathf.Max(0f, state.ReadyAt - Time.time):0.#}s.",
                    1.0f);
            }
        }

        /// <summary>
        /// A newly created state has HasSkill false until Configure runs on it.
        /// </summary>
        private static RogueTempHealthPulseState GetOrCreateState(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out RogueTempHealthPulseState? state))
            {
                state = new RogueTempHealthPulseState
                {
                    PlayerId = playerId
                };
                StatesByPlayer[playerId] = state;
            }

            return state;
        }

        /// <summary>
        /// Returns the exact local entry even if it is unarmed, so callers still check HasSkill.
        /// Otherwise it returns the first armed state in dictionary order.
        /// </summary>
        private static RogueTempHealthPulseState? ResolveLocalState()
        {
            if (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId) &&
                StatesByPlayer.TryGetValue(playerId, out RogueTempHealthPulseState? exactState))
            {
                return exactState;
            }

            foreach (RogueTempHealthPulseState state in StatesByPlayer.Values)
            {
                if (state.HasSkill)
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks run in order: local player, then armed state, then CanTrigger; each failure is
        /// logged through the throttled LogBlocked.
        /// </summary>
        private static void TryTriggerLocalPulse(float now, KeyCode activeKey)
        {
            if (!TryResolveLocalPlayer(out Player.PlayerAgent player, out ulong playerId) || player == null)
            {
                LogBlocked("Pulse key ignored: no local player.");
                return;
            }

            if (!TryGetStateForPlayer(playerId, out RogueTempHealthPulseState state) || state == null || !state.HasSkill)
            {
                LogBlocked("Pulse key ignored: no TempHealthPulse card active.");
                return;
            }

            if (!CanTrigger(player, state, now, out string reason))
            {
                LogBlocked(reason);
                return;
            }

            ExecutePulse(player, playerId, state, now, false, activeKey);
        }

        /// <summary>
        /// Shared by local and host-side network activations; it returns true once it starts.
        /// </summary>
        private static bool ExecutePulse(Player.PlayerAgent player, ulong playerId, RogueTempHealthPulseState state, float now, bool fromNetwork, KeyCode? activeKey)
        {
            if (!fromNetwork && activeKey.HasValue)
            {
                // The key is marked consumed first, and only for local activations.
                RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey.Value);
            }

            // The cooldown is set before any effects are applied; on the host, now is the host's
            // Time.time.
            state.ReadyAt = now + state.Config.Cooldown;
            // A pulse run from the network sends nothing; a local one sends config first, then the
            // trigger, so the host has state when the trigger arrives.
            if (!fromNetwork)
            {
                SendNetworkConfig(playerId, state.Config);
                SendNetworkTrigger(player);
            }

            RogueActiveSkillSfx.PlayEmergencyPulseStart(player);
            // Enemies are staggered before allies are shielded; both counts are used only for the
            // log line.
            int staggered = ApplyEnemyStaggerPulse(player, state.Config);
            int shielded = ApplyFriendlyTempHealth(player, state.Config);
            RogueLogger.Info($"[TempHealthPulse] {(fromNetwork ? "Host executed network" : "Local")} pulse for player {playerId}. EnemiesStaggered={staggered}, AlliesShielded={shielded}, Cooldown={state.Config.Cooldown:0.#}s.");
            return true;
        }

        /// <summary>
        /// If no armed state exists under this id, an armed state under the fallback id 1 is
        /// re-keyed to it, unless the local id is known and differs. This covers the fallback id 1
        /// becoming the real local id.
        /// </summary>
        private static bool TryGetStateForPlayer(ulong playerId, out RogueTempHealthPulseState? state)
        {
            // An armed entry under the exact id wins; an unarmed entry falls through and may be
            // overwritten by migration.
            if (StatesByPlayer.TryGetValue(playerId, out state) && state.HasSkill)
            {
                return true;
            }

            ulong oldPlayerId = 0UL;
            RogueTempHealthPulseState? migrated = null;
            foreach (KeyValuePair<ulong, RogueTempHealthPulseState> item in StatesByPlayer)
            {
                // Only key 1 is treated as the fallback id.
                if (item.Key == 1UL && item.Value.HasSkill)
                {
                    oldPlayerId = item.Key;
                    migrated = item.Value;
                    break;
                }
            }

            // Migration happens when no local id is known or the requested id is the local one.
            // For example, a state armed under 1, with the local id later known as 7, is moved to
            // key 7 with PlayerId 7. A host lookup for a remote id such as 9 does not take it.
            if (migrated != null && (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localPlayerId) || localPlayerId == playerId))
            {
                StatesByPlayer.Remove(oldPlayerId);
                migrated.PlayerId = playerId;
                StatesByPlayer[playerId] = migrated;
                state = migrated;
                return true;
            }

            state = null;
            return false;
        }

        private static int ApplyEnemyStaggerPulse(Player.PlayerAgent source, RogueTempHealthPulseConfig config)
        {
            int staggered = 0;
            // Candidates come from the gameplay helper within Radius and are filtered again here
            // for life, activity and line of sight.
            foreach (Enemies.EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(source, config.Radius))
            {
                if (!IsLivingEnemy(enemy) || !RogueGameplayRuntime.IsActiveEnemy(enemy) || !CanPulseReachEnemy(source, enemy))
                {
                    continue;
                }

                // Only successful forced staggers are counted.
                if (RogueGameplayRuntime.TryForceStaggerEnemy(enemy, source, config.StaggerDamage, "TempHealthPulse"))
                {
                    staggered++;
                }
            }

            return staggered;
        }

        private static bool CanPulseReachEnemy(Player.PlayerAgent source, Enemies.EnemyAgent enemy)
        {
            try
            {
                Vector3 targetPosition = ResolveEnemyPulseTargetPosition(enemy);
                // A near-zero target means ResolveEnemyPulseTargetPosition fell back to
                // Vector3.zero for a null enemy, so the enemy is skipped.
                if (targetPosition.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }

                Vector3 origin = ResolvePulseOrigin(source, targetPosition);
                Vector3 direction = targetPosition - origin;
                // Origin and target coincide, so there is nothing to block and the enemy counts as
                // reachable.
                if (direction.sqrMagnitude <= 0.0001f)
                {
                    return true;
                }

                // Trigger colliders are ignored, and a clear line means reachable.
                if (!Physics.Linecast(origin, targetPosition, out RaycastHit hit, GetPulseWorldMask(), QueryTriggerInteraction.Ignore))
                {
                    return true;
                }

                // When something is hit, the enemy is reachable only if the hit collider belongs
                // to that same enemy.
                return IsTargetEnemyCollider(hit.collider, enemy);
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    "TempHealthPulse:VisibilityCheck",
                    "[TempHealthPulse] Enemy visibility check failed; skipping target. " + ex.Message,
                    2f);
                return false;
            }
        }

        private static Vector3 ResolvePulseOrigin(Player.PlayerAgent source, Vector3 targetPosition)
        {
            // Starts 1.45 m above the player's position and moves 0.35 m toward the target. For
            // example, a player at the origin aiming at (10, 1.45, 0) gives (0.35, 1.45, 0).
            Vector3 origin = source.Position + Vector3.up * 1.45f;
            try
            {
                Vector3 toTarget = targetPosition - origin;
                if (toTarget.sqrMagnitude > 0.001f)
                {
                    origin += toTarget.normalized * 0.35f;
                }
            }
            catch
            {
            }

            return origin;
        }

        private static Vector3 ResolveEnemyPulseTargetPosition(Enemies.EnemyAgent enemy)
        {
            try
            {
                // Uses the bounds center of the first enabled collider found on the enemy or its
                // children.
                Collider[] colliders = enemy.GetComponentsInChildren<Collider>();
                foreach (Collider collider in colliders)
                {
                    if (collider != null && collider.enabled)
                    {
                        return collider.bounds.center;
                    }
                }
            }
            catch
            {
            }

            // Fallback is 1 m above the enemy position, or Vector3.zero for a null enemy, which
            // CanPulseReachEnemy rejects.
            return enemy != null ? enemy.Position + Vector3.up : Vector3.zero;
        }

        private static int GetPulseWorldMask()
        {
            // Once a nonzero mask is cached, later calls return it directly.
            if (_pulseWorldMask != 0)
            {
                return _pulseWorldMask;
            }

            _pulseWorldMask = LayerMask.GetMask(
                "Default",
                "Default_NoGraph",
                "Default_BlockGraph",
                "Dynamic",
                "ProjectileBlocker");
            // If none of the named layers exist, all layers are used, and the cache stays 0 so the
            // lookup is retried on the next call.
            return _pulseWorldMask == 0 ? ~0 : _pulseWorldMask;
        }

        private static bool IsTargetEnemyCollider(Collider collider, Enemies.EnemyAgent target)
        {
            if (collider == null || target == null)
            {
                return false;
            }

            try
            {
                // First check: an EnemyAgent on the collider or a parent, matched by enemy key
                // rather than by reference.
                Enemies.EnemyAgent? direct = collider.GetComponentInParent<Enemies.EnemyAgent>();
                if (direct != null && RogueGameplayRuntime.GetEnemyKey(direct) == RogueGameplayRuntime.GetEnemyKey(target))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Second check: a ColliderMaterial on the collider or a parent, else an
                // IDamageable on the collider. The base damageable's agent is preferred, and it is
                // compared by enemy key.
                ColliderMaterial? material = collider.GetComponent<ColliderMaterial>() ?? collider.GetComponentInParent<ColliderMaterial>();
                IDamageable? damageable = material?.Damageable ?? collider.GetComponent<IDamageable>();
                Agents.Agent? agent = damageable?.GetBaseDamagable()?.GetBaseAgent() ?? damageable?.GetBaseAgent();
                return agent is Enemies.EnemyAgent enemy && RogueGameplayRuntime.GetEnemyKey(enemy) == RogueGameplayRuntime.GetEnemyKey(target);
            }
            catch
            {
                // Any failure in this check counts as a blocking hit, not a match.
                return false;
            }
        }

        private static int ApplyFriendlyTempHealth(Player.PlayerAgent source, RogueTempHealthPulseConfig config)
        {
            int changed = 0;
            // Alive players within Radius of the source are shielded; there is no line-of-sight
            // check, unlike enemies.
            foreach (Player.PlayerAgent player in RogueGameplayRuntime.Players)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                // The source player is recognised by player id, and it is skipped only when
                // IncludeSelf is false.
                bool sourcePlayer = RogueGameplayRuntime.GetPlayerId(player) == RogueGameplayRuntime.GetPlayerId(source);
                if (!config.IncludeSelf && sourcePlayer)
                {
                    continue;
                }

                // Distance is the full 3D distance between positions, so height differences count
                // toward Radius.
                if (Vector3.Distance(source.Position, player.Position) > config.Radius)
                {
                    continue;
                }

                TempHealthRuntime.AddTempHealth(player, config.TempHealthAmount, config.MaxTempHealth, config.TempHealthDecayPerSecond, config.TempHealthDuration, true);
                changed++;
            }

            return changed;
        }

        private static bool TryResolveLocalPlayer(out Player.PlayerAgent? player, out ulong playerId)
        {
            player = null;
            playerId = 0UL;

            try
            {
                // The player manager's local agent is preferred and registered. An id of 0 then
                // returns false without trying the fallback below.
                if (Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent? local) && local != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(local);
                    player = local;
                    playerId = RogueGameplayRuntime.GetPlayerId(local);
                    return playerId != 0UL;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[TempHealthPulse] Failed to resolve local player.", ex);
            }

            // Fallback: a known local id is matched against registered players. The out id is set
            // even if no agent is found and false is returned.
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out playerId))
            {
                return false;
            }

            foreach (Player.PlayerAgent candidate in RogueGameplayRuntime.Players)
            {
                if (candidate != null && RogueGameplayRuntime.GetPlayerId(candidate) == playerId)
                {
                    player = candidate;
                    return true;
                }
            }

            return false;
        }

        private static bool CanTrigger(Player.PlayerAgent player, RogueTempHealthPulseState state, float now, out string reason)
        {
            // Checks run in order: expedition state, input guard, player availability, then
            // cooldown. The first failure supplies the reason passed to LogBlocked.
            if (!IsInPlayableExpedition())
            {
                reason = "Pulse blocked: not in a playable expedition state.";
                return false;
            }

            if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out string inputReason))
            {
                reason = "Pulse blocked: " + inputReason;
                return false;
            }

            if (player == null || !player.Alive || player.Damage == null)
            {
                reason = "Pulse blocked: player is dead or unavailable.";
                return false;
            }

            // Cooldown is judged by RogueDeveloperActiveSkillCooldown, which also receives the
            // player.
            if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                reason = $"Pulse blocked: cooldown {state.ReadyAt - now:0.0}s.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        private static bool IsInPlayableExpedition()
        {
            try
            {
                // Playable means in an expedition and in the InLevel state. If the query throws,
                // activation is allowed.
                return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                return true;
            }
        }

        private static bool IsLivingEnemy(Enemies.EnemyAgent enemy)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            try
            {
                // Requires positive health on top of Alive; if reading Damage throws, the enemy is
                // treated as living.
                return enemy.Damage != null && enemy.Damage.Health > 0f;
            }
            catch
            {
                return true;
            }
        }

        private static void LogBlocked(string message)
        {
            // At most one blocked message is logged per unscaled second, and messages in between
            // are dropped.
            if (Time.unscaledTime < _lastBlockedLogAt + 1f)
            {
                return;
            }

            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info("[TempHealthPulse] " + message);
        }

        private static void SendNetworkConfig(ulong playerId, RogueTempHealthPulseConfig config)
        {
            // Layout is the player id, a zero ulong the receiver discards, seven floats, two bools
            // and the kill reduction float.
            RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.TempHealthPulseConfig, writer =>
            {
                writer.Write(playerId);
                writer.Write(0UL);
                writer.Write(config.Cooldown);
                writer.Write(config.Radius);
                writer.Write(config.TempHealthAmount);
                writer.Write(config.MaxTempHealth);
                writer.Write(config.TempHealthDecayPerSecond);
                writer.Write(config.TempHealthDuration);
                writer.Write(config.StaggerDamage);
                writer.Write(config.IncludeSelf);
                writer.Write(config.OnlyActiveEnemies);
                writer.Write(config.CooldownReductionOnKill);
            });
        }

        private static void SendNetworkTrigger(Player.PlayerAgent player)
        {
            // The owner is written first, then the sender's Time.time, which the host reads and
            // ignores.
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.TempHealthPulseTrigger, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(Time.time);
            });
        }
    }

    /// <summary>
    /// Per-player skill state. HasSkill becomes true only through Configure, and ReadyAt is an
    /// absolute Time.time value where 0 means ready.
    /// </summary>
    public sealed class RogueTempHealthPulseState
    {
        public ulong PlayerId { get; set; }
        public bool HasSkill { get; set; }
        public float ReadyAt { get; set; }
        public RogueTempHealthPulseConfig Config { get; private set; } = new RogueTempHealthPulseConfig();

        public void Configure(ulong playerId, RogueTempHealthPulseConfig config)
        {
            PlayerId = playerId;
            HasSkill = true;
            Config = config;
        }

        /// <summary>
        /// Disarms the state and restores a default config, without removing it from
        /// StatesByPlayer.
        /// </summary>
        public void Reset()
        {
            HasSkill = false;
            ReadyAt = 0f;
            Config = new RogueTempHealthPulseConfig();
        }
    }
}
