/*
 * Checks how the run's panels fit into the game's own UI: the chat reveal at landing, the card
 * pool taking input and freeing the cursor, the map page's cards button, the expedition-success
 * summary, F7 ignored while chat or the map has focus, the watermark swap and the rule for
 * choosing the text language. HudObject searches only under the single QualeTra.HudRoot object,
 * inactive children included. Static game state that a test changes, such as chat mode, watermark
 * text, the localization instance and the system language, is put back in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Localization;
using Player;
using QualeTra.Host;
using QualeTra.Runtime;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class NativeUiTests
    {
        [Fact]
        public void ModalPanelsBlockInputAndCursorAndTheMapButtonAndSuccessPageShowTheCards()
        {
            var game = TestHost.Fresh();
            // Messages are cleared before entering, so the reveal header found below comes from
            // this landing.
            PlayerChatManager.Messages.Clear();
            game.EnterLevel();
            try
            {
                Assert.Contains("[KRP] Corruption cards revealed:", PlayerChatManager.Messages);
                // The header must come with at least one more line.
                Assert.True(PlayerChatManager.Messages.Count >= 2);

                // In first-person play the card pool frees the cursor and swallows the game's own input.
                StandIn.HoldKey(KeyCode.Alpha5);
                game.Frames(1);
                Assert.True(InputMapper.GetButton(InputAction.Comp1));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                CardPlay.OpenCardPool(game);

                Assert.True(RogueInputBlocker.BlockGameplayInput);
                Assert.False(InputMapper.GetButton(InputAction.Comp1));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                game.Press(KeyCode.Escape);
                Assert.True(InputMapper.GetButton(InputAction.Comp1));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                StandIn.ReleaseKey(KeyCode.Alpha5);

                TestHost.ClearLog();
                game.Press(KeyCode.F7);
                game.Press(KeyCode.Alpha1);
                // The regex takes the card name between "Selected card <id>:" and the first
                // period; when nothing matches, Groups[1].Value is empty and NotEmpty fails.
                string picked = Regex.Match(TestHost.Log, @"Selected card \d+:([^.]+)\.").Groups[1].Value;
                Assert.NotEmpty(picked);

                // The cards button on the map page opens the panel of owned cards, and closes it again.
                game.ToggleMap();
                // While the strip of owned cards is shown, gameplay input is blocked. A second
                // click on the same button hides it and lifts the block.
                Assert.True(game.Click("KRP CARDS"));
                var strip = HudObject("KRP.MapCardStrip");
                Assert.True(strip.activeSelf);
                Assert.Contains(picked, HostGame.ButtonText(strip));
                Assert.True(RogueInputBlocker.BlockGameplayInput);
                Assert.True(game.Click("KRP CARDS"));
                Assert.False(strip.activeSelf);
                Assert.False(RogueInputBlocker.BlockGameplayInput);
                game.ToggleMap();
            }
            finally
            {
                game.LeaveLevel();
            }

            var menu = GuiX.GuiManager.MainMenuLayer;
            // These run after the level was left: the success page is opened directly, and two
            // frames let its summary be built.
            menu.ChangePage(eCM_MenuPage.CMP_EXPEDITION_SUCCESS);
            menu.SetVisible(true);
            game.Frames(2);
            // Single throws unless exactly one TMP_Text carries this name.
            var summary = Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.name == "KRP.ExpeditionSuccessSummary.Text");
            // The count 1 in the expected text matches the one F7 draw made in the level.
            Assert.Contains("本局游戏共计抽卡 1 次", summary.text);
            // The page is reset and the menu hidden, so later tests do not start on it.
            menu.ChangePage(eCM_MenuPage.CMP_NONE);
            menu.SetVisible(false);
            game.Frames(2);
        }

        [Fact]
        public void HotkeysAreIgnoredWhileChatOrAMenuHasFocus()
        {
            var game = TestHost.Fresh();
            game.EnterLevel();
            var panel = HudObject("KRP.RewardChoicePanel");
            try
            {
                TestHost.ClearLog();
                // Chat mode is on only for the one F7 press. The panel stays closed, and the log
                // gives the chat reason.
                PlayerChatManager.InChatMode = true;
                game.Press(KeyCode.F7);
                PlayerChatManager.InChatMode = false;
                Assert.False(panel.activeSelf);
                Assert.Contains("[RewardHotkey] KRP input blocked: chat input is active.", TestHost.Log);

                // With the map open F7 must not open the panel either; the map is closed again
                // before the control press.
                game.ToggleMap();
                game.Press(KeyCode.F7);
                Assert.False(panel.activeSelf);
                game.ToggleMap();

                // With nothing focused, F7 opens the panel, and Alpha1 takes an offer so it closes
                // before the level is left.
                game.Press(KeyCode.F7);
                Assert.True(panel.activeSelf);
                game.Press(KeyCode.Alpha1);
            }
            finally
            {
                PlayerChatManager.InChatMode = false;
                game.LeaveLevel();
            }
        }

        [Fact]
        public void WatermarkIsReplacedOnlyWhenItIsMtfos()
        {
            TestHost.Game.Frames(1);
            // The current watermark text is saved first, so finally can put it back.
            string before = PUI_Watermark.WatermarkText;
            var watermark = new GameObject("Watermark").AddComponent<PUI_Watermark>();
            try
            {
                // This MODDED text is swapped for RogueWatermarkOverride.Text. A MODDED text with
                // a different second part, and a plain build text, are shown unchanged.
                PUI_Watermark.WatermarkText = "<color=red>MODDED</color> <color=orange>4.6.2+git</color>";
                watermark.UpdateWatermark();
                Assert.Equal(RogueWatermarkOverride.Text, watermark.m_watermarkText.text);

                foreach (string other in new[] { "<color=red>MODDED</color> <color=orange>my pack!</color>", "BUILD 34156" })
                {
                    PUI_Watermark.WatermarkText = other;
                    watermark.UpdateWatermark();
                    Assert.Equal(other, watermark.m_watermarkText.text);
                }
            }
            finally
            {
                PUI_Watermark.WatermarkText = before;
                Object.Destroy(watermark.gameObject);
            }
        }

        [Fact]
        public void TextLanguageFollowsTheGameSettingElseTheSystem()
        {
            var game = TestHost.Fresh();
            var service = GameDataTextLocalizationService.Instance;
            var system = StandIn.SystemLanguage;
            game.EnterLevel();
            try
            {
                // The game's language setting wins over the system language in both directions.
                // With no localization instance, the system language set at the second step
                // decides.
                GameDataTextLocalizationService.Instance = new GameDataTextLocalizationService { CurrentLanguage = Language.Chinese_Simplified };
                StandIn.SystemLanguage = SystemLanguage.English;
                Assert.Equal("开发者卡池", CardPoolTitle(game));

                GameDataTextLocalizationService.Instance.CurrentLanguage = Language.English;
                StandIn.SystemLanguage = SystemLanguage.Chinese;
                Assert.Equal("DEVELOPMENT CARD POOL", CardPoolTitle(game));

                // The system language is still Chinese from the step above, so the title is the
                // Chinese one again.
                GameDataTextLocalizationService.Instance = null;
                Assert.Equal("开发者卡池", CardPoolTitle(game));
            }
            finally
            {
                GameDataTextLocalizationService.Instance = service;
                StandIn.SystemLanguage = system;
                // The wait passes the half-second window after the restore, so the next language
                // read sees the restored values.
                Thread.Sleep(600);
                game.LeaveLevel();
            }
        }

        /// <summary>The language is read again half a second after the last read.</summary>
        private static string CardPoolTitle(HostGame game)
        {
            // 600 ms is more than the half second, so every call reads the language again instead
            // of reusing the last read.
            Thread.Sleep(600);
            CardPlay.OpenCardPool(game);

            // The title is read before Escape closes the pool.
            string title = HudObject("CardPoolTitle").GetComponent<UnityEngine.UI.Text>().text;
            game.Press(KeyCode.Escape);
            return title;
        }

        private static GameObject HudObject(string name)
        {
            // Single throws unless exactly one QualeTra.HudRoot exists among active objects; First
            // throws when the name is missing under it.
            return Object.FindObjectsOfType<Transform>().Single(t => t.name == "QualeTra.HudRoot")
                .GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
        }
    }
}
