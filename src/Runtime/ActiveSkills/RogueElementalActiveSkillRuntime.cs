/*
 * Runs three active skills for the local player and keeps their per-player state, visuals and
 * network sync: a burning cone or forward flame jet, a sky beam that tracks an enemy, and a
 * lightning chain that jumps between enemies. Arm methods normalize a config, store it in
 * per-player dictionaries and, for the first two skills, pass it to the network bridge. Tick is
 * called with the current time and activation key. It advances active effects, pending lightning
 * arcs and timed visuals, then tries the three skills in a fixed order when the key is pressed. On
 * the host, states received for other players are ticked as well, so the host applies their
 * damage. Visual objects are pooled, budgeted and expired on later ticks, and Reset clears the
 * shared collections and visuals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.UI;
using Player;
using Enemies;
using UnityEngine;
using Il2CppInterop.Runtime;
using SNetwork;
using GTFO.API;

namespace QualeTra.Runtime.ActiveSkills;

public static class RogueElementalActiveSkillRuntime
{
    /// <summary>
    /// Skill id that switches a soulfire config from the cone look to the forward flame jet,
    /// compared case-insensitively almost everywhere. It changes visuals, sounds, HUD order and the
    /// log label, while damage still goes through the same cone test in ApplySoulfireTick.
    /// </summary>
    private const string PurifyingFlameSkillId = "purifying_flame";
    /// <summary>
    /// Asset ids are resolved through KrpAssetManager. When a load yields null, the procedural
    /// flame jet or the line-renderer lightning is built instead.
    /// </summary>
    private const string PurifyingFlameAssetId = "velmelia.visual.purifying_flame";
    private const string ChainLightningAssetId = "velmelia.visual.chain_lightning";
    /// <summary>
    /// The event name is registered once and used for every chain lightning visual packet. The
    /// version is the first field written and the first field checked on receipt, so packets whose
    /// version differs are dropped without reading further.
    /// </summary>
    private const string ChainLightningVisualEventName = "KRP.ChainLightningVisual.V1";
    private const int ChainLightningVisualProtocolVersion = 1;
    /// <summary>
    /// Layout of the flame texture atlas: 16 columns by 4 rows give 64 frames, and
    /// ApplySoulfireFrameUv turns a frame index into one cell of that grid.
    /// </summary>
    private const string SoulfireTextureFileName = "Flame03_16x4_hd.png";
    private const int SoulfireAtlasColumns = 16;
    private const int SoulfireAtlasRows = 4;
    private const int SoulfireAtlasFrames = 64;
    /// <summary>
    /// Upper bound on procedural flame jet particles, used both when spawning and by the trim in
    /// TrimSoulfireVisualsToSelfBudget.
    /// </summary>
    private const int PurifyingFlameJetParticleCount = 128;
    /// <summary>
    /// Number of line strands drawn for fallback lightning; UpdateEntwinedLinePositions spaces them
    /// 120 degrees apart, which fits three strands.
    /// </summary>
    private const int ChainLightningVisualStrands = 3;
    /// <summary>
    /// Caps on inactive pooled objects; a visual returned while its pool is full is destroyed
    /// instead of kept.
    /// </summary>
    private const int MaxSoulfireVisualPool = 64;
    private const int MaxFlameJetVisualPool = 32;

    /// <summary>
    /// Instance of the purifying flame prefab, at most one at a time. It is replaced by each new
    /// cast, left to fade and destroyed by TickPurifyingFlamePrefab, or destroyed at once by
    /// DestroySoulfireVisuals.
    /// </summary>
    private static GameObject? _purifyingFlameRoot;
    private static ParticleSystem[]? _purifyingFlameSystems;
    /// <summary>
    /// Time at which the prefab stops emitting; the stopping flag makes sure Stop is sent to its
    /// particle systems once, not on every update during the fade.
    /// </summary>
    private static float _purifyingFlameExpiresAt;
    private static bool _purifyingFlameStopping;
    /// <summary>
    /// Unscaled time of the last blocked-activation log, so LogBlocked writes at most one line per
    /// second even while the game is paused or slowed.
    /// </summary>
    private static float _lastBlockedLogAt;
    /// <summary>
    /// Cached physics mask for line-of-sight checks; 0 means it has not been computed yet.
    /// </summary>
    private static int _worldMask;
    /// <summary>
    /// Incremented for each outgoing chain lightning packet and written into it; relays by the host
    /// copy the original sequence unchanged.
    /// </summary>
    private static int _lightningVisualSequence;
    /// <summary>
    /// Registration of the visual event succeeds once and is then skipped; the failure flag limits
    /// the warning to a single log line while registration keeps being retried.
    /// </summary>
    private static bool _lightningVisualNetworkRegistered;
    private static bool _lightningVisualNetworkRegistrationFailureLogged;
    /// <summary>
    /// Lazily created, shared by every flame quad or lightning line and kept for the life of the
    /// process; Reset does not clear these caches.
    /// </summary>
    private static Material? _soulfireMaterial;
    private static Material? _sharedLineMaterial;
    private static Texture2D? _soulfireTexture;
    /// <summary>
    /// Next time the flame visuals may be animated; TickSoulfireVisuals uses it to run at most
    /// about 30 times per second.
    /// </summary>
    private static float _nextSoulfireVisualUpdateAt;

    /// <summary>
    /// True when any player's state, local or received over the network, has an armed skill; Tick
    /// uses it to skip all work when nothing is armed.
    /// </summary>
    public static bool HasAnySkill => HasSoulfireSkill || HasOrbitalLaserSkill || HasPunishmentSkill;

    /// <summary>
    /// Counts live soulfire, flame jet and timed beam entries plus one for the flame prefab;
    /// inactive pooled objects and orbital beam lines held in laser states are not included.
    /// </summary>
    internal static int ActiveVisualCount =>
        SoulfireVisuals.Count
        + FlameJetVisuals.Count
        + BeamVisuals.Count
        + (_purifyingFlameRoot != null ? 1 : 0);

    /// <summary>
    /// Scans every player's soulfire state, so one armed player anywhere is enough to make it true.
    /// </summary>
    private static bool HasSoulfireSkill
    {
        get
        {
            foreach (var state in SoulfireStatesByPlayer.Values)
            {
                if (state.HasSkill) return true;
            }
            return false;
        }
    }

    private static bool HasOrbitalLaserSkill
    {
        get
        {
            foreach (var state in OrbitalLaserStatesByPlayer.Values)
            {
                if (state.HasSkill) return true;
            }
            return false;
        }
    }

    private static bool HasPunishmentSkill
    {
        get
        {
            foreach (var state in PunishmentStatesByPlayer.Values)
            {
                if (state.HasSkill) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The local id falls back to 1 when it is not known yet; TryGetSoulfireStateForPlayer later
    /// moves a state stored under 1 to the real id. The config is normalized before it is stored
    /// and sent, so local and remote copies hold the same clamped values.
    /// </summary>
    public static void ArmSoulfireForLocalPlayer(RogueSoulfireConfig config)
    {
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId))
        {
            playerId = 1UL;
        }

        var normalized = Normalize(config);
        var state = GetOrCreateSoulfireState(playerId);
        state.Configure(playerId, normalized);
        SendSoulfireNetworkConfig(playerId, normalized);
        RogueLogger.Info($"[{normalized.SkillId}] Armed for player {playerId}. Radius={normalized.Radius:0.#}m, angle={normalized.AngleDegrees:0.#}, duration={normalized.Duration:0.#}s, damage={normalized.DamagePerSecond:0.#}/s, cooldown={normalized.Cooldown:0.#}s.");
    }

    /// <summary>
    /// Same arming path as soulfire: normalize, store under the local id or fallback 1, then send
    /// the normalized config so the host can run triggers for this player.
    /// </summary>
    public static void ArmOrbitalLaserForLocalPlayer(RogueOrbitalLaserConfig config)
    {
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId))
        {
            playerId = 1UL;
        }

        var normalized = Normalize(config);
        var state = GetOrCreateOrbitalLaserState(playerId);
        state.Configure(playerId, normalized);
        SendOrbitalLaserNetworkConfig(playerId, normalized);
        RogueLogger.Info($"[OrbitalLaser] Armed for player {playerId}. Duration={normalized.Duration:0.#}s, damage={normalized.DamagePerSecond:0.#}/s, radius={normalized.BeamRadius:0.#}m, cooldown={normalized.Cooldown:0.#}s.");
    }

    /// <summary>
    /// Unlike the other two skills, no config is sent; the chain runs entirely on the triggering
    /// machine, and only its arc visuals are broadcast from TickPendingLightning.
    /// </summary>
    public static void ArmPunishmentForLocalPlayer(RoguePunishmentConfig config)
    {
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId))
        {
            playerId = 1UL;
        }

        var normalized = Normalize(config);
        var state = GetOrCreatePunishmentState(playerId);
        state.Configure(playerId, normalized);
        RogueLogger.Info($"[Punishment] Armed for player {playerId}. Damage={normalized.Damage:0.#}, jumps={normalized.MaxJumps}, jumpRadius={normalized.JumpRadius:0.#}m, cooldown={normalized.Cooldown:0.#}s.");
    }

    /// <summary>
    /// Called with the current game time and the activation key. Effects are advanced before input
    /// is read, and a skill triggered this frame ticks its own state at once, so the first damage
    /// is not delayed to the next call.
    /// </summary>
    public static void Tick(float now, KeyCode activeKey)
    {
        // Retried on every call until it succeeds, because the network layer may not be ready when
        // the first ticks run.
        TryRegisterLightningVisualEvent();

        // Pending arcs and beam visuals are checked as well as armed skills, so arcs queued by
        // TriggerDamageChainLightning still resolve and expire with no skill armed.
        if (!HasAnySkill && PendingLightningArcs.Count == 0 && BeamVisuals.Count == 0)
        {
            return;
        }

        TickSoulfire(now);
        TickOrbitalLaser(now);
        TickPendingLightning(now);
        TickBeamVisuals(now);

        var player = RogueGameplayRuntime.TryGetLocalPlayer();
        // The guard decides whether the key press counts this frame and reports blocked reasons
        // through LogBlocked, which throttles them.
        if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(
                activeKey,
                player,
                "ElementalActiveSkill",
                LogBlocked))
        {
            return;
        }

        // Only one skill fires per press, tried in the order soulfire, laser, punishment. A skill
        // that is armed but cooling down returns false, so a press during soulfire's cooldown can
        // fire the laser instead.
        if (TryTriggerSoulfire(now, activeKey))
        {
            return;
        }

        if (TryTriggerOrbitalLaser(now, activeKey))
        {
            return;
        }

        TryTriggerPunishment(now, activeKey);
    }

    /// <summary>
    /// Builds the soulfire, laser and punishment statuses in that order and keeps one, using
    /// ShouldReplace to let a later candidate win on display priority, then activity, then skill
    /// order.
    /// </summary>
    public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
    {
        status = default;

        if (TryGetSoulfireHudStatus(now, out var soulfireStatus))
        {
            status = soulfireStatus;
        }

        if (TryGetOrbitalLaserHudStatus(now, out var orbitalLaserStatus) && ShouldReplace(status, orbitalLaserStatus))
        {
            status = orbitalLaserStatus;
        }

        if (TryGetPunishmentHudStatus(now, out var punishmentStatus) && ShouldReplace(status, punishmentStatus))
        {
            status = punishmentStatus;
        }

        // HasValue stays false only when none of the three skills is armed, as each builder
        // returns false in that case.
        return status.HasValue;
    }

    /// <summary>
    /// Passing false destroys pooled flame objects as well instead of returning them to the pools.
    /// Cached materials, the texture and the event registration are kept.
    /// </summary>
    public static void Reset()
    {
        DestroySoulfireVisuals(false);
        DestroyBeamVisuals();
        PendingLightningArcs.Clear();
        VisitedEnemyKeys.Clear();
        SoulfireStatesByPlayer.Clear();
        OrbitalLaserStatesByPlayer.Clear();
        PunishmentStatesByPlayer.Clear();
        _nextSoulfireVisualUpdateAt = 0f;
    }

    /// <summary>
    /// Every field is read before any check, so the reader always ends past the whole payload, and
    /// the order must match SendSoulfireNetworkConfig field for field. The second ulong is written
    /// as 0 by the sender and skipped here. The config is normalized again, so out-of-range values
    /// from a peer are clamped.
    /// </summary>
    public static bool ReceiveSoulfireNetworkConfig(BinaryReader reader, bool isHost)
    {
        var receivedPlayerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        var config = Normalize(new RogueSoulfireConfig
        {
            SkillId = reader.ReadString(),
            TitleEn = reader.ReadString(),
            TitleZh = reader.ReadString(),
            UseCameraOrigin = reader.ReadBoolean(),
            CameraForwardOffset = reader.ReadSingle(),
            Cooldown = reader.ReadSingle(),
            Duration = reader.ReadSingle(),
            Radius = reader.ReadSingle(),
            AngleDegrees = reader.ReadSingle(),
            DamagePerSecond = reader.ReadSingle(),
            TickInterval = reader.ReadSingle(),
            VisualItemId = reader.ReadUInt32(),
            VisualSpacing = reader.ReadSingle()
        });

        // Id 0 is rejected, as are ids the bridge says this peer must not apply; the method then
        // returns false without touching any state.
        if (receivedPlayerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(receivedPlayerId, isHost))
        {
            return false;
        }

        var theState = GetOrCreateSoulfireState(receivedPlayerId);
        theState.Configure(receivedPlayerId, config);
        RogueLogger.Info($"[{config.SkillId}] Network config applied for player {receivedPlayerId}. Host={isHost}.");
        return true;
    }

    /// <summary>
    /// Only the host acts on triggers; clients consume the payload and return false. The trailing
    /// float, which the sender fills with its Time.time, is discarded.
    /// </summary>
    public static bool ReceiveSoulfireNetworkTrigger(BinaryReader reader, bool isHost)
    {
        var receivedPlayerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        _ = reader.ReadSingle();
        if (!isHost || receivedPlayerId == 0)
        {
            return false;
        }

        // The owner must resolve to a live player agent and must already have an armed state,
        // which SendSoulfireNetworkTrigger makes likely by sending the config just before the
        // trigger.
        if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(receivedPlayerId, out var player) || player == null)
        {
            RogueLogger.InfoRateLimited($"SoulfireNetworkNoPlayer:{receivedPlayerId}", $"[Soulfire] Host could not resolve network trigger owner {receivedPlayerId}.", 2f);
            return false;
        }

        if (!TryGetSoulfireStateForPlayer(receivedPlayerId, out var state) || state == null || !state.HasSkill)
        {
            RogueLogger.InfoRateLimited($"SoulfireNetworkNoConfig:{receivedPlayerId}", $"[Soulfire] Host received trigger without config for player {receivedPlayerId}.", 2f);
            return false;
        }

        // Local time is used, so a sender clock that runs ahead or behind cannot shift the start.
        var now = Time.time;
        // Cooldown and duration start from the host's own clock; for example, with duration 4 and
        // cooldown 12 at host time 100, damage runs until 104 and the skill is ready again at 112.
        state.ReadyAt = now + state.Config.Cooldown;
        state.ActiveUntil = now + state.Config.Duration;
        state.NextTickAt = now;
        // The purifying flame sound is first played 0.6 s after the trigger on the host;
        // TickSoulfireState repeats it every 0.6 s only for the purifying flame skill id.
        state.NextSoundAt = now + 0.6f;
        // Ticking at once applies the first damage in the same frame the trigger arrives, because
        // NextTickAt was just set to now.
        TickSoulfireState(now, player, state);
        RogueLogger.Info($"[Soulfire] Host executed network {state.Config.SkillId} for player {receivedPlayerId}. Duration={state.Config.Duration:0.#}s.");
        return true;
    }

    /// <summary>
    /// Mirrors ReceiveSoulfireNetworkConfig for the laser: the eight floats are read in the order
    /// SendOrbitalLaserNetworkConfig writes them, then normalized and applied only for an accepted
    /// non-zero id.
    /// </summary>
    public static bool ReceiveOrbitalLaserNetworkConfig(BinaryReader reader, bool isHost)
    {
        var receivedPlayerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        var config = Normalize(new RogueOrbitalLaserConfig
        {
            Cooldown = reader.ReadSingle(),
            Duration = reader.ReadSingle(),
            SearchRadius = reader.ReadSingle(),
            BeamRadius = reader.ReadSingle(),
            DamagePerSecond = reader.ReadSingle(),
            TickInterval = reader.ReadSingle(),
            RetargetInterval = reader.ReadSingle(),
            MoveSpeed = reader.ReadSingle()
        });

        if (receivedPlayerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(receivedPlayerId, isHost))
        {
            return false;
        }

        var theState = GetOrCreateOrbitalLaserState(receivedPlayerId);
        theState.Configure(receivedPlayerId, config);
        RogueLogger.Info($"[OrbitalLaser] Network config applied for player {receivedPlayerId}. Host={isHost}.");
        return true;
    }

    /// <summary>
    /// Host-only counterpart of TryTriggerOrbitalLaser for a remote owner; the payload is consumed
    /// the same way as the soulfire trigger and the sender's time is ignored.
    /// </summary>
    public static bool ReceiveOrbitalLaserNetworkTrigger(BinaryReader reader, bool isHost)
    {
        var receivedPlayerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        _ = reader.ReadSingle();
        if (!isHost || receivedPlayerId == 0)
        {
            return false;
        }

        if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(receivedPlayerId, out var player) || player == null)
        {
            RogueLogger.InfoRateLimited($"OrbitalLaserNetworkNoPlayer:{receivedPlayerId}", $"[OrbitalLaser] Host could not resolve network trigger owner {receivedPlayerId}.", 2f);
            return false;
        }

        if (!TryGetOrbitalLaserStateForPlayer(receivedPlayerId, out var state) || state == null || !state.HasSkill)
        {
            RogueLogger.InfoRateLimited($"OrbitalLaserNetworkNoConfig:{receivedPlayerId}", $"[OrbitalLaser] Host received trigger without config for player {receivedPlayerId}.", 2f);
            return false;
        }

        var now = Time.time;
        state.ReadyAt = now + state.Config.Cooldown;
        state.ActiveUntil = now + state.Config.Duration;
        state.NextTickAt = now;
        // Forcing a retarget now, clearing the target key and dropping the beam center makes the
        // beam appear directly on the first enemy found instead of sliding from an old position.
        state.NextRetargetAt = now;
        state.TargetKey = 0;
        state.HasBeamCenter = false;
        state.LastBeamUpdateAt = now;

        TickOrbitalLaserState(now, player, state);
        RogueLogger.Info($"[OrbitalLaser] Host executed network beam for player {receivedPlayerId}. Duration={state.Config.Duration:0.#}s.");
        return true;
    }

    /// <summary>
    /// Local activation path: resolve the local player and its state, check CanTrigger, then start
    /// the effect, notify peers, play sound, spawn visuals and apply the first tick, in that order.
    /// </summary>
    private static bool TryTriggerSoulfire(float now, KeyCode activeKey)
    {
        if (!TryResolveLocalPlayer(out var player, out var playerId) || player == null)
        {
            return false;
        }

        if (!TryGetSoulfireStateForPlayer(playerId, out var state) || state == null || !state.HasSkill)
        {
            return false;
        }

        // A blocked trigger returns false so Tick can try the next skill; the reason is logged
        // through the one-per-second throttle.
        if (!CanTrigger(player, state.ReadyAt, now, "Soulfire", out var failureReason))
        {
            LogBlocked(failureReason);
            return false;
        }

        // State timers are set before the trigger is sent and before the first tick, because
        // TickSoulfireState reads ActiveUntil and NextTickAt.
        state.ReadyAt = now + state.Config.Cooldown;
        state.ActiveUntil = now + state.Config.Duration;
        state.NextTickAt = now;
        state.NextSoundAt = now;
        RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);

        // The trigger only reaches the host through the bridge; visuals below are spawned on this
        // machine only.
        SendSoulfireNetworkTrigger(player);
        // The purifying flame plays its looped sound now and schedules the next one 0.6 s later,
        // while the cone plays a single shot sound.
        if (string.Equals(state.Config.SkillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase))
        {
            RogueActiveSkillSfx.PlayPurifyingFlame(player);
            state.NextSoundAt = now + 0.6f;
        }
        else
        {
            RogueActiveSkillSfx.PlayFireCoverageShot(player);
        }
        CreateSoulfireVisuals(player, state.Config, state.ActiveUntil);
        TickSoulfireState(now, player, state);

        var effectLabel = string.Equals(state.Config.SkillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase)
            ? "started a forward flame jet"
            : "ignited a cone";
        RogueLogger.Info($"[Soulfire] Player {playerId} {effectLabel}. Duration={state.Config.Duration:0.#}s, cooldown={state.Config.Cooldown:0.#}s.");
        return true;
    }

    /// <summary>
    /// Same path as TryTriggerSoulfire, with the targeting fields reset so the beam snaps to the
    /// first enemy found by TickOrbitalLaserState.
    /// </summary>
    private static bool TryTriggerOrbitalLaser(float now, KeyCode activeKey)
    {
        if (!TryResolveLocalPlayer(out var player, out var playerId) || player == null)
        {
            return false;
        }

        if (!TryGetOrbitalLaserStateForPlayer(playerId, out var state) || state == null || !state.HasSkill)
        {
            return false;
        }

        if (!CanTrigger(player, state.ReadyAt, now, "Orbital laser", out var failureReason))
        {
            LogBlocked(failureReason);
            return false;
        }

        state.ReadyAt = now + state.Config.Cooldown;
        state.ActiveUntil = now + state.Config.Duration;
        state.NextTickAt = now;
        state.NextRetargetAt = now;
        state.TargetKey = 0;
        state.HasBeamCenter = false;
        state.LastBeamUpdateAt = now;
        RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);

        SendOrbitalLaserNetworkTrigger(player);
        RogueActiveSkillSfx.PlayEmergencyPulseStart(player);
        TickOrbitalLaserState(now, player, state);
        RogueLogger.Info($"[OrbitalLaser] Player {playerId} called an orbital beam. Duration={state.Config.Duration:0.#}s, cooldown={state.Config.Cooldown:0.#}s.");
        return true;
    }

    /// <summary>
    /// Punishment is instantaneous: only the cooldown is set, as its state has no active window,
    /// and the chain is built at once.
    /// </summary>
    private static bool TryTriggerPunishment(float now, KeyCode activeKey)
    {
        if (!TryResolveLocalPlayer(out var player, out var playerId) || player == null)
        {
            return false;
        }

        if (!TryGetPunishmentStateForPlayer(playerId, out var state) || state == null || !state.HasSkill)
        {
            return false;
        }

        if (!CanTrigger(player, state.ReadyAt, now, "Punishment", out var failureReason))
        {
            LogBlocked(failureReason);
            return false;
        }

        state.ReadyAt = now + state.Config.Cooldown;
        RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);

        RogueActiveSkillSfx.PlayEmergencyPulseStart(player);
        // The returned count is the number of arcs queued, not confirmed hits; damage lands later
        // in TickPendingLightning, when each arc is revealed.
        var hits = FirePunishmentChain(player, state.Config);
        RogueLogger.Info($"[Punishment] Player {playerId} fired chain lightning. Hits={hits}, cooldown={state.Config.Cooldown:0.#}s.");
        return true;
    }

    /// <summary>
    /// Ticks the local player's active soulfire first; on the host it also ticks every other active
    /// state whose owner resolves to a player agent. Clients tick only their own state.
    /// </summary>
    private static void TickSoulfire(float now)
    {
        // With no local player the id is set to 0, so the local branch is skipped but the host
        // loop below still runs for remote owners.
        if (!TryResolveLocalPlayer(out var localPlayer, out var localPlayerId) || localPlayer == null)
        {
            localPlayerId = 0;
        }

        if (localPlayerId != 0 &&
            SoulfireStatesByPlayer.TryGetValue(localPlayerId, out var localState) &&
            localState.IsActive(now))
        {
            TickSoulfireState(now, localPlayer, localState);
        }

        if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
        {
            return;
        }

        foreach (var pair in SoulfireStatesByPlayer)
        {
            if (pair.Key == localPlayerId ||
                !pair.Value.IsActive(now) ||
                !RogueActiveSkillNetworkBridge.TryResolvePlayer(pair.Key, out var owner) ||
                owner == null)
            {
                continue;
            }

            TickSoulfireState(now, owner, pair.Value);
        }
    }

    /// <summary>
    /// Plays the purifying flame loop every 0.6 s and applies due damage ticks; the 0.001 s
    /// tolerance keeps float rounding from delaying a tick by a whole frame.
    /// </summary>
    private static void TickSoulfireState(float now, PlayerAgent player, RogueSoulfireState state)
    {
        if (string.Equals(state.Config.SkillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase) &&
            now + 0.001f >= state.NextSoundAt)
        {
            RogueActiveSkillSfx.PlayPurifyingFlame(player);
            state.NextSoundAt = now + 0.6f;
        }

        // At most three damage ticks run per call. For example, if a hitch leaves NextTickAt 1 s
        // behind with a 0.25 s interval, three ticks are applied now and the fourth on the next
        // call.
        var safety = 0;
        while (state.IsActive(now) && now + 0.001f >= state.NextTickAt && safety++ < 3)
        {
            ApplySoulfireTick(player, state.Config);
            state.NextTickAt += state.Config.TickInterval;
        }
    }

    /// <summary>
    /// Damages every reachable enemy inside a horizontal cone of Radius and AngleDegrees in front
    /// of the origin, with one damage amount per tick.
    /// </summary>
    private static void ApplySoulfireTick(PlayerAgent player, RogueSoulfireConfig config)
    {
        var origin = ResolveSoulfireOrigin(player, config);
        var forward = ResolveSoulfireForward(player, config);
        var radiusSq = config.Radius * config.Radius;
        var halfAngle = config.AngleDegrees * 0.5f;
        // Damage per tick is DPS times the interval; for example, 40 DPS with a 0.25 s interval
        // deals 10 per tick. The 0.05 floor is below Normalize's minimum interval of 0.1.
        var damageThisTick = config.DamagePerSecond * Mathf.Max(0.05f, config.TickInterval);
        var hitCount = 0;

        // Candidates are gathered 2 m beyond the radius; the exact horizontal range test follows.
        foreach (var enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, config.Radius + 2f))
        {
            if (!RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                continue;
            }

            // Height is ignored, so an enemy above or below the origin is still in range; enemies
            // within 0.1 m horizontally are skipped, as their direction would be undefined.
            Vector3 diff = enemy.Position - origin;
            var flatDiff = new Vector3(diff.x, 0f, diff.z);
            if (flatDiff.sqrMagnitude > radiusSq || flatDiff.sqrMagnitude < 0.01f)
            {
                continue;
            }

            // The cone is symmetric: with AngleDegrees 90 the half angle is 45, so an enemy 50
            // degrees off the forward direction is skipped.
            if (Vector3.Angle(forward, flatDiff.normalized) > halfAngle)
            {
                continue;
            }

            var target = enemy.Position + Vector3.up;
            // Line of sight runs from 0.8 m above the origin to 1 m above the enemy; walls block,
            // but the enemy's own colliders count as reached.
            if (!CanReach(origin + Vector3.up * 0.8f, target, enemy))
            {
                continue;
            }

            // Only calls that report success are counted for the rate-limited log line.
            if (RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, player, damageThisTick, 0f, 0, "Soulfire", true, false))
            {
                hitCount++;
            }
        }

        RogueLogger.InfoRateLimited(
            $"SoulfireTick:{RogueGameplayRuntime.GetPlayerId(player)}",
            $"[Soulfire] Burn tick affected={hitCount}, damage={damageThisTick:0.#}.",
            1f);
    }

    /// <summary>
    /// Like TickSoulfire, but an inactive state has its beam line destroyed on every pass, so the
    /// sky beam vanishes as soon as the duration ends for both local and remote owners.
    /// </summary>
    private static void TickOrbitalLaser(float now)
    {
        if (!TryResolveLocalPlayer(out var localPlayer, out var localPlayerId) || localPlayer == null)
        {
            localPlayerId = 0;
        }

        if (localPlayerId != 0 &&
            OrbitalLaserStatesByPlayer.TryGetValue(localPlayerId, out var localState))
        {
            if (!localState.IsActive(now))
            {
                DestroyOrbitalBeam(localState);
            }
            else
            {
                TickOrbitalLaserState(now, localPlayer, localState);
            }
        }

        if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
        {
            return;
        }

        foreach (var pair in OrbitalLaserStatesByPlayer)
        {
            if (pair.Key == localPlayerId)
            {
                continue;
            }

            if (!pair.Value.IsActive(now))
            {
                DestroyOrbitalBeam(pair.Value);
                continue;
            }

            if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(pair.Key, out var owner) || owner == null)
            {
                continue;
            }

            TickOrbitalLaserState(now, owner, pair.Value);
        }
    }

    /// <summary>
    /// Picks or keeps a target, moves the beam center toward it, draws the beam and applies due
    /// damage ticks in a radius around the center.
    /// </summary>
    private static void TickOrbitalLaserState(float now, PlayerAgent player, RogueOrbitalLaserState state)
    {
        EnemyAgent target = null;

        if (now + 0.001f >= state.NextRetargetAt)
        {
            // Retargeting ignores line of sight, so the beam can pick enemies behind walls;
            // between retargets the chosen enemy is looked up again by key.
            target = FindNearestLivingEnemy(player, player.Position, state.Config.SearchRadius, 0, requireLineOfSight: false);
            state.TargetKey = RogueGameplayRuntime.GetEnemyKey(target);
            state.NextRetargetAt = now + state.Config.RetargetInterval;
        }
        else if (state.TargetKey != 0)
        {
            target = FindEnemyByKey(player, state.Config.SearchRadius, state.TargetKey);
        }

        // With no living target the method returns before moving the beam or dealing damage, and
        // NextTickAt is left where it was, so up to three catch-up ticks can run once a target
        // returns.
        if (target == null || !RogueGameplayRuntime.IsEnemyAlive(target))
        {
            return;
        }

        var targetPoint = target.Position;
        var beamCenter = UpdateOrbitalBeamCenter(state, targetPoint, now);

        // The beam is drawn at the smoothed center, not at the target, so visuals and damage share
        // one point.
        UpdateOrbitalBeamVisual(state, beamCenter);

        var safety = 0;
        while (state.IsActive(now) && now + 0.001f >= state.NextTickAt && safety++ < 3)
        {
            var damageThisTick = state.Config.DamagePerSecond * Mathf.Max(0.05f, state.Config.TickInterval);
            // Damage is area damage around the beam center with BeamRadius, not a hit on the
            // target alone.
            var hits = RogueGameplayRuntime.ApplyToolExplosionDamage(player, beamCenter, state.Config.BeamRadius, damageThisTick, 0f, 0, "OrbitalLaser");
            RogueLogger.InfoRateLimited(
                $"OrbitalLaserTick:{RogueGameplayRuntime.GetPlayerId(player)}",
                $"[OrbitalLaser] Beam tick affected={hits}, damage={damageThisTick:0.#}.",
                1f);
            state.NextTickAt += state.Config.TickInterval;
        }
    }

    /// <summary>
    /// Public entry for other systems to start a lightning chain from the weapon muzzle at a given
    /// first enemy. Arguments are clamped like RoguePunishmentConfig's Normalize, while cooldown is
    /// left at its default because no state is touched. Returns 0 if the player or first target is
    /// missing or dead.
    /// </summary>
    public static int TriggerDamageChainLightning(PlayerAgent player, EnemyAgent firstTarget, float damage, float staggerDamage, float jumpRadius, int maxJumps, float chainSpeed, float arcLifetime)
    {
        if (player == null || firstTarget == null || !RogueGameplayRuntime.IsEnemyAlive(firstTarget))
        {
            return 0;
        }

        var config = new RoguePunishmentConfig
        {
            SearchRadius = Mathf.Max(1f, jumpRadius),
            JumpRadius = Mathf.Max(1f, jumpRadius),
            MaxJumps = Mathf.Clamp(maxJumps, 1, 24),
            Damage = Mathf.Max(0.1f, damage),
            StaggerDamage = Mathf.Max(0f, staggerDamage),
            ChainSpeed = Mathf.Max(0.1f, chainSpeed),
            ArcLifetime = Mathf.Max(0.05f, arcLifetime)
        };

        return FirePunishmentChain(player, config, firstTarget, ResolveWeaponMuzzlePosition(player));
    }

    /// <summary>
    /// Builds the jump list at once and queues one delayed arc per jump; each arc carries its own
    /// damage, which TickPendingLightning applies when the arc is revealed.
    /// </summary>
    private static int FirePunishmentChain(PlayerAgent player, RoguePunishmentConfig config, EnemyAgent? firstTarget = null, Vector3? weaponMuzzle = null)
    {
        // The visited key list is shared with FindNearestLivingEnemy, so it is cleared before and
        // after each chain; this is what keeps the chain from jumping back to an enemy it already
        // hit.
        VisitedEnemyKeys.Clear();
        // Without a muzzle the chain starts 1.35 m above the player's feet.
        var from = weaponMuzzle ?? (player.Position + Vector3.up * 1.35f);
        var target = firstTarget != null && RogueGameplayRuntime.IsEnemyAlive(firstTarget)
            ? firstTarget
            : FindNearestLivingEnemy(player, from, config.SearchRadius, 0, requireLineOfSight: true);
        var revealAt = Time.time;
        var jumps = 0;

        while (target != null && jumps < config.MaxJumps)
        {
            var key = RogueGameplayRuntime.GetEnemyKey(target);
            // Key 0 or a repeated key ends the chain, which also guards against a first target
            // whose key cannot be read.
            if (key == 0 || VisitedEnemyKeys.Contains(key))
            {
                break;
            }

            VisitedEnemyKeys.Add(key);
            var targetPoint = ResolveEnemyPoint(target);
            QueueLightningArc(from, targetPoint, revealAt, config.ArcLifetime, player, target, config.Damage, config.StaggerDamage);
            // Each arc is revealed after the previous one in proportion to its length; for
            // example, a 10 m jump with ChainSpeed 20 delays the next arc by 0.5 s.
            revealAt += Vector3.Distance(from, targetPoint) / Mathf.Max(0.1f, config.ChainSpeed);
            jumps++;
            from = targetPoint;
            // The next jump starts at the point just hit, skips the current enemy and needs a
            // clear line from that point.
            target = FindNearestLivingEnemy(player, from, config.JumpRadius, key, requireLineOfSight: true);
        }

        VisitedEnemyKeys.Clear();
        return jumps;
    }

    /// <summary>
    /// Returns the wielded bullet weapon's muzzle align point, or failing that its muzzle flash
    /// position, but only when it lies within 4 m of the player; otherwise null, so the caller uses
    /// a chest-height default.
    /// </summary>
    private static Vector3? ResolveWeaponMuzzlePosition(PlayerAgent player)
    {
        try
        {
            var weapon = player.FPItemHolder?.WieldedItem?.TryCast<Gear.BulletWeapon>();
            var muzzleAlign = weapon?.MuzzleAlign;
            if (muzzleAlign != null)
            {
                var distance = (muzzleAlign.position - player.Position).sqrMagnitude;
                // 16 is 4 m squared, compared against a squared distance.
                if (distance < 16f)
                {
                    return muzzleAlign.position;
                }
            }

            var muzzleRoot = weapon?.m_muzzleFlash?.transform;
            if (muzzleRoot != null)
            {
                var distance = (muzzleRoot.position - player.Position).sqrMagnitude;
                if (distance < 16f)
                {
                    return muzzleRoot.position;
                }
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ChainLightningMuzzle", $"[ChainLightning] Weapon muzzle unavailable: {ex.Message}", 3f);
        }

        return null;
    }

    /// <summary>
    /// Replaces any current flame visuals with a new set for this cast: the purifying flame prefab
    /// or jet, or a grid of animated billboards filling the cone.
    /// </summary>
    private static void CreateSoulfireVisuals(PlayerAgent player, RogueSoulfireConfig config, float expiresAt)
    {
        // The default call returns the previous billboards to the pools, so a fast recast reuses
        // objects instead of creating new ones.
        DestroySoulfireVisuals();
        // Three units of visual budget are consumed up front; if the budget refuses, no flame
        // visuals appear, though damage still runs.
        if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(3, false))
        {
            return;
        }

        if (string.Equals(config.SkillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase))
        {
            CreatePurifyingFlameJetVisuals(player, config, expiresAt);
            return;
        }

        var origin = ResolveSoulfireOrigin(player, config);
        var forward = ResolveSoulfireForward(player, config);
        // The sideways axis comes from the cone direction; when that direction is nearly vertical
        // the cross product vanishes, and the player's right vector is used.
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        if (right.sqrMagnitude < 0.001f)
        {
            right = player.transform.right;
        }

        // Spacing is at least 0.65 m; for example, Radius 8, VisualSpacing 2 and AngleDegrees 60
        // give spacing 1.5, rows = clamp(ceil(5.33), 4, 36) = 6, and the last row at 8 m is 9.24 m
        // wide with ceil(9.24 / 1.5) = 7 columns.
        var spacing = Mathf.Max(0.65f, config.VisualSpacing * 0.75f);
        var rows = Mathf.Clamp(Mathf.CeilToInt(config.Radius / spacing), 4, 36);
        // Spawning stops once 180 billboards exist, the same limit the trim enforces later.
        for (var row = 1; row <= rows && SoulfireVisuals.Count < 180; row++)
        {
            var distance = config.Radius * row / rows;
            var width = 2f * distance * Mathf.Tan(config.AngleDegrees * 0.5f * Mathf.Deg2Rad);
            var columns = Mathf.Clamp(Mathf.CeilToInt(width / spacing), 1, 36);
            for (var column = 0; column < columns && SoulfireVisuals.Count < 180; column++)
            {
                // Columns spread evenly across the row width, centered on the cone axis; a single
                // column sits on the axis.
                var normalized = columns <= 1 ? 0f : Mathf.Lerp(-width * 0.5f, width * 0.5f, column / (float)(columns - 1));
                SpawnSoulfireVisual(origin + forward * distance + right * normalized, expiresAt, row, column, distance, normalized, config.SkillId);
            }
        }

        RogueLogger.InfoRateLimited("SoulfireVisualCount", $"[Soulfire] Spawned {SoulfireVisuals.Count} animated flame billboards.", 2f);
    }

    /// <summary>
    /// Tries the prefab first; if it is missing, has no particle systems or throws, falls back to
    /// procedural jet quads that flow forward from the origin.
    /// </summary>
    private static void CreatePurifyingFlameJetVisuals(PlayerAgent player, RogueSoulfireConfig config, float expiresAt)
    {
        var flamePrefab = KrpAssetManager.LoadGameObject(PurifyingFlameAssetId);
        if (flamePrefab != null)
        {
            try
            {
                var forward = ResolveSoulfireForward(player, config);
                var root = UnityEngine.Object.Instantiate(flamePrefab);
                root.name = "KRP_PurifyingFlame_NA";
                root.transform.SetPositionAndRotation(ResolveSoulfireOrigin(player, config), ResolvePurifyingFlameRotation(player, forward));
                    // The prefab scales with the cone radius, 8 m mapping to scale 1; for example,
                    // radius 12 gives 1.5, and anything past 20 m caps at 2.5.
                    root.transform.localScale = Vector3.one * Mathf.Clamp(config.Radius / 8f, 0.5f, 2.5f);
                var systems = root.GetComponentsInChildren<ParticleSystem>();
                // A prefab without particle systems is destroyed and turned into an exception so
                // the catch below logs it and the procedural fallback runs.
                if (systems.Length == 0)
                {
                    UnityEngine.Object.Destroy(root);
                    throw new InvalidOperationException("Flame prefab has no active particle systems.");
                }

                // The prefab is tracked in static fields rather than in a visual list;
                // TickPurifyingFlamePrefab moves it with the player and fades it out after
                // expiresAt.
                _purifyingFlameRoot = root;
                _purifyingFlameSystems = (ParticleSystem[])systems;
                _purifyingFlameExpiresAt = expiresAt;
                _purifyingFlameStopping = false;
                foreach (var ps in systems)
                {
                    ps.Play(false);
                }

                KrpVisualBudgetRuntime.RegisterVisualRoot(root, false);
                return;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("PurifyingFlamePrefab", $"[PurifyingFlame] Failed to start NA flame prefab: {ex.Message}", 2f);
            }
        }

        var origin = ResolveSoulfireOrigin(player, config);
        var forwardDirection = ResolveSoulfireForward(player, config);
        var rotation = ResolvePurifyingFlameRotation(player, forwardDirection);
        var radius = Mathf.Max(1f, config.Radius);
        // Particle count grows with radius: radius 8 gives ceil(43.2) = 44 particles, while radius
        // 3 gives 17, raised to the floor of 20, and the ceiling is 128.
        var count = Mathf.Clamp(Mathf.CeilToInt(radius * 5.4f), Math.Min(20, PurifyingFlameJetParticleCount), PurifyingFlameJetParticleCount);
        for (var index = 0; index < count; index++)
        {
            SpawnPurifyingFlameJetVisual(origin, rotation, expiresAt, index, count, radius);
        }

        RogueLogger.InfoRateLimited("PurifyingFlameJetVisualCount", $"[PurifyingFlame] Spawned {FlameJetVisuals.Count} forward-flowing flame jet particles.", 2f);
    }

    /// <summary>
    /// Wraps creation so one failed particle is logged and skipped without aborting the rest of the
    /// jet.
    /// </summary>
    private static void SpawnPurifyingFlameJetVisual(Vector3 origin, Quaternion rotation, float expiresAt, int index, int count, float radius)
    {
        try
        {
            var visual = CreatePurifyingFlameJetVisual(origin, rotation, expiresAt, index, count, radius);
            if (visual.Visual != null)
            {
                FlameJetVisuals.Add(visual);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("PurifyingFlameJetVisual", $"[PurifyingFlame] Failed to spawn flame jet visual: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Builds one jet particle with pseudo-random motion derived from its index, reusing a pooled
    /// quad when one is available.
    /// </summary>
    private static FlameJetVisual CreatePurifyingFlameJetVisual(Vector3 origin, Quaternion rotation, float expiresAt, int index, int count, float radius)
    {
        // A linear congruential step on index + 1 gives a repeatable seed, so the same index
        // always gets the same lane, lift, swirl, speed, scale and start frame.
        var seed = Mathf.Abs((index + 1) * 1103515245 + 12345);
        // Alpha spreads particles evenly along the jet; for example, index 22 of 44 gives 0.5.
        var alpha = count <= 1 ? 0f : index / (float)count;
        // Lane, lift and swirl each take a 10-bit field of the seed mapped into -1..1; speed falls
        // in 7.2..12.6 m/s and scale in 0.62..1.15.
        var lane = ((seed & 1023) / 1023f) * 2f - 1f;
        var lift = (((seed >> 10) & 1023) / 1023f) * 2f - 1f;
        var swirl = (((seed >> 20) & 1023) / 1023f) * 2f - 1f;
        var speed = Mathf.Lerp(7.2f, 12.6f, ((seed >> 6) & 1023) / 1023f);
        var scale = Mathf.Lerp(0.62f, 1.15f, ((seed >> 16) & 1023) / 1023f);
        // Initial distance along the jet: with radius 8 and alpha 0.5 it is lerp(0.25, 7.7, 0.5) =
        // 3.975 m.
        var distance = Mathf.Lerp(0.25f, Mathf.Max(0.75f, radius - 0.3f), alpha);
        var frame = seed % SoulfireAtlasFrames;

        GameObject visual;
        MeshRenderer renderer;
        // A pooled particle has its transform and quad scale reset and its atlas frame redrawn,
        // since these hold values from its previous use.
        if (TryRentFlameJetVisual(out var pooled))
        {
            visual = pooled.Visual;
            renderer = pooled.Renderer;
            visual.transform.position = origin;
            visual.transform.rotation = rotation;
            visual.transform.localScale = Vector3.one;
            if (renderer != null)
            {
                renderer.transform.localScale = new Vector3(1.15f * scale, 1.55f * scale, 1f);
                ApplySoulfireFrameUv(renderer.gameObject, frame, flipFrame: true);
            }
        }
        else
        {
            visual = new GameObject("KRP_PurifyingFlame_Jet");
            visual.transform.position = origin;
            visual.transform.rotation = rotation;
            visual.transform.localScale = Vector3.one;
            renderer = CreateSoulfirePlane(visual.transform, "Jet", GetSoulfireMaterial(), new Vector3(1.15f * scale, 1.55f * scale, 1f), Vector3.zero, frame, flipFrame: true);
        }

        // Places the particle with age 0 right away so it does not appear at the origin for one
        // frame.
        UpdatePurifyingFlameJetTransform(visual.transform, origin, rotation, radius, distance, lane, lift, swirl, scale, 0f);
        // Frame rate is 24 to 32 atlas frames per second, from the seed.
        return new FlameJetVisual(visual, renderer, expiresAt, alpha, 24f + seed % 9, distance, lane, lift, swirl, speed, scale);
    }

    /// <summary>
    /// Wraps billboard creation so a failed billboard is logged and skipped while the rest of the
    /// grid still spawns.
    /// </summary>
    private static void SpawnSoulfireVisual(Vector3 position, float expiresAt, int row, int column, float distance, float side, string skillId)
    {
        try
        {
            var visual = CreateProceduralSoulfireVisual(position, expiresAt, row, column, distance, side, skillId);
            if (visual.Visual != null)
            {
                SoulfireVisuals.Add(visual);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SoulfireVisual", $"[Soulfire] Failed to spawn flame visual: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Builds one cone billboard from two textured quads, an upright crown and a wide low ground
    /// layer, reusing a pooled pair when one is available.
    /// </summary>
    private static SoulfireVisual CreateProceduralSoulfireVisual(Vector3 position, float expiresAt, int row, int column, float distance, float side, string skillId)
    {
        // The seed comes from the world position plus row and column, so neighboring billboards
        // differ in size and start frame.
        var seed = Mathf.Abs(Mathf.FloorToInt((position.x * 71.31f + position.z * 37.17f + row * 19.7f + column * 11.3f) * 10f));
        // Size varies between 0.74 and 1.26 times the base size.
        var scale = 1f + 0.26f * Mathf.Sin(seed * 0.73f);
        // Phase is the seed's start frame as a fraction of 64 and offsets the animation in
        // TickSoulfireVisuals.
        var phase = (seed % SoulfireAtlasFrames) / (float)SoulfireAtlasFrames;
        var purifyingFlame = string.Equals(skillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase);

        GameObject root;
        MeshRenderer crown;
        MeshRenderer ground;
        // Reused billboards get their transforms and frames reset, as the pooled object keeps
        // whatever the last cast left.
        if (TryRentSoulfireVisual(out var pooled))
        {
            root = pooled.Visual;
            crown = pooled.CrownRenderer;
            ground = pooled.GroundRenderer;
            root.transform.position = position + Vector3.up * 0.03f;
            root.transform.localScale = Vector3.one;
            if (crown != null)
            {
                crown.transform.localScale = new Vector3(1.35f * scale, 1.28f * scale, 1f);
                crown.transform.localPosition = new Vector3(0f, 0.63f * scale, 0f);
                ApplySoulfireFrameUv(crown.gameObject, seed % SoulfireAtlasFrames, purifyingFlame);
            }

            if (ground != null)
            {
                ground.transform.localScale = new Vector3(2.15f * scale, 0.58f * scale, 1f);
                ground.transform.localPosition = new Vector3(0f, 0.2f * scale, -0.04f);
                // The ground layer starts 23 frames after the crown so the two layers do not
                // animate in step.
                ApplySoulfireFrameUv(ground.gameObject, (seed + 23) % SoulfireAtlasFrames, purifyingFlame);
            }
        }
        else
        {
            root = new GameObject("KRP_Soulfire_Flame");
            root.transform.position = position + Vector3.up * 0.03f;
            root.transform.localScale = Vector3.one;
            crown = CreateSoulfirePlane(root.transform, "Crown", GetSoulfireMaterial(), new Vector3(1.35f * scale, 1.28f * scale, 1f), new Vector3(0f, 0.63f * scale, 0f), seed % SoulfireAtlasFrames, purifyingFlame);
            ground = CreateSoulfirePlane(root.transform, "Ground", GetSoulfireMaterial(), new Vector3(2.15f * scale, 0.58f * scale, 1f), new Vector3(0f, 0.2f * scale, -0.04f), (seed + 23) % SoulfireAtlasFrames, purifyingFlame);
        }

        // Billboards animate at 18 to 22 frames per second, from the seed.
        return new SoulfireVisual(root, crown, ground, expiresAt, phase, 18f + seed % 5, distance, side, skillId);
    }

    /// <summary>
    /// Creates a quad child with the shared flame material, no collider and no shadows, showing one
    /// atlas frame.
    /// </summary>
    private static MeshRenderer CreateSoulfirePlane(Transform parent, string name, Material material, Vector3 scale, Vector3 localPosition, int frame, bool flipFrame)
    {
        var plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        plane.name = $"KRP_Soulfire_{name}";
        plane.transform.SetParent(parent, false);
        plane.transform.localPosition = localPosition;
        plane.transform.localRotation = Quaternion.identity;
        plane.transform.localScale = scale;
        // The quad's collider is removed so flame quads never block line-of-sight casts or other
        // physics.
        var collider = plane.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.Destroy(collider);
        }

        var renderer = plane.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            // All flame quads share one material; per-quad frames come from the mesh UVs, not from
            // material changes.
            renderer.sharedMaterial = material;
            renderer.enabled = true;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        ApplySoulfireFrameUv(plane, frame, flipFrame);
        return renderer;
    }

    /// <summary>
    /// Builds the flame material once: a transparent shader from the first name found, the atlas
    /// texture, and blending settings applied only where the shader has them.
    /// </summary>
    private static Material GetSoulfireMaterial()
    {
        if (_soulfireMaterial != null)
        {
            return _soulfireMaterial;
        }

        // Shader.Find returns null for a shader that is not present, so the chain falls through to
        // the next name.
        _soulfireMaterial = new Material(
            Shader.Find("Unlit/Transparent") ??
            Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
            Shader.Find("Particles/Alpha Blended") ??
            Shader.Find("Standard"))
        {
            mainTexture = LoadSoulfireTexture(),
            color = Color.white,
            renderQueue = 3000
        };

        // Each property is set only if the chosen shader declares it, so the same code works
        // whichever shader was found.
        if (_soulfireMaterial.HasProperty("_Mode"))
        {
            _soulfireMaterial.SetFloat("_Mode", 3f);
        }

        if (_soulfireMaterial.HasProperty("_SrcBlend"))
        {
            _soulfireMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }

        if (_soulfireMaterial.HasProperty("_DstBlend"))
        {
            _soulfireMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }

        if (_soulfireMaterial.HasProperty("_ZWrite"))
        {
            _soulfireMaterial.SetInt("_ZWrite", 0);
        }

        if (_soulfireMaterial.HasProperty("_EmissionColor"))
        {
            _soulfireMaterial.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.04f, 1f) * 1.5f);
        }

        return _soulfireMaterial;
    }

    /// <summary>
    /// Loads the atlas from disk once and caches it; a missing file or failed decode returns null
    /// without caching, so the load is tried again on the next call.
    /// </summary>
    private static Texture2D? LoadSoulfireTexture()
    {
        if (_soulfireTexture != null)
        {
            return _soulfireTexture;
        }

        try
        {
            var primary = Path.Combine(BepInEx.Paths.PluginPath, "QualeTra", "Custom", "QualeTra", "VFX", SoulfireTextureFileName);
            var legacy = Path.Combine(BepInEx.Paths.PluginPath, "Custom", "QualeTra", "VFX", SoulfireTextureFileName);
            // The nested plugin folder is preferred; the other path is used only when the first
            // file does not exist.
            var path = File.Exists(primary) ? primary : legacy;
            if (!File.Exists(path))
            {
                RogueLogger.InfoRateLimited("SoulfireTextureMissing", "[Soulfire] Flame03_16x4_hd.png texture missing.", 4f);
                return null;
            }

            // The 2×2 size is replaced by LoadImage, which resizes the texture to the image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            // Clamp keeps bilinear samples at the atlas edges from wrapping to the opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            _soulfireTexture = texture;
            return _soulfireTexture;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SoulfireTextureLoad", $"[Soulfire] Failed to load fire texture: {ex.Message}", 4f);
            return null;
        }
    }

    /// <summary>
    /// Maps a frame index to one atlas cell. For example, frame 21 gives column 5 and row 1, so u
    /// runs 0.3125 to 0.375 and v runs 0.5 to 0.75, with row 0 at the top of the texture.
    /// </summary>
    private static void ApplySoulfireFrameUv(GameObject plane, int frame, bool flipFrame = false)
    {
        var filter = plane.GetComponent<MeshFilter>();
        if (filter == null || filter.mesh == null)
        {
            return;
        }

        // MeshFilter.mesh gives this object its own mesh instance, so changing its UVs does not
        // affect other quads.
        var mesh = filter.mesh;
        var normalizedFrame = Mathf.Abs(frame) % SoulfireAtlasFrames;
        var col = Mathf.Clamp(normalizedFrame % SoulfireAtlasColumns, 0, SoulfireAtlasColumns - 1);
        var row = Mathf.Clamp(normalizedFrame / SoulfireAtlasColumns, 0, SoulfireAtlasRows - 1);
        var u0 = col / (float)SoulfireAtlasColumns;
        var u1 = u0 + 1f / SoulfireAtlasColumns;
        var vTop = 1f - row / (float)SoulfireAtlasRows;
        var vBottom = vTop - 1f / SoulfireAtlasRows;
        // Flipping swaps the left and right u values, mirroring the frame horizontally.
        if (flipFrame)
        {
            (u0, u1) = (u1, u0);
        }

        // UVs are written bottom-left, bottom-right, top-left, top-right, which must match the
        // quad's vertex order.
        mesh.uv = new[]
        {
            new Vector2(u0, vBottom),
            new Vector2(u1, vBottom),
            new Vector2(u0, vTop),
            new Vector2(u1, vTop)
        };
    }

    /// <summary>
    /// Smooths the beam toward the target at MoveSpeed; the first call after a trigger snaps
    /// straight to the target.
    /// </summary>
    private static Vector3 UpdateOrbitalBeamCenter(RogueOrbitalLaserState state, Vector3 targetCenter, float now)
    {
        if (!state.HasBeamCenter)
        {
            state.BeamCenter = targetCenter;
            state.HasBeamCenter = true;
            state.LastBeamUpdateAt = now;
            return state.BeamCenter;
        }

        // Elapsed time is capped at 0.25 s so a long gap cannot teleport the beam; for example,
        // MoveSpeed 10 and 0.1 s elapsed move the center at most 1 m.
        var deltaTime = Mathf.Clamp(now - state.LastBeamUpdateAt, 0f, 0.25f);
        state.LastBeamUpdateAt = now;
        var maxStep = Mathf.Max(0.1f, state.Config.MoveSpeed) * deltaTime;
        state.BeamCenter = Vector3.MoveTowards(state.BeamCenter, targetCenter, maxStep);
        return state.BeamCenter;
    }

    /// <summary>
    /// Draws the beam as a two-point line from 28 m above the center down to 0.1 m above it,
    /// creating the line on first use and reusing it after.
    /// </summary>
    private static void UpdateOrbitalBeamVisual(RogueOrbitalLaserState state, Vector3 center)
    {
        var sky = center + Vector3.up * 28f;
        var ground = center + Vector3.up * 0.1f;
        if (state.BeamVisual == null || state.BeamLine == null)
        {
            // Created as essential, so the visual budget treats the beam differently from optional
            // effects.
            var visual = CreateLineVisual(
                "KRP_OrbitalLaser_Beam",
                sky,
                ground,
                new Color(0.5f, 0.9f, 1f, 0.95f),
                0.85f,
                2,
                essential: true);
            // If the budget or creation fails, nothing is stored and the next tick tries again.
            if (visual.Visual == null || visual.Line == null) return;
            state.BeamVisual = visual.Visual;
            state.BeamLine = visual.Line;
        }

        UpdateLinePositions(state.BeamLine, sky, ground, 2, 0f);
    }

    /// <summary>
    /// Lifetime is floored at 0.05 s; the arc waits in the pending list until revealAt.
    /// </summary>
    private static void QueueLightningArc(Vector3 start, Vector3 end, float revealAt, float lifetime, PlayerAgent player, EnemyAgent enemy, float damage, float staggerDamage)
    {
        PendingLightningArcs.Add(new PendingLightningArc(start, end, revealAt, Mathf.Max(0.05f, lifetime), player, enemy, damage, staggerDamage));
    }

    /// <summary>
    /// Walks backward so arcs can be removed by index while iterating; an arc not yet due is left
    /// for a later call.
    /// </summary>
    private static void TickPendingLightning(float now)
    {
        for (var i = PendingLightningArcs.Count - 1; i >= 0; i--)
        {
            var pending = PendingLightningArcs[i];
            if (now < pending.RevealAt)
            {
                continue;
            }

            PendingLightningArcs.RemoveAt(i);
            // The visual is broadcast only when one was actually created here, so a refused visual
            // budget also suppresses the network packet.
            if (CreateChainLightningVisuals(pending.Start, pending.End, pending.Lifetime, now))
            {
                // Broadcast to remote players so they see the chain lightning.
                BroadcastChainLightningVisual(pending.Player, pending.Start, pending.End, pending.Lifetime, false);
            }

            // Damage is checked at reveal time: an enemy killed in the meantime, a missing player
            // or a newly blocked line means the arc is shown but deals nothing.
            if (pending.Player == null ||
                pending.Enemy == null ||
                !RogueGameplayRuntime.IsEnemyAlive(pending.Enemy) ||
                !CanReach(pending.Start, pending.End, pending.Enemy))
            {
                continue;
            }

            // Chain damage also carries stagger damage, unlike soulfire and the laser, which pass
            // 0.
            RogueGameplayRuntime.ApplyToolDamageToEnemy(pending.Enemy, pending.Player, pending.Damage, pending.StaggerDamage, 0, "ChainLightning", false, false);
        }
    }

    /// <summary>
    /// Creates a world-space line with the shared material after consuming one unit of visual
    /// budget; on refusal or error it returns a default value whose members are null, which callers
    /// check.
    /// </summary>
    private static LineVisual CreateLineVisual(string name, Vector3 start, Vector3 end, Color color, float width, int segments, bool essential = false)
    {
        if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, essential))
        {
            return default;
        }

        try
        {
            var visual = new GameObject(name);
            var line = visual.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Mathf.Max(2, segments);
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = color;
            line.endColor = color;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.alignment = LineAlignment.View;
            line.sharedMaterial = GetSharedLineMaterial();
            // Lines with more than two points get 0.18 of random jitter on their inner points;
            // two-point lines stay straight.
            UpdateLinePositions(line, start, end, segments, segments > 2 ? 0.18f : 0f);
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential);
            return new LineVisual(visual, line);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited($"{name}:Visual", $"[{name}] Failed to create line visual: {ex.Message}", 2f);
            return default;
        }
    }

    /// <summary>
    /// Prefers the particle prefab, stretched along the arc, and otherwise draws three colored
    /// strands twisted around the arc line. Returns whether any visual was created, which decides
    /// whether the arc is broadcast.
    /// </summary>
    private static bool CreateChainLightningVisuals(Vector3 start, Vector3 end, float lifetime, float now)
    {
        var highDetailPrefab = KrpAssetManager.LoadGameObject(ChainLightningAssetId);
        if (highDetailPrefab != null && KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, false))
        {
            try
            {
                var span = end - start;
                // Arcs shorter than about 3 cm skip the prefab, since LookRotation needs a
                // non-zero direction, and fall through to the line strands.
                if (span.sqrMagnitude > 0.001f)
                {
                    var root = UnityEngine.Object.Instantiate(highDetailPrefab);
                    root.name = "KRP_ChainLightning_HighDetail";
                    root.transform.SetPositionAndRotation(start, Quaternion.LookRotation(span.normalized));
                    // The prefab's local z axis is scaled to the arc length, so its content must
                    // span one unit along z to reach the end point.
                    root.transform.localScale = new Vector3(1f, 1f, span.magnitude);
                    foreach (var ps in root.GetComponentsInChildren<ParticleSystem>())
                    {
                        ps.Play(false);
                    }

                    KrpVisualBudgetRuntime.RegisterVisualRoot(root, false);
                    // Prefab arcs live at least 0.8 s, presumably so particles can finish; line
                    // strands use the given lifetime as is.
                    BeamVisuals.Add(new TimedVisual(root, now + Mathf.Max(lifetime, 0.8f)));
                    return true;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ChainLightningPrefab", $"[ChainLightning] Failed to start high-detail prefab: {ex.Message}", 2f);
            }
        }

        var created = false;
        for (var strand = 0; strand < ChainLightningVisualStrands; strand++)
        {
            var color = strand switch
            {
                1 => new Color(0.82f, 0.98f, 1f, 0.76f),
                2 => new Color(0.36f, 0.65f, 1f, 0.7f),
                _ => new Color(0.55f, 0.85f, 1f, 0.95f)
            };
            // The first strand is the widest and most opaque; the other two are thinner and
            // fainter.
            var width = strand == 1 ? 0.026f : strand == 2 ? 0.022f : 0.035f;
            var beam = CreateLineVisual(
                $"KRP_ChainLightning_Strand_{strand + 1}",
                start,
                end,
                color,
                width,
                10,
                essential: false);
            if (beam.Visual == null || beam.Line == null)
            {
                continue;
            }

            // The straight or jittered positions from CreateLineVisual are replaced with the
            // twisted path for this strand's phase.
            UpdateEntwinedLinePositions(beam.Line, start, end, 10, 0.22f, strand);
            BeamVisuals.Add(new TimedVisual(beam.Visual, now + lifetime));
            created = true;
        }

        return created;
    }

    /// <summary>
    /// Registers the receive handler once per process and returns whether sending is possible; when
    /// the event already exists under this name, only the flag is set.
    /// </summary>
    private static bool TryRegisterLightningVisualEvent()
    {
        if (_lightningVisualNetworkRegistered)
        {
            return true;
        }

        try
        {
            if (!NetworkAPI.IsEventRegistered(ChainLightningVisualEventName))
            {
                NetworkAPI.RegisterFreeSizedEvent(ChainLightningVisualEventName, OnChainLightningVisualBytesReceived);
            }

            _lightningVisualNetworkRegistered = true;
            RogueLogger.Info("[ChainLightning] Visual network event registered.");
            return true;
        }
        catch (Exception ex)
        {
            if (!_lightningVisualNetworkRegistrationFailureLogged)
            {
                _lightningVisualNetworkRegistrationFailureLogged = true;
                RogueLogger.Warning($"[ChainLightning] Visual network event is not ready; registration will retry. {ex.Message}");
            }

            return false;
        }
    }

    /// <summary>
    /// Clients send their arc to the host only; the host sends to everyone. Remote clients see a
    /// client's arc after the host relays it.
    /// </summary>
    private static void BroadcastChainLightningVisual(PlayerAgent owner, Vector3 start, Vector3 end, float lifetime, bool relayed)
    {
        if (owner == null || !TryRegisterLightningVisualEvent())
        {
            return;
        }

        try
        {
            // The sequence is pre-incremented so each packet from this machine carries a new
            // number.
            var packet = SerializeChainLightningVisual(
                relayed,
                RogueGameplayRuntime.GetPlayerId(owner),
                GetLocalLookup(),
                ++_lightningVisualSequence,
                start,
                end,
                lifetime);
            if (IsHostAuthority())
            {
                NetworkAPI.InvokeFreeSizedEvent(ChainLightningVisualEventName, packet, SNet_ChannelType.GameNonCritical);
                return;
            }

            if (SNet.HasMaster && SNet.Master != null)
            {
                NetworkAPI.InvokeFreeSizedEvent(ChainLightningVisualEventName, packet, SNet.Master, SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ChainLightningVisualBroadcast", $"[ChainLightning] Failed to broadcast visual arc: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Routing rules: drop packets that carry this machine's own lookup, have the host drop packets
    /// it already relayed, and have clients accept only packets sent by the current host. The host
    /// draws a client's arc and then relays it once with the relayed flag set.
    /// </summary>
    private static void OnChainLightningVisualBytesReceived(ulong sender, byte[] bytes)
    {
        try
        {
            if (!TryDeserializeChainLightningVisual(bytes, out var message))
            {
                return;
            }

            var localLookup = GetLocalLookup();
            // A lookup of 0 means the local identity is unknown, and then the own-packet check is
            // skipped.
            if (localLookup != 0 && message.OwnerLookup == localLookup)
            {
                return;
            }

            var localIsHost = IsHostAuthority();
            // A relayed packet reaching the host would only be a copy it already drew, so it is
            // ignored.
            if (localIsHost && message.Relayed)
            {
                return;
            }

            if (!localIsHost && !IsFromCurrentHost(sender))
            {
                RogueLogger.InfoRateLimited(
                    "ChainLightningVisualSender",
                    $"[ChainLightning] Ignored visual arc from non-host sender {sender}.",
                    3f);
                return;
            }

            CreateChainLightningVisuals(message.Start, message.End, message.Lifetime, Time.time);
            // The relay keeps the original owner and sequence, so the owning client recognizes its
            // own arc and drops it.
            if (localIsHost && !message.Relayed)
            {
                var relay = SerializeChainLightningVisual(
                    true,
                    message.OwnerPlayerId,
                    message.OwnerLookup,
                    message.Sequence,
                    message.Start,
                    message.End,
                    message.Lifetime);
                NetworkAPI.InvokeFreeSizedEvent(ChainLightningVisualEventName, relay, SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ChainLightningVisualReceive", $"[ChainLightning] Failed to receive visual arc: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Layout: 4-byte version, 1-byte relayed flag, 8-byte owner id, 8-byte owner lookup, 4-byte
    /// sequence, six 4-byte coordinates and a 4-byte lifetime. TryDeserializeChainLightningVisual
    /// reads the fields in the same order.
    /// </summary>
    private static byte[] SerializeChainLightningVisual(
        bool relayed,
        ulong ownerPlayerId,
        ulong ownerLookup,
        int sequence,
        Vector3 start,
        Vector3 end,
        float lifetime)
    {
        using var stream = new MemoryStream(64);
        using var writer = new BinaryWriter(stream);
        writer.Write(ChainLightningVisualProtocolVersion);
        writer.Write(relayed);
        writer.Write(ownerPlayerId);
        writer.Write(ownerLookup);
        writer.Write(sequence);
        writer.Write(start.x);
        writer.Write(start.y);
        writer.Write(start.z);
        writer.Write(end.x);
        writer.Write(end.y);
        writer.Write(end.z);
        // Lifetime is clamped to 0.05..2 s on both send and receive, so a peer cannot request a
        // long-lived visual.
        writer.Write(Mathf.Clamp(lifetime, 0.05f, 2f));
        return stream.ToArray();
    }

    /// <summary>
    /// Returns false for null, short, wrong-version or malformed packets; any read past the end
    /// throws and is turned into false by the catch.
    /// </summary>
    private static bool TryDeserializeChainLightningVisual(byte[] bytes, out ChainLightningVisualMessage message)
    {
        message = default;
        if (bytes == null || bytes.Length < 49)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(bytes);
            using var reader = new BinaryReader(stream);
            var version = reader.ReadInt32();
            if (version != ChainLightningVisualProtocolVersion)
            {
                return false;
            }

            var relayed = reader.ReadBoolean();
            var ownerPlayerId = reader.ReadUInt64();
            var ownerLookup = reader.ReadUInt64();
            var sequence = reader.ReadInt32();
            var start = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var end = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var lifetime = Mathf.Clamp(reader.ReadSingle(), 0.05f, 2f);
            // Non-finite coordinates and arcs longer than 200 m (40000 is 200 squared) are
            // rejected before any visual is created.
            if (!IsFinite(start) || !IsFinite(end) || (end - start).sqrMagnitude > 40000f)
            {
                return false;
            }

            message = new ChainLightningVisualMessage(relayed, ownerPlayerId, ownerLookup, sequence, start, end, lifetime);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    private static bool IsHostAuthority()
    {
        return RogueEventSync.IsHostAuthority();
    }

    private static bool IsFromCurrentHost(ulong sender)
    {
        return RogueEventSync.IsFromCurrentHost(sender);
    }

    private static ulong GetLocalLookup()
    {
        return RogueEventSync.GetLocalLookup();
    }

    /// <summary>
    /// Places points evenly from start to end and adds jitter only to inner points, so the ends
    /// stay exactly on the given positions.
    /// </summary>
    private static void UpdateLinePositions(LineRenderer line, Vector3 start, Vector3 end, int segments, float jitter)
    {
        if (line == null)
        {
            return;
        }

        line.positionCount = Mathf.Max(2, segments);
        for (var i = 0; i < line.positionCount; i++)
        {
            var t = line.positionCount <= 1 ? 0f : i / (float)(line.positionCount - 1);
            var point = Vector3.Lerp(start, end, t);
            if (jitter > 0f && i > 0 && i < line.positionCount - 1)
            {
                point += RandomJitter(end - start, jitter);
            }

            line.SetPosition(i, point);
        }
    }

    /// <summary>
    /// Twists a strand around the start-to-end axis: the offset makes two full turns along the arc,
    /// is scaled by sin(πt) so it is zero at both ends and largest at the middle, and gets a small
    /// random jitter on top.
    /// </summary>
    private static void UpdateEntwinedLinePositions(LineRenderer line, Vector3 start, Vector3 end, int segments, float radius, int strand)
    {
        if (line == null)
        {
            return;
        }

        line.positionCount = Mathf.Max(2, segments);
        var span = end - start;
        var forward = span.sqrMagnitude > 0.001f ? span.normalized : Vector3.forward;
        // The side axis is built from world up; for a vertical arc the cross product vanishes and
        // world right is used.
        var right = Vector3.Cross(Vector3.up, forward);
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.right;
        }

        right.Normalize();
        var up = Vector3.Cross(forward, right).normalized;
        // Strands 0, 1 and 2 start 0, 120 and 240 degrees apart, so the three strands wind around
        // each other.
        var phase = strand * (Mathf.PI * 2f / 3f);
        for (var i = 0; i < line.positionCount; i++)
        {
            var t = line.positionCount <= 1 ? 0f : i / (float)(line.positionCount - 1);
            var point = Vector3.Lerp(start, end, t);
            if (i > 0 && i < line.positionCount - 1)
            {
                var angle = t * Mathf.PI * 4f + phase;
                var falloff = Mathf.Sin(t * Mathf.PI);
                point += (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius * falloff;
                point += RandomJitter(span, 0.1f);
            }

            line.SetPosition(i, point);
        }
    }

    /// <summary>
    /// Destroys timed beam visuals once their expiry passes, drops entries whose object is already
    /// gone, then animates the flame visuals.
    /// </summary>
    private static void TickBeamVisuals(float now)
    {
        for (var i = BeamVisuals.Count - 1; i >= 0; i--)
        {
            var visual = BeamVisuals[i].Visual;
            if (visual == null)
            {
                BeamVisuals.RemoveAt(i);
                continue;
            }

            if (now > BeamVisuals[i].ExpiresAt)
            {
                BeamVisuals.RemoveAt(i);
                UnityEngine.Object.Destroy(visual);
            }
        }

        TickSoulfireVisuals(now);
    }

    /// <summary>
    /// Runs at most every 1/30 s (about 33 ms). Each run moves the flame prefab, trims the lists,
    /// moves the jet particles and animates the billboards.
    /// </summary>
    private static void TickSoulfireVisuals(float now)
    {
        if (now < _nextSoulfireVisualUpdateAt)
        {
            return;
        }

        _nextSoulfireVisualUpdateAt = now + 1f / 30f;
        TickPurifyingFlamePrefab(now);
        TrimSoulfireVisualsToSelfBudget();
        var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
        TickPurifyingFlameJetVisuals(now, localPlayer);
        // All billboards face the local player's flat forward, so every quad shows its face to the
        // viewer's heading.
        var rotation = GetSoulfireFacingRotation();
        for (var i = SoulfireVisuals.Count - 1; i >= 0; i--)
        {
            var item = SoulfireVisuals[i];
            if (item.Visual == null)
            {
                SoulfireVisuals.RemoveAt(i);
                continue;
            }

            // Expired billboards go back to the pool rather than being destroyed.
            if (now > item.ExpiresAt)
            {
                SoulfireVisuals.RemoveAt(i);
                ReturnSoulfireVisual(item);
                continue;
            }

            item.Visual.transform.rotation = rotation;
            var purifyingFlame = string.Equals(item.SkillId, PurifyingFlameSkillId, StringComparison.OrdinalIgnoreCase);
            if (item.CrownRenderer != null && item.CrownRenderer.gameObject != null)
            {
                // For example, at time 10.0 with 20 frames per second and phase 0.25, the crown
                // shows floor(200 + 16) mod 64 = frame 24.
                var frame = Mathf.FloorToInt(now * item.FramesPerSecond + item.Phase * SoulfireAtlasFrames) % SoulfireAtlasFrames;
                ApplySoulfireFrameUv(item.CrownRenderer.gameObject, frame, purifyingFlame);
            }

            if (item.GroundRenderer != null && item.GroundRenderer.gameObject != null)
            {
                // The ground layer runs at 72 percent of the crown's rate, offset by 0.37 of the
                // atlas, so the two layers drift apart.
                var frame = Mathf.FloorToInt(now * (item.FramesPerSecond * 0.72f) + (item.Phase + 0.37f) * SoulfireAtlasFrames) % SoulfireAtlasFrames;
                ApplySoulfireFrameUv(item.GroundRenderer.gameObject, frame, purifyingFlame);
            }
        }
    }

    /// <summary>
    /// Keeps the flame prefab on the player's origin and aim while active. At expiry it stops
    /// emission once and lets particles fade; 1.8 s later it destroys the root.
    /// </summary>
    private static void TickPurifyingFlamePrefab(float now)
    {
        if (_purifyingFlameRoot == null)
        {
            return;
        }

        if (now >= _purifyingFlameExpiresAt)
        {
            if (!_purifyingFlameStopping)
            {
                _purifyingFlameStopping = true;
                if (_purifyingFlameSystems != null)
                {
                    foreach (var ps in _purifyingFlameSystems)
                    {
                        if (ps != null)
                        {
                            ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                        }
                    }
                }
            }

            if (now >= _purifyingFlameExpiresAt + 1.8f)
            {
                UnityEngine.Object.Destroy(_purifyingFlameRoot);
                _purifyingFlameRoot = null;
                _purifyingFlameSystems = null;
            }

            return;
        }

        var player = RogueGameplayRuntime.TryGetLocalPlayer();
        // The state is taken from the local player when known, otherwise from the first armed
        // soulfire state found.
        var state = ResolveSoulfireState();
        if (player == null || state == null)
        {
            return;
        }

        var forward = ResolveSoulfireForward(player, state.Config);
        _purifyingFlameRoot.transform.SetPositionAndRotation(ResolveSoulfireOrigin(player, state.Config), ResolvePurifyingFlameRotation(player, forward));
    }

    /// <summary>
    /// Advances each jet particle along the jet at its own speed, wraps it back near the origin
    /// past the jet length, repositions it relative to the player's current aim and updates its
    /// frame.
    /// </summary>
    private static void TickPurifyingFlameJetVisuals(float now, PlayerAgent? player)
    {
        if (FlameJetVisuals.Count <= 0)
        {
            return;
        }

        // With no soulfire state a default config is used, so the jet length falls back to the 1 m
        // minimum radius.
        var config = (ResolveSoulfireState()?.Config) ?? new RogueSoulfireConfig();
        var hasPlayer = player != null;
        var origin = Vector3.zero;
        var rotation = Quaternion.identity;
        var radius = Mathf.Max(1f, config.Radius);
        if (hasPlayer)
        {
            origin = ResolveSoulfireOrigin(player!, config);
            var forward = ResolveSoulfireForward(player!, config);
            rotation = ResolvePurifyingFlameRotation(player!, forward);
        }

        // Frame time is capped at 0.08 s, with 0.016 s used when deltaTime is zero, so a long
        // frame cannot push particles far past the jet.
        var deltaTime = Time.deltaTime > 0f ? Mathf.Clamp(Time.deltaTime, 0f, 0.08f) : 0.016f;
        for (var i = FlameJetVisuals.Count - 1; i >= 0; i--)
        {
            var item = FlameJetVisuals[i];
            if (item.Visual == null)
            {
                FlameJetVisuals.RemoveAt(i);
                continue;
            }

            if (now > item.ExpiresAt)
            {
                FlameJetVisuals.RemoveAt(i);
                ReturnFlameJetVisual(item);
                continue;
            }

            var distance = item.Distance + item.Speed * deltaTime;
            var cycle = Mathf.Max(1f, radius);
            // Particles past the jet length wrap back to just beyond 0.18 m; for example, radius 8
            // and distance 8.3 give Repeat(8.12, 7.82) + 0.18 = 0.48 m.
            if (distance > cycle)
            {
                distance = Mathf.Repeat(distance - 0.18f, cycle - 0.18f) + 0.18f;
            }

            // Without a player the particle is not moved, but its distance and frame still
            // advance.
            if (hasPlayer)
            {
                var age = Mathf.Max(0f, now + item.Phase * 3.1f);
                UpdatePurifyingFlameJetTransform(item.Visual.transform, origin, rotation, radius, distance, item.Lane, item.Lift, item.Swirl, item.Scale, age);
            }

            if (item.Renderer != null && item.Renderer.gameObject != null)
            {
                var frame = Mathf.FloorToInt(now * item.FramesPerSecond + item.Phase * SoulfireAtlasFrames) % SoulfireAtlasFrames;
                ApplySoulfireFrameUv(item.Renderer.gameObject, frame, true);
            }

            // FlameJetVisual is a read-only struct, so the advanced distance is stored by writing
            // a new copy back into the list.
            FlameJetVisuals[i] = item.WithDistance(distance);
        }
    }

    /// <summary>
    /// Removes from the end of each list until the soulfire list is at most 180 and the jet list at
    /// most 128, returning removed objects to the pools.
    /// </summary>
    private static void TrimSoulfireVisualsToSelfBudget()
    {
        while (SoulfireVisuals.Count > 180)
        {
            var last = SoulfireVisuals.Count - 1;
            var item = SoulfireVisuals[last];
            SoulfireVisuals.RemoveAt(last);
            ReturnSoulfireVisual(item);
        }

        while (FlameJetVisuals.Count > PurifyingFlameJetParticleCount)
        {
            var last = FlameJetVisuals.Count - 1;
            var item = FlameJetVisuals[last];
            FlameJetVisuals.RemoveAt(last);
            ReturnFlameJetVisual(item);
        }
    }

    /// <summary>
    /// Builds the jet rotation from the aim direction, with the camera's up vector as roll
    /// reference; a zero aim uses the flat forward, and an aim parallel to the camera up uses world
    /// up so LookRotation stays defined.
    /// </summary>
    private static Quaternion ResolvePurifyingFlameRotation(PlayerAgent? player, Vector3 forward)
    {
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = GetFlatForward(player);
        }

        var up = Vector3.up;
        try
        {
            if (player!.FPSCamera != null)
            {
                    up = player.FPSCamera.transform.up;
            }
        }
        catch
        {
        }

        if (Vector3.Cross(forward.normalized, up).sqrMagnitude < 0.001f)
        {
            up = Vector3.up;
        }

        return Quaternion.LookRotation(forward.normalized, up);
    }

    /// <summary>
    /// Positions one jet particle in the jet's local frame. The jet widens at 15 degrees per side:
    /// at 4 m the half width is 4 × tan 15° ≈ 1.07 m, of which the lane uses 88 percent, plus a
    /// sine spiral of 0.04 to 0.28 m. Height rises from -0.18 to 0.42 m along the jet, and the
    /// particle grows from 0.55 to 1.35 times its scale.
    /// </summary>
    private static void UpdatePurifyingFlameJetTransform(Transform transform, Vector3 origin, Quaternion rotation, float radius, float distance, float lane, float lift, float swirl, float scale, float age)
    {
        var normalized = Mathf.Clamp01(distance / Mathf.Max(0.1f, radius));
        var halfWidthAtDistance = distance * Mathf.Tan(15f * Mathf.Deg2Rad);
        var spiral = Mathf.Sin(age * 8.2f + swirl * 6.28318f);
        var laneOffset = lane * halfWidthAtDistance * 0.88f + spiral * Mathf.Lerp(0.04f, 0.28f, normalized);
        var heightOffset = Mathf.Lerp(-0.18f, 0.42f, normalized) + lift * halfWidthAtDistance * 0.22f + Mathf.Cos(age * 5.3f + lane) * 0.06f;
        var localOffset = new Vector3(laneOffset, heightOffset, distance);
        transform.position = origin + rotation * localOffset;
        // Each particle is rolled by up to ±18 degrees from its lane plus a spiral wobble, so
        // neighboring quads do not line up.
        transform.rotation = rotation * Quaternion.Euler(0f, 0f, Mathf.Lerp(-18f, 18f, lane) + spiral * 7f);
        var distanceScale = Mathf.Lerp(0.55f, 1.35f, normalized) * scale;
        transform.localScale = new Vector3(distanceScale, distanceScale, 1f);
    }

    /// <summary>
    /// Flat rotation facing the local player's heading, used for all billboards; identity when
    /// there is no player or the forward is degenerate.
    /// </summary>
    private static Quaternion GetSoulfireFacingRotation()
    {
        try
        {
            var player = RogueGameplayRuntime.TryGetLocalPlayer();
            if (player != null)
            {
                var forward = GetFlatForward(player);
                if (forward.sqrMagnitude > 0.001f)
                {
                    return Quaternion.LookRotation(forward, Vector3.up);
                }
            }
        }
        catch
        {
        }

        return Quaternion.identity;
    }

    /// <summary>
    /// Returns a random offset perpendicular to the span, each axis in ±amount/2, taken from two
    /// 10-bit fields of the shared seed.
    /// </summary>
    private static Vector3 RandomJitter(Vector3 span, float amount)
    {
        var right = Vector3.Cross(Vector3.up, span.normalized);
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.right;
        }
        right.Normalize();
        var up = Vector3.Cross(span.normalized, right).normalized;
        var seed = NextSeed();
        var x = ((seed & 1023) / 1023f - 0.5f) * amount;
        var y = (((seed >> 10) & 1023) / 1023f - 0.5f) * amount;
        return right * x + up * y;
    }

    /// <summary>
    /// Linear congruential step that wraps in unchecked arithmetic; the sequence is shared by all
    /// lightning jitter and starts from 7919.
    /// </summary>
    private static int NextSeed()
    {
        _lightningSeed = unchecked(_lightningSeed * 1103515245 + 12345);
        return _lightningSeed;
    }

    /// <summary>
    /// Returns the closest living enemy to origin within radius, skipping key 0, skipKey and
    /// enemies already visited by the current chain; with requireLineOfSight it also needs a clear
    /// line to the enemy's collider center.
    /// </summary>
    private static EnemyAgent? FindNearestLivingEnemy(PlayerAgent player, Vector3 origin, float radius, ulong skipKey, bool requireLineOfSight = false)
    {
        EnemyAgent? best = null;
        var bestDist = float.MaxValue;

        foreach (var enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, Mathf.Max(1f, radius)))
        {
            if (!RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                continue;
            }

            var key = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (key == 0 || key == skipKey || VisitedEnemyKeys.Contains(key))
            {
                continue;
            }

            var target = ResolveEnemyPoint(enemy);
            if (requireLineOfSight && !CanReach(origin, target, enemy))
            {
                continue;
            }

            var dist = (target - origin).sqrMagnitude;
            // Squared distances are compared, so radius is squared here; for example, radius 6
            // accepts enemies up to 36 in squared distance.
            if (dist > radius * radius || dist >= bestDist)
            {
                continue;
            }

            best = enemy;
            bestDist = dist;
        }

        return best;
    }

    /// <summary>
    /// Looks the target up again by key among enemies reachable within radius; a target that leaves
    /// the radius is lost until the next retarget picks a new one.
    /// </summary>
    private static EnemyAgent? FindEnemyByKey(PlayerAgent player, float radius, ulong key)
    {
        foreach (var enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, Mathf.Max(1f, radius)))
        {
            var enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyKey == key && RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                return enemy;
            }
        }

        return null;
    }

    /// <summary>
    /// Aims at the center of the first enabled collider found on the enemy; when none is found or
    /// the lookup throws, it uses 1 m above the enemy's position.
    /// </summary>
    private static Vector3 ResolveEnemyPoint(EnemyAgent enemy)
    {
        try
        {
            var colliders = enemy.GetComponentsInChildren<Collider>();
            foreach (var collider in colliders)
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

        return enemy.Position + Vector3.up;
    }

    /// <summary>
    /// Returns true when nothing on the world layers lies between the points, or when the first hit
    /// belongs to the same enemy by key. An exception also counts as reachable.
    /// </summary>
    private static bool CanReach(Vector3 origin, Vector3 target, EnemyAgent enemy)
    {
        try
        {
            if (!Physics.Linecast(origin, target, out var hit, GetWorldMask(), QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            var hitEnemy = hit.collider != null ? hit.collider.GetComponentInParent<EnemyAgent>() : null;
            return hitEnemy != null && RogueGameplayRuntime.GetEnemyKey(hitEnemy) == RogueGameplayRuntime.GetEnemyKey(enemy);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Caches the combined mask of the named world layers; if none of the names exist the result is
    /// 0, -1 (all layers) is returned and nothing is cached, so the lookup repeats on the next
    /// call.
    /// </summary>
    private static int GetWorldMask()
    {
        if (_worldMask != 0)
        {
            return _worldMask;
        }

        _worldMask = LayerMask.GetMask("Default", "Default_NoGraph", "Default_BlockGraph", "Dynamic", "ProjectileBlocker");
        if (_worldMask == 0)
        {
            return -1;
        }

        return _worldMask;
    }

    /// <summary>
    /// Flattens the camera forward to the horizontal plane; when looking straight up or down it
    /// uses the body forward, and it returns world forward if that is also degenerate.
    /// </summary>
    private static Vector3 GetFlatForward(PlayerAgent? player)
    {
        Vector3 forward;
        if (player!.FPSCamera != null)
        {
                forward = player.FPSCamera.Forward;
        }
        else
        {
            forward = player.transform.forward;
        }

        forward.y = 0;
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = player.transform.forward;
            forward.y = 0;
        }

        return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
    }

    /// <summary>
    /// While burning, shows the remaining burn time and counts as active; otherwise shows cooldown
    /// or ready. In the ready state the purifying flame uses order 64 and the cone 61.
    /// </summary>
    private static bool TryGetSoulfireHudStatus(float now, out ActiveSkillHudStatus status)
    {
        status = default;
        var state = ResolveSoulfireState();
        if (state == null || !state.HasSkill)
        {
            return false;
        }

        // Remaining cooldown comes from the developer cooldown helper, not from ReadyAt - now
        // directly.
        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        if (state.IsActive(now))
        {
            var activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            status = new ActiveSkillHudStatus(
                state.Config.SkillId,
                RogueLocalization.Pick(state.Config.TitleEn, state.Config.TitleZh),
                RogueLocalization.Format("BURNING {0:0.0}s", "燃烧 {0:0.0}秒", activeRemaining),
                isReady: false,
                isActive: true,
                isLocked: false,
                cooldownRemaining: cooldown,
                cooldownTotal: state.Config.Cooldown,
                activeRemaining: activeRemaining,
                activeTotal: state.Config.Duration,
                accentColor: new Color(1f, 0.32f, 0.08f, 1f),
                skillOrder: 61);
            return true;
        }

        status = ReadyStatus(
            state.Config.SkillId,
            state.Config.TitleEn,
            state.Config.TitleZh,
            cooldown,
            state.Config.Cooldown,
            state.Config.Duration,
            new Color(1f, 0.32f, 0.08f, 1f),
            state.Config.SkillId == PurifyingFlameSkillId ? 64 : 61);
        return true;
    }

    /// <summary>
    /// Laser counterpart of the soulfire status with fixed id, titles, beam color and order 62.
    /// </summary>
    private static bool TryGetOrbitalLaserHudStatus(float now, out ActiveSkillHudStatus status)
    {
        status = default;
        var state = ResolveOrbitalLaserState();
        if (state == null || !state.HasSkill)
        {
            return false;
        }

        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        if (state.IsActive(now))
        {
            var activeRemaining = Mathf.Max(0f, state.ActiveUntil - now);
            status = new ActiveSkillHudStatus(
                "orbital_laser",
                RogueLocalization.Pick("ORBITAL LASER", "轨道激光"),
                RogueLocalization.Format("FIRING {0:0.0}s", "照射 {0:0.0}秒", activeRemaining),
                isReady: false,
                isActive: true,
                isLocked: false,
                cooldownRemaining: cooldown,
                cooldownTotal: state.Config.Cooldown,
                activeRemaining: activeRemaining,
                activeTotal: state.Config.Duration,
                accentColor: new Color(0.5f, 0.9f, 1f, 1f),
                skillOrder: 62);
            return true;
        }

        status = ReadyStatus(
            "orbital_laser",
            "ORBITAL LASER",
            "轨道激光",
            cooldown,
            state.Config.Cooldown,
            state.Config.Duration,
            new Color(0.5f, 0.9f, 1f, 1f),
            62);
        return true;
    }

    /// <summary>
    /// Punishment has no active window, so it always reports the ready or cooldown form; 0.5 is
    /// passed as the active total.
    /// </summary>
    private static bool TryGetPunishmentHudStatus(float now, out ActiveSkillHudStatus status)
    {
        status = default;
        var state = ResolvePunishmentState();
        if (state == null || !state.HasSkill)
        {
            return false;
        }

        var cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        status = ReadyStatus(
            "punishment",
            "PUNISHMENT",
            "惩戒",
            cooldown,
            state.Config.Cooldown,
            0.5f,
            new Color(0.66f, 0.82f, 1f, 1f),
            63);
        return true;
    }

    /// <summary>
    /// Builds a non-active status whose label is the remaining cooldown when it is above zero and
    /// the ready text otherwise; activeTotal is floored at 0.1.
    /// </summary>
    private static ActiveSkillHudStatus ReadyStatus(
        string id,
        string titleEn,
        string titleZh,
        float cooldown,
        float cooldownTotal,
        float activeTotal,
        Color color,
        int order)
    {
        return new ActiveSkillHudStatus(
            id,
            RogueLocalization.Pick(titleEn, titleZh),
            cooldown > 0f ? RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", cooldown) : RogueLocalization.Pick("READY", "就绪"),
            isReady: cooldown <= 0f,
            isActive: false,
            isLocked: false,
            cooldownRemaining: cooldown,
            cooldownTotal: cooldownTotal,
            activeRemaining: 0f,
            activeTotal: Mathf.Max(0.1f, activeTotal),
            accentColor: color,
            skillOrder: order);
    }

    /// <summary>
    /// For example, with a ready soulfire at order 61 and an active laser at 62 of equal display
    /// priority, the active laser wins; between two ready skills the higher order wins.
    /// </summary>
    private static bool ShouldReplace(ActiveSkillHudStatus current, ActiveSkillHudStatus candidate)
    {
        if (!current.HasValue)
        {
            return true;
        }

        if (candidate.DisplayPriority != current.DisplayPriority)
        {
            return candidate.DisplayPriority > current.DisplayPriority;
        }

        if (candidate.IsActive != current.IsActive)
        {
            return candidate.IsActive;
        }

        return candidate.SkillOrder > current.SkillOrder;
    }

    /// <summary>
    /// Fills blank text with defaults and clamps every number into a usable range; for example, a
    /// tick interval of 0 becomes 0.1 and an angle of 270 becomes 180.
    /// </summary>
    private static RogueSoulfireConfig Normalize(RogueSoulfireConfig config)
    {
        return new RogueSoulfireConfig
        {
            SkillId = string.IsNullOrWhiteSpace(config.SkillId) ? "soulfire" : config.SkillId,
            TitleEn = string.IsNullOrWhiteSpace(config.TitleEn) ? "SOULFIRE" : config.TitleEn,
            TitleZh = string.IsNullOrWhiteSpace(config.TitleZh) ? "灵魂炙焰" : config.TitleZh,
            UseCameraOrigin = config.UseCameraOrigin,
            CameraForwardOffset = Mathf.Clamp(config.CameraForwardOffset, 0f, 3f),
            Cooldown = Mathf.Max(0.1f, config.Cooldown),
            Duration = Mathf.Max(0.1f, config.Duration),
            Radius = Mathf.Max(0.1f, config.Radius),
            AngleDegrees = Mathf.Clamp(config.AngleDegrees, 1f, 180f),
            DamagePerSecond = Mathf.Max(0.1f, config.DamagePerSecond),
            TickInterval = Mathf.Clamp(config.TickInterval, 0.1f, 2f),
            VisualItemId = config.VisualItemId,
            VisualSpacing = Mathf.Clamp(config.VisualSpacing, 0.75f, 8f)
        };
    }

    /// <summary>
    /// Clamps laser values; retarget interval stays within 0.1..2 s and beam speed within 0.1..40
    /// m/s.
    /// </summary>
    private static RogueOrbitalLaserConfig Normalize(RogueOrbitalLaserConfig config)
    {
        return new RogueOrbitalLaserConfig
        {
            Cooldown = Mathf.Max(0.1f, config.Cooldown),
            Duration = Mathf.Max(0.1f, config.Duration),
            SearchRadius = Mathf.Max(1f, config.SearchRadius),
            BeamRadius = Mathf.Max(0.1f, config.BeamRadius),
            DamagePerSecond = Mathf.Max(0.1f, config.DamagePerSecond),
            TickInterval = Mathf.Clamp(config.TickInterval, 0.1f, 2f),
            RetargetInterval = Mathf.Clamp(config.RetargetInterval, 0.1f, 2f),
            MoveSpeed = Mathf.Clamp(config.MoveSpeed, 0.1f, 40f)
        };
    }

    /// <summary>
    /// In camera mode the origin is the camera position pushed forward along the aim by up to 3 m;
    /// otherwise, or when the camera is missing, it is the player's position.
    /// </summary>
    private static Vector3 ResolveSoulfireOrigin(PlayerAgent player, RogueSoulfireConfig config)
    {
        if (config.UseCameraOrigin)
        {
            try
            {
                var camera = player.FPSCamera;
                if (camera != null)
                {
                    return camera.Position + ResolveSoulfireForward(player, config) * Mathf.Max(0f, config.CameraForwardOffset);
                }
            }
            catch
            {
            }
        }

        return player.Position;
    }

    /// <summary>
    /// Camera mode uses the full 3D camera direction, including pitch; otherwise the flat body
    /// heading from GetFlatForward is used.
    /// </summary>
    private static Vector3 ResolveSoulfireForward(PlayerAgent player, RogueSoulfireConfig config)
    {
        if (config.UseCameraOrigin)
        {
            try
            {
                var camera = player.FPSCamera;
                if (camera != null)
                {
                    var forward = camera.Forward;
                    if (forward.sqrMagnitude > 0.001f)
                    {
                        return forward.normalized;
                    }
                }
            }
            catch
            {
            }
        }

        return GetFlatForward(player);
    }

    /// <summary>
    /// Clamps punishment values; jumps stay between 1 and 24.
    /// </summary>
    private static RoguePunishmentConfig Normalize(RoguePunishmentConfig config)
    {
        return new RoguePunishmentConfig
        {
            Cooldown = Mathf.Max(0.1f, config.Cooldown),
            SearchRadius = Mathf.Max(1f, config.SearchRadius),
            JumpRadius = Mathf.Max(1f, config.JumpRadius),
            MaxJumps = Mathf.Clamp(config.MaxJumps, 1, 24),
            Damage = Mathf.Max(0.1f, config.Damage),
            StaggerDamage = Mathf.Max(0f, config.StaggerDamage),
            ChainSpeed = Mathf.Max(0.1f, config.ChainSpeed),
            ArcLifetime = Mathf.Max(0.05f, config.ArcLifetime)
        };
    }

    /// <summary>
    /// Creates the state on first use, so arming or receiving a config always has a state to
    /// configure.
    /// </summary>
    private static RogueSoulfireState GetOrCreateSoulfireState(ulong playerId)
    {
        if (!SoulfireStatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new RogueSoulfireState { PlayerId = playerId };
            SoulfireStatesByPlayer[playerId] = state;
        }
        return state;
    }

    private static RogueOrbitalLaserState GetOrCreateOrbitalLaserState(ulong playerId)
    {
        if (!OrbitalLaserStatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new RogueOrbitalLaserState { PlayerId = playerId };
            OrbitalLaserStatesByPlayer[playerId] = state;
        }
        return state;
    }

    private static RoguePunishmentState GetOrCreatePunishmentState(ulong playerId)
    {
        if (!PunishmentStatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new RoguePunishmentState { PlayerId = playerId };
            PunishmentStatesByPlayer[playerId] = state;
        }
        return state;
    }

    /// <summary>
    /// Prefers the local player's state, even if it is not armed; otherwise returns the first armed
    /// state the dictionary yields. Used by the HUD and by the flame visuals.
    /// </summary>
    private static RogueSoulfireState? ResolveSoulfireState()
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) && SoulfireStatesByPlayer.TryGetValue(playerId, out var state))
        {
            return state;
        }

        foreach (var pair in SoulfireStatesByPlayer)
        {
            if (pair.Value.HasSkill)
            {
                return pair.Value;
            }
        }

        return null;
    }

    private static RogueOrbitalLaserState? ResolveOrbitalLaserState()
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) && OrbitalLaserStatesByPlayer.TryGetValue(playerId, out var state))
        {
            return state;
        }

        foreach (var pair in OrbitalLaserStatesByPlayer)
        {
            if (pair.Value.HasSkill)
            {
                return pair.Value;
            }
        }

        return null;
    }

    private static RoguePunishmentState? ResolvePunishmentState()
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) && PunishmentStatesByPlayer.TryGetValue(playerId, out var state))
        {
            return state;
        }

        foreach (var pair in PunishmentStatesByPlayer)
        {
            if (pair.Value.HasSkill)
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// An exact key match is returned first; only then is the fallback-id move below tried.
    /// </summary>
    private static bool TryGetSoulfireStateForPlayer(ulong playerId, out RogueSoulfireState? state)
    {
        if (SoulfireStatesByPlayer.TryGetValue(playerId, out state))
        {
            return true;
        }

        // When no state exists for this id, a state stored under the fallback id 1 is moved under
        // the new id, unless the local id is known and differs. This covers a state armed under
        // the fallback id 1 before the real local id was known.
        foreach (var pair in SoulfireStatesByPlayer)
        {
            if (pair.Key != 1UL || (RogueGameplayRuntime.TryGetLocalPlayerId(out var localPlayerId) && localPlayerId != playerId))
            {
                continue;
            }

            state = pair.Value;
            SoulfireStatesByPlayer.Remove(pair.Key);
            SoulfireStatesByPlayer[playerId] = state;
            return true;
        }

        state = null;
        return false;
    }

    private static bool TryGetOrbitalLaserStateForPlayer(ulong playerId, out RogueOrbitalLaserState? state)
    {
        if (OrbitalLaserStatesByPlayer.TryGetValue(playerId, out state))
        {
            return true;
        }

        // Same re-keying as the soulfire lookup: a laser state under the fallback id 1 moves to
        // the requested player id.
        foreach (var pair in OrbitalLaserStatesByPlayer)
        {
            if (pair.Key != 1UL || (RogueGameplayRuntime.TryGetLocalPlayerId(out var localPlayerId) && localPlayerId != playerId))
            {
                continue;
            }

            state = pair.Value;
            OrbitalLaserStatesByPlayer.Remove(pair.Key);
            OrbitalLaserStatesByPlayer[playerId] = state;
            return true;
        }

        state = null;
        return false;
    }

    private static bool TryGetPunishmentStateForPlayer(ulong playerId, out RoguePunishmentState? state)
    {
        if (PunishmentStatesByPlayer.TryGetValue(playerId, out state))
        {
            return true;
        }

        // Same re-keying as the soulfire lookup: a punishment state under the fallback id 1 moves
        // to the requested player id.
        foreach (var pair in PunishmentStatesByPlayer)
        {
            if (pair.Key != 1UL || (RogueGameplayRuntime.TryGetLocalPlayerId(out var localPlayerId) && localPlayerId != playerId))
            {
                continue;
            }

            state = pair.Value;
            PunishmentStatesByPlayer.Remove(pair.Key);
            PunishmentStatesByPlayer[playerId] = state;
            return true;
        }

        state = null;
        return false;
    }

    /// <summary>
    /// Tries the player manager first and registers the agent so ids resolve; a zero id counts as
    /// failure. Otherwise it matches the known local id against the registered players.
    /// </summary>
    private static bool TryResolveLocalPlayer(out PlayerAgent? player, out ulong playerId)
    {
        player = null;
        playerId = 0;

        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out var localPlayer) && localPlayer != null)
            {
                RogueGameplayRuntime.RegisterPlayer(localPlayer);
                player = localPlayer;
                playerId = RogueGameplayRuntime.GetPlayerId(localPlayer);
                return playerId != 0;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[ElementalSkill] Failed to resolve local player.", ex);
        }

        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out playerId))
        {
            return false;
        }

        foreach (var candidate in RogueGameplayRuntime.Players)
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
    /// Checks run in a fixed order and the first failure supplies the reason: not in level, input
    /// guard, player dead or missing, then cooldown.
    /// </summary>
    private static bool CanTrigger(PlayerAgent? player, float readyAt, float now, string label, out string reason)
    {
        if (!IsInPlayableExpedition())
        {
            reason = $"{label} blocked: not in a playable expedition state.";
            return false;
        }

        if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out var inputBlockedReason))
        {
            reason = $"{label} blocked: {inputBlockedReason}";
            return false;
        }

        if (player == null || !player.Alive || player.Damage == null)
        {
            reason = $"{label} blocked: player is dead or unavailable.";
            return false;
        }

        if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, readyAt))
        {
            reason = $"{label} blocked: cooldown {readyAt - now:0.0}s.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns true only while in an expedition in the level state; if reading the game state
    /// throws, it allows activation.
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
    /// Clears the purifying flame prefab and all billboard and jet lists. With preservePool the
    /// objects are deactivated into the pools; without it they and every pooled object are
    /// destroyed.
    /// </summary>
    private static void DestroySoulfireVisuals(bool preservePool = true)
    {
        if (_purifyingFlameRoot != null)
        {
            UnityEngine.Object.Destroy(_purifyingFlameRoot);
        }

        _purifyingFlameRoot = null;
        _purifyingFlameSystems = null;
        _purifyingFlameExpiresAt = 0f;
        _purifyingFlameStopping = false;

        foreach (var item in SoulfireVisuals)
        {
            var visual = item.Visual;
            if (visual == null)
            {
                continue;
            }

            if (preservePool)
            {
                ReturnSoulfireVisual(item);
            }
            else
            {
                UnityEngine.Object.Destroy(visual);
            }
        }

        SoulfireVisuals.Clear();

        foreach (var item in FlameJetVisuals)
        {
            var visual = item.Visual;
            if (visual == null)
            {
                continue;
            }

            if (preservePool)
            {
                ReturnFlameJetVisual(item);
            }
            else
            {
                UnityEngine.Object.Destroy(visual);
            }
        }

        FlameJetVisuals.Clear();
        if (!preservePool)
        {
            DestroySoulfireVisualPools();
        }
    }

    /// <summary>
    /// Pops until a live object is found; entries whose object was destroyed are discarded. The
    /// returned object is reactivated.
    /// </summary>
    private static bool TryRentSoulfireVisual(out SoulfireVisual visual)
    {
        while (SoulfireVisualPool.Count > 0)
        {
            visual = SoulfireVisualPool.Pop();
            if (visual.Visual != null)
            {
                visual.Visual.SetActive(true);
                return true;
            }
        }

        visual = default;
        return false;
    }

    private static bool TryRentFlameJetVisual(out FlameJetVisual visual)
    {
        while (FlameJetVisualPool.Count > 0)
        {
            visual = FlameJetVisualPool.Pop();
            if (visual.Visual != null)
            {
                visual.Visual.SetActive(true);
                return true;
            }
        }

        visual = default;
        return false;
    }

    /// <summary>
    /// Deactivates the object and keeps it if the pool holds fewer than 64; otherwise destroys it.
    /// </summary>
    private static void ReturnSoulfireVisual(SoulfireVisual visual)
    {
        if (visual.Visual == null)
        {
            return;
        }

        visual.Visual.SetActive(false);
        if (SoulfireVisualPool.Count < MaxSoulfireVisualPool)
        {
            SoulfireVisualPool.Push(visual);
            return;
        }

        UnityEngine.Object.Destroy(visual.Visual);
    }

    private static void ReturnFlameJetVisual(FlameJetVisual visual)
    {
        if (visual.Visual == null)
        {
            return;
        }

        visual.Visual.SetActive(false);
        if (FlameJetVisualPool.Count < MaxFlameJetVisualPool)
        {
            FlameJetVisualPool.Push(visual);
            return;
        }

        UnityEngine.Object.Destroy(visual.Visual);
    }

    /// <summary>
    /// Destroys every pooled object so none survive a Reset.
    /// </summary>
    private static void DestroySoulfireVisualPools()
    {
        while (SoulfireVisualPool.Count > 0)
        {
            var visual = SoulfireVisualPool.Pop();
            if (visual.Visual != null)
            {
                UnityEngine.Object.Destroy(visual.Visual);
            }
        }

        while (FlameJetVisualPool.Count > 0)
        {
            var visual = FlameJetVisualPool.Pop();
            if (visual.Visual != null)
            {
                UnityEngine.Object.Destroy(visual.Visual);
            }
        }
    }

    /// <summary>
    /// Destroys timed beam visuals, drops pending arcs and removes every laser beam line; states
    /// themselves stay.
    /// </summary>
    private static void DestroyBeamVisuals()
    {
        foreach (var item in BeamVisuals)
        {
            var visual = item.Visual;
            if (visual != null)
            {
                UnityEngine.Object.Destroy(visual);
            }
        }

        BeamVisuals.Clear();
        PendingLightningArcs.Clear();
        foreach (var state in OrbitalLaserStatesByPlayer.Values)
        {
            DestroyOrbitalBeam(state);
        }
    }

    /// <summary>
    /// Clears both references after destroying, so UpdateOrbitalBeamVisual creates a fresh line on
    /// the next active tick.
    /// </summary>
    private static void DestroyOrbitalBeam(RogueOrbitalLaserState state)
    {
        if (state.BeamVisual != null)
        {
            UnityEngine.Object.Destroy(state.BeamVisual);
        }

        state.BeamVisual = null;
        state.BeamLine = null;
    }

    /// <summary>
    /// Shared by all line visuals; shader names are tried in order and the first one found is used.
    /// </summary>
    private static Material GetSharedLineMaterial()
    {
        if (_sharedLineMaterial != null)
        {
            return _sharedLineMaterial;
        }

        _sharedLineMaterial = new Material(
            Shader.Find("Legacy Shaders/Particles/Additive") ??
            Shader.Find("Sprites/Default") ??
            Shader.Find("Unlit/Color"))
        {
            name = "KRP_Elemental_SharedLineMaterial"
        };
        return _sharedLineMaterial;
    }

    /// <summary>
    /// Writes at most one blocked-activation message per second of unscaled time and drops the
    /// rest.
    /// </summary>
    private static void LogBlocked(string message)
    {
        if (Time.unscaledTime < _lastBlockedLogAt + 1f)
        {
            return;
        }

        _lastBlockedLogAt = Time.unscaledTime;
        RogueLogger.Info($"[ElementalSkill] {message}");
    }

    /// <summary>
    /// Field order here is the wire format ReceiveSoulfireNetworkConfig reads; null strings are
    /// sent as empty, which Normalize on receipt replaces with defaults.
    /// </summary>
    private static void SendSoulfireNetworkConfig(ulong playerId, RogueSoulfireConfig config)
    {
        RogueActiveSkillNetworkBridge.TrySendConfig(
            RogueActiveSkillNetworkEventKind.SoulfireConfig,
            writer =>
            {
                writer.Write(playerId);
                writer.Write(0UL);
                writer.Write(config.SkillId ?? string.Empty);
                writer.Write(config.TitleEn ?? string.Empty);
                writer.Write(config.TitleZh ?? string.Empty);
                writer.Write(config.UseCameraOrigin);
                writer.Write(config.CameraForwardOffset);
                writer.Write(config.Cooldown);
                writer.Write(config.Duration);
                writer.Write(config.Radius);
                writer.Write(config.AngleDegrees);
                writer.Write(config.DamagePerSecond);
                writer.Write(config.TickInterval);
                writer.Write(config.VisualItemId);
                writer.Write(config.VisualSpacing);
            });
    }

    /// <summary>
    /// Resends the current config before the trigger so the host has this player's state even if
    /// the earlier config was missed.
    /// </summary>
    private static void SendSoulfireNetworkTrigger(PlayerAgent player)
    {
        var playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (SoulfireStatesByPlayer.TryGetValue(playerId, out var state) && state.HasSkill)
        {
            SendSoulfireNetworkConfig(playerId, state.Config);
        }

        RogueActiveSkillNetworkBridge.TrySendTrigger(
            RogueActiveSkillNetworkEventKind.SoulfireTrigger,
            writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(Time.time);
            });
    }

    /// <summary>
    /// Field order must match ReceiveOrbitalLaserNetworkConfig exactly.
    /// </summary>
    private static void SendOrbitalLaserNetworkConfig(ulong playerId, RogueOrbitalLaserConfig config)
    {
        RogueActiveSkillNetworkBridge.TrySendConfig(
            RogueActiveSkillNetworkEventKind.OrbitalLaserConfig,
            writer =>
            {
                writer.Write(playerId);
                writer.Write(0UL);
                writer.Write(config.Cooldown);
                writer.Write(config.Duration);
                writer.Write(config.SearchRadius);
                writer.Write(config.BeamRadius);
                writer.Write(config.DamagePerSecond);
                writer.Write(config.TickInterval);
                writer.Write(config.RetargetInterval);
                writer.Write(config.MoveSpeed);
            });
    }

    /// <summary>
    /// Same config-then-trigger order as the soulfire trigger.
    /// </summary>
    private static void SendOrbitalLaserNetworkTrigger(PlayerAgent player)
    {
        var playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (OrbitalLaserStatesByPlayer.TryGetValue(playerId, out var state) && state.HasSkill)
        {
            SendOrbitalLaserNetworkConfig(playerId, state.Config);
        }

        RogueActiveSkillNetworkBridge.TrySendTrigger(
            RogueActiveSkillNetworkEventKind.OrbitalLaserTrigger,
            writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(Time.time);
            });
    }

    /// <summary>
    /// Per-player states keyed by player id, with 1 standing in for a local player whose id is not
    /// known yet; the host holds entries for remote players too.
    /// </summary>
    private static readonly Dictionary<ulong, RogueSoulfireState> SoulfireStatesByPlayer = new();
    private static readonly Dictionary<ulong, RogueOrbitalLaserState> OrbitalLaserStatesByPlayer = new();
    private static readonly Dictionary<ulong, RoguePunishmentState> PunishmentStatesByPlayer = new();
    /// <summary>
    /// Live visuals owned by this runtime; entries can hold objects destroyed elsewhere, which the
    /// tick loops detect and remove.
    /// </summary>
    private static readonly List<SoulfireVisual> SoulfireVisuals = new();
    private static readonly List<FlameJetVisual> FlameJetVisuals = new();
    /// <summary>
    /// Stacks of deactivated objects for reuse, capped by the pool size constants.
    /// </summary>
    private static readonly Stack<SoulfireVisual> SoulfireVisualPool = new();
    private static readonly Stack<FlameJetVisual> FlameJetVisualPool = new();
    private static readonly List<TimedVisual> BeamVisuals = new();
    private static readonly List<PendingLightningArc> PendingLightningArcs = new();
    /// <summary>
    /// Enemy keys already hit in the current chain; filled and cleared within one
    /// FirePunishmentChain call.
    /// </summary>
    private static readonly List<ulong> VisitedEnemyKeys = new();
    private static int _lightningSeed = 7919;

    /// <summary>
    /// A visual and the time after which TickBeamVisuals destroys it.
    /// </summary>
    private readonly struct TimedVisual
    {
        public TimedVisual(GameObject? visual, float expiresAt)
        {
            Visual = visual;
            ExpiresAt = expiresAt;
        }

        public GameObject? Visual { get; }
        public float ExpiresAt { get; }
    }

    /// <summary>
    /// One cone billboard and its animation data; Distance and Side record where it sits in the
    /// grid.
    /// </summary>
    private readonly struct SoulfireVisual
    {
        public SoulfireVisual(GameObject? visual, MeshRenderer? crownRenderer, MeshRenderer? groundRenderer, float expiresAt, float phase, float framesPerSecond, float distance, float side, string skillId)
        {
            Visual = visual;
            CrownRenderer = crownRenderer;
            GroundRenderer = groundRenderer;
            ExpiresAt = expiresAt;
            Phase = phase;
            FramesPerSecond = framesPerSecond;
            Distance = distance;
            Side = side;
            SkillId = skillId;
        }

        public GameObject? Visual { get; }
        public MeshRenderer? CrownRenderer { get; }
        public MeshRenderer? GroundRenderer { get; }
        public float ExpiresAt { get; }
        public float Phase { get; }
        public float FramesPerSecond { get; }
        public float Distance { get; }
        public float Side { get; }
        public string SkillId { get; }
    }

    /// <summary>
    /// One jet particle and its motion data; only Distance changes over time, through WithDistance.
    /// </summary>
    private readonly struct FlameJetVisual
    {
        public FlameJetVisual(GameObject? visual, MeshRenderer? renderer, float expiresAt, float phase, float framesPerSecond, float distance, float lane, float lift, float swirl, float speed, float scale)
        {
            Visual = visual;
            Renderer = renderer;
            ExpiresAt = expiresAt;
            Phase = phase;
            FramesPerSecond = framesPerSecond;
            Distance = distance;
            Lane = lane;
            Lift = lift;
            Swirl = swirl;
            Speed = speed;
            Scale = scale;
        }

        public GameObject? Visual { get; }
        public MeshRenderer? Renderer { get; }
        public float ExpiresAt { get; }
        public float Phase { get; }
        public float FramesPerSecond { get; }
        public float Distance { get; }
        public float Lane { get; }
        public float Lift { get; }
        public float Swirl { get; }
        public float Speed { get; }
        public float Scale { get; }

        public FlameJetVisual WithDistance(float distance)
        {
            return new FlameJetVisual(Visual, Renderer, ExpiresAt, Phase, FramesPerSecond, distance, Lane, Lift, Swirl, Speed, Scale);
        }
    }

    private readonly struct LineVisual
    {
        public LineVisual(GameObject? visual, LineRenderer? line)
        {
            Visual = visual;
            Line = line;
        }

        public GameObject? Visual { get; }
        public LineRenderer? Line { get; }
    }

    /// <summary>
    /// One queued lightning hop: its visual is shown and its damage applied once time reaches
    /// RevealAt.
    /// </summary>
    private readonly struct PendingLightningArc
    {
        public PendingLightningArc(Vector3 start, Vector3 end, float revealAt, float lifetime, PlayerAgent player, EnemyAgent? enemy, float damage, float staggerDamage)
        {
            Start = start;
            End = end;
            RevealAt = revealAt;
            Lifetime = lifetime;
            Player = player;
            Enemy = enemy;
            Damage = damage;
            StaggerDamage = staggerDamage;
        }

        public Vector3 Start { get; }
        public Vector3 End { get; }
        public float RevealAt { get; }
        public float Lifetime { get; }
        public PlayerAgent? Player { get; }
        public EnemyAgent? Enemy { get; }
        public float Damage { get; }
        public float StaggerDamage { get; }
    }

    /// <summary>
    /// Decoded chain lightning packet, with fields in the order they are written on the wire.
    /// </summary>
    private readonly struct ChainLightningVisualMessage
    {
        public ChainLightningVisualMessage(bool relayed, ulong ownerPlayerId, ulong ownerLookup, int sequence, Vector3 start, Vector3 end, float lifetime)
        {
            Relayed = relayed;
            OwnerPlayerId = ownerPlayerId;
            OwnerLookup = ownerLookup;
            Sequence = sequence;
            Start = start;
            End = end;
            Lifetime = lifetime;
        }

        public bool Relayed { get; }
        public ulong OwnerPlayerId { get; }
        public ulong OwnerLookup { get; }
        public int Sequence { get; }
        public Vector3 Start { get; }
        public Vector3 End { get; }
        public float Lifetime { get; }
    }
}
