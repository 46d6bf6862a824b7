/*
 * Builds a small text panel once through UiFactory and fills it from a RogueState's owned cards.
 * Refresh compares the state's Version with the last one it drew, so repeated calls after no
 * change return at once and the text is rebuilt only after the state changes.
 */
using System.Collections.Generic;
using System.Linq;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Bottom-left strip naming the active cards: a count line and the card names, repeats merged as
/// "xN". The HUD root currently keeps it hidden.
/// </summary>
public sealed class BuffBar
{
    private const int MaxNames = 10;
    private readonly GameObject _panel;
    private readonly Text _text;
    /// <summary>
    /// Starts at -1 so the first Refresh always writes the text, since a state's Version starts at
    /// 0 and only counts up.
    /// </summary>
    private int _lastVersion = -1;

    public BuffBar(Transform parent)
    {
        var anchor = new Vector2(0f, 0f);
        _panel = UiFactory.CreatePanel("KRP.BuffBar", parent, anchor, anchor, new Vector2(620f, 58f), new Vector2(330f, 44f));
        UiFactory.SetRect(UiFactory.CreateImage("BuffBarAccent", _panel.transform, UiFactory.AccentColor), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(4f, 40f), new Vector2(12f, 0f));
        _text = UiFactory.CreateText("BuffBarText", _panel.transform, RogueLocalization.ActiveCardsStatus(0), 14, TextAnchor.MiddleLeft, UiFactory.TextColor);
        _text.resizeTextForBestFit = true;
        _text.resizeTextMinSize = 10;
        _text.resizeTextMaxSize = 14;
        UiFactory.Stretch(_text, 24f, 4f, 12f, 4f);
    }

    public void Refresh(RogueState state)
    {
        if (state == null || state.Version == _lastVersion)
        {
            return;
        }

        _lastVersion = state.Version;
        IReadOnlyList<RogueCard> cards = state.SelectedCards;
        // Groups by PersistentID in first-taken order, so three copies of one card become a single
        // name ending in " x3" and names holds one entry per distinct card.
        var names = cards
            .GroupBy(card => card.PersistentID)
            .Select(group => group.Count() > 1 ? $"{group.First().DisplayName()} x{group.Count()}" : group.First().DisplayName())
            .ToList();
        // Only the first MaxNames names are joined; with 13 distinct cards the line shows 10 names
        // and ends in "  +3".
        string line = string.Join("  /  ", names.Take(MaxNames));
        if (names.Count > MaxNames)
        {
            line += $"  +{names.Count - MaxNames}";
        }

        // The count passed to ActiveCardsStatus is cards.Count, which counts every copy, while the
        // name list merges copies, so three copies of one card show a count of 3 above one name.
        _text.text = names.Count == 0
            ? RogueLocalization.ActiveCardsStatus(0)
            : RogueLocalization.ActiveCardsStatus(cards.Count) + "\n" + line;
    }

    public void SetVisible(bool visible)
    {
        _panel.SetActive(visible);
    }
}
