/*
 * An immutable pair of base scan delay and base recharge duration, stored per int key in
 * ScanEffectRuntime.EnemyScannerTuningByInstance.
 */
namespace QualeTra.Runtime.Services
{
    internal readonly struct EnemyScannerTuning
    {
        public EnemyScannerTuning(float baseScanDelay, float baseRechargeDuration)
        {
            BaseScanDelay = baseScanDelay;
            BaseRechargeDuration = baseRechargeDuration;
        }

        public float BaseScanDelay { get; }
        public float BaseRechargeDuration { get; }
    }
}
