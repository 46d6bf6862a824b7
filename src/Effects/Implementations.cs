/*
 * Two card effect handlers: one only logs a warning naming the card and the hook it is waiting
 * for, leaving the state untouched; the other builds a configuration from the effect's parameters
 * and arms a runtime ability for the local player.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime.ActiveSkills;

namespace QualeTra.Effects {
    public sealed class HookPendingEffect : IRogueEffect {
        private readonly string _missingHook;

        public HookPendingEffect(string type, string missingHook) {
            Type = type;
            _missingHook = missingHook;
        }

        public string Type { get; }

        public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
            RogueLogger.Warning("[" + Type + "] Card '" + RogueLocalization.DisplayName(sourceCard) + "' is selectable and recorded, but gameplay is waiting for hook: " + _missingHook + ".");
        }
    }
    public sealed class ForbiddenAgitationEffect : IRogueEffect {
        public string Type => "ForbiddenAgitation";

        public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state) {
            // Each tunable falls back to its default when its key is missing or holds a
            // non-numeric value, e.g. no DurationSeconds gives 10 seconds; MoveSpeedPercent is
            // fixed at 0 rather than read from the card.
            RogueForbiddenAgitationRuntime.ArmForLocalPlayer(new RogueForbiddenAgitationConfig {
                Duration = EffectParameters.GetFloat(effect, "DurationSeconds", 10f),
                Cooldown = EffectParameters.GetFloat(effect, "CooldownSeconds", 60f),
                Range = EffectParameters.GetFloat(effect, "Range", 30f),
                Damage = EffectParameters.GetFloat(effect, "DamagePerAttack", 10f),
                AttacksPerSecond = EffectParameters.GetFloat(effect, "AttacksPerSecond", 15f),
                HealPerHit = EffectParameters.GetFloat(effect, "HealPerHit", 5f),
                MoveSpeedPercent = 0f
            });
        }
    }
}
