// Stand-in for BepInEx 6's configuration: settings bound to a plain .cfg file
// ("[Section]", "## description", "Key = value") that keeps values across starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings bound to a .cfg file: the constructor reads the file's key-value pairs by section,
    /// Bind returns the entry already made for that section and key or makes one from the read text
    /// or the default, and each new Bind or changed Value rewrites the whole file.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
            : base(section, key, description)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = value;
        }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string ValueText => ConfigFile.Format(_value);
        internal override string DefaultText => ConfigFile.Format(DefaultValue);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _loaded = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var existing in _entries)
            {
                if (existing.Section == section && existing.Key == key)
                {
                    return (ConfigEntry<T>)existing;
                }
            }

            T value = defaultValue;
            if (_loaded.TryGetValue((section, key), out string text) && TryParse(text, out T parsed))
            {
                value = parsed;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file's values; bound entries pick them up at their next bind.</summary>
        public void Reload()
        {
            // Only entries bound after this call take the values read here; entries already bound
            // keep their value, unlike BepInEx, whose Reload also sets the values of bound
            // entries.
            _loaded.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    _loaded[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (var entry in _entries)
            {
                if (!sections.TryGetValue(entry.Section, out var list))
                {
                    sections[entry.Section] = list = new List<ConfigEntryBase>();
                }

                list.Add(entry);
            }

            var text = new StringBuilder();
            foreach (var pair in sections)
            {
                text.Append('[').Append(pair.Key).AppendLine("]").AppendLine();
                foreach (var entry in pair.Value)
                {
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append("# Default value: ").AppendLine(entry.DefaultText);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.ValueText).AppendLine();
                }
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format<T>(T value)
        {
            return value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString() ?? string.Empty;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                Type type = typeof(T);
                object parsed = type.IsEnum
                    ? Enum.Parse(type, text, true)
                    : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
