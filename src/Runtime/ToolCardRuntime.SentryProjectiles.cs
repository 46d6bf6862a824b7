/*
 * Turns sentry drone shots and Excessive Charge shells into timed projectiles, moves their visuals
 * each tick and applies damage or an area explosion when they arrive. The Launch methods add
 * entries to the shared SentryProjectiles list, TickSentryProjectiles resolves the entries whose
 * arrival or expiry time has passed, and DestroySentryProjectiles flushes the whole list at once.
 * Projectile visuals are kept in two capped pools, one per shell kind, and share four lazily
 * created materials, which ClearSentryProjectileVisualPool destroys. Enemy aim points are held in
 * a short-lived cache keyed by enemy key, and CountSentryShot keeps a per-owner shot counter that
 * sets off an overcharged shell.
 */
using BepInEx.Unity.IL2CPP.Utils.Collections;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using QualeTra.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class ToolCardRuntime
    {
        /// <summary>
        /// Counts one sentry shot toward Excessive Charge, and only while the card is active and
        /// owned by this player. When the count reaches ExcessiveChargeShotsRequired it sends an
        /// explosive shell toward targetPosition. If the shell cannot be launched, the explosion
        /// happens at once at the target instead.
        /// </summary>
        private static void CountSentryShot(Player.PlayerAgent owner, Vector3 targetPosition, Vector3? muzzlePosition = null, string source = "Sentry")
        {
            if (!ExcessiveChargeActive || owner == null || !IsCardOwner("ExcessiveCharge", owner))
            {
                return;
            }

            ulong ownerId = RogueGameplayRuntime.GetPlayerId(owner);
            // A player id of 0 is replaced by a key built from the Unity instance id plus a fixed
            // offset, so such owners still get their own counter slot.
            if (ownerId == 0)
            {
                ownerId = (ulong)Math.Abs(owner.GetInstanceID()) + 2000000UL;
            }

            if (!SentryShotCounts.TryGetValue(ownerId, out int count))
            {
                count = 0;
            }

            // Worked case: with ExcessiveChargeShotsRequired at 3, shots one and two are stored as
            // 1 and 2, and the third reaches 3, so it falls through to the launch path.
            count++;
            if (count < ExcessiveChargeShotsRequired)
            {
                SentryShotCounts[ownerId] = count;
                RogueLogger.InfoRateLimited($"ExcessiveCharge:Count:{ownerId}", $"[ExcessiveCharge] Counted sentry shot {count}/{ExcessiveChargeShotsRequired} from {source}.", MinePlacementSnapshotLifetime);
                return;
            }

            // The counter is reset before the launch is tried, so the shot is spent even when the
            // launch fails and the fallback explosion is used.
            SentryShotCounts[ownerId] = 0;
            if (LaunchExcessiveChargeProjectile(owner, targetPosition, muzzlePosition))
            {
                RogueLogger.InfoRateLimited($"ExcessiveCharge:Launch:{ownerId}", $"[ExcessiveCharge] Launched overcharged shell from {source}. Damage={ExcessiveChargeDamage:0.#}, radius={ExcessiveChargeRadius:0.#}m.", 0.5f);
                return;
            }

            // The fallback passes a stagger multiplier of 0 to ExplodeAt, so the immediate
            // detonation deals health damage only. That matches the 0 stagger the launched shell
            // carries.
            int affected = ExplodeAt(owner, targetPosition, ExcessiveChargeRadius, ExcessiveChargeDamage, "ExcessiveCharge", 0f);
            SpawnExcessiveChargeExplosionFeedback(targetPosition, ExcessiveChargeRadius);
            RogueLogger.InfoRateLimited($"ExcessiveCharge:{RogueGameplayRuntime.GetPlayerId(owner)}", $"[ExcessiveCharge] Fallback detonation. Affected={affected}, damage={ExcessiveChargeDamage:0.#}, radius={ExcessiveChargeRadius:0.#}m.", 0.5f);
        }

        /// <summary>
        /// Stagger damage is a scaled copy of damage, and a negative multiplier is floored to 0.
        /// For example, damage 80 with multiplier 0.5 gives 40 stagger.
        /// </summary>
        private static int ExplodeAt(Player.PlayerAgent owner, Vector3 center, float radius, float damage, string reason, float staggerMultiplier = 1f)
        {
            float staggerDamage = damage * Mathf.Max(0f, staggerMultiplier);
            return RogueGameplayRuntime.ApplyToolExplosionDamage(owner, center, radius, damage, staggerDamage, 0, reason);
        }

        /// <summary>
        /// Queues a homing-free shot toward the enemy's aim point and returns false for a null
        /// owner, a null enemy or a dead enemy. The damage is not dealt here. TickSentryProjectiles
        /// deals it once the travel time has passed. The entry is queued even when no visual could
        /// be created, so the hit still lands without anything being drawn.
        /// </summary>
        private static bool LaunchSentryProjectile(Player.PlayerAgent owner, Enemies.EnemyAgent enemy, float damage, float staggerDamage, string reason, Vector3? muzzlePosition)
        {
            if (owner == null || enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                return false;
            }

            try
            {
                // Without a muzzle, the shot starts 1.45 units above the owner and 0.35 along the
                // owner's facing, not along the line to the target.
                Vector3 start = muzzlePosition ?? (owner.Position + Vector3.up * 1.45f + owner.transform.forward * 0.35f);
                Vector3 target = ResolveEnemyAimPosition(enemy);
                Vector3 direction = target - start;
                // A start and target that almost coincide would give a zero vector that
                // LookRotation cannot use, so the owner's facing stands in.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = owner.transform.forward;
                }

                direction.Normalize();
                // Worked case: 12 units at a DroneProjectileSpeed of 40 takes 0.3 s. Very close
                // shots still take 0.05 s, and long shots are capped at 0.75 s, so the visual
                // flies faster instead of arriving later.
                float travelTime = Mathf.Clamp(Vector3.Distance(start, target) / DroneProjectileSpeed, 0.05f, 0.75f);
                Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
                float now = Time.time;
                GameObject visual = CreateDroneProjectileVisual(start, rotation);
                // ExpiresAt is set MinePlacementSnapshotLifetime after launch.
                // TickSentryProjectiles applies the hit at ApplyAt or ExpiresAt, whichever comes
                // first. Explodes is false with radius 0, which also sends the visual back to the
                // drone pool.
                SentryProjectiles.Add(new SentryProjectileState(
                    owner,
                    enemy,
                    damage,
                    staggerDamage,
                    start,
                    target,
                    visual,
                    now,
                    now + travelTime,
                    now + MinePlacementSnapshotLifetime,
                    reason,
                    false,
                    0f));
                return true;
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[SentryDrone] Failed to launch visual projectile.", ex);
                return false;
            }
        }
        /// <summary>
        /// Queues an overcharged shell aimed at a fixed point rather than at an enemy. It carries
        /// no target, no stagger and the Explodes flag, so on arrival it detonates at
        /// targetPosition even if nothing is there any more.
        /// </summary>
        private static bool LaunchExcessiveChargeProjectile(Player.PlayerAgent owner, Vector3 targetPosition, Vector3? muzzlePosition)
        {
            if (owner == null)
            {
                return false;
            }

            try
            {
                Vector3 start = muzzlePosition ?? ResolveFallbackSentryProjectileStart(owner, targetPosition);
                Vector3 direction = targetPosition - start;
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = owner.transform.forward;
                }

                // This second check covers an owner transform whose forward vector is itself near
                // zero, so LookRotation always gets a usable direction.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector3.forward;
                }

                direction.Normalize();
                // Flight time has a 0.08 s floor and an ExcessiveChargeMaxFlightSeconds cap.
                // ExpiresAt is 0.35 s past arrival, so ApplyAt normally triggers the detonation
                // first.
                float travelTime = Mathf.Clamp(Vector3.Distance(start, targetPosition) / ExcessiveChargeProjectileSpeed, 0.08f, ExcessiveChargeMaxFlightSeconds);
                Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
                float now = Time.time;
                GameObject visual = CreateExcessiveChargeProjectileVisual(start, rotation);
                SentryProjectiles.Add(new SentryProjectileState(
                    owner,
                    null,
                    ExcessiveChargeDamage,
                    0f,
                    start,
                    targetPosition,
                    visual,
                    now,
                    now + travelTime,
                    now + travelTime + 0.35f,
                    "ExcessiveCharge",
                    true,
                    ExcessiveChargeRadius));
                return true;
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[ExcessiveCharge] Failed to launch overcharged shell.", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds or reuses the glowing sphere-and-trail visual for drone shots and returns null
        /// when the visual budget refuses it or creation fails. The callers accept null and still
        /// queue the shot.
        /// </summary>
        private static GameObject CreateDroneProjectileVisual(Vector3 start, Quaternion rotation)
        {
            // The budget is charged before the pool is checked, so a reused visual also counts
            // against it.
            if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1))
            {
                return null;
            }

            try
            {
                // A pooled visual already has its parts and materials, so building a new one is
                // skipped entirely.
                GameObject reused = RentProjectileVisual(DroneProjectileVisualPool, start, rotation);
                if (reused != null)
                {
                    return reused;
                }

                GameObject root = new GameObject("KRP_SentryDroneProjectile");
                root.transform.position = start;
                root.transform.rotation = rotation;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                core.name = "Core";
                core.transform.SetParent(root.transform, false);
                core.transform.localPosition = Vector3.zero;
                // The core's scale reuses MineSameSurfacePlaneTolerance and
                // EnemyAimPositionCacheSeconds, so changing either constant also reshapes this
                // sphere.
                core.transform.localScale = new Vector3(MineSameSurfacePlaneTolerance, MineSameSurfacePlaneTolerance, EnemyAimPositionCacheSeconds);

                // The collider that comes with the primitive is removed so the visual has no
                // physical presence in the scene.
                Collider coreCollider = core.GetComponent<Collider>();
                if (coreCollider != null)
                {
                    UnityEngine.Object.Destroy(coreCollider);
                }

                Renderer coreRenderer = core.GetComponent<Renderer>();
                if (coreRenderer != null)
                {
                    // A single material is created on first use and shared by every drone core. It
                    // lives until ClearSentryProjectileVisualPool destroys it and clears the
                    // field.
                    if (s_droneProjectileCoreMaterial == null)
                    {
                        s_droneProjectileCoreMaterial = CreateProjectileMaterial(coreRenderer.sharedMaterial, new Color(0.20f, 0.72f, 1.00f, 0.95f), new Color(0.20f, 0.72f, 1.00f, 1f) * 1.8f);
                    }

                    coreRenderer.sharedMaterial = s_droneProjectileCoreMaterial;
                }

                TrailRenderer trail = root.AddComponent<TrailRenderer>();
                // The trail length also uses EnemyAimPositionCacheSeconds, so it is tied to the
                // aim cache lifetime.
                trail.time = EnemyAimPositionCacheSeconds;
                trail.minVertexDistance = MinePlacementNormalOffset;
                trail.widthMultiplier = 0.045f;
                trail.startColor = new Color(0.20f, 0.72f, 1.00f, 0.9f);
                trail.endColor = new Color(0.20f, 0.72f, 1.00f, 0.0f);
                // If the Sprites/Default shader cannot be found or the material fails, the error
                // is swallowed and the visual is still returned, just without a trail material.
                try
                {
                    if (s_droneProjectileTrailMaterial == null)
                    {
                        s_droneProjectileTrailMaterial = new Material(Shader.Find("Sprites/Default"));
                    }
                    trail.sharedMaterial = s_droneProjectileTrailMaterial;
                }
                catch { }
                Light glow = root.AddComponent<Light>();
                glow.color = new Color(0.20f, 0.72f, 1.00f, 1f);
                glow.intensity = 0.85f;
                glow.range = 2.0f;
                // New visuals are registered with the visual budget here. RentProjectileVisual
                // registers reused ones again, so both paths end up registered.
                KrpVisualBudgetRuntime.RegisterVisualRoot(root, false);
                return root;
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[SentryDrone] Failed to create visual projectile.", ex);
                return null;
            }
        }

        /// <summary>
        /// Same build steps as the drone visual, with a larger orange core, a longer and wider
        /// trail and a stronger light. It draws on ExcessiveProjectileVisualPool and its own cached
        /// materials.
        /// </summary>
        private static GameObject CreateExcessiveChargeProjectileVisual(Vector3 start, Quaternion rotation)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1))
            {
                return null;
            }

            try
            {
                GameObject reused = RentProjectileVisual(ExcessiveProjectileVisualPool, start, rotation);
                if (reused != null)
                {
                    return reused;
                }

                GameObject root = new GameObject("KRP_ExcessiveChargeProjectile");
                root.transform.position = start;
                root.transform.rotation = rotation;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                core.name = "OverchargedCore";
                core.transform.SetParent(root.transform, false);
                core.transform.localPosition = Vector3.zero;
                core.transform.localScale = new Vector3(0.22f, 0.22f, 0.32f);

                Collider coreCollider = core.GetComponent<Collider>();
                if (coreCollider != null)
                {
                    UnityEngine.Object.Destroy(coreCollider);
                }

                Renderer coreRenderer = core.GetComponent<Renderer>();
                if (coreRenderer != null)
                {
                    if (s_excessiveProjectileCoreMaterial == null)
                    {
                        s_excessiveProjectileCoreMaterial = CreateProjectileMaterial(coreRenderer.sharedMaterial, new Color(1f, 0.28f, 0.04f, 0.98f), new Color(1f, 0.20f, 0.02f, 1f) * 2.4f);
                    }
                    coreRenderer.sharedMaterial = s_excessiveProjectileCoreMaterial;
                }

                TrailRenderer trail = root.AddComponent<TrailRenderer>();
                trail.time = 0.28f;
                trail.minVertexDistance = 0.035f;
                trail.widthMultiplier = 0.08f;
                trail.startColor = new Color(1f, 0.32f, 0.04f, 0.95f);
                // The end colour's green channel and the glow's blue channel both reuse
                // MinePlacementNormalOffset, so that constant affects this tint.
                trail.endColor = new Color(1f, MinePlacementNormalOffset, 0f, 0f);
                try
                {
                    if (s_excessiveProjectileTrailMaterial == null)
                    {
                        s_excessiveProjectileTrailMaterial = new Material(Shader.Find("Sprites/Default"));
                    }
                    trail.sharedMaterial = s_excessiveProjectileTrailMaterial;
                }
                catch { }
                Light glow = root.AddComponent<Light>();
                glow.color = new Color(1f, 0.22f, MinePlacementNormalOffset, 1f);
                glow.intensity = 1.35f;
                glow.range = 3.5f;
                KrpVisualBudgetRuntime.RegisterVisualRoot(root, false);
                return root;
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[ExcessiveCharge] Failed to create overcharged shell visual.", ex);
                return null;
            }
        }

        /// <summary>
        /// Pops the first usable visual from the pool and returns null once the pool is empty.
        /// </summary>
        private static GameObject RentProjectileVisual(Stack<GameObject> pool, Vector3 position, Quaternion rotation)
        {
            while (pool.Count > 0)
            {
                GameObject visual = pool.Pop();
                // Unity objects destroyed elsewhere compare equal to null, so those stale entries
                // are dropped and the loop moves on.
                if (visual == null)
                {
                    continue;
                }

                // The visual is moved before it is reactivated so it never shows a frame at its
                // old place.
                visual.transform.position = position;
                visual.transform.rotation = rotation;
                visual.SetActive(true);
                TrailRenderer trail = visual.GetComponent<TrailRenderer>();
                // Clearing the trail stops a streak from being drawn from the last flight's end
                // point to the new start.
                trail?.Clear();
                KrpVisualBudgetRuntime.RegisterVisualRoot(visual, false);
                return visual;
            }

            return null;
        }

        /// <summary>
        /// Hides a finished visual and keeps it for reuse. Each pool holds at most 24 visuals, and
        /// any visual returned past that is destroyed.
        /// </summary>
        private static void ReturnProjectileVisual(GameObject visual, Stack<GameObject> pool)
        {
            if (visual == null)
            {
                return;
            }

            TrailRenderer trail = visual.GetComponent<TrailRenderer>();
            trail?.Clear();
            visual.SetActive(false);
            if (pool.Count < 24)
            {
                pool.Push(visual);
            }
            else
            {
                UnityEngine.Object.Destroy(visual);
            }
        }

        /// <summary>
        /// Copies the primitive's material when one exists, otherwise starts from the
        /// Sprites/Default shader. It then writes the colour and, where the shader has those
        /// properties, _Color and _EmissionColor.
        /// </summary>
        private static Material CreateProjectileMaterial(Material source, Color color, Color emission)
        {
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Sprites/Default"));
            material.color = color;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", emission);
            }
            return material;
        }

        /// <summary>
        /// Empties both pools and destroys the four shared materials. Visuals still attached to
        /// in-flight projectiles are not in the pools and are left alone here. The next Create call
        /// builds fresh materials because the fields are nulled.
        /// </summary>
        private static void ClearSentryProjectileVisualPool()
        {
            DestroyProjectileVisualPool(DroneProjectileVisualPool);
            DestroyProjectileVisualPool(ExcessiveProjectileVisualPool);
            DestroyMaterial(ref s_droneProjectileCoreMaterial);
            DestroyMaterial(ref s_droneProjectileTrailMaterial);
            DestroyMaterial(ref s_excessiveProjectileCoreMaterial);
            DestroyMaterial(ref s_excessiveProjectileTrailMaterial);
        }

        private static void DestroyProjectileVisualPool(Stack<GameObject> pool)
        {
            while (pool.Count > 0)
            {
                GameObject visual = pool.Pop();
                if (visual != null)
                {
                    UnityEngine.Object.Destroy(visual);
                }
            }
        }

        /// <summary>
        /// The field is passed by ref so the cached reference is cleared together with the
        /// destroyed material.
        /// </summary>
        private static void DestroyMaterial(ref Material material)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
                material = null;
            }
        }

        /// <summary>
        /// Advances every queued projectile and resolves those whose time has come. It expects
        /// Time.time-based values matching the ones stored at launch.
        /// </summary>
        private static void TickSentryProjectiles(float now)
        {
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = SentryProjectiles.Count - 1; i >= 0; i--)
            {
                SentryProjectileState projectile = SentryProjectiles[i];
                // The visual is moved before the arrival check, so on its last tick it is drawn at
                // or near the target before it is returned to the pool.
                UpdateSentryProjectileVisual(projectile, now);

                // A projectile stays queued only while both ApplyAt and ExpiresAt are still in the
                // future.
                if (now < projectile.ApplyAt && now < projectile.ExpiresAt)
                {
                    continue;
                }

                ApplySentryProjectile(projectile);
                SentryProjectiles.RemoveAt(i);
            }
        }

        /// <summary>
        /// Deals the projectile's effect and then releases its visual in the finally block. The
        /// visual is released even when the owner is null, the target has died or the damage call
        /// throws.
        /// </summary>
        private static void ApplySentryProjectile(SentryProjectileState projectile)
        {
            try
            {
                Player.PlayerAgent owner = projectile.Owner;
                if (owner == null)
                {
                    return;
                }

                if (projectile.Explodes)
                {
                    // The radius is floored at 0.1 so an explosive entry created with radius 0
                    // still covers a small area.
                    float radius = Mathf.Max(0.1f, projectile.ExplosionRadius);
                    int hits = RogueGameplayRuntime.ApplyToolExplosionDamage(owner, projectile.TargetPosition, radius, projectile.Damage, projectile.StaggerDamage, 0, projectile.Reason);
                    SpawnExcessiveChargeExplosionFeedback(projectile.TargetPosition, radius);
                    RogueLogger.InfoRateLimited($"ExcessiveCharge:{RogueGameplayRuntime.GetPlayerId(owner)}", $"[ExcessiveCharge] Overcharged shell detonated. Affected={hits}, damage={projectile.Damage:0.#}, radius={projectile.ExplosionRadius:0.#}m.", 0.5f);
                    return;
                }

                // A drone hit on an enemy that died in flight is simply dropped. It is not passed
                // on to another target.
                Enemies.EnemyAgent enemy = projectile.Target;
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    return;
                }

                // Each hit passes a fresh value from NextDroneProjectileDamageSearchId in the slot
                // ApplyToolDamage names gearCategoryId.
                ApplyToolDamage(owner, enemy, projectile.Damage, projectile.StaggerDamage, NextDroneProjectileDamageSearchId(), projectile.Reason);
            }

            finally
            {
                DestroySentryProjectileVisual(projectile);
            }
        }

        /// <summary>
        /// Flushes all queued projectiles. Passing true resolves every one of them right away, even
        /// before arrival. Passing false discards them and only returns their visuals.
        /// </summary>
        private static void DestroySentryProjectiles(bool applyDamage)
        {
            foreach (SentryProjectileState projectile in SentryProjectiles)
            {
                if (applyDamage)
                {
                    ApplySentryProjectile(projectile);
                }
                else
                {
                    DestroySentryProjectileVisual(projectile);
                }
            }

            // The list is cleared after the loop because a List cannot be changed while foreach is
            // enumerating it.
            SentryProjectiles.Clear();
        }

        /// <summary>
        /// Places the visual along a straight line from start to target using smoothstep easing, so
        /// it speeds up and then slows down. Worked case: at a linear progress of 0.25, t becomes
        /// 0.25·0.25·(3−0.5) = 0.156.
        /// </summary>
        private static void UpdateSentryProjectileVisual(SentryProjectileState projectile, float now)
        {
            if (projectile.Visual == null)
            {
                return;
            }

            try
            {
                // The 0.01 s floor keeps the division finite if ApplyAt equals StartAt.
                float duration = Mathf.Max(0.01f, projectile.ApplyAt - projectile.StartAt);
                float t = Mathf.Clamp01((now - projectile.StartAt) / duration);
                t = t * t * (3f - 2f * t);
                Vector3 current = Vector3.Lerp(projectile.StartPosition, projectile.TargetPosition, t);
                projectile.Visual.transform.position = current;

                Vector3 direction = projectile.TargetPosition - current;
                // At full progress the remaining vector is zero, so the last rotation is kept
                // instead of calling LookRotation with it.
                if (direction.sqrMagnitude > 0.0001f)
                {
                    projectile.Visual.transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                }
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[SentryDrone] Failed to update visual projectile.", ex);
                // If the update fails, only the visual is released. The projectile stays queued
                // and still applies on arrival.
                DestroySentryProjectileVisual(projectile);
            }
        }

        private static void DestroySentryProjectileVisual(SentryProjectileState projectile)
        {
            if (projectile.Visual == null)
            {
                return;
            }

            // The pool is chosen by the Explodes flag, which the two Launch methods set to match
            // their visual type. Nulling Visual afterwards makes later calls return early.
            ReturnProjectileVisual(projectile.Visual, projectile.Explodes ? ExcessiveProjectileVisualPool : DroneProjectileVisualPool);
            projectile.Visual = null;
        }

        /// <summary>
        /// Plays the sound, the effect and the light for an Excessive Charge detonation. Each step
        /// catches its own errors, and the outer catch only logs.
        /// </summary>
        private static void SpawnExcessiveChargeExplosionFeedback(Vector3 position, float radius)
        {
            try
            {
                PlayExcessiveChargeExplosionSound(position);
                // The drawn radius is the damage radius scaled by
                // ExcessiveChargeVisualRadiusMultiplier, with a 0.1 floor.
                float visualRadius = Mathf.Max(0.1f, radius * ExcessiveChargeVisualRadiusMultiplier);
                SpawnNativeExcessiveChargeExplosionEffect(position, visualRadius);
                SpawnExcessiveChargeExplosionLight(position, visualRadius);
            }

            catch (Exception ex)
            {
                RogueLogger.Error("[ExcessiveCharge] Failed to spawn explosion feedback.", ex);
            }
        }

        private static void PlayExcessiveChargeExplosionSound(Vector3 position)
        {
            // The audio budget can refuse this sound, in which case the detonation is silent.
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("ExcessiveChargeExplosion", 0.10f))
            {
                return;
            }

            try
            {
                CellSound.Post(ExcessiveChargeExplosionSoundEvent, position);
            }

            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ExcessiveCharge:ExplosionSoundFallback", "[ExcessiveCharge] Failed to play sticky mine explosion event 'StickyMineExplode'; using event id. " + ex.Message, EngineeringBarrierDimHealthThreshold);
                try
                {
                    // If posting the event by name throws, the sound is posted by its numeric id.
                    // A second failure is logged and the explosion goes on without sound.
                    CellSound.Post(ExcessiveChargeExplosionSoundId, position);
                }
                catch (Exception innerEx)
                {
                    RogueLogger.Error($"[ExcessiveCharge] Failed to play sticky mine explosion sound {ExcessiveChargeExplosionSoundId}.", innerEx);
                }
            }
        }

        /// <summary>
        /// Spawns the game's own explosion prefab at the detonation point, scaled to the visual
        /// radius. A missing prefab or a refused spawn only logs a message or returns.
        /// </summary>
        private static void SpawnNativeExcessiveChargeExplosionEffect(Vector3 position, float visualRadius)
        {
            try
            {
                GameObject nativeTripmineEffect = TryLoadNativeGameObject(ExcessiveChargeNativeExplosionEffectPath);
                if (nativeTripmineEffect == null)
                {
                    RogueLogger.InfoRateLimited("ExcessiveCharge:NativeExplosionEffectMissing", "[ExcessiveCharge] Native tripmine explosion effect unavailable: Assets/AssetPrefabs/FX_Effects/FX_Tripmine.prefab", EngineeringBarrierDimHealthThreshold);
                    return;
                }

                if (!KrpTransientVisualRuntime.TrySpawnPrefab(nativeTripmineEffect, position, Quaternion.identity, 2f, "ExcessiveChargeExplosion", out GameObject instance) || instance == null)
                {
                    return;
                }

                instance.name = "KRP_ExcessiveChargeTripmineExplosion";
                // The prefab's scale is multiplied by visualRadius divided by
                // ExcessiveChargeRadius. For a shell detonating at ExcessiveChargeRadius, that
                // ratio equals ExcessiveChargeVisualRadiusMultiplier, so a multiplier of 1.5 makes
                // the effect 1.5 times its base size.
                instance.transform.localScale *= Mathf.Max(0.1f, visualRadius / Mathf.Max(0.1f, ExcessiveChargeRadius));
            }

            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ExcessiveCharge:NativeExplosionEffect", "[ExcessiveCharge] Native explosion effect unavailable: " + ex.Message, EngineeringBarrierDimHealthThreshold);
            }
        }

        private static void SpawnExcessiveChargeExplosionLight(Vector3 position, float visualRadius)
        {
            try
            {
                // The light's range is never below 1, even for very small explosions.
                KrpTransientVisualRuntime.SpawnPointLight(position, new Color(1f, 0.25f, 0.04f, 1f), 2.4f, Mathf.Max(1.0f, visualRadius), 2f, "ExcessiveChargeExplosion");
            }

            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ExcessiveCharge:ExplosionLight", "[ExcessiveCharge] Failed to spawn explosion light: " + ex.Message, EngineeringBarrierDimHealthThreshold);
            }
        }

        /// <summary>
        /// Looks the prefab up first through GTFO.API's asset registry and then through
        /// AssetShardManager. It returns null for a blank path or when both lookups fail.
        /// </summary>
        private static GameObject TryLoadNativeGameObject(string assetPath)
        {
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                return null;
            }

            try
            {
                // Errors from this first lookup are swallowed so the second route still gets a
                // try.
                GameObject prefab = GTFO.API.AssetAPI.GetLoadedAsset(assetPath)?.TryCast<GameObject>();
                if (prefab != null)
                {
                    return prefab;
                }
            }

            catch { }

            try
            {
                return AssetShards.AssetShardManager.GetLoadedAsset<GameObject>(assetPath);
            }

            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports ammo for each drone against the cap. Worked case: two drones holding 5 and 12
        /// with a cap of 20 give "5/20,12/20". With no drones it gives "0/20".
        /// </summary>
        private static string GetSentryDroneAmmoSummary(int cap)
        {
            if (SentryDrones.Count == 0)
            {
                return $"0/{cap}";
            }

            List<string> parts = new List<string>(SentryDrones.Count);
            foreach (SentryDroneState drone in SentryDrones)
            {
                parts.Add($"{drone.Ammo}/{cap}");
            }

            return string.Join(",", parts);
        }

        /// <summary>
        /// Returns an enemy's aim point, using a cached value while it is still fresh. Enemies
        /// whose key is 0 are never cached and are scanned on every call.
        /// </summary>
        private static Vector3 ResolveEnemyAimPosition(Enemies.EnemyAgent enemy)
        {
            float now = Time.time;
            ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);

            if (enemyKey > 0 && EnemyAimPositionCache.TryGetValue(enemyKey, out EnemyAimPositionCacheEntry cached) && now < cached.ExpiresAt)
            {
                return cached.Position;
            }

            Vector3 position = ResolveEnemyAimPositionUncached(enemy);
            if (enemyKey > 0)
            {
                // Every cache write may also trigger a prune, and PruneEnemyAimPositionCache
                // limits that work to once every 2 seconds.
                EnemyAimPositionCache[enemyKey] = new EnemyAimPositionCacheEntry(position, now + EnemyAimPositionCacheSeconds);
                PruneEnemyAimPositionCache(now);
            }

            return position;
        }

        /// <summary>
        /// Reads the cache but never scans colliders or writes new entries. It falls back to 1 unit
        /// above the enemy's position and returns Vector3.zero for a null enemy.
        /// </summary>
        private static Vector3 ResolveEnemyAimPositionFast(Enemies.EnemyAgent enemy)
        {
            if (enemy == null)
            {
                return Vector3.zero;
            }

            try
            {
                ulong enemyKey = RogueGameplayRuntime.GetEnemyKey(enemy);
                if (enemyKey > 0 && EnemyAimPositionCache.TryGetValue(enemyKey, out EnemyAimPositionCacheEntry cached) && Time.time < cached.ExpiresAt)
                {
                    return cached.Position;
                }
            }

            catch { }

            return enemy.Position + Vector3.up * 1.0f;
        }

        /// <summary>
        /// Uses the bounds centre of the first enabled collider under the enemy, but only when
        /// enemy.Damage is set. Otherwise, or if anything throws, it uses 1 unit above the enemy's
        /// position.
        /// </summary>
        private static Vector3 ResolveEnemyAimPositionUncached(Enemies.EnemyAgent enemy)
        {
            try
            {
                if (enemy?.Damage != null)
                {
                    // GetComponentsInChildren returns the colliders in hierarchy order, so the
                    // chosen point depends on which enabled collider comes first.
                    Collider[] colliders = enemy.GetComponentsInChildren<Collider>();
                    foreach (Collider collider in colliders)
                    {
                        if (collider != null && collider.enabled)
                        {
                            return collider.bounds.center;
                        }
                    }
                }
            }

            catch { }

            return enemy != null ? enemy.Position + Vector3.up * 1.0f : Vector3.zero;
        }

        /// <summary>
        /// Removes expired aim cache entries, at most once every 2 seconds.
        /// </summary>
        private static void PruneEnemyAimPositionCache(float now)
        {
            if (now < _nextEnemyAimPositionCachePruneAt)
            {
                return;
            }

            _nextEnemyAimPositionCachePruneAt = now + 2f;
            // Keys are gathered into a shared scratch list and removed afterwards, so the
            // dictionary is not changed while it is being enumerated.
            EnemyAimPositionCacheRemovalScratch.Clear();
            foreach (KeyValuePair<ulong, EnemyAimPositionCacheEntry> pair in EnemyAimPositionCache)
            {
                if (pair.Value.ExpiresAt <= now)
                {
                    EnemyAimPositionCacheRemovalScratch.Add(pair.Key);
                }
            }

            foreach (ulong key in EnemyAimPositionCacheRemovalScratch)
            {
                EnemyAimPositionCache.Remove(key);
            }

            EnemyAimPositionCacheRemovalScratch.Clear();
        }

        /// <summary>
        /// Picks a muzzle point by rotating through the drones with a shared counter, trying each
        /// drone at most once per call. It returns null when no drone has a visual.
        /// </summary>
        private static Vector3? ResolveCoordinatedSentryMuzzle(Player.PlayerAgent owner, Enemies.EnemyAgent target)
        {
            if (SentryDrones.Count == 0)
            {
                return null;
            }

            for (int attempt = 0; attempt < SentryDrones.Count; attempt++)
            {
                // Worked case: with 3 drones and the counter at 4, drone 1 is tried, then drone 2,
                // then drone 0. Math.Abs keeps the index non-negative if the counter wraps
                // negative.
                int droneIndex = Math.Abs(_nextCoordinatedDroneIndex++ % SentryDrones.Count);
                Vector3? muzzle = ResolveDroneMuzzlePosition(SentryDrones[droneIndex], target);
                if (muzzle != null)
                {
                    return muzzle;
                }
            }

            return null;
        }

        /// <summary>
        /// Puts the muzzle 0.35 units above the sentry's firing transform and 0.45 units toward the
        /// target. It returns null if reading the transform throws.
        /// </summary>
        private static Vector3? ResolveNativeSentryMuzzlePosition(SentryGunInstance_Firing_Bullets firing, Vector3 targetPosition)
        {
            try
            {
                Vector3 origin = firing.transform.position;
                Vector3 toTarget = targetPosition - origin;
                if (toTarget.sqrMagnitude < 0.001f)
                {
                    toTarget = firing.transform.forward;
                }

                // The target vector is checked again in case the transform's forward vector is
                // itself near zero. In that case only the vertical offset is used.
                return toTarget.sqrMagnitude < 0.001f
                    ? origin + Vector3.up * 0.35f
                    : origin + Vector3.up * 0.35f + toTarget.normalized * 0.45f;
            }

            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Used when no muzzle is known. The start point is 1.45 units above the owner and pushed
        /// 0.35 units toward the target. If neither direction is usable, it stays directly above
        /// the owner.
        /// </summary>
        private static Vector3 ResolveFallbackSentryProjectileStart(Player.PlayerAgent owner, Vector3 targetPosition)
        {
            Vector3 origin = owner.Position + Vector3.up * 1.45f;
            Vector3 toTarget = targetPosition - origin;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                toTarget = owner.transform.forward;
            }

            return toTarget.sqrMagnitude < 0.001f ? origin : origin + toTarget.normalized * 0.35f;
        }

        /// <summary>
        /// Returns null for a drone with no visual. Otherwise the muzzle is 0.22 units from the
        /// drone toward the enemy's aim point. The lookup goes through the aim cache and may
        /// refresh it.
        /// </summary>
        private static Vector3? ResolveDroneMuzzlePosition(SentryDroneState drone, Enemies.EnemyAgent target)
        {
            if (drone.Visual == null)
            {
                return null;
            }

            Vector3 origin = drone.Visual.transform.position;
            Vector3 targetPosition = ResolveEnemyAimPosition(target);
            Vector3 toTarget = targetPosition - origin;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                toTarget = drone.Visual.transform.forward;
            }

            return toTarget.sqrMagnitude < 0.001f
                ? origin
                : origin + toTarget.normalized * 0.22f;
        }

        /// <summary>
        /// Gives −1 or +1 for a drone's side. A single drone gets −1, and two drones get −1 and +1
        /// by index. Three or more take the sign of GetMineOffsetIndex, where 0 counts as +1.
        /// </summary>
        private static float GetDroneShoulderSide(int index, int count)
        {
            if (count <= 1)
            {
                return -1f;
            }

            if (count == 2)
            {
                return index == 0 ? -1f : 1f;
            }

            int offsetIndex = GetMineOffsetIndex(index);
            return offsetIndex >= 0 ? 1f : -1f;
        }

        private static uint NextDroneProjectileDamageSearchId()
        {
            _nextDroneProjectileSearchId++;
            // The counter never drops below DroneProjectileDamageSearchBase. When the uint wraps
            // from its maximum to 0, it restarts at the base.
            if (_nextDroneProjectileSearchId < DroneProjectileDamageSearchBase)
            {
                _nextDroneProjectileSearchId = DroneProjectileDamageSearchBase;
            }

            return _nextDroneProjectileSearchId;
        }

        /// <summary>
        /// Passes tool damage on to RogueGameplayRuntime with _toolDamageDepth raised for the
        /// length of the call, including nested calls.
        /// </summary>
        private static bool ApplyToolDamage(Player.PlayerAgent owner, Enemies.EnemyAgent enemy, float damage, float staggerDamage, uint gearCategoryId, string reason)
        {
            try
            {
                _toolDamageDepth++;
                return RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, owner, damage, staggerDamage, gearCategoryId, reason);
            }

            finally
            {
                // The decrement sits in finally, so the depth drops even if the damage call
                // throws. The floor of 0 keeps it from going negative.
                _toolDamageDepth = Mathf.Max(0, _toolDamageDepth - 1);
            }
        }
    }
}
