using System;

namespace QualeTra.Runtime
{
    /// <summary>
    /// Gameplay feature groups that are currently switched on. Patches ask
    /// RogueGameplayRuntime.HasRelevantFeatureActive before doing any work.
    /// </summary>
    [Flags]
    public enum RogueFeatureFlags
    {
        None = 0,
        PlayerRegistration = 1 << 0,
        PlayerBuffs = 1 << 1,
        WeaponEffects = 1 << 2,
        MeleeEffects = 1 << 3,
        ResourceEffects = 1 << 4,
        ScanEffects = 1 << 5,
        SentryEffects = 1 << 6,
        EnemyStateEffects = 1 << 7,
        FoamEffects = 1 << 8,
        MineEffects = 1 << 9,
        BarrierEffects = 1 << 10,
        InteractionEffects = 1 << 11,
        CorruptionEffects = 1 << 12,
        AdvancedWeaponRayEffects = 1 << 13,
        EnemyCatchup = 1 << 14
    }

    /// <summary>
    /// Trigger kinds that RogueTriggerGuard can suppress. The code names only None so far; each
    /// further kind must be a single bit.
    /// </summary>
    [Flags]
    public enum RogueTriggerGuardFlags
    {
        None = 0
    }

    /// <summary>
    /// Coarse life state of a player as PlayerLifeStateRuntime tracks it.
    /// </summary>
    public enum PlayerLifeStateKind
    {
        Unknown,
        Alive,
        DownedOrDead
    }
}
