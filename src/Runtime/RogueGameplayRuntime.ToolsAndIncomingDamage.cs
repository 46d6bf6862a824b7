/*
 * Decides whether the local player's class-slot gear satisfies a named tool requirement, drives
 * the per-frame tick of the rogue runtimes, and routes resource-give and incoming-damage events to
 * card effects. The tool check reads the backpack item, resolves its gear from up to three
 * sources, flattens everything into lowercase identity text, then matches a normalized requirement
 * by alias or substring. Tick fans out to each runtime every call but throttles player modifier
 * application with _nextPlayerRuntimeModifierAt, which RequestPlayerRuntimeModifierRefresh zeroes
 * to force the next pass. ModifyIncomingDamage runs the incoming-damage notifications and then
 * rescales both damage values by the ratio the modifiers produced.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using Gear;
using QualeTra.Core;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Services;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class RogueGameplayRuntime
{
    /// <summary>
    /// Returns true for a null or blank requirement without touching the backpack; any exception
    /// while inspecting the gear is logged and yields false.
    /// </summary>
    public static bool HasLocalTool(string requiredTool)
    {
        if (string.IsNullOrWhiteSpace(requiredTool))
        {
            return true;
        }

        try
        {
            BackpackItem toolItem = PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass);
            // An unreadable or zero ItemID becomes 0, which later steps treat as "no id" and skip.
            uint itemId = TryGetBackpackItemId(toolItem, out uint backpackItemId) ? backpackItemId : 0u;
            GearIDRange localGear = TryGetLocalClassGear(toolItem, itemId);
            // Lowercased so the keyword checks and the substring fallback in MatchesRequiredTool
            // compare against lowercase requirements.
            string identityText = BuildLocalToolIdentityText(toolItem, localGear, itemId).ToLowerInvariant();
            string normalizedRequirement = NormalizeToolRequirement(requiredTool);
            bool matched = MatchesRequiredTool(normalizedRequirement, itemId, localGear, identityText);
            // Misses log at most once per 5 seconds per normalized requirement, so a repeatedly
            // checked card does not flood the log.
            if (!matched)
            {
                RogueLogger.InfoRateLimited(
                    "CardAvailability:ToolMiss:" + normalizedRequirement,
                    "[CardAvailability] Local class tool did not match required tool '" + requiredTool + "'. ItemID=" + (itemId != 0u ? itemId.ToString() : "n/a") + " Identity=" + identityText,
                    5f);
            }

            return matched;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[CardAvailability] Failed to inspect local class tool for '" + requiredTool + "'.", ex);
            return false;
        }
    }

    /// <summary>
    /// Lowercases and strips hyphens, underscores and spaces, e.g. " Sentry-Gun " becomes
    /// "sentrygun" and "C_Foam" becomes "cfoam", so spelling variants hit the same switch arm.
    /// </summary>
    private static string NormalizeToolRequirement(string requiredTool)
    {
        return (requiredTool ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .Replace(" ", string.Empty);
    }

    /// <summary>
    /// Reports false both for a null item and for an ItemID of 0, leaving itemId at 0 in either
    /// case.
    /// </summary>
    private static bool TryGetBackpackItemId(BackpackItem? item, out uint itemId)
    {
        itemId = 0u;
        if (item == null)
        {
            return false;
        }

        try
        {
            itemId = item.ItemID;
            return itemId != 0u;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries three sources in order: the item's own GearIDRange, a copy of the backpack's local
    /// GearClass range, and finally gear rebuilt from the offline gear data block for itemId; the
    /// first one available wins.
    /// </summary>
    private static GearIDRange? TryGetLocalClassGear(BackpackItem? item, uint itemId)
    {
        try
        {
            if (item?.GearIDRange != null)
            {
                return item.GearIDRange;
            }
        }
        catch
        {
        }

        // Reached when the item has no range or reading it threw; that first failure is swallowed
        // silently while this one is logged.
        try
        {
            if (PlayerBackpackManager.Current != null)
            {
                return new GearIDRange(PlayerBackpackManager.Current.GetLocalGearRange(InventorySlot.GearClass));
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("CardAvailability:GetLocalGearRangeFailed", "[CardAvailability] Failed to read local GearClass GearIDRange snapshot: " + ex.Message, 5f);
        }

        // Returns null when itemId is 0, no block exists, or the block has no GearJSON.
        return TryBuildGearFromPlayerOfflineGearId(itemId, out GearIDRange? gear) ? gear : null;
    }

    /// <summary>
    /// Builds a GearIDRange from the block's GearJSON and copies the block name and type into it,
    /// so later identity text can include them.
    /// </summary>
    private static bool TryBuildGearFromPlayerOfflineGearId(uint itemId, out GearIDRange? gear)
    {
        gear = null;
        if (itemId == 0u)
        {
            return false;
        }

        try
        {
            PlayerOfflineGearDataBlock? block = PlayerOfflineGearDataBlock.GetBlock(itemId);
            if (block == null || string.IsNullOrEmpty(block.GearJSON))
            {
                return false;
            }

            gear = new GearIDRange(block.GearJSON)
            {
                PlayfabItemId = block.name,
                OfflineGearType = block.Type
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string BuildLocalToolIdentityText(BackpackItem? item, GearIDRange? gear, uint itemId)
    {
        // Each property read below sits in its own try so one throwing getter only drops that
        // piece, not the whole identity text.
        var parts = new List<string>(16);
        if (item != null)
        {
            try { parts.Add(item.GetType().FullName ?? item.GetType().Name); } catch { }
            try { parts.Add(item.Name ?? string.Empty); } catch { }
            try { parts.Add(item.Instance?.GetType().FullName ?? string.Empty); } catch { }
        }

        // Adds a token such as "itemid:18", which a free-form requirement can match through the
        // substring fallback.
        if (itemId != 0u)
        {
            parts.Add($"itemid:{itemId}");
        }

        if (gear != null)
        {
            try { parts.Add(gear.PlayfabItemName ?? string.Empty); } catch { }
            try { parts.Add(gear.PublicGearName ?? string.Empty); } catch { }
            try { parts.Add(gear.PlayfabItemId ?? string.Empty); } catch { }
            try { parts.Add(gear.PlayfabItemInstanceId ?? string.Empty); } catch { }
            try { parts.Add(gear.OfflineGearType.ToString()); } catch { }
            // Component tokens look like "toolmain:9" and are added only for nonzero component
            // ids.
            AddGearCompText(parts, gear, eGearComponent.GearCategory, "category");
            AddGearCompText(parts, gear, eGearComponent.BaseItem, "baseitem");
            AddGearCompText(parts, gear, eGearComponent.ToolMain, "toolmain");
            AddGearCompText(parts, gear, eGearComponent.ToolDelivery, "tooldelivery");
            AddGearCompText(parts, gear, eGearComponent.ToolPayload, "toolpayload");
            AddGearCompText(parts, gear, eGearComponent.ToolTargeting, "tooltargeting");
            AddGearCompText(parts, gear, eGearComponent.ToolScreen, "toolscreen");
        }

        // Empty pieces still join in, leaving extra spaces; this does not affect the Contains
        // checks done on the result.
        return string.Join(" ", parts);
    }

    private static void AddGearCompText(List<string> parts, GearIDRange gear, eGearComponent component, string label)
    {
        uint value = GetGearCompId(gear, component);
        if (value != 0u)
        {
            parts.Add($"{label}:{value}");
        }
    }

    /// <summary>
    /// An empty normalized requirement matches, which covers inputs such as "-_" that are not blank
    /// but strip to nothing; unknown requirements fall back to a plain substring search of the
    /// identity text.
    /// </summary>
    private static bool MatchesRequiredTool(string normalizedRequirement, uint itemId, GearIDRange? gear, string identityText)
    {
        return normalizedRequirement switch
        {
            "" => true,
            "bio" or "biotracker" or "enemyscanner" or "scanner" => IsBioTrackerTool(itemId, gear, identityText),
            "sentry" or "turret" or "sentrygun" => IsSentryTool(itemId, gear, identityText),
            "gluegun" or "foam" or "glue" or "cfoam" => IsFoamTool(itemId, gear, identityText),
            "minedeployer" or "mine" or "tripmine" => IsMineDeployerTool(itemId, gear, identityText),
            _ => identityText.Contains(normalizedRequirement)
        };
    }

    /// <summary>
    /// Matches if any signal agrees: the raw item id, the BaseItem or ToolMain component id, or a
    /// keyword in the identity text, so gear read from any of the three sources can still be
    /// recognised.
    /// </summary>
    private static bool IsBioTrackerTool(uint itemId, GearIDRange? gear, string identityText)
    {
        return itemId is 18u or BioTrackerBaseItemId
            || GetGearCompId(gear, eGearComponent.BaseItem) == BioTrackerBaseItemId
            || GetGearCompId(gear, eGearComponent.ToolMain) == BioTrackerToolMainPartId
            || ContainsAny(identityText, "bio", "tracker", "scanner", "enemyscanner", "offlinegear_id_18", "gear_0018");
    }

    /// <summary>
    /// Same pattern as the other tool checks; a ToolMain component id of 9 counts as a sentry even
    /// when item id and names do not match.
    /// </summary>
    private static bool IsSentryTool(uint itemId, GearIDRange? gear, string identityText)
    {
        return itemId is 23u or SentryBaseItemId
            || GetGearCompId(gear, eGearComponent.BaseItem) == SentryBaseItemId
            || GetGearCompId(gear, eGearComponent.ToolMain) == 9u
            || ContainsAny(identityText, "sentry", "turret", "offlinegear_id_23", "gear_0023");
    }

    /// <summary>
    /// A ToolDelivery component of 4 also qualifies, giving one more path when only gear components
    /// are known.
    /// </summary>
    private static bool IsFoamTool(uint itemId, GearIDRange? gear, string identityText)
    {
        return itemId is 17u or FoamBaseItemId
            || GetGearCompId(gear, eGearComponent.BaseItem) == FoamBaseItemId
            || GetGearCompId(gear, eGearComponent.ToolMain) == FoamToolMainPartId
            || GetGearCompId(gear, eGearComponent.ToolDelivery) == 4u
            || ContainsAny(identityText, "glue", "foam", "cfoam", "c-foam", "offlinegear_id_17", "gear_0017");
    }

    /// <summary>
    /// Besides base item and ToolMain, a ToolDelivery of 2 or a ToolPayload of 1 is enough on its
    /// own to count as a mine deployer.
    /// </summary>
    private static bool IsMineDeployerTool(uint itemId, GearIDRange? gear, string identityText)
    {
        return itemId is 20u or MineDeployerBaseItemId
            || GetGearCompId(gear, eGearComponent.BaseItem) == MineDeployerBaseItemId
            || GetGearCompId(gear, eGearComponent.ToolMain) == MineDeployerToolMainPartId
            || GetGearCompId(gear, eGearComponent.ToolDelivery) == 2u
            || GetGearCompId(gear, eGearComponent.ToolPayload) == 1u
            || ContainsAny(identityText, "mine", "tripmine", "minedeployer", "offlinegear_id_20", "gear_0020");
    }

    /// <summary>
    /// Returns 0 for null gear or a failed read, so callers comparing against a specific nonzero id
    /// simply get no match.
    /// </summary>
    private static uint GetGearCompId(GearIDRange? gear, eGearComponent component)
    {
        if (gear == null)
        {
            return 0u;
        }

        try
        {
            return gear.GetCompID(component);
        }
        catch
        {
            return 0u;
        }
    }

    /// <summary>
    /// Runs every runtime's per-frame state update in a fixed order, then applies player modifiers
    /// only when their scheduled time has passed, and finishes with the blood debt state tick.
    /// </summary>
    public static void Tick(float now)
    {
        ResourceEffectRuntime.TickState(now);
        PlayerBuffRuntime.TickState(now);
        TickStrongGlue(now);
        TickEtherealizationReticle(now);
        SkilledHandsRuntime.Tick(now);
        EnemyStateRuntime.TickRegenerationState(now);
        ScanEffectRuntime.TickState(now);
        ProminentBladeRuntime.Tick(now);
        ToolCardRuntime.Tick(now);
        EnemyCatchupRuntime.Tick(now, Players);
        SecondWaveCardRuntime.Tick(now, Players);
        DeusExMachinaRuntime.Tick(now);
        TempHealthRuntime.Tick(now);
        WeaponEffectRuntime.TickState(now);
        TickBufferPaddingRuntime(now);
        // _nextPlayerRuntimeModifierAt of 0 (set by RequestPlayerRuntimeModifierRefresh) makes
        // this pass run on the next call.
        if (now >= _nextPlayerRuntimeModifierAt)
        {
            ApplyPlayerRuntimeModifiers(now);
            // Transient move-speed effects need frequent reapplication; the Linq check looks for
            // any emergency evasion window whose end time is still at or after now.
            bool hasTransientMoveSpeedWork = SecondWaveCardRuntime.HasTransientMoveSpeedWork(now) || RogueEscapePlanRuntime.HasAnyActiveMoveSpeed(now)
                || System.Linq.Enumerable.Any(PlayerBuffRuntime.EmergencyEvasionActiveUntil.Values, until => now <= until);
            // Reschedules at 0.1 s while any transient move-speed work is active, otherwise 3 s;
            // e.g. at now=10 with no such work the next pass is at 13.
            _nextPlayerRuntimeModifierAt = now + (hasTransientMoveSpeedWork ? 0.1f : 3f);
        }

        EnemyStateRuntime.TickBloodDebtState(now);
    }

    /// <summary>
    /// Acts as a small state machine: outside combat music it clears the combat flag and bleed
    /// timer; on the first combat frame it schedules the first bleed 3 s out and returns; after
    /// that it drains once every 0.5 s.
    /// </summary>
    internal static void TickBloodDebtDrain(float now)
    {
        if (!BloodDebtActive || !BloodDebtDrainEnabled)
        {
            return;
        }

        bool inCombatMusicState = IsBloodDebtCombatMusicStateActive();

        if (!inCombatMusicState)
        {
            if (BloodDebtCombatStateActive)
            {
                RogueLogger.Info("[BloodDebt] Combat music state ended; runtime bleed stopped.");
            }

            // Resetting the timer to 0 means a later combat start always goes through the 3 s
            // warm-up branch below.
            BloodDebtCombatStateActive = false;
            EnemyStateRuntime._nextBloodDebtBleedAt = 0f;
            return;
        }

        if (!BloodDebtCombatStateActive)
        {
            BloodDebtCombatStateActive = true;
            EnemyStateRuntime._nextBloodDebtBleedAt = now + 3f;
            RogueLogger.Info("[BloodDebt] Combat music state detected; runtime bleed begins in 3s.");
            return;
        }

        if (now < EnemyStateRuntime._nextBloodDebtBleedAt)
        {
            return;
        }

        // Scheduled from now rather than from the previous due time, so a late frame delays later
        // bleeds instead of firing several at once.
        EnemyStateRuntime._nextBloodDebtBleedAt = now + 0.5f;
        ApplyBloodDebtDrain();
    }

    /// <summary>
    /// The drama state is checked first; a state outside the three listed cases does not return
    /// false but falls through to the music state check.
    /// </summary>
    private static bool IsBloodDebtCombatMusicStateActive()
    {
        try
        {
            switch (DramaManager.CurrentStateEnum)
            {
                case DRAMA_State.Alarm:
                case DRAMA_State.Uplink:
                case DRAMA_State.KeepAlert:
                    return true;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "BloodDebtDramaStateReadFailed",
                "[BloodDebt] DramaManager state read failed; checking music state fallback. " + ex.Message,
                5f);
        }

        // Any of these music states counts as combat; a failed read here treats combat as
        // inactive, which stops the bleed.
        try
        {
            MUS_State state = MusicManager.CurrentState();
            return state == MUS_State.Alarm
                || state == MUS_State.Uplink
                || state == MUS_State.Tank
                || state == MUS_State.TankFinal
                || state == MUS_State.MegaTank
                || state == MUS_State.Hibernate
                || state == MUS_State.Boss
                || state == MUS_State.BossFinal;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited(
                "BloodDebtMusicStateReadFailed",
                "[BloodDebt] MusicManager state read failed; treating combat music as inactive. " + ex.Message,
                5f);
            return false;
        }
    }

    /// <summary>
    /// Calls Reset on each registered service in collection order.
    /// </summary>
    private static void ResetServices()
    {
        foreach (IRogueRuntimeService service in Services)
        {
            service.Reset();
        }
    }

    /// <summary>
    /// Advances each registered service with the same timestamp, in collection order.
    /// </summary>
    private static void TickServices(float now)
    {
        foreach (IRogueRuntimeService service in Services)
        {
            service.Tick(now);
        }
    }

    /// <summary>
    /// Both players are registered before any check so later lookups by player id find them.
    /// </summary>
    public static void OnGiveHealth(PlayerAgent receiver, PlayerAgent giver, float amountRel)
    {
        RegisterPlayer(receiver);
        RegisterPlayer(giver);
        if (amountRel > 0f)
        {
            // amountRel is scaled by 100 before CaptureHealthDelta, e.g. 0.2 becomes 20.
            DispatchHealthChanged(receiver, CaptureHealthDelta(receiver, amountRel * 100f), "GiveHealth");
            if (PlayerLifeStateRuntime.HasListeners)
            {
                PlayerLifeStateRuntime.OnPlayerHealthAdded(receiver, "GiveHealth");
            }
        }

        // Mutual supply mirrors only positive gives between two different players when the effect
        // is owned by the giver locally, and not while a mirror is already in progress, which also
        // keeps the mirrored self-give from mirroring again.
        if (amountRel <= 0f
            || !MutualSupplyActive
            || ResourceEffectRuntime._mirroringResource
            || giver == null
            || IsSamePlayer(receiver, giver)
            || !IsLocalCardEffectOwner("MutualSupply", giver))
        {
            return;
        }

        // The giver receives amountRel times the mirror ratio, while the dispatched event reports
        // the original unscaled amount.
        MirrorResource(() => giver.GiveHealth(giver, amountRel * GetMutualSupplyMirrorRatio()));
        DispatchResourcePackUsed(giver, receiver, "Health", amountRel);
    }

    /// <summary>
    /// When the effect applies, healing is queued through QueueChronicTherapy and amountRel is
    /// zeroed through the ref, so the caller's immediate heal becomes nothing; it returns true only
    /// in that case.
    /// </summary>
    public static bool TryInterceptChronicTherapy(PlayerAgent? receiver, PlayerAgent? giver, ref float amountRel)
    {
        if (!ChronicTherapyActive
            || receiver == null
            || amountRel <= 0f
            || (!IsLocalCardEffectOwner("ChronicTherapy", receiver) && !IsLocalPlayer(receiver)))
        {
            return false;
        }

        RegisterPlayer(receiver);
        RegisterPlayer(giver);
        QueueChronicTherapy(receiver);
        amountRel = 0f;
        return true;
    }

    /// <summary>
    /// Unlike OnGiveHealth there is no positive-amount check here, so a zero or negative amount
    /// still mirrors.
    /// </summary>
    public static void OnGiveDisinfection(PlayerAgent receiver, PlayerAgent giver, float amountRel)
    {
        RegisterPlayer(receiver);
        RegisterPlayer(giver);

        if (!MutualSupplyActive
            || ResourceEffectRuntime._mirroringResource
            || giver == null
            || IsSamePlayer(receiver, giver)
            || !IsLocalCardEffectOwner("MutualSupply", giver))
        {
            return;
        }

        MirrorResource(() => giver.GiveDisinfection(giver, amountRel * GetMutualSupplyMirrorRatio()));
        DispatchResourcePackUsed(giver, receiver, "Disinfection", amountRel);
    }

    public static void OnGiveAmmo(PlayerAgent receiver, PlayerAgent giver, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
    {
        RegisterPlayer(receiver);
        RegisterPlayer(giver);
        // Told about every class ammo give before the mutual supply checks, so tool card tracking
        // is independent of mirroring.
        ToolCardRuntime.OnToolAmmoGiven(receiver, ammoClassRel);

        if (!MutualSupplyActive
            || ResourceEffectRuntime._mirroringResource
            || giver == null
            || IsSamePlayer(receiver, giver)
            || !IsLocalCardEffectOwner("MutualSupply", giver))
        {
            return;
        }

        // The same ratio scales each ammo type; the dispatched amount is the unscaled sum, e.g.
        // 0.1 + 0.2 + 0.3 reports 0.6.
        float mirrorRatio = GetMutualSupplyMirrorRatio();
        MirrorResource(() => giver.GiveAmmoRel(giver, ammoStandardRel * mirrorRatio, ammoSpecialRel * mirrorRatio, ammoClassRel * mirrorRatio));
        DispatchResourcePackUsed(giver, receiver, "AmmoOrTool", ammoStandardRel + ammoSpecialRel + ammoClassRel);
    }

    /// <summary>
    /// Stores the player's health percent keyed by player id before a change, writing 0 when the
    /// read fails.
    /// </summary>
    public static void BeforePlayerHealthChanged(PlayerAgent player)
    {
        if (player == null)
        {
            return;
        }

        RegisterPlayer(player);
        PlayerBuffRuntime.HealthBeforeChange[GetPlayerId(player)] = TryGetHealthPercent(player, out float healthBefore) ? healthBefore : 0f;
    }

    public static void OnPlayerDamage(PlayerAgent player, float damage, string reason)
    {
        if (player == null)
        {
            return;
        }

        RegisterPlayer(player);
        // Damage is forced negative with -abs, so either sign of input yields a health loss delta.
        DispatchHealthChanged(player, CaptureHealthDelta(player, -Mathf.Abs(damage)), reason);
        if (PlayerLifeStateRuntime.HasListeners)
        {
            PlayerLifeStateRuntime.OnPlayerDamageResolved(player, reason);
        }
        MarkStressResponseIncomingDamageDispatched(player);
        TryTriggerEmergencyEvasion(player, Mathf.Abs(damage), reason);
        TryApplyHyperplasiaReaction(player, Mathf.Abs(damage));
        // Only positive damage with reason "MeleeDamage" (any case) triggers buffer padding here,
        // and with no source agent.
        if (damage > 0f && string.Equals(reason, "MeleeDamage", StringComparison.OrdinalIgnoreCase))
        {
            TryTriggerBufferPadding(player, null);
        }
    }

    public static void OnPlayerHealthAdded(PlayerAgent player, string reason)
    {
        if (player == null)
        {
            return;
        }

        RegisterPlayer(player);
        if (PlayerLifeStateRuntime.HasListeners)
        {
            PlayerLifeStateRuntime.OnPlayerHealthAdded(player, reason);
        }
    }

    /// <summary>
    /// Ignores non-positive damage and damage bases that do not cast to a player damage base;
    /// everything after registration applies only to enemy sources.
    /// </summary>
    public static void OnIncomingPlayerMeleeDamage(Dam_SyncedDamageBase? damageBase, float damage, Agent? sourceAgent)
    {
        if (damage <= 0f || damageBase == null)
        {
            return;
        }

        try
        {
            PlayerAgent? player = damageBase.TryCast<Dam_PlayerDamageBase>()?.Owner;
            if (player == null)
            {
                return;
            }

            RegisterPlayer(player);
            if (!IsEnemyAttackSourceForPlayer(sourceAgent))
            {
                return;
            }

            TryApplyToxicMutationInfectionFromEnemyAttack(player, "IncomingMelee", sourceAgent, ToxicMutationMeleeInfectionOnEnemyAttack);
            SecondWaveCardRuntime.OnIncomingEnemyMeleeDamage(player, damage, sourceAgent);

            // The resolved enemy may be null; it is passed as is to the limb health, regeneration
            // and blood debt bookkeeping.
            EnemyAgent? enemySource = GetEnemyAttackSource(sourceAgent);
            TryApplyBrattyRegenerationLimbHealth(enemySource);
            RememberCombatEnemyForRegeneration(enemySource, GetEnemyInstanceId(enemySource));
            RememberBloodDebtCombatEnemy(enemySource, GetEnemyInstanceId(enemySource));

            // Buffer padding needs the card active and the attacker within its range check.
            if (BufferPaddingActive && IsEnemyCloseEnoughForBufferPadding(sourceAgent, player))
            {
                RogueLogger.InfoRateLimited(
                    "BufferPaddingIncomingMelee",
                    "[BufferPadding] Incoming melee damage detected from " + DescribeAgent(sourceAgent) + ".",
                    1f);
                TryTriggerBufferPadding(player, sourceAgent);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[IncomingDamage] Failed to process incoming player melee damage.", ex);
        }
    }

    /// <summary>
    /// No source filtering is done here; the ranged event receives a null enemy while the
    /// projectile event gets the impact position.
    /// </summary>
    public static void OnIncomingPlayerShooterProjectileDamage(Dam_SyncedDamageBase? damageBase, float damage, Vector3 position)
    {
        if (damage <= 0f || damageBase == null)
        {
            return;
        }

        try
        {
            PlayerAgent? player = damageBase.TryCast<Dam_PlayerDamageBase>()?.Owner;
            if (player == null)
            {
                return;
            }

            RegisterPlayer(player);
            TryApplyToxicMutationInfectionFromRangedAttack(player, "IncomingShooterProjectile", damage);
            SecondWaveCardRuntime.OnIncomingEnemyRangedDamage(player, damage, null);
            SecondWaveCardRuntime.OnIncomingShooterProjectileDamage(player, damage, position);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[IncomingDamage] Failed to process incoming shooter projectile damage.", ex);
        }
    }

    public static void OnIncomingPlayerDamage(Dam_PlayerDamageBase? damageBase, float damage, float originalDamage, Agent? sourceAgent)
    {
        if (damageBase?.Owner == null)
        {
            return;
        }

        // Falls back to originalDamage when damage is zero or negative, e.g. damage 0 and
        // originalDamage 15 gives 15.
        float effectiveDamage = damage > 0f ? damage : originalDamage;
        if (effectiveDamage <= 0f)
        {
            return;
        }

        try
        {
            PlayerAgent player = damageBase.Owner;
            RegisterPlayer(player);
            // Stress response is dispatched before the enemy-source check, so damage from any
            // source counts for it.
            DispatchStressResponseIncomingDamage(player, effectiveDamage, "IncomingDamage");

            if (!IsEnemyAttackSourceForPlayer(sourceAgent))
            {
                if (BufferPaddingActive)
                {
                    RogueLogger.InfoRateLimited(
                        "BufferPaddingIgnoredIncoming",
                        "[BufferPadding] Ignored incoming damage source " + DescribeAgent(sourceAgent) + ".",
                        2f);
                }
                return;
            }

            EnemyAgent? enemySource = GetEnemyAttackSource(sourceAgent);
            // Ranged damage reaches SecondWaveCardRuntime only with a resolved enemy, unlike the
            // shooter projectile path.
            if (enemySource != null)
            {
                SecondWaveCardRuntime.OnIncomingEnemyRangedDamage(player, effectiveDamage, enemySource);
            }
            TryApplyBrattyRegenerationLimbHealth(enemySource);
            RememberCombatEnemyForRegeneration(enemySource, GetEnemyInstanceId(enemySource));
            RememberBloodDebtCombatEnemy(enemySource, GetEnemyInstanceId(enemySource));

            if (BufferPaddingActive && IsEnemyCloseEnoughForBufferPadding(sourceAgent, player))
            {
                RogueLogger.InfoRateLimited(
                    "BufferPaddingIncomingAny",
                    "[BufferPadding] Incoming close enemy damage detected from " + DescribeAgent(sourceAgent) + ".",
                    1f);
                TryTriggerBufferPadding(player, sourceAgent);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[IncomingDamage] Failed to process incoming player damage.", ex);
        }
    }

    /// <summary>
    /// Notifies OnIncomingPlayerDamage first, then lets TryModifyIncomingDamage change a base value
    /// and scales both ref values by the same ratio so their relation is kept.
    /// </summary>
    public static void ModifyIncomingDamage(PlayerAgent? player, ref float damage, ref float originalDamage, Agent? sourceAgent)
    {
        if (player == null)
        {
            return;
        }

        // Negative inputs clamp to 0, and originalDamage stands in when damage is not positive.
        float baseDamage = Mathf.Max(0f, damage > 0f ? damage : originalDamage);
        float preModifiedDamage = baseDamage;
        OnIncomingPlayerDamage(player.Damage, damage, originalDamage, sourceAgent);
        if (baseDamage <= 0f)
        {
            return;
        }

        bool modified = false;
        // Skipped when ConsumeRecentIncomingDamageModification returns true;
        // ModifyDirectIncomingDamage calls MarkRecentIncomingDamageModification after it changes a
        // hit.
        if (!ConsumeRecentIncomingDamageModification(player) && TryModifyIncomingDamage(player, ref baseDamage))
        {
            modified = true;
        }

        if (!modified)
        {
            return;
        }

        // Example: damage 10, originalDamage 12, base cut from 10 to 6 gives ratio 0.6, so damage
        // becomes 6 and originalDamage 7.2; with damage 0 the base comes from originalDamage and
        // only that value changes.
        float ratio = preModifiedDamage > 0.001f ? Mathf.Max(0f, baseDamage / preModifiedDamage) : 0f;
        damage = Mathf.Max(0f, damage * ratio);
        originalDamage = Mathf.Max(0f, originalDamage * ratio);
    }

    /// <summary>
    /// Uses a single damage value for both inputs of ModifyIncomingDamage and reports whether it
    /// moved by more than EtherealizationAimEpsilon.
    /// </summary>
    public static bool ModifyDirectIncomingDamage(PlayerAgent? player, ref float damage, Agent? sourceAgent)
    {
        if (player == null || damage <= 0f)
        {
            return false;
        }

        float originalDamage = damage;
        float preModifiedDamage = damage;
        ModifyIncomingDamage(player, ref damage, ref originalDamage, sourceAgent);
        bool modified = Mathf.Abs(preModifiedDamage - damage) > EtherealizationAimEpsilon;
        if (modified)
        {
            MarkRecentIncomingDamageModification(player);
        }

        return modified;
    }

    /// <summary>
    /// Makes the next Tick apply player runtime modifiers regardless of the current 0.1 s or 3 s
    /// schedule.
    /// </summary>
    public static void RequestPlayerRuntimeModifierRefresh()
    {
        _nextPlayerRuntimeModifierAt = 0f;
    }
}
