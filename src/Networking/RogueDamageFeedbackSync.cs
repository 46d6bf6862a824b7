/*
 * Decides who should see a card hit indicator and gets it to them. Report throttles per owner,
 * plays the indicator for a local owner, and on the host sends a 21-byte packet to a remote owner.
 * On the receiving client, OnReceived checks the sender and owner id before calling Play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTFO.API;
using QualeTra.Core;
using QualeTra.Runtime;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Networking;

/// <summary>
/// Shows card-driven hit feedback to the player who dealt the damage: it is
/// played directly for the local player, and the host forwards it to the
/// owning client otherwise.
/// </summary>
internal static class RogueDamageFeedbackSync
{
    private const string EventName = "KRP.CardDamageFeedback.V1";
    /// <summary>
    /// Minimum time in seconds between non-kill hit indicators for one owner, measured with
    /// Time.time.
    /// </summary>
    private const float HitInterval = 0.08f;
    private static bool s_registered;
    /// <summary>
    /// Next allowed hit time for each owner id; Reset clears it.
    /// </summary>
    private static readonly Dictionary<ulong, float> NextHitAt = new();

    /// <summary>
    /// Handles registration only: after it succeeds, later calls return at once, and failures are
    /// logged at most every 5 s and retried on the next call.
    /// </summary>
    internal static void Tick()
    {
        if (s_registered)
        {
            return;
        }
        try
        {
            if (!NetworkAPI.IsEventRegistered(EventName))
            {
                NetworkAPI.RegisterFreeSizedEvent(EventName, OnReceived);
            }

            s_registered = true;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "CardDamageFeedbackRegister",
                "[CardDamageFeedback] Registration deferred: " + ex.Message,
                5f);
        }
    }

    internal static void Report(PlayerAgent owner, Vector3 position, bool willKill)
    {
        if (owner == null)
        {
            return;
        }

        ulong ownerId = RogueGameplayRuntime.GetPlayerId(owner);
        if (ownerId == 0UL)
        {
            return;
        }

        float now = Time.time;
        // Kills bypass the throttle, and every accepted report pushes the next allowed hit 0.08 s
        // forward. Example: hits at t = 1.00 and 1.05 play only the first; a hit at 1.09 plays.
        if (!willKill && NextHitAt.TryGetValue(ownerId, out float nextAt) && now < nextAt)
        {
            return;
        }
        NextHitAt[ownerId] = now + HitInterval;

        if (RogueGameplayRuntime.IsLocalPlayer(owner))
        {
            Play(position, willKill);
            return;
        }

        // Only the host forwards feedback for remote owners, and only when the owner has a network
        // player to send to.
        if (!RogueEventSync.IsHostAuthority() || owner.Owner == null)
        {
            return;
        }

        // Registration is tried here as well, so a report can be sent even if no earlier Tick
        // registered the event.
        Tick();
        if (!s_registered)
        {
            return;
        }

        try
        {
            using MemoryStream memory = new(32);
            using BinaryWriter writer = new(memory);
            // An 8-byte id, three 4-byte floats and a 1-byte bool make 21 bytes, the exact length
            // OnReceived requires.
            writer.Write(ownerId);
            writer.Write(position.x);
            writer.Write(position.y);
            writer.Write(position.z);
            writer.Write(willKill);
            NetworkAPI.InvokeFreeSizedEvent(
                EventName,
                memory.ToArray(),
                owner.Owner,
                SNet_ChannelType.NonCritical);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "CardDamageFeedbackSend",
                "[CardDamageFeedback] Failed to send feedback: " + ex.Message,
                5f);
        }
    }

    private static void OnReceived(ulong sender, byte[] bytes)
    {
        if (!RogueEventSync.IsFromCurrentHost(sender) || bytes == null || bytes.Length != 21)
        {
            return;
        }

        try
        {
            using MemoryStream memory = new(bytes);
            using BinaryReader reader = new(memory);
            ulong ownerId = reader.ReadUInt64();
            Vector3 position = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            bool willKill = reader.ReadBoolean();
            // Packets carrying another player's id are ignored.
            PlayerAgent local = RogueGameplayRuntime.TryGetLocalPlayer()!;
            if (local != null && RogueGameplayRuntime.GetPlayerId(local) == ownerId)
            {
                Play(position, willKill);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "CardDamageFeedbackReceive",
                "[CardDamageFeedback] Failed to read feedback: " + ex.Message,
                5f);
        }
    }

    private static void Play(Vector3 position, bool willKill)
    {
        try
        {
            CrosshairGuiLayer crosshair = GuiManager.CrosshairLayer;
            if (crosshair is null)
            {
                return;
            }

            crosshair.ShowHitIndicator(position, false, false, false);
            if (willKill)
            {
                crosshair.ShowDeathIndicator(position);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "CardDamageFeedbackPlay",
                "[CardDamageFeedback] Native indicator failed: " + ex.Message,
                5f);
        }
    }

    internal static void Reset()
    {
        NextHitAt.Clear();
    }
}
