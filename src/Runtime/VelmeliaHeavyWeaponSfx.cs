/*
 * Plays sounds for several heavy weapons. Most methods post a named or numeric CellSound event at
 * a position. Some play WAV clips that Initialize loads once, through AudioSource components. The
 * dragon launch and purifier ray play their clip only when posting the event throws. Muzzle
 * sources are cached per weapon and rift sources per visual, in two static dictionaries keyed by
 * Unity instance ID. Each is created on first use and removed by Release, by StopRiftLoop with
 * destroySource, or by ClearSources. Failures are caught, and most are logged under a rate-limited
 * key for each method.
 */
using System;
using System.Collections.Generic;
using Agents;
using Player;
using Gear;
using QualeTra.Core;
using QualeTra.Runtime.ActiveSkills;
using UnityEngine;
namespace QualeTra.Runtime;

internal static class VelmeliaHeavyWeaponSfx
{
    private const string ThunderShotFileName = "thunder_discharge_shot.wav";
    private const string RiftLoopFileName = "rift_gravity_loop.wav";
    private const string DragonLaunchFileName = "dragon_rocket_launch.wav";
    private const string PurifierRayFileName = "chain_lightning.wav";
    private const uint WarhammerChargeSoundId = 2904485454u;
    private const uint WarhammerHitSoundId = 1146120244u;
    private const string EzRocketLaunchEvent = "FRAGGRENADETHROW";
    private const string EzRocketFlightEvent = "FRAGGRENADEBOUNCE";
    private const string EzRocketExplosionEvent = "FRAGGRENADEEXPLODE";
    private const string EzLaserLoopStartEvent = "FREEZERLOOP";
    private const string EzLaserLoopStopEvent = "FREEZERLOOPEND";
    private const string EzShrinkLoopStartEvent = "BIOSCAN_TUBE_EMITTER";
    private const string EzShrinkLoopStopEvent = "BIOSCAN_TUBE_EMITTER_STOP";
    /// <summary>
    /// The clips stay null until Initialize assigns them, and every method that plays a clip checks
    /// it for null first.
    /// </summary>
    private static AudioClip? s_thunderShot;
    private static AudioClip? s_riftLoop;
    private static AudioClip? s_dragonLaunch;
    private static AudioClip? s_purifierRay;
    /// <summary>
    /// Keyed by the weapon's instance ID, not the muzzle's. A cached source can later be a
    /// destroyed Unity object, which compares equal to null, so lookups also test the value.
    /// </summary>
    private static readonly Dictionary<int, AudioSource> MuzzleSources = new();
    /// <summary>
    /// Keyed by the instance ID of the visual GameObject that the source is attached to.
    /// </summary>
    private static readonly Dictionary<int, AudioSource> RiftSources = new();

    internal static void Initialize(string pluginDirectory)
    {
        s_thunderShot = RogueActiveSkillSfx.LoadWavClip(RogueActiveSkillSfx.ResolveSfxPath(pluginDirectory, ThunderShotFileName), "KRP_ThunderDischarge_Shot", .4f);
        s_riftLoop = RogueActiveSkillSfx.LoadWavClip(RogueActiveSkillSfx.ResolveSfxPath(pluginDirectory, RiftLoopFileName), "KRP_RiftGravity_Loop", 2.1f, false);
        s_dragonLaunch = RogueActiveSkillSfx.LoadWavClip(RogueActiveSkillSfx.ResolveSfxPath(pluginDirectory, DragonLaunchFileName), "KRP_DragonRocket_Launch", .9f);
        s_purifierRay = RogueActiveSkillSfx.LoadWavClip(RogueActiveSkillSfx.ResolveSfxPath(pluginDirectory, PurifierRayFileName), "KRP_PurifierRay_Loop", .32f, false);
    }

    internal static void PlayThunderShot(BulletWeapon weapon)
    {
        // The null-conditional skips both a null weapon and a weapon without MuzzleAlign, which
        // GetMuzzleSource needs in order to attach a source.
        if (s_thunderShot == null || weapon?.MuzzleAlign == null) return;
        try { GetMuzzleSource(weapon).PlayOneShot(s_thunderShot, 1.86f); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("ThunderShotSfx", "[VelmeliaHeavyWeapon] Thunder shot audio failed: " + ex.Message); }
    }

    internal static void PlayDragonLaunch(BulletWeapon weapon)
    {
        if (weapon?.MuzzleAlign == null) return;
        // Only if Post throws is the local WAV played from the muzzle source. Errors from that
        // fallback are swallowed, so the logged message is the event failure.
        try { CellSound.Post(EzRocketLaunchEvent, weapon.MuzzleAlign.position); }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("DragonLaunchSfx", "[VelmeliaHeavyWeapon] EZ rocket launch audio failed: " + ex.Message);
            if (s_dragonLaunch != null) { try { GetMuzzleSource(weapon).PlayOneShot(s_dragonLaunch, .9f); } catch { } }
        }
    }

    internal static void PlayDragonProjectile(Vector3 position)
    {
        try { CellSound.Post(EzRocketFlightEvent, position); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("DragonProjectileSfx", "[VelmeliaHeavyWeapon] EZ rocket projectile audio failed: " + ex.Message); }
    }

    internal static void PlayDragonExplosion(Vector3 position)
    {
        try { CellSound.Post(EzRocketExplosionEvent, position); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("DragonExplosionSfx", "[VelmeliaHeavyWeapon] EZ rocket explosion audio failed: " + ex.Message); }
    }

    internal static void PlayMjolnirThrow(Vector3 position)
    {
        if (s_thunderShot == null) return;
        try
        {
            // A standalone object plays the sound at the throw position. It is destroyed after the
            // clip length plus 0.1 s, but never sooner than 0.5 s; for example, a 0.3 s clip gives
            // max(0.5, 0.4) = 0.5 s.
            var go = new GameObject("KRP_MjolnirThrow_Sfx") { transform = { position = position } };
            var source = go.AddComponent<AudioSource>();
            ConfigureSource(source);
            // Overrides the 0.65 blend that ConfigureSource sets, so this sound is fully 3D.
            source.spatialBlend = 1f;
            source.PlayOneShot(s_thunderShot, 1.25f);
            UnityEngine.Object.Destroy(go, Mathf.Max(.5f, s_thunderShot.length + .1f));
        }
        catch (Exception ex) { RogueLogger.InfoRateLimited("MjolnirThrowSfx", "[VelmeliaHeavyWeapon] Mjolnir throw audio failed: " + ex.Message); }
    }

    internal static void PlayWarhammerCharge(PlayerAgent? player)
    {
        if (player == null) return;
        try { CellSound.Post(WarhammerChargeSoundId, player.Position); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("WarhammerChargeSfx", "[VelmeliaHeavyWeapon] Warhammer charge audio failed: " + ex.Message); }
    }

    internal static void PlayWarhammerHit(Vector3 position)
    {
        try { CellSound.Post(WarhammerHitSoundId, position); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("WarhammerHitSfx", "[VelmeliaHeavyWeapon] Warhammer hit audio failed: " + ex.Message); }
    }

    internal static void PlayRiftLoop(GameObject? visual)
    {
        if (s_riftLoop == null || visual == null) return;
        try
        {
            int key = visual.GetInstanceID();
            // Each visual gets one source. If no entry exists, or the cached component was
            // destroyed, a new source is added to the visual and replaces the entry.
            if (!RiftSources.TryGetValue(key, out var source) || source == null)
            {
                source = visual.AddComponent<AudioSource>();
                ConfigureSource(source);
                source.spatialBlend = 1f;
                source.minDistance = 2.5f;
                source.maxDistance = 42f;
                RiftSources[key] = source;
            }
            // The clip, looping and volume are set on every call, so calling again while the loop
            // plays restarts it.
            source.clip = s_riftLoop;
            source.loop = true;
            source.volume = .72f;
            source.Play();
        }
        catch (Exception ex) { RogueLogger.InfoRateLimited("RiftLoopSfx", "[VelmeliaHeavyWeapon] Rift loop audio failed: " + ex.Message); }
    }

    internal static void PlayPurifierRay(BulletWeapon weapon)
    {
        if (weapon?.MuzzleAlign == null) return;
        try { CellSound.Post(EzLaserLoopStartEvent, weapon.MuzzleAlign.position); }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("PurifierRaySfx", "[VelmeliaHeavyWeapon] EZ laser audio failed: " + ex.Message);
            if (s_purifierRay != null)
            {
                try
                {
                    var source = GetMuzzleSource(weapon);
                    // The muzzle source is shared by every muzzle sound of this weapon, and
                    // looping is switched off on it before the one-shot.
                    source.loop = false;
                    source.PlayOneShot(s_purifierRay, .48f);
                }
                catch { }
            }
        }
    }

    internal static void PlayShrinkRay(BulletWeapon weapon)
    {
        if (weapon?.MuzzleAlign == null) return;
        // Unlike the purifier ray, a failed shrink-ray event has no local clip to fall back on.
        try { CellSound.Post(EzShrinkLoopStartEvent, weapon.MuzzleAlign.position); }
        catch (Exception ex) { RogueLogger.InfoRateLimited("ShrinkRaySfx", "[VelmeliaHeavyWeapon] EZ shrink-ray audio failed: " + ex.Message); }
    }

    internal static void StopPurifierRay(GameObject? visual)
    {
        if (visual == null) return;
        // Stop events are posted at the visual's current position, and any error is ignored
        // without logging.
        try { CellSound.Post(EzLaserLoopStopEvent, visual.transform.position); }
        catch { }
    }

    internal static void StopShrinkRay(GameObject? visual)
    {
        if (visual == null) return;
        try { CellSound.Post(EzShrinkLoopStopEvent, visual.transform.position); }
        catch { }
    }

    internal static void StopRiftLoop(GameObject? visual, bool destroySource = false)
    {
        // Does nothing for a visual that never got a source through PlayRiftLoop.
        if (visual == null || !RiftSources.TryGetValue(visual.GetInstanceID(), out var source)) return;
        if (source != null) source.Stop();
        // By default the stopped component stays attached and cached, so a later PlayRiftLoop
        // reuses it. With destroySource, both the component and the cache entry are removed.
        if (!destroySource) return;
        if (source != null) UnityEngine.Object.Destroy(source);
        RiftSources.Remove(visual.GetInstanceID());
    }

    private static AudioSource GetMuzzleSource(BulletWeapon weapon)
    {
        int key = weapon.GetInstanceID();
        if (MuzzleSources.TryGetValue(key, out var source) && source != null) return source;
        // The source is attached to the muzzle's GameObject, and a stale entry for the same weapon
        // is overwritten.
        source = weapon.MuzzleAlign.gameObject.AddComponent<AudioSource>();
        ConfigureSource(source);
        MuzzleSources[key] = source;
        return source;
    }

    /// <summary>
    /// Shared defaults are a partly 3D blend, linear falloff from 1.5 to 30 units, and no Doppler.
    /// Callers may change these afterwards.
    /// </summary>
    private static void ConfigureSource(AudioSource source)
    {
        source.playOnAwake = false;
        source.spatialBlend = .65f;
        source.minDistance = 1.5f;
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0f;
    }

    internal static void Release(BulletWeapon? weapon)
    {
        // The entry is removed even when its component was already destroyed.
        if (weapon != null && MuzzleSources.TryGetValue(weapon.GetInstanceID(), out var source))
        {
            if (source != null) UnityEngine.Object.Destroy(source);
            MuzzleSources.Remove(weapon.GetInstanceID());
        }
    }

    internal static void ClearSources()
    {
        // After both caches are emptied, the next play call creates fresh sources.
        foreach (var source in MuzzleSources.Values)
        {
            if (source != null) UnityEngine.Object.Destroy(source);
        }
        MuzzleSources.Clear();
        foreach (var source in RiftSources.Values)
        {
            if (source != null) UnityEngine.Object.Destroy(source);
        }
        RiftSources.Clear();
    }
}
