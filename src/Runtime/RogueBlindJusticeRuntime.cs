/*
 * A switchable mode for the local player that blocks aiming down sights, tightens hip-fire spread,
 * refunds part of the ammo spent, and raises weapon damage, fire rate and reload speed.
 * ArmForLocalPlayer stores a clamped copy of the config and the player id, and every effect checks
 * AppliesTo, which also swaps a placeholder id for the first real one. Spread is narrowed either
 * by editing the weapon's ArchetypeDataBlock, remembered so Reset can restore it, or, when no such
 * edit exists, by scaling each shot's spread. Refunds build up fractional amounts across calls and
 * pay out whole rounds.
 */
using System;
using System.Collections.Generic;
using GameData;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    /// <summary>
    /// Default values; Normalize clamps them when the mode is armed.
    /// </summary>
    public sealed class RogueBlindJusticeConfig
    {
        /// <summary>
        /// Multiplies the original spread, so 0.15 leaves 15% of it; clamped to 0 to 10 everywhere
        /// it is used.
        /// </summary>
        public float HipFireSpreadMultiplier { get; set; } = 0.15f;

        /// <summary>
        /// Refund added per TryConsumeAmmoRefund call; 0.4 pays out 2 rounds every 5 calls.
        /// </summary>
        public float AmmoCostReductionPercent { get; set; } = 0.40f;

        public float WeaponDamagePercent { get; set; } = 0.15f;

        public float FireRatePercent { get; set; } = 0.20f;

        public float ReloadSpeedPercent { get; set; } = 0.20f;
    }

    public static class RogueBlindJusticeRuntime
    {
        private static RogueBlindJusticeConfig _config = new();
        /// <summary>
        /// Keyed by the archetype's native pointer, so each block's original spread is captured
        /// once, before the first edit.
        /// </summary>
        private static readonly Dictionary<nint, BlindJusticeHipFireSpreadOverrideState> HipFireSpreadOverrides = new();
        /// <summary>
        /// 0 while unarmed; 1 is a placeholder used when the local id was not available at arming.
        /// </summary>
        private static ulong _playerId;
        /// <summary>
        /// Fractional refund carried between calls; after a payout it falls below 1.
        /// </summary>
        private static float _ammoRefundCarry;

        private readonly struct BlindJusticeHipFireSpreadOverrideState
        {
            public BlindJusticeHipFireSpreadOverrideState(ArchetypeDataBlock archetype, float originalHipFireSpread)
            {
                Archetype = archetype;
                OriginalHipFireSpread = originalHipFireSpread;
            }

            public ArchetypeDataBlock Archetype { get; }

            public float OriginalHipFireSpread { get; }
        }

        public static bool Active { get; private set; }

        /// <summary>
        /// Falls back to id 1 when the local id cannot be read; AppliesTo later replaces it with
        /// the real id.
        /// </summary>
        public static void ArmForLocalPlayer(RogueBlindJusticeConfig config)
        {
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out _playerId))
            {
                _playerId = 1UL;
            }

            _config = Normalize(config);
            Active = true;
            _ammoRefundCarry = 0f;
            RogueLogger.Info($"[BlindJustice] Armed for player {_playerId}. Aim disabled, hip spread x{_config.HipFireSpreadMultiplier:0.##}, ammo -{_config.AmmoCostReductionPercent:P0}, weapon damage +{_config.WeaponDamagePercent:P0}, fire/reload +{_config.FireRatePercent:P0}/{_config.ReloadSpeedPercent:P0}.");
        }

        /// <summary>
        /// Restores archetype spreads before clearing state, so no block keeps the narrowed value.
        /// </summary>
        public static void Reset()
        {
            RestoreHipFireSpreadOverrides();
            Active = false;
            _playerId = 0;
            _ammoRefundCarry = 0f;
            _config = new RogueBlindJusticeConfig();
        }

        /// <summary>
        /// Only the local player with a non-zero id qualifies, and it must match the armed id once
        /// that id has been bound.
        /// </summary>
        public static bool AppliesTo(PlayerAgent player)
        {
            if (!Active || player == null || !RogueGameplayRuntime.IsLocalPlayer(player))
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            if (playerId == 0)
            {
                return false;
            }

            if (_playerId == 0 || _playerId == 1)
            {
                // Bind the first real runtime id back onto the protocol state.
                _playerId = playerId;
            }

            return playerId == _playerId;
        }

        public static bool AppliesTo(Weapon weapon)
        {
            return AppliesTo(weapon?.Owner);
        }

        /// <summary>
        /// With the default 0.15 this gives 1.15, and 1 when the mode does not apply.
        /// </summary>
        public static float GetDamageMultiplier(PlayerAgent player)
        {
            return AppliesTo(player)
                ? 1f + Mathf.Max(0f, _config.WeaponDamagePercent)
                : 1f;
        }

        public static float GetFireRateMultiplier(PlayerAgent player)
        {
            return AppliesTo(player)
                ? 1f + Mathf.Max(0f, _config.FireRatePercent)
                : 1f;
        }

        public static float GetReloadSpeedMultiplier(PlayerAgent player)
        {
            return AppliesTo(player)
                ? 1f + Mathf.Max(0f, _config.ReloadSpeedPercent)
                : 1f;
        }

        /// <summary>
        /// Always computes from the captured original, so repeated calls do not compound; it skips
        /// the write and the rate-limited log when the spread is already within 0.0001 of the
        /// target.
        /// </summary>
        public static void ApplyHipFireSpreadOverride(Gear.BulletWeapon weapon)
        {
            if (!AppliesTo(weapon?.Owner))
            {
                return;
            }

            try
            {
                ArchetypeDataBlock archetype = weapon?.ArchetypeData;
                if (archetype == null || archetype.Pointer == IntPtr.Zero)
                {
                    return;
                }

                nint key = archetype.Pointer;
                if (!HipFireSpreadOverrides.TryGetValue(key, out BlindJusticeHipFireSpreadOverrideState state))
                {
                    state = new BlindJusticeHipFireSpreadOverrideState(
                        archetype,
                        archetype.HipFireSpread);
                    HipFireSpreadOverrides[key] = state;
                }

                float multiplier = Mathf.Clamp(_config.HipFireSpreadMultiplier, 0f, 10f);
                float desiredSpread = state.OriginalHipFireSpread * multiplier;
                if (Mathf.Abs(archetype.HipFireSpread - desiredSpread) <= 0.0001f)
                {
                    return;
                }

                archetype.HipFireSpread = desiredSpread;
                RogueLogger.InfoRateLimited($"BlindJusticeHipFireSpread:{archetype.persistentID}", $"[BlindJustice] Runtime ArchetypeDataBlock.HipFireSpread {state.OriginalHipFireSpread:0.###} -> {desiredSpread:0.###} for archetype {archetype.persistentID}.", 2f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[BlindJustice] Failed to apply runtime hip-fire spread override.", ex);
            }
        }

        /// <summary>
        /// Per-shot scaling is only the fallback for weapons whose archetype was not edited, which
        /// stops the spread from being reduced twice.
        /// </summary>
        public static void ModifyHipFireSpread(Weapon weapon, ref Weapon.WeaponHitData weaponRayData)
        {
            if (!AppliesTo(weapon))
            {
                return;
            }

            if (HasHipFireSpreadOverride(weapon))
            {
                // The ArchetypeDataBlock mutation already changes native bullet generation without
                // modifying any synchronized WeaponHitData payload.
                return;
            }

            weaponRayData.randomSpread *= Mathf.Clamp(_config.HipFireSpreadMultiplier, 0f, 10f);
        }

        /// <summary>
        /// Clears every aim trigger and weight on the holder of the local player's items.
        /// </summary>
        public static void MaintainAimBlock(FirstPersonItemHolder holder)
        {
            if (!ShouldBlockAim(holder?.m_owner))
            {
                return;
            }

            holder.ItemAimTrigger = false;
            holder.ForceAimTrigger = false;
            holder.ExtItemAimAllowed = false;
            holder.AllowRotToAimPos = false;
            holder.RotToAimWeight = 0f;
            holder.m_aimWeight = 0f;
            holder.m_rotToAimWeight = 0f;
        }

        public static bool ShouldBlockAim(PlayerAgent player)
        {
            return AppliesTo(player);
        }

        /// <summary>
        /// Example with 0.4: calls 1 and 2 build up 0.4 and 0.8; call 3 reaches 1.2, refunds 1 and
        /// keeps 0.2; call 5 reaches about 1.0, and the 0.0001 added before flooring counts a float
        /// result of 0.99999994 as one round.
        /// </summary>
        public static bool TryConsumeAmmoRefund(PlayerAgent player, out int roundsToRefund)
        {
            roundsToRefund = 0;
            if (!AppliesTo(player))
            {
                return false;
            }

            float refundPercent = Mathf.Clamp01(_config.AmmoCostReductionPercent);
            if (refundPercent <= 0f)
            {
                return false;
            }

            _ammoRefundCarry += refundPercent;
            roundsToRefund = Mathf.FloorToInt(_ammoRefundCarry + 0.0001f);
            if (roundsToRefund <= 0)
            {
                return false;
            }

            _ammoRefundCarry = Mathf.Max(0f, _ammoRefundCarry - roundsToRefund);
            return true;
        }

        /// <summary>
        /// Any failure counts as no edit, so ModifyHipFireSpread falls back to per-shot scaling.
        /// </summary>
        private static bool HasHipFireSpreadOverride(Weapon weapon)
        {
            try
            {
                Gear.BulletWeapon bulletWeapon = weapon?.TryCast<Gear.BulletWeapon>();
                nint? key = bulletWeapon?.ArchetypeData?.Pointer;
                return key.HasValue && key.Value != IntPtr.Zero && HipFireSpreadOverrides.ContainsKey(key.Value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each block is restored inside its own try, so one failure does not stop the rest; the
        /// map is cleared either way.
        /// </summary>
        private static void RestoreHipFireSpreadOverrides()
        {
            foreach (BlindJusticeHipFireSpreadOverrideState state in HipFireSpreadOverrides.Values)
            {
                try
                {
                    if (state.Archetype == null)
                    {
                        continue;
                    }

                    state.Archetype.HipFireSpread = state.OriginalHipFireSpread;
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[BlindJustice] Failed to restore runtime hip-fire spread override.", ex);
                }
            }

            HipFireSpreadOverrides.Clear();
        }

        /// <summary>
        /// Returns a new clamped copy, so later changes to the caller's object do not affect the
        /// armed mode.
        /// </summary>
        private static RogueBlindJusticeConfig Normalize(RogueBlindJusticeConfig config)
        {
            return new RogueBlindJusticeConfig
            {
                HipFireSpreadMultiplier = Mathf.Clamp(config.HipFireSpreadMultiplier, 0f, 10f),
                AmmoCostReductionPercent = Mathf.Clamp01(config.AmmoCostReductionPercent),
                WeaponDamagePercent = Mathf.Max(0f, config.WeaponDamagePercent),
                FireRatePercent = Mathf.Max(0f, config.FireRatePercent),
                ReloadSpeedPercent = Mathf.Max(0f, config.ReloadSpeedPercent)
            };
        }
    }
}
