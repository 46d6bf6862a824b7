/*
 * Builds a randomized card reward offer from a catalog, taking the player's owned cards and the
 * current draw context into account. PickRandom turns the requested count into a list of slot
 * kinds, then fills each slot in turn. Each card goes through a slot filter, a per-card
 * eligibility check against owned and excluded cards, a conflict check against cards already in
 * the offer, and a weight calculation. It then draws one card by weight. After all slots are
 * filled, a last pass may swap the final card for a general one. RogueCardEligibility holds the
 * owned-card state for one draw so that every slot reuses it.
 */
using QualeTra.Localization;
using QualeTra.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualeTra.Data
{
    public static class RogueRewardPool
    {
        /// <summary>
        /// Convenience overload that wraps the optional availability predicate in a fresh context,
        /// so every other context setting keeps its default value.
        /// </summary>
        public static RogueCard[] PickRandom(IReadOnlyList<RogueCard> cards, int count, Random random, IReadOnlyList<RogueCard> ownedCards = null, Func<RogueCard, IReadOnlyList<RogueCard>, bool> availabilityPredicate = null, IEnumerable<int> excludedPersistentIds = null)
        {
            var context = new RogueRewardPoolContext
            {
                AdditionalAvailabilityPredicate = availabilityPredicate
            };
            return PickRandom(cards, count, random, ownedCards, context, excludedPersistentIds);
        }

        public static RogueCard[] PickRandom(IReadOnlyList<RogueCard> cards, int count, Random random, IReadOnlyList<RogueCard> ownedCards, RogueRewardPoolContext context, IEnumerable<int> excludedPersistentIds = null)
        {
            // An empty catalog or a non-positive count returns an empty array before any logging
            // or context work is done.
            if (cards.Count == 0 || count <= 0)
            {
                return Array.Empty<RogueCard>();
            }

            // A null context is replaced so the later property reads and Log calls need no null
            // checks.
            context = context ?? new RogueRewardPoolContext();
            ownedCards = ownedCards ?? Array.Empty<RogueCard>();
            // Owned IDs are hashed once per draw so that Evaluate can test ownership per candidate
            // without scanning the owned list.
            var ownedIds = new HashSet<int>(ownedCards.Select(card => card.PersistentID));
            var excludedIds = excludedPersistentIds == null
                ? new HashSet<int>()
                : new HashSet<int>(excludedPersistentIds);
            var eligibility = new RogueCardEligibility(ownedCards, ownedIds, excludedIds, context);
            var weightCalculator = new RogueCardWeightCalculator(ownedCards);
            // The capacity is only a hint; slots that find no candidate add nothing, so the result
            // can hold fewer cards than count.
            var picked = new List<RogueCard>(Math.Min(count, cards.Count));
            // Reject keys are compared case-insensitively and shared across every candidate build
            // in this draw, so one card/reason pair is logged at most once.
            var loggedRejects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LogDrawHeader(ownedCards, context);

            // Slots are filled in order, and each pick is passed to later slots as pickedCards, so
            // earlier choices narrow the conflict checks for the slots that follow.
            foreach (RogueOfferSlotKind slot in ResolveOfferSlots(count, ownedCards, context))
            {
                RogueCard selected = PickForSlot(cards, slot, random, ownedCards, picked, eligibility, weightCalculator, context, loggedRejects);
                if (selected != null)
                {
                    picked.Add(selected);
                }
            }

            // Runs only after all slots are filled, because it decides whether the finished offer
            // lacks a general card and may overwrite its last entry.
            EnsureGeneralCardIfNeeded(cards, random, ownedCards, picked, eligibility, weightCalculator, context, loggedRejects);

            context.Log("[CardDraw] Result=" + string.Join(" / ", picked.Select(card => $"{card.PersistentID}:{RogueLocalization.DisplayName(card)}")));
            return picked.Take(count).ToArray();
        }

        private static RogueCard PickForSlot(IReadOnlyList<RogueCard> cards, RogueOfferSlotKind slot, Random random, IReadOnlyList<RogueCard> ownedCards, IReadOnlyList<RogueCard> pickedCards, RogueCardEligibility eligibility, RogueCardWeightCalculator weightCalculator, RogueRewardPoolContext context, HashSet<string> loggedRejects)
        {
            // Tries the slot-specific filter first. If nothing survives, the slot falls back to
            // the unrestricted Any filter, so a narrow slot kind does not leave the offer short
            // when other cards qualify.
            List<WeightedCard> candidates = BuildWeightedCandidates(cards, slot, ownedCards, pickedCards, eligibility, weightCalculator, context, loggedRejects);
            if (candidates.Count == 0 && slot != RogueOfferSlotKind.Any)
            {
                candidates = BuildWeightedCandidates(cards, RogueOfferSlotKind.Any, ownedCards, pickedCards, eligibility, weightCalculator, context, loggedRejects);
            }

            if (candidates.Count == 0)
            {
                // Returning null here lets the caller skip the slot, so the offer simply shrinks.
                context.Log($"[CardDraw] Slot={slot} empty after eligibility and conflict checks.");
                return null;
            }

            WeightedCard selected = PickWeighted(candidates, random);
            context.Log($"[CardDraw] Slot={slot} selected {selected.Card.PersistentID}:{RogueLocalization.DisplayName(selected.Card)} finalWeight={selected.Weight:0.###} reason={selected.Reason}");
            return selected.Card;
        }

        /// <summary>
        /// Checks run in order from cheapest to most specific: slot match, then eligibility, then
        /// conflict with the offer being built, then weight. Only the last three are logged as
        /// rejections, and the first failure ends the checks for that card.
        /// </summary>
        private static List<WeightedCard> BuildWeightedCandidates(IReadOnlyList<RogueCard> cards, RogueOfferSlotKind slot, IReadOnlyList<RogueCard> ownedCards, IReadOnlyList<RogueCard> pickedCards, RogueCardEligibility eligibility, RogueCardWeightCalculator weightCalculator, RogueRewardPoolContext context, HashSet<string> loggedRejects)
        {
            var candidates = new List<WeightedCard>();
            foreach (RogueCard card in cards)
            {
                if (!MatchesSlot(card, slot, ownedCards, context))
                {
                    continue;
                }

                RogueCardEligibilityResult eligibilityResult = eligibility.Evaluate(card);
                if (!eligibilityResult.IsEligible)
                {
                    LogRejectedCandidate(context, loggedRejects, card, eligibilityResult.Reason);
                    continue;
                }

                // Unlike Evaluate, this depends on pickedCards, so the same card can pass for one
                // slot and be rejected for the next.
                string conflictReason = RogueCardEligibility.GetOfferConflictReason(card, pickedCards, ownedCards, context);
                if (!string.IsNullOrWhiteSpace(conflictReason))
                {
                    LogRejectedCandidate(context, loggedRejects, card, conflictReason);
                    continue;
                }

                float weight = weightCalculator.Calculate(card, context, out string reason);
                // Cards whose weight comes out as zero or negative are dropped here, so every
                // candidate handed to PickWeighted has a positive weight.
                if (weight <= 0f)
                {
                    LogRejectedCandidate(context, loggedRejects, card, "finalWeight <= 0");
                    continue;
                }

                candidates.Add(new WeightedCard(card, weight, reason));
            }

            return candidates;
        }

        /// <summary>
        /// Ensures an offer of two or more cards holds at least one general offer card by replacing
        /// the last picked card. An offer with fewer than two cards, or one that already has a
        /// general card, is left unchanged. If no general candidate qualifies, the offer is also
        /// kept as drawn.
        /// </summary>
        private static void EnsureGeneralCardIfNeeded(IReadOnlyList<RogueCard> cards, Random random, IReadOnlyList<RogueCard> ownedCards, List<RogueCard> pickedCards, RogueCardEligibility eligibility, RogueCardWeightCalculator weightCalculator, RogueRewardPoolContext context, HashSet<string> loggedRejects)
        {
            if (pickedCards.Count < 2 || pickedCards.Any(RogueRewardCardRules.IsGeneralOfferCard))
            {
                return;
            }

            // Conflicts are checked against every picked card except the last. The card about to
            // be replaced therefore cannot block its own replacement, for example through a shared
            // exclusive group.
            List<WeightedCard> candidates = BuildWeightedCandidates(cards, RogueOfferSlotKind.General, ownedCards, pickedCards.Take(Math.Max(0, pickedCards.Count - 1)).ToArray(), eligibility, weightCalculator, context, loggedRejects);
            if (candidates.Count == 0)
            {
                return;
            }

            WeightedCard replacement = PickWeighted(candidates, random);
            int replaceIndex = pickedCards.Count - 1;
            RogueCard replaced = pickedCards[replaceIndex];
            pickedCards[replaceIndex] = replacement.Card;
            context.Log($"[CardDraw] Replaced {replaced.PersistentID}:{RogueLocalization.DisplayName(replaced)} with general card {replacement.Card.PersistentID}:{RogueLocalization.DisplayName(replacement.Card)} to keep one non-tool option.");
        }

        /// <summary>
        /// Roulette-wheel selection: each candidate occupies a span of the total equal to its
        /// weight, floored at 0.001. For example, with weights 2, 1 and 1 the total is 4. A roll of
        /// 2.5 passes the cursor at 2, stops at 3, and returns the second candidate.
        /// </summary>
        private static WeightedCard PickWeighted(IReadOnlyList<WeightedCard> candidates, Random random)
        {
            float totalWeight = candidates.Sum(candidate => Math.Max(0.001f, candidate.Weight));
            double roll = random.NextDouble() * totalWeight;
            double cursor = 0d;
            for (int i = 0; i < candidates.Count; i++)
            {
                cursor += Math.Max(0.001f, candidates[i].Weight);
                if (roll <= cursor)
                {
                    return candidates[i];
                }
            }

            // Reached only if rounding leaves the roll above the final cursor value; the last
            // candidate is returned so a non-empty list always yields a card.
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Maps the player's progress with the current tool archetype to up to three themed slots,
        /// then pads the list with Any slots and trims it to count. For example, a tool with its
        /// foundation owned and one enhancement, with count 4, gives ToolBranch, General,
        /// GeneralHigh, Any. With count 2 the same case gives only the first two.
        /// </summary>
        private static RogueOfferSlotKind[] ResolveOfferSlots(int count, IReadOnlyList<RogueCard> ownedCards, RogueRewardPoolContext context)
        {
            var slots = new List<RogueOfferSlotKind>(Math.Max(0, count));
            // Tool-only draws skip themed slots entirely; the tool-only filter is applied later,
            // in eligibility.
            if (context.ToolOnly)
            {
                while (slots.Count < count)
                {
                    slots.Add(RogueOfferSlotKind.Any);
                }
                return slots.ToArray();
            }

            string archetype = context.NormalizedCurrentToolArchetype;
            bool hasTool = !string.IsNullOrWhiteSpace(archetype);
            bool foundationOwned = hasTool && RogueRewardCardRules.HasOwnedFoundation(ownedCards, archetype);
            int toolEnhancementCount = hasTool ? RogueRewardCardRules.CountOwnedToolEnhancementCards(ownedCards, archetype) : 0;

            // The branch order matters. A missing foundation is checked first, so the
            // three-or-more-enhancements branch is only reached when the foundation is already
            // owned.
            if (hasTool && !foundationOwned)
            {
                slots.Add(RogueOfferSlotKind.ToolFoundation);
                slots.Add(RogueOfferSlotKind.General);
                slots.Add(RogueOfferSlotKind.GeneralMechanic);
            }
            else if (hasTool && toolEnhancementCount >= 3)
            {
                slots.Add(RogueOfferSlotKind.ToolUltimate);
                slots.Add(RogueOfferSlotKind.ToolBranch);
                slots.Add(RogueOfferSlotKind.GeneralHigh);
            }
            else if (hasTool && foundationOwned)
            {
                slots.Add(RogueOfferSlotKind.ToolBranch);
                slots.Add(RogueOfferSlotKind.General);
                slots.Add(RogueOfferSlotKind.GeneralHigh);
            }
            else
            {
                slots.Add(RogueOfferSlotKind.General);
                slots.Add(RogueOfferSlotKind.GeneralMechanic);
                slots.Add(RogueOfferSlotKind.GeneralHigh);
            }

            while (slots.Count < count)
            {
                slots.Add(RogueOfferSlotKind.Any);
            }

            return slots.Take(count).ToArray();
        }

        /// <summary>
        /// Decides whether a card fits a slot kind. Tool slots require the card's normalized
        /// effective archetype to match the current tool case-insensitively, and they then split on
        /// the Foundation and UltimateUpgrade roles. ToolBranch takes current-tool cards that have
        /// neither role.
        /// </summary>
        private static bool MatchesSlot(RogueCard card, RogueOfferSlotKind slot, IReadOnlyList<RogueCard> ownedCards, RogueRewardPoolContext context)
        {
            if (slot == RogueOfferSlotKind.Any)
            {
                return true;
            }

            string archetype = context.NormalizedCurrentToolArchetype;
            string cardArchetype = RogueRewardCardRules.GetEffectiveArchetype(card);
            bool hasTool = !string.IsNullOrWhiteSpace(archetype);
            bool isCurrentToolCard = hasTool && string.Equals(archetype, RogueRewardCardRules.NormalizeArchetype(cardArchetype), StringComparison.OrdinalIgnoreCase);

            // General also admits tool profession cards when the context ignores the current tool.
            // GeneralHigh only excludes tool archetypes and tool cards, so it can match cards that
            // IsGeneralOfferCard would not.
            return slot switch
            {
                RogueOfferSlotKind.ToolFoundation => isCurrentToolCard && RogueRewardCardRules.HasRole(card, "Foundation"),
                RogueOfferSlotKind.ToolBranch => isCurrentToolCard && !RogueRewardCardRules.HasRole(card, "Foundation") && !RogueRewardCardRules.HasRole(card, "UltimateUpgrade"),
                RogueOfferSlotKind.ToolUltimate => isCurrentToolCard && RogueRewardCardRules.HasRole(card, "UltimateUpgrade"),
                RogueOfferSlotKind.General => RogueRewardCardRules.IsGeneralOfferCard(card) || (context.IgnoreCurrentTool && RogueRewardCardRules.IsToolProfessionCard(card)),
                RogueOfferSlotKind.GeneralMechanic => RogueRewardCardRules.IsGeneralOfferCard(card) && (RogueRewardCardRules.HasRole(card, "GeneralMechanic") || RogueRewardCardRules.HasRole(card, "GeneralStat") || RogueRewardCardRules.HasTag(card, "Survival") || RogueRewardCardRules.HasTag(card, "Team") || RogueRewardCardRules.HasTag(card, "Healing") || RogueRewardCardRules.HasTag(card, "Resource")),
                RogueOfferSlotKind.GeneralHigh => !RogueRewardCardRules.IsToolArchetype(cardArchetype) && !RogueRewardCardRules.IsToolCard(card),
                _ => true
            };
        }

        private static void LogDrawHeader(IReadOnlyList<RogueCard> ownedCards, RogueRewardPoolContext context)
        {
            string archetype = string.IsNullOrWhiteSpace(context.NormalizedCurrentToolArchetype) ? "None" : context.NormalizedCurrentToolArchetype;
            // The draw number is shown as at least 1, so a zero or negative DrawNumber still logs
            // as Draw=1.
            context.Log($"[CardDraw] Draw={Math.Max(1, context.DrawNumber)} Tool={archetype}");
            // With no current tool there is no foundation or enhancement state to report, so the
            // header stops after one line.
            if (string.Equals(archetype, "None", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int ownedToolEnhancements = RogueRewardCardRules.CountOwnedToolEnhancementCards(ownedCards, archetype);
            bool foundationOwned = RogueRewardCardRules.HasOwnedFoundation(ownedCards, archetype);
            context.Log($"[CardDraw] OwnedToolEnhancementCount[{archetype}]={ownedToolEnhancements}");
            context.Log($"[CardDraw] ArchetypeFoundation[{archetype}] owned={foundationOwned.ToString().ToLowerInvariant()}");
        }

        private static void LogRejectedCandidate(RogueRewardPoolContext context, HashSet<string> loggedRejects, RogueCard card, string reason)
        {
            // Returns before building the key or display name when debug logging is off. The
            // dedupe set is therefore only filled while logging is active.
            if (context.DebugLog == null)
            {
                return;
            }

            string key = $"{card.PersistentID}:{reason}";
            // HashSet.Add returns false for a key already present. This suppresses repeats across
            // the several candidate passes of one draw: each slot, the Any fallback and the
            // general-card replacement.
            if (!loggedRejects.Add(key))
            {
                return;
            }

            context.Log($"[CardDraw] Candidate={card.PersistentID}:{RogueLocalization.DisplayName(card)} rejected: {reason}");
        }

    }

    /// <summary>
    /// Per-draw eligibility checks that depend only on the card and the owned state, not on the
    /// offer being built. The caller's owned list, ID sets and context are stored by reference.
    /// </summary>
    internal sealed class RogueCardEligibility
    {
        private readonly IReadOnlyList<RogueCard> _ownedCards;
        private readonly HashSet<int> _ownedIds;
        private readonly HashSet<int> _excludedIds;
        private readonly RogueRewardPoolContext _context;

        public RogueCardEligibility(IReadOnlyList<RogueCard> ownedCards, HashSet<int> ownedIds, HashSet<int> excludedIds, RogueRewardPoolContext context)
        {
            _ownedCards = ownedCards;
            _ownedIds = ownedIds;
            _excludedIds = excludedIds;
            _context = context;
        }

        /// <summary>
        /// Returns the first failing rule, in a fixed order, as the rejection reason. Cheap set
        /// lookups come before tag counting, the external predicate and the exclusivity and budget
        /// scans.
        /// </summary>
        public RogueCardEligibilityResult Evaluate(RogueCard card)
        {
            if (card.Disabled)
            {
                return RogueCardEligibilityResult.Rejected("disabled");
            }

            if (_ownedIds.Contains(card.PersistentID))
            {
                return RogueCardEligibilityResult.Rejected("already owned");
            }

            if (_excludedIds.Contains(card.PersistentID))
            {
                return RogueCardEligibilityResult.Rejected("recently skipped offer");
            }

            if (!_context.IsToolAvailable(card))
            {
                return RogueCardEligibilityResult.Rejected("tool mismatch");
            }

            // In a tool-only draw, only tool profession cards pass. HasRequiredOwnedTags relies on
            // this order, because it waives tag requirements for exactly those cards.
            if (_context.ToolOnly && !RogueRewardCardRules.IsToolProfessionCard(card))
            {
                return RogueCardEligibilityResult.Rejected("tool-only draw");
            }

            if (!HasRequiredOwnedTags(card))
            {
                return RogueCardEligibilityResult.Rejected($"required owned tag not met: {card.RequiredOwnedTag} x{card.RequiredOwnedTagCount}");
            }

            if (_context.AdditionalAvailabilityPredicate != null && !_context.AdditionalAvailabilityPredicate(card, _ownedCards))
            {
                return RogueCardEligibilityResult.Rejected("external availability predicate");
            }

            string hardReason = GetOwnedHardExclusiveReason(card, _ownedCards);
            if (!string.IsNullOrWhiteSpace(hardReason))
            {
                return RogueCardEligibilityResult.Rejected(hardReason);
            }

            string budgetReason = GetPowerBudgetHardRejectionReason(card, _ownedCards);
            if (!string.IsNullOrWhiteSpace(budgetReason))
            {
                return RogueCardEligibilityResult.Rejected(budgetReason);
            }

            return RogueCardEligibilityResult.Eligible();
        }

        /// <summary>
        /// Conflicts with the offer under construction: no repeated ID, no shared exclusive group,
        /// at most one ultimate upgrade and at most one active skill. It also caps current-tool
        /// cards and legendaries per offer. The empty string means no conflict.
        /// </summary>
        public static string GetOfferConflictReason(RogueCard card, IReadOnlyList<RogueCard> pickedCards, IReadOnlyList<RogueCard> ownedCards, RogueRewardPoolContext context)
        {
            if (pickedCards.Any(picked => picked.PersistentID == card.PersistentID))
            {
                return "duplicate offer";
            }

            string groupReason = GetGroupConflictReason(card, pickedCards);
            if (!string.IsNullOrWhiteSpace(groupReason))
            {
                return groupReason;
            }

            if (RogueRewardCardRules.HasRole(card, "UltimateUpgrade") && pickedCards.Any(picked => RogueRewardCardRules.HasRole(picked, "UltimateUpgrade")))
            {
                return "offer already contains an ultimate upgrade";
            }

            if (RogueRewardCardRules.IsActiveSkill(card) && pickedCards.Any(RogueRewardCardRules.IsActiveSkill))
            {
                return "offer already contains an active skill";
            }

            string tool = context.NormalizedCurrentToolArchetype;
            if (!string.IsNullOrWhiteSpace(tool))
            {
                bool foundationOwned = RogueRewardCardRules.HasOwnedFoundation(ownedCards, tool);
                int offeredToolCount = pickedCards.Count(picked => string.Equals(RogueRewardCardRules.NormalizeArchetype(RogueRewardCardRules.GetEffectiveArchetype(picked)), tool, StringComparison.OrdinalIgnoreCase));
                bool candidateIsTool = string.Equals(RogueRewardCardRules.NormalizeArchetype(RogueRewardCardRules.GetEffectiveArchetype(card)), tool, StringComparison.OrdinalIgnoreCase);

                // Before the foundation is owned, an offer may hold only one card of the current
                // tool. Once the foundation is owned, up to two are allowed, so a third is
                // rejected here.
                if (!foundationOwned && candidateIsTool && offeredToolCount >= 1)
                {
                    return "unformed tool offer already contains a tool card";
                }

                if (foundationOwned && candidateIsTool && offeredToolCount >= 2)
                {
                    return "formed tool offer already contains two tool cards";
                }
            }

            // Applies only when the foundation for the current tool is not owned; after that, an
            // offer may contain more than one legendary.
            if (RogueRewardCardRules.IsLegendary(card) && pickedCards.Any(RogueRewardCardRules.IsLegendary) && !RogueRewardCardRules.HasOwnedFoundation(ownedCards, context.NormalizedCurrentToolArchetype))
            {
                return "unformed offer already contains a legendary card";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns whether the owned cards satisfy the card's tag requirement. For example, a card
        /// requiring Team x2 while only one owned card has the Team tag returns false. A count of
        /// zero or less means no requirement. A positive count with a blank tag can never be met.
        /// </summary>
        private bool HasRequiredOwnedTags(RogueCard card)
        {
            if (_context.ToolOnly && RogueRewardCardRules.IsToolProfessionCard(card))
            {
                return true;
            }

            // For the Engineer profession, cards requiring the Sentry tag with IDs 100338 to
            // 100342 inclusive pass without the owned-count check.
            if (RogueProfessionRuntime.LocalProfession == RogueProfessionId.Engineer
                && string.Equals(card.RequiredOwnedTag, "Sentry", StringComparison.OrdinalIgnoreCase)
                && card.PersistentID >= 100338
                && card.PersistentID <= 100342)
            {
                return true;
            }

            if (card.RequiredOwnedTagCount <= 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(card.RequiredOwnedTag))
            {
                return false;
            }

            int ownedCount = _ownedCards.Count(owned => RogueRewardCardRules.HasTag(owned, card.RequiredOwnedTag));
            return ownedCount >= card.RequiredOwnedTagCount;
        }

        /// <summary>
        /// Exclusivity against cards already owned, as opposed to cards in the current offer. The
        /// ToolReplacement group blocks in both directions with tool cards, and only one active
        /// skill may be owned.
        /// </summary>
        private static string GetOwnedHardExclusiveReason(RogueCard card, IReadOnlyList<RogueCard> ownedCards)
        {
            string groupReason = GetGroupConflictReason(card, ownedCards);
            if (!string.IsNullOrWhiteSpace(groupReason))
            {
                return groupReason;
            }

            if (RogueRewardCardRules.HasExclusiveGroup(card, "ToolReplacement") && ownedCards.Any(RogueRewardCardRules.IsToolCard))
            {
                return "tool replacement conflicts with owned tool cards";
            }

            if (RogueRewardCardRules.IsToolCard(card) && ownedCards.Any(owned => RogueRewardCardRules.HasExclusiveGroup(owned, "ToolReplacement")))
            {
                return "tool card conflicts with owned tool replacement";
            }

            if (RogueRewardCardRules.IsActiveSkill(card) && ownedCards.Any(RogueRewardCardRules.IsActiveSkill))
            {
                return "active slot already occupied";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-blank exclusive group of the card that any other card also has, so
        /// a single shared group is enough to conflict. Blank group entries are ignored.
        /// </summary>
        private static string GetGroupConflictReason(RogueCard card, IReadOnlyList<RogueCard> otherCards)
        {
            foreach (string group in card.ExclusiveGroups)
            {
                if (string.IsNullOrWhiteSpace(group))
                {
                    continue;
                }

                if (otherCards.Any(other => RogueRewardCardRules.HasExclusiveGroup(other, group)))
                {
                    return "exclusive group conflict: " + group;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Once the owned cards total 10 or more power, new cards costing 3 or more are rejected
        /// unless they have the UltimateUpgrade role. Each owned card counts at least 1. For
        /// example, owned costs 0, 4 and 5 sum to 1+4+5=10, which blocks a non-ultimate cost-3
        /// card, while a cost-2 card still passes.
        /// </summary>
        private static string GetPowerBudgetHardRejectionReason(RogueCard card, IReadOnlyList<RogueCard> ownedCards)
        {
            if (card.PowerCost < 3)
            {
                return string.Empty;
            }

            int total = ownedCards.Sum(owned => Math.Max(1, owned.PowerCost));
            if (total < 10)
            {
                return string.Empty;
            }

            if (!RogueRewardCardRules.HasRole(card, "UltimateUpgrade"))
            {
                return $"power budget cap reached: {total}";
            }

            return string.Empty;
        }
    }
}
