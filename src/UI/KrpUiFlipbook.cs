/*
 * Plays sprite-sheet animations on UI: Create loads a PNG sheet through LoadTexture and wraps it
 * in a centred, non-clickable RawImage, and Step shows one cell by rewriting that image's uvRect.
 * LoadTexture keeps one texture per file name, with null for missing or undecodable sheets, so
 * each sheet is read from disk at most once until ClearCache destroys the textures and empties the
 * cache. Step keeps no state, so callers pass the grid size and frame on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using QualeTra.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>UI-side flipbook player. Loads a hud_particles sheet once
/// (cached), creates a centred RawImage, and steps the UV rect
/// one frame per Step(...).</summary>
internal static class KrpUiFlipbook
{
    private const string ParticleDirectory = "Custom/QualeTra/UI/hud_particles";

    /// <summary>
    /// Keys compare case-insensitively; values may be null for sheets that failed to load.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> TextureCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a centred particle RawImage flipbook player. Returns null when the
    /// sheet is missing or unreadable — callers skip the visual rather than crash.</summary>
    internal static RawImage? Create(Transform parent, string fileName, Color tint,
        string objectName)
    {
        Texture2D? texture = LoadTexture(fileName);
        if (texture == null) return null;

        GameObject go = new(objectName);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        RawImage image = go.AddComponent<RawImage>();
        image.texture = texture;
        // Null makes the Graphic fall back to its default UI material.
        image.material = null!;
        image.color = tint;
        // Not a raycast target, so the overlay never blocks clicks on UI beneath it.
        image.raycastTarget = false;
        image.uvRect = new Rect(0f, 0f, 1f, 1f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        return image;
    }

    /// <summary>Steps the flipbook to an absolute frame index. Frames run left→right then
    /// top→bottom; UV rows are computed from the bottom-left so rows flip correctly.
    /// Negative frame indices count back from the end (-1 = last frame).</summary>
    internal static void Step(RawImage image, int columns, int rows, int frame)
    {
        if (image == null || columns <= 0 || rows <= 0)
            return;
        int total = columns * rows;
        // The product can overflow to a non-positive value for huge grids; that case also returns
        // without touching the image.
        if (total <= 0)
            return;

        // Wraps into 0..total-1: with total 12, frame -1 gives ((-1 % 12) + 12) % 12 = 11, the
        // last cell, and frame 14 gives 2.
        if (frame < 0)
            frame = ((frame % total) + total) % total;
        else
            frame %= total;

        float cellW = 1f / columns;
        float cellH = 1f / rows;
        int column = frame % columns;
        int row = frame / columns;
        // UV origin is bottom-left while row 0 is the top row: with 4 columns, 3 rows and frame 5,
        // column 1 and row 1 give y = 1 - 2/3 = 1/3, so the rect is (0.25, 0.333, 0.25, 0.333).
        float uv = 1f - ((row + 1) * cellH);
        image.uvRect = new Rect(column * cellW, uv, cellW, cellH);
    }

    private static Texture2D? LoadTexture(string fileName)
    {
        // A hit includes cached nulls, so a missing sheet is warned about once and later calls
        // return null without probing the disk.
        if (TextureCache.TryGetValue(fileName, out Texture2D? cached))
            return cached;

        Texture2D? texture = null;
        try
        {
            string? path = ResolvePath(fileName);
            if (path is null)
            {
                RogueLogger.Warning($"[KRP.HUD] Particle sheet not found: {fileName}");
            }
            else
            {
                // The 2x2 size is a placeholder that LoadImage replaces with the decoded size;
                // Clamp keeps edge cells from sampling the opposite side of the sheet.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                byte[] bytes = File.ReadAllBytes(path);
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    texture = null;
                    RogueLogger.Warning($"[KRP.HUD] Failed to decode particle sheet: {path}");
                }
            }
        }
        catch (Exception e)
        {
            // Destroys a texture created before the exception so none is left orphaned.
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
            RogueLogger.Warning($"[KRP.HUD] Particle sheet load threw for {fileName}: {e.Message}");
        }

        TextureCache[fileName] = texture!;
        return texture;
    }

    private static string? ResolvePath(string fileName)
    {
        // Probe order: the folder beside the assembly, then PluginPath/QualeTra/..., then
        // PluginPath/... . The first existing file wins.
        string relativePath = ParticleDirectory + '/' + fileName;

        string? pluginRoot = ResolvePluginDirectory();
        if (!string.IsNullOrWhiteSpace(pluginRoot))
        {
            string candidate = Path.Combine(
                pluginRoot!, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(candidate))
                return candidate;
        }

        try
        {
            string nestedCandidate = Path.Combine(Paths.PluginPath, "QualeTra",
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(nestedCandidate))
                return nestedCandidate;
            string candidate = Path.Combine(Paths.PluginPath,
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(candidate) ? candidate : null;
        }
        catch (Exception e)
        {
            RogueLogger.Warning($"[KRP.HUD] Could not probe plugin paths for {fileName}: {e.Message}");
            return null;
        }
    }

    private static string? ResolvePluginDirectory()
    {
        try
        {
            string location = typeof(KrpUiFlipbook).Assembly.Location;
            // An empty Location falls back to PluginPath; an exception returns null, and
            // ResolvePath then skips its first probe.
            return string.IsNullOrWhiteSpace(location)
                ? Paths.PluginPath
                : Path.GetDirectoryName(location);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Destroys every cached texture and empties the cache, so the next Create reloads from disk
    /// and missing sheets are probed again.
    /// </summary>
    internal static void ClearCache()
    {
        foreach (Texture2D texture in TextureCache.Values)
        {
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
        TextureCache.Clear();
    }
}
