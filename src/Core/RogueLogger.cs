/*
 * Forwards log messages to the BepInEx ManualLogSource handed to Bind, with an optional per-key
 * rate limit for info messages. Until Bind is called, every call is silently dropped by the
 * null-conditional calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace QualeTra.Core
{
    public static class RogueLogger
    {
        private static ManualLogSource _log;
        /// <summary>
        /// Maps each rate-limit key to the millisecond tick before which further messages with that
        /// key are suppressed. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, long> NextInfoLogAt = new Dictionary<string, long>();

        public static void Bind(ManualLogSource log)
        {
            _log = log;
        }

        public static void Info(string message) => _log?.LogInfo(message);

        public static void InfoRateLimited(string key, string message, float intervalSeconds = 5f)
        {
            // Example: with an interval of 5, a logged message sets next = now + 5000, and any
            // call with the same key within the next 5000 ms returns early.
            int now = Environment.TickCount;
            long next;
            if (NextInfoLogAt.TryGetValue(key, out next) && now < next) return;
            // Intervals at or below 0.1 s, including zero or negative ones, are clamped to 0.1 s,
            // i.e. a 100 ms minimum.
            float seconds = intervalSeconds <= 0.1f ? 0.1f : intervalSeconds;
            // The timestamp is recorded even when no log source is bound yet, so an early message
            // still starts the suppression window.
            NextInfoLogAt[key] = now + (long)(seconds * 1000f);
            _log?.LogInfo(message);
        }

        public static void Warning(string message) => _log?.LogWarning(message);
        public static void Error(string message) => _log?.LogError(message);
        public static void Error(string message, Exception ex) => _log?.LogError(message + "\n" + ex);
    }
}
