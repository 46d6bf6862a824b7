/*
 * Checks RogueConfig against a BepInEx ConfigFile kept in a temp file with a unique name. One test
 * shows that defaults are written to the file and that a hand edit is read by the next
 * RogueConfig; the other shows the hotkey migration applied on reload. Each test deletes its file
 * in finally.
 */
using System.IO;
using BepInEx.Configuration;
using QualeTra.Core;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsAreBoundToTheFileAndAnEditIsReadAtTheNextStart()
        {
            string path = Path.Combine(Path.GetTempPath(), "qualetra-config-" + System.Guid.NewGuid() + ".cfg");
            try
            {
                // With saveOnInit true, ConfigFile writes the file, so the default entry appears
                // in the text.
                var first = new RogueConfig(new ConfigFile(path, true));
                Assert.Equal(KeyCode.F7, first.RewardHotkey.Value);
                Assert.Contains("RewardHotkey = F7", File.ReadAllText(path));

                // Editing the text directly, as a user would; the next RogueConfig built on the
                // file reads F3.
                File.WriteAllText(path, File.ReadAllText(path).Replace("RewardHotkey = F7", "RewardHotkey = F3"));
                var second = new RogueConfig(new ConfigFile(path, true));
                Assert.Equal(KeyCode.F3, second.RewardHotkey.Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MigrationMovesTheOldHotkeysOnEveryLoad()
        {
            string path = Path.Combine(Path.GetTempPath(), "qualetra-config-" + System.Guid.NewGuid() + ".cfg");
            try
            {
                var config = new RogueConfig(new ConfigFile(path, true));
                config.TogglePersistentUiHotkey.Value = KeyCode.F6;
                config.ReloadHotkey.Value = KeyCode.F8;
                config.DebugOverlayEnabled.Value = true;

                var reloaded = new RogueConfig(new ConfigFile(path, true));
                // Migration at load moves the stored reload hotkey onto the persistent-UI toggle:
                // F8 set above becomes the toggle's key, and reload itself is set to F11.
                Assert.Equal(KeyCode.F8, reloaded.TogglePersistentUiHotkey.Value);
                Assert.Equal(KeyCode.F11, reloaded.ReloadHotkey.Value);
                // The overlay default is forced off only on the first load.
                Assert.True(reloaded.DebugOverlayEnabled.Value);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
