/*
 * Two static, process-wide runtimes share this file. The first keeps a per-player developer switch
 * that removes active-skill cooldowns; the local flag is sent to peers and received flags are
 * stored by owner id. The second runs the dimensional anchor skill. Tick expires anchors, then
 * reads the activation key: one press places an anchor at the player's spot and a later press, or
 * expiry, returns the player there. On the host the return is a real warp, and clients only update
 * their timers and send messages. Anchor state is keyed by player id, and a config message must
 * reach a peer before its place message is accepted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.UI;
using QualeTra.Networking;
using QualeTra.Localization;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    /// <summary>
    /// Developer-only cooldown toggle for active skills.
    /// </summary>
    public static class RogueDeveloperActiveSkillCooldown
    {
        /// <summary>
        /// Ids whose cooldown bypass is on. For the id stored as the local owner, IsEnabledForOwner
        /// reads LocalEnabled instead of this set.
        /// </summary>
        private static readonly HashSet<ulong> EnabledOwners = new HashSet<ulong>();
        /// <summary>
        /// Id last applied by SynchronizeLocal. It stays zero until a sync succeeds with a player
        /// whose id is nonzero.
        /// </summary>
        private static ulong _localOwnerId;
        /// <summary>
        /// Set only when SetLocalEnabled changes the value. Until then SynchronizeLocal does
        /// nothing, so a player who never toggles sends nothing.
        /// </summary>
        private static bool _hasLocalOverride;
        /// <summary>
        /// Frame of the last sync, used to skip repeated unforced calls in one frame. The start
        /// value of -1 never equals a frame count.
        /// </summary>
        private static int _lastSyncFrame = -1;

        public static bool LocalEnabled { get; private set; }

        public static void SetLocalEnabled(bool enabled)
        {
            // An unchanged value returns here without setting the override flag or sending
            // anything.
            if (LocalEnabled == enabled)
            {
                return;
            }

            LocalEnabled = enabled;
            _hasLocalOverride = true;
            // Forced so the per-frame guard cannot swallow the change. If no player is passed, the
            // new value stays local until a later call with a player.
            SynchronizeLocal(RogueGameplayRuntime.TryGetLocalPlayer(), force: true);
            RogueLogger.Info("[DevActiveSkills] No cooldown " + (enabled ? "enabled" : "disabled") + " for the local player.");
        }

        public static bool IsEnabledForOwner(ulong playerId)
        {
            // Zero means no player. IsCoolingDown passes zero for a null player, so a null player
            // never gets the bypass.
            if (playerId == 0UL)
            {
                return false;
            }

            return playerId == _localOwnerId ? LocalEnabled : EnabledOwners.Contains(playerId);
        }

        public static bool IsCoolingDown(Player.PlayerAgent player, float now, float readyAt)
        {
            // Reports cooldown only when the bypass is off and now is before readyAt. For example,
            // readyAt 70 and now 65 gives true, while now 70 gives false.
            return !IsEnabledForOwner(player != null ? RogueGameplayRuntime.GetPlayerId(player) : 0UL) && now < readyAt;
        }

        public static float LocalRemaining(float readyAt, float now)
        {
            // For example, readyAt 70 and now 65 gives 5. Any time past 70 gives 0 because of the
            // Max.
            return LocalEnabled ? 0.0f : Mathf.Max(0.0f, readyAt - now);
        }

        public static int LocalCharges(int available, int maximum)
        {
            // With the bypass on, a full set of charges is shown, and a negative maximum becomes
            // 0. Otherwise available is clamped into 0..maximum.
            return LocalEnabled ? Mathf.Max(0, maximum) : Mathf.Clamp(available, 0, maximum);
        }

        public static void SynchronizeLocal(Player.PlayerAgent player, bool force = false)
        {
            if (!_hasLocalOverride || player == null || (!force && _lastSyncFrame == Time.frameCount))
            {
                return;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            if (playerId == 0UL)
            {
                return;
            }

            _lastSyncFrame = Time.frameCount;
            // When the local id changes, the old id's entry is dropped so that id keeps no bypass.
            if (_localOwnerId != 0UL && _localOwnerId != playerId)
            {
                EnabledOwners.Remove(_localOwnerId);
            }

            _localOwnerId = playerId;
            ApplyOwner(playerId, LocalEnabled);
            // ReceiveNetworkConfig reads two 64-bit ids and then a bool, so this writer must keep
            // that layout.
            RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.DeveloperActiveSkillCooldown, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(LocalEnabled);
            });
        }

        public static bool ReceiveNetworkConfig(BinaryReader reader, ulong sender, bool isHost)
        {
            // All fields are read before validation, so a rejected message still consumes its full
            // payload.
            ulong ownerId = reader.ReadUInt64();
            ulong claimedSender = reader.ReadUInt64();
            bool enabled = reader.ReadBoolean();
            // Clients accept any nonzero ids. The host also demands that a nonzero transport
            // sender matches the claimed sender, and that the owner resolves to a player whose
            // Owner.Lookup is that sender. A peer can therefore only switch its own player.
            if (ownerId == 0UL || claimedSender == 0UL || (isHost
                && (sender != 0UL && sender != claimedSender
                    || !RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out Player.PlayerAgent player)
                    || player?.Owner == null
                    || player.Owner.Lookup != claimedSender)))
            {
                return false;
            }

            ApplyOwner(ownerId, enabled);
            return true;
        }

        public static void Reset()
        {
            LocalEnabled = false;
            _hasLocalOverride = false;
            _localOwnerId = 0UL;
            _lastSyncFrame = -1;
            EnabledOwners.Clear();
        }

        private static void ApplyOwner(ulong playerId, bool enabled)
        {
            if (enabled)
            {
                EnabledOwners.Add(playerId);
            }
            else
            {
                EnabledOwners.Remove(playerId);
            }
        }
    }

    /// <summary>
    /// Seconds for both values. Normalize clamps them before they are stored or sent.
    /// </summary>
    public sealed class RogueDimensionalAnchorConfig
    {
        public float AnchorDuration { get; set; } = 30.0f;
        public float Cooldown { get; set; } = 60.0f;
    }

    public static class RogueDimensionalAnchorRuntime
    {
        /// <summary>
        /// Entries are made by arming or by an accepted config message and are removed only by
        /// Reset.
        /// </summary>
        private static readonly Dictionary<ulong, AnchorState> StatesByPlayer = new Dictionary<ulong, AnchorState>();
        /// <summary>
        /// Unscaled time of the last blocked-action log, used by LogBlocked to throttle messages.
        /// </summary>
        private static float _lastBlockedLogAt;

        public static bool HasAnySkill => StatesByPlayer.Count > 0;

        public static void ArmForLocalPlayer(RogueDimensionalAnchorConfig config)
        {
            Player.PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
            // With no local player, the state is stored under id 1 and no config is sent.
            ulong playerId = player != null ? RogueGameplayRuntime.GetPlayerId(player) : 1UL;
            RogueDimensionalAnchorConfig normalized = Normalize(config);
            GetOrCreate(playerId).Configure(normalized);
            if (player != null)
            {
                SendConfig(player, normalized);
            }
            RogueLogger.Info("[DimensionalAnchor] Armed for player " + playerId
                + ". Anchor=" + normalized.AnchorDuration.ToString("0.#")
                + "s, cooldown=" + normalized.Cooldown.ToString("0.#") + "s after return.");
        }

        public static void Tick(float now, KeyCode activeKey)
        {
            if (!HasAnySkill)
            {
                return;
            }

            // Expiry runs before input is read. An anchor that expires this frame has already
            // returned and started its cooldown, so the same press will not place a new anchor
            // unless the bypass is on.
            TickExpiredAnchors(now);
            Player.PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
            if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(
                activeKey,
                player,
                "DimensionalAnchor",
                LogBlocked))
            {
                return;
            }

            if (player == null || !player.Alive)
            {
                LogBlocked("Dimensional anchor key ignored: local player is unavailable.");
                return;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            // A player who was never armed is ignored without logging.
            if (!StatesByPlayer.TryGetValue(playerId, out AnchorState state))
            {
                return;
            }

            // The key toggles. With an anchor down it returns the player; otherwise it places one
            // if not cooling down.
            if (state.HasAnchor)
            {
                RequestLocalReturn(player, state, now);
            }
            else if (!RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                PlaceLocalAnchor(player, state, now);
            }
            else
            {
                LogBlocked("Dimensional anchor is still on cooldown.");
                return;
            }

            // Marked consumed only after a place or a return. The cooldown branch returns before
            // this line.
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
        }

        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            if (!TryResolveLocalState(out AnchorState state))
            {
                return false;
            }

            // The cooldown shows as zero while anchored, because ReadyAt is only set when the
            // return completes.
            float activeRemaining = state.HasAnchor ? Mathf.Max(0.0f, state.ExpiresAt - now) : 0.0f;
            float cooldownRemaining = state.HasAnchor
                ? 0.0f
                : RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            // For example, with ExpiresAt 40 and now 32.5 the label reads RETURN 7.5s. The ready
            // flag is true only when there is no anchor and no cooldown left.
            status = new ActiveSkillHudStatus(
                "dimensional_anchor",
                "DIMENSIONAL ANCHOR",
                state.HasAnchor
                    ? RogueLocalization.Format("RETURN {0:0.0}s", "返回 {0:0.0}s", activeRemaining)
                    : (cooldownRemaining > 0.0f
                        ? RogueLocalization.Format("CD {0:0.0}s", "CD {0:0.0}s", cooldownRemaining)
                        : RogueLocalization.Pick("PLACE", "放置")),
                !state.HasAnchor && cooldownRemaining <= 0.0f,
                state.HasAnchor,
                false,
                cooldownRemaining,
                state.Config.Cooldown,
                activeRemaining,
                state.Config.AnchorDuration,
                new Color(0.55f, 0.78f, 1.0f, 1.0f),
                45,
                0,
                0);
            return true;
        }

        public static bool ReceiveNetworkConfig(BinaryReader reader, bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            // The second id is read only to advance the stream.
            reader.ReadUInt64();
            RogueDimensionalAnchorConfig config = Normalize(new RogueDimensionalAnchorConfig
            {
                AnchorDuration = reader.ReadSingle(),
                Cooldown = reader.ReadSingle()
            });
            // Values are clamped before the acceptance check, so stored configs always stay in
            // range.
            if (ownerId == 0UL
                || !RogueActiveSkillNetworkBridge.ShouldApplyStateForPlayer(ownerId, isHost))
            {
                return false;
            }

            GetOrCreate(ownerId).Configure(config);
            return true;
        }

        public static bool ReceiveNetworkPlace(BinaryReader reader, bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            reader.ReadUInt64();
            reader.ReadSingle();
            // The field order matches SendPlace: owner data, a time that is skipped, then
            // dimension, position and forward.
            eDimensionIndex dimension = (eDimensionIndex)reader.ReadInt32();
            Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Vector3 forward = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // A place message needs existing state for the owner. PlaceLocalAnchor sends the
            // config first for this reason.
            if (ownerId == 0UL
                || !StatesByPlayer.TryGetValue(ownerId, out AnchorState state)
                || !IsFinite(position)
                || !IsFinite(forward))
            {
                return false;
            }

            if (isHost)
            {
                if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out Player.PlayerAgent player)
                    || player == null
                    || !player.Alive)
                {
                    return false;
                }

                // The host rejects a spot in another dimension or more than 4 units away, since 16
                // is 4 squared. A 3-unit gap (9) passes and a 5-unit gap (25) fails.
                if (player.DimensionIndex != dimension
                    || (player.Position - position).sqrMagnitude > 16.0f)
                {
                    RogueLogger.InfoRateLimited($"DimensionalAnchorInvalidPlace:{ownerId}", $"[DimensionalAnchor] Rejected invalid anchor placement for {ownerId}.", 2.0f);
                    return false;
                }
            }

            // The receiver's own Time.time is used, so expiry runs on the local clock and the sent
            // time is ignored.
            state.Place(Time.time, dimension, position, forward);
            return true;
        }

        public static bool ReceiveNetworkReturn(BinaryReader reader, bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            reader.ReadUInt64();
            reader.ReadSingle();
            if (ownerId == 0UL || !StatesByPlayer.TryGetValue(ownerId, out AnchorState state) || !state.HasAnchor)
            {
                return false;
            }

            if (isHost)
            {
                // The host performs the warp itself with broadcast off, and returns false if the
                // player cannot be resolved or the warp fails.
                return RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out Player.PlayerAgent player)
                    && player != null
                    && ExecuteHostReturn(player, state, Time.time, broadcast: false);
            }

            // Clients only clear the anchor and start the cooldown; the warp is left to the host.
            state.CompleteReturn(Time.time);
            return true;
        }

        public static void Reset()
        {
            StatesByPlayer.Clear();
        }

        private static void PlaceLocalAnchor(Player.PlayerAgent player, AnchorState state, float now)
        {
            state.Place(now, player.DimensionIndex, player.Position, player.Forward);
            // The config is sent again before the place message so receivers have state to attach
            // the anchor to.
            SendConfig(player, state.Config);
            SendPlace(player, state, now);
            RogueLogger.Info("[DimensionalAnchor] Anchor placed for player "
                + RogueGameplayRuntime.GetPlayerId(player)
                + " at " + state.Position + ".");
        }

        private static void RequestLocalReturn(Player.PlayerAgent player, AnchorState state, float now)
        {
            // The host warps and broadcasts directly. A client ends its anchor at once and sends a
            // return message, which the host turns into a warp.
            if (RogueActiveSkillNetworkBridge.IsHostAuthority())
            {
                ExecuteHostReturn(player, state, now, broadcast: true);
                return;
            }

            state.CompleteReturn(now);
            SendReturn(player, now);
            RogueLogger.Info("[DimensionalAnchor] Return requested for player " + RogueGameplayRuntime.GetPlayerId(player) + ".");
        }

        private static void TickExpiredAnchors(float now)
        {
            // The host checks every tracked player's anchor, while a client checks only its own.
            if (RogueActiveSkillNetworkBridge.IsHostAuthority())
            {
                foreach (KeyValuePair<ulong, AnchorState> pair in StatesByPlayer)
                {
                    AnchorState state = pair.Value;
                    if (state.HasAnchor
                        && now >= state.ExpiresAt
                        && RogueActiveSkillNetworkBridge.TryResolvePlayer(pair.Key, out Player.PlayerAgent player)
                        && player != null)
                    {
                        // If the warp throws, HasAnchor stays true and the next tick tries again.
                        ExecuteHostReturn(player, state, now, broadcast: true);
                    }
                }

                return;
            }

            Player.PlayerAgent localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            if (localPlayer == null
                || !StatesByPlayer.TryGetValue(RogueGameplayRuntime.GetPlayerId(localPlayer), out AnchorState localState)
                || !localState.HasAnchor
                || now < localState.ExpiresAt)
            {
                return;
            }

            // Client expiry mirrors a manual return: the cooldown starts locally and the host is
            // asked to warp.
            localState.CompleteReturn(now);
            SendReturn(localPlayer, now);
        }

        private static bool ExecuteHostReturn(
            Player.PlayerAgent player,
            AnchorState state,
            float now,
            bool broadcast)
        {
            if (!state.HasAnchor)
            {
                return false;
            }

            // State changes only after RequestWarpToSync returns. An exception leaves the anchor
            // in place and nothing is sent.
            try
            {
                player.RequestWarpToSync(
                    state.Dimension,
                    state.Position,
                    state.Forward,
                    Player.PlayerAgent.WarpOptions.ShowScreenEffectForLocal);
                state.CompleteReturn(now);
                if (broadcast)
                {
                    SendReturn(player, now);
                }

                RogueLogger.Info("[DimensionalAnchor] Host returned player "
                    + RogueGameplayRuntime.GetPlayerId(player)
                    + " to the anchor. Cooldown="
                    + state.Config.Cooldown.ToString("0.#") + "s.");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[DimensionalAnchor] Failed to warp player to anchor.", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a new instance rather than changing the argument. For example, a cooldown of 0
        /// becomes 0.1 and a duration of 500 becomes 300.
        /// </summary>
        private static RogueDimensionalAnchorConfig Normalize(RogueDimensionalAnchorConfig config)
        {
            return new RogueDimensionalAnchorConfig
            {
                AnchorDuration = Mathf.Clamp(config.AnchorDuration, 1.0f, 300.0f),
                Cooldown = Mathf.Clamp(config.Cooldown, 0.1f, 900.0f)
            };
        }

        private static AnchorState GetOrCreate(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out AnchorState state))
            {
                state = new AnchorState();
                StatesByPlayer[playerId] = state;
            }
            return state;
        }

        private static bool TryResolveLocalState(out AnchorState state)
        {
            state = null;
            return RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId)
                && StatesByPlayer.TryGetValue(playerId, out state);
        }

        private static void SendConfig(Player.PlayerAgent player, RogueDimensionalAnchorConfig config)
        {
            RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.DimensionalAnchorConfig, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(config.AnchorDuration);
                writer.Write(config.Cooldown);
            });
        }

        private static void SendPlace(Player.PlayerAgent player, AnchorState state, float now)
        {
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.DimensionalAnchorPlace, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(now);
                writer.Write((int)state.Dimension);
                writer.Write(state.Position.x);
                writer.Write(state.Position.y);
                writer.Write(state.Position.z);
                writer.Write(state.Forward.x);
                writer.Write(state.Forward.y);
                writer.Write(state.Forward.z);
            });
        }

        private static void SendReturn(Player.PlayerAgent player, float now)
        {
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.DimensionalAnchorReturn, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(now);
            });
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static void LogBlocked(string message)
        {
            // At most one message per second of unscaled time. Messages inside that window are
            // dropped, not queued.
            if (Time.unscaledTime - _lastBlockedLogAt < 1.0f)
            {
                return;
            }
            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info("[DimensionalAnchor] " + message);
        }

        /// <summary>
        /// State for one player's anchor. Anchored, HasAnchor is true and ExpiresAt is set; after a
        /// return, ReadyAt marks the end of the cooldown.
        /// </summary>
        private sealed class AnchorState
        {
            public RogueDimensionalAnchorConfig Config { get; private set; } = new RogueDimensionalAnchorConfig();
            public bool HasAnchor { get; private set; }
            public eDimensionIndex Dimension { get; private set; }
            public Vector3 Position { get; private set; }
            public Vector3 Forward { get; private set; } = Vector3.forward;
            public float ExpiresAt { get; private set; }
            public float ReadyAt { get; private set; }

            public void Configure(RogueDimensionalAnchorConfig config)
            {
                // Only later Place and CompleteReturn calls use the new values; the current
                // ExpiresAt and ReadyAt are not recomputed.
                Config = config;
            }

            public void Place(float now, eDimensionIndex dimension, Vector3 position, Vector3 forward)
            {
                HasAnchor = true;
                Dimension = dimension;
                Position = position;
                // A near-zero forward falls back to world forward so the warp always has a unit
                // facing.
                Forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
                // For example, placing at 10 with a 30 s duration expires at 40.
                ExpiresAt = now + Config.AnchorDuration;
            }

            public void CompleteReturn(float now)
            {
                HasAnchor = false;
                ExpiresAt = 0.0f;
                // The cooldown counts from the return, not the placement. A return at 25 with a 60
                // s cooldown is ready again at 85.
                ReadyAt = now + Config.Cooldown;
            }
        }
    }
}
