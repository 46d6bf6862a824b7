/*
 * Runs a per-player dash ability whose state is kept by player id. ArmForLocalPlayer writes a
 * clamped config into a RogueDashState. Tick runs each frame: it first advances timers and ends
 * any dash that has run out, then, if any state is armed, checks the key and tries to start a dash
 * for the local player. Starting a dash sets the cooldown and applies speed through
 * RogueMoveSpeedApiBridge, or writes the agent's moveSpeedMult directly when the bridge refuses;
 * EndDash undoes whichever was used. Other systems read the same states to block shooting or
 * interaction, reduce damage, cut cooldown on kills and build HUD text.
 */
namespace QualeTra.Runtime.Dash
{
    using System;
    using System.Collections.Generic;
    using QualeTra.Core;
    using QualeTra.Runtime;
    using QualeTra.UI;
    using UnityEngine;

    public static class RogueDashRuntime
    {
        /// <summary>
        /// Holds one state per player id. Entries stay until Reset or ResetPlayer, so arming the
        /// same player again reconfigures the existing object instead of replacing it.
        /// </summary>
        private static readonly Dictionary<ulong, RogueDashState> StatesByPlayer = new();

        /// <summary>
        /// Unscaled time of the last blocked-dash log line. It is shared across all players, so
        /// LogBlocked writes at most one such line per second in total.
        /// </summary>
        private static float _lastBlockedLogAt;

        /// <summary>
        /// A linear scan over all states. Tick and the HUD methods use it as an early exit, so they
        /// do nothing until some player has been armed.
        /// </summary>
        public static bool HasAnyDash
        {
            get
            {
                foreach (RogueDashState state in StatesByPlayer.Values)
                {
                    if (state.HasDash)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static int StateCount => StatesByPlayer.Count;

        public static void ArmForLocalPlayer(RogueDashConfig config)
        {
            // If the local id cannot be resolved, the dash is armed under id 1. The HUD can still
            // find that state through ResolveLocalState's fallback scan, but triggering looks the
            // state up by the resolved local player's id.
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId))
            {
                playerId = 1UL;
            }

            RogueDashState state = GetOrCreateState(playerId);
            // Configure sets HasDash and copies the clamped values. IsDashing, DashTimer and
            // ReadyAt are left as they were, so arming again during a cooldown keeps the pending
            // cooldown.
            state.Configure(playerId, NormalizeConfig(config));
            RogueMoveSpeedApiBridge.PrepareDash(playerId);
            RogueLogger.Info($"[Dash] Armed for player {playerId}. Cooldown={state.Cooldown:0.##}s Duration={state.DashDuration:0.##}s Speed=x{state.SpeedMultiplier:0.##} Reduction={state.DamageReductionDuringDash:P0} AfterReduction={state.AfterDamageReductionSeconds:0.##}s KillCooldownReduction={state.CooldownReductionOnKill:0.##}s Direction={state.DirectionMode}.");
        }

        public static void Tick(float now, KeyCode dashKey)
        {
            // Timers run before input is read. A dash that expires this frame is therefore ended
            // first, and a press in the same frame is not rejected as "already dashing".
            TickTimers(now);
            if (!HasAnyDash)
            {
                return;
            }

            Player.PlayerAgent localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            // LogBlocked is passed to the input guard as its logging callback, so guard rejections
            // share the one-per-second limit.
            if (QualeTra.Runtime.ActiveSkills.RogueActiveSkillInputGuard.WasActivationKeyPressed(dashKey, localPlayer, "Dash", LogBlocked))
            {
                TryTriggerLocalDash(now, dashKey);
            }
        }

        public static bool IsPlayerDashing(Player.PlayerAgent player)
        {
            if (player == null)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out RogueDashState state) && state.IsDashing;
        }

        /// <summary>
        /// Blocks only during an active dash and only when the config flag is set. Once EndDash
        /// runs, shooting is allowed again even inside the post-dash damage window.
        /// ShouldBlockInteraction below follows the same rule.
        /// </summary>
        public static bool ShouldBlockShooting(Player.PlayerAgent player)
        {
            if (player == null)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out RogueDashState state) && state.IsDashing && state.DisableShootingDuringDash;
        }

        public static bool ShouldBlockInteraction(Player.PlayerAgent player)
        {
            if (player == null)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out RogueDashState state) && state.IsDashing && state.DisableInteractionDuringDash;
        }

        /// <summary>
        /// Scales damage by (1 - reduction) while dashing or until AfterDamageReductionUntil. For
        /// example, a reduction of 0.4 turns 50 incoming damage into 30. It returns false and
        /// leaves damage unchanged for a null player, non-positive damage, an unknown player, zero
        /// reduction, or a time outside both windows.
        /// </summary>
        public static bool TryApplyDamageReduction(Player.PlayerAgent player, ref float damage)
        {
            if (player == null || damage <= 0f)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            if (!StatesByPlayer.TryGetValue(playerId, out RogueDashState state))
            {
                return false;
            }

            float reduction = Mathf.Clamp01(state.DamageReductionDuringDash);
            if (reduction <= 0f)
            {
                return false;
            }

            float now = Time.time;
            // The comparison is strict, so at exactly AfterDamageReductionUntil the reduction
            // still applies. After a dash with no post-dash seconds, the value is 0, so only the
            // dash itself qualifies.
            if (!state.IsDashing && now > state.AfterDamageReductionUntil)
            {
                return false;
            }

            damage *= 1f - reduction;
            RogueLogger.InfoRateLimited($"DashDamageReduction:{playerId}", $"[Dash] Player {playerId} incoming damage reduced by {reduction:P0}.", 1f);
            return true;
        }

        /// <summary>
        /// A kill shortens only a cooldown that is still running, and never moves ReadyAt below
        /// now. Example: now 10, ReadyAt 14, reduction 1.5 gives ReadyAt 12.5 and a timer of 2.5; a
        /// reduction of 5 gives ReadyAt 10 and a timer of 0.
        /// </summary>
        public static void OnEnemyKilled(ulong playerId)
        {
            if (playerId == 0UL || !StatesByPlayer.TryGetValue(playerId, out RogueDashState state) || !state.HasDash)
            {
                return;
            }

            float reduction = Mathf.Max(0f, state.CooldownReductionOnKill);
            if (reduction <= 0f)
            {
                return;
            }

            float now = Time.time;
            // The skill is already ready, so there is nothing to shorten and no log line is
            // written.
            if (state.ReadyAt <= now)
            {
                return;
            }

            state.ReadyAt = Mathf.Max(now, state.ReadyAt - reduction);
            state.CooldownTimer = Mathf.Max(0f, state.ReadyAt - now);

            RogueLogger.InfoRateLimited($"DashKillCooldown:{playerId}", $"[Dash] Kill reduced cooldown by {reduction:0.##}s. Remaining={state.CooldownTimer:0.##}s.", 0.25f);
        }

        /// <summary>
        /// Returns an empty string when no armed state is found. Otherwise it shows the active time
        /// left while dashing, or the cooldown left or a ready label. The localization helpers
        /// choose between the English and Chinese variants passed in.
        /// </summary>
        public static string GetStatusText(float now)
        {
            if (!HasAnyDash)
            {
                return string.Empty;
            }

            RogueDashState state = ResolveLocalState();
            if (state == null || !state.HasDash)
            {
                return string.Empty;
            }

            if (state.IsDashing)
            {
                float activeRemaining = Mathf.Max(0f, state.DashTimer);
                return QualeTra.Localization.RogueLocalization.Format("Burst Brake {0:0.0}s", "爆发制动 {0:0.0}s", activeRemaining);
            }

            // The remaining time comes from the cooldown helper applied to ReadyAt, not from
            // state.CooldownTimer, so it can differ from the value TickTimers stores.
            float remaining = QualeTra.Runtime.ActiveSkills.RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            return remaining > 0f ? QualeTra.Localization.RogueLocalization.Format("Burst Brake CD {0:0.0}s", "爆发制动 CD {0:0.0}s", remaining) : QualeTra.Localization.RogueLocalization.Pick("Burst Brake READY", "爆发制动 就绪");
        }

        /// <summary>
        /// Resolves the state the same way as GetStatusText. The active and idle branches pass the
        /// same id, title, cooldown figures, colour and final number. They differ in the label, the
        /// three boolean arguments, and the active-time argument, which is 0 when idle.
        /// </summary>
        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            if (!HasAnyDash)
            {
                return false;
            }

            RogueDashState state = ResolveLocalState();
            if (state == null || !state.HasDash)
            {
                return false;
            }

            float remaining = QualeTra.Runtime.ActiveSkills.RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            if (state.IsDashing)
            {
                float activeRemaining = Mathf.Max(0f, state.DashTimer);
                status = new ActiveSkillHudStatus("burst_brake", QualeTra.Localization.RogueLocalization.Pick("BURST BRAKE", "爆发制动"), QualeTra.Localization.RogueLocalization.Format("ACTIVE {0:0.0}s", "生效 {0:0.0}秒", activeRemaining), false, true, false, remaining, state.Cooldown, activeRemaining, state.DashDuration, new Color(0.95f, 0.12f, 0.07f, 1.0f), 10);
                return true;
            }

            status = new ActiveSkillHudStatus("burst_brake", QualeTra.Localization.RogueLocalization.Pick("BURST BRAKE", "爆发制动"), remaining > 0f ? QualeTra.Localization.RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", remaining) : QualeTra.Localization.RogueLocalization.Pick("READY", "就绪"), remaining <= 0f, false, false, remaining, state.Cooldown, 0f, state.DashDuration, new Color(0.95f, 0.12f, 0.07f, 1.0f), 10);
            return true;
        }

        public static void Reset()
        {
            // Clears the bridge's dash effects for every player before the states are dropped,
            // after which HasAnyDash reports false.
            RogueMoveSpeedApiBridge.ClearAllDash();
            StatesByPlayer.Clear();
        }

        public static void ResetPlayer(ulong playerId)
        {
            // Removes only this player's bridge effect and state; other players keep their dash.
            RogueMoveSpeedApiBridge.ClearDash(playerId);
            StatesByPlayer.Remove(playerId);
        }

        /// <summary>
        /// Clamps the cooldown to at least 0.1s, the duration to 0.05 to 1.5s, the speed to x1 to
        /// x10, the reduction to 0 to 1, and the other second values to at least 0. For example,
        /// Duration 3 becomes 1.5 and SpeedMultiplier 0.5 becomes 1.
        /// </summary>
        private static RogueDashConfig NormalizeConfig(RogueDashConfig config)
        {
            return new RogueDashConfig
            {
                Cooldown = Mathf.Max(0.1f, config.Cooldown),
                Duration = Mathf.Clamp(config.Duration, 0.05f, 1.50f),
                SpeedMultiplier = Mathf.Clamp(config.SpeedMultiplier, 1.0f, 10f),
                DamageReductionDuringDash = Mathf.Clamp01(config.DamageReductionDuringDash),
                AfterDamageReductionSeconds = Mathf.Max(0f, config.AfterDamageReductionSeconds),
                CooldownReductionOnKill = Mathf.Max(0f, config.CooldownReductionOnKill),
                DirectionMode = config.DirectionMode,
                ConsumeStamina = config.ConsumeStamina,
                DisableShootingDuringDash = config.DisableShootingDuringDash,
                DisableInteractionDuringDash = config.DisableInteractionDuringDash
            };
        }

        private static RogueDashState GetOrCreateState(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out RogueDashState state))
            {
                state = new RogueDashState { PlayerId = playerId };
                StatesByPlayer[playerId] = state;
            }

            return state;
        }

        /// <summary>
        /// Prefers the state stored under the local player's id. If there is none, it returns the
        /// first armed state found in the dictionary, whichever player that belongs to.
        /// </summary>
        private static RogueDashState ResolveLocalState()
        {
            if (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId) && StatesByPlayer.TryGetValue(playerId, out RogueDashState state))
            {
                return state;
            }

            foreach (RogueDashState candidate in StatesByPlayer.Values)
            {
                if (candidate.HasDash)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// For each armed state, it recomputes CooldownTimer from the absolute ReadyAt and counts
        /// DashTimer down. EndDash changes only the state object and the bridge, not the
        /// dictionary, so calling it inside this foreach does not break the enumeration.
        /// </summary>
        private static void TickTimers(float now)
        {
            foreach (KeyValuePair<ulong, RogueDashState> pair in StatesByPlayer)
            {
                RogueDashState state = pair.Value;
                if (!state.HasDash)
                {
                    continue;
                }

                state.CooldownTimer = Mathf.Max(0f, state.ReadyAt - now);
                if (!state.IsDashing)
                {
                    continue;
                }

                // The dash length counts down with Time.deltaTime, while the cooldown uses the
                // passed now. A 0.3s dash at 60 fps ends after about 18 frames.
                state.DashTimer -= Time.deltaTime;
                if (state.DashTimer <= 0f)
                {
                    EndDash(pair.Key, state);
                }
            }
        }

        /// <summary>
        /// The checks run in order: local player, an armed state for that id, a live agent object,
        /// then CanStartDash. The first failure is logged through LogBlocked and nothing changes.
        /// </summary>
        private static void TryTriggerLocalDash(float now, KeyCode dashKey)
        {
            if (!TryResolveLocalPlayer(out Player.PlayerAgent player, out ulong playerId))
            {
                LogBlocked("Dash key ignored: no local player.");
                return;
            }

            if (!StatesByPlayer.TryGetValue(playerId, out RogueDashState state) || !state.HasDash)
            {
                LogBlocked("Dash key ignored: no Dash card active.");
                return;
            }

            if (player == null)
            {
                LogBlocked("Dash key ignored: local player object is unavailable.");
                return;
            }

            if (!CanStartDash(player, state, now, out string reason))
            {
                LogBlocked(reason);
                return;
            }

            state.DashDirection = ResolveDashDirection(player, state.DirectionMode);
            state.IsDashing = true;
            state.DashTimer = Mathf.Max(0.05f, state.DashDuration);
            // Clears any window left from an earlier dash; EndDash sets a fresh one when this dash
            // ends.
            state.AfterDamageReductionUntil = 0f;
            state.CooldownTimer = Mathf.Max(0.1f, state.Cooldown);
            // ReadyAt is absolute and is the value every cooldown check reads. Normalization keeps
            // Cooldown at 0.1s or more, so ReadyAt is always later than now.
            state.ReadyAt = now + state.Cooldown;
            state.NativeSpeedFallbackApplied = false;

            // When the bridge does not apply the speed, moveSpeedMult is written on the agent and
            // the flag is set, so EndDash knows to write 1 back.
            if (!RogueMoveSpeedApiBridge.ApplyDash(playerId, state.SpeedMultiplier))
            {
                state.NativeSpeedFallbackApplied = true;
                TryForceNativeMoveSpeed(player, state.SpeedMultiplier);
            }

            // The key is marked consumed only after the dash has really started. Blocked presses
            // return earlier and never reach this line.
            QualeTra.Runtime.ActiveSkills.RogueActiveSkillInputGuard.MarkActivationConsumed(dashKey);
            QualeTra.Runtime.ActiveSkills.RogueActiveSkillSfx.PlayBurstBrakeStart(player);
            RogueLogger.Info($"[Dash] Triggered for player {playerId}. Direction=({state.DashDirection.x:0.00},{state.DashDirection.y:0.00},{state.DashDirection.z:0.00}) Duration={state.DashTimer:0.##}s Cooldown={state.Cooldown:0.##}s Speed=x{state.SpeedMultiplier:0.##}.");
        }

        /// <summary>
        /// First tries the player manager's local agent, registering it with the gameplay runtime
        /// before reading its id. If that lookup fails or throws, it falls back to the runtime's
        /// local id and searches the registered players, returning false when none matches.
        /// </summary>
        private static bool TryResolveLocalPlayer(out Player.PlayerAgent player, out ulong playerId)
        {
            player = null;
            playerId = 0UL;

            try
            {
                if (Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent managerLocalPlayer) && managerLocalPlayer != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(managerLocalPlayer);
                    player = managerLocalPlayer;
                    playerId = RogueGameplayRuntime.GetPlayerId(managerLocalPlayer);
                    // A manager agent whose id resolves to 0 returns false here, without trying
                    // the fallback search.
                    return playerId != 0UL;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Dash] Failed to resolve local player.", ex);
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

        /// <summary>
        /// Runs the gates in a fixed order and reports the first failure as text for LogBlocked.
        /// The cooldown gate goes through the developer cooldown helper, which also receives the
        /// player.
        /// </summary>
        private static bool CanStartDash(Player.PlayerAgent player, RogueDashState state, float now, out string reason)
        {
            if (!IsInPlayableExpedition())
            {
                reason = "Dash blocked: not in a playable expedition state.";
                return false;
            }

            if (!QualeTra.Runtime.ActiveSkills.RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out string guardReason))
            {
                reason = $"Dash blocked: {guardReason}";
                return false;
            }

            if (player == null || !player.Alive || player.Damage == null)
            {
                reason = "Dash blocked: player is dead or unavailable.";
                return false;
            }

            if (IsPlayerDowned(player) || IsInteractionLocked(player))
            {
                reason = "Dash blocked: player is downed or interaction locked.";
                return false;
            }

            if (state.IsDashing)
            {
                reason = "Dash blocked: already dashing.";
                return false;
            }

            if (QualeTra.Runtime.ActiveSkills.RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                reason = $"Dash blocked: cooldown {(state.ReadyAt - now):0.0}s.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        private static bool IsInPlayableExpedition()
        {
            try
            {
                return GameStateManager.IsInExpedition
                    && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                // If reading the game state throws, this check counts as playable, so that failure
                // alone never blocks a dash.
                return true;
            }
        }

        /// <summary>
        /// Checks the agent first, then its Damage component. The first of the named members that
        /// exists as a bool decides the result even when it is false. For example, an IsDowned of
        /// false returns false without consulting IsDead.
        /// </summary>
        private static bool IsPlayerDowned(Player.PlayerAgent player)
        {
            if (TryReadBoolMember(player, "IsDowned", out bool downed)
                || TryReadBoolMember(player, "IsDBNO", out downed)
                || TryReadBoolMember(player, "IsDead", out downed))
            {
                return downed;
            }

            if (player.Damage != null
                && (TryReadBoolMember(player.Damage, "IsDowned", out downed)
                    || TryReadBoolMember(player.Damage, "IsDBNO", out downed)
                    || TryReadBoolMember(player.Damage, "IsDead", out downed)))
            {
                return downed;
            }

            return false;
        }

        /// <summary>
        /// Reports locked when the locomotion object says the player is on a ladder, when its
        /// current state's type name contains Ladder, Interact or Terminal, or when the agent's
        /// IsInteracting flag is true. Members that are missing count as not locked.
        /// </summary>
        private static bool IsInteractionLocked(Player.PlayerAgent player)
        {
            object locomotion = TryReadMember(player, "Locomotion");
            if (locomotion != null)
            {
                if (TryReadBoolMember(locomotion, "IsOnLadder", out bool onLadder) && onLadder)
                {
                    return true;
                }

                object locoState = TryReadMember(locomotion, "CurrentState") ?? TryReadMember(locomotion, "m_currentState");
                if (locoState != null)
                {
                    string stateName = locoState.GetType().Name;
                    if (stateName.Contains("Ladder") || stateName.Contains("Interact") || stateName.Contains("Terminal"))
                    {
                        return true;
                    }
                }
            }

            return TryReadBoolMember(player, "IsInteracting", out bool interacting) && interacting;
        }

        /// <summary>
        /// Forward is the flattened view direction, and right is up crossed with forward, falling
        /// back to the transform's right. W and S scale forward, and A and D scale right. For
        /// example, held W and D give about (0.71, 0.71) in that basis. The backward and forward
        /// modes ignore input.
        /// </summary>
        private static Vector3 ResolveDashDirection(Player.PlayerAgent player, RogueDashDirectionMode mode)
        {
            Vector3 forward = GetViewForward(player);
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            if (right.sqrMagnitude < 0.001f)
            {
                right = player.transform.right;
            }

            Vector2 input = ReadMoveInput();
            Vector3 inputDirection = forward * input.y + right * input.x;
            inputDirection.y = 0f;
            if (inputDirection.sqrMagnitude > 0.001f)
            {
                inputDirection.Normalize();
            }

            switch (mode)
            {
                case RogueDashDirectionMode.BackwardOnly:
                    return -forward;
                case RogueDashDirectionMode.ForwardOnly:
                    return forward;
                case RogueDashDirectionMode.InputDirection:
                    // With no movement input, this mode returns a zero vector rather than falling
                    // back to forward.
                    return inputDirection.sqrMagnitude > 0.001f ? inputDirection : Vector3.zero;
                case RogueDashDirectionMode.InputOrForward:
                default:
                    return inputDirection.sqrMagnitude > 0.001f ? inputDirection : forward;
            }
        }

        /// <summary>
        /// Reads WASD first, so pressing opposite keys cancels to 0. Each axis left at 0 then falls
        /// back to the raw input axis. The combined vector is limited to length 1, so (1, 1)
        /// becomes about (0.707, 0.707).
        /// </summary>
        private static Vector2 ReadMoveInput()
        {
            float x = 0f;
            float y = 0f;

            if (Input.GetKey(KeyCode.A))
            {
                x -= 1f;
            }

            if (Input.GetKey(KeyCode.D))
            {
                x += 1f;
            }

            if (Input.GetKey(KeyCode.W))
            {
                y += 1f;
            }

            if (Input.GetKey(KeyCode.S))
            {
                y -= 1f;
            }

            if (Mathf.Abs(x) < 0.001f)
            {
                x = SafeGetAxis("Horizontal");
            }

            if (Mathf.Abs(y) < 0.001f)
            {
                y = SafeGetAxis("Vertical");
            }

            Vector2 input = new(x, y);
            return input.sqrMagnitude > 1f ? input.normalized : input;
        }

        /// <summary>
        /// Input.GetAxisRaw throws for an axis that is not configured, and that case is read as 0.
        /// </summary>
        private static float SafeGetAxis(string axis)
        {
            try
            {
                return Input.GetAxisRaw(axis);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Uses the camera's forward with its height removed. When the camera points almost
        /// straight up or down, that vector is close to zero, so it uses the transform's flattened
        /// forward, and world forward as a last resort.
        /// </summary>
        private static Vector3 GetViewForward(Player.PlayerAgent player)
        {
            try
            {
                if (player.FPSCamera?.m_camera != null)
                {
                    Vector3 cameraForward = player.FPSCamera.m_camera.transform.forward;
                    cameraForward.y = 0f;
                    if (cameraForward.sqrMagnitude > 0.001f)
                    {
                        return cameraForward.normalized;
                    }
                }
            }
            catch
            {
            }

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        private static void EndDash(ulong playerId, RogueDashState state)
        {
            state.IsDashing = false;
            state.DashTimer = 0f;
            // The post-dash reduction window starts from the moment the dash actually ends, not
            // from when it started.
            state.AfterDamageReductionUntil = state.AfterDamageReductionSeconds > 0f
                ? Time.time + state.AfterDamageReductionSeconds
                : 0f;

            RogueMoveSpeedApiBridge.ClearDash(playerId);

            // The native fallback is undone only if it was used. The agent is found among the
            // registered players by id, and its moveSpeedMult is set to 1 rather than to any
            // earlier value.
            if (!state.NativeSpeedFallbackApplied)
            {
                return;
            }

            state.NativeSpeedFallbackApplied = false;
            foreach (Player.PlayerAgent player in RogueGameplayRuntime.Players)
            {
                if (player != null && RogueGameplayRuntime.GetPlayerId(player) == playerId)
                {
                    TryForceNativeMoveSpeed(player, 1f);
                    return;
                }
            }
        }

        /// <summary>
        /// The multiplier is kept at 0.01 or more, so a zero or negative value cannot stop the
        /// player.
        /// </summary>
        private static void TryForceNativeMoveSpeed(Player.PlayerAgent player, float multiplier)
        {
            try
            {
                player.moveSpeedMult = Mathf.Max(0.01f, multiplier);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[Dash] Failed to apply native PlayerAgent moveSpeedMult fallback.", ex);
            }
        }

        /// <summary>
        /// Looks up a non-indexed property first, then a field, public or non-public. A null
        /// instance, a missing member or any exception gives null.
        /// </summary>
        private static object TryReadMember(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            try
            {
                Type type = instance.GetType();
                System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(instance, null);
                }

                System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the member exists and holds a bool. A true return with a false
        /// value is therefore different from a missing member, which callers rely on to stop at the
        /// first member found.
        /// </summary>
        private static bool TryReadBoolMember(object instance, string name, out bool value)
        {
            value = false;
            object raw = TryReadMember(instance, name);
            if (raw is bool boolValue)
            {
                value = boolValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A single limit shared by every caller and player: messages arriving within one second of
        /// the last logged one are dropped.
        /// </summary>
        private static void LogBlocked(string message)
        {
            if (Time.unscaledTime < _lastBlockedLogAt + 1f)
            {
                return;
            }

            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info($"[Dash] {message}");
        }
    }

    /// <summary>
    /// Mutable per-player dash record that the runtime reads and writes. Times are in seconds, and
    /// ReadyAt and AfterDamageReductionUntil are absolute Time.time values. CooldownTimer and
    /// DashTimer are the remaining durations derived from them.
    /// </summary>
    public sealed class RogueDashState
    {
        public bool HasDash { get; set; }
        public bool IsDashing { get; set; }
        public float DashDuration { get; set; }
        public float DashTimer { get; set; }
        public float Cooldown { get; set; }
        public float CooldownTimer { get; set; }
        public float SpeedMultiplier { get; set; } = 1f;
        public float DamageReductionDuringDash { get; set; }
        public float AfterDamageReductionSeconds { get; set; }
        public float AfterDamageReductionUntil { get; set; }
        public float CooldownReductionOnKill { get; set; }
        public Vector3 DashDirection { get; set; } = Vector3.forward;
        public RogueDashDirectionMode DirectionMode { get; set; } = RogueDashDirectionMode.InputOrForward;
        public bool DisableShootingDuringDash { get; set; } = true;
        public bool DisableInteractionDuringDash { get; set; } = true;
        public bool NativeSpeedFallbackApplied { get; set; }
        public float ReadyAt { get; set; }
        public ulong PlayerId { get; set; }

        /// <summary>
        /// Marks the ability armed and copies the config values. The post-dash window is cleared,
        /// while the dash timers, cooldown and fallback flag are left untouched.
        /// </summary>
        public void Configure(ulong playerId, RogueDashConfig config)
        {
            PlayerId = playerId;
            HasDash = true;
            DashDuration = config.Duration;
            Cooldown = config.Cooldown;
            SpeedMultiplier = config.SpeedMultiplier;
            DamageReductionDuringDash = config.DamageReductionDuringDash;
            AfterDamageReductionSeconds = config.AfterDamageReductionSeconds;
            AfterDamageReductionUntil = 0f;
            CooldownReductionOnKill = config.CooldownReductionOnKill;
            DirectionMode = config.DirectionMode;
            DisableShootingDuringDash = config.DisableShootingDuringDash;
            DisableInteractionDuringDash = config.DisableInteractionDuringDash;
        }

        /// <summary>
        /// Returns every field to the same values as the property initializers, including clearing
        /// HasDash and PlayerId.
        /// </summary>
        public void Reset()
        {
            HasDash = false;
            IsDashing = false;
            DashDuration = 0f;
            DashTimer = 0f;
            Cooldown = 0f;
            CooldownTimer = 0f;
            SpeedMultiplier = 1f;
            DamageReductionDuringDash = 0f;
            AfterDamageReductionSeconds = 0f;
            AfterDamageReductionUntil = 0f;
            CooldownReductionOnKill = 0f;
            DashDirection = Vector3.forward;
            DirectionMode = RogueDashDirectionMode.InputOrForward;
            DisableShootingDuringDash = true;
            DisableInteractionDuringDash = true;
            NativeSpeedFallbackApplied = false;
            ReadyAt = 0f;
            PlayerId = 0UL;
        }
    }
}
