/*
 * Implements card effects for the C-Foam launcher (the GlueGun type) and the mine deployer as
 * static hooks that share state in the partial class. For foam, the launcher's spread is rescaled
 * from values captured once per gun instance, and the burst delay is shortened. Free burst shots
 * are counted per ammo-storage pointer and later taken off class-ammo spending. Friendly foam hits
 * can grant temporary health. Each projectile's owner is resolved in order through reflected
 * members, a sync-ID cache, then the local player. The mine hooks arm static settings, roll
 * firearm-triggered explosions, chain detonations onto tagged enemies, and manage multi-mine
 * placement snapshots, layout mode and previews; re-entrancy flags keep nested explosions from
 * retriggering.
 */
using System;
using System.Collections.Generic;
using Agents;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using GameData;
using QualeTra.Core;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class ToolCardRuntime
{
    /// <summary>
    /// Setup hook for a launcher. It only acts when the card is armed and the gun's owner (or the
    /// local player, for an ownerless gun) holds it. Failures are logged rather than thrown, so the
    /// launcher setup that follows still runs.
    /// </summary>
    public static void OnGlueGunSetup(GlueGun gun)
    {
        if (!UltimateFoamLauncherActive || gun == null || !IsUltimateFoamCardOwner(gun))
        {
            return;
        }

        try
        {
            ApplyUltimateFoamLauncherToGun(gun);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[UltimateFoamLauncher] Failed to tune C-Foam launcher setup fields.", ex);
        }
    }

    /// <summary>
    /// Burst hook. shotCount only gates the call here and is never changed. The delay between shots
    /// is divided by the projectile multiplier, floored at 1. For example, a 0.3s delay with a
    /// multiplier of 3 becomes 0.1s; a multiplier of 0.5 leaves the delay as it was. Unlike the
    /// setup hook, exceptions from the spread retune are not caught.
    /// </summary>
    public static void ModifyGlueGunBurst(GlueGun gun, ref int shotCount, ref float shotDelay)
    {
        if (!UltimateFoamLauncherActive || shotCount <= 0 || gun == null || !IsUltimateFoamCardOwner(gun))
        {
            return;
        }

        ApplyUltimateFoamLauncherToGun(gun);
        shotDelay = Mathf.Max(0f, shotDelay / Mathf.Max(1f, UltimateFoamLauncherProjectileMultiplier));
    }

    /// <summary>
    /// Integer-count ammo hook. It only handles spending (negative counts) of class ammo on the
    /// local backpack while a foam launcher is wielded. Pending free shots, keyed by the storage's
    /// native pointer, cancel spent bullets one for one.
    /// </summary>
    public static void DiscountUltimateFoamBulletSpend(PlayerAmmoStorage storage, Player.AmmoType ammoType, ref int bulletCount)
    {
        if (!UltimateFoamLauncherActive || storage == null || ammoType != Player.AmmoType.Class || bulletCount >= 0 || !IsCurrentFoamLauncherStorage(storage))
        {
            return;
        }

        var key = storage.Pointer;
        if (!UltimateFoamBulletSpendOffsets.TryGetValue(key, out var offset) || offset <= 0)
        {
            return;
        }

        // Example: bulletCount -3 with 2 pending gives a rebate of 2. The spend becomes -1, and
        // the entry is removed because nothing remains.
        var rebate = Mathf.Min(-bulletCount, offset);
        bulletCount += rebate;
        offset -= rebate;
        if (offset > 0)
        {
            UltimateFoamBulletSpendOffsets[key] = offset;
        }
        else
        {
            UltimateFoamBulletSpendOffsets.Remove(key);
        }
    }

    /// <summary>
    /// Float ammo hook. Converts pending free shots into an ammo allowance of CostOfBullet per
    /// shot, drawn from the same offset table as the bullet-count hook.
    /// </summary>
    public static void DiscountUltimateFoamAmmoSpend(PlayerAmmoStorage storage, Player.AmmoType ammoType, ref float delta)
    {
        if (!UltimateFoamLauncherActive || storage == null || ammoType != Player.AmmoType.Class || delta >= 0f || !IsCurrentFoamLauncherStorage(storage))
        {
            return;
        }

        var key = storage.Pointer;
        if (!UltimateFoamBulletSpendOffsets.TryGetValue(key, out var offset) || offset <= 0)
        {
            return;
        }

        var classAmmo = storage.ClassAmmo;
        // The cost is floored at 0.0001, so the divisions below never divide by zero. A missing
        // ClassAmmo counts as a cost of 1 per shot.
        var foamCost = Mathf.Max(0.0001f, classAmmo?.CostOfBullet ?? 1f);
        var spend = -delta;
        var freeAmmo = foamCost * offset;
        // A spend that fits the allowance (with a small float tolerance) is fully cancelled and
        // charges whole shots. Example: cost 0.5, 3 pending, delta -1.0 charges ceil(2)=2 shots,
        // leaving 1. A larger spend only loses the allowance: delta -2.0 becomes -0.5, and the
        // offset drops to 0.
        if (spend <= freeAmmo + 0.0001f)
        {
            var rebateShots = Mathf.Clamp(Mathf.CeilToInt(spend / foamCost), 1, offset);
            delta = 0f;
            offset -= rebateShots;
        }
        else
        {
            delta += freeAmmo;
            offset = 0;
        }

        if (offset > 0)
        {
            UltimateFoamBulletSpendOffsets[key] = offset;
        }
        else
        {
            UltimateFoamBulletSpendOffsets.Remove(key);
        }
    }

    /// <summary>
    /// Called when foam hits something. It records the owner first, even when the card is off, so
    /// later sync-ID lookups can find it. It returns true only when a living player target received
    /// temp health. In that case the projectile is destroyed, and a failed destroy is only logged;
    /// the temp health is kept.
    /// </summary>
    public static bool TryApplyNanoProtection(GlueGunProjectile projectile, Collider? collider, Vector3? hitPoint = null)
    {
        RememberFoamProjectileOwner(projectile);
        if (!NanoProtectionActive || projectile == null)
        {
            return false;
        }

        var sourcePlayer = ResolveFoamProjectileOwner(projectile);
        if (!IsCardOwner("NanoProtection", sourcePlayer))
        {
            return false;
        }

        var target = ResolveNanoProtectionTarget(collider, hitPoint);
        if (target == null || !target.Alive)
        {
            return false;
        }

        TempHealthRuntime.AddTempHealth(target, NanoProtectionTempHealth, NanoProtectionMaxTempHealth, 0f);
        try
        {
            projectile.SyncDestroy();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[NanoProtection] Failed to consume friendly foam projectile.", ex);
        }

        // The log key includes the target's player ID, so each player's messages are rate-limited
        // separately.
        RogueLogger.InfoRateLimited(
            $"NanoProtection:{RogueGameplayRuntime.GetPlayerId(target)}",
            $"[NanoProtection] Friendly foam granted {NanoProtectionTempHealth:0.#} temp health.",
            0.5f);
        return true;
    }

    /// <summary>
    /// Caches projectile SyncID → owner player ID for IsFoamSyncCardOwner. Owner resolution falls
    /// back to the local player, so an unidentified projectile is recorded as the local player's.
    /// Projectiles with a zero owner ID or zero SyncID are skipped, and any exception is swallowed.
    /// </summary>
    public static void RememberFoamProjectileOwner(GlueGunProjectile projectile)
    {
        if (projectile == null)
        {
            return;
        }

        var owner = ResolveFoamProjectileOwner(projectile);
        var ownerId = owner == null ? 0UL : RogueGameplayRuntime.GetPlayerId(owner);
        if (ownerId == 0UL)
        {
            return;
        }

        try
        {
            var syncId = projectile.SyncID;
            if (syncId == 0U)
            {
                return;
            }

            // The cache is not pruned entry by entry: once it holds more than 512 entries it is
            // emptied entirely, then the current projectile is added.
            if (FoamProjectileOwnersBySyncId.Count > 512)
            {
                FoamProjectileOwnersBySyncId.Clear();
            }

            FoamProjectileOwnersBySyncId[syncId] = ownerId;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks card ownership for a live projectile, and caches its owner on the way.
    /// </summary>
    public static bool IsFoamProjectileCardOwner(string effectType, GlueGunProjectile projectile)
    {
        if (projectile == null)
        {
            return false;
        }

        RememberFoamProjectileOwner(projectile);
        var owner = ResolveFoamProjectileOwner(projectile);
        return IsCardOwner(effectType, owner);
    }

    /// <summary>
    /// Lookup by sync ID alone. It returns false unless RememberFoamProjectileOwner has already
    /// cached a nonzero owner for that ID, and it has not been cleared since.
    /// </summary>
    public static bool IsFoamSyncCardOwner(string effectType, uint syncId)
    {
        if (syncId == 0U || !FoamProjectileOwnersBySyncId.TryGetValue(syncId, out var ownerId) || ownerId == 0UL)
        {
            return false;
        }

        return RogueGameplayRuntime.IsLocalCardEffectOwner(effectType, ownerId);
    }

    /// <summary>
    /// Passes the storage on to the foam-readiness logic, along with whether the local player
    /// currently owns that card.
    /// </summary>
    public static void OnAmmoStorageSetup(PlayerAmmoStorage? storage, Player.AmmoType ammoType)
    {
        FoamReadinessRuntime.OnAmmoStorageSetup(storage, ammoType, IsCardOwner("FoamReadiness", RogueGameplayRuntime.TryGetLocalPlayer()));
    }

    /// <summary>
    /// True only when the storage is the local backpack's storage, matched by native pointer. Then,
    /// if the tool-profession runtime reports a nonzero category, that category alone decides.
    /// Otherwise the local player must be wielding the GearClass slot with an item that casts to
    /// GlueGun. Any exception counts as not a launcher.
    /// </summary>
    private static bool IsCurrentFoamLauncherStorage(PlayerAmmoStorage storage)
    {
        if (storage == null)
        {
            return false;
        }

        try
        {
            var currentStorage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (currentStorage == null || currentStorage.Pointer != storage.Pointer)
            {
                return false;
            }

            var wieldedCategory = RogueToolProfessionRuntime.CurrentToolCategory;
            if (wieldedCategory != 0)
            {
                return RogueToolProfessionRuntime.IsFoamLauncherCategory(wieldedCategory);
            }

            var player = RogueGameplayRuntime.TryGetLocalPlayer();
            return player != null
                && player.Inventory?.WieldedSlot == InventorySlot.GearClass
                && player.FPItemHolder?.WieldedItem?.TryCast<GlueGun>() != null;
        }
        catch
        {
            return false;
        }
    }

    private static PlayerAgent? ResolveFoamProjectileOwner(GlueGunProjectile projectile)
    {
        if (projectile == null)
        {
            return null;
        }

        // Tries each reflected member name in order; the first member value that maps to a player
        // wins.
        foreach (var memberName in FoamProjectileOwnerMemberNames)
        {
            if (TryReadObjectMember(projectile, memberName, out var value) && value != null &&
                TryResolvePlayerFromObject(value, out var player))
            {
                return player;
            }
        }

        // Second source is the sync-ID cache, and a cached owner must still be a known player. The
        // lookup is inside try because reading SyncID can throw.
        try
        {
            var syncId = projectile.SyncID;
            if (syncId != 0U && FoamProjectileOwnersBySyncId.TryGetValue(syncId, out var ownerId) &&
                RogueGameplayRuntime.TryGetKnownPlayerPublic(ownerId, out var cachedPlayer) &&
                cachedPlayer != null)
            {
                RogueGameplayRuntime.RegisterPlayer(cachedPlayer);
                return cachedPlayer;
            }
        }
        catch
        {
        }

        // Last resort is the local player. The result is therefore null only when no local player
        // exists.
        var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
        if (localPlayer != null)
        {
            RogueGameplayRuntime.RegisterPlayer(localPlayer);
        }

        return localPlayer;
    }

    /// <summary>
    /// Reads a public or non-public instance field by name, or else a property without index
    /// parameters. It returns true only for a non-null value. The field is checked before the
    /// property, and reflection errors yield false.
    /// </summary>
    private static bool TryReadObjectMember(object source, string memberName, out object? value)
    {
        value = null;
        if (source == null || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        try
        {
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            var type = source.GetType();
            var field = type.GetField(memberName, flags);
            if (field != null)
            {
                value = field.GetValue(source);
                return value != null;
            }

            var property = type.GetProperty(memberName, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(source);
                return value != null;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Maps a member value to its player by checking, in order: a player, a player damage base, a
    /// first-person item holder, an equippable item (via ResolveItemOwner), then a GlueGun with an
    /// owner. Each match registers the player, except the equippable case, which leaves that to
    /// ResolveItemOwner.
    /// </summary>
    private static bool TryResolvePlayerFromObject(object value, out PlayerAgent? owner)
    {
        owner = null;
        try
        {
            if (value is PlayerAgent directPlayer)
            {
                RogueGameplayRuntime.RegisterPlayer(directPlayer);
                owner = directPlayer;
                return true;
            }

            if (value is Dam_PlayerDamageBase damageBase && damageBase.Owner != null)
            {
                RogueGameplayRuntime.RegisterPlayer(damageBase.Owner);
                owner = damageBase.Owner;
                return true;
            }

            if (value is FirstPersonItemHolder itemHolder && itemHolder.m_owner != null)
            {
                RogueGameplayRuntime.RegisterPlayer(itemHolder.m_owner);
                owner = itemHolder.m_owner;
                return true;
            }

            if (value is ItemEquippable equippable)
            {
                owner = ResolveItemOwner(equippable);
                return owner != null;
            }

            if (value is GlueGun glueGun && glueGun.Owner != null)
            {
                RogueGameplayRuntime.RegisterPlayer(glueGun.Owner);
                owner = glueGun.Owner;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Finds which player a foam hit landed on. It tries four component lookups on the collider,
    /// each guarded separately so one failure does not skip the rest. If none succeeds, it falls
    /// back to the nearest living player.
    /// </summary>
    private static PlayerAgent? ResolveNanoProtectionTarget(Collider? collider, Vector3? hitPoint)
    {
        if (collider != null)
        {
            try
            {
                var directAgent = collider.GetComponentInParent<PlayerAgent>();
                if (directAgent != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(directAgent);
                    return directAgent;
                }
            }
            catch
            {
            }

            try
            {
                var damageBase = collider.GetComponentInParent<Dam_PlayerDamageBase>();
                if (damageBase?.Owner != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(damageBase.Owner);
                    return damageBase.Owner;
                }
            }
            catch
            {
            }

            try
            {
                var player = collider.GetComponentInParent<PlayerAgent>() ?? collider.GetComponentInChildren<PlayerAgent>(true);
                if (player != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(player);
                    return player;
                }
            }
            catch
            {
            }

            // Fourth lookup goes through the collider material's damageable, or an IDamageable on
            // the collider itself, to the base agent.
            try
            {
                var damageable = collider.GetComponent<ColliderMaterial>()
                    ?? collider.GetComponentInParent<ColliderMaterial>();
                var agent = damageable?.Damageable?.GetBaseAgent() ?? collider.GetComponent<IDamageable>()?.GetBaseAgent();
                if (agent is PlayerAgent damagedPlayer)
                {
                    RogueGameplayRuntime.RegisterPlayer(damagedPlayer);
                    return damagedPlayer;
                }
            }
            catch
            {
            }
        }

        var localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
        if (localPlayer != null)
        {
            RogueGameplayRuntime.RegisterPlayer(localPlayer);
        }

        // The sample point is the hit point, else the collider's bounds center, else the world
        // origin.
        var sample = hitPoint ?? (collider != null ? collider.bounds.center : Vector3.zero);
        PlayerAgent? best = null;
        // The search radius is 2.25m, compared as a squared distance (5.0625) against each
        // player's position raised by one unit.
        var bestDistance = 2.25f * 2.25f;
        foreach (var player in RogueGameplayRuntime.Players)
        {
            if (player == null || !player.Alive)
            {
                continue;
            }

            var origin = player.Position + Vector3.up;
            var distance = (sample - origin).sqrMagnitude;
            if (collider != null)
            {
                // With a collider, the distance from the body point to the bounds' nearest point
                // is also considered, so a large collider can match a player far from its center.
                // Example: a player 1.5m away gives 2.25 < 5.0625 and qualifies; a strictly
                // smaller distance is needed to replace the current best.
                var closest = collider.bounds.ClosestPoint(origin);
                distance = Mathf.Min(distance, (closest - origin).sqrMagnitude);
            }

            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            best = player;
        }

        if (best != null)
        {
            RogueGameplayRuntime.RegisterPlayer(best);
        }
        return best;
    }

    /// <summary>
    /// Adds free shots to the pending count of the local class-ammo storage. Later spending hooks
    /// consume these shots, so repeated calls accumulate rather than overwrite.
    /// </summary>
    private static void TrackUltimateFoamFreeShots(GlueGun gun, int freeShots)
    {
        if (freeShots <= 0)
        {
            return;
        }

        var storage = ResolveClassAmmoStorage(gun);
        if (storage == null)
        {
            RogueLogger.InfoRateLimited(
                "UltimateFoamNoAmmoStorage",
                "[UltimateFoamLauncher] Could not resolve class ammo storage for free burst shots.",
                2f);
            return;
        }

        var key = storage.Pointer;
        UltimateFoamBulletSpendOffsets[key] = UltimateFoamBulletSpendOffsets.TryGetValue(key, out var pending)
            ? pending + freeShots
            : freeShots;
    }

    /// <summary>
    /// Re-applies the spread tuning to whatever GlueGun the local player is holding right now.
    /// Failures only produce a rate-limited info log.
    /// </summary>
    private static void ApplyUltimateFoamLauncherToWieldedGun()
    {
        try
        {
            var gun = RogueGameplayRuntime.TryGetLocalPlayer()?.FPItemHolder?.WieldedItem?.TryCast<GlueGun>();
            if (gun != null)
            {
                ApplyUltimateFoamLauncherToGun(gun);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("UltimateFoamApplyWieldedFailed", $"[UltimateFoamLauncher] Could not tune currently wielded C-Foam launcher: {ex.Message}", 2f);
        }
    }

    /// <summary>
    /// Returns null when not applicable. Spread is always computed from the originals captured on
    /// first sight. Example: an original minimum of 2 with a multiplier of 0.5 stays at 1 on every
    /// call instead of shrinking to 0.5, 0.25, and so on.
    /// </summary>
    private static GlueGunTuningState? ApplyUltimateFoamLauncherToGun(GlueGun gun)
    {
        if (!UltimateFoamLauncherActive || gun == null || !IsUltimateFoamCardOwner(gun))
        {
            return null;
        }

        var state = GetOrCreateGlueGunTuningState(gun);
        gun.m_spreadMin = state.SpreadMin * UltimateFoamLauncherSpreadMultiplier;
        gun.m_spreadMax = state.SpreadMax * UltimateFoamLauncherSpreadMultiplier;
        return state;
    }

    /// <summary>
    /// A gun without an Owner is attributed to the local player.
    /// </summary>
    private static bool IsUltimateFoamCardOwner(GlueGun gun)
    {
        if (gun.Owner != null)
        {
            return IsCardOwner("UltimateFoamLauncher", gun.Owner);
        }

        var owner = RogueGameplayRuntime.TryGetLocalPlayer();
        return owner != null && IsCardOwner("UltimateFoamLauncher", owner);
    }

    /// <summary>
    /// Example: base 2, multiplier 2.5 gives ceil(5)=5, clamped between 2 and the burst cap (a cap
    /// of 4 yields 4). A base of 0 is treated as 1, and the cap is never allowed below the base.
    /// </summary>
    private static int CalculateUltimateFoamShotCount(int baseShotCount)
    {
        var baseline = Mathf.Max(1, baseShotCount);
        var multiplier = Mathf.Max(1f, UltimateFoamLauncherProjectileMultiplier);
        return Mathf.Clamp(
            Mathf.CeilToInt(baseline * multiplier),
            baseline,
            Mathf.Max(baseline, UltimateFoamLauncherMaxProjectilesPerBurst));
    }

    /// <summary>
    /// Keyed by Unity instance ID. The first call snapshots the burst and spread fields; later
    /// calls return that same snapshot even if the gun's fields have since changed.
    /// </summary>
    private static GlueGunTuningState GetOrCreateGlueGunTuningState(GlueGun gun)
    {
        var key = gun.GetInstanceID();
        if (TunedGlueGuns.TryGetValue(key, out var state))
        {
            return state;
        }

        state = new GlueGunTuningState(gun, gun.m_burstShotsMin, gun.m_burstShotsMax, gun.m_burstShotDelay, gun.m_spreadMin, gun.m_spreadMax);
        TunedGlueGuns[key] = state;
        return state;
    }

    /// <summary>
    /// Restores every tuned gun, then clears the table, so the next tuning pass captures fresh
    /// originals.
    /// </summary>
    private static void RestoreGlueGunTuning()
    {
        foreach (var state in TunedGlueGuns.Values)
        {
            state.Restore();
        }
        TunedGlueGuns.Clear();
    }

    /// <summary>
    /// Both paths yield the local backpack's ammo storage. The first applies only when the gun's
    /// owner is local. The second serves any other gun, and returns null if reading the backpack
    /// throws.
    /// </summary>
    private static PlayerAmmoStorage? ResolveClassAmmoStorage(GlueGun gun)
    {
        try
        {
            if (gun?.Owner != null && IsLocalPlayer(gun.Owner))
            {
                return PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            }
        }
        catch
        {
        }

        try
        {
            return PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true to suppress explosion damage on a damage component under a mine instance whose
    /// owner holds any mine card. Evaluation errors are logged, and the damage is allowed through.
    /// </summary>
    public static bool ShouldBlockMineExplosionDamage(GenericDamageComponent damageComponent)
    {
        if (!HasMineEffects || damageComponent == null)
        {
            return false;
        }

        try
        {
            var deployer = damageComponent.GetComponentInParent<MineDeployerInstance>();
            if (deployer == null || !HasAnyMineCardOwner(ResolveMineOwner(deployer)))
            {
                return false;
            }

            RogueLogger.InfoRateLimited(
                $"MineExplosionChainBlock:{deployer.GetInstanceID()}",
                "[MineDeployer] Blocked explosion damage against a mine to prevent tripmine chain detonation.",
                1f);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[MineDeployer] Failed to evaluate mine explosion-chain block.", ex);
            return false;
        }
    }

    /// <summary>
    /// Both ranges are floored at 1m.
    /// </summary>
    public static void ArmMinePrecisionTuning(float placementRange, float detectionRange)
    {
        MinePrecisionTuningActive = true;
        MinePrecisionPlacementRange = Mathf.Max(1f, placementRange);
        MinePrecisionDetectionRange = Mathf.Max(1f, detectionRange);
        RogueLogger.Info($"[MinePrecisionTuning] Armed. Placement range={MinePrecisionPlacementRange:0.#}m, detection range={MinePrecisionDetectionRange:0.#}m.");
    }

    /// <summary>
    /// Negative percentages become 0. Values are fractions shown with P0, so 0.25 logs as 25%.
    /// </summary>
    public static void ArmMineDangerDose(float radiusPercent, float damagePercent)
    {
        MineDangerDoseActive = true;
        MineDangerDoseRadiusPercent = Mathf.Max(0f, radiusPercent);
        MineDangerDoseDamagePercent = Mathf.Max(0f, damagePercent);
        RogueLogger.Info($"[MineDangerDose] Armed. Mine radius +{MineDangerDoseRadiusPercent:P0}, damage +{MineDangerDoseDamagePercent:P0}.");
    }

    /// <summary>
    /// Sets the per-card chance before refreshing the card count, because the refresh multiplies
    /// the two.
    /// </summary>
    public static void ArmExplosiveCharge(int mineCardCount, float chancePerMineCard, float radius)
    {
        ExplosiveChargeActive = true;
        ExplosiveChargeChancePerMineCard = Mathf.Max(0f, chancePerMineCard);
        ExplosiveChargeRadius = Mathf.Max(0.1f, radius);
        RefreshExplosiveChargeMineCardCount(mineCardCount);
        RogueLogger.Info($"[ExplosiveCharge] Armed. Mine cards={ExplosiveChargeMineCardCount}, chance={ExplosiveChargeChance:P0}, radius={ExplosiveChargeRadius:0.#}m.");
    }

    /// <summary>
    /// The chance is the per-card chance times the card count, clamped to 0–1. For example, 0.15 ×
    /// 3 gives 0.45, while 0.15 × 8 gives 1. A refresh message is logged only when a nonzero count
    /// changes, so the first arming logs once.
    /// </summary>
    public static void RefreshExplosiveChargeMineCardCount(int mineCardCount)
    {
        var previous = ExplosiveChargeMineCardCount;
        ExplosiveChargeMineCardCount = Mathf.Max(0, mineCardCount);
        ExplosiveChargeChance = Mathf.Clamp01(ExplosiveChargeChancePerMineCard * ExplosiveChargeMineCardCount);
        if (ExplosiveChargeActive && previous > 0 && previous != ExplosiveChargeMineCardCount)
        {
            RogueLogger.Info($"[ExplosiveCharge] Mine card count refreshed to {ExplosiveChargeMineCardCount}; chance={ExplosiveChargeChance:P0}.");
        }
    }

    /// <summary>
    /// Ranged firearm hits on a living enemy may trigger an explosion at that enemy's position,
    /// dealing the hit's damage.
    /// </summary>
    public static void TryApplyExplosiveCharge(PlayerAgent? player, EnemyAgent? enemy, float damage, bool isMelee)
    {
        if (!ExplosiveChargeActive || _resolvingExplosiveCharge || isMelee || player == null || enemy == null || damage <= 0f || ExplosiveChargeChance <= 0f || !RogueGameplayRuntime.IsEnemyAlive(enemy) || !IsCardOwner("ExplosiveCharge", player))
        {
            return;
        }

        // A chance of 1 skips the roll entirely. Otherwise a draw at or above the chance cancels
        // the explosion.
        if (ExplosiveChargeChance < 1f && Random.NextDouble() >= ExplosiveChargeChance)
        {
            return;
        }

        try
        {
            // The flag stays set while the explosion applies damage, so a nested call during that
            // time exits at the guard. The finally block clears it even if the explosion throws.
            _resolvingExplosiveCharge = true;
            var affected = RogueGameplayRuntime.ApplyToolExplosionDamageAt(
                player,
                enemy.CourseNode ?? player.CourseNode,
                enemy.Position,
                ExplosiveChargeRadius,
                damage,
                damage,
                0U,
                "ExplosiveCharge");
            RogueLogger.InfoRateLimited(
                $"ExplosiveCharge:{RogueGameplayRuntime.GetPlayerId(player)}",
                $"[ExplosiveCharge] Triggered {ExplosiveChargeRadius:0.#}m explosion. Affected={affected}, damage={damage:0.#}, chance={ExplosiveChargeChance:P0}.",
                0.5f);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[ExplosiveCharge] Failed to apply firearm-triggered explosion.", ex);
        }
        finally
        {
            _resolvingExplosiveCharge = false;
        }
    }

    /// <summary>
    /// Clamps the layout to 1–10 mines per placement, with spacing between 0.05m and 1m.
    /// </summary>
    public static void ArmMineMultiTrouble(int maxMines, float spacing)
    {
        MineMultiTroubleActive = true;
        MineMultiTroubleMaxMines = Mathf.Clamp(maxMines, 1, 10);
        MineMultiTroubleSpacing = Mathf.Clamp(spacing, 0.05f, 1f);
        RogueLogger.Info($"[MineMultiTrouble] Armed. Mines per placement up to {MineMultiTroubleMaxMines}, spacing={MineMultiTroubleSpacing:0.##}m.");
    }

    public static void ArmUltimateMineDeployer(float damage, float radius)
    {
        UltimateMineDeployerActive = true;
        UltimateMineDeployerDamage = Mathf.Max(0f, damage);
        UltimateMineDeployerRadius = Mathf.Max(0.1f, radius);
        RogueLogger.Info("[UltimateMineDeployer] Armed. Mine kills on tagged enemies trigger another tagged target.");
    }

    /// <summary>
    /// Kill hook. When a card owner kills a tagged enemy and a recent mine detonation is found for
    /// that kill, an explosion is set off at another tagged enemy (not the one just killed).
    /// </summary>
    public static void OnEnemyKilled(EnemyAgent? enemy, PlayerAgent? killer, bool lastHitWasWeakspot, bool wasTagged)
    {
        if (!UltimateMineDeployerActive || _resolvingMineUltimate || enemy == null || killer == null || !IsCardOwner("UltimateMineDeployer", killer) || !wasTagged)
        {
            return;
        }

        var triggerContext = FindRecentMineDetonation(enemy, killer);
        if (!triggerContext.HasValue)
        {
            return;
        }

        var target = ChooseOtherTaggedEnemy(killer, RogueGameplayRuntime.GetEnemyKey(enemy));
        if (target == null)
        {
            return;
        }

        try
        {
            // Guards against the secondary explosion's own kills starting another chain while it
            // resolves. Unlike ExplosiveCharge, exceptions here are not caught; the finally block
            // only resets the flag.
            _resolvingMineUltimate = true;
            // A configured damage above 0 wins. Otherwise the triggering detonation's damage is
            // used, floored at 1. The radius follows the same rule, floored at 0.1m.
            var damage = UltimateMineDeployerDamage > 0f ? UltimateMineDeployerDamage : Mathf.Max(1f, triggerContext.Value.Damage);
            var radius = Mathf.Max(0.1f, UltimateMineDeployerRadius > 0f ? UltimateMineDeployerRadius : triggerContext.Value.Radius);
            var affected = ExplodeAt(killer, target.Position, radius, damage, "UltimateMineDeployer");
            RogueLogger.InfoRateLimited(
                $"UltimateMineDeployer:{RogueGameplayRuntime.GetPlayerId(killer)}",
                $"[UltimateMineDeployer] Triggered secondary tagged-target detonation. Affected={affected}, damage={damage:0.#}, radius={radius:0.#}m.",
                0.5f);
        }
        finally
        {
            _resolvingMineUltimate = false;
        }
    }

    /// <summary>
    /// Records the main mine's placement before it is placed, keyed by the deployer's instance ID.
    /// It is skipped while extra mines are being spawned, so those spawns do not overwrite the
    /// snapshot. Only valid snapshots are stored.
    /// </summary>
    public static void BeforeMinePlaced(MineDeployerFirstPerson deployer)
    {
        if (!MineMultiTroubleActive || deployer == null || _spawningExtraMines)
        {
            return;
        }

        try
        {
            var owner = ResolveItemOwner(deployer);
            if (owner == null || !IsCardOwner("MineMultiTrouble", owner))
            {
                return;
            }

            var snapshot = BuildMinePlacementSnapshot(deployer, owner);
            if (snapshot.Valid)
            {
                RecentMinePlacementSnapshots[deployer.GetInstanceID()] = snapshot;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[MineMultiTrouble] Failed to snapshot main mine placement.", ex);
        }
    }

    public static void OnMineDeployerSetup(MineDeployerFirstPerson deployer)
    {
        if (deployer == null)
        {
            return;
        }

        var owner = ResolveItemOwner(deployer);
        if ((MinePrecisionTuningActive && IsCardOwner("MinePrecisionTuning", owner)) ||
            (MineMultiTroubleActive && IsCardOwner("MineMultiTrouble", owner)))
        {
            // Caps the delay between placements at 0.05s without ever raising it: a delay of 0.5
            // becomes 0.05, while 0.02 stays 0.02.
            deployer.m_timeBetweenPlacements = Mathf.Min(deployer.m_timeBetweenPlacements, 0.05f);
        }
    }

    public static void OnMineDeployerUnwield(MineDeployerFirstPerson deployer)
    {
        DestroyMinePlacementPreview(deployer);
    }

    /// <summary>
    /// Per-frame check. Pressing R, when the input guard allows it, toggles the local owner's
    /// layout between Horizontal and Vertical. This only happens while that owner is alive and
    /// wielding a mine deployer.
    /// </summary>
    private static void TickMineMultiTroubleInput()
    {
        if (!MineMultiTroubleActive)
        {
            return;
        }

        var owner = RogueGameplayRuntime.TryGetLocalPlayer();
        if (!IsCardOwner("MineMultiTrouble", owner))
        {
            return;
        }

        if (!RogueKrpInputGuard.GetKeyDownIfAllowed(KeyCode.R, owner, "MineMultiTroubleLayout"))
        {
            return;
        }

        if (owner == null || !owner.Alive || !TryGetWieldedMineDeployer(owner, out var deployer))
        {
            return;
        }

        RogueGameplayRuntime.RegisterPlayer(owner);
        var playerId = RogueGameplayRuntime.GetPlayerId(owner);
        if (playerId == 0UL)
        {
            return;
        }

        var nextMode = GetMineMultiTroubleLayoutMode(playerId) == MineMultiTroubleLayoutMode.Horizontal
            ? MineMultiTroubleLayoutMode.Vertical
            : MineMultiTroubleLayoutMode.Horizontal;
        MineMultiTroubleLayoutModes[playerId] = nextMode;
        // Destroys the current preview so it is not left showing the previous layout.
        DestroyMinePlacementPreview(deployer);
        RogueLogger.InfoRateLimited(
            $"MineMultiTroubleLayout:{playerId}",
            $"[MineMultiTrouble] Placement layout switched to {nextMode}.",
            0.1f);
    }

    /// <summary>
    /// Players with no stored mode default to Horizontal.
    /// </summary>
    private static MineMultiTroubleLayoutMode GetMineMultiTroubleLayoutMode(ulong playerId)
    {
        return MineMultiTroubleLayoutModes.TryGetValue(playerId, out var mode)
            ? mode
            : MineMultiTroubleLayoutMode.Horizontal;
    }

    /// <summary>
    /// Placement-check hook. Without either card, the preview is destroyed and canPlace is left as
    /// it was. The camera-based extension runs only when the normal check has failed, and the
    /// preview is refreshed on every call using the final canPlace.
    /// </summary>
    public static void ExtendMinePlacementRange(MineDeployerFirstPerson deployer, ref bool canPlace)
    {
        if (deployer == null)
        {
            return;
        }

        var owner = ResolveItemOwner(deployer);
        var precisionActive = MinePrecisionTuningActive && IsCardOwner("MinePrecisionTuning", owner);
        var multiActive = MineMultiTroubleActive && IsCardOwner("MineMultiTrouble", owner);
        if (!precisionActive && !multiActive)
        {
            DestroyMinePlacementPreview(deployer);
            return;
        }

        if (!canPlace)
        {
            ExtendMinePlacementRangeFromCamera(deployer, owner, precisionActive || multiActive, ref canPlace);
        }

        UpdateMinePlacementPreview(deployer, owner, multiActive, canPlace);
    }
}
