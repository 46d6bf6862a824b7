/*
 * Turns on the Blood Debt corruption by setting a shared static flag in RogueGameplayRuntime and,
 * when the run's intro UI has already been shown, starting the drain right away at the current
 * Unity time.
 */
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;
using QualeTra.Runtime;

namespace QualeTra.Corruption
{
    /// <summary>
    /// Blood Debt: passive HP drain.
    /// </summary>
    public sealed class BloodDebtCorruptionEffect : ICorruptionEffect
    {
        public string CorruptionId => "corruption_blood_debt";

        public void Activate(CorruptionCard card, RogueRunState state, RogueEventDispatcher events, RogueModifierRegistry modifiers)
        {
            RogueGameplayRuntime.BloodDebtActive = true;

            // If the run has already started, enable drain immediately.
            if (state.HasShownIntroUi)
            {
                // Time.time becomes the drain's starting point; before the intro UI is shown,
                // Activate only sets the flag.
                RogueGameplayRuntime.EnableBloodDebtDrain(UnityEngine.Time.time);
            }

            RogueLogger.Info("Activated Blood Debt: runtime bleed and participant kill-heal are handled by RogueGameplayRuntime.");
        }
    }
}
