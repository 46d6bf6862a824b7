/*
 * Two xUnit tests drive the test host through lobby and level and check profession and skin
 * behaviour. The first picks the tool-rotation profession on the lobby bar, then checks what
 * landing gives: the first rotation tool, free tool-only draws, and cycling to the next tool on
 * repeated key presses. The second writes skin JSON and a WAV under the plugin's custom folder and
 * reloads them with F11. It then checks the log lines, the skinned material colour on the wielded
 * gun, and the auto-aim reticles. Each test undoes its profession, level and file changes in a
 * finally block. Helpers read the class-slot gear name, collect reticles by name and write a small
 * PCM WAV.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Player;
using QualeTra.Runtime;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class ProfessionSkinTests
    {
        [Fact]
        public void ToolEngineerPickedOnTheLobbyBarGetsToolRotationAndFreeToolDraws()
        {
            var game = TestHost.Fresh();
            try
            {
                game.EnterLobby();
                Assert.True(game.Click("职业"));
                Assert.True(game.Click("Tool Rotation Engineer"));
                Assert.Equal(RogueProfessionId.ToolEngineer, RogueProfessionRuntime.LocalProfession);

                // At landing the first tool of the rotation is equipped and the free tool-only draws open:
                // three, and one more if the landing reward came first.
                TestHost.ClearLog();
                game.EnterLevel();
                Assert.Equal("Bio Tracker", ClassTool());
                int free = RogueToolProfessionRuntime.FreeDrawsRemainingCount;
                // The bound is >= rather than == so that both landing orders pass. The failure
                // message keeps only the Profession and Landing log lines, so the cleared log
                // shows how the draws were granted.
                Assert.True(free >= 3, string.Join("\n", TestHost.Log.Split('\n').Where(l => l.Contains("Profession") || l.Contains("Landing"))));
                game.Press(KeyCode.Alpha1);
                Assert.Equal(free - 1, RogueToolProfessionRuntime.FreeDrawsRemainingCount);
                var session = CardPlay.Session;
                // Single needs exactly one selected card, so no other card may be picked before
                // this draw. Its RequiredTool must be one of the three rotation tools.
                Assert.Contains(session.State.SelectedCards.Single().RequiredTool, new[] { "BioTracker", "Foam", "MineDeployer" });

                // The tool key pressed again while the tool is held moves to the next tool.
                Assert.Equal(InventorySlot.GearClass, game.LocalPlayer.Inventory.WieldedSlot);
                // Pressing the tool key while the class slot is wielded advances the rotation: Bio
                // Tracker, then C-Foam Launcher, then Mine Deployer. The 40 frames let the swap
                // finish before the slot is read.
                game.Press(KeyCode.Alpha5);
                game.Frames(40);
                Assert.Equal("C-Foam Launcher", ClassTool());
                game.Press(KeyCode.Alpha5);
                game.Frames(40);
                Assert.Equal("Mine Deployer", ClassTool());
            }
            finally
            {
                game.LeaveLevel();
                // Without this reset the static LocalProfession would stay ToolEngineer for later
                // tests.
                RogueProfessionRuntime.ResetRuntime();
            }
        }

        [Fact]
        public void SkinsReloadOnF11AndEtherealizationSkinsTheWieldedGunAndWavsLoad()
        {
            var game = TestHost.Fresh();
            string custom = Path.Combine(Paths.PluginPath, "Custom", "QualeTra");
            string skins = Path.Combine(custom, "WeaponSkins");
            string wav = Path.Combine(custom, "SFX", "ui_select.wav");
            Directory.CreateDirectory(skins);
            Directory.CreateDirectory(Path.GetDirectoryName(wav));
            // One valid definition targets material Rifle_Body with colour (0.25, 0.5, 1) and a
            // texture file that does not exist. The missing texture is logged, but the definition
            // still counts as loaded.
            File.WriteAllText(Path.Combine(skins, "etherealization.json"),
                "{\"Id\":\"etherealization\",\"Targets\":[{\"MaterialName\":\"Rifle_Body\",\"Properties\":{" +
                "\"_Color\":{\"Type\":\"Color\",\"Data\":{\"R\":0.25,\"G\":0.5,\"B\":1}}," +
                "\"_MainTex\":{\"Type\":\"Texture2D\",\"Data\":{\"Source\":\"missing.png\"}}}}]}");
            File.WriteAllText(Path.Combine(skins, "broken.json"), "[1, 2]");
            // 80 frames at 8000 Hz give the 0.01 s mono clip expected in the SFX log line.
            WriteWav(wav, 80);
            // UI sounds are read once and kept; the kept entry is dropped so this file is read here.
            var clips = (System.Collections.IDictionary)Type.GetType("QualeTra.UI.KrpUiSfx, QualeTra")
                .GetField("Clips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // If the private field is renamed, GetField returns null and this setup throws before
            // the test body runs.
            clips.Remove("ui_select.wav");
            game.EnterLevel();
            try
            {
                TestHost.ClearLog();
                game.Press(KeyCode.F11);
                Assert.Contains("[WeaponSkin] Texture not found: " + Path.Combine(skins, "missing.png"), TestHost.Log);
                Assert.Contains("[WeaponSkin] Root must be an object: " + Path.Combine(skins, "broken.json"), TestHost.Log);
                Assert.Contains("[WeaponSkin] Loaded 1 runtime weapon skin definition(s).", TestHost.Log);

                CardPlay.OpenCardPool(game);

                Assert.True(game.Click("Etherealization"));
                game.Press(KeyCode.Escape);
                Assert.Contains("[SFX] Loaded ui_select.wav as KRP.UI.ui_select: 0.01s, 1ch @ 8000Hz.", TestHost.Log);

                // A gun model that comes in after the card is skinned when it is wielded.
                PlayerBackpackManager.LocalBackpack.TryGetBackpackItem(InventorySlot.GearStandard, out var gunItem);
                var gun = gunItem.Instance;
                var body = new GameObject("Body").AddComponent<MeshRenderer>();
                body.transform.SetParent(gun.transform, false);
                body.sharedMaterial = new Material((Shader)null) { name = "Rifle_Body" };
                Assert.Equal(Color.white, body.material.color);
                // The skin is applied when the gun is wielded. The expected alpha is 1 because the
                // JSON colour gives none.
                game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearStandard);
                Assert.Equal(new Color(0.25f, 0.5f, 1f, 1f), body.material.color);

                // Its auto-aim locks on an enemy part ahead (the enemy list is read every 2 s) and shows the
                // reticle on the crosshair layer.
                Assert.DoesNotContain(Reticles(), r => r.activeSelf);
                var enemy = game.SpawnEnemy(game.LocalPlayer.CourseNode, new Vector3(0f, 0f, 10f), 20f);
                var limb = new GameObject("Limb");
                limb.transform.SetParent(enemy.transform, false);
                limb.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                limb.AddComponent<SphereCollider>();
                // The collider and damage-limb component give auto-aim a target part 1.5 m above
                // the enemy's origin.
                limb.AddComponent<Dam_EnemyDamageLimb>();
                // Enough frames to cover at least one refresh of the enemy list before the reticle
                // is checked.
                game.Frames(150);
                Assert.Contains(Reticles(), r => r.activeSelf);
            }
            finally
            {
                Directory.Delete(skins, true);
                File.Delete(wav);
                // F11 after the files are deleted reloads an empty skin set, so later tests see no
                // runtime skins.
                game.Press(KeyCode.F11);
                game.LeaveLevel();
            }
        }

        private static GameObject[] Reticles()
        {
            return GuiX.GuiManager.CrosshairLayer.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "KRP_AutoAim_Iris").Select(t => t.gameObject).ToArray();
        }

        private static string ClassTool()
        {
            return PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass)?.GearIDRange?.PublicGearName;
        }

        /// <summary>
        /// Writes a 44-byte header for 16-bit mono PCM at 8000 Hz. The byte rate is 16000 (8000 × 2
        /// bytes), the block align is 2, the data size is frames × 2 and the RIFF size is 36 plus
        /// the data size.
        /// </summary>
        private static void WriteWav(string path, int frames)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF".ToCharArray());
            writer.Write(36 + frames * 2);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            writer.Write(16000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data".ToCharArray());
            writer.Write(frames * 2);
            for (int i = 0; i < frames; i++)
            {
                // A rising ramp of samples: the largest, 79 × 100 = 7900, still fits in a short.
                writer.Write((short)(i * 100));
            }
        }
    }
}
