/*
 * Holds one reward card as read from JSON by RogueCardDatabase.ToCard or built as a fallback card:
 * the localized names and descriptions, the pool and stacking fields, the tool and tag
 * requirements, and the effect list. ToCard sets every property, so the initial values here matter
 * only for cards created in code.
 */
using System.Collections.Generic;

namespace QualeTra.Data;

public sealed class RogueCard
{
    public int PersistentID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Name_zh { get; set; } = string.Empty;
    public string Name_en { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Description_zh { get; set; } = string.Empty;
    public string Description_en { get; set; } = string.Empty;
    public string Rarity { get; set; } = "Common";
    public List<string> Tags { get; set; } = new();
    public string CardRole { get; set; } = string.Empty;
    public string Archetype { get; set; } = string.Empty;
    public int PowerCost { get; set; } = 1;
    public List<string> ExclusiveGroups { get; set; } = new();
    public int MaxStacks { get; set; } = 1;
    public bool Disabled { get; set; }
    public float SelectionWeight { get; set; } = 1.0f;
    /// <summary>
    /// True only when the source JSON had a SelectionWeight key, so an explicit weight of 1.0 can
    /// be told apart from the default.
    /// </summary>
    public bool HasSelectionWeight { get; set; }
    public string RequiredTool { get; set; } = string.Empty;
    public string RequiredOwnedTag { get; set; } = string.Empty;
    public int RequiredOwnedTagCount { get; set; }
    public List<RogueCardEffect> Effects { get; set; } = new();
}
