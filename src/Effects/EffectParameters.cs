/*
 * Reads typed values from a card effect's Parameters dictionary. Each getter looks up the key and
 * pattern-matches the boxed value's runtime type, returning the caller's fallback when the key is
 * missing or the type isn't one that getter accepts, so one stored value can succeed in one getter
 * and fall back in another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QualeTra.Data;

namespace QualeTra.Effects {
    internal static class EffectParameters {
        public static float GetFloat(RogueCardEffect effect, string key, float fallback) {
            if (!effect.Parameters.TryGetValue(key, out var raw)) {
                return fallback;
            }

            // Whole numbers stored as long or int widen to float; a string such as "2.5" is not
            // parsed and yields the fallback.
            return raw switch {
                double value => (float)value,
                float value => value,
                long value => value,
                int value => value,
                _ => fallback
            };
        }

        public static int GetInt(RogueCardEffect effect, string key, int fallback) {
            if (!effect.Parameters.TryGetValue(key, out var raw)) {
                return fallback;
            }

            // Doubles are cast, truncating toward zero, so 2.9 gives 2 and -2.9 gives -2; a float
            // value is not matched and returns the fallback.
            return raw switch {
                double value => (int)value,
                long value => (int)value,
                int value => value,
                _ => fallback
            };
        }

        public static IReadOnlyList<int> GetIntArray(RogueCardEffect effect, string key, IReadOnlyList<int> fallback) {
            // Only a List<object> is accepted; any other collection type returns the fallback.
            if (!effect.Parameters.TryGetValue(key, out var raw) || raw is not List<object> list) {
                return fallback;
            }

            var result = new List<int>(list.Count);
            foreach (var item in list) {
                // Items of unmatched types, and strings that fail int parsing, are skipped instead
                // of failing the whole list, so [1, "x", 3.7] gives [1, 3].
                switch (item) {
                    case long value:
                        result.Add((int)value);
                        break;
                    case double value:
                        result.Add((int)value);
                        break;
                    case int value:
                        result.Add(value);
                        break;
                    case string value when int.TryParse(value, out var parsed):
                        result.Add(parsed);
                        break;
                }
            }

            // An empty list, or one whose items were all skipped, returns the fallback instead of
            // an empty result.
            return result.Count > 0 ? result : fallback;
        }

        public static bool GetBool(RogueCardEffect effect, string key, bool fallback) {
            if (!effect.Parameters.TryGetValue(key, out var raw)) {
                return fallback;
            }

            return raw switch {
                bool value => value,
                string value when bool.TryParse(value, out var parsed) => parsed,
                _ => fallback
            };
        }

        public static string GetString(RogueCardEffect effect, string key, string fallback) {
            if (!effect.Parameters.TryGetValue(key, out var raw)) {
                return fallback;
            }

            // Invariant culture keeps the text independent of the machine's locale, so 1.5 becomes
            // "1.5" and true becomes "True".
            return raw switch {
                string value => value,
                double value => value.ToString(CultureInfo.InvariantCulture),
                float value => value.ToString(CultureInfo.InvariantCulture),
                long value => value.ToString(CultureInfo.InvariantCulture),
                int value => value.ToString(CultureInfo.InvariantCulture),
                bool value => value.ToString(CultureInfo.InvariantCulture),
                _ => fallback
            };
        }

        public static TEnum GetEnum<TEnum>(RogueCardEffect effect, string key, TEnum fallback) where TEnum : struct {
            if (!effect.Parameters.TryGetValue(key, out var raw)) {
                return fallback;
            }

            // Only strings are parsed, ignoring case; a number stored as long or double returns
            // the fallback.
            return raw is string text && Enum.TryParse<TEnum>(text, true, out var value) ? value : fallback;
        }
    }
}
