/*
 * Drives the auto-aim reticle each tick, shapes weapon ray data just before a shot is cast, and
 * exposes card-effect state that lives in other runtime classes. TickEtherealizationReticle picks
 * one of three paths: reuse the cached lock, revalidate it with a fresh aim ray, or drop it.
 * UpdateEtherealizationReticle then fades a progress value and pushes the result to a lazily
 * created AutoAimIrisReticle. ModifyWeaponRayBeforeCast runs a fixed chain over the ray data,
 * using _activeFiringBulletWeapon (set by CacheFiringBulletWeapon) as a fallback weapon.
 * Penetration Protocol writes pierce settings into weapon archetype data and keeps the originals,
 * keyed by native pointer, so they can be restored later.
 */
using Agents;
using Enemies;
using System;
using System.Collections.Generic;
using FirstPersonItem;
using Gear;
using GTFO.API;
using Player;
using HealthModules = global::Health;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Localization;
using QualeTra.Modifiers;
using QualeTra.Patches;
using QualeTra.Runtime.Services;
using QualeTra.UI;
using Modifiers;
using SNetwork;
using UnityEngine;
using UnityEngine.UI;
using GuiLayer = GuiX.GuiLayer;
using GuiManager = GuiX.GuiManager;
using Math = System.Math;
using Object = UnityEngine.Object;
using Shader = UnityEngine.Shader;
using Random = System.Random;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Called once per tick with the current time. Reticle state persists between calls in static
    /// fields, so each branch below must leave the target, search timer and lock consistent with
    /// one another.
    /// </summary>
    private static void TickEtherealizationReticle(float now)
    {
        // The local player is only looked up while some auto-aim source is active; otherwise the
        // null player sends control into the reset branch.
        PlayerAgent? player = IsAutoAimTargetingActive ? TryGetLocalPlayer() : null;
        if (!IsAutoAimTargetingActive || player == null || !player.Alive || player.FPItemHolder?.WieldedItem?.TryCast<BulletWeapon>() == null)
        {
            // Reset everything, including the search timer, so the next activation starts a search
            // at once. Progress is zeroed directly here instead of fading out.
            _etherealizationReticleTarget = null;
            _etherealizationReticleTargetVisibleUntil = 0f;
            _nextEtherealizationReticleSearchAt = 0f;
            ClearEtherealizationLock();
            _etherealizationReticleProgress = 0f;
            _etherealizationReticleFireBlend = 0f;
            HideEtherealizationReticle();
            return;
        }

        // Runs before any validation so the range and angle used this tick already reflect the
        // profession settings.
        ApplyProfessionAutoAimParameters();
        // Fast path: the cached target is still inside its visibility window, is still a valid
        // candidate, and the 0.1 s search cooldown has not elapsed. The lock must also point at
        // that same target with a non-zero position. The reticle is drawn at the stored lock
        // position without rebuilding the aim ray.
        if (_etherealizationReticleTarget != null &&
            now <= _etherealizationReticleTargetVisibleUntil &&
            IsEtherealizationCandidate(_etherealizationReticleTarget) &&
            now < _nextEtherealizationReticleSearchAt &&
            _etherealizationLock.Target == _etherealizationReticleTarget &&
            _etherealizationLock.TargetPosition.sqrMagnitude > EtherealizationAimEpsilon)
        {
            UpdateEtherealizationReticle(_etherealizationLock.TargetPosition, true, now);
            return;
        }

        // Slow path: rebuild the camera aim ray, using the target's own position as the fallback
        // origin, and ask TryRefreshEtherealizationLock with allowRefresh false. On success the
        // lock's returned target and position replace the cached ones.
        if (_etherealizationReticleTarget != null &&
            now <= _etherealizationReticleTargetVisibleUntil &&
            IsEtherealizationCandidate(_etherealizationReticleTarget) &&
            TryBuildEtherealizationAim(
                player,
                _etherealizationReticleTarget.Position,
                out Vector3 fallbackRayStart,
                out Vector3 fallbackRayDir) &&
            TryRefreshEtherealizationLock(
                player,
                fallbackRayStart,
                fallbackRayDir,
                now,
                allowRefresh: false,
                out Vector3 cachedTargetPos,
                out EnemyAgent? cachedTarget))
        {
            // Restarts the search cooldown, so the fast path above can serve roughly the next 0.1
            // s of ticks.
            _nextEtherealizationReticleSearchAt = now + 0.10f;
            _etherealizationReticleTarget = cachedTarget;
            UpdateEtherealizationReticle(cachedTargetPos, true, now);
            return;
        }

        // No usable lock remains. Passing a null position lets the reticle fade out rather than
        // vanish: at 5 per second, full progress takes 0.2 s to reach zero.
        _etherealizationReticleTarget = null;
        _nextEtherealizationReticleSearchAt = now + 0.1f;
        ClearEtherealizationLock();
        UpdateEtherealizationReticle(null, false, now);
    }

    /// <summary>
    /// Builds an aim ray from the first-person camera. A missing camera position falls back to
    /// fallbackOrigin, and a missing camera direction falls back to the player's forward vector.
    /// Near-zero vectors count as missing, so an origin at exactly the world origin is also treated
    /// as absent. Returns false only if origin or direction is still near zero after the fallbacks;
    /// otherwise direction is normalized.
    /// </summary>
    private static bool TryBuildEtherealizationAim(
        PlayerAgent owner,
        Vector3 fallbackOrigin,
        out Vector3 origin,
        out Vector3 direction)
    {
        // The out parameters must be assigned before any return path, including the failure return
        // below.
        origin = Vector3.zero;
        direction = Vector3.zero;

        FPSCamera? fpsCamera = owner.FPSCamera;
        origin = fpsCamera != null ? fpsCamera.Position : Vector3.zero;
        if (origin.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            origin = fallbackOrigin;
        }

        direction = fpsCamera != null ? fpsCamera.CameraRayDir : Vector3.zero;
        if (direction.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            direction = owner.transform.forward;
        }

        // The fallback origin itself may be zero, for example if the caller passes an unset
        // position, so both values are checked again.
        if (origin.sqrMagnitude <= EtherealizationAimEpsilon || direction.sqrMagnitude <= EtherealizationAimEpsilon)
        {
            return false;
        }

        direction = direction.normalized;
        return true;
    }

    /// <summary>
    /// Targeting runs for either source: the Etherealization card or a reached profession auto-aim
    /// stage.
    /// </summary>
    private static bool IsAutoAimTargetingActive => EtherealizationActive || RogueProfessionRuntime.AutoAimStageReached;

    /// <summary>
    /// Only the profession source writes these values. While Etherealization is active, its own
    /// angle and range are left untouched.
    /// </summary>
    private static void ApplyProfessionAutoAimParameters()
    {
        if (EtherealizationActive || !RogueProfessionRuntime.AutoAimStageReached)
        {
            return;
        }

        // Fixed targeting spec (not configurable).
        EtherealizationAutoAimAngle = 20f;
        EtherealizationAutoAimRange = 40f;
    }

    /// <summary>
    /// Steps the reticle's show progress toward 1 while a target position is given, and toward 0
    /// otherwise. It then forwards the lerp values, fire pulse and aim state to the reticle view.
    /// At 60 fps (deltaTime ≈ 0.0167), each frame adds about 0.2 progress, so the reticle is fully
    /// shown after about 5 frames.
    /// </summary>
    private static void UpdateEtherealizationReticle(Vector3? targetPos, bool locked, float now)
    {
        if (targetPos.HasValue)
        {
            // The last position is kept so that a fading reticle stays where the target was
            // instead of jumping to the origin.
            _etherealizationLastReticleTargetPos = targetPos.Value;
            _etherealizationReticleProgress = Mathf.Min(1f, _etherealizationReticleProgress + (Time.deltaTime * 12f));
        }
        else
        {
            _etherealizationReticleProgress = Mathf.Max(0f, _etherealizationReticleProgress - (Time.deltaTime * 5f));
        }

        // Below this threshold the reticle counts as fully faded, and no camera or view work is
        // done.
        if (_etherealizationReticleProgress <= 0.001f)
        {
            HideEtherealizationReticle();
            return;
        }

        try
        {
            Camera? reticleCamera = GetReticleCamera();
            if (reticleCamera == null)
            {
                HideEtherealizationReticle();
                return;
            }

            // A fire pulse only plays while locked and within the pulse window after the last
            // recorded shot.
            bool inFirePulse = locked && now - _etherealizationLastReticleFireAt <= EtherealizationReticleFirePulseSeconds;
            float fireTarget = inFirePulse ? 1f : 0f;
            // The blend tightens at the configured speed but always relaxes at a fixed 5 per
            // second, so the pulse closes quickly and eases open.
            float fireBlendSpeed = fireTarget > _etherealizationReticleFireBlend
                ? EtherealizationReticleFireTightenSpeed
                : 5f;
            _etherealizationReticleFireBlend = Mathf.MoveTowards(
                _etherealizationReticleFireBlend,
                fireTarget,
                Time.deltaTime * fireBlendSpeed);
            FirstPersonItemHolder? localItemHolder = TryGetLocalPlayer()?.FPItemHolder;
            // Counts as aiming when either aim trigger is set or the aim animation weight is past
            // half.
            bool aimingGun = localItemHolder != null &&
                             (localItemHolder.ItemAimTrigger ||
                              localItemHolder.ForceAimTrigger ||
                              localItemHolder.m_aimWeight > 0.5f);

            AutoAimIrisReticle? etherealizationReticle = GetEtherealizationReticle();
            // The target part is only passed while locked, so a fading reticle does not highlight
            // a body part. The weakspot flag is passed as stored.
            etherealizationReticle?.UpdateMain(
                reticleCamera,
                _etherealizationLastReticleTargetPos,
                locked ? _etherealizationLock.TargetPart : null,
                _etherealizationLock.IsWeakspot,
                aimingGun,
                inFirePulse,
                _etherealizationReticleProgress,
                _etherealizationReticleFireBlend,
                now);
        }
        catch (Exception ex)
        {
            // Any failure hides the reticle for this tick. The log is rate-limited per key to once
            // every 5 seconds, so a failure repeating every frame does not flood the log.
            HideEtherealizationReticle();
            RogueLogger.InfoRateLimited("AutoAimIrisUpdate", $"[AutoAimIris] Failed to update reticle: {ex.Message}", 5f);
        }
    }

    /// <summary>
    /// Returns the cached reticle while its view is still alive. Otherwise it builds a new one on
    /// the crosshair layer's canvas, and returns null while that canvas is unavailable. Creation
    /// errors are logged, and the field's current value is returned.
    /// </summary>
    private static AutoAimIrisReticle? GetEtherealizationReticle()
    {
        if (_etherealizationReticle != null && _etherealizationReticle.IsAlive)
        {
            return _etherealizationReticle;
        }

        try
        {
            RectTransform? reticleCanvas = GuiManager.CrosshairLayer?.CanvasTrans?.TryCast<RectTransform>();
            if (reticleCanvas == null)
            {
                return null;
            }

            // The previous instance is destroyed first, so at most one reticle view exists at a
            // time.
            DestroyEtherealizationReticle();
            _etherealizationReticle = new AutoAimIrisReticle(reticleCanvas);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("AutoAimIrisCreate", $"[AutoAimIris] Failed to create reticle: {ex.Message}", 5f);
        }

        return _etherealizationReticle;
    }

    private static void DestroyEtherealizationReticle()
    {
        // Clears the field as well, so the next GetEtherealizationReticle call builds a fresh
        // view.
        _etherealizationReticle?.Destroy();
        _etherealizationReticle = null;
    }

    private static Camera? GetReticleCamera()
    {
        // Reticle projection uses the local view camera, not the player's FPS camera object.
        return TryGetLocalViewCamera();
    }
    private static void HideEtherealizationReticle()
    {
        // Only hides the view. The object is kept so that showing it again needs no rebuild.
        _etherealizationReticle?.SetVisible(false);
    }
    /// <summary>
    /// Plays the startup sound at the player's position. Any exception is logged and swallowed, so
    /// a sound failure cannot interrupt activation.
    /// </summary>
    private static void PlayEtherealizationStartupFeedback(PlayerAgent player)
    {
        try
        {
            // essential: true is passed on every call, so the audio budget always grants the
            // startup sound.
            if (KrpSelfBudgetRuntime.TryConsumeAudio("EtherealizationStart", 0f, essential: true))
            {
                CellSound.Post(EtherealizationStartupSoundId, player.Position);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[Etherealization] Failed to play startup sound.", ex);
        }
    }
    /// <summary>
    /// Arms the range override with clamped parameters: multiplier 0.01 to 100, additive ±1000 m,
    /// and min and max floored at 0. A min or max of 0 means no bound in
    /// TryApplyWeaponRangeOverride. For example, multiplier 200 is stored as 100, and additive
    /// -5000 is stored as -1000.
    /// </summary>
    public static void EnableWeaponRangeOverride(
        float multiplier = 1f,
        float additiveMeters = 0f,
        float minimumMeters = 0f,
        float maximumMeters = 0f,
        bool useAimDirection = false)
    {
        WeaponRangeOverrideActive = true;
        WeaponRangeMultiplier = Mathf.Clamp(multiplier, 0.01f, 100f);
        WeaponRangeAdditiveMeters = Mathf.Clamp(additiveMeters, -1000f, 1000f);
        WeaponRangeMinimumMeters = Mathf.Max(0f, minimumMeters);
        WeaponRangeMaximumMeters = Mathf.Max(0f, maximumMeters);
        WeaponRangeUseAimDirection = useAimDirection;
        RogueLogger.Info($"[WeaponRangeOverride] Armed. range x{WeaponRangeMultiplier:0.###} +{WeaponRangeAdditiveMeters:0.###}m min={WeaponRangeMinimumMeters:0.###}m max={WeaponRangeMaximumMeters:0.###}m aimDirection={WeaponRangeUseAimDirection}.");
    }

    /// <summary>
    /// Restores identity values (×1, +0, no bounds), so a stale value cannot apply if the flag is
    /// set again without calling Enable.
    /// </summary>
    public static void DisableWeaponRangeOverride()
    {
        WeaponRangeOverrideActive = false;
        WeaponRangeMultiplier = 1f;
        WeaponRangeAdditiveMeters = 0f;
        WeaponRangeMinimumMeters = 0f;
        WeaponRangeMaximumMeters = 0f;
        WeaponRangeUseAimDirection = false;
    }

    /// <summary>
    /// Runs the ray modifiers in a fixed order. Completing the data first writes the resolved owner
    /// into weaponRayData.owner, which the range override then reads. Spread and the second-wave
    /// card modification see the already-adjusted range and direction.
    /// </summary>
    public static void ModifyWeaponRayBeforeCast(Weapon weapon, ref Weapon.WeaponHitData weaponRayData)
    {
        TryCompleteAdvancedWeaponRayData(weapon, ref weaponRayData);
        TryApplyWeaponRangeOverride(weapon, ref weaponRayData);
        RogueBlindJusticeRuntime.ModifyHipFireSpread(weapon, ref weaponRayData);
        SecondWaveCardRuntime.ModifyWeaponRayData(ref weaponRayData);
    }

    /// <summary>
    /// Remembers the weapon currently firing, for ray hooks whose Weapon argument is not a
    /// BulletWeapon. A null argument leaves the cache unchanged.
    /// </summary>
    public static void CacheFiringBulletWeapon(BulletWeapon weapon)
    {
        if (weapon == null)
        {
            return;
        }

        _activeFiringBulletWeapon = weapon;
    }

    public static void ClearFiringBulletWeapon(BulletWeapon weapon)
    {
        // A null argument clears unconditionally. A non-null weapon clears only when it is the
        // cached one, so ending a different weapon's shot keeps the current cache.
        if (weapon == null || _activeFiringBulletWeapon == weapon)
        {
            _activeFiringBulletWeapon = null;
        }
    }

    /// <summary>
    /// Also drops the owner's chamber-shot expiry and shotgun entries, keyed by player ID, when
    /// clearChamberShot is set and the weapon has an owner.
    /// </summary>
    public static void ClearFiringBulletWeapon(BulletWeapon weapon, bool clearChamberShot)
    {
        ClearFiringBulletWeapon(weapon);
        if (clearChamberShot && weapon?.Owner != null)
        {
            WeaponEffectRuntime.ChamberShotExpiresAt.Remove(GetPlayerId(weapon.Owner));
            WeaponEffectRuntime.ChamberShotgunPlayers.Remove(GetPlayerId(weapon.Owner));
        }
    }

    /// <summary>
    /// Only runs while Penetration Protocol or Etherealization is active. It resolves the shooting
    /// player, writes that player into the ray data and registers both player and weapon. It
    /// applies the pierce override for the local card owner. Only when the ray arrived with no
    /// owner does it also fill damage, stagger, precision and falloff from the archetype.
    /// </summary>
    private static void TryCompleteAdvancedWeaponRayData(Weapon weapon, ref Weapon.WeaponHitData weaponRayData)
    {
        if (!PenetrationProtocolActive && !EtherealizationActive)
        {
            return;
        }

        try
        {
            BulletWeapon? bulletWeapon = weapon as BulletWeapon ?? _activeFiringBulletWeapon;
            if (bulletWeapon == null)
            {
                return;
            }

            // Captured before the owner is overwritten below, because that write would otherwise
            // hide whether the ray originally lacked an owner.
            bool ownerWasMissing = weaponRayData.owner == null;
            PlayerAgent? owner = TryGetPlayer(weaponRayData.owner) ?? bulletWeapon.Owner;
            if (owner == null)
            {
                return;
            }

            weaponRayData.owner = owner;
            RegisterPlayer(owner);
            RegisterBulletWeapon(bulletWeapon);

            if (PenetrationProtocolActive && IsLocalCardEffectOwner("PenetrationProtocol", owner))
            {
                ApplyPenetrationProtocolPierceOverride(bulletWeapon);
            }

            ArchetypeDataBlock? archetypeData = bulletWeapon.ArchetypeData;
            // Rays that already had an owner keep their own damage values. Only ownerless rays get
            // archetype defaults.
            if (archetypeData == null || !ownerWasMissing)
            {
                return;
            }

            weaponRayData.damage = archetypeData.Damage;
            weaponRayData.staggerMulti = archetypeData.StaggerDamageMulti;
            weaponRayData.precisionMulti = archetypeData.PrecisionDamageMulti;
            weaponRayData.damageFalloff = archetypeData.DamageFalloff;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[WeaponRay] Failed to prepare managed weapon ray data.", ex);
        }
    }

    /// <summary>
    /// Rescales the ray's maximum distance as range × multiplier + additive, clamped by the
    /// optional min and then max, with a floor of 0.01 m. When aim direction is enabled, it also
    /// points the ray along the camera aim. Nothing happens for dead or unresolved owners.
    /// </summary>
    private static void TryApplyWeaponRangeOverride(Weapon weapon, ref Weapon.WeaponHitData weaponRayData)
    {
        if (!WeaponRangeOverrideActive)
        {
            return;
        }

        try
        {
            PlayerAgent? owner = TryGetPlayer(weaponRayData.owner);
            BulletWeapon? bulletWeapon = weapon as BulletWeapon ?? _activeFiringBulletWeapon;
            if (owner is null)
            {
                owner = bulletWeapon?.Owner;
            }

            if (owner == null || !owner.Alive)
            {
                return;
            }

            RegisterPlayer(owner);
            // Negative distances count as 0, and a range at or below 0.01 m is left alone, so rays
            // without a real range are never stretched.
            float originalRange = Mathf.Max(0f, weaponRayData.maxRayDist);
            if (originalRange <= 0.01f)
            {
                return;
            }

            // Example: 50 m × 1.5 + 5 = 80 m. A minimum of 100 raises it to 100, then a maximum of
            // 60 lowers it to 60. Max is applied last, so it wins when min exceeds max.
            float scaledRange = originalRange * Mathf.Max(0.01f, WeaponRangeMultiplier) + WeaponRangeAdditiveMeters;
            if (WeaponRangeMinimumMeters > 0f)
            {
                scaledRange = Mathf.Max(scaledRange, WeaponRangeMinimumMeters);
            }

            if (WeaponRangeMaximumMeters > 0f)
            {
                scaledRange = Mathf.Min(scaledRange, WeaponRangeMaximumMeters);
            }

            scaledRange = Mathf.Max(0.01f, scaledRange);
            // The ray is written and logged only for a change above 1 mm. The log is rate-limited
            // per player to once every 2 seconds.
            if (Mathf.Abs(scaledRange - originalRange) > 0.001f)
            {
                weaponRayData.maxRayDist = scaledRange;
                RogueLogger.InfoRateLimited(
                    $"WeaponRangeOverride:{GetPlayerId(owner)}",
                    $"[WeaponRangeOverride] maxRayDist {originalRange:0.###}m -> {scaledRange:0.###}m.",
                    2f);
            }

            // The owner's position is the fallback origin if the camera position is missing.
            if (!WeaponRangeUseAimDirection ||
                !TryBuildEtherealizationAim(owner, owner.Position, out Vector3 rayStart, out Vector3 rayDir))
            {
                return;
            }

            // An existing fire position is kept, and only a missing one is set to the camera
            // origin. The direction is always replaced.
            if (weaponRayData.fireAtPos.sqrMagnitude <= EtherealizationAimEpsilon)
            {
                weaponRayData.fireAtPos = rayStart;
            }

            weaponRayData.fireDir = rayDir.normalized;
            weaponRayData.hasFireDir = true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[WeaponRangeOverride] Failed to apply weapon ray range override.", ex);
        }
    }


    /// <summary>
    /// Returns localized status text. While active it reports that medipack healing is disabled,
    /// not any reticle state.
    /// </summary>
    public static string GetEtherealizationStatusText(float now)
    {
        if (!EtherealizationActive)
        {
            return RogueLocalization.Pick("Etherealization: inactive", "灵化: 未激活");
        }

        return RogueLocalization.Pick(
            "Medipack healing disabled",
            "医疗包治疗已禁用");
    }

    /// <summary>
    /// While active, the text shows PenetrationProtocolPierceLimit.
    /// </summary>
    public static string GetPenetrationProtocolStatusText()
    {
        if (!PenetrationProtocolActive)
        {
            return RogueLocalization.Pick("Penetration Protocol: inactive", "穿透协议: 未激活");
        }

        return RogueLocalization.Format("Penetration Protocol: weapon pierce limit {0}", "穿透协议: 武器穿透上限 {0}", PenetrationProtocolPierceLimit);
    }

    /// <summary>
    /// Forces piercing on the weapon's archetype for the local card owner and sets its pierce count
    /// to the managed budget. The archetype's original values are recorded first so that
    /// RestorePenetrationProtocolPierceOverrides can undo the change.
    /// </summary>
    private static void ApplyPenetrationProtocolPierceOverride(BulletWeapon weapon)
    {
        if (!PenetrationProtocolActive ||
            weapon == null ||
            !IsLocalCardEffectOwner("PenetrationProtocol", weapon.Owner))
        {
            return;
        }

        try
        {
            ArchetypeDataBlock? archetypeData = weapon.ArchetypeData;
            if (archetypeData == null)
            {
                return;
            }

            // The native pointer identifies the shared archetype, so weapons that use the same
            // archetype share one saved entry. A zero pointer cannot be keyed and is skipped.
            nint archetypePointer = archetypeData.Pointer;
            if (archetypePointer == IntPtr.Zero)
            {
                return;
            }

            // Originals are saved only the first time. A later call would otherwise save the
            // already-modified values as the originals.
            if (!PenetrationProtocolPierceOverrides.ContainsKey(archetypePointer))
            {
                PenetrationProtocolPierceOverrides[archetypePointer] = new WeaponPierceOverrideState(
                    archetypeData,
                    archetypeData.PiercingBullets,
                    archetypeData.PiercingDamageCountLimit);
            }

            // The logical limit only appears in the log. The archetype itself receives the managed
            // budget.
            int logicalLimit = PenetrationProtocolLogicalPierceLimit;
            int managedLimit = PenetrationProtocolManagedPierceBudget;
            // The archetype is written only when it differs, and logging is rate-limited per
            // persistentID, so calling this on every shot stays cheap.
            if (!archetypeData.PiercingBullets || archetypeData.PiercingDamageCountLimit != managedLimit)
            {
                archetypeData.PiercingBullets = true;
                archetypeData.PiercingDamageCountLimit = managedLimit;
                RogueLogger.InfoRateLimited(
                    $"PenetrationProtocolPierce:{archetypeData.persistentID}",
                    $"[PenetrationProtocol] Applied logical pierce limit {logicalLimit} with managed fallback budget {managedLimit} to runtime weapon archetype {archetypeData.persistentID}.",
                    2f);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[PenetrationProtocol] Failed to apply weapon pierce override.", ex);
        }
    }

    /// <summary>
    /// Writes each saved original back onto its archetype. Entries with a null archetype are
    /// skipped, and each entry has its own try so that one failure does not stop the rest. The map
    /// is cleared afterwards, so the next apply records fresh originals.
    /// </summary>
    private static void RestorePenetrationProtocolPierceOverrides()
    {
        foreach (WeaponPierceOverrideState state in PenetrationProtocolPierceOverrides.Values)
        {
            try
            {
                if (state.Archetype == null)
                {
                    continue;
                }

                state.Archetype.PiercingBullets = state.OriginalPiercingBullets;
                state.Archetype.PiercingDamageCountLimit = state.OriginalPiercingDamageCountLimit;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[PenetrationProtocol] Failed to restore weapon pierce override.", ex);
            }
        }

        PenetrationProtocolPierceOverrides.Clear();
    }

    /// <summary>
    /// Both are created once here and can only be replaced from inside this class.
    /// </summary>
    public static RogueEventDispatcher Events { get; private set; } = new();
    public static RogueModifierRegistry Modifiers { get; private set; } = new();

    /// <summary>
    /// This and most properties below have no storage of their own: reads and writes pass straight
    /// through to the runtime class that owns the effect, so callers can reach card state through
    /// this one class.
    /// </summary>
    public static bool MutualSupplyActive
    {
        get => ResourceEffectRuntime.MutualSupplyActive;
        set => ResourceEffectRuntime.MutualSupplyActive = value;
    }

    public static float MutualSupplyMirrorRatio
    {
        get => ResourceEffectRuntime.MutualSupplyMirrorRatio;
        set => ResourceEffectRuntime.MutualSupplyMirrorRatio = value;
    }

    /// <summary>
    /// Unlike its neighbours, this flag is stored here rather than forwarded.
    /// </summary>
    public static bool CoordinatedHeavyStrikeActive { get; set; }

    public static bool StressResponseActive
    {
        get => PlayerBuffRuntime.StressResponseActive;
        set => PlayerBuffRuntime.StressResponseActive = value;
    }

    public static bool BloodDebtActive
    {
        get => EnemyStateRuntime.BloodDebtActive;
        set => EnemyStateRuntime.BloodDebtActive = value;
    }

    /// <summary>
    /// Callers may read whether the drain is enabled, but only this class can set it.
    /// </summary>
    public static bool BloodDebtDrainEnabled
    {
        get => EnemyStateRuntime.BloodDebtDrainEnabled;
        private set => EnemyStateRuntime.BloodDebtDrainEnabled = value;
    }

    /// <summary>
    /// Private forwarding property for the combat-state flag; other classes cannot reach it through
    /// here.
    /// </summary>
    private static bool BloodDebtCombatStateActive
    {
        get => EnemyStateRuntime.BloodDebtCombatStateActive;
        set => EnemyStateRuntime.BloodDebtCombatStateActive = value;
    }

    public static bool ExplosiveHeadActive
    {
        get => EnemyStateRuntime.ExplosiveHeadActive;
        set => EnemyStateRuntime.ExplosiveHeadActive = value;
    }

    public static bool GiantRegenerationActive
    {
        get => EnemyStateRuntime.GiantRegenerationActive;
        set => EnemyStateRuntime.GiantRegenerationActive = value;
    }

    /// <summary>
    /// The chamber, molten chamber and settlement properties all forward to WeaponEffectRuntime,
    /// the same class whose chamber-shot maps ClearFiringBulletWeapon edits.
    /// </summary>
    public static bool ChamberActive
    {
        get => WeaponEffectRuntime.ChamberActive;
        set => WeaponEffectRuntime.ChamberActive = value;
    }

    public static float ChamberDamageMultiplier
    {
        get => WeaponEffectRuntime.ChamberDamageMultiplier;
        set => WeaponEffectRuntime.ChamberDamageMultiplier = value;
    }

    public static float ChamberReadySeconds
    {
        get => WeaponEffectRuntime.ChamberReadySeconds;
        set => WeaponEffectRuntime.ChamberReadySeconds = value;
    }

    public static bool MoltenChamberActive
    {
        get => WeaponEffectRuntime.MoltenChamberActive;
        set => WeaponEffectRuntime.MoltenChamberActive = value;
    }

    public static float MoltenChamberDamagePercentPerStack
    {
        get => WeaponEffectRuntime.MoltenChamberDamagePercentPerStack;
        set => WeaponEffectRuntime.MoltenChamberDamagePercentPerStack = value;
    }

    public static float MoltenChamberGraceSeconds
    {
        get => WeaponEffectRuntime.MoltenChamberGraceSeconds;
        set => WeaponEffectRuntime.MoltenChamberGraceSeconds = value;
    }

    public static float MoltenChamberDecayIntervalSeconds
    {
        get => WeaponEffectRuntime.MoltenChamberDecayIntervalSeconds;
        set => WeaponEffectRuntime.MoltenChamberDecayIntervalSeconds = value;
    }

    public static int MoltenChamberMaxStacks
    {
        get => WeaponEffectRuntime.MoltenChamberMaxStacks;
        set => WeaponEffectRuntime.MoltenChamberMaxStacks = value;
    }

    /// <summary>
    /// The hyperplasia values forward to PlayerBuffRuntime, which also holds the stress-response
    /// flag.
    /// </summary>
    public static bool HyperplasiaReactionActive
    {
        get => PlayerBuffRuntime.HyperplasiaReactionActive;
        set => PlayerBuffRuntime.HyperplasiaReactionActive = value;
    }

    public static float HyperplasiaReactionTempHealthRatio
    {
        get => PlayerBuffRuntime.HyperplasiaReactionTempHealthRatio;
        set => PlayerBuffRuntime.HyperplasiaReactionTempHealthRatio = value;
    }

    public static float HyperplasiaReactionMaxTempHealth
    {
        get => PlayerBuffRuntime.HyperplasiaReactionMaxTempHealth;
        set => PlayerBuffRuntime.HyperplasiaReactionMaxTempHealth = value;
    }

    public static float HyperplasiaReactionDecayPerSecond
    {
        get => PlayerBuffRuntime.HyperplasiaReactionDecayPerSecond;
        set => PlayerBuffRuntime.HyperplasiaReactionDecayPerSecond = value;
    }

    /// <summary>
    /// The soul siphon and cold blade properties forward to MeleeEffectRuntime.
    /// </summary>
    public static bool SoulSiphonStrikeActive
    {
        get => MeleeEffectRuntime.SoulSiphonStrikeActive;
        set => MeleeEffectRuntime.SoulSiphonStrikeActive = value;
    }

    public static float SoulSiphonMeleeDamagePercent
    {
        get => MeleeEffectRuntime.SoulSiphonMeleeDamagePercent;
        set => MeleeEffectRuntime.SoulSiphonMeleeDamagePercent = value;
    }

    public static int SoulSiphonMaxStacks
    {
        get => MeleeEffectRuntime.SoulSiphonMaxStacks;
        set => MeleeEffectRuntime.SoulSiphonMaxStacks = value;
    }

    public static bool BulletTaxActive
    {
        get => ResourceEffectRuntime.BulletTaxActive;
        set => ResourceEffectRuntime.BulletTaxActive = value;
    }

    public static float BulletTaxAmmoStandardRel
    {
        get => ResourceEffectRuntime.BulletTaxAmmoStandardRel;
        set => ResourceEffectRuntime.BulletTaxAmmoStandardRel = value;
    }

    public static float BulletTaxAmmoSpecialRel
    {
        get => ResourceEffectRuntime.BulletTaxAmmoSpecialRel;
        set => ResourceEffectRuntime.BulletTaxAmmoSpecialRel = value;
    }

    /// <summary>
    /// The setter replaces the whole set reference in ResourceEffectRuntime, not only its contents.
    /// </summary>
    public static HashSet<uint> BulletTaxLargeEnemyIds
    {
        get => ResourceEffectRuntime.BulletTaxLargeEnemyIds;
        set => ResourceEffectRuntime.BulletTaxLargeEnemyIds = value;
    }

    public static float BulletTaxLargeEnemyHealthThreshold
    {
        get => ResourceEffectRuntime.BulletTaxLargeEnemyHealthThreshold;
        set => ResourceEffectRuntime.BulletTaxLargeEnemyHealthThreshold = value;
    }

    public static bool ColdBladeRhythmActive
    {
        get => MeleeEffectRuntime.ColdBladeRhythmActive;
        set => MeleeEffectRuntime.ColdBladeRhythmActive = value;
    }

    public static float ColdBladeChargeSpeedPercent
    {
        get => MeleeEffectRuntime.ColdBladeChargeSpeedPercent;
        set => MeleeEffectRuntime.ColdBladeChargeSpeedPercent = value;
    }

    public static float ColdBladeNextChargeSpeedPercent
    {
        get => MeleeEffectRuntime.ColdBladeNextChargeSpeedPercent;
        set => MeleeEffectRuntime.ColdBladeNextChargeSpeedPercent = value;
    }

    public static float ColdBladeNextChargeDuration
    {
        get => MeleeEffectRuntime.ColdBladeNextChargeDuration;
        set => MeleeEffectRuntime.ColdBladeNextChargeDuration = value;
    }

    public static int ColdBladeMaxStacks
    {
        get => MeleeEffectRuntime.ColdBladeMaxStacks;
        set => MeleeEffectRuntime.ColdBladeMaxStacks = value;
    }

    /// <summary>
    /// The stable formation and defense calibration properties forward to ScanEffectRuntime.
    /// </summary>
    public static bool StableFormationActive
    {
        get => ScanEffectRuntime.StableFormationActive;
        set => ScanEffectRuntime.StableFormationActive = value;
    }

    public static float StableFormationDamageReductionPerExtraPlayer
    {
        get => ScanEffectRuntime.StableFormationDamageReductionPerExtraPlayer;
        set => ScanEffectRuntime.StableFormationDamageReductionPerExtraPlayer = value;
    }

    public static float StableFormationDamageBonusPercent
    {
        get => ScanEffectRuntime.StableFormationDamageBonusPercent;
        set => ScanEffectRuntime.StableFormationDamageBonusPercent = value;
    }

    public static bool DefenseCalibrationActive
    {
        get => ScanEffectRuntime.DefenseCalibrationActive;
        set => ScanEffectRuntime.DefenseCalibrationActive = value;
    }

    public static float DefenseCalibrationLockSpeedPercent
    {
        get => ScanEffectRuntime.DefenseCalibrationLockSpeedPercent;
        set => ScanEffectRuntime.DefenseCalibrationLockSpeedPercent = value;
    }

    public static float DefenseCalibrationAmmoCostPercent
    {
        get => ScanEffectRuntime.DefenseCalibrationAmmoCostPercent;
        set => ScanEffectRuntime.DefenseCalibrationAmmoCostPercent = value;
    }

    public static bool SettlementProtocolActive
    {
        get => WeaponEffectRuntime.SettlementProtocolActive;
        set => WeaponEffectRuntime.SettlementProtocolActive = value;
    }

    public static int SettlementKillsRequired
    {
        get => WeaponEffectRuntime.SettlementKillsRequired;
        set => WeaponEffectRuntime.SettlementKillsRequired = value;
    }

    public static float SettlementReloadSpeedPercent
    {
        get => WeaponEffectRuntime.SettlementReloadSpeedPercent;
        set => WeaponEffectRuntime.SettlementReloadSpeedPercent = value;
    }

    /// <summary>
    /// Stored here rather than forwarded, like CoordinatedHeavyStrikeActive.
    /// </summary>
    public static bool RapidHardeningActive { get; set; }
}
