/*
 * Hooks the game's backpack and ammo storage methods and hands their data to
 * VelmeliaThirdGunSlotRuntime whenever KrpFeatureGate.IsEnabled is set. Postfixes run after ammo
 * storage setup for an item and after all clips are filled. A prefix lets the runtime change the
 * clip value passed to the HUD update, and two postfixes rewrite the storage data returned for
 * sync and for capture. Every hook returns at once when the gate is off, and any runtime exception
 * is logged rather than rethrown.
 */
using System;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using Player;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class VelmeliaThirdGunSlotPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerBackpack), nameof(PlayerBackpack.SetupAmmoStorageForItem), new Type[] { typeof(Item), typeof(InventorySlot) })]
    public static void SetupAmmoStorageForItem_Postfix(PlayerBackpack __instance, Item item, InventorySlot slot)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            VelmeliaThirdGunSlotRuntime.SetupAmmo(__instance, item, slot);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot ammo setup failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.FillAllClips))]
    public static void FillAllClips_Postfix(PlayerAmmoStorage __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            VelmeliaThirdGunSlotRuntime.FillClip(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot clip fill failed.", ex);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.UpdateSlotAmmoUI), new Type[] { typeof(InventorySlotAmmo), typeof(int) })]
    public static void UpdateSlotAmmoUI_Prefix(PlayerAmmoStorage __instance, InventorySlotAmmo ammo, ref int clip)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Since clip is passed by ref in a prefix, whatever the runtime writes is the value
            // the original UpdateSlotAmmoUI receives.
            VelmeliaThirdGunSlotRuntime.CorrectHudClip(__instance, ammo, ref clip);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot ammo HUD correction failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.GetStorageData))]
    public static void GetStorageData_Postfix(PlayerAmmoStorage __instance, ref pAmmoStorageData __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // __result is passed by ref, so the runtime's edits replace the struct that callers of
            // GetStorageData receive.
            VelmeliaThirdGunSlotRuntime.CorrectStorageData(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot ammo sync correction failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.GetStorageDataForCapture))]
    public static void GetStorageDataForCapture_Postfix(PlayerAmmoStorage __instance, ref pAmmoStorageData __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The same correction is applied to the capture data, so the sync and capture outputs
            // are adjusted alike.
            VelmeliaThirdGunSlotRuntime.CorrectStorageData(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot ammo capture correction failed.", ex);
        }
    }
}
