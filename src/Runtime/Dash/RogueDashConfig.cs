/*
 * Mutable settings object for a dash ability. Every property can be changed after construction,
 * and the three properties without initializers start at zero or false.
 */
namespace QualeTra.Runtime.Dash
{
    public sealed class RogueDashConfig
    {
        public float Cooldown { get; set; } = 10.0f;

        public float Duration { get; set; } = 0.44f;

        public float SpeedMultiplier { get; set; } = 4.5f;

        public float DamageReductionDuringDash { get; set; } = 0.5f;

        public float AfterDamageReductionSeconds { get; set; }

        public float CooldownReductionOnKill { get; set; }

        public bool ConsumeStamina { get; set; }

        public RogueDashDirectionMode DirectionMode { get; set; } = RogueDashDirectionMode.InputOrForward;

        public bool DisableShootingDuringDash { get; set; } = true;

        public bool DisableInteractionDuringDash { get; set; } = true;
    }
}
