/*
 * Loads built-in GameData blocks for the Velmelia weapons from embedded JSON resources and hands
 * them out by datablock name. The first query splits each resource into top-level objects, checks
 * that each has a persistentID, and caches the lists under Gate. Callers report per-block outcomes
 * through RecordBuiltInGameDataPatchResult. RegisterBuiltInData forces the load and logs a single
 * summary of injected versus skipped counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameData;
using QualeTra.Core;
using QualeTra.DataPatches;

namespace QualeTra.Runtime;

internal static class VelmeliaHeavyWeaponDataRegistry {
    /// <summary>
    /// A resource name is this prefix, a dot, the datablock name and ".json".
    /// </summary>
    private const string ResourcePrefix = "QualeTra.src.Resources.VelmeliaHeavyWeapons";

    private static readonly object Gate = new();
    /// <summary>
    /// Expected counts only trigger a warning on mismatch; loading goes on either way.
    /// </summary>
    private static readonly BuiltInGameDataBlock[] BuiltInGameDataBlocks =
    {
        new("ArchetypeDataBlock", 7),
        new("GearCategoryDataBlock", 11),
        new("GearFrontPartDataBlock", 6),
        new("GearSightPartDataBlock", 4),
        new("ItemDataBlock", 7),
        new("ItemFPSSettingsDataBlock", 6),
        new("MeleeAnimationSetDataBlock", 3),
        new("MeleeArchetypeDataBlock", 3),
        new("MeleeSFXDataBlock", 3),
        new("PlayerOfflineGearDataBlock", 10),
        new("RecoilDataBlock", 4),
        new("TextDataBlock", 2),
        new("WeaponAudioDataBlock", 7),
        new("WeaponMuzzleFlashDataBlock", 1)
    };
    private static Dictionary<string, List<string>>? s_builtInGameDataPatchesByDataBlock;
    /// <summary>
    /// Keyed by normalized name and persistent ID; only the first report for a key is recorded and
    /// counted.
    /// </summary>
    private static readonly Dictionary<string, bool> BuiltInGameDataPatchResults = new(StringComparer.OrdinalIgnoreCase);
    private static int s_builtInGameDataBlockCount;
    private static int s_builtInGameDataInjected;
    private static int s_builtInGameDataSkipped;
    private static bool _gameDataPrepared;
    private static bool _loggedComplete;

    /// <summary>
    /// Returns the cached list itself, exposed read-only, rather than a copy.
    /// </summary>
    public static bool TryGetBuiltInGameDataPatches(
        string datablockName,
        out IReadOnlyList<string> patches) {
        EnsureBuiltInGameDataPatchesLoaded();
        string normalizedName = DataPatchJsonHelpers.NormalizeDataBlockName(datablockName);
        if (s_builtInGameDataPatchesByDataBlock != null &&
            s_builtInGameDataPatchesByDataBlock.TryGetValue(normalizedName, out List<string>? value)) {
            patches = value;
            return true;
        }

        // Unknown names give an empty list and false.
        patches = Array.Empty<string>();
        return false;
    }

    public static void RecordBuiltInGameDataPatchResult(
        string datablockName,
        uint persistentId,
        bool injected) {
        string normalizedName = DataPatchJsonHelpers.NormalizeDataBlockName(datablockName);
        string key = $"{normalizedName}:{persistentId}";
        lock (Gate) {
            // A second report for the same name and ID is ignored, even with a different injected
            // flag, so counters never count a block twice.
            if (BuiltInGameDataPatchResults.ContainsKey(key)) return;
            BuiltInGameDataPatchResults[key] = injected;
            if (injected)
                s_builtInGameDataInjected++;
            else
                s_builtInGameDataSkipped++;
        }
    }

    public static void RegisterBuiltInData() {
        int builtInGameDataBlockCount = 0;
        // If loading throws, _gameDataPrepared stays false and the cache stays null, so a later
        // call retries the whole load.
        if (!_gameDataPrepared) {
            try {
                EnsureBuiltInGameDataPatchesLoaded();
                builtInGameDataBlockCount = s_builtInGameDataBlockCount;
                _gameDataPrepared = true;
            }
            catch (Exception ex) {
                RogueLogger.Error("[VelmeliaHeavyWeapon.Data] Failed to prepare built-in GameData blocks.", ex);
            }
        }

        if (!_loggedComplete && _gameDataPrepared) {
            _loggedComplete = true;
            int injected = s_builtInGameDataInjected;
            int skipped = s_builtInGameDataSkipped;
            // Warns only on the call that prepared the data, since the local count stays 0
            // otherwise, and only when no outcome has been reported yet.
            if (injected + skipped == 0 && builtInGameDataBlockCount > 0) {
                RogueLogger.Warning(
                    "[VelmeliaHeavyWeapon.Data] No MTFO content-load callback accepted built-in GameData yet; Velmelia weapon datablocks may be unavailable until MTFO reloads GameData.");
            }
            RogueLogger.Info($"[VelmeliaHeavyWeapon.Data] Registered built-in Velmelia heavy weapon data. GameDataBlocks={injected}/{s_builtInGameDataBlockCount} SkippedExisting={skipped}");
        }
    }

    private static void EnsureBuiltInGameDataPatchesLoaded() {
        // Double-checked lock: the dictionary is assigned only when complete, so a reader outside
        // the lock sees either null or a full cache.
        if (s_builtInGameDataPatchesByDataBlock != null) return;
        lock (Gate) {
            if (s_builtInGameDataPatchesByDataBlock != null) return;

            Dictionary<string, List<string>> patches = new(StringComparer.OrdinalIgnoreCase);
            int total = 0;
            foreach (BuiltInGameDataBlock block in BuiltInGameDataBlocks) {
                IReadOnlyList<string> blocks = DataPatchJsonHelpers.ExtractTopLevelObjectJson(
                    ReadResource($"{ResourcePrefix}.{block.ResourceDataBlockName}.json"));
                string normalizedName = DataPatchJsonHelpers.NormalizeDataBlockName(block.ResourceDataBlockName);
                List<string> blockList = new(blocks.Count);
                foreach (string blockJson in blocks) {
                    // One block without persistentID throws and aborts the whole load, leaving
                    // nothing cached.
                    if (!DataPatchJsonHelpers.TryGetPersistentId(blockJson, out _))
                        throw new FormatException(
                            $"Built-in {block.ResourceDataBlockName} resource contains a block without persistentID.");
                    blockList.Add(blockJson.Trim());
                }

                if (blockList.Count != block.ExpectedCount) {
                    RogueLogger.Warning(
                        $"[VelmeliaHeavyWeapon.Data] Built-in {block.ResourceDataBlockName} expected {block.ExpectedCount} block(s), loaded {blockList.Count}.");
                }
                // A later entry whose name normalizes the same would replace the earlier list.
                patches[normalizedName] = blockList;
                total += blockList.Count;
            }

            s_builtInGameDataPatchesByDataBlock = patches;
            s_builtInGameDataBlockCount = total;
        }
    }

    /// <summary>
    /// A missing resource throws InvalidOperationException, which the load passes up to its caller.
    /// </summary>
    private static string ReadResource(string resourceName) {
        using Stream stream = typeof(VelmeliaHeavyWeaponDataRegistry).Assembly
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded resource not found: " + resourceName);
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Pairs a resource datablock name with the block count it is expected to contain.
    /// </summary>
    private readonly struct BuiltInGameDataBlock {
        public BuiltInGameDataBlock(string resourceDataBlockName, int expectedCount) {
            ResourceDataBlockName = resourceDataBlockName;
            ExpectedCount = expectedCount;
        }

        public string ResourceDataBlockName { get; }

        public int ExpectedCount { get; }
    }

}
