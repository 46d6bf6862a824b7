/*
 * Reads data-patch JSON and defines the logger and manifest types used alongside it.
 * DataPatchJsonHelpers gets persistent IDs by parsing through SimpleJson, while
 * ExtractTopLevelObjectJson cuts object text out of the raw string by counting braces, without
 * parsing it. NormalizeDataBlockName strips the GameData_ prefix and _bin suffix so a datablock
 * name with or without them compares equal. DataPatchLogger wraps optional callbacks, and
 * DataPatchManifest with its entries holds patch metadata, defaulting to enabled and append mode.
 */
using System;
using System.Collections.Generic;
using QualeTra.Data;

namespace QualeTra.DataPatches
{
    internal static class DataPatchJsonHelpers
    {
        /// <summary>
        /// Returns an empty set for blank input; otherwise it collects every ID that
        /// CollectPersistentIds finds, and duplicates collapse in the set.
        /// </summary>
        public static HashSet<uint> ReadPersistentIds(string json)
        {
            HashSet<uint> ids = new();
            if (string.IsNullOrWhiteSpace(json))
            {
                return ids;
            }

            CollectPersistentIds(SimpleJson.Parse(json), ids);
            return ids;
        }

        /// <summary>
        /// Succeeds only when the top-level value is an object whose persistentID TryGetUInt32
        /// accepts.
        /// </summary>
        public static bool TryGetPersistentId(string json, out uint persistentId)
        {
            persistentId = 0;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            return TryGetPersistentId(SimpleJson.Parse(json), out persistentId);
        }

        /// <summary>
        /// Returns each top-level object as its raw text: one entry for a lone object, one per
        /// element for an array, and none for blank input or an empty array. Every array element
        /// must itself be an object, or ReadObjectSlice throws.
        /// </summary>
        public static IReadOnlyList<string> ExtractTopLevelObjectJson(string json)
        {
            List<string> objects = new();
            if (string.IsNullOrWhiteSpace(json))
            {
                return objects;
            }

            int index = 0;
            SkipWhitespace(json, ref index);
            if (index >= json.Length)
            {
                return objects;
            }

            if (json[index] == '{')
            {
                objects.Add(ReadObjectSlice(json, ref index));
                return objects;
            }

            if (json[index] != '[')
            {
                throw new FormatException("Expected a JSON object or array.");
            }

            index++;
            while (true)
            {
                SkipWhitespace(json, ref index);
                if (index >= json.Length)
                {
                    throw new FormatException("Unexpected end of JSON array.");
                }

                if (json[index] == ']')
                {
                    index++;
                    return objects;
                }

                objects.Add(ReadObjectSlice(json, ref index));
                SkipWhitespace(json, ref index);
                if (index < json.Length && json[index] == ',')
                {
                    index++;
                    continue;
                }

                if (index < json.Length && json[index] == ']')
                {
                    index++;
                    return objects;
                }

                throw new FormatException($"Expected ',' or ']' near index {index}.");
            }
        }

        public static string NormalizeDataBlockName(string datablockName)
        {
            if (string.IsNullOrWhiteSpace(datablockName))
            {
                return string.Empty;
            }

            string normalized = datablockName.Trim();
            // Example: "GameData_Foo_bin" becomes "Foo"; both affixes are matched without regard
            // to case.
            if (normalized.StartsWith("GameData_", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("GameData_".Length);
            }

            if (normalized.EndsWith("_bin", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - "_bin".Length);
            }

            return normalized;
        }

        /// <summary>
        /// Accepts the two number types SimpleJson produces: a long in 0..uint.MaxValue, or a
        /// whole-valued double in that range. So 5.0 yields 5, while -1, 2.5 and 4294967296 fail,
        /// as do strings and all other values.
        /// </summary>
        public static bool TryGetUInt32(object? value, out uint result)
        {
            result = 0;
            switch (value)
            {
                case long longValue when longValue >= 0 && longValue <= uint.MaxValue:
                    result = (uint)longValue;
                    return true;
                case double doubleValue when Math.Abs(doubleValue % 1.0) < double.Epsilon && doubleValue >= 0 && doubleValue <= uint.MaxValue:
                    result = (uint)doubleValue;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An object with a Blocks key (matched without regard to case by SimpleJson's
        /// dictionaries) acts as a wrapper: only its Blocks value is searched and its own
        /// persistentID is ignored. Other objects add their own ID but are not searched further,
        /// and lists are walked item by item.
        /// </summary>
        private static void CollectPersistentIds(object? value, HashSet<uint> ids)
        {
            switch (value)
            {
                case Dictionary<string, object?> dictionary:
                    if (dictionary.TryGetValue("Blocks", out object? blocksValue))
                    {
                        CollectPersistentIds(blocksValue, ids);
                        break;
                    }

                    if (TryGetPersistentId(dictionary, out uint persistentId))
                    {
                        ids.Add(persistentId);
                    }

                    break;

                case List<object?> list:
                    foreach (object? item in list)
                    {
                        CollectPersistentIds(item, ids);
                    }

                    break;
            }
        }

        private static bool TryGetPersistentId(object? value, out uint persistentId)
        {
            persistentId = 0;
            return value is Dictionary<string, object?> dictionary &&
                   dictionary.TryGetValue("persistentID", out object? idValue) &&
                   TryGetUInt32(idValue, out persistentId);
        }

        /// <summary>
        /// Returns the text from the opening brace through its matching close brace by tracking
        /// depth and ignoring braces inside strings. Inside a string, the character after a
        /// backslash is skipped, so an escaped quote does not end the string. The index is left
        /// just past the closing brace.
        /// </summary>
        private static string ReadObjectSlice(string json, ref int index)
        {
            SkipWhitespace(json, ref index);
            if (index >= json.Length || json[index] != '{')
            {
                throw new FormatException($"Expected JSON object near index {index}.");
            }

            int start = index;
            int depth = 0;
            bool inString = false;
            bool isEscaped = false;
            while (index < json.Length)
            {
                char current = json[index++];
                if (inString)
                {
                    if (isEscaped)
                    {
                        isEscaped = false;
                        continue;
                    }

                    if (current == '\\')
                    {
                        isEscaped = true;
                        continue;
                    }

                    if (current == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (current == '"')
                {
                    inString = true;
                    continue;
                }

                if (current == '{')
                {
                    depth++;
                    continue;
                }

                if (current == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return json.Substring(start, index - start);
                    }
                }
            }

            throw new FormatException("Unterminated JSON object.");
        }

        private static void SkipWhitespace(string text, ref int index)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index]))
            {
                index++;
            }
        }
    }

    internal sealed class DataPatchLogger
    {
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Action<Exception> _error;

        /// <summary>
        /// Missing callbacks become no-ops, so Info, Warn and Error can be called without null
        /// checks.
        /// </summary>
        public DataPatchLogger(Action<string>? info = null, Action<string>? warn = null, Action<Exception>? error = null)
        {
            _info = info ?? (_ => { });
            _warn = warn ?? (_ => { });
            _error = error ?? (_ => { });
        }

        public void Info(string message) => _info(message);
        public void Warn(string message) => _warn(message);
        public void Error(Exception exception) => _error(exception);
    }

    /// <summary>
    /// Enabled defaults to true and Mode to "append"; Patches has no setter, but entries can be
    /// added to the list it returns.
    /// </summary>
    internal sealed class DataPatchManifest
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string Mode { get; set; } = "append";
        public List<DataPatchManifestEntry> Patches { get; } = new();
    }

    internal sealed class DataPatchManifestEntry
    {
        public string Datablock { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }
}
