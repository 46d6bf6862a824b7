/*
 * Runs a rotating set of class tools for the local player when their profession is ToolEngineer.
 * Prepare records the equipped class gear and its ammo fill, multiplies the class ammo fields of
 * PlayerDataBlock 1 by four, builds the tool list and equips its first entry; Reset undoes these
 * steps. Tick finishes a pending equip once the new tool has loaded, and moves to the next tool
 * when the Comp1 input is pressed. Ammo moves between tools as reserve and clip fractions, so each
 * tool starts at the same relative fill. Separate counters track free upgrade draws and four card
 * picks that add the shrink ray category to the rotation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Agents;
using GameData;
using Gear;
using QualeTra.Core;
using QualeTra.Data;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

public static class RogueToolProfessionRuntime
{
    private const float PendingStartDelay = 0.35f;
    private const float PendingGiveUpSeconds = 5f;
    private const int ToolAmmoCapacityMultiplier = 4;
    private const uint ShrinkRayCategoryId = 61407;
    private const uint FoamLauncherCategoryId = 11;
    /// <summary>
    /// Class gear in rotation order, at most one entry per category. It is rebuilt by ResolveCycle
    /// on every switch and whenever the shrink ray unlocks.
    /// </summary>
    private static readonly List<GearIDRange> Cycle = new();
    private static GearIDRange OriginalGear;
    /// <summary>
    /// Fractions captured at Prepare. They are cloned into SharedAmmo for the first tool and into
    /// PendingAmmo when the original gear is restored.
    /// </summary>
    private static SavedAmmo OriginalAmmo;
    /// <summary>
    /// Ammo fractions carried from one tool to the next. CycleNext overwrites them with the current
    /// tool's fill before switching.
    /// </summary>
    private static SavedAmmo SharedAmmo;
    /// <summary>
    /// One-shot override for the next completed equip. When it is null, FinishPending falls back to
    /// SharedAmmo.
    /// </summary>
    private static SavedAmmo PendingAmmo;
    /// <summary>
    /// Category of the gear whose equip is awaited. Zero means no equip is pending.
    /// </summary>
    private static uint PendingCategory;
    private static float PendingFrom;
    private static float PendingGiveUpAt;
    private static bool Prepared;
    private static bool PlayerDbCapacityOverrideArmed;
    private static PlayerDbAmmoSnapshot? OriginalPlayerDbAmmo;
    private static bool IncludeShrinkRay;
    /// <summary>
    /// Clamped to 0..99 wherever it is raised.
    /// </summary>
    private static int FreeDrawsRemaining;
    /// <summary>
    /// Running total of reward choices already turned into draws. OnHostRewardProgress compares the
    /// host's total against it, so the same choice is never counted twice.
    /// </summary>
    private static int RewardChoicesObserved;
    /// <summary>
    /// Draws granted before Prepare. Prepare adds them to the starting three and then clears them.
    /// </summary>
    private static int PendingExtraDraws;
    /// <summary>
    /// One bit per tracked card. When all four low bits are set (value 15), the shrink ray joins
    /// the rotation.
    /// </summary>
    private static int UltimateMask;

    public static bool HasFreeDraws => RogueProfessionRuntime.LocalProfession == RogueProfessionId.ToolEngineer && FreeDrawsRemaining > 0;
    public static int FreeDrawsRemainingCount => FreeDrawsRemaining;
    public static bool IncludeShrinkRayInCycle => IncludeShrinkRay;
    public static bool IsPlayerDbCapacityOverrideActive => PlayerDbCapacityOverrideArmed && RogueProfessionRuntime.LocalProfession == RogueProfessionId.ToolEngineer;
    /// <summary>
    /// Returns 4 while the override is armed and the local profession is ToolEngineer, and 1
    /// otherwise.
    /// </summary>
    internal static float PlayerDbCapacityMultiplier => IsPlayerDbCapacityOverrideActive ? ToolAmmoCapacityMultiplier : 1f;

    public static void Prepare()
    {
        // Makes repeat calls harmless until Reset clears the flag.
        if (Prepared)
            return;

        SetPlayerDbCapacityOverrideArmed(true);

        Prepared = true;
        // Each expedition starts with three draws plus any granted early. For example, 2 pending
        // draws give 5.
        FreeDrawsRemaining = Mathf.Clamp(3 + PendingExtraDraws, 0, 99);
        PendingExtraDraws = 0;
        UltimateMask = 0;
        // Card picks from an earlier expedition do not carry over, so the shrink ray must be
        // unlocked again.
        IncludeShrinkRay = false;
        SharedAmmo = null;
        PendingAmmo = null;
        // The original gear must be captured before Equip replaces it, or Reset would have nothing
        // to restore.
        CaptureOriginalGearAndAmmo();
        // Cloned so that later replacement of SharedAmmo cannot alter the restore snapshot.
        SharedAmmo = OriginalAmmo?.Clone();
        ResolveCycle();

        if (Cycle.Count > 0)
        {
            Equip(Cycle[0]);
            RogueLogger.Info($"[ToolProfession] Prepared native tool rotation with {Cycle.Count} tool(s). Free draws={FreeDrawsRemaining}.");
        }
        else
        {
            RogueLogger.Warning("[ToolProfession] Could not resolve Bio Tracker, C-Foam Launcher, or Mine Deployer gear for the tool rotation.");
        }
    }

    public static void Reset()
    {
        // Only a prepared run has swapped gear, so only then is there original gear to re-equip.
        if (Prepared)
            RestoreOriginalGear();

        // Puts the PlayerDataBlock ammo values and the live storage back to their unscaled sizes.
        SetPlayerDbCapacityOverrideArmed(false);

        Prepared = false;
        PlayerDbCapacityOverrideArmed = false;
        FreeDrawsRemaining = 0;
        RewardChoicesObserved = 0;
        PendingExtraDraws = 0;
        IncludeShrinkRay = false;
        UltimateMask = 0;
        PendingCategory = 0;
        PendingFrom = 0f;
        PendingGiveUpAt = 0f;
        Cycle.Clear();
        SharedAmmo = null;
        PendingAmmo = null;
        OriginalGear = null;
        OriginalAmmo = null;
    }

    /// <summary>
    /// Spends one free draw if the local profession has any left, and reports whether a draw was
    /// taken.
    /// </summary>
    public static bool TryConsumeFreeDraw()
    {
        if (!HasFreeDraws)
            return false;

        FreeDrawsRemaining--;
        RogueLogger.Info($"[ToolProfession] Consumed a free tool-upgrade draw. Remaining={FreeDrawsRemaining}.");
        return true;
    }

    public static void OnRewardChoicesGranted(int count)
    {
        if (RogueProfessionRuntime.LocalProfession != RogueProfessionId.ToolEngineer || count <= 0)
            return;

        // Count is positive here, so this is normally RewardChoicesObserved + count. If the
        // unchecked int sum wraps negative, Max keeps the old value, so the counter never moves
        // down.
        RewardChoicesObserved = Mathf.Max(RewardChoicesObserved, RewardChoicesObserved + count);
        // Before Prepare, draws are parked in PendingExtraDraws because Prepare overwrites
        // FreeDrawsRemaining.
        if (Prepared)
            FreeDrawsRemaining = Mathf.Clamp(FreeDrawsRemaining + count, 0, 99);
        else
            PendingExtraDraws = Mathf.Clamp(PendingExtraDraws + count, 0, 99);
        RogueLogger.Info($"[ToolProfession] Granted {count} extra tool-directed draw(s). Available={FreeDrawsRemaining}.");
    }

    /// <summary>
    ///     Keeps tool draws aligned with the reward choices the host has granted so far.
    /// </summary>
    public static void OnHostRewardProgress(int totalRewardChoicesEarned)
    {
        if (RogueProfessionRuntime.LocalProfession != RogueProfessionId.ToolEngineer)
            return;

        // Negative totals are treated as zero.
        var safeTotal = Mathf.Max(0, totalRewardChoicesEarned);
        // Only the gain since the last report is applied. For example, with 2 observed and a host
        // total of 5, delta is 3 and three draws are added.
        var delta = safeTotal - RewardChoicesObserved;
        if (delta <= 0)
        {
            // A stale or lower total adds nothing. The observed count never drops, so a later
            // higher total is not counted twice.
            RewardChoicesObserved = Mathf.Max(RewardChoicesObserved, safeTotal);
            return;
        }

        RewardChoicesObserved = safeTotal;
        if (Prepared)
            FreeDrawsRemaining = Mathf.Clamp(FreeDrawsRemaining + delta, 0, 99);
        else
            PendingExtraDraws = Mathf.Clamp(PendingExtraDraws + delta, 0, 99);

        RogueLogger.Info($"[ToolProfession] Applied {delta} host reward choice(s) as extra tool-directed draw(s). Available={FreeDrawsRemaining} Pending={PendingExtraDraws}.");
    }

    public static void NotifyCardSelected(RogueCard card)
    {
        if (RogueProfessionRuntime.LocalProfession != RogueProfessionId.ToolEngineer) return;
        // The four card IDs map to distinct bits. Any other card maps to 0 and is ignored.
        var bit = card.PersistentID switch
        {
            100337 => 1,
            100342 => 2,
            100345 => 4,
            100349 => 8,
            _ => 0
        };
        // A card already recorded is skipped, so a repeat pick cannot re-trigger the unlock.
        if (bit == 0 || (UltimateMask & bit) != 0) return;
        UltimateMask |= bit;
        // Fires once, when the fourth distinct card completes the mask. The cycle is rebuilt at
        // once so the shrink ray category is eligible.
        if ((UltimateMask & 15) == 15 && !IncludeShrinkRay)
        {
            IncludeShrinkRay = true;
            ResolveCycle();
            RogueLogger.Info("[ToolProfession] All four tool ultimates are unlocked; Shrink Ray joined the tool rotation.");
        }
    }

    public static void Tick(float now)
    {
        if (!Prepared || RogueProfessionRuntime.LocalProfession != RogueProfessionId.ToolEngineer)
            return;

        // Runs before the focus and input checks, so a pending equip still completes while a menu
        // or map has focus.
        FinishPending();
        if (FocusStateManager.CurrentState != eFocusState.FPS)
            return;

        var local = RogueGameplayRuntime.TryGetLocalPlayer();
        // Switching is only allowed while the local player is alive and holding the class slot.
        if (local == null || !local.Alive || local.Inventory == null || local.Inventory.WieldedSlot != InventorySlot.GearClass)
            return;
        if (InputMapper.GetButtonDownKeyMouse(InputAction.Comp1, eFocusState.FPS))
            CycleNext();
    }

    public static void OnAmmoStorageSetup(PlayerAmmoStorage storage, AmmoType type)
    {
        // Acts only on class ammo in the local backpack's storage, matched by native pointer, and
        // only while the capacity override is armed.
        if (!PlayerDbCapacityOverrideArmed
            || RogueProfessionRuntime.LocalProfession != RogueProfessionId.ToolEngineer
            || type != AmmoType.ClassSpecific
            || storage == null
            || PlayerBackpackManager.LocalBackpack?.AmmoStorage?.Pointer != storage.Pointer)
        {
            return;
        }

        try
        {
            var classAmmo = storage.ClassAmmo;
            // The bullet cost is updated before the capacity is applied, because
            // ApplyPlayerDbCapacityToStorage divides the capacity by the cost.
            if (classAmmo != null && TryGetNativeClassAmmoCost(storage, out var cost))
                classAmmo.CostOfBullet = cost;
            ApplyPlayerDbCapacityToStorage(storage, preservePercent: true);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ToolProfessionAmmoCapacityError", $"[ToolProfession] Failed to apply PlayerDB class ammo capacity: {ex.Message}", 5f);
        }
    }

    internal static void SetPlayerDbCapacityOverrideArmed(bool enabled)
    {
        if (enabled)
        {
            // Guard against scaling twice. A second call would multiply the already scaled values
            // by four again (x16 in total) and overwrite the snapshot with scaled values.
            if (PlayerDbCapacityOverrideArmed)
                return;

            try
            {
                var block = GameDataBlockBase<PlayerDataBlock>.GetBlock(1);
                if (block == null)
                {
                    // Returns without setting the armed flag, so a later call to this method can
                    // try again.
                    RogueLogger.Warning("[ToolProfession] PlayerDataBlock 1 was unavailable; class ammo capacity will be retried later.");
                    return;
                }

                // Snapshot is taken before scaling, so disarming can write back the unscaled
                // values.
                OriginalPlayerDbAmmo = new PlayerDbAmmoSnapshot(block);
                block.AmmoClassInitial = ScaleAmmoValue(block.AmmoClassInitial);
                block.AmmoClassInitialOnDropin = ScaleAmmoValue(block.AmmoClassInitialOnDropin);
                block.AmmoClassMaxCap = ScaleAmmoValue(block.AmmoClassMaxCap);
                block.AmmoClassResourcePackMaxCap = ScaleAmmoValue(block.AmmoClassResourcePackMaxCap);
                PlayerDbCapacityOverrideArmed = true;
                // Storage that already exists is resized at once, keeping its current fill
                // fraction.
                ApplyPlayerDbCapacityToStorage(PlayerBackpackManager.LocalBackpack?.AmmoStorage, preservePercent: true);
                RogueLogger.InfoRateLimited(
                    "ToolProfessionPlayerDbCapacity",
                    $"[ToolProfession] PlayerDB class ammo capacity set to x{ToolAmmoCapacityMultiplier}: " +
                    $"initial={block.AmmoClassInitial}, dropin={block.AmmoClassInitialOnDropin}, " +
                    $"max={block.AmmoClassMaxCap}, pack={block.AmmoClassResourcePackMaxCap}.",
                    2f);
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited("ToolProfessionLobbyCapacity", $"[ToolProfession] PlayerDB class ammo capacity preparation deferred: {ex.Message}", 5f);
            }

            return;
        }

        if (!PlayerDbCapacityOverrideArmed)
            return;

        try
        {
            var block = GameDataBlockBase<PlayerDataBlock>.GetBlock(1);
            // Without a snapshot, the block values are left as they are, but the storage pass and
            // the flag reset below still run.
            if (block != null && OriginalPlayerDbAmmo.HasValue)
            {
                var original = OriginalPlayerDbAmmo.Value;
                block.AmmoClassInitial = original.AmmoClassInitial;
                block.AmmoClassInitialOnDropin = original.AmmoClassInitialOnDropin;
                block.AmmoClassMaxCap = original.AmmoClassMaxCap;
                block.AmmoClassResourcePackMaxCap = original.AmmoClassResourcePackMaxCap;
            }

            RestorePlayerDbCapacityOnStorage(PlayerBackpackManager.LocalBackpack?.AmmoStorage);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ToolProfessionCapacityRestore", $"[ToolProfession] Failed to restore PlayerDB class ammo capacity: {ex.Message}", 5f);
        }

        // Cleared even when the restore threw, so a later arm call takes a fresh snapshot.
        PlayerDbCapacityOverrideArmed = false;
        OriginalPlayerDbAmmo = null;
        RogueLogger.InfoRateLimited("ToolProfessionPlayerDbCapacityRestore", "[ToolProfession] Restored original PlayerDB class ammo capacity.", 2f);
    }

    private static int ScaleAmmoValue(int value)
    {
        // Multiplies by four and floors at zero. For example, 150 becomes 600.
        return Mathf.Max(0, value * ToolAmmoCapacityMultiplier);
    }

    /// <summary>
    /// Resizes the class ammo pool to the PlayerDataBlock max cap and keeps the fill at a chosen
    /// fraction. An explicit override wins; otherwise the current fraction is kept if
    /// preservePercent is set, or the pool is filled. For example, 40 of 100 gives 0.4, and a 400
    /// cap then holds 160.
    /// </summary>
    private static void ApplyPlayerDbCapacityToStorage(PlayerAmmoStorage storage, bool preservePercent, float? reservePercentOverride = null)
    {
        var classAmmo = storage?.ClassAmmo;
        if (classAmmo == null)
            return;

        var block = GameDataBlockBase<PlayerDataBlock>.GetBlock(1);
        var capacity = block?.AmmoClassMaxCap ?? 0;
        // A missing block or a non-positive cap leaves the storage untouched.
        if (capacity <= 0)
            return;

        var percent = reservePercentOverride.HasValue
            ? Mathf.Clamp01(reservePercentOverride.Value)
            : preservePercent && classAmmo.AmmoMaxCap > 0f
                ? Mathf.Clamp01(classAmmo.AmmoInPack / classAmmo.AmmoMaxCap)
                : 1f;
        classAmmo.AmmoMaxCap = capacity;
        classAmmo.AmmoInPack = Mathf.Clamp(capacity * percent, 0f, capacity);
        // The cost floor prevents division by zero in the bullet count.
        var bulletCost = Mathf.Max(0.0001f, classAmmo.CostOfBullet);
        // For example, a cap of 400 at cost 2.5 gives 160 bullets. The small epsilon keeps a
        // quotient like 159.99999 from flooring to 159.
        classAmmo.BulletsMaxCap = Mathf.Max(0, Mathf.FloorToInt(capacity / bulletCost + 0.0001f));
        classAmmo.BulletsToRelConv = classAmmo.BulletsMaxCap > 0 ? 1f / classAmmo.BulletsMaxCap : 0f;
        storage.UpdateSlotAmmoUI(InventorySlot.GearClass);
        storage.UpdateAllAmmoUI();
    }

    /// <summary>
    /// Reverses ApplyPlayerDbCapacityToStorage using the snapshot's max cap and keeps the current
    /// fill fraction. For example, 160 of 400 becomes 40 of 100.
    /// </summary>
    private static void RestorePlayerDbCapacityOnStorage(PlayerAmmoStorage storage)
    {
        var classAmmo = storage?.ClassAmmo;
        if (classAmmo == null || !OriginalPlayerDbAmmo.HasValue)
            return;

        var original = OriginalPlayerDbAmmo.Value;
        var percent = classAmmo.AmmoMaxCap > 0f ? Mathf.Clamp01(classAmmo.AmmoInPack / classAmmo.AmmoMaxCap) : 1f;
        classAmmo.AmmoMaxCap = original.AmmoClassMaxCap;
        classAmmo.AmmoInPack = Mathf.Clamp(original.AmmoClassMaxCap * percent, 0f, original.AmmoClassMaxCap);
        var bulletCost = Mathf.Max(0.0001f, classAmmo.CostOfBullet);
        classAmmo.BulletsMaxCap = Mathf.Max(0, Mathf.FloorToInt(original.AmmoClassMaxCap / bulletCost + 0.0001f));
        classAmmo.BulletsToRelConv = classAmmo.BulletsMaxCap > 0 ? 1f / classAmmo.BulletsMaxCap : 0f;
        storage.UpdateSlotAmmoUI(InventorySlot.GearClass);
        storage.UpdateAllAmmoUI();
    }

    private static void ResolveCycle()
    {
        // Eligibility depends on IncludeShrinkRay and on the gear list, so the list is rebuilt
        // from scratch each time.
        Cycle.Clear();

        HashSet<uint> categories = new();
        try
        {
            foreach (var gear in GearManager.GetAllGearForSlot(InventorySlot.GearClass))
            {
                uint category = gear.GetCompID(eGearComponent.Category);
                // Categories.Add returns false for a category seen before, so only the first gear
                // of each category is kept. Category 0 is skipped.
                if (category == 0 || !categories.Add(category))
                    continue;

                if (category == ShrinkRayCategoryId)
                {
                    if (IncludeShrinkRay)
                        Cycle.Add(gear);
                    continue;
                }

                var block = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(category);
                // Matching uses the block's internal name and its untranslated public name
                // together, so a keyword in either one qualifies.
                var name = (((GameDataBlockBase<GearCategoryDataBlock>)block)?.name ?? string.Empty) + " " + (block?.PublicName?.UntranslatedText ?? string.Empty);
                var lower = name.ToLowerInvariant();
                if (lower.Contains("bio") || lower.Contains("scan") || lower.Contains("foam") || lower.Contains("glue") || lower.Contains("mine") || lower.Contains("trip"))
                    Cycle.Add(gear);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[ToolProfession] Failed to enumerate native class tools: " + ex.Message);
        }

        // List.Sort is not stable, so gear sharing a priority may come out in any relative order.
        Cycle.Sort((a, b) => CategoryPriority(a).CompareTo(CategoryPriority(b)));
    }

    /// <summary>
    /// Ranks a tool by its keywords: bio/scan 1, foam/glue 2, mine/trip 3, the shrink ray category
    /// 4, anything else 5. The first keyword group that matches wins.
    /// </summary>
    private static int CategoryPriority(GearIDRange gear)
    {
        uint category = gear.GetCompID(eGearComponent.Category);
        if (category == ShrinkRayCategoryId)
            return 4;

        var block = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(category);
        var name = (((GameDataBlockBase<GearCategoryDataBlock>)block)?.name ?? string.Empty) + " " + (block?.PublicName?.UntranslatedText ?? string.Empty);
        var lower = name.ToLowerInvariant();
        if (lower.Contains("bio") || lower.Contains("scan")) return 1;
        if (lower.Contains("foam") || lower.Contains("glue")) return 2;
        if (lower.Contains("mine") || lower.Contains("trip")) return 3;
        return 5;
    }

    private static void CycleNext()
    {
        // The list is rebuilt on every press, so gear newly available to the slot is picked up.
        ResolveCycle();
        if (Cycle.Count < 2)
            return;

        uint current = CurrentCategory();
        // Gives -1 when the equipped category is not in the cycle, for example while an equip is
        // still pending.
        int currentIndex = Cycle.FindIndex(g => g.GetCompID(eGearComponent.Category) == current);
        // Adding Count keeps the index non-negative. With 3 tools, index 2 wraps to 0, and index
        // -1 gives 0, so unknown gear moves to the first tool.
        var next = Cycle[(currentIndex + 1 + Cycle.Count) % Cycle.Count];
        // The outgoing tool's fill becomes the shared fractions. Clearing PendingAmmo makes
        // FinishPending use them.
        SaveCurrentAmmo();
        PendingAmmo = null;
        Equip(next);
        RogueLogger.Info($"[ToolProfession] Switched class tool {current} -> {next.GetCompID(eGearComponent.Category)}.");
    }

    private static void Equip(GearIDRange gear)
    {
        try
        {
            PendingCategory = gear.GetCompID(eGearComponent.Category);
            // Ammo is not applied until 0.35 s have passed, even if the item reports as loaded
            // sooner. After 5 s the wait is abandoned.
            PendingFrom = Time.time + PendingStartDelay;
            PendingGiveUpAt = Time.time + PendingGiveUpSeconds;
            PlayerBackpackManager.EquipLocalGearAsync(InventorySlot.GearClass, gear);
            RogueGameplayRuntime.TryGetLocalPlayer()?.Sync?.WantsToWieldSlot(InventorySlot.GearClass, false);
        }
        catch (Exception ex)
        {
            // With no pending category, FinishPending stays idle after a failed equip.
            PendingCategory = 0;
            RogueLogger.Warning("[ToolProfession] Native tool equip failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Polled by Tick. Once the class slot holds a loaded instance of the awaited category, it sets
    /// the native bullet cost, resizes the pool and restores the saved fractions. A full pool and
    /// clip are used when no fractions were saved.
    /// </summary>
    private static void FinishPending()
    {
        if (PendingCategory == 0 || Time.time < PendingFrom)
            return;

        var backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null)
            return;

        // The category check stops ammo from being applied to the previous tool before the new one
        // replaces it.
        if (backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item) && item?.IsLoaded == true && item.Instance != null
            && item.GearIDRange?.GetCompID(eGearComponent.Category) == PendingCategory)
        {
            var storage = backpack.AmmoStorage;
            var ammo = storage?.ClassAmmo;
            if (storage != null && ammo != null)
            {
                var saved = PendingAmmo ?? SharedAmmo;
                if (TryGetNativeClassAmmoCost(storage, out var nativeCost))
                    ammo.CostOfBullet = nativeCost;
                // The saved reserve fraction is set here as the pool fill. ApplyAmmoPercent then
                // rounds it to whole bullets and also restores the clip.
                ApplyPlayerDbCapacityToStorage(storage, preservePercent: true, reservePercentOverride: saved?.ReservePercent);
                if (saved != null)
                {
                    ApplyAmmoPercent(storage, item, saved);
                }
                else
                {
                    storage.SetAmmo(AmmoType.ClassSpecific, ammo.AmmoMaxCap);
                    item.Instance.TryCast<BulletWeapon>()?.SetCurrentClip(item.Instance.TryCast<ItemEquippable>()?.ClipSize ?? 0);
                }
                storage.UpdateSlotAmmoUI(InventorySlot.GearClass);
                storage.UpdateAllAmmoUI();
                // Flags the changed ammo so it is sent over the network sync.
                storage.NeedsSync = true;
            }

            PendingAmmo = null;
            PendingCategory = 0;
        }
        else if (Time.time >= PendingGiveUpAt)
        {
            RogueLogger.Warning("[ToolProfession] Native tool took too long to build; clearing pending switch.");
            PendingCategory = 0;
        }
    }

    /// <summary>
    /// Records the equipped class gear and its ammo fractions. Nothing is recorded if the backpack
    /// or gear is missing.
    /// </summary>
    private static void CaptureOriginalGearAndAmmo()
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item) || item?.GearIDRange == null)
                return;

            OriginalGear = item.GearIDRange;
            var storage = backpack.AmmoStorage;
            if (storage?.ClassAmmo != null)
                OriginalAmmo = CaptureAmmoPercent(storage, item);
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[ToolProfession] Failed to snapshot original class gear: " + ex.Message);
        }
    }

    private static void SaveCurrentAmmo()
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item))
                return;

            var storage = backpack.AmmoStorage;
            if (storage?.ClassAmmo == null || item == null)
                return;

            // A new object replaces SharedAmmo, so earlier clones such as OriginalAmmo stay
            // unchanged.
            SharedAmmo = CaptureAmmoPercent(storage, item);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ToolProfessionAmmoSnapshot", "[ToolProfession] Failed to snapshot tool ammo: " + ex.Message, 5f);
        }
    }

    /// <summary>
    /// Category of the gear now in the class slot, or 0 when it is missing or the lookup throws.
    /// </summary>
    private static uint CurrentCategory()
    {
        try
        {
            var item = PlayerBackpackManager.LocalBackpack;
            return item != null && item.TryGetBackpackItem(InventorySlot.GearClass, out var backpackItem) && backpackItem?.GearIDRange != null
                ? backpackItem.GearIDRange.GetCompID(eGearComponent.Category)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void RestoreOriginalGear()
    {
        try
        {
            if (OriginalGear == null)
                return;

            var category = OriginalGear.GetCompID(eGearComponent.Category);
            // The original fractions go into PendingAmmo so they take precedence over the shared
            // fractions when this equip completes.
            PendingAmmo = OriginalAmmo?.Clone();
            PendingCategory = category;
            PendingFrom = Time.time + PendingStartDelay;
            PendingGiveUpAt = Time.time + PendingGiveUpSeconds;
            PlayerBackpackManager.EquipLocalGearAsync(InventorySlot.GearClass, OriginalGear);
            RogueLogger.Info("[ToolProfession] Restored original class gear after expedition.");
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[ToolProfession] Failed to restore original class gear: " + ex.Message);
        }
    }

    internal static uint CurrentToolCategory => CurrentCategory();

    internal static bool IsFoamLauncherCategory(uint category) => category == FoamLauncherCategoryId;

    /// <summary>
    /// Finds the equipped class item's per-shot ammo cost, only for the local backpack's storage.
    /// The archetype's CostOfBullet is used first, then the item's ClassAmmoCostFactor. The result
    /// is never below 0.0001, and false means no usable cost was found.
    /// </summary>
    internal static bool TryGetNativeClassAmmoCost(PlayerAmmoStorage storage, out float cost)
    {
        cost = 0f;
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            // Storage from another player is rejected by pointer comparison.
            if (storage == null || backpack?.AmmoStorage?.Pointer != storage.Pointer
                || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item))
            {
                return false;
            }

            var equipped = item.Instance?.TryCast<ItemEquippable>();
            var archetypeData = equipped?.ArchetypeData;
            if (archetypeData != null && archetypeData.CostOfBullet > 0f)
            {
                cost = Mathf.Max(0.0001f, archetypeData.CostOfBullet);
                return true;
            }

            var costFactor = equipped?.ItemDataBlock?.ClassAmmoCostFactor;
            if (costFactor == null || costFactor.Value <= 0f)
                return false;

            // ItemDataBlock.ClassAmmoCostFactor is the per-shot class ammo cost.
            cost = Mathf.Max(0.0001f, costFactor.Value);
            return true;
        }
        catch
        {
            cost = 0f;
            return false;
        }
    }

    /// <summary>
    /// Turns the current reserve and clip into 0..1 fractions, so they can be applied to a tool
    /// with a different capacity or cost. For example, 30 of 120 bullets gives 0.25, and 3 of a
    /// 6-round clip gives 0.5.
    /// </summary>
    private static SavedAmmo CaptureAmmoPercent(PlayerAmmoStorage storage, BackpackItem item)
    {
        var ammo = storage.ClassAmmo;
        float reservePercent = 0f;
        // Bullet counts are used when available. Otherwise the raw ammo-unit ratio is used, with
        // the divisor floored to avoid division by zero.
        if (ammo != null && ammo.BulletsMaxCap > 0)
            reservePercent = Mathf.Clamp01(storage.GetBulletsInPack(ammo.AmmoType) / (float)ammo.BulletsMaxCap);
        else
            reservePercent = Mathf.Clamp01((ammo?.AmmoInPack ?? 0f) / Mathf.Max(0.0001f, ammo?.AmmoMaxCap ?? 0f));

        var weapon = item.Instance?.TryCast<BulletWeapon>();
        var equipped = item.Instance?.TryCast<ItemEquippable>();
        int clip = equipped?.ClipSize ?? 0;
        return new SavedAmmo
        {
            ReservePercent = reservePercent,
            ClipPercent = clip > 0 ? Mathf.Clamp01((((ItemEquippable)weapon)?.GetCurrentClip() ?? 0) / (float)clip) : 0f
        };
    }

    /// <summary>
    /// Writes saved fractions back in whole bullets. For example, 0.25 of 160 bullets is 40, which
    /// at cost 2.5 puts 100 units in the pack, and 0.5 of a 6-round clip sets 3 rounds.
    /// </summary>
    private static void ApplyAmmoPercent(PlayerAmmoStorage storage, BackpackItem item, SavedAmmo saved)
    {
        var ammo = storage.ClassAmmo;
        if (ammo == null)
            return;
        float max = Mathf.Max(0f, ammo.AmmoMaxCap);
        if (ammo.BulletsMaxCap > 0 && ammo.CostOfBullet > 0f)
        {
            int bullets = Mathf.Clamp(Mathf.RoundToInt(ammo.BulletsMaxCap * Mathf.Clamp01(saved.ReservePercent)), 0, ammo.BulletsMaxCap);
            ammo.AmmoInPack = Mathf.Clamp(bullets * ammo.CostOfBullet, 0f, max);
        }
        else
        {
            // Without a bullet count or cost, the fraction is applied straight to the ammo units.
            ammo.AmmoInPack = Mathf.Clamp(max * Mathf.Clamp01(saved.ReservePercent), 0f, max);
        }

        var weapon = item.Instance?.TryCast<BulletWeapon>();
        var equipped = item.Instance?.TryCast<ItemEquippable>();
        int clip = equipped?.ClipSize ?? 0;
        if (weapon != null && clip > 0)
        {
            int target = Mathf.Clamp(Mathf.RoundToInt(clip * Mathf.Clamp01(saved.ClipPercent)), 0, clip);
            weapon.SetCurrentClip(target);
        }
    }

    /// <summary>
    /// Fractions rather than counts, so one snapshot fits any tool's pool size and clip.
    /// </summary>
    private sealed class SavedAmmo
    {
        public float ClipPercent;
        public float ReservePercent;

        public SavedAmmo Clone() => new() { ClipPercent = ClipPercent, ReservePercent = ReservePercent };
    }

    /// <summary>
    /// PlayerDataBlock class ammo values as they were before scaling, used to undo the x4 change.
    /// </summary>
    private readonly struct PlayerDbAmmoSnapshot
    {
        public PlayerDbAmmoSnapshot(PlayerDataBlock data)
        {
            AmmoClassInitial = data.AmmoClassInitial;
            AmmoClassInitialOnDropin = data.AmmoClassInitialOnDropin;
            AmmoClassMaxCap = data.AmmoClassMaxCap;
            AmmoClassResourcePackMaxCap = data.AmmoClassResourcePackMaxCap;
        }

        public int AmmoClassInitial { get; }
        public int AmmoClassInitialOnDropin { get; }
        public int AmmoClassMaxCap { get; }
        public int AmmoClassResourcePackMaxCap { get; }
    }
}
