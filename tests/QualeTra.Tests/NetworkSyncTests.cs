/*
 * Checks the plug-in's network events: lobby presence and the run gate, corruption and reward
 * snapshots with their requests, active-skill batches that the host runs and relays, card damage
 * feedback, and the profession, chain-lightning and sprite-healing events. Packets caught in
 * NetworkAPI.SentPackets are fetched with Sent, which also checks that the current local player
 * sent them, and are handed on with NetworkAPI.Deliver. Before each real delivery, DeliverBroken
 * offers the packet from a stranger, with protocol version 99 and cut to half length, and the
 * tests assert that these change nothing. View switches the local player while keeping s_host as
 * master, and every test returns to the host's view in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GTFO.API;
using Player;
using QualeTra.Corruption;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using SNetwork;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>
    /// One process plays both sides: SNet.LocalPlayer (and the local agent) is switched between the host and a
    /// client, and the bytes one side sent are handed to the other side's handler with the sender's lookup.
    /// Where both sides share a static store, the receiving side's copy is cleared first, as a fresh peer's
    /// would be.
    /// </summary>
    public class NetworkSyncTests
    {
        // Network lookups are account ids, unlike the plug-in's player ids (slot + 1).
        private static readonly SNet_Player Client = new SNet_Player { Lookup = 76561198000000002UL };
        /// <summary>
        /// Stranger is never added to the lobby; it serves only as a sender whose packets must be
        /// ignored.
        /// </summary>
        private static readonly SNet_Player Stranger = new SNet_Player { Lookup = 76561198000000003UL };
        /// <summary>
        /// Each test sets s_host from game.HostPlayer before calling View, which always makes it
        /// SNet.Master.
        /// </summary>
        private static SNet_Player s_host;

        [Fact]
        public void TheRunTurnsOnWhenEveryHumanHasThePluginAndClientsTakeTheGateOnlyFromTheHost()
        {
            var game = TestHost.Fresh();
            s_host = game.HostPlayer;
            // A bot is added with the client, so the gate must wait only for the client's hello,
            // not for the bot.
            var bot = new SNet_Player { IsBot = true };
            try
            {
                game.EnterLobby();
                SNet.LobbyPlayers.Add(Client);
                SNet.LobbyPlayers.Add(bot);
                // After 90 frames the client has not been heard from, so the gate is off and the
                // host broadcasts a state with RunEnabled false (null target: everyone).
                game.Frames(90);
                Assert.False(KrpFeatureGate.IsRunEnabled);
                var off = Sent("KRP.LobbyPresence.State.V1", null);
                Assert.Contains("\"RunEnabled\":false", Text(off));

                // A client says hello to the host at most every two seconds.
                View(Client);
                // The 150 frames in the client's view give it time to send at least one hello;
                // Sent keeps the last one.
                game.Frames(150);
                var hello = Sent("KRP.LobbyPresence.Hello.V1", s_host);
                View(s_host);
                // The client's own presence, tracked while this process played the client, is not the host's.
                PresentLookups().Remove(Client.Lookup);
                // The hello has not been delivered yet, so 70 more frames leave the gate off.
                game.Frames(70);
                Assert.False(KrpFeatureGate.IsRunEnabled);

                // Only delivering the hello turns the gate on, and the host then broadcasts a
                // RunEnabled state.
                NetworkAPI.Deliver(hello);
                Assert.True(KrpFeatureGate.IsRunEnabled);
                var on = Sent("KRP.LobbyPresence.State.V1", null);

                // In the client's view the host's earlier off state turns the gate off. The on
                // state from Stranger, with version 99 or cut short, leaves it off, and only the
                // host's real packet turns it on.
                View(Client);
                NetworkAPI.Deliver(off);
                Assert.False(KrpFeatureGate.IsRunEnabled);
                DeliverBroken(on, Stranger);
                Assert.False(KrpFeatureGate.IsRunEnabled);
                NetworkAPI.Deliver(on);
                Assert.True(KrpFeatureGate.IsRunEnabled);
            }
            finally
            {
                // Back as host, the client and the bot leave the lobby; once 90 frames have
                // passed, only the host is left.
                View(s_host);
                SNet.LobbyPlayers.Remove(Client);
                SNet.LobbyPlayers.Remove(bot);
                game.Frames(90);
            }

            // This sits after finally, so it runs only when the body passed: with the host alone,
            // the gate must be on again.
            Assert.True(KrpFeatureGate.IsRunEnabled);
        }

        [Fact]
        public void CorruptionAndRewardSnapshotsGoToTheClientAndItsRequestsAreAnswered()
        {
            var game = TestHost.Fresh();
            s_host = game.HostPlayer;
            // Each side reads these same objects in this one process, so what the client's F10
            // wipes is the host's data too; the host's values are saved first.
            var corruptions = CardPlay.Field<CorruptionCardManager>("_corruptions");
            var state = CardPlay.Session.State;
            try
            {
                EnterLevel(game);
                var hostCards = corruptions.State.ActiveCorruptions.Select(c => c.Id).ToList();
                (int seed, int earned) = (state.Seed, state.TotalRewardChoicesEarned);
                Assert.NotEmpty(hostCards);
                // A non-zero seed keeps the host's value apart from the 0 that the wipe leaves.
                Assert.NotEqual(0, seed);
                var cardsSnapshot = Sent("KRP.CorruptionSnapshot.V1", null);
                var rewardSnapshot = Sent("KRP.RewardProgressSnapshot.V1", null);
                Assert.Contains("\"LandingRewardChoicesGranted\":true", Text(rewardSnapshot));

                // The client's own copy starts empty (F10 wipes it); it then asks the host for both.
                View(Client);
                // Clearing first means the requests found below can only come from the client's
                // view.
                NetworkAPI.SentPackets.Clear();
                game.Press(KeyCode.F10);
                game.Frames(30);
                Assert.Empty(corruptions.State.ActiveCorruptions);
                Assert.Equal(0, state.Seed);
                var cardsRequest = Sent("KRP.CorruptionSnapshot.Request.V1", s_host);
                var rewardRequest = Sent("KRP.RewardProgressSnapshot.Request.V1", s_host);

                // Broken snapshots must leave the wiped state as it is: no cards and seed 0.
                DeliverBroken(cardsSnapshot, Stranger);
                DeliverBroken(rewardSnapshot, Stranger);
                Assert.Empty(corruptions.State.ActiveCorruptions);
                Assert.Equal(0, state.Seed);
                NetworkAPI.Deliver(cardsSnapshot);
                NetworkAPI.Deliver(rewardSnapshot);
                // The ids must come back in the host's order, and the seed, the landing grant and
                // the earned count must match.
                Assert.Equal(hostCards, corruptions.State.ActiveCorruptions.Select(c => c.Id));
                Assert.Equal((seed, true, earned), (state.Seed, state.LandingRewardChoicesGranted, state.TotalRewardChoicesEarned));

                View(s_host);
                NetworkAPI.SentPackets.Clear();
                // A null stranger skips the stranger delivery, so only the version-99 and cut
                // requests are tried here, and they must send nothing.
                DeliverBroken(cardsRequest, null);
                DeliverBroken(rewardRequest, null);
                Assert.Empty(NetworkAPI.SentPackets);
                NetworkAPI.Deliver(cardsRequest);
                NetworkAPI.Deliver(rewardRequest);
                // Joining the ids with "\",\"" gives the inner part of a JSON string array; for
                // ids a and b the text must contain a","b.
                Assert.Contains(string.Join("\",\"", hostCards), Text(Sent("KRP.CorruptionSnapshot.V1", null)));
                Assert.Contains("\"Seed\":" + seed, Text(Sent("KRP.RewardProgressSnapshot.V1", null)));
            }
            finally
            {
                View(s_host);
                game.LeaveLevel();
            }
        }

        [Fact]
        public void AClientsSkillRunsOnTheHostWhichRelaysItAndSendsBackDamageFeedback()
        {
            var game = TestHost.Fresh();
            s_host = game.HostPlayer;
            // It stays null until JoinClient succeeds, so LeaveWithClient can skip the destroy.
            PlayerAgent clientAgent = null;
            try
            {
                EnterLevel(game);
                var hostAgent = game.LocalPlayer;
                clientAgent = JoinClient(hostAgent);

                // The client picks Emergency Pulse and fires it: config and trigger go to the host in batches.
                View(Client, clientAgent);
                NetworkAPI.SentPackets.Clear();
                // Two frames let the card's config go out, and armed holds those batches.
                // SentPackets is not cleared before G, so batches holds the config batches as well
                // as the trigger batches.
                CardPlay.Pick("TempHealthPulse");
                game.Frames(2);
                var armed = SkillBatches();
                game.Press(KeyCode.G);
                game.Frames(2);
                var batches = SkillBatches();
                Assert.NotEmpty(armed);
                Assert.All(batches, p => Assert.Equal(s_host, p.Target));

                // The host's process knows nothing of the pulse yet. Holding the client's config, the host, who
                // lacks the card, presses the key: the pulse stays the client's.
                View(s_host, hostAgent);
                // Both runtimes are reset so the host's view starts without the pulse state set
                // while this process played the client.
                RogueTempHealthPulseRuntime.Reset();
                TempHealthRuntime.Reset();
                // With the client's config in hand the host presses G itself and must gain no temp
                // health, since it has not picked the card.
                armed.ForEach(p => NetworkAPI.Deliver(p));
                game.Press(KeyCode.G);
                Assert.False(TempHealthRuntime.TryGetLocalTempHealth(out _, out _, out _));

                // It runs the pulse for the client and relays it.
                RogueTempHealthPulseRuntime.Reset();
                NetworkAPI.SentPackets.Clear();
                // Version-99 and cut batches start nothing; the real batches then give
                // TryGetLocalTempHealth a 25 shield.
                batches.ForEach(p => DeliverBroken(p, null));
                Assert.False(TempHealthRuntime.TryGetLocalTempHealth(out _, out _, out _));
                batches.ForEach(p => NetworkAPI.Deliver(p));
                Assert.True(TempHealthRuntime.TryGetLocalTempHealth(out float shield, out _, out _));
                Assert.Equal(25f, shield);
                var relays = NetworkAPI.SentPackets.Where(p => p.EventName == "KRP.ActiveSkill.Sync.V2").ToList();
                // Each relay goes to everyone with byte 4 equal to 1, and the ushort read at
                // offset 5 adds up to 2 across the relays.
                Assert.All(relays, p => Assert.Equal((null, 1), (p.Target, p.Payload[4])));
                Assert.Equal(2, relays.Sum(p => BitConverter.ToUInt16(p.Payload, 5)));

                // Card damage that the host credits to the client shows the client's hit marker, and only there.
                var enemy = game.Enemies.First(e => e.Alive);
                // The tool damage is credited to the client's agent, so the host sends the
                // feedback only to Client.
                Assert.True(RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, clientAgent, 1f, 0f, 0u, "Test"));
                var feedback = Sent("KRP.CardDamageFeedback.V1", Client);
                var crosshair = GuiX.GuiManager.CrosshairLayer;
                int hits = crosshair.m_hitIndicatorCount;
                // Delivered in the host's own view the feedback adds no hit marker; in the
                // client's view the Stranger and broken copies add none, and the real one adds
                // exactly one, at the enemy's position.
                NetworkAPI.Deliver(feedback);
                Assert.Equal(hits, crosshair.m_hitIndicatorCount);
                View(Client, clientAgent);
                DeliverBroken(feedback, Stranger);
                Assert.Equal(hits, crosshair.m_hitIndicatorCount);
                NetworkAPI.Deliver(feedback);
                Assert.Equal(hits + 1, crosshair.m_hitIndicatorCount);
                Assert.Equal(enemy.Position, crosshair.m_lastHitPosition);
            }
            finally
            {
                LeaveWithClient(game, clientAgent);
            }
        }

        [Fact]
        public void AClientsFrenzyLashesOnTheHostThoughTheClientsClockRunsAhead()
        {
            var game = TestHost.Fresh();
            s_host = game.HostPlayer;
            PlayerAgent clientAgent = null;
            try
            {
                EnterLevel(game);
                var hostAgent = game.LocalPlayer;
                clientAgent = JoinClient(hostAgent);
                View(Client, clientAgent);
                NetworkAPI.SentPackets.Clear();
                CardPlay.Pick("ForbiddenAgitation");
                game.Frames(2);
                game.Press(KeyCode.G);
                // clock holds the bytes of the current time as a float, and ahead holds those of
                // the same time plus 1000 s.
                byte[] clock = BitConverter.GetBytes(Time.time), ahead = BitConverter.GetBytes(Time.time + 1000f);
                game.Frames(2);
                // The payloads are copied with ToArray, so the bytes rewritten below leave the
                // captured packets as they were.
                var batches = SkillBatches().Select(p => p.Payload.ToArray()).ToList();
                foreach (byte[] bytes in batches)
                {
                    // Every 4-byte window equal to clock is overwritten with ahead, so each
                    // timestamp taken at the G press now lies 1000 s in the future.
                    for (int i = 0; i + 4 <= bytes.Length; i++)
                    {
                        if (bytes.AsSpan(i, 4).SequenceEqual(clock))
                        {
                            ahead.CopyTo(bytes, i);
                        }
                    }
                }

                View(s_host, hostAgent);
                RogueForbiddenAgitationRuntime.Reset();
                NetworkAPI.SentPackets.Clear();
                // The rewritten batches come from the client's lookup. Within 30 frames the host
                // must still raise at least five ForbiddenAgitationStrike events.
                batches.ForEach(bytes => NetworkAPI.DeliverFreeSizedEvent("KRP.ActiveSkill.Sync.V2", Client.Lookup, bytes));
                game.Frames(30);
                Assert.True(ActiveSkillTests.SentEvents().Count(name => name == "ForbiddenAgitationStrike") >= 5);
            }
            finally
            {
                LeaveWithClient(game, clientAgent);
            }
        }

        [Fact]
        public void AClientsProfessionLightningAndSpriteHealingReachTheHostAndAreRelayed()
        {
            var game = TestHost.Fresh();
            s_host = game.HostPlayer;
            // The local profession is saved, so finally can reset it, or select it again, after
            // the test.
            var profession = RogueProfessionRuntime.LocalProfession;
            PlayerAgent clientAgent = null;
            try
            {
                EnterLevel(game);
                var hostAgent = game.LocalPlayer;
                clientAgent = JoinClient(hostAgent);
                var enemy = game.Enemies.First(e => e.Alive);

                View(Client, clientAgent);
                NetworkAPI.SentPackets.Clear();
                Assert.True(RogueProfessionRuntime.SelectLocal(RogueProfessionId.Marksman));
                CardPlay.Pick("SpriteHealing");
                // A chance of 1.0 makes the one bullet hit below sure to fire the lightning.
                CardPlay.Apply("ChainLightning", ("Chance", 1.0));
                enemy.Damage.BulletDamage(1f, clientAgent, enemy.Position, Vector3.forward, Vector3.back, false, -1, 1f, 1f, 0u);
                game.Frames(2);
                var choice = Sent("KRP.Profession.Selection.V1", s_host);
                var arc = Sent("KRP.ChainLightningVisual.V1", s_host);
                var sprite = Sent("KRP.SpriteHealing.Activation.V1", s_host);

                // On the host, which had none of it yet.
                View(s_host, hostAgent);
                SecondWaveCardRuntime.Reset();
                RogueProfessionRuntime.ResetRuntime();
                NetworkAPI.SentPackets.Clear();
                // The strands are counted before delivery, so the checks below compare with this
                // number.
                int arcs = LightningStrands();
                foreach (var packet in new[] { choice, arc, sprite })
                {
                    // Broken copies must leave the host unchanged: no profession, no new strands,
                    // no healing and nothing sent.
                    DeliverBroken(packet, null);
                }

                Assert.False(RogueProfessionRuntime.IsMarksman(clientAgent));
                Assert.Equal(arcs, LightningStrands());
                Assert.False(SecondWaveCardRuntime.SpriteHealingActive);
                Assert.Empty(NetworkAPI.SentPackets);
                foreach (var packet in new[] { choice, arc, sprite })
                {
                    NetworkAPI.Deliver(packet);
                }

                // The real packets take effect, and the host relays each one to everyone.
                Assert.True(RogueProfessionRuntime.IsMarksman(clientAgent));
                Assert.True(LightningStrands() > arcs);
                Assert.True(SecondWaveCardRuntime.SpriteHealingActive);
                var choiceRelay = Sent("KRP.Profession.Selection.V1", null);
                // The relay names the client's lookup as the player, not the host's.
                Assert.Contains("\"PlayerLookup\":" + Client.Lookup + ",\"Profession\":2", Text(choiceRelay));
                var arcRelay = Sent("KRP.ChainLightningVisual.V1", null);
                var spriteRelay = Sent("KRP.SpriteHealing.Activation.V1", null);

                // Another client files the passed-on pick under the client, draws the relayed arc and arms the
                // healing; only the host's relay counts.
                View(Stranger);
                SecondWaveCardRuntime.Reset();
                RogueProfessionRuntime.ResetRuntime();
                NetworkAPI.Deliver(choiceRelay);
                Assert.True(RogueProfessionRuntime.IsMarksman(clientAgent));
                Assert.False(RogueProfessionRuntime.IsMarksman(hostAgent));
                arcs = LightningStrands();
                // The relays re-sent under the client's lookup must change nothing; only the same
                // bytes from the host draw the arc and arm the healing.
                NetworkAPI.DeliverFreeSizedEvent(arcRelay.EventName, Client.Lookup, arcRelay.Payload);
                NetworkAPI.DeliverFreeSizedEvent(spriteRelay.EventName, Client.Lookup, spriteRelay.Payload);
                Assert.Equal(arcs, LightningStrands());
                Assert.False(SecondWaveCardRuntime.SpriteHealingActive);
                NetworkAPI.Deliver(arcRelay);
                NetworkAPI.Deliver(spriteRelay);
                Assert.True(LightningStrands() > arcs);
                Assert.True(SecondWaveCardRuntime.SpriteHealingActive);
            }
            finally
            {
                LeaveWithClient(game, clientAgent);
                if (profession == RogueProfessionId.None)
                {
                    RogueProfessionRuntime.ResetRuntime();
                }
                else
                {
                    RogueProfessionRuntime.SelectLocal(profession);
                }
            }
        }

        private static List<SentNetworkPacket> SkillBatches()
        {
            // The result keeps send order and includes everything caught since SentPackets was
            // last cleared.
            return NetworkAPI.SentPackets.Where(p => p.EventName == "KRP.ActiveSkill.Sync.V2").ToList();
        }

        private static int LightningStrands()
        {
            // FindObjectsOfType skips inactive objects, so only active strands are counted.
            return UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(l => l.gameObject.name.StartsWith("KRP_ChainLightning"));
        }

        /// <summary>Into a level, and on until the plug-in's lifecycle check (every 0.5 s) has seen the landing.</summary>
        private static void EnterLevel(QualeTra.Host.HostGame game)
        {
            game.EnterLevel();
            game.Frames(40);
        }

        private static PlayerAgent JoinClient(PlayerAgent hostAgent)
        {
            var agent = new GameObject("ClientPlayer").AddComponent<PlayerAgent>();
            // The agent is set up for Client in slot 1, 2 units beside the host in the same course
            // node; the lobby list is left as it is.
            agent.Setup(Client, 1);
            agent.Position = hostAgent.Position + new Vector3(2f, 0f, 0f);
            agent.CourseNode = hostAgent.CourseNode;
            return agent;
        }

        private static void LeaveWithClient(QualeTra.Host.HostGame game, PlayerAgent clientAgent)
        {
            // The host's view comes back first, and the client's backpacks, made while the client
            // played, are removed before the level is left.
            View(s_host, game.LocalPlayer);
            if (clientAgent != null)
            {
                UnityEngine.Object.Destroy(clientAgent.gameObject);
            }

            PlayerBackpackManager.Backpacks.RemoveAll(b => b.Owner == Client);
            game.LeaveLevel();
        }

        private static void View(SNet_Player local, PlayerAgent agent = null)
        {
            // The master is always s_host. The local agent changes only when one is given, so
            // View(Client) alone keeps the agent in use.
            SNet.LocalPlayer = local;
            SNet.Master = s_host;
            if (agent != null)
            {
                PlayerManager.LocalPlayerAgent = agent;
            }
        }

        /// <summary>The last packet of the event that was sent to the given target (null: to everyone).</summary>
        private static SentNetworkPacket Sent(string eventName, SNet_Player target)
        {
            // LastOrDefault takes the newest match. The sender check means Sent must be called in
            // the view that sent the packet.
            var packet = NetworkAPI.SentPackets.LastOrDefault(p => p.EventName == eventName && p.Target == target);
            Assert.True(packet != null, "nothing sent: " + eventName);
            Assert.Equal(SNet.LocalPlayer.Lookup, packet.SenderLookup);
            return packet;
        }

        private static string Text(SentNetworkPacket packet)
        {
            // The JSON events are read as UTF-8 text.
            return Encoding.UTF8.GetString(packet.Payload);
        }

        /// <summary>The packet from a stranger (when given), with another protocol version, and cut short.</summary>
        private static void DeliverBroken(SentNetworkPacket packet, SNet_Player stranger)
        {
            byte[] bytes = packet.Payload;
            if (stranger != null)
            {
                NetworkAPI.DeliverFreeSizedEvent(packet.EventName, stranger.Lookup, bytes);
            }

            // A payload starting with '{' is treated as JSON, and its ProtocolVersion is rewritten
            // to 99. Any other payload gets its first four bytes replaced by the int 99.
            byte[] otherVersion = bytes[0] == (byte)'{'
                ? Encoding.UTF8.GetBytes(Regex.Replace(Text(packet), "\"ProtocolVersion\":\\d+", "\"ProtocolVersion\":99"))
                : BitConverter.GetBytes(99).Concat(bytes.Skip(4)).ToArray();
            NetworkAPI.DeliverFreeSizedEvent(packet.EventName, packet.SenderLookup, otherVersion);
            // The cut keeps the first half; a 10-byte payload, for example, is sent as its first 5
            // bytes.
            NetworkAPI.DeliverFreeSizedEvent(packet.EventName, packet.SenderLookup, bytes.Take(bytes.Length / 2).ToArray());
        }

        private static HashSet<ulong> PresentLookups()
        {
            // Reflection reads the private static set; if the field is not found, GetField returns
            // null and the GetValue call throws.
            return (HashSet<ulong>)typeof(KrpLobbyConsentSync).GetField("PresentByLookup", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }
    }
}
