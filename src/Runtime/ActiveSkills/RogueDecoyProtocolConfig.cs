/*
 * Holds tunable settings for the decoy protocol skill, with defaults given by property
 * initializers. Every property has a public setter, so values can be overwritten after
 * construction.
 */
namespace QualeTra.Runtime.ActiveSkills
{
    public sealed class RogueDecoyProtocolConfig
    {
        public float Cooldown { get; set; } = 40f;
        public float TempHealthAmount { get; set; } = 50f;
        public float MaxTempHealth { get; set; } = 50f;
        public float TempHealthDuration { get; set; } = 15f;
        public float Radius { get; set; } = 1000f;
        public float ActiveDuration { get; set; } = 15f;
        public float MaintainInterval { get; set; } = 0.25f;
        public float EnemySpeedPercent { get; set; } = 0.5f;
        public float DeathExplosionRadius { get; set; } = 15f;
        public float DeathExplosionDamage { get; set; } = 50f;
        /// <summary>
        /// Has no initializer, so it defaults to zero.
        /// </summary>
        public float TempHealthDecayPerSecond { get; set; }
        public bool OnlyActiveEnemies { get; set; } = true;
    }
}
