/*
 * Chooses, caches and re-checks the local player's sentry-drone target, builds and moves the drone
 * visuals around the player, and fires drone shots. Target search gathers living enemies inside
 * the sentry radius and keeps the four best by distance plus a facing penalty. It then spends
 * physics-query budget on linecasts and returns the first candidate that can be seen. The cached
 * target, its aim point, its two timers and a changed-target flag are shared static state:
 * ResolveCachedLocalSentryTarget reuses and refreshes them, and ClearCachedLocalSentryTarget
 * resets them. Drone visuals come from an asset-bundle prefab when that is enabled and light
 * enough, otherwise from two primitive cubes. Firing scales damage by card ownership, plays a
 * budgeted sound and applies tool damage directly when no projectile is launched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QualeTra.Core;
using Gear;
using Player;
using Enemies;
using Agents;
using SNetwork;
using AK;

namespace QualeTra.Runtime
{
    public static partial class ToolCardRuntime
    {
        /// <summary>
        /// Returns the local sentry target, preferring the cached one. A cached enemy that still
        /// passes the candidate checks is reused until the next search time. After that it is still
        /// kept if the retain window is open, if the physics budget refuses a query, or if a
        /// linecast still sees it. Otherwise a budgeted full search replaces it.
        /// </summary>
        private static Enemies.EnemyAgent ResolveCachedLocalSentryTarget(PlayerAgent player, float now)
        {
            // The radius is floored at 1 m, so a zero or negative setting still gives a 1 m
            // search, and it is squared to compare against sqrMagnitude without a square root.
            float runtimeRadius = Mathf.Max(1f, DesperateSentryRadius);
            float radiusSq = runtimeRadius * runtimeRadius;
            if (_cachedLocalSentryTarget != null &&
                IsSentryDroneTargetCandidate(player, _cachedLocalSentryTarget, radiusSq, out Vector3 cachedAim, out _))
            {
                _cachedLocalSentryAimPosition = cachedAim;
                // Before the search time the cached target is returned without spending any
                // physics query.
                if (now < _nextLocalSentryTargetSearchAt)
                    return _cachedLocalSentryTarget;

                // Short-circuit order matters: the linecast only runs once the retain window has
                // passed and a query has been granted. A refused budget counts as keeping the
                // target, not as losing it.
                if (now < _nextLocalSentryRetainLosAt || !KrpSelfBudgetRuntime.TryConsumePhysicsQueries(1, false) ||
                    CanSentryDroneSeeTarget(ResolveSentryDroneVisibilityOrigin(player, cachedAim), cachedAim, _cachedLocalSentryTarget))
                {
                    // Keeping the target renews both timers, so the next line-of-sight recheck is
                    // at least 0.75 s away.
                    _nextLocalSentryTargetSearchAt = now + DroneTargetSearchInterval;
                    _nextLocalSentryRetainLosAt = now + 0.75f;
                    return _cachedLocalSentryTarget;
                }
            }

            // Reached with no cache, with a cache that failed the candidate checks, or with line
            // of sight lost. Without budget the search is retried in 0.1 s. Only liveness is
            // checked here, so an alive but out-of-range cached enemy can still be returned until
            // a search runs.
            if (!KrpSelfBudgetRuntime.TryConsumePhysicsQueries(1, false))
            {
                _nextLocalSentryTargetSearchAt = now + 0.10f;
                return _cachedLocalSentryTarget != null && RogueGameplayRuntime.IsEnemyAlive(_cachedLocalSentryTarget)
                    ? _cachedLocalSentryTarget
                    : null;
            }

            // Enemy keys identify the target, and 0 stands for none, so going from no target to no
            // target does not raise the changed flag.
            ulong oldKey = _cachedLocalSentryTarget != null ? RogueGameplayRuntime.GetEnemyKey(_cachedLocalSentryTarget) : 0UL;
            Enemies.EnemyAgent found = FindSentryTarget(player);
            ulong newKey = found != null ? RogueGameplayRuntime.GetEnemyKey(found) : 0UL;
            _cachedLocalSentryTarget = found;
            _cachedLocalSentryAimPosition = found != null ? ResolveEnemyAimPositionFast(found) : (Vector3?)null;
            // The flag only accumulates here. No path in this method clears it, so several changes
            // between reads still leave it set.
            _localSentryTargetChanged |= oldKey != newKey;
            // A found target is searched again after DroneTargetSearchInterval, and an empty
            // result waits 0.6 s. With no target the retain window is zeroed.
            _nextLocalSentryTargetSearchAt = now + (_cachedLocalSentryTarget != null ? DroneTargetSearchInterval : 0.6f);
            _nextLocalSentryRetainLosAt = _cachedLocalSentryTarget != null ? now + 0.75f : 0f;
            return _cachedLocalSentryTarget;
        }

        /// <summary>
        /// Clears the cache when target is null or has the same enemy key as the cached target. A
        /// different enemy leaves the cache untouched, so killing an unrelated enemy does not drop
        /// the current lock.
        /// </summary>
        private static void ClearCachedLocalSentryTarget(Enemies.EnemyAgent target)
        {
            if (target != null && _cachedLocalSentryTarget != null &&
                RogueGameplayRuntime.GetEnemyKey(target) != RogueGameplayRuntime.GetEnemyKey(_cachedLocalSentryTarget))
                return;

            _cachedLocalSentryTarget = null;
            _cachedLocalSentryAimPosition = null;
            // Zeroed timers force a full search on the next ResolveCachedLocalSentryTarget call,
            // and the changed flag is set even if the cache was already empty.
            _nextLocalSentryTargetSearchAt = 0f;
            _nextLocalSentryRetainLosAt = 0f;
            _localSentryTargetChanged = true;
        }

        /// <summary>
        /// Grows or shrinks the list to desiredCount. New drones take their list index, full
        /// DesperateSentryAmmo and a seed from a static counter. Their first search time is
        /// staggered by 0.15 s per index, so the drone at index 2 first searches at now +
        /// DroneTargetSearchInterval + 0.3. Excess drones are removed from the end and their
        /// visuals are destroyed.
        /// </summary>
        private static void EnsureSentryDroneCount(List<SentryDroneState> drones, int desiredCount, float now, ulong ownerId)
        {
            while (drones.Count < desiredCount)
            {
                int index = drones.Count;
                drones.Add(new SentryDroneState(
                    CreateDroneVisual(index, ownerId),
                    DesperateSentryAmmo,
                    now + DroneTargetSearchInterval + index * 0.15f,
                    _nextDroneSeed++));
            }

            while (drones.Count > desiredCount)
            {
                SentryDroneState drone = drones[drones.Count - 1];
                if (drone.Visual != null)
                    UnityEngine.Object.Destroy(drone.Visual);

                drones.RemoveAt(drones.Count - 1);
            }
        }

        private static GameObject CreateDroneVisual(int index, ulong ownerId = 0UL)
        {
            // With the asset-bundle visual turned off, the primitive visual is built without
            // loading anything.
            if (!SentryDroneUseAssetBundleVisual)
                return CreateFallbackDroneVisual(index, ownerId);

            GameObject prefab = KrpAssetManager.LoadGameObject(SentryDroneVisualAssetId);
            if (prefab != null)
            {
                // Any exception while instantiating or decorating the prefab is logged and falls
                // through to the primitive visual, as does a null prefab.
                try
                {
                    if (ShouldUseFallbackForDronePrefab(prefab))
                        return CreateFallbackDroneVisual(index, ownerId);

                    GameObject visual = UnityEngine.Object.Instantiate(prefab);
                    // Names include the owner id only when it is non-zero, e.g. owner 7, index 1
                    // gives KRP_SentryDrone_7_1.
                    visual.name = ownerId == 0UL ? $"KRP_SentryDrone_{index}" : $"KRP_SentryDrone_{ownerId}_{index}";
                    visual.transform.localScale = Vector3.one * SentryDroneVisualScale;
                    // Runtime materials are applied before the light is added, so the added
                    // light's presence does not affect material colouring.
                    ApplySentryDroneRuntimeMaterials(visual);
                    EnsureDroneRuntimeLight(visual);
                    KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential: false);
                    return visual;
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[SentryDrone] Failed to instantiate AssetBundle visual; using fallback primitive visual.", ex);
                }
            }

            return CreateFallbackDroneVisual(index, ownerId);
        }

        /// <summary>
        /// Returns true, meaning use the primitive visual, when the prefab has more than 24
        /// renderers or more than 24 mesh filters, inactive children included. A prefab with 24 of
        /// each passes, and one with 25 renderers fails. An exception while counting also returns
        /// true.
        /// </summary>
        private static bool ShouldUseFallbackForDronePrefab(GameObject prefab)
        {
            try
            {
                int renderers = prefab.GetComponentsInChildren<Renderer>(true).Length;
                int meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true).Length;
                if (renderers <= 24 && meshFilters <= 24)
                    return false;

                RogueLogger.InfoRateLimited(
                    "SentryDroneHeavyPrefabFallback",
                    $"[SentryDrone] AssetBundle visual is too heavy for runtime shoulder drones. " +
                    $"Renderers={renderers}, MeshFilters={meshFilters}, using fallback visual.",
                    30f);
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    "SentryDronePrefabAuditFailed",
                    "[SentryDrone] Failed to audit AssetBundle visual; using fallback visual. " + ex.Message,
                    30f);
                return true;
            }
        }

        /// <summary>
        /// Builds a dark cube body with a thinner cube barrel offset along local +Z under one root,
        /// scaled by SentryDroneVisualScale, with a small blue light.
        /// </summary>
        private static GameObject CreateFallbackDroneVisual(int index, ulong ownerId = 0UL)
        {
            GameObject root = new GameObject(ownerId == 0UL ? $"KRP_SentryDrone_{index}" : $"KRP_SentryDrone_{ownerId}_{index}");
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localScale = new Vector3(0.16f, 0.07f, 0.22f);
            // The primitives' default colliders are destroyed, so the visual adds no colliders
            // that physics queries such as the sentry linecasts could hit.
            Collider bodyCollider = body.GetComponent<Collider>();
            if (bodyCollider != null)
                UnityEngine.Object.Destroy(bodyCollider);

            GameObject barrel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            barrel.name = "Barrel";
            barrel.transform.SetParent(root.transform, false);
            barrel.transform.localPosition = new Vector3(0f, -0.005f, 0.15f);
            barrel.transform.localScale = new Vector3(0.045f, 0.04f, 0.13f);
            Collider barrelCollider = barrel.GetComponent<Collider>();
            if (barrelCollider != null)
                UnityEngine.Object.Destroy(barrelCollider);

            root.name = ownerId == 0UL ? $"KRP_SentryDrone_{index}" : $"KRP_SentryDrone_{ownerId}_{index}";
            root.transform.localScale = Vector3.one * SentryDroneVisualScale;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                    continue;

                // Reading renderer.material gives each renderer its own material instance. The
                // body is tinted dark and every other renderer, here the barrel, light blue.
                renderer.material.color = renderer.gameObject == body
                    ? new Color(0.035f, 0.055f, 0.065f, 0.98f)
                    : new Color(0.18f, 0.68f, 1.0f, 0.96f);
            }

            Light light = root.AddComponent<Light>();
            light.color = new Color(0.2f, 0.72f, 1.0f, 1f);
            light.intensity = 0.55f;
            light.range = 1.5f;
            // Only the root is registered with the visual budget. This light is added directly
            // rather than through EnsureDroneRuntimeLight, so it is not registered separately.
            KrpVisualBudgetRuntime.RegisterVisualRoot(root, essential: false);
            return root;
        }

        /// <summary>
        /// Replaces every renderer's material, inactive ones included, with a new material whose
        /// colour and emission come from that renderer's GameObject name.
        /// </summary>
        private static void ApplySentryDroneRuntimeMaterials(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                    continue;

                (Color color, float emissionMultiplier) = ResolveSentryDroneColor(renderer.gameObject.name);
                renderer.material = CreateSentryDroneMaterial(color, emissionMultiplier);
            }
        }

        /// <summary>
        /// Rules are tried in order and the first match wins, so a part named "Barrel_Hazard" hits
        /// the hazard rule before the barrel rule and gets yellow with no emission. Matching is by
        /// substring, so a name such as "Shell" contains "hel" and gets the glowing blue. Names
        /// matching nothing get the dark default.
        /// </summary>
        private static (Color color, float emissionMultiplier) ResolveSentryDroneColor(string name)
        {
            if (NameContainsAny(name, "glow", "emission", "coil", "thruster inner", "hel"))
                return (new Color(0.18f, 0.62f, 1.0f, 0.98f), 1.85f);
            if (NameContainsAny(name, "red optic", "primary red"))
                return (new Color(1.0f, 0.05f, 0.02f, 0.98f), 1.75f);
            if (NameContainsAny(name, "amber", "secondary"))
                return (new Color(1.0f, 0.48f, 0.06f, 0.98f), 1.55f);
            if (NameContainsAny(name, "hazard", "yellow", "handle"))
                return (new Color(0.74f, 0.58f, 0.15f, 0.98f), 0f);
            if (NameContainsAny(name, "battery", "olive"))
                return (new Color(0.16f, 0.18f, 0.12f, 0.98f), 0f);
            if (NameContainsAny(name, "cable", "rubber", "polymer", "sensor", "receiver"))
                return (new Color(0.025f, 0.030f, 0.032f, 0.98f), 0f);
            if (NameContainsAny(name, "bolt", "axle", "muzzle", "barrel", "rail"))
                return (new Color(0.18f, 0.19f, 0.18f, 0.98f), 0f);
            return (new Color(0.055f, 0.066f, 0.065f, 0.98f), 0f);
        }

        /// <summary>
        /// Case-insensitive substring test. A null or empty name never matches, and null or empty
        /// tokens are skipped rather than matching everything.
        /// </summary>
        private static bool NameContainsAny(string name, params string[] tokens)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (!string.IsNullOrEmpty(token) && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static Material CreateSentryDroneMaterial(Color color, float emissionMultiplier)
        {
            // Tries three built-in shaders in turn and takes the first that is found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            Material material = new Material(shader);
            material.color = color;
            // Colour is also written to the named properties when the shader has them, since
            // different shaders read colour from different properties.
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", color);
            // Emission is set only for positive multipliers, scaling the colour, e.g. blue (0.18,
            // 0.62, 1.0) × 1.85 gives (0.333, 1.147, 1.85).
            if (emissionMultiplier > 0f && material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", color * emissionMultiplier);
            return material;
        }

        private static void EnsureDroneRuntimeLight(GameObject root)
        {
            // A prefab that already has a Light anywhere in its hierarchy, inactive included, gets
            // no extra light.
            if (root.GetComponentInChildren<Light>(true) != null)
                return;

            Light light = root.AddComponent<Light>();
            light.color = new Color(0.2f, 0.72f, 1.0f, 1f);
            light.intensity = 0.45f;
            light.range = 1.35f;
            KrpVisualBudgetRuntime.RegisterLight(light, essential: false);
        }

        /// <summary>
        /// Eases the drone toward a point beside the player and turns it toward the target, or
        /// toward the player's facing when no target is given. The variable named right actually
        /// holds the player's flattened forward, and local, the cross of up with it, points to the
        /// player's right.
        /// </summary>
        private static void UpdateDroneVisual(
            PlayerAgent player,
            SentryDroneState drone,
            int index,
            int count,
            Vector3? targetPosition,
            float now)
        {
            if (drone.Visual == null)
                return;

            Vector3 right = player.transform != null ? player.transform.forward : Vector3.forward;
            right.y = 0f;
            // A forward pointing almost straight up or down flattens to near zero, so world
            // forward is used instead to keep the normalisation valid.
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.forward;

            right.Normalize();
            Vector3 local = Vector3.Cross(Vector3.up, right).normalized;
            if (local.sqrMagnitude < 0.001f && player.transform != null)
                local = player.transform.right;

            // A new orbit slot is picked on its timer, or at once when the offset is near zero, as
            // it is before the first pick.
            if (now >= drone.NextOrbitRetargetAt || drone.OrbitLocalOffset.sqrMagnitude < 0.1f)
                RetargetDroneOrbit(drone, index, count, now);

            Vector3 desired = player.Position + Vector3.up * drone.OrbitHeight
                + local * drone.OrbitLocalOffset.x
                + right * drone.OrbitLocalOffset.z;
            // Lerping by deltaTime × 2.5 closes about 4% of the remaining gap per frame at 60 fps,
            // so the drone trails the player smoothly. The rotation factor of 12 closes about 20%
            // per frame.
            drone.Visual.transform.position = Vector3.Lerp(
                drone.Visual.transform.position,
                desired,
                Mathf.Clamp01(Time.deltaTime * 2.5f));

            Vector3 lookDirection = targetPosition.HasValue
                ? targetPosition.Value - drone.Visual.transform.position
                : right;
            if (lookDirection.sqrMagnitude > 0.001f)
            {
                drone.Visual.transform.rotation = Quaternion.Slerp(
                    drone.Visual.transform.rotation,
                    Quaternion.LookRotation(lookDirection.normalized, Vector3.up),
                    Mathf.Clamp01(Time.deltaTime * 12f));
            }
        }

        /// <summary>
        /// Picks a new orbit offset, height and retarget time. The side flips with the parity of
        /// seed + index + the 5-second block of now, so a drone changes sides between blocks.
        /// </summary>
        private static void RetargetDroneOrbit(SentryDroneState drone, int index, int count, float now)
        {
            // Spreads multiple drones by 120° divided by the count, e.g. three drones step 40°
            // apart, so index 1 centres on 98° before jitter.
            float slotSpacing = count > 1 ? 120f / Mathf.Max(1, count) : 0f;
            float side = ((drone.Seed + index + Mathf.FloorToInt(now / 5f)) & 1) == 0 ? 1f : -1f;
            float angleDeg = side * (58f + slotSpacing * index) + UnityEngine.Random.Range(-18f, 18f);
            // Clamping to ±82° keeps cos positive, so the offset lies on the player's forward
            // side. The dead-zone check then pushes angles too close to straight ahead out to the
            // dead-zone edge.
            angleDeg = Mathf.Clamp(angleDeg, -82f, 82f);
            if (Mathf.Abs(angleDeg) < DroneOrbitFrontDeadZoneDegrees)
                angleDeg = side * DroneOrbitFrontDeadZoneDegrees;
            float angle = angleDeg * Mathf.Deg2Rad;
            float horizontal = UnityEngine.Random.Range(1f, 3f);
            // Example: angle 60° with horizontal 2 gives about 1.73 m sideways and 1.0 m along
            // forward.
            float sideOffset = Mathf.Sin(angle) * horizontal;
            float backOffset = Mathf.Cos(angle) * horizontal;
            drone.OrbitLocalOffset = new Vector3(sideOffset, 0f, backOffset);
            drone.OrbitHeight = UnityEngine.Random.Range(1.05f, 1.85f);
            drone.NextOrbitRetargetAt = now + UnityEngine.Random.Range(4.25f, 6.25f);
        }

        /// <summary>
        /// Refills the shared SentryTargetCandidates list with at most four candidates sorted by
        /// score, then linecasts in score order and returns the first visible enemy. It returns
        /// null when none is seen or no query budget is granted.
        /// </summary>
        private static Enemies.EnemyAgent FindSentryTarget(PlayerAgent player)
        {
            SentryTargetCandidates.Clear();
            float runtimeRadius = Mathf.Max(1f, DesperateSentryRadius);
            float radiusSq = runtimeRadius * runtimeRadius;
            Vector3 detectionForward = ResolveSentryDroneDetectionForward(player);
            foreach (Enemies.EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, runtimeRadius))
            {
                if (TryBuildSentryTargetCandidate(player, enemy, radiusSq, detectionForward, out SentryTargetCandidate candidate))
                    InsertSentryTargetCandidate(candidate);
            }

            // The number of linecasts is whatever the budget grants, up to min(4, candidates), so
            // a partial grant checks only the best few candidates.
            int los = KrpSelfBudgetRuntime.ClaimPhysicsQueries(Math.Min(4, SentryTargetCandidates.Count));
            for (int i = 0; i < los; i++)
            {
                SentryTargetCandidate candidate = SentryTargetCandidates[i];
                if (CanSentryDroneSeeTarget(ResolveSentryDroneVisibilityOrigin(player, candidate.AimPosition), candidate.AimPosition, candidate.Enemy))
                    return candidate.Enemy;
            }

            return null;
        }

        /// <summary>
        /// Scores a valid enemy as its distance plus 8 × (1 − cosine to the detection forward). The
        /// penalty is 0 straight ahead, 8 at 90° and 16 directly behind. An enemy 10 m ahead (score
        /// 10) therefore beats one 6 m behind (score 22). Lower scores are better.
        /// </summary>
        private static bool TryBuildSentryTargetCandidate(
            PlayerAgent player,
            Enemies.EnemyAgent enemy,
            float radiusSq,
            Vector3 detectionForward,
            out SentryTargetCandidate candidate)
        {
            candidate = default;
            if (!IsSentryDroneTargetCandidate(player, enemy, radiusSq, out Vector3 targetPosition, out float distanceSq))
                return false;

            Vector3 origin = player.Position + Vector3.up * 1.45f;
            Vector3 toTarget = targetPosition - origin;
            float directionPenalty = 1f;
            // With a degenerate direction the penalty stays at 1, the same as an enemy at 90°.
            if (toTarget.sqrMagnitude > 0.0001f && detectionForward.sqrMagnitude > 0.0001f)
                directionPenalty = 1f - Mathf.Clamp(Vector3.Dot(detectionForward.normalized, toTarget.normalized), -1f, 1f);

            float score = Mathf.Sqrt(distanceSq) + directionPenalty * 8f;
            candidate = new SentryTargetCandidate(enemy, targetPosition, score);
            return true;
        }

        /// <summary>
        /// Shared filter for search, retention and validation. It rejects a dead or missing player,
        /// a dead, inactive or scout enemy, anything beyond the radius measured between agent
        /// positions, and an aim point at the world origin, which is treated as unresolved.
        /// </summary>
        private static bool IsSentryDroneTargetCandidate(
            PlayerAgent player,
            Enemies.EnemyAgent enemy,
            float radiusSq,
            out Vector3 targetPosition,
            out float distanceSq)
        {
            targetPosition = Vector3.zero;
            distanceSq = float.MaxValue;
            if (player == null || !player.Alive || enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) ||
                !RogueGameplayRuntime.IsActiveEnemy(enemy) || IsSentryDroneScoutTarget(enemy))
                return false;

            distanceSq = (enemy.Position - player.Position).sqrMagnitude;
            if (distanceSq > radiusSq)
                return false;

            targetPosition = ResolveEnemyAimPositionFast(enemy);
            return targetPosition.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Insertion step of a bounded sorted list. It walks back past higher scores, skips
        /// candidates that would land at index 4 or later, and trims the list back to four. The
        /// comparison is strict, so on equal scores the earlier enemy stays ahead.
        /// </summary>
        private static void InsertSentryTargetCandidate(SentryTargetCandidate candidate)
        {
            int insertAt = SentryTargetCandidates.Count;
            while (insertAt > 0 && candidate.Score < SentryTargetCandidates[insertAt - 1].Score)
                insertAt--;
            if (insertAt >= 4)
                return;
            SentryTargetCandidates.Insert(insertAt, candidate);
            if (SentryTargetCandidates.Count > 4)
                SentryTargetCandidates.RemoveAt(SentryTargetCandidates.Count - 1);
        }

        /// <summary>
        /// Uses camera forward, then body forward, then world forward. Exceptions from either
        /// source are swallowed so the search still gets a direction.
        /// </summary>
        private static Vector3 ResolveSentryDroneDetectionForward(PlayerAgent player)
        {
            try
            {
                if (player.FPSCamera != null && player.FPSCamera.Forward.sqrMagnitude > 0.0001f)
                    return player.FPSCamera.Forward.normalized;
            }
            catch
            {
            }

            try
            {
                if (player.transform != null && player.transform.forward.sqrMagnitude > 0.0001f)
                    return player.transform.forward.normalized;
            }
            catch
            {
            }

            return Vector3.forward;
        }

        private static bool IsValidSentryDroneTarget(PlayerAgent player, Enemies.EnemyAgent enemy, Vector3? originOverride)
            => IsValidSentryDroneTarget(player, enemy, originOverride, usePreciseAim: true);

        /// <summary>
        /// Unlike the cached path, this uses the precise aim position when asked and returns false
        /// when the physics budget refuses the query.
        /// </summary>
        private static bool IsValidSentryDroneTarget(PlayerAgent player, Enemies.EnemyAgent enemy, Vector3? originOverride, bool usePreciseAim)
        {
            float runtimeRadius = Mathf.Max(1f, DesperateSentryRadius);
            if (!IsSentryDroneTargetCandidate(player, enemy, runtimeRadius * runtimeRadius, out Vector3 target, out _))
                return false;

            if (usePreciseAim)
                target = ResolveEnemyAimPosition(enemy);
            // An explicit origin, such as a muzzle, replaces the default eye-height origin.
            Vector3 origin = originOverride ?? ResolveSentryDroneVisibilityOrigin(player, target);
            return KrpSelfBudgetRuntime.TryConsumePhysicsQueries(1, essential: false) && CanSentryDroneSeeTarget(origin, target, enemy);
        }

        private static Vector3 ResolveSentryDroneVisibilityOrigin(PlayerAgent player, Vector3 targetPosition)
        {
            // Starts 1.45 m above the player position and, when the target is not almost on top of
            // it, steps 0.35 m toward the target.
            Vector3 origin = player.Position + Vector3.up * 1.45f;
            try
            {
                Vector3 toTarget = targetPosition - origin;
                if (toTarget.sqrMagnitude > 0.001f)
                    origin += toTarget.normalized * 0.35f;
            }
            catch
            {
            }
            return origin;
        }

        /// <summary>
        /// No hit on the world mask means clear sight. A hit counts only when the collider belongs
        /// to the target itself, so another enemy or any geometry in between blocks the shot.
        /// </summary>
        private static bool CanSentryDroneSeeTarget(Vector3 origin, Vector3 targetPosition, Enemies.EnemyAgent enemy)
        {
            if (targetPosition.sqrMagnitude <= 0.0001f)
                return false;

            Vector3 direction = targetPosition - origin;
            if (direction.sqrMagnitude <= 0.0001f)
                return false;

            if (!Physics.Linecast(origin, targetPosition, out RaycastHit hit, GetSentryDroneWorldMask(), QueryTriggerInteraction.Ignore))
                return true;

            return IsSentryDroneTargetCollider(hit.collider, enemy);
        }

        /// <summary>
        /// The mask is built once from named layers and cached. If none of the names resolve, every
        /// layer (-1) is returned while the cache stays 0, so the lookup is retried on the next
        /// call.
        /// </summary>
        private static int GetSentryDroneWorldMask()
        {
            if (_sentryDroneWorldMask != 0)
                return _sentryDroneWorldMask;

            _sentryDroneWorldMask = LayerMask.GetMask(
                "Default",
                "Default_NoGraph",
                "Default_BlockGraph",
                "Dynamic",
                "ProjectileBlocker");

            if (_sentryDroneWorldMask == 0)
                return -1;

            return _sentryDroneWorldMask;
        }

        /// <summary>
        /// Matches a hit collider to the target by enemy key. It first checks for a parent
        /// EnemyAgent, then follows the collider's ColliderMaterial or IDamageable to its base
        /// agent. Exceptions in either step mean no match.
        /// </summary>
        private static bool IsSentryDroneTargetCollider(Collider collider, Enemies.EnemyAgent target)
        {
            if (collider == null || target == null)
                return false;

            try
            {
                Enemies.EnemyAgent enemy = collider.GetComponentInParent<Enemies.EnemyAgent>();
                if (enemy != null && RogueGameplayRuntime.GetEnemyKey(enemy) == RogueGameplayRuntime.GetEnemyKey(target))
                    return true;
            }
            catch
            {
            }

            try
            {
                ColliderMaterial colliderMaterial = collider.GetComponent<ColliderMaterial>() ?? collider.GetComponentInParent<ColliderMaterial>();
                IDamageable damageable = colliderMaterial?.Damageable ?? collider.GetComponent<IDamageable>();
                IDamageable baseDamageable = damageable?.GetBaseDamagable();
                Agents.Agent agent = baseDamageable?.GetBaseAgent() ?? damageable?.GetBaseAgent();
                return agent is Enemies.EnemyAgent enemy &&
                       RogueGameplayRuntime.GetEnemyKey(enemy) == RogueGameplayRuntime.GetEnemyKey(target);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scouts are excluded from targeting. A fixed set of enemy data IDs matches without a
        /// lookup, then the data block name, then the GameObject name, each tested for "Scout"
        /// case-insensitively.
        /// </summary>
        private static bool IsSentryDroneScoutTarget(Enemies.EnemyAgent enemy)
        {
            if (enemy == null)
                return false;

            uint enemyDataId = enemy.EnemyDataID;
            if (enemyDataId == 20 ||
                enemyDataId == 40 ||
                enemyDataId == 41 ||
                enemyDataId == 54 ||
                enemyDataId == 56)
            {
                return true;
            }

            try
            {
                GameData.EnemyDataBlock block = GameData.GameDataBlockBase<GameData.EnemyDataBlock>.GetBlock(enemyDataId);
                if (block != null && !string.IsNullOrEmpty(block.name) &&
                    block.name.IndexOf("Scout", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                string objectName = enemy.gameObject != null ? enemy.gameObject.name : string.Empty;
                return !string.IsNullOrEmpty(objectName) &&
                       objectName.IndexOf("Scout", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Seconds between shots: DesperateSentryInterval for an owner of that card, otherwise 1 s.
        /// SentryOverload divides this by 1 + its percent, so 1 s at 0.5 becomes about 0.667 s. The
        /// result is floored at 0.05 s.
        /// </summary>
        private static float ResolveSentryDroneInterval(PlayerAgent owner)
        {
            float baseInterval = DesperateSentryActive && IsCardOwner("DesperateSentry", owner) ? DesperateSentryInterval : 1f;
            if (SentryOverloadActive && IsCardOwner("SentryOverload", owner))
                baseInterval /= 1f + SentryOverloadFireRatePercent;

            return Mathf.Max(0.05f, baseInterval);
        }

        /// <summary>
        /// Records the drone's current target key. A null target resets it, and the same key does
        /// nothing. A new target plays the lock sound at most once per second per drone, at the
        /// drone's position, or at the enemy's aim point when the drone has no visual.
        /// </summary>
        private static void NotifyDroneTargetChanged(SentryDroneState drone, Enemies.EnemyAgent target, float now, bool playSound)
        {
            ulong key = target != null ? RogueGameplayRuntime.GetEnemyKey(target) : 0UL;
            if (key == 0UL || key == drone.LastTargetKey)
            {
                if (key == 0UL)
                    drone.LastTargetKey = 0UL;
                return;
            }

            drone.LastTargetKey = key;
            if (!playSound || now < drone.NextTargetLockSoundAt)
                return;

            drone.NextTargetLockSoundAt = now + 1f;
            PlayDroneTargetLockSound(drone.Visual != null ? drone.Visual.transform.position : ResolveEnemyAimPosition(target));
        }

        private static void PlayDroneFireSound(Vector3 position)
        {
            PlayDroneSound(DroneFireSoundEvent, position, "fire");
        }

        private static void PlayDroneTargetLockSound(Vector3 position)
        {
            PlayDroneSound(DroneTargetLockSoundEvent, position, "target-lock");
        }

        /// <summary>
        /// Each sound must pass the audio budget first. Posting failures are logged at most every 5
        /// s per reason and event pair.
        /// </summary>
        private static void PlayDroneSound(string soundEvent, Vector3 position, string reason)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio(soundEvent, 0.06f, essential: false))
                return;

            try
            {
                CellSound.Post(soundEvent, position);
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("SentryDroneSound:" + reason + ":" + soundEvent,
                    "[SentryDrone] Failed to play " + reason + " sound event '" + soundEvent + "': " + ex.Message, 5f);
            }
        }

        /// <summary>
        /// Floors damage at 0.1 and applies the SentryOverload bonus, e.g. 10 at 0.25 becomes 12.5.
        /// Only shots flagged countForGrenade count toward ExcessiveCharge for its owner.
        /// </summary>
        private static void FireSentryShot(PlayerAgent owner, Enemies.EnemyAgent enemy, float baseDamage, bool countForGrenade, string reason, Vector3? muzzlePosition = null)
        {
            float damage = Mathf.Max(0.1f, baseDamage);
            if (SentryOverloadActive && IsCardOwner("SentryOverload", owner))
                damage *= 1f + SentryOverloadDamagePercent;

            Vector3 target = ResolveEnemyAimPosition(enemy);
            float weaponDamage = damage * 0f;
            if (countForGrenade && ExcessiveChargeActive && IsCardOwner("ExcessiveCharge", owner))
                CountSentryShot(owner, target, muzzlePosition, reason);

            // The fire sound plays before launch, so it is heard whether a projectile launches or
            // direct damage is used.
            PlayDroneFireSound(muzzlePosition ?? ResolveFallbackSentryProjectileStart(owner, target));
            if (LaunchSentryProjectile(owner, enemy, damage, weaponDamage, reason, muzzlePosition))
                return;

            // Reached only when no projectile was launched. Damage is applied at once with a fresh
            // damage search id.
            ApplyToolDamage(owner, enemy, damage, weaponDamage, NextDroneProjectileDamageSearchId(), reason);
        }
    }
}
