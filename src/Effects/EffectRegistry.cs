/*
 * A case-insensitive table from effect type names to handlers that runs the matching handler for a
 * card effect and warns about and skips unknown types. By default it registers only the five
 * LogOnlyEffect names. Unlike CardEffectDispatcher, it never connects handlers to an event
 * dispatcher, so listener handlers added here get no events.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;

namespace QualeTra.Effects;

public sealed class EffectRegistry {
    private readonly Dictionary<string, IRogueEffect> _effects = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterDefaults() {
        Register(new LogOnlyEffect("LogOnly"));
        Register(new LogOnlyEffect("AddCardToState"));
        Register(new LogOnlyEffect("ModifyMoveSpeed"));
        Register(new LogOnlyEffect("RestoreHealth"));
        Register(new LogOnlyEffect("AddCurrency"));
    }

    public void Register(IRogueEffect effect) {
        _effects[effect.Type] = effect;
    }

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
        if (!_effects.TryGetValue(effect.Type, out var handler)) {
            RogueLogger.Warning($"No effect handler registered for '{effect.Type}' on card {sourceCard.PersistentID}:{Localization.RogueLocalization.DisplayName(sourceCard)}.");
            return;
        }

        handler.Apply(effect, sourceCard, state);
    }
}
