using System;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.Runtime;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI
{
    /// <summary>Creates and refreshes the 1.10 UI shell and reward choice panel.</summary>
    public sealed class RogueHudRoot
    {
        private readonly bool _debugEnabled;
        private readonly bool _persistentUiDefault;
        private readonly Func<ActiveSkillHudStatus, KeyCode> _activeSkillKeyProvider;
        private readonly bool _reducedMotion;
        private RewardChoicePanel _rewardPanel;
        private CardPoolPanel _cardPoolPanel;
        private CorruptionIntroPanel _corruptionPanel;
        private BuffBar _buffBar;
        private MapCardStrip _mapCardStrip;
        private ConditionalCardStatusPanel _conditionalCardStatusPanel;
        private ActiveSkillHud _activeSkillHud;
        private RewardOpportunityPrompt _rewardOpportunityPrompt;
        private RewardChargeHud _rewardChargeHud;
        private RuntimeStatusPanel _runtimeStatusPanel;
        private DebugOverlay _debugOverlay;
        private GameObject _root;
        private bool _persistentUiVisible;
        /// <summary>
        /// True only between capturing the pre-modal cursor state and restoring it; this keeps the
        /// saved values from being overwritten while a modal stays open.
        /// </summary>
        private bool _hasCursorCapture;
        private bool _mapOpenLastTick;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLockState;

        /// <summary>Creates the persistent KRP UI root manager.</summary>
        /// <param name="debugEnabled">Whether the debug overlay can be shown.</param>
        /// <param name="persistentUiDefault">Initial persistent UI visibility.</param>
        public RogueHudRoot(
            bool debugEnabled,
            bool persistentUiDefault,
            Func<ActiveSkillHudStatus, KeyCode> activeSkillKeyProvider = null,
            bool reducedMotion = false)
        {
            _debugEnabled = debugEnabled;
            _persistentUiDefault = persistentUiDefault;
            _reducedMotion = reducedMotion;
            _persistentUiVisible = persistentUiDefault;
            _activeSkillKeyProvider = activeSkillKeyProvider;
        }

        /// <summary>Creates all UI children under the HUD root.</summary>
        public void Create(
            Func<bool> isLobbyState = null,
            RogueHostAuthority hostAuthority = null)
        {
            // Every panel below is parented to this root, so it must exist before any panel is
            // built.
            _root = KrpNativeUiBridge.EnsureOverlayRoot("QualeTra.HudRoot");

            _rewardPanel = new RewardChoicePanel(_root.transform, _reducedMotion);
            _cardPoolPanel = new CardPoolPanel(_root.transform, _reducedMotion);
            _corruptionPanel = new CorruptionIntroPanel(_root.transform, _reducedMotion);
            _buffBar = new BuffBar(_root.transform);
            _mapCardStrip = new MapCardStrip(_root.transform);
            _conditionalCardStatusPanel = new ConditionalCardStatusPanel(_root.transform);
            _activeSkillHud = new ActiveSkillHud(_root.transform, _activeSkillKeyProvider, _reducedMotion);
            _rewardOpportunityPrompt = new RewardOpportunityPrompt(_root.transform, _reducedMotion);
            _rewardChargeHud = new RewardChargeHud(_root.transform, _reducedMotion);
            _runtimeStatusPanel = new RuntimeStatusPanel(_root.transform);
            _debugOverlay = new DebugOverlay(_root.transform, _debugEnabled);
            // Applies the configured default so children start with the intended visibility.
            SetPersistentUiVisible(_persistentUiDefault);
            RogueLogger.Info("Created P1 UI root.");
        }

        /// <summary>Gets the number of HUD roots currently tracked by this object.</summary>
        public int RootCount => _root == null ? 0 : 1;

        /// <summary>Gets the native panel wrapper count for smoke diagnostics.</summary>
        public int RewardPanelCount => _rewardPanel == null ? 0 : 1;

        /// <summary>Gets whether reward choices are currently visible.</summary>
        public bool RewardPanelVisible => _rewardPanel?.IsVisible ?? false;

        /// <summary>Gets whether any blocking KRP modal owns gameplay input.</summary>
        public bool ModalUiVisible =>
            (_rewardPanel?.IsVisible ?? false) ||
            (_cardPoolPanel?.IsVisible ?? false) ||
            (_mapCardStrip?.IsPanelVisible ?? false);

        /// <summary>Gets visible KRP card views across all card panels.</summary>
        public int CardViewCount =>
            (_rewardPanel?.CardViewCount ?? 0) +
            (_cardPoolPanel?.CardViewCount ?? 0) +
            (_mapCardStrip?.CardViewCount ?? 0) +
            (_conditionalCardStatusPanel?.CardViewCount ?? 0);

        /// <summary>Shows a selectable reward card group.</summary>
        public void ShowRewards(
            RogueCard[] cards,
            Action<RogueCard> onSelected,
            Func<RogueCard[]> onReroll = null,
            bool canReroll = false)
        {
            _rewardPanel?.Show(cards, onSelected, onReroll, canReroll);
            UpdateCursorCapture();
        }

        /// <summary>Shows weapon-family specialization choices.</summary>
        public void ShowWeaponChoices(RogueCard[] cards, Action<RogueCard> onSelected)
        {
            _rewardPanel?.ShowWeaponChoices(cards, onSelected);
            UpdateCursorCapture();
        }

        /// <summary>Shows the fetched normal card pool with debug selection controls.</summary>
        public void ShowCardPool(
            RogueCard[] cards,
            IEnumerable<int> selectedIds,
            Func<RogueCard, bool, bool> onToggled)
        {
            _cardPoolPanel?.Show(cards, selectedIds, onToggled);
            UpdateCursorCapture();
        }

        /// <summary>Shows the fetched Warden's Corruption pool with debug selection controls.</summary>
        /// <param name="cards">Corruption cards fetched from Lobby/Test settings.</param>
        /// <param name="selectedIds">Currently selected test card ids.</param>
        /// <param name="onToggled">Called when a card is selected or deselected.</param>
        public void ShowCorruptionPool(
            CorruptionCard[] cards,
            string[] selectedIds,
            Func<CorruptionCard, bool, bool> onToggled)
        {
            _cardPoolPanel?.ShowCorruptions(cards, selectedIds, onToggled);
            UpdateCursorCapture();
        }

        /// <summary>Toggles the map-feed panel and returns whether the panel exists.</summary>
        public bool ToggleMapCardsPanel()
        {
            if (_mapCardStrip == null)
                return false;

            _mapCardStrip.TogglePanel();
            UpdateCursorCapture();
            return true;
        }

        /// <summary>Shows the Warden corruption intro cards for a bounded duration.</summary>
        public void ShowCorruptions(CorruptionCard[] cards, float durationSeconds)
        {
            // No cursor update follows, since the corruption panel is not part of ModalUiVisible.
            _corruptionPanel?.Show(cards, durationSeconds);
        }

        /// <summary>Toggles the persistent Warden corruption panel.</summary>
        public void ToggleCorruptions(CorruptionCard[] cards)
        {
            _corruptionPanel?.Toggle(cards);
        }

        /// <summary>Resets the once-per-run corruption panel reveal state.</summary>
        public void ResetCorruptionReveal()
        {
            _corruptionPanel?.Reset();
        }

        /// <summary>Closes modal KRP UI and releases gameplay/game cursor blocking.</summary>
        public void CloseModalUi()
        {
            _rewardPanel?.Close();
            _cardPoolPanel?.Close();
            _mapCardStrip?.ClosePanel();
            // The cursor is restored before the input-block flags are cleared, and the flags are
            // cleared here even if no capture was held.
            ReleaseCursorCapture();
            RogueInputBlocker.BlockGameplayInput = false;
            RogueModalCursorGuard.SetModalActive(false);
        }

        /// <summary>Refreshes reward panel contents from host-approved state.</summary>
        public void RefreshState(RogueState state)
        {
            _rewardPanel?.RefreshState(state);
            _buffBar?.Refresh(state);
            _mapCardStrip?.Refresh(state);
            _conditionalCardStatusPanel?.Refresh(state);
            _rewardOpportunityPrompt?.Refresh(state);
            _rewardChargeHud?.Refresh(state);
            _debugOverlay?.Refresh(state);
        }

        /// <summary>Per-frame UI update hook for close-key fallback handling.</summary>
        public void Tick()
        {
            _rewardPanel?.Tick();
            _cardPoolPanel?.Tick();
            _corruptionPanel?.Tick();
            // Runs before the map strip's own Tick, so an Escape close is applied within the same
            // frame.
            UpdateMapCloseFallback();
            _mapCardStrip?.Tick();
            _conditionalCardStatusPanel?.Tick();
            _activeSkillHud?.Tick();
            _rewardOpportunityPrompt?.Tick();
            _rewardChargeHud?.Tick();
            _runtimeStatusPanel?.Tick();
            _debugOverlay?.Tick();
            // Runs every frame after all panels tick, so a panel closing itself also releases
            // input blocking and the cursor.
            UpdateCursorCapture();
        }

        /// <summary>Late Update hook used after native gameplay code changes cursor state.</summary>
        public void LateTick()
        {
            // Re-asserts the unlocked, visible cursor after native code may have relocked it this
            // frame; does nothing when no capture is held.
            if (_hasCursorCapture)
                UpdateCursorCapture();
        }

        /// <summary>Restores the cursor state captured before modal UI opened.</summary>
        public void ReleaseCursorCapture()
        {
            if (!_hasCursorCapture)
                return;

            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousCursorLockState;
            _hasCursorCapture = false;
        }

        /// <summary>Toggles persistent player/host HUD visibility without changing run state.</summary>
        public void TogglePersistentUi()
        {
            SetPersistentUiVisible(!_persistentUiVisible);
        }

        private void SetPersistentUiVisible(bool visible)
        {
            _persistentUiVisible = visible;
            // The buff bar and runtime status panel are always hidden, whatever the requested
            // visibility.
            _buffBar?.SetVisible(false);
            _runtimeStatusPanel?.SetVisible(false);
            _conditionalCardStatusPanel?.SetVisible(visible);
            _activeSkillHud?.SetVisible(visible);
            // The debug overlay appears only when debugging is enabled and persistent UI is
            // visible.
            _debugOverlay?.SetVisible(visible && _debugEnabled);
        }

        private void UpdateMapCloseFallback()
        {
            bool mapOpen = RogueMapUiState.IsMapOpen;
            // The map must have been open on the previous tick too, so the same Escape press that
            // opened it cannot also close it.
            if (_mapOpenLastTick && mapOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                RogueMapUiState.SetMapOpen(false);
                mapOpen = false;
            }

            _mapOpenLastTick = mapOpen;
        }

        private void UpdateCursorCapture()
        {
            bool modal = ModalUiVisible;
            bool blocking = modal;
            // Gameplay input blocking and the modal cursor guard follow modal visibility on every
            // call, not only on changes.
            RogueInputBlocker.BlockGameplayInput = modal;
            if (blocking)
            {
                // The cursor state is saved only on the first blocking call, so restoring returns
                // to the state from before the modal opened.
                if (!_hasCursorCapture)
                {
                    _previousCursorVisible = Cursor.visible;
                    _previousCursorLockState = Cursor.lockState;
                    _hasCursorCapture = true;
                    RogueLogger.Info(
                        $"KRP UI captured cursor. PreviousVisible={_previousCursorVisible}, PreviousLock={_previousCursorLockState}, Modal={modal}.");
                }

                // The guard frees the cursor, so it goes after the capture above has read it.
                RogueModalCursorGuard.SetModalActive(modal);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }

            // Does nothing when no capture is held, so calling this every frame while no modal is
            // open is harmless.
            RogueModalCursorGuard.SetModalActive(modal);
            ReleaseCursorCapture();
        }
    }

    /// <summary>Tracks whether the map-card browser is open.</summary>
    public static class RogueMapUiState
    {
        /// <summary>INI-free tester switch for the Blood Table card browser.</summary>
        public static bool IsMapOpen { get; private set; }

        /// <summary>Sets whether the Blood Table card browser is open.</summary>
        /// <param name="open">True when the map-card panel is visible.</param>
        public static void SetMapOpen(bool open)
        {
            IsMapOpen = open;
        }

        /// <summary>Resets map-card browser state between runs/scenes.</summary>
        public static void Reset()
        {
            // Only clears the flag; the map-card panel's own visibility is not changed here.
            IsMapOpen = false;
        }
    }
}
