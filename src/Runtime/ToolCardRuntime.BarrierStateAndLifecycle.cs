/*
 * Keeps per-card runtime state for the tool cards and drives the engineering barrier's look as its
 * health falls. RefreshEngineeringBarrierVisualState maps health to a stage and does nothing
 * unless the stage changed. On a change it first offers the visual to KrpTechVfxRuntime; if that
 * declines, it swaps panel materials, recolours gradient shell meshes and creates or toggles a
 * crack overlay built from LineRenderer polylines. Reset puts the card tunables back to defaults
 * and clears shared caches, drones and projectiles. Tick runs the per-frame subsystems in a fixed
 * order, and card-ownership questions are routed through IsCardOwner.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using QualeTra.Core;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace QualeTra.Runtime;

public static partial class ToolCardRuntime
{
    /// <summary>
    /// Shows or hides every renderer and light under the barrier's named visual child, including
    /// inactive ones, so the shell can be blinked without deactivating GameObjects. Any exception
    /// is caught and logged rather than propagated.
    /// </summary>
    private static void SetEngineeringBarrierVisualVisible(BarrierInstance barrier, bool visible)
    {
        try
        {
            Transform visual = barrier.transform.Find("KRP_EngineeringMiracle_BlueBarrier");
            if (visual == null)
            {
                return;
            }

            // When KrpTechVfxRuntime.WarnShelter returns true, the renderer and light toggling
            // below is skipped entirely, and the visible flag is not passed to it.
            if (KrpTechVfxRuntime.WarnShelter(visual))
            {
                return;
            }

            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = visible;
                }
            }

            foreach (Light light in visual.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    light.enabled = visible;
                }
            }
        }
        catch (Exception ex)
        {
            // The rate-limit key includes the barrier's instance ID, so each barrier logs this
            // failure at most once per 2 seconds.
            RogueLogger.InfoRateLimited($"EngineeringMiracleExpiryBlink:{barrier.GetInstanceID()}", "[EngineeringMiracle] Failed to update expiry blink: " + ex.Message, 2f);
        }
    }

    /// <summary>
    /// The resolved stage is cached on the state object, so calling this every frame costs only a
    /// stage lookup until health crosses a threshold.
    /// </summary>
    private static void RefreshEngineeringBarrierVisualState(EngineeringBarrierRuntimeState state)
    {
        BarrierInstance barrier = state.Barrier;
        if (barrier == null || barrier.gameObject == null)
        {
            return;
        }

        EngineeringBarrierVisualStage stage = ResolveEngineeringBarrierVisualStage(state.AbsoluteHealth);
        if (stage == state.VisualStage)
        {
            return;
        }

        // The stage is recorded before the visual child is looked up, so a barrier without that
        // child is not revisited until its stage changes again.
        state.VisualStage = stage;
        Transform visual = barrier.transform.Find("KRP_EngineeringMiracle_BlueBarrier");
        if (visual == null)
        {
            return;
        }
        // The shelter runtime gets an intensity factor: 0.4 at Cracked or above, 0.65 at Dim, and
        // 1 otherwise. A true result means it handled the stage, and the material, mesh and crack
        // work below is skipped.
        if (KrpTechVfxRuntime.UpdateShelter(visual, stage >= EngineeringBarrierVisualStage.Cracked ? 0.4f : stage >= EngineeringBarrierVisualStage.Dim ? 0.65f : 1f))
        {
            return;
        }
        // Both Dim and Cracked use the dim panel material, because the test is "at or above Dim".
        Material targetPanelMaterial = stage >= EngineeringBarrierVisualStage.Dim
            ? GetEngineeringBarrierDimPanelMaterial()
            : GetEngineeringBarrierPanelMaterial();
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            // Crack line renderers carry this name prefix from CreateBarrierCrackCluster and are
            // skipped so they keep their crack material instead of getting the panel material.
            if (renderer == null || renderer.gameObject == null || renderer.gameObject.name.StartsWith("KRP_EngineeringMiracle_Crack", StringComparison.Ordinal))
            {
                continue;
            }

            // Assigning sharedMaterial swaps the material reference without creating a
            // per-renderer material copy.
            renderer.sharedMaterial = targetPanelMaterial;
        }

        foreach (MeshFilter meshFilter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            if (meshFilter?.sharedMesh == null || meshFilter.gameObject == null)
            {
                continue;
            }

            if (!meshFilter.gameObject.name.StartsWith("KRP_EngineeringMiracle_GradientShell", StringComparison.Ordinal))
            {
                continue;
            }

            // The colours are written into the shared mesh itself, so any other filter using the
            // same mesh shows the change too.
            UpdateEngineeringBarrierGradientMeshColors(meshFilter.sharedMesh, stage);
        }

        Transform cracks = visual.Find("KRP_EngineeringMiracle_Cracks");
        // The crack overlay is created lazily the first time Cracked is reached; later entries
        // into Cracked only reactivate it.
        if (stage >= EngineeringBarrierVisualStage.Cracked)
        {
            if (cracks == null)
            {
                CreateEngineeringBarrierCracks(visual);
            }
            else
            {
                cracks.gameObject.SetActive(true);
            }
        }
        else if (cracks != null)
        {
            // If health rises back above the crack threshold, the overlay is hidden rather than
            // destroyed, so it can be reused.
            cracks.gameObject.SetActive(false);
        }

        // The key includes both instance and stage, so each transition of each barrier logs at
        // most once per half second.
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleVisualStage:{state.InstanceId}:{stage}",
            $"[EngineeringMiracle] Barrier visual stage changed. Health={state.AbsoluteHealth:0}/{state.MaxHealth:0} Stage={stage}.",
            0.5f);
    }

    /// <summary>
    /// Cracked wins over Dim because it is tested first. For example, health 2.5 returns Cracked,
    /// while health 3 falls through to the dim-threshold test. If
    /// EngineeringBarrierDimHealthThreshold is 3 or less, Dim is never returned.
    /// </summary>
    private static EngineeringBarrierVisualStage ResolveEngineeringBarrierVisualStage(float health)
    {
        if (health < 3f)
        {
            return EngineeringBarrierVisualStage.Cracked;
        }

        if (health < EngineeringBarrierDimHealthThreshold)
        {
            return EngineeringBarrierVisualStage.Dim;
        }

        return EngineeringBarrierVisualStage.Normal;
    }

    /// <summary>
    /// Builds the crack overlay as a child of the visual: a container GameObject holding one
    /// LineRenderer polyline per cluster, drawn on a sphere around the parent's origin.
    /// </summary>
    private static void CreateEngineeringBarrierCracks(Transform parent)
    {
        GameObject cracks = new GameObject("KRP_EngineeringMiracle_Cracks");
        cracks.transform.SetParent(parent, false);
        cracks.transform.localPosition = Vector3.zero;
        cracks.transform.localRotation = Quaternion.identity;
        cracks.transform.localScale = Vector3.one;
        // The shared counter caps how many clusters one call can create. This method makes 31
        // clusters (3 front, 8 side, 3 single arcs, 12 global, 4 equator, 1 bottom), so the cap of
        // 32 is not reached.
        _engineeringBarrierCrackVisualsRemaining = 32;

        if (_engineeringBarrierCrackVisualsRemaining <= 0)
        {
            return;
        }

        // Each point is a direction rather than a position. CreateBarrierCrackCluster normalises
        // it and scales it to the sphere radius, so only its direction matters.
        CreateBarrierCrackCluster(cracks.transform, "FrontUpper", Quaternion.identity, new[]
        {
            new Vector3(-0.26f, 0.36f, 0.9f),
            new Vector3(-0.13f, 0.45f, 0.88f),
            new Vector3(0f, 0.53f, 0.84f),
            new Vector3(0.13f, 0.61f, 0.78f),
            new Vector3(0.28f, 0.68f, 0.68f)
        });
        // The branch starts at (0, 0.53, 0.84), the third point of FrontUpper, so after
        // normalisation the two lines meet at the same surface point.
        CreateBarrierCrackCluster(cracks.transform, "FrontUpperBranchA", Quaternion.identity, new[]
        {
            new Vector3(0f, 0.53f, 0.84f),
            new Vector3(-0.17f, 0.59f, 0.79f),
            new Vector3(-0.32f, 0.65f, 0.69f)
        });
        // This branch starts at the fourth point of FrontUpper, (0.13, 0.61, 0.78), so it forks
        // off further up the main crack.
        CreateBarrierCrackCluster(cracks.transform, "FrontUpperBranchB", Quaternion.identity, new[]
        {
            new Vector3(0.13f, 0.61f, 0.78f),
            new Vector3(0.27f, 0.54f, 0.8f),
            new Vector3(0.42f, 0.47f, 0.73f),
            new Vector3(0.53f, 0.39f, 0.63f)
        });

        // Rotating about Y at 72° steps spreads these copies around the sphere. Together with the
        // front cluster at 0°, they give five headings 72° apart.
        Quaternion[] sideRotations =
        {
            Quaternion.Euler(0f, 72f, 0f),
            Quaternion.Euler(0f, 144f, 0f),
            Quaternion.Euler(0f, 216f, 0f),
            Quaternion.Euler(0f, 288f, 0f)
        };
        for (int i = 0; i < sideRotations.Length; i++)
        {
            Quaternion rotation = sideRotations[i];
            CreateBarrierCrackCluster(cracks.transform, "SideMain" + i, rotation, new[]
            {
                new Vector3(-0.42f, -0.08f, 0.9f),
                new Vector3(-0.31f, 0.08f, 0.95f),
                new Vector3(-0.17f, 0.15f, 0.97f),
                new Vector3(-0.05f, 0.28f, 0.96f),
                new Vector3(0.07f, 0.39f, 0.91f)
            });
            // The side branch shares the main line's third point, (-0.17, 0.15, 0.97), so it forks
            // from the middle of each rotated main crack.
            CreateBarrierCrackCluster(cracks.transform, "SideBranch" + i, rotation, new[]
            {
                new Vector3(-0.17f, 0.15f, 0.97f),
                new Vector3(-0.29f, 0.24f, 0.93f),
                new Vector3(-0.42f, 0.34f, 0.84f)
            });
        }

        CreateBarrierCrackCluster(cracks.transform, "LowerFront", Quaternion.Euler(0f, 35f, 0f), new[]
        {
            new Vector3(0.36f, -0.2f, 0.91f),
            new Vector3(0.28f, -0.11f, 0.95f),
            new Vector3(0.17f, -0.02f, 0.98f),
            new Vector3(0.07f, 0.07f, 0.99f),
            new Vector3(-0.02f, 0.18f, 0.98f)
        });
        CreateBarrierCrackCluster(cracks.transform, "LowerBack", Quaternion.Euler(0f, 215f, 0f), new[]
        {
            new Vector3(-0.3f, -0.45f, 0.84f),
            new Vector3(-0.18f, -0.34f, 0.92f),
            new Vector3(-0.06f, -0.21f, 0.98f),
            new Vector3(0.09f, -0.08f, 0.99f),
            new Vector3(0.24f, 0.04f, 0.97f)
        });
        CreateBarrierCrackCluster(cracks.transform, "TopArc", Quaternion.Euler(0f, 125f, 0f), new[]
        {
            new Vector3(-0.46f, 0.74f, 0.49f),
            new Vector3(-0.29f, 0.82f, 0.5f),
            new Vector3(-0.08f, 0.89f, 0.45f),
            new Vector3(0.11f, 0.91f, 0.39f),
            new Vector3(0.31f, 0.88f, 0.33f)
        });

        Quaternion[] globalRotations =
        {
            Quaternion.Euler(0f, 18f, 0f),
            Quaternion.Euler(0f, 98f, 0f),
            Quaternion.Euler(0f, 188f, 0f),
            Quaternion.Euler(0f, 278f, 0f)
        };
        for (int i = 0; i < globalRotations.Length; i++)
        {
            Quaternion rotation = globalRotations[i];
            // The vein runs from y = 0.82 down to y = -0.74, crossing most of the sphere's height
            // on each of the four rotated copies.
            CreateBarrierCrackCluster(cracks.transform, "GlobalVein" + i, rotation, new[]
            {
                new Vector3(-0.18f, 0.82f, 0.54f),
                new Vector3(-0.08f, 0.58f, 0.82f),
                new Vector3(0.06f, 0.32f, 0.95f),
                new Vector3(-0.05f, 0.05f, 1f),
                new Vector3(0.1f, -0.22f, 0.97f),
                new Vector3(-0.04f, -0.5f, 0.86f),
                new Vector3(0.11f, -0.74f, 0.66f)
            });
            // This branch starts at the vein's third point and the one below starts at its fifth,
            // so both fork from the vein.
            CreateBarrierCrackCluster(cracks.transform, "GlobalBranch" + i, rotation, new[]
            {
                new Vector3(0.06f, 0.32f, 0.95f),
                new Vector3(0.25f, 0.39f, 0.89f),
                new Vector3(0.43f, 0.47f, 0.77f)
            });
            CreateBarrierCrackCluster(cracks.transform, "GlobalLowerBranch" + i, rotation, new[]
            {
                new Vector3(0.1f, -0.22f, 0.97f),
                new Vector3(0.25f, -0.34f, 0.89f),
                new Vector3(0.49f, -0.48f, 0.72f)
            });
        }

        Quaternion[] equatorRotations =
        {
            Quaternion.Euler(0f, 45f, 0f),
            Quaternion.Euler(0f, 135f, 0f),
            Quaternion.Euler(0f, 225f, 0f),
            Quaternion.Euler(0f, 315f, 0f)
        };
        for (int i = 0; i < equatorRotations.Length; i++)
        {
            // Each equator band keeps y near zero and sweeps x from -0.62 to 0.7, so the four
            // copies at 90° steps wrap a band around the middle of the sphere.
            CreateBarrierCrackCluster(cracks.transform, "EquatorBand" + i, equatorRotations[i], new[]
            {
                new Vector3(-0.62f, -0.04f, 0.78f),
                new Vector3(-0.4f, 0.02f, 0.92f),
                new Vector3(-0.17f, -0.03f, 0.98f),
                new Vector3(0.05f, 0.04f, 1f),
                new Vector3(0.28f, -0.02f, 0.96f),
                new Vector3(0.5f, 0.08f, 0.86f),
                new Vector3(0.7f, -0.05f, 0.71f)
            });
        }

        CreateBarrierCrackCluster(cracks.transform, "BottomArc", Quaternion.Euler(0f, 305f, 0f), new[]
        {
            new Vector3(-0.39f, -0.88f, 0.27f),
            new Vector3(-0.18f, -0.93f, 0.31f),
            new Vector3(0.05f, -0.95f, 0.25f),
            new Vector3(0.27f, -0.91f, 0.32f),
            new Vector3(0.46f, -0.83f, 0.31f)
        });

        // The finished crack root is handed to the visual budget runtime once all its clusters
        // exist.
        KrpVisualBudgetRuntime.RegisterVisualRoot(cracks, false);
    }

    /// <summary>
    /// Each call spends one unit of the shared crack budget. Once the budget reaches zero, calls
    /// return without creating anything.
    /// </summary>
    private static void CreateBarrierCrackCluster(
        Transform parent,
        string name,
        Quaternion rotation,
        Vector3[] normalPoints)
    {
        if (_engineeringBarrierCrackVisualsRemaining <= 0)
        {
            return;
        }

        _engineeringBarrierCrackVisualsRemaining--;
        GameObject crack = new GameObject("KRP_EngineeringMiracle_Crack_" + name);
        crack.transform.SetParent(parent, false);
        crack.transform.localPosition = Vector3.zero;
        crack.transform.localRotation = Quaternion.identity;
        crack.transform.localScale = Vector3.one;

        LineRenderer line = crack.AddComponent<LineRenderer>();
        // Local-space positions make the line follow the barrier's transform when it moves or
        // rotates.
        line.useWorldSpace = false;
        line.loop = false;
        line.positionCount = normalPoints.Length;
        line.widthMultiplier = 0.055f;
        line.numCornerVertices = 2;
        line.numCapVertices = 2;
        line.sharedMaterial = GetEngineeringBarrierCrackMaterial();
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Each point is normalised, rotated, then pushed out to this distance from the parent
        // origin. For example, (0.05, 0.04, 1) has length about 1.002, so it lands almost exactly
        // 7.035 units along its own direction when the rotation is identity.
        float surfaceRadius = 7.035f;
        for (int i = 0; i < normalPoints.Length; i++)
        {
            line.SetPosition(i, rotation * normalPoints[i].normalized * surfaceRadius);
        }
    }

    /// <summary>
    /// Throttles blocked-barrier messages to at most one per second. Messages arriving inside that
    /// window are dropped, not queued.
    /// </summary>
    private static void LogBarrierBlocked(string message)
    {
        // Unscaled time keeps the throttle working when the game's time scale is changed or
        // paused.
        if (Time.unscaledTime < _lastBarrierBlockedLogAt + 1.0f)
        {
            return;
        }

        _lastBarrierBlockedLogAt = Time.unscaledTime;
        RogueLogger.Info(message);
    }

    /// <summary>
    /// Card flags that the Arm methods set and Reset clears. Other code reads them to decide
    /// whether a card's hooks should run at all.
    /// </summary>
    public static bool DesperateSentryActive { get; private set; }
    public static bool CoordinatedCoverageActive { get; private set; }
    public static bool SentryOverloadActive { get; private set; }
    public static bool ExcessiveChargeActive { get; private set; }
    public static bool UltimateSentryActive { get; private set; }
    public static bool NanoProtectionActive { get; private set; }
    /// <summary>
    /// Foam readiness state lives in FoamReadinessRuntime. These two properties only forward its
    /// values.
    /// </summary>
    public static bool FoamReadinessActive => FoamReadinessRuntime.Active;
    public static float FoamReadinessCapacityPercent => FoamReadinessRuntime.CapacityPercent;
    public static bool UltimateFoamLauncherActive { get; private set; }
    public static bool MinePrecisionTuningActive { get; private set; }
    public static bool MineDangerDoseActive { get; private set; }
    public static bool ExplosiveChargeActive { get; private set; }
    public static float ExplosiveChargeChance { get; private set; }
    public static int ExplosiveChargeMineCardCount { get; private set; }
    public static bool MineMultiTroubleActive { get; private set; }
    public static bool UltimateMineDeployerActive { get; private set; }
    public static bool EngineeringMiracleActive { get; private set; }
    public static int EngineeringMiracleCharges { get; private set; }
    public static float EngineeringMiracleNextChargeAt { get; private set; }
    public static bool HasSentryEffects => DesperateSentryActive || CoordinatedCoverageActive || SentryOverloadActive || ExcessiveChargeActive || UltimateSentryActive;
    /// <summary>
    /// Only these two cards replace the native sentry; ShouldBlockNativeSentryPlacement checks this
    /// first.
    /// </summary>
    private static bool ReplacesNativeSentryOutput => DesperateSentryActive || UltimateSentryActive;
    public static bool HasFoamEffects => NanoProtectionActive || FoamReadinessActive || UltimateFoamLauncherActive;
    public static bool HasMineEffects => MinePrecisionTuningActive || MineDangerDoseActive || ExplosiveChargeActive || MineMultiTroubleActive || UltimateMineDeployerActive;
    /// <summary>
    /// Barrier hooks stay live while the card is armed, or while any per-player config or live
    /// barrier state remains, so existing barriers keep being handled after the flag is cleared.
    /// </summary>
    public static bool HasBarrierEffects => EngineeringMiracleActive || EngineeringMiracleConfigsByPlayer.Count > 0 || EngineeringBarrierStates.Count > 0;
    /// <summary>
    /// A depth counter rather than a bool, so nested tool-damage calls report true until the
    /// outermost one finishes.
    /// </summary>
    public static bool IsApplyingToolDamage => _toolDamageDepth > 0;

    /// <summary>
    /// Returns every card to its disarmed default values, empties the per-instance tracking
    /// collections and destroys spawned drones, projectiles, previews and fan lines, so a new run
    /// starts with no leftover card state.
    /// </summary>
    public static void Reset()
    {
        DesperateSentryActive = false;
        DesperateSentryDamage = 5f;
        DesperateSentryInterval = 1f;
        DesperateSentryAmmo = 200;
        DesperateSentryRadius = 60f;
        CoordinatedCoverageActive = false;
        CoordinatedCoverageDamage = 5f;
        CoordinatedCoverageCooldown = 0.05f;
        SentryOverloadActive = false;
        SentryOverloadDamagePercent = 0.35f;
        SentryOverloadFireRatePercent = 0.35f;
        ExcessiveChargeActive = false;
        ExcessiveChargeShotsRequired = 10;
        ExcessiveChargeDamage = 10f;
        ExcessiveChargeRadius = 4f;
        ExcessiveChargeVisualRadiusMultiplier = 1f;
        UltimateSentryActive = false;
        UltimateSentryExtraCount = 1;
        NanoProtectionActive = false;
        NanoProtectionTempHealth = 3f;
        NanoProtectionMaxTempHealth = 50f;
        // Foam readiness keeps its own defaults, so its reset is delegated.
        FoamReadinessRuntime.Reset();
        UltimateFoamLauncherActive = false;
        UltimateFoamLauncherProjectileMultiplier = 3f;
        UltimateFoamLauncherMaxProjectilesPerBurst = 36;
        UltimateFoamLauncherSpreadMultiplier = 0.65f;
        FoamProjectileOwnersBySyncId.Clear();
        MinePrecisionTuningActive = false;
        MinePrecisionPlacementRange = 8f;
        MinePrecisionDetectionRange = 8f;
        MineDangerDoseActive = false;
        MineDangerDoseRadiusPercent = 0.25f;
        MineDangerDoseDamagePercent = 0.25f;
        ExplosiveChargeActive = false;
        ExplosiveChargeChancePerMineCard = 0.05f;
        ExplosiveChargeChance = 0f;
        ExplosiveChargeRadius = 3f;
        ExplosiveChargeMineCardCount = 0;
        MineMultiTroubleActive = false;
        MineMultiTroubleMaxMines = 5;
        MineMultiTroubleSpacing = 0.5f;
        UltimateMineDeployerActive = false;
        UltimateMineDeployerDamage = 0f;
        UltimateMineDeployerRadius = 5f;
        EngineeringMiracleActive = false;
        EngineeringMiracleCharges = 0;
        EngineeringMiracleInitialCharges = 2;
        EngineeringMiracleMaxCharges = 2;
        EngineeringMiracleChargeCooldown = 90f;
        EngineeringMiracleNextChargeAt = 0f;
        // The barrier item id and health are defaults here; ArmEngineeringMiracle-style setters
        // elsewhere may overwrite them.
        EngineeringMiracleBarrierItemId = 157u;
        EngineeringMiracleBarrierHealth = 20f;
        CoordinatedReadyAt.Clear();
        SentryShotCounts.Clear();
        RecentMineDetonations.Clear();
        RecentMinePlacementSnapshots.Clear();
        RestoreGlueGunTuning();
        RestoreMineDetonatorTuning();
        TunedMineInstances.Clear();
        TunedBarrierInstances.Clear();
        VisualizedBarrierInstances.Clear();
        EngineeringBarrierStates.Clear();
        EngineeringMiracleConfigsByPlayer.Clear();
        EngineeringBarrierOwnersByInstance.Clear();
        EngineeringBarrierColliderOwners.Clear();
        EngineeringBarrierProjectileBlockerColliders.Clear();
        EngineeringBarrierColliderRemovalScratch.Clear();
        EngineeringBarrierWeaponRayDisabledColliders.Clear();
        EngineeringBarrierTentacleHitSuppressUntil.Clear();
        EngineeringBarrierTentacleSourceHitSuppressUntil.Clear();
        EngineeringBarrierTentacleBarrierHitSuppressUntil.Clear();
        EngineeringBarrierTentacleSourceDamageBlockUntil.Clear();
        EngineeringBarrierStateKeysScratch.Clear();
        EngineeringBarrierStateRemovalScratch.Clear();
        EngineeringBarrierRecentTentacleDamageBlockUntil = 0f;
        EngineeringBarrierWeaponRayPassThroughDepth = 0;
        MineMultiTroubleLayoutModes.Clear();
        UltimateFoamBulletSpendOffsets.Clear();
        DestroySentryDrones();
        // Passing applyDamage false removes in-flight sentry projectiles without letting them deal
        // their damage during the reset.
        DestroySentryProjectiles(applyDamage: false);
        ClearSentryProjectileVisualPool();
        EnemyAimPositionCache.Clear();
        EnemyAimPositionCacheRemovalScratch.Clear();
        DestroyMinePlacementPreviews();
        DestroyMinePrecisionFanLines();
        _toolDamageDepth = 0;
        _spawningExtraMines = false;
        _resolvingMineUltimate = false;
        _resolvingExplosiveCharge = false;
        _nextCoordinatedDroneIndex = 0;
        // The drone projectile search id counter restarts at its base constant.
        _nextDroneProjectileSearchId = DroneProjectileDamageSearchBase;
        _cachedLocalSentryTarget = null;
        _cachedLocalSentryAimPosition = null;
        // Zeroing these timestamps makes the next sentry target search and line-of-sight check run
        // at once instead of waiting out an old interval.
        _nextLocalSentryTargetSearchAt = 0f;
        _nextLocalSentryRetainLosAt = 0f;
        _localSentryTargetChanged = false;
        _nextRemoteSentryDroneMaintenanceAt = 0f;
        _nextEnemyAimPositionCachePruneAt = 0f;
        ResetBarrierPocketRuntime();
        SentryTargetCandidates.Clear();
    }

    /// <summary>
    /// Runs the per-frame tool card work in a fixed order: mine input and pruning first, then
    /// sentry projectiles, foam readiness and virtual sentries. The same now value is shared by
    /// every step so they compare against one timestamp.
    /// </summary>
    public static void Tick(float now)
    {
        TickMineMultiTroubleInput();
        PruneMineDetonations(now);
        PruneMinePrecisionFanLines();
        TickSentryProjectiles(now);
        // Ownership is re-evaluated every tick, so foam readiness follows the local player gaining
        // or losing the card.
        bool foamReadinessOwner = IsCardOwner("FoamReadiness", RogueGameplayRuntime.TryGetLocalPlayer());
        FoamReadinessRuntime.Tick(foamReadinessOwner);
        TickVirtualSentries(now);
    }

    /// <summary>
    /// Compares player IDs with the local player agent. It returns false when there is no local
    /// agent or when any lookup throws.
    /// </summary>
    private static bool IsLocalPlayer(PlayerAgent player)
    {
        try
        {
            if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayer) && localPlayer != null)
            {
                return RogueGameplayRuntime.GetPlayerId(player) == RogueGameplayRuntime.GetPlayerId(localPlayer);
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool IsCardOwner(string effectType, PlayerAgent owner)
    {
        if (owner == null)
        {
            return false;
        }

        // An engineer counts as owning all five sentry effects whatever their cards are; the names
        // are compared case-insensitively.
        if (RogueProfessionRuntime.IsEngineer(owner) && (string.Equals(effectType, "DesperateSentry", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectType, "CoordinatedCoverage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectType, "SentryOverload", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectType, "ExcessiveCharge", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectType, "UltimateSentry", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // EngineeringMiracle uses its own owner lookup; every other effect type falls back to the
        // local card-effect ownership check.
        return string.Equals(effectType, "EngineeringMiracle", StringComparison.OrdinalIgnoreCase)
            ? IsEngineeringMiracleOwner(owner)
            : RogueGameplayRuntime.IsLocalCardEffectOwner(effectType, owner);
    }

    private static bool HasSentryDroneOwner(PlayerAgent owner)
    {
        // A drone owner needs the effect to be both active and owned. For example, an
        // UltimateSentry owner does not qualify while UltimateSentryActive is false.
        return owner != null && ((DesperateSentryActive && IsCardOwner("DesperateSentry", owner)) || (UltimateSentryActive && IsCardOwner("UltimateSentry", owner)));
    }

    /// <summary>
    /// Returns true when the native sentry placement should be cancelled. For example, with
    /// DesperateSentryActive set, the local player is blocked even without owning the card, while a
    /// remote player without a drone card is not.
    /// </summary>
    public static bool ShouldBlockNativeSentryPlacement(SentryGunFirstPerson sentry)
    {
        if (!ReplacesNativeSentryOutput || sentry == null)
        {
            return false;
        }

        try
        {
            PlayerAgent owner = sentry.Owner;
            if (owner == null || (!HasSentryDroneOwner(owner) && !RogueGameplayRuntime.IsLocalPlayer(owner)))
            {
                return false;
            }

            RogueLogger.InfoRateLimited($"SentryPlacementBlocked:{RogueGameplayRuntime.GetPlayerId(owner)}", "[SentryDrone] Native sentry placement blocked; shoulder drone replaces the sentry tool.", 2.0f);
            return true;
        }
        catch (Exception ex)
        {
            // On any failure, native placement is allowed rather than blocked.
            RogueLogger.Error("[SentryDrone] Failed to resolve sentry placement owner.", ex);
            return false;
        }
    }

    /// <summary>
    /// True when the owner holds at least one active mine card, each checked with its flag first so
    /// inactive cards cost no ownership lookup.
    /// </summary>
    private static bool HasAnyMineCardOwner(PlayerAgent owner)
    {
        if (owner == null)
        {
            return false;
        }

        return (MinePrecisionTuningActive && IsCardOwner("MinePrecisionTuning", owner)) ||
            (MineDangerDoseActive && IsCardOwner("MineDangerDose", owner)) ||
            (ExplosiveChargeActive && IsCardOwner("ExplosiveCharge", owner)) ||
            (MineMultiTroubleActive && IsCardOwner("MineMultiTrouble", owner)) ||
            (UltimateMineDeployerActive && IsCardOwner("UltimateMineDeployer", owner));
    }

    /// <summary>
    /// Prefers the sentry core's own aim point and treats an exception there as "no aim". Otherwise
    /// it searches for a target; the nearest-enemy fallback radius is max(ExcessiveChargeRadius +
    /// 8, 20), which is 20 with the default radius 4 and 23 with radius 15. owner must be non-null
    /// because the last fallback reads its position.
    /// </summary>
    private static Vector3 ResolveSentryTargetPosition(SentryGunInstance_Firing_Bullets firing, PlayerAgent owner)
    {
        Vector3 targetAimPos = default;
        try
        {
            if (firing.m_core != null && firing.m_core.TryGetTargetAimPos(ref targetAimPos))
            {
                return targetAimPos;
            }
        }
        catch
        {
        }

        EnemyAgent target = FindSentryTarget(owner) ?? FindNearestLivingEnemy(owner, Mathf.Max(ExcessiveChargeRadius + 8f, 20f));
        // With no target at all, it aims 10 units straight ahead of the owner.
        return target != null ? target.Position : owner.Position + owner.transform.forward * 10f;
    }

    /// <summary>
    /// Destroys local and remote drone visuals and clears the cached targeting state, so any drone
    /// created afterwards starts a fresh target search.
    /// </summary>
    private static void DestroySentryDrones()
    {
        DestroySentryDroneList(SentryDrones);
        SentryDrones.Clear();
        foreach (KeyValuePair<ulong, List<SentryDroneState>> pair in RemoteSentryDronesByPlayer)
        {
            DestroySentryDroneList(pair.Value);
        }
        RemoteSentryDronesByPlayer.Clear();
        RemoteSentryDroneRemovalScratch.Clear();
        _cachedLocalSentryTarget = null;
        _cachedLocalSentryAimPosition = null;
        _nextLocalSentryTargetSearchAt = 0f;
        _nextLocalSentryRetainLosAt = 0f;
        _localSentryTargetChanged = false;
        _nextRemoteSentryDroneMaintenanceAt = 0f;
    }

    /// <summary>
    /// Destroys each drone's visual, skipping drones whose visual is already null, and then empties
    /// the list.
    /// </summary>
    private static void DestroySentryDroneList(List<SentryDroneState> drones)
    {
        foreach (SentryDroneState drone in drones)
        {
            if (drone.Visual != null)
            {
                // Object.Destroy is deferred by Unity until the end of the frame, so the visual
                // may still exist briefly after this call.
                UnityEngine.Object.Destroy(drone.Visual);
            }
        }

        drones.Clear();
    }

    /// <summary>
    /// Temp health is clamped to at least 0.1, and the cap is kept at or above it. For example, (0,
    /// 10) gives 0.1 capped at 10, and (30, 20) gives 30 capped at 30.
    /// </summary>
    public static void ArmNanoProtection(float tempHealth, float maxTempHealth)
    {
        NanoProtectionActive = true;
        NanoProtectionTempHealth = Mathf.Max(0.1f, tempHealth);
        NanoProtectionMaxTempHealth = Mathf.Max(NanoProtectionTempHealth, maxTempHealth);
        RogueLogger.Info($"[NanoProtection] Armed. Friendly foam grants {NanoProtectionTempHealth:0.#} temp health up to {NanoProtectionMaxTempHealth:0.#}.");
    }

    public static void ArmFoamReadiness(float capacityPercent)
    {
        // Whether the local player owns the card is decided at arm time and passed into
        // FoamReadinessRuntime.
        FoamReadinessRuntime.Arm(capacityPercent, IsCardOwner("FoamReadiness", RogueGameplayRuntime.TryGetLocalPlayer()));
    }

    /// <summary>
    /// Inputs are clamped to multiplier 1–12, max burst 1–60 and spread 0.1–10; for example, (20,
    /// 100, 0) becomes 12, 60 and 0.1. The result is applied to the currently wielded gun
    /// immediately, not only to later equips.
    /// </summary>
    public static void ArmUltimateFoamLauncher(float projectileMultiplier, int maxProjectilesPerBurst, float spreadMultiplier)
    {
        UltimateFoamLauncherActive = true;
        UltimateFoamLauncherProjectileMultiplier = Mathf.Clamp(projectileMultiplier, 1.0f, 12f);
        UltimateFoamLauncherMaxProjectilesPerBurst = Mathf.Clamp(maxProjectilesPerBurst, 1, 60);
        UltimateFoamLauncherSpreadMultiplier = Mathf.Clamp(spreadMultiplier, 0.1f, 10f);
        ApplyUltimateFoamLauncherToWieldedGun();
        RogueLogger.Info($"[UltimateFoamLauncher] Armed. Glue burst projectiles x{UltimateFoamLauncherProjectileMultiplier:0.##} up to {UltimateFoamLauncherMaxProjectilesPerBurst}, spread x{UltimateFoamLauncherSpreadMultiplier:0.##}.");
    }

    /// <summary>
    /// Raises a glue gun burst's shot count in place. It leaves the count untouched when the card
    /// is inactive, the gun is null, the count is not positive or the gun's holder is not the card
    /// owner.
    /// </summary>
    public static void ModifyGlueGunShotCount(GlueGun gun, ref int shotCount)
    {
        if (!UltimateFoamLauncherActive || gun == null || shotCount <= 0 || !IsUltimateFoamCardOwner(gun))
        {
            return;
        }

        int originalShots = Mathf.Max(1, shotCount);
        int multipliedShots = CalculateUltimateFoamShotCount(originalShots);
        // Only an increase is applied. If the calculation returns the same count or fewer,
        // shotCount is left as it was and nothing is tracked.
        if (multipliedShots <= shotCount)
        {
            return;
        }

        shotCount = multipliedShots;
        // Only the extra shots are tracked as free. For example, if 4 shots became 12, then 8 are
        // recorded for the gun.
        TrackUltimateFoamFreeShots(gun, multipliedShots - originalShots);
        RogueLogger.InfoRateLimited(
            $"UltimateFoamShotCount:{gun.GetInstanceID()}",
            $"[UltimateFoamLauncher] C-Foam burst shot count {originalShots} -> {multipliedShots}.",
            1.0f);
    }
}
