/*
 * Batches active-skill network messages into one free-sized event and routes them through the
 * host. Callers pass a payload writer to TrySendConfig or TrySendTrigger, which store the bytes in
 * PendingMessages. Tick sends them as one batch, or Queue does when the queue fills: the host
 * broadcasts the batch, and a client sends it to the master. OnBytesReceived checks the header and
 * passes each message to Dispatch for its skill runtime. On the host it then re-broadcasts the
 * handled ones flagged as relayed. Config sends with the same kind, owner and content within ten
 * seconds are suppressed, and Tick prunes that cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTFO.API;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Networking;

public static class RogueActiveSkillNetworkBridge
{
    /// <summary>
    /// Both ends must use this name: TryRegister registers the receive handler under it, and every
    /// send invokes it.
    /// </summary>
    private const string EventName = "KRP.ActiveSkill.Sync.V2";
    /// <summary>
    /// Written as a 4-byte int at the start of each batch; a receiver drops any batch whose first
    /// int differs.
    /// </summary>
    private const int ProtocolVersion = 2;
    /// <summary>
    /// Caps both the local pending queue and the message count a receiver will accept from one
    /// batch header.
    /// </summary>
    private const int MaxBatchMessages = 32;
    /// <summary>
    /// Upper bound in bytes for one message payload, enforced when queuing and again for each
    /// message on receipt.
    /// </summary>
    private const int MaxPayloadBytes = 4 * 1024;
    /// <summary>
    /// Seconds during which an identical config payload for the same kind and owner is suppressed.
    /// </summary>
    private const float DuplicateConfigWindow = 10f;
    private const float ConfigCachePruneInterval = 15f;
    /// <summary>
    /// Set once registration succeeds and never cleared, not even by Reset.
    /// </summary>
    private static bool _registered;
    private static bool _registrationFailureLogged;
    /// <summary>
    /// Incremented before each queued message, so the first message gets 1; it goes on the wire but
    /// nothing here checks it on receipt.
    /// </summary>
    private static int _sequence;
    private static float _nextConfigCachePruneAt;
    private static long _messagesQueued;
    private static long _packetsSent;
    private static long _duplicateConfigsSuppressed;
    /// <summary>
    /// Outgoing messages waiting for FlushPending; they are removed only after a send call returns
    /// without throwing.
    /// </summary>
    private static readonly List<PendingMessage> PendingMessages = new(16);
    /// <summary>
    /// Shared scratch list filled during one OnBytesReceived call with the messages the host will
    /// forward.
    /// </summary>
    private static readonly List<PendingMessage> RelayMessages = new(16);
    /// <summary>
    /// Last payload hash and expiry time for each kind and owner pair, used to suppress repeated
    /// configs.
    /// </summary>
    private static readonly Dictionary<ConfigCacheKey, ConfigCacheEntry> ConfigCache = new();
    /// <summary>
    /// Holds expired keys during pruning, because a Dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<ConfigCacheKey> ConfigCacheRemovalScratch = new();

    /// <summary>
    /// Diagnostic counters that only grow until Reset zeroes them.
    /// </summary>
    internal static long MessagesQueued => _messagesQueued;
    internal static long PacketsSent => _packetsSent;
    internal static long DuplicateConfigsSuppressed => _duplicateConfigsSuppressed;

    /// <summary>
    /// Retries registration, sends anything queued, and every 15 seconds of unscaled time drops
    /// expired config-cache entries; queued messages leave only through this call or a full queue
    /// in Queue.
    /// </summary>
    public static void Tick()
    {
        if (!TryRegister())
        {
            return;
        }

        FlushPending();
        float now = Time.unscaledTime;
        // The prune time starts at 0, so the first registered Tick prunes at once and schedules
        // the next pass 15 s later.
        if (now >= _nextConfigCachePruneAt)
        {
            _nextConfigCachePruneAt = now + ConfigCachePruneInterval;
            PruneConfigCache(now);
        }
    }

    /// <summary>
    /// An identical payload for the same kind and owner within 10 s returns true without being
    /// queued.
    /// </summary>
    public static bool TrySendConfig(RogueActiveSkillNetworkEventKind kind, Action<BinaryWriter> writePayload)
    {
        return Queue(kind, writePayload, deduplicateConfig: true);
    }

    /// <summary>
    /// Trigger sends skip deduplication, so each call queues a new message.
    /// </summary>
    public static bool TrySendTrigger(RogueActiveSkillNetworkEventKind kind, Action<BinaryWriter> writePayload)
    {
        return Queue(kind, writePayload, deduplicateConfig: false);
    }

    /// <summary>
    /// The receive-side checks read a payload's first 8 bytes as the owner id and the next 8 as the
    /// sender's lookup, so payloads that need those checks must start with this call.
    /// </summary>
    public static void WriteOwner(BinaryWriter writer, PlayerAgent owner)
    {
        writer.Write(RogueGameplayRuntime.GetPlayerId(owner));
        writer.Write(RogueEventSync.GetLocalLookup());
    }

    public static bool TryResolvePlayer(ulong playerId, out PlayerAgent player)
    {
        return RogueEventSync.TryResolvePlayer(playerId, out player);
    }

    public static bool ShouldApplyStateForPlayer(ulong playerId, bool isHost)
    {
        return RogueEventSync.ShouldApplyStateForPlayer(playerId, isHost);
    }

    public static bool IsHostAuthority()
    {
        return RogueEventSync.IsHostAuthority();
    }

    /// <summary>
    /// Clears the queues, the config cache and the counters; _registered and _sequence are kept, so
    /// sequence numbers keep rising across resets.
    /// </summary>
    public static void Reset()
    {
        PendingMessages.Clear();
        RelayMessages.Clear();
        ConfigCache.Clear();
        ConfigCacheRemovalScratch.Clear();
        _nextConfigCachePruneAt = 0f;
        _messagesQueued = 0L;
        _packetsSent = 0L;
        _duplicateConfigsSuppressed = 0L;
    }

    /// <summary>
    /// Returns true when the message is queued or suppressed as a duplicate, and false when
    /// unregistered, when the size is rejected, when the queue stays full, or when serialization
    /// throws.
    /// </summary>
    private static bool Queue(
        RogueActiveSkillNetworkEventKind kind,
        Action<BinaryWriter> writePayload,
        bool deduplicateConfig)
    {
        if (!TryRegister())
        {
            return false;
        }

        try
        {
            byte[] payload;
            using (MemoryStream memory = new(128))
            using (BinaryWriter writer = new(memory))
            {
                // The callback writes into a fresh stream; any exception it throws is caught below
                // and logged as a failed queue.
                writePayload(writer);
                payload = memory.ToArray();
            }

            // Receivers require a positive length of at most 4096 bytes for each message, so
            // anything else is refused here.
            if (payload.Length == 0 || payload.Length > MaxPayloadBytes)
            {
                RogueLogger.InfoRateLimited($"ActiveSkillSyncPayload:{kind}",
                    $"[ActiveSkillSync] Rejected {kind} payload length {payload.Length}.",
                    2f);
                return false;
            }

            // A suppressed duplicate counts as success, so callers cannot tell it from a queued
            // message.
            if (deduplicateConfig && IsDuplicateConfig(kind, payload))
            {
                _duplicateConfigsSuppressed++;
                return true;
            }

            // With 32 messages already waiting, a flush is tried first; it only empties the queue
            // if the transport accepts the send.
            if (PendingMessages.Count >= MaxBatchMessages)
            {
                FlushPending();
                if (PendingMessages.Count >= MaxBatchMessages)
                {
                    RogueLogger.InfoRateLimited("ActiveSkillSyncQueueFull",
                        "[ActiveSkillSync] Queue is full while network transport is unavailable; newest message was not queued.",
                        2f);
                    // IsDuplicateConfig has already cached this payload's hash; removing the entry
                    // keeps the next identical config from being suppressed as a copy of one that
                    // was never sent.
                    if (deduplicateConfig)
                    {
                        ConfigCache.Remove(GetConfigCacheKey(kind, payload));
                    }

                    return false;
                }
            }

            PendingMessages.Add(new PendingMessage(kind, ++_sequence, payload));
            _messagesQueued++;
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited($"ActiveSkillSyncQueue:{kind}",
                $"[ActiveSkillSync] Failed to queue {kind}: {ex.Message}",
                2f);
            return false;
        }
    }

    /// <summary>
    /// With neither host authority nor a master, it returns early and the messages wait for a later
    /// Tick.
    /// </summary>
    private static void FlushPending()
    {
        if (PendingMessages.Count == 0)
        {
            return;
        }

        try
        {
            byte[] bytes = BuildBatch(PendingMessages, relayed: false);
            if (IsHostAuthority())
            {
                NetworkAPI.InvokeFreeSizedEvent(EventName, bytes, SNet_ChannelType.NonCritical);
            }
            else if (SNet.HasMaster && SNet.Master != null)
            {
                NetworkAPI.InvokeFreeSizedEvent(EventName, bytes, SNet.Master, SNet_ChannelType.NonCritical);
            }
            else
            {
                return;
            }

            _packetsSent++;
            RogueLogger.InfoRateLimited("ActiveSkillSyncBatchSent",
                $"[ActiveSkillSync] Sent batch messages={PendingMessages.Count} bytes={bytes.Length} to {(IsHostAuthority() ? "peers" : "host")}.",
                2f);
            // Cleared only after a send call returns; if the send throws, the messages stay queued
            // and are tried again.
            PendingMessages.Clear();
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ActiveSkillSyncBatchSend",
                "[ActiveSkillSync] Failed to send queued batch: " + ex.Message,
                2f);
        }
    }

    /// <summary>
    /// Wire layout: int32 version, bool relayed flag, ushort count, then for each message a byte
    /// kind, int32 sequence, int32 payload length and the payload bytes. The capacity is the exact
    /// size: two payloads of 16 and 24 bytes give 7 + (9 + 16) + (9 + 24) = 65.
    /// </summary>
    private static byte[] BuildBatch(List<PendingMessage> messages, bool relayed)
    {
        int capacity = 4 + 1 + 2;
        for (int i = 0; i < messages.Count; i++)
        {
            capacity += 1 + 4 + 4 + messages[i].Payload.Length;
        }

        using MemoryStream memory = new(capacity);
        using BinaryWriter writer = new(memory);
        writer.Write(ProtocolVersion);
        writer.Write(relayed);
        writer.Write((ushort)messages.Count);
        for (int i = 0; i < messages.Count; i++)
        {
            PendingMessage message = messages[i];
            // The kind travels as a single byte, and OnBytesReceived casts it back from that byte.
            writer.Write((byte)message.Kind);
            writer.Write(message.Sequence);
            writer.Write(message.Payload.Length);
            writer.Write(message.Payload);
        }

        return memory.ToArray();
    }

    /// <summary>
    /// If the event name is already registered, the handler is not added again, but the bridge
    /// still counts as registered. A failure logs a warning only the first time and returns false,
    /// so later Ticks and sends keep retrying.
    /// </summary>
    private static bool TryRegister()
    {
        if (_registered)
        {
            return true;
        }

        try
        {
            if (!NetworkAPI.IsEventRegistered(EventName))
            {
                NetworkAPI.RegisterFreeSizedEvent(EventName, OnBytesReceived);
            }

            _registered = true;
            RogueLogger.Info($"[ActiveSkillSync] Batched network event registered. Protocol={ProtocolVersion}.");
            return true;
        }
        catch (Exception ex)
        {
            if (!_registrationFailureLogged)
            {
                _registrationFailureLogged = true;
                RogueLogger.Warning("[ActiveSkillSync] Network event is not ready; registration will retry. " + ex.Message);
            }

            return false;
        }
    }

    private static void OnBytesReceived(ulong sender, byte[] bytes)
    {
        try
        {
            // 7 bytes is the batch header (4 + 1 + 2); anything shorter cannot be a batch.
            if (bytes == null || bytes.Length < 7)
            {
                return;
            }

            using MemoryStream memory = new(bytes);
            using BinaryReader reader = new(memory);
            if (reader.ReadInt32() != ProtocolVersion)
            {
                return;
            }

            bool relayed = reader.ReadBoolean();
            // The count is read as a ushort, so it ranges from 0 to 65535; a value outside 1..32
            // rejects the whole batch.
            int count = reader.ReadUInt16();
            if (count <= 0 || count > MaxBatchMessages)
            {
                return;
            }

            bool isHost = IsHostAuthority();
            // Only the host sends relayed batches, so the host discards any it receives and never
            // processes or forwards a relay twice.
            if (isHost && relayed)
            {
                return;
            }

            // Clients take batches only from the current host; clients themselves send only to the
            // master.
            if (!isHost && !RogueEventSync.IsFromCurrentHost(sender))
            {
                RogueLogger.InfoRateLimited("ActiveSkillSyncSender",
                    $"[ActiveSkillSync] Ignored batch from non-host sender {sender}.",
                    3f);
                return;
            }

            RelayMessages.Clear();
            int handled = 0;
            for (int i = 0; i < count; i++)
            {
                // 9 bytes is the message header (1 + 4 + 4); a truncated tail ends the loop, and
                // messages already handled stay handled.
                if (memory.Length - memory.Position < 9)
                {
                    break;
                }

                RogueActiveSkillNetworkEventKind kind = (RogueActiveSkillNetworkEventKind)reader.ReadByte();
                int sequence = reader.ReadInt32();
                int payloadLength = reader.ReadInt32();
                // A bad length or a payload running past the end stops the loop, because the
                // offsets of later messages can no longer be trusted.
                if (payloadLength <= 0 || payloadLength > MaxPayloadBytes || memory.Position + payloadLength > memory.Length)
                {
                    break;
                }

                byte[] payload = reader.ReadBytes(payloadLength);
                // Skipped messages are neither dispatched nor relayed.
                if (!ShouldConsumeMessage(kind, payload))
                {
                    continue;
                }

                using MemoryStream messageMemory = new(payload);
                using BinaryReader messageReader = new(messageMemory);
                // Each payload gets its own reader, so a receiver that reads too little or too
                // much cannot shift the next message. False means an unknown kind or a message the
                // runtime refused, and such messages are not counted or relayed.
                if (!Dispatch(kind, messageReader, sender, isHost))
                {
                    continue;
                }

                handled++;
                // Only batches that arrive from clients are forwarded, and each message keeps its
                // original sequence number.
                if (isHost && !relayed)
                {
                    RelayMessages.Add(new PendingMessage(kind, sequence, payload));
                }
            }

            if (handled > 0)
            {
                RogueLogger.InfoRateLimited("ActiveSkillSyncBatchReceived",
                    $"[ActiveSkillSync] {(isHost ? "HostExecute" : "ClientApply")} batch handled={handled}/{count} sender={sender}.",
                    1f);
            }

            // Forwarding happens after the whole batch is dispatched, so clients get all handled
            // messages in one combined batch.
            if (isHost && !relayed && RelayMessages.Count > 0)
            {
                RelayBatch();
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ActiveSkillSyncReceive",
                "[ActiveSkillSync] Failed to receive batch: " + ex.Message,
                2f);
        }
        finally
        {
            // Leaves the shared list empty after every call, including one that threw partway.
            RelayMessages.Clear();
        }
    }

    /// <summary>
    /// Drops trigger messages that originated on this peer. Example: with local lookup 5, a trigger
    /// whose bytes 8–15 hold 5 is skipped, and one holding 7 is consumed. A zero on either side, a
    /// kind that is not a trigger, or a payload under 16 bytes always passes.
    /// </summary>
    private static bool ShouldConsumeMessage(RogueActiveSkillNetworkEventKind kind, byte[] payload)
    {
        if (!IsTriggerKind(kind) || payload.Length < sizeof(ulong) * 2)
        {
            return true;
        }

        ulong sourceLookup = BitConverter.ToUInt64(payload, sizeof(ulong));
        ulong localLookup = RogueEventSync.GetLocalLookup();
        return localLookup == 0u || sourceLookup == 0u || sourceLookup != localLookup;
    }

    /// <summary>
    /// Broadcasts the handled client messages with the relayed flag set; clients accept the batch
    /// as coming from the host. If sending throws, the relay is lost, because RelayMessages is
    /// cleared afterwards.
    /// </summary>
    private static void RelayBatch()
    {
        try
        {
            byte[] bytes = BuildBatch(RelayMessages, relayed: true);
            NetworkAPI.InvokeFreeSizedEvent(EventName, bytes, SNet_ChannelType.NonCritical);
            _packetsSent++;
            RogueLogger.InfoRateLimited("ActiveSkillSyncBatchRelayed",
                $"[ActiveSkillSync] Relayed batch messages={RelayMessages.Count} bytes={bytes.Length}.",
                2f);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ActiveSkillSyncBatchRelay",
                "[ActiveSkillSync] Failed to relay batch: " + ex.Message,
                2f);
        }
    }

    /// <summary>
    /// Each receiver reads its own payload layout from the reader and acts on whether this peer is
    /// the host; some receivers also get the sender id. Unlisted kinds return false.
    /// </summary>
    private static bool Dispatch(
        RogueActiveSkillNetworkEventKind kind,
        BinaryReader reader,
        ulong sender,
        bool isHost)
    {
        return kind switch
        {
            RogueActiveSkillNetworkEventKind.TempHealthPulseConfig =>
                RogueTempHealthPulseRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.TempHealthPulseTrigger =>
                RogueTempHealthPulseRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.DecoyProtocolConfig =>
                RogueDecoyProtocolRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.DecoyProtocolTrigger =>
                RogueDecoyProtocolRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.FireCoverageConfig =>
                RogueFireCoverageRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.FireCoverageTrigger =>
                RogueFireCoverageRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.SoulfireConfig =>
                RogueElementalActiveSkillRuntime.ReceiveSoulfireNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.SoulfireTrigger =>
                RogueElementalActiveSkillRuntime.ReceiveSoulfireNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.OrbitalLaserConfig =>
                RogueElementalActiveSkillRuntime.ReceiveOrbitalLaserNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.OrbitalLaserTrigger =>
                RogueElementalActiveSkillRuntime.ReceiveOrbitalLaserNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.EngineeringMiracleConfig =>
                ToolCardRuntime.ReceiveEngineeringMiracleNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.EngineeringMiracleTrigger =>
                ToolCardRuntime.ReceiveEngineeringMiracleNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.EscapePlanConfig =>
                RogueEscapePlanRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.EscapePlanTrigger =>
                RogueEscapePlanRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.SilentInfiltrationConfig =>
                RogueSilentInfiltrationRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.SilentInfiltrationTrigger =>
                RogueSilentInfiltrationRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.DimensionalAnchorConfig =>
                RogueDimensionalAnchorRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.DimensionalAnchorPlace =>
                RogueDimensionalAnchorRuntime.ReceiveNetworkPlace(reader, isHost),
            RogueActiveSkillNetworkEventKind.DimensionalAnchorReturn =>
                RogueDimensionalAnchorRuntime.ReceiveNetworkReturn(reader, isHost),
            RogueActiveSkillNetworkEventKind.EyeOfTheSeraphConfig =>
                ThirdWaveCardRuntime.ReceiveEyeConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.EyeOfTheSeraphExposure =>
                ThirdWaveCardRuntime.ReceiveEyeExposure(reader, isHost),
            RogueActiveSkillNetworkEventKind.EyeOfTheSeraphRevive =>
                ThirdWaveCardRuntime.ReceiveEyeRevive(reader, isHost),
            RogueActiveSkillNetworkEventKind.CooperativeSurgeConfig =>
                ThirdWaveCardRuntime.ReceiveCooperativeConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.CooperativeSurgePulse =>
                ThirdWaveCardRuntime.ReceiveCooperativePulse(reader, isHost),
            RogueActiveSkillNetworkEventKind.SiphonBlackHoleConfig =>
                RogueSiphonBlackHoleRuntime.ReceiveNetworkConfig(reader, sender, isHost),
            RogueActiveSkillNetworkEventKind.SiphonBlackHolePlace =>
                RogueSiphonBlackHoleRuntime.ReceiveNetworkPlace(reader, sender, isHost),
            RogueActiveSkillNetworkEventKind.PurifyingFlameConfig =>
                RoguePurifyingFlameRuntime.ReceiveNetworkConfig(reader, sender, isHost),
            RogueActiveSkillNetworkEventKind.PurifyingFlamePlace =>
                RoguePurifyingFlameRuntime.ReceiveNetworkPlace(reader, sender, isHost),
            RogueActiveSkillNetworkEventKind.ForbiddenAgitationConfig =>
                RogueForbiddenAgitationRuntime.ReceiveNetworkConfig(reader, isHost),
            RogueActiveSkillNetworkEventKind.ForbiddenAgitationTrigger =>
                RogueForbiddenAgitationRuntime.ReceiveNetworkTrigger(reader, isHost),
            RogueActiveSkillNetworkEventKind.ForbiddenAgitationStrike =>
                RogueForbiddenAgitationRuntime.ReceiveNetworkStrike(reader, isHost),
            RogueActiveSkillNetworkEventKind.DeveloperActiveSkillCooldown =>
                RogueDeveloperActiveSkillCooldown.ReceiveNetworkConfig(reader, sender, isHost),
            _ => false
        };
    }

    /// <summary>
    /// Only the kinds listed here go through the echo check in ShouldConsumeMessage; all others,
    /// including ForbiddenAgitationStrike and DeveloperActiveSkillCooldown, are always consumed.
    /// </summary>
    private static bool IsTriggerKind(RogueActiveSkillNetworkEventKind kind)
    {
        return kind is RogueActiveSkillNetworkEventKind.TempHealthPulseTrigger
            or RogueActiveSkillNetworkEventKind.DecoyProtocolTrigger
            or RogueActiveSkillNetworkEventKind.FireCoverageTrigger
            or RogueActiveSkillNetworkEventKind.SoulfireTrigger
            or RogueActiveSkillNetworkEventKind.OrbitalLaserTrigger
            or RogueActiveSkillNetworkEventKind.EngineeringMiracleTrigger
            or RogueActiveSkillNetworkEventKind.EscapePlanTrigger
            or RogueActiveSkillNetworkEventKind.SilentInfiltrationTrigger
            or RogueActiveSkillNetworkEventKind.DimensionalAnchorPlace
            or RogueActiveSkillNetworkEventKind.DimensionalAnchorReturn
            or RogueActiveSkillNetworkEventKind.EyeOfTheSeraphExposure
            or RogueActiveSkillNetworkEventKind.EyeOfTheSeraphRevive
            or RogueActiveSkillNetworkEventKind.CooperativeSurgePulse
            or RogueActiveSkillNetworkEventKind.SiphonBlackHolePlace
            or RogueActiveSkillNetworkEventKind.PurifyingFlamePlace
            or RogueActiveSkillNetworkEventKind.ForbiddenAgitationTrigger;
    }

    /// <summary>
    /// Different owners of the same kind are cached separately; payloads shorter than 8 bytes all
    /// share owner id 0.
    /// </summary>
    private static ConfigCacheKey GetConfigCacheKey(RogueActiveSkillNetworkEventKind kind, byte[] payload)
    {
        ulong ownerId = payload.Length >= sizeof(ulong)
            ? BitConverter.ToUInt64(payload, 0)
            : 0ul;
        return new ConfigCacheKey(kind, ownerId);
    }

    /// <summary>
    /// Returns true only when the cached entry has the same hash and has not expired; otherwise it
    /// stores the new hash with a fresh 10 s expiry, so a changed config restarts the window.
    /// Example: the same payload at t = 3 and t = 12 is suppressed at 12 (12 &lt; 13); at t = 14 it
    /// is queued again and cached until 24.
    /// </summary>
    private static bool IsDuplicateConfig(RogueActiveSkillNetworkEventKind kind, byte[] payload)
    {
        ConfigCacheKey key = GetConfigCacheKey(kind, payload);
        ulong hash = ComputeHash(payload);
        float now = Time.unscaledTime;
        if (ConfigCache.TryGetValue(key, out ConfigCacheEntry cached) &&
            cached.Hash == hash && now < cached.ExpiresAt)
        {
            return true;
        }

        ConfigCache[key] = new ConfigCacheEntry(hash, now + DuplicateConfigWindow);
        return false;
    }

    /// <summary>
    /// 64-bit FNV-1a: each byte is xored in and then multiplied by the FNV prime, with unchecked
    /// wraparound.
    /// </summary>
    private static ulong ComputeHash(byte[] payload)
    {
        unchecked
        {
            const ulong offset = 1469598103934665603UL;
            const ulong prime = 1099511628211UL;
            ulong hash = offset;
            for (int i = 0; i < payload.Length; i++)
            {
                hash ^= payload[i];
                hash *= prime;
            }

            return hash;
        }
    }

    /// <summary>
    /// Collects expired keys first and removes them afterwards, because removing entries during a
    /// foreach over a Dictionary throws.
    /// </summary>
    private static void PruneConfigCache(float now)
    {
        ConfigCacheRemovalScratch.Clear();
        foreach (KeyValuePair<ConfigCacheKey, ConfigCacheEntry> pair in ConfigCache)
        {
            if (now >= pair.Value.ExpiresAt)
            {
                ConfigCacheRemovalScratch.Add(pair.Key);
            }
        }

        for (int i = 0; i < ConfigCacheRemovalScratch.Count; i++)
        {
            ConfigCache.Remove(ConfigCacheRemovalScratch[i]);
        }

        ConfigCacheRemovalScratch.Clear();
    }

    /// <summary>
    /// One message as queued by Queue or read back from a received batch for relaying.
    /// </summary>
    private readonly struct PendingMessage
    {
        internal PendingMessage(RogueActiveSkillNetworkEventKind kind, int sequence, byte[] payload)
        {
            Kind = kind;
            Sequence = sequence;
            Payload = payload;
        }

        internal RogueActiveSkillNetworkEventKind Kind { get; }
        internal int Sequence { get; }
        internal byte[] Payload { get; }
    }

    /// <summary>
    /// Identifies a config by kind and owner id; the IEquatable implementation lets dictionary
    /// lookups compare both fields without boxing.
    /// </summary>
    private readonly struct ConfigCacheKey : IEquatable<ConfigCacheKey>
    {
        internal ConfigCacheKey(RogueActiveSkillNetworkEventKind kind, ulong ownerId)
        {
            Kind = kind;
            OwnerId = ownerId;
        }

        private RogueActiveSkillNetworkEventKind Kind { get; }
        private ulong OwnerId { get; }

        public bool Equals(ConfigCacheKey other)
        {
            return Kind == other.Kind && OwnerId == other.OwnerId;
        }

        public override bool Equals(object? obj)
        {
            return obj is ConfigCacheKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine((byte)Kind, OwnerId);
        }
    }

    /// <summary>
    /// The entry stops suppressing duplicates once unscaled time reaches ExpiresAt.
    /// </summary>
    private readonly struct ConfigCacheEntry
    {
        internal ConfigCacheEntry(ulong hash, float expiresAt)
        {
            Hash = hash;
            ExpiresAt = expiresAt;
        }

        internal ulong Hash { get; }
        internal float ExpiresAt { get; }
    }
}
