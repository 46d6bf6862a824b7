using System;
using System.Collections.Generic;
using QualeTra.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Lays out one page of card views in centred rows around an anchor point of its parent, with a
/// page switcher below when the items do not fit on one page. Views are built by the owner's
/// factory from an item index, and only the current page exists as objects.
/// </summary>
internal sealed class KrpCardGrid
{
    private readonly RectTransform _area;
    private readonly Vector2 _cellSize;
    private readonly Vector2 _spacing;
    private readonly int _columns;
    private readonly int _rows;
    private readonly Func<Transform, int, RogueCardView> _createView;
    private readonly List<RogueCardView> _views = new();
    private readonly GameObject _pager;
    private readonly Text _pageText;
    private int _itemCount;
    private int _page;

    public KrpCardGrid(
        Transform parent,
        Vector2 center,
        Vector2 cellSize,
        int columns,
        int rows,
        Vector2 spacing,
        Func<Transform, int, RogueCardView> createView)
    {
        _cellSize = cellSize;
        _spacing = spacing;
        _columns = Mathf.Max(1, columns);
        _rows = Mathf.Max(1, rows);
        _createView = createView;
        var half = new Vector2(0.5f, 0.5f);
        _area = UiFactory.CreateRect("CardGrid", parent, half, half, Vector2.zero, center).GetComponent<RectTransform>();

        float pagerY = -(FullHeight * 0.5f) - 26f;
        _pager = UiFactory.CreateRect("CardGridPager", _area, half, half, new Vector2(320f, 36f), new Vector2(0f, pagerY));
        KrpUiButton.Create(_pager.transform, "PagePrevious", "<", 20, half, new Vector2(56f, 34f), new Vector2(-120f, 0f), () => TurnPage(-1), out _);
        KrpUiButton.Create(_pager.transform, "PageNext", ">", 20, half, new Vector2(56f, 34f), new Vector2(120f, 0f), () => TurnPage(1), out _);
        _pageText = UiFactory.CreateText("PageText", _pager.transform, string.Empty, 16, TextAnchor.MiddleCenter, UiFactory.MutedTextColor);
        UiFactory.SetRect(_pageText, half, half, new Vector2(160f, 34f), Vector2.zero);
        _pager.SetActive(false);
    }

    public int PageSize => _columns * _rows;
    public int FirstIndex => _page * PageSize;
    public int PageCount => Mathf.Max(1, (_itemCount + PageSize - 1) / PageSize);
    public IReadOnlyList<RogueCardView> Views => _views;

    /// <summary>Height of a full page of rows, used to place the pager and size the owner.</summary>
    public float FullHeight => _rows * _cellSize.y + (_rows - 1) * _spacing.y;

    /// <summary>Width of the widest row for the given item count.</summary>
    public float ContentWidth(int itemCount)
    {
        int columns = Mathf.Clamp(itemCount, 1, _columns);
        return columns * _cellSize.x + (columns - 1) * _spacing.x;
    }

    /// <summary>Height of the rows the given item count uses on one page.</summary>
    public float ContentHeight(int itemCount)
    {
        int rows = Mathf.Clamp((itemCount + _columns - 1) / _columns, 1, _rows);
        return rows * _cellSize.y + (rows - 1) * _spacing.y;
    }

    /// <summary>Rebuilds the views for itemCount items, back on the first page when asked.</summary>
    public void Show(int itemCount, bool resetPage)
    {
        _itemCount = Mathf.Max(0, itemCount);
        if (resetPage)
        {
            _page = 0;
        }

        Rebuild();
    }

    /// <summary>The view of an item when it is on the current page, else null.</summary>
    public RogueCardView? ViewFor(int itemIndex)
    {
        int local = itemIndex - FirstIndex;
        return local >= 0 && local < _views.Count ? _views[local] : null;
    }

    public void Clear()
    {
        foreach (RogueCardView view in _views)
        {
            view.Destroy();
        }

        _views.Clear();
    }

    public void Tick(bool reducedMotion)
    {
        foreach (RogueCardView view in _views)
        {
            view.Tick(reducedMotion);
        }
    }

    private void TurnPage(int delta)
    {
        int page = Mathf.Clamp(_page + delta, 0, PageCount - 1);
        if (page == _page)
        {
            return;
        }

        _page = page;
        Rebuild();
    }

    private void Rebuild()
    {
        Clear();
        _page = Mathf.Clamp(_page, 0, PageCount - 1);
        int first = FirstIndex;
        int onPage = Mathf.Min(PageSize, _itemCount - first);
        float top = ContentHeight(onPage) * 0.5f;
        var half = new Vector2(0.5f, 0.5f);
        for (int local = 0; local < onPage; local++)
        {
            int row = local / _columns;
            int column = local % _columns;
            // Each row is centred on its own, so a short last row sits in the middle.
            int inRow = Mathf.Min(_columns, onPage - row * _columns);
            float rowWidth = inRow * _cellSize.x + (inRow - 1) * _spacing.x;
            var position = new Vector2(
                -rowWidth * 0.5f + _cellSize.x * 0.5f + column * (_cellSize.x + _spacing.x),
                top - _cellSize.y * 0.5f - row * (_cellSize.y + _spacing.y));
            RogueCardView view = _createView(_area, first + local);
            RectTransform rect = view.Rect;
            rect.anchorMin = half;
            rect.anchorMax = half;
            rect.sizeDelta = _cellSize;
            rect.anchoredPosition = position;
            _views.Add(view);
        }

        _pager.SetActive(PageCount > 1);
        _pageText.text = RogueLocalization.Format("PAGE {0} / {1}", "第 {0} / {1} 页", _page + 1, PageCount);
    }
}
