// Stand-in for GTFO-API: NetworkAPI (free-sized events). Sent packets are recorded; nothing is delivered by itself.
using System;
using System.Collections.Generic;
using SNetwork;

namespace GTFO.API
{
    /// <summary>One packet a side sent: the event, the bytes, the target (null = everyone else) and the sender.</summary>
    public sealed class SentNetworkPacket
    {
        public string EventName;
        public byte[] Payload;
        public SNet_Player Target;
        public ulong SenderLookup;
    }

    /// <summary>
    /// Named events with byte payloads. Registering keeps the handler; invoking records the packet in
    /// SentPackets (the network would carry it to the target or to everyone else, never back to the sender).
    /// A test or host hands a packet to the other side with DeliverFreeSizedEvent.
    /// </summary>
    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> s_handlers = new Dictionary<string, Action<ulong, byte[]>>(StringComparer.Ordinal);

        public static List<SentNetworkPacket> SentPackets { get; } = new List<SentNetworkPacket>();

        public static bool IsEventRegistered(string eventName)
        {
            return eventName != null && s_handlers.ContainsKey(eventName);
        }

        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                throw new ArgumentException("An event needs a name.", nameof(eventName));
            }

            if (s_handlers.ContainsKey(eventName))
            {
                throw new InvalidOperationException("Event '" + eventName + "' is already registered.");
            }

            s_handlers[eventName] = onReceive;
        }

        /// <summary>Sends to every other player.</summary>
        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_ChannelType channelType)
        {
            Record(eventName, payload, null);
        }

        /// <summary>Sends to one player.</summary>
        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_Player target, SNet_ChannelType channelType)
        {
            Record(eventName, payload, target);
        }

        /// <summary>
        /// Hands bytes to the registered handler of eventName as if they came from the player with lookup
        /// senderLookup. False when nothing is registered under that name.
        /// </summary>
        public static bool DeliverFreeSizedEvent(string eventName, ulong senderLookup, byte[] payload)
        {
            if (eventName == null || !s_handlers.TryGetValue(eventName, out Action<ulong, byte[]> handler) || handler == null)
            {
                return false;
            }

            handler(senderLookup, payload);
            return true;
        }

        /// <summary>Hands a recorded packet to this side's handler, with the packet's sender.</summary>
        public static bool Deliver(SentNetworkPacket packet)
        {
            return packet != null && DeliverFreeSizedEvent(packet.EventName, packet.SenderLookup, packet.Payload);
        }

        private static void Record(string eventName, byte[] payload, SNet_Player target)
        {
            SentPackets.Add(new SentNetworkPacket
            {
                EventName = eventName,
                Payload = payload != null ? (byte[])payload.Clone() : new byte[0],
                Target = target,
                SenderLookup = SNet.LocalPlayer != null ? SNet.LocalPlayer.Lookup : 0UL
            });
        }
    }
}
