/*
 * Holds per-run corruption state: seed, expedition, difficulty, current phase, bonus count and the
 * active corruption cards. BeginLobbySelection and Reset clear everything. SetRolled replaces the
 * card list, and the Mark methods step the phase forward. None of the methods checks the current
 * phase, so any call order is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Localization;

namespace QualeTra.Corruption
{
    public sealed class RogueRunState
    {
        /// <summary>
        /// ActiveCorruptions hands out this same list as read-only, so callers holding it see later
        /// additions and clears.
        /// </summary>
        private readonly List<CorruptionCard> _activeCorruptions = new List<CorruptionCard>();

        public int Seed { get; private set; }
        public string ExpeditionId { get; private set; } = string.Empty;
        public string Difficulty { get; private set; } = string.Empty;
        public CorruptionRunPhase Phase { get; private set; } = CorruptionRunPhase.None;
        public bool PreGenerationReady { get; private set; }
        public bool HasShownIntroUi { get; private set; }
        public int BonusCorruptionsEarned { get; private set; }
        public IReadOnlyList<CorruptionCard> ActiveCorruptions => _activeCorruptions;

        /// <summary>
        /// Starts a fresh run. Unlike SetRolled, it also zeroes the bonus count and records the
        /// seed.
        /// </summary>
        public void BeginLobbySelection(string expeditionId, string difficulty, int seed)
        {
            ExpeditionId = expeditionId;
            Difficulty = difficulty;
            Seed = seed;
            Phase = CorruptionRunPhase.LobbySelected;
            PreGenerationReady = false;
            HasShownIntroUi = false;
            BonusCorruptionsEarned = 0;
            _activeCorruptions.Clear();
        }

        /// <summary>
        /// Replaces the whole card list without checking for duplicate ids. The seed and bonus
        /// count are kept.
        /// </summary>
        public void SetRolled(IEnumerable<CorruptionCard> cards)
        {
            _activeCorruptions.Clear();
            _activeCorruptions.AddRange(cards);
            Phase = CorruptionRunPhase.Rolled;
            PreGenerationReady = false;
            HasShownIntroUi = false;
        }

        /// <summary>
        /// Returns false for null or an id already present. Bonus uses Math.Max, so it never
        /// decreases here: current 2, passed 1 keeps 2.
        /// </summary>
        public bool AddRuntimeCorruption(CorruptionCard card, int bonusCorruptionsEarned)
        {
            if (card == null || HasCorruption(card.Id)) return false;
            _activeCorruptions.Add(card);
            BonusCorruptionsEarned = Math.Max(BonusCorruptionsEarned, bonusCorruptionsEarned);
            return true;
        }

        /// <summary>
        /// Negative counts become 0. Unlike AddRuntimeCorruption, this can lower the count.
        /// </summary>
        public void SetBonusCorruptionsEarned(int count)
        {
            BonusCorruptionsEarned = Math.Max(0, count);
        }

        /// <summary>
        /// This is the only method that sets PreGenerationReady. Later Mark calls leave it true
        /// until SetRolled, BeginLobbySelection or Reset.
        /// </summary>
        public void MarkPreGenerationApplied()
        {
            PreGenerationReady = true;
            Phase = CorruptionRunPhase.PreGenerationApplied;
        }

        public void MarkLevelLoading()
        {
            Phase = CorruptionRunPhase.LevelLoading;
        }

        public void MarkExpeditionStarted()
        {
            Phase = CorruptionRunPhase.ExpeditionStarted;
        }

        public void MarkRevealed()
        {
            HasShownIntroUi = true;
            Phase = CorruptionRunPhase.Revealed;
        }

        public void Reset()
        {
            Seed = 0;
            ExpeditionId = string.Empty;
            Difficulty = string.Empty;
            Phase = CorruptionRunPhase.None;
            PreGenerationReady = false;
            HasShownIntroUi = false;
            BonusCorruptionsEarned = 0;
            _activeCorruptions.Clear();
        }

        /// <summary>
        /// Linear scan with exact ordinal string equality on card ids.
        /// </summary>
        public bool HasCorruption(string id)
        {
            return _activeCorruptions.Any(card => card.Id == id);
        }

        /// <summary>
        /// Builds a single log line; an empty card list prints "(none)", and otherwise prints
        /// id:localized name pairs.
        /// </summary>
        public string Dump()
        {
            var cards = _activeCorruptions.Count == 0
                ? "(none)"
                : string.Join(", ", _activeCorruptions.Select(card => card.Id + ":" + RogueLocalization.DisplayName(card)));
            return $"RogueRunState Seed={Seed} Expedition={ExpeditionId} Difficulty={Difficulty} Phase={Phase} PreGenerationReady={PreGenerationReady} Revealed={HasShownIntroUi} BonusCorruptions={BonusCorruptionsEarned} ActiveCorruptions=[{cards}]";
        }
    }
}
