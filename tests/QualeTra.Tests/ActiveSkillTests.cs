using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Agents;
using Enemies;
using GTFO.API;
using Gear;
using Player;
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.UI;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>
    /// The active skills: a card grants one, the dash key (G) fires it through the input guard and the run tick,
    /// and it acts, starts its cooldown, shows on the active-skill HUD and tells the other players.
    /// </summary>
    public class ActiveSkillTests
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>Effect type of the card, name on the HUD, the event that tells the others (Dash and Focus Stance send none).</summary>
        [Theory]
        [InlineData("Dash", "BURST BRAKE", null)]
        [InlineData("TempHealthPulse", "EMERGENCY PULSE", "TempHealthPulseTrigger")]
        [InlineData("FireCoverage", "FIRE COVERAGE", "FireCoverageTrigger")]
        [InlineData("EscapePlan", "ESCAPE PLAN", "EscapePlanTrigger")]
        [InlineData("SilentInfiltration", "SILENT INFILTRATION", "SilentInfiltrationTrigger")]
        [InlineData("DimensionalAnchor", "DIMENSIONAL ANCHOR", "DimensionalAnchorReturn")]
        [InlineData("SiphonBlackHole", "SIPHON BLACK HOLE", "SiphonBlackHolePlace")]
        [InlineData("ForbiddenAgitation", "FORBIDDEN AGITATION", "ForbiddenAgitationTrigger")]
        [InlineData("Soulfire", "SOULFIRE", "SoulfireTrigger")]
        [InlineData("OrbitalLaser", "ORBITAL LASER", "OrbitalLaserTrigger")]
        [InlineData("Punishment", "PUNISHMENT", "KRP.ChainLightningVisual.V1")]
        [InlineData("DecoyProtocol", "GO OUT BLAZING", "DecoyProtocolTrigger")]
        [InlineData("FocusStance", "FOCUS STANCE", null)]
        public void TheDashKeyFiresTheGrantedSkill(string effect, string hudName, string networkEvent)
        {
            InLevel(game =>
            {
                PlayerAgent player = game.LocalPlayer;
                PlayerBackpackManager.LocalBackpack.TryGetBackpackItem(InventorySlot.GearStandard, out BackpackItem rifle);
                var gun = (BulletWeapon)rifle.Instance;
                EnemyAgent ahead = game.SpawnEnemy(player.CourseNode, new Vector3(0f, 0f, 14f), 100f);
                float speed = ModifierAPI.MoveSpeedAPI.Multiplier;
                int foam = ProjectileManager.Projectiles.Count;

                // Before the card the key does nothing.
                game.Press(KeyCode.G);
                Assert.False(TryHudStatus(out _));
                CardPlay.Pick(effect);
                game.Frames(5);
                NetworkAPI.SentPackets.Clear();
                if (effect == "SiphonBlackHole")
                {
                    // The hole needs a floor under the aim point, and the pull sees the enemy ahead by its limb.
                    var floor = new GameObject("Floor");
                    floor.transform.localScale = new Vector3(60f, 0.1f, 60f);
                    Physics.Surfaces.Add(floor.AddComponent<Collider>());
                    var limb = new GameObject("Body");
                    limb.transform.SetParent(ahead.transform, false);
                    limb.AddComponent<Dam_EnemyDamageLimb>();
                    Physics.Surfaces.Add(limb.AddComponent<SphereCollider>());
                }

                game.Press(KeyCode.G);

                switch (effect)
                {
                    case "Dash":
                        // Faster and unable to shoot while dashing.
                        Assert.Equal(speed * 4.5f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                        Assert.False(FiresABullet(gun));
                        game.Frames(40);
                        Assert.Equal(speed, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                        Assert.True(FiresABullet(gun));
                        break;
                    case "TempHealthPulse":
                        Assert.True(TempHealthRuntime.TryGetLocalTempHealth(out float pulseShield, out _, out _));
                        Assert.InRange(pulseShield, 24.5f, 25f);
                        Assert.All(game.Enemies, e => Assert.Equal(ES_StateEnum.Hitreact, e.Locomotion.CurrentStateEnum));
                        break;
                    case "FireCoverage":
                        game.Frames(240);
                        Assert.True(ahead.Damage.Health < ahead.Damage.HealthMax);
                        break;
                    case "EscapePlan":
                        game.Frames(2);
                        Assert.Equal(speed * 1.3f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                        game.Frames(30);
                        var pellets = ProjectileManager.Projectiles.Skip(foam).ToList();
                        Assert.True(pellets.Count >= 8);
                        Assert.All(pellets, p => Assert.True(p.m_velocity.z < 0f));
                        break;
                    case "SilentInfiltration":
                        game.Frames(2);
                        Assert.Equal(speed * 1.5f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                        Assert.Equal(Agent.NoiseType.Silent, player.Noise);
                        game.Frames(310);
                        Assert.Equal(Agent.NoiseType.Small, player.Noise);
                        break;
                    case "DimensionalAnchor":
                        Assert.True(TryHudStatus(out ActiveSkillHudStatus placed) && placed.IsActive);
                        player.transform.position = new Vector3(12f, 0f, 3f);
                        game.Press(KeyCode.G);
                        Assert.Equal(Vector3.zero, player.Position);
                        break;
                    case "SiphonBlackHole":
                        // Placed 20 m ahead on the floor, it pulls the enemy 14 m ahead toward it.
                        game.Frames(30);
                        Assert.True(ahead.Position.z > 15f);
                        Assert.Contains("SiphonBlackHoleConfig", SentEvents());
                        // At its end it bursts on the enemies in this level's course node (an earlier level's are gone).
                        game.Frames(8 * 60);
                        Assert.True(ahead.Damage.Health < ahead.Damage.HealthMax);
                        break;
                    case "ForbiddenAgitation":
                        // Tentacles lash out and the gun is held; they find no enemy the physics can't see.
                        game.Frames(30);
                        Assert.True(SentEvents().Count(name => name == "ForbiddenAgitationStrike") >= 5);
                        Assert.False(FiresABullet(gun));
                        Assert.Equal(ahead.Damage.HealthMax, ahead.Damage.Health);
                        // Once the enemy ahead has a limb in the level's physics, each lash takes 10 and heals the player 5.
                        var limb = new GameObject("Body");
                        limb.transform.SetParent(ahead.transform, false);
                        limb.AddComponent<Dam_EnemyDamageLimb>();
                        Physics.Surfaces.Add(limb.AddComponent<SphereCollider>());
                        player.Damage.Health = 50f;
                        game.Frames(10);
                        float healed = player.Damage.Health - 50f;
                        Assert.True(healed >= 5f);
                        Assert.Equal(healed * 2f, ahead.Damage.HealthMax - ahead.Damage.Health, 3);
                        break;
                    case "Soulfire":
                        // The 60 degree cone ahead holds the first enemy and the one straight ahead, not the others.
                        game.Frames(70);
                        Assert.Equal(new[] { true, false, false, true }, game.Enemies.Select(e => e.Damage.Health < e.Damage.HealthMax));
                        break;
                    case "OrbitalLaser":
                        game.Frames(70);
                        Assert.Contains(game.Enemies, e => e.Damage.Health < e.Damage.HealthMax);
                        break;
                    case "Punishment":
                        // The bolt chains from enemy to enemy at 10 m/s and hits each of the four once.
                        game.Frames(200);
                        Assert.All(game.Enemies, e => Assert.Equal(e.Damage.HealthMax - 15f, e.Damage.Health, 0));
                        // A card's own chain speed holds: at 1000 m/s the next bolt reaches all four within frames.
                        game.Frames(420);
                        CardPlay.Apply("Punishment", ("ChainSpeed", 1000f));
                        game.Press(KeyCode.G);
                        game.Frames(3);
                        Assert.All(game.Enemies, e => Assert.Equal(Math.Max(0f, e.Damage.HealthMax - 30f), e.Damage.Health, 0));
                        break;
                    case "DecoyProtocol":
                        Assert.True(TempHealthRuntime.TryGetLocalTempHealth(out float decoyShield, out _, out _));
                        Assert.Equal(50f, decoyShield, 1);
                        Assert.All(game.Enemies, e => Assert.Same(player, e.AI.m_target));
                        break;
                    case "FocusStance":
                        // Half the ammo cost: four shots take two rounds.
                        int clip = gun.GetCurrentClip();
                        for (int i = 0; i < 4; i++)
                        {
                            gun.Fire(false);
                        }

                        Assert.Equal(clip - 2, gun.GetCurrentClip());
                        break;
                }

                game.Frames(2);
                Assert.True(TryHudStatus(out ActiveSkillHudStatus status));
                Assert.Equal(hudName, status.SkillName);
                Assert.True(status.CooldownRemaining > 0f, effect + " started no cooldown");
                Assert.Contains(hudName, HudText());
                if (networkEvent != null)
                {
                    Assert.Contains(networkEvent, SentEvents());
                }
            });
        }

        [Fact]
        public void TheKeyIsRefusedWhileAPanelIsOpenAndOnCooldown()
        {
            InLevel(game =>
            {
                CardPlay.Pick("TempHealthPulse");
                game.Frames(5);
                NetworkAPI.SentPackets.Clear();

                // The card pool panel (K-A-I-N) and the map both hold the key back.
                CardPlay.OpenCardPool(game);

                Assert.True(RogueInputBlocker.BlockGameplayInput);
                game.Press(KeyCode.G);
                game.Press(KeyCode.Escape);
                game.Frames(2);
                Assert.False(RogueInputBlocker.BlockGameplayInput);
                game.ToggleMap();
                game.Press(KeyCode.G);
                game.ToggleMap();
                Assert.DoesNotContain("TempHealthPulseTrigger", SentEvents());
                Assert.True(TryHudStatus(out ActiveSkillHudStatus ready) && ready.IsReady);

                // Fired once, then refused while it cools down.
                game.Press(KeyCode.G);
                game.Frames(60);
                game.Press(KeyCode.G);
                game.Frames(5);
                Assert.Single(SentEvents(), name => name == "TempHealthPulseTrigger");
                Assert.True(TryHudStatus(out ActiveSkillHudStatus cooling) && !cooling.IsReady);
                Assert.InRange(cooling.CooldownRemaining, 18f, 19.5f);
            });
        }

        [Fact]
        public void PurifyingFlameTurnsAThrownGlowstickIntoABurnZone()
        {
            InLevel(game =>
            {
                EnemyAgent near = game.SpawnEnemy(game.LocalPlayer.CourseNode, new Vector3(2f, 0f, 20f), 100f);
                EnemyAgent far = game.SpawnEnemy(game.LocalPlayer.CourseNode, new Vector3(2f, 0f, 35f), 100f);
                CardPlay.Pick("PurifyingFlame");
                game.Frames(5);
                NetworkAPI.SentPackets.Clear();

                // The player throws a glowstick; the game spawns it and it comes to rest by the near enemy.
                var data = new pItemData { itemID_gearCRC = 114 };
                ItemReplicationManager.ThrowItem(data, null, ItemMode.Instance, game.LocalPlayer.Position, Quaternion.identity,
                    Vector3.forward * 10f, game.LocalPlayer.Position, game.LocalPlayer.CourseNode, game.LocalPlayer);
                var request = ItemReplicationManager.Requests.Last();
                var glowstick = new GameObject("Glowstick").AddComponent<ISyncedItem>();
                glowstick.pItemData = data;
                glowstick.transform.position = new Vector3(0f, 0f, 20f);
                request.Callback.Invoke(glowstick, game.LocalPlayer);
                game.Frames(180);

                Assert.Contains("PurifyingFlamePlace", SentEvents());
                Assert.True(near.Damage.Health < 100f);
                Assert.Equal(100f, far.Damage.Health);
            });
        }

        /// <summary>
        /// Enters a level with a corruption that touches neither players nor enemies (the host picks it in the
        /// lobby), runs the body and leaves the level again, which clears the run's cards and skills.
        /// </summary>
        private static void InLevel(Action<QualeTra.Host.HostGame> body)
        {
            var game = TestHost.Game;
            game.EnterLobby();
            CardPlay.Corrupt("corruption_rotten_infrastructure");
            game.EnterLevel();
            try
            {
                body(game);
            }
            finally
            {
                Physics.Surfaces.Clear();
                game.LeaveLevel();
            }
        }

        private static bool FiresABullet(BulletWeapon gun)
        {
            int clip = gun.GetCurrentClip();
            gun.Fire(false);
            return gun.GetCurrentClip() < clip;
        }

        /// <summary>What the active-skill HUD shows now.</summary>
        private static bool TryHudStatus(out ActiveSkillHudStatus status)
        {
            var args = new object[] { Time.time, null };
            bool shown = (bool)typeof(ActiveSkillHud).GetMethod("TryResolveStatus", Private).Invoke(null, args);
            status = (ActiveSkillHudStatus)args[1];
            return shown;
        }

        private static string HudText()
        {
            var hud = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>()
                .Where(t => t.gameObject.activeInHierarchy && t.transform.parent != null && t.transform.parent.name == "KRP.ActiveSkillHud");
            return string.Join(" ", hud.Select(t => t.text));
        }

        /// <summary>Every event sent: the active-skill batches opened into their message kinds, other events by name.</summary>
        internal static List<string> SentEvents()
        {
            var names = new List<string>();
            foreach (var packet in NetworkAPI.SentPackets)
            {
                if (packet.EventName != "KRP.ActiveSkill.Sync.V2")
                {
                    names.Add(packet.EventName);
                    continue;
                }

                var reader = new BinaryReader(new MemoryStream(packet.Payload));
                reader.ReadInt32();
                reader.ReadBoolean();
                int count = reader.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    names.Add(((QualeTra.Networking.RogueActiveSkillNetworkEventKind)reader.ReadByte()).ToString());
                    reader.ReadInt32();
                    reader.ReadBytes(reader.ReadInt32());
                }
            }

            return names;
        }
    }
}
