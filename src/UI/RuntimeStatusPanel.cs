/*
 * Shows a single line of runtime status text in a small bar at the top centre of its parent. While
 * visible, it refreshes the text from RogueGameplayRuntime at most every 0.25 s of unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

public sealed class RuntimeStatusPanel
{
    private readonly GameObject _panel;
    private readonly Text _text;
    /// <summary>
    /// Holds an unscaled time and starts at zero, so the first visible Tick always refreshes.
    /// </summary>
    private float _nextUpdateAt;
    private bool _visible = true;
    private string _lastText = string.Empty;

    public RuntimeStatusPanel(Transform parent)
    {
        _panel = UiFactory.CreatePanel("RuntimeStatusPanel", parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(680f, 30f), new Vector2(0f, -83f));
        UiFactory.SetRect(UiFactory.CreateImage("RuntimeStatusAccent", _panel.transform, UiFactory.AccentColor), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(4f, 18f), new Vector2(18f, 0f));
        _text = UiFactory.CreateText("RuntimeStatusText", _panel.transform, string.Empty, 13, TextAnchor.MiddleCenter, UiFactory.TextColor);
        // The text shrinks from 13 down to 10 to fit inside the 680x30 bar.
        _text.resizeTextForBestFit = true;
        _text.resizeTextMinSize = 10;
        _text.resizeTextMaxSize = 13;
        UiFactory.Stretch(_text, 30f, 3f, 12f, 3f);
    }

    public void Tick()
    {
        // While hidden, the panel skips polling entirely.
        if (!_visible || Time.unscaledTime < _nextUpdateAt)
        {
            return;
        }

        _nextUpdateAt = Time.unscaledTime + 0.25f;
        // Passes scaled game time, while the throttle above uses unscaled time.
        string next = QualeTra.Runtime.RogueGameplayRuntime.GetRuntimeStatusText(Time.time);
        // The Text component is touched only when the status string actually changes.
        if (!string.Equals(_lastText, next, System.StringComparison.Ordinal))
        {
            _lastText = next;
            _text.text = next;
        }
    }

    public void SetVisible(bool visible)
    {
        // When the panel is shown again, the next Tick refreshes right away if the interval has
        // already passed.
        _visible = visible;
        _panel.SetActive(visible);
    }
}
