/*
 * Tests the corruption cards end to end: the host rolling one card in the lobby and revealing it
 * after landing, seeded rolls and host-only authority, bonus cards from reward draws and their
 * caps, picking by hand in the card pool panel, loading the pool from JSON with enemy replacement
 * rules, and each card's effect on its game event. Most tests run on the shared TestHost game and
 * reach the plug-in's private manager through CardPlay.Field. FreshLobby and CardPlay.Corrupt set
 * up the lobby state, and finally blocks leave the level and restore SNet.Master or the lobby
 * pick.
 */
using System;
using System.IO;
using System.Linq;
using Agents;
using Enemies;
using GameData;
using LevelGeneration;
using Player;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Events;
using QualeTra.Host;
using QualeTra.Modifiers;
using QualeTra.Networking;
using QualeTra.Runtime;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace QualeTra.Tests
{
    public class CorruptionTests
    {
        private static HostGame Game => TestHost.Game;

        /// <summary>
        /// Read on every access, so each use sees the plug-in's current manager.
        /// </summary>
        private static CorruptionCardManager Corr => CardPlay.Field<CorruptionCardManager>("_corruptions");

        /// <summary>
        /// A manager given this directory finds its JSON under Custom/QualeTra/Corruptions, the
        /// same layout the JSON-loading test builds in a temp folder.
        /// </summary>
        private static string PluginDirectory => Path.GetDirectoryName(typeof(RoguePlugin).Assembly.Location);

        /// <summary>Back in the lobby after an expedition: the host has just rolled one card for the next one.</summary>
        private static void FreshLobby()
        {
            // An empty expedition, so that coming back to the lobby makes the host roll.
            Game.EnterLevel(0);
            Game.LeaveLevel();
        }

        /// <summary>
        /// Only active objects count; the result is null when the panel is closed, and two active
        /// panels with one name would throw.
        /// </summary>
        private static GameObject Panel(string name) =>
            UnityEngine.Object.FindObjectsOfType<RectTransform>().Select(t => t.gameObject).SingleOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>
        /// Five melee damage to the local player from the given enemy, landing at the player's
        /// position.
        /// </summary>
        private static void EnemyHitsPlayer(EnemyAgent enemy) =>
            Game.LocalPlayer.Damage.MeleeDamage(5f, enemy, Game.LocalPlayer.Position, Vector3.forward, 0, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);

        /// <summary>
        /// Unlike CardPlay.Spawn, this adds no limbs; withBody adds a child MeshRenderer for the
        /// shadow check, and dataId lets a test spawn a type registered on the spot.
        /// </summary>
        private static EnemyAgent Spawn(Vector3 position, float health, uint dataId = 1u, AgentMode mode = AgentMode.Agressive, bool withBody = false)
        {
            var enemy = new GameObject("Enemy").AddComponent<EnemyAgent>();
            if (withBody)
            {
                new GameObject("Body").AddComponent<MeshRenderer>().transform.SetParent(enemy.transform, false);
            }

            enemy.EnemyDataID = dataId;
            enemy.Damage.HealthMax = health;
            enemy.Position = position;
            enemy.CourseNode = Game.LocalPlayer.CourseNode;
            enemy.Sync.OnSpawn(new pEnemySpawnData { mode = mode });
            Game.Enemies.Add(enemy);
            return enemy;
        }

        [Fact]
        public void TheHostRollsACorruptionInTheLobbyAndRevealsItAfterLanding()
        {
            TestHost.ClearLog();
            FreshLobby();
            CorruptionCard rolled = Corr.State.ActiveCorruptions.Single();
            // The roll is logged with its seed, so a run can be repeated from the log.
            Assert.Contains($"Rolled 1 corruption cards for Lobby. Seed={Corr.State.Seed}", TestHost.Log);
            Assert.True(Corr.State.PreGenerationReady);
            // The intro panel stays hidden in the lobby; the reveal waits for landing.
            Assert.Null(Panel("KRP.CorruptionIntroPanel"));

            // Cleared so that the reveal lines can be compared exactly and in order.
            PlayerChatManager.Messages.Clear();
            Game.EnterLevel(0);
            try
            {
                Assert.Equal(CorruptionRunPhase.Revealed, Corr.State.Phase);
                // The filter keeps the header and the card's line, and the order must be header
                // first, then name and description.
                Assert.Equal(
                    new[] { "[KRP] Corruption cards revealed:", $"[KRP] {rolled.Name_en}: {rolled.Description_en}" },
                    PlayerChatManager.Messages.Where(m => m.StartsWith("[KRP] Corruption") || m.Contains(rolled.Name_en)));
                Assert.Contains(rolled.Name_en, HostGame.ButtonText(Panel("KRP.CorruptionIntroPanel")));
            }
            finally
            {
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void TheSameSeedRollsTheSameCardsAndOnlyTheHostRolls()
        {
            FreshLobby();
            var host = CardPlay.Field<RogueHostAuthority>("_hostAuthority");
            // Returns the single rolled ID and asserts that the host's roll was accepted.
            string HostRoll(int seed)
            {
                Assert.True(host.TryRollCorruptions(Corr, "Lobby", "Normal", seed));
                return Corr.State.ActiveCorruptions.Single().Id;
            }

            Assert.Equal(HostRoll(42), HostRoll(42));
            // Seeds 1 to 8 must give at least two different cards; equality across all of them
            // would mean the seed is ignored.
            Assert.True(Enumerable.Range(1, 8).Select(HostRoll).Distinct().Count() > 1);

            // A separate manager with its own state, so these rolls leave the plug-in's set
            // untouched.
            var pool = new CorruptionCardManager(PluginDirectory, new RogueRunState(), new CorruptionEnemyReplacementSystem(), new RogueModifierRegistry(), new RogueEventDispatcher());
            string[] Order(int seed, int count)
            {
                pool.RollForLobby("Lobby", "Normal", seed, count);
                return pool.State.ActiveCorruptions.Select(c => c.Id).ToArray();
            }

            // The order is fixed by the seed; a count of 0 rolls nothing, and 99 stops at the
            // pool's 16 distinct cards.
            Assert.Equal(Order(7, 16), Order(7, 16));
            Assert.NotEqual(Order(7, 16), Order(8, 16));
            Assert.Empty(Order(7, 0));
            Assert.Equal(16, Order(7, 99).Distinct().Count());

            SNet_Player master = SNet.Master;
            string before = Corr.State.ActiveCorruptions.Single().Id;
            // A new SNet_Player as master makes the local player a client, so the roll is refused
            // and the set stays as it was.
            SNet.Master = new SNet_Player();
            try
            {
                Assert.False(host.TryRollCorruptions(Corr, "Lobby", "Normal", 3));
                Assert.Equal(before, Corr.State.ActiveCorruptions.Single().Id);
            }
            finally
            {
                SNet.Master = master;
            }
        }

        [Fact]
        public void EveryThirdRewardDrawAwakensABonusCorruption()
        {
            FreshLobby();
            PlayerChatManager.Messages.Clear();
            Game.EnterLevel(0);
            try
            {
                var session = CardPlay.Field<RogueSession>("_session");
                // Each pass opens the reward with F7, takes the first choice with Alpha1 and lets
                // 5 frames run; the single lobby card must stay alone until the third draw.
                CardPlay.GrantChoices(2);
                for (int draw = 1; draw <= 3; draw++)
                {
                    Assert.Single(Corr.State.ActiveCorruptions);
                    Game.Press(KeyCode.F7);
                    Game.Press(KeyCode.Alpha1);
                    Game.Frames(5);
                    Assert.Equal(draw, session.State.RewardCardsDrawn);
                }

                Assert.Equal(2, Corr.State.ActiveCorruptions.Count);
                Assert.Equal(1, Corr.State.BonusCorruptionsEarned);
                // The bonus card is appended after the lobby card, hence index 1.
                CorruptionCard bonus = Corr.State.ActiveCorruptions[1];
                Assert.Contains("[KRP] Reward draws awakened new corruption:", PlayerChatManager.Messages);
                Assert.Contains($"[KRP] {bonus.Name_en}: {bonus.Description_en}", PlayerChatManager.Messages);
            }
            finally
            {
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void BonusCorruptionsStopAtFiveBonusesOrSixCards()
        {
            var manager = new CorruptionCardManager(PluginDirectory, new RogueRunState(), new CorruptionEnemyReplacementSystem(), new RogueModifierRegistry(), new RogueEventDispatcher());
            // Seed 5 with no lobby cards, so only bonuses fill the set.
            manager.RollForLobby("Lobby", "Normal", 5, 0);
            // Draws at 2 and 5 are refused but 7 is accepted: after one bonus at 3, seven draws
            // are enough for a second, so bonuses are not tied to exact multiples of three.
            Assert.False(manager.TryAddRandomRuntimeCorruption(2, out _));
            Assert.True(manager.TryAddRandomRuntimeCorruption(3, out _));
            Assert.False(manager.TryAddRandomRuntimeCorruption(5, out _));
            Assert.True(manager.TryAddRandomRuntimeCorruption(7, out _));
            Assert.Equal(2, manager.State.BonusCorruptionsEarned);
            foreach (int draws in new[] { 9, 12, 15 })
            {
                Assert.True(manager.TryAddRandomRuntimeCorruption(draws, out _));
            }

            // Eighteen draws would give a sixth bonus; the fifth is the last, leaving five
            // distinct cards.
            Assert.False(manager.TryAddRandomRuntimeCorruption(18, out _));
            Assert.Equal(5, manager.State.ActiveCorruptions.Select(c => c.Id).Distinct().Count());

            // Two lobby cards leave room for four bonuses only.
            manager.RollForLobby("Lobby", "Normal", 5, 2);
            // The re-roll restarts the bonus count; with two lobby cards, four bonuses reach six
            // cards and the fifth is refused.
            foreach (int draws in new[] { 3, 6, 9, 12 })
            {
                Assert.True(manager.TryAddRandomRuntimeCorruption(draws, out _));
            }

            Assert.False(manager.TryAddRandomRuntimeCorruption(15, out _));
            Assert.Equal(6, manager.State.ActiveCorruptions.Count);
            Assert.Equal(4, manager.State.BonusCorruptionsEarned);
        }

        [Fact]
        public void TheHostPicksCorruptionsByHandThroughThePoolInTheLobby()
        {
            FreshLobby();
            CorruptionCard rolled = Corr.State.ActiveCorruptions.Single();
            // The other cards in pool order, so that the expected set after the clicks can be
            // taken from the front of this array.
            CorruptionCard[] others = Corr.CardPool.Where(c => c.Id != rolled.Id).ToArray();
            // KRP keys are read only while the lobby menu is closed.
            GuiX.GuiManager.MainMenuLayer.SetVisible(false);
            try
            {
                CardPlay.OpenCardPool(Game);

                GameObject pool = Panel("KRP.CardPoolPanel");
                Assert.Contains("LOBBY SELECTION", HostGame.ButtonText(pool));
                // The panel shows the full pool of 16 with the one rolled card selected.
                Assert.Contains("16 cards / 1 selected", HostGame.ButtonText(pool));

                // Adding another card and then removing the rolled one leaves only others[0], and
                // the phase moves to PreGenerationApplied.
                Assert.True(Game.Click(others[0].Name_en));
                Assert.True(Game.Click(rolled.Name_en));
                Assert.Equal(new[] { others[0].Id }, Corr.State.ActiveCorruptions.Select(c => c.Id));
                Assert.Equal(CorruptionRunPhase.PreGenerationApplied, Corr.State.Phase);

                // The last card can't be taken away, nor a seventh added.
                Assert.True(Game.Click(others[0].Name_en));
                Assert.Single(Corr.State.ActiveCorruptions);
                Assert.Contains("Change refused", HostGame.ButtonText(pool));
                // Six more clicks, but with others[0] already in only five fit, so the set ends as
                // the first six of others in click order.
                foreach (CorruptionCard card in others.Skip(1).Take(6))
                {
                    Game.Click(card.Name_en);
                }

                Assert.Equal(others.Take(6).Select(c => c.Id), Corr.State.ActiveCorruptions.Select(c => c.Id));

                // A client's pick is refused: the host owns the set.
                SNet_Player master = SNet.Master;
                SNet.Master = new SNet_Player();
                try
                {
                    // The button is still found and clicked, yet the host's set stays at six.
                    Assert.True(Game.Click(others[0].Name_en));
                    Assert.Equal(6, Corr.State.ActiveCorruptions.Count);
                }
                finally
                {
                    SNet.Master = master;
                }

                Game.Press(KeyCode.Escape);
                Assert.Null(Panel("KRP.CardPoolPanel"));
            }
            finally
            {
                GuiX.GuiManager.MainMenuLayer.SetVisible(true);
                // Puts back the original roll as the only lobby card for the tests that follow.
                CardPlay.Corrupt(rolled.Id);
            }
        }

        [Fact]
        public void TheShippedJsonReplacesTheBuiltInPoolAndMappedCardsRegisterReplacementRules()
        {
            // The shipped pool has 16 cards and includes corruption_hatred but not
            // corruption_explosive_head.
            Assert.Equal(16, Corr.CardPool.Count);
            Assert.Contains(Corr.CardPool, c => c.Id == "corruption_hatred");
            Assert.DoesNotContain(Corr.CardPool, c => c.Id == "corruption_explosive_head");

            string dir = Path.Combine(Path.GetTempPath(), "qualetra-corruptions-" + Guid.NewGuid());
            string file = Path.Combine(dir, "Custom", "QualeTra", "Corruptions", "CorruptionCards.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The plug-in's own replacement system is shared with the managers built here, so
            // their rules reach the live resolver; finally clears it.
            var replacements = CardPlay.Field<CorruptionEnemyReplacementSystem>("_enemyReplacements");
            CorruptionCardManager Load(string json)
            {
                File.WriteAllText(file, json);
                return new CorruptionCardManager(dir, new RogueRunState(), replacements, new RogueModifierRegistry(), new RogueEventDispatcher());
            }

            Game.EnterLevel(0);
            try
            {
                // A Cards value that is not an array, or a list whose only card has no Id, leaves
                // the 11-card built-in pool.
                Assert.Equal(11, Load("{\"Cards\": {}}").CardPool.Count);
                Assert.Equal(11, Load("{\"Cards\": [{\"Name\": \"no id\"}]}").CardPool.Count);
                // The lowercase "preGeneration" phase is accepted, and Disabled given as the
                // string "true" still drops "off".
                CorruptionCardManager custom = Load(
                    "{\"Cards\": [" +
                    "{\"Id\": \"swap\", \"ApplyPhases\": [\"preGeneration\"], \"EnemyReplacementMap\": [{\"FromEnemyId\": 24, \"ToEnemyId\": 1024}]}," +
                    "{\"Id\": \"late\", \"ApplyPhases\": [\"Runtime\"], \"EnemyReplacementMap\": [{\"FromEnemyId\": 26, \"ToEnemyId\": 1026}]}," +
                    "{\"Id\": \"off\", \"Disabled\": \"true\"}]}");
                Assert.Equal(new[] { "swap", "late" }, custom.CardPool.Select(c => c.Id));
                // With no Name given, the English name falls back to the Id.
                Assert.Equal("swap", custom.CardPool[0].Name_en);

                Assert.True(custom.SetLobbySelection("Lobby", "Normal", new[] { "late", "swap", "SWAP" }, 1));
                // Three IDs give two active cards: "SWAP" is the same card as "swap" in another
                // case and counts once.
                Assert.Equal(2, custom.State.ActiveCorruptions.Count);
                TestHost.ClearLog();
                Game.Press(KeyCode.F9);
                // Only swap, the pre-generation card, has registered its rules so far; late is a
                // Runtime card and is absent.
                Assert.Contains("EnemyReplacementRules=swap" + Environment.NewLine, TestHost.Log);
                // A normal spawn of 24 becomes 1024, an objective enemy keeps 24, and 26 is
                // unchanged because late's rule is not registered.
                Assert.Equal(1024u, replacements.Resolve(new EnemySpawnContext(), 24));
                Assert.Equal(24u, replacements.Resolve(new EnemySpawnContext { IsObjectiveEnemy = true }, 24));
                Assert.Equal(26u, replacements.Resolve(new EnemySpawnContext(), 26));
            }
            finally
            {
                replacements.Clear();
                Directory.Delete(dir, true);
                Game.LeaveLevel();
            }
        }

        /// <summary>
        /// Each corruption, picked alone in the lobby, acts in the level when the stand-in game gives it its
        /// event; the same event with another corruption picked gives the plain result.
        /// </summary>
        [Theory]
        [InlineData("corruption_blood_debt", 96f, 100f)]
        [InlineData("corruption_bratty_regeneration", 10f, 0f)]
        [InlineData("corruption_toxic_mutation", 0.05f, 0f)]
        [InlineData("corruption_sluggish_nerves", 2f, 4f)]
        [InlineData("corruption_malicious_fermentation", 1f, 0f)]
        [InlineData("corruption_toxic_projection", 0.1f, 0f)] // 0.05 a second: at the hit and a second later
        [InlineData("corruption_isolated", 6f, 4f)]
        [InlineData("corruption_total_blackout", 0f, 1f)]
        [InlineData("corruption_paranoia_patrols", 1f, 0f)]
        [InlineData("corruption_flesh_craving", 1f, 0f)]
        [InlineData("corruption_rotten_infrastructure", 25f, 100f)]
        [InlineData("corruption_from_shadows", 1f, 0f)]
        [InlineData("corruption_ant_colony", 1f, 0f)]
        [InlineData("corruption_sediment_carapace", 1f, 4f)]
        [InlineData("corruption_hatred", 1.25f, 1f)]
        [InlineData("corruption_colossal_oppression", 0.9f, 1f)]
        public void EachCorruptionActsOnItsGameEvent(string id, float withCard, float withOther)
        {
            // The comparison card is rotten_infrastructure, or hatred when that card is the one
            // under test.
            string other = id == "corruption_rotten_infrastructure" ? "corruption_hatred" : "corruption_rotten_infrastructure";
            // Compared to three decimal places.
            Assert.Equal(withCard, InLevelWith(id, () => Measure(id)), 3);
            Assert.Equal(withOther, InLevelWith(other, () => Measure(id)), 3);
        }

        private static float InLevelWith(string corruption, Func<float> measure)
        {
            CardPlay.Corrupt(corruption);
            Game.EnterLevel(1);
            try
            {
                // Confirms that the lobby pick held through landing and that this card is the only
                // one active.
                Assert.Equal(corruption, Corr.State.ActiveCorruptions.Single().Id);
                return measure();
            }
            finally
            {
                // Reset because blood_debt switches to Alarm, and that state would carry into
                // later levels.
                DramaManager.CurrentStateEnum = DRAMA_State.Exploration;
                Game.LeaveLevel();
            }
        }

        private static float Measure(string id)
        {
            PlayerAgent player = Game.LocalPlayer;
            var damage = (Dam_PlayerDamageLocal)player.Damage;
            EnemyAgent enemy = Game.Enemies[0];
            // Hits with 4 bullet damage and returns everything lost from full health, so earlier
            // damage to the same target counts as well.
            float Dealt(EnemyAgent target)
            {
                CardPlay.BulletHit(target, 4f);
                return target.Damage.HealthMax - target.Damage.Health;
            }

            switch (id)
            {
                case "corruption_blood_debt":
                    // 300 frames of alarm: the player drops from 100 to 96 with the card.
                    DramaManager.CurrentStateEnum = DRAMA_State.Alarm;
                    Game.Frames(300);
                    return damage.Health;
                case "corruption_bratty_regeneration":
                    // The enemy is aimed at the player and lands a hit, then takes 10 damage; the
                    // result is health regained over 150 frames, 10 with the card.
                    enemy.AI.m_target = player;
                    EnemyHitsPlayer(enemy);
                    CardPlay.BulletHit(enemy, 10f);
                    float hurt = enemy.Damage.Health;
                    Game.Frames(150);
                    return enemy.Damage.Health - hurt;
                case "corruption_toxic_mutation":
                    EnemyHitsPlayer(enemy);
                    return damage.Infection;
                // The stagger from a 4-damage hit: 2 with the card, the full 4 without.
                case "corruption_sluggish_nerves":
                    CardPlay.BulletHit(enemy, 4f);
                    return enemy.Damage.m_staggerDamage;
                case "corruption_malicious_fermentation":
                    // Seeds the random source with 7 so that the twelve kills next to the player
                    // repeat from run to run; the result is 1 if any infection follows within 90
                    // frames.
                    StandIn.SeedRandom(7);
                    for (int i = 0; i < 12; i++)
                    {
                        Game.Kill(Spawn(player.Position, 20f));
                    }

                    Game.Frames(90);
                    return damage.Infection > 0f ? 1f : 0f;
                case "corruption_toxic_projection":
                    // A 3-damage projectile hit, then 90 frames for infection to build.
                    player.Damage.ShooterProjectileDamage(3f, player.Position);
                    Game.Frames(90);
                    return damage.Infection;
                case "corruption_isolated":
                    // The player is moved far from the enemy; after 70 frames the card makes a
                    // 4-damage hit deal 6.
                    player.Position = new Vector3(400f, 0f, 400f);
                    Game.Frames(70);
                    return Dealt(enemy);
                case "corruption_total_blackout":
                    // The lights-on event is given, and with the card the lights stay off.
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                        new WardenObjectiveEventData { Type = eWardenObjectiveEventType.AllLightsOn }, eWardenObjectiveEventTrigger.None, true, 0f);
                    Game.Frames(5);
                    return WorldEventManager.LightsOn ? 1f : 0f;
                case "corruption_paranoia_patrols":
                    // Registers type 77 as Shooter_Wave; the result is 1 if any of 40 spawned in
                    // Off mode came up in Scout mode.
                    EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = 77, name = "Shooter_Wave" });
                    return Enumerable.Range(0, 40).Count(i => Spawn(new Vector3(i, 0f, 30f), 20f, 77u, AgentMode.Off).AI.Mode == AgentMode.Scout) > 0 ? 1f : 0f;
                case "corruption_flesh_craving":
                    enemy.Position = player.Position + new Vector3(0f, 0f, 6f);
                    float startZ = player.Position.z;
                    EnemyHitsPlayer(enemy);
                    Game.Frames(60);
                    // 1 when the player moved more than 0.2 along +z, toward the enemy, within 60
                    // frames of being hit.
                    return player.Position.z - startZ > 0.2f ? 1f : 0f;
                case "corruption_rotten_infrastructure":
                    var door = new GameObject("WeakDoor").AddComponent<LG_WeakDoor_Destruction>();
                    // A weak door set up with 100 health; its stored health is read after Destroy
                    // is called, and reads 25 with the card.
                    door.Setup(new iLG_Door_Core { DoorType = eLG_DoorType.Weak }, null, 100f, null, null);
                    UnityEngine.Object.Destroy(door.gameObject);
                    return door.m_health;
                case "corruption_from_shadows":
                    EnemyAgent shade = Spawn(player.Position + Vector3.forward * 8f, 20f, withBody: true);
                    Game.Frames(5);
                    // 1 when the child mesh only casts shadows, meaning the body itself is hidden.
                    return shade.GetComponentInChildren<MeshRenderer>().shadowCastingMode == ShadowCastingMode.ShadowsOnly ? 1f : 0f;
                case "corruption_ant_colony":
                    var colony = Enumerable.Range(0, 40).Select(i => Spawn(new Vector3(i, 0f, 12f), 20f)).ToList();
                    Game.Frames(5);
                    // 1 if any of the 40 enemies lost anything other than 4 from a 4-damage hit.
                    return colony.Count(e => Math.Abs(Dealt(e) - 4f) > 0.01f) > 0 ? 1f : 0f;
                case "corruption_sediment_carapace":
                    return Dealt(enemy);
                case "corruption_hatred":
                    float baseSpeed = enemy.Locomotion.GetMaxMovementSpeed();
                    Game.Kill(Spawn(enemy.Position + Vector3.right, 200f));
                    // The speed ratio after a nearby enemy is killed: 1.25 with the card.
                    return enemy.Locomotion.GetMaxMovementSpeed() / baseSpeed;
                case "corruption_colossal_oppression":
                    Spawn(player.Position + Vector3.forward * 5f, 200f);
                    Game.Frames(60);
                    player.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Run);
                    Vector3 start = player.Position;
                    player.Locomotion.FixedUpdate();
                    player.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand);
                    float run = GameDataBlockBase<PlayerDataBlock>.GetBlock(1u)?.runMoveSpeed ?? 4f;
                    // One fixed step of running, measured against run speed (4 when no block is
                    // found): with dt 0.02 a full step is 0.08, so a 0.072 step gives 0.9.
                    float runScale = (player.Position - start).magnitude / (run * Time.deltaTime);
                    float walkScale = ModifierAPI.MoveSpeedAPI.Multiplier;
                    // Returns the walk multiplier only when running is scaled the same; otherwise
                    // NaN, which fails the equality check.
                    return Math.Abs(runScale - walkScale) < 0.001f ? walkScale : float.NaN;
                default:
                    throw new ArgumentException(id);
            }
        }
    }
}
