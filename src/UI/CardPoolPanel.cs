/*
 * Shows reward cards or corruption cards as clickable tiles in a paged KrpCardGrid and keeps an
 * on/off flag for each. Show and ShowCorruptions turn their cards into Entry objects and pass them
 * to Open, which fills _entries before _grid.Show; CreateView then reads _entries by the index the
 * grid passes. A click goes through Toggle to the wrapped owner callback, and the entry changes
 * only when that callback accepts. Tick handles Escape and throttles the tile glow, and Close
 * clears the entries and the callback so that late clicks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Modal card pool: every card as a tile, clicked on or off. It serves the development pool of
/// reward cards and, in the lobby, the host's corruption picker. The owner's callback decides each
/// toggle; a refused toggle leaves the tile as it was. Escape or the close button closes it.
/// </summary>
public sealed class CardPoolPanel
{
    /// <summary>
    /// Eight columns by five rows gives up to 40 tiles per page, each 192 by 132 with a 10-unit
    /// gap.
    /// </summary>
    private const int Columns = 8;
    private const int Rows = 5;
    private static readonly Vector2 TileSize = new Vector2(192f, 132f);
    private static readonly Vector2 TileSpacing = new Vector2(10f, 10f);

    private readonly bool _reducedMotion;
    private readonly GameObject _panel;
    private readonly RectTransform _panelRect;
    private readonly Text _titleText;
    private readonly Text _countText;
    private readonly Text _statusText;
    private readonly KrpCardGrid _grid;
    private readonly Button _noCooldownButton;
    private readonly Text _noCooldownText;
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Set by Open to a wrapper around the owner's callback and cleared by Close; while it is null,
    /// Toggle ignores clicks.
    /// </summary>
    private Func<Entry, bool, bool>? _toggle;
    /// <summary>
    /// Selects the title, the refusal message and the count wording, and hides the no-cooldown
    /// button when true.
    /// </summary>
    private bool _corruptionMode;
    /// <summary>
    /// Unscaled time of the next glow step, so the grid's glow advances at most once every 0.1 s.
    /// </summary>
    private float _nextGlowAt;

    public CardPoolPanel(Transform parent, bool reducedMotion)
    {
        _reducedMotion = reducedMotion;
        var half = new Vector2(0.5f, 0.5f);
        _panel = UiFactory.CreatePanel("KRP.CardPoolPanel", parent, half, half, new Vector2(1660f, 900f), Vector2.zero);
        _panelRect = _panel.GetComponent<RectTransform>();

        var topLeft = new Vector2(0f, 1f);
        _titleText = UiFactory.CreateText("CardPoolTitle", _panel.transform, string.Empty, 24, TextAnchor.MiddleLeft, UiFactory.AccentColor);
        _titleText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_titleText, topLeft, topLeft, new Vector2(900f, 40f), new Vector2(490f, -34f));
        _countText = UiFactory.CreateText("CardPoolCount", _panel.transform, string.Empty, 16, TextAnchor.MiddleLeft, UiFactory.MutedTextColor);
        UiFactory.SetRect(_countText, topLeft, topLeft, new Vector2(900f, 26f), new Vector2(490f, -66f));

        var topRight = new Vector2(1f, 1f);
        KrpUiButton.Create(
            _panel.transform,
            "CardPoolClose",
            "[ESC]  " + RogueLocalization.Pick("CLOSE", "关闭"),
            16,
            topRight,
            new Vector2(170f, 38f),
            new Vector2(-110f, -40f),
            Close,
            out _);

        // The developer's no-cooldown switch for the local player's active skills.
        _noCooldownButton = KrpUiButton.Create(
            _panel.transform,
            "CardPoolNoCooldown",
            string.Empty,
            16,
            topRight,
            new Vector2(240f, 38f),
            new Vector2(-320f, -40f),
            () =>
            {
                RogueDeveloperActiveSkillCooldown.SetLocalEnabled(!RogueDeveloperActiveSkillCooldown.LocalEnabled);
                UpdateNoCooldownText();
            },
            out _noCooldownText);

        _grid = new KrpCardGrid(_panel.transform, new Vector2(0f, 10f), TileSize, Columns, Rows, TileSpacing, CreateView);

        var bottom = new Vector2(0.5f, 0f);
        _statusText = UiFactory.CreateText("CardPoolStatus", _panel.transform, string.Empty, 15, TextAnchor.MiddleCenter, UiFactory.DangerColor);
        _statusText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_statusText, bottom, bottom, new Vector2(900f, 26f), new Vector2(0f, 24f));
        _panel.SetActive(false);
    }

    public bool IsVisible => _panel != null && _panel.activeSelf;

    /// <summary>
    /// Reports 0 while hidden, since Close clears the grid.
    /// </summary>
    public int CardViewCount => IsVisible ? _grid.Views.Count : 0;

    /// <summary>Opens the development pool of reward cards, highest rarity first.</summary>
    public void Show(RogueCard[] cards, IEnumerable<int> selectedIds, Func<RogueCard, bool, bool> onToggled)
    {
        // A null selectedIds counts as nothing selected.
        var selected = new HashSet<int>(selectedIds ?? Enumerable.Empty<int>());
        // Null cards are dropped, and cards of equal rarity rank fall back to ascending
        // PersistentID, so the tile order is the same on every opening.
        IEnumerable<Entry> entries = (cards ?? Array.Empty<RogueCard>())
            .Where(card => card != null)
            .OrderByDescending(card => RogueUiAssetLibrary.RarityRank(card.Rarity ?? string.Empty))
            .ThenBy(card => card.PersistentID)
            .Select(card => new Entry(card, null, selected.Contains(card.PersistentID)));
        // A null callback refuses every toggle. The wrapper dereferences entry.Card, which is set
        // for every entry built here.
        Open(entries, (entry, enable) => onToggled != null && onToggled(entry.Card!, enable), corruptionMode: false);
    }

    /// <summary>Opens the lobby corruption picker.</summary>
    public void ShowCorruptions(CorruptionCard[] cards, string[] selectedIds, Func<CorruptionCard, bool, bool> onToggled)
    {
        // Corruption ids match ignoring case, and corruption cards keep the order they were given
        // in.
        var selected = new HashSet<string>(selectedIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        IEnumerable<Entry> entries = (cards ?? Array.Empty<CorruptionCard>())
            .Where(card => card != null)
            .Select(card => new Entry(null, card, selected.Contains(card.Id)));
        Open(entries, (entry, enable) => onToggled != null && onToggled(entry.Corruption!, enable), corruptionMode: true);
    }

    public void Tick()
    {
        if (!IsVisible)
        {
            return;
        }

        // Escape closes the panel and skips this frame's glow step.
        if (RogueKrpInputGuard.GetKeyDownRaw(KeyCode.Escape))
        {
            Close();
            return;
        }

        float now = Time.unscaledTime;
        if (now >= _nextGlowAt)
        {
            _nextGlowAt = now + 0.1f;
            _grid.Tick(_reducedMotion);
        }
    }

    public void Close()
    {
        // Emptying _entries and _toggle makes any later click on an old tile return early in
        // Toggle.
        _grid.Clear();
        _entries.Clear();
        _toggle = null;
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private void Open(IEnumerable<Entry> entries, Func<Entry, bool, bool> toggle, bool corruptionMode)
    {
        _entries.Clear();
        _entries.AddRange(entries);
        _toggle = toggle;
        _corruptionMode = corruptionMode;
        _titleText.text = corruptionMode
            ? RogueLocalization.Pick("WARDEN'S CORRUPTION / LOBBY SELECTION", "典狱长腐化 / 大厅选择")
            : RogueLocalization.Pick("DEVELOPMENT CARD POOL", "开发者卡池");
        _statusText.text = string.Empty;
        _noCooldownButton.gameObject.SetActive(!corruptionMode);
        UpdateNoCooldownText();
        _panel.SetActive(true);
        // Moves the panel after its siblings so it draws over them.
        _panelRect.SetAsLastSibling();
        // resetPage: true starts every opening on the first page.
        _grid.Show(_entries.Count, resetPage: true);
        UpdateCountText();
    }

    private RogueCardView CreateView(Transform parent, int index)
    {
        Entry entry = _entries[index];
        RogueCardView view = entry.Card != null
            ? RogueCardView.Create(parent, entry.Card, compact: true, () => Toggle(index))
            : RogueCardView.Create(parent, entry.Corruption!, compact: true, () => Toggle(index));
        ApplyEntryState(view, entry);
        return view;
    }

    private void Toggle(int index)
    {
        if (!IsVisible || _toggle == null || index < 0 || index >= _entries.Count)
        {
            return;
        }

        Entry entry = _entries[index];
        // Asks for the opposite of the current flag, so clicking an enabled tile asks the callback
        // to turn it off.
        bool enable = !entry.Selected;
        bool accepted;
        try
        {
            accepted = _toggle(entry, enable);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[KRP UI] Card pool toggle failed.", ex);
            // A throwing callback counts as a refusal, so the tile keeps its old state.
            accepted = false;
        }

        // The callback may have closed this panel or opened another one in front of it.
        if (!IsVisible)
        {
            return;
        }

        // This branch is the only place Selected changes, so the flag follows what the owner
        // accepted.
        if (accepted)
        {
            entry.Selected = enable;
            _statusText.text = string.Empty;
            KrpUiSfx.Play(KrpUiSfx.Select, 0.5f, 0.05f);
        }
        else
        {
            _statusText.text = _corruptionMode
                ? RogueLocalization.Pick("Change refused: only the host edits the corruption set, which keeps 1-6 cards.", "更改被拒绝：仅房主可编辑腐化卡组，且须保留 1-6 张。")
                : RogueLocalization.Pick("Change refused.", "更改被拒绝。");
            KrpUiSfx.Play(KrpUiSfx.Denied, 0.45f, 0.2f);
        }

        // When the grid has no view for this index, only the entry changes; CreateView applies the
        // entry's state whenever it builds that tile.
        RogueCardView? view = _grid.ViewFor(index);
        if (view != null)
        {
            ApplyEntryState(view, entry);
        }

        UpdateCountText();
    }

    private void ApplyEntryState(RogueCardView view, Entry entry)
    {
        view.SetSelected(entry.Selected, _reducedMotion);
        // The footer text and its colour both follow Selected.
        view.FooterText.text = entry.Selected
            ? RogueLocalization.Pick("● ENABLED", "● 已启用")
            : RogueLocalization.Pick("○ OFF", "○ 未启用");
        view.FooterText.color = entry.Selected ? UiFactory.AccentColor : UiFactory.MutedTextColor;
    }

    private void UpdateNoCooldownText()
    {
        _noCooldownText.text = RogueDeveloperActiveSkillCooldown.LocalEnabled
            ? RogueLocalization.Pick("NO COOLDOWN: ON", "无冷却：开")
            : RogueLocalization.Pick("NO COOLDOWN: OFF", "无冷却：关");
    }

    private void UpdateCountText()
    {
        // Recounts every entry on each call instead of keeping a running total.
        int selected = _entries.Count(entry => entry.Selected);
        _countText.text = _corruptionMode
            ? RogueLocalization.Format("{0} cards / {1} selected / click a card to toggle", "共 {0} 张 / 已选 {1} 张 / 点击卡牌切换", _entries.Count, selected)
            : RogueLocalization.Format("{0} cards / {1} enabled / click a card to toggle", "共 {0} 张 / 已启用 {1} 张 / 点击卡牌切换", _entries.Count, selected);
    }

    /// <summary>One tile's card (reward or corruption) and its on/off state.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// The Show methods set exactly one of card and corruption, and always a non-null one.
        /// </summary>
        public Entry(RogueCard? card, CorruptionCard? corruption, bool selected)
        {
            Card = card;
            Corruption = corruption;
            Selected = selected;
        }

        public RogueCard? Card { get; }
        public CorruptionCard? Corruption { get; }
        public bool Selected { get; set; }
    }
}
