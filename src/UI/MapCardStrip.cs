/*
 * Lists the player's owned cards as a grid of compact tiles, with copies that share a PersistentID
 * merged into one tile that carries a count. Refresh rebuilds the owned list only when the run
 * state's version changes, and it redraws only if the panel is open. TogglePanel remembers whether
 * the map was open, brings the panel to the front and rebuilds from the first page. Tick must run
 * every frame while the panel is open: it handles Escape, closes the panel when the map closes,
 * and throttles the tile glow to once every 0.1 s. The grid builds each tile by calling CreateView
 * with an index into the owned list, so that list has to be filled before the grid is shown.
 */
using System.Collections.Generic;
using System.Linq;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// The map page's card browser, opened by the native "KRP CARDS" button: the owned cards as tiles,
/// repeats merged with a count. It is modal while open and closes on Escape, on the close button,
/// or when the map it was opened from closes.
/// </summary>
public sealed class MapCardStrip
{
    /// <summary>
    /// Passed to KrpCardGrid as its column and row counts, so it lays out six by three tiles.
    /// </summary>
    private const int Columns = 6;
    private const int Rows = 3;
    private static readonly Vector2 TileSize = new Vector2(230f, 170f);
    private static readonly Vector2 TileSpacing = new Vector2(12f, 12f);

    private readonly GameObject _panel;
    private readonly RectTransform _panelRect;
    private readonly Text _titleText;
    private readonly Text _emptyText;
    private readonly KrpCardGrid _grid;
    /// <summary>
    /// Holds one entry per distinct PersistentID: the first card of that group and the number of
    /// copies. CreateView indexes into it, so it must match the count last given to the grid.
    /// </summary>
    private readonly List<(RogueCard Card, int Count)> _owned = new();
    /// <summary>
    /// Starts at -1 so that the first Refresh with any other version fills the list.
    /// </summary>
    private int _lastVersion = -1;
    /// <summary>
    /// Only when this is true does Tick close the browser because the map closed.
    /// </summary>
    private bool _openedWithMap;
    /// <summary>
    /// Tick skips the glow update until unscaled time reaches this value.
    /// </summary>
    private float _nextGlowAt;

    public MapCardStrip(Transform parent)
    {
        var half = new Vector2(0.5f, 0.5f);
        _panel = UiFactory.CreatePanel("KRP.MapCardStrip", parent, half, half, new Vector2(1540f, 720f), new Vector2(0f, -30f));
        _panelRect = _panel.GetComponent<RectTransform>();

        var topLeft = new Vector2(0f, 1f);
        _titleText = UiFactory.CreateText("MapCardsTitle", _panel.transform, string.Empty, 22, TextAnchor.MiddleLeft, UiFactory.AccentColor);
        _titleText.fontStyle = FontStyle.Bold;
        UiFactory.SetRect(_titleText, topLeft, topLeft, new Vector2(900f, 40f), new Vector2(480f, -32f));

        var topRight = new Vector2(1f, 1f);
        KrpUiButton.Create(
            _panel.transform,
            "MapCardsClose",
            "[ESC]  " + RogueLocalization.Pick("CLOSE", "关闭"),
            16,
            topRight,
            new Vector2(170f, 38f),
            new Vector2(-110f, -38f),
            ClosePanel,
            out _);

        // CreateView is the grid's factory; the grid asks it for tiles by index, from 0 up to the
        // count passed to Show.
        _grid = new KrpCardGrid(_panel.transform, new Vector2(0f, 0f), TileSize, Columns, Rows, TileSpacing, CreateView);
        _emptyText = UiFactory.CreateText("MapCardsEmpty", _panel.transform, RogueLocalization.Pick("No cards owned yet.", "尚未获得卡牌。"), 18, TextAnchor.MiddleCenter, UiFactory.MutedTextColor);
        UiFactory.SetRect(_emptyText, half, half, new Vector2(600f, 40f), Vector2.zero);
        _panel.SetActive(false);
    }

    public bool IsPanelVisible => _panel != null && _panel.activeSelf;

    /// <summary>
    /// Reports 0 while the panel is hidden, whatever the grid still holds.
    /// </summary>
    public int CardViewCount => IsPanelVisible ? _grid.Views.Count : 0;

    public void TogglePanel()
    {
        if (IsPanelVisible)
        {
            ClosePanel();
            return;
        }

        // Read before the panel is shown, so a browser opened away from the map is not closed on
        // the next Tick.
        _openedWithMap = RogueMapUiState.IsMapOpen;
        _panel.SetActive(true);
        // Draws the panel above its siblings under the same parent.
        _panelRect.SetAsLastSibling();
        Rebuild(resetPage: true);
        RogueLogger.Info($"[KRP MapUI] Map card browser opened with {_owned.Count} card(s).");
    }

    public void ClosePanel()
    {
        // Leaves a closed browser with no tiles; the next open rebuilds them through Rebuild.
        _grid.Clear();
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    public void Refresh(RogueState state)
    {
        // An unchanged version costs nothing, so callers can call this every frame; a null state
        // is ignored.
        if (state == null || state.Version == _lastVersion)
        {
            return;
        }

        _lastVersion = state.Version;
        _owned.Clear();
        // Groups keep the order in which each ID first appears; cards with IDs 7, 3, 7 give (7, 2)
        // and (3, 1).
        foreach (IGrouping<int, RogueCard> group in state.SelectedCards.GroupBy(card => card.PersistentID))
        {
            _owned.Add((group.First(), group.Count()));
        }

        // While hidden, only the list is updated; TogglePanel rebuilds when the panel opens.
        if (IsPanelVisible)
        {
            // Keeps the current page so that a state change does not jump back to the start.
            Rebuild(resetPage: false);
        }
    }

    public void Tick()
    {
        if (!IsPanelVisible)
        {
            return;
        }

        // Closing the map closes its browser; a browser opened while no map was tracked stays.
        if (RogueKrpInputGuard.GetKeyDownRaw(KeyCode.Escape) || (_openedWithMap && !RogueMapUiState.IsMapOpen))
        {
            ClosePanel();
            return;
        }

        // Uses unscaled time so the glow keeps running when Time.timeScale is 0.
        float now = Time.unscaledTime;
        if (now >= _nextGlowAt)
        {
            _nextGlowAt = now + 0.1f;
            _grid.Tick(false);
        }
    }

    private void Rebuild(bool resetPage)
    {
        // Counts copies rather than tiles, so (7, 2) and (3, 1) give a title of 3 over 2 tiles.
        int total = _owned.Sum(entry => entry.Count);
        _titleText.text = RogueLocalization.ActiveCardsStatus(total);
        _emptyText.gameObject.SetActive(_owned.Count == 0);
        _grid.Show(_owned.Count, resetPage);
    }

    private RogueCardView CreateView(Transform parent, int index)
    {
        (RogueCard card, int count) = _owned[index];
        RogueCardView view = RogueCardView.Create(parent, card, compact: true, null);
        // Only repeats get a badge: a count of 2 shows "x2", and a single card leaves the footer
        // blank.
        view.FooterText.text = count > 1 ? $"x{count}" : string.Empty;
        return view;
    }
}
