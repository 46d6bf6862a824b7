using System;
using System.Linq;
using Enemies;
using Player;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Host;
using QualeTra.Runtime;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>Healing, temp health and survival cards, taken as a pick takes them, acting on the stand-in's hits, heals, downs and revives.</summary>
    public class SurvivalTests
    {
        [Fact]
        public void HitsTurnIntoTempHealthThatTheHudShowsAndTheNextHitUsesUp()
        {
            InLevel((game, player) =>
            {
                Hit(player, 40f);
                Assert.Equal(60f, player.Damage.Health, 2);
                Assert.False(TempHealthRuntime.TryGetLocalTempHealth(out _, out _, out _));
                Assert.False(HudBar().activeSelf);

                CardPlay.Pick(100354); // Hyperplasia Reaction: half of each hit comes back as temp health.
                Hit(player, 40f);
                Assert.Equal(20f, player.Damage.Health, 2);
                Assert.Equal(20f, LocalTempHealth(), 0);
                Assert.True(HudBar().activeInHierarchy);
                Assert.Equal("+20", HudBar().GetComponentsInChildren<TMPro.TextMeshPro>(true).Single(t => t.name == "TempHealthValue").text);

                // The temp health takes 20 of the next 30; the 10 left still reach health and give 5 back.
                Hit(player, 30f);
                Assert.Equal(10f, player.Damage.Health, 2);
                Assert.Equal(5f, LocalTempHealth(), 0);
            });
        }

        [Fact]
        public void TheLastOneStandingRevivesTheTeamOnceThenARescueShieldsBothPlayers()
        {
            InLevel((game, player) =>
            {
                PlayerAgent mate = CardPlay.AddPartner();
                mate.CourseNode = player.CourseNode;
                try
                {
                    CardPlay.Pick(100352); // Deus Ex Machina
                    CardPlay.Pick(100311); // Field Rescue
                    Hit(mate, 200f);
                    Assert.True(mate.Alive);
                    Assert.Equal(20f, mate.Damage.Health, 2);
                    Assert.Equal(20f, LocalTempHealth(), 0);
                    Assert.DoesNotContain(CardPlay.Session.State.SelectedCards, card => card.PersistentID == 100352);

                    Hit(mate, 200f); // the card was used up: this time the teammate stays down
                    Assert.False(mate.Alive);
                    Assert.Equal(PlayerLifeStateKind.DownedOrDead, PlayerLifeStateRuntime.GetState(mate));

                    var revive = new GameObject("Revive").AddComponent<Interact_Revive>();
                    revive.Setup(mate);
                    Assert.Equal(2f, revive.ApplySpeedModifier(player));
                    revive.TriggerInteractionAction(player);
                    Assert.True(mate.Alive);
                    Assert.Equal(PlayerLifeStateKind.Alive, PlayerLifeStateRuntime.GetState(mate));

                    // Half of 60 after the rescue; the 20 temp health takes its part first.
                    Hit(player, 60f);
                    Assert.Equal(90f, player.Damage.Health, 2);
                }
                finally
                {
                    CardPlay.RemovePartner(mate);
                }
            });
        }

        [Fact]
        public void StressStacksKeepTheirCooldownAndCapAndEndWithTheRun()
        {
            InLevel((game, player) =>
            {
                CardPlay.Pick(100316); // Stress Response: +1.5% damage a stack, up to 10, doubled at 10
                EnemyAgent enemy = game.SpawnEnemy(player.CourseNode, new Vector3(0f, 0f, 5f), 1000f);
                Hit(player, 5f);
                Hit(player, 5f); // inside the 0.75 s cooldown: no second stack
                Assert.Equal(10.15f, CardPlay.BulletHit(enemy, 10f), 2);

                for (int i = 0; i < 12; i++)
                {
                    game.Frames(50);
                    Hit(player, 2f);
                }

                Assert.Equal(13f, CardPlay.BulletHit(enemy, 10f), 2);
            });

            // The next run starts without the card and without its stacks.
            InLevel((game, player) =>
            {
                EnemyAgent enemy = game.SpawnEnemy(player.CourseNode, new Vector3(0f, 0f, 5f), 1000f);
                Hit(player, 5f);
                Assert.Equal(10f, CardPlay.BulletHit(enemy, 10f), 2);
            });
        }

        [Fact]
        public void EmergencyEvasionWantsItsBurstInsideTheWindowAndLastLightWaitsOutItsCooldown()
        {
            InLevel((game, player) =>
            {
                CardPlay.Pick(100327); // Emergency Evasion: over 50% lost in 3 s heals 25%, then 3 s cooldown
                Hit(player, 30f);
                game.Frames(240);
                Hit(player, 30f);
                Assert.Equal(40f, player.Damage.Health, 2);
                Hit(player, 25f);
                Assert.Equal(40f, player.Damage.Health, 2);

                player.Damage.SendSetHealth(100f);
                Hit(player, 60f);
                Assert.Equal(40f, player.Damage.Health, 2);
                game.Frames(200);
                player.Damage.SendSetHealth(100f);
                Hit(player, 60f);
                Assert.Equal(65f, player.Damage.Health, 2);
                game.Frames(30); // then moves 50% faster for 5 s
                Assert.Equal(1.5f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                game.Frames(280);
                Assert.Equal(1f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
            });

            InLevel((game, player) =>
            {
                CardPlay.Pick(100361); // Last Light: lethal damage held off for 5 s, then a crash to 1 health; 120 s cooldown
                Hit(player, 150f);
                Assert.True(player.Alive);
                Assert.Equal(100f, player.Damage.Health, 2);
                game.Frames(400);
                Assert.Equal(1f, player.Damage.Health, 2);
                Hit(player, 5f);
                Assert.False(player.Alive);
            });
        }

        [Fact]
        public void NeuralOverclockRaisesTheGamesRegenLimitUntilTheRunEnds()
        {
            float RegenLimit() => GameData.PlayerDataBlock.GetBlock(1u).healthRegenRelMax;
            InLevel((game, player) =>
            {
                Assert.Equal(0.2f, RegenLimit(), 3);
                CardPlay.Pick(100319); // Neural Overclock: health regeneration limit +100%
                game.Frames(60);
                Assert.Equal(0.4f, RegenLimit(), 3);
            });

            InLevel((game, player) => Assert.Equal(0.2f, RegenLimit(), 3)); // the next run starts without it
        }

        [Fact]
        public void SpriteHealingTakesItsInfectionAwayEachSecondBesideAFlare()
        {
            InLevel((game, player) =>
            {
                var flare = new GameObject("Flare").AddComponent<SphereCollider>();
                flare.transform.position = player.Position + Vector3.forward;
                Physics.Surfaces.Add(flare);
                try
                {
                    player.Damage.Infection = 0.5f;
                    CardPlay.Pick("SpriteHealing"); // 1% infection a second for each flare within 8 m
                    game.Frames(270);
                    Assert.Equal(0.45f, player.Damage.Infection, 3);
                }
                finally
                {
                    Physics.Surfaces.Clear();
                    UnityEngine.Object.Destroy(flare.gameObject);
                }
            });
        }

        [Fact]
        public void EyeOfTheSeraphSlowsTheEnemyInTheFlashlightBeamUpToItsCap()
        {
            InLevel((game, player) =>
            {
                EnemyAgent enemy = game.SpawnEnemy(player.CourseNode, new Vector3(0f, 0f, 10f), 100f);
                var body = new GameObject("Body");
                body.transform.SetParent(enemy.transform, false);
                body.transform.localPosition = Vector3.up;
                Physics.Surfaces.Add(body.AddComponent<SphereCollider>());
                try
                {
                    CardPlay.Pick(100360); // Eye of the Seraph: 5% slow a second in the wielded flashlight's beam, up to 50%
                    game.Frames(60);
                    Assert.Equal(1f, ThirdWaveCardRuntime.GetEnemyMovementMultiplier(enemy, Time.time));

                    var gun = player.FPItemHolder.WieldedItem;
                    gun.AttachedFlashlight = gun.gameObject.AddComponent<ItemFlashlight>();
                    gun.AttachedFlashlight.IsEnabled = true;
                    game.Frames(120);
                    Assert.InRange(ThirdWaveCardRuntime.GetEnemyMovementMultiplier(enemy, Time.time), 0.88f, 0.92f);
                    game.Frames(600);
                    Assert.Equal(0.5f, ThirdWaveCardRuntime.GetEnemyMovementMultiplier(enemy, Time.time), 3);
                }
                finally
                {
                    Physics.Surfaces.Clear();
                }
            });
        }

        /// <summary>A level with no corruption or escalation, so the numbers show only the cards; left afterwards.</summary>
        private static void InLevel(Action<HostGame, PlayerAgent> body)
        {
            HostGame game = CardPlay.EnterLevel(waitForLanding: true);
            try
            {
                body(game, game.LocalPlayer);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        private static void Hit(PlayerAgent player, float damage)
        {
            player.Damage.MeleeDamage(damage, null, player.Position, Vector3.forward, 0, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);
        }

        private static float LocalTempHealth()
        {
            TempHealthRuntime.TryGetLocalTempHealth(out float current, out _, out _);
            return current;
        }

        /// <summary>The temp-health bar the plug-in put on the game's player status.</summary>
        private static GameObject HudBar()
        {
            return GuiX.GuiManager.PlayerLayer.m_playerStatus.transform.Find("KRP.TempHealthHud.Native").gameObject;
        }
    }
}
