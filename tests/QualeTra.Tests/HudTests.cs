/*
 * Drives a fresh host through a level and checks the run's HUD objects by name: the landing reveal
 * and its timed hide, the reward charge bar, the card pool reached by the typed K-A-I-N sequence,
 * the panels that F8 hides and shows, and the temp-health bar inside the game's status HUD. The
 * second test checks the per-step timeout of that sequence, and that a card switched on in the
 * pool is kept out of the F7 reward draw. Each test enters the level before its try block and
 * leaves it in finally. Ui also walks inactive children, so hidden panels can still be asserted
 * on.
 */
using System.Linq;
using QualeTra.Host;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class HudTests
    {
        [Fact]
        public void HudPanelsFollowTheRunAndF8TogglesThePersistentUi()
        {
            var game = TestHost.Fresh();
            // EnterLevel runs before the try block, so LeaveLevel in finally runs only once a
            // level was actually entered.
            game.EnterLevel();
            try
            {
                // The driver's tick built the HUD root; the landing reveal, prompt and charge bar show.
                Assert.True(Ui("KRP.CorruptionIntroPanel").activeInHierarchy);
                // The search takes no includeInactive flag, so at least one active descendant of
                // the panel must carry the KRP.Corruption. prefix.
                Assert.Contains(Ui("KRP.CorruptionIntroPanel").GetComponentsInChildren<Transform>(), t => t.name.StartsWith("KRP.Corruption."));
                Assert.Contains("Enhancement protocol ready", GuiX.GuiManager.PlayerLayer.m_wardenIntelText);
                // At landing the charge already reads READY, and the centre label names F7, the
                // key that opens the draw.
                Assert.Equal("READY", Text("RewardChargeLabel"));
                Assert.Equal("F7", Text("RewardChargeCenter"));
                // 450 frames are enough for the reveal to hide itself without any input.
                game.Frames(450);
                Assert.False(Ui("KRP.CorruptionIntroPanel").activeInHierarchy);

                // K-A-I-N opens the card pool; an active skill and a conditional card are switched on there.
                OpenCardPool(game);
                // Click's result is asserted, so a missing button fails here instead of at the
                // panel checks further down.
                Assert.True(game.Click("Emergency Pulse"));
                Assert.True(game.Click("Chamber Prime"));
                game.Press(KeyCode.Escape);
                game.Frames(20);
                Assert.False(Ui("KRP.CardPoolPanel").activeSelf);
                Assert.True(Ui("KRP.ActiveSkillHud").activeSelf);
                Assert.True(Ui("KRP.ConditionalCardStatus").activeSelf);
                Assert.Contains("Chamber Prime", HostGame.ButtonText(Ui("KRP.ConditionalCardStatus")));
                // The buff text already names the pulse even though its bar object stays inactive,
                // and the status and debug panels stay hidden unless asked for.
                Assert.Contains("Emergency Pulse", Text("BuffBarText"));
                Assert.False(Ui("KRP.BuffBar").activeSelf);
                Assert.False(Ui("RuntimeStatusPanel").activeSelf);
                Assert.False(Ui("KRP.DebugOverlay").activeSelf);

                // The first F8 hides both persistent panels and the second brings them back; 20
                // frames follow each press so the HUD can refresh.
                game.Press(KeyCode.F8);
                game.Frames(20);
                Assert.False(Ui("KRP.ActiveSkillHud").activeSelf);
                Assert.False(Ui("KRP.ConditionalCardStatus").activeSelf);
                game.Press(KeyCode.F8);
                game.Frames(20);
                Assert.True(Ui("KRP.ActiveSkillHud").activeSelf);
                Assert.True(Ui("KRP.ConditionalCardStatus").activeSelf);

                // The pulse's temp health shows as a bar in the game's own status HUD.
                var status = GuiX.GuiManager.PlayerLayer.m_playerStatus.transform.Find("KRP.TempHealthHud.Native");
                Assert.False(status.gameObject.activeSelf);
                // G fires the active skill switched on above, and the bar then shows its gain with
                // a leading plus sign.
                game.Press(KeyCode.G);
                game.Frames(5);
                Assert.True(status.gameObject.activeSelf);
                Assert.StartsWith("+", status.GetComponentInChildren<TMPro.TMP_Text>().text);
            }
            finally
            {
                game.LeaveLevel();
            }

            // These checks sit after finally, so they run only when the body passed; leaving must
            // hide the charge and skill HUDs.
            Assert.False(Ui("KRP.RewardChargeHud").activeSelf);
            Assert.False(Ui("KRP.ActiveSkillHud").activeSelf);
        }

        [Fact]
        public void CardPoolNeedsEachKeyWithinTheStepTimeAndItsTogglesChangeTheDraw()
        {
            var game = TestHost.Fresh();
            game.EnterLevel();
            try
            {
                game.Press(KeyCode.K);
                game.Press(KeyCode.A);
                game.Frames(160);
                game.Press(KeyCode.I);
                game.Press(KeyCode.N);
                Assert.False(Ui("KRP.CardPoolPanel").activeSelf);
                // A stray K starts the sequence again at its first step.
                game.Press(KeyCode.K);
                game.Press(KeyCode.A);
                // With a partial K, A typed just before it, the full sequence must still open the
                // pool.
                OpenCardPool(game);

                // Switched on, the card is owned and the reward draw leaves it out; switched off, it is offered again.
                Assert.True(game.Click("Chamber Prime"));
                game.Press(KeyCode.Escape);
                // The log is cleared so that the rejection checked below can only come from this
                // draw.
                TestHost.ClearLog();
                game.Press(KeyCode.F7);
                // The draw logs a rejection for the owned card.
                Assert.Contains("Candidate=100304:Chamber Prime rejected: already owned", TestHost.Log);
                // Alpha1 takes the first offer, so the reward panel is closed before the pool
                // opens again.
                game.Press(KeyCode.Alpha1);

                OpenCardPool(game);
                // A second click on the same card switches it off again.
                Assert.True(game.Click("Chamber Prime"));
                game.Press(KeyCode.Escape);
                // The first draw used up the ready charge, so three kills of 400-health enemies,
                // each spawned 20 units ahead in the player's node, come before the second F7,
                // which must open the panel.
                for (int i = 0; i < 3; i++)
                {
                    game.Kill(game.SpawnEnemy(game.LocalPlayer.CourseNode, new Vector3(0f, 0f, 20f), 400f));
                }

                TestHost.ClearLog();
                game.Press(KeyCode.F7);
                Assert.Contains("Opened reward panel", TestHost.Log);
                Assert.DoesNotContain("Candidate=100304:Chamber Prime rejected: already owned", TestHost.Log);
                game.Press(KeyCode.Alpha1);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        /// <summary>
        /// Every caller waits two frames and fails right here if the pool did not open, not at a
        /// later click.
        /// </summary>
        private static void OpenCardPool(HostGame game)
        {
            CardPlay.OpenCardPool(game);

            game.Frames(2);
            Assert.True(Ui("KRP.CardPoolPanel").activeSelf);
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects, so roots are taken from that list and
        /// then searched with includeInactive true; anything under an inactive root is missed, and
        /// First throws when no name matches.
        /// </summary>
        private static GameObject Ui(string name)
        {
            return Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)
                .SelectMany(t => t.GetComponentsInChildren<Transform>(true)).First(t => t.name == name).gameObject;
        }

        private static string Text(string name)
        {
            // GetComponent yields null when the object has no UnityEngine.UI.Text, so reading
            // .text then throws.
            return Ui(name).GetComponent<UnityEngine.UI.Text>().text;
        }
    }
}
