/*
 * Tests the plug-in's data patch loading by writing manifest and block JSON files into a fresh
 * temporary folder, pointing the plug-in at it and checking which blocks reach the game. The
 * plug-in's types are internal, so each test reaches them by name through reflection on the
 * plug-in assembly. Two tests go through the injector: they call `Initialize` with a root folder,
 * then `HostGame.LoadGameData`, and restore the plug-in's own folder in `finally` so later tests
 * see the built-in state. The third test calls the registry's static `Load` directly with a
 * warning-collecting logger, then inspects its counters and messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameData;
using QualeTra.Core;
using QualeTra.Host;
using Xunit;

namespace QualeTra.Tests
{
    public class DataPatchTests
    {
        /// <summary>
        /// Every internal type is looked up by full name from this assembly. A renamed type makes
        /// `GetType` return null, so the test fails with a null reference at run time rather than
        /// at compile time.
        /// </summary>
        private static readonly Assembly Plugin = typeof(RoguePlugin).Assembly;

        [Fact]
        public void EnabledPacksAreAppendedThroughMtfoAndKnownIdsAreSkipped()
        {
            TestHost.Game.Frames(1);
            string root = TempFolder();
            // One patch names its datablock by class name and the other by its `GameData_..._bin`
            // name. The recoil assertion below shows that the second form also resolves.
            Write(root, "DataPatches/a_pack/manifest.json",
                "{\"id\":\"a\",\"patches\":[{\"datablock\":\"ArchetypeDataBlock\",\"path\":\"guns\"},{\"datablock\":\"GameData_RecoilDataBlock_bin\",\"path\":\"recoil\"}]}");
            Write(root, "DataPatches/a_pack/guns/new.json", "{\"persistentID\":990001,\"name\":\"Patch rifle\",\"Damage\":7.5}");
            // The id of a built-in heavy-weapon archetype: the built-in block is kept.
            Write(root, "DataPatches/a_pack/guns/clash.json", "{\"persistentID\":61501,\"name\":\"Clash\",\"Damage\":1}");
            Write(root, "DataPatches/a_pack/recoil/r.json", "{\"persistentID\":990003,\"name\":\"Patch recoil\"}");
            // This pack sets `enabled` to false, so its block 990002 must be absent after loading.
            Write(root, "DataPatches/b_off/manifest.json",
                "{\"id\":\"off\",\"enabled\":false,\"patches\":[{\"datablock\":\"ArchetypeDataBlock\",\"path\":\"guns\"}]}");
            Write(root, "DataPatches/b_off/guns/off.json", "{\"persistentID\":990002,\"name\":\"Disabled\"}");
            try
            {
                // The order matters: the injector must be pointed at the temporary root before
                // game data loads, or the load reads the plug-in's own folder.
                Initialize(root);
                HostGame.LoadGameData();

                // 7.5 comes from the `Damage` field of new.json, which shows that fields beyond id
                // and name are carried into the block.
                Assert.Equal(7.5f, ArchetypeDataBlock.GetBlock(990001).Damage);
                Assert.Equal("Patch recoil", RecoilDataBlock.GetBlock(990003).name);
                Assert.Null(ArchetypeDataBlock.GetBlock(990002));
                Assert.Equal("Velmelia_Purifier_Archetype", ArchetypeDataBlock.GetBlock(61501).name);

                // A rundown whose own file already holds 990001 and 61502 gets neither again.
                var injected = MTFO.API.MTFOGameDataAPI.InvokeGameDataContentLoad(
                    "GameData_ArchetypeDataBlock_bin", "{\"Blocks\":[{\"persistentID\":990001},{\"persistentID\":61502}]}");
                // `injected` holds the JSON texts the content-load hook adds for that bin. 990001
                // and 61502 are already in the rundown text, so neither is added again. 61501 is a
                // built-in block absent from that text, so it is still added.
                Assert.Contains(injected, json => json.Contains("61501"));
                Assert.DoesNotContain(injected, json => json.Contains("990001") || json.Contains("61502"));
            }
            finally
            {
                // This restores the plug-in's own folder before the temporary one is deleted. Per
                // the helper's summary, a second `Initialize` reloads from it.
                Initialize(Path.GetDirectoryName(Plugin.Location));
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void BuiltInHeavyWeaponBlocksAreInjectedAndCountedAtStartup()
        {
            TestHost.Game.Frames(1);
            var registry = Plugin.GetType("QualeTra.Runtime.VelmeliaHeavyWeaponDataRegistry");
            // The counters are private static int fields. The cast throws if a field's type
            // changes, and `GetValue(null)` works only because the fields are static.
            int Read(string field) => (int)registry.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

            // Only the datablocks the game has raise the event; every block of those is injected once.
            var gameBlocks = typeof(ArchetypeDataBlock).Assembly.GetTypes().Select(t => t.Name).ToHashSet();
            int expected = 0;
            // Each embedded resource name's second-to-last dot segment is taken as the datablock
            // name. For example, `X.VelmeliaHeavyWeapons.ArchetypeDataBlock.json` gives
            // `ArchetypeDataBlock`.
            foreach (string name in Plugin.GetManifestResourceNames().Where(n => n.Contains("VelmeliaHeavyWeapons")))
            {
                string block = name.Split('.')[^2];
                using var reader = new StreamReader(Plugin.GetManifestResourceStream(name));
                // The blocks in a file are counted by the `"persistentID"` key. Splitting on n
                // occurrences yields n + 1 pieces, so 2 keys give 3 pieces and a count of 2.
                int blocks = reader.ReadToEnd().Split("\"persistentID\"").Length - 1;
                expected += gameBlocks.Contains(block) ? blocks : 0;
            }

            // 74 counts the blocks in every embedded file, including those for datablocks the game
            // lacks. The injected count below covers only the datablocks the game has.
            Assert.Equal(74, Read("s_builtInGameDataBlockCount"));
            Assert.True(expected > 0);
            Assert.Equal(expected, Read("s_builtInGameDataInjected"));
            Assert.Equal(0, Read("s_builtInGameDataSkipped"));
            Assert.Equal(7, ArchetypeDataBlock.GetAllBlocks().Count(b => b.name.StartsWith("Velmelia_")));
        }

        [Fact]
        public void BadManifestsAndBlocksAreReportedAndTheRestLoads()
        {
            // The pack folders sit directly under this root. Unlike the first test, there is no
            // `DataPatches` subfolder, because `Load` is given the patches folder itself.
            string root = TempFolder();
            Write(root, "1_broken/manifest.json", "{ \"id\": ");
            Write(root, "2_noid/manifest.json", "{\"patches\":[]}");
            Write(root, "3_replace/manifest.json", "{\"id\":\"r\",\"mode\":\"replace\",\"patches\":[{\"datablock\":\"ItemDataBlock\",\"path\":\"x\"}]}");
            Write(root, "3_replace/x/item.json", "{\"persistentID\":5}");
            Write(root, "4_good/manifest.json", "{\"id\":\"good\",\"patches\":["
                + "{\"datablock\":\"ArchetypeDataBlock\",\"path\":\"guns\"},{\"datablock\":\"ArchetypeDataBlock\",\"path\":\"../3_replace/x\"},"
                + "{\"datablock\":\"ArchetypeDataBlock\",\"path\":\"missing\"},{\"path\":\"guns\"},\"text\"]}");
            Write(root, "4_good/guns/a_ok.json", "{\"persistentID\":11,\"name\":\"ok\"}");
            Write(root, "4_good/guns/b_full.json", "{\"Blocks\":[{\"persistentID\":12}]}");
            Write(root, "4_good/guns/c_noid.json", "{\"name\":\"no id\"}");
            Write(root, "4_good/guns/d_negative.json", "{\"persistentID\":-3}");
            Write(root, "4_good/guns/e_cut.json", "{\"persistentID\":13,");
            Write(root, "4_good/guns/f_blank.json", "  ");
            Write(root, "5_dup/manifest.json", "{\"id\":\"dup\",\"patches\":[{\"datablock\":\"GameData_ArchetypeDataBlock_bin\",\"path\":\"guns\"}]}");
            Write(root, "5_dup/guns/again.json", "{\"persistentID\":11,\"name\":\"second\"}");
            var warnings = new List<string>();
            try
            {
                var loggerType = Plugin.GetType("QualeTra.DataPatches.DataPatchLogger");
                // Only the second constructor argument is set: a sink that appends each warning to
                // `warnings`. The assertions at the end read from that list.
                object logger = Activator.CreateInstance(loggerType, null, (Action<string>)warnings.Add, null);
                var registryType = Plugin.GetType("QualeTra.DataPatches.DataPatchRegistry");
                // `Load` is static, so the target is null. It takes the folder and the logger and
                // returns the registry instance.
                object registry = registryType.GetMethod("Load").Invoke(null, new[] { root, logger });

                var stats = registryType.GetProperty("Stats").GetValue(registry);
                int Stat(string name) => (int)stats.GetType().GetProperty(name).GetValue(stats);
                // Five manifests are found. Only good and dup load; broken, noid and replace are
                // skipped. The replace pack's item.json is therefore never scanned.
                Assert.Equal((5, 2, 3), (Stat("ManifestsFound"), Stat("ManifestsLoaded"), Stat("ManifestsSkipped")));
                Assert.Equal((7, 1, 6), (Stat("JsonFilesFound"), Stat("JsonFilesLoaded"), Stat("JsonFilesSkipped")));

                // `TryGetPatches` has an out parameter, and reflection writes it back into
                // `args[1]`. The lower-case key still finds the patches declared as
                // `ArchetypeDataBlock` and as `GameData_ArchetypeDataBlock_bin`.
                var args = new object[] { "archetypedatablock", null };
                Assert.True((bool)registryType.GetMethod("TryGetPatches").Invoke(registry, args));
                // The single entry is a_ok.json's raw text. This shows that the earlier manifest's
                // id 11 is kept and 5_dup's "second" is dropped.
                Assert.Equal("{\"persistentID\":11,\"name\":\"ok\"}", Assert.Single((IReadOnlyList<string>)args[1]));
                // Each expected fragment maps to a case set up above: the broken manifest, the
                // missing id, the replace mode, the `..` path, the missing folder, the patch
                // without a datablock, the `"text"` entry, and the files b_full, c_noid,
                // d_negative, f_blank and again.json.
                foreach (string expected in new[] { "Invalid manifest JSON", "missing id", "mode 'replace'", "outside manifest",
                    "folder not found", "missing datablock", "non-object", "full datablock", "missing persistentID",
                    "unsigned integer", "is empty", "Duplicate persistentID 11" })
                {
                    Assert.Contains(warnings, w => w.Contains(expected));
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>Points the plug-in's injector at another folder (a second Initialize reloads it; the MTFO subscription stays).</summary>
        private static void Initialize(string pluginRoot)
        {
            var injector = Plugin.GetType("QualeTra.DataPatches.KrpDataPatchInjector");
            // `Initialize` is static and takes the root plus info, warning and error sinks, here
            // routed to `RogueLogger`.
            injector.GetMethod("Initialize").Invoke(null, new object[]
            {
                pluginRoot,
                (Action<string>)(m => RogueLogger.Info(m)),
                (Action<string>)(m => RogueLogger.Warning(m)),
                (Action<Exception>)(ex => RogueLogger.Error("KRP DataPatches failed.", ex))
            });
        }

        private static string TempFolder()
        {
            // The "N" GUID format is 32 hex digits without dashes. This gives each test its own
            // folder, so leftover or parallel runs don't share files.
            string root = Path.Combine(Path.GetTempPath(), "qualetra-patches-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        private static void Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            // Nested folders such as `a_pack/guns` are created before the write, because
            // `File.WriteAllText` does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
