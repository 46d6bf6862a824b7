/*
 * Computes where extra tripmines go and drives the card-based sentry effects, with all state held
 * in shared static fields and dictionaries. For mines, a camera-based basis and range come first;
 * a forward raycast yields the primary candidate, and further candidates are projected back onto
 * that same surface and copy its rotation. Those candidates feed per-deployer preview indicators
 * keyed by instance ID. Timed detonation and placement records are matched by owner and distance
 * and dropped once past their expiry. For sentries, the Arm methods store clamped card settings
 * that the native-sentry hooks and the per-tick drone simulation read; the local player's drones
 * fire, while remote players' drones are only drawn.
 */
using System;
using System.Collections.Generic;
using Enemies;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    // Keeps high-level gameplay effects out of the board/card rendering code.
    // Some cards alter native game systems such as tripmines and sentry guns.
    public static partial class ToolCardRuntime
    {
        private static bool TryGetMinePlacementBasis(
            MineDeployerFirstPerson deployer,
            PlayerAgent owner,
            out Vector3 origin,
            out Vector3 forward,
            out Vector3 horizontalAxis,
            out Vector3 verticalAxis,
            out float range)
        {
            // The out values are filled before any early return, so callers get usable defaults
            // even when the method returns false.
            origin = Vector3.zero;
            forward = Vector3.forward;
            horizontalAxis = Vector3.right;
            verticalAxis = Vector3.up;
            // The range starts at DroneOrbitFrontDeadZoneDegrees, the same constant used later
            // when the computed range is not positive.
            range = DroneOrbitFrontDeadZoneDegrees;

            if (owner == null)
                return false;

            // If reading the first-person camera throws, the fallback is the body position raised
            // 1.45 units with the body's forward direction.
            try
            {
                origin = owner.FPSCamera != null
                    ? owner.FPSCamera.Position
                    : owner.Position + Vector3.up * 1.45f;
                forward = owner.FPSCamera != null
                    ? owner.FPSCamera.Forward
                    : owner.transform.forward;
            }
            catch
            {
                origin = owner.Position + Vector3.up * 1.45f;
                forward = owner.transform.forward;
            }

            // A near-zero forward would make the projections and cross products below degenerate,
            // so the body's forward or world forward replaces it before normalizing.
            if (forward.sqrMagnitude < 0.001f)
                forward = owner.transform != null ? owner.transform.forward : Vector3.forward;
            forward.Normalize();

            try
            {
                horizontalAxis = owner.FPSCamera != null
                    ? owner.FPSCamera.FlatRight
                    : owner.transform != null
                        ? owner.transform.right
                        : Vector3.Cross(Vector3.up, forward);
            }
            catch
            {
                horizontalAxis = owner.transform != null
                    ? owner.transform.right
                    : Vector3.Cross(Vector3.up, forward);
            }

            // Keep the layout stable regardless of roll/bob animation.
            horizontalAxis = Vector3.ProjectOnPlane(horizontalAxis, forward);
            // Projecting a right axis that is parallel to forward leaves nothing, so the right
            // axis is rebuilt as up × forward; if forward is straight up that is zero too, and
            // world right is the last fallback.
            if (horizontalAxis.sqrMagnitude < 0.001f)
                horizontalAxis = Vector3.Cross(Vector3.up, forward);
            if (horizontalAxis.sqrMagnitude < 0.001f)
                horizontalAxis = Vector3.right;
            horizontalAxis.Normalize();

            // In Unity's left-handed cross product, forward (0,0,1) × right (1,0,0) gives (0,1,0),
            // so the vertical axis points screen-up and is perpendicular to both other axes.
            verticalAxis = Vector3.Cross(forward, horizontalAxis);
            if (verticalAxis.sqrMagnitude < 0.001f)
                verticalAxis = owner.transform != null ? Vector3.ProjectOnPlane(owner.transform.up, forward) : Vector3.up;
            if (verticalAxis.sqrMagnitude < 0.001f)
                verticalAxis = Vector3.up;
            verticalAxis.Normalize();

            // The result is MinePrecisionPlacementRange whenever that value is positive. Otherwise
            // it becomes 0 or stays negative, and the check below then falls back to the default
            // constant.
            range = Mathf.Max(
                MinePrecisionPlacementRange,
                MineMultiTroubleActive ? MinePrecisionPlacementRange : 0f);
            if (range <= 0f)
                range = DroneOrbitFrontDeadZoneDegrees;

            // The basis is complete at this point, but success also requires a deployer, because
            // the candidate raycasts need its surface rules.
            return deployer != null;
        }

        /// <summary>
        /// Produces the primary mine's candidate: the first hit along the view ray within range,
        /// provided the deployer accepts that surface and nothing on the blocker mask lies in front
        /// of it.
        /// </summary>
        private static bool TryGetMinePlacementCandidate(
            MineDeployerFirstPerson deployer,
            Vector3 origin,
            Vector3 forward,
            float range,
            Quaternion? forcedRotation,
            out MinePlacementCandidate candidate)
        {
            candidate = default;
            try
            {
                if (!Physics.Raycast(
                    origin,
                    forward,
                    out RaycastHit hit,
                    range,
                    LayerManager.MASK_TRIPMINE_CAMERARAY))
                {
                    return false;
                }

                if (!IsMineSurfaceAllowed(deployer, hit))
                    return false;

                // A second ray on the blocker mask is cast only as far as the hit distance, so a
                // blocker behind the surface does not matter, but any blocker between the camera
                // and the hit rejects the placement.
                if (Physics.Raycast(
                    origin,
                    forward,
                    hit.distance,
                    LayerManager.MASK_TRIPMINE_PLACEMENT_BLOCKERS))
                {
                    return false;
                }

                // A forced rotation overrides the surface-derived one, which lets callers make
                // every mine share one orientation.
                Quaternion rotation = forcedRotation ?? GetMinePlacementRotation(forward, hit.normal);
                // The position is lifted off the surface by MinePlacementNormalOffset along the
                // unit normal, which keeps the mine from sitting inside the hit geometry.
                candidate = new MinePlacementCandidate(
                    true,
                    hit.point + hit.normal.normalized * MinePlacementNormalOffset,
                    rotation,
                    hit.normal.normalized);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to calculate mine placement candidate.", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks a spot that was offset sideways from the primary mine, accepting it only if a
        /// short ray along the primary surface normal finds a similar surface in nearly the same
        /// plane.
        /// </summary>
        private static bool TryGetSameSurfaceMinePlacementCandidate(
            MineDeployerFirstPerson deployer,
            Vector3 expectedPosition,
            Vector3 surfaceNormal,
            Quaternion mainRotation,
            out MinePlacementCandidate candidate)
        {
            candidate = default;
            try
            {
                Vector3 normal = NormalizeMineSurfaceNormal(surfaceNormal, mainRotation);

                // Offset a hair back along the normal, then cast back along the normal.
                // This avoids choosing a background surface just because the card plane
                // was offset horizontally.
                Vector3 castCenter = expectedPosition - normal * MinePlacementNormalOffset;
                // The ray starts 0.20 above the surface point and travels 0.35, so it can find a
                // surface up to 0.15 behind the primary plane and no further.
                Vector3 castStart = castCenter + normal * 0.20f;
                float castDistance = 0.35f;

                if (!Physics.Raycast(
                    castStart,
                    -normal,
                    out RaycastHit hit,
                    castDistance,
                    LayerManager.MASK_TRIPMINE_CAMERARAY))
                {
                    return false;
                }

                if (!IsMineSurfaceAllowed(deployer, hit))
                    return false;

                // Surfaces tilted more than 12 degrees from the primary normal are rejected, for
                // example the far side of a corner.
                if (Vector3.Angle(hit.normal.normalized, normal) > 12f)
                    return false;

                // Keep all layers close to the primary mine's own surface plane.
                if (Mathf.Abs(Vector3.Dot(hit.point - castCenter, normal)) > MineSameSurfacePlaneTolerance)
                    return false;

                candidate = new MinePlacementCandidate(
                    true,
                    hit.point + normal * MinePlacementNormalOffset,
                    mainRotation, // Additional mines copy the primary mine's rotation.
                    normal);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to project mine onto the main surface.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns a unit direction lying in the mine's surface, along which extra mines are
        /// spaced. Vertical layout starts from the camera's vertical axis and any other mode starts
        /// from the horizontal axis, with a chain of fallbacks so the result is never zero.
        /// </summary>
        private static Vector3 ResolveMineSurfaceOffsetAxis(
            Vector3 horizontalAxis,
            Vector3 verticalAxis,
            Quaternion mainRotation,
            Vector3 surfaceNormal,
            MineMultiTroubleLayoutMode layoutMode)
        {
            Vector3 normal = NormalizeMineSurfaceNormal(surfaceNormal, mainRotation);

            Vector3 desiredTangent = Vector3.ProjectOnPlane(
                layoutMode == MineMultiTroubleLayoutMode.Vertical
                    ? verticalAxis
                    : horizontalAxis,
                normal);

            if (desiredTangent.sqrMagnitude < 0.001f)
            {
                // On a wall, pitch can be nearly parallel to the normal.
                // Fall back to the primary mine's own texture/plane axes.
                Vector3 mainAxis = layoutMode == MineMultiTroubleLayoutMode.Vertical
                    ? mainRotation * Vector3.forward
                    : mainRotation * Vector3.right;
                desiredTangent = Vector3.ProjectOnPlane(mainAxis, normal);
            }

            // If the primary mine's own axis is still parallel to the normal, a direction
            // perpendicular to its projected forward is tried next, followed by directions derived
            // from world up, world right and finally world right itself.
            if (desiredTangent.sqrMagnitude < 0.001f)
            {
                Vector3 mainForward = Vector3.ProjectOnPlane(
                    mainRotation * Vector3.forward,
                    normal);
                desiredTangent = Vector3.Cross(normal, mainForward);
            }

            if (desiredTangent.sqrMagnitude < 0.001f)
                desiredTangent = Vector3.Cross(normal, Vector3.up);

            if (desiredTangent.sqrMagnitude < 0.001f)
                desiredTangent = Vector3.Cross(normal, Vector3.right);

            if (desiredTangent.sqrMagnitude < 0.001f)
                desiredTangent = Vector3.right;

            desiredTangent.Normalize();
            return desiredTangent;
        }

        // Normal is the mine's red directed light ray / hit plane, not its emitter body.
        private static Vector3 ResolveMineSurfaceNormal(Quaternion rotation)
        {
            // A valid quaternion preserves length, so the zero check below only catches a
            // degenerate rotation such as default(Quaternion).
            Vector3 normal = rotation * Vector3.up;
            if (normal.sqrMagnitude < 0.001f)
                return Vector3.up;
            normal.Normalize();
            return normal;
        }

        /// <summary>
        /// The given normal is preferred. A near-zero one is replaced by the rotation's up axis,
        /// and world up is used if that fails too, so callers always get a unit vector.
        /// </summary>
        private static Vector3 NormalizeMineSurfaceNormal(Vector3 normal, Quaternion rotation)
        {
            if (normal.sqrMagnitude < 0.001f)
                normal = ResolveMineSurfaceNormal(rotation);
            if (normal.sqrMagnitude < 0.001f)
                return Vector3.up;
            return normal.normalized;
        }

        /// <summary>
        /// Builds a rotation whose up is the surface normal and whose forward is the view ray
        /// flattened onto the surface.
        /// </summary>
        private static Quaternion GetMinePlacementRotation(Vector3 rayForward, Vector3 normal)
        {
            Vector3 up = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            Vector3 lightForward = Vector3.ProjectOnPlane(rayForward, up);
            // When looking straight down at a floor, the flattened ray vanishes, so world forward
            // flattened onto the surface is tried instead. On a wall facing (0,0,1) that also
            // vanishes, and up × right = (0,0,1) × (1,0,0) = (0,1,0) is used.
            if (lightForward.sqrMagnitude < 0.001f)
                lightForward = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (lightForward.sqrMagnitude < 0.001f)
                lightForward = Vector3.Cross(up, Vector3.right);
            lightForward.Normalize();
            return Quaternion.LookRotation(lightForward, up);
        }

        /// <summary>
        /// Applies the deployer's ground-only rule. For example, a maximum of 30 degrees rejects a
        /// wall whose normal is 90 degrees from up. A negative limit is treated as 0, and any
        /// exception counts as allowed.
        /// </summary>
        private static bool IsMineSurfaceAllowed(MineDeployerFirstPerson deployer, RaycastHit hit)
        {
            try
            {
                if (!deployer.m_requiresGroundSurface)
                    return true;

                float maxAngle = Mathf.Max(0f, deployer.m_maxGroundSurfaceAngleDegrees);
                return Vector3.Angle(hit.normal, Vector3.up) <= maxAngle;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Maps a mine's sequence number to a slot on alternating sides of the primary mine. For
        /// example, 3 is odd and gives (3+1)/2 = 2, while 4 is even and gives -(4/2) = -2.
        /// </summary>
        private static int GetMineOffsetIndex(int index)
        {
            if (index <= 0)
                return 0;

            // 1,-1,2,-2...
            return index % 2 == 1 ? (index + 1) / 2 : -(index / 2);
        }

        // Keep native tripmine placement untouched. Draw a lightweight per-deployer
        // preview of the additional mine transforms.
        private static void UpdateMinePlacementPreview(MineDeployerFirstPerson deployer, PlayerAgent owner, bool enabled, bool canPlace)
        {
            // Turning the preview off, or losing the deployer or owner, tears down that deployer's
            // indicators. The preview is then built again on the next enabled call.
            if (!enabled || deployer == null)
            {
                DestroyMinePlacementPreview(deployer);
                return;
            }

            if (owner == null)
            {
                DestroyMinePlacementPreview(deployer);
                return;
            }

            List<MinePlacementCandidate> candidates = GetMinePlacementCandidates(
                deployer,
                owner,
                true,
                ResolveMainMineRotation(deployer));

            MinePlacementPreviewState state = GetOrCreateMinePlacementPreview(deployer);
            // One indicator is kept per extra mine: MineMultiTroubleMaxMines is clamped to 1..10
            // and reduced by one for the primary. A value of 4 gives 3 indicators, and 0 or 1
            // gives none.
            int additionalCount = Mathf.Max(0, Mathf.Clamp(MineMultiTroubleMaxMines, 1, 10) - 1);
            state.EnsureCount(deployer, additionalCount);

            for (int i = 0; i < state.Indicators.Count; i++)
            {
                ToolPlacementIndicator indicator = state.Indicators[i];
                // Candidate 0 is the primary mine, which has no indicator, so indicator i shows
                // candidate i+1.
                int candidateIndex = i + 1;
                bool candidateValid = canPlace && candidateIndex < candidates.Count && candidates[candidateIndex].Valid;
                if (indicator == null)
                    continue;

                // Only a valid candidate moves its indicator; an invalid one keeps its old
                // transform but is hidden and disabled just below.
                if (candidateValid)
                {
                    indicator.transform.position = candidates[candidateIndex].Position;
                    indicator.transform.rotation = candidates[candidateIndex].Rotation;
                }

                indicator.SetVisible(candidateValid);
                indicator.SetPlacementEnabled(candidateValid);
            }
        }

        private static MinePlacementPreviewState GetOrCreateMinePlacementPreview(MineDeployerFirstPerson deployer)
        {
            // Previews are keyed by the deployer's instance ID, so each deployer gets its own
            // indicator set.
            int key = deployer.GetInstanceID();
            if (!MinePlacementPreviews.TryGetValue(key, out MinePlacementPreviewState state))
            {
                state = new MinePlacementPreviewState();
                MinePlacementPreviews[key] = state;
            }
            return state;
        }

        /// <summary>
        /// Takes the deployer's preview state out of the dictionary after destroying it, so a later
        /// call starts fresh.
        /// </summary>
        private static void DestroyMinePlacementPreview(MineDeployerFirstPerson deployer)
        {
            if (deployer == null)
                return;

            int key = deployer.GetInstanceID();
            if (!MinePlacementPreviews.TryGetValue(key, out MinePlacementPreviewState state))
                return;

            state.Destroy();
            MinePlacementPreviews.Remove(key);
        }

        private static void DestroyMinePlacementPreviews()
        {
            foreach (MinePlacementPreviewState state in MinePlacementPreviews.Values)
                state.Destroy();
            MinePlacementPreviews.Clear();
        }

        private static void PruneMinePrecisionFanLines()
        {
            if (MinePrecisionFanLineStates.Count == 0)
                return;

            // The shared scratch list collects expired keys first, because a dictionary cannot be
            // modified while it is being enumerated; the list is emptied again afterwards so it
            // can be reused.
            MinePrecisionFanExpiredKeys.Clear();
            foreach (KeyValuePair<int, MinePrecisionFanLineState> pair in MinePrecisionFanLineStates)
            {
                if (!pair.Value.IsAlive)
                    MinePrecisionFanExpiredKeys.Add(pair.Key);
            }

            foreach (int key in MinePrecisionFanExpiredKeys)
            {
                if (MinePrecisionFanLineStates.TryGetValue(key, out MinePrecisionFanLineState state))
                    state.Destroy();
                MinePrecisionFanLineStates.Remove(key);
            }
            MinePrecisionFanExpiredKeys.Clear();
        }

        private static void DestroyMinePrecisionFanLines()
        {
            foreach (MinePrecisionFanLineState state in MinePrecisionFanLineStates.Values)
                state.Destroy();
            MinePrecisionFanLineStates.Clear();
            MinePrecisionFanExpiredKeys.Clear();
        }

        /// <summary>
        /// Returns the first unexpired detonation, in dictionary order, whose owner is either unset
        /// or has the killer's player ID and whose blast reach covers the enemy.
        /// </summary>
        private static MineDetonationContext? FindRecentMineDetonation(EnemyAgent enemy, PlayerAgent killer)
        {
            float now = Time.time;
            foreach (MineDetonationContext context in RecentMineDetonations.Values)
            {
                if (now > context.ExpiresAt)
                    continue;
                if (context.Owner != null && RogueGameplayRuntime.GetPlayerId(context.Owner) != RogueGameplayRuntime.GetPlayerId(killer))
                    continue;

                // The reach is padded by 3 and is at least 1. For example, a blast radius of 2
                // gives 5, so an enemy counts if its squared distance is at most 25.
                float radius = Mathf.Max(1f, context.Radius + 3f);
                Vector3 delta = enemy.Position - context.Position;
                if (delta.sqrMagnitude <= radius * radius)
                    return context;
            }

            return null;
        }

        /// <summary>
        /// Picks one living, tagged enemy other than the one just killed from those reachable from
        /// the source within 160, or returns null when none qualify.
        /// </summary>
        private static EnemyAgent ChooseOtherTaggedEnemy(PlayerAgent source, ulong killedEnemyId)
        {
            List<EnemyAgent> candidates = new List<EnemyAgent>();
            foreach (EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(source, 160f))
            {
                if (!IsTaggedCandidate(enemy, killedEnemyId))
                    continue;
                candidates.Add(enemy);
            }

            if (candidates.Count == 0)
                return null;

            // Each candidate is chosen by the index returned from Random.Next(count).
            return candidates[Random.Next(candidates.Count)];
        }

        private static bool IsTaggedCandidate(EnemyAgent enemy, ulong killedEnemyId)
        {
            return enemy != null &&
                   RogueGameplayRuntime.IsEnemyAlive(enemy) &&
                   RogueGameplayRuntime.GetEnemyKey(enemy) != killedEnemyId &&
                   RogueGameplayRuntime.IsTaggedEnemy(enemy);
        }

        /// <summary>
        /// Placement snapshots are pruned on every call, including the early return when no
        /// detonations are stored.
        /// </summary>
        private static void PruneMineDetonations(float now)
        {
            if (RecentMineDetonations.Count == 0)
            {
                PruneMinePlacementSnapshots(now);
                return;
            }

            // Expired keys are gathered first, because removing entries during the foreach would
            // break the enumeration.
            List<int> removeKeys = new List<int>();
            foreach (KeyValuePair<int, MineDetonationContext> pair in RecentMineDetonations)
            {
                if (now > pair.Value.ExpiresAt)
                    removeKeys.Add(pair.Key);
            }

            foreach (int key in removeKeys)
                RecentMineDetonations.Remove(key);

            PruneMinePlacementSnapshots(now);
        }

        private static void PruneMinePlacementSnapshots(float now)
        {
            if (RecentMinePlacementSnapshots.Count == 0)
                return;

            List<int> removeKeys = new List<int>();
            foreach (KeyValuePair<int, MinePlacementSnapshot> pair in RecentMinePlacementSnapshots)
            {
                if (now > pair.Value.ExpiresAt)
                    removeKeys.Add(pair.Key);
            }

            foreach (int key in removeKeys)
                RecentMinePlacementSnapshots.Remove(key);
        }

        /// <summary>
        /// Each Arm method switches its card on and stores its settings with a lower bound, so a
        /// zero or negative card value cannot give zero damage, a zero interval or zero ammo.
        /// </summary>
        public static void ArmDesperateSentry(float damage, float interval, int ammo, float radius)
        {
            DesperateSentryActive = true;
            DesperateSentryDamage = Mathf.Max(0.1f, damage);
            DesperateSentryInterval = Mathf.Max(0.05f, interval);
            DesperateSentryAmmo = Mathf.Max(1, ammo);
            DesperateSentryRadius = Mathf.Max(1f, radius);
            RogueLogger.Info($"[DesperateSentry] Armed. Shoulder drone damage={DesperateSentryDamage:0.#}, interval={DesperateSentryInterval:0.##}s, ammo={DesperateSentryAmmo}. Visual=runtime light.");
        }

        public static void ArmCoordinatedCoverage(float damage, float cooldown)
        {
            CoordinatedCoverageActive = true;
            CoordinatedCoverageDamage = Mathf.Max(0.1f, damage);
            CoordinatedCoverageCooldown = Mathf.Max(0.01f, cooldown);
            RogueLogger.Info($"[CoordinatedCoverage] Armed. Sentry fires once at each damaged target; damage={CoordinatedCoverageDamage:0.#}.");
        }

        /// <summary>
        /// The percentages are fractions: 0.25 logs as +25 % under the P0 format and scales damage
        /// by 1.25.
        /// </summary>
        public static void ArmSentryOverload(float damagePercent, float fireRatePercent)
        {
            SentryOverloadActive = true;
            SentryOverloadDamagePercent = Mathf.Max(0f, damagePercent);
            SentryOverloadFireRatePercent = Mathf.Max(0f, fireRatePercent);
            RogueLogger.Info($"[SentryOverload] Armed. Sentry damage +{SentryOverloadDamagePercent:P0}, fire rate +{SentryOverloadFireRatePercent:P0}.");
        }

        public static void ArmExcessiveCharge(int shotsRequired, float damage, float radius, float visualRadiusMultiplier)
        {
            ExcessiveChargeActive = true;
            ExcessiveChargeShotsRequired = Mathf.Max(1, shotsRequired);
            ExcessiveChargeDamage = Mathf.Max(0.1f, damage);
            ExcessiveChargeRadius = Mathf.Max(0.1f, radius);
            ExcessiveChargeVisualRadiusMultiplier = Mathf.Max(0.1f, visualRadiusMultiplier);
            RogueLogger.Info($"[ExcessiveCharge] Armed. Every {ExcessiveChargeShotsRequired} sentry shots triggers a small grenade. Visual radius x{ExcessiveChargeVisualRadiusMultiplier:0.##}.");
        }

        public static void ArmUltimateSentry(int extraCount)
        {
            UltimateSentryActive = true;
            // The extra drone count is clamped to 1..4, so together with the single
            // DesperateSentry drone the total fits the cap of 5 applied in GetDesiredDroneCount.
            UltimateSentryExtraCount = Mathf.Clamp(extraCount, 1, 4);
            RogueLogger.Info($"[UltimateSentry] Armed. Extra virtual sentry count={UltimateSentryExtraCount}.");
        }

        /// <summary>
        /// When the card owner damages a live enemy, one sentry shot follows it, at most once per
        /// cooldown for each player and enemy pair.
        /// </summary>
        public static void OnPlayerDamagedEnemy(PlayerAgent player, EnemyAgent enemy, float damage, bool isMelee, bool isWeakspot)
        {
            if (!CoordinatedCoverageActive || IsApplyingToolDamage || player == null || !IsCardOwner("CoordinatedCoverage", player))
                return;

            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                return;

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
            ulong key = CombineKeys(playerId, enemyId);
            float now = Time.time;
            // For example, with a 1 s cooldown, a hit at t=10 fires and sets ready at 11; a hit at
            // 10.5 is skipped, and a hit at 11.0 fires again because now < readyAt is then false.
            if (CoordinatedReadyAt.TryGetValue(key, out float readyAt) && now < readyAt)
                return;

            CoordinatedReadyAt[key] = now + CoordinatedCoverageCooldown;
            FireSentryShot(player, enemy, CoordinatedCoverageDamage, true, "CoordinatedCoverage", ResolveCoordinatedSentryMuzzle(player, enemy));
        }

        /// <summary>
        /// Native firing is suppressed only when sentry output is replaced, the sentry's owner
        /// resolves to the local player and that player has a drone. Every other case lets the
        /// native gun fire normally.
        /// </summary>
        public static bool ShouldSuppressNativeSentryFire(SentryGunInstance_Firing_Bullets firing)
        {
            if (!ReplacesNativeSentryOutput || firing == null)
                return false;

            PlayerAgent ownerPlayer = ResolveSentryOwner(firing);
            if (ownerPlayer == null)
                return false;

            if (!IsLocalPlayer(ownerPlayer) || !HasSentryDroneOwner(ownerPlayer))
                return false;

            // The suppression log is rate limited per player ID to once every 2 seconds.
            RogueLogger.InfoRateLimited(
                $"NativeSentrySuppressed:{RogueGameplayRuntime.GetPlayerId(ownerPlayer)}",
                "[SentryDrone] Native sentry firing suppressed; shoulder drone owns sentry output.",
                2f);
            return true;
        }

        public static void OnNativeSentryBulletFired(SentryGunInstance_Firing_Bullets firing)
        {
            if (firing == null || !HasSentryEffects)
                return;

            PlayerAgent ownerPlayer = ResolveSentryOwner(firing);
            if (ownerPlayer == null)
                return;

            // With ExcessiveCharge, each native bullet counts as a sentry shot aimed at the
            // resolved target, fired from the native muzzle.
            if (ExcessiveChargeActive && IsCardOwner("ExcessiveCharge", ownerPlayer))
            {
                Vector3 targetPosition = ResolveSentryTargetPosition(firing, ownerPlayer);
                CountSentryShot(ownerPlayer, targetPosition, ResolveNativeSentryMuzzlePosition(firing, targetPosition), "NativeSentry");
            }
        }

        public static void ModifySentryDamage(PlayerAgent owner, ref float damage)
        {
            if (!SentryOverloadActive || owner == null || !IsCardOwner("SentryOverload", owner))
                return;

            damage *= 1f + SentryOverloadDamagePercent;
        }

        public static void ModifySentryShotDelay(PlayerAgent owner, ref float delay)
        {
            if (!SentryOverloadActive || owner == null || !IsCardOwner("SentryOverload", owner))
                return;

            // Dividing the delay raises the fire rate by the given fraction. For example, a 0.5 s
            // delay with 0.25 becomes 0.4 s, which is 1.25 times as many shots.
            delay /= (1f + SentryOverloadFireRatePercent);
        }

        public static void OnToolAmmoGiven(PlayerAgent receiver, float ammoClassRel)
        {
            // The barrier refill runs before any of the drone checks, so it happens even when no
            // drone is refilled.
            OnToolAmmoGivenForBarrier(receiver, ammoClassRel);
            if (!ReplacesNativeSentryOutput || receiver == null || !HasSentryDroneOwner(receiver) || ammoClassRel <= 0f || SentryDrones.Count == 0)
                return;

            // This state lives on the local tool instance; every client simulates only its own gun.
            if (!IsLocalPlayer(receiver))
                return;

            int maxSentryAmmo = Mathf.Max(1, DesperateSentryAmmo);
            // The refill is a share of the drone ammo cap, rounded up and at least 1. For example,
            // a cap of 30 with ammoClassRel 0.25 gives ceil(7.5) = 8, and each drone is then
            // capped at 30.
            int restored = Mathf.Max(1, Mathf.CeilToInt(maxSentryAmmo * Mathf.Clamp01(ammoClassRel)));
            bool changed = false;

            foreach (SentryDroneState drone in SentryDrones)
            {
                int oldAmmo = drone.Ammo;
                drone.Ammo = Mathf.Clamp(drone.Ammo + restored, 0, maxSentryAmmo);
                changed |= drone.Ammo != oldAmmo;
            }

            // The log appears only when at least one drone actually gained ammo, so a refill with
            // every drone already full stays silent.
            if (changed)
            {
                RogueLogger.InfoRateLimited(
                    $"SentryDroneAmmo:{RogueGameplayRuntime.GetPlayerId(receiver)}",
                    $"[SentryDrone] Tool refill restored {restored} drone round(s). Ammo={GetSentryDroneAmmoSummary(maxSentryAmmo)}.",
                    0.5f);
            }
        }

        /// <summary>
        /// Runs the local player's drones each tick: it sizes the drone list to the player's cards,
        /// resolves one shared target and fires each drone that has ammo and whose cooldown has
        /// passed. Remote drones are then maintained for display only.
        /// </summary>
        private static void TickVirtualSentries(float now)
        {
            PlayerAgent owner = RogueGameplayRuntime.TryGetLocalPlayer();
            if (owner == null || !owner.Alive)
            {
                DestroySentryDrones();
                return;
            }

            RogueGameplayRuntime.RegisterPlayer(owner);

            int desiredCount = GetDesiredDroneCount(owner);
            if (desiredCount <= 0)
            {
                DestroySentryDrones();
                return;
            }

            // Local drones are tracked under player ID 0; remote ones use the real player ID.
            EnsureSentryDroneCount(SentryDrones, desiredCount, now, 0UL);
            EnemyAgent finalTarget = ResolveCachedLocalSentryTarget(owner, now);
            // The target-changed flag is read and cleared together, so each change notifies the
            // drones only once.
            bool targetChanged = _localSentryTargetChanged;
            _localSentryTargetChanged = false;

            for (int index = 0; index < SentryDrones.Count; index++)
            {
                SentryDroneState drone = SentryDrones[index];
                UpdateDroneVisual(owner, drone, index, SentryDrones.Count, _cachedLocalSentryAimPosition, now);

                if (targetChanged)
                    NotifyDroneTargetChanged(drone, finalTarget, now, true);

                if (finalTarget == null || drone.Ammo <= 0)
                    continue;
                if (now < drone.NextFireAt)
                    continue;

                Vector3? muzzle = ResolveDroneMuzzlePosition(drone, finalTarget);
                // A target that is invalid from this drone's muzzle is also dropped from the cache
                // and set to null, so the remaining drones skip firing for the rest of this tick.
                if (!IsValidSentryDroneTarget(owner, finalTarget, muzzle))
                {
                    ClearCachedLocalSentryTarget(finalTarget);
                    finalTarget = null;
                    continue;
                }

                // The next fire time is set and ammo is spent only after validation, so a rejected
                // target costs neither.
                drone.NextFireAt = now + ResolveSentryDroneInterval(owner);
                drone.Ammo--;
                FireSentryShot(owner, finalTarget, DesperateSentryDamage, true, "SentryDrone", muzzle);
            }

            TickRemoteSentryDrones(owner, desiredCount, now);
        }

        private static void TickRemoteSentryDrones(PlayerAgent localPlayer, int desiredCount, float now)
        {
            // Maintenance runs at most every 0.25 s. Drones drawn in between keep the visuals set
            // by the last pass.
            if (now < _nextRemoteSentryDroneMaintenanceAt)
                return;
            _nextRemoteSentryDroneMaintenanceAt = now + 0.25f;

            // Throttled so a four-player session does not scan/update every remote body each frame.
            RemoteSentryDroneRemovalScratch.Clear();
            // The scratch set starts with every tracked remote player. Each alive remote player
            // with a non-zero ID found below is taken out of it, and the players left over have
            // their drone lists destroyed.
            foreach (KeyValuePair<ulong, List<SentryDroneState>> pair in RemoteSentryDronesByPlayer)
                RemoteSentryDroneRemovalScratch.Add(pair.Key);

            foreach (PlayerAgent other in RogueGameplayRuntime.Players)
            {
                if (other == null || !other.Alive || RogueGameplayRuntime.GetPlayerId(other) == RogueGameplayRuntime.GetPlayerId(localPlayer))
                    continue;

                ulong playerId = RogueGameplayRuntime.GetPlayerId(other);
                if (playerId == 0UL)
                    continue;

                // This removal happens before the desired-count check, so only players who are
                // missing, dead or have a zero ID lose their drone list in this pass.
                RemoteSentryDroneRemovalScratch.Remove(playerId);
                int remoteDesiredCount = GetDesiredDroneCount(other);
                if (remoteDesiredCount <= 0)
                    continue;

                if (!RemoteSentryDronesByPlayer.TryGetValue(playerId, out List<SentryDroneState> remoteDrones))
                {
                    remoteDrones = new List<SentryDroneState>(remoteDesiredCount);
                    RemoteSentryDronesByPlayer[playerId] = remoteDrones;
                }

                EnsureSentryDroneCount(remoteDrones, remoteDesiredCount, now, playerId);
                for (int i = 0; i < remoteDrones.Count; i++)
                    UpdateDroneVisual(other, remoteDrones[i], i, remoteDesiredCount, null, now);
            }

            foreach (ulong playerId in RemoteSentryDroneRemovalScratch)
            {
                if (RemoteSentryDronesByPlayer.TryGetValue(playerId, out List<SentryDroneState> drones))
                {
                    DestroySentryDroneList(drones);
                    RemoteSentryDronesByPlayer.Remove(playerId);
                }
            }
            RemoteSentryDroneRemovalScratch.Clear();
        }

        /// <summary>
        /// DesperateSentry contributes one drone and UltimateSentry adds its extra count, with the
        /// total capped at 5. For example, owning both with an extra count of 4 gives 1 + 4 = 5.
        /// </summary>
        private static int GetDesiredDroneCount(PlayerAgent owner)
        {
            int count = 0;
            if (DesperateSentryActive && IsCardOwner("DesperateSentry", owner))
                count++;
            if (UltimateSentryActive && IsCardOwner("UltimateSentry", owner))
                count += UltimateSentryExtraCount;
            return Mathf.Clamp(count, 0, 5);
        }
    }
}
