// Stand-in for Unity: Application, SystemLanguage, Random, Resources, AssetBundle (placeholder bundles only) and Font.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }

    public static class Application
    {
        /// <summary>The operating system's language; the host or a test sets it through StandIn.SystemLanguage.</summary>
        public static SystemLanguage systemLanguage => StandIn.SystemLanguage;
    }

    public static class Random
    {
        /// <summary>
        /// A fixed seed, so every run gives the same sequence until StandIn.SeedRandom reseeds it;
        /// Unity seeds its generator differently on each start.
        /// </summary>
        private static System.Random s_random = new System.Random(12345);

        internal static void Seed(int seed)
        {
            s_random = new System.Random(seed);
        }

        /// <summary>A float in [0, 1].</summary>
        public static float value => (float)s_random.NextDouble();

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so maxInclusive comes only through float rounding here,
            // while Unity's float range includes both ends; the same holds for value.
            return minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
        }

        /// <summary>An int in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return s_random.Next(minInclusive, maxExclusive);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }
    }

    public static class Resources
    {
        /// <summary>A built-in resource object of type T named after the path (e.g. the "Arial.ttf" Font).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Each call builds a new blank object of type T named after the path, unlike Unity,
            // which returns the one built-in asset.
            T resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = Path.GetFileNameWithoutExtension(path ?? "");
            return resource;
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        /// <summary>
        /// Null for a missing file. The stand-in can't read Unity's bundle format: it reads a placeholder bundle,
        /// JSON naming each asset's blank object tree ({"assets": {path: {"components": [...], "children": {name: ...}}}}),
        /// and any other file gives a bundle with no assets.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try
            {
                using JsonDocument placeholder = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty asset in placeholder.RootElement.GetProperty("assets").EnumerateObject())
                {
                    bundle.m_assets[asset.Name] = BuildBlank(Path.GetFileNameWithoutExtension(asset.Name), asset.Value);
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
            }
            return bundle;
        }

        private static GameObject BuildBlank(string name, JsonElement shape)
        {
            var gameObject = new GameObject(name);
            if (shape.TryGetProperty("components", out JsonElement components))
            {
                foreach (JsonElement component in components.EnumerateArray())
                {
                    gameObject.AddComponent(typeof(GameObject).Assembly.GetType("UnityEngine." + component.GetString(), true));
                }
            }
            if (shape.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonProperty child in children.EnumerateObject())
                {
                    BuildBlank(child.Name, child.Value).transform.SetParent(gameObject.transform, false);
                }
            }
            return gameObject;
        }

        public Object LoadAsset(string name)
        {
            return name != null && m_assets.TryGetValue(name, out Object asset) ? asset : null;
        }

        public Il2CppStringArray GetAllAssetNames()
        {
            return new Il2CppStringArray(new List<string>(m_assets.Keys).ToArray());
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_assets.Values)
                {
                    Object.Destroy(asset);
                }
            }
            m_assets.Clear();
        }
    }

    public sealed class Font : Object
    {
        /// <summary>The family names the font was made from.</summary>
        internal Il2CppStringArray fontNames { get; set; }

        /// <summary>The stand-in has no OS fonts.</summary>
        public static Il2CppStringArray GetOSInstalledFontNames()
        {
            return new Il2CppStringArray(0);
        }

        public static void Internal_CreateDynamicFont(Font self, Il2CppStringArray _names, int size)
        {
            if (self == null)
            {
                throw new ArgumentNullException(nameof(self));
            }
            self.fontNames = _names;
            self.name = _names != null && _names.Length > 0 ? _names[0] : "";
        }
    }
}
