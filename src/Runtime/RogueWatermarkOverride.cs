/*
 * Replaces the text of PUI_Watermark objects with the Text constant, but only when the current
 * text is already that constant or matches a MtfoPrefix, version, ColorSuffix pattern. Tick is
 * called repeatedly with a current time, throttles the scene scan to once per 0.5 of that time and
 * passes each instance found to Apply. Each info message is logged at most once through its static
 * flag.
 */
using QualeTra.Core;
using System;
using TMPro;
using UnityEngine;

namespace QualeTra.Runtime;

public static class RogueWatermarkOverride
{
    public const string Text =
        "<color=#00BFFF>Velmelia</color> <color=#FFCC00>ROGUE PROTOCOL</color> <color=#FFB000>DEV BUILD</color>";

    private const string MtfoPrefix =
        "<color=red>MODDED</color> <color=orange>";

    private const string ColorSuffix =
        "</color>";

    private static float _nextScanTime;
    private static bool _loggedApply;
    private static bool _loggedSkipExternal;

    public static void Tick(float now)
    {
        if (now < _nextScanTime)
        {
            return;
        }

        // Because _nextScanTime starts at 0, the first call with a non-negative time scans
        // immediately.
        _nextScanTime = now + 0.5f;

        PUI_Watermark[] watermarks;
        try
        {
            watermarks = UnityEngine.Object.FindObjectsOfType<PUI_Watermark>();
        }
        catch (Exception ex)
        {
            RogueLogger.Warning($"Watermark scan failed: {ex.Message}");
            return;
        }

        for (int i = 0; i < watermarks.Length; i++)
        {
            Apply(watermarks[i]);
        }
    }

    public static void Apply(PUI_Watermark instance)
    {
        if (instance == null || instance.m_watermarkText == null)
        {
            return;
        }

        TMP_Text text = instance.m_watermarkText;
        // Any other text is left as it is, so a watermark set from elsewhere is not overwritten.
        if (!CanOverride(text.text))
        {
            if (!_loggedSkipExternal)
            {
                _loggedSkipExternal = true;
                RogueLogger.Info("KRP watermark override skipped because another source already owns the watermark text.");
            }

            return;
        }

        text.SetText(Text, true);

        if (!_loggedApply)
        {
            _loggedApply = true;
            RogueLogger.Info("KRP watermark override applied.");
        }
    }

    private static bool CanOverride(string currentText)
    {
        // Accepting its own text lets later scans reapply it without treating it as foreign.
        if (string.Equals(currentText, Text, StringComparison.Ordinal))
        {
            return true;
        }

        return IsMtfoWatermarkText(currentText);
    }

    private static bool IsMtfoWatermarkText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            !text.StartsWith(MtfoPrefix, StringComparison.Ordinal) ||
            !text.EndsWith(ColorSuffix, StringComparison.Ordinal))
        {
            return false;
        }

        int versionStart = MtfoPrefix.Length;
        // Example: MtfoPrefix + "1.2.3" + ColorSuffix gives versionLength 5, while a text made
        // only of prefix and suffix gives 0 and is rejected.
        int versionLength = text.Length - versionStart - ColorSuffix.Length;
        if (versionLength <= 0)
        {
            return false;
        }

        for (int i = versionStart; i < versionStart + versionLength; i++)
        {
            char c = text[i];
            // Only letters, digits, '.', '-' and '+' may appear in the version part, so any extra
            // markup there fails the match.
            if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '+')
            {
                return false;
            }
        }

        return true;
    }
}
