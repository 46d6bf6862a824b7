/*
 * Holds the last seed, state version and card count pushed by Refresh. While shown, it writes
 * them, with the UI art sprite and texture counts, into one text at most every half second of
 * unscaled time. Showing needs both the caller's request and the debug flag given at construction.
 */
using QualeTra.Core;
using QualeTra.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// Top-left debug readout: run seed, state version, card count and the UI art cache. It can only
/// be shown when debugging was enabled at creation.
/// </summary>
public sealed class DebugOverlay
{
    private readonly bool _debugEnabled;
    private readonly GameObject _panel;
    private readonly Text _text;
    private int _seed;
    private int _version;
    private int _cardCount;
    private float _nextUpdateAt;
    private string _lastText = string.Empty;

    public DebugOverlay(Transform parent, bool debugEnabled)
    {
        _debugEnabled = debugEnabled;
        var anchor = new Vector2(0f, 1f);
        _panel = UiFactory.CreatePanel("KRP.DebugOverlay", parent, anchor, anchor, new Vector2(260f, 110f), new Vector2(146f, -176f));
        _text = UiFactory.CreateText("DebugOverlayText", _panel.transform, string.Empty, 12, TextAnchor.MiddleLeft, UiFactory.MutedTextColor);
        UiFactory.Stretch(_text, 10f, 6f, 8f, 6f);
        _panel.SetActive(false);
    }

    public void Refresh(RogueState state)
    {
        if (state == null)
        {
            return;
        }

        _seed = state.Seed;
        _version = state.Version;
        _cardCount = state.SelectedCards.Count;
        // The next Tick writes the new values at once.
        _nextUpdateAt = 0f;
    }

    /// <summary>
    /// Resetting the throttle lets the first Tick after showing write the text at once.
    /// </summary>
    public void SetVisible(bool visible)
    {
        _panel.SetActive(visible && _debugEnabled);
        _nextUpdateAt = 0f;
    }

    public void Tick()
    {
        // Nothing is recomputed while hidden, though Refresh still records values.
        if (!_panel.activeSelf || Time.unscaledTime < _nextUpdateAt)
        {
            return;
        }

        _nextUpdateAt = Time.unscaledTime + 0.5f;
        string next = RogueLocalization.DebugOverlayStatus(_seed, _version, _cardCount)
            + $"\nUI ART    {RogueUiAssetLibrary.SpriteCount} / {RogueUiAssetLibrary.TextureCount}";
        // Skips writing identical text, which is the case whenever nothing changed since the last
        // write.
        if (!string.Equals(next, _lastText, System.StringComparison.Ordinal))
        {
            _lastText = next;
            _text.text = next;
        }
    }
}
