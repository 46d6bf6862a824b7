/*
 * Tracks one player's progress through a timed burst of shots. BeginFiring zeroes the count and
 * schedules the first shot at the given time. Each MarkShotFired then raises the count and stores
 * the next shot time, and firing stops by itself once the count reaches the configured
 * ProjectileCount.
 */
namespace QualeTra.Runtime.ActiveSkills
{
    public sealed class RogueFireCoverageState
    {
        public ulong PlayerId { get; set; }
        public bool HasSkill { get; set; }
        public float ReadyAt { get; set; }
        public bool IsFiring { get; private set; }
        public int ShotsFired { get; private set; }
        public float NextShotAt { get; private set; }
        public int PatternSeed { get; private set; }
        public RogueFireCoverageConfig Config { get; private set; } = new RogueFireCoverageConfig();

        public void Configure(ulong playerId, RogueFireCoverageConfig config)
        {
            PlayerId = playerId;
            HasSkill = true;
            Config = config;
        }

        public void BeginFiring(float now, int patternSeed)
        {
            IsFiring = true;
            ShotsFired = 0;
            NextShotAt = now;
            PatternSeed = patternSeed;
        }

        public void MarkShotFired(float nextShotAt)
        {
            ShotsFired++;
            NextShotAt = nextShotAt;
            // With ProjectileCount 3, the third call makes ShotsFired 3 and ends firing; a count
            // of 0 or less ends it on the first call.
            if (ShotsFired >= Config.ProjectileCount)
            {
                StopFiring();
            }
        }

        public void StopFiring()
        {
            IsFiring = false;
        }

        /// <summary>
        /// Unlike Configure, this leaves PlayerId as it is while clearing everything else, HasSkill
        /// included.
        /// </summary>
        public void Reset()
        {
            HasSkill = false;
            ReadyAt = 0f;
            IsFiring = false;
            ShotsFired = 0;
            NextShotAt = 0f;
            PatternSeed = 0;
            Config = new RogueFireCoverageConfig();
        }
    }
}
