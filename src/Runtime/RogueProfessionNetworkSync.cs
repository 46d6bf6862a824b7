/*
 * Keeps every player's profession choice in step across the session over one free-sized network
 * event that carries a small JSON payload. Tick, called with the current time, resends the local
 * pick every two seconds through SendLocalSelection. A client sends its pick to the host, while
 * the host stores its own pick and broadcasts it. OnBytesReceived parses incoming payloads and
 * stores them in RogueProfessionRuntime under the runtime's player id; on the host it also
 * rebroadcasts each accepted pick so clients learn each other's choices. Registration of the event
 * handler is retried on later sends until the network API accepts it.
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

namespace QualeTra.Runtime;

public static class RogueProfessionNetworkSync
{
    /// <summary>
    /// Both sides must agree on this event name and version; OnBytesReceived ignores any payload
    /// whose ProtocolVersion field is not 1.
    /// </summary>
    private const string EventName = "KRP.Profession.Selection.V1";
    private const int ProtocolVersion = 1;
    /// <summary>
    /// s_initialized only guards Initialize. s_registered records that the handler is in place, and
    /// it stays false after a failed attempt so later sends retry.
    /// </summary>
    private static bool s_initialized;
    private static bool s_registered;
    /// <summary>
    /// Time before which Tick sends nothing; it starts at 0, so the first Tick sends at once.
    /// </summary>
    private static float s_nextSendAt;

    public static void Initialize()
    {
        if (s_initialized)
            return;
        s_initialized = true;
        TryRegister();
    }

    /// <summary>
    /// With now = 10 the pick is sent and the next send waits until 12, so a lost packet or an
    /// unmapped peer is covered by a later copy.
    /// </summary>
    public static void Tick(float now)
    {
        Initialize();
        if (now < s_nextSendAt)
            return;
        s_nextSendAt = now + 2f;
        SendLocalSelection();
    }

    public static void SendLocalSelection()
    {
        // Nothing is sent until the event is registered and a profession has been picked locally.
        if (!TryRegister() || RogueProfessionRuntime.LocalProfession == RogueProfessionId.None)
            return;

        var lookup = RogueEventSync.GetLocalLookup();
        // A zero lookup means no network identity is known yet, and receivers reject zero anyway.
        if (lookup == 0)
            return;

        var payload = Encoding.UTF8.GetBytes(
            Serialize(lookup, RogueProfessionRuntime.LocalProfession));

        try
        {
            // The host is the authority, so it records its own pick directly and broadcasts it
            // instead of sending to itself.
            if (RogueEventSync.IsHostAuthority())
            {
                RogueProfessionRuntime.SetForPlayer(ToPlayerId(lookup), RogueProfessionRuntime.LocalProfession);
                NetworkAPI.InvokeFreeSizedEvent(
                    EventName,
                    payload,
                    SNet_ChannelType.GameOrderCritical);
                return;
            }

            // A client sends only to the current master; with no master the pick waits for the
            // next Tick.
            if (!SNet.HasMaster || SNet.Master == null)
                return;
            NetworkAPI.InvokeFreeSizedEvent(
                EventName,
                payload,
                SNet.Master,
                SNet_ChannelType.GameOrderCritical);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the periodic Tick keeps running.
            RogueLogger.Warning($"[Profession] Failed to synchronize profession selection: {ex.Message}");
        }
    }

    private static bool TryRegister()
    {
        if (s_registered)
            return true;
        try
        {
            // Checking IsEventRegistered first avoids a second registration when the API already
            // knows the name.
            if (!NetworkAPI.IsEventRegistered(EventName))
                NetworkAPI.RegisterFreeSizedEvent(EventName, OnBytesReceived);
            s_registered = true;
            return true;
        }
        catch (Exception ex)
        {
            // Returning false makes SendLocalSelection skip this round; its next call tries to
            // register again.
            RogueLogger.Warning($"[Profession] Network API is not ready; profession sync will retry. {ex.Message}");
            return false;
        }
    }

    private static void OnBytesReceived(ulong sender, byte[] bytes)
    {
        try
        {
            // Clients accept packets only from the current host, while the host accepts them from
            // any peer.
            if (!RogueEventSync.IsHostAuthority() && !RogueEventSync.IsFromCurrentHost(sender))
                return;

            // A null byte array parses as an empty string; anything that is not a JSON object, or
            // has another protocol version, is dropped.
            var root = SimpleJson.Parse(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>())) as Dictionary<string, object>;
            if (root == null || GetInt(root, "ProtocolVersion") != ProtocolVersion)
                return;
            // On the host a nonzero sender wins over the PlayerLookup field, so a peer can only set
            // its own profession; a client reads the field, since the host passes on every pick.
            var lookup = sender != 0 && RogueEventSync.IsHostAuthority() ? sender : GetUlong(root, "PlayerLookup");
            var profession = (RogueProfessionId)GetInt(root, "Profession");
            // Zero lookups and None or undefined enum values are dropped, for example a Profession
            // field of 7.
            if (lookup == 0 || profession == RogueProfessionId.None || !Enum.IsDefined(typeof(RogueProfessionId), profession))
                return;

            RogueProfessionRuntime.SetForPlayer(ToPlayerId(lookup), profession);
            // The host rebroadcasts the accepted pick with the resolved lookup, so clients learn
            // peer choices through the host.
            if (RogueEventSync.IsHostAuthority())
            {
                var echoedPayload = Encoding.UTF8.GetBytes(Serialize(lookup, profession));
                NetworkAPI.InvokeFreeSizedEvent(
                    EventName,
                    echoedPayload,
                    SNet_ChannelType.GameOrderCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Warning($"[Profession] Failed to receive profession selection: {ex.Message}");
        }
    }

    // Professions are kept under the runtime's player id (slot + 1), so a network lookup is
    // mapped through that player's agent; without an agent yet, the next resend tries again.
    private static ulong ToPlayerId(ulong lookup)
    {
        for (int i = 0; i < Player.PlayerManager.PlayerAgentsInLevel.Count; i++)
        {
            var player = Player.PlayerManager.PlayerAgentsInLevel[i];
            if (player != null && RogueEventSync.GetLookup(player.Owner) == lookup)
                return RogueGameplayRuntime.GetPlayerId(player);
        }

        return 0;
    }

    /// <summary>
    /// Hand-built JSON with invariant number formatting; lookup 42 with Marksman gives
    /// {"ProtocolVersion":1,"PlayerLookup":42,"Profession":2}.
    /// </summary>
    private static string Serialize(ulong lookup, RogueProfessionId profession)
    {
        return "{" +
               $"\"ProtocolVersion\":{ProtocolVersion.ToString(CultureInfo.InvariantCulture)}," +
               $"\"PlayerLookup\":{lookup.ToString(CultureInfo.InvariantCulture)}," +
               $"\"Profession\":{((int)profession).ToString(CultureInfo.InvariantCulture)}" +
               "}";
    }

    /// <summary>
    /// Reads a numeric field whatever type the parser produced: doubles truncate toward zero (3.7
    /// becomes 3), strings are parsed, and a missing or unparsable value gives 0, which fails both
    /// the version check and the profession check.
    /// </summary>
    private static int GetInt(Dictionary<string, object> root, string key)
    {
        if (!root.TryGetValue(key, out var raw))
            return 0;
        return raw switch
        {
            int n => n,
            long n => (int)n,
            double n => (int)n,
            _ => int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out var n) ? n : 0
        };
    }

    /// <summary>
    /// Same approach for unsigned ids: negative long or double values and anything unparsable
    /// become 0, which OnBytesReceived rejects.
    /// </summary>
    private static ulong GetUlong(Dictionary<string, object> root, string key)
    {
        if (!root.TryGetValue(key, out var raw))
            return 0;
        return raw switch
        {
            ulong n => n,
            long n => n >= 0 ? (ulong)n : 0,
            double n => n >= 0 ? (ulong)n : 0,
            _ => ulong.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out var n) ? n : 0
        };
    }
}
