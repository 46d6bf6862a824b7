/*
 * Adds Harmony postfixes to EnemyCostManager.Awake and to both LoadCostSetting overloads, so every
 * time the game sets up or reloads its cost settings, the static AllowedTotalCost is overwritten
 * with 100 while KrpFeatureGate reports the run as enabled. Before it overwrites, Enforce
 * remembers the game's value. Restore writes that value back once when the gate turns off, either
 * from the Changed event or from a postfix that runs while the gate is off. Apply can be called
 * again safely and returns false if installing fails. Enforce and Restore catch their own
 * exceptions and log a warning.
 */
using System;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;

namespace QualeTra.Fixes.EnemyPopulationCap
{
    internal static class EnemyPopulationCapModule
    {
        /// <summary>
        /// The value written to EnemyCostManager.AllowedTotalCost while the gate is on.
        /// </summary>
        private const float TargetAllowedTotalCost = 100f;
        /// <summary>
        /// Differences up to 0.01 count as equal, both for logging and for deciding which value to
        /// remember.
        /// </summary>
        private const float LogChangeEpsilon = 0.01f;

        /// <summary>
        /// Set only after all three patches are installed and before the Changed subscription.
        /// </summary>
        private static bool s_applied;
        /// <summary>
        /// Null means nothing is waiting to be restored.
        /// </summary>
        private static float? s_originalAllowedTotalCost;

        internal static bool Apply(Harmony harmony)
        {
            // Repeat calls return early, so the methods are not patched twice and Changed gets no
            // second handler.
            if (s_applied)
            {
                return true;
            }

            try
            {
                PatchPostfix(
                    harmony,
                    AccessTools.Method(typeof(EnemyCostManager), "Awake"),
                    nameof(EnemyCostManagerAwakePostfix));
                PatchPostfix(
                    harmony,
                    AccessTools.Method(typeof(EnemyCostManager), "LoadCostSetting", new Type[] { typeof(string) }),
                    nameof(EnemyCostManagerLoadCostSettingStringPostfix));
                PatchPostfix(
                    harmony,
                    AccessTools.Method(typeof(EnemyCostManager), "LoadCostSetting", new Type[] { typeof(eDifficulty) }),
                    nameof(EnemyCostManagerLoadCostSettingDifficultyPostfix));

                s_applied = true;
                // Enforcing right away covers a manager that loaded its settings before the
                // patches went in.
                KrpFeatureGate.Changed += OnKrpFeatureGateChanged;
                Enforce("module startup");
                RogueLogger.Info(
                    $"[EnemyPopulationCap] Native active enemy population cost cap override installed. Target={TargetAllowedTotalCost:0.#}.");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EnemyPopulationCap] Failed to install native active enemy population cost cap override.", ex);
                return false;
            }
        }

        /// <summary>
        /// Throws MissingMethodException if either the game method or the postfix can't be found by
        /// name, and Apply turns that into a false return. Postfixes are looked up on this class by
        /// name, so renaming one breaks the lookup.
        /// </summary>
        private static void PatchPostfix(Harmony harmony, MethodInfo target, string postfixName)
        {
            if (target == null)
            {
                throw new MissingMethodException("EnemyPopulationCap target method for postfix " + postfixName + " was not found.");
            }

            var postfix = AccessTools.Method(typeof(EnemyPopulationCapModule), postfixName);
            if (postfix == null)
            {
                throw new MissingMethodException("EnemyPopulationCap postfix method " + postfixName + " was not found.");
            }

            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>
        /// Postfixes run after the original method, so the cap replaces whatever the game has just
        /// loaded.
        /// </summary>
        private static void EnemyCostManagerAwakePostfix()
        {
            Enforce("EnemyCostManager.Awake");
        }

        private static void EnemyCostManagerLoadCostSettingStringPostfix(string setting)
        {
            Enforce("EnemyCostManager.LoadCostSetting(" + setting + ")");
        }

        private static void EnemyCostManagerLoadCostSettingDifficultyPostfix(eDifficulty settingType)
        {
            Enforce($"EnemyCostManager.LoadCostSetting({settingType})");
        }

        private static void Enforce(string reason)
        {
            // With the gate off, Enforce hands over to Restore, which does nothing if no value is
            // stored.
            if (!KrpFeatureGate.IsRunEnabled)
            {
                Restore(reason);
                return;
            }

            try
            {
                var before = EnemyCostManager.AllowedTotalCost;
                // Example: the game loads 60, so 60 is stored and then replaced by 100. If the
                // value read is already 100, from an earlier write here, the stored original is
                // kept, and 100 itself is stored only when nothing was stored before.
                if (Math.Abs(before - TargetAllowedTotalCost) > LogChangeEpsilon)
                {
                    s_originalAllowedTotalCost = before;
                }
                else
                {
                    s_originalAllowedTotalCost ??= before;
                }

                EnemyCostManager.AllowedTotalCost = TargetAllowedTotalCost;
                var after = EnemyCostManager.AllowedTotalCost;
                // Logs only when the value actually moved, or when the setter did not leave the
                // target in place.
                if (Math.Abs(before - after) > LogChangeEpsilon || Math.Abs(after - TargetAllowedTotalCost) > LogChangeEpsilon)
                {
                    RogueLogger.Info(
                        $"[EnemyPopulationCap] {reason}: AllowedTotalCost {before:0.##} -> {after:0.##}.");
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Warning("[EnemyPopulationCap] Could not enforce cap during " + reason + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Handler for KrpFeatureGate.Changed, subscribed in Apply.
        /// </summary>
        private static void OnKrpFeatureGateChanged(bool enabled)
        {
            if (enabled)
            {
                Enforce("KRP gate enabled");
            }
            else
            {
                Restore("KRP gate disabled");
            }
        }

        private static void Restore(string reason)
        {
            // With nothing stored, the game's current value is left alone.
            if (!s_originalAllowedTotalCost.HasValue)
            {
                return;
            }

            try
            {
                var before = EnemyCostManager.AllowedTotalCost;
                var original = s_originalAllowedTotalCost.Value;
                // Put back once; values the game loads later while the gate is off are its own.
                s_originalAllowedTotalCost = null;
                // The stored value is cleared even when no write is needed because the values
                // already match.
                if (Math.Abs(before - original) <= LogChangeEpsilon)
                {
                    return;
                }

                EnemyCostManager.AllowedTotalCost = original;
                RogueLogger.Info(
                    $"[EnemyPopulationCap] {reason}: restored AllowedTotalCost {before:0.##} -> {original:0.##}.");
            }
            catch (Exception ex)
            {
                RogueLogger.Warning("[EnemyPopulationCap] Could not restore cap during " + reason + ": " + ex.Message);
            }
        }
    }
}
