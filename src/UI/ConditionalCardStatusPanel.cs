/*
 * Builds, from the run state, a list of owned cards that have a live status getter, and draws up
 * to eight of them as rows on a dark translucent HUD panel. Refresh rebuilds that list only when
 * the state version changes. It keeps each distinct card once and pairs it with a status function
 * found by effect type or by card ID. Tick is driven by the owner and polls at most every quarter
 * second of unscaled time. Each poll it decides visibility, calls each getter with game time and
 * pushes the text into a fixed pool of Row objects. SetVisible and Refresh both clear that
 * throttle so the next Tick redraws at once.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// HUD list, left of centre, of the owned cards whose effect depends on a condition, each with its
/// live status line from the runtime. Shown only in a level and only when such a card is owned.
/// </summary>
public sealed class ConditionalCardStatusPanel
{
    /// <summary>
    /// Also the size of the row pool built in the constructor; entries past this count are folded
    /// into the last row.
    /// </summary>
    private const int MaxRows = 8;
    /// <summary>
    /// Rows stack 40 units apart, so the panel grows by 40 per shown card plus 8 of padding.
    /// </summary>
    private const float RowHeight = 40f;
    private const float PanelWidth = 420f;

    /// <summary>Live status per card effect type; an empty text reads as "standby".</summary>
    private static readonly Dictionary<string, Func<float, string>> StatusByEffect = new(StringComparer.OrdinalIgnoreCase)
    {
        ["StableFormation"] = RogueGameplayRuntime.GetStableFormationStatusText,
        ["Chamber"] = RogueGameplayRuntime.GetChamberPrimeStatusText,
        ["BulletTax"] = _ => RogueGameplayRuntime.GetBulletTaxStatusText(),
        ["SettlementProtocol"] = _ => RogueGameplayRuntime.GetSettlementProtocolStatusText(),
        ["TrackingCalibration"] = _ => RogueGameplayRuntime.GetTrackingCalibrationStatusText(),
        ["PrecisionRecycle"] = _ => RogueGameplayRuntime.GetPrecisionRecycleStatusText(),
        ["DataBackflow"] = _ => RogueGameplayRuntime.GetDataBackflowStatusText(),
        ["Crossfire"] = _ => RogueGameplayRuntime.GetCrossfireStatusText(),
        ["BufferPadding"] = RogueGameplayRuntime.GetBufferPaddingStatusText,
        ["StressResponse"] = RogueGameplayRuntime.GetStressResponseStatusText,
        ["SoulSiphonStrike"] = _ => RogueGameplayRuntime.GetSoulSiphonStatusText(),
        ["ChronicTherapy"] = RogueGameplayRuntime.GetChronicTherapyStatusText,
        ["EmergencyEvasion"] = RogueGameplayRuntime.GetEmergencyEvasionStatusText,
        ["SilentProtocol"] = _ => RogueGameplayRuntime.ShouldShowSilentProtocolStatus() ? RogueGameplayRuntime.GetSilentProtocolStatusText() : string.Empty,
        ["SkilledHands"] = now => RogueGameplayRuntime.ShouldShowSkilledHandsStatus(now) ? RogueGameplayRuntime.GetSkilledHandsStatusText(now) : string.Empty,
        ["CatalyticReaction"] = _ => RogueGameplayRuntime.GetCatalyticReactionStatusText(),
        ["Etherealization"] = RogueGameplayRuntime.GetEtherealizationStatusText,
        ["PenetrationProtocol"] = _ => RogueGameplayRuntime.GetPenetrationProtocolStatusText(),
        ["DeepRooted"] = _ => ThirdWaveCardRuntime.GetDeepRootedStatusText(),
        ["EngineeringMiracle"] = _ => ToolCardRuntime.GetEngineeringMiracleStatusText(),
    };

    /// <summary>Cards with a fixed condition text in the localisation table.</summary>
    private static readonly HashSet<int> ConditionTextCardIds = new() { 100301, 100306, 100313, 100314, 100315, 100318 };

    private readonly GameObject _panel;
    private readonly RectTransform _panelRect;
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Filled by Refresh and read by Tick; each pair keeps the getter itself, so status text is
    /// recomputed on every poll rather than stored.
    /// </summary>
    private readonly List<(RogueCard Card, Func<float, string> Status)> _entries = new();
    private bool _visible = true;
    /// <summary>
    /// Starts at -1 so the first Refresh rebuilds, unless the state's version is also -1.
    /// </summary>
    private int _lastVersion = -1;
    /// <summary>
    /// Unscaled time before which Tick does nothing; zero makes the next Tick run at once.
    /// </summary>
    private float _nextUpdateAt;

    public ConditionalCardStatusPanel(Transform parent)
    {
        var anchor = new Vector2(0f, 0.5f);
        // Anchored at the left edge, halfway up; the x offset is half the width plus 24 (234 in
        // all), and the height starts at one row until Tick resizes it.
        _panel = UiFactory.CreatePanel("KRP.ConditionalCardStatus", parent, anchor, anchor, new Vector2(PanelWidth, RowHeight), new Vector2(PanelWidth * 0.5f + 24f, 40f));
        _panelRect = _panel.GetComponent<RectTransform>();
        _panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.34f);
        for (int i = 0; i < MaxRows; i++)
        {
            _rows.Add(new Row(_panel.transform, i));
        }

        // Stays hidden until a Tick finds entries while in a level.
        _panel.SetActive(false);
    }

    /// <summary>Rows currently showing a card.</summary>
    public int CardViewCount => _panel.activeSelf ? Math.Min(_entries.Count, MaxRows) : 0;

    public void Refresh(RogueState state)
    {
        // The same version is taken to mean unchanged owned cards, so the existing entries and
        // their getters are kept.
        if (state == null || state.Version == _lastVersion)
        {
            return;
        }

        _lastVersion = state.Version;
        _entries.Clear();
        // A card listed twice under one persistent ID gets one row; null cards are skipped.
        var seen = new HashSet<int>();
        foreach (RogueCard card in state.SelectedCards)
        {
            if (card == null || !seen.Add(card.PersistentID))
            {
                continue;
            }

            // Cards with no known status source get no row at all.
            Func<float, string>? status = FindStatus(card);
            if (status != null)
            {
                _entries.Add((card, status));
            }
        }

        // Forces the next Tick to redraw with the new list instead of waiting out the
        // quarter-second throttle.
        _nextUpdateAt = 0f;
    }

    public void SetVisible(bool visible)
    {
        _visible = visible;
        // Hiding takes effect at once, while showing is left to the next Tick, which also checks
        // for entries and the level state.
        _nextUpdateAt = 0f;
        if (!visible)
        {
            _panel.SetActive(false);
        }
    }

    public void Tick()
    {
        if (Time.unscaledTime < _nextUpdateAt)
        {
            return;
        }

        // The throttle runs on unscaled time, so polling keeps going when the game's time scale is
        // zero.
        _nextUpdateAt = Time.unscaledTime + 0.25f;
        bool show = _visible && _entries.Count > 0 && IsExpeditionInLevel();
        if (_panel.activeSelf != show)
        {
            _panel.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        // Getters receive scaled game time, unlike the throttle above.
        float now = Time.time;
        int shown = Math.Min(_entries.Count, MaxRows);
        // Walks the whole pool so rows left over from a longer list are hidden.
        for (int i = 0; i < _rows.Count; i++)
        {
            if (i >= shown)
            {
                _rows[i].Hide();
                continue;
            }

            (RogueCard card, Func<float, string> getStatus) = _entries[i];
            string status = ReadStatus(card, getStatus, now);
            // The last row names how many more cards did not fit.
            if (i == MaxRows - 1 && _entries.Count > MaxRows)
            {
                // The count includes the entry this row replaces: with 10 entries, rows 0 to 6
                // show cards and row 7 reads +3, for the eighth, ninth and tenth. Row 7 still
                // carries the eighth card's name and bar.
                status = RogueLocalization.Format("+{0} more conditional cards", "还有 {0} 张条件卡牌", _entries.Count - MaxRows + 1);
            }

            _rows[i].Show(card, status);
        }

        // With 3 shown the panel becomes 3 × 40 + 8 = 128 high: the rows' 4-unit top offset plus 4
        // spare at the bottom.
        _panelRect.sizeDelta = new Vector2(PanelWidth, shown * RowHeight + 8f);
    }

    private static Func<float, string>? FindStatus(RogueCard card)
    {
        // Effects are checked in order and the first type with a getter wins; the lookup ignores
        // case.
        foreach (RogueCardEffect effect in card.Effects)
        {
            if (effect?.Type != null && StatusByEffect.TryGetValue(effect.Type, out Func<float, string> status))
            {
                return status;
            }
        }

        if (ConditionTextCardIds.Contains(card.PersistentID))
        {
            // The closure captures the card, so its ID is read at each call.
            return now => RogueLocalization.ConditionalCardStatus(card.PersistentID, now);
        }

        return null;
    }

    /// <summary>A failing status getter reads as standby instead of breaking the HUD tick.</summary>
    private static string ReadStatus(RogueCard card, Func<float, string> getStatus, float now)
    {
        string text;
        try
        {
            text = getStatus(now);
        }
        catch (Exception ex)
        {
            // Logged under a per-card key limited to once per 10 seconds, so a getter that fails
            // on every poll does not flood the log.
            RogueLogger.InfoRateLimited("KrpConditionalStatus:" + card.PersistentID, "[KRP UI] Card status failed: " + ex.Message, 10f);
            text = string.Empty;
        }

        // Whitespace-only text also counts as empty.
        return string.IsNullOrWhiteSpace(text) ? RogueLocalization.Pick("Standby", "待命") : text;
    }

    private static bool IsExpeditionInLevel()
    {
        try
        {
            return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
        }
        catch
        {
            // Any exception from the game-state query reads as not in a level, which hides the
            // panel.
            return false;
        }
    }

    /// <summary>One line: rarity bar, card name, status text.</summary>
    private sealed class Row
    {
        private readonly GameObject _root;
        private readonly Image _bar;
        private readonly Text _name;
        private readonly Text _status;
        private string _lastName = string.Empty;
        private string _lastStatus = string.Empty;

        public Row(Transform parent, int index)
        {
            var top = new Vector2(0f, 1f);
            // Stretched across the top edge; row n is centred 4 + 40 × (n + 0.5) units down, so
            // row 0 spans 4 to 44.
            _root = UiFactory.CreateRect("ConditionalRow_" + index, parent, top, new Vector2(1f, 1f), new Vector2(0f, RowHeight), new Vector2(0f, -4f - RowHeight * (index + 0.5f)));
            _bar = UiFactory.CreateImage("RarityBar", _root.transform, UiFactory.AccentColor);
            // A 3-wide bar, 10 shorter than the row, inset 10 from the left.
            UiFactory.SetRect(_bar, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(3f, RowHeight - 10f), new Vector2(10f, 0f));
            _name = UiFactory.CreateText("Name", _root.transform, string.Empty, 13, TextAnchor.MiddleLeft, UiFactory.TextColor);
            _name.fontStyle = FontStyle.Bold;
            // The name takes the upper 18 units and the status the lower 18, both 30 narrower than
            // the row.
            UiFactory.SetRect(_name, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(-30f, 18f), new Vector2(5f, -11f));
            _status = UiFactory.CreateText("Status", _root.transform, string.Empty, 12, TextAnchor.MiddleLeft, UiFactory.MutedTextColor);
            // Long status text shrinks from size 12 down to 9 before it overflows.
            _status.resizeTextForBestFit = true;
            _status.resizeTextMinSize = 9;
            _status.resizeTextMaxSize = 12;
            UiFactory.SetRect(_status, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 18f), new Vector2(5f, 11f));
            _root.SetActive(false);
        }

        public void Show(RogueCard card, string status)
        {
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            string name = card.DisplayName();
            // Text is written only when it changes, since Tick calls Show on every poll; the
            // rarity colour is set together with the name.
            if (!string.Equals(name, _lastName, StringComparison.Ordinal))
            {
                _lastName = name;
                _name.text = name;
                // A missing rarity is passed as empty text.
                _bar.color = RogueUiAssetLibrary.RarityPrimaryColor(card.Rarity ?? string.Empty);
            }

            if (!string.Equals(status, _lastStatus, StringComparison.Ordinal))
            {
                _lastStatus = status;
                _status.text = status;
            }
        }

        public void Hide()
        {
            if (_root.activeSelf)
            {
                _root.SetActive(false);
            }
        }
    }
}
