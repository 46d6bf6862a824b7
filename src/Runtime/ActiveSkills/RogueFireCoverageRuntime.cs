/*
 * Runs a per-player "fire coverage" active skill. When its key is pressed, a player throws a
 * barrage of items that land in a shuffled grid ahead of them, and each throw is followed by a
 * timed explosion at its landing point. Configs are normalized, stored per player id in
 * StatesByPlayer and sent over the network. The local trigger sends the config and then a trigger
 * carrying a pattern seed, so the host rebuilds the same landing pattern for remote owners. Tick
 * drives everything each frame: it advances firing barrages a few volleys at a time, applies
 * queued impacts that are due, and then checks the activation key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using AssetShards;
using GameData;
using Il2CppInterop.Runtime;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.UI;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QualeTra.Runtime.ActiveSkills;

public static class RogueFireCoverageRuntime
{
    /// <summary>
    /// Skill state per player id. Entries are created by arming or by a network config; an entry
    /// stored under id 1 can later be moved to the real id by TryGetStateForPlayer.
    /// </summary>
    private static readonly Dictionary<ulong, RogueFireCoverageState> StatesByPlayer = new();
    /// <summary>
    /// Prefabs resolved per visual item id. Null results are stored too, so an id that failed to
    /// resolve is not looked up again.
    /// </summary>
    private static readonly Dictionary<uint, GameObject?> VisualPrefabCache = new();
    /// <summary>
    /// Impacts waiting for their detonation time, shared by every player's barrage and drained by
    /// TickPendingImpacts.
    /// </summary>
    private static readonly List<FireCoverageImpact> PendingImpacts = new();
    /// <summary>
    /// Unscaled time of the last blocked-activation log, used by LogBlocked to allow at most one
    /// such message per second.
    /// </summary>
    private static float _lastBlockedLogAt;
    /// <summary>
    /// Running state for NextPatternSeed; each local trigger advances it once.
    /// </summary>
    private static int _nextPatternSeed = 1103515245;
    /// <summary>
    /// Set after the first visual-override warning so that later warnings are dropped.
    /// </summary>
    private static bool _visualOverrideWarningLogged;
    /// <summary>
    /// Scratch property block reused by TintRenderers for every renderer and cleared before each
    /// use.
    /// </summary>
    private static readonly MaterialPropertyBlock VisualTintProperties = new();
    /// <summary>
    /// Shader property ids for the colours TintRenderers writes, looked up once.
    /// </summary>
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int TintColorProperty = Shader.PropertyToID("_TintColor");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Where one projectile should land relative to the player. Forward and Side are metres along
    /// the flattened aim direction and its right vector, and FlightTime is seconds in the air.
    /// SpawnSideOffset lies in [-0.5, 0.5] and is scaled by 0.12 in FireCoverageShot to give a
    /// small sideways spawn jitter.
    /// </summary>
    private readonly struct FireCoverageLanding
    {
        public FireCoverageLanding(float forward, float side, float flightTime, float spawnSideOffset)
        {
            Forward = forward;
            Side = side;
            FlightTime = flightTime;
            SpawnSideOffset = spawnSideOffset;
        }

        public float Forward { get; }
        public float Side { get; }
        public float FlightTime { get; }
        public float SpawnSideOffset { get; }
    }

    public static int StateCount => StatesByPlayer.Count;

    /// <summary>
    /// True when any stored state reports the skill. Tick and the status methods return early when
    /// this is false, so with no armed state the per-frame cost is just this scan.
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

    /// <summary>
    /// Arms the skill for the local player. If the local id is not known yet, the state is stored
    /// under id 1, and TryGetStateForPlayer later moves it to the real id. The config is normalized
    /// before it is stored and broadcast, so peers receive the clamped values.
    /// </summary>
    public static void ArmForLocalPlayer(RogueFireCoverageConfig config)
    {
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId))
        {
            playerId = 1;
        }

        var normalized = NormalizeConfig(config);
        var state = GetOrCreateState(playerId);
        state.Configure(playerId, normalized);

        SendNetworkConfig(playerId, normalized);
        RogueLogger.Info($"[FireCoverage] Armed for player {playerId}. Projectiles={normalized.ProjectileCount}, type={normalized.ProjectileType}, item={normalized.ItemId}, visual={normalized.VisualItemId}, cooldown={normalized.Cooldown:0.#}s.");
    }

    /// <summary>
    /// Per-frame entry point. Active barrages run first so their new volleys queue impacts, then
    /// due impacts are applied, and the key is read last. A barrage triggered this frame fires its
    /// due volleys inside ExecuteFireCoverage instead of waiting for the next Tick.
    /// </summary>
    public static void Tick(float now, KeyCode activeKey)
    {
        if (!HasAnySkill)
        {
            return;
        }

        if (HasActiveBarrage())
        {
            TickActiveBarrage(now);
        }

        TickPendingImpacts(now);

        var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();

        if (RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, localPlayer, "FireCoverage", LogBlocked))
        {
            TryTriggerLocalFireCoverage(now, activeKey);
        }
    }

    /// <summary>
    /// Short status line for the local state, empty when nothing is armed. When no entry matches
    /// the local id, ResolveLocalState may fall back to another player's armed state.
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

        var remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        return remaining <= 0f
            ? RogueLocalization.Pick("Coverage READY", "火力覆盖就绪")
            : RogueLocalization.Format("Coverage CD {0:0.0}s", "火力覆盖冷却 {0:0.0}秒", remaining);
    }

    /// <summary>
    /// Same rules as GetStatusText, with shorter wording.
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

        var remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        return remaining <= 0f
            ? RogueLocalization.Pick("Ready", "就绪")
            : RogueLocalization.Format("Cooldown {0:0.0}s", "冷却 {0:0.0}秒", remaining);
    }

    /// <summary>
    /// Fills the HUD entry. While firing, the active bar shows the time needed for the remaining
    /// volleys: ProjectileCount 12, ShotInterval 0.25 and 8 volleys fired give 4 × 0.25 = 1 s out
    /// of 3 s. Otherwise the entry shows the cooldown and counts as ready once remaining is zero or
    /// less. Both branches floor the interval at 0.02 s and the total at 0.1 s.
    /// </summary>
    public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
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

        var remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
        if (state.IsFiring)
        {
            var shotsRemaining = Mathf.Max(0, state.Config.ProjectileCount - state.ShotsFired);
            var firingRemaining = Mathf.Max(0f, shotsRemaining * Mathf.Max(0.02f, state.Config.ShotInterval));
            var firingTotal = Mathf.Max(0.1f, state.Config.ProjectileCount * Mathf.Max(0.02f, state.Config.ShotInterval));
            status = new ActiveSkillHudStatus(
                "fire_coverage",
                RogueLocalization.Pick("FIRE COVERAGE", "火力覆盖"),
                RogueLocalization.Format("FIRING {0}", "发射 {0}", shotsRemaining),
                isReady: false,
                isActive: true,
                isLocked: false,
                cooldownRemaining: remaining,
                cooldownTotal: state.Config.Cooldown,
                activeRemaining: firingRemaining,
                activeTotal: firingTotal,
                new Color(1f, 0.48f, 0.12f, 1f),
                skillOrder: 30);
            return true;
        }

        status = new ActiveSkillHudStatus(
            "fire_coverage",
            RogueLocalization.Pick("FIRE COVERAGE", "火力覆盖"),
            remaining > 0f ? RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", remaining) : RogueLocalization.Pick("READY", "就绪"),
            remaining <= 0f,
            isActive: false,
            isLocked: false,
            cooldownRemaining: remaining,
            cooldownTotal: state.Config.Cooldown,
            activeRemaining: 0f,
            activeTotal: Mathf.Max(0.1f, state.Config.ProjectileCount * Mathf.Max(0.02f, state.Config.ShotInterval)),
            new Color(1f, 0.48f, 0.12f, 1f),
            skillOrder: 30);
        return true;
    }

    /// <summary>
    /// Drops every per-player state and every queued impact. The prefab cache, the seed and the
    /// warning flag are kept.
    /// </summary>
    public static void Reset()
    {
        StatesByPlayer.Clear();
        PendingImpacts.Clear();
    }

    /// <summary>
    /// Reads a config packet in exactly the field order SendNetworkConfig writes, so any change to
    /// one must be mirrored in the other. The whole payload is read and normalized before the owner
    /// check, which consumes the stream even when the packet is ignored.
    /// </summary>
    public static bool ReceiveNetworkConfig(BinaryReader reader, bool isHost)
    {
        var playerId = reader.ReadUInt64();
        // The sender writes zero here; the value is discarded.
        _ = reader.ReadUInt64();
        var config = NormalizeConfig(new RogueFireCoverageConfig
        {
            Cooldown = reader.ReadSingle(),
            ProjectileCount = reader.ReadInt32(),
            ProjectilesPerShot = reader.ReadInt32(),
            Damage = reader.ReadSingle(),
            Radius = reader.ReadSingle(),
            StaggerDamage = reader.ReadSingle(),
            ShotInterval = reader.ReadSingle(),
            ForwardSpacing = reader.ReadSingle(),
            HorizontalSpread = reader.ReadSingle(),
            CoverageForwardMin = reader.ReadSingle(),
            CoverageForwardMax = reader.ReadSingle(),
            CoverageWidth = reader.ReadSingle(),
            CoverageFlightTimeMin = reader.ReadSingle(),
            CoverageFlightTimeMax = reader.ReadSingle(),
            VerticalArc = reader.ReadSingle(),
            BurstShotDelay = reader.ReadSingle(),
            ThrowForwardForceMin = reader.ReadSingle(),
            ThrowForwardForceMax = reader.ReadSingle(),
            ThrowUpwardForceMin = reader.ReadSingle(),
            ThrowUpwardForceMax = reader.ReadSingle(),
            ThrowSideForce = reader.ReadSingle(),
            ProjectileType = (ProjectileType)reader.ReadInt32(),
            ItemId = reader.ReadUInt32(),
            VisualItemId = reader.ReadUInt32(),
            VisualTint = reader.ReadString()
        });

        // Id 0 is rejected, and the bridge decides whether this machine keeps state for that
        // player.
        if (playerId == 0 || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(playerId, isHost))
        {
            return false;
        }

        GetOrCreateState(playerId).Configure(playerId, config);
        RogueLogger.Info($"[FireCoverage] Network config applied for player {playerId}. Host={isHost}.");
        return true;
    }

    /// <summary>
    /// Host side of a remote trigger. The packet holds two ulongs, the sender's time and the
    /// pattern seed. The sender's time is discarded and the host uses its own Time.time. The seed
    /// is reused unchanged, so the host computes the same landing grid as the triggering client.
    /// </summary>
    public static bool ReceiveNetworkTrigger(BinaryReader reader, bool isHost)
    {
        var playerId = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        _ = reader.ReadSingle();
        var patternSeed = reader.ReadInt32();

        // Only the host executes remote triggers; a client returns false after reading the packet.
        if (!isHost || playerId == 0)
        {
            return false;
        }

        if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out var player) || player == null)
        {
            RogueLogger.InfoRateLimited($"FireCoverageNetworkNoPlayer:{playerId}", $"[FireCoverage] Host could not resolve network trigger owner {playerId}.", 2f);
            return false;
        }

        // Requires that this player's config arrived earlier, which is why the local trigger sends
        // its config just before the trigger.
        if (!TryGetStateForPlayer(playerId, out var state) || state is null || !state.HasSkill)
        {
            RogueLogger.InfoRateLimited($"FireCoverageNetworkNoConfig:{playerId}", $"[FireCoverage] Host received trigger without config for player {playerId}.", 2f);
            return false;
        }

        // CanTrigger is not called on this path; the cooldown is set and the barrage starts
        // directly.
        return ExecuteFireCoverage(player, playerId, state, Time.time, patternSeed, fromNetwork: true, activeKey: null);
    }

    /// <summary>
    /// Returns a clamped copy and leaves the input unchanged. Counts are bounded to 1–60 volleys
    /// and 1–4 projectiles per volley, and the interval to 0.02–0.5 s. Each min/max pair is put in
    /// order, so CoverageForwardMin 20 and Max 8 become 8 and 20. VerticalArc, ProjectileType and
    /// the item ids pass through as given, and a null tint becomes empty.
    /// </summary>
    private static RogueFireCoverageConfig NormalizeConfig(RogueFireCoverageConfig config)
    {
        return new RogueFireCoverageConfig
        {
            Cooldown = Mathf.Max(0.1f, config.Cooldown),
            ProjectileCount = Mathf.Clamp(config.ProjectileCount, 1, 60),
            ProjectilesPerShot = Mathf.Clamp(config.ProjectilesPerShot, 1, 4),
            Damage = Mathf.Max(0.1f, config.Damage),
            Radius = Mathf.Max(0.1f, config.Radius),
            StaggerDamage = Mathf.Max(0f, config.StaggerDamage),
            ShotInterval = Mathf.Clamp(config.ShotInterval, 0.02f, 0.5f),
            ForwardSpacing = Mathf.Max(0f, config.ForwardSpacing),
            HorizontalSpread = Mathf.Max(0f, config.HorizontalSpread),
            CoverageForwardMin = Mathf.Max(0f, Mathf.Min(config.CoverageForwardMin, config.CoverageForwardMax)),
            CoverageForwardMax = Mathf.Max(config.CoverageForwardMin, config.CoverageForwardMax),
            CoverageWidth = Mathf.Max(0.1f, config.CoverageWidth),
            CoverageFlightTimeMin = Mathf.Max(0.2f, Mathf.Min(config.CoverageFlightTimeMin, config.CoverageFlightTimeMax)),
            CoverageFlightTimeMax = Mathf.Max(config.CoverageFlightTimeMin, config.CoverageFlightTimeMax),
            VerticalArc = config.VerticalArc,
            BurstShotDelay = Mathf.Max(0f, config.BurstShotDelay),
            ThrowForwardForceMin = Mathf.Max(0.1f, config.ThrowForwardForceMin),
            ThrowForwardForceMax = Mathf.Max(config.ThrowForwardForceMin, config.ThrowForwardForceMax),
            ThrowUpwardForceMin = Mathf.Max(0f, config.ThrowUpwardForceMin),
            ThrowUpwardForceMax = Mathf.Max(config.ThrowUpwardForceMin, config.ThrowUpwardForceMax),
            ThrowSideForce = Mathf.Max(0f, config.ThrowSideForce),
            ProjectileType = config.ProjectileType,
            ItemId = config.ItemId,
            VisualItemId = config.VisualItemId,
            VisualTint = config.VisualTint ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the state for the id, creating an empty one under that key on first use.
    /// </summary>
    private static RogueFireCoverageState GetOrCreateState(ulong playerId)
    {
        if (!StatesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new RogueFireCoverageState { PlayerId = playerId };
            StatesByPlayer[playerId] = state;
        }

        return state;
    }

    /// <summary>
    /// Prefers the entry for the local player id. Otherwise it returns the first armed state in
    /// dictionary enumeration order, or null.
    /// </summary>
    private static RogueFireCoverageState? ResolveLocalState()
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out var playerId) && StatesByPlayer.TryGetValue(playerId, out var exactState))
        {
            return exactState;
        }

        foreach (var state in StatesByPlayer.Values)
        {
            if (state.HasSkill)
            {
                return state;
            }
        }

        return null;
    }

    /// <summary>
    /// Local activation path. It needs a resolved local player, an armed state (possibly moved from
    /// id 1) and a passing CanTrigger. Each failure goes through the rate-limited LogBlocked. A
    /// fresh seed is drawn only when the trigger goes ahead.
    /// </summary>
    private static void TryTriggerLocalFireCoverage(float now, KeyCode activeKey)
    {
        if (!TryResolveLocalPlayer(out var player, out var playerId) || player == null)
        {
            LogBlocked("Fire coverage key ignored: no local player.");
            return;
        }

        if (!TryGetStateForPlayer(playerId, out var state) || state is null || !state.HasSkill)
        {
            LogBlocked("Fire coverage key ignored: no FireCoverage card active.");
            return;
        }

        if (!CanTrigger(player, state, now, out var reason))
        {
            LogBlocked(reason);
            return;
        }

        ExecuteFireCoverage(player, playerId, state, now, NextPatternSeed(), fromNetwork: false, activeKey);
    }

    /// <summary>
    /// Starts a barrage for any owner, local or remote. The cooldown starts at trigger time, not
    /// when the last volley lands. On the local key path, the key is marked consumed and the config
    /// is sent before the trigger, so the host already has it when the trigger arrives. The
    /// immediate tick fires any volley already due this frame. The method returns true even if that
    /// first volley fails.
    /// </summary>
    private static bool ExecuteFireCoverage(PlayerAgent player, ulong playerId, RogueFireCoverageState state, float now, int patternSeed, bool fromNetwork, KeyCode? activeKey)
    {
        state.ReadyAt = now + state.Config.Cooldown;

        state.BeginFiring(now, patternSeed);

        if (!fromNetwork && activeKey.HasValue)
        {
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey.Value);
            SendNetworkConfig(playerId, state.Config);
            SendNetworkTrigger(player, patternSeed);
        }

        TickFireCoverageState(now, player, state);
        RogueLogger.Info($"[FireCoverage] {(fromNetwork ? "Host executed network" : "Local")} barrage for player {playerId}. Volleys={state.Config.ProjectileCount}, perVolley={state.Config.ProjectilesPerShot}, interval={state.Config.ShotInterval:0.##}s, seed={patternSeed}, cooldown={state.Config.Cooldown:0.#}s.");
        return true;
    }

    /// <summary>
    /// Ticks the local player's barrage on every machine. Remote owners' barrages are ticked only
    /// where the bridge reports host authority, so within this class remote barrages advance only
    /// on the host. If the local player cannot be resolved, id 0 is used, no local state matches,
    /// and every firing state is a candidate in the host loop.
    /// </summary>
    private static void TickActiveBarrage(float now)
    {
        if (!TryResolveLocalPlayer(out var localPlayer, out var localPlayerId) || localPlayer == null)
        {
            localPlayerId = 0;
        }

        if (localPlayerId != 0
            && StatesByPlayer.TryGetValue(localPlayerId, out var localState)
            && localState.IsFiring)
        {
            TickFireCoverageState(now, localPlayer, localState);
        }

        if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
        {
            return;
        }

        foreach (var entry in StatesByPlayer)
        {
            if (entry.Key == localPlayerId || !entry.Value.IsFiring)
            {
                continue;
            }

            if (RogueActiveSkillNetworkBridge.TryResolvePlayer(entry.Key, out var remotePlayer) && remotePlayer != null)
            {
                TickFireCoverageState(now, remotePlayer, entry.Value);
            }
        }
    }

    /// <summary>
    /// Fires every volley that is due, at most four per call, so a long frame catches up over
    /// several ticks. The next time is advanced from the scheduled NextShotAt rather than from now,
    /// which keeps the cadence steady. For example, with interval 0.05 s and NextShotAt 0.12 s
    /// behind now, volleys at offsets 0, 0.05 and 0.10 s fire in this call. The 0.001 s tolerance
    /// keeps float error from holding a volley back a frame. A failed volley stops the barrage.
    /// </summary>
    private static void TickFireCoverageState(float now, PlayerAgent? player, RogueFireCoverageState state)
    {
        var processed = 0;
        while (state.IsFiring && now + 0.001f >= state.NextShotAt && processed++ < 4)
        {
            if (!FireCoverageVolley(player, state.Config, state.ShotsFired, state.PatternSeed))
            {
                state.StopFiring();
                return;
            }

            state.MarkShotFired(state.NextShotAt + state.Config.ShotInterval);
        }
    }

    private static bool HasActiveBarrage()
    {
        foreach (var state in StatesByPlayer.Values)
        {
            if (state.IsFiring)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Throws each projectile of one volley and stops at the first failure so the caller can end
    /// the barrage.
    /// </summary>
    private static bool FireCoverageVolley(PlayerAgent? player, RogueFireCoverageConfig config, int volleyIndex, int patternSeed)
    {
        for (var subIndex = 0; subIndex < config.ProjectilesPerShot; subIndex++)
        {
            if (!FireCoverageShot(player, config, volleyIndex, subIndex, patternSeed))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Maps a shot index to a cell of a roughly square grid. With 10 shots, columns = max(2,
    /// ceil(√10)) = 4 and rows = max(2, ceil(10/4)) = 3, so rowStep is 0.5 and columnStep is 1/3.
    /// Shuffled index 7 then sits in row 1, column 3, giving normalized forward 0.5 and side 1.0
    /// before noise. Each axis gets seeded noise of up to ±36% of a step and is clamped to 0..1.
    /// The result is then mapped onto the forward range and the centred width.
    /// </summary>
    private static FireCoverageLanding CalculateCoverageLanding(RogueFireCoverageConfig config, int totalProjectiles, int shotIndex, int patternSeed)
    {
        var columns = Mathf.Max(2, Mathf.CeilToInt(Mathf.Sqrt(totalProjectiles)));
        // The grid is at least 2×2, so a single shot maps to index 0, which is the nearest,
        // leftmost corner before noise.
        var rows = Mathf.Max(2, Mathf.CeilToInt((float)totalProjectiles / columns));
        var shuffled = ShuffleCoverageIndex(shotIndex, totalProjectiles, patternSeed);
        var row = shuffled / columns;
        var column = shuffled % columns;
        var rowStep = rows <= 1 ? 0f : 1f / (rows - 1f);
        var columnStep = columns <= 1 ? 0f : 1f / (columns - 1f);
        var rowNoise = (Hash01(patternSeed, shotIndex, 31) - 0.5f) * rowStep * 0.72f;
        var columnNoise = (Hash01(patternSeed, shotIndex, 37) - 0.5f) * columnStep * 0.72f;
        var normalizedForward = Mathf.Clamp01(row * rowStep + rowNoise);
        var normalizedSide = Mathf.Clamp01(column * columnStep + columnNoise);
        var forward = Mathf.Lerp(config.CoverageForwardMin, config.CoverageForwardMax, normalizedForward);
        var side = Mathf.Lerp(-config.CoverageWidth * 0.5f, config.CoverageWidth * 0.5f, normalizedSide);
        // Flight time follows forward position at 75% and a seeded value at 25%. When
        // CoverageFlightTimeMax exceeds Min, farther landings tend to fly longer.
        var flightTime = Mathf.Lerp(config.CoverageFlightTimeMin, config.CoverageFlightTimeMax, Mathf.Lerp(normalizedForward, Hash01(patternSeed, shotIndex, 41), 0.25f));
        var spawnSideOffset = Mathf.Lerp(-0.5f, 0.5f, Hash01(patternSeed, shotIndex, 43));
        return new FireCoverageLanding(forward, side, flightTime, spawnSideOffset);
    }

    /// <summary>
    /// Spreads consecutive shots across the grid with the map (index × multiplier + offset) mod n.
    /// The multiplier starts at 37 and steps by 2 until it shares no factor with n, which makes the
    /// map one-to-one, so each index 0..n−1 is used once. With n = 10 and seed 23, the multiplier
    /// is 37 and the offset 3, so shots 0, 1 and 2 map to 3, 0 and 7. For n = 74, 37 divides n, so
    /// 39 is used.
    /// </summary>
    private static int ShuffleCoverageIndex(int shotIndex, int totalProjectiles, int patternSeed)
    {
        if (totalProjectiles <= 1)
        {
            return 0;
        }

        var multiplier = 37;
        while (GreatestCommonDivisor(multiplier, totalProjectiles) != 1)
        {
            multiplier += 2;
        }

        var offset = Math.Abs(patternSeed) % totalProjectiles;
        return ((shotIndex * multiplier) + offset) % totalProjectiles;
    }

    /// <summary>
    /// Euclid's algorithm on absolute values. The result is at least 1, so gcd(0, 0) yields 1.
    /// </summary>
    private static int GreatestCommonDivisor(int a, int b)
    {
        a = Math.Abs(a);
        b = Math.Abs(b);
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return Math.Max(1, a);
    }

    /// <summary>
    /// Solves for the launch velocity that reaches the target in the given time under
    /// Physics.gravity. The horizontal part is distance over time, and the vertical part cancels
    /// the gravity drop. The time is first lengthened by 0.08 s per unit of positive VerticalArc,
    /// which raises the arc. For a target 10 m along x at spawn height, with time 1 s, arc 0 and
    /// gravity −9.81, the result is (10, 4.905, 0).
    /// </summary>
    private static Vector3 CalculateBallisticForce(Vector3 spawnPos, Vector3 targetPos, float flightTime, float verticalArc)
    {
        flightTime = Mathf.Max(0.2f, flightTime + Mathf.Max(0f, verticalArc) * 0.08f);
        var gravity = Physics.gravity.y;
        var delta = targetPos - spawnPos;
        var horizontalVelocity = new Vector3(delta.x, 0f, delta.z) / flightTime;
        var verticalVelocity = (delta.y - 0.5f * gravity * flightTime * flightTime) / flightTime;
        return horizontalVelocity + Vector3.up * verticalVelocity;
    }

    /// <summary>
    /// Linear congruential step; unchecked lets the multiplication wrap around instead of throwing.
    /// Each call advances the shared state, so consecutive local triggers draw successive seeds.
    /// </summary>
    private static int NextPatternSeed()
    {
        _nextPatternSeed = unchecked((_nextPatternSeed * 1103515245) + 12345);
        return _nextPatternSeed;
    }

    /// <summary>
    /// Deterministic hash of seed, index and salt into [0, 1]. The inputs are combined, mixed with
    /// xor-shifts and a multiply, and the low 24 bits are divided by 2^24 − 1. The salts 31, 37, 41
    /// and 43 give separate values for the same shot, and equal inputs give equal results on host
    /// and client.
    /// </summary>
    private static float Hash01(int seed, int index, int salt)
    {
        unchecked
        {
            var value = seed + (index * 374761393) + (salt * 668265263);
            value = (value ^ (int)((uint)value >> 13)) * 1274126177;
            value = (value ^ (int)((uint)value >> 16)) & 0x00ffffff;
            return value / 16777215f;
        }
    }

    /// <summary>
    /// Throws one projectile. Landing cells are computed over all ProjectileCount ×
    /// ProjectilesPerShot shots, so each projectile of the barrage gets its own cell: with 4 per
    /// volley, volley 2, projectile 1 is shot index 9. The spawn point is 1.45 m up and 0.85 m
    /// ahead of player.Position. The impulse point sits 0.25 m behind it along the throw direction.
    /// Any exception returns false, which ends the barrage.
    /// </summary>
    private static bool FireCoverageShot(PlayerAgent? player, RogueFireCoverageConfig config, int volleyIndex, int projectileIndex, int patternSeed)
    {
        var forward = GetPlayerForward(player);
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        if (right.sqrMagnitude < 0.001f)
        {
            right = player.transform.right;
        }

        var spawnPos = player.Position + Vector3.up * 1.45f + forward * 0.85f;
        var totalProjectiles = Mathf.Max(1, config.ProjectileCount);
        var totalShots = Mathf.Max(1, totalProjectiles * config.ProjectilesPerShot);
        var shotIndex = volleyIndex * config.ProjectilesPerShot + projectileIndex;
        var landing = CalculateCoverageLanding(config, totalShots, shotIndex, patternSeed);
        var forwardOffset = landing.Forward;
        var sideOffset = landing.Side;
        var spawnSide = spawnPos + right * (landing.SpawnSideOffset * 0.12f);
        var flightTime = landing.FlightTime;
        var targetPos = player.Position + forward * forwardOffset + right * sideOffset;
        var throwForce = CalculateBallisticForce(spawnSide, targetPos, flightTime, config.VerticalArc);
        // The rotation faces along the launch velocity, or along forward when that velocity is
        // near zero.
        var rotation = Quaternion.LookRotation((throwForce.sqrMagnitude > 0.001f ? throwForce.normalized : forward), Vector3.up);
        var impulsePos = spawnSide - throwForce.normalized * 0.25f;

        try
        {
            ThrowItem(player, config.ItemId, config.VisualItemId, config.VisualTint, spawnSide, rotation, throwForce, impulsePos, flightTime);
            // The impact is queued right after the throw, so damage is applied at the computed
            // landing time rather than on contact of the thrown item.
            QueueImpact(player, config, targetPos, flightTime);
            RogueActiveSkillSfx.PlayFireCoverageShot(player);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[FireCoverage] Failed to throw coverage projectile.", ex);
            return false;
        }
    }

    /// <summary>
    /// Schedules detonation at Time.time plus the flight time clamped to 0.05–3 s. The coverage
    /// marker receives the unclamped value.
    /// </summary>
    private static void QueueImpact(PlayerAgent player, RogueFireCoverageConfig config, Vector3 targetPos, float flightTime)
    {
        var applyAt = Time.time + Mathf.Clamp(flightTime, 0.05f, 3f);
        PendingImpacts.Add(new FireCoverageImpact(player, targetPos, applyAt, config.Radius, config.Damage, config.StaggerDamage));
        KrpTechVfxRuntime.CoverageMarker(targetPos, flightTime);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift entries not yet visited. A due impact is
    /// removed before ApplyImpact runs.
    /// </summary>
    private static void TickPendingImpacts(float now)
    {
        for (var i = PendingImpacts.Count - 1; i >= 0; i--)
        {
            var impact = PendingImpacts[i];
            if (now < impact.ApplyAt)
            {
                continue;
            }

            PendingImpacts.RemoveAt(i);
            ApplyImpact(impact);
        }
    }

    /// <summary>
    /// The impact effect plays even when the owner is gone, but damage is skipped because
    /// ApplyToolExplosionDamage takes the owner as its first argument. The log is limited per owner
    /// to once every 0.5 s.
    /// </summary>
    private static void ApplyImpact(FireCoverageImpact impact)
    {
        KrpTechVfxRuntime.CoverageImpact(impact.Position, impact.Radius);
        var player = impact.Owner;
        if (player == null)
        {
            return;
        }

        var affected = RogueGameplayRuntime.ApplyToolExplosionDamage(player, impact.Position, impact.Radius, impact.Damage, impact.StaggerDamage, 0u, "FireCoverage");
        RogueLogger.InfoRateLimited($"FireCoverageImpact:{RogueGameplayRuntime.GetPlayerId(player)}", $"[FireCoverage] Coverage impact detonated. Affected={affected}, damage={impact.Damage:0.#}, radius={impact.Radius:0.#}m.", 0.5f);
    }

    /// <summary>
    /// Sends the throw through ItemReplicationManager in Fire mode on the player's course node,
    /// with only the gear id set in pItemData. The callback passed along with it configures the
    /// spawned item's look using the captured visual id, tint and flight time.
    /// </summary>
    private static void ThrowItem(PlayerAgent player, uint itemId, uint visualItemId, string visualTint, Vector3 spawnPos, Quaternion rotation, Vector3 force, Vector3 impulsePos, float flightTime)
    {
        var itemData = new pItemData
        {
            itemID_gearCRC = itemId
        };
        ItemReplicationManager.delItemCallback callback = (ItemReplicationManager.delItemCallback)new Action<ISyncedItem, PlayerAgent>((item, agent) =>
        {
            ConfigureThrownItem(item, visualItemId, visualTint, flightTime);
        });

        ItemReplicationManager.ThrowItem(
            itemData,
            callback,
            ItemMode.Fire,
            spawnPos,
            rotation,
            force,
            impulsePos,
            player.CourseNode,
            player);
    }

    /// <summary>
    /// Picks the projectile's look. A coverage effect from KrpTechVfxRuntime takes priority: it
    /// hides the item's renderers and is parented at the model holder's origin. Otherwise a
    /// borrowed prefab is used when visualItemId is non-zero and differs from the thrown item's own
    /// id. Errors are logged.
    /// </summary>
    private static void ConfigureThrownItem(ISyncedItem? syncedItem, uint visualItemId, string visualTint, float flightTime)
    {
        try
        {
            var item = syncedItem?.GetItem();
            if (item == null)
            {
                return;
            }

            if (KrpTechVfxRuntime.TrySpawnCoverageProjectile(item, flightTime, out var effectInstance) && effectInstance != null)
            {
                HideOriginalRenderers(item);
                var parent = item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform;
                effectInstance.transform.SetParent(parent, false);
                effectInstance.transform.localPosition = Vector3.zero;
                effectInstance.transform.localRotation = Quaternion.identity;
                effectInstance.transform.localScale = Vector3.one;
                return;
            }

            if (visualItemId != 0 && visualItemId != item.pItemData.itemID_gearCRC)
            {
                ApplyVisualOverride(item, visualItemId, visualTint);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[FireCoverage] Failed to configure thrown projectile.", ex);
        }
    }

    /// <summary>
    /// Overload for a synced item: it unwraps the item and delegates to the Item overload, sending
    /// any error to the one-time warning.
    /// </summary>
    private static void ApplyVisualOverride(ISyncedItem? syncedItem, uint visualItemId, string visualTint)
    {
        try
        {
            var item = syncedItem?.GetItem();
            if (item == null)
            {
                return;
            }

            ApplyVisualOverride(item, visualItemId, visualTint);
        }
        catch (Exception ex)
        {
            LogVisualOverrideWarning($"Failed to apply flare visual override: {ex.Message}");
        }
    }

    /// <summary>
    /// The visual budget is checked before the original renderers are hidden, so a refused spawn
    /// leaves the item's own model visible. The instance is reset to the holder's origin, tinted,
    /// and then registered with the visual budget.
    /// </summary>
    private static void ApplyVisualOverride(Item item, uint visualItemId, string visualTint)
    {
        try
        {
            var visualPrefab = GetVisualPrefab(visualItemId);
            if (visualPrefab == null)
            {
                return;
            }

            if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1))
            {
                return;
            }

            HideOriginalRenderers(item);
            var parent = item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform;
            var instance = Object.Instantiate(visualPrefab, parent, false);
            instance.name = "KRP_FireCoverage_FlareVisual";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            ApplyVisualTint(instance, visualTint);
            KrpVisualBudgetRuntime.RegisterVisualRoot(instance);
        }
        catch (Exception ex)
        {
            LogVisualOverrideWarning($"Failed to apply flare visual override: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the first InstancePrefabs path whose asset is already loaded. The result is cached
    /// even when null, so each visual id is resolved at most once; Reset does not clear this cache.
    /// </summary>
    private static GameObject? GetVisualPrefab(uint visualItemId)
    {
        if (VisualPrefabCache.TryGetValue(visualItemId, out var cached))
        {
            return cached;
        }

        GameObject? prefab = null;
        try
        {
            var block = ItemDataBlock.GetBlock(visualItemId);
            if (block?.InstancePrefabs is not null)
            {
                foreach (var path in block.InstancePrefabs)
                {
                    prefab = TryLoadVisualPrefab(path);
                    if (prefab != null)
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogVisualOverrideWarning($"Failed to resolve visual item {visualItemId}: {ex.Message}");
        }

        VisualPrefabCache[visualItemId] = prefab;
        if (prefab == null)
        {
            LogVisualOverrideWarning($"No loaded instance prefab found for visual item {visualItemId}.");
        }

        return prefab;
    }

    /// <summary>
    /// Returns only assets that are already loaded. Blank paths and lookup errors give null so the
    /// caller can try the next path.
    /// </summary>
    private static GameObject? TryLoadVisualPrefab(string? assetPath)
    {
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return null;
        }

        try
        {
            return AssetShardManager.GetLoadedAsset<GameObject>(assetPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Disables every renderer under the model holder, including inactive children, without
    /// destroying them.
    /// </summary>
    private static void HideOriginalRenderers(Item item)
    {
        var holder = item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform;
        foreach (var renderer in holder.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// The tint is optional: an empty or unparsable string leaves the prefab's colours unchanged.
    /// </summary>
    private static void ApplyVisualTint(GameObject visual, string visualTint)
    {
        if (!TryParseColor(visualTint, out var color))
        {
            return;
        }

        TintRenderers(visual, color);
        TintParticles(visual, color);
        TintTrails(visual, color);
        TintLights(visual, color);
    }

    /// <summary>
    /// Trims whitespace and accepts hex with or without the leading '#', so "ff8000" is parsed as
    /// "#ff8000".
    /// </summary>
    private static bool TryParseColor(string? visualTint, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(visualTint))
        {
            return false;
        }

        var value = visualTint.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
        {
            value = "#" + value;
        }

        return ColorUtility.TryParseHtmlString(value, out color);
    }

    /// <summary>
    /// Writes through a property block so the shared materials are not modified. The renderer's
    /// current block is read back first so its other per-renderer overrides survive. Emission is
    /// set to twice the tint.
    /// </summary>
    private static void TintRenderers(GameObject visual, Color color)
    {
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }

            VisualTintProperties.Clear();
            renderer.GetPropertyBlock(VisualTintProperties);
            VisualTintProperties.SetColor(ColorProperty, color);
            VisualTintProperties.SetColor(TintColorProperty, color);
            VisualTintProperties.SetColor(EmissionColorProperty, color * 2f);
            renderer.SetPropertyBlock(VisualTintProperties);
        }
    }

    /// <summary>
    /// Sets each system's start colour; the main module is a struct that writes through to its
    /// particle system, so no reassignment is needed.
    /// </summary>
    private static void TintParticles(GameObject visual, Color color)
    {
        foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particle == null)
            {
                continue;
            }

            var main = particle.main;
            main.startColor = color;
        }
    }

    /// <summary>
    /// Trails fade from the tint to a fully transparent copy of it, while line renderers use the
    /// tint at both ends.
    /// </summary>
    private static void TintTrails(GameObject visual, Color color)
    {
        foreach (var trail in visual.GetComponentsInChildren<TrailRenderer>(true))
        {
            if (trail == null)
            {
                continue;
            }

            trail.startColor = color;
            var transparentEnd = color;
            transparentEnd.a = 0f;
            trail.endColor = transparentEnd;
        }

        foreach (var line in visual.GetComponentsInChildren<LineRenderer>(true))
        {
            if (line == null)
            {
                continue;
            }

            line.startColor = color;
            line.endColor = color;
        }
    }

    /// <summary>
    /// Lights take the tint, and each one is registered with KrpVisualBudgetRuntime.
    /// </summary>
    private static void TintLights(GameObject visual, Color color)
    {
        foreach (var light in visual.GetComponentsInChildren<Light>(true))
        {
            if (light != null)
            {
                light.color = color;
                KrpVisualBudgetRuntime.RegisterLight(light);
            }
        }
    }

    /// <summary>
    /// Logs only the first warning for the life of the static class; Reset does not clear the flag.
    /// </summary>
    private static void LogVisualOverrideWarning(string message)
    {
        if (_visualOverrideWarningLogged)
        {
            return;
        }

        _visualOverrideWarningLogged = true;
        RogueLogger.Warning("[FireCoverage] " + message);
    }

    /// <summary>
    /// Aim direction on the horizontal plane. For the local player it follows the main camera. For
    /// other players, or when the camera lookup fails or points straight up or down, the
    /// transform's forward is used, with world forward as the last fallback. On the host, remote
    /// owners therefore fire along their body facing.
    /// </summary>
    private static Vector3 GetPlayerForward(PlayerAgent player)
    {
        try
        {
            var cam = Camera.main;
            if (cam != null && PlayerManager.TryGetLocalPlayerAgent(out var localAgent) && localAgent != null && localAgent.Pointer == player.Pointer)
            {
                var forward = cam.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.001f)
                {
                    return forward.normalized;
                }
            }
        }
        catch
        {
            // Fall back to the player transform.
        }

        var playerForward = player.transform.forward;
        playerForward.y = 0f;
        return playerForward.sqrMagnitude > 0.001f ? playerForward.normalized : Vector3.forward;
    }

    /// <summary>
    /// Finds an armed state for the id. If there is none, a state armed under id 1, the id
    /// ArmForLocalPlayer uses when the local id is unknown, is moved to the requested id. This
    /// happens only when the local id is unknown or equals the requested one. The dictionary is
    /// changed only after the loop has exited, so enumeration is not disturbed.
    /// </summary>
    private static bool TryGetStateForPlayer(ulong playerId, out RogueFireCoverageState? state)
    {
        if (StatesByPlayer.TryGetValue(playerId, out state) && state.HasSkill)
        {
            return true;
        }

        ulong previousPlayerId = 0;
        RogueFireCoverageState? previousState = null;
        foreach (var entry in StatesByPlayer)
        {
            if (entry.Key != 1UL || !entry.Value.HasSkill)
            {
                continue;
            }

            previousPlayerId = entry.Key;
            previousState = entry.Value;
            break;
        }

        if (previousState is not null && (!RogueGameplayRuntime.TryGetLocalPlayerId(out var localPlayerId) || localPlayerId == playerId))
        {
            StatesByPlayer.Remove(previousPlayerId);
            previousState.PlayerId = playerId;
            StatesByPlayer[playerId] = previousState;
            state = previousState;
            return true;
        }

        state = null;
        return false;
    }

    /// <summary>
    /// Prefers the live local PlayerAgent and registers it with RogueGameplayRuntime so its id
    /// resolves. If that agent's id is 0, the method returns false without trying the fallback.
    /// When no agent is found or the lookup throws, the known local id is matched against the
    /// registered players.
    /// </summary>
    private static bool TryResolveLocalPlayer(out PlayerAgent? player, out ulong playerId)
    {
        player = null;
        playerId = 0;

        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out var localAgent) && localAgent != null)
            {
                RogueGameplayRuntime.RegisterPlayer(localAgent);
                player = localAgent;
                playerId = RogueGameplayRuntime.GetPlayerId(localAgent);
                return playerId != 0;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[FireCoverage] Failed to resolve local player.", ex);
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
    /// Checks run in a fixed order and the first failure is reported: level state, input guard,
    /// liveness, then cooldown. The reason text is passed to LogBlocked.
    /// </summary>
    private static bool CanTrigger(PlayerAgent? player, RogueFireCoverageState state, float now, out string reason)
    {
        if (!IsInPlayableExpedition())
        {
            reason = "Fire coverage blocked: not in a playable expedition state.";
            return false;
        }

        if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out var activationReason))
        {
            reason = "Fire coverage blocked: " + activationReason;
            return false;
        }

        if (player == null || !player.Alive || player.Damage == null)
        {
            reason = "Fire coverage blocked: player is dead or unavailable.";
            return false;
        }

        if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
        {
            reason = $"Fire coverage blocked: cooldown {state.ReadyAt - now:0.0}s.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// If the game state cannot be read, activation is allowed rather than blocked.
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
    /// Rate-limits on unscaled time so the limit still advances while the time scale is zero.
    /// Messages within one second of the last logged one are dropped.
    /// </summary>
    private static void LogBlocked(string message)
    {
        if (Time.unscaledTime < _lastBlockedLogAt + 1f)
        {
            return;
        }

        _lastBlockedLogAt = Time.unscaledTime;
        RogueLogger.Info("[FireCoverage] " + message);
    }

    /// <summary>
    /// Field order must match ReceiveNetworkConfig exactly. The second value is a zero ulong that
    /// the receiver discards.
    /// </summary>
    private static void SendNetworkConfig(ulong playerId, RogueFireCoverageConfig config)
    {
        RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.FireCoverageConfig, writer =>
        {
            writer.Write(playerId);
            writer.Write(0UL);
            writer.Write(config.Cooldown);
            writer.Write(config.ProjectileCount);
            writer.Write(config.ProjectilesPerShot);
            writer.Write(config.Damage);
            writer.Write(config.Radius);
            writer.Write(config.StaggerDamage);
            writer.Write(config.ShotInterval);
            writer.Write(config.ForwardSpacing);
            writer.Write(config.HorizontalSpread);
            writer.Write(config.CoverageForwardMin);
            writer.Write(config.CoverageForwardMax);
            writer.Write(config.CoverageWidth);
            writer.Write(config.CoverageFlightTimeMin);
            writer.Write(config.CoverageFlightTimeMax);
            writer.Write(config.VerticalArc);
            writer.Write(config.BurstShotDelay);
            writer.Write(config.ThrowForwardForceMin);
            writer.Write(config.ThrowForwardForceMax);
            writer.Write(config.ThrowUpwardForceMin);
            writer.Write(config.ThrowUpwardForceMax);
            writer.Write(config.ThrowSideForce);
            writer.Write((int)config.ProjectileType);
            writer.Write(config.ItemId);
            writer.Write(config.VisualItemId);
            writer.Write(config.VisualTint ?? string.Empty);
        });
    }

    /// <summary>
    /// ReceiveNetworkTrigger reads the owner written here as two ulongs, followed by the time and
    /// the seed.
    /// </summary>
    private static void SendNetworkTrigger(PlayerAgent? player, int patternSeed)
    {
        RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.FireCoverageTrigger, writer =>
        {
            RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
            writer.Write(Time.time);
            writer.Write(patternSeed);
        });
    }

    /// <summary>
    /// One scheduled detonation. When Owner is null, ApplyImpact plays only the effect. The values
    /// are copied from the config at queue time, so a later config change does not alter impacts
    /// already pending.
    /// </summary>
    private sealed class FireCoverageImpact
    {
        public FireCoverageImpact(PlayerAgent? owner, Vector3 position, float applyAt, float radius, float damage, float staggerDamage)
        {
            Owner = owner;
            Position = position;
            ApplyAt = applyAt;
            Radius = radius;
            Damage = damage;
            StaggerDamage = staggerDamage;
        }

        public PlayerAgent? Owner { get; }
        public Vector3 Position { get; }
        public float ApplyAt { get; }
        public float Radius { get; }
        public float Damage { get; }
        public float StaggerDamage { get; }
    }
}
