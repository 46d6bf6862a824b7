/*
 * Adds charged special attacks to three backup melee archetypes, identified by persistent ID, and
 * runs them only for the local player. While a charge builds, TrackChargeState and OnStateChanged
 * record per-player charge timing, a short full-charge window and katana dash or warhammer sound
 * cues. On release, BeforeRelease checks whether the charge was full. It then schedules a
 * warhammer slam that Tick fires later, spawns a ThrownVelmeliaMjolnir projectile, or flags a
 * katana dash. State is held in static dictionaries keyed by player ID and in static flags, and
 * Reset clears all of it together with the helper runtimes. The Mjolnir projectile flies out,
 * returns to its thrower and damages enemies along its path, with chained area pulses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agents;
using Enemies;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using QualeTra.Core;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime
{
    internal static class VelmeliaBackupMeleeRuntime
    {
        /// <summary>
        /// The three IDs are consecutive, 62201 to 62203, and IsBackupWeapon depends on that by
        /// testing a single inclusive range.
        /// </summary>
        internal const uint KatanaArchetypeId = 62201;
        internal const uint MjolnirArchetypeId = 62202;
        internal const uint WarhammerArchetypeId = 62203;
        /// <summary>
        /// Compared against m_elapsed / m_maxDamageTime. With a 1.0 s max damage time, 0.98 s of
        /// charge or more counts as full.
        /// </summary>
        internal const float FullChargeThreshold = 0.98f;
        internal const float KatanaDashSpeed = 15f;
        internal const float KatanaDashDuration = 0.6f;
        /// <summary>
        /// Per player: the time the current charge began. BeforeRelease treats a release as a
        /// tracked special charge only if an entry exists, and removes the entry when it reads it.
        /// </summary>
        private static readonly Dictionary<ulong, float> ChargeStartedAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Per player: the time until which a full charge still counts, set to Time.time + 1 s
        /// while the charge sits at full.
        /// </summary>
        private static readonly Dictionary<ulong, float> FullChargeReadyUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// Per player: the time of the last processed release, used to ignore a repeat release that
        /// arrives within 0.2 s.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastReleaseAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Keyed by the Unity instance ID of the enemy the katana struck, so one enemy triggers at
        /// most one area hit every 0.1 s.
        /// </summary>
        private static readonly Dictionary<int, float> KatanaAreaHitAt = new Dictionary<int, float>();
        private static bool s_dashActive;
        private static bool s_releasingDash;
        /// <summary>
        /// A one-shot flag set by a katana kill. The next katana charge-up moves it into
        /// s_currentKatanaChargeFast and then clears it.
        /// </summary>
        private static bool s_nextKatanaChargeFast;
        private static bool s_currentKatanaChargeFast;
        /// <summary>
        /// A value of -1 means no warhammer slam is pending. Otherwise it holds the Time.time at
        /// which Tick releases the shockwave for s_slamOwner.
        /// </summary>
        private static float s_slamAt = -1f;
        private static PlayerAgent s_slamOwner;

        internal static bool IsBackupWeapon(MeleeWeaponFirstPerson weapon)
        {
            // A null weapon or null archetype data gives ID 0, which falls outside the range and
            // returns false.
            uint id = weapon?.MeleeArchetypeData?.persistentID ?? 0;
            return id is >= KatanaArchetypeId and <= WarhammerArchetypeId;
        }

        /// <summary>
        /// Reads and adjusts the charge state object for the local player's backup weapon. It keeps
        /// the start time and the full-charge window current for BeforeRelease.
        /// </summary>
        internal static void TrackChargeState(MWS_ChargeUp charge)
        {
            if (charge == null)
            {
                return;
            }

            var weapon = charge.m_weapon;
            var owner = weapon?.Owner;
            if (weapon == null || owner == null || !RogueGameplayRuntime.IsLocalPlayer(owner))
            {
                return;
            }

            var archetypeId = weapon.MeleeArchetypeData?.persistentID ?? 0;
            if (archetypeId != KatanaArchetypeId && archetypeId != MjolnirArchetypeId && archetypeId != WarhammerArchetypeId)
            {
                return;
            }

            var playerId = RogueGameplayRuntime.GetPlayerId(owner);
            if (playerId == 0)
            {
                return;
            }

            // For a fast katana charge, elapsed time gains an extra 2 × deltaTime per call, and
            // the start time moves back by the same amount so the two fields stay consistent. At
            // 60 fps that is about 0.033 s extra per call. The boost pauses while a dash is
            // active.
            if (archetypeId == KatanaArchetypeId && s_currentKatanaChargeFast && !s_dashActive)
            {
                var deltaTime = Time.deltaTime * 2f;
                charge.m_startTime -= deltaTime;
                charge.m_elapsed += deltaTime;
            }

            // The 0.01 floor avoids dividing by a zero or tiny max damage time. Each call at full
            // charge pushes the window out again, so it expires 1 s after the last call that saw
            // full charge.
            if (charge.m_maxDamageTime > 0.01f && charge.m_elapsed / charge.m_maxDamageTime >= FullChargeThreshold)
            {
                FullChargeReadyUntil[playerId] = Time.time + 1f;
            }
            // Works the start time back from elapsed time, clamped at zero so a negative elapsed
            // value cannot place the start in the future.
            ChargeStartedAt[playerId] = Time.time - Mathf.Max(0f, charge.m_elapsed);
        }

        internal static void OnStateChanged(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state)
        {
            if (!KrpFeatureGate.IsEnabled || !IsBackupWeapon(weapon) || weapon.Owner == null || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
            {
                return;
            }

            var playerId = RogueGameplayRuntime.GetPlayerId(weapon.Owner);
            // On charge-up the start time is recorded, and any fast charge earned by a kill is
            // consumed for this one charge only.
            if (state is eMeleeWeaponState.AttackChargeUpLeft or eMeleeWeaponState.AttackChargeUpRight)
            {
                ChargeStartedAt[playerId] = Time.time;
                s_currentKatanaChargeFast = weapon.MeleeArchetypeData.persistentID == KatanaArchetypeId && s_nextKatanaChargeFast;
                if (s_currentKatanaChargeFast)
                {
                    s_nextKatanaChargeFast = false;
                }

                if (weapon.MeleeArchetypeData.persistentID == KatanaArchetypeId)
                {
                    // Only the horizontal part of the view direction is used. When looking almost
                    // straight up or down, that part is near zero and no dash starts.
                    var downDirection = weapon.Owner.FPSCamera != null ? weapon.Owner.FPSCamera.Forward : weapon.Owner.transform.forward;
                    downDirection.y = 0f;
                    if (downDirection.sqrMagnitude > 0.001f)
                    {
                        s_dashActive = true;
                        VelmeliaKatanaDashRunner.StartCharge(weapon.Owner, weapon, downDirection.normalized);
                    }
                }
                if (weapon.MeleeArchetypeData.persistentID == WarhammerArchetypeId)
                {
                    VelmeliaHeavyWeaponSfx.PlayWarhammerCharge(weapon.Owner);
                }
            }
            else if (state is not (eMeleeWeaponState.AttackChargeReleaseLeft or eMeleeWeaponState.AttackChargeReleaseRight
                or eMeleeWeaponState.AttackHitLeft or eMeleeWeaponState.AttackHitRight))
            {
                // Any state other than charge-up, release or hit drops the tracking, so a
                // cancelled charge cannot later count as full. Release and hit states keep the
                // entries because BeforeRelease still needs them.
                ChargeStartedAt.Remove(playerId);
                FullChargeReadyUntil.Remove(playerId);
                if (weapon.MeleeArchetypeData.persistentID == KatanaArchetypeId)
                {
                    VelmeliaKatanaDashRunner.StopActive();
                }
            }
        }

        /// <summary>
        /// Every path returns true, so this never blocks the release. Its effect is the special
        /// action it triggers and the state it updates.
        /// </summary>
        internal static bool BeforeRelease(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state)
        {
            if (!KrpFeatureGate.IsEnabled || !IsBackupWeapon(weapon) || weapon.Owner == null || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
            {
                return true;
            }

            // ReleaseDashSwing sets this flag around its own ChangeState call, so that nested
            // release passes straight through without starting another special.
            if (s_releasingDash)
            {
                return true;
            }
            // If the katana is mid-dash, this release only ends the dash and triggers no other
            // special.
            if (weapon.MeleeArchetypeData.persistentID == KatanaArchetypeId && s_dashActive)
            {
                VelmeliaKatanaDashRunner.StopActive();
                s_dashActive = false;
                return true;
            }

            var owner = weapon.Owner;
            var playerId = RogueGameplayRuntime.GetPlayerId(owner);
            if (!ChargeStartedAt.TryGetValue(playerId, out _))
            {
                return true;
            }
            ChargeStartedAt.Remove(playerId);
            // Releases within 0.2 s of the last processed one are ignored. The charge entry is
            // already removed, so the repeat release will not count either.
            if (LastReleaseAt.TryGetValue(playerId, out var lastRelease) && Time.time - lastRelease < 0.2f)
            {
                return true;
            }
            LastReleaseAt[playerId] = Time.time;

            var id = weapon.MeleeArchetypeData.persistentID;
            RogueLogger.InfoRateLimited("VelmeliaMeleeRelease", $"[VelmeliaBackupMelee] Charge released: archetype={id}.", 1f);
            // Either source marks a full charge: a window that is still open, or the fraction read
            // at release. With a 1.2 s max, 1.15 s gives 0.958, which is not full, while 1.18 s
            // gives 0.983, which is.
            var hadRecentFullChargeSignal = FullChargeReadyUntil.TryGetValue(playerId, out var fullChargeReadyUntil) && Time.time <= fullChargeReadyUntil;
            FullChargeReadyUntil.Remove(playerId);
            var chargeFraction = ResolveChargeFraction(weapon, state);
            if (!hadRecentFullChargeSignal && chargeFraction >= FullChargeThreshold)
            {
                hadRecentFullChargeSignal = true;
            }
            if (!hadRecentFullChargeSignal)
            {
                ChargeStartedAt.Remove(playerId);
                RogueLogger.InfoRateLimited("VelmeliaMeleeEarlyRelease", $"[VelmeliaBackupMelee] Special release ignored before full charge: archetype={id} charge={chargeFraction:0.00}.", 1f);
                return true;
            }
            // The warhammer slam is delayed by 0.25 s. Tick performs it, and it is skipped if the
            // owner has died by then.
            if (id == WarhammerArchetypeId)
            {
                s_slamOwner = owner;
                s_slamAt = Time.time + 0.25f;
                return true;
            }
            if (id == MjolnirArchetypeId)
            {
                // Spawn returns without doing anything while a thrown Mjolnir already exists.
                ThrownVelmeliaMjolnir.Spawn(owner, weapon);
                return true;
            }

            // Katana path: the dash flag is set only when the horizontal look direction is usable.
            var direction = owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return true;
            }

            s_dashActive = true;
            return true;
        }

        internal static void EndKatanaDash()
        {
            s_dashActive = false;
        }

        /// <summary>
        /// Maps a left release to the left charge-up state and any other state to the right one,
        /// then reads that state's fraction clamped to 0..1. A missing state, a bad cast or an
        /// exception all give 0, which counts as not full.
        /// </summary>
        private static float ResolveChargeFraction(MeleeWeaponFirstPerson weapon, eMeleeWeaponState releaseState)
        {
            try
            {
                var chargeState = releaseState == eMeleeWeaponState.AttackChargeReleaseLeft
                    ? eMeleeWeaponState.AttackChargeUpLeft
                    : eMeleeWeaponState.AttackChargeUpRight;
                var charge = weapon.m_states[(int)chargeState]?.TryCast<MWS_ChargeUp>();
                if (charge == null || charge.m_maxDamageTime <= 0.01f)
                {
                    return 0f;
                }
                return Mathf.Clamp01(charge.m_elapsed / charge.m_maxDamageTime);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// The finally block clears s_releasingDash even on a null weapon or an exception, so later
        /// releases are not skipped forever.
        /// </summary>
        internal static void ReleaseDashSwing(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state)
        {
            try
            {
                s_releasingDash = true;
                if (weapon == null)
                {
                    return;
                }
                weapon.ChangeState(state);
            }
            finally
            {
                s_releasingDash = false;
            }
        }
        internal static void OnMeleeKill(PlayerAgent killer)
        {
            // Checks the local player's equipped melee slot, not the killer argument, to decide
            // whether the next katana charge is fast.
            var item = PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee);
            if (item?.Instance?.TryCast<MeleeWeaponFirstPerson>()?.MeleeArchetypeData?.persistentID == KatanaArchetypeId)
            {
                s_nextKatanaChargeFast = true;
            }
        }

        internal static void Tick(float now)
        {
            if (s_slamAt >= 0f && now >= s_slamAt)
            {
                // The pending slam is cleared before the shockwave runs, so a shockwave that
                // throws is not retried on every tick.
                var owner = s_slamOwner;
                s_slamAt = -1f;
                s_slamOwner = null;
                if (owner != null && owner.Alive)
                {
                    ReleaseWarhammerShockwave(owner);
                }
            }
        }


        /// <summary>
        /// Clears all tracking and flags, and also resets the thrown Mjolnir, the dash runner, the
        /// model patch and the visuals.
        /// </summary>
        internal static void Reset()
        {
            ChargeStartedAt.Clear();
            FullChargeReadyUntil.Clear();
            LastReleaseAt.Clear();
            KatanaAreaHitAt.Clear();
            s_dashActive = false;
            s_releasingDash = false;
            s_nextKatanaChargeFast = false;
            s_currentKatanaChargeFast = false;
            s_slamAt = -1f;
            s_slamOwner = null;
            ThrownVelmeliaMjolnir.ResetActive();
            VelmeliaKatanaDashRunner.ResetActive();
            VelmeliaBackupMeleeModelPatch.Clear();
            VelmeliaBackupMeleeVisuals.Reset();
        }

        private static void ReleaseWarhammerShockwave(PlayerAgent owner)
        {
            // The impact point sits 1.8 m ahead at a height of 1.2 m. It is pulled 0.3 m back from
            // a wall hit in that span, then dropped to the floor within 4 m plus 0.2 m. If no
            // floor is found, it is placed 1 m below that point.
            var direction = owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : owner.transform.forward;
            var origin = owner.Position + (Vector3.up * 1.2f);
            var center = origin + (direction * 1.8f);
            if (Physics.Raycast(origin, direction, out var wallHit, 1.8f, LayerManager.MASK_WORLD))
            {
                center = wallHit.point - (direction * 0.3f);
            }
            var impact = Physics.Raycast(center, Vector3.down, out var floorHit, 4f, LayerManager.MASK_WORLD)
                ? floorHit.point + (Vector3.up * 0.2f)
                : center - Vector3.up;
            const float Radius = 5f;
            var enemyMask = LayerMask.GetMask("EnemyDamagable");
            // An enemy can have several colliders in the sphere, so each enemy is counted once by
            // instance ID.
            var damaged = new HashSet<int>();
            foreach (var collider in Physics.OverlapSphere(impact, Radius, enemyMask))
            {
                var enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(collider);
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) || !damaged.Add(enemy.GetInstanceID()))
                {
                    continue;
                }
                var distance = Vector3.Distance(impact, enemy.Position);
                // Enemies behind world geometry from the impact point are skipped, as are those
                // whose position lies beyond the 5 m radius.
                if (Physics.Linecast(impact, enemy.Position + Vector3.up * KatanaDashDuration, LayerManager.MASK_WORLD) || distance > Radius)
                {
                    continue;
                }
                ApplyAbilityDamage(collider, enemy, owner, 30f, 80f, 61454);
                var knockback = (enemy.Position - owner.Position).normalized;
                RogueGameplayRuntime.TryForceStaggerEnemy(enemy, owner, 30f, "VelmeliaWarhammerShockwave");
                if (SNet.IsMaster)
                {
                    // Only the master moves enemies. The push shrinks from 0.7 m at the centre to
                    // 0.15 m at the edge. At 2.5 m, for example, the lerp factor is 0.5 and the
                    // push is 0.425 m.
                    enemy.transform.position += knockback * Mathf.Lerp(0.15f, 0.7f, 1f - Mathf.Clamp01(distance / Radius));
                }
            }
            VelmeliaBackupMeleeVisuals.Shockwave(impact);
            VelmeliaHeavyWeaponSfx.PlayWarhammerHit(impact);
        }

        /// <summary>
        /// When a katana swing, not a push, hits a living enemy, the swing's damage is spread to
        /// every enemy within 2 m of it, including the struck enemy itself.
        /// </summary>
        internal static void OnKatanaAttackHit(MeleeWeaponFirstPerson weapon, MeleeWeaponDamageData data, bool isPush)
        {
            if (isPush || weapon == null || data?.damageGO == null || weapon.MeleeArchetypeData?.persistentID != KatanaArchetypeId
                || weapon.Owner == null || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
            {
                return;
            }

            try
            {
                var struck = data.damageGO.GetComponentInParent<EnemyAgent>();
                if (struck == null || !RogueGameplayRuntime.IsEnemyAlive(struck))
                {
                    return;
                }
                var struckId = struck.GetInstanceID();
                if (KatanaAreaHitAt.TryGetValue(struckId, out var lastAreaHit) && Time.time - lastAreaHit < 0.1f)
                {
                    return;
                }
                KatanaAreaHitAt[struckId] = Time.time;

                // Damage has a floor of 0.1, so the stagger ratio computed later in
                // ApplyAbilityDamage never divides by zero. Stagger is the weapon's stagger
                // multiplier times that damage.
                var damage = Mathf.Max(0.1f, weapon.m_damageToDeal);
                var stagger = Mathf.Max(0f, weapon.m_staggerMultiToDeal * damage);
                var enemyMask = LayerMask.GetMask("EnemyDamagable");
                var hit = new HashSet<int>();
                foreach (var collider in Physics.OverlapSphere(struck.Position, 2f, enemyMask))
                {
                    var enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(collider);
                    if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy) && hit.Add(enemy.GetInstanceID()))
                    {
                        ApplyAbilityDamage(collider, enemy, weapon.Owner, damage, stagger, 61452);
                    }
                }
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaKatanaAreaHit", $"[VelmeliaBackupMelee] Katana area hit failed: {exception.Message}", 2f);
            }
        }

        /// <summary>
        /// Damages a limb collider directly with a direction from the owner to the hit point.
        /// Stagger is passed as a multiplier, staggerDamage / damage; for example, 80 / 30 gives
        /// about 2.67. Colliders without a limb fall back to tool damage, and only on the master.
        /// </summary>
        internal static void ApplyAbilityDamage(Collider collider, EnemyAgent enemy, PlayerAgent owner, float damage, float staggerDamage, uint category)
        {
            var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
            if (limb != null)
            {
                var hitPosition = collider.ClosestPoint(owner.Position + Vector3.up);
                var force = hitPosition - owner.Position;
                // If the hit point coincides with the owner, the owner's forward direction
                // replaces the zero vector so normalizing it stays valid.
                if (force.sqrMagnitude < 0.001f)
                {
                    force = owner.transform.forward;
                }
                limb.MeleeDamage(damage, owner.Cast<Agent>(), hitPosition, force.normalized, staggerDamage / Mathf.Max(0.1f, damage), 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, category);
            }
            else if (SNet.IsMaster)
            {
                RogueGameplayRuntime.ApplyToolDamageToEnemy(enemy, owner, damage, staggerDamage, category, "VelmeliaMeleeAbility", true, true);
            }
        }
    }

    /// <summary>
    /// A single locally owned thrown hammer. Spawn creates it, Update moves it and calls Strike for
    /// damage, and OnDestroy or ResetActive releases the static slot.
    /// </summary>
    internal sealed class ThrownVelmeliaMjolnir : MonoBehaviour
    {
        /// <summary>
        /// The one live projectile. It blocks a second Spawn until OnDestroy or ResetActive clears
        /// it.
        /// </summary>
        private static ThrownVelmeliaMjolnir s_local;
        private static readonly Color GlowColor = new Color(0.45f, 0.75f, 1f, 1f);
        /// <summary>
        /// Both start as the thrower. _owner is credited with damage, and _thrower is the target
        /// the hammer flies back to.
        /// </summary>
        private PlayerAgent? _owner;
        private PlayerAgent? _thrower;
        private Vector3 _direction;
        private Vector3 _origin;
        private Vector3 _spinAxis;
        private float _travelled;
        private float _age;
        private bool _returning;
        private Light? _glow;
        /// <summary>
        /// Enemies already damaged during this throw, outbound and return, so each enemy takes a
        /// direct or pulse hit at most once.
        /// </summary>
        private readonly HashSet<int> _damagedEnemies = new HashSet<int>();
        private readonly HashSet<int> _pulseHits = new HashSet<int>();

        /// <summary>
        /// Il2CppInterop needs this pointer constructor on injected MonoBehaviour types.
        /// </summary>
        public ThrownVelmeliaMjolnir(IntPtr ptr) : base(ptr) { }

        internal static void Spawn(PlayerAgent owner, MeleeWeaponFirstPerson source)
        {
            if (s_local != null)
            {
                return;
            }

            var go = new GameObject("KRP_BackupMjolnir_Thrown");
            var projectile = go.AddComponent<ThrownVelmeliaMjolnir>();
            projectile._owner = owner;
            projectile._thrower = owner;
            projectile._origin = owner.FPSCamera != null ? owner.FPSCamera.Position + owner.FPSCamera.Forward * 0.8f : owner.Position + Vector3.up;
            projectile._direction = owner.FPSCamera != null ? owner.FPSCamera.Forward.normalized : owner.transform.forward;
            // If a wall lies between the camera and the spawn point 0.8 m ahead, the hammer starts
            // 0.2 m short of the wall instead.
            if (owner.FPSCamera != null && Physics.Linecast(owner.FPSCamera.Position, projectile._origin, out var muzzleHit, LayerManager.MASK_WORLD))
            {
                projectile._origin = muzzleHit.point - projectile._direction * 0.2f;
            }
            // The spin axis is perpendicular to both up and the throw direction. A straight-up or
            // straight-down throw makes this cross product zero, so Vector3.right is used instead.
            projectile._spinAxis = Vector3.Cross(Vector3.up, projectile._direction).normalized;
            if (projectile._spinAxis.sqrMagnitude < 0.001f) projectile._spinAxis = Vector3.right;
            go.transform.position = projectile._origin;
            go.transform.rotation = Quaternion.LookRotation(projectile._direction);
            CopyModel(source, go.transform);

            var glowGo = new GameObject("MjolnirGlow");
            glowGo.transform.SetParent(go.transform, false);
            projectile._glow = glowGo.AddComponent<Light>();
            projectile._glow.type = LightType.Point;
            projectile._glow.color = GlowColor;
            projectile._glow.range = 4f;
            projectile._glow.intensity = 3f;
            projectile._glow.shadows = LightShadows.None;

            s_local = projectile;
            VelmeliaHeavyWeaponSfx.PlayMjolnirThrow(projectile._origin);
        }
        internal static void ResetActive()
        {
            if (s_local != null)
            {
                Destroy(s_local.gameObject);
            }

            s_local = null;
        }


        /// <summary>
        /// dt is capped at 0.1 s per frame. The hammer flies out at 26 m/s until it hits geometry
        /// or has travelled 25 m, then returns at 32 m/s to the thrower's chest, or to its origin
        /// if the thrower is dead.
        /// </summary>
        private void Update()
        {
            // Losing the owner destroys the projectile, because damage needs an owner to credit.
            if (_owner == null)
            {
                Destroy(gameObject);
                return;
            }

            try
            {
                var dt = Mathf.Min(Time.deltaTime, 0.1f);
                _age += dt;
                var current = transform.position;
                var speed = _returning ? 32f : 26f;
                Vector3 next;
                if (!_returning)
                {
                    next = current + (_direction * speed * dt);
                    _travelled += speed * dt;
                    if (Physics.Linecast(current, next, out var hit, LayerMask.GetMask("Default", "Default_NoGraph", "Default_BlockGraph", "ProjectileBlocker")))
                    {
                        next = hit.point - _direction * 0.15f;
                        _returning = true;
                    }
                    else if (_travelled >= 25f)
                    {
                        _returning = true;
                    }
                }
                else
                {
                    var targetPosition = _thrower != null && _thrower.Alive
                        ? _thrower.Position + (Vector3.up * 1.2f)
                        : _origin;
                    var diff = targetPosition - current;
                    // Arrival uses the larger of one frame's step and 0.8 m. At dt 0.016 the step
                    // is 0.512 m, so 0.8 m applies. An age over 7 s also ends the flight.
                    if (diff.magnitude <= Mathf.Max(speed * dt, 0.8f) || _age > 7f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    next = current + diff.normalized * speed * dt;
                }
                // Strike sweeps from the old position to the new one before the move, so enemies
                // between frames are not skipped.
                Strike(current, next);
                transform.position = next;
                // 1080 degrees per second is three full spins per second.
                transform.Rotate(_spinAxis, 1080f * dt, Space.World);
                if (_glow != null)
                {
                    // The Perlin term of roughly 0..1 makes the intensity flicker around 2.5 to
                    // 4.5.
                    _glow.intensity = 2.5f + Mathf.PerlinNoise(_age * 18f, 0f) * 2f;
                }
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited("VelmeliaMjolnirUpdate", $"[VelmeliaBackupMelee] Mjolnir update failed: {exception.Message}", 5f);
                Destroy(gameObject);
            }
        }

        [HideFromIl2Cpp]
        private void Strike(Vector3 from, Vector3 to)
        {
            var beam = to - from;
            var length = beam.magnitude;
            // A zero-length step would give a zero direction for the ray, so it is skipped.
            if (length <= 0.001f || _owner == null)
            {
                return;
            }

            var laser = new Ray(from, beam / length);
            foreach (var hit in Physics.SphereCastAll(laser, 0.6f, length, LayerMask.GetMask("EnemyDamagable")))
            {
                var enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(hit.collider);
                if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy) && _damagedEnemies.Add(enemy.GetInstanceID()))
                {
                    VelmeliaBackupMeleeRuntime.ApplyAbilityDamage(hit.collider, enemy, _owner, 22f, 40f, 61453);
                    VelmeliaBackupMeleeVisuals.Lightning(from, enemy.Position + (Vector3.up * 0.7f));
                    Pulse(enemy.Position);
                }
            }
        }

        [HideFromIl2Cpp]
        private void Pulse(Vector3 position)
        {
            // _pulseHits removes duplicates only within one pulse, while _damagedEnemies, updated
            // below, keeps pulse victims from being hit again for the rest of the throw.
            _pulseHits.Clear();
            foreach (var collider in Physics.OverlapSphere(position, 3f, LayerMask.GetMask("EnemyDamagable")))
            {
                var enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(collider);
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) || !_pulseHits.Add(enemy.GetInstanceID())
                    || _damagedEnemies.Contains(enemy.GetInstanceID())
                    || Physics.Linecast(transform.position, enemy.Position + (Vector3.up * 0.7f), LayerManager.MASK_WORLD))
                {
                    continue;
                }
                _damagedEnemies.Add(enemy.GetInstanceID());
                VelmeliaBackupMeleeRuntime.ApplyAbilityDamage(collider, enemy, _owner, 22f, 10f, 61453);
                VelmeliaBackupMeleeVisuals.Lightning(transform.position, enemy.Position + (Vector3.up * 0.7f));
            }
            KrpTransientVisualRuntime.SpawnPointLight(position, GlowColor, 3f, 4f, 0.12f, "VelmeliaMjolnirPulse", false);
        }

        private void OnDestroy()
        {
            // A destroyed older instance must not clear the slot of a newer one, hence the
            // identity check.
            if (s_local == this)
            {
                s_local = null;
            }
        }

        /// <summary>
        /// Clones each mesh that has a renderer under the weapon model, sharing mesh and materials.
        /// If none is found, a cube with its collider removed stands in.
        /// </summary>
        private static void CopyModel(MeleeWeaponFirstPerson source, Transform parent)
        {
            Transform model = source.m_itemModelHolder != null ? source.m_itemModelHolder : source.transform;
            var copied = 0;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null)
                {
                    continue;
                }
                var part = new GameObject("MjolnirPart");
                part.transform.SetParent(parent, false);
                // Converts each part's transform into the model root's local space, so the copy
                // keeps its position, rotation and scale relative to the new parent.
                var l = model.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                part.transform.localPosition = l.GetColumn(3);
                part.transform.localRotation = l.rotation;
                part.transform.localScale = l.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
            if (copied == 0)
            {
                var placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(placeholder.GetComponent<Collider>());
                placeholder.transform.SetParent(parent, false);
                placeholder.transform.localScale = new Vector3(0.25f, 0.18f, 0.65f);
            }
        }
    }
}
