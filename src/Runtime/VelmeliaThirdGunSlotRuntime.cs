/*
 * Handles ammo for a gun held in the GearClass slot, stored as AmmoType.Class. SetupAmmo registers
 * that ammo type from the gun's bullet cost and clip size. FillClip, CorrectHudClip and
 * CorrectStorageData adjust the clip, the HUD reading and the synced storage data, but only when
 * TryGetToolGun finds a BulletWeapon in that slot through the storage's backpack. OnAmmoAdded tops
 * up the local player's pack to one bullet for a single archetype.
 */
using System;
using Gear;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

/// <summary>
/// Gives the tool-slot gun its own clip and reserve in the class ammo storage.
/// </summary>
internal static class VelmeliaThirdGunSlotRuntime
{
    private const InventorySlot ToolSlot = InventorySlot.GearClass;
    internal static void SetupAmmo(PlayerBackpack? backpack, Item? item, InventorySlot slot)
    {
        // Other slots and backpacks without ammo storage are ignored.
        if (slot != ToolSlot || backpack?.AmmoStorage == null) return;
        var weapon = item?.TryCast<BulletWeapon>();
        var equippable = item?.TryCast<ItemEquippable>();
        var data = equippable?.ArchetypeData;
        if (weapon == null || equippable == null || data == null) return;
        backpack.AmmoStorage.SetupAmmoType(AmmoType.Class, data.CostOfBullet, equippable.ClipSize, -1f);
        // Runs after SetupAmmoType, so the profession runtime sees the class ammo already
        // configured.
        RogueToolProfessionRuntime.OnAmmoStorageSetup(backpack.AmmoStorage, AmmoType.Class);
        RogueLogger.Info($"[ThirdGunSlot] Tool-slot gun ammo initialized: archetype={weapon.ArchetypeID} cost={data.CostOfBullet:0.##}.");
    }

    internal static void FillClip(PlayerAmmoStorage storage)
    {
        if (TryGetToolGun(storage, out _)) storage.SetClipAmmoInSlot(ToolSlot, AmmoType.Class, storage.ClassAmmo);
    }

    internal static void CorrectHudClip(PlayerAmmoStorage storage, InventorySlotAmmo? ammo, ref int clip)
    {
        // Only a zero clip for class ammo is replaced by the gun's own current clip. Nonzero
        // values pass through unchanged.
        if (ammo?.AmmoType == AmmoType.Class && clip == 0 && TryGetToolGun(storage, out var weapon))
            clip = weapon!.GetCurrentClip();
    }

    internal static void CorrectStorageData(PlayerAmmoStorage storage, ref pAmmoStorageData data)
    {
        if (!TryGetToolGun(storage, out _) || storage.ClassAmmo == null) return;
        var ammo = storage.ClassAmmo;
        // Clip rounds are turned back into ammo units. For example, 5 rounds at cost 2 plus 10 in
        // the pack gives 20.
        float clipAmmo = storage.GetClipAmmoFromSlot(ToolSlot) * ammo.CostOfBullet;
        data.classAmmo.Set(clipAmmo + ammo.AmmoInPack, 500f);
    }

    internal static void OnAmmoAdded(PlayerAmmoStorage? storage, AmmoType ammoType, float delta)
    {
        // Applies only to positive class-ammo gains on the local player's own storage, matched by
        // native pointer, and only when the tool gun is archetype 61504.
        if (ammoType != AmmoType.Class || delta <= 0f || storage?.ClassAmmo == null ||
            Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage?.Pointer != storage.Pointer ||
            !TryGetToolGun(storage, out var gun) || gun!.ArchetypeID != 61504u) return;
        var ammo = storage.ClassAmmo;
        float received = ammo.AmmoInPack;
        // A pack holding less than one bullet's cost, within a 0.001 tolerance, is raised to
        // exactly one bullet, and the cap is lifted if needed. For example, pack 1.5 and cost 2
        // becomes pack 2 and cap at least 2. The change is then synced and the HUD slot refreshed.
        if (received + .001f < ammo.CostOfBullet)
        {
            ammo.AmmoMaxCap = System.Math.Max(ammo.AmmoMaxCap, ammo.CostOfBullet);
            ammo.AmmoInPack = ammo.CostOfBullet;
            storage.NeedsSync = true;
            storage.UpdateSlotAmmoUI(ToolSlot);
            PlayerBackpackManager.SendLocalAmmoData();
        }
        // Logs whether or not a refill happened.
        RogueLogger.InfoRateLimited("VelmeliaRiftToolRefill", $"[ThirdGunSlot] Rift tool refill: delta={delta:0.##} received={received:0.##} pack={ammo.AmmoInPack:0.##} cost={ammo.CostOfBullet:0.##} cap={ammo.AmmoMaxCap:0.##}.", 1f);
    }

    /// <summary>
    /// Returns false when the storage, its backpack, the slot item or the cast to BulletWeapon is
    /// missing, leaving weapon null.
    /// </summary>
    private static bool TryGetToolGun(PlayerAmmoStorage storage, out BulletWeapon? weapon)
    {
        weapon = null;
        var backpack = storage?.m_playerBackpack;
        if (backpack == null || !backpack.TryGetBackpackItem(ToolSlot, out var item)) return false;
        weapon = item?.Instance?.TryCast<BulletWeapon>();
        return weapon != null;
    }
}
