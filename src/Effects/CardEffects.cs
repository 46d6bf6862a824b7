using System;
using System.Collections.Generic;
using QualeTra.Data;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Events;
using QualeTra.Modifiers;
using Agents;
using GameData;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QualeTra.Effects;

public sealed class LogOnlyEffect : IRogueEffect
{
    public LogOnlyEffect(string type) => Type = type;
    public string Type { get; }

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // Only logs what would be applied and changes no state.
        RogueLogger.Info($"[P1] Would apply effect '{effect.Type}' from card {sourceCard.PersistentID}:{Localization.RogueLocalization.DisplayName(sourceCard)}. StateVersion={state.Version}");
    }
}

/// <summary>
/// 交流补给：对队友使用资源包时，按 MirrorRatio（默认 75%）返还给使用者；实际返还由运行时资源 hook 完成。
/// </summary>
public sealed class MutualSupplyEffect : IRogueEffect, IOnResourcePackUsed, IResettableRuntimeListener
{
    private bool _active;
    public string Type => "MutualSupply";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        ulong owner = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        _active = true;
        // A negative ratio is clamped to zero; there is no upper bound, so values above 1 return
        // more than was given.
        RogueGameplayRuntime.MutualSupplyMirrorRatio = Mathf.Max(0f, EffectParameters.GetFloat(effect, "MirrorRatio", 0.75f));
        RogueGameplayRuntime.MutualSupplyActive = true;
        RogueLogger.Info($"[MutualSupply] Armed for player {owner}. Runtime resource hooks mirror {RogueGameplayRuntime.MutualSupplyMirrorRatio:P0} to the user when target is an ally.");
    }

    public void OnResourcePackUsed(ResourcePackUsedContext context)
    {
        // Only the owner's use of a pack on another player counts; self-use and other players' use
        // are ignored.
        if (!_active || !context.UsedOnOtherPlayer || !RogueGameplayRuntime.IsLocalCardEffectOwner(Type, context.UserPlayerId)) return;
        // The mirror itself is done by the runtime resource hooks; this only logs, and the logged
        // amount uses a fixed half rather than the configured ratio.
        RogueLogger.Info($"[MutualSupply] Runtime mirror observed for player {context.UserPlayerId}: {context.Amount * 0.5f:0.##} {context.ResourceType} from ally use.");
    }
    public void ResetRuntimeState() => _active = false;
}

/// <summary>突出刃：授予 Kain轻工-封魔（PlayerOfflineGear 61201），满蓄力近战命中后释放 YAMATO 真空波。</summary>
public sealed class ProminentBladeEffect : IRogueEffect, IOnMeleeHit, IResettableRuntimeListener
{
    private const string GrantInstancePrefix = "KRP_ProminentBlade_";
    private const int DefaultPlayerOfflineGearId = 61201;
    private const string InternalItemId = "KRP_ProminentBlade";
    private const string DisplayItemName = "Kain轻工-封魔";
    private const int DefaultGearCategoryId = 61451;
    private const string BuiltInGearJson = "{\"Ver\":1,\"Name\":\"<#45B7FF>Kain轻工-封魔</color>\",\"Packet\":{\"Comps\":{\"Length\":5,\"a\":{\"c\":2,\"v\":61451},\"b\":{\"c\":3,\"v\":163},\"c\":{\"c\":4,\"v\":41},\"d\":{\"c\":50,\"v\":12}},\"MatTrans\":{\"tDecalA\":{\"scale\":0.1},\"tDecalB\":{\"scale\":0.1},\"tPattern\":{\"scale\":0.1}},\"publicName\":{\"data\":\"Kain轻工-封魔\"}}}";
    private static readonly Dictionary<Player.InventorySlot, Gear.GearIDRange> OriginalGearBySlot = new();
    private bool _active;
    public string Type => "ProminentBlade";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        VelmeliaHeavyWeaponDataRegistry.RegisterBuiltInData();

        if (!TryResolveGear(EffectParameters.GetInt(effect, "PlayerOfflineGearId", DefaultPlayerOfflineGearId), out PlayerOfflineGearDataBlock? gear)) return;
        if (!TryBuildGearIdRange(gear, out GearIDRange? gearIdRange) || gearIdRange == null) return;

        InventorySlot slot = EffectParameters.GetEnum(effect, "Slot", InventorySlot.GearClass);

        try
        {
            // The snapshot is taken before equipping; reversing these would record the granted
            // blade as the original.
            CaptureOriginalGear(slot);
            PlayerBackpackManager.EquipLocalGearAsync(slot, gearIdRange, null);
            // Ammo data is resent after the swap so the new loadout is synchronised.
            PlayerBackpackManager.SendLocalAmmoData();
            // Melee hits release waves only after the equip call has returned without throwing.
            _active = true;
            ProminentBladeRuntime.Arm(new ProminentBladeConfig
            {
                SwordWaveDamage = EffectParameters.GetFloat(effect, "SwordWaveDamage", 20f),
                SwordWaveRange = EffectParameters.GetFloat(effect, "SwordWaveRange", 15f),
                SwordWaveWidth = EffectParameters.GetFloat(effect, "SwordWaveWidth", 6f),
                SwordWavePierceCount = EffectParameters.GetInt(effect, "SwordWavePierceCount", 3),
                SwordWaveVisualSegments = EffectParameters.GetInt(effect, "SwordWaveVisualSegments", 28),
                SwordWaveVisualDuration = EffectParameters.GetFloat(effect, "SwordWaveVisualDuration", 3f),
                SwordWaveColor = EffectParameters.GetString(effect, "SwordWaveColor", "#45B7FF"),
                SwordWaveAudioEvent = EffectParameters.GetString(effect, "SwordWaveAudioEvent", "Play_YamatoAttackLaunch_3D"),
                SwordWaveSpeed = EffectParameters.GetFloat(effect, "SwordWaveSpeed", 10f),
                TriggerCooldown = EffectParameters.GetFloat(effect, "TriggerCooldown", 0.35f),
                GearCategoryId = (uint)EffectParameters.GetInt(effect, "GearCategoryId", DefaultGearCategoryId),
                FullChargeElapsedSeconds = EffectParameters.GetFloat(effect, "FullChargeElapsedSeconds", 0.85f),
                FullChargeReadyWindow = EffectParameters.GetFloat(effect, "FullChargeReadyWindow", 2f),
                FullChargeDamageThreshold = EffectParameters.GetFloat(effect, "FullChargeDamageThreshold", 5f)
            });
            // The logged id is always the default because TryResolveGear overrides any other
            // value.
            RogueLogger.Info($"[ProminentBlade] Granted {DisplayItemName} ({DefaultPlayerOfflineGearId}) to slot {slot} from card {sourceCard.PersistentID}:{Localization.RogueLocalization.DisplayName(sourceCard)}.");
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[ProminentBlade] Failed to equip {DisplayItemName} ({DefaultPlayerOfflineGearId}) to slot {slot}.", ex);
        }
    }

    public void OnMeleeHit(MeleeHitContext context)
    {
        // Only full-charge hits fire a wave, and only after Apply completed the equip.
        if (!_active || !context.IsFullCharge) return;
        // If the attacker is not among the known players, no wave is released.
        if (!TryResolvePlayer(context.AttackerPlayerId, out PlayerAgent? player) || player == null) return;
        ProminentBladeRuntime.TryReleaseSwordWave(player, context.AttackerPlayerId, context.EnemyInstanceId);
    }

    public void ResetRuntimeState()
    {
        _active = false;
        ProminentBladeRuntime.Reset();
    }

    public static void RestoreOriginalGear()
    {
        if (OriginalGearBySlot.Count == 0) return;

        foreach (KeyValuePair<Player.InventorySlot, Gear.GearIDRange> kvp in OriginalGearBySlot)
        {
            try
            {
                Player.InventorySlot slot = kvp.Key;
                // A slot is restored only while it still holds the blade, so gear the player
                // swapped in afterwards is kept.
                if (!IsCurrentProminentBladeGrant(slot)) continue;

                PlayerBackpackManager.EquipLocalGearAsync(slot, kvp.Value, null);
                RogueLogger.Info($"[ProminentBlade] Restored original gear for slot {slot} after expedition cleanup.");
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[ProminentBlade] Failed to restore original gear for slot {kvp.Key}.", ex);
            }
        }

        // Snapshots are cleared even when a restore failed or was skipped, so a later grant takes
        // a fresh snapshot.
        OriginalGearBySlot.Clear();
        try { PlayerBackpackManager.SendLocalAmmoData(); }
        catch (Exception ex) { RogueLogger.Error("[ProminentBlade] Failed to sync ammo after restoring original gear.", ex); }
    }

    private static bool TryResolveGear(int playerOfflineGearId, out PlayerOfflineGearDataBlock? block)
    {
        block = null;

        // 防止卡牌 JSON 被改成非法 ID；强制使用固定的数据块 ID。
        if (playerOfflineGearId != DefaultPlayerOfflineGearId)
        {
            RogueLogger.Warning($"[ProminentBlade] Ignoring unsupported PlayerOfflineGearDataBlock {playerOfflineGearId}; expected {DefaultPlayerOfflineGearId}.");
            playerOfflineGearId = DefaultPlayerOfflineGearId;
        }

        try
        {
            block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock((uint)playerOfflineGearId);
            // A missing block is a success with a null result; TryBuildGearIdRange then falls back
            // to the built-in gear JSON.
            if (block == null)
            {
                RogueLogger.Info($"[ProminentBlade] PlayerOfflineGearDataBlock {playerOfflineGearId} was not found; using built-in temporary GearJSON so it stays out of the selectable weapon list.");
                return true;
            }

            // A block that exists with empty GearJSON aborts the grant rather than using the
            // built-in JSON.
            if (string.IsNullOrEmpty(block.GearJSON))
            {
                RogueLogger.Warning($"[ProminentBlade] PlayerOfflineGearDataBlock {playerOfflineGearId} has empty GearJSON.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[ProminentBlade] Failed to resolve PlayerOfflineGearDataBlock {playerOfflineGearId}.", ex);
            return false;
        }
    }

    private static bool TryBuildGearIdRange(PlayerOfflineGearDataBlock? block, out GearIDRange? gearIdRange)
    {
        gearIdRange = null;

        try
        {
            string gearJson = block?.GearJSON ?? BuiltInGearJson;
            // The Playfab ids stamped here are the markers IsProminentBladeGrant looks for when
            // restoring.
            gearIdRange = new GearIDRange(gearJson)
            {
                PlayfabItemId = DisplayItemName,
                PlayfabItemInstanceId = $"{GrantInstancePrefix}{DefaultPlayerOfflineGearId}",
                OfflineGearType = block?.Type ?? eOfflineGearType.RundownSpecificInventory
            };
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[ProminentBlade] Failed to build GearIDRange for {DisplayItemName} ({DefaultPlayerOfflineGearId}).", ex);
            return false;
        }
    }

    /// <summary>
    /// Linear search over the runtime's players; null entries are skipped.
    /// </summary>
    private static bool TryResolvePlayer(ulong playerId, out PlayerAgent? player)
    {
        player = null;
        foreach (PlayerAgent candidate in RogueGameplayRuntime.Players)
        {
            if (candidate != null && RogueGameplayRuntime.GetPlayerId(candidate) == playerId)
            {
                player = candidate;
                return true;
            }
        }

        return false;
    }

    private static void CaptureOriginalGear(Player.InventorySlot slot)
    {
        // Only the first snapshot per slot is kept; re-granting must not overwrite the real
        // original with the blade.
        if (OriginalGearBySlot.ContainsKey(slot)) return;

        if (!TryCloneLocalGear(slot, out Gear.GearIDRange? original) || original == null)
        {
            RogueLogger.Warning($"[ProminentBlade] Could not snapshot original gear for slot {slot}; temporary gear may need manual cleanup if carried out.");
            return;
        }

        // A slot already holding the blade records nothing, so restore will not re-equip the blade
        // over itself.
        if (IsProminentBladeGrant(original))
        {
            RogueLogger.Warning($"[ProminentBlade] Slot {slot} already contains Prominent Blade, so no original gear snapshot was recorded.");
            return;
        }

        OriginalGearBySlot[slot] = original;
    }

    /// <summary>
    /// The live backpack item is tried first; if it is absent or throws, the gear range from the
    /// current backpack is used instead.
    /// </summary>
    private static bool TryCloneLocalGear(Player.InventorySlot slot, out Gear.GearIDRange? gear)
    {
        gear = null;

        try
        {
            BackpackItem local = PlayerBackpackManager.GetLocalItem(slot);
            if (local?.GearIDRange != null)
            {
                gear = CloneGearRange(local.GearIDRange);
                return true;
            }
        }
        catch
        {
            // Fall through to range lookup.
        }

        try
        {
            if (PlayerBackpackManager.Current == null) return false;
            gear = new Gear.GearIDRange(PlayerBackpackManager.Current.GetLocalGearRange(slot));
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"[ProminentBlade] Failed to read local gear range for slot {slot}.", ex);
            return false;
        }
    }

    /// <summary>
    /// A copy is taken so the stored snapshot does not share an object with the equipped item,
    /// keeping its Playfab ids for grant detection.
    /// </summary>
    private static Gear.GearIDRange CloneGearRange(Gear.GearIDRange source) =>
        new(source.GetPacketStruct())
        {
            PlayfabItemId = source.PlayfabItemId,
            PlayfabItemInstanceId = source.PlayfabItemInstanceId,
            OfflineGearType = source.OfflineGearType
        };

    private static bool IsCurrentProminentBladeGrant(Player.InventorySlot slot)
    {
        try
        {
            BackpackItem local = PlayerBackpackManager.GetLocalItem(slot);
            return local?.GearIDRange != null && IsProminentBladeGrant(local.GearIDRange);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any of three markers counts as the blade: the grant instance prefix, the display name, or
    /// the internal item id, all compared case-insensitively.
    /// </summary>
    private static bool IsProminentBladeGrant(Gear.GearIDRange gear) =>
        (!string.IsNullOrEmpty(gear.PlayfabItemInstanceId) && gear.PlayfabItemInstanceId.StartsWith(GrantInstancePrefix, StringComparison.OrdinalIgnoreCase))
        || string.Equals(gear.PlayfabItemId, DisplayItemName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(gear.PlayfabItemId, InternalItemId, StringComparison.OrdinalIgnoreCase);
}

public sealed class ChargeEffect : IRogueEffect
{
    public string Type => "Charge";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmCharge(EffectParameters.GetFloat(effect, "MoveSpeedPercent", 0.3f));
    }
}
public sealed class SpriteHealingEffect : IRogueEffect
{
    public string Type => "SpriteHealing";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // Unlike its neighbours this effect registers no local owner before arming.
        SecondWaveCardRuntime.ArmSpriteHealing(EffectParameters.GetFloat(effect, "Radius", 8f), EffectParameters.GetFloat(effect, "HealPerSecondPercent", 0.01f), EffectParameters.GetFloat(effect, "DisinfectPerSecond", 0.01f), EffectParameters.GetFloat(effect, "TickInterval", 1f), EffectParameters.GetIntArray(effect, "FlareItemIds", new[] { 114, 130, 167, 174 }));
    }
}
public sealed class CatalyticReactionEffect : IRogueEffect
{
    public string Type => "CatalyticReaction";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmCatalyticReaction(EffectParameters.GetFloat(effect, "ReductionScale", 1f));
    }
}
public sealed class ChainLightningEffect : IRogueEffect
{
    public string Type => "ChainLightning";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmChainLightning(EffectParameters.GetFloat(effect, "Chance", 0.25f), EffectParameters.GetFloat(effect, "JumpRadius", 18f), EffectParameters.GetInt(effect, "MaxJumps", 10), EffectParameters.GetFloat(effect, "StaggerMultiplier", 3f));
    }
}
public sealed class PurifyingFlameEffect : IRogueEffect
{
    public string Type => "PurifyingFlame";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmPurifyingFlame(EffectParameters.GetFloat(effect, "Radius", 8f), EffectParameters.GetFloat(effect, "Duration", 30f), EffectParameters.GetFloat(effect, "DamagePerSecond", 15f), EffectParameters.GetFloat(effect, "TickInterval", 1f), EffectParameters.GetIntArray(effect, "FlareItemIds", new[] { 114, 130, 167, 174 }));
    }
}
public sealed class LastLightEffect : IRogueEffect
{
    public string Type => "LastLight";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmLastLight(EffectParameters.GetFloat(effect, "Duration", 5f), EffectParameters.GetFloat(effect, "HealPerSecondPercent", 0.2f), EffectParameters.GetFloat(effect, "MoveSpeedPercent", 0.5f), EffectParameters.GetFloat(effect, "CrashDamagePercent", 0.99f), EffectParameters.GetFloat(effect, "Cooldown", 120f));
    }
}
public sealed class RussianEquipmentEffect : IRogueEffect
{
    public string Type => "RussianEquipment";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmRussianEquipment(EffectParameters.GetFloat(effect, "BulletRadius", 0.15f));
    }
}
public sealed class BrutishEffect : IRogueEffect
{
    public string Type => "Brutish";
    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        SecondWaveCardRuntime.ArmBrutish(EffectParameters.GetFloat(effect, "PrecisionMultiplier", 0.8f), EffectParameters.GetFloat(effect, "DamagePercent", 0.1f));
    }
}

/// <summary>
/// 魂之虹吸：近战击杀叠加近战伤害加成（默认每层 +5%，上限 25 层）。
/// </summary>
public sealed class SoulSiphonStrikeEffect : IRogueEffect
{
    public string Type => "SoulSiphonStrike";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        ulong owner = RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        RogueGameplayRuntime.SoulSiphonStrikeActive = true;
        RogueGameplayRuntime.SoulSiphonMeleeDamagePercent = GetFloat(effect, "MeleeDamagePercentPerStack", 0.05f);
        RogueGameplayRuntime.SoulSiphonMaxStacks = GetInt(effect, "MaxStacks", 25);
        RogueLogger.Info($"[SoulSiphonStrike] Armed for player {owner}. Melee kills grant +{RogueGameplayRuntime.SoulSiphonMeleeDamagePercent:P0} melee damage, max {RogueGameplayRuntime.SoulSiphonMaxStacks} stacks.");
    }

    /// <summary>
    /// Parameters may arrive as double, float, long or int depending on how the JSON was read; any
    /// other type falls back to the default.
    /// </summary>
    private static float GetFloat(RogueCardEffect effect, string key, float fallback)
    {
        if (!effect.Parameters.TryGetValue(key, out object value)) return fallback;
        return value switch
        {
            double d => (float)d,
            float f => f,
            long l => l,
            int i => i,
            _ => fallback
        };
    }

    private static int GetInt(RogueCardEffect effect, string key, int fallback)
    {
        if (!effect.Parameters.TryGetValue(key, out object value)) return fallback;
        return value switch
        {
            long l => (int)l,
            double d => (int)d,
            int i => i,
            _ => fallback
        };
    }
}

/// <summary>
/// 压力应变：生命值发生变化时叠加伤害与移速加成，带可自定义的冷却时间（默认 0.75 秒）。
/// </summary>
public sealed class StressResponseEffect : IRogueEffect, IOnHealthChanged, IResettableRuntimeListener
{
    private readonly RogueModifierRegistry _modifiers;
    private bool _active;
    private ulong _ownerPlayerId;
    private readonly Dictionary<ulong, PlayerStressState> _states = new();

    private int _maxStacks = 10;
    private float _damagePercentPerStack = 0.015f;
    private float _movePercentPerStack = 0.01f;
    private float _durationSeconds = 10.0f;
    private float _cooldownSeconds = 0.75f;
    private float _fullStackEffectMultiplier = 2.0f;

    public StressResponseEffect(RogueModifierRegistry modifiers) => _modifiers = modifiers;

    public string Type => "StressResponse";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // The owner id is captured once here; without a local player the effect stays inactive and
        // every health event is ignored.
        if (!RogueGameplayRuntime.TryGetLocalPlayerId(out _ownerPlayerId))
        {
            RogueLogger.Warning("[StressResponse] Activation ignored because no local player could be resolved for owner-scoped card effects.");
            return;
        }
        _active = true;
        // Stacks from an earlier arming are discarded so a re-applied card starts from zero.
        _states.Clear();
        _damagePercentPerStack = EffectParameters.GetFloat(effect, "DamagePercentPerStack", 0.015f);
        _movePercentPerStack = EffectParameters.GetFloat(effect, "MovePercentPerStack", 0.01f);
        _maxStacks = EffectParameters.GetInt(effect, "MaxStacks", 10);
        _durationSeconds = EffectParameters.GetFloat(effect, "DurationSeconds", 10.0f);
        _cooldownSeconds = EffectParameters.GetFloat(effect, "CooldownSeconds", 0.75f);
        _fullStackEffectMultiplier = EffectParameters.GetFloat(effect, "FullStackEffectMultiplier", 2.0f);
        RogueGameplayRuntime.StressResponseActive = true;
        RogueLogger.Info($"[StressResponse] Armed for player {_ownerPlayerId}. Health changes add stacks with {_cooldownSeconds:0.##}s cooldown. +{_damagePercentPerStack:P0} damage and +{_movePercentPerStack:P0} move speed per stack, max {_maxStacks} stacks, full-stack multiplier x{_fullStackEffectMultiplier:0.##}.");
    }

    public void OnHealthChanged(HealthChangedContext context)
    {
        // Only the armed owner's changes count, and changes below one point are ignored in either
        // direction, so both damage taken and healing add stacks.
        if (!_active || context.PlayerId != _ownerPlayerId || Mathf.Abs(context.Delta) < 1f) return;
        if (!_states.TryGetValue(context.PlayerId, out PlayerStressState? state))
        {
            state = new PlayerStressState();
            _states[context.PlayerId] = state;
        }
        // The cooldown check runs before the expiry check, so a change inside the cooldown neither
        // adds a stack nor refreshes the duration.
        if (context.Timestamp < state.NextReadyAt) return;
        // Stacks reset only once the window has lapsed; a change arriving before expiry keeps the
        // count and adds to it, so steady damage holds the buff indefinitely.
        if (context.Timestamp > state.ExpiresAt) state.Stacks = 0;
        // The cooldown is floored at 0.01 seconds so a zero or negative parameter cannot let every
        // health tick add a stack.
        state.NextReadyAt = context.Timestamp + Mathf.Max(0.01f, _cooldownSeconds);
        int maxStacks = Mathf.Max(1, _maxStacks);
        state.Stacks = Mathf.Min(state.Stacks + 1, maxStacks);
        // The multiplier applies only at the cap and is floored at 1, so a configured value below
        // 1 cannot weaken a full stack. With defaults, ten stacks give 0.015 × 2 = 0.03 per stack.
        float effectMultiplier = state.Stacks >= maxStacks ? Mathf.Max(1f, _fullStackEffectMultiplier) : 1f;
        // Percent is per stack; the modifier carries Stacks separately, and the status call
        // multiplies them, so at defaults nine stacks report 13.5% damage and ten report 30%.
        float damagePercent = _damagePercentPerStack * effectMultiplier;
        float movePercent = _movePercentPerStack * effectMultiplier;
        float expiresAt = context.Timestamp + Mathf.Max(0.01f, _durationSeconds);
        state.ExpiresAt = expiresAt;
        // Source ids are fixed per player and kind, so AddOrReplace keeps one damage and one move
        // modifier per player rather than one per hit.
        _modifiers.AddOrReplace(new RogueModifier
        {
            SourceId = $"card:StressResponse:{context.PlayerId}:damage",
            Kind = Modifiers.RogueModifierKind.WeaponDamage,
            Percent = damagePercent,
            Stacks = state.Stacks,
            ExpiresAt = expiresAt
        });
        _modifiers.AddOrReplace(new RogueModifier
        {
            SourceId = $"card:StressResponse:{context.PlayerId}:move",
            Kind = Modifiers.RogueModifierKind.MovementSpeed,
            Percent = movePercent,
            Stacks = state.Stacks,
            ExpiresAt = expiresAt
        });
        RogueGameplayRuntime.SetStressResponseStatus(context.PlayerId, state.Stacks, expiresAt, state.Stacks * damagePercent, state.Stacks * movePercent);
        RogueLogger.Info($"[StressResponse] Player {context.PlayerId} stress stacks={state.Stacks}. Damage=+{state.Stacks * damagePercent:P0} Move=+{state.Stacks * movePercent:P0}");
    }

    public void ResetRuntimeState()
    {
        _active = false;
        _ownerPlayerId = 0;
        _states.Clear();
    }

    private sealed class PlayerStressState
    {
        public int Stacks { get; set; }
        public float NextReadyAt { get; set; }
        public float ExpiresAt { get; set; } = -1f;
    }
}
/// <summary>
/// 无声潜越：本机主动技能，带冷却，释放后进入限定时长的移速加成。
/// </summary>
public sealed class SilentInfiltrationEffect : IRogueEffect
{
    public string Type => "SilentInfiltration";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        RogueGameplayRuntime.RegisterLocalCardEffectOwner(Type);
        Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.ArmForLocalPlayer(new Runtime.ActiveSkills.RogueSilentInfiltrationConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 30f),
            Duration = EffectParameters.GetFloat(effect, "Duration", 5f),
            MoveSpeedPercent = EffectParameters.GetFloat(effect, "MoveSpeedPercent", 0.5f)
        });
    }
}
