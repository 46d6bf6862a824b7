/*
 * Feeds cached JSON block patches into MTFO's game data loading. Initialize, under a lock,
 * replaces the logger, loads a DataPatchRegistry from the plugin's DataPatches folder and uses
 * reflection to subscribe a static handler to MTFOGameDataAPI.OnGameDataContentLoad. Shutdown
 * unsubscribes and clears that state. Each time the event fires for a datablock, the handler
 * appends built-in heavy weapon patches first and registry patches second to the injection list,
 * skipping any persistentID already used by the content or by an earlier item. Because built-in
 * patches go first, they win over an external patch with the same id.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.IO;

namespace QualeTra.DataPatches;

internal static class KrpDataPatchInjector
{
    private const string MtfoGameDataApiTypeName = "MTFO.API.MTFOGameDataAPI";
    private const string MtfoAssemblyName = "MTFO";
    private const string GameDataContentLoadEventName = "OnGameDataContentLoad";

    /// <summary>
    /// Guards Initialize and Shutdown; the event handler does not take this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static DataPatchLogger _logger = new(null, null, null);
    private static DataPatchRegistry? _registry;
    /// <summary>
    /// _subscribed, _eventInfo and _eventHandler are set together on a successful subscription and
    /// cleared together by Shutdown.
    /// </summary>
    private static bool _subscribed;
    private static EventInfo? _eventInfo;
    private static Delegate? _eventHandler;

    /// <summary>
    /// Can be called again: each call rebuilds the logger and the registry, while the event
    /// subscription is made only once. If MTFO was missing on an earlier call, a later call retries
    /// the subscription. Returns the stats of the newly loaded registry.
    /// </summary>
    public static DataPatchRegistryStats Initialize(
        string pluginRoot,
        Action<string>? info = null,
        Action<string>? warn = null,
        Action<Exception>? error = null)
    {
        lock (Gate)
        {
            _logger = new DataPatchLogger(info, warn, error);
            _registry = DataPatchRegistry.Load(Path.Combine(pluginRoot, "DataPatches"), _logger);
            EnsureSubscribed();

            var stats = _registry.Stats;
            _logger.Info($"KRP DataPatches loaded. Manifests {stats.ManifestsLoaded}/{stats.ManifestsFound}, JSON blocks {stats.JsonFilesLoaded}/{stats.JsonFilesFound}.");
            return stats;
        }
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            // Removal passes a null target because the event is static; the state below is cleared
            // even if removal throws.
            if (_subscribed && _eventInfo is not null && _eventHandler is not null)
            {
                try
                {
                    _eventInfo.RemoveEventHandler(null, _eventHandler);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

            _subscribed = false;
            _eventInfo = null;
            _eventHandler = null;
            _registry = null;
        }
    }

    /// <summary>
    /// Any failure is logged as a warning and leaves _subscribed false, so the registry stays
    /// loaded but nothing is injected.
    /// </summary>
    private static void EnsureSubscribed()
    {
        if (_subscribed)
        {
            return;
        }

        try
        {
            var apiType = ResolveType(MtfoGameDataApiTypeName, MtfoAssemblyName);
            if (apiType is null)
            {
                _logger.Warn("MTFOGameDataAPI was not found. KRP DataPatches are cached but will not be injected until MTFO is available.");
                return;
            }

            var evt = apiType.GetEvent(GameDataContentLoadEventName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (evt?.EventHandlerType is null)
            {
                _logger.Warn("MTFOGameDataAPI.OnGameDataContentLoad was not found. KRP DataPatches will not be injected.");
                return;
            }

            // The handler is found by name through reflection, and its parameters must match the
            // event's delegate type; otherwise CreateDelegate throws and the catch below turns
            // that into a warning.
            var method = typeof(KrpDataPatchInjector).GetMethod(nameof(OnGameDataContentLoad), BindingFlags.Static | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(KrpDataPatchInjector).FullName, nameof(OnGameDataContentLoad));
            var handler = Delegate.CreateDelegate(evt.EventHandlerType, method);
            evt.AddEventHandler(null, handler);

            _eventInfo = evt;
            _eventHandler = handler;
            _subscribed = true;
            _logger.Info("KRP DataPatches subscribed to MTFO game data content load.");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to subscribe KRP DataPatches to MTFO game data load: {ex.Message}");
        }
    }

    /// <summary>
    /// jsonContent is the datablock's current JSON, and jsonItemsToInject is the list this handler
    /// appends to; `in` only fixes the list reference, not its contents. Exceptions are logged here
    /// and do not propagate to the code raising the event.
    /// </summary>
    private static void OnGameDataContentLoad(string datablockName, string jsonContent, in List<string> jsonItemsToInject)
    {
        try
        {
            var normalizedName = DataPatchJsonHelpers.NormalizeDataBlockName(datablockName);
            // The registry is read once into a local, so the whole call uses one registry even if
            // Shutdown clears the field in the meantime.
            var registry = _registry;
            var hasBuiltInPatches = QualeTra.Runtime.VelmeliaHeavyWeaponDataRegistry.TryGetBuiltInGameDataPatches(
                normalizedName,
                out var builtInPatches);
            IReadOnlyList<string> externalPatches = Array.Empty<string>();
            var hasExternalPatches = registry != null && registry.TryGetPatches(normalizedName, out externalPatches);

            if (!hasExternalPatches && !hasBuiltInPatches)
            {
                return;
            }

            // Collects the ids already defined in the content and in items already in the
            // injection list, so no patch appended here reuses them.
            var existingIds = DataPatchJsonHelpers.ReadPersistentIds(jsonContent);
            foreach (var itemJson in jsonItemsToInject)
            {
                if (DataPatchJsonHelpers.TryGetPersistentId(itemJson, out var persistentId))
                {
                    existingIds.Add(persistentId);
                }
            }

            if (hasBuiltInPatches)
            {
                AppendFilteredPatches(
                    normalizedName,
                    builtInPatches,
                    "built-in Velmelia heavy weapon data",
                    existingIds,
                    jsonItemsToInject,
                    isBuiltInVelmeliaHeavyWeaponData: true);
            }

            if (hasExternalPatches)
            {
                AppendFilteredPatches(
                    normalizedName,
                    externalPatches,
                    "KRP DataPatch",
                    existingIds,
                    jsonItemsToInject,
                    isBuiltInVelmeliaHeavyWeaponData: false);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Appends each patch whose persistentID is still free and adds that id to existingIds, so no
    /// later patch in this list or in the next call can reuse it. Example: content defines 100,
    /// built-in patches carry 100 and 200, and external ones carry 200 and 300. Built-in 200 and
    /// external 300 are injected, built-in 100 is recorded as not injected, and external 200 is
    /// skipped. Only built-in patches report results back to their registry.
    /// </summary>
    private static void AppendFilteredPatches(
        string datablockName,
        IReadOnlyList<string> patches,
        string sourceName,
        HashSet<uint> existingIds,
        List<string> jsonItemsToInject,
        bool isBuiltInVelmeliaHeavyWeaponData)
    {
        foreach (var patch in patches)
        {
            if (!DataPatchJsonHelpers.TryGetPersistentId(patch, out var patchId))
            {
                _logger.Warn($"Skipping {sourceName} patch for {datablockName} because it has no valid persistentID.");
                continue;
            }

            if (existingIds.Contains(patchId))
            {
                if (isBuiltInVelmeliaHeavyWeaponData)
                {
                    QualeTra.Runtime.VelmeliaHeavyWeaponDataRegistry.RecordBuiltInGameDataPatchResult(
                        datablockName,
                        patchId,
                        injected: false);
                }

                _logger.Info($"Skipped {sourceName} {datablockName} {patchId} because the current rundown already defines that persistentID.");
                continue;
            }

            jsonItemsToInject.Add(patch);
            existingIds.Add(patchId);
            if (isBuiltInVelmeliaHeavyWeaponData)
            {
                QualeTra.Runtime.VelmeliaHeavyWeaponDataRegistry.RecordBuiltInGameDataPatchResult(
                    datablockName,
                    patchId,
                    injected: true);
            }
        }
    }

    /// <summary>
    /// First searches already loaded assemblies with exactly the given simple name; only if none
    /// holds the type does it fall back to an assembly-qualified Type.GetType, which returns null
    /// rather than throwing when the type is not found.
    /// </summary>
    private static Type? ResolveType(string fullName, string assemblyName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!string.Equals(assembly.GetName().Name, assemblyName, StringComparison.Ordinal))
            {
                continue;
            }

            var type = assembly.GetType(fullName, throwOnError: false);
            if (type is not null)
            {
                return type;
            }
        }

        return Type.GetType($"{fullName}, {assemblyName}", throwOnError: false);
    }
}
