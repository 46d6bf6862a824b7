/*
 * Runs a timed escape skill. A keypress opens a window that raises the owner's movement speed and
 * fires evenly timed bursts of foam projectiles behind them, and the cooldown starts at
 * activation. Per-player state sits in a static dictionary keyed by player id. ArmForLocalPlayer
 * or ReceiveNetworkConfig fill that dictionary with a clamped config, and Tick, called each frame
 * with the current time and the activation key, advances open windows and then checks for a new
 * activation. A local activation runs at once and sends config and trigger messages. The host runs
 * the same execution path for remote triggers and, while it holds host authority, keeps ticking
 * remote players' windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agents;
using Enemies;
using GameData;
using GTFO.API;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Modifiers;
using QualeTra.Networking;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
namespace QualeTra.Runtime.ActiveSkills;

/// <summary>
/// Values pass through NormalizeConfig before use. FoamExpandVolume is the only field left
/// unclamped, and it reaches the projectile call unchanged.
/// </summary>
public sealed class RogueEscapePlanConfig
{
    public float Cooldown { get; set; } = 45f;
    public float Duration { get; set; } = 5f;
    public float MoveSpeedPercent { get; set; } = 0.30f;
    public int FoamPelletsPerBurst { get; set; } = 4;
    public float BurstsPerSecond { get; set; } = 4f;
    public float FoamVelocity { get; set; } = 18f;
    public float FoamExpandVolume { get; set; } = -1f;
    public float SpreadAngle { get; set; } = 18f;
    public float RearOffset { get; set; } = 0.8f;
    public float UpOffset { get; set; } = 1.1f;
}

public static class RogueEscapePlanRuntime
{
    /// <summary>
    /// Forms the last segment of each player's movement-modifier source id.
    /// </summary>
    private const string MoveModifierSourceSuffix = "move";
    /// <summary>
    /// Shared by every static method here. Id 1 may hold a state armed before the real local id was
    /// known.
    /// </summary>
    private static readonly Dictionary<ulong, RogueEscapePlanState> StatesByPlayer = new();
    /// <summary>
    /// Unscaled time of the last blocked-activation log, read by LogBlocked to allow at most one
    /// such log per second.
    /// </summary>
    private static float _lastBlockedLogAt;

    public static int StateCount => StatesByPlayer.Count;

    /// <summary>
    /// True when any stored state, local or remote, has the skill. Tick and the status methods
    /// return early on false.
    /// </summary>
    public static bool HasAnySkill
    {
        get
        {
            foreach (var state in StatesByPlayer.Values)
            {
                if (state.HasSkill)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static bool HasAnyActiveMoveSpeed(float now)
    {
        foreach (var state in StatesByPlayer.Values)
        {
            if (state.IsActive(now))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// If the local id can't be read, the state is armed under id 1; TryGetStateForPlayer later
    /// moves it to the real id. The config is clamped before it is both stored and sent, so peers
    /// receive the same clamped values.
    /// </summary>
    public static void ArmForLocalPlayer(RogueEscapePlanConfig config)
    {
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId))
        {
            playerId = 1UL;
        }

        var normalized = NormalizeConfig(config);
        var state = GetOrCreateState(playerId);
        state.Configure(playerId, normalized);
        SendNetworkConfig(playerId, normalized);
        RogueLogger.Info($"[EscapePlan] Armed for player {playerId}. Duration={normalized.Duration:0.#}s, move +{normalized.MoveSpeedPercent:P0}, foam={normalized.FoamPelletsPerBurst}x{normalized.BurstsPerSecond:0.##}/s, cooldown={normalized.Cooldown:0.#}s.");
    }

    /// <summary>
    /// Open windows are advanced before input is read. If activation happens in this frame,
    /// ExecuteEscapePlan fires the first burst itself, so no burst waits a frame.
    /// </summary>
    public static void Tick(float now, KeyCode activeKey)
    {
        if (!HasAnySkill)
        {
            return;
        }

        if (HasActiveEscapePlan(now))
        {
            TickActiveStates(now);
        }

        var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
        if (RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, localPlayer, "EscapePlan", LogBlocked))
        {
            TryTriggerLocalEscapePlan(now, activeKey);
        }
    }

    /// <summary>
    /// Example: ActiveUntil 105 and now 102.4 give "Escape 2.6s". Once the window closes, a
    /// positive remaining cooldown gives "Escape CD …s", otherwise "Escape READY".
    /// </summary>
    public static string GetStatusText(float now)
    {
        if (!HasAnySkill)
        {
            return string.Empty;
        }

        var state = ResolveLocalState();
        if (state is null || !state.HasSkill)
        {
            return string.Empty;
        }

        if (state.IsActive(now))
        {
            return $"Escape {Mathf.Max(0f, state.ActiveUntil - now):0.0}s";
        }

        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        return cooldown > 0f ? $"Escape CD {cooldown:0.0}s" : "Escape READY";
    }

    /// <summary>
    /// Same three cases as GetStatusText, with shorter labels for a different HUD slot.
    /// </summary>
    public static string GetLeftStatusText(float now)
    {
        if (!HasAnySkill)
        {
            return string.Empty;
        }

        var state = ResolveLocalState();
        if (state is null || !state.HasSkill)
        {
            return string.Empty;
        }

        if (state.IsActive(now))
        {
            return $"Active {Mathf.Max(0f, state.ActiveUntil - now):0.0}s";
        }

        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        return cooldown > 0f ? $"Cooldown {cooldown:0.0}s" : "Ready";
    }

    /// <summary>
    /// Returns false and a default status when the local state is missing or unarmed. Cooldown is
    /// computed before the branch so both results carry it. The first two flags are false/true
    /// while active and cooldown&lt;=0/false while idle.
    /// </summary>
    public static bool TryGetHudStatus(float now, out QualeTra.UI.ActiveSkillHudStatus status)
    {
        status = default;
        if (!HasAnySkill)
        {
            return false;
        }

        var state = ResolveLocalState();
        if (state is null || !state.HasSkill)
        {
            return false;
        }

        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        if (state.IsActive(now))
        {
            var activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            status = new QualeTra.UI.ActiveSkillHudStatus(
                "escape_plan",
                "ESCAPE PLAN",
                $"FOAM {activeRemaining:0.0}s",
                false,
                true,
                false,
                cooldown,
                state.Config.Cooldown,
                activeRemaining,
                state.Config.Duration,
                new Color(0.45f, 0.95f, 0.88f, 1f));
            return true;
        }

        status = new QualeTra.UI.ActiveSkillHudStatus(
            "escape_plan",
            "ESCAPE PLAN",
            cooldown > 0f ? RogueLocalization.Format("CD {0:0.0}s", "CD {0:0.0}s", cooldown) : RogueLocalization.Pick("READY", "READY"),
            cooldown <= 0f,
            false,
            false,
            cooldown,
            state.Config.Cooldown,
            0f,
            state.Config.Duration,
            new Color(0.45f, 0.95f, 0.88f, 1f));
        return true;
    }

    /// <summary>
    /// Each player's speed modifier is removed before the dictionary is cleared, because the ids
    /// would be lost afterwards. The refresh request then makes the removals take effect.
    /// </summary>
    public static void Reset()
    {
        foreach (var playerId in StatesByPlayer.Keys)
        {
            ClearMoveModifier(playerId);
        }

        StatesByPlayer.Clear();
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
    }

    /// <summary>
    /// Reads in exactly the order SendNetworkConfig writes. The whole payload is read before the id
    /// check, and received values are clamped again, so a peer's unclamped config is never stored.
    /// </summary>
    public static bool ReceiveNetworkConfig(BinaryReader reader, bool isHost)
    {
        var playerId = reader.ReadUInt64();
        // Second ulong is always written as zero by SendNetworkConfig and is skipped here.
        _ = reader.ReadUInt64();
        var config = NormalizeConfig(new RogueEscapePlanConfig
        {
            Cooldown = reader.ReadSingle(),
            Duration = reader.ReadSingle(),
            MoveSpeedPercent = reader.ReadSingle(),
            FoamPelletsPerBurst = reader.ReadInt32(),
            BurstsPerSecond = reader.ReadSingle(),
            FoamVelocity = reader.ReadSingle(),
            FoamExpandVolume = reader.ReadSingle(),
            SpreadAngle = reader.ReadSingle(),
            RearOffset = reader.ReadSingle(),
            UpOffset = reader.ReadSingle()
        });

        // Id 0 means no owner. The bridge decides whether this machine should hold state for that
        // player.
        if (playerId == 0UL || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(playerId, isHost))
        {
            return false;
        }

        var state = GetOrCreateState(playerId);
        state.Configure(playerId, config);
        RogueLogger.Info($"[EscapePlan] Network config applied for player {playerId}. Host={isHost}.");
        return true;
    }

    /// <summary>
    /// Only the host acts on a trigger. The payload holds two ulongs and the sender's time; only
    /// the first ulong is used.
    /// </summary>
    public static bool ReceiveNetworkTrigger(BinaryReader reader, bool isHost)
    {
        var playerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        _ = reader.ReadSingle();
        if (!isHost || playerId == 0UL)
        {
            return false;
        }

        // Log keys include the player id, so each player's failures are rate-limited separately at
        // one per two seconds.
        if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out var owner) || owner is null)
        {
            RogueLogger.InfoRateLimited($"EscapePlanNetworkNoPlayer:{playerId}", $"[EscapePlan] Host could not resolve network trigger owner {playerId}.", 2f);
            return false;
        }

        if (!TryGetStateForPlayer(playerId, out var state) || state is null || !state.HasSkill)
        {
            RogueLogger.InfoRateLimited($"EscapePlanNetworkNoConfig:{playerId}", $"[EscapePlan] Host received trigger without config for player {playerId}.", 2f);
            return false;
        }

        // Host time is used, so a client clock that runs ahead or behind cannot shift the
        // skill's start, foam schedule or cooldown.
        return ExecuteEscapePlan(owner, playerId, state, Time.time, true, null);
    }

    /// <summary>
    /// Builds a new instance, so the caller's object is not changed. Examples: Duration 45 becomes
    /// 30, BurstsPerSecond 0 becomes 0.2, FoamPelletsPerBurst 0 becomes 1, and MoveSpeedPercent -2
    /// becomes -0.9.
    /// </summary>
    private static RogueEscapePlanConfig NormalizeConfig(RogueEscapePlanConfig config)
    {
        return new RogueEscapePlanConfig
        {
            Cooldown = Mathf.Max(0.1f, config.Cooldown),
            Duration = Mathf.Clamp(config.Duration, 0.1f, 30f),
            MoveSpeedPercent = Mathf.Clamp(config.MoveSpeedPercent, -0.90f, 3.0f),
            FoamPelletsPerBurst = Mathf.Clamp(config.FoamPelletsPerBurst, 1, 16),
            BurstsPerSecond = Mathf.Clamp(config.BurstsPerSecond, 0.2f, 12f),
            FoamVelocity = Mathf.Clamp(config.FoamVelocity, 1f, 60f),
            FoamExpandVolume = config.FoamExpandVolume,
            SpreadAngle = Mathf.Clamp(config.SpreadAngle, 0f, 75f),
            RearOffset = Mathf.Clamp(config.RearOffset, 0f, 3f),
            UpOffset = Mathf.Clamp(config.UpOffset, 0.2f, 2.5f)
        };
    }

    /// <summary>
    /// A new entry has its PlayerId set but HasSkill false until Configure runs.
    /// </summary>
    private static RogueEscapePlanState GetOrCreateState(ulong playerId)
    {
        if (!StatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new RogueEscapePlanState { PlayerId = playerId };
            StatesByPlayer[playerId] = state;
        }

        return state;
    }

    /// <summary>
    /// Prefers the local id's entry even when it is unarmed, since callers check HasSkill
    /// themselves. Otherwise it returns whichever armed state the dictionary yields first, which
    /// lets the HUD show a state still stored under the fallback id.
    /// </summary>
    private static RogueEscapePlanState? ResolveLocalState()
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) &&
            StatesByPlayer.TryGetValue(playerId, out var state))
        {
            return state;
        }

        foreach (var candidate in StatesByPlayer.Values)
        {
            if (candidate.HasSkill)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in order (player, armed state, trigger rules), and each failure is logged through
    /// the one-per-second limiter.
    /// </summary>
    private static void TryTriggerLocalEscapePlan(float now, KeyCode activeKey)
    {
        if (!TryResolveLocalPlayer(out var player, out var playerId) || player is null)
        {
            LogBlocked("Escape plan key ignored: no local player.");
            return;
        }

        if (!TryGetStateForPlayer(playerId, out var state) || state is null || !state.HasSkill)
        {
            LogBlocked("Escape plan key ignored: no EscapePlan card active.");
            return;
        }

        if (!CanTrigger(player, state, now, out var reason))
        {
            LogBlocked(reason);
            return;
        }

        ExecuteEscapePlan(player, playerId, state, now, false, activeKey);
    }

    /// <summary>
    /// Example: cooldown 45 and duration 5 at now = 100 give ReadyAt 145 and ActiveUntil 105, so
    /// the cooldown counts from activation. Only a local key activation sends messages, so a host
    /// running a network trigger does not send them again. Config goes out before the trigger so a
    /// receiver handling them in order has it first. Begin sets NextFoamAt to now, so the tick at
    /// the end fires the first burst at once.
    /// </summary>
    private static bool ExecuteEscapePlan(Player.PlayerAgent player, ulong playerId, RogueEscapePlanState state, float now, bool fromNetwork, KeyCode? activeKey)
    {
        state.ReadyAt = now + state.Config.Cooldown;
        state.Begin(now);
        ApplyMoveModifier(playerId, state.Config.MoveSpeedPercent, state.ActiveUntil);

        if (!fromNetwork && activeKey.HasValue)
        {
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey.Value);
            SendNetworkConfig(playerId, state.Config);
            SendNetworkTrigger(player);
        }

        TickEscapePlanState(now, player, state);
        RogueLogger.Info($"[EscapePlan] {(fromNetwork ? "Host executed network" : "Local")} escape plan for player {playerId}. Duration={state.Config.Duration:0.#}s, move +{state.Config.MoveSpeedPercent:P0}, foam={state.Config.FoamPelletsPerBurst}x{state.Config.BurstsPerSecond:0.##}/s.");
        return true;
    }

    private static void TickActiveStates(float now)
    {
        if (!TryResolveLocalPlayer(out var localPlayer, out var localPlayerId) || localPlayer is null)
        {
            // Zero marks "no local player", so the local branch below is skipped.
            localPlayerId = 0UL;
        }

        if (localPlayerId != 0UL &&
            StatesByPlayer.TryGetValue(localPlayerId, out var localState) &&
            localState.IsActive(now))
        {
            // A nonzero id here means TryResolveLocalPlayer succeeded, and each of its success
            // paths returns a non-null player.
            TickEscapePlanState(now, localPlayer!, localState);
        }

        if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
        {
            return;
        }

        foreach (var kvp in StatesByPlayer)
        {
            // The local id is skipped because it was already ticked above. Remote states are
            // ticked only when their agent can be resolved.
            if (kvp.Key == localPlayerId ||
                !kvp.Value.IsActive(now) ||
                !RogueActiveSkillNetworkBridge.TryResolvePlayer(kvp.Key, out var owner) ||
                owner is null)
            {
                continue;
            }

            TickEscapePlanState(now, owner, kvp.Value);
        }
    }

    /// <summary>
    /// Bursts are scheduled from the previous due time, not from now, so the cadence stays fixed.
    /// Example at 4 per second (interval 0.25): bursts due at 100 and 100.25; a call at 100.6 fires
    /// 100.25 and 100.5 and leaves 100.75 due. The 0.001 tolerance fires bursts due within a
    /// millisecond. The guard stops after four bursts per call, and any still overdue fire on later
    /// ticks.
    /// </summary>
    private static void TickEscapePlanState(float now, Player.PlayerAgent player, RogueEscapePlanState state)
    {
        var interval = 1f / Mathf.Max(0.2f, state.Config.BurstsPerSecond);
        var guard = 0;
        while (state.IsActive(now) && now + 0.001f >= state.NextFoamAt && guard++ < 4)
        {
            if (!FireFoamBurst(player, state.Config, state.BurstsFired))
            {
                // A failed burst, from a dead player or an exception, closes the window and
                // removes the speed bonus at once. ReadyAt is untouched, so the cooldown still
                // runs.
                state.ActiveUntil = now;
                ClearMoveModifier(state.PlayerId);
                RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
                return;
            }

            // The count feeds the jitter hash, so each burst gets a different spread.
            state.MarkBurstFired(state.NextFoamAt + interval);
        }
    }

    /// <summary>
    /// Pellets fan out evenly across SpreadAngle around the rear direction. Example with 4 pellets
    /// and 18°: positions -0.5, -0.167, 0.167, 0.5 give yaws -9°, -3°, 3° and 9°. Each pellet is
    /// then tilted up or down by up to ±4.05° (18 × 0.45 / 2), and spawn points are offset sideways
    /// by -0.12, -0.04, 0.04 and 0.12.
    /// </summary>
    private static bool FireFoamBurst(Player.PlayerAgent player, RogueEscapePlanConfig config, int burstIndex)
    {
        if (player is null || !player.Alive)
        {
            return false;
        }

        // Despite its name, this vector points behind the player.
        var forward = -GetPlayerForward(player);
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = -player.transform.forward;
        }

        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.back;
        // Crossing world up with a flattened unit vector gives a horizontal perpendicular. The
        // fallback applies only if that comes out degenerate.
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        if (right.sqrMagnitude < 0.001f)
        {
            right = player.transform.right;
        }

        var origin = player.Position + Vector3.up * config.UpOffset + forward * config.RearOffset;
        var pelletCount = Mathf.Max(1, config.FoamPelletsPerBurst);

        try
        {
            for (var i = 0; i < pelletCount; i++)
            {
                // One pellet would divide by zero in the spread formula, so it fires straight back
                // instead.
                var normalized = pelletCount == 1 ? 0f : (float)i / (pelletCount - 1f) - 0.5f;
                var yaw = normalized * config.SpreadAngle;
                // The hash is deterministic, so equal player, burst and pellet values always give
                // the same jitter; no random generator is used.
                var jitter = (Hash01(RogueGameplayRuntime.GetPlayerId(player), burstIndex, i, 17) - 0.5f) * config.SpreadAngle * 0.45f;
                var direction = Quaternion.AngleAxis(yaw, Vector3.up) * forward;
                // A horizontal axis perpendicular to the pellet direction, so rotating about it
                // tilts the pellet up or down.
                var pitch = Vector3.Cross(direction, Vector3.up).normalized;
                if (pitch.sqrMagnitude < 0.001f)
                {
                    pitch = right;
                }

                direction = Quaternion.AngleAxis(jitter, pitch) * direction;
                direction.Normalize();
                var originJitter = right * ((i - (pelletCount - 1) * 0.5f) * 0.08f);
                ProjectileManager.WantToFireGlue(player, origin + originJitter, direction * config.FoamVelocity, config.FoamExpandVolume, true);
            }

            // One sound per burst, played after all its pellets are launched.
            RogueActiveSkillSfx.PlayCfoamLauncherShot(player);
            return true;
        }
        catch (Exception exception)
        {
            RogueLogger.Error("[EscapePlan] Failed to fire C-Foam burst.", exception);
            return false;
        }
    }

    private static bool HasActiveEscapePlan(float now)
    {
        foreach (var state in StatesByPlayer.Values)
        {
            if (state.IsActive(now))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each player gets their own source id, and the modifier expires with the window. Id 0 is
    /// ignored. When Modifiers is null nothing is added, but a refresh is still requested.
    /// </summary>
    private static void ApplyMoveModifier(ulong playerId, float moveSpeedPercent, float expiresAt)
    {
        if (playerId == 0UL)
        {
            return;
        }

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

    /// <summary>
    /// Does not request a refresh; Reset and TickEscapePlanState do that after calling it.
    /// </summary>
    private static void ClearMoveModifier(ulong playerId)
    {
        if (playerId == 0UL)
        {
            return;
        }

        RogueGameplayRuntime.Modifiers?.ClearSource(MoveModifierSource(playerId));
    }

    /// <summary>
    /// Example: player 42 gives "card:EscapePlan:42:move".
    /// </summary>
    private static string MoveModifierSource(ulong playerId) => $"card:EscapePlan:{playerId}:{MoveModifierSourceSuffix}";

    /// <summary>
    /// Prefers the camera's flattened look direction. Looking straight up or down makes that near
    /// zero, and any exception reading the camera is swallowed, so the body forward is used and
    /// then world forward as the last fallback.
    /// </summary>
    private static Vector3 GetPlayerForward(Player.PlayerAgent player)
    {
        try
        {
            if (player.FPSCamera?.m_camera != null)
            {
                var cameraForward = player.FPSCamera.m_camera.transform.forward;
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

        var playerForward = player.transform.forward;
        playerForward.y = 0f;
        return playerForward.sqrMagnitude > 0.001f ? playerForward.normalized : Vector3.forward;
    }

    /// <summary>
    /// Only the low 32 bits of the player id take part. The mixed value is masked to 24 bits and
    /// divided by 16777215, so 0 maps to 0 and 0xFFFFFF maps to 1.
    /// </summary>
    private static float Hash01(ulong playerId, int burstIndex, int pelletIndex, int salt)
    {
        var seed = unchecked((int)(uint)playerId ^ (burstIndex * 374761393) ^ (pelletIndex * 668265263) ^ (salt * -2048144777));
        seed = unchecked((seed ^ (int)((uint)seed >> 13)) * 1274126177);
        return (float)(uint)((seed ^ (int)((uint)seed >> 16)) & 0x00ffffff) / 16777215f;
    }

    private static bool TryGetStateForPlayer(ulong playerId, out RogueEscapePlanState? state)
    {
        // If this player has no state of their own, a state armed under the fallback id 1 is moved
        // to this id, unless the local id is known and differs. This covers arming under the
        // fallback id 1 before the real local id is known.
        if (StatesByPlayer.TryGetValue(playerId, out state) && state.HasSkill)
        {
            return true;
        }

        // Id 1 is searched for directly, so the first armed entry found under that key is the only
        // candidate.
        ulong fallbackId = 0UL;
        RogueEscapePlanState? fallback = null;
        foreach (var kvp in StatesByPlayer)
        {
            if (kvp.Key == 1UL && kvp.Value.HasSkill)
            {
                fallbackId = kvp.Key;
                fallback = kvp.Value;
                break;
            }
        }

        // When the local id is unknown, whichever id is asked for first claims the fallback.
        // Re-keying the entry makes later lookups for that id hit directly.
        if (fallback is not null && (!RogueGameplayRuntime.TryGetLocalPlayerId(out var localPlayerId) || localPlayerId == playerId))
        {
            StatesByPlayer.Remove(fallbackId);
            fallback.PlayerId = playerId;
            StatesByPlayer[playerId] = fallback;
            state = fallback;
            return true;
        }

        state = null;
        return false;
    }

    /// <summary>
    /// On a false return playerId may still be nonzero, when the local id is known but no matching
    /// agent is listed, so callers must not use it then.
    /// </summary>
    private static bool TryResolveLocalPlayer(out Player.PlayerAgent? player, out ulong playerId)
    {
        player = RogueGameplayRuntime.TryGetLocalPlayer();
        playerId = player is null ? 0UL : RogueGameplayRuntime.GetPlayerId(player);
        if (player is not null && playerId != 0UL)
        {
            return true;
        }

        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out playerId))
        {
            return false;
        }

        foreach (var candidate in RogueGameplayRuntime.Players)
        {
            if (candidate is not null && RogueGameplayRuntime.GetPlayerId(candidate) == playerId)
            {
                player = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure's reason is returned for logging. An open
    /// window is refused before cooldown is checked.
    /// </summary>
    private static bool CanTrigger(Player.PlayerAgent? player, RogueEscapePlanState state, float now, out string reason)
    {
        if (!IsInPlayableExpedition())
        {
            reason = "Escape plan blocked: not in a playable expedition state.";
            return false;
        }

        if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out var inputBlockReason))
        {
            reason = "Escape plan blocked: " + inputBlockReason;
            return false;
        }

        if (player is null || !player.Alive || player.Damage is null)
        {
            reason = "Escape plan blocked: player is dead or unavailable.";
            return false;
        }

        if (state.IsActive(now))
        {
            reason = "Escape plan blocked: already active.";
            return false;
        }

        if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
        {
            reason = $"Escape plan blocked: cooldown {state.ReadyAt - now:0.0}s.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// If reading the game state throws, this returns true, so a failed query does not block
    /// activation.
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
    /// Uses unscaled time, so pausing or changing time scale doesn't affect the one-per-second
    /// limit. Messages inside that second are dropped, not queued.
    /// </summary>
    private static void LogBlocked(string message)
    {
        if (Time.unscaledTime < _lastBlockedLogAt + 1f)
        {
            return;
        }

        _lastBlockedLogAt = Time.unscaledTime;
        RogueLogger.Info($"[EscapePlan] {message}");
    }

    /// <summary>
    /// Field order and types must match the reads in ReceiveNetworkConfig exactly. The second ulong
    /// is written as zero and skipped on read.
    /// </summary>
    private static void SendNetworkConfig(ulong playerId, RogueEscapePlanConfig config)
    {
        RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.EscapePlanConfig, writer =>
        {
            writer.Write(playerId);
            writer.Write(0UL);
            writer.Write(config.Cooldown);
            writer.Write(config.Duration);
            writer.Write(config.MoveSpeedPercent);
            writer.Write(config.FoamPelletsPerBurst);
            writer.Write(config.BurstsPerSecond);
            writer.Write(config.FoamVelocity);
            writer.Write(config.FoamExpandVolume);
            writer.Write(config.SpreadAngle);
            writer.Write(config.RearOffset);
            writer.Write(config.UpOffset);
        });
    }

    /// <summary>
    /// The receiver reads two ulongs and a float from this payload and ignores the time value.
    /// </summary>
    private static void SendNetworkTrigger(Player.PlayerAgent? player)
    {
        RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.EscapePlanTrigger, writer =>
        {
            RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
            writer.Write(Time.time);
        });
    }
}

/// <summary>
/// Unlike the other skill states, HasSkill has a public setter here.
/// </summary>
public sealed class RogueEscapePlanState
{
    public ulong PlayerId { get; set; }
    public RogueEscapePlanConfig Config { get; private set; } = new RogueEscapePlanConfig();
    public bool HasSkill { get; set; }
    public float ReadyAt { get; set; }
    public float ActiveUntil { get; set; }
    public float NextFoamAt { get; set; }
    public int BurstsFired { get; set; }

    public bool IsActive(float now) => HasSkill && now < ActiveUntil;

    public void Configure(ulong playerId, RogueEscapePlanConfig config)
    {
        PlayerId = playerId;
        HasSkill = true;
        Config = config;
    }

    /// <summary>
    /// Setting NextFoamAt to now makes the first burst due at once. Resetting BurstsFired restarts
    /// the jitter pattern for each activation.
    /// </summary>
    public void Begin(float now)
    {
        ActiveUntil = now + Config.Duration;
        NextFoamAt = now;
        BurstsFired = 0;
    }

    public void MarkBurstFired(float nextFoamAt)
    {
        BurstsFired++;
        NextFoamAt = nextFoamAt;
    }

    /// <summary>
    /// Returns the state to unconfigured defaults, including a fresh default config.
    /// </summary>
    public void Reset()
    {
        PlayerId = 0UL;
        HasSkill = false;
        ReadyAt = 0f;
        ActiveUntil = 0f;
        NextFoamAt = 0f;
        BurstsFired = 0;
        Config = new RogueEscapePlanConfig();
    }
}
