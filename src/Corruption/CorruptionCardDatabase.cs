/*
 * Loads corruption cards from a JSON file under the plugin directory. TryLoad reads the file,
 * expects an object holding a Cards array, and hands each element to TryParseCard, which fills a
 * CorruptionCard through the tolerant GetString, GetInt and GetBool readers and the phase and
 * replacement-map parsers. A bad element is dropped on its own without failing the load. A missing
 * file, a wrong root, a missing array, zero usable cards or any exception make TryLoad return
 * false with an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Events;
using QualeTra.Modifiers;

namespace QualeTra.Corruption
{
    public static class CorruptionCardDatabase
    {
        private const string RelativePath = "Custom/QualeTra/Corruptions/CorruptionCards.json";

        public static bool TryLoad(string pluginDirectory, out List<CorruptionCard> cards)
        {
            cards = new List<CorruptionCard>();
            // The relative path is written with '/' and converted to the platform separator before
            // combining, e.g. Custom\QualeTra\Corruptions\CorruptionCards.json on Windows.
            var path = Path.Combine(pluginDirectory, RelativePath.Replace('/', Path.DirectorySeparatorChar));

            if (!File.Exists(path))
            {
                RogueLogger.Warning($"[Corruption] CorruptionCards.json not found, using built-in fallback: {path}");
                return false;
            }

            try
            {
                var root = SimpleJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (root == null)
                {
                    RogueLogger.Warning($"[Corruption] CorruptionCards.json root must be an object: {path}");
                    return false;
                }

                if (!root.TryGetValue("Cards", out var cardsObj) || !(cardsObj is List<object> cardsList))
                {
                    RogueLogger.Warning($"[Corruption] CorruptionCards.json has no Cards array: {path}");
                    return false;
                }

                foreach (var item in cardsList)
                {
                    // Elements that fail to parse are skipped without a log entry; cards marked
                    // Disabled are still kept here.
                    if (TryParseCard(item, out var card))
                        cards.Add(card);
                }

                if (cards.Count == 0)
                {
                    RogueLogger.Warning($"[Corruption] CorruptionCards.json parsed but produced no cards: {path}");
                    return false;
                }

                RogueLogger.Info($"[Corruption] Loaded {cards.Count} corruption cards from JSON.");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[Corruption] Failed to load CorruptionCards.json, using built-in fallback: {path}", ex);
                // Drops any cards parsed before the exception, so a false result always comes with
                // an empty list.
                cards.Clear();
                return false;
            }
        }

        /// <summary>
        /// Returns false for a non-object element or a blank Id, and true otherwise. Missing fields
        /// fall back in a chain: when only Id "x" is given, Name becomes "x" and both Name_zh and
        /// Name_en copy that resolved Name.
        /// </summary>
        private static bool TryParseCard(object raw, out CorruptionCard card)
        {
            card = new CorruptionCard();
            if (!(raw is Dictionary<string, object> map))
                return false;

            card.Id = GetString(map, "Id", string.Empty);
            if (string.IsNullOrWhiteSpace(card.Id))
                return false;

            card.Name = GetString(map, "Name", card.Id);
            card.Name_zh = GetString(map, "Name_zh", card.Name);
            card.Name_en = GetString(map, "Name_en", card.Name);
            card.Description = GetString(map, "Description", string.Empty);
            card.Description_zh = GetString(map, "Description_zh", card.Description);
            card.Description_en = GetString(map, "Description_en", card.Description);
            card.Tier = GetString(map, "Tier", "Minor");
            card.ThreatScore = GetInt(map, "ThreatScore", 1);
            card.Disabled = GetBool(map, "Disabled");
            card.ApplyPhases = ParsePhases(map);
            card.EnemyReplacementMap = ParseEnemyReplacementMap(map);
            return true;
        }

        /// <summary>
        /// Matches each entry to an enum name case-insensitively, so casing in the file does not
        /// matter; blank or unknown entries are dropped, and a missing or non-array field gives an
        /// empty list.
        /// </summary>
        private static List<CorruptionApplyPhase> ParsePhases(Dictionary<string, object> map)
        {
            var list = new List<CorruptionApplyPhase>();
            if (!map.TryGetValue("ApplyPhases", out var obj) || !(obj is List<object> items))
                return list;

            foreach (var item in items)
            {
                var text = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse<CorruptionApplyPhase>(text, true, out var phase))
                    list.Add(phase);
            }
            return list;
        }

        /// <summary>
        /// Builds one entry per object in the array and skips non-objects. Negative ids are clamped
        /// to 0 before the uint cast, so -5 becomes 0, and a missing id also gives 0.
        /// </summary>
        private static List<EnemyReplacementEntry> ParseEnemyReplacementMap(Dictionary<string, object> map)
        {
            var list = new List<EnemyReplacementEntry>();
            if (!map.TryGetValue("EnemyReplacementMap", out var obj) || !(obj is List<object> items))
                return list;

            foreach (var item in items)
            {
                if (!(item is Dictionary<string, object> entryMap))
                    continue;

                list.Add(new EnemyReplacementEntry
                {
                    FromEnemyId = (uint)Math.Max(0, GetInt(entryMap, "FromEnemyId", 0)),
                    ToEnemyId = (uint)Math.Max(0, GetInt(entryMap, "ToEnemyId", 0)),
                    Category = GetString(entryMap, "Category", string.Empty)
                });
            }
            return list;
        }

        /// <summary>
        /// Any value that is present is converted to text, so the number 3 becomes "3"; the
        /// fallback is used when the key is absent or the conversion yields null.
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key, string fallback = "")
        {
            if (!map.TryGetValue(key, out var value)) return fallback;
            return Convert.ToString(value) ?? fallback;
        }

        /// <summary>
        /// Accepts the numeric shapes a JSON parser may produce: long, int or double. Doubles are
        /// truncated toward zero, so 2.9 becomes 2. A quoted "5" and every other type give the
        /// fallback.
        /// </summary>
        private static int GetInt(Dictionary<string, object> map, string key, int fallback)
        {
            if (!map.TryGetValue(key, out var value)) return fallback;
            if (value is long l) return (int)l;
            if (value is int i) return i;
            if (value is double d) return (int)d;
            return fallback;
        }

        /// <summary>
        /// True only for a JSON true or for a string that bool.TryParse reads as true, such as
        /// "True"; anything else, including a missing key, gives false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> map, string key)
        {
            if (!map.TryGetValue(key, out var value)) return false;
            if (value is bool b) return b;
            return value is string s && bool.TryParse(s, out var parsed) && parsed;
        }
    }
}
