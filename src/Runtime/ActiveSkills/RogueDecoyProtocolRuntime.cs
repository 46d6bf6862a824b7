/*
 * Runs the active decoy skill: a player who presses the skill key gains temporary health, forces
 * nearby enemies to target them, and speeds up every enemy for a short time. When the player goes
 * down, a death explosion damages nearby enemies and other players. Per-player state lives in one
 * static dictionary keyed by player id, which arming, network config messages, the per-frame Tick,
 * the HUD queries and the life-state listeners all read and write. A local trigger sends the
 * config and then a trigger message, and the host runs the effect for remote owners. Reset
 * unsubscribes the listeners and drops every state.
 */
using System;
using System.Collections.Generic;

using AIGraph;

using Agents;

using QualeTra.Core;

using QualeTra.Networking;

using QualeTra.Localization;

using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public static class RogueDecoyProtocolRuntime
    {
        /// <summary>
        /// Seconds between periodic rebroadcasts of the local player's config in TickConfigSync.
        /// </summary>
        private const float ConfigSyncInterval = 5f;
        /// <summary>
        /// One state per player id. A state armed before the local id is known sits under id 1
        /// until TryGetStateForPlayer moves it to the real id.
        /// </summary>
        private static readonly Dictionary<ulong, RogueDecoyProtocolState> StatesByPlayer = new();
        /// <summary>
        /// Unscaled time of the last blocked-key log line. LogBlocked uses it to allow at most one
        /// such line per second across all messages.
        /// </summary>
        private static float _lastBlockedLogAt;
        /// <summary>
        /// Game time at which TickConfigSync may next rebroadcast. Reset sets it to zero so the
        /// first Tick after a reset sends at once.
        /// </summary>
        private static float _nextConfigSyncAt;
        /// <summary>
        /// Guards EnsureSubscribed and RemoveSubscription so the life-state listeners are added at
        /// most once.
        /// </summary>
        private static bool _subscribed;

        public static int StateCount => StatesByPlayer.Count;

        /// <summary>
        /// True when at least one stored state is armed. Tick and the status getters use it as a
        /// cheap early exit.
        /// </summary>
        public static bool HasAnySkill
        {
            get
            {
                foreach (RogueDecoyProtocolState state in StatesByPlayer.Values)
                {
                    if (state.HasSkill)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Arms the skill for the local player and announces it. If the local id cannot be read
        /// yet, the state is stored under id 1, and TryGetStateForPlayer later moves it to the real
        /// id on first use.
        /// </summary>
        public static void ArmForLocalPlayer(RogueDecoyProtocolConfig config)
        {
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId))
            {
                playerId = 1;
            }

            RogueDecoyProtocolConfig normalized = NormalizeConfig(config);
            RogueDecoyProtocolState state = GetOrCreateState(playerId);
            state.Configure(playerId, normalized);
            // Records the player's position and course node now, so a death explosion has a center
            // even if the player goes down before ever triggering.
            UpdateLastKnownState(state, RogueGameplayRuntime.TryGetLocalPlayer());
            EnsureSubscribed();
            // Refreshes the life-state player list after subscribing, so the downed and alive
            // listeners can see the players that now hold the skill.
            PlayerLifeStateRuntime.RefreshKnownPlayers("DecoyProtocolArm");
            // Broadcasts the normalized config, so the host holds it before any trigger message
            // arrives.
            SendNetworkConfig(playerId, normalized);

            RogueLogger.Info($"[DecoyProtocol] Armed for player {playerId}. TempHealth={normalized.TempHealthAmount:0.#}/{normalized.MaxTempHealth:0.#}, duration={normalized.ActiveDuration:0.#}s, deathExplosion={normalized.DeathExplosionDamage:0.#}/{normalized.DeathExplosionRadius:0.#}m, cooldown={normalized.Cooldown:0.#}s.");
        }

        /// <summary>
        /// Per-frame driver. It maintains and ends active effects for every state, throttles config
        /// rebroadcasts, and only then checks the activation key. A blocked key press therefore
        /// never stops timers from advancing.
        /// </summary>
        public static void Tick(float now, KeyCode activeKey)
        {
            if (!HasAnySkill)
            {
                return;
            }

            MaintainActiveDecoys(now);
            TickConfigSync(now);

            Player.PlayerAgent? player = RogueGameplayRuntime.TryGetLocalPlayer();
            // The input guard decides whether the key counts as pressed this frame. Rejections go
            // through LogBlocked, so they are throttled.
            if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, player, "DecoyProtocol", LogBlocked))
            {
                return;
            }

            TryTriggerLocalDecoy(now, activeKey);
        }

        /// <summary>
        /// Short status text for the local player. While the effect runs, the active countdown wins
        /// over the cooldown. After it ends, the text is the ready label when the cooldown has
        /// reached zero and a cooldown countdown otherwise.
        /// </summary>
        public static string GetStatusText(float now)
        {
            if (!HasAnySkill)
            {
                return string.Empty;
            }

            RogueDecoyProtocolState? state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return string.Empty;
            }

            // The remaining cooldown is computed by the shared cooldown helper from ReadyAt and
            // now, not by plain subtraction.
            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            float activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            if (activeRemaining > 0f)
            {
                return RogueLocalization.Format("Road {0:0.0}s", "上路 {0:0.0}秒", activeRemaining);
            }

            return remaining <= 0f
                ? RogueLocalization.Pick("Road READY", "上路就绪")
                : RogueLocalization.Format("Road CD {0:0.0}s", "上路冷却 {0:0.0}秒", remaining);
        }

        /// <summary>
        /// Same precedence as GetStatusText (active, then ready, then cooldown), but with the
        /// labels meant for the left-hand status area.
        /// </summary>
        public static string GetLeftStatusText(float now)
        {
            if (!HasAnySkill)
            {
                return string.Empty;
            }

            RogueDecoyProtocolState? state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return string.Empty;
            }

            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            float activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            if (activeRemaining > 0f)
            {
                return RogueLocalization.Format("Active {0:0.0}s", "生效 {0:0.0}秒", activeRemaining);
            }

            return remaining <= 0f
                ? RogueLocalization.Pick("Ready", "就绪")
                : RogueLocalization.Format("Cooldown {0:0.0}s", "冷却 {0:0.0}秒", remaining);
        }

        /// <summary>
        /// Fills a HUD entry for the local state and returns false when there is no armed state to
        /// show. The short text uses the same precedence as the other status getters: active
        /// countdown, then cooldown, then ready.
        /// </summary>
        public static bool TryGetHudStatus(float now, out QualeTra.UI.ActiveSkillHudStatus status)
        {
            status = default;
            if (!HasAnySkill)
            {
                return false;
            }

            RogueDecoyProtocolState? state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return false;
            }

            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            float activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            // The ready flag is remaining <= 0 and the active flag is activeRemaining > 0.
            // Cooldown and active-duration totals are passed so the HUD can draw fill ratios.
            status = new QualeTra.UI.ActiveSkillHudStatus(
                "decoy_protocol",
                RogueLocalization.Pick("GO OUT BLAZING", "轰轰烈烈的上路"),
                activeRemaining > 0f
                    ? RogueLocalization.Format("{0:0.0}s", "{0:0.0}秒", activeRemaining)
                    : remaining > 0f
                        ? RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", remaining)
                        : RogueLocalization.Pick("READY", "就绪"),
                remaining <= 0f,
                activeRemaining > 0f,
                false,
                remaining,
                state.Config.Cooldown,
                activeRemaining,
                Mathf.Max(0.1f, state.Config.ActiveDuration),
                new Color(0.96f, 0.68f, 0.14f, 1f),
                40,
                0,
                0);
            return true;
        }

        /// <summary>
        /// Unsubscribes first so the listeners stop before the states they read are removed. The
        /// states are dropped from the dictionary without being reset one by one.
        /// </summary>
        public static void Reset()
        {
            RemoveSubscription();
            StatesByPlayer.Clear();
            _nextConfigSyncAt = 0f;
        }

        /// <summary>
        /// Speed multiplier for any enemy. It is the largest value of 1 + EnemySpeedPercent among
        /// currently active states, and the enemy argument is only null-checked. Example: two
        /// active states with 0.25 and 0.5 give 1.5, and with none active the result is 1.
        /// </summary>
        public static float GetEnemyMovementMultiplier(Enemies.EnemyAgent enemy)
        {
            if (enemy == null || StatesByPlayer.Count == 0)
            {
                return 1f;
            }

            float now = Time.time;
            float multiplier = 1f;
            foreach (RogueDecoyProtocolState state in StatesByPlayer.Values)
            {
                if (state.IsActive(now))
                {
                    // Negative percentages are clamped to zero, so the result never drops below 1.
                    multiplier = Mathf.Max(multiplier, 1f + Mathf.Max(0f, state.Config.EnemySpeedPercent));
                }
            }

            return multiplier;
        }

        /// <summary>
        /// Applies a peer's config message. The field order must match SendNetworkConfig exactly:
        /// target id, an unused 64-bit value, eleven floats, then the bool.
        /// </summary>
        public static bool ReceiveNetworkConfig(System.IO.BinaryReader reader, bool isHost)
        {
            ulong targetPlayerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();

            // Every field is read before the target check, so the whole payload is consumed even
            // when the message is then rejected.
            RogueDecoyProtocolConfig config = NormalizeConfig(new RogueDecoyProtocolConfig
            {
                Cooldown = reader.ReadSingle(),
                TempHealthAmount = reader.ReadSingle(),
                MaxTempHealth = reader.ReadSingle(),
                TempHealthDecayPerSecond = reader.ReadSingle(),
                TempHealthDuration = reader.ReadSingle(),
                Radius = reader.ReadSingle(),
                ActiveDuration = reader.ReadSingle(),
                MaintainInterval = reader.ReadSingle(),
                EnemySpeedPercent = reader.ReadSingle(),
                DeathExplosionRadius = reader.ReadSingle(),
                DeathExplosionDamage = reader.ReadSingle(),
                OnlyActiveEnemies = reader.ReadBoolean()
            });

            // Id 0 is never a valid target, and the bridge decides whether this side should own
            // the state for that player given host or client role.
            if (targetPlayerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(targetPlayerId, isHost))
            {
                return false;
            }

            RogueDecoyProtocolState state = GetOrCreateState(targetPlayerId);
            state.Configure(targetPlayerId, config);
            EnsureSubscribed();
            PlayerLifeStateRuntime.RefreshKnownPlayers("DecoyProtocolNetworkConfig");
            RogueLogger.Info($"[DecoyProtocol] Network config applied for player {targetPlayerId}. Host={isHost}.");
            return true;
        }

        /// <summary>
        /// Host-side handler for a remote trigger. It reads the owner id, discards a 64-bit value
        /// and the sender's timestamp, then runs the decoy on the host using the host's own clock.
        /// </summary>
        public static bool ReceiveNetworkTrigger(System.IO.BinaryReader reader, bool isHost)
        {
            ulong ownerPlayerId = reader.ReadUInt64();
            _ = reader.ReadUInt64();
            _ = reader.ReadSingle();
            if (!isHost || ownerPlayerId == 0)
            {
                return false;
            }

            if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerPlayerId, out Player.PlayerAgent? player) || player == null)
            {
                RogueLogger.InfoRateLimited($"DecoyProtocolNetworkNoPlayer:{ownerPlayerId}", $"[DecoyProtocol] Host could not resolve network trigger owner {ownerPlayerId}.", 2f);
                return false;
            }

            // Requires a config to be present already, which is why the local trigger path sends
            // the config before the trigger.
            if (!TryGetStateForPlayer(ownerPlayerId, out RogueDecoyProtocolState? state) || state == null || !state.HasSkill)
            {
                RogueLogger.InfoRateLimited($"DecoyProtocolNetworkNoConfig:{ownerPlayerId}", $"[DecoyProtocol] Host received trigger without config for player {ownerPlayerId}.", 2f);
                return false;
            }

            // fromNetwork is true and no key is passed, so ExecuteDecoy neither consumes input nor
            // re-sends messages, which avoids an echo loop.
            return ExecuteDecoy(player, ownerPlayerId, state, Time.time, true, null);
        }

        /// <summary>
        /// Builds a clamped copy so bad or zero inputs cannot produce negative or zero timers.
        /// Example: MaxTempHealth 0 with TempHealthAmount 30 gives a cap of 30, and ActiveDuration
        /// 0 with TempHealthDuration 8 gives 8. MaintainInterval 5 becomes 2 and 0 becomes 0.1.
        /// TempHealthDuration alone passes through unclamped.
        /// </summary>
        private static RogueDecoyProtocolConfig NormalizeConfig(RogueDecoyProtocolConfig config)
        {
            return new RogueDecoyProtocolConfig
            {
                Cooldown = Mathf.Max(0.1f, config.Cooldown),
                TempHealthAmount = Mathf.Max(0f, config.TempHealthAmount),
                MaxTempHealth = Mathf.Max(0.1f, config.MaxTempHealth > 0f ? config.MaxTempHealth : config.TempHealthAmount),
                TempHealthDecayPerSecond = Mathf.Max(0f, config.TempHealthDecayPerSecond),
                TempHealthDuration = config.TempHealthDuration,
                Radius = Mathf.Max(0.1f, config.Radius),
                ActiveDuration = Mathf.Max(0.1f, config.ActiveDuration > 0f ? config.ActiveDuration : config.TempHealthDuration),
                MaintainInterval = Mathf.Clamp(config.MaintainInterval, 0.1f, 2f),
                EnemySpeedPercent = Mathf.Max(0f, config.EnemySpeedPercent),
                DeathExplosionRadius = Mathf.Max(0.1f, config.DeathExplosionRadius),
                DeathExplosionDamage = Mathf.Max(0f, config.DeathExplosionDamage),
                OnlyActiveEnemies = config.OnlyActiveEnemies
            };
        }

        /// <summary>
        /// Returns the existing state for the id or inserts an unarmed one. Callers must still call
        /// Configure to set HasSkill.
        /// </summary>
        private static RogueDecoyProtocolState GetOrCreateState(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out RogueDecoyProtocolState? state))
            {
                state = new RogueDecoyProtocolState { PlayerId = playerId };
                StatesByPlayer[playerId] = state;
            }

            return state;
        }

        private static void EnsureSubscribed()
        {
            if (_subscribed)
            {
                return;
            }

            PlayerLifeStateRuntime.AddDownedListener(OnPlayerBecameDownedOrDead);
            PlayerLifeStateRuntime.AddAliveListener(OnPlayerBecameAlive);
            _subscribed = true;
        }

        private static void RemoveSubscription()
        {
            if (!_subscribed)
            {
                return;
            }

            PlayerLifeStateRuntime.RemoveDownedListener(OnPlayerBecameDownedOrDead);
            PlayerLifeStateRuntime.RemoveAliveListener(OnPlayerBecameAlive);
            _subscribed = false;
        }

        /// <summary>
        /// Finds the state to show in the HUD. It prefers the exact local id and otherwise falls
        /// back to the first armed state in dictionary order, such as one still stored under id 1.
        /// </summary>
        private static RogueDecoyProtocolState? ResolveLocalState()
        {
            if (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId)
                && StatesByPlayer.TryGetValue(playerId, out RogueDecoyProtocolState? state))
            {
                return state;
            }

            foreach (RogueDecoyProtocolState candidate in StatesByPlayer.Values)
            {
                if (candidate.HasSkill)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Local activation path. It checks, in order, that a local player exists, that it holds an
        /// armed state, and that CanTrigger passes, logging the first failure through the throttle.
        /// </summary>
        private static void TryTriggerLocalDecoy(float now, KeyCode activeKey)
        {
            if (!TryResolveLocalPlayer(out Player.PlayerAgent? player, out ulong playerId) || player == null)
            {
                LogBlocked("Decoy key ignored: no local player.");
                return;
            }

            if (!TryGetStateForPlayer(playerId, out RogueDecoyProtocolState? state) || state == null || !state.HasSkill)
            {
                LogBlocked("Decoy key ignored: no DecoyProtocol card active.");
                return;
            }

            if (!CanTrigger(player, state, now, out string blockedReason))
            {
                LogBlocked(blockedReason);
                return;
            }

            _ = ExecuteDecoy(player, playerId, state, now, false, activeKey);
        }

        /// <summary>
        /// Starts the effect and always returns true. The cooldown and active window are stamped
        /// first, so a repeated call in the same frame is blocked by the cooldown.
        /// </summary>
        private static bool ExecuteDecoy(
            Player.PlayerAgent player,
            ulong playerId,
            RogueDecoyProtocolState state,
            float now,
            bool fromNetwork,
            KeyCode? activeKey)
        {
            state.ReadyAt = now + state.Config.Cooldown;
            state.ActiveUntil = now + state.Config.ActiveDuration;
            // Temporarily marks maintenance as due now. After the initial target push below, it is
            // moved one interval ahead so MaintainActiveDecoys does not repeat the push in the
            // same tick.
            state.NextMaintainAt = now;
            UpdateLastKnownState(state, player);

            // Only a local key press consumes the key and broadcasts. The config goes first so the
            // host can accept the trigger that follows.
            if (!fromNetwork && activeKey.HasValue)
            {
                RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey.Value);
                SendNetworkConfig(playerId, state.Config);
                SendNetworkTrigger(player);
            }

            RogueActiveSkillSfx.PlayDecoyProtocolStart(player);
            TempHealthRuntime.AddTempHealth(
                player,
                state.Config.TempHealthAmount,
                state.Config.MaxTempHealth,
                state.Config.TempHealthDecayPerSecond,
                state.Config.TempHealthDuration,
                true);

            int forcedTargets = ForceEnemyTargets(player, state.Config);
            state.NextMaintainAt = now + state.Config.MaintainInterval;

            RogueLogger.Info($"[DecoyProtocol] {(fromNetwork ? "Host executed network" : "Local")} decoy for player {playerId}. ForcedTargets={forcedTargets}, Active={state.Config.ActiveDuration:0.#}s, Cooldown={state.Config.Cooldown:0.#}s.");
            return true;
        }

        /// <summary>
        /// For each state, this ends an expired effect and re-applies forced targeting once per
        /// MaintainInterval while the effect is active. Example: ActiveDuration 6 with
        /// MaintainInterval 0.5 gives roughly twelve extra pushes after the initial one.
        /// </summary>
        private static void MaintainActiveDecoys(float now)
        {
            foreach (RogueDecoyProtocolState state in StatesByPlayer.Values)
            {
                // Zeroing ActiveUntil also makes IsActive false, which removes this state from
                // GetEnemyMovementMultiplier.
                if (state.HasSkill && state.ActiveUntil > 0f && now >= state.ActiveUntil)
                {
                    state.ActiveUntil = 0f;
                    state.NextMaintainAt = 0f;
                    RogueLogger.InfoRateLimited($"DecoyProtocolEnded:{state.PlayerId}", $"[DecoyProtocol] Active effect ended for player {state.PlayerId}; enemy speed multiplier cleared.", 0.5f);
                }

                if (!state.IsActive(now) || now < state.NextMaintainAt)
                {
                    continue;
                }

                // The next slot is scheduled before the player is resolved, so a missing or downed
                // player is retried one interval later rather than every frame.
                state.NextMaintainAt = now + state.Config.MaintainInterval;
                if (!TryResolvePlayer(state.PlayerId, out Player.PlayerAgent? player) || player == null || !IsPlayerAliveForActiveSkill(player))
                {
                    continue;
                }

                UpdateLastKnownState(state, player);
                _ = ForceEnemyTargets(player, state.Config);
            }
        }

        /// <summary>
        /// Rebroadcasts the local config every ConfigSyncInterval seconds so late or missed
        /// receivers converge. The schedule advances even when nothing is sent.
        /// </summary>
        private static void TickConfigSync(float now)
        {
            if (now < _nextConfigSyncAt)
            {
                return;
            }

            _nextConfigSyncAt = now + ConfigSyncInterval;
            if (!TryResolveLocalPlayer(out Player.PlayerAgent? _, out ulong playerId)
                || playerId == 0
                || !StatesByPlayer.TryGetValue(playerId, out RogueDecoyProtocolState? state)
                || !state.HasSkill)
            {
                return;
            }

            SendNetworkConfig(playerId, state.Config);
        }

        /// <summary>
        /// Host-only handler for a downed or dead player. DeathExplosionTriggered latches, so one
        /// down fires at most one explosion until OnPlayerBecameAlive clears it.
        /// </summary>
        private static void OnPlayerBecameDownedOrDead(PlayerLifeStateChangedContext context)
        {
            if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
            {
                return;
            }

            ulong playerId = context.PlayerId;
            if (playerId == 0
                || !StatesByPlayer.TryGetValue(playerId, out RogueDecoyProtocolState? state)
                || !state.HasSkill)
            {
                return;
            }

            if (state.DeathExplosionTriggered)
            {
                return;
            }

            state.DeathExplosionTriggered = true;
            // Refreshes the last known position from the context player when it can be read.
            // Otherwise the earlier snapshot is kept for the explosion center.
            UpdateLastKnownState(state, context.Player);
            TriggerDeathExplosion(context.Player, playerId, state.Config);
        }

        private static void OnPlayerBecameAlive(PlayerLifeStateChangedContext context)
        {
            if (context.PlayerId != 0 && StatesByPlayer.TryGetValue(context.PlayerId, out RogueDecoyProtocolState? state))
            {
                state.DeathExplosionTriggered = false;
            }
        }

        /// <summary>
        /// Damages enemies through the shared tool-explosion helper, then players through the
        /// friendly pass, and logs both hit counts.
        /// </summary>
        private static void TriggerDeathExplosion(Player.PlayerAgent? player, ulong playerId, RogueDecoyProtocolConfig config)
        {
            Vector3 center = ResolveDeathExplosionCenter(player, playerId, out AIG_CourseNode? startNode);
            int enemyHits = RogueGameplayRuntime.ApplyToolExplosionDamageAt(
                player,
                startNode,
                center,
                config.DeathExplosionRadius,
                config.DeathExplosionDamage,
                config.DeathExplosionDamage,
                0u,
                "GoOutBlazingDeathExplosion");
            int playerHits = ApplyFriendlyExplosionDamage(player, center, config.DeathExplosionRadius, config.DeathExplosionDamage);
            RogueLogger.Info($"[DecoyProtocol] Death explosion triggered for player {playerId}. Enemies={enemyHits}, Players={playerHits}, Damage={config.DeathExplosionDamage:0.#}, Radius={config.DeathExplosionRadius:0.#}m.");
        }

        /// <summary>
        /// Picks the explosion center, treating Vector3.zero as unknown. The order is this skill's
        /// last known position, then the life-state snapshot, then the live player, and finally
        /// zero. The start node comes from the stored state if set, otherwise from the live player.
        /// </summary>
        private static Vector3 ResolveDeathExplosionCenter(Player.PlayerAgent? player, ulong playerId, out AIG_CourseNode? startNode)
        {
            startNode = null;
            if (playerId != 0 && StatesByPlayer.TryGetValue(playerId, out RogueDecoyProtocolState? state))
            {
                if (state.LastKnownCourseNode != null)
                {
                    startNode = state.LastKnownCourseNode;
                }

                if (state.LastKnownPosition != Vector3.zero)
                {
                    return state.LastKnownPosition;
                }
            }

            if (playerId != 0 && PlayerLifeStateRuntime.TryGetLastKnownPosition(playerId, out Vector3 snapshotPosition)
                && snapshotPosition != Vector3.zero)
            {
                return snapshotPosition;
            }

            if (player != null)
            {
                startNode ??= player.CourseNode;
                return player.Position;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Copies position and course node when both arguments are present. A failed read leaves
        /// the previous values in place.
        /// </summary>
        private static void UpdateLastKnownState(RogueDecoyProtocolState? state, Player.PlayerAgent? player)
        {
            if (state == null || player == null)
            {
                return;
            }

            try
            {
                state.LastKnownPosition = player.Position;
                state.LastKnownCourseNode = player.CourseNode;
            }
            catch
            {
                // Players can despawn while their position is read.
            }
        }

        /// <summary>
        /// Damages other players within radius of the center and returns how many hits landed. The
        /// source player is skipped by id, and zero or negative damage returns 0 without scanning.
        /// </summary>
        private static int ApplyFriendlyExplosionDamage(Player.PlayerAgent? source, Vector3 center, float radius, float damage)
        {
            if (damage <= 0f)
            {
                return 0;
            }

            int hits = 0;
            // The squared distance is compared against the squared radius to avoid a square root
            // per candidate.
            float sqrRadius = radius * radius;
            ulong sourceId = RogueGameplayRuntime.GetPlayerId(source);
            foreach (Player.PlayerAgent candidate in PlayerLifeStateRuntime.GetKnownPlayers("DecoyProtocolDeathExplosion"))
            {
                if (candidate == null || candidate.Damage == null)
                {
                    continue;
                }

                if (sourceId != 0 && RogueGameplayRuntime.GetPlayerId(candidate) == sourceId)
                {
                    continue;
                }

                if ((candidate.Position - center).sqrMagnitude > sqrRadius)
                {
                    continue;
                }

                if (TryApplyPlayerExplosionDamage(candidate, source, center, damage))
                {
                    hits++;
                }
            }

            return hits;
        }

        /// <summary>
        /// Applies explosion damage pushing the target away from the center. Returns false when the
        /// damage component is missing or the call throws.
        /// </summary>
        private static bool TryApplyPlayerExplosionDamage(Player.PlayerAgent target, Player.PlayerAgent source, Vector3 center, float damage)
        {
            try
            {
                Dam_PlayerDamageBase? damageBase = target.Damage;
                if (damageBase == null)
                {
                    return false;
                }

                Vector3 direction = target.Position - center;
                // A target almost exactly at the center has no usable direction, so the push falls
                // back to straight up before normalizing.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    direction = Vector3.up;
                }

                direction.Normalize();
                // Damage is floored at 0.1 here, although callers already skip zero damage.
                damageBase.ExplosionDamage(Mathf.Max(0.1f, damage), center, direction, 0u);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited($"DecoyPlayerExplosion:{RogueGameplayRuntime.GetPlayerId(target)}", "[DecoyProtocol] Player explosion damage failed: " + ex.Message, 2f);
                return false;
            }
        }

        /// <summary>
        /// Forces every eligible enemy that can be reached from the player within Radius to target
        /// the player, and returns how many accepted at least one push.
        /// </summary>
        private static int ForceEnemyTargets(Player.PlayerAgent player, RogueDecoyProtocolConfig config)
        {
            int forced = 0;
            foreach (Enemies.EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, config.Radius))
            {
                if (!IsEligibleEnemy(enemy, player, config))
                {
                    continue;
                }

                if (TryForceTarget(enemy, player))
                {
                    forced++;
                }
            }

            return forced;
        }

        /// <summary>
        /// Pushes the target through two separate routes: the agent's damage and propagation calls,
        /// then the AI component's detection, target and combat-state calls. Each route has its own
        /// try block, and the result is true if either succeeded.
        /// </summary>
        private static bool TryForceTarget(Enemies.EnemyAgent enemy, Player.PlayerAgent player)
        {
            bool forced = false;
            try
            {
                enemy.RegisterDamageInflictor(player);
                enemy.PropagateTargetFull(player);
                forced = true;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited($"DecoyEnemyAgentTarget:{enemy.GetInstanceID()}", "[DecoyProtocol] EnemyAgent target push failed: " + ex.Message, 2f);
            }

            try
            {
                Enemies.EnemyAI? enemyAi = enemy.GetComponent<Enemies.EnemyAI>();
                if (enemyAi != null)
                {
                    enemyAi.SetDetectedAgent(player, Agents.AgentTargetDetectionType.ForcedTargetName);
                    enemyAi.InjectPropagatedTarget(player, Agents.AgentTargetPropagationType.ForceAggrod);
                    enemyAi.SetTarget(player);
                    enemyAi.ForceCombatState();
                    forced = true;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited($"DecoyEnemyAiTarget:{enemy.GetInstanceID()}", "[DecoyProtocol] EnemyAI target push failed: " + ex.Message, 2f);
            }

            return forced;
        }

        /// <summary>
        /// Filters enemies for forced targeting. Dead, zero-health and out-of-range enemies are
        /// rejected. With OnlyActiveEnemies set, an enemy is kept only if it has a target, is
        /// aggressive or patrolling, or is in the detected list.
        /// </summary>
        private static bool IsEligibleEnemy(Enemies.EnemyAgent enemy, Player.PlayerAgent player, RogueDecoyProtocolConfig config)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            try
            {
                // If the health read throws, the enemy is treated as eligible rather than skipped.
                if (enemy.Damage == null || enemy.Damage.Health <= 0f)
                {
                    return false;
                }
            }
            catch
            {
                // Enemies stay eligible when their health cannot be read.
            }

            if (Vector3.Distance(player.Position, enemy.Position) > config.Radius)
            {
                return false;
            }

            if (!config.OnlyActiveEnemies)
            {
                return true;
            }

            try
            {
                Enemies.EnemyAI? enemyAi = enemy.GetComponent<Enemies.EnemyAI>();
                // An enemy without an AI component counts as mode Off. It can still qualify
                // through HasValidTarget or the detected list.
                AgentMode mode = enemyAi?.Mode ?? AgentMode.Off;
                return enemy.HasValidTarget() || mode == AgentMode.Agressive || mode == AgentMode.Patrolling || enemy.IsInDetectedList;
            }
            catch
            {
                // When reading the AI state fails, the enemy is included.
                return true;
            }
        }

        /// <summary>
        /// Looks up an armed state for the id. Failing that, it moves an armed state stored under
        /// placeholder id 1 to this id, but only when the local id is unknown or equals the
        /// requested one. This is how a state armed before the local id was known gets attached to
        /// the right player.
        /// </summary>
        private static bool TryGetStateForPlayer(ulong playerId, out RogueDecoyProtocolState? state)
        {
            if (StatesByPlayer.TryGetValue(playerId, out state) && state.HasSkill)
            {
                return true;
            }

            ulong adoptedFrom = 0;
            RogueDecoyProtocolState? adopted = null;
            foreach (KeyValuePair<ulong, RogueDecoyProtocolState> pair in StatesByPlayer)
            {
                if (pair.Key != 1UL || !pair.Value.HasSkill)
                {
                    continue;
                }

                adoptedFrom = pair.Key;
                adopted = pair.Value;
                break;
            }

            if (adopted != null && (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localPlayerId) || localPlayerId == playerId))
            {
                // Re-keying removes the placeholder entry, so the adoption happens at most once
                // per armed placeholder.
                StatesByPlayer.Remove(adoptedFrom);
                adopted.PlayerId = playerId;
                StatesByPlayer[playerId] = adopted;
                state = adopted;
                return true;
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Resolves a player by id, first through the network bridge (registering the hit with the
        /// gameplay runtime), then by scanning the runtime's known players.
        /// </summary>
        private static bool TryResolvePlayer(ulong playerId, out Player.PlayerAgent? player)
        {
            player = null;
            if (playerId == 0)
            {
                return false;
            }

            if (RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out player) && player != null)
            {
                RogueGameplayRuntime.RegisterPlayer(player);
                return true;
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

        /// <summary>
        /// Prefers the engine's local player agent. If that agent's id reads as 0, it returns false
        /// without trying the fallback. If the lookup throws, it logs and falls back to matching
        /// the runtime's local id against the known players.
        /// </summary>
        private static bool TryResolveLocalPlayer(out Player.PlayerAgent? player, out ulong playerId)
        {
            player = null;
            playerId = 0;

            try
            {
                if (Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent localAgent) && localAgent != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(localAgent);
                    player = localAgent;
                    playerId = RogueGameplayRuntime.GetPlayerId(localAgent);
                    return playerId != 0;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[DecoyProtocol] Failed to resolve local player.", ex);
            }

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

        private static bool IsPlayerAliveForActiveSkill(Player.PlayerAgent player)
        {
            return PlayerLifeStateRuntime.IsPlayerAlive(player);
        }

        /// <summary>
        /// Checks run in this order: expedition state, input guard, alive with a damage component,
        /// then cooldown. The reason text names the first failure, and an empty reason means the
        /// skill may fire.
        /// </summary>
        private static bool CanTrigger(Player.PlayerAgent? player, RogueDecoyProtocolState state, float now, out string reason)
        {
            if (!IsInPlayableExpedition())
            {
                reason = "Decoy blocked: not in a playable expedition state.";
                return false;
            }

            if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out string inputReason))
            {
                reason = "Decoy blocked: " + inputReason;
                return false;
            }

            if (player == null || !player.Alive || player.Damage == null)
            {
                reason = "Decoy blocked: player is dead or unavailable.";
                return false;
            }

            if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                reason = $"Decoy blocked: cooldown {state.ReadyAt - now:0.0}s.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Counts as playable only when in an expedition and in the in-level state. If the state
        /// cannot be read, it allows the trigger.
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
        /// Drops any blocked message that comes within one unscaled second of the previous logged
        /// one, so a held key cannot flood the log.
        /// </summary>
        private static void LogBlocked(string message)
        {
            if (Time.unscaledTime < _lastBlockedLogAt + 1f)
            {
                return;
            }

            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info("[DecoyProtocol] " + message);
        }

        /// <summary>
        /// Writes the config payload in the exact order that ReceiveNetworkConfig reads it. The
        /// second 64-bit field is always zero.
        /// </summary>
        private static void SendNetworkConfig(ulong playerId, RogueDecoyProtocolConfig config)
        {
            RogueActiveSkillNetworkBridge.TrySendConfig(
                RogueActiveSkillNetworkEventKind.DecoyProtocolConfig,
                writer =>
                {
                    writer.Write(playerId);
                    writer.Write(0UL);
                    writer.Write(config.Cooldown);
                    writer.Write(config.TempHealthAmount);
                    writer.Write(config.MaxTempHealth);
                    writer.Write(config.TempHealthDecayPerSecond);
                    writer.Write(config.TempHealthDuration);
                    writer.Write(config.Radius);
                    writer.Write(config.ActiveDuration);
                    writer.Write(config.MaintainInterval);
                    writer.Write(config.EnemySpeedPercent);
                    writer.Write(config.DeathExplosionRadius);
                    writer.Write(config.DeathExplosionDamage);
                    writer.Write(config.OnlyActiveEnemies);
                });
        }

        /// <summary>
        /// The trigger payload is the owner written by the bridge followed by the sender's time.
        /// The receiver discards the time.
        /// </summary>
        private static void SendNetworkTrigger(Player.PlayerAgent player)
        {
            RogueActiveSkillNetworkBridge.TrySendTrigger(
                RogueActiveSkillNetworkEventKind.DecoyProtocolTrigger,
                writer =>
                {
                    RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                    writer.Write(Time.time);
                });
        }
    }

    /// <summary>
    /// Mutable per-player skill data shared by the runtime's local, network and listener paths.
    /// Times are game-clock seconds, and zero means never or ended.
    /// </summary>
    public sealed class RogueDecoyProtocolState
    {
        public ulong PlayerId { get; set; }
        public bool HasSkill { get; set; }
        public float ReadyAt { get; set; }
        public float ActiveUntil { get; set; }
        public float NextMaintainAt { get; set; }
        public bool DeathExplosionTriggered { get; set; }
        public Vector3 LastKnownPosition { get; set; }
        public AIG_CourseNode? LastKnownCourseNode { get; set; }
        /// <summary>
        /// Replaced as a whole by Configure and Reset, never edited field by field here.
        /// </summary>
        public RogueDecoyProtocolConfig Config { get; private set; } = new();

        /// <summary>
        /// The skill must be armed and now must be strictly before ActiveUntil. A zeroed
        /// ActiveUntil is therefore always inactive.
        /// </summary>
        public bool IsActive(float now)
        {
            return HasSkill && now < ActiveUntil;
        }

        /// <summary>
        /// Arms the state with a new config without touching the timers or the explosion latch, so
        /// re-arming mid-cooldown keeps the running cooldown.
        /// </summary>
        public void Configure(ulong playerId, RogueDecoyProtocolConfig config)
        {
            PlayerId = playerId;
            HasSkill = true;
            Config = config;
        }

        /// <summary>
        /// Returns the state to unarmed defaults, clearing timers, the latch, the last known
        /// location and the config.
        /// </summary>
        public void Reset()
        {
            HasSkill = false;
            ReadyAt = 0f;
            ActiveUntil = 0f;
            NextMaintainAt = 0f;
            DeathExplosionTriggered = false;
            LastKnownPosition = Vector3.zero;
            LastKnownCourseNode = null;
            Config = new RogueDecoyProtocolConfig();
        }
    }
}
