using QualeTra.Data;
using QualeTra.Runtime;
using QualeTra.Core;

namespace QualeTra.Effects;

/// <summary>
/// Bone Chill Mark: re-marking tagged enemies forces a stagger; same enemy is restricted by a per-enemy cooldown.
/// </summary>
public sealed class BoneChillMarkEffect : IRogueEffect
{
    /// <summary>
    /// Registers the effect type as owned by the local player before the runtime flag and its
    /// tuning are set.
    /// </summary>
    public string Type => "BoneChillMark";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.BoneChillMarkActive = true;
        // A lower cooldown lets the same enemy be staggered more often by re-marking; the log
        // prints it with at most one decimal.
        RogueGameplayRuntime.BoneChillMarkCooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", 3f);
        RogueLogger.Info($"[BoneChillMark] Armed. Re-marking tagged enemies forces stagger every {RogueGameplayRuntime.BoneChillMarkCooldownSeconds:0.#}s per enemy.");
    }
}
