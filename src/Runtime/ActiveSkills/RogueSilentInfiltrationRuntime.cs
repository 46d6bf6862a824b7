/*
 * Runs the silent infiltration active skill, keeping one state per player id in a shared
 * dictionary. Arming normalizes a config, stores it and broadcasts it. Tick activates on a key
 * press when off cooldown, then sends config before trigger and requests a modifier refresh. While
 * a player's state is active, ModifyNoise silences movement noises and GetLocalMoveSpeedPercent
 * reports the speed bonus. Received configs create or update entries, while received triggers only
 * activate existing entries on the host.
 */
using System.Collections.Generic;
using System.IO;
using Agents;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills;

public static class RogueSilentInfiltrationRuntime
{
    /// <summary>
    /// Entries are created only through GetOrCreate (arming or a received config), so a trigger for
    /// a player without an entry is dropped.
    /// </summary>
    private static readonly Dictionary<ulong, SilentState> StatesByPlayer = new Dictionary<ulong, SilentState>();
    /// <summary>
    /// Unscaled time of the last blocked-activation log, so repeated key presses log at most once
    /// per second.
    /// </summary>
    private static float _lastBlockedLogAt;

    public static bool HasAnySkill => StatesByPlayer.Count > 0;

    public static void ArmForLocalPlayer(RogueSilentInfiltrationConfig? config)
    {
        var player = RogueGameplayRuntime.TryGetLocalPlayer();
        // Without a local player the state is stored under id 1 and no config is sent.
        var playerId = player != null ? RogueGameplayRuntime.GetPlayerId(player) : 1UL;
        // Normalize reads the config's fields, so a null config cannot be handled here.
        var normalized = Normalize(config!);
        var state = GetOrCreate(playerId);
        state.Configure(normalized);
        if (player != null)
        {
            SendConfig(player, normalized);
        }

        RogueLogger.Info(string.Format("[SilentInfiltration] Armed for player {0}. Duration={1:0.#}s, move +{2:P0}, cooldown={3:0.#}s.", playerId, normalized.Duration, normalized.MoveSpeedPercent, normalized.Cooldown));
    }

    public static void Tick(float now, KeyCode activeKey)
    {
        // Skips input checks entirely until some player has been armed or configured.
        if (!HasAnySkill)
        {
            return;
        }

        var player = RogueGameplayRuntime.TryGetLocalPlayer();
        if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, player, "SilentInfiltration", LogBlocked))
        {
            return;
        }

        if (player == null || !player.Alive)
        {
            LogBlocked("Silent infiltration key ignored: local player is unavailable.");
            return;
        }

        var playerId = RogueGameplayRuntime.GetPlayerId(player);
        // A missing state and an active cooldown produce the same message.
        if (!StatesByPlayer.TryGetValue(playerId, out var state) || RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
        {
            LogBlocked("Silent infiltration is still on cooldown.");
            return;
        }

        Activate(state, now);
        // Marks the key press as consumed so it cannot activate anything else.
        RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
        // Config goes out before the trigger because the host ignores a trigger for a player it
        // has no state for.
        SendConfig(player, state.Config);
        SendTrigger(player, now);
        // Refresh lets the move speed modifier pick up the new active window.
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
        RogueLogger.Info(string.Format("[SilentInfiltration] Activated for player {0} until {1:0.00}.", playerId, state.ActiveUntil));
    }

    public static void ModifyNoise(PlayerAgent? player, ref Agent.NoiseType noise)
    {
        // Uses Time.time directly, so callers need no clock parameter.
        if (player == null || !StatesByPlayer.TryGetValue(RogueGameplayRuntime.GetPlayerId(player), out var state) || !state.IsActive(Time.time))
        {
            return;
        }

        // Only these noise types are silenced; any other noise passes through unchanged.
        if (noise is Agent.NoiseType.Small or Agent.NoiseType.Bump or Agent.NoiseType.Falling or Agent.NoiseType.Crouch or Agent.NoiseType.Run or Agent.NoiseType.Jump)
        {
            noise = Agent.NoiseType.Silent;
        }
    }

    public static float GetLocalMoveSpeedPercent(ulong playerId, float now)
    {
        // Returns zero for unknown or inactive players; with MoveSpeedPercent 0.25 it returns 0.25
        // until ActiveUntil.
        return StatesByPlayer.TryGetValue(playerId, out var state) && state.IsActive(now)
            ? state.Config.MoveSpeedPercent
            : 0f;
    }

    public static bool TryGetHudStatus(float now, out QualeTra.UI.ActiveSkillHudStatus status)
    {
        status = default;
        if (!TryResolveLocalState(out var state))
        {
            return false;
        }

        // Active beats cooldown beats ready: with Duration 8 activated at 100, at 103 the text
        // reads "ACTIVE 5.0s" and the ready flag is false.
        var activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
        var cooldownRemaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        status = new QualeTra.UI.ActiveSkillHudStatus(
            "silent_infiltration",
            "SILENT INFILTRATION",
            activeRemaining > 0f ? RogueLocalization.Format("ACTIVE {0:0.0}s", "生效 {0:0.0}s", activeRemaining) : cooldownRemaining > 0f ? RogueLocalization.Format("CD {0:0.0}s", "CD {0:0.0}s", cooldownRemaining) : RogueLocalization.Pick("READY", "就绪"),
            activeRemaining <= 0f && cooldownRemaining <= 0f,
            activeRemaining > 0f,
            false,
            cooldownRemaining,
            state.Config.Cooldown,
            activeRemaining,
            state.Config.Duration,
            new Color(0.35f, 0.9f, 0.62f));
        return true;
    }

    public static bool ReceiveNetworkConfig(System.IO.BinaryReader reader, bool isHost)
    {
        // The whole record is read before validation, so a rejected config still consumes its
        // bytes.
        var playerId = reader.ReadUInt64();
        // Second id is read and ignored.
        _ = reader.ReadUInt64();
        var config = Normalize(new RogueSilentInfiltrationConfig
        {
            Cooldown = reader.ReadSingle(),
            Duration = reader.ReadSingle(),
            MoveSpeedPercent = reader.ReadSingle()
        });
        // Player id 0 is never accepted.
        if (playerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(playerId, isHost))
        {
            return false;
        }

        GetOrCreate(playerId).Configure(config);
        return true;
    }

    public static bool ReceiveNetworkTrigger(System.IO.BinaryReader reader, bool isHost)
    {
        var playerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        // The sender's activation time is read only to advance the reader.
        _ = reader.ReadSingle();
        // Only the host applies triggers, and only for players whose config arrived earlier.
        if (!isHost || playerId == 0 || !StatesByPlayer.TryGetValue(playerId, out var state))
        {
            return false;
        }

        // Host time is used, so a sender clock that runs ahead or behind cannot shift the effect.
        Activate(state, Time.time);
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
        return true;
    }

    public static void Reset()
    {
        StatesByPlayer.Clear();
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
    }

    private static void Activate(SilentState state, float now)
    {
        // Both timers start at activation, so cooldown runs from the start: Duration 8 and
        // Cooldown 30 at t=10 give active until 18 and ready at 40.
        state.ActiveUntil = now + state.Config.Duration;
        state.ReadyAt = now + state.Config.Cooldown;
    }

    private static RogueSilentInfiltrationConfig Normalize(RogueSilentInfiltrationConfig config)
    {
        // Returns a new instance with each field clamped; MoveSpeedPercent is a fraction, so 0.25
        // is logged as 25%.
        return new RogueSilentInfiltrationConfig
        {
            Cooldown = Mathf.Clamp(config.Cooldown, 0.1f, 600f),
            Duration = Mathf.Clamp(config.Duration, 0.1f, 60f),
            MoveSpeedPercent = Mathf.Clamp(config.MoveSpeedPercent, -0.9f, 3f)
        };
    }

    private static SilentState GetOrCreate(ulong playerId)
    {
        if (!StatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new SilentState();
            StatesByPlayer[playerId] = state;
        }

        return state;
    }

    private static bool TryResolveLocalState(out SilentState state)
    {
        // Assigned only to satisfy the out parameter; callers read it only when the method returns
        // true.
        state = null!;
        return RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) && StatesByPlayer.TryGetValue(playerId, out state);
    }

    private static void SendConfig(PlayerAgent player, RogueSilentInfiltrationConfig config)
    {
        RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.SilentInfiltrationConfig, writer =>
        {
            RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
            writer.Write(config.Cooldown);
            writer.Write(config.Duration);
            writer.Write(config.MoveSpeedPercent);
        });
    }

    private static void SendTrigger(PlayerAgent player, float now)
    {
        RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.SilentInfiltrationTrigger, writer =>
        {
            RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
            writer.Write(now);
        });
    }

    private static void LogBlocked(string message)
    {
        if (Time.unscaledTime - _lastBlockedLogAt < 1f)
        {
            return;
        }

        _lastBlockedLogAt = Time.unscaledTime;
        RogueLogger.Info("[SilentInfiltration] " + message);
    }

    private sealed class SilentState
    {
        public float ActiveUntil { get; set; }

        public float ReadyAt { get; set; }

        public RogueSilentInfiltrationConfig Config { get; private set; } = new RogueSilentInfiltrationConfig();

        /// <summary>
        /// Strictly less than, so the effect ends exactly at ActiveUntil, and a new state
        /// (ActiveUntil 0) is inactive at any positive time.
        /// </summary>
        public bool IsActive(float now) => now < ActiveUntil;

        public void Configure(RogueSilentInfiltrationConfig config) => Config = config;
    }
}
