/*
 * Mutable settings for silent infiltration: cooldown, duration and move speed, each with a default
 * value.
 */
namespace QualeTra.Runtime.ActiveSkills
{
    public sealed class RogueSilentInfiltrationConfig
    {
        public float Cooldown { get; set; } = 30f;
        public float Duration { get; set; } = 5f;
        public float MoveSpeedPercent { get; set; } = 0.5f;
    }
}
