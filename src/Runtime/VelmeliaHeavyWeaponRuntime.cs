using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using FX_EffectSystem;
using Gear;
using QualeTra.Core;
using QualeTra.Networking;
using Player;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace QualeTra.Runtime
{
    internal static class VelmeliaHeavyWeaponRuntime
    {
        private const int MaxProjectiles = 96;
        private const int MaxPooledVisuals = 32;
        private const float RiftBlackHoleVisualScale = RiftDamageRadius / 5f;
        private const float RiftBlackHoleLightRange = 12f;
        private const float RiftFadeDuration = 0.7f;
        private const float RiftDamageRadius = 10f;
        private const float RiftAttractRadius = 20f;
        private const float RiftAttractSpeed = 12f;
        private const float DragonExplosionOuterRadius = 10f;
        private const float DragonExplosionDamageRadius = 10.4f;
        private const uint FirstArchetype = 61501u;
        private const uint LastProjectileArchetype = 61507u;
        private const uint PurifierLaserArchetype = 61501u;
        private const uint PurifierRayArchetype = 61507u;
        private const uint PurifierRayGearCategory = 61407u;
        private const float ShrinkRayMinimumScale = 0.225f;
        private const float ShrinkRayDamageMultiplier = 1f / 4f;
        private static Material s_blueMaterial;
        private static Material s_purpleMaterial;
        private static Material s_fireballMaterial;
        private static Material s_fireballCoreMaterial;
        private static Material s_fireTrailMaterial;
        private static Material s_grenadeMaterial;
        private static GameObject s_dragonExplosionPrefab;
        private static AnimationClip s_dragonExplosionClip;
        private static uint s_currentBulletCategory;
        private static float s_nextDamageStackCleanup;
        private static float s_nextRiftFadeUpdate;
        private static NativeFireFrame s_currentNativeFire;
        private static int s_replacementHitDepth;
        private static Projectile s_lastThunderProjectile;
        private static Vector3 s_lastThunderPosition;
        private static float s_lastThunderAt;
        private static readonly List<Projectile> Projectiles = new List<Projectile>(MaxProjectiles);
        private static readonly List<FadingRiftVisual> FadingRiftVisuals = new List<FadingRiftVisual>();
        private static readonly Stack<NativeFireFrame> NativeFireFrames = new Stack<NativeFireFrame>();
        private static readonly HashSet<uint> LoggedLaunchedArchetypes = new HashSet<uint>();
        private static readonly Stack<GameObject> VisualPool = new Stack<GameObject>();
        private static readonly Stack<GameObject> FireballPool = new Stack<GameObject>();
        private static readonly Stack<GameObject> GrenadePool = new Stack<GameObject>();
        private static readonly Stack<GameObject> LightningLinePool = new Stack<GameObject>();
        private static readonly Dictionary<int, LineRenderer[]> LightningLinesByVisual = new Dictionary<int, LineRenderer[]>();
        private static readonly Stack<GameObject> BlackHolePool = new Stack<GameObject>();
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> EnemyHits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(128);
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> ReceiverHits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(64);
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> OverlapColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(128);
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> PrairieHits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(24);
        private static readonly bool[] UsedHits = new bool[128];
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> TargetColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(32);
        private static readonly List<EnemyAgent> ExplosionTargets = new List<EnemyAgent>();
        private static readonly Dictionary<int, DamageStack> DamageStacks = new Dictionary<int, DamageStack>();
        private static readonly List<int> ExpiredDamageStackKeys = new List<int>();
        private static readonly Dictionary<int, PurifierRayState> PurifierRays = new Dictionary<int, PurifierRayState>();
        private static readonly Dictionary<int, ShrinkState> ShrunkEnemies = new Dictionary<int, ShrinkState>();
        private static int s_enemyMask = -1;
        private static int s_worldMask = -1;
        private static uint s_nextDamageSearchId = 0xB0000000u;

        internal static bool IsNativeFireActive => s_currentNativeFire != null;
        internal static bool ShouldSuppressNativeHit(Weapon.WeaponHitData data)
        {
            // ApplyProjectileHit raises this depth around its own BulletHit call, so the
            // replacement damage goes through instead of being swallowed by the native-hit
            // suppression.
            if (s_replacementHitDepth > 0)
            {
                return false;
            }
            PlayerAgent owner = s_currentNativeFire?.Weapon?.Owner;
            // Only hits from the same owner as the active native fire frame are suppressed; a hit
            // without an owner counts as the firing player's. Replacement hits re-entering
            // BulletHit are never suppressed, because s_replacementHitDepth is above zero while
            // they run.
            return owner != null && (data?.owner == null || data.owner.Pointer == owner.Pointer);
        }
        internal static NativeFireFrame BeginNativeFire(BulletWeapon weapon, bool shotgun)
        {
            // Only local-player weapons whose archetype lies in 61501..61507 get a frame. A second
            // Begin for the weapon already on top of the stack returns null, so a nested fire call
            // does not push a duplicate frame.
            if (!KrpFeatureGate.IsEnabled || weapon == null
                || weapon.ArchetypeID is < FirstArchetype or > LastProjectileArchetype
                || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner)
                || weapon.Pointer == s_currentNativeFire?.Weapon?.Pointer)
            {
                return null;
            }

            // Frames are pooled and linked through Previous, so nested fires on different weapons
            // form a stack that EndNativeFire unwinds one frame at a time.
            var frame = NativeFireFrames.Count > 0 ? NativeFireFrames.Pop()
                : new NativeFireFrame();
            frame.Weapon = weapon;
            frame.Previous = s_currentNativeFire;
            frame.Shotgun = shotgun;
            frame.Launched = false;
            s_currentNativeFire = frame;
            return frame;
        }
        /// <summary>
        /// Must be called exactly once for each non-null frame BeginNativeFire returned, even when
        /// the fire threw, or s_currentNativeFire is left pointing at a stale frame.
        /// </summary>
        internal static void EndNativeFire(NativeFireFrame frame, Exception error)
        {
            if (frame == null)
            {
                return;
            }
            try
            {
                // A shotgun fire that raised no observed weapon ray still launches one projectile
                // here. A fire that ended with an error launches nothing.
                if (error == null && frame.Shotgun && !frame.Launched)
                {
                    TryLaunchShotgunFallback(frame.Weapon);
                }
            }
            catch (Exception exception)
            {
                RogueLogger.Error("[VelmeliaHeavyWeapon] Shotgun projectile fallback failed.", exception);
            }
            finally
            {
                s_currentNativeFire = frame.Previous;
                frame.Weapon = null;
                frame.Previous = null;
                NativeFireFrames.Push(frame);
            }
        }
        /// <summary>
        /// Builds hit data from the archetype data block when Shotgun.Fire never produced a ray.
        /// Damage includes booster effects when the item data block is available.
        /// </summary>
        private static void TryLaunchShotgunFallback(BulletWeapon weapon)
        {
            PlayerAgent owner = weapon.Owner;
            GameData.ArchetypeDataBlock data = weapon.ArchetypeData;
            if (owner == null || data == null)
            {
                return;
            }
            Vector3 direction = owner.FPSCamera?.CameraRayDir ?? owner.transform.forward;
            Vector3 origin = weapon.MuzzleAlign != null ? weapon.MuzzleAlign.position : weapon.transform.position;
            var hitData = new Weapon.WeaponHitData
            {
                owner = owner,
                fireAtPos = origin,
                fireDir = direction,
                hasFireDir = true,
                maxRayDist = 100f,
                damage = weapon.ItemDataBlock != null ? data.GetDamageWithBoosterEffect(owner, weapon.ItemDataBlock.inventorySlot)
                    : data.Damage,
                staggerMulti = data.StaggerDamageMulti,
                precisionMulti = data.PrecisionDamageMulti,
                damageFalloff = data.DamageFalloff
            };
            if (TryLaunch(weapon, hitData, origin))
            {
                RogueLogger.InfoRateLimited("VelmeliaShotgunFireFallback",
                    "[VelmeliaHeavyWeapon] Shotgun.Fire launched the projectile after no weapon ray was observed.", 5f);
            }
            else
            {
                RogueLogger.Warning("[VelmeliaHeavyWeapon] Shotgun.Fire did not launch its replacement projectile.");
            }
        }
        /// <summary>
        /// Returns true when the shot was taken over: a projectile was launched, the laser was
        /// applied, or this fire frame already launched. Returns false to let the native bullet
        /// proceed.
        /// </summary>
        internal static bool TryLaunch(Weapon weapon, Weapon.WeaponHitData data, Vector3 originPos)
        {
            NativeFireFrame nativeFire = s_currentNativeFire;
            if (data == null)
            {
                return false;
            }
            // Inside a native fire the frame's weapon wins over the passed weapon, because the
            // hook may see a different Weapon instance.
            BulletWeapon bullet = nativeFire?.Weapon ?? weapon?.TryCast<BulletWeapon>();
            if (data.owner == null && nativeFire != null)
            {
                data.owner = nativeFire.Weapon.Owner;
            }
            if (data.owner == null || !RogueGameplayRuntime.IsLocalPlayer(data.owner))
            {
                return false;
            }
            uint archetype = bullet?.ArchetypeID ?? 0;
            if (archetype is < FirstArchetype or > LastProjectileArchetype)
            {
                return false;
            }
            // Each native fire launches at most one replacement. Later rays of the same fire (for
            // example extra shotgun pellets) are swallowed by returning true.
            if (nativeFire != null && nativeFire.Launched)
            {
                return true;
            }
            // Use the muzzle position only when it is actually close to the
            // firing origin; never let a missing position capture Vector3.zero.
            Vector3 launchPos = data.fireAtPos.sqrMagnitude > 0.001f ? data.fireAtPos : originPos;
            var muzzle = bullet?.MuzzleAlign;
            // 16 is a squared distance, so the muzzle is only used when it lies within 4 m of the
            // reported origin.
            if (muzzle != null && (muzzle.position - launchPos).sqrMagnitude < 16f)
            {
                launchPos = muzzle.position;
            }
            Vector3 direction = data.fireDir.sqrMagnitude > 0.001f ? data.fireDir
                : data.owner.FPSCamera?.CameraRayDir ?? Vector3.zero;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = data.owner.transform.forward;
            }
            // A zero direction cannot be normalized or cast along, so the launch is refused.
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }
            direction.Normalize();
            EnsureMasks();

            var hitData = CopyHitData(data);
            hitData.fireAtPos = launchPos;
            hitData.fireDir = direction;
            hitData.hasFireDir = true;
            // Rays of 1 m or less fall back to 100 m, so a projectile is never given a tiny or
            // zero range.
            hitData.maxRayDist = data.maxRayDist > 1f ? data.maxRayDist : 100f;
            if (hitData.damage <= 0f && bullet?.ArchetypeData != null)
            {
                hitData.damage = bullet.ArchetypeData.Damage;
            }
            // The gear category is derived from the archetype: 61400 + (archetype - 61500). For
            // example 61503 gives 61403, and 61501 gives 61401, the category the damage stacking
            // checks for.
            hitData.gearCategoryId = 61400u + archetype - 61500u;
            // Laser archetypes hit instantly along a ray instead of spawning a moving projectile.
            if (archetype is PurifierLaserArchetype or PurifierRayArchetype)
            {
                ApplyLaserRay(bullet, data.owner, launchPos, direction, hitData.maxRayDist, hitData,
                    archetype == PurifierRayArchetype);
                if (nativeFire != null)
                {
                    nativeFire.Launched = true;
                }
                return true;
            }
            var projectile = new Projectile(archetype, data.owner, hitData, launchPos, direction, NextDamageSearchId(), Time.time);
            // A thunder shot fired by the same owner within 0.4 s of the previous one chains its
            // bolt visually from that earlier bolt.
            if (archetype == 61503u && s_lastThunderProjectile != null
                && s_lastThunderProjectile.Owner.Pointer == data.owner.Pointer
                && Time.time - s_lastThunderAt < 0.4f)
            {
                projectile.ThunderPrevious = s_lastThunderProjectile;
                projectile.ThunderAnchor = s_lastThunderPosition;
                projectile.HasThunderAnchor = true;
            }
            // The list is capped at MaxProjectiles (96). At the cap, the oldest projectile is
            // dropped without exploding or detonating.
            if (Projectiles.Count >= MaxProjectiles)
            {
                ReturnVisual(Projectiles[0]);
                Projectiles.RemoveAt(0);
            }
            // The rocket (61502) and the grenade (61506) fly unguided, so they get no homing
            // target.
            projectile.Target = archetype is 61502u or 61506u
                ? null : FindTarget(projectile);
            projectile.Visual = RentVisual(projectile);
            UpdateVisual(projectile, Time.time);
            Projectiles.Add(projectile);
            if (archetype == 61502u)
            {
                VelmeliaHeavyWeaponSfx.PlayDragonProjectile(launchPos);
            }
            if (archetype == 61503u)
            {
                s_lastThunderProjectile = projectile;
                s_lastThunderPosition = launchPos;
                s_lastThunderAt = Time.time;
            }
            if (nativeFire != null)
            {
                nativeFire.Launched = true;
            }
            // This logs once per archetype until Clear resets the set.
            if (LoggedLaunchedArchetypes.Add(archetype))
            {
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Launched projectile for archetype {archetype}.");
            }
            return true;
        }

        /// <summary>
        /// For archetype 61505 only, the native ray is aimed at the nearest living enemy in a thin
        /// sphere cast, stopping short of the first wall. The bullet itself stays native.
        /// </summary>
        internal static void AdjustPrairieFireRay(Weapon weapon, Weapon.WeaponHitData data, Vector3 originPos)
        {
            bool isPrairieFire = weapon?.TryCast<BulletWeapon>()?.ArchetypeID == 61505u;
            if (!isPrairieFire
                || data?.owner == null || !RogueGameplayRuntime.IsLocalPlayer(data.owner))
            {
                return;
            }

            EnsureMasks();
            Vector3 origin = data.fireAtPos.sqrMagnitude > 0.001f ? data.fireAtPos : originPos;
            Vector3 dir = (data.fireDir.sqrMagnitude > 0.001f
                ? data.fireDir.normalized : data.owner.FPSCamera?.CameraRayDir ?? Vector3.zero);
            if (dir.sqrMagnitude < 0.001f)
            {
                return;
            }
            // Ray-cast against ProjectileBlocker and world to stop shooting through walls.
            var ray = new Ray(origin, dir);
            float raycastDistance = Mathf.Max(1f, data.maxRayDist);
            if (Physics.Raycast(ray, out var wallHit, raycastDistance, s_worldMask,
                    QueryTriggerInteraction.Ignore))
            {
                raycastDistance = wallHit.distance;
            }
            int count = Physics.SphereCastNonAlloc(ray, 0.15f, PrairieHits, raycastDistance, s_enemyMask,
                QueryTriggerInteraction.Ignore);
            // Find the nearest enemy closer than any wall.
            float nearestDistance = float.MaxValue;
            Vector3 nearestHitPoint = default;
            // The Count check guards against a cast result larger than the shared 24-slot buffer.
            for (int i = 0; i < count && i < PrairieHits.Length; i++)
            {
                RaycastHit hit = PrairieHits[i];
                if (hit.collider == null || hit.distance >= nearestDistance)
                {
                    continue;
                }
                EnemyAgent enemy = ResolveEnemy(hit.collider);
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }

                nearestDistance = hit.distance;
                nearestHitPoint = hit.point;
            }
            if (nearestDistance < float.MaxValue)
            {
                // Override the native fireDir so the bullet flies straight toward the enemy.
                var muzzleToEnemy = nearestHitPoint - origin;
                if (muzzleToEnemy.sqrMagnitude > 0.001f)
                {
                    data.fireDir = muzzleToEnemy.normalized;
                    data.hasFireDir = true;
                }
            }
        }

        private static void ApplyLaserRay(BulletWeapon weapon, PlayerAgent owner, Vector3 origin,
            Vector3 direction, float maxDistance, Weapon.WeaponHitData hitData, bool shrink)
        {
            if (weapon == null || owner == null)
            {
                return;
            }
            // Beam range is clamped to 1..70 m whatever maxRayDist says.
            float range = Mathf.Clamp(maxDistance, 1f, 70f);
            Vector3 end = origin + direction * range;
            EnemyAgent enemy = null;
            if (Physics.Raycast(origin, direction, out var hit, range, s_enemyMask | s_worldMask, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
                enemy = ResolveEnemy(hit.collider);
            }

            int id = weapon.GetInstanceID();
            // One beam visual per weapon instance. It is recreated if the object was destroyed
            // outside this code.
            bool created = !PurifierRays.TryGetValue(id, out var state) || state.Visual == null;
            if (created)
            {
                GameObject visual = new GameObject("KRP_PurifierRay_Beam");
                var line = visual.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.numCapVertices = 4;
                line.startWidth = 0.055f;
                line.endWidth = 0.018f;
                if (s_blueMaterial == null)
                {
                    s_blueMaterial = CreateMaterial(new Color(0.2f, 0.92f, 1f, 1f));
                }
                line.sharedMaterial = s_blueMaterial;
                line.startColor = new Color(0.85f, 1f, 1f, 0.95f);
                line.endColor = new Color(0.1f, 0.55f, 1f, 0.25f);
                state = new PurifierRayState { Visual = visual, Line = line, Shrink = shrink };
                PurifierRays[id] = state;
                KrpVisualBudgetRuntime.RegisterVisualRoot(visual);
            }
            // UpdatePurifierRays hides and drops the beam once 0.12 s pass without a refresh here,
            // so a held trigger must keep calling in.
            state.LastTouchedAt = Time.time;
            state.Line.SetPosition(0, origin);
            state.Line.SetPosition(1, end);
            state.Line.enabled = true;
            // Sound starts only when the beam is created, so continuous firing does not restart
            // the loop.
            if (created)
            {
                if (shrink)
                {
                    VelmeliaHeavyWeaponSfx.PlayShrinkRay(weapon);
                }
                else
                {
                    VelmeliaHeavyWeaponSfx.PlayPurifierRay(weapon);
                }
            }

            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                return;
            }
            if (shrink)
            {
                ShrinkState shrinkState = ShrinkEnemy(enemy);
                shrinkState.LastHitAt = Time.time;
                // Each hit shrinks by 0.05 of base scale, down to the 0.225 floor. From 1.0, that
                // takes 16 hits: 1.0 - 16*0.05 = 0.2, clamped to 0.225.
                shrinkState.Scale = Mathf.Max(ShrinkRayMinimumScale, shrinkState.Scale - 0.05f);
                enemy.transform.localScale = shrinkState.BaseScale * shrinkState.Scale;
                // The shrink ray deals a quarter of the shot damage, and never less than 0.05.
                float shrinkScaleHit = Mathf.Max(0.05f,
                    (hitData.damage > 0f ? hitData.damage : weapon.ArchetypeData?.Damage ?? 1f) * ShrinkRayDamageMultiplier);
                RogueGameplayRuntime.ApplyToolDamageToEnemy(
                    enemy, owner, shrinkScaleHit, shrinkScaleHit * Mathf.Max(0f, hitData.staggerMulti),
                    PurifierRayGearCategory, "VelmeliaShrinkRay");
                // At the floor the enemy is popped once with overwhelming damage. Popped also
                // stops UpdateShrunkEnemies from growing it back.
                if (shrinkState.Scale <= ShrinkRayMinimumScale && !shrinkState.Popped)
                {
                    shrinkState.Popped = true;
                    RogueGameplayRuntime.ApplyToolDamageToEnemy(
                        enemy, owner, 99999f, 1000f, PurifierRayGearCategory, "VelmeliaPurifierRayPop", true);
                    KrpTransientVisualRuntime.SpawnPointLight(end,
                        new Color(0.25f, 1f, 0.75f),
                        4f,
                        8f,
                        0.25f,
                        "VelmeliaPurifierRayPop",
                        false);
                }
                return;
            }
            float laserDamage = Mathf.Max(0.1f, hitData.damage > 0f ? hitData.damage : weapon.ArchetypeData?.Damage ?? 1f);
            RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, owner, laserDamage,
                laserDamage * Mathf.Max(0f, hitData.staggerMulti), 61401u, "VelmeliaPurifierLaser");
        }

        /// <summary>
        /// Records the enemy's scale on first contact, so that regrowth and Clear can restore it.
        /// </summary>
        private static ShrinkState ShrinkEnemy(EnemyAgent enemy)
        {
            int id = enemy.GetInstanceID();
            if (!ShrunkEnemies.TryGetValue(id, out var state))
            {
                state = new ShrinkState
                {
                    Enemy = enemy,
                    BaseScale = enemy.transform.localScale,
                    Scale = 1f
                };
                ShrunkEnemies[id] = state;
            }
            return state;
        }

        private static void UpdatePurifierRays(float now)
        {
            if (PurifierRays.Count == 0)
            {
                return;
            }
            // Reuse the pooled buffer (ExpiredDamageStackKeys) instead of allocating.
            ExpiredDamageStackKeys.Clear();
            foreach (KeyValuePair<int, PurifierRayState> item in PurifierRays)
            {
                // Beams not refreshed within 0.12 s are taken as released. Their visual is
                // destroyed here together with the dictionary entry.
                if (now - item.Value.LastTouchedAt > 0.12f)
                {
                    if (item.Value.Line != null)
                    {
                        item.Value.Line.enabled = false;
                    }
                    if (item.Value.Shrink)
                    {
                        VelmeliaHeavyWeaponSfx.StopShrinkRay(item.Value.Visual);
                    }
                    else
                    {
                        VelmeliaHeavyWeaponSfx.StopPurifierRay(item.Value.Visual);
                    }
                    if (item.Value.Visual != null)
                    {
                        UnityEngine.Object.Destroy(item.Value.Visual);
                    }
                    ExpiredDamageStackKeys.Add(item.Key);
                }
            }
            foreach (int key in ExpiredDamageStackKeys)
            {
                PurifierRays.Remove(key);
            }
            ExpiredDamageStackKeys.Clear();
        }

        private static void UpdateShrunkEnemies(float now)
        {
            if (ShrunkEnemies.Count == 0)
            {
                return;
            }
            // Reuse the pooled buffer instead of allocating a new List<int>.
            ExpiredDamageStackKeys.Clear();
            foreach (KeyValuePair<int, ShrinkState> item in ShrunkEnemies)
            {
                ShrinkState state = item.Value;
                if (state.Enemy == null || !RogueGameplayRuntime.IsEnemyAlive(state.Enemy))
                {
                    ExpiredDamageStackKeys.Add(item.Key);
                    continue;
                }
                // Regrowth waits 1 s after the last hit and never applies to popped enemies.
                if (now - state.LastHitAt < 1f || state.Popped)
                {
                    continue;
                }
                // The enemy regrows by 0.15 of base scale per second. From the 0.225 floor, full
                // size takes about (1 - 0.225) / 0.15 ≈ 5.2 s.
                state.Scale = Mathf.Min(1f, state.Scale + 0.15f * Time.deltaTime);
                state.Enemy.transform.localScale = state.BaseScale * state.Scale;
                if (state.Scale >= 0.999f)
                {
                    ExpiredDamageStackKeys.Add(item.Key);
                }
            }
            foreach (int key in ExpiredDamageStackKeys)
            {
                ShrunkEnemies.Remove(key);
            }
            ExpiredDamageStackKeys.Clear();
        }

        /// <summary>
        /// Runs the per-frame update for beams, shrunk enemies, fading rifts, live projectiles and
        /// expired damage stacks.
        /// </summary>
        internal static void Tick(float now)
        {
            UpdatePurifierRays(now);
            UpdateShrunkEnemies(now);
            // Rift fading is throttled to 20 updates a second.
            if (FadingRiftVisuals.Count > 0 && now >= s_nextRiftFadeUpdate)
            {
                s_nextRiftFadeUpdate = now + 0.05f;
                UpdateFadingRiftVisuals(now);
            }
            if (Projectiles.Count > 0)
            {
                // Delta is capped at 0.2 s, so a hitch cannot move a projectile through geometry
                // in one huge step.
                float delta = Mathf.Clamp(Time.deltaTime, 0f, 0.2f);
                // The loop runs backwards because expired entries are removed inside it.
                for (int index = Projectiles.Count - 1; index >= 0; index--)
                {
                    Projectile projectile = Projectiles[index];
                    bool expired = now >= projectile.ExpiresAt;
                    if (!expired)
                    {
                        try
                        {
                            expired = !Advance(projectile, delta);
                        }
                        catch (Exception exception)
                        {
                            RogueLogger.InfoRateLimited("VelmeliaProjectileUpdate:" + projectile.Archetype,
                                $"[VelmeliaHeavyWeapon] Projectile update failed for {projectile.Archetype}: {exception}", 5f);
                            expired = true;
                        }
                    }
                    if (expired)
                    {
                        // Grenades and rifts that time out or stop still go off where they are.
                        if (projectile.Archetype == 61506u && projectile.Owner != null)
                        {
                            Explode(projectile, projectile.Position);
                        }
                        else if (projectile.Archetype == 61504u && projectile.Owner != null)
                        {
                            DetonateRift(projectile, projectile.Position);
                        }
                        if (projectile.Target != null && projectile.Hits == 0)
                        {
                            RogueLogger.InfoRateLimited("VelmeliaProjectileMiss:" + projectile.Archetype,
                                $"[VelmeliaHeavyWeapon] Projectile {projectile.Archetype} missed its tracked target; candidates={projectile.CollisionCandidates} receivers={projectile.ResolvedReceivers}.", 5f);
                        }
                        // The thunder chain anchor follows the bolt to its end point, so a
                        // follow-up shot within 0.4 s starts from there.
                        if (projectile.Archetype == 61503u && s_lastThunderProjectile == projectile)
                        {
                            s_lastThunderPosition = projectile.Position;
                            s_lastThunderAt = now;
                        }
                        ReturnVisual(projectile);
                        Projectiles.RemoveAt(index);
                    }
                }
            }
            // Expired damage stacks are swept every 5 s, not every frame.
            if (DamageStacks.Count > 0 && now >= s_nextDamageStackCleanup)
            {
                s_nextDamageStackCleanup = now + 5f;
                ExpiredDamageStackKeys.Clear();
                foreach (KeyValuePair<int, DamageStack> item in DamageStacks)
                {
                    if (now >= item.Value.ExpiresAt)
                    {
                        ExpiredDamageStackKeys.Add(item.Key);
                    }
                }
                foreach (int key in ExpiredDamageStackKeys)
                {
                    DamageStacks.Remove(key);
                }
                ExpiredDamageStackKeys.Clear();
            }
        }

        /// <summary>
        /// Records the gear category of the bullet now being resolved, for ModifyEnemyBulletDamage.
        /// The caller must pass the returned value to ExitBulletHit so nested hits restore it.
        /// </summary>
        internal static uint EnterBulletHit(Weapon.WeaponHitData data)
        {
            uint previous = s_currentBulletCategory;
            s_currentBulletCategory = data?.gearCategoryId ?? 0;
            return previous;
        }

        internal static void ExitBulletHit(uint previous)
        {
            s_currentBulletCategory = previous;
        }

        internal static void ModifyEnemyBulletDamage(Dam_EnemyDamageBase damageBase, int limbId, ref float damage)
        {
            if (damageBase == null || damage <= 0f)
            {
                return;
            }
            // Laser hits (61401) stack per enemy: each live stack multiplies damage by 1.08^count.
            // Stacks cap at 100 and last 30 s from the latest hit. For example, a fourth hit
            // within the window has count 3, so damage × 1.08³ ≈ 1.26.
            if (s_currentBulletCategory == 61401u && damageBase.Owner != null)
            {
                int id = damageBase.Owner.GetInstanceID();
                DamageStacks.TryGetValue(id, out DamageStack existing);
                if (existing != null && Time.time < existing.ExpiresAt)
                {
                    damage *= Mathf.Pow(1.08f, existing.Count);
                }
                // An expired stack restarts at 1 rather than continuing to count.
                DamageStacks[id] = new DamageStack(Math.Min((existing != null && Time.time < existing.ExpiresAt) ? existing.Count + 1 : 1,
                    100), Time.time + 30f);
            }

            // Laser and rift damage divide out the limb's armor factor, so armor does not reduce
            // it.
            bool reducedInnerArmorDamage = s_currentBulletCategory == 61401u
                || s_currentBulletCategory == 61404u;
            if (!reducedInnerArmorDamage)
            {
                return;
            }
            var limbs = damageBase.DamageLimbs;
            if (limbs == null || limbId < 0 || limbId >= limbs.Count)
            {
                return;
            }
            float armorMultiplier = limbs[limbId]?.m_armorDamageMulti ?? 1f;
            // m_armorDamageMulti is the fraction of damage that reaches the HP.
            if (armorMultiplier > 0.01f && armorMultiplier < 1f)
            {
                // For example, a limb with factor 0.5 turns 10 damage into 20 before armor scales
                // it back to 10.
                damage /= armorMultiplier;
            }
        }

        internal static void ForgetEnemy(EnemyAgent enemy)
        {
            if (enemy != null)
            {
                DamageStacks.Remove(enemy.GetInstanceID());
            }
        }

        internal static void Clear()
        {
            foreach (PurifierRayState state in PurifierRays.Values)
            {
                if (state.Visual != null)
                {
                    UnityEngine.Object.Destroy(state.Visual);
                }
            }
            PurifierRays.Clear();
            foreach (ShrinkState state in ShrunkEnemies.Values)
            {
                // The enemy may already be destroyed, so the restore is best-effort.
                try { if (state.Enemy != null) { state.Enemy.transform.localScale = state.BaseScale; } }
                catch { }
            }
            ShrunkEnemies.Clear();
            foreach (Projectile projectile in Projectiles)
            {
                if (projectile.Visual != null)
                {
                    UnityEngine.Object.Destroy(projectile.Visual);
                }
            }
            Projectiles.Clear();
            foreach (FadingRiftVisual visual in FadingRiftVisuals)
            {
                UnityEngine.Object.Destroy(visual.Visual);
            }
            FadingRiftVisuals.Clear();
            s_nextRiftFadeUpdate = 0f;
            s_lastThunderProjectile = null;
            s_lastThunderAt = 0f;
            s_replacementHitDepth = 0;
            // Frames still open at Clear are dropped without restoring their Previous links.
            s_currentNativeFire = null;
            NativeFireFrames.Clear();
            LoggedLaunchedArchetypes.Clear();
            while (VisualPool.Count > 0)
            {
                UnityEngine.Object.Destroy(VisualPool.Pop());
            }
            while (FireballPool.Count > 0)
            {
                UnityEngine.Object.Destroy(FireballPool.Pop());
            }
            while (GrenadePool.Count > 0)
            {
                UnityEngine.Object.Destroy(GrenadePool.Pop());
            }
            while (LightningLinePool.Count > 0)
            {
                UnityEngine.Object.Destroy(LightningLinePool.Pop());
            }
            LightningLinesByVisual.Clear();
            while (BlackHolePool.Count > 0)
            {
                UnityEngine.Object.Destroy(BlackHolePool.Pop());
            }
            if (s_blueMaterial != null)
            {
                UnityEngine.Object.Destroy(s_blueMaterial);
            }
            if (s_purpleMaterial != null)
            {
                UnityEngine.Object.Destroy(s_purpleMaterial);
            }
            if (s_fireballMaterial != null)
            {
                UnityEngine.Object.Destroy(s_fireballMaterial);
            }
            if (s_fireballCoreMaterial != null)
            {
                UnityEngine.Object.Destroy(s_fireballCoreMaterial);
            }
            if (s_fireTrailMaterial != null)
            {
                UnityEngine.Object.Destroy(s_fireTrailMaterial);
            }
            if (s_grenadeMaterial != null)
            {
                UnityEngine.Object.Destroy(s_grenadeMaterial);
            }
            if (s_dragonExplosionClip != null)
            {
                UnityEngine.Object.Destroy(s_dragonExplosionClip);
            }
            s_blueMaterial = null;
            s_purpleMaterial = null;
            s_fireballMaterial = null;
            s_fireballCoreMaterial = null;
            s_fireTrailMaterial = null;
            s_grenadeMaterial = null;
            // The prefab comes from an asset bundle and is only dereferenced here, not destroyed.
            s_dragonExplosionPrefab = null;
            s_dragonExplosionClip = null;
            DamageStacks.Clear();
            ExplosionTargets.Clear();
            ExpiredDamageStackKeys.Clear();
            s_currentBulletCategory = 0;
        }

        /// <summary>
        /// Returns false when the projectile should end this frame, whether by hit, wall, exhausted
        /// range or ownerless state.
        /// </summary>
        private static bool Advance(Projectile projectile, float delta)
        {
            if (projectile.Owner == null || delta <= 0f)
            {
                return projectile.Owner != null;
            }
            if (projectile.Archetype == 61506u)
            {
                return AdvanceGrenade(projectile, delta);
            }
            if (projectile.Archetype == 61504u)
            {
                ApplyRiftAttraction(projectile, delta);
            }

            // ChainRetargeted is reset every frame, so it only reports a chain hop made during
            // this call.
            projectile.ChainRetargeted = false;
            EnemyAgent target = projectile.Target;
            if (projectile.Archetype == 61503u && target != null && !RogueGameplayRuntime.IsEnemyAlive(target))
            {
                target = FindNextThunderTarget(projectile, projectile.Position);
                projectile.Target = target;
            }
            if (target != null && RogueGameplayRuntime.IsEnemyAlive(target))
            {
                Vector3 targetPos = target.Position + Vector3.up * 0.8f;
                Vector3 toTarget = targetPos - projectile.Position;
                if (toTarget.sqrMagnitude > 0.001f)
                {
                    // Thunder is a true pursuit projectile: once it has a live
                    // target it heads straight for it instead of a gradual homing turn.
                    projectile.Direction = projectile.Archetype == 61503u ? toTarget.normalized
                        : Vector3.RotateTowards(projectile.Direction, toTarget.normalized,
                            2.0f * delta, 0f);
                }
            }

            // The step is capped at the distance left, so Traveled never overshoots MaxDistance.
            float step = Mathf.Min(projectile.Speed * delta, projectile.MaxDistance - projectile.Traveled);
            if (step <= 0.001f)
            {
                return false;
            }
            var ray = new Ray(projectile.Position, projectile.Direction);
            // Shared query buffer: use it synchronously and never retain the
            // Il2Cpp array after Advance exits.
            float wallStep = step;
            bool hitWall = Physics.Raycast(ray, out var wallHit, step, s_worldMask, QueryTriggerInteraction.Ignore);
            if (hitWall)
            {
                wallStep = wallHit.distance;
            }
            // The overlap at the current position catches enemies the projectile already sits
            // inside, which a forward sweep starting inside a collider would miss.
            int collisions = Physics.OverlapSphereNonAlloc(projectile.Position, projectile.HitRadius,
                OverlapColliders, s_enemyMask, QueryTriggerInteraction.UseGlobal);
            if (collisions == OverlapColliders.Length)
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileOverlapLimit", "[VelmeliaHeavyWeapon] Projectile overlap buffer filled.", 5f);
            }
            projectile.CollisionCandidates += collisions;
            for (int i = 0; i < collisions; i++)
            {
                Collider collider = OverlapColliders[i];
                if (collider != null && TryResolveProjectileContact(projectile, collider,
                        collider.ClosestPoint(projectile.Position), out RaycastHit hit)
                    && ApplyProjectileHit(projectile, hit, 0f))
                {
                    return false;
                }
                // After a chain hop, position and direction have changed, so the remaining hits
                // from the old ray are stale and this frame stops.
                if (projectile.ChainRetargeted)
                {
                    UpdateVisual(projectile, Time.time);
                    return true;
                }
            }
            // The sweep stops at the wall distance, so enemies behind a wall are never hit.
            int rayHits = Physics.SphereCastNonAlloc(ray, projectile.HitRadius, EnemyHits,
                wallStep, s_enemyMask, QueryTriggerInteraction.UseGlobal);
            if (rayHits == EnemyHits.Length)
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileSweepLimit", "[VelmeliaHeavyWeapon] Projectile sweep buffer filled.", 5f);
            }
            projectile.CollisionCandidates += rayHits;
            // Process all hits closest-first this frame.
            Array.Clear(UsedHits, 0, UsedHits.Length);
            // Sweep results are not ordered, so a selection pass picks the nearest unused hit each
            // round, up to one round per hit.
            for (int pass = 0; pass < rayHits; pass++)
            {
                int bestIndex = -1;
                float bestDist = float.MaxValue;
                for (int i = 0; i < rayHits && i < EnemyHits.Length; i++)
                {
                    if (!UsedHits[i] && EnemyHits[i].collider != null && EnemyHits[i].distance < bestDist)
                    {
                        bestIndex = i;
                        bestDist = EnemyHits[i].distance;
                    }
                }
                if (bestIndex < 0)
                {
                    break;
                }
                UsedHits[bestIndex] = true;
                RaycastHit sweepHit = EnemyHits[bestIndex];
                float stepDistance = sweepHit.distance;
                if (TryResolveProjectileContact(projectile, sweepHit.collider, sweepHit.point, out RaycastHit precise))
                {
                    if (ApplyProjectileHit(projectile, precise, stepDistance))
                    {
                        return false;
                    }
                    if (projectile.ChainRetargeted)
                    {
                        UpdateVisual(projectile, Time.time);
                        return true;
                    }
                    continue;
                }
            }

            // Movement only reaches the wall, so the projectile stops at the contact point.
            projectile.Position += projectile.Direction * wallStep;
            projectile.Traveled += wallStep;
            try
            {
                EmitDragonRocketSparks(projectile);
                EmitDragonRocketDust(projectile);
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaRocketTrail", "[VelmeliaHeavyWeapon] Rocket trail unavailable: " + exception.Message, 5f);
            }
            if (projectile.Archetype == 61503u && s_lastThunderProjectile == projectile)
            {
                s_lastThunderPosition = projectile.Position;
                s_lastThunderAt = Time.time;
            }
            if (projectile.Visual != null)
            {
                UpdateVisual(projectile, Time.time);
            }
            // Rockets and rifts detonate on walls; other projectiles just end there.
            if (hitWall)
            {
                if (projectile.Archetype == 61502u)
                {
                    Explode(projectile, wallHit.point);
                }
                else if (projectile.Archetype == 61504u)
                {
                    DetonateRift(projectile, wallHit.point);
                }
                return false;
            }
            return projectile.Traveled < projectile.MaxDistance;
        }

        /// <summary>
        /// Grenades use gravity (18 m/s²) and bounce on world geometry at half speed. An enemy hit
        /// explodes them at once.
        /// </summary>
        private static bool AdvanceGrenade(Projectile projectile, float delta)
        {
            EnsureMasks();
            Vector3 motion = projectile.Velocity;
            float distance = motion.magnitude * delta;
            if (distance <= 0.001f)
            {
                return false;
            }
            if (Physics.SphereCast(projectile.Position, 0.16f, motion.normalized, out RaycastHit hit, distance,
                s_enemyMask | s_worldMask, QueryTriggerInteraction.Ignore))
            {
                // The position is pushed 0.17 m off the surface, just beyond the 0.16 m cast
                // radius, so the next cast does not start inside it.
                projectile.Position = hit.point + hit.normal * 0.17f;
                if (ResolveEnemy(hit.collider) != null)
                {
                    Explode(projectile, hit.point);
                    return false;
                }
                projectile.Velocity = Vector3.Reflect(motion, hit.normal) * 0.5f;
                // Below 1 m/s the grenade stops dead. A zero velocity then makes the next Advance
                // return false, so it explodes where it rests.
                if (projectile.Velocity.sqrMagnitude < 1f)
                {
                    projectile.Velocity = Vector3.zero;
                }
                UpdateVisual(projectile, Time.time);
                return true;
            }
            projectile.Position += motion * delta;
            projectile.Velocity = motion + Vector3.down * (18f * delta);
            projectile.Traveled += distance;
            UpdateVisual(projectile, Time.time);
            return projectile.Traveled < projectile.MaxDistance && Time.time < projectile.ExpiresAt;
        }

        private static void EmitDragonRocketDust(Projectile projectile)
        {
            if (projectile.Archetype != 61502u)
            {
                return;
            }
            float traveled = Vector3.Distance(projectile.Origin, projectile.Position);
            int emitted = 0;
            // Dust puffs fall every 0.75 m for the first 6 m, then every 2 m, with at most 4 per
            // frame to catch up.
            while (traveled >= projectile.NextDustDistance && emitted++ < 4)
            {
                float dustDistance = projectile.NextDustDistance;
                projectile.NextDustDistance += dustDistance <= 6f
                    ? 0.75f : 2f;
                try
                {
                    float backstep = Mathf.Min(1.5f, dustDistance);
                    FX_Manager.PlayEffect(false, FX_GroupName.Explosives,
                        projectile.Origin + projectile.Direction * (dustDistance - backstep),
                        Quaternion.LookRotation(-projectile.Direction), false);
                }
                catch
                {
                    // If the effect system throws once, the rest of this frame's dust is skipped.
                    return;
                }
            }
        }

        private static void EmitDragonRocketSparks(Projectile projectile)
        {
            if (projectile.Archetype != 61502u || Time.time < projectile.NextSparkAt)
            {
                return;
            }
            // One spark light every 0.05 s per rocket.
            projectile.NextSparkAt = Time.time + 0.05f;
            // This is a deliberately bounded "ember" cue; it does not allocate a
            // persistent light for each rocket and is budgeted as a transient light.
            KrpTransientVisualRuntime.SpawnPointLight(projectile.Position,
                new Color(1f, 0.55f, 0.18f, 1f),
                0.45f,
                1.4f,
                0.08f,
                "VelmeliaDragonRocketSpark",
                false);
        }

        /// <summary>
        /// Finds a native bullet receiver on the same enemy by casting a ray along the flight
        /// direction through the enemy's combined limb bounds, starting behind the contact point.
        /// </summary>
        private static bool TryResolveProjectileContact(Projectile projectile, Collider collider,
            Vector3 contactPoint, out RaycastHit hit)
        {
            hit = default;
            EnemyAgent enemy = ResolveEnemy(collider);
            if (enemy == null)
            {
                return false;
            }

            Bounds bounds = collider.bounds;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Dam_EnemyDamageLimb> limbs
                = enemy.Damage?.DamageLimbs;
            if (limbs != null)
            {
                for (int i = 0; i < limbs.Length; i++)
                {
                    Collider limbCollider = limbs[i]?.GetComponent<Collider>();
                    if (limbCollider != null && limbCollider.enabled
                        && limbCollider.gameObject.activeInHierarchy)
                    {
                        bounds.Encapsulate(limbCollider.bounds);
                    }
                }
            }
            // Slabs follow the true shot ray. The receiver is selected only if its
            // own enemy root matches this projectile's intersected receiver.
            Vector3 forwardAxis = projectile.Direction;
            float contactOnRay = Vector3.Dot(contactPoint - projectile.Position, forwardAxis);
            // The cast is projected onto the line parallel to the flight direction through the
            // contact point, so it runs along the true shot path.
            Vector3 center = contactPoint - forwardAxis * contactOnRay;
            // The length covers the whole enemy (bounds diagonal) plus the hit radius, so the ray
            // starts outside every limb.
            float length = bounds.size.magnitude + projectile.HitRadius + 0.1f;
            Vector3 slabStart = center - forwardAxis * length;
            int receivers = Physics.RaycastNonAlloc(slabStart, forwardAxis, ReceiverHits,
                length + Mathf.Max(0f, contactOnRay) + 0.1f,
                LayerManager.MASK_BULLETWEAPON_RAY, QueryTriggerInteraction.UseGlobal);
            if (receivers == ReceiverHits.Length)
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileReceiverLimit", "[VelmeliaHeavyWeapon] Receiver ray buffer filled.", 5f);
            }
            float receiverDistance = float.MaxValue;
            for (int index = 0; index < receivers; index++)
            {
                RaycastHit candidate = ReceiverHits[index];
                if (candidate.collider == null
                    || candidate.collider.GetComponentInParent<IDamageable>() == null)
                {
                    continue;
                }
                EnemyAgent resolved = ResolveEnemy(candidate.collider);
                // Only the nearest receiver belonging to the same enemy counts, so a limb of a
                // different enemy in front is not hit by mistake.
                if (resolved != null && resolved.Pointer == enemy.Pointer
                    && candidate.distance < receiverDistance)
                {
                    receiverDistance = candidate.distance;
                    hit = candidate;
                }
            }
            return receiverDistance < float.MaxValue;
        }

        /// <summary>
        /// Returns true when the projectile is used up. Thunder chain hops return false with
        /// ChainRetargeted set.
        /// </summary>
        private static bool ApplyProjectileHit(Projectile projectile, RaycastHit hit, float stepDistance)
        {
            EnemyAgent enemy = ResolveEnemy(hit.collider);
            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)
                || enemy.DimensionIndex != projectile.Owner.DimensionIndex
                || projectile.HitEnemies.Contains(enemy.GetInstanceID()))
            {
                return false;
            }
            // Reject occluded contacts for larger projectiles.
            if (projectile.HitRadius >= 0.5f
                && Physics.Linecast(projectile.Position, enemy.Position + Vector3.up * 0.8f,
                s_worldMask | LayerManager.MASK_EXPLOSION_BLOCKERS, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (projectile.Archetype == 61504u)
            {
                DetonateRift(projectile, hit.point);
                return true;
            }

            // The hit distance is reported as total flight distance, so native damage falloff
            // treats it like a long bullet.
            hit.distance = projectile.Traveled + stepDistance;
            projectile.ResolvedReceivers++;
            projectile.HitData.rayHit = hit;
            projectile.HitData.fireDir = projectile.Direction;
            projectile.HitData.hasFireDir = true;
            float healthBefore = enemy.Damage != null ? enemy.Damage.Health : 0f;
            bool native = false;
            s_replacementHitDepth++;
            try
            {
                // The search id is unique per projectile, so the native per-shot deduplication
                // does not merge hits from different projectiles.
                native = BulletWeapon.BulletHit(projectile.HitData, true, 0f, projectile.DamageSearchId, true);
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileNativeHit:" + projectile.Archetype,
                    "[VelmeliaHeavyWeapon] Native projectile hit failed: " + exception.Message, 5f);
            }
            finally
            {
                s_replacementHitDepth--;
            }
            // Apply the damage directly when the native call failed or, on the host,
            // did not visibly reduce health.
            if (!native || (RogueEventSync.IsHostAuthority() && enemy.Damage != null
                && RogueGameplayRuntime.IsEnemyAlive(enemy)
                && enemy.Damage.Health >= healthBefore - 0.01f))
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileDamageFallback:" + projectile.Archetype,
                    $"[VelmeliaHeavyWeapon] Native projectile hit did not change health; using direct damage for {projectile.Archetype}.", 5f);
                RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, projectile.Owner, projectile.HitData.damage,
                    projectile.HitData.damage * projectile.HitData.staggerMulti,
                    projectile.HitData.gearCategoryId, "VelmeliaProjectile");
            }
            projectile.HitEnemies.Add(enemy.GetInstanceID());
            projectile.Hits++;

            if (projectile.Archetype == 61503u)
            {
                // Thunder chains stop after PierceLimit enemies (8).
                if (projectile.Hits >= projectile.PierceLimit)
                {
                    return true;
                }
                Vector3 nextOrigin = enemy.Position + Vector3.up * 0.8f;
                EnemyAgent nextTarget = FindNextThunderTarget(projectile, nextOrigin);
                if (nextTarget == null)
                {
                    return true;
                }
                // The bolt jumps to the struck enemy's chest height and heads for the next target
                // from there.
                projectile.Position = nextOrigin;
                projectile.Target = nextTarget;
                projectile.Direction = (nextTarget.Position + Vector3.up * 0.8f - nextOrigin).normalized;
                projectile.ThunderPrevious = null;
                projectile.ThunderAnchor = nextOrigin;
                projectile.HasThunderAnchor = true;
                projectile.ChainRetargeted = true;
                return false;
            }

            if (projectile.Archetype is 61502u or 61506u)
            {
                Explode(projectile, hit.point);
                return true;
            }
            // Piercing projectiles end after PierceLimit distinct enemies.
            return projectile.Hits >= projectile.PierceLimit;
        }

        /// <summary>
        /// Only the host moves enemies. Each living enemy inside 20 m is pulled horizontally toward
        /// the rift at up to 12 m/s and stops 1 m from its centre.
        /// </summary>
        private static void ApplyRiftAttraction(Projectile projectile, float delta)
        {
            if (projectile.Owner == null || !RogueEventSync.IsHostAuthority())
            {
                return;
            }
            const float attractRadius = RiftAttractRadius;
            float radiusSq = attractRadius * attractRadius;
            NavMeshHit navHit = default;
            try
            {
                float pullFromPlayerRange = Vector3.Distance(projectile.Owner.Position, projectile.Position)
                    + attractRadius + 2f;
                foreach (EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(
                    projectile.Owner, pullFromPlayerRange))
                {
                    if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)
                        || enemy.DimensionIndex != projectile.Owner.DimensionIndex)
                    {
                        continue;
                    }
                    Vector3 from = enemy.Position;
                    Vector3 center = projectile.Position;
                    center.y = from.y;
                    Vector3 toCenter = center - from;
                    float distance = toCenter.magnitude;
                    if (distance <= 1f || distance * distance > radiusSq)
                    {
                        continue;
                    }
                    // The step never crosses the 1 m stop ring: at distance 1.5 m and 12 m/s, a
                    // frame moves at most 0.5 m.
                    Vector3 step = toCenter / distance * MathF.Min(RiftAttractSpeed * delta, distance - 1f);
                    Vector3 target = from + step;
                    INavigation agent = enemy.AI?.m_navMeshAgent;
                    bool onNavMesh = agent != null && agent.enabled && agent.isOnNavMesh;
                    if (onNavMesh)
                    {
                        // Navmesh agents only move when the target is on the graph and the
                        // straight path is clear, so they are never pushed through walls.
                        if (!agent.IsPositionOnGraph(target) || agent.Raycast(target, ref navHit))
                        {
                            continue;
                        }
                        enemy.AI.NavmeshAgentWarp(target);
                    }
                    else
                    {
                        enemy.GoodPosition = target;
                    }
                    enemy.Position = target;
                    enemy.transform.position = target;
                    // The transform sync is captured so clients see the pulled position.
                    if (enemy.TransfromSync != null)
                    {
                        if (onNavMesh)
                        {
                            enemy.TransfromSync.CaptureToBuffer();
                        }
                        else
                        {
                            enemy.TransfromSync.CaptureToBufferFallback();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaRiftAttraction", "[VelmeliaHeavyWeapon] Rift attraction update failed: " + exception.Message, 2f);
            }
        }

        /// <summary>
        /// Each rift detonates only once, whether by hit, wall or timeout. It deals 200 damage and
        /// 200 stagger within 10 m.
        /// </summary>
        private static void DetonateRift(Projectile projectile, Vector3 position)
        {
            if (projectile.RiftDetonated || projectile.Owner == null)
            {
                return;
            }
            projectile.RiftDetonated = true;
            RogueGameplayRuntime.ApplyToolExplosionDamage(projectile.Owner, position,
                RiftDamageRadius, 200f, 200f,
                61404u, "VelmeliaRiftExplosion");
            KrpTransientVisualRuntime.SpawnPointLight(position,
                new Color(0.55f, 0.2f, 1f),
                10f,
                10f,
                0.35f,
                "VelmeliaRiftExplosion",
                true);
        }

        private static void Explode(Projectile projectile, Vector3 position)
        {
            PlayerAgent player = projectile.Owner;
            if (player == null)
            {
                return;
            }
            if (projectile.Exploded)
            {
                return;
            }
            projectile.Exploded = true;
            // The rocket covers 10 m and the grenade 5 m.
            float radius = projectile.Archetype == 61502u ? DragonExplosionOuterRadius : 5f;
            // The reach limit spans player-to-blast distance plus radius plus 2 m, so every enemy
            // in range is a candidate.
            IReadOnlyList<EnemyAgent> reachable = RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(
                player, Vector3.Distance(player.Position, position) + radius + 2f);
            ExplosionTargets.Clear();
            for (int i = 0; i < reachable.Count; i++)
            {
                EnemyAgent enemy = reachable[i];
                if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy)
                    && (enemy.Position - position).sqrMagnitude <= radius * radius)
                {
                    ExplosionTargets.Add(enemy);
                }
            }
            try
            {
                foreach (EnemyAgent enemy in ExplosionTargets)
                {
                    if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(enemy.Position, position);
                    if (distance > radius)
                    {
                        continue;
                    }
                    float damage = projectile.Archetype == 61506u ? 75f : 110f;
                    float minimum = projectile.Archetype == 61506u ? 24.75f : 36.3f;
                    float vanillaRadius = projectile.Archetype == 61506u ? 5.2f : DragonExplosionDamageRadius;
                    // Damage falls linearly from full at the centre toward the minimum at the
                    // damage radius. For example, a rocket hitting 5.2 m away: 110 → 36.3 at t =
                    // 0.5, about 73.2.
                    float applied = Mathf.Lerp(damage, minimum, Mathf.Clamp01(distance / vanillaRadius));
                    RogueGameplayRuntime.ApplyToolDamageToEnemy(
                        enemy, player, applied, applied * 10f,
                        projectile.Archetype == 61506u ? 61406u : 61402u,
                        projectile.Archetype == 61506u ? "VelmeliaGrenadeExplosion" : "VelmeliaDragonExplosion");
                }
            }
            finally
            {
                ExplosionTargets.Clear();
            }

            SpawnDragonExplosionVisual(position, projectile.Archetype == 61502u);
            if (projectile.Archetype == 61502u)
            {
                VelmeliaHeavyWeaponSfx.PlayDragonExplosion(position);
            }
            // Transient budgeted light so the explosion is visible without
            // allocating a permanent light per explosion.
            KrpTransientVisualRuntime.SpawnPointLight(position,
                new Color(1f, 0.28f, 0.08f),
                projectile.Archetype == 61502u ? 10f : 5f,
                projectile.Archetype == 61502u ? 14f : 7f,
                0.3f,
                "VelmeliaDragonExplosion",
                false);
            try
            {
                // This native call damages players in the blast as well; enemies already took
                // damage above.
                DamageUtil.DoExplosionDamage(position,
                    projectile.Archetype == 61502u ? DragonExplosionDamageRadius : 5.2f,
                    projectile.Archetype == 61506u ? 75f : 110f,
                    LayerManager.MASK_EXPLOSION_TARGETS, LayerManager.MASK_EXPLOSION_BLOCKERS,
                    false, 0f);
            }
            catch (Exception error)
            {
                RogueLogger.InfoRateLimited("VelmeliaRocketExplosionPlayers",
                    "[VelmeliaHeavyWeapon] Explosion player damage failed: " + error.Message, 5f);
            }
        }

        private static void SpawnDragonExplosionVisual(Vector3 position, bool dragon)
        {
            try
            {
                if (s_dragonExplosionPrefab == null)
                {
                    s_dragonExplosionPrefab = KrpAssetManager.LoadGameObjectFromBundle(
                        "forge-vfx.bundle", "forge_explosion");
                }
                if (KrpTransientVisualRuntime.TrySpawnPrefab(s_dragonExplosionPrefab, position,
                    Quaternion.identity, 0.72f,
                    "VelmeliaDragonExplosion", out GameObject instance, true, false)
                    && instance != null)
                {
                    Animation animation = instance.GetComponent<Animation>() ?? instance.AddComponent<Animation>();
                    if (s_dragonExplosionClip == null)
                    {
                        s_dragonExplosionClip = CreateDragonExplosionClip();
                    }
                    if (animation.GetClip("KRP_DragonExpandContract") == null)
                    {
                        animation.AddClip(s_dragonExplosionClip, "KRP_DragonExpandContract");
                    }
                    // The scale is set before the clip plays. The clip then animates localScale
                    // itself, from 0.08 up to 1.4 and back down to 0.02.
                    instance.transform.localScale = Vector3.one * (dragon
                        ? 0.16f
                        : 0.08f);
                    animation.Play("KRP_DragonExpandContract");
                }
            }
            catch (Exception error)
            {
                RogueLogger.InfoRateLimited("VelmeliaDragonExplosionVisual",
                    "[VelmeliaHeavyWeapon] Dragon explosion visual failed: " + error.Message, 5f);
            }
        }

        /// <summary>
        /// Picks the nearest living enemy within 50 m (thunder) or 30 m, inside about a 41°
        /// half-cone of the flight direction (dot ≥ 0.75).
        /// </summary>
        private static EnemyAgent FindTarget(Projectile projectile)
        {
            int count = Physics.OverlapSphereNonAlloc(projectile.Position, projectile.Archetype == 61503u ? 50f : 30f,
                TargetColliders, s_enemyMask, QueryTriggerInteraction.UseGlobal);
            EnemyAgent best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                EnemyAgent enemy = ResolveEnemy(TargetColliders[i]);
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }
                Vector3 toEnemy = enemy.Position - projectile.Position;
                float distance = toEnemy.sqrMagnitude;
                if (distance < 0.01f || distance >= bestScore
                    || Vector3.Dot(toEnemy.normalized, projectile.Direction) < 0.75f)
                {
                    continue;
                }
                best = enemy;
                bestScore = distance;
            }
            return best;
        }

        /// <summary>
        /// The next chain target is the nearest unhit enemy within 18 m (324 = 18²) with a clear
        /// line of sight.
        /// </summary>
        private static EnemyAgent FindNextThunderTarget(Projectile projectile, Vector3 origin)
        {
            float range = Vector3.Distance(projectile.Owner.Position, origin)
                + 18f;
            IReadOnlyList<EnemyAgent> reachable = RogueGameplayRuntime
                .GetLivingEnemiesReachableFromPlayer(projectile.Owner, range);
            EnemyAgent best = null;
            float bestScore = 324f;
            eDimensionIndex dimension = projectile.Owner.DimensionIndex;
            for (int i = 0; i < reachable.Count; i++)
            {
                EnemyAgent enemy = reachable[i];
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)
                    || enemy.DimensionIndex != dimension
                    || projectile.HitEnemies.Contains(enemy.GetInstanceID()))
                {
                    continue;
                }
                Vector3 target = enemy.Position + Vector3.up * 0.8f;
                float distance = (target - origin).sqrMagnitude;
                if (distance < 0.01f || distance >= bestScore
                    || Physics.Linecast(origin, target,
                        s_worldMask | LayerManager.MASK_EXPLOSION_BLOCKERS,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                best = enemy;
                bestScore = distance;
            }
            return best;
        }

        /// <summary>
        /// This is a fresh copy, so each projectile's later changes to rayHit or fireDir never
        /// touch the caller's hit data.
        /// </summary>
        private static Weapon.WeaponHitData CopyHitData(Weapon.WeaponHitData source) => new Weapon.WeaponHitData
        {
            fireAtPos = source.fireAtPos,
            hasFireDir = source.hasFireDir,
            angOffsetX = source.angOffsetX,
            angOffsetY = source.angOffsetY,
            randomSpread = source.randomSpread,
            maxRayDist = source.maxRayDist,
            fireDir = source.fireDir,
            owner = source.owner,
            damage = source.damage,
            staggerMulti = source.staggerMulti,
            precisionMulti = source.precisionMulti,
            damageFalloff = source.damageFalloff,
            vfxBulletHit = source.vfxBulletHit,
            gearCategoryId = source.gearCategoryId
        };

        internal static EnemyAgent ResolveEnemy(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }
            EnemyAgent enemy = collider.GetComponentInParent<EnemyAgent>();
            if (enemy != null)
            {
                return enemy;
            }
            // Colliders not under an EnemyAgent are resolved through their damageable, whose base
            // agent must be of enemy type.
            IDamageable damagable = collider.GetComponent<ColliderMaterial>()?.Damageable
                ?? collider.GetComponentInParent<IDamageable>();
            Agent agent = damagable?.GetBaseDamagable()?.GetBaseAgent() ?? damagable?.GetBaseAgent();
            if (agent == null || agent.Type != AgentType.Enemy)
            {
                return null;
            }
            return agent.TryCast<EnemyAgent>();
        }

        private static GameObject RentVisual(Projectile projectile)
        {
            try
            {
                if (projectile.Archetype == 61502u)
                {
                    return RentFireballVisual(projectile);
                }
                if (projectile.Archetype == 61506u)
                {
                    return RentGrenadeVisual(projectile);
                }
                if (projectile.Archetype == 61503u)
                {
                    return RentLightningVisual(projectile);
                }
                if (projectile.Archetype == 61504u)
                {
                    GameObject rift = RentBlackHoleVisual(projectile);
                    if (rift != null)
                    {
                        return rift;
                    }
                }
                GameObject visual = VisualPool.Count > 0 ? VisualPool.Pop() : CreateVisual();
                projectile.VisualKind = ProjectileVisualKind.Sphere;
                visual.transform.position = projectile.Position;
                visual.transform.localScale = Vector3.one * (projectile.Archetype == 61502u ? 0.16f : 0.08f);
                Renderer renderer = visual.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = projectile.Archetype == 61504u ? s_purpleMaterial : s_blueMaterial;
                }
                visual.SetActive(true);
                var trail = visual.GetComponent<TrailRenderer>();
                if (trail != null)
                {
                    trail.sharedMaterial = projectile.Archetype == 61504u ? s_purpleMaterial : s_blueMaterial;
                    trail.Clear();
                }
                return visual;
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaProjectileVisual", "[VelmeliaHeavyWeapon] Projectile visual unavailable: " + exception.Message, 5f);
                return null;
            }
        }

        private static GameObject RentLightningVisual(Projectile projectile)
        {
            if (s_blueMaterial == null)
            {
                s_blueMaterial = CreateMaterial(new Color(0.15f, 0.55f, 1f));
            }
            GameObject visual = LightningLinePool.Count > 0 ? LightningLinePool.Pop() : CreateLightningLineVisual();
            visual.SetActive(true);
            projectile.VisualKind = ProjectileVisualKind.LightningLine;
            // Relies on every pooled lightning root being registered in LightningLinesByVisual at
            // creation.
            projectile.LightningLines = LightningLinesByVisual[visual.GetInstanceID()];
            // Random.Range with ints excludes the upper bound, so 3..6 chains are shown, within
            // the 6 lines each visual owns.
            projectile.LightningChainCount = UnityEngine.Random.Range(3, 7);
            for (int i = 0; i < projectile.LightningLines.Length; i++)
            {
                projectile.LightningLines[i].enabled = i < projectile.LightningChainCount;
            }
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential: false);
            return visual;
        }

        private static GameObject RentFireballVisual(Projectile projectile)
        {
            GameObject visual = FireballPool.Count > 0 ? FireballPool.Pop() : CreateFireballVisual();
            visual.transform.position = projectile.Position;
            visual.transform.localScale = Vector3.one * 0.55f;
            visual.SetActive(true);
            visual.GetComponent<TrailRenderer>()?.Clear();
            projectile.VisualKind = ProjectileVisualKind.Fireball;
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential: false);
            return visual;
        }

        private static GameObject RentGrenadeVisual(Projectile projectile)
        {
            GameObject visual = GrenadePool.Count > 0 ? GrenadePool.Pop() : CreateGrenadeVisual();
            visual.transform.position = projectile.Position;
            visual.transform.localScale = Vector3.one * 0.22f;
            visual.SetActive(true);
            visual.GetComponent<TrailRenderer>()?.Clear();
            projectile.VisualKind = ProjectileVisualKind.Grenade;
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual);
            return visual;
        }

        private static GameObject RentBlackHoleVisual(Projectile projectile)
        {
            var effectBundle = KrpAssetManager.LoadGameObjectFromBundle("forge-vfx.bundle", "forge_black_hole");
            // Returns null, letting the caller fall back to a sphere, when the bundle is
            // unavailable or the spawn budget is used up.
            if (effectBundle == null || !KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, essential: false))
            {
                return null;
            }
            GameObject visual = BlackHolePool.Count > 0 ? BlackHolePool.Pop() : UnityEngine.Object.Instantiate(effectBundle);
            // The rename marks a freshly instantiated prefab, so the bundle's own lights are
            // stripped once and a single controlled light is added.
            if (visual.name != "KRP_RiftBlackHoleProjectile")
            {
                visual.name = "KRP_RiftBlackHoleProjectile";
                foreach (Light stale in visual.GetComponentsInChildren<Light>(true))
                {
                    if (stale != null)
                    {
                        UnityEngine.Object.DestroyImmediate(stale.gameObject);
                    }
                }
            }
            Light rift = visual.GetComponent<Light>() ?? visual.AddComponent<Light>();
            rift.type = LightType.Point;
            rift.color = new Color(0.55f, 0.2f, 1f);
            rift.range = RiftBlackHoleLightRange;
            rift.intensity = 2f;
            rift.shadows = LightShadows.None;
            rift.enabled = true;
            visual.transform.position = projectile.Position;
            visual.transform.localScale = Vector3.one * RiftBlackHoleVisualScale;
            visual.SetActive(true);
            var particles = visual.GetComponent<ParticleSystem>();
            // Particles are cleared before playing, so a reused visual does not show leftovers
            // from its last rift.
            particles?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles?.Play(true);
            projectile.VisualKind = ProjectileVisualKind.BlackHole;
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential: false);
            VelmeliaHeavyWeaponSfx.PlayRiftLoop(visual);
            return visual;
        }

        private static GameObject CreateFireballVisual()
        {
            GameObject fireball = new GameObject("KRP_DragonFireball") { name = "KRP_DragonFireball" };
            if (s_fireballMaterial == null)
            {
                s_fireballMaterial = CreateMaterial(new Color(1f, 0.45f, 0.15f, 0.55f));
            }
            if (s_fireballCoreMaterial == null)
            {
                s_fireballCoreMaterial = CreateMaterial(new Color(1f, 0.9f, 0.5f, 1f));
            }
            CreateFireballShell(fireball.transform, 0.32f, s_fireballMaterial);
            CreateFireballShell(fireball.transform, 0.18f, s_fireballCoreMaterial);
            var trail = fireball.AddComponent<TrailRenderer>();
            trail.time = 0.48f;
            trail.minVertexDistance = 0.045f;
            trail.widthMultiplier = 0.42f;
            trail.startColor = new Color(1f, 0.72f, 0.12f, 0.95f);
            trail.endColor = new Color(0.85f, 0.06f, 0.01f, 0f);
            if (s_fireTrailMaterial == null)
            {
                s_fireTrailMaterial = CreateMaterial(Color.white);
            }
            trail.sharedMaterial = s_fireTrailMaterial;
            Light flame = fireball.AddComponent<Light>();
            flame.type = LightType.Point;
            flame.color = new Color(1f, 0.3f, 0.035f);
            flame.intensity = 2.1f;
            flame.range = 4f;
            flame.shadows = LightShadows.None;
            return fireball;
        }

        private static void CreateFireballShell(Transform parent, float size, Material material)
        {
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider collider = shell.GetComponent<Collider>();
            if (collider != null)
            {
                // Shell colliders are removed so the visual can never block casts or be hit.
                UnityEngine.Object.Destroy(collider);
            }
            shell.transform.SetParent(parent, false);
            shell.transform.localScale = Vector3.one * size;
            Renderer renderer = shell.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        private static GameObject CreateGrenadeVisual()
        {
            // Simple shell without colliders plus a tiny point ember.
            GameObject grenade = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            grenade.name = "KRP_GrenadeLauncherProjectile";
            Collider collider = grenade.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
            Renderer renderer = grenade.GetComponent<Renderer>();
            if (renderer != null)
            {
                if (s_grenadeMaterial == null)
                {
                    s_grenadeMaterial = CreateMaterial(new Color(0.12f, 0.025f, 0.015f));
                }
                renderer.sharedMaterial = s_grenadeMaterial;
            }
            var trail = grenade.AddComponent<TrailRenderer>();
            trail.time = 0.22f;
            trail.minVertexDistance = 0.04f;
            trail.widthMultiplier = 0.13f;
            trail.startColor = new Color(1f, 0.15f, 0.03f, 0.8f);
            trail.endColor = new Color(0.25f, 0.01f, 0f, 0f);
            if (s_fireTrailMaterial == null)
            {
                s_fireTrailMaterial = CreateMaterial(Color.white);
            }
            trail.sharedMaterial = s_fireTrailMaterial;
            Light ember = grenade.AddComponent<Light>();
            ember.type = LightType.Point;
            ember.color = new Color(1f, 0.08f, 0.02f);
            ember.intensity = 1.2f;
            ember.range = 2f;
            ember.shadows = LightShadows.None;
            return grenade;
        }

        private static AnimationClip CreateDragonExplosionClip()
        {
            var clip = new AnimationClip { legacy = true };
            var curve = new AnimationCurve(new Keyframe[]
            {
                new Keyframe(0f, 0.08f),
                new Keyframe(0.23f, 1.4f),
                new Keyframe(0.44f, 1.05f),
                new Keyframe(0.72f, 0.02f)
            });
            var path = Il2CppInterop.Runtime.Il2CppType.Of<Transform>();
            // Animate local x/y/z of the transform scale.
            clip.SetCurve("", path, "localScale.x", curve);
            clip.SetCurve("", path, "localScale.y", curve);
            clip.SetCurve("", path, "localScale.z", curve);
            return clip;
        }

        private static GameObject CreateLightningLineVisual()
        {
            GameObject root = new GameObject("KRP_ThunderProjectileLightningLine");
            LineRenderer[] lines = new LineRenderer[6];
            for (int i = 0; i < 6; i++)
            {
                GameObject child = new GameObject($"Chain_{i}");
                child.transform.SetParent(root.transform, false);
                var line = child.AddComponent<LineRenderer>();
                line.sharedMaterial = s_blueMaterial;
                line.positionCount = 25;
                line.widthMultiplier = 0.013f + i * 0.0015f;
                line.startColor = new Color(0.85f, 0.96f, 1f, 0.95f);
                line.endColor = new Color(0.25f, 0.6f, 1f, 0.8f);
                line.numCapVertices = 2;
                line.useWorldSpace = true;
                lines[i] = line;
            }
            LightningLinesByVisual[root.GetInstanceID()] = lines;
            return root;
        }

        private static void UpdateVisual(Projectile projectile, float now)
        {
            GameObject visual = projectile.Visual;
            if (visual == null)
            {
                return;
            }
            if (projectile.VisualKind == ProjectileVisualKind.BlackHole
                || projectile.VisualKind == ProjectileVisualKind.Fireball
                || projectile.VisualKind == ProjectileVisualKind.Grenade
                || projectile.VisualKind == ProjectileVisualKind.Sphere)
            {
                visual.transform.position = projectile.Position;
                if (projectile.VisualKind == ProjectileVisualKind.Fireball)
                {
                    // The Perlin noise is seeded per projectile, so rockets flicker independently,
                    // between 0.9 and 1.1.
                    float flicker = 0.9f + 0.2f * Mathf.PerlinNoise(now * 14f, projectile.DamageSearchId * 0.001f);
                    visual.transform.localScale = Vector3.one * (0.55f * flicker);
                    Light fireLight = visual.GetComponent<Light>();
                    if (fireLight != null)
                    {
                        fireLight.intensity = 2.1f * flicker;
                    }
                }
                else if (projectile.VisualKind == ProjectileVisualKind.Grenade)
                {
                    // Tiny sharp bursts only. The detonation already happens at impact,
                    // so the live round intentionally has no large pulsing nova.
                    float remaining = Mathf.Clamp01((projectile.ExpiresAt - Time.time) / 2.5f);
                    // Blinking speeds up from 8 to 32 as the 2.5 s fuse runs out.
                    float burst = Mathf.Sin(Time.time * Mathf.Lerp(8f, 32f, 1f - remaining));
                    Light grenadeLight = visual.GetComponent<Light>();
                    if (grenadeLight != null)
                    {
                        grenadeLight.intensity = burst > 0f ? 1.8f : 0.25f;
                    }
                }
                return;
            }

            Vector3 end = projectile.Position;
            float trailLength = Mathf.Min(6f, Mathf.Max(0.8f, projectile.Traveled));
            Vector3 start = end - projectile.Direction * trailLength;
            // After a kill/chain the returned bolt starts at the real source of the
            // new bolt: the previous bolt if still alive, otherwise the last anchor.
            if (projectile.HasThunderAnchor)
            {
                Projectile previous = projectile.ThunderPrevious;
                // The anchor follows the previous bolt only while it is still a live projectile.
                if (previous != null && Projectiles.Contains(previous))
                {
                    projectile.ThunderAnchor = previous.Position;
                }
                // The anchor is used only within 20 m (400 = 20²), so a distant anchor does not
                // stretch the bolt across the level.
                if ((end - projectile.ThunderAnchor).sqrMagnitude < 400f)
                {
                    start = projectile.ThunderAnchor;
                }
            }
            // The line geometry is refreshed 20 times a second.
            if (now < projectile.NextVisualUpdateAt || projectile.LightningLines == null)
            {
                return;
            }
            Vector3 side = Vector3.Cross(projectile.Direction, Vector3.up);
            // The fallback axis covers near-vertical flight, where the cross product with up
            // vanishes.
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.Cross(projectile.Direction, Vector3.right);
            }
            side.Normalize();
            Vector3 up = Vector3.Cross(projectile.Direction, side).normalized;
            for (int chain = 0; chain < projectile.LightningChainCount; chain++)
            {
                LineRenderer line = projectile.LightningLines[chain];
                // 2.39996 rad is the golden angle, which spreads the chains evenly around the bolt
                // axis.
                float phase = chain * 2.39996f + (projectile.DamageSearchId % 17);
                // Perpendicular offset: each chain is its own arcing
                // bolt, so distinct paths are visible.
                Vector3 split = (side * Mathf.Cos(phase) + up * Mathf.Sin(phase)) * 0.045f;
                // 25 points match positionCount, and the arc term pins both ends of each line to
                // the path.
                for (int point = 0; point <= 24; point++)
                {
                    float t = point / 24f;
                    float arc = Mathf.Sin(t * Mathf.PI);
                    float first = Mathf.Sin(now * 57f + point * 3.1f + phase) * 0.09f * arc;
                    float second = Mathf.Sin(now * 43f + point * 4.7f + phase * 1.7f) * 0.09f * arc;
                    line.SetPosition(point, Vector3.Lerp(start, end, t) + split + side * first + up * second);
                }
            }
            projectile.NextVisualUpdateAt = now + 0.05f;
        }

        private static GameObject CreateVisual()
        {
            if (s_blueMaterial == null)
            {
                s_blueMaterial = CreateMaterial(new Color(0.15f, 0.55f, 1f));
            }
            if (s_purpleMaterial == null)
            {
                s_purpleMaterial = CreateMaterial(new Color(0.68f, 0.12f, 1f));
            }
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = "KRP_VelmeliaProjectile";
            Collider collider = visual.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
            var trail = visual.AddComponent<TrailRenderer>();
            trail.time = 0.15f;
            trail.widthMultiplier = 0.11f;
            trail.sharedMaterial = s_blueMaterial;
            return visual;
        }

        private static Material CreateMaterial(Color color) => new Material(Shader.Find("Sprites/Default")) { color = color };

        /// <summary>
        /// Lightning and sphere pools hold up to 32, fireballs 8 and grenades 16; extras are
        /// destroyed. Black holes go to the fade list, and UpdateFadingRiftVisuals pools them
        /// later.
        /// </summary>
        private static void ReturnVisual(Projectile projectile)
        {
            GameObject visual = projectile.Visual;
            if (visual == null)
            {
                return;
            }
            if (projectile.VisualKind == ProjectileVisualKind.LightningLine)
            {
                visual.SetActive(false);
                if (LightningLinePool.Count < MaxPooledVisuals)
                {
                    LightningLinePool.Push(visual);
                }
                else
                {
                    // The line lookup entry is removed together with the destroyed root, so the
                    // dictionary does not keep dead arrays.
                    LightningLinesByVisual.Remove(visual.GetInstanceID());
                    UnityEngine.Object.Destroy(visual);
                }
                return;
            }
            if (projectile.VisualKind == ProjectileVisualKind.BlackHole)
            {
                VelmeliaHeavyWeaponSfx.StopRiftLoop(visual);
                var blackHoleParticles = visual.GetComponent<ParticleSystem>();
                blackHoleParticles?.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                FadingRiftVisuals.Add(new FadingRiftVisual(visual, Time.time));
                return;
            }
            if (projectile.VisualKind == ProjectileVisualKind.Fireball)
            {
                visual.SetActive(false);
                if (FireballPool.Count < 8)
                {
                    FireballPool.Push(visual);
                }
                else
                {
                    UnityEngine.Object.Destroy(visual);
                }
                return;
            }
            if (projectile.VisualKind == ProjectileVisualKind.Grenade)
            {
                visual.SetActive(false);
                if (GrenadePool.Count < 16)
                {
                    GrenadePool.Push(visual);
                }
                else
                {
                    UnityEngine.Object.Destroy(visual);
                }
                return;
            }
            visual.SetActive(false);
            if (VisualPool.Count < MaxPooledVisuals)
            {
                VisualPool.Push(visual);
                return;
            }
            UnityEngine.Object.Destroy(visual);
        }

        private static uint NextDamageSearchId()
        {
            // This is a private native-damage marker. Keep it away from zero and
            // from the modest IDs native weapons generate.
            s_nextDamageSearchId++;
            // On wraparound past uint.MaxValue, the id restarts at the base instead of near zero.
            if (s_nextDamageSearchId < 0xB0000000u)
            {
                s_nextDamageSearchId = 0xB0000000u;
            }
            return s_nextDamageSearchId;
        }

        private static void UpdateFadingRiftVisuals(float now)
        {
            for (int index = FadingRiftVisuals.Count - 1; index >= 0; index--)
            {
                FadingRiftVisual fading = FadingRiftVisuals[index];
                // Over 0.7 s the visual shrinks and dims linearly; at 0.35 s it is half scale.
                float remaining = 1f - Mathf.Clamp01((now - fading.StartedAt) / RiftFadeDuration);
                if (remaining <= 0f)
                {
                    fading.Visual.SetActive(false);
                    // The full scale is restored before pooling, because rent sets it again but a
                    // stale value would flash in.
                    fading.Visual.transform.localScale = Vector3.one * RiftBlackHoleVisualScale;
                    if (BlackHolePool.Count < 8)
                    {
                        BlackHolePool.Push(fading.Visual);
                    }
                    else
                    {
                        VelmeliaHeavyWeaponSfx.StopRiftLoop(fading.Visual, destroySource: true);
                        UnityEngine.Object.Destroy(fading.Visual);
                    }
                    FadingRiftVisuals.RemoveAt(index);
                    continue;
                }
                fading.Visual.transform.localScale = Vector3.one * RiftBlackHoleVisualScale * remaining;
                Light fade = fading.Visual.GetComponent<Light>();
                if (fade != null)
                {
                    fade.intensity = 2f * remaining;
                }
            }
        }

        private static void EnsureMasks()
        {
            // The masks are built once; -1 marks them as not yet built.
            if (s_enemyMask >= 0)
            {
                return;
            }
            s_enemyMask = LayerMask.GetMask(new string[] { "EnemyDamagable", "Dynamic" });
            s_worldMask = LayerMask.GetMask(new string[] { "Default", "Default_NoGraph", "Default_BlockGraph", "ProjectileBlocker" });
        }
        /// <summary>
        /// One entry of the nested native fire stack; Launched records that this fire already
        /// produced its replacement.
        /// </summary>
        internal sealed class NativeFireFrame
        {
            internal BulletWeapon Weapon;
            internal NativeFireFrame Previous;
            internal bool Shotgun;
            internal bool Launched;
        }

        private sealed class FadingRiftVisual
        {
            public FadingRiftVisual(GameObject visual, float startedAt)
            {
                Visual = visual;
                StartedAt = startedAt;
            }
            public GameObject Visual { get; }
            public float StartedAt { get; }
        }
        private sealed class DamageStack
        {
            public DamageStack(int count, float expiresAt)
            {
                Count = count;
                ExpiresAt = expiresAt;
            }
            public int Count { get; }
            public float ExpiresAt { get; }
        }
        private sealed class PurifierRayState
        {
            public GameObject Visual;
            public LineRenderer Line;
            public bool Shrink;
            public float LastTouchedAt;
        }
        private sealed class ShrinkState
        {
            public EnemyAgent Enemy;
            public Vector3 BaseScale;
            public float Scale;
            public float LastHitAt;
            public bool Popped;
        }

        /// <summary>
        /// Per-shot simulation state. Speed, radius, pierce, range and lifetime are all fixed from
        /// the archetype at construction.
        /// </summary>
        private sealed class Projectile
        {
            public Projectile(uint archetype, PlayerAgent owner, Weapon.WeaponHitData hitData,
                Vector3 position, Vector3 direction, uint damageSearchId, float now)
            {
                Archetype = archetype;
                Owner = owner;
                HitData = hitData;
                Position = position;
                Direction = direction;
                DamageSearchId = damageSearchId;
                Speed = archetype == 61501u ? 40f
                    : archetype == 61502u ? 32.7f
                    : archetype == 61503u ? 40f
                    : archetype == 61506u ? 28f
                    : 14f;
                HitRadius = archetype == 61501u ? 0.3f
                    : archetype == 61502u ? 0.15f
                    : archetype == 61503u ? 1f
                    : archetype == 61504u ? 0.3f
                    : archetype == 61506u ? 0.16f
                    : 4.5f;
                PierceLimit = archetype == 61501u ? 10
                    : archetype == 61502u ? 1
                    : archetype == 61503u ? 8
                    : archetype == 61506u ? 1
                    : 50;
                // Rifts always fly 50 m; other archetypes use the shot range with a 1 m floor.
                MaxDistance = archetype == 61504u ? 50f : Mathf.Max(1f, hitData.maxRayDist);
                ExpiresAt = now + (archetype == 61504u ? 4.2f
                    : archetype == 61506u ? 2.5f
                    : archetype == 61502u ? 10f
                    : archetype == 61503u ? 10f
                    : 15f);
                // Grenades start at 28 m/s along the aim plus 4 m/s upward; other archetypes move
                // along Direction at Speed.
                Velocity = archetype == 61506u ? direction * 28f + Vector3.up * 4f : Vector3.zero;
                Origin = position;
                NextDustDistance = 0f;
            }
            public uint Archetype { get; }
            public PlayerAgent Owner { get; }
            public Weapon.WeaponHitData HitData { get; }
            public uint DamageSearchId { get; }
            public float Speed { get; }
            public float HitRadius { get; }
            public int PierceLimit { get; }
            public float MaxDistance { get; }
            public float ExpiresAt { get; }
            public Vector3 Position;
            public Vector3 Origin;
            public Vector3 Direction;
            public Vector3 Velocity;
            public float NextDustDistance;
            public float NextSparkAt;
            public float Traveled;
            public int Hits;
            public bool Exploded;
            public bool RiftDetonated;
            public int CollisionCandidates;
            public int ResolvedReceivers;
            public EnemyAgent Target;
            public HashSet<int> HitEnemies { get; } = new HashSet<int>();
            public GameObject Visual;
            public ProjectileVisualKind VisualKind;
            public LineRenderer[] LightningLines;
            public int LightningChainCount;
            public float NextVisualUpdateAt;
            // Thunder bounce anchor: the bolt that chained here. Valid while it is still
            // alive; its tip is the source of this bolt.
            public Projectile ThunderPrevious;
            public Vector3 ThunderAnchor;
            public bool HasThunderAnchor;
            // Set when a thunder bolt retargets to the next enemy on a mid-frame chain
            // hit, so Advance can return to movement this frame.
            public bool ChainRetargeted;
        }
        private enum ProjectileVisualKind
        {
            Sphere,
            Fireball,
            Grenade,
            LightningLine,
            BlackHole
        }
    }
}
