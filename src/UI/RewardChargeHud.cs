/*
 * Draws a circular reward-charge meter that is shown only while an expedition is in the InLevel
 * state. The constructor builds a panel with a dim backing, a ring of 64 segments, a percent
 * readout, a progress label and a hidden escalation line. Refresh copies charge numbers from
 * RogueState only when its Version changes. Tick redraws at most every 1/30 s while animating and
 * every 0.08 s otherwise. UpdateVisuals eases the shown percent upward, snaps it downward, and
 * colours the segments and texts. Clearing _hasVisualState, as Refresh and UpdateVisibility do,
 * forces the next draw to snap.
 */
using QualeTra.Core;
using QualeTra.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

public sealed class RewardChargeHud
{
    /// <summary>
    /// Each segment covers 360/64 = 5.625 degrees of the ring.
    /// </summary>
    private const int SegmentCount = 64;
    private readonly GameObject _panel;
    private readonly Image[] _segments = new Image[SegmentCount];
    private readonly Text _escalationText;
    private readonly Text _centerText;
    private readonly Text _labelText;
    private readonly RectTransform _panelRect;
    private readonly bool _reducedMotion;
    private int _charge;
    /// <summary>
    /// Stays 100 until the first Refresh supplies a real requirement.
    /// </summary>
    private int _required = 100;
    private int _availableChoices;
    /// <summary>
    /// Starting at -1 makes the first Refresh count as a reset.
    /// </summary>
    private int _lastVersion = -1;
    private float _nextVisualUpdateAt;
    /// <summary>
    /// Shown fill in 0..1, which trails TargetPercent while easing upward.
    /// </summary>
    private float _displayPercent;
    /// <summary>
    /// When false, the next UpdateVisuals sets the shown fill straight to the target instead of
    /// easing toward it.
    /// </summary>
    private bool _hasVisualState;
    private bool _lastReady;
    /// <summary>
    /// Unscaled end time of the 0.42 s scale burst played when choices become available.
    /// </summary>
    private float _readyPulseUntil;
    private float _lastVisualUpdateAt;
    /// <summary>
    /// These cached strings let SetTextIfChanged skip rewriting Text.text when the value is
    /// unchanged.
    /// </summary>
    private string _lastCenterText = string.Empty;
    private string _lastLabelText = string.Empty;
    private string _lastEscalationText = string.Empty;

    public RewardChargeHud(Transform parent, bool reducedMotion = false)
    {
        _reducedMotion = reducedMotion;
        // The panel is 152x152 and anchored to the bottom-right corner, with its centre 120 left
        // and 198 up from that corner.
        _panel = UiFactory.CreateRect("KRP.RewardChargeHud", parent, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(152f, 152f), new Vector2(-120f, 198f));
        _panelRect = _panel.GetComponent<RectTransform>();
        _panelRect.pivot = new Vector2(0.5f, 0.5f);
        var back = UiFactory.CreateImage("RewardChargeBacking", _panel.transform, new Color(0f, 0f, 0f, 0.22f));
        UiFactory.SetRect(back, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(92f, 92f), Vector2.zero);

        _escalationText = UiFactory.CreateText("RewardEscalationText", _panel.transform, string.Empty, 15, TextAnchor.MiddleCenter, UiFactory.DangerColor);
        _escalationText.fontStyle = FontStyle.Bold;
        _escalationText.lineSpacing = 0.92f;
        _escalationText.resizeTextForBestFit = true;
        _escalationText.resizeTextMinSize = 10;
        _escalationText.resizeTextMaxSize = 15;
        AddReadableTextEffect(_escalationText, 0.95f);
        UiFactory.SetRect(_escalationText, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(240f, 58f), new Vector2(0f, 118f));
        _escalationText.gameObject.SetActive(false);

        for (var i = 0; i < SegmentCount; i++)
        {
            // Sin and cos put segment 0 at the top and advance clockwise. For example, i=16 gives
            // 90°, so the segment sits at (59, 0) on the right and is rotated -90° to point
            // outward.
            var degrees = i / (float)SegmentCount * 360f;
            var radians = degrees * Mathf.Deg2Rad;
            var roundedPosition = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
            var segment = UiFactory.CreateImage($"RewardChargeSegment_{i:00}", _panel.transform, InactiveColor);
            var rect = segment.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(5.5f, 16f);
            rect.anchoredPosition = roundedPosition * 59f;
            rect.localRotation = Quaternion.Euler(0f, 0f, -degrees);
            _segments[i] = segment;
        }

        _centerText = UiFactory.CreateText("RewardChargeCenter", _panel.transform, "0%", 30, TextAnchor.MiddleCenter, UiFactory.TextColor);
        _centerText.fontStyle = FontStyle.Bold;
        _centerText.resizeTextForBestFit = true;
        _centerText.resizeTextMinSize = 16;
        _centerText.resizeTextMaxSize = 30;
        AddReadableTextEffect(_centerText, 0.9f);
        UiFactory.SetRect(_centerText, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(78f, 42f), new Vector2(0f, 8f));

        _labelText = UiFactory.CreateText("RewardChargeLabel", _panel.transform, "DRAW", 11, TextAnchor.MiddleCenter, UiFactory.MutedTextColor);
        _labelText.fontStyle = FontStyle.Bold;
        _labelText.resizeTextForBestFit = true;
        _labelText.resizeTextMinSize = 8;
        _labelText.resizeTextMaxSize = 11;
        AddReadableTextEffect(_labelText, 0.75f);
        UiFactory.SetRect(_labelText, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(96f, 20f), new Vector2(0f, -26f));
        // forceText true writes every segment colour once at construction.
        UpdateVisuals(forceText: true);
        UpdateVisibility();
    }

    public void Refresh(RogueState state)
    {
        UpdateVisibility();
        // The visibility check runs before this early return, so the panel still hides or shows
        // when no new data has arrived.
        if (_lastVersion == state.Version)
        {
            return;
        }

        // A reset happens on the first data or after the visuals were invalidated by a show or
        // hide.
        var reset = _lastVersion < 0 || !_hasVisualState;
        _lastVersion = state.Version;
        _charge = state.RewardCharge;
        // Clamping to at least 1 keeps the TargetPercent division away from zero.
        _required = Mathf.Max(1, state.RewardChargeRequired);
        _availableChoices = state.RewardChoicesAvailable;
        var ready = _availableChoices > 0;
        // The burst plays only on a transition into ready, and never on the first data, while
        // hidden, or with reduced motion.
        if (ready && !_lastReady && !reset && _panel.activeSelf && !_reducedMotion)
        {
            _readyPulseUntil = Time.unscaledTime + 0.42f;
        }

        if (reset)
        {
            _hasVisualState = false;
        }

        _lastReady = ready;
        UpdateVisuals(forceText: false);
    }

    public void Tick()
    {
        if (!UpdateVisibility())
        {
            return;
        }

        if (Time.unscaledTime < _nextVisualUpdateAt)
        {
            return;
        }

        var targetPercent = TargetPercent;
        // The 0.0005 threshold is the same one UpdateVisuals uses to snap, so animation stops once
        // the fill has snapped.
        var animating = !_reducedMotion && (Mathf.Abs(_displayPercent - targetPercent) > 0.0005f || Time.unscaledTime < _readyPulseUntil);
        _nextVisualUpdateAt = Time.unscaledTime + (animating ? 1f / 30f : 0.08f);
        UpdateVisuals(forceText: false);
    }

    private void UpdateVisuals(bool forceText)
    {
        var now = Time.unscaledTime;
        var elapsed = Mathf.Max(0f, now - _lastVisualUpdateAt);
        _lastVisualUpdateAt = now;
        var targetPercent = TargetPercent;
        // Drops in charge and reduced motion apply at once; only rises are eased.
        if (!_hasVisualState || _reducedMotion || targetPercent < _displayPercent)
        {
            _displayPercent = targetPercent;
            _hasVisualState = true;
        }
        else
        {
            _displayPercent = KrpUiMotion.Damp(_displayPercent, targetPercent, 12f, elapsed);
            // Snapping the small remainder lets Tick fall back to the slower 0.08 s rate.
            if (Mathf.Abs(_displayPercent - targetPercent) < 0.0005f)
            {
                _displayPercent = targetPercent;
            }
        }

        var percent = _displayPercent;
        UpdateEscalationText();
        var ready = _availableChoices > 0;
        // When ready, this oscillates between 0.50 and 0.94 and drives the amber-to-cyan colour
        // blend.
        var pulse = ready && !_reducedMotion ? 0.72f + Mathf.Sin(now * 5.5f) * 0.22f : 0.86f;
        // This is a half sine over the 0.42 s window, going 0 to 1 to 0, so the panel scale peaks
        // at 1.07 after 0.21 s.
        var burstPhase = !_reducedMotion && ready && now < _readyPulseUntil
            ? Mathf.Sin((now - (_readyPulseUntil - 0.42f)) / 0.42f * Mathf.PI)
            : 0f;
        var panelPulse = 1f + Mathf.Max(0f, burstPhase) * 0.07f;
        _panelRect.localScale = new Vector3(panelPulse, panelPulse, 1f);
        var activeColor = ready
            ? Color.Lerp(new Color(0.98f, 0.68f, 0.16f, 1f), new Color(0.33f, 0.88f, 1f, 1f), Mathf.Clamp01(pulse))
            : new Color(0.96f, 0.62f, 0.12f, 0.92f);

        // Ready fills the whole ring. Otherwise, 37/100 gives 0.37*64 = 23.68, so 23 segments
        // light. The small epsilon keeps exact products such as 0.5*64 from flooring to 31.
        var activeSegments = ready ? SegmentCount : Mathf.FloorToInt(percent * SegmentCount + 0.0001f);
        for (var i = 0; i < _segments.Length; i++)
        {
            var color = i < activeSegments ? activeColor : InactiveColor;
            // Unchanged colours are skipped unless forceText asks for a full write.
            if (forceText || _segments[i].color != color)
            {
                _segments[i].color = color;
            }
        }

        if (ready)
        {
            // While ready, the centre shows F7 and the label shows READY, with xN added when more
            // than one choice is available.
            SetTextIfChanged(_centerText, "F7", ref _lastCenterText);
            _centerText.color = activeColor;
            SetTextIfChanged(_labelText, _availableChoices > 1 ? $"READY x{_availableChoices}" : "READY", ref _lastLabelText);
            _labelText.color = activeColor;
            return;
        }

        // This is floored, so 99.9% shows as 99% and never rounds up to 100% early.
        SetTextIfChanged(_centerText, Mathf.FloorToInt(percent * 100f) + "%", ref _lastCenterText);
        _centerText.color = UiFactory.TextColor;
        SetTextIfChanged(_labelText, _charge + "/" + _required, ref _lastLabelText);
        _labelText.color = UiFactory.MutedTextColor;
    }

    private bool UpdateVisibility()
    {
        var inExpedition = IsExpeditionInLevel();
        if (_panel.activeSelf != inExpedition)
        {
            _panel.SetActive(inExpedition);
            // Any show or hide clears the burst and throttle and restores normal scale, so the
            // next draw snaps cleanly.
            _hasVisualState = false;
            _readyPulseUntil = 0f;
            _nextVisualUpdateAt = 0f;
            _panelRect.localScale = Vector3.one;
        }

        return inExpedition;
    }

    private void UpdateEscalationText()
    {
        var text = RogueGameplayRuntime.GetRewardEscalationStatusText();
        // A null or empty status hides the escalation line.
        var active = !string.IsNullOrEmpty(text);
        if (_escalationText.gameObject.activeSelf != active)
        {
            _escalationText.gameObject.SetActive(active);
        }

        if (!active)
        {
            return;
        }

        SetTextIfChanged(_escalationText, text, ref _lastEscalationText);
        _escalationText.color = UiFactory.DangerColor;
    }

    private static void SetTextIfChanged(Text target, string value, ref string cached)
    {
        // The comparison is ordinal, and the cache is updated before the Text is written.
        if (string.Equals(cached, value, System.StringComparison.Ordinal))
        {
            return;
        }

        cached = value;
        target.text = value;
    }

    private static bool IsExpeditionInLevel()
    {
        try
        {
            return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
        }
        catch
        {
            return false;
        }
    }

    private static Color InactiveColor => new(0.08f, 0.13f, 0.14f, 0.62f);
    /// <summary>
    /// Overcharge clamps, so 150/100 gives 1.
    /// </summary>
    private float TargetPercent => Mathf.Clamp01(_charge / (float)Mathf.Max(1, _required));

    private static void AddReadableTextEffect(Text text, float alpha)
    {
        // The shadow is offset 1.6 down-right behind the text.
        var shadow = text.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, alpha);
        shadow.effectDistance = new Vector2(1.6f, -1.6f);
    }
}
