/*
 * Gates the KRP feature on whether every non-bot lobby player has the mod, polled through Tick.
 * Each client periodically sends the host a small JSON hello. The host collects sender IDs in a
 * shared set, trims that set to the current lobby, and recomputes a single run-enabled flag. It
 * applies that flag locally through KrpFeatureGate and broadcasts it to all clients as a numbered
 * JSON state. Clients apply a state only when it comes from the current host. Membership work runs
 * once per second, and only in lobby and level-start game states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GTFO.API;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Networking;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime
{
    // The host enables KRP for the run only when every real lobby player has
    // announced an installed KRP. Otherwise the run stays plain GTFO, and the
    // host broadcasts the resulting state to all clients.
    public static class KrpLobbyConsentSync
    {
        /// <summary>
        /// Both ends must register these exact event names. Messages are also dropped by the
        /// deserializers unless their ProtocolVersion equals ProtocolVersion.
        /// </summary>
        private const string PresenceEventName = "KRP.LobbyPresence.Hello.V1";
        private const string StateEventName = "KRP.LobbyPresence.State.V1";
        private const int ProtocolVersion = 1;
        private const float MembershipCheckIntervalSeconds = 1f;
        private const float ClientHelloIntervalSeconds = 2f;

        /// <summary>
        /// Lookup IDs of players known to have KRP. The local player is always added. Only the host
        /// adds remote IDs and prunes the set to the lobby.
        /// </summary>
        private static readonly HashSet<ulong> PresentByLookup = new HashSet<ulong>();
        private static bool s_initialized;
        private static bool s_registered;
        private static bool s_registrationFailureLogged;
        /// <summary>
        /// These two fields let BroadcastState skip an unforced send when the flag matches the last
        /// value sent.
        /// </summary>
        private static bool s_hasBroadcastState;
        private static bool s_lastBroadcastRunEnabled;
        private static float s_nextMembershipCheckAt;
        private static float s_nextClientHelloAt;
        private static string s_lastLobbySignature = string.Empty;
        /// <summary>
        /// Incremented once per broadcast attempt. Receivers only use it inside the source label
        /// passed to SetRunEnabled.
        /// </summary>
        private static int s_revision;

        /// <summary>
        /// Idempotent, so Tick can call it every frame.
        /// </summary>
        public static void Initialize()
        {
            if (s_initialized)
            {
                return;
            }

            s_initialized = true;
            TrackLocalPresence();
            RogueLogger.Info("[KRP Gate] Automatic lobby presence mode initialized.");
        }

        /// <summary>
        /// Call this regularly with a time in seconds. Each call retries network registration until
        /// it succeeds, so no separate startup step is needed.
        /// </summary>
        public static void Tick(float now)
        {
            Initialize();
            TryRegister();
            TrackLocalPresence();

            // Clients resend the hello every two seconds in any game state. This lets the host add
            // them again after a prune or a late registration.
            if (!IsHostAuthority() && now >= s_nextClientHelloAt)
            {
                s_nextClientHelloAt = now + ClientHelloIntervalSeconds;
                SendHello();
            }

            // The next-check time only advances when the lobby-state test passes, so checking
            // resumes immediately when a lobby state is re-entered.
            if (now < s_nextMembershipCheckAt || !IsLobbyPresenceState())
            {
                return;
            }

            s_nextMembershipCheckAt = now + MembershipCheckIntervalSeconds;
            if (IsHostAuthority())
            {
                // Pruning comes before the signature check, so players who left no longer count as
                // present. They are counted again on their next hello.
                PrunePresenceToLobby();
            }
            // The signature is the sorted lookups joined by "|". For example, players 30 and 12
            // give "12|30", so reordering the lobby list is not a change.
            string signature = BuildLobbySignature();
            if (!string.Equals(signature, s_lastLobbySignature, StringComparison.Ordinal))
            {
                s_lastLobbySignature = signature;
                RogueLogger.Info("[KRP Gate] Lobby membership changed. Rechecking KRP installation presence. Signature=" + signature);
                // On a client, RecalculateEffectiveState returns immediately, so a membership
                // change there only updates the signature and logs.
                RecalculateEffectiveState("LobbyMembership", IsHostAuthority(), forceBroadcast: true);
                return;
            }

            // Recheck periodically while authoritative.
            if (IsHostAuthority())
            {
                // This recheck is unforced, so a broadcast happens only when the computed flag
                // differs from the last one sent.
                RecalculateEffectiveState("HostTick", broadcast: true, forceBroadcast: false);
            }
        }

        /// <summary>
        /// Returns true once both events are registered. The IsEventRegistered checks let a retry
        /// register only the missing event. On an exception it returns false, logs one warning
        /// ever, and Tick retries on the next call.
        /// </summary>
        private static bool TryRegister()
        {
            if (s_registered)
            {
                return true;
            }

            try
            {
                if (!NetworkAPI.IsEventRegistered(PresenceEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(PresenceEventName, OnPresenceBytesReceived);
                }
                if (!NetworkAPI.IsEventRegistered(StateEventName))
                {
                    NetworkAPI.RegisterFreeSizedEvent(StateEventName, OnStateBytesReceived);
                }
                // This flag is set before SendHello runs, so SendHello's own TryRegister call
                // returns true immediately instead of recursing.
                s_registered = true;
                RogueLogger.Info("[KRP Gate] Lobby presence network events registered.");
                TrackLocalPresence();
                // Right after registration, the host pushes a forced state and a client announces
                // itself, so neither side waits for the next timer.
                if (IsHostAuthority())
                {
                    RecalculateEffectiveState("NetworkRegistered", broadcast: true, forceBroadcast: true);
                }
                else
                {
                    SendHello();
                }
                return true;
            }
            catch (Exception exception)
            {
                if (!s_registrationFailureLogged)
                {
                    s_registrationFailureLogged = true;
                    RogueLogger.Warning("[KRP Gate] Network API is not ready; lobby presence sync will retry. " + exception.Message);
                }
                return false;
            }
        }

        private static void SendHello()
        {
            // Hellos go only to the master. Hosts never send one, and nothing is sent while there
            // is no master.
            if (!TryRegister() || IsHostAuthority() || !SNet.HasMaster || SNet.Master == null)
            {
                return;
            }

            try
            {
                ulong lookup = GetLocalLookup();
                byte[] body = Encoding.UTF8.GetBytes(SerializeHello(lookup));
                NetworkAPI.InvokeFreeSizedEvent(PresenceEventName, body, SNet.Master, SNet_ChannelType.GameNonCritical);
            }
            catch (Exception exception)
            {
                RogueLogger.Warning("[KRP Gate] Failed to announce KRP installation presence: " + exception.Message);
            }
        }

        private static void OnPresenceBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                // Only the host tracks remote presence, so clients ignore hellos.
                if (!IsHostAuthority())
                {
                    return;
                }
                ulong lookup = DeserializeHello(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()));
                // The transport sender ID takes precedence. The payload lookup is used only when
                // the sender is 0, and the message is ignored if both are 0.
                ulong effectiveLookup = sender != 0UL ? sender : lookup;
                if (effectiveLookup == 0UL)
                {
                    return;
                }

                // HashSet.Add returns false for an ID already present, so the repeated two-second
                // hellos cause no recompute or broadcast.
                if (PresentByLookup.Add(effectiveLookup))
                {
                    RogueLogger.Info($"[KRP Gate] KRP installation presence received. Lookup={effectiveLookup}");
                    RecalculateEffectiveState("PresenceReceived", broadcast: true, forceBroadcast: true);
                }
            }
            catch (Exception exception)
            {
                RogueLogger.Warning("[KRP Gate] Failed to receive KRP installation presence: " + exception.Message);
            }
        }

        private static void OnStateBytesReceived(ulong sender, byte[] bytes)
        {
            try
            {
                // The result is null for empty or whitespace text, for JSON that is not an object,
                // and for a ProtocolVersion mismatch.
                PresenceState? state = DeserializeState(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()));
                if (!state.HasValue)
                {
                    return;
                }

                // Do not trust a State message that did not come from the current
                // SNetwork host.
                if (!IsHostAuthority() && !IsFromCurrentHost(sender))
                {
                    return;
                }

                // The revision is not compared with earlier states. Each accepted state is applied
                // as received.
                KrpFeatureGate.SetRunEnabled(state.Value.RunEnabled, $"LobbyPresenceState:{sender}:{state.Value.Revision}");
            }
            catch (Exception exception)
            {
                RogueLogger.Warning("[KRP Gate] Failed to receive lobby presence state: " + exception.Message);
            }
        }

        /// <summary>
        /// Host-only. The flag is applied locally before any broadcast, so the host's own gate
        /// never waits on the network.
        /// </summary>
        private static void RecalculateEffectiveState(string source, bool broadcast, bool forceBroadcast = false)
        {
            if (!IsHostAuthority())
            {
                return;
            }
            bool runEnabled = AreAllLobbyPlayersPresent();
            KrpFeatureGate.SetRunEnabled(runEnabled, source);
            if (broadcast)
            {
                BroadcastState(runEnabled, source, forceBroadcast);
            }
        }

        private static void BroadcastState(bool runEnabled, string source, bool force)
        {
            if (!TryRegister())
            {
                return;
            }
            // An unforced call with an unchanged flag sends nothing. Membership changes, new
            // presence and registration pass force to resend anyway.
            if (!force && s_hasBroadcastState && s_lastBroadcastRunEnabled == runEnabled)
            {
                return;
            }

            try
            {
                s_hasBroadcastState = true;
                s_lastBroadcastRunEnabled = runEnabled;
                s_revision++;
                byte[] body = Encoding.UTF8.GetBytes(SerializeState(runEnabled, s_revision));
                // No target player is given, so the state goes to all peers. For example, the
                // third broadcast carries Revision 3.
                NetworkAPI.InvokeFreeSizedEvent(StateEventName, body, SNet_ChannelType.GameNonCritical);
                RogueLogger.Info($"[KRP Gate] Broadcast automatic lobby presence state. RunEnabled={runEnabled} Revision={s_revision} Source={source}");
            }
            catch (Exception exception)
            {
                RogueLogger.Warning("[KRP Gate] Failed to broadcast lobby presence state: " + exception.Message);
            }
        }

        /// <summary>
        /// The host adds itself first. An empty player list or any player with lookup 0 yields
        /// false. For example, with host A present, client B announced and client C silent, the
        /// result is false.
        /// </summary>
        private static bool AreAllLobbyPlayersPresent()
        {
            TrackLocalPresence();
            List<SNet_Player> players = GetLobbyPlayers();
            if (players.Count == 0)
            {
                return false;
            }

            for (int index = 0; index < players.Count; index++)
            {
                ulong lookup = GetLookup(players[index]);
                if (lookup == 0UL || !PresentByLookup.Contains(lookup))
                {
                    return false;
                }
            }
            return true;
        }

        private static void TrackLocalPresence()
        {
            ulong local = GetLocalLookup();
            if (local != 0UL)
            {
                PresentByLookup.Add(local);
            }
        }

        /// <summary>
        /// An empty list returns early, so a failed enumeration cannot wipe all known presence.
        /// </summary>
        private static void PrunePresenceToLobby()
        {
            List<SNet_Player> players = GetLobbyPlayers();
            if (players.Count == 0)
            {
                return;
            }
            HashSet<ulong> active = new HashSet<ulong>();
            for (int index = 0; index < players.Count; index++)
            {
                ulong lookup = GetLookup(players[index]);
                if (lookup != 0UL)
                {
                    active.Add(lookup);
                }
            }
            // Removes every ID not found among the current lobby players' lookups.
            PresentByLookup.RemoveWhere(lookup => !active.Contains(lookup));
        }

        /// <summary>
        /// When offline or outside a lobby, only the local player is listed, so a solo host counts
        /// just itself. Bots are skipped and never need to announce. If enumeration throws, the
        /// players collected so far are returned.
        /// </summary>
        private static List<SNet_Player> GetLobbyPlayers()
        {
            List<SNet_Player> players = new List<SNet_Player>();
            try
            {
                if (!SNet.IsOnline || !SNet.IsInLobby || SNet.LobbyPlayers == null)
                {
                    if (SNet.HasLocalPlayer && SNet.LocalPlayer != null)
                    {
                        players.Add(SNet.LocalPlayer);
                    }
                    return players;
                }

                Il2CppSystem.Collections.Generic.List<SNet_Player> il2cppPlayers = SNet.LobbyPlayers;
                for (int index = 0; index < il2cppPlayers.Count; index++)
                {
                    SNet_Player player = il2cppPlayers[index];
                    if (player != null && !player.IsBot)
                    {
                        players.Add(player);
                    }
                }
            }
            catch (Exception exception)
            {
                RogueLogger.Warning("[KRP Gate] Failed to enumerate lobby players: " + exception.Message);
            }
            return players;
        }

        private static string BuildLobbySignature()
        {
            List<ulong> values = new List<ulong>();
            List<SNet_Player> players = GetLobbyPlayers();
            for (int index = 0; index < players.Count; index++)
            {
                ulong lookup = GetLookup(players[index]);
                if (lookup != 0UL)
                {
                    values.Add(lookup);
                }
            }
            values.Sort();
            return string.Join("|", values);
        }

        private static bool IsHostAuthority()
        {
            return RogueEventSync.IsHostAuthority();
        }

        private static bool IsLobbyPresenceState()
        {
            try
            {
                // Outside these states, membership checks and host rechecks stop, so the last
                // applied flag holds during play.
                return GameStateManager.CurrentStateName == eGameStateName.Lobby
                       || GameStateManager.CurrentStateName == eGameStateName.Generating
                       || GameStateManager.CurrentStateName == eGameStateName.ReadyToStartLevel
                       || GameStateManager.CurrentStateName == eGameStateName.ReadyToStopElevatorRide
                       || GameStateManager.CurrentStateName == eGameStateName.StopElevatorRide;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsFromCurrentHost(ulong sender)
        {
            return RogueEventSync.IsFromCurrentHost(sender);
        }

        private static ulong GetLocalLookup()
        {
            return RogueEventSync.GetLocalLookup();
        }

        private static ulong GetLookup(SNet_Player player)
        {
            return RogueEventSync.GetLookup(player);
        }

        private static string SerializeHello(ulong lookup)
        {
            // The JSON is built by hand with invariant culture, e.g.
            // {"ProtocolVersion":1,"PlayerLookup":42}, so digits never depend on the locale.
            return "{\"ProtocolVersion\":" + ProtocolVersion.ToString(CultureInfo.InvariantCulture)
                   + ",\"PlayerLookup\":" + lookup.ToString(CultureInfo.InvariantCulture) + "}";
        }

        private static string SerializeState(bool runEnabled, int revision)
        {
            return "{\"ProtocolVersion\":" + ProtocolVersion.ToString(CultureInfo.InvariantCulture)
                   + ",\"RunEnabled\":" + (runEnabled ? "true" : "false")
                   + ",\"Revision\":" + revision.ToString(CultureInfo.InvariantCulture) + "}";
        }

        private static ulong DeserializeHello(string json)
        {
            // Returns 0 for unparsable input or a version mismatch, and OnPresenceBytesReceived
            // then falls back to the sender ID.
            if (string.IsNullOrWhiteSpace(json) || !(SimpleJson.Parse(json) is Dictionary<string, object> root) || GetInt(root, "ProtocolVersion") != ProtocolVersion)
            {
                return 0UL;
            }
            return GetUlong(root, "PlayerLookup");
        }

        private static PresenceState? DeserializeState(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || !(SimpleJson.Parse(json) is Dictionary<string, object> root) || GetInt(root, "ProtocolVersion") != ProtocolVersion)
            {
                return null;
            }
            // Missing fields become false and 0 through the helpers below.
            return new PresenceState(GetBool(root, "RunEnabled"), GetInt(root, "Revision"));
        }

        private readonly struct PresenceState
        {
            public PresenceState(bool runEnabled, int revision)
            {
                RunEnabled = runEnabled;
                Revision = revision;
            }

            public bool RunEnabled { get; }
            public int Revision { get; }
        }

        private static bool GetBool(Dictionary<string, object> root, string key)
        {
            // Accepts a JSON bool, a nonzero integer, a nonzero double, or a string that parses as
            // "true". A missing key gives false.
            return root.TryGetValue(key, out object value)
                   && (value is bool booleanValue ? booleanValue
                       : value is long longValue ? longValue != 0L
                       : value is double doubleValue ? Math.Abs(doubleValue) > double.Epsilon
                       : bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out bool parsed) && parsed);
        }

        private static int GetInt(Dictionary<string, object> root, string key)
        {
            // Long and double values are truncated by cast, so 2.9 gives 2. A missing or
            // unparsable value gives 0, which fails the version check.
            return !root.TryGetValue(key, out object value) ? 0
                : value is int intValue ? intValue
                : value is long longValue ? (int)longValue
                : value is double doubleValue ? (int)doubleValue
                : int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
        }

        private static ulong GetUlong(Dictionary<string, object> root, string key)
        {
            // Negative long or double values clamp to 0, so -5 gives 0. The callers then treat 0
            // as having no lookup.
            return !root.TryGetValue(key, out object value) ? 0UL
                : value is ulong ul ? ul
                : value is long l ? (ulong)Math.Max(0L, l)
                : value is double d ? d >= 0 ? (ulong)d : 0UL
                : ulong.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong parsed) ? parsed : 0UL;
        }
    }
}
