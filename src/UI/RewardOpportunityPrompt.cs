/*
 * Keeps players aware of unclaimed reward choices by preferring the game's native Warden Intel
 * notice and falling back to a pulsing HUD panel only while that notice has not been shown.
 * Refresh reads the reward count from run state, makes a native attempt due when the count first
 * appears or grows, and then shows or hides the fallback panel. Tick runs per frame: it retries
 * the native notice on its schedule and animates the panel. Both share the retry clock and
 * _nativeIntelReady, which a native success sets and which only a failed attempt or a zero count
 * clears.
 */
using System;
using QualeTra.Core;
using QualeTra.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI
{
    /// <summary>HUD reminder that banked reward choices are waiting.</summary>
    public sealed class RewardOpportunityPrompt
    {
        //Keep the native reminder visible while reward opportunities are pending, but
        //space the repeats enough that it never reads like transcript or chat spam.
        private const float NativeIntelDurationSeconds = 6f;
        private const float NativeIntelRepeatIntervalSeconds = 30f;
        /// <summary>
        /// Wait after a failed or unavailable native attempt; a success instead pushes the next
        /// attempt out by the repeat interval.
        /// </summary>
        private const float NativeIntelRetryDelaySeconds = 1f;

        private readonly GameObject _panel;
        private readonly CanvasGroup _canvasGroup;
        private readonly RectTransform _panelRect;
        private readonly bool _reducedMotion;
        private readonly Text _text;
        private int _availableChoices;
        /// <summary>
        /// False until the first Refresh, so the first observed count is treated as new.
        /// </summary>
        private bool _hasObservedState;
        /// <summary>
        /// Set by a successful native show; while true the HUD panel stays hidden, including
        /// between the 30-second repeats.
        /// </summary>
        private bool _nativeIntelReady;
        private bool _nativeIntelUnavailableLogged;
        private float _nextNativeIntelRetryAt;
        /// <summary>
        /// Throttles Tick's visual updates to one every 0.08 seconds.
        /// </summary>
        private float _nextUpdateAt;
        /// <summary>
        /// End time of the 0.34-second scale pop started in Refresh.
        /// </summary>
        private float _pulseUntil;
        /// <summary>
        /// -1 never equals a real count, so the first visible Tick writes the text and Refresh
        /// treats the count as changed.
        /// </summary>
        private int _lastTextChoices = -1;

        /// <summary>Creates the compact prompt below the mission clock.</summary>
        /// <param name="parent">HUD parent transform.</param>
        public RewardOpportunityPrompt(Transform parent, bool reducedMotion = false)
        {
            _reducedMotion = reducedMotion;
            _panel = UiFactory.CreatePanel(
                "RewardOpportunityPrompt",
                parent,
                new Vector2(0.5f, 0.82f),
                new Vector2(0.5f, 0.82f),
                new Vector2(520f, 42f),
                Vector2.zero);
            _panelRect = _panel.GetComponent<RectTransform>();
            _canvasGroup = _panel.AddComponent<CanvasGroup>();
            // Starts transparent and ignores input and raycasts, so the panel never catches
            // clicks; Tick fades it in.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            _panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.48f);
            _text = UiFactory.CreateText(
                "RewardOpportunityPromptText",
                _panel.transform,
                RogueLocalization.RewardOpportunityPrompt(1),
                22,
                TextAnchor.MiddleCenter,
                UiFactory.AccentColor);
            _text.fontStyle = FontStyle.Bold;
            UiFactory.Stretch(_text, 18f, 4f, 18f, 4f);
            _panel.SetActive(false);
        }

        /// <summary>Shows or clears the prompt based on current run state.</summary>
        public void Refresh(RogueState state)
        {
            int previousAvailableChoices = _availableChoices;
            bool hadObservedState = _hasObservedState;
            _availableChoices = state.RewardChoicesAvailable;
            _hasObservedState = true;
            // A zero or negative count clears everything, including the one-shot warning flag and
            // the text cache, so the next rise in rewards starts fresh.
            if (_availableChoices <= 0)
            {
                _nativeIntelReady = false;
                _nativeIntelUnavailableLogged = false;
                _nextNativeIntelRetryAt = 0f;
                _lastTextChoices = -1;
                _panel.SetActive(false);
                _canvasGroup.alpha = 0f;
                _panelRect.localScale = Vector3.one;
                return;
            }

            // A new or larger count makes the native notice due now instead of waiting out the
            // 30-second repeat.
            if (!hadObservedState || _availableChoices > previousAvailableChoices)
                _nextNativeIntelRetryAt = Time.unscaledTime;
            TryShowNativeIntelIfDue();

            // The fallback panel is active only while the native notice has not succeeded.
            bool nativeIntelSafeToShow = !_nativeIntelReady;
            _panel.SetActive(nativeIntelSafeToShow);
            if (nativeIntelSafeToShow)
            {
                if (!hadObservedState || _lastTextChoices != _availableChoices)
                {
                    // Reduced motion skips the pop and shows at full alpha; otherwise alpha
                    // restarts at 0 so Tick fades it in.
                    _pulseUntil = _reducedMotion ? 0f : Time.unscaledTime + 0.34f;
                    _canvasGroup.alpha = _reducedMotion ? 1f : 0f;
                }
            }
            else
            {
                _canvasGroup.alpha = 0f;
                _panelRect.localScale = Vector3.one;
            }
        }

        /// <summary>Animates the visible prompt while rewards remain unclaimed.</summary>
        public void Tick()
        {
            if (_availableChoices <= 0)
                return;

            TryShowNativeIntelIfDue();
            if (_nativeIntelReady)
            {
                _panel.SetActive(false);
                return;
            }

            // After SetVisible(false) the panel stays inactive, because Tick never reactivates it.
            if (!_panel.activeSelf)
                return;

            if (Time.unscaledTime < _nextUpdateAt)
                return;
            _nextUpdateAt = Time.unscaledTime + 0.08f;

            // Text alpha swings between 0.2 and 0.7 (0.45 ± 0.25) and stays at 0.72 with reduced
            // motion.
            float pulse = _reducedMotion
                ? 0.72f
                : 0.45f + Mathf.Sin(Time.unscaledTime * 2.2f) * 0.25f;
            Color color = UiFactory.AccentColor;
            color.a = Mathf.Clamp01(pulse);
            _text.color = color;

            if (_lastTextChoices != _availableChoices)
            {
                _lastTextChoices = _availableChoices;
                _text.text = RogueLocalization.RewardOpportunityPrompt(_availableChoices);
            }

            if (_reducedMotion)
            {
                _canvasGroup.alpha = 1f;
                _panelRect.localScale = Vector3.one;
                return;
            }

            _canvasGroup.alpha = KrpUiMotion.Damp(_canvasGroup.alpha, 1f, 16f, Time.unscaledDeltaTime);
            // Maps time inside the 0.34-second window onto 0 to π, so shape reaches 1 at 0.17 s
            // and the scale peaks at 1.055 before settling back to 1.
            float shape = Time.unscaledTime < _pulseUntil
                ? Mathf.Sin(((Time.unscaledTime - (_pulseUntil - 0.34f)) / 0.34f) * Mathf.PI)
                : 0f;
            float scale = 1f + Mathf.Max(0f, shape) * 0.055f;
            _panelRect.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>Shows or hides the prompt under the current modal/chat state.</summary>
        public void SetVisible(bool visible)
        {
            // No pending choices, or a native success, overrides a request to show.
            _panel.SetActive(visible && _availableChoices > 0 && !_nativeIntelReady);
        }

        private void TryShowNativeIntelIfDue()
        {
            if (_availableChoices <= 0)
                return;
            if (Time.unscaledTime < _nextNativeIntelRetryAt)
                return;

            //Reserve the next attempt before touching native UI. The native API can
            //throw or be unavailable while entering mission, so retries stay bounded
            //instead of repeating an error every frame.
            float now = Time.unscaledTime;
            _nextNativeIntelRetryAt = now + NativeIntelRetryDelaySeconds;

            PlayerGuiLayer playerLayer = GuiManager.PlayerLayer;
            if (playerLayer == null)
            {
                _nativeIntelReady = false;
                // Warns once per unavailable stretch; the flag resets after a native success or
                // when the count reaches zero.
                if (!_nativeIntelUnavailableLogged)
                {
                    RogueLogger.Warning(
                        "Native reward Intel is unavailable because GuiManager.PlayerLayer is not ready; "
                        + "using the KRP HUD fallback.");
                    _nativeIntelUnavailableLogged = true;
                }
                return;
            }

            //Warden Intel is not a transcript entry and is not chat. That keeps the
            //important availability notice visible without letting transcript text leak
            //into the native chat overlay.
            try
            {
                string notice = RogueLocalization.RewardIntelMessage();
                string intelMessage = "<size=200%><color=#FFC733><b>" + notice + "</b></color></size>";
                playerLayer.ShowWardenIntel(intelMessage, 0f, NativeIntelDurationSeconds);
                _nativeIntelReady = true;
                _nativeIntelUnavailableLogged = false;
                // A success pushes the next reminder out 30 seconds, and _nativeIntelReady keeps
                // the HUD panel hidden meanwhile.
                _nextNativeIntelRetryAt = now + NativeIntelRepeatIntervalSeconds;
                RogueLogger.Info(
                    $"Displayed reward availability through native Warden Intel. "
                    + $"Choices={_availableChoices}; rich-text style=200% bold gold; "
                    + $"next reminder in {NativeIntelRepeatIntervalSeconds:0}s.");
            }
            catch (Exception ex)
            {
                // A failure clears the flag so the next Refresh can bring back the HUD panel, and
                // the delay reserved above limits retries to one per second.
                _nativeIntelReady = false;
                RogueLogger.Warning(
                    $"Native reward Intel failed; using the KRP HUD fallback. {ex.Message}");
            }
        }
    }
}
