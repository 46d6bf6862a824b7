// Stand-in for BepInEx 6 (Core and Unity.IL2CPP): plug-in attributes, paths, the logger, and the
// plug-in base class with its config file. Written from the plug-in's calls; the host sets the paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The plug-in folder; the host sets it before it loads the plug-in.</summary>
        public static string PluginPath { get; set; } = AppContext.BaseDirectory;

        /// <summary>The folder of the plug-ins' .cfg files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private GameObject _componentHost;

        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = info?.GUID ?? GetType().FullName;
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to one persistent host object, created on first use.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (_componentHost == null)
            {
                _componentHost = new GameObject(GetType().Name + "_ComponentHost");
                UnityEngine.Object.DontDestroyOnLoad(_componentHost);
            }

            return _componentHost.AddComponent<T>();
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Only makes the namespace exist: the plug-in imports it and takes no type from it.</summary>
    public static class UtilsNamespace
    {
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    /// <summary>Only makes the namespace exist: the plug-in imports it and takes no type from it.</summary>
    public static class CollectionsNamespace
    {
    }
}
