/*
 * Builds an in-memory index of JSON block patches from a DataPatches folder. Load finds every
 * manifest.json below the root. TryLoadManifest reads each manifest's id, name, enabled flag, mode
 * and patch entries. LoadEntry then reads the JSON files in each entry's folder, checks each one
 * with TryValidateBlockJson and files the text under its datablock name. Disabled manifests and
 * modes other than append are skipped, each persistentID is kept once per datablock, and the stats
 * tally what was found, loaded and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QualeTra.Data;

namespace QualeTra.DataPatches;

/// <summary>
/// Instances come only from Load through the private constructor, and nothing shown changes the map
/// afterwards.
/// </summary>
internal sealed class DataPatchRegistry
{
    /// <summary>
    /// Keyed by normalized datablock name, compared case-insensitively; each list holds trimmed
    /// single-block JSON strings in load order.
    /// </summary>
    private readonly Dictionary<string, List<string>> _patchesByDataBlock;

    private DataPatchRegistry(Dictionary<string, List<string>> patchesByDataBlock, DataPatchRegistryStats stats)
    {
        _patchesByDataBlock = patchesByDataBlock;
        Stats = stats;
    }

    public DataPatchRegistryStats Stats { get; }

    /// <summary>
    /// Normalizes the incoming name the same way Load does, so callers can pass the raw name; a
    /// miss gives an empty array, not null.
    /// </summary>
    public bool TryGetPatches(string datablockName, out IReadOnlyList<string> patches)
    {
        var normalizedName = DataPatchJsonHelpers.NormalizeDataBlockName(datablockName);
        if (_patchesByDataBlock.TryGetValue(normalizedName, out var found))
        {
            patches = found;
            return true;
        }

        patches = Array.Empty<string>();
        return false;
    }

    public static DataPatchRegistry Load(string dataPatchesRoot, DataPatchLogger logger)
    {
        var patchesByDataBlock = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // This map spans all manifests, so a persistentID is unique per datablock across the whole
        // folder; each id maps to the file that claimed it, for the duplicate warning.
        var seenIdsByDataBlock = new Dictionary<string, Dictionary<uint, string>>(StringComparer.OrdinalIgnoreCase);
        var stats = new DataPatchRegistryStats();

        // A missing folder is not treated as an error: Load returns an empty registry with zero
        // stats.
        if (!Directory.Exists(dataPatchesRoot))
        {
            logger.Info($"KRP DataPatches folder not found: {dataPatchesRoot}");
            return new DataPatchRegistry(patchesByDataBlock, stats);
        }

        // Manifests are found at any depth and sorted by path, so load order, and with it the
        // winner of a duplicate id, follows path order.
        foreach (var manifestPath in Directory.GetFiles(dataPatchesRoot, "manifest.json", SearchOption.AllDirectories)
                     .OrderBy(path => path))
        {
            stats.ManifestsFound++;

            var manifestDir = Path.GetDirectoryName(manifestPath);
            if (string.IsNullOrWhiteSpace(manifestDir))
            {
                logger.Warn($"Skipping manifest with no directory: {manifestPath}");
                stats.ManifestsSkipped++;
                continue;
            }

            if (!TryLoadManifest(manifestPath, logger, out var manifest))
            {
                stats.ManifestsSkipped++;
                continue;
            }

            if (!manifest.Enabled)
            {
                logger.Info($"DataPatch disabled: {manifest.Id}");
                stats.ManifestsSkipped++;
                continue;
            }

            // Mode defaults to append when omitted; any other value skips the whole manifest.
            if (!string.Equals(manifest.Mode, "append", StringComparison.OrdinalIgnoreCase))
            {
                logger.Warn($"Skipping unsupported DataPatch mode '{manifest.Mode}' in {manifest.Id}. Only append is supported.");
                stats.ManifestsSkipped++;
                continue;
            }

            foreach (var entry in manifest.Patches)
            {
                LoadEntry(manifest, manifestDir, entry, patchesByDataBlock, seenIdsByDataBlock, stats, logger);
            }

            // The manifest counts as loaded even when some or all of its entries are skipped,
            // because LoadEntry reports no result.
            stats.ManifestsLoaded++;
        }

        return new DataPatchRegistry(patchesByDataBlock, stats);
    }

    /// <summary>
    /// Returns false only for unreadable or non-object JSON or a blank id. A manifest without a
    /// patches array is still valid and simply carries no entries.
    /// </summary>
    private static bool TryLoadManifest(string manifestPath, DataPatchLogger logger, out DataPatchManifest manifest)
    {
        manifest = new DataPatchManifest();

        Dictionary<string, object>? root;
        try
        {
            root = SimpleJson.Parse(File.ReadAllText(manifestPath)) as Dictionary<string, object>;
            if (root is null)
            {
                logger.Warn($"Invalid manifest JSON root: {manifestPath}");
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"Invalid manifest JSON: {manifestPath} ({ex.Message})");
            return false;
        }

        // This GetString accepts only string values, so a numeric id reads as empty and the
        // manifest is rejected below.
        manifest.Id = GetString(root, "id");
        manifest.Name = GetString(root, "name");
        // Only a JSON boolean counts here; a string such as "false" leaves the default of true.
        manifest.Enabled = GetBool(root, "enabled", true);
        manifest.Mode = GetString(root, "mode", "append");

        if (string.IsNullOrWhiteSpace(manifest.Id))
        {
            logger.Warn($"Skipping manifest with missing id: {manifestPath}");
            return false;
        }

        if (!root.TryGetValue("patches", out var patchesValue))
        {
            return true;
        }

        if (patchesValue is not List<object> patches)
        {
            return true;
        }

        foreach (var item in patches)
        {
            if (item is not Dictionary<string, object> patchRoot)
            {
                logger.Warn($"Skipping non-object patch entry in {manifest.Id}: {manifestPath}");
                continue;
            }

            // Entries are stored without checks; LoadEntry rejects a blank datablock or path.
            manifest.Patches.Add(new DataPatchManifestEntry
            {
                Datablock = GetString(patchRoot, "datablock"),
                Path = GetString(patchRoot, "path")
            });
        }

        return true;
    }

    /// <summary>
    /// Resolves one manifest entry to a folder and appends each valid JSON file in it to the shared
    /// maps. Rejections at entry level only log and leave the stats untouched. Each file found
    /// increments JsonFilesFound and then either JsonFilesLoaded or JsonFilesSkipped.
    /// </summary>
    private static void LoadEntry(
        DataPatchManifest manifest,
        string manifestDir,
        DataPatchManifestEntry entry,
        Dictionary<string, List<string>> patchesByDataBlock,
        Dictionary<string, Dictionary<uint, string>> seenIdsByDataBlock,
        DataPatchRegistryStats stats,
        DataPatchLogger logger)
    {
        if (string.IsNullOrWhiteSpace(entry.Datablock))
        {
            logger.Warn($"Skipping patch with missing datablock in {manifest.Id}");
            return;
        }

        if (string.IsNullOrWhiteSpace(entry.Path))
        {
            logger.Warn($"Skipping patch with missing path in {manifest.Id} for {entry.Datablock}");
            return;
        }

        var patchDir = Path.GetFullPath(Path.Combine(manifestDir, entry.Path));
        // The manifest folder gets a trailing separator before the prefix test, so a sibling
        // folder is not taken for a child: with manifest folder C:\mods\a, a patch that resolves
        // to C:\mods\ab fails. A path of "." resolves to the manifest folder itself, which lacks
        // the separator, so it is rejected as well.
        var manifestFullPath = EnsureTrailingSeparator(Path.GetFullPath(manifestDir));
        if (!patchDir.StartsWith(manifestFullPath, StringComparison.OrdinalIgnoreCase))
        {
            logger.Warn($"Skipping patch path outside manifest directory in {manifest.Id}: {entry.Path}");
            return;
        }

        if (!Directory.Exists(patchDir))
        {
            logger.Warn($"Patch folder not found for {manifest.Id}: {patchDir}");
            return;
        }

        // Only top-level .json files are read, sorted by path; subfolders are ignored.
        foreach (var filePath in Directory.GetFiles(patchDir, "*.json", SearchOption.TopDirectoryOnly)
                     .OrderBy(path => path))
        {
            stats.JsonFilesFound++;
            string json;
            try
            {
                // The trimmed text is what gets validated and stored.
                json = File.ReadAllText(filePath).Trim();
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to read patch JSON: {filePath} ({ex.Message})");
                stats.JsonFilesSkipped++;
                continue;
            }

            if (!TryValidateBlockJson(json, out var persistentId, out var error))
            {
                logger.Warn($"Skipping invalid block JSON: {filePath} ({error})");
                stats.JsonFilesSkipped++;
                continue;
            }

            var normalizedDataBlock = DataPatchJsonHelpers.NormalizeDataBlockName(entry.Datablock);
            if (!seenIdsByDataBlock.TryGetValue(normalizedDataBlock, out var seenIds))
            {
                seenIds = new Dictionary<uint, string>();
                seenIdsByDataBlock[normalizedDataBlock] = seenIds;
            }

            // The first file wins: a later file with the same id, from this manifest or any later
            // one, is skipped and counted as skipped.
            if (seenIds.TryGetValue(persistentId, out var previousPath))
            {
                logger.Warn($"Duplicate persistentID {persistentId} for {normalizedDataBlock}. Keeping {previousPath}, skipping {filePath}");
                stats.JsonFilesSkipped++;
                continue;
            }

            seenIds[persistentId] = filePath;
            if (!patchesByDataBlock.TryGetValue(normalizedDataBlock, out var patches))
            {
                patches = new List<string>();
                patchesByDataBlock[normalizedDataBlock] = patches;
            }

            patches.Add(json);
            stats.JsonFilesLoaded++;
        }
    }

    /// <summary>
    /// Accepts only a non-empty JSON object for a single block that carries an unsigned
    /// persistentID. An object with Blocks or LastPersistentID is taken for a whole datablock and
    /// refused. On failure, error holds the reason used in the log message.
    /// </summary>
    private static bool TryValidateBlockJson(string json, out uint persistentId, out string error)
    {
        persistentId = 0;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = "file is empty";
            return false;
        }

        Dictionary<string, object>? root;
        try
        {
            root = SimpleJson.Parse(json) as Dictionary<string, object>;
            if (root is null)
            {
                error = "root must be a JSON object";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        if (root.ContainsKey("Blocks") || root.ContainsKey("LastPersistentID"))
        {
            error = "file looks like a full datablock; only single block objects are allowed";
            return false;
        }

        if (!root.TryGetValue("persistentID", out var idObject))
        {
            error = "missing persistentID";
            return false;
        }

        if (!DataPatchJsonHelpers.TryGetUInt32(idObject, out persistentId))
        {
            error = "persistentID must be an unsigned integer";
            return false;
        }

        return true;
    }

    private static string GetString(Dictionary<string, object> root, string key, string defaultValue = "")
        => root.TryGetValue(key, out var value) && value is string text ? text : defaultValue;

    private static bool GetBool(Dictionary<string, object> root, string key, bool defaultValue)
        => root.TryGetValue(key, out var value) && value is bool flag ? flag : defaultValue;

    private static string EnsureTrailingSeparator(string path)
        => path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path
            : path + Path.DirectorySeparatorChar;
}

/// <summary>
/// Counters filled during Load; for both manifests and JSON files, found equals loaded plus
/// skipped.
/// </summary>
internal sealed class DataPatchRegistryStats
{
    public int ManifestsFound { get; set; }
    public int ManifestsLoaded { get; set; }
    public int ManifestsSkipped { get; set; }
    public int JsonFilesFound { get; set; }
    public int JsonFilesLoaded { get; set; }
    public int JsonFilesSkipped { get; set; }
}
