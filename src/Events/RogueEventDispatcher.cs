/*
 * Fans gameplay events out to registered listeners. Register stores each listener once and adds it
 * to a separate list for every event interface it implements, so each On... method calls only the
 * listeners for that event, in registration order. ResetListenerRuntimeState lets stateful
 * listeners drop their per-run data while staying registered; Clear drops every registration.
 * Because listeners are keyed by class, at most one instance of each class is registered.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;

namespace QualeTra.Events;

/// <summary>
/// Implemented by listeners that keep state between events, such as per-enemy timers, so that state
/// can be wiped without registering them again.
/// </summary>
public interface IResettableRuntimeListener {
    void ResetRuntimeState();
}

public sealed class RogueEventDispatcher {
    private readonly List<IRogueEventListener> _listeners = new();
    /// <summary>
    /// Holds the classes already registered; a second instance of the same class is rejected even
    /// if it is a different object.
    /// </summary>
    private readonly HashSet<Type> _listenerTypes = new();
    private readonly List<IOnEnemyDamaged> _enemyDamaged = new();
    private readonly List<IOnEnemyKilled> _enemyKilled = new();
    private readonly List<IOnMeleeHit> _meleeHit = new();
    private readonly List<IOnResourcePackUsed> _resourcePackUsed = new();
    private readonly List<IOnHealthChanged> _healthChanged = new();
    private readonly List<IOnWeaponFired> _weaponFired = new();
    private readonly List<IOnWeaponReloadCompleted> _weaponReloadCompleted = new();
    private readonly List<IOnEnemyTagRequested> _enemyTagRequested = new();
    private readonly List<IOnPlayerRevived> _playerRevived = new();
    private readonly List<IRuntimeRuleTick> _runtimeTicks = new();

    public void Register(IRogueEventListener listener) {
        var type = listener.GetType();
        // Either a listener already in the list or a class already seen logs a warning and is
        // skipped, so no event list ever holds a listener twice.
        if (_listeners.Contains(listener) || !_listenerTypes.Add(type)) {
            RogueLogger.Warning($"Skipped duplicate event listener registration for {type.Name}.");
            return;
        }
        _listeners.Add(listener);
        // These checks are independent, so a listener implementing several interfaces, such as a
        // melee hook plus a tick, is added to each matching list.
        if (listener is IOnEnemyDamaged enemyDamaged) _enemyDamaged.Add(enemyDamaged);
        if (listener is IOnEnemyKilled enemyKilled) _enemyKilled.Add(enemyKilled);
        if (listener is IOnMeleeHit meleeHit) _meleeHit.Add(meleeHit);
        if (listener is IOnResourcePackUsed resourcePackUsed) _resourcePackUsed.Add(resourcePackUsed);
        if (listener is IOnHealthChanged healthChanged) _healthChanged.Add(healthChanged);
        if (listener is IOnWeaponFired weaponFired) _weaponFired.Add(weaponFired);
        if (listener is IOnWeaponReloadCompleted weaponReloadCompleted) _weaponReloadCompleted.Add(weaponReloadCompleted);
        if (listener is IOnEnemyTagRequested enemyTagRequested) _enemyTagRequested.Add(enemyTagRequested);
        if (listener is IOnPlayerRevived playerRevived) _playerRevived.Add(playerRevived);
        if (listener is IRuntimeRuleTick runtimeTick) _runtimeTicks.Add(runtimeTick);
        RogueLogger.Info($"Registered event listener {type.Name}.");
    }

    public int RegisteredHandlerCount => _listeners.Count;

    /// <summary>
    /// Each reset runs in its own try block, so a failing listener is logged and the rest are still
    /// reset; registrations are kept.
    /// </summary>
    public void ResetListenerRuntimeState()
    {
        foreach (var listener in _listeners)
        {
            if (listener is not IResettableRuntimeListener resettable)
                continue;

            try
            {
                resettable.ResetRuntimeState();
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"Failed to reset runtime listener {listener.GetType().Name}. Continuing cleanup.", ex);
            }
        }
    }

    /// <summary>
    /// After Clear, listeners must be registered again before any event reaches them.
    /// CardEffectDispatcher's handler table is not affected.
    /// </summary>
    public void Clear() {
        _listeners.Clear();
        _listenerTypes.Clear();
        _enemyDamaged.Clear();
        _enemyKilled.Clear();
        _meleeHit.Clear();
        _resourcePackUsed.Clear();
        _healthChanged.Clear();
        _weaponFired.Clear();
        _weaponReloadCompleted.Clear();
        _enemyTagRequested.Clear();
        _playerRevived.Clear();
        _runtimeTicks.Clear();
    }

    /// <summary>
    /// A listener that throws stops the remaining listeners for that event, and the exception
    /// reaches the caller; unlike the reset loop, nothing is caught here.
    /// </summary>
    public void OnEnemyDamaged(EnemyDamagedContext context) { foreach (var listener in _enemyDamaged) listener.OnEnemyDamaged(context); }
    public void OnEnemyKilled(EnemyKilledContext context) { foreach (var listener in _enemyKilled) listener.OnEnemyKilled(context); }
    public void OnMeleeHit(MeleeHitContext context) { foreach (var listener in _meleeHit) listener.OnMeleeHit(context); }
    public void OnResourcePackUsed(ResourcePackUsedContext context) { foreach (var listener in _resourcePackUsed) listener.OnResourcePackUsed(context); }
    public void OnHealthChanged(HealthChangedContext context) { foreach (var listener in _healthChanged) listener.OnHealthChanged(context); }
    public void OnWeaponFired(WeaponFiredContext context) { foreach (var listener in _weaponFired) listener.OnWeaponFired(context); }
    public void OnWeaponReloadCompleted(WeaponReloadCompletedContext context) { foreach (var listener in _weaponReloadCompleted) listener.OnWeaponReloadCompleted(context); }
    public void OnEnemyTagRequested(EnemyTagRequestedContext context) { foreach (var listener in _enemyTagRequested) listener.OnEnemyTagRequested(context); }
    public void OnPlayerRevived(PlayerRevivedContext context) { foreach (var listener in _playerRevived) listener.OnPlayerRevived(context); }
    /// <summary>
    /// Forwards the caller's time to every IRuntimeRuleTick listener; the dispatcher keeps no clock
    /// of its own.
    /// </summary>
    public void Tick(float now) { foreach (var listener in _runtimeTicks) listener.OnRuntimeTick(now); }
}
