/*
 * Holds the state and behavior for a group of card effects: player buffs (a move-speed boost while
 * charging melee, flare-based healing, damage reduction scaled by infection, prevention of lethal
 * damage), weapon effects (chain lightning, sphere-assisted rays, changed precision and damage)
 * and corruption effects that change enemies, weak doors, lights and players. Each Arm method
 * switches its effect on and stores clamped parameters in static properties. Game hooks for
 * damage, spawns, deaths, weapon rays and warden events read those flags. Tick receives the
 * current time and the players, and runs each timed subsystem in a fixed order, each on its own
 * schedule. All state is static and shared: Reset restores every default, ResetCorruptionEffects
 * clears only the corruption side, and ClearLevelRuntime drops per-level tracking. Sprite healing
 * activations are mirrored to other peers through a network event that the host relays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agents;
using AIGraph;
using AssetShards;
using Enemies;
using GTFO.API;
using GameData;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Contexts;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;

namespace QualeTra.Runtime;

public static class SecondWaveCardRuntime
{
    /// <summary>
    /// Flare item ids that are used when no ids have been configured. ArmSpriteHealingLocal adds
    /// them when its merged configuration is still empty, and ShouldTrackSpriteHealingFlareItem
    /// falls back to them when the configured set is empty.
    /// </summary>
    private static readonly int[] DefaultSpriteHealingFlareItemIds = { 114, 130, 167, 174 };
    /// <summary>
    /// The same default ids as text, so IsSpriteHealingFlareName can match them as substrings of
    /// object names. Keep this array in step with DefaultSpriteHealingFlareItemIds.
    /// </summary>
    private static readonly string[] DefaultSpriteHealingFlareIdTokens = { "114", "130", "167", "174" };
    /// <summary>
    /// Active poison clouds from both Malicious Fermentation and Toxic Projection. The elements are
    /// structs, so TickPoisonClouds has to write an updated copy back into the list for a changed
    /// NextTickAt to stick.
    /// </summary>
    private static readonly List<PoisonCloudState> PoisonClouds = new();
    /// <summary>
    /// The isolation result for each player id. TickIsolated clears and rebuilds it on every scan,
    /// so a player who dies or leaves simply has no entry, and an absent entry counts as not
    /// isolated.
    /// </summary>
    private static readonly Dictionary<ulong, bool> IsolatedPlayers = new();
    /// <summary>
    /// The time until which each player's Charge boost lasts. OnMeleeChargeUpdate pushes it
    /// forward, and GetMoveSpeedPercent compares it with the current time.
    /// </summary>
    private static readonly Dictionary<ulong, float> ChargeMoveBoostUntil = new();
    /// <summary>
    /// The earliest time each player can trigger Last Light again. TryTriggerLastLight sets it to
    /// the trigger time plus the cooldown.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastLightReadyAt = new();
    /// <summary>
    /// The end of each player's active Last Light window. While an entry is open, incoming damage
    /// is zeroed and the player gets the move-speed bonus.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastLightActiveUntil = new();
    /// <summary>
    /// The time at which each player's Last Light crash damage is due. TickLastLight adds the entry
    /// when an active window expires and removes it once the crash has been applied.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastLightCrashAt = new();
    /// <summary>
    /// The next heal time during an active Last Light window. It advances by one second after each
    /// heal.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastLightNextHealAt = new();
    /// <summary>
    /// The pending Flesh Craving pull for each player. It holds at most one entry per player, and
    /// new hits extend that entry instead of adding a second one.
    /// </summary>
    private static readonly Dictionary<ulong, FleshCravingPullState> FleshCravingPulls = new();
    /// <summary>
    /// Anti-chain bookkeeping for each player: the recent times a pull was queued, and the end of
    /// any immunity granted by RegisterFleshCravingMovement.
    /// </summary>
    private static readonly Dictionary<ulong, FleshCravingProtectionState> FleshCravingProtection = new();
    /// <summary>
    /// The end of each player's melee dedupe window. A ranged hit that arrives inside it does not
    /// queue a second pull for the same attack.
    /// </summary>
    private static readonly Dictionary<ulong, float> RecentFleshCravingMeleeUntil = new();
    /// <summary>
    /// The end of each player's ranged dedupe window. It stops several projectile hits that land
    /// together from each queuing a pull.
    /// </summary>
    private static readonly Dictionary<ulong, float> RecentFleshCravingRangedUntil = new();
    /// <summary>
    /// Instance ids of weak doors whose maximum health was scaled at setup.
    /// ModifyRottenInfrastructureWeakDoorDamage skips these doors, so no door gets both the health
    /// scaling and the damage scaling.
    /// </summary>
    private static readonly HashSet<int> RottenInfrastructureAdjustedDoors = new();
    /// <summary>
    /// Shadow-visual state for each enemy, keyed by the enemy key from
    /// RogueGameplayRuntime.GetEnemyKey. Each entry holds the renderer settings captured before
    /// they were changed, so they can be put back.
    /// </summary>
    private static readonly Dictionary<ulong, ShadowVisualState> ShadowStates = new();
    /// <summary>
    /// Ant Colony state for each enemy. The key is the synced key from spawn replication data when
    /// one is known, and otherwise the local enemy key (EnsureAntState moves entries from the local
    /// key to the synced key).
    /// </summary>
    private static readonly Dictionary<ulong, AntColonyState> AntColonyStates = new();
    /// <summary>
    /// Maps a local enemy key to the replicator key taken from spawn data. ResolveSyncedEnemyKey
    /// uses it so that deterministic rolls use the same id on every peer.
    /// </summary>
    private static readonly Dictionary<ulong, ulong> SyncedEnemyKeysByLocalEnemy = new();
    /// <summary>
    /// Enemy ids that have already rolled for Paranoia Patrols. Each enemy is marked before its
    /// roll, so it rolls at most once whichever hook sees it first.
    /// </summary>
    private static readonly HashSet<ulong> ParanoiaPatrolProcessed = new();
    /// <summary>
    /// Enemy ids that won the Paranoia Patrols roll. OnEnemySyncSpawned honors these without
    /// rolling again.
    /// </summary>
    private static readonly HashSet<ulong> ParanoiaPatrolSelected = new();
    /// <summary>
    /// Stable ids found in the most recent reachable-enemy scan. TickAntColony drops any ant state
    /// whose id is not in this set.
    /// </summary>
    private static readonly HashSet<ulong> ReachableEnemyStateIds = new();
    /// <summary>
    /// A scratch list of dictionary keys to remove after enumeration, because a Dictionary cannot
    /// be changed while it is being enumerated. Several tick methods reuse it, and each clears it
    /// before and after use.
    /// </summary>
    private static readonly List<ulong> ExpiredIds = new();
    /// <summary>
    /// A scratch list that removes duplicate enemies during TickEnemyStateRegistrations.
    /// </summary>
    private static readonly List<EnemyAgent> EnemyScratch = new();
    /// <summary>
    /// Configured flare ids as strings, in insertion order, used for matching object names.
    /// </summary>
    private static readonly List<string> SpriteHealingFlareIdTokens = new();
    /// <summary>
    /// Configured flare ids as integers, in insertion order. This is the list that is serialized
    /// into activation messages, so its order decides which 16 ids are sent.
    /// </summary>
    private static readonly List<int> SpriteHealingFlareItemIdConfig = new();
    /// <summary>
    /// Thrown flares that are tracked directly, keyed by the instance id of their root object. Each
    /// expires after SpriteHealingTrackedFlareLifetime seconds or when its object goes inactive.
    /// </summary>
    private static readonly Dictionary<int, SpriteHealingTrackedFlare> SpriteHealingTrackedFlares = new();
    /// <summary>
    /// Scratch keys removed by PruneSpriteHealingTrackedFlares.
    /// </summary>
    private static readonly List<int> SpriteHealingExpiredFlareRoots = new();
    /// <summary>
    /// A fixed buffer for the overlap query in CountNearbyFlares. Colliders beyond the first 128 in
    /// range are not seen.
    /// </summary>
    private static readonly Collider[] SpriteHealingColliderBuffer = new Collider[128];
    /// <summary>
    /// A fixed buffer shared by both Russian Equipment sphere casts. Only the first 32 hits of a
    /// cast are considered.
    /// </summary>
    private static readonly RaycastHit[] RussianEquipmentHits = new RaycastHit[32];
    /// <summary>
    /// The configured flare item ids as a set, for fast lookup in
    /// ShouldTrackSpriteHealingFlareItem.
    /// </summary>
    private static readonly HashSet<uint> SpriteHealingFlareItemIds = new();
    /// <summary>
    /// Distinct flare roots found near one player during one CountNearbyFlares call. Its size is
    /// the number of healing stacks.
    /// </summary>
    private static readonly HashSet<int> SpriteHealingFlareRoots = new();
    /// <summary>
    /// A reflection lookup cache keyed by the full type name plus the member name. A failed lookup
    /// is stored as null as well, so a missing member is only searched for once.
    /// </summary>
    private static readonly Dictionary<string, MemberInfo> CachedMembers = new(StringComparer.Ordinal);
    /// <summary>
    /// An inactive copy of the game's fog-sphere prefab that is kept across scene loads. Spawned
    /// poison fog is instantiated from it.
    /// </summary>
    private static GameObject _nativePoisonFogSpherePrefab;
    /// <summary>
    /// Set once a prefab load has been tried, so a failed load is not retried on every cloud.
    /// ClearLevelRuntime resets it.
    /// </summary>
    private static bool _nativePoisonFogSphereLoadAttempted;
    /// <summary>
    /// The next time TickIsolated rescans player spacing.
    /// </summary>
    private static float _nextIsolatedScanAt;
    /// <summary>
    /// The next Sprite Healing tick. Arming resets it to zero so healing starts on the next Tick.
    /// </summary>
    private static float _nextFlareHealAt;
    /// <summary>
    /// The next periodic Sprite Healing activation broadcast.
    /// </summary>
    private static float _nextSpriteHealingActivationSyncAt;
    /// <summary>
    /// The next From Shadows maintenance pass.
    /// </summary>
    private static float _nextShadowTickAt;
    /// <summary>
    /// The next Ant Colony maintenance pass.
    /// </summary>
    private static float _nextAntMaintenanceAt;
    /// <summary>
    /// The next reachable-enemy registration scan.
    /// </summary>
    private static float _nextEnemyStateScanAt;
    /// <summary>
    /// The next allowed All Lights Off reissue. Setting it to zero, as arming or a suppressed
    /// lights-on event does, makes the next Tick reissue.
    /// </summary>
    private static float _nextBlackoutAt;
    /// <summary>
    /// Starts true so the first Total Blackout tick after arming or a level reset issues All Lights
    /// Off at once.
    /// </summary>
    private static bool _blackoutLandingQueued = true;
    /// <summary>
    /// True only while this code dispatches its own All Lights Off event, so
    /// ShouldSuppressWardenObjectiveEvent lets that event through.
    /// </summary>
    private static bool _blackoutDispatching;
    /// <summary>
    /// A glow material created on first use and shared by every Ant Colony special.
    /// </summary>
    private static Material _antGlowMaterial;
    /// <summary>
    /// Set once the activation network event is registered, so registration is done only once.
    /// </summary>
    private static bool _spriteHealingNetworkRegistered;
    /// <summary>
    /// Makes sure a failed registration is logged only once, even though registration is retried.
    /// </summary>
    private static bool _spriteHealingNetworkRegistrationFailureLogged;
    /// <summary>
    /// Asks the next From Shadows tick to run a wider reachable-enemy discovery pass.
    /// </summary>
    private static bool _shadowInitialDiscoveryPending;
    /// <summary>
    /// Increases with each local activation broadcast. It is written into the message and kept when
    /// the host relays it.
    /// </summary>
    private static int _spriteHealingActivationSequence;

    /// <summary>
    /// The distance, passed to RogueGameplayRuntime, within which enemies are found in the From
    /// Shadows discovery pass when the card is armed.
    /// </summary>
    private const float FromShadowsInitialDiscoveryRadius = 140f;
    private const float EnemyStateReachableEnemyRadius = 140f;
    /// <summary>
    /// A one-second interval. TickFromShadows, TickIsolated and TickAntColony all use it.
    /// </summary>
    private const float FromShadowsMaintenanceInterval = 1f;
    /// <summary>
    /// The seconds between reachable-enemy scans. It is also the upper clamp for the tick interval
    /// in activation messages.
    /// </summary>
    private const float EnemyStateReachableScanInterval = 10f;
    private const string SpriteHealingActivationEventName = "KRP.SpriteHealing.Activation.V1";
    /// <summary>
    /// The writer puts this number first in each message, and the reader rejects any message whose
    /// first number differs.
    /// </summary>
    private const int SpriteHealingActivationProtocolVersion = 2;
    private const float SpriteHealingActivationSyncInterval = 5f;
    /// <summary>
    /// The seconds a directly tracked thrown flare keeps counting for Sprite Healing.
    /// </summary>
    private const float SpriteHealingTrackedFlareLifetime = 180f;
    private const string NativeFogSphereAbilityPrefabPath = "Assets/AssetPrefabs/Characters/Enemies/Abilities/EAB_FogSphere.prefab";
    /// <summary>
    /// Horizontal distance from the attacker at which pulling stops, so a player is never moved
    /// onto the enemy.
    /// </summary>
    private const float FleshCravingStopDistanceMeters = 1.1f;
    /// <summary>
    /// The fraction of the gap beyond the stop distance that one hit pulls.
    /// </summary>
    private const float FleshCravingDistanceScale = 0.5f;
    private const float FleshCravingPullSpeedMetersPerSecond = 2f;
    /// <summary>
    /// The seconds between pull steps. Its value also serves as the smallest distance worth pulling
    /// and as the leftover distance at which a pull ends.
    /// </summary>
    private const float FleshCravingPullTickInterval = 0.05f;
    private const float FleshCravingRangedMinimumPullMeters = 0.5f;
    /// <summary>
    /// The melee dedupe window in seconds. It is longer than the ranged window, so a ranged notice
    /// that follows a melee hit is ignored.
    /// </summary>
    private const float FleshCravingMeleeDedupeSeconds = 0.15f;
    private const float FleshCravingRangedDedupeSeconds = 0.08f;
    /// <summary>
    /// Together with the move limit and the immunity length, this sets the anti-chain rule that
    /// RegisterFleshCravingMovement applies.
    /// </summary>
    private const float FleshCravingProtectionWindowSeconds = 1f;
    private const int FleshCravingProtectionMoveLimit = 3;
    private const float FleshCravingProtectionImmunitySeconds = 2f;
    private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private const BindingFlags StaticFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// Each effect has an Active flag and parameters with defaults. Reset or ResetCorruptionEffects
    /// writes the same defaults again, so a changed default has to be changed in both places.
    /// </summary>
    public static bool ChargeActive { get; private set; }

    public static float ChargeMoveSpeedPercent { get; private set; } = 0.30f;

    public static bool MaliciousFermentationActive { get; private set; }

    public static float MaliciousFermentationChance { get; private set; } = 0.05f;

    public static float MaliciousFermentationRadius { get; private set; } = 3f;

    public static float MaliciousFermentationInfectionPerSecond { get; private set; } = 0.05f;

    public static float MaliciousFermentationDuration { get; private set; } = 10f;

    public static bool ToxicProjectionActive { get; private set; }

    public static float ToxicProjectionRadius { get; private set; } = 0.5f;

    public static float ToxicProjectionDuration { get; private set; } = 5f;

    public static float ToxicProjectionInfectionPerSecond { get; private set; } = 0.05f;

    public static bool IsolatedActive { get; private set; }

    public static float IsolatedRadius { get; private set; } = 25f;

    public static float IsolatedDamagePercent { get; private set; } = 0.50f;

    public static bool SpriteHealingActive { get; private set; }

    public static float SpriteHealingRadius { get; private set; } = 8f;

    public static float SpriteHealingHealPerSecondPercent { get; private set; } = 0.01f;

    public static float SpriteHealingDisinfectPerSecond { get; private set; } = 0.01f;

    public static float SpriteHealingTickInterval { get; private set; } = 1f;

    public static bool CatalyticReactionActive { get; private set; }

    public static float CatalyticReactionReductionScale { get; private set; } = 1f;

    public static bool TotalBlackoutActive { get; private set; }

    public static bool ParanoiaPatrolsActive { get; private set; }

    public static float ParanoiaPatrolChance { get; private set; } = 0.20f;

    public static bool FleshCravingActive { get; private set; }

    public static float FleshCravingMaxPullMeters { get; private set; } = 2.5f;

    public static bool RottenInfrastructureActive { get; private set; }

    public static float RottenInfrastructureHealthMultiplier { get; private set; } = 0.25f;

    public static bool FromShadowsActive { get; private set; }

    public static bool ChainLightningActive { get; private set; }

    public static float ChainLightningChance { get; private set; } = 0.25f;

    public static float ChainLightningJumpRadius { get; private set; } = 18f;

    public static int ChainLightningMaxJumps { get; private set; } = 10;

    public static float ChainLightningStaggerMultiplier { get; private set; } = 3f;

    public static bool LastLightActive { get; private set; }

    public static float LastLightDuration { get; private set; } = 5f;

    public static float LastLightHealPerSecondPercent { get; private set; } = 0.20f;

    public static float LastLightMoveSpeedPercent { get; private set; } = 0.50f;

    public static float LastLightCrashDamagePercent { get; private set; } = 0.99f;

    public static float LastLightCooldown { get; private set; } = 120f;

    public static bool AntColonyActive { get; private set; }

    public static float AntColonySpecialChance { get; private set; } = 0.20f;

    public static float AntColonySpecialDamageTakenPercent { get; private set; } = 0.25f;

    public static float AntColonyAuraReductionPercent { get; private set; } = 0.35f;

    public static float AntColonyAuraRadius { get; private set; } = 10f;

    public static bool SedimentCarapaceActive { get; private set; }

    public static float SedimentCarapaceDamageReductionPercent { get; private set; } = 0.75f;

    public static bool RussianEquipmentActive { get; private set; }

    public static float RussianEquipmentBulletRadius { get; private set; } = 0.15f;

    public static bool BrutishActive { get; private set; }

    public static float BrutishPrecisionMultiplier { get; private set; } = 0.80f;

    public static float BrutishDamagePercent { get; private set; } = 0.10f;

    /// <summary>
    /// The Has* properties group the flags, so callers can skip a whole hook when none of its
    /// effects is armed.
    /// </summary>
    public static bool HasPlayerBuffs => ChargeActive || SpriteHealingActive || CatalyticReactionActive || LastLightActive;

    public static bool HasWeaponEffects => ChainLightningActive || RussianEquipmentActive || BrutishActive;

    public static bool HasMeleeEffects => ChargeActive;

    /// <summary>
    /// Lists the effects that act on each enemy's state as it is seen or spawned.
    /// </summary>
    public static bool HasEnemyStateEffects => MaliciousFermentationActive || ParanoiaPatrolsActive || FromShadowsActive || AntColonyActive || SedimentCarapaceActive;

    public static bool HasCorruptionEffects =>
        MaliciousFermentationActive ||
        IsolatedActive ||
        TotalBlackoutActive ||
        ParanoiaPatrolsActive ||
        ToxicProjectionActive ||
        FleshCravingActive ||
        RottenInfrastructureActive ||
        FromShadowsActive ||
        AntColonyActive ||
        SedimentCarapaceActive;

    public static bool HasAdvancedWeaponRayEffects => RussianEquipmentActive;

    /// <summary>
    /// Restores every effect to disabled with default parameters. It resets the player and weapon
    /// effects here, then calls ResetCorruptionEffects and ClearLevelRuntime for the rest.
    /// </summary>
    public static void Reset()
    {
        ChargeActive = false;
        ChargeMoveSpeedPercent = 0.30f;
        SpriteHealingActive = false;
        SpriteHealingRadius = 8f;
        SpriteHealingHealPerSecondPercent = 0.01f;
        SpriteHealingDisinfectPerSecond = 0.01f;
        SpriteHealingTickInterval = 1f;
        SpriteHealingFlareItemIds.Clear();
        SpriteHealingFlareIdTokens.Clear();
        SpriteHealingFlareItemIdConfig.Clear();
        SpriteHealingTrackedFlares.Clear();
        CatalyticReactionActive = false;
        CatalyticReactionReductionScale = 1f;
        ChainLightningActive = false;
        ChainLightningChance = 0.25f;
        ChainLightningJumpRadius = 18f;
        ChainLightningMaxJumps = 10;
        ChainLightningStaggerMultiplier = 3f;
        LastLightActive = false;
        LastLightDuration = 5f;
        LastLightHealPerSecondPercent = 0.20f;
        LastLightMoveSpeedPercent = 0.50f;
        LastLightCrashDamagePercent = 0.99f;
        LastLightCooldown = 120f;
        AntColonyActive = false;
        AntColonySpecialChance = 0.20f;
        AntColonySpecialDamageTakenPercent = 0.25f;
        AntColonyAuraReductionPercent = 0.35f;
        AntColonyAuraRadius = 10f;
        SedimentCarapaceActive = false;
        SedimentCarapaceDamageReductionPercent = 0.75f;
        RussianEquipmentActive = false;
        RussianEquipmentBulletRadius = 0.15f;
        BrutishActive = false;
        BrutishPrecisionMultiplier = 0.80f;
        BrutishDamagePercent = 0.10f;
        // Ant Colony and Sediment Carapace are reset both above and inside ResetCorruptionEffects,
        // so the result does not depend on which reset runs.
        ResetCorruptionEffects();
        ClearLevelRuntime();
    }

    /// <summary>
    /// Turns off only the corruption effects and clears their runtime data. Player buffs such as
    /// Charge or Last Light keep running.
    /// </summary>
    public static void ResetCorruptionEffects()
    {
        MaliciousFermentationActive = false;
        MaliciousFermentationChance = 0.05f;
        MaliciousFermentationRadius = 3f;
        MaliciousFermentationInfectionPerSecond = 0.05f;
        MaliciousFermentationDuration = 10f;
        ToxicProjectionActive = false;
        ToxicProjectionRadius = 0.5f;
        ToxicProjectionDuration = 5f;
        ToxicProjectionInfectionPerSecond = 0.05f;
        IsolatedActive = false;
        IsolatedRadius = 25f;
        IsolatedDamagePercent = 0.50f;
        TotalBlackoutActive = false;
        ParanoiaPatrolsActive = false;
        ParanoiaPatrolChance = 0.20f;
        FleshCravingActive = false;
        FleshCravingMaxPullMeters = 2.5f;
        RottenInfrastructureActive = false;
        RottenInfrastructureHealthMultiplier = 0.25f;
        FromShadowsActive = false;
        AntColonyActive = false;
        AntColonySpecialChance = 0.20f;
        AntColonySpecialDamageTakenPercent = 0.25f;
        AntColonyAuraReductionPercent = 0.35f;
        AntColonyAuraRadius = 10f;
        SedimentCarapaceActive = false;
        SedimentCarapaceDamageReductionPercent = 0.75f;
        DestroyPoisonClouds();
        IsolatedPlayers.Clear();
        FleshCravingPulls.Clear();
        FleshCravingProtection.Clear();
        RecentFleshCravingMeleeUntil.Clear();
        RecentFleshCravingRangedUntil.Clear();
        RottenInfrastructureAdjustedDoors.Clear();
        // Visuals are restored before their dictionaries are emptied, so enemies get back their
        // captured renderer settings instead of staying hidden or glowing.
        RestoreShadowVisuals();
        RestoreAntGlowVisuals();
        SyncedEnemyKeysByLocalEnemy.Clear();
        ParanoiaPatrolProcessed.Clear();
        ParanoiaPatrolSelected.Clear();
        ReachableEnemyStateIds.Clear();
        _nextIsolatedScanAt = 0f;
        _nextShadowTickAt = 0f;
        _nextAntMaintenanceAt = 0f;
        _nextEnemyStateScanAt = 0f;
        _nextBlackoutAt = 0f;
        _blackoutDispatching = false;
        _blackoutLandingQueued = true;
        _shadowInitialDiscoveryPending = false;
    }

    /// <summary>
    /// Drops tracked per-level objects and timers but keeps every Active flag and parameter, so
    /// armed cards carry over into the next level.
    /// </summary>
    public static void ClearLevelRuntime()
    {
        DestroyPoisonClouds();
        // The persistent fog prefab copy is destroyed, and the load flag is reset below, so the
        // next level loads a fresh copy.
        if (_nativePoisonFogSpherePrefab != null)
        {
            UnityEngine.Object.Destroy(_nativePoisonFogSpherePrefab);
            _nativePoisonFogSpherePrefab = null;
        }
        _nativePoisonFogSphereLoadAttempted = false;
        IsolatedPlayers.Clear();
        // Charge windows and Last Light windows, including a pending crash, are discarded here. A
        // Last Light that was active at a level change therefore never applies its crash.
        ChargeMoveBoostUntil.Clear();
        LastLightReadyAt.Clear();
        LastLightActiveUntil.Clear();
        LastLightCrashAt.Clear();
        LastLightNextHealAt.Clear();
        FleshCravingPulls.Clear();
        FleshCravingProtection.Clear();
        RecentFleshCravingMeleeUntil.Clear();
        RecentFleshCravingRangedUntil.Clear();
        RottenInfrastructureAdjustedDoors.Clear();
        RestoreShadowVisuals();
        RestoreAntGlowVisuals();
        SyncedEnemyKeysByLocalEnemy.Clear();
        ParanoiaPatrolProcessed.Clear();
        ParanoiaPatrolSelected.Clear();
        _nextIsolatedScanAt = 0f;
        _nextFlareHealAt = 0f;
        _nextSpriteHealingActivationSyncAt = 0f;
        SpriteHealingTrackedFlares.Clear();
        SpriteHealingExpiredFlareRoots.Clear();
        _nextShadowTickAt = 0f;
        _nextAntMaintenanceAt = 0f;
        _nextEnemyStateScanAt = 0f;
        _nextBlackoutAt = 0f;
        _blackoutDispatching = false;
        // Setting this back to true makes the next level's first Total Blackout tick reissue All
        // Lights Off.
        _blackoutLandingQueued = true;
        _shadowInitialDiscoveryPending = false;
    }

    /// <summary>
    /// A negative speed percent becomes zero. The boost only applies while OnMeleeChargeUpdate
    /// keeps refreshing it.
    /// </summary>
    public static void ArmCharge(float moveSpeedPercent)
    {
        ChargeActive = true;
        ChargeMoveSpeedPercent = Mathf.Max(0f, moveSpeedPercent);
        RogueLogger.Info($"[Charge] Armed. Melee charging move speed +{ChargeMoveSpeedPercent:P0}.");
    }

    /// <summary>
    /// Arms the effect for this peer, then forces a broadcast, so peers, including the host when it
    /// is the sender, get the activation at once instead of waiting for the five-second sync.
    /// </summary>
    public static void ArmSpriteHealing(float radius, float healPerSecondPercent, float disinfectPerSecond, float tickInterval, IEnumerable<int> flareItemIds)
    {
        ArmSpriteHealingLocal(radius, healPerSecondPercent, disinfectPerSecond, tickInterval, flareItemIds, "LocalCard");
        BroadcastSpriteHealingActivation(force: true);
    }

    /// <summary>
    /// Applies activation parameters from the local card or from a peer's message. The source text
    /// only appears in the log.
    /// </summary>
    private static void ArmSpriteHealingLocal(float radius, float healPerSecondPercent, float disinfectPerSecond, float tickInterval, IEnumerable<int> flareItemIds, string source)
    {
        SpriteHealingActive = true;
        // Each value keeps the stronger of the current and the incoming one (larger radius and
        // rates, shorter tick interval), so repeated or relayed activations never weaken the
        // effect. These floors hold until Reset; for example, a radius of 8 followed by an
        // incoming 5 stays at 8.
        SpriteHealingRadius = Mathf.Max(SpriteHealingRadius, Mathf.Max(0.5f, radius));
        SpriteHealingHealPerSecondPercent = Mathf.Max(SpriteHealingHealPerSecondPercent, Mathf.Max(0f, healPerSecondPercent));
        SpriteHealingDisinfectPerSecond = Mathf.Max(SpriteHealingDisinfectPerSecond, Mathf.Max(0f, disinfectPerSecond));
        SpriteHealingTickInterval = Mathf.Min(SpriteHealingTickInterval, Mathf.Max(0.1f, tickInterval));
        // Incoming ids are added to the ones already configured, so activations from several peers
        // build up a union of flare ids.
        foreach (int itemId in flareItemIds)
        {
            AddSpriteHealingFlareItemId(itemId);
        }

        // When neither earlier activations nor this one configured any id, the default ids are
        // added so flares can still be recognized.
        if (SpriteHealingFlareItemIdConfig.Count == 0)
        {
            foreach (int itemId in DefaultSpriteHealingFlareItemIds)
            {
                AddSpriteHealingFlareItemId(itemId);
            }
        }

        // Makes the next TickSpriteHealing heal at once instead of waiting out the previous
        // interval.
        _nextFlareHealAt = 0f;
        RogueLogger.Info($"[SpriteHealing] Armed from {source}. Radius={SpriteHealingRadius:0.#}m heal={SpriteHealingHealPerSecondPercent:P0}/tick infection -{SpriteHealingDisinfectPerSecond:P0}/tick interval={SpriteHealingTickInterval:0.#}s.");
    }

    /// <summary>
    /// Adds an id to the set and to both ordered lists. Ids that are zero or negative are ignored.
    /// </summary>
    private static void AddSpriteHealingFlareItemId(int id)
    {
        if (id <= 0)
        {
            return;
        }

        string token = id.ToString();
        // A new id goes into all three collections. The branches below handle an id that is
        // already in the set but missing from one list, so the collections stay in step.
        if (SpriteHealingFlareItemIds.Add((uint)id))
        {
            SpriteHealingFlareIdTokens.Add(token);
            SpriteHealingFlareItemIdConfig.Add(id);
            return;
        }

        if (!SpriteHealingFlareIdTokens.Contains(token))
        {
            SpriteHealingFlareIdTokens.Add(token);
        }

        if (!SpriteHealingFlareItemIdConfig.Contains(id))
        {
            SpriteHealingFlareItemIdConfig.Add(id);
        }
    }

    /// <summary>
    /// Decides whether a thrown item with this id is tracked as a healing flare. Id zero never
    /// matches, configured ids take precedence, and the defaults apply only while nothing is
    /// configured.
    /// </summary>
    public static bool ShouldTrackSpriteHealingFlareItem(uint itemId)
    {
        if (itemId == 0u)
        {
            return false;
        }

        if (SpriteHealingFlareItemIds.Count > 0)
        {
            return SpriteHealingFlareItemIds.Contains(itemId);
        }

        foreach (int fallback in DefaultSpriteHealingFlareItemIds)
        {
            if ((int)itemId == fallback)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts tracking a thrown item as a healing flare when its id matches. Tracking is done even
    /// while Sprite Healing is not armed, so flares thrown before arming still count later.
    /// </summary>
    public static void OnSpriteHealingThrownItemSpawned(Player.pItemData itemData, ISyncedItem syncedItem, PlayerAgent sourceAgent)
    {
        uint itemId = itemData.itemID_gearCRC;
        Item item = null;
        try
        {
            item = syncedItem != null ? syncedItem.GetItem() : null;
            // When the spawn data carries no id, the id stored on the item itself is used.
            if (itemId == 0u && item != null)
            {
                itemId = item.pItemData.itemID_gearCRC;
            }

            if (!ShouldTrackSpriteHealingFlareItem(itemId) || item == null)
            {
                return;
            }

            TrackSpriteHealingFlare(item, itemId);
        }
        catch (Exception ex)
        {
            // Failures are only logged, at most once every three seconds, so a broken item never
            // breaks the spawn hook.
            RogueLogger.InfoRateLimited("SpriteHealingTrackThrownItem", $"[SpriteHealing] Failed to track thrown flare: {ex.Message}", 3f);
        }
    }

    /// <summary>
    /// The scale is clamped to the range 0 to 1. ModifyIncomingDamage multiplies it by the player's
    /// infection to get the fraction of damage removed.
    /// </summary>
    public static void ArmCatalyticReaction(float reductionScale)
    {
        CatalyticReactionActive = true;
        CatalyticReactionReductionScale = Mathf.Clamp01(reductionScale);
        RogueLogger.Info($"[CatalyticReaction] Armed. Incoming damage reduction equals infection x{CatalyticReactionReductionScale:0.##}.");
    }

    /// <summary>
    /// Chance is clamped to 0 to 1, radius to at least 1 m, and jumps to the range 1 to 24. A
    /// stagger multiplier of zero still allows jumps that stagger nothing.
    /// </summary>
    public static void ArmChainLightning(float chance, float jumpRadius, int maxJumps, float staggerMultiplier)
    {
        ChainLightningActive = true;
        ChainLightningChance = Mathf.Clamp01(chance);
        ChainLightningJumpRadius = Mathf.Max(1f, jumpRadius);
        ChainLightningMaxJumps = Mathf.Clamp(maxJumps, 1, 24);
        ChainLightningStaggerMultiplier = Mathf.Max(0f, staggerMultiplier);
        RogueLogger.Info($"[ChainLightning] Armed. Chance={ChainLightningChance:P0}, jumps={ChainLightningMaxJumps}, radius={ChainLightningJumpRadius:0.#}m.");
    }

    /// <summary>
    /// Purifying Flame keeps its state in RoguePurifyingFlameRuntime. This method only forwards the
    /// arguments.
    /// </summary>
    public static void ArmPurifyingFlame(float radius, float duration, float damagePerSecond, float tickInterval, IReadOnlyList<int> flareItemIds)
    {
        RoguePurifyingFlameRuntime.ArmForLocalPlayer(radius, duration, damagePerSecond, tickInterval, flareItemIds);
    }

    /// <summary>
    /// The duration and cooldown are floored at 0.1 s, and the crash percent is clamped to 0 to 1.
    /// ApplyLastLightCrash never lowers health below 1, so the crash cannot kill.
    /// </summary>
    public static void ArmLastLight(
        float duration,
        float healPerSecondPercent,
        float moveSpeedPercent,
        float crashDamagePercent,
        float cooldown)
    {
        LastLightActive = true;
        LastLightDuration = Mathf.Max(0.1f, duration);
        LastLightHealPerSecondPercent = Mathf.Max(0f, healPerSecondPercent);
        LastLightMoveSpeedPercent = Mathf.Max(0f, moveSpeedPercent);
        LastLightCrashDamagePercent = Mathf.Clamp01(crashDamagePercent);
        LastLightCooldown = Mathf.Max(0.1f, cooldown);
        RogueLogger.Info($"[LastLight] Armed. Prevents lethal damage, heals {LastLightHealPerSecondPercent:P0}/s for {LastLightDuration:0.#}s, then applies {LastLightCrashDamagePercent:P0} max-health damage. Cooldown={LastLightCooldown:0.#}s.");
    }

    /// <summary>
    /// The sphere radius is clamped between 0.01 m and 1 m for both ray helpers.
    /// </summary>
    public static void ArmRussianEquipment(float bulletRadius)
    {
        RussianEquipmentActive = true;
        RussianEquipmentBulletRadius = Mathf.Clamp(bulletRadius, 0.01f, 1f);
        RogueLogger.Info($"[RussianEquipment] Armed. Weapon rays use a {RussianEquipmentBulletRadius:0.##}m assist sphere to emulate EWC bullet size.");
    }

    /// <summary>
    /// Precision is clamped to the range 0.01 to 10. A precision multiplier below 1 scales the
    /// ray's precision value down.
    /// </summary>
    public static void ArmBrutish(float precisionMultiplier, float damagePercent)
    {
        BrutishActive = true;
        BrutishPrecisionMultiplier = Mathf.Clamp(precisionMultiplier, 0.01f, 10f);
        BrutishDamagePercent = Mathf.Max(0f, damagePercent);
        RogueLogger.Info($"[Brutish] Armed. Weapon precision x{BrutishPrecisionMultiplier:0.##}, all damage +{BrutishDamagePercent:P0}.");
    }

    /// <summary>
    /// The chance is clamped to 0 to 1, the radius floored at 0.5 m and the duration at 1 s.
    /// OnEnemyDead rolls this chance once for each kill that was not melee.
    /// </summary>
    public static void ArmMaliciousFermentation(float chance, float radius, float infectionPerSecond, float duration)
    {
        MaliciousFermentationActive = true;
        MaliciousFermentationChance = Mathf.Clamp01(chance);
        MaliciousFermentationRadius = Mathf.Max(0.5f, radius);
        MaliciousFermentationInfectionPerSecond = Mathf.Max(0f, infectionPerSecond);
        MaliciousFermentationDuration = Mathf.Max(1f, duration);
        RogueLogger.Info($"[MaliciousFermentation] Activated. Non-melee kills roll {MaliciousFermentationChance:P0} for a {MaliciousFermentationRadius:0.#}m poison cloud.");
    }

    /// <summary>
    /// These values are read each time a shooter projectile hits, so arming again changes only
    /// clouds created afterward.
    /// </summary>
    public static void ArmToxicProjection(float radius, float duration, float infectionPerSecond)
    {
        ToxicProjectionActive = true;
        ToxicProjectionRadius = Mathf.Max(0.1f, radius);
        ToxicProjectionDuration = Mathf.Max(0.1f, duration);
        ToxicProjectionInfectionPerSecond = Mathf.Max(0f, infectionPerSecond);
        RogueLogger.Info($"[ToxicProjection] Activated. Shooter projectile hits create {ToxicProjectionRadius:0.##}m poison clouds for {ToxicProjectionDuration:0.#}s.");
    }

    /// <summary>
    /// The same percent raises both the damage an isolated player deals and the damage they take.
    /// TickIsolated decides who counts as isolated.
    /// </summary>
    public static void ArmIsolated(float radius, float damagePercent)
    {
        IsolatedActive = true;
        IsolatedRadius = Mathf.Max(1f, radius);
        IsolatedDamagePercent = Mathf.Max(0f, damagePercent);
        RogueLogger.Info($"[Isolated] Activated. Solo players beyond {IsolatedRadius:0.#}m deal/take +{IsolatedDamagePercent:P0} damage.");
    }

    /// <summary>
    /// Queues an immediate reissue: the next TickTotalBlackout sees a zero timer and a queued
    /// landing.
    /// </summary>
    public static void ArmTotalBlackout()
    {
        TotalBlackoutActive = true;
        _blackoutLandingQueued = true;
        _nextBlackoutAt = 0f;
        RogueLogger.Info("[TotalBlackout] Activated. Lights-on events will be suppressed and AllLightsOff will be reissued.");
    }

    /// <summary>
    /// The scan timer is set to zero so the next Tick registers enemies that are already loaded.
    /// Enemies spawned later roll in BeforeEnemySetup or OnEnemySyncSpawned.
    /// </summary>
    public static void ArmParanoiaPatrols(float chance)
    {
        ParanoiaPatrolsActive = true;
        ParanoiaPatrolChance = Mathf.Clamp01(chance);
        _nextEnemyStateScanAt = 0f;
        RogueLogger.Info($"[ParanoiaPatrols] Activated. Ranged enemies roll {ParanoiaPatrolChance:P0} to become native scout patrol sleepers.");
    }

    public static void ArmFleshCraving(float maxPullMeters)
    {
        FleshCravingActive = true;
        FleshCravingMaxPullMeters = Mathf.Max(0f, maxPullMeters);
        RogueLogger.Info($"[FleshCraving] Activated. Enemy melee/ranged damage pulls players up to {FleshCravingMaxPullMeters:0.#}m toward the attacker at about {FleshCravingPullSpeedMetersPerSecond:0.#}m/s.");
    }

    public static void ArmRottenInfrastructure(float healthMultiplier)
    {
        RottenInfrastructureActive = true;
        RottenInfrastructureHealthMultiplier = Mathf.Clamp(healthMultiplier, 0.01f, 1f);
        RogueLogger.Info($"[RottenInfrastructure] Activated. Non-security weak doors are treated as fragile ({RottenInfrastructureHealthMultiplier:P0} durability).");
    }

    /// <summary>
    /// Hides recently known enemies at once, and asks the next tick for a wider discovery pass
    /// within 140 m of the players.
    /// </summary>
    public static void ArmFromShadows()
    {
        FromShadowsActive = true;
        _nextShadowTickAt = 0f;
        _shadowInitialDiscoveryPending = true;
        RegisterKnownShadowEnemies();
        RogueLogger.Info("[FromShadows] Activated. Enemies are shadow-only except while attacking.");
    }

    /// <summary>
    /// Both timers are reset so the next Tick registers loaded enemies and refreshes their glow at
    /// once.
    /// </summary>
    public static void ArmAntColony(float specialChance, float specialDamageTakenPercent, float auraReductionPercent, float auraRadius)
    {
        AntColonyActive = true;
        AntColonySpecialChance = Mathf.Clamp01(specialChance);
        AntColonySpecialDamageTakenPercent = Mathf.Max(0f, specialDamageTakenPercent);
        AntColonyAuraReductionPercent = Mathf.Clamp01(auraReductionPercent);
        AntColonyAuraRadius = Mathf.Max(0.5f, auraRadius);
        _nextEnemyStateScanAt = 0f;
        _nextAntMaintenanceAt = 0f;
        RogueLogger.Info($"[AntColony] Activated. Spawned enemies roll {AntColonySpecialChance:P0} as green-glow specials; specials take +{AntColonySpecialDamageTakenPercent:P0}, allies nearby take -{AntColonyAuraReductionPercent:P0}.");
    }

    /// <summary>
    /// The reduction applies only while the enemy's health is within 0.01 of its maximum, so
    /// effectively it covers the first hit on each enemy.
    /// </summary>
    public static void ArmSedimentCarapace(float damageReductionPercent)
    {
        SedimentCarapaceActive = true;
        SedimentCarapaceDamageReductionPercent = Mathf.Clamp01(damageReductionPercent);
        RogueLogger.Info($"[SedimentCarapace] Activated. Full-health enemies take -{SedimentCarapaceDamageReductionPercent:P0} damage.");
    }

    /// <summary>
    /// Runs every timed subsystem. The order matters: TickEnemyStateRegistrations refreshes
    /// ReachableEnemyStateIds before TickAntColony prunes states against it, and pulls and the
    /// blackout run last.
    /// </summary>
    public static void Tick(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        RoguePurifyingFlameRuntime.Tick(now);
        TickSpriteHealingActivationSync(now);
        TickPoisonClouds(now, players);
        TickIsolated(now, players);
        TickSpriteHealing(now, players);
        TickLastLight(now);
        TickEnemyStateRegistrations(now, players);
        TickFromShadows(now, players);
        TickAntColony(now);
        TickFleshCravingPulls(now);
        TickTotalBlackout(now);
    }

    /// <summary>
    /// Called while the player is charging a melee attack. Each call keeps the boost alive for 0.4
    /// s, so the bonus ends soon after the charge stops.
    /// </summary>
    public static void OnMeleeChargeUpdate(PlayerAgent player)
    {
        if (!ChargeActive || player == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("Charge", player))
        {
            return;
        }

        ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (playerId == 0)
        {
            return;
        }

        // The deadline uses Time.time, and callers compare it with the now value they pass in, so
        // both should come from the same clock.
        ChargeMoveBoostUntil[playerId] = Time.time + 0.4f;
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
    }

    /// <summary>
    /// Adds up the active bonuses. For example, a charging player during Last Light gets 0.30 +
    /// 0.50 = 0.80 with the defaults.
    /// </summary>
    public static float GetMoveSpeedPercent(ulong playerId, float now)
    {
        float bonus = 0f;
        if (ChargeActive &&
            RogueGameplayRuntime.IsLocalCardEffectOwner("Charge", playerId) &&
            ChargeMoveBoostUntil.TryGetValue(playerId, out float boostUntil) &&
            now <= boostUntil)
        {
            bonus += ChargeMoveSpeedPercent;
        }

        if (LastLightActiveUntil.TryGetValue(playerId, out float lightUntil) && now <= lightUntil)
        {
            bonus += LastLightMoveSpeedPercent;
        }

        return bonus;
    }

    /// <summary>
    /// True while any Charge or Last Light window is still open, so the caller knows whether speed
    /// modifiers need refreshing.
    /// </summary>
    public static bool HasTransientMoveSpeedWork(float now)
    {
        foreach (float until in ChargeMoveBoostUntil.Values)
        {
            if (now <= until)
            {
                return true;
            }
        }

        foreach (float until in LastLightActiveUntil.Values)
        {
            if (now <= until)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Changes the damage a player deals to an enemy. The modifiers multiply in order: with
    /// defaults, 100 damage from an isolated Brutish player becomes 150, then 165, then 206.25
    /// against an Ant special, then 51.56 if Sediment Carapace applies at full health.
    /// </summary>
    public static void ModifyEnemyDamage(PlayerAgent player, EnemyAgent enemy, ulong enemyInstanceId, ref float damage, ref float staggerMulti, bool isMelee)
    {
        if (damage <= 0f)
        {
            return;
        }

        if (IsolatedActive && IsPlayerIsolated(RogueGameplayRuntime.GetPlayerId(player)))
        {
            damage *= 1f + IsolatedDamagePercent;
        }

        if (BrutishActive && RogueGameplayRuntime.IsLocalCardEffectOwner("Brutish", player))
        {
            damage *= 1f + BrutishDamagePercent;
        }

        // A special takes extra damage. The aura reduction is in the else branch, so a special
        // never gets the reduction from being near another special. Enemies with no resolvable key
        // get neither.
        if (AntColonyActive)
        {
            ulong enemyKey = ResolveAntEnemyKey(enemy, enemyInstanceId);
            if (enemyKey != 0 && EnsureAntState(enemy, enemyKey).IsSpecial)
            {
                damage *= 1f + AntColonySpecialDamageTakenPercent;
            }
            else if (enemyKey != 0 && IsNearLivingAntSpecial(enemy))
            {
                damage *= 1f - AntColonyAuraReductionPercent;
            }
        }

        if (SedimentCarapaceActive && IsEnemyAtFullHealth(enemy))
        {
            damage *= 1f - SedimentCarapaceDamageReductionPercent;
            RogueLogger.InfoRateLimited(
                "SedimentCarapaceDamage",
                $"[SedimentCarapace] Full-health enemy damage reduced by {SedimentCarapaceDamageReductionPercent:P0}.",
                2f);
        }

        // Chain lightning only triggers on non-melee damage, and only for the local owner of the
        // card. The damage it receives is the value after all the multipliers above.
        if (!isMelee &&
            ChainLightningActive &&
            RogueGameplayRuntime.IsLocalCardEffectOwner("ChainLightning", player) &&
            enemy != null &&
            UnityEngine.Random.value <= ChainLightningChance)
        {
            int hits = RogueElementalActiveSkillRuntime.TriggerDamageChainLightning(
                player,
                enemy,
                damage,
                Mathf.Max(0f, staggerMulti * ChainLightningStaggerMultiplier),
                ChainLightningJumpRadius,
                ChainLightningMaxJumps,
                24f,
                0.2f);
            if (hits > 0)
            {
                RogueActiveSkillSfx.PlayChainLightning(player);
                RogueLogger.InfoRateLimited(
                    $"ChainLightning:{RogueGameplayRuntime.GetPlayerId(player)}",
                    $"[ChainLightning] Triggered from weapon damage. Hits={hits}.",
                    1f);
            }
        }
    }

    /// <summary>
    /// Changes the damage a player receives. Last Light runs last, so it judges lethality from the
    /// damage after the Isolated increase and the Catalytic reduction.
    /// </summary>
    public static void ModifyIncomingDamage(PlayerAgent player, ref float damage)
    {
        if (damage <= 0f)
        {
            return;
        }

        ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (IsolatedActive && IsPlayerIsolated(playerId))
        {
            damage *= 1f + IsolatedDamagePercent;
        }

        // For example, infection 0.4 with scale 1 removes 40% of the damage. The product is
        // clamped to 1, so full infection cancels the hit entirely.
        if (CatalyticReactionActive && RogueGameplayRuntime.IsLocalCardEffectOwner("CatalyticReaction", playerId))
        {
            float infection = Mathf.Clamp01(GetPlayerInfection(player) * CatalyticReactionReductionScale);
            if (infection > 0f)
            {
                damage *= 1f - infection;
            }
        }

        TryTriggerLastLight(player, playerId, ref damage);
    }

    /// <summary>
    /// Melee hits always queue a pull and also open the melee dedupe window.
    /// </summary>
    public static void OnIncomingEnemyMeleeDamage(PlayerAgent player, float damage, Agent sourceAgent)
    {
        QueueFleshCravingPull(player, damage, sourceAgent, false);
    }

    /// <summary>
    /// Ranged hits are dropped while a melee or ranged dedupe window is open. See
    /// QueueFleshCravingPull.
    /// </summary>
    public static void OnIncomingEnemyRangedDamage(PlayerAgent player, float damage, Agent sourceAgent)
    {
        QueueFleshCravingPull(player, damage, sourceAgent, true);
    }

    /// <summary>
    /// Applies enemy-state effects to an enemy that is now known. Each step keeps its own record,
    /// so calling this again for the same enemy does not roll twice or capture twice.
    /// </summary>
    public static void OnEnemySeen(EnemyAgent enemy, ulong enemyInstanceId)
    {
        if (enemy == null || enemyInstanceId == 0 || !RogueGameplayRuntime.IsEnemyAlive(enemy))
        {
            return;
        }

        // The synced key is used for the rolls, so Paranoia and Ant outcomes agree with peers that
        // know the enemy by its replicator key.
        ulong stableEnemyId = ResolveSyncedEnemyKey(enemy, enemyInstanceId);
        if (ParanoiaPatrolsActive)
        {
            TryApplyParanoiaPatrol(enemy, stableEnemyId);
        }

        if (AntColonyActive)
        {
            EnsureAntState(enemy, stableEnemyId);
        }

        if (FromShadowsActive)
        {
            EnsureShadowVisual(enemy, enemyInstanceId);
        }
    }

    /// <summary>
    /// Runs after an enemy's setup for the two effects that change its AI or renderers. It does
    /// nothing when neither effect is armed.
    /// </summary>
    public static void OnEnemySetup(EnemyAgent enemy)
    {
        if (enemy == null || (!ParanoiaPatrolsActive && !FromShadowsActive))
        {
            return;
        }

        ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
        if (enemyId == 0)
        {
            return;
        }

        if (ParanoiaPatrolsActive)
        {
            TryApplyParanoiaPatrol(enemy, ResolveSyncedEnemyKey(enemy, enemyId));
        }

        if (FromShadowsActive)
        {
            EnsureShadowVisual(enemy, enemyId);
        }
    }

    /// <summary>
    /// Runs before setup, on the host only, and turns a non-Scout spawn into a native Scout spawn
    /// by rewriting spawnData.mode. Because this happens before setup, the game builds the enemy as
    /// a patrol.
    /// </summary>
    public static void BeforeEnemySetup(EnemyAgent enemy, ref pEnemySpawnData spawnData)
    {
        if (!ParanoiaPatrolsActive || enemy == null || !SNet.IsMaster)
        {
            return;
        }

        try
        {
            if (enemy.m_isSetup || spawnData.mode == AgentMode.Scout)
            {
                return;
            }

            ulong enemyId = GetSpawnEnemyKey(enemy, spawnData);
            if (enemyId == 0 || ParanoiaPatrolProcessed.Contains(enemyId))
            {
                return;
            }

            if (!IsLikelyRangedEnemy(enemy))
            {
                return;
            }

            // The enemy is marked as processed before rolling, so a failed roll is final and later
            // hooks do not roll it again.
            ParanoiaPatrolProcessed.Add(enemyId);
            // Salt 23 is shared with TryApplyParanoiaPatrol and OnEnemySyncSpawned, so every path
            // gets the same yes or no for a given enemy key.
            if (!RollStable(enemyId, 23, ParanoiaPatrolChance))
            {
                return;
            }

            // Enemies that are already in combat keep their spawn mode even when they win the
            // roll.
            if (IsEnemyAttacking(enemy) || enemy.HasValidTarget())
            {
                return;
            }

            spawnData.mode = AgentMode.Scout;
            ParanoiaPatrolSelected.Add(enemyId);
            RogueLogger.InfoRateLimited($"ParanoiaPatrolSpawn:{enemyId}", $"[ParanoiaPatrols] Marked ranged sleeper {enemyId} to spawn as native Scout patrol.", 4f);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ParanoiaPatrolSetup", $"[ParanoiaPatrols] Setup prefix failed: {ex.Message}", 4f);
        }
    }

    /// <summary>
    /// Runs when an enemy is spawned through EnemySync. It records the replicator key for this
    /// local enemy, applies the visual effects, and finishes the Scout setup for patrols chosen for
    /// Paranoia Patrols.
    /// </summary>
    public static void OnEnemySyncSpawned(EnemySync sync, pEnemySpawnData spawnData)
    {
        if (sync == null)
        {
            return;
        }

        try
        {
            EnemyAgent enemy = sync.m_agent;
            if (enemy == null)
            {
                return;
            }

            ulong enemyId = GetSpawnEnemyKey(enemy, spawnData);
            if (enemyId == 0)
            {
                return;
            }

            RegisterSyncedEnemyKey(enemy, enemyId);
            if (FromShadowsActive)
            {
                EnsureShadowVisual(enemy, enemyId);
            }

            if (AntColonyActive)
            {
                EnsureAntState(enemy, enemyId);
            }

            if (!ParanoiaPatrolsActive || spawnData.mode != AgentMode.Scout)
            {
                return;
            }

            // An enemy not chosen by BeforeEnemySetup, such as one seen by a peer that did not run
            // that hook, is checked again. The roll depends only on the key and salt, so any peer
            // with the same key gets the same result.
            if (!ParanoiaPatrolSelected.Contains(enemyId) && (!IsLikelyRangedEnemy(enemy) || !RollStable(enemyId, 23, ParanoiaPatrolChance)))
            {
                return;
            }

            ParanoiaPatrolProcessed.Add(enemyId);
            ParanoiaPatrolSelected.Add(enemyId);
            enemy.IsScout = true;
            if (TrySyncNativeScoutPath(enemy, spawnData, enemyId))
            {
                RogueLogger.InfoRateLimited($"ParanoiaPatrolOnSpawn:{enemyId}", $"[ParanoiaPatrols] Applied native Scout path to ranged sleeper {enemyId}.", 4f);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ParanoiaPatrolOnSpawn", $"[ParanoiaPatrols] EnemySync.OnSpawn postfix failed: {ex.Message}", 4f);
        }
    }

    /// <summary>
    /// Handles an enemy death. The cloud roll applies only to kills that were not melee, but the
    /// shadow and ant cleanup below runs for every death.
    /// </summary>
    public static void OnEnemyDead(RogueKillContext killContext)
    {
        if (MaliciousFermentationActive && !killContext.LastHitWasMelee)
        {
            float roll = UnityEngine.Random.value;
            if (roll <= MaliciousFermentationChance)
            {
                Vector3 position = killContext.Enemy.Position;
                // The next tick time is the current time, so the cloud infects players on the very
                // next TickPoisonClouds.
                PoisonClouds.Add(new PoisonCloudState(
                    position,
                    MaliciousFermentationRadius,
                    MaliciousFermentationInfectionPerSecond,
                    Time.time + MaliciousFermentationDuration,
                    Time.time,
                    CreatePoisonCloudVisual(position, MaliciousFermentationRadius, MaliciousFermentationDuration),
                    "[MaliciousFermentation]"));
                RogueLogger.Info($"[MaliciousFermentation] Spawned visible poison cloud at enemy {killContext.EnemyInstanceId}.");
            }
            else
            {
                RogueLogger.InfoRateLimited(
                    "MaliciousFermentation:RollMiss",
                    $"[MaliciousFermentation] Non-melee kill rolled {roll:P0}; cloud chance is {MaliciousFermentationChance:P0}.",
                    2f);
            }
        }

        RemoveShadowVisual(killContext.EnemyInstanceId);
        RemoveAntState(killContext.Enemy, killContext.EnemyInstanceId);
    }

    /// <summary>
    /// Spawns a short poison cloud where a shooter projectile hit a player. Every hit spawns one,
    /// and only the log is rate-limited.
    /// </summary>
    public static void OnIncomingShooterProjectileDamage(PlayerAgent player, float damage, Vector3 hitPosition)
    {
        if (!ToxicProjectionActive || player == null || damage <= 0f)
        {
            return;
        }

        // A hit position that is NaN, infinite or almost at the world origin is replaced by the
        // player's position.
        Vector3 position = IsFiniteVector(hitPosition) && hitPosition.sqrMagnitude > 0.001f
            ? hitPosition
            : player.Position;
        float radius = ToxicProjectionRadius;
        float duration = ToxicProjectionDuration;
        PoisonClouds.Add(new PoisonCloudState(
            position,
            radius,
            ToxicProjectionInfectionPerSecond,
            Time.time + duration,
            Time.time,
            CreatePoisonCloudVisual(position, radius, duration),
            "[ToxicProjection]"));
        RogueLogger.InfoRateLimited(
            "ToxicProjection:Spawn",
            $"[ToxicProjection] Shooter projectile hit spawned a {radius:0.##}m poison cloud for {duration:0.#}s.",
            1f);
    }

    /// <summary>
    /// Cleans up after an enemy that left without a death context, using only its id.
    /// RemoveAntState then clears both the state and any mapping for that id.
    /// </summary>
    public static void OnEnemyRemoved(ulong enemyInstanceId)
    {
        RemoveShadowVisual(enemyInstanceId);
        RemoveAntState(null, enemyInstanceId);
    }

    /// <summary>
    /// Attack start and end switch the enemy between fully visible and shadow-only. See
    /// ApplyShadowVisualFromEvent.
    /// </summary>
    public static void OnEnemyAttackStarted(EnemyAgent enemy)
    {
        ApplyShadowVisualFromEvent(enemy, visible: true);
    }

    public static void OnEnemyAttackEnded(EnemyAgent enemy)
    {
        ApplyShadowVisualFromEvent(enemy, visible: false);
    }

    /// <summary>
    /// Widens a weapon ray into a sphere cast and retargets it onto the nearest living enemy that
    /// lies before the ray's current hit. It rewrites rayHit and fireDir, and returns false
    /// whenever it leaves the data as it was.
    /// </summary>
    public static bool TryApplyRussianEquipmentAssist(Weapon weapon, ref Weapon.WeaponHitData weaponRayData, Vector3 originPos)
    {
        if (!RussianEquipmentActive)
        {
            return false;
        }

        try
        {
            PlayerAgent owner = ResolveWeaponOwner(weapon, weaponRayData.owner);
            if (owner == null || !owner.Alive)
            {
                return false;
            }

            if (!RogueGameplayRuntime.IsLocalCardEffectOwner("RussianEquipment", owner))
            {
                return false;
            }

            Vector3 ray = ResolveRayOrigin(owner, weaponRayData, originPos);
            Vector3 dir = ResolveRayDirection(owner, weaponRayData);
            float maxDistance = Mathf.Max(0.1f, weaponRayData.maxRayDist);
            // A zero origin or direction means the helpers could find neither, so the ray is left
            // unchanged.
            if (ray.sqrMagnitude <= 0.001f || dir.sqrMagnitude <= 0.001f)
            {
                return false;
            }

            // The current hit distance bounds the search, so only enemies in front of whatever the
            // ray already hit can take its place. With no hit, the whole range counts.
            float currentDistance = weaponRayData.rayHit.collider != null ? weaponRayData.rayHit.distance : maxDistance;
            // The layer mask -1 includes every layer, so walls are hit too. Hits on anything that
            // is not a living enemy are then skipped.
            int hitCount = Physics.SphereCastNonAlloc(ray, RussianEquipmentBulletRadius, dir.normalized, RussianEquipmentHits, maxDistance, -1, QueryTriggerInteraction.Ignore);
            RaycastHit bestHit = default;
            EnemyAgent bestEnemy = null;
            float bestDistance = currentDistance;

            for (int i = 0; i < hitCount && i < RussianEquipmentHits.Length; i++)
            {
                RaycastHit hit = RussianEquipmentHits[i];
                if (hit.collider == null || hit.distance <= 0.001f || hit.distance >= bestDistance)
                {
                    continue;
                }

                EnemyAgent enemy = hit.collider.GetComponentInParent<EnemyAgent>();
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }

                bestHit = hit;
                bestEnemy = enemy;
                bestDistance = hit.distance;
            }

            if (bestEnemy == null)
            {
                return false;
            }

            // The new direction points from the origin to the sphere's contact point, so the shot
            // goes toward where the thick bullet touched the enemy.
            Vector3 corrected = bestHit.point - ray;
            if (corrected.sqrMagnitude > 0.001f)
            {
                weaponRayData.fireDir = corrected.normalized;
                weaponRayData.hasFireDir = true;
            }

            weaponRayData.rayHit = bestHit;
            RogueLogger.InfoRateLimited(
                $"RussianEquipment:{RogueGameplayRuntime.GetPlayerId(owner)}",
                $"[RussianEquipment] Sphere bullet assisted hit at {bestDistance:0.##}m.",
                1f);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[RussianEquipment] Failed to apply sphere bullet assist.", ex);
            return false;
        }
    }

    /// <summary>
    /// A second form of the assist. It only redirects fireDir and keeps rayHit, so the game's own
    /// trace finds the enemy. It first limits the search to the first world obstacle, and it checks
    /// line of sight inside TryFindRussianEquipmentSphereHit.
    /// </summary>
    public static bool TryAdjustRussianEquipmentWeaponRay(Weapon weapon, ref Weapon.WeaponHitData weaponRayData, Vector3 originPos)
    {
        if (!RussianEquipmentActive)
        {
            return false;
        }

        try
        {
            PlayerAgent owner = ResolveWeaponOwner(weapon, weaponRayData.owner);
            if (owner == null || !owner.Alive)
            {
                return false;
            }

            if (!RogueGameplayRuntime.IsLocalCardEffectOwner("RussianEquipment", owner))
            {
                return false;
            }

            Vector3 ray = ResolveRayOrigin(owner, weaponRayData, originPos);
            Vector3 dir = ResolveRayDirection(owner, weaponRayData);
            float maxDistance = Mathf.Max(0.1f, weaponRayData.maxRayDist);
            if (ray.sqrMagnitude <= 0.001f || dir.sqrMagnitude <= 0.001f)
            {
                return false;
            }

            dir.Normalize();
            Ray bulletRay = new Ray(ray, dir);
            // An obstacle right at the muzzle, closer than 0.01 m, cancels the redirect.
            float worldLimit = GetRussianEquipmentWorldLimitedDistance(bulletRay, maxDistance);
            if (worldLimit <= 0.01f)
            {
                return false;
            }

            RaycastHit bestHit;
            float bestDistance;
            if (!TryFindRussianEquipmentSphereHit(owner, bulletRay, worldLimit, out bestHit, out bestDistance))
            {
                return false;
            }

            // When the chosen hit has no usable point, the target becomes the point at the hit
            // distance along the original ray.
            Vector3 rawTarget = bestHit.point.sqrMagnitude > 0.001f ? bestHit.point : bulletRay.origin + bulletRay.direction * Mathf.Clamp(bestDistance, 0f, maxDistance);
            Vector3 corrected = rawTarget - ray;
            if (corrected.sqrMagnitude <= 0.001f)
            {
                return false;
            }

            weaponRayData.fireDir = corrected.normalized;
            weaponRayData.hasFireDir = true;
            // The range is written back after the 0.1 m floor was applied above.
            weaponRayData.maxRayDist = maxDistance;
            RogueLogger.InfoRateLimited(
                $"RussianEquipment:{RogueGameplayRuntime.GetPlayerId(owner)}",
                $"[RussianEquipment] Thick bullet redirected weapon ray toward nearby enemy at {bestDistance:0.##}m.",
                0.75f);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[RussianEquipment] Failed to adjust thick bullet weapon ray.", ex);
            return false;
        }
    }

    /// <summary>
    /// Scales ray precision only for shots by the local owner of the Brutish card. The owner is
    /// resolved from the ray data alone because no weapon is passed.
    /// </summary>
    public static void ModifyWeaponRayData(ref Weapon.WeaponHitData weaponRayData)
    {
        if (BrutishActive)
        {
            PlayerAgent owner = ResolveWeaponOwner(null, weaponRayData.owner);
            if (owner != null && RogueGameplayRuntime.IsLocalCardEffectOwner("Brutish", owner))
            {
                weaponRayData.precisionMulti *= BrutishPrecisionMultiplier;
            }
        }
    }

    /// <summary>
    /// Returns true when a lights-on warden event should be dropped. Events that this code
    /// dispatches itself are never dropped, which prevents a loop.
    /// </summary>
    public static bool ShouldSuppressWardenObjectiveEvent(object eventData)
    {
        if (!TotalBlackoutActive || _blackoutDispatching || eventData == null)
        {
            return false;
        }

        if (!IsLightsOnEvent(eventData))
        {
            return false;
        }

        // Setting the timer to zero makes the next TickTotalBlackout reissue All Lights Off,
        // turning off whatever lights the event had turned on.
        _nextBlackoutAt = 0f;
        RogueLogger.Info("[TotalBlackout] Suppressed a lights-on WardenObjective event and queued AllLightsOff.");
        return true;
    }

    /// <summary>
    /// Scales an eligible weak door's maximum health during setup, for example 100 to 25 at the
    /// default multiplier, and records the door so its damage is not scaled as well.
    /// </summary>
    public static void ModifyRottenInfrastructureWeakDoorSetup(LG_WeakDoor_Destruction door, iLG_Door_Core core, ref float health)
    {
        if (!RottenInfrastructureActive || door == null || health <= 0f || !IsRottenInfrastructureDoorEligible(core))
        {
            return;
        }

        float original = health;
        health *= RottenInfrastructureHealthMultiplier;
        RottenInfrastructureAdjustedDoors.Add(door.GetInstanceID());
        RogueLogger.InfoRateLimited(
            "RottenInfrastructureWeakDoorSetup",
            $"[RottenInfrastructure] Weak door max health scaled {original:0.##} -> {health:0.##}.",
            2f);
    }

    /// <summary>
    /// For eligible doors whose health was not scaled at setup, such as doors set up before the
    /// card was armed, the damage is raised instead. A multiplier of 0.25 gives 4 times the damage,
    /// which breaks the door just as fast.
    /// </summary>
    public static void ModifyRottenInfrastructureWeakDoorDamage(LG_WeakDoor_Destruction door, ref float damage)
    {
        if (!RottenInfrastructureActive || door == null || damage <= 0f || RottenInfrastructureHealthMultiplier >= 0.999f)
        {
            return;
        }

        if (RottenInfrastructureAdjustedDoors.Contains(door.GetInstanceID()) || !IsRottenInfrastructureDoorEligible(door.m_core))
        {
            return;
        }

        float multiplier = 1f / Mathf.Max(0.01f, RottenInfrastructureHealthMultiplier);
        damage *= multiplier;
        RogueLogger.InfoRateLimited(
            "RottenInfrastructureWeakDoorDamage",
            $"[RottenInfrastructure] Weak door incoming damage x{multiplier:0.##}.",
            2f);
    }

    /// <summary>
    /// Builds the status text from the local player's current infection. With no local player the
    /// reduction shows as 0%.
    /// </summary>
    public static string GetCatalyticReactionStatusText()
    {
        PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
        float infection = player == null ? 0f : GetPlayerInfection(player);
        float reduction = Mathf.Clamp01(infection * CatalyticReactionReductionScale);
        return RogueLocalization.Format("Current reduction {0:0}%", "当前减伤 {0:0}%", reduction * 100f);
    }

    /// <summary>
    /// Expires and ticks poison clouds. The loop runs backward so RemoveAt does not skip the next
    /// element.
    /// </summary>
    private static void TickPoisonClouds(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        if (PoisonClouds.Count == 0)
        {
            return;
        }

        for (int cloudIndex = PoisonClouds.Count - 1; cloudIndex >= 0; cloudIndex--)
        {
            PoisonCloudState cloud = PoisonClouds[cloudIndex];
            if (now > cloud.ExpiresAt)
            {
                cloud.DestroyVisual();
                PoisonClouds.RemoveAt(cloudIndex);
                continue;
            }

            if (now < cloud.NextTickAt)
            {
                continue;
            }

            // Clouds tick once per second. Because the cloud is a struct copy, the new NextTickAt
            // only takes effect once it is written back into the list.
            cloud.NextTickAt = now + 1f;
            PoisonClouds[cloudIndex] = cloud;

            if (cloud.InfectionPerSecond <= 0f)
            {
                continue;
            }

            float radiusSq = cloud.Radius * cloud.Radius;
            foreach (PlayerAgent player in players)
            {
                if (player == null || !player.Alive || player.Damage == null)
                {
                    continue;
                }

                if ((player.Position - cloud.Position).sqrMagnitude > radiusSq)
                {
                    continue;
                }

                // The per-second rate is passed with the RateOverTime mode, and the cloud's source
                // tag labels where the infection came from.
                RogueGameplayRuntime.TryModifyPlayerInfectionPublic(player, cloud.InfectionPerSecond, pInfectionMode.RateOverTime, pInfectionEffect.Increase, cloud.SourceTag);
            }
        }
    }

    private static bool IsFiniteVector(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
            !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
            !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Picks a visual for a cloud, in order: nothing when 64 transient visuals are active or the
    /// visual budget refuses, then the game's fog sphere, then a plain sphere. A cloud without a
    /// visual still infects players.
    /// </summary>
    private static GameObject CreatePoisonCloudVisual(Vector3 position, float radius, float duration)
    {
        if (KrpTransientVisualRuntime.ActiveCount >= 64 || !KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1))
        {
            return null;
        }

        GameObject nativeFogSphere = CreateNativePoisonFogSphere(position, radius, duration);
        if (nativeFogSphere != null)
        {
            return nativeFogSphere;
        }

        return CreateFallbackPoisonCloudVisual(position, radius, duration);
    }

    /// <summary>
    /// Spawns a fog sphere from the cached prefab copy, with a lifetime half a second longer than
    /// the cloud. The caller switches to the fallback visual whenever this returns null.
    /// </summary>
    private static GameObject CreateNativePoisonFogSphere(Vector3 position, float radius, float duration)
    {
        try
        {
            GameObject fogPrefab = GetNativePoisonFogSpherePrefab(radius, duration);
            if (fogPrefab == null)
            {
                return null;
            }

            GameObject fogSphere;
            if (!KrpTransientVisualRuntime.TrySpawnPrefab(fogPrefab, position + Vector3.up * FleshCravingMeleeDedupeSeconds, Quaternion.identity, duration + 0.5f, "MaliciousFermentationFog", out fogSphere) || fogSphere == null)
            {
                return null;
            }

            fogSphere.name = "KRP_MaliciousFermentation_NativePoisonFog";
            fogSphere.SetActive(true);

            // The spawned object is released again when it has no FogSphereHandler or the handler
            // will not play, so no invisible object is left behind.
            FogSphereHandler handler = fogSphere.GetComponent<FogSphereHandler>();
            if (handler == null)
            {
                KrpTransientVisualRuntime.ReleaseOrDestroy(fogSphere);
                RogueLogger.InfoRateLimited("MaliciousFermentation:NativeFog", "[MaliciousFermentation] Native fog prefab did not contain FogSphereHandler; using fallback visual.", 5f);
                return null;
            }

            ConfigurePoisonFogHandler(handler, radius, duration);
            if (!handler.Play())
            {
                KrpTransientVisualRuntime.ReleaseOrDestroy(fogSphere);
                RogueLogger.InfoRateLimited("MaliciousFermentation:NativeFogPlay", "[MaliciousFermentation] Native FogSphereHandler refused to play; using fallback visual.", 5f);
                return null;
            }

            return fogSphere;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("MaliciousFermentation:NativeFogException", $"[MaliciousFermentation] Failed to create native fog sphere: {ex.Message}", 5f);
            return null;
        }
    }

    /// <summary>
    /// Returns the cached prefab copy. Each call reconfigures its handler to the current radius and
    /// duration, so the next instance starts with those settings.
    /// </summary>
    private static GameObject GetNativePoisonFogSpherePrefab(float radius, float duration)
    {
        if (_nativePoisonFogSpherePrefab != null)
        {
            FogSphereHandler existingHandler = _nativePoisonFogSpherePrefab.GetComponent<FogSphereHandler>();
            if (existingHandler != null)
            {
                ConfigurePoisonFogHandler(existingHandler, radius, duration);
            }
            return _nativePoisonFogSpherePrefab;
        }

        // After one failed attempt this returns null without trying again, until ClearLevelRuntime
        // resets the flag.
        if (_nativePoisonFogSphereLoadAttempted)
        {
            return null;
        }

        _nativePoisonFogSphereLoadAttempted = true;
        try
        {
            GameObject abilityPrefab = AssetShardManager.GetLoadedAsset<GameObject>(NativeFogSphereAbilityPrefabPath, false);
            EAB_FogSphere fogAbility = abilityPrefab != null ? abilityPrefab.GetComponent<EAB_FogSphere>() : null;
            GameObject sourcePrefab = fogAbility != null ? fogAbility.m_fogSpherePrefab : null;
            if (sourcePrefab == null)
            {
                RogueLogger.InfoRateLimited("MaliciousFermentation:NativeFogMissing", "[MaliciousFermentation] Native EAB_FogSphere prefab is unavailable; using fallback visual.", 10f);
                return null;
            }

            // A copy of the game's prefab is configured, instead of the game asset itself, so the
            // enemy ability's own fog keeps its look. The copy is made inactive and persistent.
            _nativePoisonFogSpherePrefab = UnityEngine.Object.Instantiate(sourcePrefab);
            _nativePoisonFogSpherePrefab.name = "KRP_MaliciousFermentation_NativePoisonFogPrefab";
            ConfigurePoisonFogHandler(_nativePoisonFogSpherePrefab.GetComponent<FogSphereHandler>(), radius, duration);
            UnityEngine.Object.DontDestroyOnLoad(_nativePoisonFogSpherePrefab);
            _nativePoisonFogSpherePrefab.SetActive(false);
            RogueLogger.Info("[MaliciousFermentation] Loaded native EAB FogSphere visual prefab.");
            return _nativePoisonFogSpherePrefab;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("MaliciousFermentation:NativeFogLoad", $"[MaliciousFermentation] Native fog prefab load failed: {ex.Message}", 10f);
            return null;
        }
    }

    /// <summary>
    /// Colors the fog green and sizes it from the radius. For example, radius 3 gives a range of
    /// 1.65 to 3 m, and the fog's length equals the cloud's duration.
    /// </summary>
    private static void ConfigurePoisonFogHandler(FogSphereHandler handler, float radius, float duration)
    {
        if (handler == null)
        {
            return;
        }

        float safeRadius = Mathf.Max(0.5f, radius);
        handler.m_colorMin = new Color(0.10f, 0.95f, 0.22f, 0.82f);
        handler.m_colorMax = new Color(0.46f, 1f, 0.28f, 0.34f);
        handler.m_intensityMin = 0.8f;
        handler.m_intensityMax = 2.2f;
        handler.m_rangeMin = Mathf.Max(0.25f, safeRadius * 0.55f);
        handler.m_rangeMax = safeRadius;
        handler.m_densityMin = 0.8f;
        handler.m_densityMax = 3.5f;
        handler.m_densityAmountMin = 0.25f;
        handler.m_densityAmountMax = 2.8f;
        handler.m_totalLength = Mathf.Max(0.1f, duration);
    }

    /// <summary>
    /// Builds a translucent sphere whose diameter is about 1.9 times the radius, with a green
    /// light. It destroys itself after the duration, even if the cloud state is cleared first.
    /// </summary>
    private static GameObject CreateFallbackPoisonCloudVisual(Vector3 position, float radius, float duration)
    {
        try
        {
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = "KRP_MaliciousFermentation_PoisonCloud";
            visual.transform.position = position + Vector3.up * 0.9f;
            visual.transform.localScale = Vector3.one * Mathf.Max(0.5f, radius * 1.9f);

            // The collider is turned off so the visual neither blocks movement nor shows up in the
            // flare overlap scan.
            Collider collider = visual.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }

            Renderer renderer = visual.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material material = new Material(Shader.Find("Transparent/Diffuse") ?? Shader.Find("Sprites/Default"));
                material.color = new Color(0.25f, 1f, 0.36f, 0.26f);
                renderer.material = material;
            }

            Light light = visual.AddComponent<Light>();
            light.color = new Color(0.35f, 1f, 0.42f, 1f);
            light.range = Mathf.Max(2f, radius * 2.2f);
            light.intensity = 1.5f;
            KrpVisualBudgetRuntime.RegisterVisualRoot(visual, essential: false);

            UnityEngine.Object.Destroy(visual, Mathf.Max(0.1f, duration));
            return visual;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("MaliciousFermentation:Visual", $"[MaliciousFermentation] Failed to create poison cloud visual: {ex.Message}", 3f);
            return null;
        }
    }

    /// <summary>
    /// Releases every cloud's visual before clearing the list, so no visual outlives its cloud.
    /// </summary>
    private static void DestroyPoisonClouds()
    {
        foreach (PoisonCloudState cloud in PoisonClouds)
        {
            cloud.DestroyVisual();
        }

        PoisonClouds.Clear();
    }

    /// <summary>
    /// Once per second, marks each living player as isolated when no other living player is within
    /// the radius. A lone living player therefore always counts as isolated.
    /// </summary>
    private static void TickIsolated(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        if (!IsolatedActive || now < _nextIsolatedScanAt)
        {
            return;
        }

        _nextIsolatedScanAt = now + FromShadowsMaintenanceInterval;
        IsolatedPlayers.Clear();
        float radiusSq = IsolatedRadius * IsolatedRadius;

        foreach (PlayerAgent player in players)
        {
            if (player == null || !player.Alive)
            {
                continue;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            bool isolated = true;
            foreach (PlayerAgent other in players)
            {
                if (other == null || !other.Alive || RogueGameplayRuntime.GetPlayerId(other) == playerId)
                {
                    continue;
                }

                // The distances are compared squared. With the default 25 m, any teammate within
                // 625 square meters (25 m) ends the isolation.
                if ((other.Position - player.Position).sqrMagnitude <= radiusSq)
                {
                    isolated = false;
                    break;
                }
            }

            IsolatedPlayers[playerId] = isolated;
        }
    }

    /// <summary>
    /// On each interval, heals every living player by the heal percent times the number of distinct
    /// nearby flares, and lowers their infection by the same number of stacks. For example, 3
    /// flares at 0.01 heal 3% of maximum health per tick.
    /// </summary>
    private static void TickSpriteHealing(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        if (!SpriteHealingActive || now < _nextFlareHealAt)
        {
            return;
        }

        _nextFlareHealAt = now + Mathf.Max(0.1f, SpriteHealingTickInterval);
        foreach (PlayerAgent player in players)
        {
            if (player == null || !player.Alive || player.Damage == null)
            {
                continue;
            }

            int stacks = CountNearbyFlares(player, SpriteHealingRadius);
            if (stacks <= 0)
            {
                continue;
            }

            HealPlayerPercent(player, SpriteHealingHealPerSecondPercent * stacks, "SpriteHealing");
            if (SpriteHealingDisinfectPerSecond > 0f)
            {
                // Infection is lowered by sending a negative rate with the Increase effect, not a
                // decrease mode.
                RogueGameplayRuntime.TryModifyPlayerInfectionPublic(player, -SpriteHealingDisinfectPerSecond * stacks, pInfectionMode.RateOverTime, pInfectionEffect.Increase, "[SpriteHealing]");
            }

            RogueLogger.InfoRateLimited($"SpriteHealingStacks:{RogueGameplayRuntime.GetPlayerId(player)}", $"[SpriteHealing] Applied {stacks} flare stack(s).", 2f);
        }
    }

    /// <summary>
    /// Rebroadcasts every five seconds without forcing. As BroadcastSpriteHealingActivation shows,
    /// only clients actually send these periodic messages, and they send them to the host.
    /// </summary>
    private static void TickSpriteHealingActivationSync(float now)
    {
        if (!SpriteHealingActive || now < _nextSpriteHealingActivationSyncAt)
        {
            return;
        }

        _nextSpriteHealingActivationSyncAt = now + SpriteHealingActivationSyncInterval;
        BroadcastSpriteHealingActivation(force: false);
    }

    /// <summary>
    /// Registers the activation event on first use. A failure is logged once and registration is
    /// tried again on each broadcast until it works.
    /// </summary>
    private static bool TryRegisterSpriteHealingActivationEvent()
    {
        if (_spriteHealingNetworkRegistered)
        {
            return true;
        }

        try
        {
            if (!NetworkAPI.IsEventRegistered(SpriteHealingActivationEventName))
            {
                NetworkAPI.RegisterFreeSizedEvent(SpriteHealingActivationEventName, OnSpriteHealingActivationBytesReceived);
            }

            _spriteHealingNetworkRegistered = true;
            RogueLogger.Info("[SpriteHealing] Activation network event registered.");
            return true;
        }
        catch (Exception ex)
        {
            if (!_spriteHealingNetworkRegistrationFailureLogged)
            {
                _spriteHealingNetworkRegistrationFailureLogged = true;
                RogueLogger.Warning("[SpriteHealing] Activation network event is not ready; registration will retry. " + ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Serializes the current merged parameters. The host sends to everyone only when forced, while
    /// a client sends to the host every time and lets the host relay.
    /// </summary>
    private static void BroadcastSpriteHealingActivation(bool force)
    {
        if (!SpriteHealingActive || !TryRegisterSpriteHealingActivationEvent())
        {
            return;
        }

        try
        {
            byte[] bytes = SerializeSpriteHealingActivation(
                relayed: false,
                ownerLookup: GetLocalLookup(),
                sequence: ++_spriteHealingActivationSequence,
                radius: SpriteHealingRadius,
                healPerSecondPercent: SpriteHealingHealPerSecondPercent,
                disinfectPerSecond: SpriteHealingDisinfectPerSecond,
                tickInterval: SpriteHealingTickInterval,
                flareItemIds: SpriteHealingFlareItemIdConfig);

            if (IsHostAuthority())
            {
                if (force)
                {
                    NetworkAPI.InvokeFreeSizedEvent(SpriteHealingActivationEventName, bytes, SNet_ChannelType.GameNonCritical);
                }
            }
            else if (SNet.HasMaster && SNet.Master != null)
            {
                NetworkAPI.InvokeFreeSizedEvent(SpriteHealingActivationEventName, bytes, SNet.Master, SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SpriteHealingActivationBroadcast", $"[SpriteHealing] Failed to broadcast activation: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Applies a peer's activation. It drops its own echoes, the host drops relayed copies, and a
    /// client accepts only the current host. The host then applies the message and relays it.
    /// </summary>
    private static void OnSpriteHealingActivationBytesReceived(ulong sender, byte[] bytes)
    {
        try
        {
            if (!TryDeserializeSpriteHealingActivation(bytes, out SpriteHealingActivationMessage message))
            {
                return;
            }

            ulong localLookup = GetLocalLookup();
            // The owner id survives the relay, so the peer that first sent the message recognizes
            // it and ignores it.
            if (localLookup != 0 && message.OwnerLookup == localLookup)
            {
                return;
            }

            bool hostAuthority = IsHostAuthority();
            if (hostAuthority && message.Relayed)
            {
                return;
            }

            if (!hostAuthority && !IsFromCurrentHost(sender))
            {
                RogueLogger.InfoRateLimited("SpriteHealingActivationSender", $"[SpriteHealing] Ignored activation from non-host sender {sender}.", 3f);
                return;
            }

            ArmSpriteHealingLocal(
                message.Radius,
                message.HealPerSecondPercent,
                message.DisinfectPerSecond,
                message.TickInterval,
                message.FlareItemIds,
                hostAuthority ? $"Client:{sender}" : $"Host:{sender}");

            if (hostAuthority)
            {
                // The relay keeps the original owner and sequence and sets the relayed flag, so
                // the host ignores it if it comes back and the owner drops it.
                byte[] relay = SerializeSpriteHealingActivation(
                    relayed: true,
                    ownerLookup: message.OwnerLookup,
                    sequence: message.Sequence,
                    radius: message.Radius,
                    healPerSecondPercent: message.HealPerSecondPercent,
                    disinfectPerSecond: message.DisinfectPerSecond,
                    tickInterval: message.TickInterval,
                    flareItemIds: message.FlareItemIds);
                NetworkAPI.InvokeFreeSizedEvent(SpriteHealingActivationEventName, relay, SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SpriteHealingActivationReceive", $"[SpriteHealing] Failed to receive activation: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// The layout is a 4-byte version, a 1-byte relay flag, an 8-byte owner, a 4-byte sequence,
    /// four 4-byte floats, a 4-byte count and then 4 bytes per id. The values are clamped before
    /// writing.
    /// </summary>
    private static byte[] SerializeSpriteHealingActivation(
        bool relayed,
        ulong ownerLookup,
        int sequence,
        float radius,
        float healPerSecondPercent,
        float disinfectPerSecond,
        float tickInterval,
        IReadOnlyList<int> flareItemIds)
    {
        using MemoryStream stream = new MemoryStream(80);
        using BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(SpriteHealingActivationProtocolVersion);
        writer.Write(relayed);
        writer.Write(ownerLookup);
        writer.Write(sequence);
        writer.Write(Mathf.Clamp(radius, 0.5f, 50f));
        writer.Write(Mathf.Clamp01(healPerSecondPercent));
        writer.Write(Mathf.Clamp01(disinfectPerSecond));
        writer.Write(Mathf.Clamp(tickInterval, 0.1f, EnemyStateReachableScanInterval));
        // Only the first 16 configured ids are sent. Any others stay local.
        int count = Mathf.Clamp(flareItemIds.Count, 0, 16);
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            writer.Write(Mathf.Max(0, flareItemIds[i]));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Mirrors the writer's order and clamps, so a peer never applies out-of-range values, and
    /// checks the remaining length before each id.
    /// </summary>
    private static bool TryDeserializeSpriteHealingActivation(byte[] bytes, out SpriteHealingActivationMessage message)
    {
        message = default;
        // 37 bytes is the size of a message with no ids: 4+1+8+4+16+4.
        if (bytes == null || bytes.Length < 4 + 1 + 8 + 4 + 4 + 4 + 4 + 4 + 4)
        {
            return false;
        }

        try
        {
            using MemoryStream stream = new MemoryStream(bytes);
            using BinaryReader reader = new BinaryReader(stream);
            int version = reader.ReadInt32();
            if (version != SpriteHealingActivationProtocolVersion)
            {
                return false;
            }

            bool relayed = reader.ReadBoolean();
            ulong ownerLookup = reader.ReadUInt64();
            int sequence = reader.ReadInt32();
            float radius = Mathf.Clamp(reader.ReadSingle(), 0.5f, 50f);
            float heal = Mathf.Clamp01(reader.ReadSingle());
            float disinfect = Mathf.Clamp01(reader.ReadSingle());
            float tickInterval = Mathf.Clamp(reader.ReadSingle(), 0.1f, EnemyStateReachableScanInterval);
            int count = Mathf.Clamp(reader.ReadInt32(), 0, 16);
            int[] itemIds = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (stream.Position + 4 > stream.Length)
                {
                    return false;
                }
                itemIds[i] = Math.Max(0, reader.ReadInt32());
            }

            message = new SpriteHealingActivationMessage(relayed, ownerLookup, sequence, radius, heal, disinfect, tickInterval, itemIds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An immutable copy of one decoded activation, passed from the receiver to
    /// ArmSpriteHealingLocal and to the relay.
    /// </summary>
    private readonly struct SpriteHealingActivationMessage
    {
        public SpriteHealingActivationMessage(
            bool relayed,
            ulong ownerLookup,
            int sequence,
            float radius,
            float healPerSecondPercent,
            float disinfectPerSecond,
            float tickInterval,
            int[] flareItemIds)
        {
            Relayed = relayed;
            OwnerLookup = ownerLookup;
            Sequence = sequence;
            Radius = radius;
            HealPerSecondPercent = healPerSecondPercent;
            DisinfectPerSecond = disinfectPerSecond;
            TickInterval = tickInterval;
            FlareItemIds = flareItemIds;
        }

        public bool Relayed { get; }

        public ulong OwnerLookup { get; }

        public int Sequence { get; }

        public float Radius { get; }

        public float HealPerSecondPercent { get; }

        public float DisinfectPerSecond { get; }

        public float TickInterval { get; }

        public int[] FlareItemIds { get; }
    }

    /// <summary>
    /// Two phases. Active windows heal once per second, and expired windows queue a crash at the
    /// current time. Crashes that are due are then applied and removed.
    /// </summary>
    private static void TickLastLight(float now)
    {
        if (LastLightActiveUntil.Count == 0 && LastLightCrashAt.Count == 0)
        {
            return;
        }

        ExpiredIds.Clear();
        foreach (KeyValuePair<ulong, float> pair in LastLightActiveUntil)
        {
            ulong playerId = pair.Key;
            if (now > pair.Value)
            {
                ExpiredIds.Add(playerId);
                continue;
            }

            if (LastLightNextHealAt.TryGetValue(playerId, out float nextHeal) && now >= nextHeal)
            {
                LastLightNextHealAt[playerId] = now + 1f;
                if (RogueGameplayRuntime.TryGetKnownPlayerPublic(playerId, out PlayerAgent player) && player != null)
                {
                    HealPlayerPercent(player, LastLightHealPerSecondPercent, "LastLight");
                }
            }
        }

        foreach (ulong playerId in ExpiredIds)
        {
            LastLightActiveUntil.Remove(playerId);
            LastLightNextHealAt.Remove(playerId);
            // The crash is queued at the current time, so the second loop below applies it in this
            // same tick.
            LastLightCrashAt[playerId] = now;
        }

        ExpiredIds.Clear();
        // Crashes due for players who can no longer be resolved are still removed, so they are
        // never retried.
        foreach (KeyValuePair<ulong, float> pair in LastLightCrashAt)
        {
            if (now < pair.Value)
            {
                continue;
            }

            if (RogueGameplayRuntime.TryGetKnownPlayerPublic(pair.Key, out PlayerAgent player) && player != null)
            {
                ApplyLastLightCrash(player);
            }

            ExpiredIds.Add(pair.Key);
        }

        foreach (ulong playerId in ExpiredIds)
        {
            LastLightCrashAt.Remove(playerId);
        }

        ExpiredIds.Clear();
    }

    /// <summary>
    /// Runs once per second. It does the pending discovery pass first, registers known enemies when
    /// nothing is tracked, and otherwise prunes dead enemies.
    /// </summary>
    private static void TickFromShadows(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        if (!FromShadowsActive || now < _nextShadowTickAt)
        {
            return;
        }

        _nextShadowTickAt = now + FromShadowsMaintenanceInterval;
        if (_shadowInitialDiscoveryPending)
        {
            RegisterReachableShadowEnemies(players);
            _shadowInitialDiscoveryPending = false;
        }

        if (ShadowStates.Count == 0)
        {
            RegisterKnownShadowEnemies();
            return;
        }

        PruneShadowVisuals();
    }

    /// <summary>
    /// Every ten seconds, registers the living enemies within 140 m of the players for Ant Colony
    /// and Paranoia Patrols, and records their stable ids for pruning ant states.
    /// </summary>
    private static void TickEnemyStateRegistrations(float now, IReadOnlyCollection<PlayerAgent> players)
    {
        if ((!AntColonyActive && !ParanoiaPatrolsActive) || now < _nextEnemyStateScanAt)
        {
            return;
        }

        _nextEnemyStateScanAt = now + EnemyStateReachableScanInterval;
        EnemyScratch.Clear();
        ReachableEnemyStateIds.Clear();
        foreach (EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayers(players, EnemyStateReachableEnemyRadius))
        {
            // The result can list an enemy more than once, so duplicates are removed before
            // registration.
            if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy) && !EnemyScratch.Contains(enemy))
            {
                EnemyScratch.Add(enemy);
            }
        }

        int registered = 0;
        foreach (EnemyAgent enemy in EnemyScratch)
        {
            ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyId == 0)
            {
                continue;
            }

            ulong stableEnemyId = ResolveSyncedEnemyKey(enemy, enemyId);
            ReachableEnemyStateIds.Add(stableEnemyId);
            // OnEnemySeen resolves the key again, but passing the stable key means the fallback is
            // already the synced key.
            OnEnemySeen(enemy, stableEnemyId);
            registered++;
        }

        if (registered > 0)
        {
            RogueLogger.InfoRateLimited(
                "SecondWaveEnemyStateRegistration",
                $"[SecondWave] Registered {registered} loaded enemies for active enemy-state corruptions.",
                5f);
        }

        EnemyScratch.Clear();
    }

    /// <summary>
    /// Once per second, drops ant states for enemies that are dead or missing from the last
    /// reachable scan, and reapplies the glow to specials so material changes by the game are
    /// undone.
    /// </summary>
    private static void TickAntColony(float now)
    {
        if (!AntColonyActive || now < _nextAntMaintenanceAt)
        {
            return;
        }

        _nextAntMaintenanceAt = now + FromShadowsMaintenanceInterval;
        ExpiredIds.Clear();
        foreach (KeyValuePair<ulong, AntColonyState> pair in AntColonyStates)
        {
            EnemyAgent enemy = pair.Value.Enemy;
            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) || !ReachableEnemyStateIds.Contains(pair.Key))
            {
                ExpiredIds.Add(pair.Key);
                continue;
            }

            if (!pair.Value.IsSpecial)
            {
                continue;
            }

            ApplyAntGlow(enemy, pair.Value);
        }

        foreach (ulong enemyId in ExpiredIds)
        {
            RemoveAntState(null, enemyId);
        }

        ExpiredIds.Clear();
    }

    /// <summary>
    /// Reissues All Lights Off when the timer is due. After the first issue the flag is false and
    /// the timer is positive, so later ticks stop here. Only a suppressed lights-on event (timer
    /// set to zero) or arming again (flag set back to true) causes another reissue.
    /// </summary>
    private static void TickTotalBlackout(float now)
    {
        if (!TotalBlackoutActive || now < _nextBlackoutAt)
        {
            return;
        }

        if (!_blackoutLandingQueued && _nextBlackoutAt > 0f)
        {
            return;
        }

        _blackoutLandingQueued = false;
        _nextBlackoutAt = now + 8f;
        TryExecuteAllLightsOff();
    }

    /// <summary>
    /// Player id zero, or a player missing from the last scan, counts as not isolated.
    /// </summary>
    private static bool IsPlayerIsolated(ulong playerId)
    {
        return playerId != 0 && IsolatedPlayers.TryGetValue(playerId, out bool isolated) && isolated;
    }

    /// <summary>
    /// Cancels lethal damage once per cooldown, then opens the active window. During the window
    /// every hit is zeroed. The player must not be null.
    /// </summary>
    private static bool TryTriggerLastLight(PlayerAgent player, ulong playerId, ref float damage)
    {
        if (!LastLightActive || playerId == 0 || damage <= 0f || player.Damage == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("LastLight", playerId))
        {
            return false;
        }

        if (LastLightActiveUntil.TryGetValue(playerId, out float activeUntil) && Time.time <= activeUntil)
        {
            damage = 0f;
            return true;
        }

        float currentHealth = player.Damage.Health;
        // Damage counts as lethal when it reaches health minus 0.001, floored at 0.1. For example,
        // at 20 health any hit of 19.999 or more triggers.
        float lethalThreshold = Mathf.Max(0.1f, currentHealth - 0.001f);
        if (damage < lethalThreshold)
        {
            return false;
        }

        if (LastLightReadyAt.TryGetValue(playerId, out float readyAt) && Time.time < readyAt)
        {
            return false;
        }

        damage = 0f;
        LastLightActiveUntil[playerId] = Time.time + LastLightDuration;
        // The first heal is due at once, and then TickLastLight heals every second until the
        // window closes.
        LastLightNextHealAt[playerId] = Time.time;
        LastLightReadyAt[playerId] = Time.time + LastLightCooldown;
        RogueGameplayRuntime.RequestPlayerRuntimeModifierRefresh();
        RogueActiveSkillSfx.PlayEmergencyPulseStart(player);
        RogueLogger.Info($"[LastLight] Player {playerId} prevented lethal damage. Active {LastLightDuration:0.#}s, cooldown {LastLightCooldown:0.#}s.");
        return true;
    }

    /// <summary>
    /// Sets health to its current value minus the crash percent of maximum health, floored at 1. At
    /// the default 0.99 with 100 maximum, 60 health drops to 1.
    /// </summary>
    private static void ApplyLastLightCrash(PlayerAgent player)
    {
        try
        {
            if (player?.Damage == null)
            {
                return;
            }

            float max = Mathf.Max(1f, player.Damage.HealthMax);
            float current = player.Damage.Health;
            float damage = max * LastLightCrashDamagePercent;
            float newHealth = Mathf.Max(1f, current - damage);
            player.Damage.SendSetHealth(newHealth);
            RogueLogger.Info($"[LastLight] Crash damage applied to player {RogueGameplayRuntime.GetPlayerId(player)}.");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[LastLight] Failed to apply crash damage.", ex);
        }
    }

    /// <summary>
    /// Heals a fraction of maximum health, up to the maximum. For example, 0.2 heals 20 health of
    /// 100. No request is sent when the gain would be 0.001 or less.
    /// </summary>
    private static void HealPlayerPercent(PlayerAgent player, float amount, string reason)
    {
        if (amount <= 0f || player?.Damage == null)
        {
            return;
        }

        try
        {
            float max = Mathf.Max(1f, player.Damage.HealthMax);
            float current = player.Damage.Health;
            float next = Mathf.Min(max, current + max * amount);
            if (next <= current + 0.001f)
            {
                return;
            }

            player.Damage.SendSetHealth(next);
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[{reason}] Failed to heal player.", ex);
        }
    }

    /// <summary>
    /// Reads infection from the first member name that exists. Values above 1.5 are treated as
    /// percentages, so 40 becomes 0.4. Any failure returns 0.
    /// </summary>
    private static float GetPlayerInfection(PlayerAgent player)
    {
        try
        {
            Dam_PlayerDamageBase damage = player.Damage;
            if (damage == null)
            {
                return 0f;
            }

            string[] names = { "Infection", "CurrentInfection", "m_infection", "m_currentInfection", "infection" };
            foreach (string name in names)
            {
                if (TryReadFloatMember(damage, name, out float value))
                {
                    return Mathf.Clamp01(value > 1.5f ? value / 100f : value);
                }
            }
        }
        catch
        {
        }

        return 0f;
    }

    /// <summary>
    /// Counts distinct flare roots near the player, using both tracked thrown flares and an overlap
    /// query matched by name. Both add instance ids to one set, so a flare found both ways counts
    /// once.
    /// </summary>
    private static int CountNearbyFlares(PlayerAgent player, float radius)
    {
        SpriteHealingFlareRoots.Clear();
        float radiusSq = radius * radius;
        float now = Time.time;
        PruneSpriteHealingTrackedFlares(now);
        foreach (KeyValuePair<int, SpriteHealingTrackedFlare> pair in SpriteHealingTrackedFlares)
        {
            SpriteHealingTrackedFlare tracked = pair.Value;
            Transform transform = tracked.Transform;
            if (transform == null)
            {
                continue;
            }

            if ((transform.position - player.Position).sqrMagnitude <= radiusSq)
            {
                SpriteHealingFlareRoots.Add(pair.Key);
            }
        }

        try
        {
            int count = Physics.OverlapSphereNonAlloc(player.Position, radius, SpriteHealingColliderBuffer, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = SpriteHealingColliderBuffer[i];
                GameObject candidate = collider == null ? null : collider.gameObject;
                if (candidate == null)
                {
                    continue;
                }

                // The root's name is added so colliders on child objects still match by their
                // flare root's name.
                string name = candidate.name;
                Transform root = candidate.transform.root;
                if (root != null && root.gameObject != null)
                {
                    name += " " + root.gameObject.name;
                }

                if (!IsSpriteHealingFlareName(name))
                {
                    continue;
                }

                GameObject rootObject = root != null ? root.gameObject : null;
                SpriteHealingFlareRoots.Add(rootObject != null ? rootObject.GetInstanceID() : candidate.GetInstanceID());
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SpriteHealingFlareScan", $"[SpriteHealing] Flare scan failed: {ex.Message}", 3f);
        }

        return SpriteHealingFlareRoots.Count;
    }


    /// <summary>
    /// Tracks the item's root transform under the root's instance id. Tracking the same root again
    /// replaces the entry and restarts its 180-second lifetime.
    /// </summary>
    private static void TrackSpriteHealingFlare(Item item, uint itemId)
    {
        Transform itemTransform = item.transform;
        if (itemTransform == null)
        {
            return;
        }

        Transform trackedTransform = itemTransform.root != null ? itemTransform.root : itemTransform;
        GameObject trackedObject = trackedTransform.gameObject;
        int trackedId = trackedObject != null ? trackedObject.GetInstanceID() : item.GetInstanceID();
        if (trackedId == 0)
        {
            return;
        }

        SpriteHealingTrackedFlares[trackedId] = new SpriteHealingTrackedFlare(
            trackedTransform,
            itemId,
            Time.time + SpriteHealingTrackedFlareLifetime);
        RogueLogger.InfoRateLimited($"SpriteHealingTrackedFlare:{trackedId}", $"[SpriteHealing] Tracked thrown flare item {itemId}. Active={SpriteHealingActive}.", 2f);
    }

    /// <summary>
    /// Drops tracked flares that have expired or been destroyed, or that are inactive in the
    /// hierarchy.
    /// </summary>
    private static void PruneSpriteHealingTrackedFlares(float now)
    {
        SpriteHealingExpiredFlareRoots.Clear();
        foreach (KeyValuePair<int, SpriteHealingTrackedFlare> pair in SpriteHealingTrackedFlares)
        {
            if (!pair.Value.IsValid(now))
            {
                SpriteHealingExpiredFlareRoots.Add(pair.Key);
            }
        }

        foreach (int key in SpriteHealingExpiredFlareRoots)
        {
            SpriteHealingTrackedFlares.Remove(key);
        }

        SpriteHealingExpiredFlareRoots.Clear();
    }

    /// <summary>
    /// A tracked flare counts only while its deadline has not passed and its object still exists
    /// and is active in the hierarchy.
    /// </summary>
    private readonly struct SpriteHealingTrackedFlare
    {
        public SpriteHealingTrackedFlare(Transform transform, uint itemId, float expiresAt)
        {
            Transform = transform;
            ItemId = itemId;
            ExpiresAt = expiresAt;
        }

        public Transform Transform { get; }

        public uint ItemId { get; }

        public float ExpiresAt { get; }

        public bool IsValid(float now)
        {
            if (now > ExpiresAt || Transform == null)
            {
                return false;
            }

            GameObject gameObject = Transform.gameObject;
            return gameObject != null && gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    /// Uses the damage source when it resolves to a living enemy. Otherwise it uses the nearest
    /// living enemy within the fallback radius and logs that it did so.
    /// </summary>
    private static EnemyAgent ResolveFleshCravingEnemy(PlayerAgent player, Agent sourceAgent, float fallbackRadius)
    {
        EnemyAgent enemy = TryResolveEnemyAgent(sourceAgent);
        if (enemy != null && RogueGameplayRuntime.IsEnemyAlive(enemy))
        {
            return enemy;
        }

        EnemyAgent nearby = FindNearestFleshCravingEnemy(player, fallbackRadius);
        if (nearby != null)
        {
            RogueLogger.InfoRateLimited(
                $"FleshCraving:Fallback:{RogueGameplayRuntime.GetPlayerId(player)}",
                $"[FleshCraving] Resolved attacker from nearby living enemies. Source={DescribeAgent(sourceAgent)}.",
                2f);
        }

        return nearby;
    }

    /// <summary>
    /// A direct type check is tried first. The IL2CPP cast covers wrapped objects, and a failed
    /// cast gives null.
    /// </summary>
    private static EnemyAgent TryResolveEnemyAgent(Agent sourceAgent)
    {
        if (sourceAgent == null)
        {
            return null;
        }

        if (sourceAgent is EnemyAgent direct)
        {
            return direct;
        }

        try
        {
            return sourceAgent.TryCast<EnemyAgent>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the nearest living enemy within the radius. Enemies in a different course node are
    /// skipped unless RogueGameplayRuntime marks them as active.
    /// </summary>
    private static EnemyAgent FindNearestFleshCravingEnemy(PlayerAgent player, float radius)
    {
        if (player == null || !player.Alive)
        {
            return null;
        }

        try
        {
            IReadOnlyList<EnemyAgent> candidates = RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, radius);
            EnemyAgent best = null;
            // Starting from the squared radius means an enemy only counts if it is inside the
            // radius, and each later one must be at least as close.
            float bestSq = radius * radius;
            foreach (EnemyAgent enemy in candidates)
            {
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }

                if (enemy.CourseNode != null &&
                    player.CourseNode != null &&
                    enemy.CourseNode != player.CourseNode &&
                    !RogueGameplayRuntime.IsActiveEnemy(enemy))
                {
                    continue;
                }

                float sq = (enemy.Position - player.Position).sqrMagnitude;
                if (sq > bestSq)
                {
                    continue;
                }

                bestSq = sq;
                best = enemy;
            }

            return best;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("FleshCraving:FallbackError", $"[FleshCraving] Nearby enemy fallback failed: {ex.Message}", 3f);
            return null;
        }
    }

    private static string DescribeAgent(Agent agent)
    {
        if (agent == null)
        {
            return "null";
        }

        return $"{agent.GetType().Name}(type={agent.Type}, id={agent.GameObjectID})";
    }

    /// <summary>
    /// Queues or extends a pull toward the attacker. It gives up during immunity, inside a ranged
    /// dedupe window, when no attacker is found, or when the pull would be 0.05 m or less.
    /// </summary>
    private static void QueueFleshCravingPull(PlayerAgent player, float damage, Agent sourceAgent, bool isRanged)
    {
        if (!FleshCravingActive || damage <= 0f || player == null)
        {
            return;
        }

        float now = Time.time;
        ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (playerId == 0)
        {
            return;
        }

        if (FleshCravingProtection.TryGetValue(playerId, out FleshCravingProtectionState protection) && now < protection.ImmunityUntil)
        {
            return;
        }

        if (isRanged)
        {
            if (RecentFleshCravingMeleeUntil.TryGetValue(playerId, out float meleeUntil) && now <= meleeUntil)
            {
                return;
            }

            if (RecentFleshCravingRangedUntil.TryGetValue(playerId, out float rangedUntil) && now <= rangedUntil)
            {
                return;
            }

            RecentFleshCravingRangedUntil[playerId] = now + FleshCravingRangedDedupeSeconds;
        }
        else
        {
            RecentFleshCravingMeleeUntil[playerId] = now + FleshCravingMeleeDedupeSeconds;
        }

        // With the default 2.5 m pull, ranged hits search 18 m and melee hits search 6 m for an
        // attacker when the source cannot be resolved.
        float searchRadius = isRanged
            ? Mathf.Max(18f, FleshCravingMaxPullMeters + 12f)
            : Mathf.Max(6f, FleshCravingMaxPullMeters + 3f);
        EnemyAgent enemy = ResolveFleshCravingEnemy(player, sourceAgent, searchRadius);
        if (enemy == null)
        {
            RogueLogger.InfoRateLimited(
                $"FleshCraving:NoEnemy:{playerId}",
                $"[FleshCraving] Enemy {(isRanged ? "ranged" : "melee")} damage had no resolvable attacker. Source={DescribeAgent(sourceAgent)}.",
                2f);
            return;
        }

        float distance = ComputeFleshCravingPullDistance(player, enemy, isRanged);
        if (distance <= FleshCravingPullTickInterval)
        {
            return;
        }

        if (FleshCravingPulls.TryGetValue(playerId, out FleshCravingPullState existing))
        {
            existing.Player = player;
            existing.Enemy = enemy;
            // Hits that come together add up their distances, but the total never goes past the
            // maximum pull. The timing fields only move earlier, so the next tick steps at once.
            existing.RemainingMeters = Mathf.Min(FleshCravingMaxPullMeters, existing.RemainingMeters + distance);
            existing.LastMoveAt = Mathf.Min(existing.LastMoveAt, now - FleshCravingPullTickInterval);
            existing.NextMoveAt = Mathf.Min(existing.NextMoveAt, now);
        }
        else
        {
            FleshCravingPulls[playerId] = new FleshCravingPullState
            {
                Player = player,
                Enemy = enemy,
                RemainingMeters = Mathf.Min(FleshCravingMaxPullMeters, distance),
                LastMoveAt = now - FleshCravingPullTickInterval,
                NextMoveAt = now
            };
        }

        // Every queued pull counts toward the anti-chain limit, including pulls that only extend
        // an existing one.
        RegisterFleshCravingMovement(playerId, now);

        RogueLogger.InfoRateLimited(
            $"FleshCraving:Queue:{playerId}",
            $"[FleshCraving] Queued {(isRanged ? "ranged" : "melee")} pull {distance:0.##}m at {FleshCravingPullSpeedMetersPerSecond:0.#}m/s.",
            0.5f);
    }

    /// <summary>
    /// Computes a horizontal pull: half the gap beyond the 1.1 m stop distance, up to the maximum.
    /// For example, an enemy 5 m away gives a gap of 3.9 and a pull of 1.95 m.
    /// </summary>
    private static float ComputeFleshCravingPullDistance(PlayerAgent player, EnemyAgent enemy, bool isRanged)
    {
        try
        {
            Vector3 delta = enemy.Position - player.Position;
            delta.y = 0f;
            if (delta.sqrMagnitude <= 0.01f)
            {
                return 0f;
            }

            float distance = delta.magnitude;
            float gapDistance = Mathf.Max(0f, distance - FleshCravingStopDistanceMeters);
            float pullDistance = Mathf.Min(FleshCravingMaxPullMeters, gapDistance * FleshCravingDistanceScale);
            // Ranged pulls are at least 0.5 m but never pass the stop point. At 1.5 m the gap is
            // 0.4, so the pull is 0.4 instead of 0.2.
            if (isRanged && gapDistance > 0f)
            {
                pullDistance = Mathf.Min(gapDistance, Mathf.Max(FleshCravingRangedMinimumPullMeters, pullDistance));
            }

            return pullDistance;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[FleshCraving] Failed to compute pull distance.", ex);
            return 0f;
        }
    }

    /// <summary>
    /// Moves each pulled player one step toward the attacker. A pull ends when the player or enemy
    /// is gone, the stop distance is reached, or the remaining distance runs out.
    /// </summary>
    private static void TickFleshCravingPulls(float now)
    {
        if (FleshCravingPulls.Count == 0)
        {
            return;
        }

        ExpiredIds.Clear();
        foreach (KeyValuePair<ulong, FleshCravingPullState> pair in FleshCravingPulls)
        {
            ulong playerId = pair.Key;
            FleshCravingPullState state = pair.Value;
            if (state.Player == null ||
                !state.Player.Alive ||
                state.Enemy == null ||
                !RogueGameplayRuntime.IsEnemyAlive(state.Enemy) ||
                state.RemainingMeters <= FleshCravingPullTickInterval)
            {
                ExpiredIds.Add(playerId);
                continue;
            }

            if (now < state.NextMoveAt)
            {
                continue;
            }

            Vector3 delta = state.Enemy.Position - state.Player.Position;
            delta.y = 0f;
            if (delta.sqrMagnitude <= 0.01f)
            {
                ExpiredIds.Add(playerId);
                continue;
            }

            float gapDistance = delta.magnitude;
            float gapToStop = Mathf.Max(0f, gapDistance - FleshCravingStopDistanceMeters);
            if (gapToStop <= FleshCravingPullTickInterval)
            {
                ExpiredIds.Add(playerId);
                continue;
            }

            // Each step is the speed times the time since the last move, which is clamped to
            // 0.05–0.25 s. At 0.05 s the step is 0.1 m, so 2.5 m takes about 25 steps.
            float elapsed = Mathf.Clamp(now - state.LastMoveAt, FleshCravingPullTickInterval, 0.25f);
            float step = Mathf.Min(state.RemainingMeters, gapToStop, FleshCravingPullSpeedMetersPerSecond * elapsed);
            if (step <= 0.01f)
            {
                ExpiredIds.Add(playerId);
                continue;
            }

            Vector3 newPosition = state.Player.Position + delta.normalized * step;

            try
            {
                // Movement goes through a synced warp, so the pull shows for all peers. Each queued
                // pull, not each step, counts toward the anti-chain limit.
                state.Player.RequestWarpToSync(state.Player.DimensionIndex, newPosition, state.Player.transform.forward, PlayerAgent.WarpOptions.None);
                // FleshCravingPullState is a class, so these changes persist in the dictionary
                // without writing the entry back.
                state.RemainingMeters -= step;
                state.LastMoveAt = now;
                state.NextMoveAt = now + FleshCravingPullTickInterval;
                RogueLogger.InfoRateLimited($"FleshCraving:{playerId}", $"[FleshCraving] Forced pull step {step:0.##}m. Remaining={Mathf.Max(0f, state.RemainingMeters):0.##}m.", 1f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[FleshCraving] Failed to apply forced pull step.", ex);
                ExpiredIds.Add(playerId);
            }

            if (state.RemainingMeters <= FleshCravingPullTickInterval)
            {
                ExpiredIds.Add(playerId);
            }
        }

        foreach (ulong playerId in ExpiredIds)
        {
            FleshCravingPulls.Remove(playerId);
        }

        ExpiredIds.Clear();
    }

    /// <summary>
    /// Drops queue times older than one second, then records this one.
    /// </summary>
    private static void RegisterFleshCravingMovement(ulong playerId, float now)
    {
        if (!FleshCravingProtection.TryGetValue(playerId, out FleshCravingProtectionState state))
        {
            state = new FleshCravingProtectionState();
            FleshCravingProtection[playerId] = state;
        }

        state.RecentMoves.RemoveAll(timestamp => now - timestamp > FleshCravingProtectionWindowSeconds);
        state.RecentMoves.Add(now);

        // More than three queued pulls within one second end the pull and give 2 s of immunity,
        // so rapid hits can't chain pulls back to back.
        if (state.RecentMoves.Count > FleshCravingProtectionMoveLimit)
        {
            state.ImmunityUntil = now + FleshCravingProtectionImmunitySeconds;
            state.RecentMoves.Clear();
            FleshCravingPulls.Remove(playerId);
            RogueLogger.InfoRateLimited($"FleshCraving:Immunity:{playerId}", $"[FleshCraving] Player {playerId} moved more than {FleshCravingProtectionMoveLimit} times in {FleshCravingProtectionWindowSeconds:0.#}s; immunity granted for {FleshCravingProtectionImmunitySeconds:0.#}s.", 0.5f);
        }
    }

    /// <summary>
    /// Converts an enemy that is already set up into a Scout patrol, on the host only. The
    /// processed mark is set before the shared-salt roll, so each enemy gets one chance in total.
    /// </summary>
    private static void TryApplyParanoiaPatrol(EnemyAgent enemy, ulong enemyId)
    {
        if (!SNet.IsMaster || ParanoiaPatrolProcessed.Contains(enemyId))
        {
            return;
        }

        if (!RogueGameplayRuntime.IsEnemyAlive(enemy) || !IsLikelyRangedEnemy(enemy))
        {
            return;
        }

        ParanoiaPatrolProcessed.Add(enemyId);
        if (!RollStable(enemyId, 23, ParanoiaPatrolChance))
        {
            return;
        }

        try
        {
            if (IsEnemyAttacking(enemy) || enemy.HasValidTarget())
            {
                return;
            }

            if (TryInitializeScoutPatrol(enemy, enemyId))
            {
                ParanoiaPatrolSelected.Add(enemyId);
                RogueLogger.InfoRateLimited($"ParanoiaPatrol:{enemyId}", $"[ParanoiaPatrols] Converted ranged sleeper {enemyId} to native Scout patrol.", 4f);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited($"ParanoiaPatrolFail:{enemyId}", $"[ParanoiaPatrols] Patrol conversion failed: {ex.Message}", 4f);
        }
    }

    /// <summary>
    /// Marks the enemy as a scout and pushes a state change to Scout mode. The host applies it
    /// locally, and any other peer sends the state packet. A path is then synced so the patrol has
    /// somewhere to walk.
    /// </summary>
    private static bool TryInitializeScoutPatrol(EnemyAgent enemy, ulong enemyId)
    {
        if (enemy.Sync == null || enemy.AI == null)
        {
            RogueLogger.InfoRateLimited($"ParanoiaPatrolNoPath:{enemyId}", "[ParanoiaPatrols] Could not initialize native Scout patrol: missing AI or EnemySync.", 4f);
            return false;
        }

        enemy.IsScout = true;

        try
        {
            EnemySync.pEnemyStateData stateData = enemy.Sync.m_enemyStateData;
            stateData.agentMode = AgentMode.Scout;
            if (SNet.IsMaster)
            {
                enemy.Sync.IncomingState(stateData);
            }
            else
            {
                enemy.Sync.m_aiStatePacket.Send(stateData, SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited($"ParanoiaPatrolMode:{enemyId}", $"[ParanoiaPatrols] Could not sync AI mode to Scout: {ex.Message}", 4f);
            return false;
        }

        return TrySyncNativeScoutPath(enemy, default, enemyId);
    }

    /// <summary>
    /// Builds a four-point patrol path from random positions in the node cluster. The spawn data's
    /// course node is used when it holds an id, where zero means none, and otherwise the enemy's
    /// current node.
    /// </summary>
    private static bool TrySyncNativeScoutPath(EnemyAgent enemy, pEnemySpawnData spawnData, ulong enemyId)
    {
        AIG_CourseNode node = null;
        try
        {
            if (spawnData.courseNode.courseNodeIDPlusOne != 0)
            {
                spawnData.courseNode.TryGet(out node);
            }
        }
        catch
        {
        }

        if (node == null)
        {
            node = enemy.CourseNode;
        }

        AIG_NodeCluster nodeCluster = node?.m_nodeCluster;
        if (enemy.Sync == null || node == null || nodeCluster == null)
        {
            RogueLogger.InfoRateLimited($"ParanoiaPatrolNoPath:{enemyId}", "[ParanoiaPatrols] Could not sync Scout path: missing EnemySync, CourseNode, or NodeCluster.", 4f);
            return false;
        }

        pEnemyPathData pathData = new pEnemyPathData
        {
            currentIndex = 0,
            pathSteps = 4,
            p0 = nodeCluster.GetRandomPosition(false),
            p1 = nodeCluster.GetRandomPosition(false),
            p2 = nodeCluster.GetRandomPosition(false),
            p3 = nodeCluster.GetRandomPosition(false)
        };

        // The host feeds the path straight into the sync, and other peers send it to the host.
        if (SNet.IsMaster)
        {
            enemy.Sync.IncomingPath(pathData);
        }
        else
        {
            enemy.Sync.m_aiPathPacket.Send(pathData, SNet_ChannelType.GameNonCritical, SNet.Master);
        }

        return true;
    }


    /// <summary>
    /// Prefers the spawn's replicator key, which peers share, over the local enemy key.
    /// </summary>
    private static ulong GetSpawnEnemyKey(EnemyAgent enemy, pEnemySpawnData spawnData)
    {
        ulong fromSpawn = spawnData.replicationData.ReplicatorKey;
        if (fromSpawn != 0)
        {
            return fromSpawn;
        }

        return RogueGameplayRuntime.GetEnemyKey(enemy);
    }

    /// <summary>
    /// Returns the synced key recorded for this enemy's local key, and otherwise the fallback id.
    /// </summary>
    private static ulong ResolveSyncedEnemyKey(EnemyAgent enemy, ulong fallbackEnemyId)
    {
        if (enemy != null)
        {
            ulong localKey = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (localKey != 0 && SyncedEnemyKeysByLocalEnemy.TryGetValue(localKey, out ulong syncedKey) && syncedKey != 0)
            {
                return syncedKey;
            }
        }

        return fallbackEnemyId;
    }

    /// <summary>
    /// Like ResolveSyncedEnemyKey, but falls back to the local key when both other ids are zero, so
    /// Ant Colony still has a key to store the enemy under.
    /// </summary>
    private static ulong ResolveAntEnemyKey(EnemyAgent enemy, ulong fallbackEnemyId)
    {
        ulong synced = ResolveSyncedEnemyKey(enemy, fallbackEnemyId);
        if (synced != 0)
        {
            return synced;
        }

        return enemy != null ? RogueGameplayRuntime.GetEnemyKey(enemy) : 0;
    }

    /// <summary>
    /// Records which synced key belongs to this enemy's local key. Calling it again for the same
    /// enemy overwrites the earlier mapping.
    /// </summary>
    private static void RegisterSyncedEnemyKey(EnemyAgent enemy, ulong syncedEnemyId)
    {
        if (enemy == null || syncedEnemyId == 0)
        {
            return;
        }

        ulong localKey = RogueGameplayRuntime.GetEnemyKey(enemy);
        if (localKey == 0)
        {
            return;
        }

        SyncedEnemyKeysByLocalEnemy[localKey] = syncedEnemyId;
    }

    /// <summary>
    /// Treats an enemy as ranged when its names, data id or data block name contain shooter, ranged
    /// or projectile, or when its locomotion state name contains Shooter. Errors count as not
    /// ranged.
    /// </summary>
    private static bool IsLikelyRangedEnemy(EnemyAgent enemy)
    {
        try
        {
            EnemyDataBlock block = GameDataBlockBase<EnemyDataBlock>.GetBlock(enemy.EnemyDataID);
            string objectName = (enemy.gameObject != null) ? enemy.gameObject.name : string.Empty;
            string blockName = block != null ? block.name : string.Empty;
            string text = $"{enemy.name} {objectName} {enemy.EnemyDataID} {blockName}";
            bool isShooter = text.IndexOf("shooter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("ranged", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isShooter)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            EnemyLocomotion locomotion = enemy.Locomotion;
            return locomotion != null && locomotion.CurrentStateEnum.ToString().IndexOf("Shooter", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hides every recently known living enemy. TickFromShadows also calls this whenever nothing is
    /// tracked.
    /// </summary>
    private static void RegisterKnownShadowEnemies()
    {
        foreach (EnemyAgent enemy in RogueGameplayRuntime.GetRecentlyKnownLivingEnemies())
        {
            ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyId != 0)
            {
                EnsureShadowVisual(enemy, enemyId);
            }
        }
    }

    /// <summary>
    /// The wider discovery pass, run once after arming, that catches loaded enemies within 140 m
    /// which may not be recently known.
    /// </summary>
    private static void RegisterReachableShadowEnemies(IReadOnlyCollection<PlayerAgent> players)
    {
        foreach (EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayers(players, FromShadowsInitialDiscoveryRadius))
        {
            ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
            if (enemyId != 0)
            {
                EnsureShadowVisual(enemy, enemyId);
            }
        }
    }

    /// <summary>
    /// Switches visibility on attack events. The renderer state is captured when the enemy is first
    /// seen here, so an attack start is enough to start tracking it.
    /// </summary>
    private static void ApplyShadowVisualFromEvent(EnemyAgent enemy, bool visible)
    {
        if (!FromShadowsActive || enemy == null)
        {
            return;
        }

        ulong enemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
        if (enemyId == 0 || !RogueGameplayRuntime.IsEnemyAlive(enemy))
        {
            return;
        }

        if (!ShadowStates.TryGetValue(enemyId, out ShadowVisualState state))
        {
            state = ShadowVisualState.Capture(enemy);
            ShadowStates[enemyId] = state;
        }

        state.Apply(visible);
    }

    /// <summary>
    /// Captures the enemy's renderers once and shows it only while it is attacking. The entry is
    /// keyed by the local enemy key, so calls with a synced id and with a local id share one entry.
    /// </summary>
    private static void EnsureShadowVisual(EnemyAgent enemy, ulong enemyId)
    {
        if (enemy == null || enemyId == 0 || !RogueGameplayRuntime.IsEnemyAlive(enemy))
        {
            return;
        }

        ulong stableEnemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
        if (stableEnemyId == 0)
        {
            stableEnemyId = enemyId;
        }

        if (!ShadowStates.TryGetValue(stableEnemyId, out ShadowVisualState state))
        {
            state = ShadowVisualState.Capture(enemy);
            ShadowStates[stableEnemyId] = state;
        }

        state.Apply(IsEnemyAttacking(enemy));
    }

    private static void RemoveShadowVisual(ulong enemyId)
    {
        if (!ShadowStates.TryGetValue(enemyId, out ShadowVisualState state))
        {
            return;
        }

        state.Restore();
        ShadowStates.Remove(enemyId);
    }

    private static void PruneShadowVisuals()
    {
        ExpiredIds.Clear();
        foreach (KeyValuePair<ulong, ShadowVisualState> pair in ShadowStates)
        {
            EnemyAgent enemy = pair.Value.Enemy;
            if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                ExpiredIds.Add(pair.Key);
            }
        }

        foreach (ulong enemyId in ExpiredIds)
        {
            RemoveShadowVisual(enemyId);
        }

        ExpiredIds.Clear();
    }

    private static void RestoreShadowVisuals()
    {
        foreach (ShadowVisualState state in ShadowStates.Values)
        {
            state.Restore();
        }

        ShadowStates.Clear();
    }

    /// <summary>
    /// Holds each renderer's original enabled flag and shadow mode. Hiding means the ShadowsOnly
    /// mode, where only the shadow is drawn. Showing restores the captured mode.
    /// </summary>
    private sealed class ShadowVisualState
    {
        private readonly RendererState[] _renderers;
        private bool? _visible;

        private ShadowVisualState(EnemyAgent enemy, RendererState[] renderers)
        {
            Enemy = enemy;
            _renderers = renderers;
        }

        public EnemyAgent Enemy { get; }

        public static ShadowVisualState Capture(EnemyAgent enemy)
        {
            Renderer[] renderers = enemy.GetComponentsInChildren<Renderer>(true);
            RendererState[] states = new RendererState[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                // A renderer that is already missing at capture is recorded as disabled with
                // shadows on, and Apply and Restore skip it.
                states[i] = new RendererState(renderers[i], renderers[i] != null && renderers[i].enabled, renderers[i] != null ? renderers[i].shadowCastingMode : ShadowCastingMode.On);
            }

            return new ShadowVisualState(enemy, states);
        }

        public void Apply(bool visible)
        {
            // The last applied state is cached, so repeated calls with the same visibility cost
            // nothing. Restore clears the cache so a later Apply works again.
            if (_visible == visible)
            {
                return;
            }

            foreach (RendererState state in _renderers)
            {
                Renderer renderer = state.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                // The captured enabled flag is reapplied on every switch, so a renderer that the
                // game turned off after capture is turned back on.
                if (renderer.enabled != state.Enabled)
                {
                    renderer.enabled = state.Enabled;
                }

                ShadowCastingMode desired = visible ? state.ShadowMode : ShadowCastingMode.ShadowsOnly;
                if (renderer.shadowCastingMode != desired)
                {
                    renderer.shadowCastingMode = desired;
                }
            }

            _visible = visible;
        }

        public void Restore()
        {
            foreach (RendererState state in _renderers)
            {
                Renderer renderer = state.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                if (renderer.enabled != state.Enabled)
                {
                    renderer.enabled = state.Enabled;
                }

                if (renderer.shadowCastingMode != state.ShadowMode)
                {
                    renderer.shadowCastingMode = state.ShadowMode;
                }
            }

            _visible = null;
        }
    }

    private readonly struct RendererState
    {
        public RendererState(Renderer renderer, bool enabled, ShadowCastingMode shadowMode)
        {
            Renderer = renderer;
            Enabled = enabled;
            ShadowMode = shadowMode;
        }

        public Renderer Renderer { get; }

        public bool Enabled { get; }

        public ShadowCastingMode ShadowMode { get; }
    }

    /// <summary>
    /// Returns the enemy's ant state and creates it if needed. When the synced key becomes known
    /// later, a state stored under the local key moves to the synced key. If both exist, the
    /// aliased state's glow is undone and it is dropped.
    /// </summary>
    private static AntColonyState EnsureAntState(EnemyAgent enemy, ulong enemyId)
    {
        ulong localEnemyId = enemy != null ? RogueGameplayRuntime.GetEnemyKey(enemy) : 0;
        if (localEnemyId != 0 && enemyId != 0 && localEnemyId != enemyId && AntColonyStates.TryGetValue(localEnemyId, out AntColonyState aliasedState))
        {
            AntColonyStates.Remove(localEnemyId);
            if (!AntColonyStates.ContainsKey(enemyId))
            {
                AntColonyStates[enemyId] = aliasedState;
            }
            else
            {
                aliasedState.RestoreGlow();
            }
        }

        if (AntColonyStates.TryGetValue(enemyId, out AntColonyState existing))
        {
            existing.Enemy = enemy ?? existing.Enemy;
            return existing;
        }

        // Salt 41 keeps this roll independent of the Paranoia roll, which uses salt 23, for the
        // same enemy.
        bool special = RollStable(enemyId, 41, AntColonySpecialChance);
        AntColonyState state = new AntColonyState(enemy, special);
        AntColonyStates[enemyId] = state;
        if (special && enemy != null)
        {
            ApplyAntGlow(enemy, state);
        }

        return state;
    }

    /// <summary>
    /// Scans every ant state for a living special, other than this enemy, within the aura radius.
    /// The scan is linear in the number of tracked enemies.
    /// </summary>
    private static bool IsNearLivingAntSpecial(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        float radiusSq = AntColonyAuraRadius * AntColonyAuraRadius;
        foreach (AntColonyState state in AntColonyStates.Values)
        {
            if (!state.IsSpecial || state.Enemy == null || state.Enemy == enemy || !RogueGameplayRuntime.IsEnemyAlive(state.Enemy))
            {
                continue;
            }

            if ((state.Enemy.Position - enemy.Position).sqrMagnitude <= radiusSq)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Full health means within 0.01 of the maximum. Dead enemies, or enemies with no maximum
    /// health, never count.
    /// </summary>
    private static bool IsEnemyAtFullHealth(EnemyAgent enemy)
    {
        try
        {
            Dam_EnemyDamageBase damage = enemy?.Damage;
            if (damage == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                return false;
            }

            float max = Mathf.Max(0f, damage.HealthMax);
            if (max <= 0.01f)
            {
                return false;
            }

            return damage.Health >= max - 0.01f;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("SedimentCarapaceHealthRead", $"[SedimentCarapace] Failed to read enemy health: {ex.Message}", 4f);
            return false;
        }
    }

    /// <summary>
    /// The original materials are captured only the first time. Reapplying therefore does not
    /// capture the glow material as if it were the original.
    /// </summary>
    private static void ApplyAntGlow(EnemyAgent enemy, AntColonyState state)
    {
        try
        {
            state.GlowVisual ??= AntGlowVisualState.Capture(enemy);
            state.GlowVisual.Apply(GetAntGlowMaterial());
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("AntColonyGlow", $"[AntColony] Failed to apply green glow: {ex.Message}", 4f);
        }
    }

    /// <summary>
    /// Security doors, bulkhead pairs and checkpoint doors are left out. A failed check also
    /// excludes the door.
    /// </summary>
    private static bool IsRottenInfrastructureDoorEligible(iLG_Door_Core core)
    {
        try
        {
            return core != null &&
                core.DoorType != eLG_DoorType.Security_Door &&
                core.DoorType != eLG_DoorType.Bulkhead_DoorPair &&
                !core.IsCheckpointDoor;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("RottenInfrastructureDoorCheck", $"[RottenInfrastructure] Weak door eligibility check failed: {ex.Message}", 4f);
            return false;
        }
    }

    /// <summary>
    /// A mutable struct. Only NextTickAt changes after construction, and the radius and rate are
    /// floored in the constructor.
    /// </summary>
    private struct PoisonCloudState
    {
        public PoisonCloudState(Vector3 position, float radius, float infectionPerSecond, float expiresAt, float nextTickAt, GameObject visual, string sourceTag)
        {
            Position = position;
            Radius = Mathf.Max(0.1f, radius);
            InfectionPerSecond = Mathf.Max(0f, infectionPerSecond);
            ExpiresAt = expiresAt;
            NextTickAt = nextTickAt;
            Visual = visual;
            SourceTag = sourceTag;
        }

        public Vector3 Position { get; }

        public float Radius { get; }

        public float InfectionPerSecond { get; }

        public float ExpiresAt { get; }

        public float NextTickAt { get; set; }

        public GameObject Visual { get; }

        public string SourceTag { get; }

        public void DestroyVisual()
        {
            if (Visual != null)
            {
                KrpTransientVisualRuntime.ReleaseOrDestroy(Visual);
            }
        }
    }

    /// <summary>
    /// A class, so the tick can change the fields in place through the dictionary's reference.
    /// </summary>
    private sealed class FleshCravingPullState
    {
        public PlayerAgent Player { get; set; }

        public EnemyAgent Enemy { get; set; }

        public float RemainingMeters { get; set; }

        public float LastMoveAt { get; set; }

        public float NextMoveAt { get; set; }
    }

    private sealed class FleshCravingProtectionState
    {
        public float ImmunityUntil { get; set; }

        public List<float> RecentMoves { get; } = new();
    }

    /// <summary>
    /// The special flag is fixed when the state is created. Enemy may be replaced when the same key
    /// is seen with a fresh agent.
    /// </summary>
    private sealed class AntColonyState
    {
        public AntColonyState(EnemyAgent enemy, bool isSpecial)
        {
            Enemy = enemy;
            IsSpecial = isSpecial;
        }

        public EnemyAgent Enemy { get; set; }

        public bool IsSpecial { get; }

        public AntGlowVisualState GlowVisual { get; set; }

        public void RestoreGlow()
        {
            GlowVisual?.Restore();
            GlowVisual = null;
        }
    }

    /// <summary>
    /// Apply fills every material slot of each renderer with the glow material. Restore puts back
    /// the captured arrays, but only for renderers that had materials when they were captured.
    /// </summary>
    private sealed class AntGlowVisualState
    {
        private readonly AntGlowRendererState[] _renderers;

        private AntGlowVisualState(AntGlowRendererState[] renderers)
        {
            _renderers = renderers;
        }

        public static AntGlowVisualState Capture(EnemyAgent enemy)
        {
            Renderer[] renderers = enemy.GetComponentsInChildren<Renderer>(true);
            AntGlowRendererState[] states = new AntGlowRendererState[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                states[i] = new AntGlowRendererState(renderer, renderer != null ? CaptureSharedMaterials(renderer) : Array.Empty<Material>());
            }

            return new AntGlowVisualState(states);
        }

        public void Apply(Material material)
        {
            foreach (AntGlowRendererState state in _renderers)
            {
                if (state.Renderer == null)
                {
                    continue;
                }

                // A renderer with no captured materials still gets one glow slot.
                int count = state.SharedMaterials.Length > 0 ? state.SharedMaterials.Length : 1;
                state.Renderer.sharedMaterials = (Il2CppReferenceArray<Material>)CreateRepeatedMaterialArray(count, material);
            }
        }

        public void Restore()
        {
            foreach (AntGlowRendererState state in _renderers)
            {
                if (state.Renderer != null && state.SharedMaterials.Length > 0)
                {
                    state.Renderer.sharedMaterials = (Il2CppReferenceArray<Material>)state.SharedMaterials;
                }
            }
        }
    }

    private readonly struct AntGlowRendererState
    {
        public AntGlowRendererState(Renderer renderer, Material[] sharedMaterials)
        {
            Renderer = renderer;
            SharedMaterials = sharedMaterials;
        }

        public Renderer Renderer { get; }

        public Material[] SharedMaterials { get; }
    }

    /// <summary>
    /// The array holds between 1 and 16 slots, so renderers with more than 16 materials get only 16
    /// glow slots.
    /// </summary>
    private static Material[] CreateRepeatedMaterialArray(int count, Material material)
    {
        Material[] values = new Material[Mathf.Clamp(count, 1, 16)];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = material;
        }

        return values;
    }

    /// <summary>
    /// Copies the IL2CPP array into a managed array, so the originals can still be put back after
    /// the renderer's array has been replaced.
    /// </summary>
    private static Material[] CaptureSharedMaterials(Renderer renderer)
    {
        try
        {
            Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                return Array.Empty<Material>();
            }

            Material[] result = new Material[(int)materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                result[i] = materials[i];
            }

            return result;
        }
        catch
        {
            return Array.Empty<Material>();
        }
    }

    /// <summary>
    /// Creates the glow material on first use, trying the shaders in order. Emission is set only
    /// when the chosen shader has that property.
    /// </summary>
    private static Material GetAntGlowMaterial()
    {
        if (_antGlowMaterial != null)
        {
            return _antGlowMaterial;
        }

        _antGlowMaterial = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard"))
        {
            color = new Color(0.10f, 1f, 0.22f, 0.82f)
        };
        if (_antGlowMaterial.HasProperty("_EmissionColor"))
        {
            _antGlowMaterial.SetColor("_EmissionColor", new Color(0.10f, 1f, 0.22f, 1f) * 2.5f);
        }

        return _antGlowMaterial;
    }

    /// <summary>
    /// Removes ant state under every key it may be stored under: the resolved key, the passed id
    /// and the local key. It also drops the synced-key mapping, so a new enemy with a reused local
    /// key starts clean.
    /// </summary>
    private static void RemoveAntState(EnemyAgent enemy, ulong enemyId)
    {
        ulong stableEnemyId = ResolveAntEnemyKey(enemy, enemyId);
        RemoveAntStateByKey(stableEnemyId);
        if (enemyId != stableEnemyId)
        {
            RemoveAntStateByKey(enemyId);
        }

        if (enemy != null)
        {
            ulong localEnemyId = RogueGameplayRuntime.GetEnemyKey(enemy);
            RemoveAntStateByKey(localEnemyId);
            SyncedEnemyKeysByLocalEnemy.Remove(localEnemyId);
        }
        else if (enemyId != 0)
        {
            SyncedEnemyKeysByLocalEnemy.Remove(enemyId);
        }
    }

    private static void RemoveAntStateByKey(ulong enemyId)
    {
        if (enemyId == 0)
        {
            return;
        }

        if (AntColonyStates.TryGetValue(enemyId, out AntColonyState state))
        {
            state.RestoreGlow();
        }

        AntColonyStates.Remove(enemyId);
    }

    private static void RestoreAntGlowVisuals()
    {
        foreach (AntColonyState state in AntColonyStates.Values)
        {
            state.RestoreGlow();
        }

        AntColonyStates.Clear();
    }

    /// <summary>
    /// Counts an enemy as attacking when it is attacking or charging, or when its state name
    /// contains Attack or Melee. Without locomotion, having a target is enough. Errors mean not
    /// attacking.
    /// </summary>
    private static bool IsEnemyAttacking(EnemyAgent enemy)
    {
        try
        {
            EnemyLocomotion locomotion = enemy.Locomotion;
            if (locomotion == null)
            {
                return enemy.HasValidTarget();
            }

            if (locomotion.IsAttacking() || locomotion.IsChargingAttack())
            {
                return true;
            }

            string state = locomotion.CurrentStateEnum.ToString();
            return state.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 || state.IndexOf("Melee", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The dispatch flag is set around the call and cleared in finally, so the suppression check
    /// lets this event through and goes back to normal even when the call throws.
    /// </summary>
    private static void TryExecuteAllLightsOff()
    {
        try
        {
            _blackoutDispatching = true;
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                new WardenObjectiveEventData
                {
                    Type = eWardenObjectiveEventType.AllLightsOff,
                    Trigger = eWardenObjectiveEventTrigger.None,
                    Delay = 0f,
                    Duration = 0f
                },
                eWardenObjectiveEventTrigger.None,
                true,
                0f);
            RogueLogger.InfoRateLimited("TotalBlackoutAttempt", "[TotalBlackout] Reissued AllLightsOff WardenObjective event.", 4f);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("TotalBlackoutFailed", $"[TotalBlackout] Failed to reissue AllLightsOff: {ex.Message}", 5f);
        }
        finally
        {
            _blackoutDispatching = false;
        }
    }

    /// <summary>
    /// AllLightsOn and ChangeAllLightColors always count as lights-on. The zone light events count
    /// only when their Enabled member reads true.
    /// </summary>
    private static bool IsLightsOnEvent(object eventData)
    {
        if (!TryReadMember(eventData, "Type", out object value) || value == null)
        {
            return false;
        }

        eWardenObjectiveEventType type = (eWardenObjectiveEventType)Convert.ToInt32(value);
        if (type == eWardenObjectiveEventType.AllLightsOn || type == eWardenObjectiveEventType.ChangeAllLightColors)
        {
            return true;
        }

        if (type == eWardenObjectiveEventType.LightsInZone || type == eWardenObjectiveEventType.LightsInZoneToggle)
        {
            return TryReadMember(eventData, "Enabled", out object enabled) &&
                enabled is bool flag &&
                flag;
        }

        return false;
    }

    /// <summary>
    /// The ray's owner is used first, and the weapon's owner is the fallback.
    /// </summary>
    private static PlayerAgent ResolveWeaponOwner(Weapon weapon, Agent owner)
    {
        if (owner is PlayerAgent playerAgent)
        {
            return playerAgent;
        }

        return weapon != null ? weapon.Owner : null;
    }

    /// <summary>
    /// The origin is chosen from the camera position, then the given origin, then the fire
    /// position, then the player position. Vectors that are almost zero count as missing.
    /// </summary>
    private static Vector3 ResolveRayOrigin(PlayerAgent owner, Weapon.WeaponHitData data, Vector3 originPos)
    {
        FPSCamera camera = owner.FPSCamera;
        if (camera != null && camera.Position.sqrMagnitude > 0.001f)
        {
            return camera.Position;
        }

        if (originPos.sqrMagnitude > 0.001f)
        {
            return originPos;
        }

        return data.fireAtPos.sqrMagnitude > 0.001f ? data.fireAtPos : owner.Position;
    }

    /// <summary>
    /// The direction is chosen from the ray's own fire direction, then the camera's ray direction,
    /// then the player's forward vector.
    /// </summary>
    private static Vector3 ResolveRayDirection(PlayerAgent owner, Weapon.WeaponHitData data)
    {
        if (data.hasFireDir && data.fireDir.sqrMagnitude > 0.001f)
        {
            return data.fireDir.normalized;
        }

        FPSCamera camera = owner.FPSCamera;
        if (camera != null && camera.CameraRayDir.sqrMagnitude > 0.001f)
        {
            return camera.CameraRayDir.normalized;
        }

        return owner.transform.forward;
    }

    /// <summary>
    /// Sphere-casts against enemy layers and keeps the nearest living enemy that has a clear line
    /// from the ray. Where possible it uses an exact ray hit on the enemy's colliders, and
    /// otherwise the sphere hit distance plus the radius.
    /// </summary>
    private static bool TryFindRussianEquipmentSphereHit(PlayerAgent owner, Ray ray, float maxDistance, out RaycastHit bestHit, out float bestDistance)
    {
        bestHit = default;
        bestDistance = float.MaxValue;
        bool found = false;

        int enemyMask = GetRussianEquipmentEnemyMask();
        if (enemyMask == 0)
        {
            enemyMask = ~0;
        }

        int hitCount = Physics.SphereCastNonAlloc(
            ray,
            RussianEquipmentBulletRadius,
            RussianEquipmentHits,
            maxDistance,
            enemyMask,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hitCount && i < RussianEquipmentHits.Length; i++)
        {
            RaycastHit hit = RussianEquipmentHits[i];
            if (hit.collider == null || hit.distance < 0.001f)
            {
                continue;
            }

            if (!TryResolveRussianEquipmentEnemy(hit.collider, out EnemyAgent enemy) || enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy))
            {
                continue;
            }

            if (!CanRussianEquipmentReachEnemy(ray, maxDistance, hit))
            {
                continue;
            }

            RaycastHit bestEnemyHit = hit;
            // For example, a sphere hit at 10 m with a 0.15 m radius is ranked at 10.15 m unless
            // an exact ray hit on the enemy is found.
            float enemyDistance = Mathf.Min(maxDistance, hit.distance + RussianEquipmentBulletRadius);
            if (TryGetRussianEquipmentDirectEnemyHit(enemy, ray, maxDistance, out RaycastHit directHit))
            {
                bestEnemyHit = directHit;
                enemyDistance = directHit.distance;
            }
            else
            {
                bestEnemyHit.distance = enemyDistance;
            }

            if (enemyDistance >= bestDistance)
            {
                continue;
            }

            bestHit = bestEnemyHit;
            bestDistance = enemyDistance;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Casts the exact ray against each enabled damageable collider of the enemy and returns the
    /// closest hit, so the redirect aims at a hittable part when the ray already passes through
    /// one.
    /// </summary>
    private static bool TryGetRussianEquipmentDirectEnemyHit(EnemyAgent enemy, Ray ray, float maxDistance, out RaycastHit bestHit)
    {
        bestHit = default;
        float bestDistance = float.MaxValue;
        bool found = false;

        try
        {
            Collider[] colliders = enemy.GetComponentsInChildren<Collider>();
            foreach (Collider collider in colliders)
            {
                if (!IsRussianEquipmentDamageCollider(collider) || !collider.Raycast(ray, out RaycastHit hit, maxDistance) || hit.distance >= bestDistance)
                {
                    continue;
                }

                bestHit = hit;
                bestDistance = hit.distance;
                found = true;
            }
        }
        catch
        {
            return false;
        }

        return found;
    }

    /// <summary>
    /// Draws a line from the ray point at the hit distance to the contact point. The enemy is
    /// reachable unless something else blocks that line, where a blocker on the same object or the
    /// same enemy does not count.
    /// </summary>
    private static bool CanRussianEquipmentReachEnemy(Ray ray, float maxDistance, RaycastHit enemyHit)
    {
        int worldMask = GetRussianEquipmentWorldMask();
        if (worldMask == 0 || enemyHit.collider == null)
        {
            return true;
        }

        Vector3 from = ray.origin + ray.direction * Mathf.Clamp(enemyHit.distance, 0f, maxDistance);
        Vector3 to = enemyHit.point.sqrMagnitude > 0.001f ? enemyHit.point : enemyHit.collider.bounds.center;
        if (!Physics.Linecast(from, to, out RaycastHit blocker, worldMask, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        if (blocker.collider == null)
        {
            return true;
        }

        if (blocker.collider.gameObject == enemyHit.collider.gameObject)
        {
            return true;
        }

        if (TryResolveRussianEquipmentEnemy(blocker.collider, out EnemyAgent blockerEnemy) &&
            TryResolveRussianEquipmentEnemy(enemyHit.collider, out EnemyAgent hitEnemy) &&
            blockerEnemy != null &&
            hitEnemy != null &&
            RogueGameplayRuntime.GetEnemyKey(blockerEnemy) == RogueGameplayRuntime.GetEnemyKey(hitEnemy))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shortens the search to the first world obstacle on the ray, floored at 0.01 m, or keeps the
    /// full range when nothing is hit or the layers are missing.
    /// </summary>
    private static float GetRussianEquipmentWorldLimitedDistance(Ray ray, float maxDistance)
    {
        int worldMask = GetRussianEquipmentWorldMask();
        if (worldMask == 0)
        {
            return maxDistance;
        }

        return Physics.Raycast(ray, out RaycastHit hit, maxDistance, worldMask, QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0.01f, hit.distance)
            : maxDistance;
    }

    /// <summary>
    /// Tries, in order: the damageable on the collider material or the collider, its base
    /// damageable's agent, and finally a parent EnemyAgent.
    /// </summary>
    private static bool TryResolveRussianEquipmentEnemy(Collider collider, out EnemyAgent enemy)
    {
        enemy = null;
        if (collider == null)
        {
            return false;
        }

        try
        {
            IDamageable root = collider.GetComponent<ColliderMaterial>()?.Damageable ?? collider.GetComponent<IDamageable>();
            IDamageable baseDamage = root?.GetBaseDamagable();
            Agent agent = baseDamage?.GetBaseAgent() ?? root?.GetBaseAgent();
            enemy = agent as EnemyAgent ?? collider.GetComponentInParent<EnemyAgent>();
            return enemy != null;
        }
        catch
        {
            enemy = collider.GetComponentInParent<EnemyAgent>();
            return enemy != null;
        }
    }

    /// <summary>
    /// Counts a collider as hittable when it is enabled and has a damageable, either directly or
    /// through its collider material.
    /// </summary>
    private static bool IsRussianEquipmentDamageCollider(Collider collider)
    {
        if (collider == null || !collider.enabled)
        {
            return false;
        }

        try
        {
            if (collider.GetComponent<IDamageable>() != null)
            {
                return true;
            }

            ColliderMaterial colliderMaterial = collider.GetComponent<ColliderMaterial>();
            return colliderMaterial != null && colliderMaterial.Damageable != null;
        }
        catch
        {
            return false;
        }
    }

    private static int GetRussianEquipmentEnemyMask()
    {
        // When neither layer name exists, every layer is used so the cast still finds enemies.
        int mask = LayerMask.GetMask("EnemyDamagable", "Dynamic");
        return mask == 0 ? ~0 : mask;
    }

    private static int GetRussianEquipmentWorldMask()
    {
        return LayerMask.GetMask(
            "Default",
            "Default_NoGraph",
            "Default_BlockGraph",
            "Dynamic",
            "ProjectileBlocker");
    }

    /// <summary>
    /// Reads a member and converts it to float. A missing member or a failed conversion returns
    /// false.
    /// </summary>
    private static bool TryReadFloatMember(object target, string name, out float value)
    {
        value = 0f;
        if (!TryReadMember(target, name, out object raw) || raw == null)
        {
            return false;
        }

        try
        {
            value = Convert.ToSingle(raw);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up a property first and then a field, caching the result per type and name. A value of
    /// null counts as not found.
    /// </summary>
    private static bool TryReadMember(object target, string name, out object value)
    {
        value = null;
        if (target == null)
        {
            return false;
        }

        string cacheKey = target.GetType().FullName + "." + name;
        if (!CachedMembers.TryGetValue(cacheKey, out MemberInfo member))
        {
            member = (MemberInfo)target.GetType().GetProperty(name, InstanceFlags) ?? target.GetType().GetField(name, InstanceFlags);
            CachedMembers[cacheKey] = member;
        }

        try
        {
            value = member switch
            {
                PropertyInfo property => property.GetValue(target),
                FieldInfo field => field.GetValue(target),
                _ => null
            };

            return value != null;
        }
        catch
        {
            return false;
        }
    }

    private static object ParseEnumValue(Type enumType, string name, object fallback)
    {
        try
        {
            return Enum.Parse(enumType, name, true);
        }
        catch
        {
            return fallback;
        }
    }

    private static bool InvokeMember(object target, string methodName, params object[] args)
    {
        try
        {
            MethodInfo method = target.GetType().GetMethod(methodName, InstanceFlags);
            if (method == null)
            {
                return false;
            }

            method.Invoke(target, args);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the same yes or no for a given id and salt on every call. Id and salt are mixed, the
    /// low 16 bits are kept and divided by 65535. At chance 0.2, values up to 13107 pass. Id zero
    /// falls back to a fresh random roll each time.
    /// </summary>
    private static bool RollStable(ulong id, int salt, float chance)
    {
        if (id == 0)
        {
            return UnityEngine.Random.value <= chance;
        }

        ulong x = id + (unchecked((ulong)salt) * 2654435761UL);
        x = (x ^ (x >> 33)) * 18397679294719823053UL;
        ulong value = (x ^ (x >> 33)) & 0xffff;
        return value / 65535f <= chance;
    }

    /// <summary>
    /// Matches names that contain flare or glow, or any id token. Configured tokens replace the
    /// default ones entirely.
    /// </summary>
    private static bool IsSpriteHealingFlareName(string text)
    {
        if (text.IndexOf("flare", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (SpriteHealingFlareIdTokens.Count > 0)
        {
            foreach (string token in SpriteHealingFlareIdTokens)
            {
                if (!string.IsNullOrWhiteSpace(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }
        else
        {
            foreach (string token in DefaultSpriteHealingFlareIdTokens)
            {
                if (!string.IsNullOrWhiteSpace(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The host and sender checks and the local id come from RogueEventSync, so this code and that
    /// event sync agree on who the host is.
    /// </summary>
    private static bool IsHostAuthority()
    {
        return RogueEventSync.IsHostAuthority();
    }

    private static bool IsFromCurrentHost(ulong sender)
    {
        return RogueEventSync.IsFromCurrentHost(sender);
    }

    private static ulong GetLocalLookup()
    {
        return RogueEventSync.GetLocalLookup();
    }
}
