// Stand-in for GTFO-API: AssetAPI (registered assets by name, and the startup-assets-loaded event).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.API
{
    /// <summary>
    /// Assets registered by name (exact names). OnStartupAssetsLoaded is raised when the host says the game's
    /// startup assets are loaded (InvokeStartupAssetsLoaded).
    /// </summary>
    public static class AssetAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);

        public static event Action OnStartupAssetsLoaded;

        public static UnityEngine.Object GetLoadedAsset(string path)
        {
            return path != null && s_assets.TryGetValue(path, out UnityEngine.Object asset) ? asset : null;
        }

        public static bool ContainsAsset(string assetName)
        {
            return assetName != null && s_assets.ContainsKey(assetName);
        }

        public static void RegisterAsset(string name, UnityEngine.Object gameObject)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("An asset needs a name.", nameof(name));
            }

            if (s_assets.ContainsKey(name))
            {
                throw new ArgumentException("Asset '" + name + "' is already registered.", nameof(name));
            }

            s_assets[name] = gameObject;
        }

        /// <summary>Registers every asset of the bundle under its name (names already taken are kept).</summary>
        public static void RegisterAssetBundle(AssetBundle bundle)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }

            foreach (string assetName in bundle.GetAllAssetNames())
            {
                if (!s_assets.ContainsKey(assetName))
                {
                    s_assets[assetName] = bundle.LoadAsset(assetName);
                }
            }
        }

        /// <summary>The host: the game's startup assets are loaded.</summary>
        public static void InvokeStartupAssetsLoaded()
        {
            Action handlers = OnStartupAssetsLoaded;
            if (handlers != null)
            {
                handlers();
            }
        }
    }
}
