/*
 * Resolves assets either by registry id or by bundle name plus path, opening Unity AssetBundles
 * from disk only when first needed and caching each object it loads. Initialize must run first. It
 * drops cached state, indexes bundle files under several roots into a name-to-path map, and reads
 * JSON registries into id-keyed definitions. It then opens the listed native bundles and loads the
 * assets flagged for preload. A load by id first asks GTFO-API for an asset already registered
 * under its path; otherwise it opens the bundle through TryLoadBundle and searches it with case
 * fallbacks, and registers what it finds back with GTFO-API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QualeTra.Core;
using QualeTra.Data;
using UnityEngine;

namespace QualeTra.Runtime;

/// <summary>
/// Lightweight AssetBundle catalog for KRP features.
///
/// Design goal:
/// - Allow every KRP feature to load assets by stable KRP id.
/// - Keep the system simple: register AssetBundle disk paths once, load UnityEngine.Object on demand.
/// </summary>
internal static partial class KrpAssetManager
{
    /// <summary>
    /// Relative to the plugin directory; LoadRegistry swaps its forward slashes for the platform
    /// separator before combining.
    /// </summary>
    private const string RegistryRelativePath = "Custom/QualeTra/AssetRegistry.json";
    private const string VelmeliaAssetPackageDirectoryName = "Velmelia_Asset";
    private const string VelmeliaAssetRegistryRelativePath = "Custom/Velmelia_Asset/AssetRegistry.json";
    private const string PluginAssetBundleRelativePath = "AssetBundles";
    private const string CustomAssetBundleRelativePath = "Custom/QualeTra/AssetBundles";
    private const string VelmeliaAssetBundleRelativePath = "AssetBundles";

    /// <summary>
    /// Opened at the end of Initialize whether or not any registered asset names them; a name
    /// absent from the scan only produces a warning.
    /// </summary>
    private static readonly string[] NativeDependencyBundles =
    {
        "Velmelia_Industry_Compressed"
    };

    /// <summary>
    /// Filled from every registry read, keys ignoring case; a later entry with the same id replaces
    /// the earlier one.
    /// </summary>
    private static readonly Dictionary<string, KrpAssetDefinition> AssetsById =
        new Dictionary<string, KrpAssetDefinition>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Open bundle handles, filled by TryLoadBundle and emptied only by UnloadBundles.
    /// </summary>
    private static readonly Dictionary<string, AssetBundle> BundlesByName =
        new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds objects keyed by registry id and objects keyed "bundle:&lt;name&gt;:&lt;path&gt;" from
    /// LoadBundleAsset, so both kinds of lookup share one cache that Initialize clears.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Object> LoadedAssetsById =
        new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// File paths from the directory scan keyed by bare file name; TryLoadBundle can open only
    /// names recorded here.
    /// </summary>
    private static readonly Dictionary<string, string> BundlePathsByName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept so Reload can rerun Initialize with the same directory; empty until the first
    /// Initialize.
    /// </summary>
    private static string _pluginDirectory = string.Empty;
    /// <summary>
    /// Set by Initialize and never reset; LoadAsset and LoadBundleAsset refuse to work while it is
    /// false.
    /// </summary>
    private static bool _initialized;

    public static IReadOnlyCollection<KrpAssetDefinition> RegisteredAssets => AssetsById.Values;

    public static bool IsBundleDiscovered(string bundleName)
    {
        // True for a bundle that is open or merely known from the scan; nothing is loaded here, so
        // a discovered bundle may still fail to open.
        return !string.IsNullOrWhiteSpace(bundleName) &&
               (BundlesByName.ContainsKey(bundleName) || BundlePathsByName.ContainsKey(bundleName));
    }

    public static Texture2D? LoadTexture(string bundleName, string assetPath)
    {
        // A null result is logged by LoadBundleAsset or TryLoadBundle when a load fails, but blank
        // arguments and an unknown bundle name return null silently.
        var asset = LoadBundleAsset(bundleName, assetPath);
        var texture = asset?.TryCast<Texture2D>();
        if (texture != null)
        {
            return texture;
        }

        if (asset != null)
        {
            RogueLogger.Warning($"[KRP.Asset] Bundle asset type mismatch. bundle='{bundleName}' assetPath='{assetPath}' expected='Texture2D' actual='{asset.GetIl2CppType().Name}'");
        }

        return null;
    }

    public static GameObject? LoadGameObject(string id)
    {
        return LoadAsset<GameObject>(id);
    }

    public static GameObject? LoadGameObjectFromBundle(string bundleName, string assetPath)
    {
        // Unlike LoadTexture, an asset of another type at this path yields null with no mismatch
        // warning.
        return LoadBundleAsset(bundleName, assetPath)?.TryCast<GameObject>();
    }

    public static void Initialize(string pluginDirectory)
    {
        _pluginDirectory = pluginDirectory;
        // Cached objects and known paths are dropped before the rescan, so an id or bundle removed
        // from disk or from a registry stops resolving after a reload.
        AssetsById.Clear();
        BundlePathsByName.Clear();
        LoadedAssetsById.Clear();

        // Passing false releases the bundle handles but leaves objects already loaded from them
        // alive; the manager forgets both and reopens files on demand.
        UnloadBundles(unloadAllLoadedObjects: false);

        // The scan has to come before the preloads, because TryLoadBundle resolves a name only
        // through the paths recorded here.
        ScanBundleDirectories();
        LoadRegistry();

        // The preloads below go through LoadConfiguredAsset, which does not check this flag, but
        // later LoadAsset and LoadBundleAsset calls do.
        _initialized = true;
        RogueLogger.Info($"[KRP.Asset] Initialized. BundlesDiscovered={BundlePathsByName.Count} RegisteredAssets={AssetsById.Count}");
        // The native bundles are opened before any asset marked for preload is loaded.
        PreloadNativeDependencyBundles();
        PreloadMarkedAssets();
    }

    public static void PreloadByTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        // Counts successful returns, including cache hits, so a repeat call for the same tag
        // reports the same total rather than only new loads.
        var loaded = 0;
        foreach (var definition in AssetsById.Values)
        {
            // The tag match ignores case, so "UI" matches a definition tagged "ui".
            if (!definition.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (LoadConfiguredAsset(definition) != null)
            {
                loaded++;
            }
        }

        RogueLogger.Info($"[KRP.Asset] PreloadByTag tag='{tag}' loaded={loaded}");
    }

    public static void Reload()
    {
        // Initialize is the only place the directory is set, so a blank value means it never ran.
        if (string.IsNullOrWhiteSpace(_pluginDirectory))
        {
            RogueLogger.Warning("[KRP.Asset] Reload ignored because manager is not initialized.");
            return;
        }

        Initialize(_pluginDirectory);
    }

    private static T? LoadAsset<T>(string id) where T : UnityEngine.Object
    {
        if (!_initialized)
        {
            RogueLogger.Warning($"[KRP.Asset] LoadAsset before Initialize. assetId='{id}'");
            return null;
        }

        if (!AssetsById.TryGetValue(id, out var definition))
        {
            RogueLogger.Warning($"[KRP.Asset] Asset id is not registered: '{id}'");
            return null;
        }

        // A cached object of the wrong type is reported and null returned without reloading; the
        // object stays cached for callers asking with the right type.
        if (LoadedAssetsById.TryGetValue(id, out var cached))
        {
            var cachedTyped = cached.TryCast<T>();
            if (cachedTyped != null)
            {
                return cachedTyped;
            }

            RogueLogger.Warning($"[KRP.Asset] Cached asset type mismatch. assetId='{id}' expected='{typeof(T).Name}' actual='{cached.GetIl2CppType().Name}'");
            return null;
        }

        // A failed load and a wrong type both reach the warning below, which prints "<null>" for
        // the failed case.
        var loaded = LoadConfiguredAsset(definition);
        var typed = loaded?.TryCast<T>();
        if (typed != null)
        {
            return typed;
        }

        RogueLogger.Warning($"[KRP.Asset] Loaded asset type mismatch. assetId='{id}' kind='{definition.Kind}' expected='{typeof(T).Name}' actual='{loaded?.GetIl2CppType().Name ?? "<null>"}'");
        return null;
    }

    private static UnityEngine.Object? LoadConfiguredAsset(KrpAssetDefinition definition)
    {
        // Only successful loads are cached; a failure is not remembered, so the next call tries
        // both sources again.
        if (LoadedAssetsById.TryGetValue(definition.Id, out var cached))
        {
            return cached;
        }

        // An object already registered with GTFO-API under this path takes priority, and in that
        // case the bundle named in the registry is never opened.
        var gtfoApiAsset = TryLoadFromGtfoApi(definition);
        if (gtfoApiAsset != null)
        {
            // Cached under the id, but not registered back with GTFO-API, since that is where it
            // came from.
            LoadedAssetsById[definition.Id] = gtfoApiAsset;
            RogueLogger.Info($"[KRP.Asset] Loaded asset from GTFO-API registry: {definition.Id} assetPath='{definition.AssetPath}' type='{gtfoApiAsset.GetIl2CppType().Name}'");
            if (gtfoApiAsset.TryCast<GameObject>() is { } gtfoApiPrefab)
            {
                LogPrefab(definition, gtfoApiPrefab);
            }
            return gtfoApiAsset;
        }

        // TryLoadBundle logs its own open failures, but an unknown bundle name is reported only by
        // this warning.
        if (!TryLoadBundle(definition.Bundle, out var bundle))
        {
            RogueLogger.Warning($"[KRP.Asset] Asset load failed because bundle is unavailable. assetId='{definition.Id}' bundle='{definition.Bundle}' assetPath='{definition.AssetPath}' checked path='{definition.RegistryPath}'");
            return null;
        }

        try
        {
            // The bundle is non-null whenever TryLoadBundle returned true.
            var loaded = LoadByKind(bundle!, definition);
            if (loaded == null)
            {
                RogueLogger.Warning($"[KRP.Asset] AssetBundle returned null. bundle='{definition.Bundle}' assetPath='{definition.AssetPath}' assetId='{definition.Id}' kind='{definition.Kind}' registry='{definition.RegistryPath}'");
                return null;
            }

            LoadedAssetsById[definition.Id] = loaded;
            // Registration comes after caching and catches its own exceptions, so a GTFO-API
            // failure does not stop the asset from being returned.
            RegisterAssetForGtfoLookup(definition, loaded);
            RogueLogger.Info($"[KRP.Asset] Loaded asset: {definition.Id} kind='{definition.Kind}' bundle='{definition.Bundle}' assetPath='{definition.AssetPath}' type='{loaded.GetIl2CppType().Name}'");
            if (loaded.TryCast<GameObject>() is { } loadedPrefab)
            {
                LogPrefab(definition, loadedPrefab);
            }
            return loaded;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[KRP.Asset] Exception while loading asset. assetId='{definition.Id}' bundle='{definition.Bundle}' assetPath='{definition.AssetPath}' registry='{definition.RegistryPath}'", ex);
            return null;
        }
    }

    private static UnityEngine.Object? LoadBundleAsset(string bundleName, string assetPath)
    {
        if (!_initialized)
        {
            RogueLogger.Warning($"[KRP.Asset] LoadBundleAsset before Initialize. bundle='{bundleName}' assetPath='{assetPath}'");
            return null;
        }

        if (string.IsNullOrWhiteSpace(bundleName) || string.IsNullOrWhiteSpace(assetPath))
        {
            return null;
        }

        // "Assets\Ui\Icon.png" and "Assets/Ui/Icon.png" both become the key
        // "bundle:<bundle>:Assets/Ui/Icon.png"; keys also compare ignoring case.
        var normalizedAssetPath = assetPath.Replace('\\', '/');
        var cacheKey = $"bundle:{bundleName}:{normalizedAssetPath}";
        if (LoadedAssetsById.TryGetValue(cacheKey, out var cached) && cached != null)
        {
            return cached;
        }

        // An unknown bundle name returns null here without a warning; only failures to open the
        // file are logged by TryLoadBundle.
        if (!TryLoadBundle(bundleName, out var bundle))
        {
            return null;
        }

        try
        {
            var loaded = TryLoadAssetByPath(bundle!, normalizedAssetPath);
            if (loaded == null)
            {
                RogueLogger.Warning($"[KRP.Asset] Bundle asset not found. bundle='{bundleName}' assetPath='{normalizedAssetPath}'");
                return null;
            }

            // Only hits are cached; a missing path is searched again on every call.
            LoadedAssetsById[cacheKey] = loaded;
            return loaded;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[KRP.Asset] Exception while loading bundle asset. bundle='{bundleName}' assetPath='{normalizedAssetPath}'", ex);
            return null;
        }
    }

    private static UnityEngine.Object? LoadByKind(AssetBundle bundle, KrpAssetDefinition definition)
    {
        // The load uses only the asset path; the definition's Kind appears only in log lines.
        return TryLoadAssetByPath(bundle, definition.AssetPath);
    }

    private static UnityEngine.Object? TryLoadAssetByPath(AssetBundle bundle, string assetPath)
    {
        // Up to three tries in order: the path as given, its lowercase form, then a
        // case-insensitive scan of every asset name in the bundle.
        var loaded = bundle.LoadAsset(assetPath);
        if (loaded != null)
        {
            return loaded;
        }

        var lower = assetPath.ToLowerInvariant();
        // Skipped when the path is already lowercase, since the try would repeat the first one.
        if (!string.Equals(lower, assetPath, StringComparison.Ordinal))
        {
            loaded = bundle.LoadAsset(lower);
            if (loaded != null)
            {
                return loaded;
            }
        }

        // The last resort lists every asset name in the bundle and loads the first one that
        // matches ignoring case, for example "Assets/Props/Crate.prefab" against
        // "assets/props/crate.prefab".
        foreach (var assetName in bundle.GetAllAssetNames())
        {
            if (!string.Equals(assetName, assetPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return bundle.LoadAsset(assetName);
        }

        return null;
    }

    private static UnityEngine.Object? TryLoadFromGtfoApi(KrpAssetDefinition definition)
    {
        try
        {
            // Same exact-then-lowercase order as TryLoadAssetByPath, but against assets already
            // registered with GTFO-API.
            var asset = GTFO.API.AssetAPI.GetLoadedAsset(definition.AssetPath);
            if (asset != null)
            {
                return asset;
            }

            var lower = definition.AssetPath.ToLowerInvariant();
            if (!string.Equals(lower, definition.AssetPath, StringComparison.Ordinal))
            {
                asset = GTFO.API.AssetAPI.GetLoadedAsset(lower);
                if (asset != null)
                {
                    return asset;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure becomes a warning and a null result, so LoadConfiguredAsset goes on to
            // the bundle load.
            RogueLogger.Warning($"[KRP.Asset] GTFO-API lookup failed, falling back to direct AssetBundle load. assetId='{definition.Id}' assetPath='{definition.AssetPath}' message='{ex.Message}'");
        }

        return null;
    }

    private static void RegisterAssetForGtfoLookup(KrpAssetDefinition definition, UnityEngine.Object asset)
    {
        try
        {
            // The ContainsAsset check keeps an existing registration in place; an
            // ArgumentException from RegisterAsset is still logged as a skip below.
            if (!GTFO.API.AssetAPI.ContainsAsset(definition.AssetPath))
            {
                GTFO.API.AssetAPI.RegisterAsset(definition.AssetPath, asset);
                RogueLogger.Info($"[KRP.Asset] Registered asset path with GTFO-API. assetId='{definition.Id}' assetPath='{definition.AssetPath}'");
            }

            // The lowercase form is registered too, so lookups by "Assets/Props/Crate.prefab" or
            // by "assets/props/crate.prefab" both find the object.
            var lower = definition.AssetPath.ToLowerInvariant();
            if (!string.Equals(lower, definition.AssetPath, StringComparison.Ordinal) &&
                !GTFO.API.AssetAPI.ContainsAsset(lower))
            {
                GTFO.API.AssetAPI.RegisterAsset(lower, asset);
                RogueLogger.Info($"[KRP.Asset] Registered lowercase asset path with GTFO-API. assetId='{definition.Id}' assetPath='{lower}'");
            }
        }
        catch (ArgumentException ex)
        {
            RogueLogger.Warning($"[KRP.Asset] GTFO-API asset registration skipped. assetId='{definition.Id}' assetPath='{definition.AssetPath}' message='{ex.Message}'");
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[KRP.Asset] Failed to register asset with GTFO-API. assetId='{definition.Id}' assetPath='{definition.AssetPath}'", ex);
        }
    }

    private static void PreloadMarkedAssets()
    {
        var loaded = 0;
        foreach (var definition in AssetsById.Values)
        {
            // Only definitions whose "Preload" value was a JSON true are loaded; failures are left
            // out of the count and not retried.
            if (!definition.Preload)
            {
                continue;
            }

            if (LoadConfiguredAsset(definition) != null)
            {
                loaded++;
            }
        }

        RogueLogger.Info($"[KRP.Asset] Preload complete. Loaded={loaded}");
    }

    /// <summary>
    /// Returns the already loaded bundle, else loads it from the path found by the scan, keeps the
    /// handle and registers it with GTFO-API. An unknown name or a failed load returns false; the
    /// callers log that case.
    /// </summary>
    private static bool TryLoadBundle(string bundleName, out AssetBundle? bundle)
    {
        bundle = null;
        if (string.IsNullOrWhiteSpace(bundleName))
        {
            return false;
        }

        if (BundlesByName.TryGetValue(bundleName, out var loadedBundle) && loadedBundle != null)
        {
            bundle = loadedBundle;
            return true;
        }

        // A name the scan never recorded fails without a log line; each caller decides whether to
        // warn.
        if (!BundlePathsByName.TryGetValue(bundleName, out var bundlePath))
        {
            return false;
        }

        try
        {
            // An exception and a null return both count as failure, and neither is cached, so the
            // next call tries the file again.
            bundle = AssetBundle.LoadFromFile(bundlePath);
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[KRP.Asset] Exception while loading AssetBundle. bundle='{bundleName}' path='{bundlePath}'", ex);
            bundle = null;
            return false;
        }

        if (bundle == null)
        {
            RogueLogger.Warning($"[KRP.Asset] AssetBundle.LoadFromFile returned null. bundle='{bundleName}' path='{bundlePath}'");
            return false;
        }

        // The handle is stored before GTFO-API registration, so a registration failure still
        // leaves the bundle usable here.
        BundlesByName[bundleName] = bundle;
        RogueLogger.Info($"[KRP.Asset] Loaded AssetBundle. bundle='{bundleName}' path='{bundlePath}'");
        RegisterBundleForGtfoLookup(bundleName, bundle, bundlePath);
        return true;
    }

    private static void RegisterBundleForGtfoLookup(string bundleName, AssetBundle bundle, string bundlePath)
    {
        try
        {
            // Registration of the whole bundle can be refused with an ArgumentException; that case
            // is logged as a skip and the bundle stays open.
            GTFO.API.AssetAPI.RegisterAssetBundle(bundle);
            RogueLogger.Info($"[KRP.Asset] Registered AssetBundle with GTFO-API. bundle='{bundleName}' path='{bundlePath}'");
        }
        catch (ArgumentException ex)
        {
            RogueLogger.Warning($"[KRP.Asset] GTFO-API AssetBundle registration skipped because at least one asset is already registered. bundle='{bundleName}' path='{bundlePath}' message='{ex.Message}'");
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[KRP.Asset] Failed to register AssetBundle with GTFO-API. bundle='{bundleName}' path='{bundlePath}'", ex);
        }
    }

    /// <summary>
    /// Roots scanned in order: plugin AssetBundles, plugin Custom/QualeTra/AssetBundles,
    /// &lt;plugins&gt;/Assets/AssetBundles two levels up, then the sibling Velmelia_Asset package.
    /// Later roots override earlier bundle names.
    /// </summary>
    private static void ScanBundleDirectories()
    {
        // With plugin directory "R/A/B", the roots are "R/A/B/AssetBundles",
        // "R/A/B/Custom/QualeTra/AssetBundles", "R/Assets/AssetBundles" and
        // "R/A/Velmelia_Asset/AssetBundles".
        AddBundleRoot(Path.Combine(_pluginDirectory, "AssetBundles"));
        AddBundleRoot(Path.Combine(_pluginDirectory, CustomAssetBundleRelativePath));

        // A plugin directory at a filesystem root has no parent, so this stays empty and the last
        // two roots are skipped.
        var customRoot = Directory.GetParent(_pluginDirectory)?.FullName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(customRoot))
        {
            var pluginsRoot = Directory.GetParent(customRoot)?.FullName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(pluginsRoot))
            {
                AddBundleRoot(Path.Combine(pluginsRoot, "Assets", "AssetBundles"));
            }

            var assetRoot = Path.Combine(customRoot, VelmeliaAssetPackageDirectoryName);
            // Only the package folder is checked here; a missing AssetBundles folder inside it is
            // reported by AddBundleRoot.
            if (Directory.Exists(assetRoot))
            {
                RogueLogger.Info($"[{VelmeliaAssetPackageDirectoryName}] Found package root: {assetRoot}");
                AddBundleRoot(Path.Combine(assetRoot, "AssetBundles"));
            }
            else
            {
                RogueLogger.Info($"[{VelmeliaAssetPackageDirectoryName}] Package root not found, skipping: {assetRoot}");
            }
        }
    }

    private static void AddBundleRoot(string root)
    {
        if (!Directory.Exists(root))
        {
            RogueLogger.Info($"[KRP.Asset] AssetBundle directory not found, skipping: {root}");
            return;
        }

        // The search is recursive and the key is the bare file name, so "AssetBundles/sub/props"
        // registers as "props"; of two files with the same name, the last one seen wins.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var bundleName = Path.GetFileName(file);
            // Unity writes a ".manifest" text file beside each bundle, and those are skipped; any
            // other extension stays in the name, so "props.bundle" is keyed as "props.bundle".
            if (string.IsNullOrWhiteSpace(bundleName) || bundleName.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            BundlePathsByName[bundleName] = file;
        }
    }

    private static void PreloadNativeDependencyBundles()
    {
        foreach (var bundleName in NativeDependencyBundles)
        {
            // A failure here only warns; a later TryLoadBundle call for the same name tries the
            // file again.
            if (!TryLoadBundle(bundleName, out _))
            {
                RogueLogger.Warning($"[KRP.Asset] Native dependency bundle is unavailable: {bundleName}");
            }
        }
    }

    /// <summary>
    /// The plugin registry is read first, then the one in the sibling Velmelia_Asset package, so
    /// the package overrides ids that appear in both.
    /// </summary>
    private static void LoadRegistry()
    {
        // With plugin directory "R/A/B" this reads "R/A/B/Custom/QualeTra/AssetRegistry.json".
        LoadRegistryFile(Path.Combine(_pluginDirectory, RegistryRelativePath.Replace('/', Path.DirectorySeparatorChar)));

        var customRoot = Directory.GetParent(_pluginDirectory)?.FullName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(customRoot))
        {
            // With plugin directory "R/A/B" this reads
            // "R/A/Velmelia_Asset/Custom/Velmelia_Asset/AssetRegistry.json".
            LoadRegistryFile(Path.Combine(customRoot, VelmeliaAssetPackageDirectoryName, VelmeliaAssetRegistryRelativePath.Replace('/', Path.DirectorySeparatorChar)));
        }
    }

    private static void LoadRegistryFile(string registryPath)
    {
        // A missing file only warns, so either registry may be absent while the other still loads.
        if (!File.Exists(registryPath))
        {
            RogueLogger.Warning($"[KRP.Asset] AssetRegistry.json not found: {registryPath}");
            return;
        }

        try
        {
            var json = File.ReadAllText(registryPath);
            if (SimpleJson.Parse(json) is not Dictionary<string, object?> root)
            {
                RogueLogger.Warning($"[KRP.Asset] AssetRegistry root must be an object: {registryPath}");
                return;
            }

            // Both "Assets" and "assets" are accepted, checked in that order.
            if (!root.TryGetValue("Assets", out var assetsObject) &&
                !root.TryGetValue("assets", out assetsObject))
            {
                RogueLogger.Warning($"[KRP.Asset] AssetRegistry has no assets array: {registryPath}");
                return;
            }

            if (assetsObject is not List<object?> list)
            {
                RogueLogger.Warning($"[KRP.Asset] AssetRegistry assets value must be an array: {registryPath}");
                return;
            }

            // Entries are added one at a time, so an exception partway through keeps those already
            // added; within a file, a repeated id keeps the later entry.
            foreach (var item in list)
            {
                if (TryParseDefinition(item, registryPath, out var definition))
                {
                    AssetsById[definition!.Id] = definition;
                }
            }

            RogueLogger.Info($"[{VelmeliaAssetPackageDirectoryName}] Loaded registry: {registryPath}");
        }
        catch (Exception ex)
        {
            // Read or parse errors end this file only; LoadRegistry still goes on to the other
            // registry.
            RogueLogger.Error($"[KRP.Asset] Failed to read AssetRegistry: {registryPath}", ex);
        }
    }

    private static bool TryParseDefinition(object? raw, string registryPath, out KrpAssetDefinition? definition)
    {
        definition = null;

        if (raw is not Dictionary<string, object?> map)
        {
            RogueLogger.Warning($"[KRP.Asset] Skipping AssetRegistry entry because it is not an object. registry='{registryPath}'");
            return false;
        }

        var id = GetString(map, "Id");
        var bundle = GetString(map, "Bundle");
        // The asset path is the first non-blank value of "Prefab", then "Asset", then "assetPath".
        var assetPath = GetString(map, "Prefab");
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            assetPath = GetString(map, "Asset");
        }

        if (string.IsNullOrWhiteSpace(assetPath))
        {
            assetPath = GetString(map, "assetPath");
        }

        // A definition needs an id, a bundle and an asset path; any blank one drops the entry with
        // a warning.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(bundle) || string.IsNullOrWhiteSpace(assetPath))
        {
            RogueLogger.Warning($"[KRP.Asset] Skipping AssetRegistry entry with missing id/bundle/assetPath. id='{id}' bundle='{bundle}' assetPath='{assetPath}' registry='{registryPath}'");
            return false;
        }

        definition = new KrpAssetDefinition(
            id,
            bundle,
            assetPath.Replace('\\', '/'),
            GetString(map, "Kind", GetString(map, "type", "Prefab")),
            GetBool(map, "Preload"),
            GetStringArray(map, "Tags"),
            registryPath);

        return true;
    }

    private static string GetString(Dictionary<string, object?> map, string key, string fallback = "")
    {
        // A key that is present but holds JSON null yields an empty string, not the fallback,
        // because Convert.ToString returns an empty string for a null object.
        return map.TryGetValue(key, out var value) ? Convert.ToString(value) ?? fallback : fallback;
    }

    private static bool GetBool(Dictionary<string, object?> map, string key)
    {
        // Only a real JSON boolean true counts; a string "true" or the number 1 reads as false.
        return map.TryGetValue(key, out var value) && value is bool b && b;
    }

    private static string[] GetStringArray(Dictionary<string, object?> map, string key)
    {
        // A missing key, or a value that is not an array, gives an empty array.
        if (!map.TryGetValue(key, out var value) || value is not List<object?> list)
        {
            return Array.Empty<string>();
        }

        // Each item is converted to text and blank results are dropped, so ["ui", "", null, 3]
        // becomes ["ui", "3"].
        return list
            .Select(item => Convert.ToString(item))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!)
            .ToArray();
    }

    private static void UnloadBundles(bool unloadAllLoadedObjects)
    {
        foreach (var bundle in BundlesByName.Values)
        {
            // Each unload is tried on its own, so one failure is logged and the remaining bundles
            // still unload; the map is cleared afterwards in every case.
            try
            {
                bundle.Unload(unloadAllLoadedObjects);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[KRP.Asset] Failed to unload AssetBundle during reload.", ex);
            }
        }

        BundlesByName.Clear();
    }

    private static void LogPrefab(KrpAssetDefinition definition, GameObject prefab)
    {
        try
        {
            // The true argument includes inactive children. A SkinnedMeshRenderer is also a
            // Renderer, so a prefab with one MeshRenderer and one SkinnedMeshRenderer reports
            // renderers=2 and skinnedMeshes=1.
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            var meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            var skinnedMeshes = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            RogueLogger.Info($"[KRP.Asset] Prefab summary assetId='{definition.Id}' name='{prefab.name}' renderers={renderers.Length} meshFilters={meshFilters.Length} skinnedMeshes={skinnedMeshes.Length}");
        }
        catch (Exception ex)
        {
            // Inspection errors are only logged; the caller still returns the loaded asset.
            RogueLogger.Error($"[KRP.Asset] Failed to inspect prefab summary. assetId='{definition.Id}' assetPath='{definition.AssetPath}' registry='{definition.RegistryPath}'", ex);
        }
    }
}

/// <summary>
/// Immutable record of one registry entry; RegistryPath names the file it came from, so load
/// warnings can point at that file.
/// </summary>
internal sealed class KrpAssetDefinition
{
    public KrpAssetDefinition(string id, string bundle, string assetPath, string kind, bool preload, string[] tags, string registryPath)
    {
        Id = id;
        Bundle = bundle;
        AssetPath = assetPath;
        Kind = kind;
        Preload = preload;
        Tags = tags;
        RegistryPath = registryPath;
    }

    public string Id { get; }
    public string Bundle { get; }
    public string AssetPath { get; }
    public string Kind { get; }
    public bool Preload { get; }
    public string[] Tags { get; }
    public string RegistryPath { get; }
}
