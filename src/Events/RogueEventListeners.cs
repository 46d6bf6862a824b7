namespace QualeTra.Events;

/// <summary>
/// Marker for anything RogueEventDispatcher.Register accepts. The dispatcher sorts a listener
/// into one list per IOn... interface it implements.
/// </summary>
public interface IRogueEventListener
{
}

public interface IOnEnemyDamaged : IRogueEventListener
{
    void OnEnemyDamaged(EnemyDamagedContext context);
}

public interface IOnEnemyKilled : IRogueEventListener
{
    void OnEnemyKilled(EnemyKilledContext context);
}

public interface IOnMeleeHit : IRogueEventListener
{
    void OnMeleeHit(MeleeHitContext context);
}

public interface IOnResourcePackUsed : IRogueEventListener
{
    void OnResourcePackUsed(ResourcePackUsedContext context);
}

public interface IOnHealthChanged : IRogueEventListener
{
    void OnHealthChanged(HealthChangedContext context);
}

public interface IOnWeaponFired : IRogueEventListener
{
    void OnWeaponFired(WeaponFiredContext context);
}

public interface IOnWeaponReloadCompleted : IRogueEventListener
{
    void OnWeaponReloadCompleted(WeaponReloadCompletedContext context);
}

public interface IOnEnemyTagRequested : IRogueEventListener
{
    void OnEnemyTagRequested(EnemyTagRequestedContext context);
}

public interface IOnPlayerRevived : IRogueEventListener
{
    void OnPlayerRevived(PlayerRevivedContext context);
}

/// <summary>
/// Receives RogueEventDispatcher.Tick, which the plug-in calls every 0.25 s during a run.
/// </summary>
public interface IRuntimeRuleTick : IRogueEventListener
{
    void OnRuntimeTick(float now);
}
