using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QualeTra.Data;

namespace QualeTra.Core;

/// <summary>
/// The run's card state: the cards owned so far, reward charge, reward choices and draws, and the
/// offer of the reward choice in progress. Readers (effects, runtimes, HUD, network sync) use the
/// getters; RogueSession changes the rest through the internal methods. Every change raises
/// Version, which the HUD and the network snapshot use to notice changes.
/// </summary>
public sealed class RogueState
{
    /// <summary>Charge needed for the first reward choice of a run.</summary>
    internal const int BaseRewardChargeRequired = 30;
    /// <summary>Each completed charge raises the next requirement by this much ...</summary>
    internal const int RewardChargeRequiredStep = 10;
    /// <summary>... up to this cap.</summary>
    internal const int MaxRewardChargeRequired = 100;

    private readonly List<RogueCard> _selectedCards = new();
    private readonly List<RogueCard> _rewardOffer = new();

    /// <summary>
    /// 0 means no run has started (no reward state yet); it is never broadcast.
    /// </summary>
    public int Seed { get; private set; }
    public int Version { get; private set; }

    /// <summary>
    /// Owned cards in the order they were taken. A card with MaxStacks above 1 can appear more than
    /// once, one entry per stack.
    /// </summary>
    public IReadOnlyList<RogueCard> SelectedCards => _selectedCards;

    /// <summary>Cards taken through earned reward choices (free and developer picks don't count).</summary>
    public int RewardCardsDrawn { get; private set; }
    public int RewardCharge { get; private set; }
    public int RewardChargeRequired { get; private set; } = BaseRewardChargeRequired;

    /// <summary>
    /// Every reward choice earned this run: completed charges, the landing reward and warden
    /// events. The host sends it to clients.
    /// </summary>
    public int TotalRewardChoicesEarned { get; private set; }

    /// <summary>Reward choices this player has spent on a card. Kept locally, never synced.</summary>
    public int RewardChoicesConsumed { get; private set; }

    /// <summary>Earned minus spent, never below 0.</summary>
    public int RewardChoicesAvailable => Math.Max(0, TotalRewardChoicesEarned - RewardChoicesConsumed);

    public bool LandingRewardChoicesGranted { get; private set; }

    /// <summary>True between RogueSession.BeginRewardChoice and the pick that spends the choice.</summary>
    public bool RewardChoiceInProgress { get; private set; }

    /// <summary>Cards currently offered for the reward choice in progress; empty otherwise.</summary>
    public IReadOnlyList<RogueCard> RewardOffer => _rewardOffer;

    public bool RewardOfferRerolled { get; private set; }

    public int CountStacks(int persistentId)
    {
        return _selectedCards.Count(card => card.PersistentID == persistentId);
    }

    /// <summary>
    /// Removes one copy of the card. Returns false when no copy is owned, so callers can loop to
    /// remove every copy.
    /// </summary>
    public bool RemoveCardByPersistentId(int persistentId)
    {
        var index = _selectedCards.FindIndex(card => card.PersistentID == persistentId);
        if (index < 0)
        {
            return false;
        }

        _selectedCards.RemoveAt(index);
        Touch();
        return true;
    }

    /// <summary>
    /// A client takes over the host's reward progress. Choices spent stay local; a different seed
    /// means a different run, so the spent count starts again. A zero seed (no host run) is
    /// ignored. Returns true when anything changed.
    /// </summary>
    public bool ApplyHostRewardProgress(int seed, bool landingRewardChoicesGranted, int rewardCharge, int rewardChargeRequired, int totalRewardChoicesEarned)
    {
        if (seed == 0)
        {
            return false;
        }

        rewardCharge = Math.Max(0, rewardCharge);
        rewardChargeRequired = Math.Max(1, rewardChargeRequired);
        totalRewardChoicesEarned = Math.Max(0, totalRewardChoicesEarned);
        if (Seed == seed
            && LandingRewardChoicesGranted == landingRewardChoicesGranted
            && RewardCharge == rewardCharge
            && RewardChargeRequired == rewardChargeRequired
            && TotalRewardChoicesEarned == totalRewardChoicesEarned)
        {
            return false;
        }

        if (Seed != seed)
        {
            RewardChoicesConsumed = 0;
            Seed = seed;
        }

        LandingRewardChoicesGranted = landingRewardChoicesGranted;
        RewardCharge = rewardCharge;
        RewardChargeRequired = rewardChargeRequired;
        TotalRewardChoicesEarned = totalRewardChoicesEarned;
        if (RewardChoicesAvailable <= 0)
        {
            EndRewardChoice();
        }

        Touch();
        return true;
    }

    internal void Start(int seed)
    {
        Seed = seed;
        Touch();
    }

    /// <summary>
    /// Adds charge and turns every full requirement into an earned choice; the requirement grows
    /// after each completion. Returns how many choices were completed.
    /// </summary>
    internal int AddCharge(int amount)
    {
        var completed = 0;
        RewardCharge += amount;
        while (RewardCharge >= RewardChargeRequired)
        {
            RewardCharge -= RewardChargeRequired;
            completed++;
            RewardChargeRequired = Math.Min(MaxRewardChargeRequired, RewardChargeRequired + RewardChargeRequiredStep);
        }

        EarnChoices(completed);
        return completed;
    }

    internal void EarnChoices(int count)
    {
        TotalRewardChoicesEarned += count;
        Touch();
    }

    internal void MarkLandingRewardGranted()
    {
        LandingRewardChoicesGranted = true;
        Touch();
    }

    internal void BeginRewardChoice()
    {
        EndRewardChoice();
        RewardChoiceInProgress = true;
        Touch();
    }

    internal void SetRewardOffer(IEnumerable<RogueCard> cards, bool rerolled)
    {
        _rewardOffer.Clear();
        _rewardOffer.AddRange(cards);
        if (rerolled)
        {
            RewardOfferRerolled = true;
        }

        Touch();
    }

    /// <summary>Spends one earned choice on a drawn card and closes the choice in progress.</summary>
    internal void ConsumeRewardChoice()
    {
        RewardChoicesConsumed++;
        RewardCardsDrawn++;
        EndRewardChoice();
        Touch();
    }

    internal void AddCard(RogueCard card)
    {
        _selectedCards.Add(card);
        Touch();
    }

    /// <summary>Back to the state of a run that has not started. Version keeps counting up.</summary>
    internal void Clear()
    {
        _selectedCards.Clear();
        Seed = 0;
        RewardCardsDrawn = 0;
        RewardCharge = 0;
        RewardChargeRequired = BaseRewardChargeRequired;
        TotalRewardChoicesEarned = 0;
        RewardChoicesConsumed = 0;
        LandingRewardChoicesGranted = false;
        EndRewardChoice();
        Touch();
    }

    public string Dump()
    {
        var builder = new StringBuilder();
        builder.AppendLine("RogueState dump:");
        builder.AppendLine($"  Seed={Seed} Version={Version}");
        builder.AppendLine($"  RewardCharge={RewardCharge}/{RewardChargeRequired} ChoicesAvailable={RewardChoicesAvailable} Earned={TotalRewardChoicesEarned} Spent={RewardChoicesConsumed} CardsDrawn={RewardCardsDrawn} LandingGranted={LandingRewardChoicesGranted}");
        builder.AppendLine($"  ChoiceInProgress={RewardChoiceInProgress} Rerolled={RewardOfferRerolled} Offer={(_rewardOffer.Count == 0 ? "(none)" : string.Join(", ", _rewardOffer.Select(card => card.PersistentID)))}");
        builder.Append($"  Cards ({_selectedCards.Count}):");
        if (_selectedCards.Count == 0)
        {
            builder.Append(" (none)");
        }

        foreach (var group in _selectedCards.GroupBy(card => card.PersistentID))
        {
            var card = group.First();
            var stacks = group.Count();
            builder.AppendLine();
            builder.Append($"    {card.PersistentID}:{Localization.RogueLocalization.DisplayName(card)} [{card.Rarity}]{(stacks > 1 ? $" x{stacks}" : string.Empty)} Effects={string.Join(",", card.Effects.Select(effect => effect.Type))}");
        }

        return builder.ToString();
    }

    public override string ToString()
    {
        return $"RogueState(Seed={Seed}, Version={Version}, Cards={_selectedCards.Count}, Charge={RewardCharge}/{RewardChargeRequired}, Choices={RewardChoicesAvailable}, Drawn={RewardCardsDrawn})";
    }

    private void EndRewardChoice()
    {
        RewardChoiceInProgress = false;
        RewardOfferRerolled = false;
        _rewardOffer.Clear();
    }

    private void Touch()
    {
        Version++;
    }
}
