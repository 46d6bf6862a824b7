/*
 * Multiplies, widens and strengthens mines placed with the first-person mine deployer, depending
 * on which mine cards the owning player holds. When the main mine spawns, OnStickyMineSpawned
 * records a placement snapshot for its deployer. OnMinePlaced consumes that snapshot, lays out
 * extra positions with GetMinePlacementCandidates and spawns replicated mines, while the
 * _spawningExtraMines flag keeps those extras from being treated as new placements. Setup hooks
 * block pickup and raise detection range, UpdateMinePrecisionFanDetection casts extra angled
 * tripwire rays, and detonator tuning is always recomputed from base values cached in
 * TunedMineDetonators. Shared state lives in static dictionaries keyed by Unity instance IDs, plus
 * a scratch list that each candidate query reuses.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class ToolCardRuntime
    {
        /// <summary>
        /// Runs only after the deployer has already rejected a placement and the feature is
        /// enabled. It casts from the owner's first-person camera along its forward vector, using
        /// the tripmine camera-ray mask. If the hit surface passes IsMineSurfaceAllowed, the hit is
        /// written into the deployer's own ray-hit fields and canPlace is flipped, so the deployer
        /// places at this longer-range hit. Any exception is logged and leaves canPlace false.
        /// </summary>
        private static void ExtendMinePlacementRangeFromCamera(MineDeployerFirstPerson deployer, Player.PlayerAgent owner, bool enabled, ref bool canPlace)
        {
            // An existing valid placement is never overridden; this only rescues rejected ones.
            if (canPlace || !enabled)
            {
                return;
            }
            if (owner == null)
            {
                return;
            }
            try
            {
                Vector3 origin = owner.FPSCamera.Position;
                Vector3 direction = owner.FPSCamera.Forward;
                float range = Mathf.Max(MinePrecisionPlacementRange, MineMultiTroubleActive ? MinePrecisionPlacementRange : 0f);
                if (range <= 0f)
                {
                    range = DroneOrbitFrontDeadZoneDegrees;
                }
                if (!Physics.Raycast(origin, direction, out var raycastHit, range, LayerManager.MASK_TRIPMINE_CAMERARAY))
                {
                    return;
                }
                if (!IsMineSurfaceAllowed(deployer, raycastHit))
                {
                    return;
                }

                // The deployer's hit and its flag are set together, so the deployer never sees a
                // true flag paired with a stale hit.
                deployer.m_lastRayHit = raycastHit;
                deployer.m_hasRayHit = true;
                canPlace = true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MinePrecisionTuning] Failed to extend placement range.", ex);
            }
        }

        /// <summary>
        /// Spawns the extra mines for the MineMultiTrouble card after the game has placed the main
        /// mine itself.
        /// </summary>
        public static void OnMinePlaced(MineDeployerFirstPerson deployer)
        {
            // _spawningExtraMines is true for the whole spawn loop below, so any placement
            // reported while extras are being spawned returns here instead of multiplying again.
            if (!MineMultiTroubleActive || deployer == null || _spawningExtraMines)
            {
                return;
            }

            Player.PlayerAgent owner = ResolveItemOwner(deployer);
            if (owner == null || !IsCardOwner("MineMultiTrouble", owner))
            {
                return;
            }

            // The snapshot is removed even when it is expired or invalid. In that case the main
            // rotation comes from the indicator, the last ray hit or the deployer.
            bool hasSnapshot = TryConsumeMinePlacementSnapshot(deployer, out var snapshot);
            Quaternion mainRotation = hasSnapshot ? snapshot.Rotation : ResolveMainMineRotation(deployer);
            List<MinePlacementCandidate> candidates = GetMinePlacementCandidates(deployer, owner, true, mainRotation, hasSnapshot ? (MinePlacementSnapshot?)snapshot : null);
            // Slot 0 stands for the mine the game already placed. A one-entry list, including the
            // single invalid fallback entry from GetMinePlacementCandidates, leaves nothing to
            // spawn.
            if (candidates.Count <= 1)
            {
                return;
            }

            int extraCount = candidates.Count - 1;
            if (extraCount <= 0)
            {
                return;
            }

            try
            {
                _spawningExtraMines = true;
                int spawned = 0;
                // Invalid slots are skipped, and only successful spawn requests count. For
                // example, with MineMultiTroubleMaxMines 4 there are four slots, so at most three
                // extra mines are spawned.
                for (int i = 1; i < candidates.Count && spawned < extraCount; i++)
                {
                    MinePlacementCandidate candidate = candidates[i];
                    if (!candidate.Valid)
                    {
                        continue;
                    }
                    if (SpawnMineInstance(deployer, owner, candidate.Position, candidate.Rotation))
                    {
                        spawned++;
                    }
                }

                // The log is rate-limited per player ID to one line every 0.75 s.
                RogueLogger.InfoRateLimited($"MineMultiTrouble:{RogueGameplayRuntime.GetPlayerId(owner)}", $"[MineMultiTrouble] Spawned {spawned} extra mine(s) from one placement.", 0.75f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to spawn extra mines.", ex);
            }
            finally
            {
                // The flag is reset in finally, so a failed spawn cannot leave multi-placement
                // switched off for good.
                _spawningExtraMines = false;
            }
        }

        /// <summary>
        /// Applies per-instance mine changes when a mine is set up. MineMultiTrouble owners lose
        /// pickup. MinePrecisionTuning owners get their detection range raised once.
        /// </summary>
        public static void OnMineInstanceSetup(MineDeployerInstance mine)
        {
            if (mine == null)
            {
                return;
            }
            Player.PlayerAgent mineOwner = ResolveMineOwner(mine);
            if (MineMultiTroubleActive && IsCardOwner("MineMultiTrouble", mineOwner))
            {
                DisableMinePickup(mine);
            }
            if (MinePrecisionTuningActive && IsCardOwner("MinePrecisionTuning", mineOwner))
            {
                int mineId = mine.GetInstanceID();
                // TunedMineInstances makes the range change apply once per instance ID. Pickup has
                // already been disabled above, so a repeat call still blocks pickup.
                if (!TunedMineInstances.Add(mineId))
                {
                    return;
                }
                try
                {
                    // Mathf.Max only raises values, never shrinks them. For example, a line length
                    // of 6 with a range of 4 stays 6, and a range setting of 0 becomes 1.
                    float range = Mathf.Max(1f, MinePrecisionDetectionRange);
                    mine.m_lineLength = Mathf.Max(mine.m_lineLength, range);
                    mine.m_lastDetectionRange = Mathf.Max(mine.m_lastDetectionRange, range);
                    mine.m_detection?.UpdateDetectionRange(range);
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[MinePrecisionTuning] Failed to update mine detection range.", ex);
                }
            }
        }

        /// <summary>
        /// Returns true when pickup must be refused. It also disables pickup again, so a mine whose
        /// setup ran before the card was active is fixed here.
        /// </summary>
        public static bool ShouldBlockMinePickup(MineDeployerInstance mine)
        {
            if (!MineMultiTroubleActive || mine == null || !IsCardOwner("MineMultiTrouble", ResolveMineOwner(mine)))
            {
                return false;
            }

            DisableMinePickup(mine);
            return true;
        }

        /// <summary>
        /// Blocks a timed interaction only if it is the pickup interaction of a MineMultiTrouble
        /// owner's mine. Other timed interactions on the same object return false.
        /// </summary>
        public static bool ShouldBlockMinePickupInteraction(Interact_Timed interaction)
        {
            if (!MineMultiTroubleActive || interaction == null)
            {
                return false;
            }

            MineDeployerInstance mine = interaction.GetComponentInParent<MineDeployerInstance>();
            if (mine == null || mine.m_interactPickup != interaction || !IsCardOwner("MineMultiTrouble", ResolveMineOwner(mine)))
            {
                return false;
            }

            DisableMinePickup(mine);
            return true;
        }

        /// <summary>
        /// Blocks pickup in four ways: the can-be-picked-up flag, the blocked state, the active
        /// state and the component's enabled flag. Each step on m_interactPickup tolerates a
        /// missing interaction.
        /// </summary>
        private static void DisableMinePickup(MineDeployerInstance mine)
        {
            try
            {
                mine.m_canBePickedUp = false;
                mine.m_interactPickup?.SetBlocked(true);
                mine.m_interactPickup?.SetActive(false);
                if (mine.m_interactPickup != null)
                {
                    mine.m_interactPickup.enabled = false;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to disable mine pickup.", ex);
            }
        }

        /// <summary>
        /// Raises the detection range through the ref parameter and never lowers it. For example, a
        /// range of 3 becomes 8 when MinePrecisionDetectionRange is 8, and a range of 10 stays 10.
        /// </summary>
        public static void ModifyMineDetectionRange(MineDeployerInstance_Detonate_Explosive detonator, ref float detectionRange)
        {
            if (!MinePrecisionTuningActive || !IsCardOwner("MinePrecisionTuning", ResolveMineDetonatorOwner(detonator)))
            {
                return;
            }

            detectionRange = Mathf.Max(detectionRange, MinePrecisionDetectionRange);
        }

        /// <summary>
        /// Adds fan tripwire rays to a laser detector. It works only on live, locally placed mines
        /// whose owner holds MinePrecisionTuning. Each extra ray is the scan forward rotated about
        /// the scan up axis by an angle from MinePrecisionFanExtraAngles. The first ray that
        /// reaches a living enemy triggers the mine and ends the call.
        /// </summary>
        public static void UpdateMinePrecisionFanDetection(MineDeployerInstance_Detect_Laser detector)
        {
            if (!MinePrecisionTuningActive || detector == null)
            {
                return;
            }
            try
            {
                // The LocallyPlaced check limits the extra raycasts and the trigger call to the
                // machine that placed the mine.
                if (detector.m_core == null || !detector.m_core.Alive || !detector.m_core.LocallyPlaced)
                {
                    return;
                }

                Player.PlayerAgent owner = detector.m_core.Owner;
                MineDeployerInstance mine = detector.GetComponent<MineDeployerInstance>() ?? detector.GetComponentInParent<MineDeployerInstance>();
                if (owner == null || !IsCardOwner("MinePrecisionTuning", owner) || mine == null || !mine.Alive)
                {
                    return;
                }

                Transform scanTransform = detector.m_lineRendererAlign != null ? detector.m_lineRendererAlign : detector.transform;
                if (scanTransform == null)
                {
                    return;
                }

                Vector3 origin = scanTransform.position;
                Vector3 forward = scanTransform.forward;
                Vector3 up = scanTransform.up;
                // A near-zero axis (squared length under 0.001) falls back to the mine's own axis.
                // If both sources are degenerate, the fan is skipped rather than rotating a zero
                // vector.
                if (forward.sqrMagnitude < 0.001f)
                {
                    forward = mine.transform.forward;
                }
                if (up.sqrMagnitude < 0.001f)
                {
                    up = mine.transform.up;
                }
                if (forward.sqrMagnitude < 0.001f || up.sqrMagnitude < 0.001f)
                {
                    return;
                }
                forward.Normalize();
                up.Normalize();

                // Uses the largest of four values, never below 1. For example, a precision range
                // of 8, a detector range of 3 and a last range of 5 give 8.
                float range = Mathf.Max(1f, MinePrecisionDetectionRange, detector.DetectionRange, mine.m_lastDetectionRange);
                MinePrecisionFanLineState fanLine = UpdateMinePrecisionFanLineVisuals(detector, mine, origin, forward, up, range);
                int mask = detector.m_scanMask != 0 ? detector.m_scanMask : LayerManager.MASK_STICKY_MINE_TARGETS;
                // The physics budget may grant fewer queries than there are angles. The granted
                // count bounds the loop, so only the first angles of MinePrecisionFanExtraAngles
                // are cast.
                int extraRays = KrpSelfBudgetRuntime.ClaimPhysicsQueries(MinePrecisionFanExtraAngles.Length);
                for (int i = 0; i < extraRays; i++)
                {
                    float angle = MinePrecisionFanExtraAngles[i];
                    Vector3 direction = RotateMinePrecisionFanDirection(forward, up, angle);
                    // A false result covers both a miss and a non-enemy hit. On a miss,
                    // hit.distance stays 0 and the line is drawn at full range. On a non-enemy
                    // hit, the line stops at the obstacle.
                    if (!TryMinePrecisionFanRay(origin, direction, range, mask, out var hit, out _))
                    {
                        fanLine?.SetLineLength(angle, hit.distance > 0.01f ? hit.distance : range);
                        continue;
                    }

                    fanLine?.SetLineLength(angle, hit.distance);
                    // Returning after the first trigger means a single call triggers the mine at
                    // most once.
                    mine.SyncedTrigger(owner);
                    RogueLogger.InfoRateLimited($"MinePrecisionFan:{mine.GetInstanceID()}", $"[MinePrecisionTuning] Fan tripwire ray triggered mine. Angle={angle:0.#}, range={range:0.#}m.", 0.5f);
                    return;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MinePrecisionTuning] Failed to update fan tripwire detection.", ex);
            }
        }

        /// <summary>
        /// Gets the fan line state for this detector, creating it on first use and keying it by the
        /// detector's instance ID, then updates it. Returns null when the detector has no line
        /// renderer, which is why callers use ?. on the result.
        /// </summary>
        private static MinePrecisionFanLineState UpdateMinePrecisionFanLineVisuals(
            MineDeployerInstance_Detect_Laser detector,
            MineDeployerInstance mine,
            Vector3 origin,
            Vector3 forward,
            Vector3 up,
            float range)
        {
            LineRenderer lineRenderer = detector.m_lineRenderer;
            if (lineRenderer == null)
            {
                return null;
            }

            int detectorId = detector.GetInstanceID();
            if (!MinePrecisionFanLineStates.TryGetValue(detectorId, out MinePrecisionFanLineState state))
            {
                state = new MinePrecisionFanLineState();
                MinePrecisionFanLineStates[detectorId] = state;
            }

            state.Update(lineRenderer, mine, origin, forward, up, range);
            return state;
        }

        /// <summary>
        /// Returns true only when the ray hits a collider that resolves to a living enemy. On a
        /// non-enemy hit, hit still holds the raycast data, so the caller can shorten the drawn
        /// line.
        /// </summary>
        private static bool TryMinePrecisionFanRay(
            Vector3 origin,
            Vector3 direction,
            float range,
            int scanMask,
            out RaycastHit hit,
            out Enemies.EnemyAgent enemy)
        {
            hit = default;
            enemy = null;
            if (direction.sqrMagnitude < 0.001f || range <= 0.01f)
            {
                return false;
            }

            direction.Normalize();
            Ray ray = new Ray(origin, direction);
            if (!Physics.Raycast(ray, out hit, range, scanMask))
            {
                return false;
            }

            return TryGetMinePrecisionFanEnemy(hit.collider, out enemy);
        }

        /// <summary>
        /// Looks for a damageable first through the collider's ColliderMaterial, then as a
        /// component on the collider. It prefers the agent of the base damageable. Any exception is
        /// treated as "no enemy".
        /// </summary>
        private static bool TryGetMinePrecisionFanEnemy(Collider collider, out Enemies.EnemyAgent enemy)
        {
            enemy = null;
            if (collider == null)
            {
                return false;
            }

            try
            {
                IDamageable damageable = collider.GetComponent<ColliderMaterial>()?.Damageable ?? collider.GetComponent<IDamageable>();
                if (damageable == null)
                {
                    return false;
                }

                BaseDamageable baseDamagable = damageable.GetBaseDamagable();
                // The agent is cast as object and then as Agents.Agent, so an unrelated type
                // yields null and the pattern check below rejects it.
                Agents.Agent agent = (object)(baseDamagable?.GetBaseAgent() ?? damageable.GetBaseAgent()) as Agents.Agent;
                if (!(agent is Enemies.EnemyAgent candidate) || !RogueGameplayRuntime.IsEnemyAlive(candidate))
                {
                    return false;
                }

                enemy = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rotates forward about up by angle degrees using Quaternion.AngleAxis. In Unity's
        /// left-handed axes, forward (0,0,1) about up (0,1,0) at 90 gives (1,0,0). Degenerate
        /// inputs fall back to world forward and world up.
        /// </summary>
        private static Vector3 RotateMinePrecisionFanDirection(Vector3 forward, Vector3 up, float angle)
        {
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.up;
            }

            forward.Normalize();
            up.Normalize();
            Vector3 direction = Quaternion.AngleAxis(angle, up) * forward;
            if (direction.sqrMagnitude < 0.001f)
            {
                return forward;
            }

            direction.Normalize();
            return direction;
        }

        /// <summary>
        /// Writes card-scaled radius, distance and damage values onto a detonator. Every value is
        /// computed from the base values cached on first sight, so repeated calls do not compound.
        /// For example, a base radius of 4 with MineDangerDoseRadiusPercent 0.25 is 5 on every
        /// call.
        /// </summary>
        public static void OnMineDetonatorSetup(MineDeployerInstance_Detonate_Explosive detonator)
        {
            if (detonator == null)
            {
                return;
            }

            Player.PlayerAgent owner = ResolveMineDetonatorOwner(detonator);
            bool precisionMine = MinePrecisionTuningActive && IsCardOwner("MinePrecisionTuning", owner);
            bool dangerMine = MineDangerDoseActive && IsCardOwner("MineDangerDose", owner);
            if (!dangerMine && !precisionMine)
            {
                return;
            }

            try
            {
                MineDetonatorTuningState tuning = GetOrCreateMineDetonatorTuningState(detonator);
                float radius = tuning.Radius;
                float stickyRadius = tuning.StickyMineExplosionRadius;
                float distanceMin = tuning.DistanceMin;
                float distanceMax = tuning.DistanceMax;
                float damageMin = tuning.DamageMin;
                float damageMax = tuning.DamageMax;
                float stickyDamage = tuning.StickyMineMaxDamage;

                // Precision is applied before the danger scale, so both stack. For example, a base
                // distanceMax of 3, a precision range of 8 and a radius percent of 0.5 give 8 ×
                // 1.5 = 12.
                if (precisionMine)
                {
                    distanceMax = Mathf.Max(distanceMax, MinePrecisionDetectionRange);
                }

                if (dangerMine)
                {
                    float radiusScale = 1f + MineDangerDoseRadiusPercent;
                    float damageScale = 1f + MineDangerDoseDamagePercent;
                    radius *= radiusScale;
                    stickyRadius *= radiusScale;
                    distanceMin *= radiusScale;
                    distanceMax *= radiusScale;
                    damageMin *= damageScale;
                    damageMax *= damageScale;
                    stickyDamage *= damageScale;
                }

                detonator.m_radius = radius;
                detonator.m_stickyMineExplosionRadius = stickyRadius;
                detonator.m_distanceMin = distanceMin;
                detonator.m_distanceMax = distanceMax;
                detonator.m_damageMin = damageMin;
                detonator.m_damageMax = damageMax;
                detonator.m_stickyMineMaxDamage = stickyDamage;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineDangerDose] Failed to tune mine detonator.", ex);
            }
        }

        /// <summary>
        /// Recomputes the detonator tuning at detonation time. For UltimateMineDeployer owners it
        /// then records a detonation context that other code can look up by detonator ID.
        /// </summary>
        public static void OnMineDetonate(MineDeployerInstance_Detonate_Explosive detonator, float detectionRange)
        {
            if (detonator == null)
            {
                return;
            }

            Player.PlayerAgent detonatorOwner = ResolveMineDetonatorOwner(detonator);
            if (!HasAnyMineCardOwner(detonatorOwner))
            {
                return;
            }

            // Tuning is recomputed from the cached base values, so the fields reflect the current
            // card state when the mine goes off.
            OnMineDetonatorSetup(detonator);
            if (!UltimateMineDeployerActive)
            {
                return;
            }

            try
            {
                Player.PlayerAgent owner = detonatorOwner;
                if (owner == null || !IsCardOwner("UltimateMineDeployer", owner))
                {
                    return;
                }

                // Scan range and damage are the largest of the listed values. Damage is never
                // below 1.
                float scanRange = Mathf.Max(detectionRange, detonator.m_radius, detonator.m_stickyMineExplosionRadius, UltimateMineDeployerRadius);
                float damage = Mathf.Max(detonator.m_damageMax, detonator.m_stickyMineMaxDamage, UltimateMineDeployerDamage, 1f);
                // Each detonator has one entry, which any later detonation overwrites. The entry
                // expires 2 s after Time.time.
                RecentMineDetonations[detonator.GetInstanceID()] = new MineDetonationContext(
                    owner,
                    detonator.transform.position,
                    scanRange,
                    damage,
                    Time.time + 2f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[UltimateMineDeployer] Failed to record mine detonation context.", ex);
            }
        }

        /// <summary>
        /// The first call captures the detonator's current field values as its base. Later calls
        /// must not read them again, because OnMineDetonatorSetup overwrites those fields with
        /// scaled values.
        /// </summary>
        private static MineDetonatorTuningState GetOrCreateMineDetonatorTuningState(MineDeployerInstance_Detonate_Explosive detonator)
        {
            int detonatorId = detonator.GetInstanceID();
            if (TunedMineDetonators.TryGetValue(detonatorId, out MineDetonatorTuningState tuning))
            {
                return tuning;
            }

            tuning = new MineDetonatorTuningState(
                detonator,
                detonator.m_radius,
                detonator.m_stickyMineExplosionRadius,
                detonator.m_distanceMin,
                detonator.m_distanceMax,
                detonator.m_damageMin,
                detonator.m_damageMax,
                detonator.m_stickyMineMaxDamage);
            TunedMineDetonators[detonatorId] = tuning;
            return tuning;
        }

        /// <summary>
        /// Asks every cached state to restore its detonator, then clears the cache, so the next
        /// setup recaptures fresh base values.
        /// </summary>
        private static void RestoreMineDetonatorTuning()
        {
            foreach (MineDetonatorTuningState tuning in TunedMineDetonators.Values)
            {
                tuning.Restore();
            }
            TunedMineDetonators.Clear();
        }

        /// <summary>
        /// Tries the item's Owner first, then the first-person holder's owner, and registers the
        /// first player it finds. It falls back to the local player, which may be null. Exceptions
        /// in each step are swallowed, so the next source is tried.
        /// </summary>
        private static Player.PlayerAgent ResolveItemOwner(ItemEquippable item)
        {
            try
            {
                if (item.Owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(item.Owner);
                    return item.Owner;
                }
            }
            catch
            {
            }

            try
            {
                Player.PlayerAgent owner = item.FPItemHolder?.m_owner;
                if (owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(owner);
                    return owner;
                }
            }
            catch
            {
            }

            return RogueGameplayRuntime.TryGetLocalPlayer();
        }

        /// <summary>
        /// Tries the explosive detonator's core owner, then the laser detector's core owner,
        /// searching the mine and its children including inactive ones. As a last resort it
        /// searches the members named in MineOwnerMemberNames, up to two levels deep.
        /// </summary>
        private static Player.PlayerAgent ResolveMineOwner(MineDeployerInstance mine)
        {
            if (mine == null)
            {
                return null;
            }

            try
            {
                MineDeployerInstance_Detonate_Explosive detonate = mine.GetComponent<MineDeployerInstance_Detonate_Explosive>()
                    ?? mine.GetComponentInChildren<MineDeployerInstance_Detonate_Explosive>(true);
                Player.PlayerAgent owner = detonate?.m_core?.Owner;
                if (owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(owner);
                    return owner;
                }
            }
            catch
            {
            }

            try
            {
                MineDeployerInstance_Detect_Laser detect = mine.GetComponent<MineDeployerInstance_Detect_Laser>()
                    ?? mine.GetComponentInChildren<MineDeployerInstance_Detect_Laser>(true);
                Player.PlayerAgent owner = detect?.m_core?.Owner;
                if (owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(owner);
                    return owner;
                }
            }
            catch
            {
            }

            if (TryResolvePlayerFromOwnerMembers(mine, MineOwnerMemberNames, 2, out Player.PlayerAgent component_owner))
            {
                return component_owner;
            }
            return null;
        }

        private static Player.PlayerAgent ResolveMineDetonatorOwner(MineDeployerInstance_Detonate_Explosive detonator)
        {
            try
            {
                Player.PlayerAgent owner = detonator?.m_core?.Owner;
                if (owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(owner);
                    return owner;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Depth-limited search. It first checks whether the source itself resolves to a player,
        /// then recurses into each named member with depth reduced by one. With depth 2, the
        /// source, its members and their members are checked. A member that refers back to its
        /// source is skipped, and the first match wins.
        /// </summary>
        private static bool TryResolvePlayerFromOwnerMembers(object source, string[] memberNames, int depth, out Player.PlayerAgent owner)
        {
            owner = null;
            if (source == null)
            {
                return false;
            }
            if (TryResolvePlayerFromObject(source, out owner))
            {
                return owner != null;
            }
            if (depth <= 0)
            {
                return false;
            }

            foreach (string memberName in memberNames)
            {
                if (TryReadObjectMember(source, memberName, out object child) &&
                    child != null &&
                    !ReferenceEquals(source, child) &&
                    TryResolvePlayerFromOwnerMembers(child, memberNames, depth - 1, out owner))
                {
                    return owner != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Requests a replicated spawn of the deployer's mine item at the given pose, in the
        /// owner's course node. The spawn callback goes to the deployer's own OnStickyMineSpawned.
        /// True means the request was issued without an exception, not that the mine already
        /// exists.
        /// </summary>
        private static bool SpawnMineInstance(MineDeployerFirstPerson deployer, Player.PlayerAgent owner, Vector3 position, Quaternion rotation)
        {
            try
            {
                Player.pItemData itemData = new Player.pItemData
                {
                    itemID_gearCRC = deployer.m_mineIdToSpawn
                };
                ItemReplicationManager.delItemCallback callback = new System.Action<ISyncedItem, Player.PlayerAgent>(
                    (item, source) => deployer.OnStickyMineSpawned(item, source)
                );
                ItemReplicationManager.SpawnItem(
                    itemData,
                    callback,
                    ItemMode.Instance,
                    position,
                    rotation,
                    owner.CourseNode,
                    owner);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to spawn replicated mine.", ex);
                return false;
            }
        }

        /// <summary>
        /// Records where the main mine actually landed, as a snapshot for its deployer that expires
        /// after MinePlacementSnapshotLifetime. While extras are spawning, this returns early, so
        /// extra mines never overwrite the main snapshot.
        /// </summary>
        public static void OnStickyMineSpawned(MineDeployerFirstPerson deployer, ISyncedItem item, Player.PlayerAgent sourceAgent)
        {
            if (!MineMultiTroubleActive || deployer == null || item == null || sourceAgent == null || !IsCardOwner("MineMultiTrouble", sourceAgent) || _spawningExtraMines)
            {
                return;
            }

            try
            {
                MineDeployerInstance mine = item.TryCast<MineDeployerInstance>();
                if (mine == null)
                {
                    return;
                }

                int deployerId = deployer.GetInstanceID();
                Vector3 normal = ResolveMineSurfaceNormal(mine.transform.rotation);
                // Position and rotation come from the spawned mine. The surface normal of an
                // earlier valid snapshot is kept in preference to one derived from the rotation.
                if (RecentMinePlacementSnapshots.TryGetValue(deployerId, out MinePlacementSnapshot snapshot) && snapshot.Valid)
                {
                    normal = NormalizeMineSurfaceNormal(snapshot.Normal, mine.transform.rotation);
                }
                RecentMinePlacementSnapshots[deployerId] = new MinePlacementSnapshot(
                    true,
                    mine.transform.position,
                    mine.transform.rotation,
                    normal,
                    Time.time + MinePlacementSnapshotLifetime);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[MineMultiTrouble] Failed to record spawned main mine rotation.", ex);
            }
        }

        /// <summary>
        /// Succeeds only when the player's wielded item casts to a mine deployer. A null holder, a
        /// missing item or any exception gives false.
        /// </summary>
        private static bool TryGetWieldedMineDeployer(Player.PlayerAgent player, out MineDeployerFirstPerson deployer)
        {
            deployer = null;
            try
            {
                ItemEquippable item = player.FPItemHolder?.WieldedItem;
                if (item == null)
                {
                    return false;
                }

                MineDeployerFirstPerson typed = item.TryCast<MineDeployerFirstPerson>();
                if (typed == null)
                {
                    return false;
                }

                deployer = typed;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills and returns the shared MinePlacementScratch list, which is cleared on every call,
        /// so callers must finish with a result before calling again. The count is
        /// MineMultiTroubleMaxMines clamped to 1..10, or 1 when the card is inactive, minus one
        /// without the main slot. Other slots are offset from the main mine along one surface axis.
        /// </summary>
        private static List<MinePlacementCandidate> GetMinePlacementCandidates(
            MineDeployerFirstPerson deployer,
            Player.PlayerAgent owner,
            bool includeMain,
            Quaternion? forcedMainRotation = null,
            MinePlacementSnapshot? mainSnapshot = null)
        {
            MinePlacementScratch.Clear();
            int totalCount = MineMultiTroubleActive ? Mathf.Clamp(MineMultiTroubleMaxMines, 1, 10) : 1;
            if (!includeMain)
            {
                totalCount = Mathf.Max(0, totalCount - 1);
            }
            if (totalCount <= 0)
            {
                return MinePlacementScratch;
            }

            if (!TryGetMinePlacementBasis(deployer, owner, out Vector3 origin, out Vector3 forward, out Vector3 right, out Vector3 up, out float range))
            {
                return MinePlacementScratch;
            }

            Vector3 mainOrigin = origin;
            MinePlacementCandidate main;
            if (mainSnapshot.HasValue && mainSnapshot.Value.Valid)
            {
                MinePlacementSnapshot snapshot = mainSnapshot.Value;
                Quaternion rotation = forcedMainRotation ?? snapshot.Rotation;
                main = new MinePlacementCandidate(true, snapshot.Position, rotation, NormalizeMineSurfaceNormal(snapshot.Normal, rotation));
            }
            else if (!TryGetMinePlacementCandidate(deployer, mainOrigin, forward, range, forcedMainRotation, out main))
            {
                MinePlacementScratch.Add(new MinePlacementCandidate(false, mainOrigin + forward * Mathf.Min(range, 5f), Quaternion.identity, Vector3.zero));
                return MinePlacementScratch;
            }

            Quaternion surfaceRotation = main.Rotation;
            ToolCardRuntime.MineMultiTroubleLayoutMode layoutMode = GetMineMultiTroubleLayoutMode(RogueGameplayRuntime.GetPlayerId(owner));
            Vector3 surfaceNormal = NormalizeMineSurfaceNormal(main.Normal, surfaceRotation);
            Vector3 surfaceOffsetAxis = ResolveMineSurfaceOffsetAxis(right, up, surfaceRotation, surfaceNormal, layoutMode);
            for (int i = 0; i < totalCount; i++)
            {
                // Without the main slot, indices shift by one, so slot 0 maps to the next offset
                // and the main's slot is never produced.
                int offsetIndex = includeMain ? GetMineOffsetIndex(i) : GetMineOffsetIndex(i + 1);
                if (offsetIndex == 0 && includeMain)
                {
                    MinePlacementScratch.Add(main);
                    continue;
                }

                // For example, an offset index of 2 with MineMultiTroubleSpacing 0.5 puts the
                // candidate origin 1 unit from the main mine along the offset axis.
                Vector3 candidateOrigin = main.Position + surfaceOffsetAxis * (offsetIndex * MineMultiTroubleSpacing);
                if (TryGetSameSurfaceMinePlacementCandidate(deployer, candidateOrigin, surfaceNormal, surfaceRotation, out MinePlacementCandidate candidate))
                {
                    MinePlacementScratch.Add(candidate);
                }
                else
                {
                    // A failed projection is still added, as an invalid entry, so the list keeps
                    // one entry per slot. OnMinePlaced skips such entries.
                    MinePlacementScratch.Add(new MinePlacementCandidate(false, candidateOrigin, surfaceRotation, surfaceNormal));
                }
            }
            return MinePlacementScratch;
        }

        /// <summary>
        /// Always returns a valid snapshot that expires after MinePlacementSnapshotLifetime. It
        /// uses the projected main candidate first, then the placement indicator's position, and
        /// finally the deployer's own position with the fallback rotation.
        /// </summary>
        private static MinePlacementSnapshot BuildMinePlacementSnapshot(MineDeployerFirstPerson deployer, Player.PlayerAgent owner)
        {
            Quaternion fallbackRotation = ResolveMainMineRotation(deployer);
            if (TryGetMinePlacementBasis(deployer, owner, out Vector3 origin, out Vector3 forward, out _, out _, out float range) &&
                TryGetMinePlacementCandidate(deployer, origin, forward, range, fallbackRotation, out MinePlacementCandidate candidate))
            {
                return new MinePlacementSnapshot(true, candidate.Position, candidate.Rotation, candidate.Normal, Time.time + MinePlacementSnapshotLifetime);
            }

            try
            {
                ToolPlacementIndicator indicator = deployer.m_placementIndicator;
                if (indicator != null)
                {
                    return new MinePlacementSnapshot(true, indicator.transform.position, fallbackRotation, ResolveMineSurfaceNormal(fallbackRotation), Time.time + MinePlacementSnapshotLifetime);
                }
            }
            catch
            {
            }

            return new MinePlacementSnapshot(true, deployer.transform.position, fallbackRotation, ResolveMineSurfaceNormal(fallbackRotation), Time.time + MinePlacementSnapshotLifetime);
        }

        /// <summary>
        /// Uses the placement indicator's rotation first. Next it builds a rotation from the
        /// owner's forward and the last ray-hit normal, using world forward if there is no owner.
        /// Finally it uses the deployer's own rotation.
        /// </summary>
        private static Quaternion ResolveMainMineRotation(MineDeployerFirstPerson deployer)
        {
            try
            {
                ToolPlacementIndicator indicator = deployer.m_placementIndicator;
                if (indicator != null)
                {
                    return indicator.transform.rotation;
                }
            }
            catch
            {
            }

            try
            {
                if (deployer.m_hasRayHit)
                {
                    Vector3 forward = deployer.Owner != null ? deployer.Owner.transform.forward : Vector3.forward;
                    return GetMinePlacementRotation(forward, deployer.m_lastRayHit.normal);
                }
            }
            catch
            {
            }

            return deployer.transform.rotation;
        }

        /// <summary>
        /// The entry is removed even when it is invalid or expired, so a stale snapshot cannot be
        /// used by a later placement. The method returns true only for a valid snapshot whose
        /// ExpiresAt has not passed.
        /// </summary>
        private static bool TryConsumeMinePlacementSnapshot(MineDeployerFirstPerson deployer, out MinePlacementSnapshot snapshot)
        {
            int id = deployer.GetInstanceID();
            if (RecentMinePlacementSnapshots.TryGetValue(id, out snapshot))
            {
                RecentMinePlacementSnapshots.Remove(id);
                return snapshot.Valid && Time.time <= snapshot.ExpiresAt;
            }
            snapshot = default;
            return false;
        }
    }
}
