/*
 * Runs a modal card pick. Show and ShowWeaponChoices both go through Open, which stores the
 * callbacks, resets the reroll flags, sizes the panel to its cards and starts a fade-and-scale
 * intro. Tick must run every frame while the panel is visible: it advances the intro, throttles
 * the card glow to once every 0.05 s, and reads the number keys, R and Escape. Select and Reroll
 * act only while the panel is visible. Select closes the panel before calling back; Reroll swaps
 * in new cards at most once through SetCards. Exceptions from either callback are logged and not
 * rethrown.
 */
using System;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Modal reward draw: shows the offered cards, takes a pick by click or number key and one reroll
/// by R or the reroll button. The panel closes before the pick is reported, so the callback may
/// open the next choice (the heavy-weapon pick) on this same panel. Escape does not close it: a
/// reward has to be chosen.
/// </summary>
public sealed class RewardChoicePanel
{
    /// <summary>
    /// The intro animation runs for this long; UpdateOpenAnimation maps the elapsed time onto 0..1.
    /// </summary>
    private const float OpenSeconds = 0.24f;
    /// <summary>
    /// At most five columns, and two rows are passed to the grid below.
    /// </summary>
    private const int MaxColumns = 5;
    private static readonly Vector2 CardSize = new Vector2(280f, 400f);
    private static readonly Vector2 CardSpacing = new Vector2(26f, 24f);
    /// <summary>
    /// Key i picks card i. With only nine keys, cards after the ninth can be picked only with the
    /// mouse and get no footer prompt.
    /// </summary>
    private static readonly KeyCode[] SelectKeys =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
    };

    /// <summary>
    /// Set once at construction. When true, the intro is skipped and the grid is ticked in
    /// reduced-motion mode.
    /// </summary>
    private readonly bool _reducedMotion;
    private readonly GameObject _panel;
    private readonly RectTransform _panelRect;
    private readonly CanvasGroup _canvasGroup;
    private readonly Text _titleText;
    private readonly Text _choicesText;
    private readonly Text _hintText;
    private readonly Text _statusText;
    private readonly Button _rerollButton;
    private readonly KrpCardGrid _grid;
    /// <summary>
    /// Empty rather than null, so the key loop in Tick and the bounds check in Select work before
    /// the first open and after Close.
    /// </summary>
    private RogueCard[] _cards = Array.Empty<RogueCard>();
    private Action<RogueCard>? _onSelected;
    private Func<RogueCard[]>? _onReroll;
    /// <summary>
    /// Decides whether R and the button act right now.
    /// </summary>
    private bool _canReroll;
    /// <summary>
    /// Only chooses which denial message is shown once the reroll is no longer available.
    /// </summary>
    private bool _rerollUsed;
    /// <summary>
    /// Weapon mode changes the title, always uses the numeric hint and hides the draws counter.
    /// </summary>
    private bool _weaponMode;
    /// <summary>
    /// Copied from the run state by RefreshState and used only for display.
    /// </summary>
    private int _availableChoices;
    private float _openedAt;
    private float _nextGlowAt;

    public RewardChoicePanel(Transform parent, bool reducedMotion)
    {
        _reducedMotion = reducedMotion;
        var half = new Vector2(0.5f, 0.5f);
        _panel = UiFactory.CreatePanel("KRP.RewardChoicePanel", parent, half, half, new Vector2(1000f, 640f), Vector2.zero);
        _panelRect = _panel.GetComponent<RectTransform>();
        _canvasGroup = _panel.AddComponent<CanvasGroup>();

        var top = new Vector2(0.5f, 1f);
        _titleText = UiFactory.CreateText("RewardTitle", _panel.transform, string.Empty, 26, TextAnchor.MiddleCenter, UiFactory.AccentColor);
        _titleText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_titleText, top, top, new Vector2(760f, 40f), new Vector2(0f, -34f));

        var topRight = new Vector2(1f, 1f);
        _choicesText = UiFactory.CreateText("RewardChoicesLeft", _panel.transform, string.Empty, 16, TextAnchor.MiddleRight, UiFactory.MutedTextColor);
        UiFactory.SetRect(_choicesText, topRight, topRight, new Vector2(220f, 30f), new Vector2(-134f, -34f));

        _grid = new KrpCardGrid(_panel.transform, new Vector2(0f, 6f), CardSize, MaxColumns, 2, CardSpacing, CreateView);

        var bottom = new Vector2(0.5f, 0f);
        _hintText = UiFactory.CreateText("RewardHint", _panel.transform, string.Empty, 16, TextAnchor.MiddleCenter, UiFactory.TextColor);
        UiFactory.SetRect(_hintText, bottom, bottom, new Vector2(760f, 28f), new Vector2(0f, 62f));
        _statusText = UiFactory.CreateText("RewardStatus", _panel.transform, string.Empty, 15, TextAnchor.MiddleCenter, UiFactory.DangerColor);
        _statusText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_statusText, bottom, bottom, new Vector2(760f, 26f), new Vector2(0f, 30f));

        var bottomRight = new Vector2(1f, 0f);
        _rerollButton = KrpUiButton.Create(
            _panel.transform,
            "RewardReroll",
            "[R]  " + RogueLocalization.Pick("REROLL", "刷新"),
            16,
            bottomRight,
            new Vector2(170f, 38f),
            new Vector2(-110f, 46f),
            Reroll,
            out _);
        _panel.SetActive(false);
    }

    public bool IsVisible => _panel != null && _panel.activeSelf;

    public int CardViewCount => IsVisible ? _grid.Views.Count : 0;

    /// <summary>Opens a reward draw; onReroll may be null when no reroll is offered.</summary>
    public void Show(RogueCard[] cards, Action<RogueCard> onSelected, Func<RogueCard[]> onReroll, bool canReroll)
    {
        // Reroll is offered only when the flag is set and a callback exists.
        Open(cards, onSelected, onReroll, canReroll && onReroll != null, weaponMode: false);
    }

    /// <summary>Opens the heavy-weapon pick; it has no reroll.</summary>
    public void ShowWeaponChoices(RogueCard[] cards, Action<RogueCard> onSelected)
    {
        Open(cards, onSelected, null, false, weaponMode: true);
    }

    /// <summary>Keeps the "choices left" counter in step with the run state.</summary>
    public void RefreshState(RogueState state)
    {
        if (state == null)
        {
            return;
        }

        // Copied even while the panel is hidden, so the counter is correct when the next draw
        // opens.
        _availableChoices = state.RewardChoicesAvailable;
        UpdateChoicesText();
    }

    public void Tick()
    {
        if (!IsVisible)
        {
            return;
        }

        float now = Time.unscaledTime;
        // Updated every frame, ahead of the input checks.
        UpdateOpenAnimation(now);
        if (now >= _nextGlowAt)
        {
            _nextGlowAt = now + 0.05f;
            _grid.Tick(_reducedMotion);
        }

        // With 3 cards only keys 1-3 are checked; with 12 cards, keys 1-9.
        int keyCount = Mathf.Min(_cards.Length, SelectKeys.Length);
        for (int i = 0; i < keyCount; i++)
        {
            if (RogueKrpInputGuard.GetKeyDownRaw(SelectKeys[i]))
            {
                Select(i);
                // Returns at once, because the pick may already have reopened the panel with new
                // cards (the weapon pick), and an R pressed in the same frame must not act on
                // them.
                return;
            }
        }

        if (RogueKrpInputGuard.GetKeyDownRaw(KeyCode.R))
        {
            Reroll();
            return;
        }

        // Escape leaves the panel open and only shows the reminder and the denial sound.
        if (RogueKrpInputGuard.GetKeyDownRaw(KeyCode.Escape))
        {
            SetStatus(RogueLocalization.RewardSelectionRequired());
            KrpUiSfx.Play(KrpUiSfx.Denied, 0.45f, 0.2f);
        }
    }

    /// <summary>Hides the panel and drops the pending callbacks without reporting a pick.</summary>
    public void Close()
    {
        // Dropping the callbacks means a late click or key cannot report a pick against a closed
        // draw. _rerollUsed and _weaponMode are reset by Open instead.
        _grid.Clear();
        _cards = Array.Empty<RogueCard>();
        _onSelected = null;
        _onReroll = null;
        _canReroll = false;
        SetStatus(string.Empty);
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private void Open(RogueCard[] cards, Action<RogueCard> onSelected, Func<RogueCard[]>? onReroll, bool canReroll, bool weaponMode)
    {
        // With no cards the call does nothing, so whatever the panel showed before, hidden or an
        // earlier draw, stays as it was.
        if (cards == null || cards.Length == 0)
        {
            RogueLogger.Warning("[KRP UI] Reward panel was asked to open without cards.");
            return;
        }

        _onSelected = onSelected;
        _onReroll = onReroll;
        _canReroll = canReroll;
        // Every draw that opens gets its own single reroll.
        _rerollUsed = false;
        _weaponMode = weaponMode;
        _panel.SetActive(true);
        // Drawn above the other KRP panels, e.g. a weapon pick opened from the card pool.
        _panelRect.SetAsLastSibling();
        _titleText.text = weaponMode
            ? RogueLocalization.Pick("CHOOSE A HEAVY WEAPON", "选择一把重型武器")
            : RogueLocalization.RewardSelectionRequired();
        SetStatus(string.Empty);
        SetCards(cards);
        UpdateChoicesText();
        _openedAt = Time.unscaledTime;
        // Zero makes the first Tick update the glow at once.
        _nextGlowAt = 0f;
        // Applies the starting alpha and scale now, so the panel does not show a frame in its
        // final state before the first Tick.
        UpdateOpenAnimation(_openedAt);
        KrpUiSfx.Play(KrpUiSfx.Ready, 0.5f, 0.2f);
    }

    private void SetCards(RogueCard[] cards)
    {
        _cards = cards;
        // The width is at least 840, otherwise the grid width plus 120; the height is the grid
        // height plus 230 for the title row and the bottom rows.
        _panelRect.sizeDelta = new Vector2(
            Mathf.Max(840f, _grid.ContentWidth(cards.Length) + 120f),
            _grid.ContentHeight(cards.Length) + 230f);
        // Resets the page, so a rerolled set also starts on the first page.
        _grid.Show(cards.Length, resetPage: true);
        UpdateHint();
    }

    private RogueCardView CreateView(Transform parent, int index)
    {
        RogueCard card = _cards[index];
        // Each lambda captures its own index, so a click picks the card in that slot.
        RogueCardView view = RogueCardView.Create(parent, card, compact: false, () => Select(index));
        // Prompts are numbered from 1 to match the keys; slots past nine get none.
        view.FooterText.text = index < SelectKeys.Length ? RogueLocalization.RewardFooterPrompt(index + 1) : string.Empty;
        return view;
    }

    private void Select(int index)
    {
        // Ignores a late click after Close and any index outside the current cards.
        if (!IsVisible || index < 0 || index >= _cards.Length)
        {
            return;
        }

        RogueCard card = _cards[index];
        // Copied before Close clears _onSelected.
        Action<RogueCard>? callback = _onSelected;
        KrpUiSfx.Play(KrpUiSfx.Select, 0.6f, 0.08f);
        RogueLogger.Info($"[KRP UI] Reward card {card.PersistentID} '{card.DisplayName()}' selected (slot {index + 1}).");
        // Closed first: the callback may open the next choice on this panel.
        Close();
        try
        {
            // The callback may reopen this panel through ShowWeaponChoices. If it throws, the
            // error is logged and the panel stays closed.
            callback?.Invoke(card);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[KRP UI] Reward selection callback failed.", ex);
        }
    }

    private void Reroll()
    {
        if (!IsVisible)
        {
            return;
        }

        // After a successful reroll _canReroll is false, so a second press shows RerollUsed; a
        // draw that never offered a reroll shows RerollUnavailable.
        if (!_canReroll || _onReroll == null)
        {
            SetStatus(_rerollUsed ? RogueLocalization.RerollUsed() : RogueLocalization.RerollUnavailable());
            KrpUiSfx.Play(KrpUiSfx.Denied, 0.45f, 0.2f);
            return;
        }

        RogueCard[]? rerolled = null;
        try
        {
            rerolled = _onReroll();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[KRP UI] Reward reroll callback failed.", ex);
        }

        // A throwing callback, a null array and an empty array all end here; _canReroll is left
        // unchanged, so the player can try again.
        if (rerolled == null || rerolled.Length == 0)
        {
            SetStatus(RogueLocalization.RerollFailed());
            KrpUiSfx.Play(KrpUiSfx.Denied, 0.45f, 0.2f);
            return;
        }

        // One reroll per opened draw.
        _canReroll = false;
        _rerollUsed = true;
        SetStatus(string.Empty);
        // _canReroll is cleared before this call, so UpdateHint hides the reroll button for the
        // new cards.
        SetCards(rerolled);
        KrpUiSfx.Play(KrpUiSfx.Select, 0.5f, 0.08f);
        RogueLogger.Info($"[KRP UI] Reward cards rerolled ({rerolled.Length} cards).");
    }

    private void UpdateHint()
    {
        // Shows the button only while the reroll is still available.
        _rerollButton.gameObject.SetActive(_canReroll);
        // Weapon picks and draws of any size other than 3 get the numeric hint: 5 cards give
        // "1-5", and 12 cards give "1-9".
        if (_weaponMode || _cards.Length != 3)
        {
            int last = Mathf.Min(_cards.Length, SelectKeys.Length);
            _hintText.text = RogueLocalization.Format("1-{0} / mouse to select", "数字键 1-{0} / 鼠标选择", last);
            return;
        }

        // A standard three-card draw uses the localized prompt, which depends on whether the
        // reroll is still available.
        _hintText.text = RogueLocalization.RewardBottomPrompt(_canReroll);
    }

    private void UpdateChoicesText()
    {
        // The counter belongs to earned draws; a weapon pick or free draw does not spend one.
        _choicesText.text = !_weaponMode && _availableChoices > 1
            ? RogueLocalization.Format("{0} DRAWS READY", "{0} 次抽取待选", _availableChoices)
            : string.Empty;
    }

    private void SetStatus(string text)
    {
        _statusText.text = text;
    }

    private void UpdateOpenAnimation(float now)
    {
        if (_reducedMotion)
        {
            // Reduced motion jumps straight to the final state.
            _canvasGroup.alpha = 1f;
            _panelRect.localScale = Vector3.one;
            return;
        }

        // t runs from 0 at opening to 1 after 0.24 s; 0.12 s in gives t = 0.5, and later times
        // stay clamped at 1.
        float t = Mathf.Clamp01((now - _openedAt) / OpenSeconds);
        _canvasGroup.alpha = KrpUiMotion.EaseOutCubic(t);
        // EaseOutBack overshoots past 1, so the panel grows slightly beyond full size and settles.
        float scale = 0.94f + 0.06f * KrpUiMotion.EaseOutBack(t);
        _panelRect.localScale = new Vector3(scale, scale, 1f);
    }
}
