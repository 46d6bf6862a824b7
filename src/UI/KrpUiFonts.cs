using System;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.UI;

/// <summary>Three-layer OS font resolution:
/// <see cref="Title"/> → Microsoft YaHei UI, <see cref="Label"/> → Bahnschrift,
/// <see cref="Mono"/> → Consolas.
/// Each dynamic font is built at runtime from the names the machine actually has installed;
/// when no name of a list is installed, the built-in Arial font is used instead.</summary>
internal static class KrpUiFonts
{
    /// <summary>
    /// Requested dynamic font size. The names list tells the OS which family to rasterise.
    /// </summary>
    private const int DynamicFontSize = 32; // high raster so display sizes stay crisp

    private static Font? s_title;
    private static Font? s_label;
    private static Font? s_mono;
    private static bool s_initialized;

    internal static Font? Title { get { EnsureInitialized(); return s_title; } }
    internal static Font? Label { get { EnsureInitialized(); return s_label; } }
    internal static Font? Mono  { get { EnsureInitialized(); return s_mono;  } }

    private static void EnsureInitialized()
    {
        if (s_initialized) return;
        // Set before resolving, so a throw below is not retried on every property access. The
        // fonts then stay null.
        s_initialized = true;

        Font? builtin = TryBuiltin();
        // Each list ends in CJK-capable families, so Chinese text still renders when the preferred
        // Latin face is absent.
        s_title = Create(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Segoe UI", "PingFang SC", "Noto Sans CJK SC" }) ?? builtin;
        s_label = Create(new[] { "Bahnschrift", "DIN Alternate", "Segoe UI", "Microsoft YaHei UI", "Microsoft YaHei" })  ?? builtin;
        s_mono  = Create(new[] { "Consolas", "Cascadia Mono", "Lucida Console", "Microsoft YaHei UI", "Microsoft YaHei" }) ?? builtin;

        RogueLogger.Info($"[KRP.HUD] Fonts resolved. " +
            $"Title={Describe(s_title)}, Label={Describe(s_label)}, Mono={Describe(s_mono)}.");
    }

    /// <summary>Builds a dynamic font from the preference list when at least one of its names
    /// is installed. Returns null when none are installed (caller falls back).</summary>
    private static Font? Create(string[] names)
    {
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray? installed =
                Font.GetOSInstalledFontNames();
            // Only checks that at least one name exists. The whole list is then passed to Unity,
            // which picks the first installed name itself.
            bool available = false;
            if (installed is not null)
            {
                foreach (string candidate in names)
                {
                    foreach (string installedName in installed)
                    {
                        if (string.Equals(installedName, candidate, StringComparison.OrdinalIgnoreCase))
                        { available = true; break; }
                    }
                    if (available) break;
                }
            }
            if (!available)
                return null;

            Font font = new();
            // Internal_CreateDynamicFont is used here, with the names wrapped in an
            // Il2CppStringArray, to build the font from the whole preference list.
            Font.Internal_CreateDynamicFont(font, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(names), DynamicFontSize);
            return font;
        }
        catch (Exception e)
        {
            RogueLogger.Warning($"[KRP.HUD] OS font creation failed ({names[0]}): {e.Message}");
            return null;
        }
    }

    private static Font? TryBuiltin()
    {
        // Any failure while fetching Arial is swallowed, so a property may return null and callers
        // must handle it.
        try { return Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        catch { return null; }
    }

    private static string Describe(Font? font)
    {
        // Reading name on a destroyed native object can throw, so a destroyed font is reported as
        // "<unknown>" for logging.
        try { return font == null ? "<none>" : font.name; } catch { return "<unknown>"; }
    }
}
