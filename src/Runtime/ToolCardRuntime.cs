/*
 * Runs the EngineeringMiracle barrier card. Arming sets the charge counters and stores a
 * normalized config for the local player, then sends it to other players. Each frame,
 * TickBarrierPocket maintains the tracked barriers, syncs config, recharges, and opens a barrier
 * when the activation key is pressed. Hooks on the native barrier (setup, spawn, pickup, visual
 * change, damage, broken status) retune barriers tracked in EngineeringBarrierStates, keyed by
 * Unity instance ID, or swallow what they do. Ranged and tentacle hits on players are charged to a
 * barrier that lies between source and target. Network handlers fill
 * EngineeringMiracleConfigsByPlayer and let the host deploy barriers for remote owners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agents;
using Enemies;
using Gear;
using Il2CppInterop.Runtime;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.UI;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class ToolCardRuntime
{
    private const float EngineeringBarrierSphereRadius = 7f;
    private const float EngineeringBarrierVisualShellThickness = 0.2f;
    private const float EngineeringBarrierDamageCooldownSeconds = 0.25f;
    private const float EngineeringBarrierMaintenanceInterval = 0.25f;
    private const float EngineeringBarrierMaxLifetimeSeconds = 15f;
    private const float EngineeringBarrierExpiryBlinkWarningSeconds = 3f;
    private const float EngineeringBarrierExpiryBlinkInterval = 0.6f;
    private const float EngineeringMiracleConfigSyncInterval = 5f;
    private const float EngineeringBarrierDimHealthThreshold = 10f;
    private const float EngineeringBarrierCrackHealthThreshold = 3f;
    private const float EngineeringBarrierPlacementRange = 25f;
    /// <summary>
    /// Minimum damage charged to a barrier for each blocked ranged hit, so weak shots still wear it
    /// down.
    /// </summary>
    private const float EngineeringBarrierProjectileDamage = 12f;
    /// <summary>
    /// Minimum damage charged to a barrier for each blocked tentacle or tank-tentacle hit, and the
    /// floor for tentacle ray hits on a barrier collider.
    /// </summary>
    private const float EngineeringBarrierTentacleDamage = 35f;
    private const float EngineeringBarrierTentacleHitSuppressSeconds = 2.25f;
    private const float EngineeringBarrierTentacleDamageBlockSeconds = 2.5f;
    private static float _lastBarrierBlockedLogAt;
    private static float _nextEngineeringBarrierMaintenanceAt;
    private static float _nextEngineeringMiracleConfigSyncAt;
    private static Material _engineeringBarrierPanelMaterial;
    private static Material _engineeringBarrierDimPanelMaterial;
    private static Material _engineeringBarrierCrackMaterial;
    private static int _engineeringBarrierCrackVisualsRemaining;
    private static Material _engineeringBarrierFirstPersonMaterial;
    private const string SentryDroneVisualAssetId = "velmelia.visual.sentry_drone";
    private const float SentryDroneVisualScale = 0.67f;
    private const int SentryDroneHeavyPrefabRendererLimit = 24;
    private const float DroneOrbitRetargetInterval = 5f;
    private const float DroneOrbitMinDistance = 1f;
    private const float DroneOrbitMaxDistance = 3f;
    private const float DroneOrbitFrontDeadZoneDegrees = 30f;
    private const float DroneProjectileSpeed = 48f;
    private const float DroneProjectileMaxFlightSeconds = 0.75f;
    private const float DroneProjectileStaggerMultiplier = 0f;
    private const float DroneTargetLockSoundInterval = 1f;
    private const float DroneTargetSearchInterval = 0.3f;
    private const float DroneTargetSearchMissInterval = 0.6f;
    private const float RemoteDroneMaintenanceInterval = 0.25f;
    private const float DroneTargetRetainLosInterval = 0.75f;
    private const int DroneTargetMaxLosCandidates = 4;
    private const float EnemyAimPositionCacheSeconds = 0.18f;
    private const float EnemyAimPositionCachePruneInterval = 2f;
    private const string DroneFireSoundEvent = "SentryGunFire";
    private const string DroneTargetLockSoundEvent = "SentryGunTargeting";
    private const float ExcessiveChargeProjectileSpeed = 32f;
    private const float ExcessiveChargeMaxFlightSeconds = 1.15f;
    private const float ExcessiveChargeExplosionLifetime = 2f;
    private const string ExcessiveChargeExplosionSoundEvent = "StickyMineExplode";
    private const uint ExcessiveChargeExplosionSoundId = 704948356u;
    private const string ExcessiveChargeNativeExplosionEffectPath = "Assets/AssetPrefabs/FX_Effects/FX_Tripmine.prefab";
    private const float NanoProtectionPlayerResolveRadius = 2.25f;
    private const float MineIndicatorRangePadding = 5f;
    private const float MinePlacementNormalOffset = 0.03f;
    private const float MinePlacementSnapshotLifetime = 1.5f;
    private const float MineSameSurfaceProbeDistance = 0.2f;
    private const float MineSameSurfaceNormalToleranceDegrees = 12f;
    private const float MineSameSurfacePlaneTolerance = 0.12f;
    private const uint DroneProjectileDamageSearchBase = 1263685632u;
    private static int _toolDamageDepth;
    private static bool _spawningExtraMines;
    private static bool _resolvingMineUltimate;
    private static bool _resolvingExplosiveCharge;
    private static int _nextDroneSeed;
    private static int _nextCoordinatedDroneIndex;
    private static int _sentryDroneWorldMask;
    private static EnemyAgent _cachedLocalSentryTarget;
    private static Vector3? _cachedLocalSentryAimPosition;
    private static float _nextLocalSentryTargetSearchAt;
    private static float _nextLocalSentryRetainLosAt;
    private static bool _localSentryTargetChanged;
    private static float _nextRemoteSentryDroneMaintenanceAt;
    private static float _nextEnemyAimPositionCachePruneAt;
    private static float EngineeringBarrierRecentTentacleDamageBlockUntil;
    /// <summary>
    /// Nesting counter for Begin/EndEngineeringBarrierWeaponRayPassThrough. Blocker colliders are
    /// disabled only on the 0→1 step and re-enabled only when the count falls back to 0.
    /// </summary>
    private static int EngineeringBarrierWeaponRayPassThroughDepth;
    private const int SentryProjectileVisualPoolLimit = 24;
    private static Material s_droneProjectileCoreMaterial;
    private static Material s_droneProjectileTrailMaterial;
    private static Material s_excessiveProjectileCoreMaterial;
    private static Material s_excessiveProjectileTrailMaterial;

    public static void ArmEngineeringMiracle(
        int initialCharges,
        int maxCharges,
        float chargeCooldown,
        uint itemId,
        float barrierHealth)
    {
        // Raw arguments go through the same normalization as configs received over the network, so
        // local and remote players hold comparable values.
        EngineeringMiracleNetworkConfig config = NormalizeEngineeringMiracleConfig(new EngineeringMiracleNetworkConfig(
            initialCharges,
            maxCharges,
            chargeCooldown,
            itemId,
            barrierHealth));
        EngineeringMiracleActive = true;
        EngineeringMiracleMaxCharges = config.MaxCharges;
        EngineeringMiracleInitialCharges = config.InitialCharges;
        // Charges left over from an earlier arm are kept; only a count of zero takes the initial
        // value. Either way the result is clamped to the new maximum. Example: charges 0, initial
        // 2, max 3 gives 2; charges 5 on re-arm with max 3 gives 3.
        EngineeringMiracleCharges = Mathf.Clamp(
            EngineeringMiracleCharges > 0 ? EngineeringMiracleCharges : EngineeringMiracleInitialCharges,
            0,
            EngineeringMiracleMaxCharges);
        EngineeringMiracleChargeCooldown = config.ChargeCooldown;
        // The recharge timer starts only when below the maximum. Zero means no recharge is
        // pending, which RechargeEngineeringMiracle and the HUD both rely on.
        EngineeringMiracleNextChargeAt = EngineeringMiracleCharges < EngineeringMiracleMaxCharges
            ? Time.time + EngineeringMiracleChargeCooldown
            : 0f;
        EngineeringMiracleBarrierItemId = config.BarrierItemId;
        EngineeringMiracleBarrierHealth = config.BarrierHealth;
        // The config is stored and broadcast only when a local player ID resolves; otherwise only
        // the static counters change.
        if (TryGetLocalEngineeringMiraclePlayerId(out ulong localPlayerId))
        {
            EngineeringMiracleConfigsByPlayer[localPlayerId] = config;
            SendEngineeringMiracleNetworkConfig(localPlayerId, config);
        }

        RogueLogger.Info($"[PsychicShelter] Armed. Barrier charges={EngineeringMiracleCharges}/{EngineeringMiracleMaxCharges}, recharge={EngineeringMiracleChargeCooldown:0.#}s, itemID={EngineeringMiracleBarrierItemId}, health={EngineeringMiracleBarrierHealth:0.#}.");
    }

    public static void TickBarrierPocket(float now, KeyCode activeKey)
    {
        // Does nothing at all until barrier effects exist. This also skips maintenance and config
        // sync.
        if (!HasBarrierEffects)
        {
            return;
        }

        // Barrier upkeep and config sync run before the ownership check, so barriers placed by
        // others are still maintained on this client.
        MaintainEngineeringBarrierStates(now);
        TickEngineeringMiracleConfigSync(now);

        PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
        if (!IsCardOwner("EngineeringMiracle", player))
        {
            return;
        }

        // Recharge runs before the key check, so a charge that completes this frame can be spent
        // in the same frame.
        RechargeEngineeringMiracle(now);
        // The input guard decides whether the key press counts for this player and card; blocked
        // presses are reported through LogBarrierBlocked.
        if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(
            activeKey,
            player,
            "EngineeringMiracle",
            LogBarrierBlocked))
        {
            return;
        }

        TryOpenBarrierPocket(player, now, activeKey);
    }

    public static void OnToolAmmoGivenForBarrier(PlayerAgent receiver, float ammoClassRel)
    {
    }

    public static void OnBarrierFirstPersonSetup(BarrierFirstPerson barrier)
    {
        // Only tunes barriers whose item owner holds the card, and only while the card is armed.
        if (!EngineeringMiracleActive || barrier == null || !IsCardOwner("EngineeringMiracle", ResolveItemOwner(barrier)))
        {
            return;
        }

        try
        {
            // Makes the deploy tool consume the item and spawn the configured barrier item ID
            // instead of its default.
            barrier.m_isConsumable = true;
            barrier.m_idToSpawn = EngineeringMiracleBarrierItemId;
            ApplyEngineeringBarrierFirstPersonVisual(barrier.gameObject, "setup");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to tune first-person barrier.", ex);
        }
    }

    public static void OnBarrierFirstPersonVisualReady(BarrierFirstPerson barrier, string reason)
    {
        if (!EngineeringMiracleActive || barrier == null || !IsCardOwner("EngineeringMiracle", ResolveItemOwner(barrier)))
        {
            return;
        }

        try
        {
            // Repeats the consumable and spawn-ID settings from setup, so a later visual refresh
            // cannot leave the native values in place.
            barrier.m_isConsumable = true;
            barrier.m_idToSpawn = EngineeringMiracleBarrierItemId;
            ApplyEngineeringBarrierFirstPersonVisual(barrier.gameObject, reason);

            // The placement preview gets the same native-appearance hiding and light layer as the
            // held tool, so it matches the custom barrier look.
            if (barrier.m_placementIndicator != null)
            {
                HideNativeBarrierAppearance(barrier.m_placementIndicator.gameObject);
                EnsureEngineeringBarrierLightLayer(barrier.m_placementIndicator.gameObject, "placement indicator " + reason);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to tune first-person barrier visual.", ex);
        }
    }

    public static void OnBarrierSpawned(BarrierFirstPerson deployer, ISyncedItem item, PlayerAgent sourceAgent)
    {
        // Only barriers deployed by a player who owns the card are configured here, with the
        // deploying agent passed through.
        if (!HasBarrierEffects ||
            deployer == null ||
            item == null ||
            sourceAgent == null ||
            !IsEngineeringMiracleOwner(sourceAgent))
        {
            return;
        }

        try
        {
            // TryCast can yield null when the synced item is not a BarrierInstance; that result is
            // passed on unchanged.
            BarrierInstance? barrier = item.TryCast<BarrierInstance>();
            ConfigureBarrierInstance(barrier, true, sourceAgent, null);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to process spawned barrier.", ex);
        }
    }

    public static void OnBarrierInstanceSetup(BarrierInstance barrier)
    {
        if (!HasBarrierEffects || barrier == null)
        {
            return;
        }

        // Setup and spawn hooks have no deployer, so they pass false and null instead of the owner
        // that OnBarrierSpawned supplies.
        ConfigureBarrierInstance(barrier, false, null, null);
    }

    public static void OnBarrierInstanceSpawn(BarrierInstance barrier)
    {
        if (!HasBarrierEffects || barrier == null)
        {
            return;
        }

        ConfigureBarrierInstance(barrier, false, null, null);
    }

    public static bool ShouldBlockBarrierPickup(BarrierInstance barrier)
    {
        // True means the native pickup is blocked. The barrier's pickup is also disabled so later
        // attempts fail as well. False leaves non-card barriers to native behavior.
        if (!HasBarrierEffects || barrier == null || !IsEngineeringMiracleBarrier(barrier))
        {
            return false;
        }
        DisableBarrierPickup(barrier);
        return true;
    }

    public static bool ShouldBlockBarrierPickupInteraction(Interact_Timed interaction)
    {
        if (!HasBarrierEffects || interaction == null)
        {
            return false;
        }

        BarrierInstance barrier = interaction.GetComponentInParent<BarrierInstance>();
        // Only the barrier's own pickup interaction is blocked; other timed interactions under the
        // same object pass through.
        if (barrier == null || barrier.m_interactPickup != interaction || !IsEngineeringMiracleBarrier(barrier))
        {
            return false;
        }

        DisableBarrierPickup(barrier);
        return true;
    }

    public static void OnBarrierInstanceVisualChanged(BarrierInstance barrier, string reason)
    {
        if (!HasBarrierEffects || barrier == null || !IsEngineeringMiracleBarrier(barrier))
        {
            return;
        }

        try
        {
            // Native visual changes would bring back the stock look, so it is hidden again after
            // each one.
            HideNativeBarrierAppearance(barrier.gameObject);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to refresh barrier visual.", ex);
        }
    }

    public static bool ShouldBlockEngineeringMiracleBarrierBrokenState(BarrierInstance barrier, eBarrierStatus status)
    {
        // Only the Broken status is intercepted; every other status change passes through.
        if (!HasBarrierEffects || barrier == null || status != eBarrierStatus.Broken)
        {
            return false;
        }

        int instanceId = barrier.GetInstanceID();
        // Returns false, letting the native break go ahead, when the barrier is untracked or its
        // state is invalid.
        if (!EngineeringBarrierStates.TryGetValue(instanceId, out EngineeringBarrierRuntimeState? state) || !state.IsValid)
        {
            return false;
        }

        // A tracked barrier with no runtime health left may break natively; one with health left
        // is restored instead, and the status change is blocked.
        if (state.AbsoluteHealth <= 0f)
        {
            return false;
        }

        RestoreEngineeringBarrierFromNativeBreak(state);
        return true;
    }

    public static bool TryBlockEngineeringMiracleRangedDamage(
        PlayerAgent player,
        Agent? sourceAgent,
        ref pBulletDamageData data)
    {
        if (player == null)
        {
            return false;
        }

        // The bullet damage value is read and written with the same range argument of 100, so the
        // zero written back stays on the same scale.
        float damage = data.damage.Get(100f);
        if (!TryBlockEngineeringMiracleRangedDamage(player, sourceAgent, ref damage))
        {
            return false;
        }

        data.damage.Set(0f, 100f);
        return true;
    }

    public static bool TryBlockEngineeringMiracleTentacleDamage(
        PlayerAgent player,
        Agent? sourceAgent,
        Vector3 hitPosition,
        ref float damage)
    {
        if (player == null)
        {
            return false;
        }

        // A tentacle from a source that recently hit a barrier is blocked outright, without a new
        // intersection test.
        if (TryConsumeRecentEngineeringBarrierTentacleBlock(sourceAgent, ref damage, "tentacle"))
        {
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleBlockedTentacleRecent:{RogueGameplayRuntime.GetPlayerId(player)}",
                "[EngineeringMiracle] Blocked tentacle damage after barrier contact.",
                0.35f);
            return true;
        }

        // Otherwise the hit position is the far end of the segment tested against barriers,
        // instead of the player's chest.
        if (!TryBlockEngineeringMiracleIncomingSegment(player, sourceAgent, hitPosition, ref damage, EngineeringBarrierTentacleDamage, "tentacle"))
        {
            return false;
        }

        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleBlockedTentacle:{RogueGameplayRuntime.GetPlayerId(player)}",
            "[EngineeringMiracle] Blocked incoming tentacle damage with barrier.",
            0.35f);
        return true;
    }

    public static bool TryBlockEngineeringMiracleTentacleTankGrabDamage(
        PlayerAgent player,
        Agent? sourceAgent,
        ref float damage)
    {
        if (player == null)
        {
            return false;
        }

        // Tank grabs have no hit position, so a fresh block falls back to the player's default
        // target point.
        if (TryConsumeRecentEngineeringBarrierTentacleBlock(sourceAgent, ref damage, "tank tentacle"))
        {
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleBlockedTankTentacleRecent:{RogueGameplayRuntime.GetPlayerId(player)}",
                "[EngineeringMiracle] Blocked tank tentacle damage after barrier contact.",
                0.35f);
            return true;
        }

        if (!TryBlockEngineeringMiracleIncomingSegment(player, sourceAgent, null, ref damage, EngineeringBarrierTentacleDamage, "tank tentacle"))
        {
            return false;
        }

        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleBlockedTankTentacle:{RogueGameplayRuntime.GetPlayerId(player)}",
            "[EngineeringMiracle] Blocked incoming tank tentacle damage with barrier.",
            0.35f);
        return true;
    }

    public static bool OnEngineeringMiracleTentacleRayHit(MovingEnemyTentacleBase tentacle, RaycastHit rayHit)
    {
        if (!HasBarrierEffects || tentacle == null)
        {
            return false;
        }

        Collider collider = rayHit.collider;
        if (collider == null || !TryResolveEngineeringBarrierState(collider, out EngineeringBarrierRuntimeState? state))
        {
            return false;
        }

        // Damage charged is the larger of the tentacle's own damage and the floor. Example:
        // tentacle damage 50 gives 50, and 20 gives 35. Reading the tentacle's damage can throw;
        // that is swallowed and the floor is kept.
        float damage = EngineeringBarrierTentacleDamage;
        try
        {
            if (tentacle.Damage > 0f)
            {
                damage = Mathf.Max(damage, tentacle.Damage);
            }
        }
        catch
        {
        }

        int tentacleId = tentacle.GetInstanceID();
        int sourceKey = ResolveTentacleSourceKey(tentacle);
        // The source is marked as blocked and the tentacle stopped before the duplicate check. A
        // repeated hit is still halted and its follow-up player damage blocked, but it does not
        // wear the barrier down twice.
        MarkEngineeringBarrierTentacleDamageBlocked(sourceKey);
        StopEngineeringMiracleTentacleAtBarrier(tentacle, rayHit.point);
        if (!ShouldAcceptTentacleBarrierHit(tentacleId, sourceKey, state!.InstanceId))
        {
            // True tells the caller the ray hit a barrier even when no damage was applied.
            return true;
        }

        DamageEngineeringBarrier(state!, damage);
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleTentacleRayHit:{state!.InstanceId}",
            $"[EngineeringMiracle] Tentacle hit barrier collider. Absorbed={damage:0.#}.",
            0.5f);
        return true;
    }

    public static bool BeginEngineeringBarrierWeaponRayPassThrough()
    {
        // False means nothing was disabled; the caller then need not pair it with End, and End
        // ignores an unmatched call anyway.
        if (!HasBarrierEffects || EngineeringBarrierProjectileBlockerColliders.Count == 0)
        {
            return false;
        }

        EngineeringBarrierWeaponRayPassThroughDepth++;
        // Nested callers only deepen the count; the colliders are already off.
        if (EngineeringBarrierWeaponRayPassThroughDepth > 1)
        {
            return true;
        }

        EngineeringBarrierWeaponRayDisabledColliders.Clear();
        EngineeringBarrierColliderRemovalScratch.Clear();
        // Only colliders that are currently enabled are turned off and recorded, so End re-enables
        // exactly those and leaves disabled ones alone.
        foreach (KeyValuePair<int, Collider> pair in EngineeringBarrierProjectileBlockerColliders)
        {
            Collider collider = pair.Value;
            if (collider == null)
            {
                // Destroyed colliders compare equal to null in Unity. Their keys are gathered and
                // removed after the loop, because a Dictionary cannot be changed while it is being
                // enumerated.
                EngineeringBarrierColliderRemovalScratch.Add(pair.Key);
                continue;
            }

            if (!collider.enabled)
            {
                continue;
            }

            collider.enabled = false;
            EngineeringBarrierWeaponRayDisabledColliders.Add(collider);
        }

        foreach (int missingColliderId in EngineeringBarrierColliderRemovalScratch)
        {
            // Stale entries are removed from both the blocker table and the owner table so the two
            // stay keyed alike.
            EngineeringBarrierProjectileBlockerColliders.Remove(missingColliderId);
            EngineeringBarrierColliderOwners.Remove(missingColliderId);
        }

        EngineeringBarrierColliderRemovalScratch.Clear();
        return true;
    }

    public static void EndEngineeringBarrierWeaponRayPassThrough()
    {
        // An End without a matching Begin is ignored, so the depth never goes negative.
        if (EngineeringBarrierWeaponRayPassThroughDepth <= 0)
        {
            return;
        }

        EngineeringBarrierWeaponRayPassThroughDepth--;
        if (EngineeringBarrierWeaponRayPassThroughDepth > 0)
        {
            return;
        }

        foreach (Collider collider in EngineeringBarrierWeaponRayDisabledColliders)
        {
            // Colliders destroyed while disabled are skipped; the list is cleared either way.
            if (collider != null)
            {
                collider.enabled = true;
            }
        }

        EngineeringBarrierWeaponRayDisabledColliders.Clear();
    }

    public static void OnEngineeringMiracleBarrierDamaged(BarrierInstance barrier)
    {
        if (!HasBarrierEffects || barrier == null)
        {
            return;
        }

        int instanceId = barrier.GetInstanceID();
        if (!EngineeringBarrierStates.ContainsKey(instanceId))
        {
            return;
        }

        try
        {
            if (!EngineeringBarrierStates.TryGetValue(instanceId, out EngineeringBarrierRuntimeState? state))
            {
                return;
            }

            // A tracked barrier already at zero runtime health has its visual and blocking
            // removed, instead of being repaired.
            if (state!.AbsoluteHealth <= 0f)
            {
                DestroyEngineeringBarrierVisualAndBlocking(barrier, instanceId);
                return;
            }

            // The native health counts as damaged when it drops more than 0.01 below the tracked
            // health. Example: tracked 20, native 19.5 means damaged.
            bool nativeDamaged = barrier.Health < state.AbsoluteHealth - 0.01f;
            // A native death or deactivation is undone first, so the barrier stays up while
            // runtime health remains.
            if (!barrier.Alive || !barrier.gameObject.activeInHierarchy)
            {
                RestoreEngineeringBarrierFromNativeBreak(state);
            }

            if (nativeDamaged)
            {
                // Native damage is converted to a flat 1 point of runtime damage, whatever the
                // native amount was.
                DamageEngineeringBarrier(state, 1f);
            }
            else
            {
                // With no native drop, the change is taken as an outside health change and synced
                // into the state, and the visuals are refreshed.
                state.ApplyExternalHealthChange();
                RefreshEngineeringBarrierVisualState(state);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to process barrier damage state.", ex);
        }
    }

    public static bool TryHandleEngineeringMiracleBarrierNativeDamage(BarrierInstance barrier)
    {
        if (!HasBarrierEffects || barrier == null)
        {
            return false;
        }

        int instanceId = barrier.GetInstanceID();
        if (!EngineeringBarrierStates.TryGetValue(instanceId, out EngineeringBarrierRuntimeState? state) || !state.IsValid)
        {
            return false;
        }

        // Every native damage event on a tracked barrier costs exactly 1 runtime health. True
        // tells the caller the event was handled.
        DamageEngineeringBarrier(state, 1f);
        return true;
    }

    public static bool TryHandleEngineeringMiracleBarrierDamageComponent(BarrierDamage damageComponent)
    {
        if (!HasBarrierEffects || damageComponent == null)
        {
            return false;
        }

        try
        {
            // Looking up the barrier through the component can throw; that is logged and reported
            // as unhandled.
            return TryHandleEngineeringMiracleBarrierNativeDamage(damageComponent.m_barrier);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to resolve barrier damage component.", ex);
            return false;
        }
    }

    public static bool TryBlockEngineeringMiracleRangedDamage(
        PlayerAgent player,
        Agent? sourceAgent,
        ref float damage,
        ref float originalDamage)
    {
        // Uses damage when it is positive and otherwise falls back to originalDamage. Example:
        // damage 0 and original 18 tests with 18. When blocked, both outputs are zeroed.
        float incomingDamage = damage > 0f ? damage : originalDamage;
        if (!TryBlockEngineeringMiracleRangedDamage(player, sourceAgent, ref incomingDamage))
        {
            return false;
        }

        damage = 0f;
        originalDamage = 0f;
        return true;
    }

    private static bool TryBlockEngineeringMiracleRangedDamage(
        PlayerAgent player,
        Agent? sourceAgent,
        ref float damage)
    {
        if (player == null || !TryBlockEngineeringMiracleIncomingSegment(player, sourceAgent, null, ref damage, EngineeringBarrierProjectileDamage, "ranged"))
        {
            return false;
        }

        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleBlockedRanged:{RogueGameplayRuntime.GetPlayerId(player)}",
            "[EngineeringMiracle] Blocked incoming enemy ranged damage with barrier.",
            0.35f);
        return true;
    }

    private static bool TryBlockEngineeringMiracleIncomingSegment(
        PlayerAgent player,
        Agent? sourceAgent,
        Vector3? targetOverride,
        ref float damage,
        float minimumBarrierDamage,
        string reason)
    {
        // Skips the geometry work when the damage is zero or less, or no barriers are tracked.
        if (!HasBarrierEffects || player == null || damage <= 0f || EngineeringBarrierStates.Count == 0)
        {
            return false;
        }

        Vector3? maybeSource = ResolveIncomingDamageSource(player, sourceAgent);
        if (!maybeSource.HasValue)
        {
            return false;
        }

        // Without an override, the segment ends 1.15 units above the player's position, at roughly
        // chest height.
        Vector3 target = targetOverride ?? (player.Position + (Vector3.up * 1.15f));
        Vector3 source = maybeSource.Value;
        // Source and target less than about 0.32 units apart (squared distance under 0.1) give no
        // usable segment, so the hit is not blocked.
        if ((target - source).sqrMagnitude < 0.1f)
        {
            return false;
        }

        if (!TryFindBestEngineeringBarrierIntersection(source, target, out EngineeringBarrierRuntimeState? state))
        {
            return false;
        }

        // The barrier takes at least the minimum for this damage kind. Example: a ranged hit of 5
        // costs 12, and a hit of 30 costs 30. The player then takes nothing.
        float barrierDamage = Mathf.Max(minimumBarrierDamage, damage);
        DamageEngineeringBarrier(state!, barrierDamage);
        damage = 0f;
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleAbsorb:{reason}:{state!.InstanceId}",
            $"[EngineeringMiracle] Barrier absorbed {reason} damage. Absorbed={barrierDamage:0.#}.",
            0.35f);
        return true;
    }

    public static string GetEngineeringMiracleStatusText()
    {
        // Empty text hides the status for players who do not own the card or when it is not armed.
        if (!EngineeringMiracleActive || !IsCardOwner("EngineeringMiracle", RogueGameplayRuntime.TryGetLocalPlayer()))
        {
            return string.Empty;
        }

        return RogueLocalization.Format(
            "Shelter {0}/{1}",
            "庇护 {0}/{1}",
            RogueDeveloperActiveSkillCooldown.LocalCharges(EngineeringMiracleCharges, EngineeringMiracleMaxCharges),
            Mathf.Max(1, EngineeringMiracleMaxCharges));
    }

    public static bool TryGetEngineeringMiracleHudStatus(float now, out ActiveSkillHudStatus status)
    {
        status = default;
        if (!EngineeringMiracleActive || !IsCardOwner("EngineeringMiracle", RogueGameplayRuntime.TryGetLocalPlayer()))
        {
            return false;
        }

        // The maximum is floored at 1, so the HUD never shows a zero capacity.
        int max = Mathf.Max(1, EngineeringMiracleMaxCharges);
        int current = RogueDeveloperActiveSkillCooldown.LocalCharges(EngineeringMiracleCharges, max);
        bool available = current > 0;
        // Remaining time is 0 when charges are full or no recharge is scheduled. Example: next
        // charge at 12.5 and now 10 gives 2.5.
        float remaining = current >= max || EngineeringMiracleNextChargeAt <= 0f
            ? 0f
            : Mathf.Max(0f, EngineeringMiracleNextChargeAt - now);
        status = new ActiveSkillHudStatus(
            "psychic_shelter",
            RogueLocalization.Pick("PSYCHIC SHELTER", "灵能庇护"),
            RogueLocalization.Format("{0}/{1}", "{0}/{1}", current, Mathf.Max(1, EngineeringMiracleMaxCharges)),
            available,
            false,
            false,
            remaining,
            EngineeringMiracleChargeCooldown,
            0f,
            0.1f,
            new Color(0.25f, 0.82f, 0.58f, 1f),
            28,
            current,
            max);
        return true;
    }

    public static bool ReceiveEngineeringMiracleNetworkConfig(BinaryReader reader, bool isHost)
    {
        // All fields are read before the player ID is checked, so the reader always ends past the
        // full record. The second 64-bit value is read and dropped.
        ulong playerId = reader.ReadUInt64();
        reader.ReadUInt64();
        EngineeringMiracleNetworkConfig config = NormalizeEngineeringMiracleConfig(new EngineeringMiracleNetworkConfig(
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadSingle(),
            reader.ReadUInt32(),
            reader.ReadSingle()));
        // Player ID 0 is rejected and nothing is stored.
        if (playerId == 0u)
        {
            return false;
        }

        EngineeringMiracleConfigsByPlayer[playerId] = config;
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleNetworkConfig:{playerId}",
            $"[EngineeringMiracle] Network config applied for player {playerId}. Host={isHost}.",
            1f);
        return true;
    }

    public static bool ReceiveEngineeringMiracleNetworkTrigger(BinaryReader reader, bool isHost)
    {
        ulong playerId = reader.ReadUInt64();
        reader.ReadUInt64();
        float sentAt = reader.ReadSingle();
        Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        // The trailing config is optional. It is read only when at least 20 bytes remain: two
        // Int32s, two Singles and a UInt32, four bytes each. It is stored before the host and ID
        // checks, so clients also keep it.
        if (reader.BaseStream.Length - reader.BaseStream.Position >= 20L)
        {
            EngineeringMiracleConfigsByPlayer[playerId] = NormalizeEngineeringMiracleConfig(new EngineeringMiracleNetworkConfig(
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadSingle(),
                reader.ReadUInt32(),
                reader.ReadSingle()));
        }

        // Only the host deploys barriers for network triggers.
        if (!isHost || playerId == 0u)
        {
            return false;
        }

        if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(playerId, out PlayerAgent? owner) || owner == null)
        {
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleNetworkNoPlayer:{playerId}",
                $"[EngineeringMiracle] Host could not resolve network trigger owner {playerId}.",
                2f);
            return false;
        }

        // The config used can be the one just read from this message or one stored earlier.
        if (!TryGetEngineeringMiracleConfig(playerId, out EngineeringMiracleNetworkConfig config))
        {
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleNetworkNoConfig:{playerId}",
                $"[EngineeringMiracle] Host received trigger without config for player {playerId}.",
                2f);
            return false;
        }

        // The sender's position and rotation are used as received. The start sound plays only when
        // the spawn succeeds.
        bool deployed = SpawnEngineeringMiracleBarrier(owner, position, rotation, config);
        if (deployed)
        {
            RogueActiveSkillSfx.PlayPsychicShelterStart(owner);
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleNetworkDeploy:{playerId}",
                $"[EngineeringMiracle] Host executed network barrier for player {playerId}. RequestedAt={sentAt:0.00}.",
                0.25f);
        }

        return deployed;
    }

    private static void RechargeEngineeringMiracle(float now)
    {
        // The maximum is floored at 1. A full count clears the timer so nothing is pending.
        int max = Mathf.Max(1, EngineeringMiracleMaxCharges);
        if (EngineeringMiracleCharges >= max)
        {
            EngineeringMiracleNextChargeAt = 0f;
            return;
        }

        // With no timer pending, one cooldown is started and the call returns; charging starts on
        // a later tick.
        if (EngineeringMiracleNextChargeAt <= 0f)
        {
            EngineeringMiracleNextChargeAt = now + EngineeringMiracleChargeCooldown;
            return;
        }

        int charged = 0;
        // Catches up on several charges at once when ticks were missed. Each step adds the
        // cooldown to the scheduled time, not to now, so timing does not drift. Example: cooldown
        // 10, next at 100, now 125, charges 0 of 3 gives charges at 100, 110 and 120, reaching 3.
        while (EngineeringMiracleCharges < max && now >= EngineeringMiracleNextChargeAt)
        {
            EngineeringMiracleCharges++;
            charged++;
            EngineeringMiracleNextChargeAt += EngineeringMiracleChargeCooldown;
        }

        // Reaching the maximum clears the timer again, so the HUD shows no remaining time.
        if (EngineeringMiracleCharges >= max)
        {
            EngineeringMiracleNextChargeAt = 0f;
        }

        if (charged > 0)
        {
            RogueLogger.InfoRateLimited(
                "EngineeringMiracleRecharge",
                $"[EngineeringMiracle] Recharged {charged} barrier charge(s). Charges={EngineeringMiracleCharges}/{max}.",
                0.5f);
        }
    }
}
