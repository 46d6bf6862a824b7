/*
 * Binds every setting the plugin reads to one BepInEx config file, in the Debug, UI, Gameplay,
 * Data and EnemyCatchup sections. Each setting is exposed as a ConfigEntry, so callers read the
 * current value and see later edits. The constructor binds all public entries first and then runs
 * MigrateConfig. That order is required, because the migration reads and writes those same entries
 * and saves its own flags into the same file.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QualeTra.Core
{
    public sealed class RogueConfig
    {
        /// <summary>
        /// Kept after construction so that MigrateConfig can bind its Internal flags into the same
        /// file.
        /// </summary>
        private readonly ConfigFile _config;

        public RogueConfig(ConfigFile config)
        {
            _config = config;
            // Bind returns the value already saved in the file when the key exists, so each
            // default here only applies to a fresh or missing key.
            DebugOverlayEnabled = _config.Bind("Debug", "DebugOverlayEnabled", false,
                "Show P1 debug state overlay.");
            PersistentUiEnabled = _config.Bind("UI", "PersistentUiEnabled", true,
                "Show persistent P1 BuffBar and debug overlay.");
            UseAiCardImages = _config.Bind("UI", "是否使用AI卡面图片", true,
                "开启后读取已准备的 AI 卡面图片；关闭时所有无卡面的卡牌使用暗色纯色占位。");
            ReducedMotion = _config.Bind("UI", "ReducedMotion", false,
                "Use instant reward UI transitions and disable animated reward card/charge feedback.");
            TogglePersistentUiHotkey = _config.Bind("UI", "TogglePersistentUiHotkey", KeyCode.F8,
                "Toggle persistent P1 UI visibility.");
            RewardHotkey = _config.Bind("Debug", "RewardHotkey", KeyCode.F7,
                "Open the P1 reward choice panel.");
            ReloadHotkey = _config.Bind("Debug", "ReloadHotkey", KeyCode.F11,
                "Reload card JSON files.");
            DumpStateHotkey = _config.Bind("Debug", "DumpStateHotkey", KeyCode.F9,
                "Dump RogueState to the BepInEx log.");
            ResetStateHotkey = _config.Bind("Debug", "ResetStateHotkey", KeyCode.F10,
                "Reset P1 runtime state.");
            DashHotkey = _config.Bind("Gameplay", "DashHotkey", KeyCode.G,
                "Trigger the KRP active skill when a Dash card is active.");
            // Both directories are stored as relative strings; nothing here resolves them against
            // the plugin folder or checks that they exist.
            CardDirectory = _config.Bind("Data", "CardDirectory", "Custom/QualeTra/Cards",
                "Card JSON directory relative to the plugin folder.");
            WeaponSkinDirectory = _config.Bind("Data", "WeaponSkinDirectory", "Custom/QualeTra/WeaponSkins",
                "Runtime weapon skin JSON directory relative to the plugin folder.");
            EnemyCatchupEnabled = _config.Bind("EnemyCatchup", "Enabled", true,
                "Enable alarm-only enemy catch-up for active enemies outside player CourseNodes.");
            // No range is enforced on this multiplier here, so zero or negative values from the
            // file pass straight through to readers.
            EnemyCatchupMultiplier = _config.Bind("EnemyCatchup", "MovementAndAnimationMultiplier", 2.0f,
                "Movement/path animation multiplier while an active alarm enemy is in a CourseNode without living players.");
            // Also unclamped: an interval of 0 from the file reaches the scanner unchanged.
            EnemyCatchupScanInterval = _config.Bind("EnemyCatchup", "ScanInterval", 0.15f,
                "Seconds between enemy catch-up CourseNode scans.");
            // Must run after every Bind above, since the migration dereferences
            // DebugOverlayEnabled, UseAiCardImages and the hotkey entries.
            MigrateConfig();
        }

        public ConfigEntry<bool> DebugOverlayEnabled { get; }
        public ConfigEntry<bool> PersistentUiEnabled { get; }
        public ConfigEntry<bool> UseAiCardImages { get; }
        public ConfigEntry<bool> ReducedMotion { get; }
        public ConfigEntry<KeyCode> TogglePersistentUiHotkey { get; }
        public ConfigEntry<KeyCode> RewardHotkey { get; }
        public ConfigEntry<KeyCode> ReloadHotkey { get; }
        public ConfigEntry<KeyCode> DumpStateHotkey { get; }
        public ConfigEntry<KeyCode> ResetStateHotkey { get; }
        public ConfigEntry<KeyCode> DashHotkey { get; }
        public ConfigEntry<string> CardDirectory { get; }
        public ConfigEntry<string> WeaponSkinDirectory { get; }
        public ConfigEntry<bool> EnemyCatchupEnabled { get; }
        public ConfigEntry<float> EnemyCatchupMultiplier { get; }
        public ConfigEntry<float> EnemyCatchupScanInterval { get; }

        /// <summary>
        /// The two default resets are guarded by Internal flags persisted in the file, so each runs
        /// once per config file. The hotkey remaps are unguarded and run on every load.
        /// </summary>
        private void MigrateConfig()
        {
            ConfigEntry<bool> debugMigrated = _config.Bind("Internal", "P1DebugOverlayDefaultMigrated", false,
                "Internal migration flag for the P1 debug overlay default.");
            ConfigEntry<bool> aiCardImagesMigrated = _config.Bind("Internal", "AiCardImagesDefaultEnabledMigrated", false,
                "Internal migration flag for the AI card image default.");
            // On the first load with this flag false, the overlay is forced off even if the user
            // had turned it on. Setting the flag lets later user choices survive restarts.
            if (!debugMigrated.Value)
            {
                DebugOverlayEnabled.Value = false;
                debugMigrated.Value = true;
            }
            // The same one-time pattern forces AI card images on once, after which the user's
            // setting is kept.
            if (!aiCardImagesMigrated.Value)
            {
                UseAiCardImages.Value = true;
                aiCardImagesMigrated.Value = true;
            }
            // Runs on every load, so F6 can never be kept as the toggle key; it is always
            // rewritten to F8.
            if (TogglePersistentUiHotkey.Value == KeyCode.F6)
            {
                TogglePersistentUiHotkey.Value = KeyCode.F8;
            }
            // Checked after the toggle remap. Moving reload off F8 keeps it from sharing F8 with
            // the toggle hotkey's current default.
            if (ReloadHotkey.Value == KeyCode.F8)
            {
                ReloadHotkey.Value = KeyCode.F11;
            }
        }
    }
}
