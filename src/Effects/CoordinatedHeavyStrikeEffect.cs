/*
 * Tracks full-charge melee hits per enemy and detects when a different player lands a full-charge
 * hit on the same enemy within 3 seconds, subject to an 8-second cooldown per enemy. A match is
 * only logged. Apply turns tracking on, OnMeleeHit receives hits through the event dispatcher, and
 * ResetRuntimeState turns tracking off and forgets all hits and cooldowns.
 */
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Events;
using QualeTra.Runtime;

namespace QualeTra.Effects;

public sealed class CoordinatedHeavyStrikeEffect : IRogueEffect, IOnMeleeHit, IResettableRuntimeListener {
    /// <summary>
    /// Holds the most recent full-charge hitter and time per enemy instance id. _enemyCooldowns
    /// holds the time at which each enemy can trigger again.
    /// </summary>
    private readonly Dictionary<ulong, LastFullChargeHit> _lastHits = new();
    private readonly Dictionary<ulong, float> _enemyCooldowns = new();
    private bool _active;

    public string Type => "CoordinatedHeavyStrike";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        _active = true;
        RogueGameplayRuntime.CoordinatedHeavyStrikeActive = true;
        RogueLogger.Info("[CoordinatedHeavyStrike] Skeleton armed. Full-charge ally melee window=3s cooldown=8s.");
    }

    public void OnMeleeHit(MeleeHitContext context) {
        if (!_active || !context.IsFullCharge)
            return;

        // For example, player A hits at 10.0 and player B at 12.5. The gap of 2.5 is within 3
        // seconds and there is no cooldown, so it triggers and the enemy is locked until 20.5.
        // Repeated hits by the same player never trigger.
        if (_lastHits.TryGetValue(context.EnemyInstanceId, out var previous) &&
            previous.PlayerId != context.AttackerPlayerId &&
            context.Timestamp - previous.Timestamp <= 3f &&
            (!_enemyCooldowns.TryGetValue(context.EnemyInstanceId, out var readyAt) || context.Timestamp >= readyAt)) {
            _enemyCooldowns[context.EnemyInstanceId] = context.Timestamp + 8f;
            RogueLogger.Info($"[CoordinatedHeavyStrike] Would deal 20% max-health bonus damage to enemy {context.EnemyInstanceId}.");
        }

        // Recorded after the check for every full-charge hit, so the next comparison is always
        // against the latest hitter.
        _lastHits[context.EnemyInstanceId] = new LastFullChargeHit(context.AttackerPlayerId, context.Timestamp);
    }

    public void ResetRuntimeState() {
        _active = false;
        _lastHits.Clear();
        _enemyCooldowns.Clear();
    }

    private readonly struct LastFullChargeHit {
        public LastFullChargeHit(ulong playerId, float timestamp) {
            PlayerId = playerId;
            Timestamp = timestamp;
        }

        public ulong PlayerId { get; }
        public float Timestamp { get; }
    }
}
