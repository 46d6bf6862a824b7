/*
 * Keeps corruption cards and reward progress in step between the host and clients by sending
 * hand-built JSON snapshots as free-sized network events. Tick drives both sides every half
 * second: the host broadcasts a snapshot only when its signature string differs from the last one
 * sent, and clients send small request messages while their local data is still missing, which the
 * host answers with a forced broadcast. Received snapshots must come from the current host, match
 * the protocol version, carry a higher revision and a new signature before they are applied or
 * raised as events. Handler registration is retried lazily from Tick and from every send path
 * until the network API accepts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GTFO.API;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Runtime;
using SNetwork;

namespace QualeTra.Networking
{
    public sealed class RogueNetworkSync
    {
        /// <summary>
        /// Host and clients must use identical names, since handlers are registered and looked up
        /// by these strings.
        /// </summary>
        private const string SnapshotEventName = "KRP.CorruptionSnapshot.V1";
        private const string RequestEventName = "KRP.CorruptionSnapshot.Request.V1";
        private const string RewardSnapshotEventName = "KRP.RewardProgressSnapshot.V1";
        private const string RewardRequestEventName = "KRP.RewardProgressSnapshot.Request.V1";
        /// <summary>
        /// Written into every request and snapshot; receivers drop any message whose
        /// ProtocolVersion field differs from this value.
        /// </summary>
        private const int ProtocolVersion = 1;
        /// <summary>
        /// All four throttles are measured against the caller-supplied clock; host timers pace
        /// broadcast checks, client timers pace requests.
        /// </summary>
        private const float HostSnapshotRefreshIntervalSeconds = 0.5f;
        private const float ClientSnapshotRequestIntervalSeconds = 0.5f;
        private const float HostRewardSnapshotRefreshIntervalSeconds = 0.5f;
        private const float ClientRewardSnapshotRequestIntervalSeconds = 0.5f;

        /// <summary>
        /// When _rewardStateProvider is null, the host never broadcasts reward progress from Tick,
        /// and a client treats its seed as missing and keeps requesting every interval.
        /// </summary>
        private readonly CorruptionCardManager _corruptions;
        private readonly Func<RogueState> _rewardStateProvider;
        /// <summary>
        /// Set once registration succeeds; the failure flag keeps the retry warning to a single log
        /// line.
        /// </summary>
        private bool _registered;
        private bool _registrationFailureLogged;
        /// <summary>
        /// Next due times; they start at 0 so the first Tick after construction or
        /// ResetSnapshotCache acts at once.
        /// </summary>
        private float _nextHostSnapshotRefreshAt;
        private float _nextClientSnapshotRequestAt;
        private float _nextHostRewardSnapshotRefreshAt;
        private float _nextClientRewardSnapshotRequestAt;
        /// <summary>
        /// Outgoing revisions rise by one per broadcast; the applied counterparts hold the highest
        /// revision a client accepted, so older or repeated messages are dropped.
        /// </summary>
        private int _revision;
        private int _lastAppliedRevision;
        private int _rewardRevision;
        private int _lastAppliedRewardRevision;
        /// <summary>
        /// Pipe-joined field strings from the signature builders; comparing them detects unchanged
        /// content without comparing each field.
        /// </summary>
        private string _lastBroadcastSignature = string.Empty;
        private string _lastAppliedSignature = string.Empty;
        private string _lastRewardBroadcastSignature = string.Empty;
        private string _lastRewardAppliedSignature = string.Empty;

        public RogueNetworkSync(CorruptionCardManager corruptions, Func<RogueState>? rewardStateProvider = null)
        {
            _corruptions = corruptions;
            _rewardStateProvider = rewardStateProvider;
        }

        /// <summary>
        /// Raised on clients after a received snapshot passes every check. Corruption snapshots are
        /// already applied to the manager when this fires, while reward snapshots are only handed
        /// to subscribers and never applied here.
        /// </summary>
        public event Action<CorruptionRunSnapshot>? CorruptionSnapshotApplied;
        public event Action<RewardProgressSnapshot>? RewardProgressSnapshotApplied;

        /// <summary>
        /// The host branch returns early, so a host only broadcasts and never sends requests.
        /// </summary>
        public void Tick(
            float now,
            bool runEnabled,
            bool isLobbyPreparationState)
        {
            // Registration is tried even while the run is disabled, so the handlers exist as soon
            // as it turns on.
            TryRegister();
            if (!runEnabled)
            {
                return;
            }

            if (IsHostAuthority())
            {
                if (now >= _nextHostSnapshotRefreshAt)
                {
                    // The timer is advanced before the non-forced broadcast, which still skips
                    // unchanged content, so the host sends at most one snapshot per interval and
                    // only on change.
                    _nextHostSnapshotRefreshAt = now + HostSnapshotRefreshIntervalSeconds;
                    BroadcastCorruptionSnapshot(force: false, reason: "HostTick");
                }

                if (now >= _nextHostRewardSnapshotRefreshAt)
                {
                    _nextHostRewardSnapshotRefreshAt = now + HostRewardSnapshotRefreshIntervalSeconds;
                    // The provider may return null; the broadcast then returns false without
                    // sending.
                    BroadcastRewardProgressSnapshot(_rewardStateProvider?.Invoke(), force: false, reason: "HostTick");
                }

                return;
            }

            if (now >= _nextClientSnapshotRequestAt)
            {
                _nextClientSnapshotRequestAt = now + ClientSnapshotRequestIntervalSeconds;
                // RequestCorruptionSnapshot also refuses non-forced requests while cards are
                // present, so a request only goes out while the local card list is empty.
                if (isLobbyPreparationState || _corruptions.State.ActiveCorruptions.Count == 0)
                {
                    RequestCorruptionSnapshot(force: false, reason: "ClientTick");
                }
            }

            if (now >= _nextClientRewardSnapshotRequestAt)
            {
                _nextClientRewardSnapshotRequestAt = now + ClientRewardSnapshotRequestIntervalSeconds;
                // A null result (no provider or no state) or a seed of 0 both count as not yet
                // synced.
                if (_rewardStateProvider?.Invoke()?.Seed is null or 0)
                {
                    RequestRewardProgressSnapshot(force: false, reason: "ClientTick");
                }
            }
        }

        /// <summary>
        /// Builds and logs a snapshot without sending it; the broadcast path calls the manager
        /// directly and skips this log.
        /// </summary>
        public CorruptionRunSnapshot CreateCorruptionSnapshot()
        {
            CorruptionRunSnapshot snapshot = _corruptions.CreateSnapshot();
            RogueLogger.Info($"Created corruption sync snapshot. Seed={snapshot.Seed} Cards={string.Join(",", snapshot.ActiveCorruptionIds)}");
            return snapshot;
        }

        /// <summary>
        /// Applies locally without touching revision or signature caches, so calls from outside the
        /// receive path do not affect duplicate detection.
        /// </summary>
        public void ApplyCorruptionSnapshot(CorruptionRunSnapshot snapshot)
        {
            _corruptions.ApplySnapshot(snapshot, snapshot.PreGenerationReady);
            RogueLogger.Info($"Applied corruption sync snapshot. Seed={snapshot.Seed} Cards={snapshot.ActiveCorruptionIds.Count}");
        }

        /// <summary>
        /// Returns true only when the bytes were handed to the network API. An empty card list is
        /// never sent, even when forced, so a client request made before the host has cards gets no
        /// reply.
        /// </summary>
        public bool BroadcastCorruptionSnapshot(bool force, string reason)
        {
            if (!IsHostAuthority())
            {
                return false;
            }

            if (!TryRegister())
            {
                return false;
            }

            CorruptionRunSnapshot snapshot = _corruptions.CreateSnapshot();
            if (snapshot.ActiveCorruptionIds.Count == 0)
            {
                return false;
            }

            string signature = BuildSnapshotSignature(snapshot);
            // Forced sends, used for client requests, bypass this check and always consume a new
            // revision.
            if (!force && string.Equals(signature, _lastBroadcastSignature, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                // Revision and signature are recorded before the send.
                _revision++;
                _lastBroadcastSignature = signature;
                byte[] bytes = Encoding.UTF8.GetBytes(SerializeSnapshot(snapshot, _revision));
                // No target player is given here, unlike the request path, which addresses
                // SNet.Master alone.
                NetworkAPI.InvokeFreeSizedEvent(SnapshotEventName, bytes, SNet_ChannelType.GameNonCritical);
                RogueLogger.Info($"Broadcast corruption snapshot. Revision={_revision} Source={reason} {DumpSnapshot(snapshot)}");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to broadcast corruption snapshot: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// On the host, a request becomes a broadcast with the same force flag.
        /// </summary>
        public bool RequestCorruptionSnapshot(bool force, string reason)
        {
            if (IsHostAuthority())
            {
                return BroadcastCorruptionSnapshot(force, reason);
            }

            if (!TryRegister())
            {
                return false;
            }

            // Unless forced, a client that already holds cards does not ask again.
            if (!force && _corruptions.State.ActiveCorruptions.Count > 0)
            {
                return false;
            }

            try
            {
                // Without a known master there is no one to ask; returning false lets the next
                // Tick try again.
                if (!SNet.HasMaster || SNet.Master == null)
                {
                    return false;
                }

                // The request body carries only the protocol version, e.g. {"ProtocolVersion":1}.
                byte[] bytes = Encoding.UTF8.GetBytes(SerializeRequest());
                NetworkAPI.InvokeFreeSizedEvent(RequestEventName, bytes, SNet.Master, SNet_ChannelType.GameNonCritical);
                RogueLogger.Info($"Requested corruption snapshot from host. Source={reason}");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to request corruption snapshot: {ex.Message}");
                return false;
            }
        }

        public bool BroadcastRewardProgressSnapshot(RogueState? state, bool force = false, string reason = "")
        {
            // A seed of 0 is treated as no run state yet, so nothing is sent.
            if (!IsHostAuthority() || state is null || state.Seed == 0)
            {
                return false;
            }

            if (!TryRegister())
            {
                return false;
            }

            RewardProgressSnapshot snapshot = RewardProgressSnapshot.FromState(state);
            string signature = BuildRewardSnapshotSignature(snapshot);
            if (!force && string.Equals(signature, _lastRewardBroadcastSignature, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                _rewardRevision++;
                _lastRewardBroadcastSignature = signature;
                byte[] bytes = Encoding.UTF8.GetBytes(SerializeRewardSnapshot(snapshot, _rewardRevision));
                NetworkAPI.InvokeFreeSizedEvent(RewardSnapshotEventName, bytes, SNet_ChannelType.GameNonCritical);
                RogueLogger.Info($"Broadcast reward progress snapshot. Revision={_rewardRevision} Source={reason} {DumpRewardSnapshot(snapshot)}");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to broadcast reward progress snapshot: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unlike the corruption request, there is no guard on local state here; Tick does that
        /// filtering before calling.
        /// </summary>
        public bool RequestRewardProgressSnapshot(bool force, string reason)
        {
            if (IsHostAuthority())
            {
                return BroadcastRewardProgressSnapshot(_rewardStateProvider?.Invoke(), force, reason);
            }

            if (!TryRegister())
            {
                return false;
            }

            try
            {
                if (!SNet.HasMaster || SNet.Master == null)
                {
                    return false;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(SerializeRequest());
                NetworkAPI.InvokeFreeSizedEvent(RewardRequestEventName, bytes, SNet.Master, SNet_ChannelType.GameNonCritical);
                RogueLogger.Info($"Requested reward progress snapshot from host. Source={reason}");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to request reward progress snapshot: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears signatures, applied revisions and timers, so the next Tick broadcasts or requests
        /// at once and the next received snapshot is applied even if it matches the last one. The
        /// outgoing revision counters are kept and keep rising.
        /// </summary>
        public void ResetSnapshotCache()
        {
            _lastAppliedSignature = string.Empty;
            _lastBroadcastSignature = string.Empty;
            _lastRewardAppliedSignature = string.Empty;
            _lastRewardBroadcastSignature = string.Empty;
            _lastAppliedRevision = 0;
            _lastAppliedRewardRevision = 0;
            _nextClientSnapshotRequestAt = 0f;
            _nextHostSnapshotRefreshAt = 0f;
            _nextClientRewardSnapshotRequestAt = 0f;
            _nextHostRewardSnapshotRefreshAt = 0f;
        }

        /// <summary>
        /// Log text only; an empty card list prints as "(none)".
        /// </summary>
        public string DumpSnapshot(CorruptionRunSnapshot snapshot)
        {
            string cards = snapshot.ActiveCorruptionIds.Count == 0
                ? "(none)"
                : string.Join(", ", snapshot.ActiveCorruptionIds);
            return $"CorruptionSnapshot Seed={snapshot.Seed} Expedition={snapshot.ExpeditionId} Difficulty={snapshot.Difficulty} PreGenerationReady={snapshot.PreGenerationReady} Revealed={snapshot.HasShownIntroUi} BonusCorruptions={snapshot.BonusCorruptionsEarned} Cards=[{cards}]";
        }

        /// <summary>
        /// Charge prints as current/required, e.g. Charge=40/100.
        /// </summary>
        public string DumpRewardSnapshot(RewardProgressSnapshot snapshot)
        {
            return $"RewardProgressSnapshot Seed={snapshot.Seed} StateVersion={snapshot.StateVersion} Charge={snapshot.RewardCharge}/{snapshot.RewardChargeRequired} TotalEarned={snapshot.TotalRewardChoicesEarned} Landing={snapshot.LandingRewardChoicesGranted}";
        }

        /// <summary>
        /// Each event is registered only if its name is not yet known, so a retry after a partial
        /// failure skips those already done. The check is by name, so if a handler under the same
        /// name already exists, this instance's handler is not added.
        /// </summary>
        private bool TryRegister()
        {
            if (_registered)
            {
                return true;
            }

            try
            {
                if (!NetworkAPI.IsEventRegistered(SnapshotEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(SnapshotEventName, OnSnapshotBytesReceived);
                }

                if (!NetworkAPI.IsEventRegistered(RequestEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(RequestEventName, OnRequestBytesReceived);
                }

                if (!NetworkAPI.IsEventRegistered(RewardSnapshotEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(RewardSnapshotEventName, OnRewardSnapshotBytesReceived);
                }

                if (!NetworkAPI.IsEventRegistered(RewardRequestEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(RewardRequestEventName, OnRewardRequestBytesReceived);
                }

                _registered = true;
                RogueLogger.Info("KRP network sync events registered.");
                return true;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later retries fail silently until one
                // succeeds.
                if (!_registrationFailureLogged)
                {
                    _registrationFailureLogged = true;
                    RogueLogger.Warning($"Network API is not ready; corruption snapshot sync will retry. {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// Client-only path with checks in order: sender is the host, payload parses with the right
        /// version, card list is non-empty, revision is newer, signature is new. E.g. after
        /// revision 5 is applied, a late 4 or repeated 5 is dropped; a forced 6 with unchanged
        /// content is dropped by signature and leaves 5 as the last revision, so a later 7 is still
        /// accepted.
        /// </summary>
        private void OnSnapshotBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                if (IsHostAuthority() || !KrpFeatureGate.IsRunEnabled)
                {
                    return;
                }

                if (!IsFromCurrentHost(sender))
                {
                    RogueLogger.Warning($"Ignored corruption snapshot from non-host sender {sender}.");
                    return;
                }

                // A null payload becomes an empty string, which DeserializeSnapshot rejects.
                SnapshotMessage? message = DeserializeSnapshot(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()));
                if (message is null || message.Snapshot.ActiveCorruptionIds.Count == 0)
                {
                    return;
                }

                if (message.Revision <= _lastAppliedRevision)
                {
                    return;
                }

                string signature = BuildSnapshotSignature(message.Snapshot);
                if (string.Equals(signature, _lastAppliedSignature, StringComparison.Ordinal))
                {
                    return;
                }

                // Caches are updated before the snapshot is applied and the event raised.
                _lastAppliedSignature = signature;
                _lastAppliedRevision = message.Revision;
                ApplyCorruptionSnapshot(message.Snapshot);
                CorruptionSnapshotApplied?.Invoke(message.Snapshot);
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to receive corruption snapshot: {ex.Message}");
            }
        }

        /// <summary>
        /// Host-only; any peer may ask, and the answer is a forced broadcast to all peers rather
        /// than a reply to the sender alone.
        /// </summary>
        private void OnRequestBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                if (!IsHostAuthority() || !KrpFeatureGate.IsRunEnabled)
                {
                    return;
                }

                if (!IsRequestValid(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>())))
                {
                    return;
                }

                BroadcastCorruptionSnapshot(force: true, reason: $"ClientRequest:{sender}");
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to process corruption snapshot request: {ex.Message}");
            }
        }

        /// <summary>
        /// Same filtering as the corruption path, except that a seed of 0 marks an empty snapshot
        /// and acceptance only raises RewardProgressSnapshotApplied.
        /// </summary>
        private void OnRewardSnapshotBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                if (IsHostAuthority() || !KrpFeatureGate.IsRunEnabled)
                {
                    return;
                }

                if (!IsFromCurrentHost(sender))
                {
                    RogueLogger.Warning($"Ignored reward progress snapshot from non-host sender {sender}.");
                    return;
                }

                RewardSnapshotMessage? message = DeserializeRewardSnapshot(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()));
                if (message is null || message.Snapshot.Seed == 0)
                {
                    return;
                }

                if (message.Revision <= _lastAppliedRewardRevision)
                {
                    return;
                }

                string signature = BuildRewardSnapshotSignature(message.Snapshot);
                if (string.Equals(signature, _lastRewardAppliedSignature, StringComparison.Ordinal))
                {
                    return;
                }

                _lastRewardAppliedSignature = signature;
                _lastAppliedRewardRevision = message.Revision;
                RewardProgressSnapshotApplied?.Invoke(message.Snapshot);
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to receive reward progress snapshot: {ex.Message}");
            }
        }

        /// <summary>
        /// Host-only; answers any valid request with a forced reward broadcast built from the
        /// provider's current state.
        /// </summary>
        private void OnRewardRequestBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                if (!IsHostAuthority() || !KrpFeatureGate.IsRunEnabled)
                {
                    return;
                }

                if (!IsRequestValid(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>())))
                {
                    return;
                }

                BroadcastRewardProgressSnapshot(_rewardStateProvider?.Invoke(), force: true, reason: $"ClientRequest:{sender}");
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"Failed to process reward progress snapshot request: {ex.Message}");
            }
        }

        /// <summary>
        /// Authority and sender checks are delegated to RogueEventSync so both sync classes agree
        /// on who the host is.
        /// </summary>
        private static bool IsHostAuthority()
        {
            return RogueEventSync.IsHostAuthority();
        }

        private static bool IsFromCurrentHost(ulong sender)
        {
            return RogueEventSync.IsFromCurrentHost(sender);
        }

        /// <summary>
        /// Doubled braces in the interpolated string produce literal braces: {"ProtocolVersion":1}.
        /// </summary>
        private static string SerializeRequest()
        {
            return $"{{\"ProtocolVersion\":{ProtocolVersion.ToString(CultureInfo.InvariantCulture)}}}";
        }

        /// <summary>
        /// Other fields are ignored; text that does not parse to an object, or a missing version
        /// (GetInt then gives 0), is rejected.
        /// </summary>
        private static bool IsRequestValid(string json)
        {
            if (string.IsNullOrWhiteSpace(json)
                || SimpleJson.Parse(json) is not Dictionary<string, object> root)
            {
                return false;
            }

            return GetInt(root, "ProtocolVersion") == ProtocolVersion;
        }

        /// <summary>
        /// Numbers use the invariant culture so the text never depends on the local locale, and
        /// strings pass through EscapeJson. Key names here must match those read in
        /// DeserializeSnapshot, e.g.
        /// {"ProtocolVersion":1,"Revision":3,"Seed":42,...,"ActiveCorruptionIds":["a","b"]}.
        /// </summary>
        private static string SerializeSnapshot(CorruptionRunSnapshot snapshot, int revision)
        {
            StringBuilder builder = new();
            builder.Append("{\"ProtocolVersion\":");
            builder.Append(ProtocolVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"Revision\":");
            builder.Append(revision.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"Seed\":");
            builder.Append(snapshot.Seed.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"ExpeditionId\":\"");
            builder.Append(EscapeJson(snapshot.ExpeditionId));
            builder.Append("\",\"Difficulty\":\"");
            builder.Append(EscapeJson(snapshot.Difficulty));
            builder.Append("\",\"PreGenerationReady\":");
            builder.Append(snapshot.PreGenerationReady ? "true" : "false");
            builder.Append(",\"HasShownIntroUi\":");
            builder.Append(snapshot.HasShownIntroUi ? "true" : "false");
            builder.Append(",\"BonusCorruptionsEarned\":");
            builder.Append(snapshot.BonusCorruptionsEarned.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"ActiveCorruptionIds\":[");
            for (int i = 0; i < snapshot.ActiveCorruptionIds.Count; i++)
            {
                // A comma goes before every element except the first, so the array holds no
                // trailing comma.
                if (i > 0)
                {
                    builder.Append(',');
                }

                builder.Append('"');
                builder.Append(EscapeJson(snapshot.ActiveCorruptionIds[i]));
                builder.Append('"');
            }

            builder.Append("]}");
            return builder.ToString();
        }

        /// <summary>
        /// Missing fields fall back to 0, empty string, false or an empty list. A missing Revision
        /// reads as 0, which never exceeds the applied revision, so such a message is always
        /// dropped.
        /// </summary>
        private static SnapshotMessage? DeserializeSnapshot(string json)
        {
            if (string.IsNullOrWhiteSpace(json)
                || SimpleJson.Parse(json) is not Dictionary<string, object> root
                || GetInt(root, "ProtocolVersion") != ProtocolVersion)
            {
                return null;
            }

            CorruptionRunSnapshot snapshot = new()
            {
                Seed = GetInt(root, "Seed"),
                ExpeditionId = GetString(root, "ExpeditionId"),
                Difficulty = GetString(root, "Difficulty"),
                PreGenerationReady = GetBool(root, "PreGenerationReady"),
                HasShownIntroUi = GetBool(root, "HasShownIntroUi"),
                BonusCorruptionsEarned = GetInt(root, "BonusCorruptionsEarned"),
                ActiveCorruptionIds = GetStringList(root, "ActiveCorruptionIds")
            };

            return new SnapshotMessage(snapshot, GetInt(root, "Revision"));
        }

        /// <summary>
        /// Same layout rules as SerializeSnapshot, with no string fields, so no escaping is needed.
        /// </summary>
        private static string SerializeRewardSnapshot(RewardProgressSnapshot snapshot, int revision)
        {
            StringBuilder builder = new();
            builder.Append("{\"ProtocolVersion\":");
            builder.Append(ProtocolVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"Revision\":");
            builder.Append(revision.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"Seed\":");
            builder.Append(snapshot.Seed.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"StateVersion\":");
            builder.Append(snapshot.StateVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"LandingRewardChoicesGranted\":");
            builder.Append(snapshot.LandingRewardChoicesGranted ? "true" : "false");
            builder.Append(",\"RewardCharge\":");
            builder.Append(snapshot.RewardCharge.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"RewardChargeRequired\":");
            builder.Append(snapshot.RewardChargeRequired.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"TotalRewardChoicesEarned\":");
            builder.Append(snapshot.TotalRewardChoicesEarned.ToString(CultureInfo.InvariantCulture));
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Missing numbers read as 0; a missing Seed yields 0, which the receiver discards.
        /// </summary>
        private static RewardSnapshotMessage? DeserializeRewardSnapshot(string json)
        {
            if (string.IsNullOrWhiteSpace(json)
                || SimpleJson.Parse(json) is not Dictionary<string, object> root
                || GetInt(root, "ProtocolVersion") != ProtocolVersion)
            {
                return null;
            }

            return new RewardSnapshotMessage(
                new RewardProgressSnapshot
                {
                    Seed = GetInt(root, "Seed"),
                    StateVersion = GetInt(root, "StateVersion"),
                    LandingRewardChoicesGranted = GetBool(root, "LandingRewardChoicesGranted"),
                    RewardCharge = GetInt(root, "RewardCharge"),
                    RewardChargeRequired = GetInt(root, "RewardChargeRequired"),
                    TotalRewardChoicesEarned = GetInt(root, "TotalRewardChoicesEarned")
                },
                GetInt(root, "Revision"));
        }

        /// <summary>
        /// Field order is fixed and ids are joined in list order, so the same cards in another
        /// order count as a change. E.g. seed 42, expedition A1, difficulty Hard, ready, not shown,
        /// 1 bonus, cards x and y gives "42|A1|Hard|1|0|1|x,y".
        /// </summary>
        private static string BuildSnapshotSignature(CorruptionRunSnapshot snapshot)
        {
            return snapshot.Seed.ToString(CultureInfo.InvariantCulture) + "|"
                + snapshot.ExpeditionId + "|"
                + snapshot.Difficulty + "|"
                + (snapshot.PreGenerationReady ? "1" : "0") + "|"
                + (snapshot.HasShownIntroUi ? "1" : "0") + "|"
                + snapshot.BonusCorruptionsEarned.ToString(CultureInfo.InvariantCulture) + "|"
                + string.Join(",", snapshot.ActiveCorruptionIds);
        }

        /// <summary>
        /// E.g. seed 7, version 3, landing granted, charge 40 of 100, 2 earned gives
        /// "7|3|1|40|100|2".
        /// </summary>
        private static string BuildRewardSnapshotSignature(RewardProgressSnapshot snapshot)
        {
            return snapshot.Seed.ToString(CultureInfo.InvariantCulture) + "|"
                + snapshot.StateVersion.ToString(CultureInfo.InvariantCulture) + "|"
                + (snapshot.LandingRewardChoicesGranted ? "1" : "0") + "|"
                + snapshot.RewardCharge.ToString(CultureInfo.InvariantCulture) + "|"
                + snapshot.RewardChargeRequired.ToString(CultureInfo.InvariantCulture) + "|"
                + snapshot.TotalRewardChoicesEarned.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or empty input becomes an empty string, so a null field is sent as "". Quote,
        /// backslash and the named control characters get short escapes, e.g. a tab becomes \t.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (char.IsControl(c))
                        {
                            builder.Append("\\u");
                            builder.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Accepts a real bool, a nonzero integer or double as true, or text that bool.TryParse
        /// reads as true; a missing key or other text gives false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> root, string key)
        {
            return root.TryGetValue(key, out object? value)
                ? value switch
                {
                    bool b => b,
                    long l => l != 0,
                    double d => Math.Abs(d) > double.Epsilon,
                    _ => bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out bool parsed) && parsed
                }
                : false;
        }

        /// <summary>
        /// Fractional doubles are truncated toward zero, e.g. 3.9 gives 3 and -2.5 gives -2; a
        /// missing key or unparsable text gives 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> root, string key)
        {
            return root.TryGetValue(key, out object? value)
                ? value switch
                {
                    int i => i,
                    long l => (int)l,
                    double d => (int)d,
                    _ => int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                        ? parsed
                        : 0
                }
                : 0;
        }

        /// <summary>
        /// Non-string values are converted with the invariant culture, e.g. the number 5 becomes
        /// "5"; a missing key gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> root, string key)
        {
            return root.TryGetValue(key, out object? value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Only a List&lt;object&gt; value is read; null, empty or whitespace entries are dropped
        /// and the rest keep their order.
        /// </summary>
        private static List<string> GetStringList(Dictionary<string, object> root, string key)
        {
            List<string> result = new();
            if (!root.TryGetValue(key, out object? value) || value is not List<object> list)
            {
                return result;
            }

            for (int i = 0; i < list.Count; i++)
            {
                string? text = Convert.ToString(list[i], CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.Add(text!);
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs the parsed snapshot with the revision read from the same message, so the receiver
        /// can order it.
        /// </summary>
        private sealed class SnapshotMessage
        {
            public SnapshotMessage(CorruptionRunSnapshot snapshot, int revision)
            {
                Snapshot = snapshot;
                Revision = revision;
            }

            public CorruptionRunSnapshot Snapshot { get; }
            public int Revision { get; }
        }

        private sealed class RewardSnapshotMessage
        {
            public RewardSnapshotMessage(RewardProgressSnapshot snapshot, int revision)
            {
                Snapshot = snapshot;
                Revision = revision;
            }

            public RewardProgressSnapshot Snapshot { get; }
            public int Revision { get; }
        }
    }

    /// <summary>
    /// Wire and event shape of reward progress; FromState copies six fields from the run state,
    /// mapping Version to StateVersion.
    /// </summary>
    public sealed class RewardProgressSnapshot
    {
        public int Seed { get; set; }
        public int StateVersion { get; set; }
        public bool LandingRewardChoicesGranted { get; set; }
        public int RewardCharge { get; set; }
        public int RewardChargeRequired { get; set; }
        public int TotalRewardChoicesEarned { get; set; }

        public static RewardProgressSnapshot FromState(RogueState state)
        {
            return new RewardProgressSnapshot
            {
                Seed = state.Seed,
                StateVersion = state.Version,
                LandingRewardChoicesGranted = state.LandingRewardChoicesGranted,
                RewardCharge = state.RewardCharge,
                RewardChargeRequired = state.RewardChargeRequired,
                TotalRewardChoicesEarned = state.TotalRewardChoicesEarned
            };
        }
    }
}
