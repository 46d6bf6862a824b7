/*
 * Plain data objects that carry the details of one gameplay event each: enemy damage and kills,
 * melee hits, resource pack use, health changes, weapon fire and reloads, enemy tagging and
 * revives. Each object carries a Timestamp, and most carry the players and enemy instances
 * involved. A few also offer read-only values computed from their own fields, so handlers don't
 * have to repeat that arithmetic.
 */
namespace QualeTra.Events
{
    public sealed class EnemyDamagedContext
    {
        public ulong AttackerPlayerId { get; set; }
        public ulong EnemyInstanceId { get; set; }
        public uint EnemyDataId { get; set; }
        public float Damage { get; set; }
        public bool IsWeakspot { get; set; }
        public bool IsMelee { get; set; }
        public float Timestamp { get; set; }
    }

    public sealed class EnemyKilledContext
    {
        public ulong KillerPlayerId { get; set; }
        public ulong EnemyInstanceId { get; set; }
        public uint EnemyDataId { get; set; }
        public float EnemyMaxHealth { get; set; }
        public bool LastHitWasMelee { get; set; }
        public bool LastHitWasWeakspot { get; set; }
        public float Timestamp { get; set; }
    }

    public sealed class MeleeHitContext
    {
        public ulong AttackerPlayerId { get; set; }
        public ulong EnemyInstanceId { get; set; }
        public uint EnemyDataId { get; set; }
        public float ChargeValue { get; set; }
        public float Timestamp { get; set; }

        /// <summary>
        /// A charge of 0.95 or more counts as full: 0.96 gives true, 0.9 gives false.
        /// </summary>
        public bool IsFullCharge => ChargeValue >= 0.95f;
    }

    public sealed class ResourcePackUsedContext
    {
        public ulong UserPlayerId { get; set; }
        public ulong TargetPlayerId { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string ResourceType { get; set; } = string.Empty;
        public float Amount { get; set; }
        public float Timestamp { get; set; }

        /// <summary>
        /// Equal ids mean the user applied the pack to themselves.
        /// </summary>
        public bool UsedOnOtherPlayer => UserPlayerId != TargetPlayerId;
    }

    public sealed class HealthChangedContext
    {
        public ulong PlayerId { get; set; }
        public float OldHealth { get; set; }
        public float NewHealth { get; set; }
        public float Timestamp { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Negative for a loss and positive for a gain: going from 80 to 65 gives -15.
        /// </summary>
        public float Delta => NewHealth - OldHealth;
    }


    public sealed class WeaponFiredContext
    {
        public ulong PlayerId { get; set; }
        public int WeaponInstanceId { get; set; }
        public uint ArchetypeId { get; set; }
        public int ClipBeforeShot { get; set; }
        public int MaxClip { get; set; }
        public bool IsShotgun { get; set; }
        public float Timestamp { get; set; }

        /// <summary>
        /// Requires MaxClip above zero, so a weapon that reports no clip size never counts. With
        /// MaxClip 30, a ClipBeforeShot of 30 gives true and 29 gives false.
        /// </summary>
        public bool WasFirstShotInMagazine => MaxClip > 0 && ClipBeforeShot >= MaxClip;
    }


    public sealed class WeaponReloadCompletedContext
    {
        public ulong PlayerId { get; set; }
        public int WeaponInstanceId { get; set; }
        public uint ArchetypeId { get; set; }
        public int CurrentClip { get; set; }
        public int MaxClip { get; set; }
        public float Timestamp { get; set; }
    }
    public sealed class EnemyTagRequestedContext
    {
        public ulong SourcePlayerId { get; set; }
        public ulong EnemyInstanceId { get; set; }
        public uint EnemyDataId { get; set; }
        public bool WasAlreadyTagged { get; set; }
        public float Timestamp { get; set; }
    }

    public sealed class PlayerRevivedContext
    {
        public ulong SourcePlayerId { get; set; }
        public ulong TargetPlayerId { get; set; }
        public float Timestamp { get; set; }
    }
}
