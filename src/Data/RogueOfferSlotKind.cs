namespace QualeTra.Data
{
    /// <summary>
    /// Kind of one slot in a reward offer; RogueRewardPool plans the slots around the current tool
    /// and fills each with a card that fits it. Any fits every card.
    /// </summary>
    public enum RogueOfferSlotKind
    {
        Any,
        General,
        GeneralMechanic,
        GeneralHigh,
        ToolFoundation,
        ToolBranch,
        ToolUltimate
    }
}
