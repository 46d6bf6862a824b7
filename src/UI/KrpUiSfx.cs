/*
 * Plays short UI sounds through one shared 2D AudioSource that survives scene loads. Play first
 * asks the self-budget runtime for permission under a key built from the file name, then loads the
 * WAV lazily through GetClip, which caches one clip per file name, null included, so a missing
 * file is looked up and logged once. Any exception during playback is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using UnityEngine;

namespace QualeTra.UI;

/// <summary>KRP 自有 UI 音效：资源随组件发布，从插件的 Custom/ 目录加载。</summary>
internal static class KrpUiSfx
{
    /// <summary>
    /// File names passed to Play; they double as cache keys and budget keys.
    /// </summary>
    internal const string Ready = "ui_ready.wav";
    internal const string Select = "ui_select.wav";
    internal const string Denied = "ui_denied.wav";

    private static readonly Dictionary<string, AudioClip?> Clips =
        new(StringComparer.OrdinalIgnoreCase);
    private static AudioSource? s_source;

    internal static void Play(string fileName, float volume, float minimumInterval)
    {
        try
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio(
                    "KRP.UI." + fileName, minimumInterval, false))
                return;
            AudioClip? clip = GetClip(fileName);
            AudioSource? source = EnsureSource();
            if (clip == null || source == null) return;
            // PlayOneShot lets overlapping sounds share the one source; volume is clamped to 0..1.
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }
        catch (Exception e)
        {
            RogueLogger.Warning($"[KRP.UI.SFX] Failed to play {fileName}: {e.Message}");
        }
    }

    private static AudioClip? GetClip(string fileName)
    {
        if (Clips.TryGetValue(fileName, out AudioClip? cached))
            return cached;
        AudioClip? clip = null;
        string? path = ResolvePath(fileName);
        if (path == null)
            RogueLogger.Warning($"[KRP.UI.SFX] Clip not found: {fileName}");
        else
        {
            // The clip name drops the extension, so ui_ready.wav becomes KRP.UI.ui_ready.
            clip = RogueActiveSkillSfx.LoadWavClip(
                path, "KRP.UI." + Path.GetFileNameWithoutExtension(fileName),
                1f, false);
            RogueLogger.Info($"[KRP.UI.SFX] {(clip != null ? "Loaded" : "Failed to load")} {path}");
        }
        Clips[fileName] = clip;
        return clip;
    }

    private static string? ResolvePath(string fileName)
    {
        string? location = null;
        try { location = Path.GetDirectoryName(typeof(KrpUiSfx).Assembly.Location); }
        catch { /* best effort */ }
        // First existing candidate wins: the assembly's folder, then PluginPath/QualeTra, then
        // PluginPath, each under Custom/QualeTra/SFX.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(location))
            candidates.Add(Path.Combine(location!, "Custom", "QualeTra", "SFX", fileName));
        candidates.Add(Path.Combine(Paths.PluginPath, "QualeTra", "Custom",
            "QualeTra", "SFX", fileName));
        candidates.Add(Path.Combine(Paths.PluginPath, "Custom", "QualeTra", "SFX", fileName));
        foreach (string candidate in candidates)
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    private static AudioSource? EnsureSource()
    {
        // Unity's null check treats a destroyed source as null, so a lost host is rebuilt.
        if (s_source != null) return s_source;
        GameObject host = new GameObject("KRP.UiSfx");
        GameObject.DontDestroyOnLoad(host);
        AudioSource source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // 0 makes playback fully 2D, so loudness does not depend on listener position.
        source.spatialBlend = 0f;
        source.loop = false;
        source.volume = 1f;
        s_source = source;
        return s_source;
    }
}
