/*
 * Loads weapon skin definitions from JSON files under a configured folder and applies the active
 * skin's texture, color, float and vector overrides to matching materials on a weapon's renderers.
 * All state is static and shared: definitions by id, one snapshot per touched material, and the
 * active skin id. Before a material's property is first overwritten, its snapshot records the old
 * value, and it records the enabled keywords when created, so RevertAll can put the material back.
 * Initialize must run first to set the folder. Reloading, clearing and switching skins each revert
 * every snapshot before changing state, and clearing destroys the textures the definitions loaded.
 */
using QualeTra.Core;
using QualeTra.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace QualeTra.Runtime;

public static class KrpWeaponSkinRuntime
{
    public const string EtherealizationSkinId = "etherealization";

    /// <summary>
    /// Ids match ignoring case. Each stored definition owns the textures it loaded; they are
    /// destroyed when the definitions are cleared.
    /// </summary>
    private static readonly Dictionary<string, WeaponSkinDefinition> SkinsById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the material's instance id. Holds one snapshot per material, created on its first
    /// matching target and dropped by RevertAll.
    /// </summary>
    private static readonly Dictionary<int, MaterialSnapshot> MaterialSnapshots = new();
    /// <summary>
    /// Scratch list for RevertAll, which cannot remove dictionary entries while it enumerates them.
    /// </summary>
    private static readonly List<int> ExpiredMaterialIds = new();

    private static string _pluginDirectory = "";
    private static string _skinDirectory = "";
    /// <summary>
    /// Null means no active skin. It may hold an id that has no installed definition.
    /// </summary>
    private static string? _activeSkinId;

    public static void Initialize(string pluginDirectory, string relativeSkinDirectory)
    {
        _pluginDirectory = pluginDirectory;
        // Forward slashes become the platform separator, so a setting like "skins/weapons" becomes
        // a full path under the plugin folder.
        _skinDirectory = Path.GetFullPath(Path.Combine(pluginDirectory, relativeSkinDirectory.Replace('/', Path.DirectorySeparatorChar)));
        ReloadDefinitions();
    }

    public static void ReloadDefinitions()
    {
        // Reverting comes first so that no material still points at a skin texture when
        // ClearDefinitions destroys it.
        RevertAll();
        ClearDefinitions();

        // An empty folder means Initialize has not run, so there is nothing to load.
        if (string.IsNullOrWhiteSpace(_skinDirectory))
        {
            return;
        }

        if (!Directory.Exists(_skinDirectory))
        {
            RogueLogger.Info($"[WeaponSkin] Directory not found, skipping runtime skins: {_skinDirectory}");
            return;
        }

        var loaded = 0;
        // Searches subfolders too. Each file is tried on its own, so a file that throws is logged
        // and the loop continues.
        foreach (var file in Directory.GetFiles(_skinDirectory, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var definition = LoadDefinition(file);
                if (definition == null)
                {
                    continue;
                }

                // Disabled definitions, definitions with an empty id and duplicates are rejected.
                // Their textures are destroyed here because nothing else holds them.
                if (!definition.Enabled)
                {
                    RogueLogger.Info($"[WeaponSkin] Definition disabled: {definition.Id}");
                    definition.DestroyTextures();
                    continue;
                }

                if (string.IsNullOrWhiteSpace(definition.Id))
                {
                    RogueLogger.Warning($"[WeaponSkin] Skipping skin with empty id: {file}");
                    definition.DestroyTextures();
                    continue;
                }

                // On a duplicate id, ignoring case, the definition already stored keeps the id.
                if (!SkinsById.TryAdd(definition.Id, definition))
                {
                    RogueLogger.Warning($"[WeaponSkin] Duplicate skin id skipped: {definition.Id}");
                    definition.DestroyTextures();
                    continue;
                }

                loaded++;
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[WeaponSkin] Failed to load definition: {file}", ex);
            }
        }

        RogueLogger.Info($"[WeaponSkin] Loaded {loaded} runtime weapon skin definition(s).");
    }

    public static void ClearAssets()
    {
        RevertAll();
        ClearDefinitions();
    }

    public static void SetActiveRuntimeSkin(string skinId)
    {
        // Setting the same id again, ignoring case, returns without reverting, so materials
        // already skinned stay as they are.
        if (string.Equals(_activeSkinId, skinId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        RevertAll();
        // The id is stored even when no definition exists. ApplySkinToWeapon then returns false
        // for it. Nothing is applied here: callers must call ApplyActiveSkin for each weapon.
        _activeSkinId = skinId;
        if (!SkinsById.ContainsKey(skinId))
        {
            RogueLogger.Info($"[WeaponSkin] Runtime skin '{skinId}' is active but no definition is installed.");
            return;
        }

        RogueLogger.Info($"[WeaponSkin] Active runtime skin set: {skinId}");
    }

    public static void ClearActiveRuntimeSkin()
    {
        // Returns early only when there is nothing to undo. Snapshots can exist with no active
        // skin if ApplySkinToWeapon was called directly with an id.
        if (_activeSkinId == null && MaterialSnapshots.Count == 0)
        {
            return;
        }

        _activeSkinId = null;
        RevertAll();
        RogueLogger.Info("[WeaponSkin] Active runtime skin cleared.");
    }

    public static void ApplyActiveSkin(Gear.BulletWeapon? weapon)
    {
        if (weapon == null || string.IsNullOrWhiteSpace(_activeSkinId))
        {
            return;
        }

        ApplySkinToWeapon(weapon, _activeSkinId);
    }

    /// <summary>
    /// Returns true when at least one property was written on any material. Renderers on inactive
    /// children are included.
    /// </summary>
    public static bool ApplySkinToWeapon(Gear.BulletWeapon? weapon, string skinId)
    {
        if (weapon == null)
        {
            return false;
        }

        if (!SkinsById.TryGetValue(skinId, out var definition))
        {
            return false;
        }

        var applied = 0;
        try
        {
            var renderers = weapon.GetComponentsInChildren<Renderer>(true);
            for (var rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                var renderer = renderers[rendererIndex];
                if (renderer == null)
                {
                    continue;
                }

                // Unity's renderer.materials gives per-renderer material instances, whose names
                // end in " (Instance)". CleanMaterialName strips that suffix before matching.
                var materials = renderer.materials;
                for (var materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    var material = materials[materialIndex];
                    if (material == null)
                    {
                        continue;
                    }

                    if (ApplySkinToMaterial(material, definition))
                    {
                        applied++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining renderers but keeps the count so far. Materials
            // already changed stay changed until RevertAll.
            RogueLogger.Error($"[WeaponSkin] Failed to apply skin '{skinId}' to weapon.", ex);
        }

        if (applied > 0)
        {
            // The log key combines the skin and the weapon instance, so repeated applies of the
            // same pair are rate-limited together.
            RogueLogger.InfoRateLimited(
                $"WeaponSkinApply:{skinId}:{weapon.GetInstanceID()}",
                $"[WeaponSkin] Applied skin '{skinId}' to {applied} material(s) on weapon {weapon.GetInstanceID()}.",
                2f);
        }

        return applied > 0;
    }

    private static bool ApplySkinToMaterial(Material material, WeaponSkinDefinition definition)
    {
        var materialName = CleanMaterialName(material.name);
        // Example: a material named "Barrel (Instance)" is looked up as "Barrel". A "*" target
        // matches any name.
        var target = definition.FindTarget(materialName);
        if (target == null)
        {
            return false;
        }

        var materialInstanceId = material.GetInstanceID();
        // A snapshot is made before any write and is reused on later applies. Because each Capture
        // call keeps only the first value per name, reapplying a skin never replaces the original
        // values.
        if (!MaterialSnapshots.TryGetValue(materialInstanceId, out var snapshot))
        {
            snapshot = new MaterialSnapshot(material);
            MaterialSnapshots[materialInstanceId] = snapshot;
        }

        var changed = false;
        foreach (var property in target.Properties)
        {
            // Each property is guarded separately, so one that fails does not stop the others on
            // the same material.
            try
            {
                if (property.Apply(material, snapshot))
                {
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[WeaponSkin] Failed to apply property '{property.Name}' to material '{materialName}'.", ex);
            }
        }

        return changed;
    }

    private static WeaponSkinDefinition? LoadDefinition(string path)
    {
        // Keys are looked up in a few spellings, PascalCase first. A missing Id becomes "", which
        // ReloadDefinitions rejects. Enabled defaults to true.
        var root = SimpleJson.Parse(File.ReadAllText(path)) as Dictionary<string, object?>;
        if (root == null)
        {
            RogueLogger.Warning($"[WeaponSkin] Root must be an object: {path}");
            return null;
        }

        // Relative texture paths resolve against the folder of the JSON file itself, not the skin
        // root.
        var directory = Path.GetDirectoryName(path) ?? _skinDirectory;
        var definition = new WeaponSkinDefinition
        {
            Id = GetString(root, "Id") ?? GetString(root, "id") ?? "",
            DisplayName = GetString(root, "DisplayName") ?? GetString(root, "displayName") ?? GetString(root, "Name") ?? "",
            Enabled = GetBool(root, "Enabled", true)
        };

        var targets = GetList(root, "Targets") ?? GetList(root, "targets");
        if (targets == null)
        {
            RogueLogger.Warning($"[WeaponSkin] Skin has no targets: {path}");
            // A definition without targets is still returned and loaded, but it matches no
            // material.
            return definition;
        }

        foreach (var targetValue in targets)
        {
            // Non-object targets, targets missing a material name or Properties, and targets whose
            // properties all fail to load are dropped without a warning.
            if (targetValue is not Dictionary<string, object?> targetObject)
            {
                continue;
            }

            var materialName = GetString(targetObject, "MaterialName") ?? GetString(targetObject, "materialName") ?? GetString(targetObject, "material_name") ?? "";
            var propertiesObject = GetObject(targetObject, "Properties") ?? GetObject(targetObject, "properties");
            if (string.IsNullOrWhiteSpace(materialName) || propertiesObject == null)
            {
                continue;
            }

            var target = new WeaponSkinTarget { MaterialName = materialName };
            foreach (var propertyEntry in propertiesObject)
            {
                if (propertyEntry.Value is not Dictionary<string, object?> propertyObject)
                {
                    continue;
                }

                // The key in the Properties object is used directly as the shader property name
                // passed to the material setters.
                var property = LoadProperty(propertyEntry.Key, propertyObject, directory);
                if (property != null)
                {
                    target.Properties.Add(property);
                }
            }

            if (target.Properties.Count > 0)
            {
                definition.Targets.Add(target);
            }
        }

        return definition;
    }

    private static WeaponSkinProperty? LoadProperty(string propertyName, Dictionary<string, object?> propertyObject, string definitionDirectory)
    {
        // Type must match one of the cases exactly, including letter case. When there is no Data
        // object, the fields are read from the property object itself.
        var type = GetString(propertyObject, "Type") ?? GetString(propertyObject, "type") ?? "";
        var data = GetObject(propertyObject, "Data") ?? GetObject(propertyObject, "data") ?? propertyObject;

        switch (type)
        {
            case "Texture2D":
            case "Texture":
                {
                    var source = GetString(data, "Source") ?? GetString(data, "source") ?? GetString(data, "src");
                    if (string.IsNullOrWhiteSpace(source))
                    {
                        return null;
                    }

                    // An explicit Linear or Mipmaps value overrides the Options preset. Example:
                    // Options "DataNoMips" gives linear true and mipmaps false, but adding Mipmaps
                    // true turns mipmaps back on. With neither set, the texture is non-linear with
                    // mipmaps.
                    var linear = GetBool(data, "Linear", GetTextureOptionPreset(data, false));
                    var mipmaps = GetBool(data, "Mipmaps", GetTextureOptionMipmaps(data, true));
                    var texture = LoadTexture(definitionDirectory, source, linear, mipmaps);
                    return texture == null ? null : new WeaponSkinTextureProperty(propertyName, texture);
                }
            case "Color":
                // Each channel reads the uppercase key, then the lowercase key, then 1. A missing
                // channel therefore becomes 1, and an empty Data gives opaque white.
                return new WeaponSkinColorProperty(
                    propertyName,
                    new Color(
                        GetFloat(data, "R", GetFloat(data, "r", 1f)),
                        GetFloat(data, "G", GetFloat(data, "g", 1f)),
                        GetFloat(data, "B", GetFloat(data, "b", 1f)),
                        GetFloat(data, "A", GetFloat(data, "a", 1f))));
            case "Float":
                // Float and Vector values default to 0 per missing component.
                return new WeaponSkinFloatProperty(propertyName, GetFloat(data, "Value", GetFloat(data, "value", 0f)));
            case "Vector":
                return new WeaponSkinVectorProperty(
                    propertyName,
                    new Vector4(
                        GetFloat(data, "X", GetFloat(data, "x", 0f)),
                        GetFloat(data, "Y", GetFloat(data, "y", 0f)),
                        GetFloat(data, "Z", GetFloat(data, "z", 0f)),
                        GetFloat(data, "W", GetFloat(data, "w", 0f))));
            default:
                RogueLogger.Warning($"[WeaponSkin] Unknown property type '{type}' for '{propertyName}'.");
                return null;
        }
    }

    private static bool GetTextureOptionPreset(Dictionary<string, object?> data, bool defaultLinear)
    {
        // Preset names are case-sensitive. A missing or unknown preset keeps the default passed
        // in.
        var preset = GetString(data, "Options") ?? GetString(data, "options");
        return preset switch
        {
            "Data" => true,
            "DataNoMips" => true,
            "Albedo" => false,
            "AlbedoNoMips" => false,
            _ => defaultLinear
        };
    }

    private static bool GetTextureOptionMipmaps(Dictionary<string, object?> data, bool defaultMipmaps)
    {
        var preset = GetString(data, "Options") ?? GetString(data, "options");
        return preset switch
        {
            "AlbedoNoMips" => false,
            "DataNoMips" => false,
            "Albedo" => true,
            "Data" => true,
            _ => defaultMipmaps
        };
    }

    private static Texture2D? LoadTexture(string definitionDirectory, string source, bool linear, bool mipmaps)
    {
        // A rooted source is used as given. Otherwise it resolves under the definition's folder.
        var resolved = Path.IsPathRooted(source)
            ? source
            : Path.GetFullPath(Path.Combine(definitionDirectory, source.Replace('/', Path.DirectorySeparatorChar)));

        if (!File.Exists(resolved))
        {
            RogueLogger.Warning($"[WeaponSkin] Texture not found: {resolved}");
            return null;
        }

        try
        {
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear);
            var bytes = File.ReadAllBytes(resolved);
            // When mipmaps are off, LoadImage is asked to drop the CPU copy at once. When they are
            // on, the texture stays readable until Apply(true, true) builds the mip chain and then
            // marks it non-readable.
            if (!ImageConversion.LoadImage(texture, bytes, !mipmaps))
            {
                // The placeholder is destroyed so a failed decode leaves no texture behind.
                UnityEngine.Object.Destroy(texture);
                RogueLogger.Warning($"[WeaponSkin] Failed to decode texture: {resolved}");
                return null;
            }

            if (mipmaps)
            {
                texture.Apply(true, true);
            }
            texture.name = Path.GetFileNameWithoutExtension(resolved);
            return texture;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[WeaponSkin] Failed to load texture: {resolved}", ex);
            return null;
        }
    }

    private static void RevertAll()
    {
        ExpiredMaterialIds.Clear();
        foreach (var snapshot in MaterialSnapshots)
        {
            try
            {
                // Each restore is guarded on its own. The snapshot is removed even if its restore
                // threw, so a failing material is not retried.
                snapshot.Value.Restore();
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[WeaponSkin] Failed to restore material snapshot.", ex);
            }
            ExpiredMaterialIds.Add(snapshot.Key);
        }

        foreach (var materialId in ExpiredMaterialIds)
        {
            MaterialSnapshots.Remove(materialId);
        }
        ExpiredMaterialIds.Clear();
    }

    private static void ClearDefinitions()
    {
        foreach (var definition in SkinsById.Values)
        {
            // Destroys every texture the definitions loaded before dropping them. Callers revert
            // materials first.
            definition.DestroyTextures();
        }
        SkinsById.Clear();
    }

    /// <summary>
    /// Removes every " (Instance)" and " (Clone)" suffix, ignoring case, then trims. Example:
    /// "Scope (Clone) (Instance)" becomes "Scope". A null or blank name becomes "", which only a
    /// "*" target can match.
    /// </summary>
    private static string CleanMaterialName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        return name.Replace(" (Instance)", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" (Clone)", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Returns null when the key is missing or the value has another type. These getters do no
    /// conversion.
    /// </summary>
    private static Dictionary<string, object?>? GetObject(Dictionary<string, object?> obj, string key)
    {
        return obj.TryGetValue(key, out var value) ? value as Dictionary<string, object?> : null;
    }

    private static List<object?>? GetList(Dictionary<string, object?> obj, string key)
    {
        return obj.TryGetValue(key, out var value) ? value as List<object?> : null;
    }

    private static string? GetString(Dictionary<string, object?> obj, string key)
    {
        return obj.TryGetValue(key, out var value) ? value as string : null;
    }

    /// <summary>
    /// Accepts a JSON boolean or a string that bool.TryParse reads, such as "True". Any other value
    /// falls back to the default.
    /// </summary>
    private static bool GetBool(Dictionary<string, object?> obj, string key, bool defaultValue)
    {
        if (!obj.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        return value switch
        {
            bool boolean => boolean,
            string text when bool.TryParse(text, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Numbers may come from the parser as float, double, long or int. Strings are parsed with the
    /// invariant culture, so "0.5" reads the same on any locale. Unparsable values give the
    /// default.
    /// </summary>
    private static float GetFloat(Dictionary<string, object?> obj, string key, float defaultValue)
    {
        if (!obj.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        return value switch
        {
            float f => f,
            double d => (float)d,
            long l => l,
            int i => i,
            string text when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    private sealed class WeaponSkinDefinition
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<WeaponSkinTarget> Targets { get; } = new();

        /// <summary>
        /// The first matching target in file order wins, so a "*" listed before a named target
        /// shadows it.
        /// </summary>
        public WeaponSkinTarget? FindTarget(string cleanMaterialName)
        {
            for (var i = 0; i < Targets.Count; i++)
            {
                if (string.Equals(Targets[i].MaterialName, cleanMaterialName, StringComparison.OrdinalIgnoreCase) || Targets[i].MaterialName == "*")
                {
                    return Targets[i];
                }
            }

            return null;
        }

        public void DestroyTextures()
        {
            foreach (var target in Targets)
            {
                foreach (var property in target.Properties)
                {
                    property.DestroyOwnedAssets();
                }
            }
        }
    }

    private sealed class WeaponSkinTarget
    {
        public string MaterialName { get; set; } = "";
        public List<WeaponSkinProperty> Properties { get; } = new();
    }

    /// <summary>
    /// Each override names one shader property. Apply returns false and writes nothing when the
    /// material lacks that property. Otherwise it captures the old value, then writes the new one.
    /// </summary>
    private abstract class WeaponSkinProperty
    {
        protected WeaponSkinProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public abstract bool Apply(Material material, MaterialSnapshot snapshot);
        public virtual void DestroyOwnedAssets() { }

        protected static bool HasProperty(Material material, string name)
        {
            return material.HasProperty(name);
        }
    }

    private sealed class WeaponSkinTextureProperty : WeaponSkinProperty
    {
        private readonly Texture2D _texture;

        public WeaponSkinTextureProperty(string name, Texture2D texture) : base(name)
        {
            _texture = texture;
        }

        public override bool Apply(Material material, MaterialSnapshot snapshot)
        {
            if (!HasProperty(material, Name))
            {
                return false;
            }

            snapshot.CaptureTexture(Name);
            material.SetTexture(Name, _texture);
            // Setting _EmissiveMap also enables the ENABLE_EMISSIVE keyword. Restore undoes this
            // by resetting the keywords to the snapshot.
            if (Name == "_EmissiveMap")
            {
                material.EnableKeyword("ENABLE_EMISSIVE");
            }
            return true;
        }

        public override void DestroyOwnedAssets()
        {
            // Destroys only the texture this property loaded. Color, float and vector properties
            // own no assets.
            UnityEngine.Object.Destroy(_texture);
        }
    }

    private sealed class WeaponSkinColorProperty : WeaponSkinProperty
    {
        private readonly Color _value;

        public WeaponSkinColorProperty(string name, Color value) : base(name)
        {
            _value = value;
        }

        public override bool Apply(Material material, MaterialSnapshot snapshot)
        {
            if (!HasProperty(material, Name))
            {
                return false;
            }

            snapshot.CaptureColor(Name);
            material.SetColor(Name, _value);
            return true;
        }
    }

    private sealed class WeaponSkinFloatProperty : WeaponSkinProperty
    {
        private readonly float _value;

        public WeaponSkinFloatProperty(string name, float value) : base(name)
        {
            _value = value;
        }

        public override bool Apply(Material material, MaterialSnapshot snapshot)
        {
            if (!HasProperty(material, Name))
            {
                return false;
            }

            snapshot.CaptureFloat(Name);
            material.SetFloat(Name, _value);
            return true;
        }
    }

    private sealed class WeaponSkinVectorProperty : WeaponSkinProperty
    {
        private readonly Vector4 _value;

        public WeaponSkinVectorProperty(string name, Vector4 value) : base(name)
        {
            _value = value;
        }

        public override bool Apply(Material material, MaterialSnapshot snapshot)
        {
            if (!HasProperty(material, Name))
            {
                return false;
            }

            snapshot.CaptureVector(Name);
            material.SetVector(Name, _value);
            return true;
        }
    }

    /// <summary>
    /// Holds the state needed to undo one material. The keywords are recorded when the snapshot is
    /// made. Each property value is recorded on its first write, keyed by name.
    /// </summary>
    private sealed class MaterialSnapshot
    {
        private readonly Material _material;
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Vector4> _vectors = new();
        private readonly List<string> _enabledKeywords = new();

        public MaterialSnapshot(Material material)
        {
            _material = material;
            foreach (var keyword in material.GetShaderKeywords())
            {
                if (material.IsKeywordEnabled(keyword))
                {
                    _enabledKeywords.Add(keyword);
                }
            }
        }

        public void CaptureTexture(string name)
        {
            // Only the first capture per name is kept. It holds the material's value from before
            // any skin touched it.
            if (!_textures.ContainsKey(name))
            {
                _textures[name] = _material.GetTexture(name);
            }
        }

        public void CaptureColor(string name)
        {
            if (!_colors.ContainsKey(name))
            {
                _colors[name] = _material.GetColor(name);
            }
        }

        public void CaptureFloat(string name)
        {
            if (!_floats.ContainsKey(name))
            {
                _floats[name] = _material.GetFloat(name);
            }
        }

        public void CaptureVector(string name)
        {
            if (!_vectors.ContainsKey(name))
            {
                _vectors[name] = _material.GetVector(name);
            }
        }

        public void Restore()
        {
            foreach (var texture in _textures)
            {
                _material.SetTexture(texture.Key, texture.Value);
            }

            foreach (var color in _colors)
            {
                _material.SetColor(color.Key, color.Value);
            }

            foreach (var value in _floats)
            {
                _material.SetFloat(value.Key, value.Value);
            }

            foreach (var vector in _vectors)
            {
                _material.SetVector(vector.Key, vector.Value);
            }

            // Every currently listed keyword is disabled, and then only the recorded ones are
            // re-enabled. This removes keywords turned on during skinning.
            foreach (var keyword in _material.GetShaderKeywords())
            {
                _material.DisableKeyword(keyword);
            }

            foreach (var keyword in _enabledKeywords)
            {
                _material.EnableKeyword(keyword);
            }
        }
    }
}
