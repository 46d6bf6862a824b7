/*
 * Turns PNG files from the hud_particles folder into UI sprites exposed as properties; each getter
 * calls Load, so the first access reads the disk and later ones return the cached result. Glass
 * and key sprites get nine-slice borders at 200 pixels per unit, the rest no border at 100. Failed
 * loads cache null, so a missing file is warned about once; ClearCache destroys each cached sprite
 * with its texture and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.UI;

/// <summary>PNG-driven glass component pack — loads the HUD
/// material sprites once (cached, nine-slice borders applied), resolving
/// them from the managed assembly folder first, then the central plugin root.</summary>
internal static class KrpUiSprites
{
    private const string SpriteDirectory = "Custom/QualeTra/UI/hud_particles";
    /// <summary>
    /// Twice the default 100, so a sliced border draws at half its texture pixel size: a 28-pixel
    /// glass corner covers 14 canvas units at a reference of 100 pixels per unit.
    /// </summary>
    private const float HiDpi = 200f;

    /// <summary>
    /// Keyed only by file name, so the border and pixels-per-unit from the first load stay with
    /// that entry.
    /// </summary>
    private static readonly Dictionary<string, Sprite?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Borders are left, bottom, right, top in texture pixels.
    /// </summary>
    internal static Sprite? GlassFill =>
        Load("glass_fill.png", "KRP.HUD.GlassFill", new Vector4(28, 28, 28, 28), HiDpi);
    internal static Sprite? GlassEdge =>
        Load("glass_edge.png", "KRP.HUD.GlassEdge", new Vector4(28, 28, 28, 28), HiDpi);
    internal static Sprite? GlassShadow =>
        Load("glass_shadow.png", "KRP.HUD.GlassShadow", new Vector4(64, 64, 64, 64), HiDpi);
    internal static Sprite? KeyFill =>
        Load("key_fill.png", "KRP.HUD.KeyFill", new Vector4(14, 14, 14, 14), HiDpi);
    internal static Sprite? KeyEdge =>
        Load("key_edge.png", "KRP.HUD.KeyEdge", new Vector4(14, 14, 14, 14), HiDpi);
    internal static Sprite? BarSegments =>
        Load("bar_segments.png", "KRP.HUD.BarSegments");
    internal static Sprite? Pill => Load("pill.png", "KRP.HUD.Pill");
    internal static Sprite? DialBase => Load("dial_base.png", "KRP.HUD.DialBase");
    internal static Sprite? TickRingFine => Load("tick_ring_fine.png", "KRP.HUD.TickRingFine");
    internal static Sprite? RingSoft => Load("ring_soft.png", "KRP.HUD.RingSoft");
    internal static Sprite? Glint => Load("glint.png", "KRP.HUD.Glint");

    /// <summary>
    /// No border and 100 pixels per unit, for sprites drawn whole rather than sliced.
    /// </summary>
    private static Sprite? Load(string fileName, string spriteName)
        => Load(fileName, spriteName, Vector4.zero, 100f);

    private static Sprite? Load(string fileName, string spriteName, Vector4 border, float pixelsPerUnit)
    {
        if (Cache.TryGetValue(fileName, out Sprite? cached))
            return cached;

        Sprite? sprite = null;
        Texture2D? texture = null;
        try
        {
            string? path = ResolvePath(fileName);
            if (path is null)
            {
                RogueLogger.Warning($"[KRP.HUD] UI sprite not found: {fileName}");
            }
            else
            {
                // Placeholder size; LoadImage resizes the texture to the PNG.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                byte[] bytes = File.ReadAllBytes(path);
                if (ImageConversion.LoadImage(texture, bytes, false))
                {
                    texture.name = spriteName;
                    // Covers the whole texture with a centred pivot; FullRect builds a plain quad
                    // mesh instead of a tight outline.
                    sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        pixelsPerUnit,
                        0u,
                        SpriteMeshType.FullRect,
                        border);
                    if (sprite != null)
                        sprite.name = spriteName;
                }
                else
                {
                    RogueLogger.Warning($"[KRP.HUD] Failed to decode UI sprite: {path}");
                }
            }
        }
        catch (Exception e)
        {
            RogueLogger.Warning($"[KRP.HUD] UI sprite load threw for {fileName}: {e.Message}");
        }

        // A texture that never became a sprite, through a decode failure or an exception after it
        // was created, is destroyed rather than kept.
        if (sprite == null && texture != null)
            UnityEngine.Object.Destroy(texture);
        // Null is cached too, so later accesses skip the disk probe.
        Cache[fileName] = sprite;
        return sprite;
    }

    private static string? ResolvePath(string fileName)
    {
        // Custom/QualeTra/UI/hud_particles/<file>, resolved against the plugin
        // dir first, then the central plugin copies.
        string relativePath = SpriteDirectory + '/' + fileName;

        string? pluginRoot = ResolvePluginDirectory();
        if (!string.IsNullOrWhiteSpace(pluginRoot))
        {
            string candidate = Path.Combine(
                pluginRoot!, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(candidate))
                return candidate;
        }

        // fallback: nested plugin path, then the central plugin Custom copy, if present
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
            string location = typeof(KrpUiSprites).Assembly.Location;
            // An empty assembly Location falls back to PluginPath; an exception returns null and
            // ResolvePath skips its first probe.
            return string.IsNullOrWhiteSpace(location)
                ? Paths.PluginPath
                : Path.GetDirectoryName(location);
        }
        catch
        {
            return null;
        }
    }

    internal static void ClearCache()
    {
        foreach (Sprite? sprite in Cache.Values)
        {
            if (sprite == null) continue;
            // Reads the texture before destroying the sprite, since the sprite is its only handle
            // here.
            Texture2D? texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
        // Emptied afterwards, so the next property access reloads and missing files are probed
        // again.
        Cache.Clear();
    }
}
