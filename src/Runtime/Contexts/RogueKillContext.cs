/*
 * Holds an immutable snapshot of one enemy kill: the agents involved, their numeric ids, the
 * enemy's data id and max health, how the final hit landed, and when the kill happened. Callers
 * can check HasKiller before using killer data. ToEventContext flattens the snapshot into the
 * event payload type.
 */
namespace QualeTra.Runtime.Contexts
{
    using Enemies;
    using Player;
    using QualeTra.Events;

    public readonly struct RogueKillContext
    {
        public RogueKillContext(
            EnemyAgent enemy,
            PlayerAgent killerPlayer,
            ulong killerPlayerId,
            ulong enemyInstanceId,
            uint enemyDataId,
            float enemyMaxHealth,
            bool lastHitWasMelee,
            bool lastHitWasWeakspot,
            bool wasSleepingTarget,
            bool wasTaggedForToolCards,
            float timestamp)
        {
            Enemy = enemy;
            KillerPlayer = killerPlayer;
            KillerPlayerId = killerPlayerId;
            EnemyInstanceId = enemyInstanceId;
            EnemyDataId = enemyDataId;
            EnemyMaxHealth = enemyMaxHealth;
            LastHitWasMelee = lastHitWasMelee;
            LastHitWasWeakspot = lastHitWasWeakspot;
            WasSleepingTarget = wasSleepingTarget;
            WasTaggedForToolCards = wasTaggedForToolCards;
            Timestamp = timestamp;
        }

        public EnemyAgent Enemy { get; }

        public PlayerAgent KillerPlayer { get; }

        public ulong KillerPlayerId { get; }

        public ulong EnemyInstanceId { get; }

        public uint EnemyDataId { get; }

        public float EnemyMaxHealth { get; }

        public bool LastHitWasMelee { get; }

        public bool LastHitWasWeakspot { get; }

        public bool WasSleepingTarget { get; }

        public bool WasTaggedForToolCards { get; }

        public float Timestamp { get; }

        /// <summary>
        /// True only when both the agent reference and a nonzero id are present. A kill with an id
        /// but a null agent, or an agent with id 0, counts as having no killer.
        /// </summary>
        public bool HasKiller => KillerPlayer != null && KillerPlayerId != 0UL;

        /// <summary>
        /// Copies the ids, max health, both last-hit flags and the timestamp. The two agent
        /// references and the sleeping-target and tool-card flags are not carried into the event
        /// context.
        /// </summary>
        public EnemyKilledContext ToEventContext()
        {
            return new EnemyKilledContext
            {
                KillerPlayerId = KillerPlayerId,
                EnemyInstanceId = EnemyInstanceId,
                EnemyDataId = EnemyDataId,
                EnemyMaxHealth = EnemyMaxHealth,
                LastHitWasMelee = LastHitWasMelee,
                LastHitWasWeakspot = LastHitWasWeakspot,
                Timestamp = Timestamp
            };
        }
    }
}
