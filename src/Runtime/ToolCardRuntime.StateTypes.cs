/*
 * Holds the shared state of the tool-card runtime for sentries, mines, foam launchers and
 * engineering barriers: static collections, tuning values with defaults, and small state types.
 * The sentry helpers get an owning player from a sentry's firing or detection component, register
 * that player with RogueGameplayRuntime, and check card ownership through IsCardOwner. The nested
 * classes keep component settings so Restore can write them back. They also track barrier health,
 * lifetime and blinking on their own clock, and manage cloned placement indicators and extra
 * tripwire line renderers. Most Unity object access is wrapped so that a failure gives null, false
 * or no change instead of throwing.
 */
using System;
using System.Collections.Generic;
using AK;
using BepInEx.Unity.IL2CPP.Utils;
using Gameplay;
using Globals;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using QualeTra.Core;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class ToolCardRuntime
    {
        /// <summary>
        /// Gets the player behind a firing component by reading its core's Owner and registering
        /// that player with RogueGameplayRuntime before returning it. Any exception is swallowed,
        /// including the one a null firing causes, and the method then uses the local player. So,
        /// unlike the detection overload, it does not stop at null when the sentry has no owner.
        /// </summary>
        private static Player.PlayerAgent ResolveSentryOwner(SentryGunInstance_Firing_Bullets firing)
        {
            try
            {
                var owner = firing.m_core?.Owner;
                if (owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(owner);
                    return owner;
                }
            }
            catch
            {
            }

            // Used when there is no owner or reading it threw: the shot is credited to the local
            // player.
            return RogueGameplayRuntime.TryGetLocalPlayer();
        }

        /// <summary>
        /// Ownership test for detection components; a null owner from the detection overload is
        /// passed straight on to IsCardOwner.
        /// </summary>
        public static bool IsSentryDetectionCardOwner(string effectType, SentryGunInstance_Detection detection)
        {
            return IsCardOwner(effectType, ResolveSentryOwner(detection));
        }

        /// <summary>
        /// Returns true only when the sentry and its Owner are non-null and IsCardOwner accepts
        /// that owner. A null sentry, a missing owner, or an exception while reading Owner all give
        /// false, with no local-player fallback.
        /// </summary>
        public static bool IsSentryCardOwner(string effectType, SentryGunInstance sentry)
        {
            if (sentry == null)
            {
                return false;
            }

            try
            {
                // Registration happens before the ownership check and whatever its result is.
                if (sentry.Owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(sentry.Owner);
                    return IsCardOwner(effectType, sentry.Owner);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Detection variant of the owner lookup. It tries the core's Owner first, then a
        /// SentryGunInstance on the same GameObject or, failing that, on a parent, and registers
        /// whichever owner it finds. Each attempt has its own try block, so a failure in the first
        /// still lets the component search run. Returns null when both fail.
        /// </summary>
        private static Player.PlayerAgent ResolveSentryOwner(SentryGunInstance_Detection detection)
        {
            try
            {
                var owner = detection?.m_core?.Owner;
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
                // Parents are searched only when no SentryGunInstance is on the detection's own
                // GameObject.
                var sentry = detection?.GetComponent<SentryGunInstance>() ?? detection?.GetComponentInParent<SentryGunInstance>();
                if (sentry?.Owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(sentry.Owner);
                    return sentry.Owner;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Picks the closest living enemy from the reachable set by comparing squared distances,
        /// which avoids square roots. The search radius is raised to at least 1, so a radius of 0
        /// still searches 1 unit. On a tie the enemy enumerated first is kept, and an empty set
        /// returns null.
        /// </summary>
        private static Enemies.EnemyAgent FindNearestLivingEnemy(Player.PlayerAgent player, float radius)
        {
            Enemies.EnemyAgent best = null;
            var bestSqrDistance = float.MaxValue;
            foreach (var enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, Mathf.Max(1f, radius)))
            {
                // Enemies that fail IsEnemyAlive are skipped even though they came from the
                // living-enemies query.
                if (!RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }

                // Example: an enemy 3 units east and 4 units north gives 25, which beats a
                // previous best of 36 (6 units away).
                var sqrDistance = (enemy.Position - player.Position).sqrMagnitude;
                if (sqrDistance < bestSqrDistance)
                {
                    best = enemy;
                    bestSqrDistance = sqrDistance;
                }
            }

            return best;
        }

        /// <summary>
        /// Mixes two 64-bit keys into one: the first is multiplied by 397 and the second is XOR-ed
        /// in, and the multiplication wraps in the default unchecked context. Order matters:
        /// CombineKeys(2, 5) is 794 ^ 5 = 799, while CombineKeys(5, 2) is 1985 ^ 2 = 1987.
        /// Different pairs can still produce the same result, so a combined key does not identify a
        /// pair uniquely.
        /// </summary>
        private static ulong CombineKeys(ulong left, ulong right)
        {
            return (left * 397UL) ^ right;
        }

        /// <summary>
        /// All collections below are static. Their contents are shared by every method of this
        /// partial class and last across calls, instead of belonging to one sentry, mine or
        /// barrier. Nothing here locks them.
        /// </summary>
        private static readonly List<SentryDroneState> SentryDrones = new();
        private static readonly Dictionary<ulong, List<SentryDroneState>> RemoteSentryDronesByPlayer = new();
        private static readonly List<ulong> RemoteSentryDroneRemovalScratch = new();
        private static readonly List<SentryProjectileState> SentryProjectiles = new();
        private static readonly Dictionary<ulong, EnemyAimPositionCacheEntry> EnemyAimPositionCache = new();
        private static readonly List<ulong> EnemyAimPositionCacheRemovalScratch = new();
        /// <summary>
        /// Preallocated with capacity 16, so the list does not need to grow while it holds up to 16
        /// candidates.
        /// </summary>
        private static readonly List<SentryTargetCandidate> SentryTargetCandidates = new(16);
        private static readonly Dictionary<ulong, int> SentryShotCounts = new();
        private static readonly Dictionary<ulong, float> CoordinatedReadyAt = new();
        private static readonly Dictionary<int, MineDetonationContext> RecentMineDetonations = new();
        private static readonly Dictionary<int, MinePlacementPreviewState> MinePlacementPreviews = new();
        private static readonly Dictionary<int, MinePrecisionFanLineState> MinePrecisionFanLineStates = new();
        private static readonly Dictionary<int, MinePlacementSnapshot> RecentMinePlacementSnapshots = new();
        /// <summary>
        /// Keyed by IntPtr instead of a managed reference, so entries are matched by native pointer
        /// value.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> UltimateFoamBulletSpendOffsets = new();
        private static readonly Dictionary<int, GlueGunTuningState> TunedGlueGuns = new();
        private static readonly Dictionary<uint, ulong> FoamProjectileOwnersBySyncId = new();
        private static readonly Dictionary<int, MineDetonatorTuningState> TunedMineDetonators = new();
        private static readonly HashSet<int> TunedMineInstances = new();
        private static readonly HashSet<int> TunedBarrierInstances = new();
        private static readonly HashSet<int> VisualizedBarrierInstances = new();
        private static readonly Dictionary<int, EngineeringBarrierRuntimeState> EngineeringBarrierStates = new();
        private static readonly Dictionary<ulong, EngineeringMiracleNetworkConfig> EngineeringMiracleConfigsByPlayer = new();
        private static readonly Dictionary<int, ulong> EngineeringBarrierOwnersByInstance = new();
        private static readonly Dictionary<int, int> EngineeringBarrierColliderOwners = new();
        private static readonly Dictionary<int, Collider> EngineeringBarrierProjectileBlockerColliders = new();
        private static readonly List<int> EngineeringBarrierColliderRemovalScratch = new();
        private static readonly List<Collider> EngineeringBarrierWeaponRayDisabledColliders = new();
        /// <summary>
        /// Each of these four maps stores a float "until" value per key; by their names, each is a
        /// time before which a tentacle hit or damage is suppressed or blocked.
        /// </summary>
        private static readonly Dictionary<long, float> EngineeringBarrierTentacleHitSuppressUntil = new();
        private static readonly Dictionary<long, float> EngineeringBarrierTentacleSourceHitSuppressUntil = new();
        private static readonly Dictionary<int, float> EngineeringBarrierTentacleBarrierHitSuppressUntil = new();
        private static readonly Dictionary<int, float> EngineeringBarrierTentacleSourceDamageBlockUntil = new();
        private static readonly List<int> EngineeringBarrierStateKeysScratch = new();
        private static readonly List<int> EngineeringBarrierStateRemovalScratch = new();
        private static readonly List<MinePlacementCandidate> MinePlacementScratch = new();
        private static readonly List<int> MinePrecisionFanExpiredKeys = new();
        private static readonly Dictionary<ulong, MineMultiTroubleLayoutMode> MineMultiTroubleLayoutModes = new();
        /// <summary>
        /// Six extra fan offsets in mirrored pairs: ±7.5, ±15 and ±22.5. The fan line state goes
        /// through them in this order and uses each value as the key of its line renderer, so
        /// changing a value creates a new line instead of reusing the old one.
        /// </summary>
        private static readonly float[] MinePrecisionFanExtraAngles = { -7.5f, 7.5f, -15f, 15f, -22.5f, 22.5f };
        /// <summary>
        /// A single generator with a default seed, shared by every caller in this class.
        /// </summary>
        private static readonly System.Random Random = new();
        private static readonly bool SentryDroneUseAssetBundleVisual = false;
        private static uint _nextDroneProjectileSearchId = 0x4B525000;
        /// <summary>
        /// Candidate member names for finding a foam projectile's owner by name. The mine list
        /// below adds m_core, Core and m_deployer and leaves out m_glueGun.
        /// </summary>
        private static readonly string[] FoamProjectileOwnerMemberNames =
        {
            "Owner",
            "owner",
            "m_owner",
            "m_player",
            "m_ownerPlayer",
            "m_source",
            "m_sourceAgent",
            "m_sourcePlayer",
            "m_weapon",
            "m_glueGun"
        };
        private static readonly string[] MineOwnerMemberNames =
        {
            "Owner",
            "owner",
            "m_owner",
            "m_player",
            "m_ownerPlayer",
            "m_core",
            "Core",
            "m_source",
            "m_sourceAgent",
            "m_sourcePlayer",
            "m_weapon",
            "m_deployer"
        };
        /// <summary>
        /// Two stacks of GameObjects for projectile visuals, one for drone projectiles and one for
        /// excessive-charge projectiles; a stack hands back the most recently pushed object first.
        /// </summary>
        private static readonly Stack<GameObject> DroneProjectileVisualPool = new();
        private static readonly Stack<GameObject> ExcessiveProjectileVisualPool = new();

        /// <summary>
        /// Tuning values with their defaults. The setters are private, so only code in
        /// ToolCardRuntime changes them. UltimateMineDeployerDamage has no initializer and reads 0
        /// until it is assigned.
        /// </summary>
        public static float DesperateSentryDamage { get; private set; } = 5f;
        public static float DesperateSentryInterval { get; private set; } = 1f;
        public static int DesperateSentryAmmo { get; private set; } = 200;
        public static float DesperateSentryRadius { get; private set; } = 60f;
        public static float CoordinatedCoverageDamage { get; private set; } = 5f;
        public static float CoordinatedCoverageCooldown { get; private set; } = 0.05f;
        public static float SentryOverloadDamagePercent { get; private set; } = 0.35f;
        public static float SentryOverloadFireRatePercent { get; private set; } = 0.35f;
        public static int ExcessiveChargeShotsRequired { get; private set; } = 10;
        public static float ExcessiveChargeDamage { get; private set; } = 10f;
        public static float ExcessiveChargeRadius { get; private set; } = 4f;
        public static float ExcessiveChargeVisualRadiusMultiplier { get; private set; } = 1f;
        public static int UltimateSentryExtraCount { get; private set; } = 1;
        public static float NanoProtectionTempHealth { get; private set; } = 3f;
        public static float NanoProtectionMaxTempHealth { get; private set; } = 50f;
        public static float UltimateFoamLauncherProjectileMultiplier { get; private set; } = 3f;
        public static int UltimateFoamLauncherMaxProjectilesPerBurst { get; private set; } = 36;
        public static float UltimateFoamLauncherSpreadMultiplier { get; private set; } = 1.5f;
        public static float MinePrecisionPlacementRange { get; private set; } = 30f;
        public static float MinePrecisionDetectionRange { get; private set; } = 30f;
        public static float MineDangerDoseRadiusPercent { get; private set; } = 0.30f;
        public static float MineDangerDoseDamagePercent { get; private set; } = 0.30f;
        public static float ExplosiveChargeChancePerMineCard { get; private set; } = 0.05f;
        public static float ExplosiveChargeRadius { get; private set; } = 3f;
        public static int MineMultiTroubleMaxMines { get; private set; } = 5;
        public static float MineMultiTroubleSpacing { get; private set; } = 0.5f;
        public static float UltimateMineDeployerDamage { get; private set; }
        public static float UltimateMineDeployerRadius { get; private set; } = 5f;
        /// <summary>
        /// These five EngineeringMiracle values match the fields of
        /// EngineeringMiracleNetworkConfig, which EngineeringMiracleConfigsByPlayer holds per ulong
        /// key.
        /// </summary>
        public static int EngineeringMiracleInitialCharges { get; private set; } = 2;
        public static int EngineeringMiracleMaxCharges { get; private set; } = 2;
        public static float EngineeringMiracleChargeCooldown { get; private set; } = 90f;
        public static uint EngineeringMiracleBarrierItemId { get; private set; } = 157;
        public static float EngineeringMiracleBarrierHealth { get; private set; } = 20f;

        /// <summary>
        /// Health, lifetime and hit geometry for one engineering barrier, owned by this runtime.
        /// AbsoluteHealth is the value that counts: hits lower it here, and SyncBarrierHealth or
        /// ApplyExternalHealthChange push it onto the BarrierInstance, overwriting what the barrier
        /// held. The hit sphere uses the centre captured at construction, so moving the barrier
        /// later does not move the sphere.
        /// </summary>
        private sealed class EngineeringBarrierRuntimeState
        {
            private readonly Vector3 _center;
            private readonly float _radius;
            private readonly float _maxHealth;
            private readonly float _expiresAt;
            /// <summary>
            /// Starts at 0, so the first TryApplyHit is accepted.
            /// </summary>
            private float _nextDamageAllowedAt;
            private float _nextExpiryBlinkAt;
            private bool _expiryBlinkVisible = true;

            /// <summary>
            /// Radius is raised to at least 0.5 and health to at least 1, so a maxHealth of 0 gives
            /// a barrier that dies on its first hit. Blinking starts 3 seconds before expiry, or at
            /// once if the lifetime is shorter than 3 seconds.
            /// </summary>
            public EngineeringBarrierRuntimeState(BarrierInstance barrier, float radius, float maxHealth)
            {
                Barrier = barrier;
                InstanceId = barrier.GetInstanceID();
                var barrierTransform = barrier.transform;
                _radius = Mathf.Max(0.5f, radius);
                _maxHealth = Mathf.Max(1f, maxHealth);
                AbsoluteHealth = _maxHealth;
                _center = barrierTransform.position;
                var now = Time.time;
                _expiresAt = now + EngineeringBarrierMaxLifetimeSeconds;
                _nextExpiryBlinkAt = Mathf.Max(now, _expiresAt - 3f);
            }

            public BarrierInstance Barrier { get; }
            public int InstanceId { get; }
            public float AbsoluteHealth { get; private set; }
            public float MaxHealth => _maxHealth;
            public EngineeringBarrierVisualStage VisualStage { get; set; } = EngineeringBarrierVisualStage.Uninitialized;

            /// <summary>
            /// Valid only while the barrier object exists, is active in the hierarchy and has
            /// health left; expiry is checked separately through IsExpired.
            /// </summary>
            public bool IsValid =>
                Barrier != null &&
                Barrier.gameObject != null &&
                Barrier.gameObject.activeInHierarchy &&
                AbsoluteHealth > 0f;

            public bool IsExpired(float now)
            {
                return now >= _expiresAt;
            }

            /// <summary>
            /// Writes both the start health and the current health, so both of the barrier's own
            /// values follow this state.
            /// </summary>
            public void SyncBarrierHealth()
            {
                if (Barrier == null)
                {
                    return;
                }

                Barrier.m_healthStart = _maxHealth;
                Barrier.Health = Mathf.Max(0f, AbsoluteHealth);
            }

            /// <summary>
            /// Like SyncBarrierHealth, but leaves m_healthStart alone and only resets the current
            /// Health to AbsoluteHealth.
            /// </summary>
            public void ApplyExternalHealthChange()
            {
                if (Barrier == null)
                {
                    return;
                }

                Barrier.Health = Mathf.Max(0f, AbsoluteHealth);
            }

            /// <summary>
            /// Each accepted hit removes exactly 1 health whatever the incoming damage, and at most
            /// one hit is accepted per 0.25 seconds. Example: max health 20 needs 20 accepted hits;
            /// starting at time 0, the last one can land no earlier than 4.75. A rejected hit still
            /// resyncs health and returns false.
            /// </summary>
            public bool TryApplyHit(float now)
            {
                if (now < _nextDamageAllowedAt)
                {
                    // Even on a rejected hit, the barrier's Health is rewritten to AbsoluteHealth.
                    SyncBarrierHealth();
                    return false;
                }

                _nextDamageAllowedAt = now + 0.25f;
                AbsoluteHealth = Mathf.Max(0f, AbsoluteHealth - 1f);
                SyncBarrierHealth();
                return true;
            }

            /// <summary>
            /// Returns true only when visibility changed, with the new state in visible. Before the
            /// last 3 seconds it turns visibility back on once; inside them it toggles every 0.6
            /// seconds. Example: with expiry at 100, the barrier is hidden at 97, visible at 97.6,
            /// hidden at 98.2, and so on. Between toggles it returns false with the current state.
            /// </summary>
            public bool TryUpdateExpiryBlink(float now, out bool visible)
            {
                visible = _expiryBlinkVisible;
                // Outside the blink window, a hidden barrier is shown again and the change is
                // reported once; otherwise nothing changes.
                if (now < _expiresAt - 3f)
                {
                    if (!_expiryBlinkVisible)
                    {
                        _expiryBlinkVisible = true;
                        visible = true;
                        return true;
                    }

                    return false;
                }

                if (now < _nextExpiryBlinkAt)
                {
                    return false;
                }

                _nextExpiryBlinkAt = now + 0.6f;
                _expiryBlinkVisible = !_expiryBlinkVisible;
                visible = _expiryBlinkVisible;
                return true;
            }

            /// <summary>
            /// Ray-sphere test along origin to target against the captured centre and radius,
            /// solving t² + 2bt + c = 0 with a unit direction. Example: centre at zero, radius 2,
            /// origin (-5,0,0), target (5,0,0) gives length 10, b = -5, c = 21, discriminant 4, t0
            /// = 3, t1 = 7, so distance is 3. A segment of 0.01 or shorter never hits.
            /// </summary>
            public bool TryIntersectSegment(Vector3 origin, Vector3 target, out float distance)
            {
                distance = 0f;
                var segment = target - origin;
                var segmentLength = segment.magnitude;
                if (segmentLength <= 0.01f)
                {
                    return false;
                }

                var direction = segment / segmentLength;
                var offset = origin - _center;
                var b = Vector3.Dot(offset, direction);
                var c = Vector3.Dot(offset, offset) - (_radius * _radius);
                var discriminant = (b * b) - c;
                if (discriminant < 0f)
                {
                    return false;
                }

                var sqrtDiscriminant = Mathf.Sqrt(discriminant);
                var t0 = -b - sqrtDiscriminant;
                var t1 = -b + sqrtDiscriminant;
                // When the origin is inside the sphere, t0 is negative and the exit point t1 is
                // used instead; a hit beyond the target end is rejected.
                var hit = t0 >= 0f ? t0 : t1;
                if (hit < 0f || hit > segmentLength)
                {
                    return false;
                }

                distance = hit;
                return true;
            }
        }

        /// <summary>
        /// Fixed per-player copy of the Engineering Miracle settings: initial and max charges,
        /// charge cooldown, barrier item ID and barrier health.
        /// </summary>
        private readonly struct EngineeringMiracleNetworkConfig
        {
            public EngineeringMiracleNetworkConfig(int initialCharges, int maxCharges, float chargeCooldown, uint barrierItemId, float barrierHealth)
            {
                InitialCharges = initialCharges;
                MaxCharges = maxCharges;
                ChargeCooldown = chargeCooldown;
                BarrierItemId = barrierItemId;
                BarrierHealth = barrierHealth;
            }

            public int InitialCharges { get; }
            public int MaxCharges { get; }
            public float ChargeCooldown { get; }
            public uint BarrierItemId { get; }
            public float BarrierHealth { get; }
        }

        /// <summary>
        /// Holds glue-gun burst and spread values and writes them back onto the gun in Restore. The
        /// constructor clamps them: burst min at least 1, burst max at least burst min, delay and
        /// spread non-negative, spread max at least spread min. Example: (0, -3, …) stores
        /// BurstShotsMin 1 and BurstShotsMax 1, so Restore writes the clamped values, not always
        /// the ones passed in.
        /// </summary>
        private sealed class GlueGunTuningState
        {
            public GlueGunTuningState(
                GlueGun gun,
                int burstShotsMin,
                int burstShotsMax,
                float burstShotDelay,
                float spreadMin,
                float spreadMax)
            {
                Gun = gun;
                BurstShotsMin = Mathf.Max(1, burstShotsMin);
                BurstShotsMax = Mathf.Max(BurstShotsMin, burstShotsMax);
                BurstShotDelay = Mathf.Max(0f, burstShotDelay);
                SpreadMin = Mathf.Max(0f, spreadMin);
                SpreadMax = Mathf.Max(SpreadMin, spreadMax);
            }

            public GlueGun Gun { get; }
            public int BurstShotsMin { get; }
            public int BurstShotsMax { get; }
            public float BurstShotDelay { get; }
            public float SpreadMin { get; }
            public float SpreadMax { get; }

            /// <summary>
            /// With a null gun nothing is written. A failure while writing fields leaves the gun
            /// partly restored and does not throw.
            /// </summary>
            public void Restore()
            {
                try
                {
                    if (Gun == null)
                    {
                        return;
                    }

                    Gun.m_burstShotsMin = BurstShotsMin;
                    Gun.m_burstShotsMax = BurstShotsMax;
                    Gun.m_burstShotDelay = BurstShotDelay;
                    Gun.m_spreadMin = SpreadMin;
                    Gun.m_spreadMax = SpreadMax;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Owns extra placement indicators, cloned from a deployer's own indicator, for multi-mine
        /// previews.
        /// </summary>
        private sealed class MinePlacementPreviewState
        {
            public List<ToolPlacementIndicator> Indicators { get; } = new();

            /// <summary>
            /// Grows by cloning new indicators and shrinks by destroying from the end, so the list
            /// finishes with exactly count entries. A failed clone adds null, which still counts
            /// toward the total and is not retried until the list shrinks below it. A count of 0
            /// destroys them all.
            /// </summary>
            public void EnsureCount(MineDeployerFirstPerson deployer, int count)
            {
                while (Indicators.Count < count)
                {
                    Indicators.Add(CreateIndicator(deployer, Indicators.Count));
                }

                while (Indicators.Count > count)
                {
                    var lastIndex = Indicators.Count - 1;
                    var indicator = Indicators[lastIndex];
                    if (indicator != null)
                    {
                        UnityEngine.Object.Destroy(indicator.gameObject);
                    }

                    Indicators.RemoveAt(lastIndex);
                }
            }

            public void Destroy()
            {
                foreach (var indicator in Indicators)
                {
                    if (indicator != null)
                    {
                        UnityEngine.Object.Destroy(indicator.gameObject);
                    }
                }

                Indicators.Clear();
            }

            /// <summary>
            /// Clones the deployer's template under the template's parent and names it with its
            /// index. The clone starts hidden with placement disabled, so it shows nothing until it
            /// is set up. Returns null when there is no template, when the clone has no
            /// ToolPlacementIndicator, or when cloning throws; only the exception case is logged.
            /// </summary>
            private static ToolPlacementIndicator CreateIndicator(MineDeployerFirstPerson deployer, int index)
            {
                try
                {
                    var template = deployer.m_placementIndicator;
                    if (template == null)
                    {
                        return null;
                    }

                    var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                    clone.name = $"KRP_MineMultiIndicator_{index}";
                    var indicator = clone.GetComponent<ToolPlacementIndicator>();
                    if (indicator != null)
                    {
                        indicator.SetVisible(false);
                        indicator.SetPlacementEnabled(false);
                    }

                    return indicator;
                }
                catch (System.Exception ex)
                {
                    RogueLogger.Error("[MineMultiTrouble] Failed to clone placement indicator.", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// A placement result: whether the spot can be used, plus its position, rotation and
        /// surface normal.
        /// </summary>
        private readonly struct MinePlacementCandidate
        {
            public MinePlacementCandidate(bool valid, Vector3 position, Quaternion rotation, Vector3 normal)
            {
                Valid = valid;
                Position = position;
                Rotation = rotation;
                Normal = normal;
            }

            public bool Valid { get; }
            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
            public Vector3 Normal { get; }
        }

        /// <summary>
        /// The same data as a placement candidate plus ExpiresAt, a time stamp for when the
        /// snapshot lapses.
        /// </summary>
        private readonly struct MinePlacementSnapshot
        {
            public MinePlacementSnapshot(bool valid, Vector3 position, Quaternion rotation, Vector3 normal, float expiresAt)
            {
                Valid = valid;
                Position = position;
                Rotation = rotation;
                Normal = normal;
                ExpiresAt = expiresAt;
            }

            public bool Valid { get; }
            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
            public Vector3 Normal { get; }
            public float ExpiresAt { get; }
        }

        /// <summary>
        /// Manages extra LineRenderers fanned out around a mine's tripwire line, one per angle in
        /// MinePrecisionFanExtraAngles and keyed by that float angle. Lines are created when first
        /// needed and then reused. IsAlive depends on the mine and last-seen time that Update
        /// records.
        /// </summary>
        private sealed class MinePrecisionFanLineState
        {
            private readonly Dictionary<float, LineRenderer> _extraLines = new();
            private MineDeployerInstance _mine;
            private float _lastSeenAt;

            /// <summary>
            /// Alive only while the mine exists, reports Alive, and Update ran within the last
            /// second.
            /// </summary>
            public bool IsAlive => _mine != null && _mine.Alive && Time.time <= _lastSeenAt + 1f;

            /// <summary>
            /// Called repeatedly to refresh the fan. It records the mine and the time. Then, for
            /// each angle, it fetches or creates the line and places it at origin, along the
            /// direction derived from forward and up, with length range.
            /// </summary>
            public void Update(
                LineRenderer sourceLine,
                MineDeployerInstance mine,
                Vector3 origin,
                Vector3 forward,
                Vector3 up,
                float range)
            {
                _mine = mine;
                _lastSeenAt = Time.time;

                var configuredCount = MinePrecisionFanExtraAngles.Length;
                for (var index = 0; index < MinePrecisionFanExtraAngles.Length; index++)
                {
                    var angle = MinePrecisionFanExtraAngles[index];
                    if (index >= configuredCount)
                    {
                        if (_extraLines.TryGetValue(angle, out var staleLine) && staleLine != null)
                        {
                            staleLine.enabled = false;
                        }

                        continue;
                    }

                    var line = GetOrCreateLine(sourceLine, mine, angle);
                    if (line == null)
                    {
                        continue;
                    }

                    var direction = RotateMinePrecisionFanDirection(forward, up, angle);
                    UpdateLineTransform(line, origin, direction, up, range);
                }
            }

            /// <summary>
            /// Sets one angle's line to the given length, at least 0.01; unknown angles are
            /// ignored. The line is in local space, so only its end point moves, along the line's
            /// forward axis.
            /// </summary>
            public void SetLineLength(float angle, float length)
            {
                if (!_extraLines.TryGetValue(angle, out var line) || line == null)
                {
                    return;
                }

                var resolvedLength = Mathf.Max(0.01f, length);
                try
                {
                    line.SetPosition(0, Vector3.zero);
                    line.SetPosition(1, Vector3.forward * resolvedLength);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Destroys every line GameObject and clears the map and the mine reference. IsAlive
            /// then becomes false, and a later Update creates the lines again.
            /// </summary>
            public void Destroy()
            {
                foreach (var line in _extraLines.Values)
                {
                    if (line != null)
                    {
                        UnityEngine.Object.Destroy(line.gameObject);
                    }
                }

                _extraLines.Clear();
                _mine = null;
            }

            /// <summary>
            /// An existing line for the angle is reused, and it copies the source line's enabled
            /// flag on every call, so the fan shows and hides with the source. A new line is placed
            /// beside the source line, copies its style, uses local space with two points, and is
            /// registered with KrpVisualBudgetRuntime as non-essential. Example names: angle -7.5
            /// gives KRP_MinePrecisionFanLine_-7.5, and 15 gives KRP_MinePrecisionFanLine_15.
            /// </summary>
            private LineRenderer GetOrCreateLine(
                LineRenderer sourceLine,
                MineDeployerInstance mine,
                float angle)
            {
                if (_extraLines.TryGetValue(angle, out var existing) && existing != null)
                {
                    existing.enabled = sourceLine.enabled;
                    return existing;
                }

                try
                {
                    var go = new GameObject($"KRP_MinePrecisionFanLine_{angle:0.#}");
                    go.transform.SetParent(sourceLine.transform.parent, false);
                    go.name = $"KRP_MinePrecisionFanLine_{angle:0.#}";
                    var newLine = go.AddComponent<LineRenderer>();
                    CopyLineStyle(sourceLine, newLine);
                    newLine.useWorldSpace = false;
                    newLine.positionCount = 2;
                    newLine.enabled = sourceLine.enabled;
                    _extraLines[angle] = newLine;
                    KrpVisualBudgetRuntime.RegisterVisualRoot(go, essential: false);
                    return newLine;
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[MinePrecisionTuning] Failed to create fan tripwire visual line.", ex);
                    return null;
                }
            }

            /// <summary>
            /// Copies material, colours, widths, vertex counts, texture mode, alignment and sorting
            /// so the extra lines look like the source. A failure partway leaves the remaining
            /// properties at their defaults.
            /// </summary>
            private static void CopyLineStyle(LineRenderer source, LineRenderer target)
            {
                try
                {
                    target.sharedMaterial = source.sharedMaterial;
                    target.startColor = source.startColor;
                    target.endColor = source.endColor;
                    target.startWidth = source.startWidth;
                    target.endWidth = source.endWidth;
                    target.widthMultiplier = source.widthMultiplier;
                    target.numCapVertices = source.numCapVertices;
                    target.numCornerVertices = source.numCornerVertices;
                    target.textureMode = source.textureMode;
                    target.alignment = source.alignment;
                    target.sortingLayerID = source.sortingLayerID;
                    target.sortingOrder = source.sortingOrder;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Builds an orthonormal frame for LookRotation. A near-zero direction becomes world
            /// forward and a near-zero up becomes world up, and up is projected to be perpendicular
            /// to the direction. If up is parallel to the direction, the projection vanishes and
            /// world up is used. The line then runs from its local origin to range units along its
            /// forward axis, at least 0.01.
            /// </summary>
            private static void UpdateLineTransform(LineRenderer line, Vector3 origin, Vector3 direction, Vector3 up, float range)
            {
                try
                {
                    if (direction.sqrMagnitude < 0.001f)
                    {
                        direction = Vector3.forward;
                    }

                    if (up.sqrMagnitude < 0.001f)
                    {
                        up = Vector3.up;
                    }

                    direction.Normalize();
                    up = Vector3.ProjectOnPlane(up, direction);
                    if (up.sqrMagnitude < 0.001f)
                    {
                        up = Vector3.up;
                    }

                    up.Normalize();
                    line.transform.position = origin;
                    line.transform.rotation = Quaternion.LookRotation(direction, up);
                    line.SetPosition(0, Vector3.zero);
                    line.SetPosition(1, Vector3.forward * Mathf.Max(0.01f, range));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Record of one mine detonation: the owning player, position, radius, damage, and a time
        /// after which it lapses.
        /// </summary>
        private readonly struct MineDetonationContext
        {
            public MineDetonationContext(Player.PlayerAgent owner, Vector3 position, float radius, float damage, float expiresAt)
            {
                Owner = owner;
                Position = position;
                Radius = radius;
                Damage = damage;
                ExpiresAt = expiresAt;
            }

            public Player.PlayerAgent Owner { get; }
            public Vector3 Position { get; }
            public float Radius { get; }
            public float Damage { get; }
            public float ExpiresAt { get; }
        }

        /// <summary>
        /// Holds explosive detonator settings and writes them back in Restore. Unlike
        /// GlueGunTuningState, the values are stored exactly as given, without clamping.
        /// </summary>
        private sealed class MineDetonatorTuningState
        {
            public MineDetonatorTuningState(
                MineDeployerInstance_Detonate_Explosive detonator,
                float radius,
                float stickyMineExplosionRadius,
                float distanceMin,
                float distanceMax,
                float damageMin,
                float damageMax,
                float stickyMineMaxDamage)
            {
                Detonator = detonator;
                Radius = radius;
                StickyMineExplosionRadius = stickyMineExplosionRadius;
                DistanceMin = distanceMin;
                DistanceMax = distanceMax;
                DamageMin = damageMin;
                DamageMax = damageMax;
                StickyMineMaxDamage = stickyMineMaxDamage;
            }

            public MineDeployerInstance_Detonate_Explosive Detonator { get; }
            public float Radius { get; }
            public float StickyMineExplosionRadius { get; }
            public float DistanceMin { get; }
            public float DistanceMax { get; }
            public float DamageMin { get; }
            public float DamageMax { get; }
            public float StickyMineMaxDamage { get; }

            /// <summary>
            /// With a null detonator nothing is written. A failure partway leaves it partly
            /// restored and does not throw.
            /// </summary>
            public void Restore()
            {
                try
                {
                    if (Detonator == null)
                    {
                        return;
                    }

                    Detonator.m_radius = Radius;
                    Detonator.m_stickyMineExplosionRadius = StickyMineExplosionRadius;
                    Detonator.m_distanceMin = DistanceMin;
                    Detonator.m_distanceMax = DistanceMax;
                    Detonator.m_damageMin = DamageMin;
                    Detonator.m_damageMax = DamageMax;
                    Detonator.m_stickyMineMaxDamage = StickyMineMaxDamage;
                }
                catch
                {
                }
            }
        }
    }
}
