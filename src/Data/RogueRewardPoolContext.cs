/*
 * Carries per-draw settings passed through to RogueRewardPool, and decides through IsToolAvailable
 * whether a card fits the current tool.
 */
using System;
using System.Collections.Generic;

namespace QualeTra.Data;

public sealed class RogueRewardPoolContext
{
    public int DrawNumber { get; set; }
    public string CurrentToolArchetype { get; set; } = string.Empty;
    public bool ToolOnly { get; set; }
    public bool IgnoreCurrentTool { get; set; }
    public Func<RogueCard, bool>? ToolAvailabilityPredicate { get; set; }
    public Func<RogueCard, IReadOnlyList<RogueCard>, bool>? AdditionalAvailabilityPredicate { get; set; }
    public Action<string>? DebugLog { get; set; }

    internal string NormalizedCurrentToolArchetype => RogueRewardCardRules.NormalizeArchetype(CurrentToolArchetype);

    /// <summary>
    /// The checks run in order. ToolOnly rejects non-profession cards. A card with RequiredTool
    /// passes when IgnoreCurrentTool is set or no ToolAvailabilityPredicate exists; otherwise the
    /// predicate decides. Cards without a tool archetype pass. Otherwise IgnoreCurrentTool passes,
    /// a blank current tool passes only when no predicate is set, and a set tool must match the
    /// card's normalized archetype, ignoring case.
    /// </summary>
    internal bool IsToolAvailable(RogueCard card)
    {
        if (ToolOnly && !RogueRewardCardRules.IsToolProfessionCard(card))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(card.RequiredTool))
        {
            return IgnoreCurrentTool || ToolAvailabilityPredicate == null || ToolAvailabilityPredicate(card);
        }

        string archetype = RogueRewardCardRules.GetEffectiveArchetype(card);
        if (!RogueRewardCardRules.IsToolArchetype(archetype))
        {
            return true;
        }

        string current = NormalizedCurrentToolArchetype;
        if (IgnoreCurrentTool)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return ToolAvailabilityPredicate == null;
        }

        return string.Equals(current, RogueRewardCardRules.NormalizeArchetype(archetype), StringComparison.OrdinalIgnoreCase);
    }

    internal void Log(string message)
    {
        DebugLog?.Invoke(message);
    }
}
