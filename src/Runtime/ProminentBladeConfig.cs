/*
 * Holds tunable settings for a sword-wave attack and its full-charge trigger as mutable properties
 * with defaults; it has no logic, so consumers read the values directly.
 */
namespace QualeTra.Runtime
{
    public sealed class ProminentBladeConfig
    {
        public float SwordWaveDamage { get; set; } = 20f;
        public float SwordWaveRange { get; set; } = 15f;
        public float SwordWaveWidth { get; set; } = 6f;
        public int SwordWavePierceCount { get; set; } = 3;
        public int SwordWaveVisualSegments { get; set; } = 28;
        public float SwordWaveVisualDuration { get; set; } = 3f;
        /// <summary>
        /// Kept as a hex color string; parsing it is left to whatever reads this value.
        /// </summary>
        public string SwordWaveColor { get; set; } = "#45B7FF";
        public string SwordWaveAudioEvent { get; set; } = "Play_YamatoAttackLaunch_3D";
        public float SwordWaveSpeed { get; set; } = 10f;
        public float TriggerCooldown { get; set; } = 0.35f;

        public uint GearCategoryId { get; set; } = 61451u;
        /// <summary>
        /// Full-charge settings are kept separate from the wave's own damage, range and visuals.
        /// </summary>
        public float FullChargeElapsedSeconds { get; set; } = 0.85f;
        public float FullChargeReadyWindow { get; set; } = 2f;
        public float FullChargeDamageThreshold { get; set; } = 5f;
    }
}
