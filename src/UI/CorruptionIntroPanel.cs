using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Non-modal banner that reveals corruption cards. Revealed cards go through a queue that skips
/// any card already shown this run, so repeated reveal requests only show what is new; the queued
/// cards are shown together for the longest of their durations. Toggle shows a given set without
/// a time limit until toggled off.
/// </summary>
public sealed class CorruptionIntroPanel
{
    private const int MaxCardsPerReveal = 6;
    private const float FadeSeconds = 0.45f;
    private static readonly Vector2 CardSize = new Vector2(250f, 250f);
    private static readonly Vector2 CardSpacing = new Vector2(18f, 18f);

    private readonly bool _reducedMotion;
    private readonly GameObject _panel;
    private readonly RectTransform _panelRect;
    private readonly CanvasGroup _canvasGroup;
    private readonly Text _titleText;
    private readonly KrpCardGrid _grid;
    private readonly CorruptionRevealQueue _queue = new();
    private readonly List<CorruptionCard> _shown = new();
    private bool _persistent;
    private float _shownAt;
    private float _hideAt;

    public CorruptionIntroPanel(Transform parent, bool reducedMotion)
    {
        _reducedMotion = reducedMotion;
        var anchor = new Vector2(0.5f, 0.62f);
        _panel = UiFactory.CreatePanel("KRP.CorruptionIntroPanel", parent, anchor, anchor, new Vector2(900f, 380f), Vector2.zero);
        _panelRect = _panel.GetComponent<RectTransform>();
        _canvasGroup = _panel.AddComponent<CanvasGroup>();
        // A banner only: it never takes clicks from the game or from other panels.
        _canvasGroup.blocksRaycasts = false;
        _canvasGroup.interactable = false;

        var top = new Vector2(0.5f, 1f);
        _titleText = UiFactory.CreateText("CorruptionTitle", _panel.transform, string.Empty, 24, TextAnchor.MiddleCenter, UiFactory.DangerColor);
        _titleText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_titleText, top, top, new Vector2(860f, 40f), new Vector2(0f, -30f));

        _grid = new KrpCardGrid(_panel.transform, new Vector2(0f, -18f), CardSize, MaxCardsPerReveal, 1, CardSpacing, CreateView);
        _panel.SetActive(false);
    }

    /// <summary>Queues the cards not yet revealed this run, each for durationSeconds.</summary>
    public void Show(CorruptionCard[] cards, float durationSeconds)
    {
        if (cards == null)
        {
            return;
        }

        foreach (CorruptionCard card in cards)
        {
            if (card != null)
            {
                _queue.Enqueue(card, durationSeconds);
            }
        }
    }

    /// <summary>Shows the given cards until toggled again; hides a shown set instead.</summary>
    public void Toggle(CorruptionCard[] cards)
    {
        if (_panel.activeSelf && _persistent)
        {
            Hide();
            return;
        }

        var list = new List<CorruptionCard>();
        if (cards != null)
        {
            foreach (CorruptionCard card in cards)
            {
                if (card != null)
                {
                    list.Add(card);
                }
            }
        }

        Present(list, persistent: true, durationSeconds: 0f);
    }

    /// <summary>Forgets what was revealed, so the next run reveals its cards again.</summary>
    public void Reset()
    {
        _queue.Clear();
        Hide();
    }

    public void Tick()
    {
        float now = Time.unscaledTime;
        if (_panel.activeSelf)
        {
            if (!_persistent && now >= _hideAt)
            {
                Hide();
            }
            else
            {
                UpdateFade(now);
                return;
            }
        }

        var batch = new List<CorruptionCard>();
        float duration = 0f;
        while (batch.Count < MaxCardsPerReveal && _queue.TryDequeue(out CorruptionReveal reveal))
        {
            batch.Add(reveal.Card);
            duration = Mathf.Max(duration, reveal.DurationSeconds);
        }

        if (batch.Count > 0)
        {
            Present(batch, persistent: false, durationSeconds: duration);
        }
    }

    private void Present(List<CorruptionCard> cards, bool persistent, float durationSeconds)
    {
        _shown.Clear();
        _shown.AddRange(cards);
        _persistent = persistent;
        _shownAt = Time.unscaledTime;
        _hideAt = _shownAt + Mathf.Max(1f, durationSeconds);
        _titleText.text = cards.Count == 0
            ? RogueLocalization.Pick("WARDEN'S CORRUPTION / NONE ACTIVE", "典狱长腐化 / 当前无腐化")
            : RogueLocalization.Format("WARDEN'S CORRUPTION / {0} ACTIVE", "典狱长腐化 / {0} 项生效", cards.Count);
        _panelRect.sizeDelta = new Vector2(
            Mathf.Max(560f, _grid.ContentWidth(cards.Count) + 60f),
            CardSize.y + 110f);
        _panel.SetActive(true);
        _grid.Show(cards.Count, resetPage: true);
        UpdateFade(_shownAt);
        RogueLogger.Info($"[KRP UI] Corruption reveal shows {cards.Count} card(s){(persistent ? " until toggled" : $" for {durationSeconds:0.#}s")}.");
    }

    private RogueCardView CreateView(Transform parent, int index)
    {
        RogueCardView view = RogueCardView.Create(parent, _shown[index], compact: false, null);
        view.FooterText.text = RogueLocalization.Pick("CORRUPTION", "腐化");
        view.FooterText.color = UiFactory.DangerColor;
        return view;
    }

    private void Hide()
    {
        _grid.Clear();
        _shown.Clear();
        _persistent = false;
        _panel.SetActive(false);
    }

    /// <summary>Fades in after showing and out before a timed reveal ends.</summary>
    private void UpdateFade(float now)
    {
        if (_reducedMotion)
        {
            _canvasGroup.alpha = 1f;
            return;
        }

        float fadeIn = KrpUiMotion.EaseOutCubic((now - _shownAt) / FadeSeconds);
        float fadeOut = _persistent ? 1f : 1f - KrpUiMotion.EaseInCubic(1f - (_hideAt - now) / FadeSeconds);
        _canvasGroup.alpha = Mathf.Min(fadeIn, fadeOut);
    }
}
