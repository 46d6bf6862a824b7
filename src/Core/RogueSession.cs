using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Data;
using QualeTra.Effects;
using QualeTra.Runtime;

namespace QualeTra.Core;

/// <summary>
/// Drives the reward side of a run on top of a RogueState: earning choices (kill charge, landing
/// reward, warden events), drawing offers from the card database, one reroll per choice, taking a
/// card (which applies its effects through CardEffectDispatcher) and clearing the run.
/// Methods that can't do their work return false or an empty array and leave the warning to the
/// caller. Earning is host-only; clients receive progress through RogueState.ApplyHostRewardProgress.
/// </summary>
public sealed class RogueSession
{
    private readonly CardEffectDispatcher _effects;
    private Random _random;

    public RogueSession(RogueState state, CardEffectDispatcher effects)
    {
        State = state ?? throw new ArgumentNullException(nameof(state));
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
    }

    public RogueState State { get; }

    public bool CanOpenRewardChoice => State.RewardChoicesAvailable > 0;

    /// <summary>
    /// True while a choice is open with an offer on the table, an earned choice is still left and
    /// this choice has not been rerolled yet.
    /// </summary>
    public bool CanRerollCurrentRewardChoice =>
        State.RewardChoiceInProgress
        && State.RewardOffer.Count > 0
        && !State.RewardOfferRerolled
        && State.RewardChoicesAvailable > 0;

    /// <summary>
    /// Starts the run's reward state once: a non-zero seed that also seeds the draws. Does nothing
    /// while a run is already started (or the host's seed was adopted).
    /// </summary>
    public void EnsureStarted()
    {
        if (State.Seed != 0)
        {
            return;
        }

        var seed = 0;
        while (seed == 0)
        {
            seed = Environment.TickCount ^ Guid.NewGuid().GetHashCode();
        }

        State.Start(seed);
        _random = new Random(seed);
        RogueLogger.Info($"Rogue session started. Seed={seed}.");
    }

    /// <summary>
    /// Adds kill charge. Returns false (nothing changed) for charge of 0 or less. completedCharges
    /// counts how many reward choices this charge completed.
    /// </summary>
    public bool AddRewardCharge(int charge, string reason, out int completedCharges)
    {
        completedCharges = 0;
        if (charge <= 0)
        {
            return false;
        }

        EnsureStarted();
        completedCharges = State.AddCharge(charge);
        if (completedCharges > 0)
        {
            OnRewardChoicesEarned(completedCharges, reason);
        }

        return true;
    }

    /// <summary>
    /// Grants the landing reward. Returns false when it was already granted this run or count is
    /// not positive.
    /// </summary>
    public bool GrantLandingRewardChoices(int count)
    {
        if (count <= 0 || State.LandingRewardChoicesGranted)
        {
            return false;
        }

        EnsureStarted();
        State.MarkLandingRewardGranted();
        return GrantRewardChoices(count, "LandingReward");
    }

    /// <summary>Grants reward choices from an outside source. Returns false when count is not positive.</summary>
    public bool GrantRewardChoices(int count, string reason)
    {
        if (count <= 0)
        {
            return false;
        }

        EnsureStarted();
        State.EarnChoices(count);
        OnRewardChoicesEarned(count, reason);
        return true;
    }

    /// <summary>
    /// Opens a reward choice: clears any earlier offer and gives this choice its reroll. Nothing is
    /// spent until a card is taken.
    /// </summary>
    public void BeginRewardChoice()
    {
        State.BeginRewardChoice();
    }

    /// <summary>
    /// Draws the offer for the open reward choice. Empty when no choice is available or the pool
    /// has no fitting card.
    /// </summary>
    public RogueCard[] PickRewards(RogueCardDatabase cards, int count, RogueRewardPoolContext context)
    {
        if (cards == null || count <= 0 || !CanOpenRewardChoice)
        {
            return Array.Empty<RogueCard>();
        }

        if (!State.RewardChoiceInProgress)
        {
            State.BeginRewardChoice();
        }

        var picked = cards.PickRandom(count, GetRandom(), State.SelectedCards, context);
        State.SetRewardOffer(picked, rerolled: false);
        return picked;
    }

    /// <summary>
    /// Replaces the current offer with cards not in it. Empty when this choice can't be rerolled
    /// or no other card fits; the reroll is only used up when a new offer was drawn.
    /// </summary>
    public RogueCard[] TryRerollRewards(RogueCardDatabase cards, int count, RogueRewardPoolContext context)
    {
        if (cards == null || count <= 0 || !CanRerollCurrentRewardChoice)
        {
            return Array.Empty<RogueCard>();
        }

        var skipped = State.RewardOffer.Select(card => card.PersistentID).ToArray();
        var picked = cards.PickRandom(count, GetRandom(), State.SelectedCards, context, skipped);
        if (picked.Length == 0)
        {
            return picked;
        }

        State.SetRewardOffer(picked, rerolled: true);
        return picked;
    }

    /// <summary>
    /// Draws cards for a free draw (tool profession). It spends nothing and can be repeated, so it
    /// leaves the open reward choice alone.
    /// </summary>
    public RogueCard[] PickFreeRewards(RogueCardDatabase cards, int count, RogueRewardPoolContext context)
    {
        if (cards == null || count <= 0)
        {
            return Array.Empty<RogueCard>();
        }

        return cards.PickRandom(count, GetRandom(), State.SelectedCards, context);
    }

    /// <summary>
    /// Takes a card. With includeDraw (an earned reward choice) one available choice is spent and
    /// RewardCardsDrawn rises; without a choice left the pick is refused. Free and developer picks
    /// pass includeDraw false and spend nothing. The card is added once per stack up to MaxStacks,
    /// then its effects are applied.
    /// </summary>
    public void SelectReward(RogueCard card, bool includeDraw = true)
    {
        if (card == null)
        {
            return;
        }

        if (includeDraw)
        {
            if (State.RewardChoicesAvailable <= 0)
            {
                RogueLogger.Warning($"Ignored reward selection of card {card.PersistentID} because no reward choice is available.");
                return;
            }

            State.ConsumeRewardChoice();
        }

        var maxStacks = Math.Max(1, card.MaxStacks);
        if (State.CountStacks(card.PersistentID) >= maxStacks)
        {
            RogueLogger.Warning($"Card {card.PersistentID}:{Localization.RogueLocalization.DisplayName(card)} is already owned at its stack limit {maxStacks}; it is not added again.");
            return;
        }

        State.AddCard(card);
        ApplyCardEffects(card);
        try
        {
            RogueProfessionRuntime.NotifyCardSelected(card);
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"Profession notification failed for card {card.PersistentID}.", ex);
        }

        RogueLogger.Info($"Selected card {card.PersistentID}:{Localization.RogueLocalization.DisplayName(card)}. Draw={includeDraw} Owned={State.SelectedCards.Count} CardsDrawn={State.RewardCardsDrawn} ChoicesAvailable={State.RewardChoicesAvailable}.");
    }

    /// <summary>
    /// Applies the effects of every owned card again, e.g. after the level runtime was cleared.
    /// Works on a copy, since an effect may remove its own card while applying.
    /// </summary>
    public void ReapplyRuntimeEffects()
    {
        var cards = State.SelectedCards.ToArray();
        foreach (var card in cards)
        {
            ApplyCardEffects(card);
        }

        RogueLogger.Info($"Reapplied runtime effects of {cards.Length} card(s).");
    }

    /// <summary>Clears the run's cards, charge and choices; the next run starts with a new seed.</summary>
    public void ClearForExpeditionExit()
    {
        State.Clear();
        _random = null;
    }

    private void ApplyCardEffects(RogueCard card)
    {
        foreach (var effect in card.Effects.ToArray())
        {
            try
            {
                _effects.Apply(effect, card, State);
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"Card effect '{effect.Type}' of card {card.PersistentID} failed to apply.", ex);
            }
        }
    }

    /// <summary>
    /// Reward choices raise enemy escalation by one stack each and give a tool-profession player
    /// extra free draws; clients do the same from the host's TotalRewardChoicesEarned.
    /// </summary>
    private void OnRewardChoicesEarned(int count, string reason)
    {
        try
        {
            RogueGameplayRuntime.AddRewardEscalationStacks(count, reason);
            RogueToolProfessionRuntime.OnRewardChoicesGranted(count);
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"Reward escalation update failed after {count} reward choice(s) from {reason}.", ex);
        }

        RogueLogger.Info($"Earned {count} reward choice(s) from {reason}. Available={State.RewardChoicesAvailable} TotalEarned={State.TotalRewardChoicesEarned}.");
    }

    private Random GetRandom()
    {
        return _random ??= new Random(State.Seed != 0 ? State.Seed : Environment.TickCount);
    }
}
