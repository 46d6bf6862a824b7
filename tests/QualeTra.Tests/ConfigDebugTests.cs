/*
 * Tests how the plug-in follows live config edits and its debug keys, driving the shared TestHost
 * game. The first test writes a card image under the plug-in's UI folder, then flips
 * UseAiCardImages and EnemyCatchupEnabled and reads the result back. The second lands in a level,
 * takes a reward and a card, uses F9 to dump the run to the log and F10 to clear it. The third
 * takes Burst Brake from the card pool and shows the no-cooldown switch lets the dash fire twice
 * at once. Each test puts its changes back in a finally block, since later tests run on the same
 * game.
 */
using System.IO;
using System.Linq;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>Live config changes and the debug keys (F9 dump, F10 reset, the no-cooldown switch).</summary>
    public class ConfigDebugTests
    {
        [Fact]
        public void CardImagesAndEnemyCatchupFollowLiveSettingChanges()
        {
            TestHost.Fresh();
            var config = CardPlay.Field<RogueConfig>("_config");
            string uiRoot = Path.Combine(Path.GetDirectoryName(typeof(RoguePlugin).Assembly.Location), "Custom", "QualeTra", "UI");
            // Recorded so that the finally block deletes the whole UI tree only when this test
            // created it.
            bool hadUiRoot = Directory.Exists(uiRoot);
            // The width is the only sign that this file was used: the written header says 768, and
            // the art given with the setting off must not be 768 wide.
            string image = Path.Combine(uiRoot, "card_backgrounds", "runtime_768x1024", "stable_formation_background.png");
            var card = new RogueCard { PersistentID = 100302 };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(image));
                // A PNG's signature and IHDR chunk: 768 x 1024.
                File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 3, 0, 0, 0, 4, 0 });
                // Setting the value off, on and off again shows that the change is picked up live
                // in both directions, not only at load.
                config.UseAiCardImages.Value = false;
                Assert.NotEqual(768, CardArtWidth(card));
                config.UseAiCardImages.Value = true;
                Assert.Equal(768, CardArtWidth(card));
                config.UseAiCardImages.Value = false;
                Assert.NotEqual(768, CardArtWidth(card));

                config.EnemyCatchupEnabled.Value = false;
                // IsEnabled follows the config entry as soon as it is written, with no reload in
                // between.
                Assert.False(EnemyCatchupRuntime.IsEnabled);
                config.EnemyCatchupEnabled.Value = true;
                Assert.True(EnemyCatchupRuntime.IsEnabled);
            }
            finally
            {
                File.Delete(image);
                if (!hadUiRoot)
                {
                    // A recursive delete, so the card_backgrounds folders created above go too.
                    Directory.Delete(uiRoot, true);
                }

                // Back to the default, which also drops the sprites loaded here.
                config.UseAiCardImages.Value = true;
                config.EnemyCatchupEnabled.Value = true;
            }
        }

        [Fact]
        public void F9DumpsTheRunToTheLogAndF10ClearsIt()
        {
            var game = TestHost.Fresh();
            try
            {
                // One enemy, so there is something to kill for reward charge.
                CardPlay.Land(game, 1);
                // F7 opens the reward and Alpha1 takes the first choice; Single() then proves that
                // exactly one card was taken.
                game.Press(KeyCode.F7);
                game.Press(KeyCode.Alpha1);
                RogueCard card = State.SelectedCards.Single();
                game.Kill(game.Enemies[0]);
                CardPlay.Pick("SilentInfiltration");
                // G fires the picked card's active effect; two frames later the move speed
                // multiplier reads 1.5, to three decimals.
                game.Press(KeyCode.G);
                game.Frames(2);
                Assert.Equal(1.5f, game.LocalPlayer.moveSpeedMult, 3);

                // Cleared so that the log holds only what F9 writes.
                TestHost.ClearLog();
                game.Press(KeyCode.F9);
                string dump = TestHost.Log;
                Assert.Contains("RogueState dump:", dump);
                // The kill and the draw leave charge at 2 of 30, and the single choice is spent.
                Assert.Contains("RewardCharge=2/30 ChoicesAvailable=0", dump);
                Assert.Contains($"{card.PersistentID}:", dump);
                Assert.Contains("ActiveCorruptions=[corruption_", dump);
                Assert.Contains("EnemyReplacementRules=", dump);
                Assert.Contains("Modifiers=", dump);

                // F10 resets everything at once: speed back to 1, no cards, both counters at zero
                // and no active corruptions.
                game.Press(KeyCode.F10);
                game.Frames(2);
                Assert.Equal(1f, game.LocalPlayer.moveSpeedMult);
                Assert.Empty(State.SelectedCards);
                Assert.Equal(0, State.RewardCharge);
                Assert.Equal(0, State.RewardCardsDrawn);
                Assert.Empty(CardPlay.Field<CorruptionCardManager>("_corruptions").State.ActiveCorruptions);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void TheCardPoolsNoCooldownSwitchLetsAnActiveSkillFireAgainAtOnce()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 0);
                CardPlay.OpenCardPool(game);
                // Click returns true only when a button with that label was found and pressed.
                Assert.True(game.Click("Burst Brake"));
                // Escape closes the panel so that the following G presses reach the game.
                game.Press(KeyCode.Escape);

                TestHost.ClearLog();
                game.Press(KeyCode.G);
                game.Frames(60);
                // Sixty frames is still inside the dash cooldown, so this press is refused: one
                // trigger line and a blocked message.
                game.Press(KeyCode.G);
                Assert.Single(DashTriggers());
                Assert.Contains("Dash blocked: cooldown", TestHost.Log);

                CardPlay.OpenCardPool(game);
                // The label shows the switch's current state; clicking it turns the switch on.
                Assert.True(game.Click("NO COOLDOWN: OFF"));
                Assert.True(RogueDeveloperActiveSkillCooldown.LocalEnabled);
                game.Press(KeyCode.Escape);
                game.Press(KeyCode.G);
                // With the switch on, the next G fires at once, making two trigger lines in the
                // log.
                Assert.Equal(2, DashTriggers().Length);
            }
            finally
            {
                // Turned off again so that later tests see normal cooldowns.
                RogueDeveloperActiveSkillCooldown.SetLocalEnabled(false);
                game.LeaveLevel();
            }
        }

        /// <summary>The width of the art the plug-in's (internal) asset library gives the card.</summary>
        private static int CardArtWidth(RogueCard card)
        {
            // Reached by reflection because the asset library type is internal to the plug-in;
            // GetCardBackground is static, hence the null target.
            var library = typeof(RoguePlugin).Assembly.GetType("QualeTra.UI.RogueUiAssetLibrary");
            return ((Sprite)library.GetMethod("GetCardBackground").Invoke(null, new object[] { card })).texture.width;
        }

        private static string[] DashTriggers()
        {
            // The log is one string, so it is split on newlines and the dash trigger lines are
            // counted.
            return TestHost.Log.Split('\n').Where(line => line.Contains("[Dash] Triggered")).ToArray();
        }

        private static RogueState State => CardPlay.Session.State;
    }
}
