/*
 * Forwards five gameplay event contexts unchanged to a RogueEventDispatcher supplied at
 * construction, so callers can raise triggers through this object alone.
 */
using QualeTra.Core;
using QualeTra.Events;

namespace QualeTra.Triggers
{
    // TriggerRegistry is a thin adapter over the event dispatcher.
    public sealed class TriggerRegistry
    {
        private readonly RogueEventDispatcher _events;

        /// <summary>
        /// The dispatcher is stored as given with no null check; a null argument only fails when
        /// the first event method runs.
        /// </summary>
        public TriggerRegistry(RogueEventDispatcher events)
        {
            _events = events;
        }

        public void OnEnemyDamaged(EnemyDamagedContext context)
        {
            _events.OnEnemyDamaged(context);
        }

        public void OnEnemyKilled(EnemyKilledContext context)
        {
            _events.OnEnemyKilled(context);
        }

        public void OnMeleeHit(MeleeHitContext context)
        {
            _events.OnMeleeHit(context);
        }

        public void OnResourcePackUsed(ResourcePackUsedContext context)
        {
            _events.OnResourcePackUsed(context);
        }

        public void OnHealthChanged(HealthChangedContext context)
        {
            _events.OnHealthChanged(context);
        }
    }
}
