/*
 * Raises survival-wave population by a stack count and tightens spawn timing, all through static
 * state. Stacks are added or synced from outside. ModifyWaveSpawn takes a wave's spawn parameters
 * by reference, clamps delay and distance, and then scales that wave data block's population total
 * by PopulationMultiplier. The first total seen for each data id is kept as its base, so later
 * calls scale from the base instead of compounding. RestoreOverrides writes those bases back, and
 * Reset does that before dropping the stacks to zero.
 */
using System;
using System.Collections.Generic;
using GameData;
using QualeTra.Core;
using QualeTra.Localization;


namespace QualeTra.Runtime
{
    public static class WavePressureRuntime
    {
        private const float PopulationBonusPerStack = 0.1f;
        private const float AreaDistanceLimit = 1f;
        private const float SpawnDelayLimit = 0.5f;
        private const float ChangeEpsilon = 0.001f;

        private static int _stacks;
        /// <summary>
        /// Keyed by data block id. Holds each block's unscaled population total so it can be
        /// written back.
        /// </summary>
        private static readonly Dictionary<uint, float> OriginalPopulationTotals = new Dictionary<uint, float>();

        public static int Stacks => _stacks;
        public static int RuntimeStateCount => OriginalPopulationTotals.Count;
        public static bool IsEnabled => KrpFeatureGate.IsRunEnabled;
        /// <summary>
        /// Each stack adds 10%. For example, 3 stacks give 1 + 3 × 0.1 = 1.3. Negative stacks count
        /// as zero.
        /// </summary>
        public static float PopulationMultiplier => 1f + Math.Max(0, _stacks) * PopulationBonusPerStack;

        public static void AddStacks(int count, string source)
        {
            if (count <= 0)
            {
                return;
            }

            var previousStacks = _stacks;
            // Clamps at zero. The log reports the real increase from the old value to the new one.
            _stacks = Math.Max(0, _stacks + count);
            RogueLogger.Info($"[WavePressure] Added {Math.Max(0, _stacks - previousStacks)} stack(s) from {source}. Stacks={_stacks}, wave population +{GetPopulationBonusPercent():0.#}%.");
        }

        public static void SetStacks(int count, string source)
        {
            // Negative counts sync to zero, and an unchanged count returns without logging.
            count = Math.Max(0, count);
            if (_stacks == count)
            {
                return;
            }

            _stacks = count;
            RogueLogger.Info($"[WavePressure] Synced stacks from {source}. Stacks={_stacks}, wave population +{GetPopulationBonusPercent():0.#}%.");
        }

        public static void ModifyWaveSpawn(ref float spawnDelay, ref float areaDistance, uint populationDataID)
        {
            // With the feature off, the ref parameters keep the caller's values and no block is
            // changed.
            if (!IsEnabled)
            {
                return;
            }

            ClampSpawnParameters(ref spawnDelay, ref areaDistance);
            ApplyPopulationMultiplier(populationDataID, "SurvivalWave.Spawn");
        }

        public static string GetStatusText()
        {
            if (_stacks <= 0)
            {
                return string.Empty;
            }

            // Passed an English and a Chinese template for the same text.
            return RogueLocalization.Format("+{0:0.#}% enemy wave count", "+{0:0.#}%敌人波次数量", GetPopulationBonusPercent());
        }

        public static void Reset()
        {
            // Restores before stacks go to zero, so every scaled block gets its base total back.
            RestoreOverrides();
            _stacks = 0;
        }

        public static void RestoreOverrides()
        {
            if (OriginalPopulationTotals.Count == 0)
            {
                return;
            }

            foreach (var entry in OriginalPopulationTotals)
            {
                // Each entry has its own try, so a failing block is logged and the rest are still
                // restored. The table is cleared afterwards in either case.
                try
                {
                    var block = GameDataBlockBase<SurvivalWaveSettingsDataBlock>.GetBlock(entry.Key);
                    if (block != null)
                    {
                        block.m_populationPointsTotal = entry.Value;
                    }
                }
                catch (Exception ex)
                {
                    RogueLogger.Warning($"[WavePressure] Failed to restore population data {entry.Key}: {ex.Message}");
                }
            }

            OriginalPopulationTotals.Clear();
        }

        private static void ClampSpawnParameters(ref float spawnDelay, ref float areaDistance)
        {
            var oldDelay = spawnDelay;
            var oldDistance = areaDistance;

            // Values already under the limits pass through unchanged. For example, a delay of 2
            // becomes 0.5 but 0.3 stays 0.3. Distance is capped at 1 the same way.
            if (spawnDelay > SpawnDelayLimit)
            {
                spawnDelay = SpawnDelayLimit;
            }

            if (areaDistance > AreaDistanceLimit)
            {
                areaDistance = AreaDistanceLimit;
            }

            // Logs only when a value moved by more than the 0.001 epsilon, through the
            // rate-limited logger under one fixed key.
            if (Math.Abs(oldDelay - spawnDelay) > ChangeEpsilon || Math.Abs(oldDistance - areaDistance) > ChangeEpsilon)
            {
                RogueLogger.InfoRateLimited(
                    "WavePressure:SpawnClamp",
                    $"[WavePressure] Clamped SurvivalWave spawnDelay {oldDelay:0.##}->{spawnDelay:0.##}, areaDistance {oldDistance:0.##}->{areaDistance:0.##}.",
                    1f);
            }
        }

        private static void ApplyPopulationMultiplier(uint populationDataID, string reason)
        {
            if (_stacks <= 0 || populationDataID == 0)
            {
                return;
            }

            var dataID = populationDataID;
            try
            {
                var block = GameDataBlockBase<SurvivalWaveSettingsDataBlock>.GetBlock(dataID);
                if (block == null)
                {
                    return;
                }

                // The first total read for an id becomes its base. For example, base 20 with 2
                // stacks gives 24, and a later call at 3 stacks gives 26 rather than 24 × 1.3. A
                // total of zero or less is never stored or scaled.
                if (!OriginalPopulationTotals.TryGetValue(dataID, out var baseTotal))
                {
                    baseTotal = block.m_populationPointsTotal;
                    if (baseTotal <= 0f)
                    {
                        return;
                    }

                    OriginalPopulationTotals[dataID] = baseTotal;
                }

                if (baseTotal <= 0f)
                {
                    return;
                }

                var desiredTotal = baseTotal * PopulationMultiplier;
                var currentTotal = block.m_populationPointsTotal;
                // Skips the write and the log when the block already holds the wanted total to
                // within 0.001.
                if (Math.Abs(currentTotal - desiredTotal) <= ChangeEpsilon)
                {
                    return;
                }

                block.m_populationPointsTotal = desiredTotal;
                RogueLogger.InfoRateLimited(
                    $"WavePressure:Population:{dataID}",
                    $"[WavePressure] {reason}: population data {dataID} total {currentTotal:0.##}->{desiredTotal:0.##} (base {baseTotal:0.##}, stacks={_stacks}, x{PopulationMultiplier:0.##}).",
                    1f);
            }
            catch (Exception ex)
            {
                RogueLogger.Warning($"[WavePressure] Failed to apply population multiplier to data {dataID}: {ex.Message}");
            }
        }

        private static float GetPopulationBonusPercent()
        {
            return (PopulationMultiplier - 1f) * 100f;
        }
    }
}
