/*
 * Refills a weapon's magazine from the owner's reserve ammo once the weapon has been out of the
 * hands for a scaled reload time. This only applies to the local owner of the SkilledHands card
 * effect. QueueStowedReload records when a weapon becomes ready. Tick, polled with the current
 * time, scans that queue at most every quarter second and drops entries that no longer qualify.
 * For ready entries it takes bullets from the backpack storage, writes the clip and refreshes the
 * ammo UI. ShouldShowStatus and GetStatusText read the same queue, while a separate map of
 * registered weapons is used only for reapplying skins.
 */
using QualeTra.Core;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime;

public static class SkilledHandsRuntime
{
    /// <summary>
    /// Gates queuing, ticking and status: while false, QueueStowedReload and Tick return at once
    /// and ShouldShowStatus reports false.
    /// </summary>
    public static bool Active { get; set; }

    /// <summary>
    /// Factor on the weapon's own reload time; QueueStowedReload floors it at 0.01 when computing
    /// the ready time, and Reset restores 2.
    /// </summary>
    public static float ReloadTimeMultiplier { get; set; } = 2.0f;

    /// <summary>
    /// Pending stowed reloads keyed by instance ID, so queuing the same weapon again replaces its
    /// entry and restarts the wait.
    /// </summary>
    private static readonly Dictionary<int, StowedWeaponReloadState> StowedWeapons = new();
    /// <summary>
    /// Weapons seen through RegisterWeapon, keyed by instance ID; entries leave this map only
    /// through ClearRuntime.
    /// </summary>
    private static readonly Dictionary<int, Gear.BulletWeapon> KnownWeapons = new();
    /// <summary>
    /// Scratch list so Tick can remove entries after its foreach over StowedWeapons ends, since
    /// removing from a Dictionary while enumerating it throws.
    /// </summary>
    private static readonly List<int> ExpiredWeaponKeys = new();
    /// <summary>
    /// Earliest time at which Tick scans again; zero lets the first call run.
    /// </summary>
    private static float _nextTickAt;

    public static void Reset()
    {
        Active = false;
        ReloadTimeMultiplier = 2.0f;
        ClearRuntime();
    }

    /// <summary>
    /// Drops queued reloads and known weapons and rearms the tick throttle, leaving Active and the
    /// multiplier untouched.
    /// </summary>
    public static void ClearRuntime()
    {
        StowedWeapons.Clear();
        KnownWeapons.Clear();
        ExpiredWeaponKeys.Clear();
        _nextTickAt = 0.0f;
    }

    public static void RegisterWeapon(Gear.BulletWeapon weapon)
    {
        if (weapon == null)
        {
            return;
        }

        // An instance ID of 0 is skipped rather than stored.
        int key = weapon.GetInstanceID();
        if (key != 0)
        {
            KnownWeapons[key] = weapon;
        }
    }

    public static void RemoveStowedWeapon(Gear.BulletWeapon weapon)
    {
        if (weapon == null)
        {
            return;
        }

        // Removing a weapon that is not queued does nothing.
        StowedWeapons.Remove(weapon.GetInstanceID());
    }

    public static void QueueStowedReload(Gear.BulletWeapon weapon)
    {
        // Only weapons with an owner who locally holds the SkilledHands effect are queued, and
        // only while the runtime is active.
        if (!Active || weapon?.Owner == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", weapon.Owner))
        {
            return;
        }

        try
        {
            int weaponId = weapon.GetInstanceID();
            if (weaponId == 0)
            {
                return;
            }

            int currentClip = weapon.GetCurrentClip();
            int maxClip = weapon.GetMaxClip();
            // A full clip or a weapon without a magazine needs nothing, and any older entry is
            // discarded so its timer cannot fire later.
            if (maxClip <= 0 || currentClip >= maxClip)
            {
                StowedWeapons.Remove(weaponId);
                return;
            }

            // Example: ReloadTime 2.5 with multiplier 2 gives ready at now + 5 s; a ReloadTime of
            // 0 is floored to 0.05, giving 0.1 s.
            float baseReloadTime = Mathf.Max(0.05f, weapon.ReloadTime);
            float adjustedReadyAt = Time.time + baseReloadTime * Mathf.Max(0.01f, ReloadTimeMultiplier);

            // Indexer assignment overwrites an existing entry, so stowing again restarts the
            // countdown from now.
            StowedWeapons[weaponId] = new StowedWeaponReloadState(
                weapon,
                Time.time,
                adjustedReadyAt,
                maxClip);

            RogueLogger.InfoRateLimited($"SkilledHandsQueue:{weaponId}",
                $"[SkilledHands] Queued stowed reload for weapon {weaponId}. Clip={currentClip}/{maxClip}, ready in {baseReloadTime * ReloadTimeMultiplier:0.##}s.",
                2.0f);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to queue stowed weapon reload.", ex);
        }
    }

    public static void Tick(float now)
    {
        // Skips work when inactive or empty, and otherwise throttles the scan to once per 0.25 s
        // of the passed time.
        if (!Active || StowedWeapons.Count == 0 || now < _nextTickAt)
        {
            return;
        }

        _nextTickAt = now + 0.25f;
        ExpiredWeaponKeys.Clear();

        foreach (KeyValuePair<int, StowedWeaponReloadState> pair in StowedWeapons)
        {
            StowedWeaponReloadState state = pair.Value;
            Gear.BulletWeapon weapon = state.Weapon;
            if (weapon == null)
            {
                ExpiredWeaponKeys.Add(pair.Key);
                continue;
            }

            PlayerAgent owner = weapon.Owner;
            if (!RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", owner))
            {
                ExpiredWeaponKeys.Add(pair.Key);
                continue;
            }

            try
            {
                // A weapon back in the owner's hands is no longer stowed, so its entry is dropped
                // without loading.
                if (owner?.FPItemHolder?.WieldedItem == weapon)
                {
                    ExpiredWeaponKeys.Add(pair.Key);
                    continue;
                }

                // A clip already full, for example refilled some other way, ends the entry.
                int maxClip = Mathf.Max(0, weapon.GetMaxClip());
                if (maxClip <= 0 || weapon.GetCurrentClip() >= maxClip)
                {
                    ExpiredWeaponKeys.Add(pair.Key);
                    continue;
                }

                // Not yet due: the entry stays and is checked again on a later scan.
                if (now < state.ReadyAt)
                {
                    continue;
                }

                // A false result, such as no storage or an empty reserve, keeps the entry, so it
                // is retried each scan; only success or an exception removes it.
                if (TryReloadStowedWeaponFromReserve(weapon, maxClip, out int loadedBullets, out int reserveAfter))
                {
                    ExpiredWeaponKeys.Add(pair.Key);
                    RogueLogger.Info($"[SkilledHands] Reloaded stowed weapon magazine from reserve. Weapon={pair.Key} Loaded={loadedBullets} Clip={weapon.GetCurrentClip()}/{maxClip} ReserveAfter={reserveAfter}.");
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[SkilledHands] Failed to complete stowed weapon reload.", ex);
                // An exception drops the entry so the same failure is not repeated every quarter
                // second.
                ExpiredWeaponKeys.Add(pair.Key);
            }
        }

        foreach (int key in ExpiredWeaponKeys)
        {
            StowedWeapons.Remove(key);
        }

        ExpiredWeaponKeys.Clear();
    }

    /// <summary>
    /// Reapplies the active skin only to registered weapons whose owner locally holds the effect.
    /// </summary>
    public static void ApplyActiveSkinToKnownWeapons()
    {
        foreach (Gear.BulletWeapon weapon in KnownWeapons.Values)
        {
            if (RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", weapon.Owner))
            {
                KrpWeaponSkinRuntime.ApplyActiveSkin(weapon);
            }
        }
    }

    /// <summary>
    /// True while at least one locally owned entry still has time left; entries past ReadyAt that
    /// are waiting for reserve ammo do not count.
    /// </summary>
    public static bool ShouldShowStatus(float now)
    {
        if (!Active || StowedWeapons.Count == 0)
        {
            return false;
        }

        foreach (StowedWeaponReloadState state in StowedWeapons.Values)
        {
            if (RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", state.Weapon.Owner) && state.ReadyAt > now)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes the longest remaining wait among locally owned entries. Example: ready times 12.3 and
    /// 10.0 with now 10.0 give 2.3 s. Returns an empty string once every entry is due.
    /// </summary>
    public static string GetStatusText(float now)
    {
        float maxRemaining = 0.0f;
        foreach (StowedWeaponReloadState state in StowedWeapons.Values)
        {
            if (!RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", state.Weapon.Owner))
            {
                continue;
            }

            maxRemaining = Mathf.Max(maxRemaining, state.ReadyAt - now);
        }

        return maxRemaining <= 0.0f ? string.Empty : QualeTra.Localization.RogueLocalization.Format("Reloading {0:0.0}s", "濮濓絽婀\uE046憗鍛\uE168綖{0:0.0}s", maxRemaining);
    }

    /// <summary>
    /// Moves bullets from the pack reserve into the clip and reports how many moved and what
    /// reserve is left; returns false when the owner, storage or reserve is missing.
    /// </summary>
    private static bool TryReloadStowedWeaponFromReserve(Gear.BulletWeapon weapon, int maxClip, out int loadedBullets, out int reserveAfter)
    {
        loadedBullets = 0;
        reserveAfter = 0;

        PlayerAgent owner = weapon.Owner;
        if (owner?.Owner == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("SkilledHands", owner))
        {
            return false;
        }

        int currentClip = Mathf.Max(0, weapon.GetCurrentClip());
        int clipDelta = Mathf.Max(0, maxClip - currentClip);
        if (clipDelta <= 0)
        {
            return false;
        }

        AmmoType ammoType = weapon.AmmoType;
        PlayerAmmoStorage ammoStorage = TryGetAmmoStorage(owner);
        if (ammoStorage == null)
        {
            RogueLogger.InfoRateLimited("SkilledHandsNoAmmoStorage", "[SkilledHands] Could not resolve player ammo storage for stowed reload.", 2.0f);
            return false;
        }

        int reserveBefore = Mathf.Max(0, ammoStorage.GetBulletsInPack(ammoType));
        if (reserveBefore <= 0)
        {
            reserveAfter = 0;
            RogueLogger.InfoRateLimited(
                $"SkilledHandsNoReserve:{RogueGameplayRuntime.GetPlayerId(owner)}:{ammoType}",
                $"[SkilledHands] No reserve bullets available for {ammoType}.",
                2.0f);
            return false;
        }

        // Example: clip 7/30 with 10 in reserve asks for 10, and if the pack then reads 0, loaded
        // is 10 and the clip becomes 17. Loaded is the measured drop in the reserve, clamped to
        // the request, so a pack that gives up less loads only what it actually gave.
        int desiredLoad = Math.Min(clipDelta, reserveBefore);
        ammoStorage.UpdateBulletsInPack(ammoType, -desiredLoad);
        reserveAfter = Mathf.Max(0, ammoStorage.GetBulletsInPack(ammoType));
        loadedBullets = Mathf.Clamp(reserveBefore - reserveAfter, 0, desiredLoad);
        if (loadedBullets <= 0)
        {
            return false;
        }

        // If writing the clip throws, the taken bullets go back to the pack before rethrowing, so
        // the reserve is restored and Tick logs and drops the entry.
        try
        {
            weapon.SetCurrentClip(Mathf.Min(maxClip, currentClip + loadedBullets));
        }
        catch
        {
            ammoStorage.UpdateBulletsInPack(ammoType, loadedBullets);
            throw;
        }

        TryRefreshWeaponAmmoUi(weapon, ammoStorage, ammoType);
        return true;
    }

    /// <summary>
    /// Looks up storage through the backpack manager for the owning player, then falls back to the
    /// local backpack when the owner is local. Each step logs its own exception and lets the next
    /// one run, returning null when both fail.
    /// </summary>
    private static PlayerAmmoStorage? TryGetAmmoStorage(PlayerAgent player)
    {
        try
        {
            if (PlayerBackpackManager.Current != null && player.Owner != null)
            {
                PlayerBackpack backpack = PlayerBackpackManager.GetBackpack(player.Owner);
                if (backpack?.AmmoStorage != null)
                {
                    return backpack.AmmoStorage;
                }
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to resolve ammo storage through backpack manager.", ex);
        }

        try
        {
            if (player.Owner != null && player.Owner.IsLocal)
            {
                if (PlayerBackpackManager.LocalBackpack?.AmmoStorage != null)
                {
                    return PlayerBackpackManager.LocalBackpack.AmmoStorage;
                }
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to resolve local ammo storage fallback.", ex);
        }

        return null;
    }

    /// <summary>
    /// Three refreshes, each in its own try so one failing does not stop the rest: weapon ammo
    /// status, the slot UI for this ammo type, and sending local ammo data.
    /// </summary>
    private static void TryRefreshWeaponAmmoUi(Gear.BulletWeapon weapon, PlayerAmmoStorage ammoStorage, AmmoType ammoType)
    {
        try
        {
            weapon.UpdateAmmoStatus();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to refresh weapon ammo status.", ex);
        }

        try
        {
            ammoStorage.UpdateSlotAmmoUI(PlayerAmmoStorage.GetSlotFromAmmoType(ammoType));
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to refresh slot ammo UI.", ex);
        }

        try
        {
            PlayerBackpackManager.SendLocalAmmoData();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[SkilledHands] Failed to sync local ammo data.", ex);
        }
    }

    /// <summary>
    /// Snapshot of one queued reload; Tick and the status methods read Weapon and ReadyAt.
    /// </summary>
    private readonly struct StowedWeaponReloadState
    {
        public StowedWeaponReloadState(Gear.BulletWeapon weapon, float stowedAt, float readyAt, int targetClip)
        {
            Weapon = weapon;
            StowedAt = stowedAt;
            ReadyAt = readyAt;
            TargetClip = targetClip;
        }

        public Gear.BulletWeapon Weapon { get; }

        public float StowedAt { get; }

        public float ReadyAt { get; }

        public int TargetClip { get; }
    }
}
