/*
 * Builds the localized HUD status strings for card effects by reading per-player dictionaries kept
 * by the effect runtimes, preferring the local player's entry and otherwise falling back to a
 * total or a default text. It also runs the movement-speed pipeline: GetPlayerMovementPercent sums
 * the active percentages, ApplyMoveSpeedBonus turns a bonus into a multiplier and pushes it to the
 * modifier bridge, the shared player data block and the agent, and ApplyPlayerDataMovementSpeeds
 * caches the last move and crouch multipliers so the Silent Protocol crouch factor and the general
 * move factor can be changed independently. Incoming damage passes through a fixed chain of
 * reductions, and small helpers expire scan presences, Data Backflow tags and Cold Blade stacks by
 * time. Whenever PlayerMovementRuntimeWritesEnabled is false, the cached multipliers and recorded
 * bonuses are reset to neutral instead of being written.
 */
using System;
using System.Collections.Generic;
using Enemies;
using GameData;
using Player;
using UnityEngine;
using QualeTra.Core;
using QualeTra.Runtime.Dash;
using QualeTra.Localization;
using QualeTra.Modifiers;
using QualeTra.Runtime.Services;

namespace QualeTra.Runtime
{
    public static partial class RogueGameplayRuntime
    {
        /// <summary>
        /// Shows the damage reduction only while the card is active, the local player id is known
        /// and that player's scan presence has not expired; otherwise it shows 0%. The bonus
        /// percent is shown regardless.
        /// </summary>
        public static string GetStableFormationStatusText(float now)
        {
            float reduction = 0f;
            if (StableFormationActive &&
                TryGetLocalPlayerId(out ulong playerId) &&
                ScanEffectRuntime.ActiveScanPlayers.TryGetValue(playerId, out ScanPresence presence) &&
                now <= presence.ExpiresAt)
            {
                // Each player in the scan beyond the first adds one step, clamped to 0..1. For
                // example, 3 players at 0.1 per extra player give 0.2, shown as 20%. A count of 1
                // or less gives 0.
                reduction = Mathf.Clamp01((presence.PlayerCount - 1) * StableFormationDamageReductionPerExtraPlayer);
            }

            return RogueLocalization.Format("Current damage reduction {0:0}%  Current damage bonus {1:0}%", "当前减伤 {0:0}%  当前伤害加成 {1:0}%", reduction * 100f, StableFormationDamageBonusPercent * 100f);
        }

        public static bool ShouldShowChamberPrimeStatus(float now)
        {
            // True only when the card is active and the local player has a recorded ready time
            // that has been reached. A player with no entry yet is treated as not ready.
            return ChamberActive &&
                TryGetLocalPlayerId(out ulong playerId) &&
                WeaponEffectRuntime.ChamberNextReadyAt.TryGetValue(playerId, out float readyAt) &&
                now >= readyAt;
        }

        /// <summary>
        /// Returns an empty string rather than a cooldown when not ready, so the caller can hide
        /// the line.
        /// </summary>
        public static string GetChamberPrimeStatusText(float now)
        {
            return ShouldShowChamberPrimeStatus(now)
                ? RogueLocalization.Pick("Ready", "就绪")
                : string.Empty;
        }

        public static string GetBulletTaxStatusText()
        {
            // The trigger count is a single counter for the expedition, not a per-player value.
            return RogueLocalization.Format("Triggered {0} times this expedition", "本次远征触发 {0} 次", ResourceEffectRuntime.BulletTaxTriggerCount);
        }

        public static string GetSettlementProtocolStatusText()
        {
            // Falls back to 0 when the local id is unknown or no kill has been recorded for it.
            int kills = TryGetLocalPlayerId(out ulong playerId) && WeaponEffectRuntime.MagazineKillCounts.TryGetValue(playerId, out int value)
                ? value
                : 0;
            return RogueLocalization.Format("Current magazine kills {0} (resets on reload)", "当前弹匣击杀 {0}（换弹后重置）", kills);
        }

        public static string GetTrackingCalibrationStatusText()
        {
            // SumTrackedFloat returns the local player's total if present, otherwise the sum
            // across every tracked player.
            float bonusDamage = SumTrackedFloat(ScanEffectRuntime.TrackingCalibrationBonusDamageByPlayer);
            return RogueLocalization.Format("Extra damage dealt {0:0.#}", "已造成额外伤害 {0:0.#}", bonusDamage);
        }

        public static string GetPrecisionRecycleStatusText()
        {
            int refundCount = TryGetLocalPlayerId(out ulong playerId) && WeaponEffectRuntime.PrecisionRecycleRefundCounts.TryGetValue(playerId, out int value)
                ? value
                : 0;
            return RogueLocalization.Format("Ammo recovered this expedition {0}", "本次远征回收弹药 {0}", refundCount);
        }

        public static string GetDataBackflowStatusText()
        {
            return RogueLocalization.Format("Triggered {0} times this expedition", "本次远征触发 {0} 次", ResourceEffectRuntime.DataBackflowTriggerCount);
        }

        public static string GetCrossfireStatusText()
        {
            float bonusDamage = SumTrackedFloat(CrossfireBonusDamageByPlayer);
            return RogueLocalization.Format("Extra damage dealt {0:0.#}", "已造成额外伤害 {0:0.#}", bonusDamage);
        }

        public static string GetBufferPaddingStatusText(float now)
        {
            // The remaining time is clamped at zero, so a passed ready time and a missing entry
            // both show 0.0s.
            float remaining = 0f;
            if (TryGetLocalPlayerId(out ulong playerId) &&
                BufferPaddingReadyAt.TryGetValue(playerId, out float readyAt))
            {
                remaining = Mathf.Max(0f, readyAt - now);
            }

            return RogueLocalization.Format("Cooldown {0:0.0}s", "冷却 {0:0.0}秒", remaining);
        }

        public static string GetStressResponseStatusText(float now)
        {
            // Builds one line per player with live stacks. When the local id cannot be resolved,
            // no player is filtered out and every player's status is listed.
            List<string> lines = new List<string>();
            bool hasLocalPlayerId = TryGetLocalPlayerId(out ulong localPlayerId);
            foreach (StressResponseRuntimeStatus status in PlayerBuffRuntime.StressResponseStatuses.Values)
            {
                if (hasLocalPlayerId && status.PlayerId != localPlayerId)
                {
                    continue;
                }

                float remaining = Mathf.Max(0f, status.ExpiresAt - now);
                // Entries with no stacks or an elapsed timer are skipped, so the fallback text
                // below is used when nothing is live.
                if (status.Stacks <= 0 || remaining <= 0f)
                {
                    continue;
                }

                lines.Add(RogueLocalization.Format("P{0} {1} stacks {2:0.0}s  damage+{3:0}% / move+{4:0}%", "P{0} {1} 层 {2:0.0}秒  伤害+{3:0}% / 移速+{4:0}%", status.PlayerId, status.Stacks, remaining, status.DamagePercent * 100f, status.MovePercent * 100f));
            }

            if (lines.Count > 0)
            {
                // The lines are joined with four spaces after a single heading. Example: "Stress
                // Response  P1 2 stacks 3.5s  damage+10% / move+5%".
                return RogueLocalization.Pick("Stress Response  ", "应激反应  ") + string.Join("    ", lines);
            }

            // With no live stacks, the fallback text also reports whether Blood Debt is active.
            return BloodDebtActive
                ? RogueLocalization.Pick("Blood Debt Cycle: active / Stress Response: no active stacks", "血债循环: 生效 / 应激反应: 无激活层数")
                : RogueLocalization.Pick("Stress Response: no active stacks", "应激反应: 无激活层数");
        }

        public static string GetSoulSiphonStatusText()
        {
            if (!SoulSiphonStrikeActive)
            {
                return RogueLocalization.Pick("Soul Siphon Strike: inactive", "汲魂痛击: 未激活");
            }

            // An empty stack map is checked first so the summed preview below never runs on
            // nothing.
            if (MeleeEffectRuntime.SoulSiphonStacks.Count == 0)
            {
                return RogueLocalization.Pick("Soul Siphon Strike: 0 stacks", "汲魂痛击: 0 层");
            }

            // The local player's entry is used when present, even if it is zero. Otherwise the
            // stacks of all players are summed, with each negative value counted as 0.
            if (TryGetLocalPlayerId(out ulong playerId) &&
                MeleeEffectRuntime.SoulSiphonStacks.TryGetValue(playerId, out int localStacks))
            {
                // The bonus is linear in stacks. For example, 4 stacks at 0.05 per stack show 20%.
                return RogueLocalization.Format("{0} stacks, current damage bonus {1:0}%", "{0} 层，当前伤害加成 {1:0}%", localStacks, localStacks * SoulSiphonMeleeDamagePercent * 100f);
            }

            int previewStacks = 0;
            foreach (KeyValuePair<ulong, int> pair in MeleeEffectRuntime.SoulSiphonStacks)
            {
                previewStacks += Mathf.Max(0, pair.Value);
            }

            return RogueLocalization.Format("{0} stacks, current damage bonus {1:0}%", "{0} 层，当前伤害加成 {1:0}%", previewStacks, previewStacks * SoulSiphonMeleeDamagePercent * 100f);
        }

        public static string GetChronicTherapyStatusText(float now)
        {
            if (!ChronicTherapyActive)
            {
                return RogueLocalization.Pick("Chronic Therapy: inactive", "慢性疗法: 未激活");
            }

            int activeEntries = 0;
            float pendingHealing = 0f;
            // Counts the entries of every player, not only the local one. Entries whose expiry is
            // at or before now are ignored.
            foreach (List<ChronicTherapyState> states in PlayerBuffRuntime.ChronicTherapyStates.Values)
            {
                foreach (ChronicTherapyState state in states)
                {
                    if (state.ExpiresAt <= now)
                    {
                        continue;
                    }

                    activeEntries++;
                    // Pending healing is remaining seconds times the per-second percent times 100.
                    // For example, 4 s left at 0.02 per second adds 8 to the total.
                    pendingHealing += Mathf.Max(0f, state.ExpiresAt - now) * ChronicTherapyHealPerSecondPercent * 100f;
                }
            }

            // When the card is active but no entry is live, the text reads as inactive with 0
            // pending.
            return activeEntries > 0
                ? RogueLocalization.Format("Chronic Therapy: active / pending healing {0:0.#}", "慢性疗法: 生效 / 待治疗 {0:0.#}", pendingHealing)
                : RogueLocalization.Pick("Chronic Therapy: inactive / pending healing 0", "慢性疗法: 未激活 / 待治疗 0");
        }

        public static string GetEmergencyEvasionStatusText(float now)
        {
            // An active window takes precedence over the cooldown. If no id or no entries are
            // known, the text falls through to Ready.
            if (TryGetLocalPlayerId(out ulong playerId))
            {
                if (PlayerBuffRuntime.EmergencyEvasionActiveUntil.TryGetValue(playerId, out float activeUntil) && now < activeUntil)
                {
                    return RogueLocalization.Format("Active {0:0.0}s", "生效 {0:0.0}秒", activeUntil - now);
                }

                if (PlayerBuffRuntime.EmergencyEvasionReadyAt.TryGetValue(playerId, out float readyAt))
                {
                    return now < readyAt
                        ? RogueLocalization.Format("Cooldown {0:0.0}s", "冷却 {0:0.0}秒", readyAt - now)
                        : RogueLocalization.Pick("Ready", "就绪");
                }
            }

            return RogueLocalization.Pick("Ready", "就绪");
        }

        public static bool ShouldShowSilentProtocolStatus()
        {
            if (!SilentProtocolActive)
            {
                return false;
            }

            PlayerAgent player = TryGetLocalPlayer();
            // Shown only while the card is active, a local player agent exists and its flashlight
            // reads as off.
            return !(player is null) && IsPlayerFlashlightOff(player);
        }

        public static string GetSilentProtocolStatusText()
        {
            return RogueLocalization.Pick("Silent action", "静默行动");
        }

        /// <summary>
        /// These three getters delegate wholly to other runtimes.
        /// </summary>
        public static bool ShouldShowSkilledHandsStatus(float now) => SkilledHandsRuntime.ShouldShowStatus(now);

        public static string GetSkilledHandsStatusText(float now) => SkilledHandsRuntime.GetStatusText(now);

        public static string GetCatalyticReactionStatusText() => SecondWaveCardRuntime.GetCatalyticReactionStatusText();

        /// <summary>
        /// A missing key reads as 0, so the first call for a player stores 1.
        /// </summary>
        private static void IncrementTrackedInt(Dictionary<ulong, int> values, ulong playerId)
        {
            values.TryGetValue(playerId, out int currentValue);
            values[playerId] = currentValue + 1;
        }

        /// <summary>
        /// Non-positive deltas are ignored, so each tracked total can only grow.
        /// </summary>
        private static void AddTrackedFloat(Dictionary<ulong, float> values, ulong playerId, float delta)
        {
            if (delta <= 0f)
            {
                return;
            }

            values.TryGetValue(playerId, out float currentValue);
            values[playerId] = currentValue + delta;
        }

        /// <summary>
        /// Returns the local player's value when there is one, otherwise the sum of all values. An
        /// empty map gives 0.
        /// </summary>
        private static float SumTrackedFloat(Dictionary<ulong, float> values)
        {
            if (TryGetLocalPlayerId(out ulong localPlayerId) && values.TryGetValue(localPlayerId, out float localValue))
            {
                return localValue;
            }

            float total = 0f;
            foreach (float value in values.Values)
            {
                total += value;
            }

            return total;
        }

        /// <summary>
        /// The bonus is a fraction: 0.25 means a x1.25 multiplier. The last applied bonus per
        /// player is remembered so repeated calls with the same value skip all writes.
        /// </summary>
        private static void ApplyMoveSpeedBonus(ulong playerId, PlayerAgent player, float bonus)
        {
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                // Records 0 rather than the requested bonus while writes are off, so after writes
                // are enabled the next call with a nonzero bonus sees a change and applies it.
                AppliedMoveSpeedBonuses[playerId] = 0f;
                return;
            }

            AppliedMoveSpeedBonuses.TryGetValue(playerId, out float previousBonus);
            if (Mathf.Abs(previousBonus - bonus) < EtherealizationAimEpsilon)
            {
                return;
            }

            // Both multipliers are floored at 0.01, so a bonus of -1 or lower never stops or
            // reverses movement. For example, a previous bonus of 0.1 and a new one of 0.3 compare
            // x1.1 against x1.3.
            float newMultiplier = Mathf.Max(0.01f, 1f + bonus);
            float previousMultiplier = Mathf.Max(0.01f, 1f + previousBonus);
            // The new bonus is stored before the multiplier comparison. Two bonuses that both
            // floor to 0.01 therefore update the record without writing anything.
            AppliedMoveSpeedBonuses[playerId] = bonus;
            if (Mathf.Abs(newMultiplier - previousMultiplier) > EtherealizationAimEpsilon)
            {
                bool isLocalPlayer = IsLocalPlayer(player);
                bool appliedThroughModifierApi = false;

                // Only the local player goes through the modifier bridge and the shared player
                // data block. Remote agents get only the direct moveSpeedMult write below.
                if (isLocalPlayer)
                {
                    appliedThroughModifierApi = RogueMoveSpeedApiBridge.Apply(playerId, newMultiplier);
                    ApplyPlayerDataMoveSpeedMultiplier(newMultiplier);
                }

                ForcePlayerMoveSpeedMultiplier(player, newMultiplier, "[Movement]");
                // Once the multiplier is back to about 1, the local player's bridge entry is
                // cleared after the neutral value has been applied.
                if (isLocalPlayer && Mathf.Abs(newMultiplier - 1f) <= EtherealizationAimEpsilon)
                {
                    RogueMoveSpeedApiBridge.Clear(playerId);
                }
                // The log is rate-limited to one message per 2 s under this key. "fallback" means
                // the bridge returned false, and "nonlocal-skip" means the bridge was not used.
                RogueLogger.InfoRateLimited(
                    "MovementSpeedApply",
                    $"[Movement] Applied move speed multiplier x{newMultiplier:0.00} (ModifierAPI={(isLocalPlayer ? (appliedThroughModifierApi ? "yes" : "fallback") : "nonlocal-skip")}).",
                    2f);
            }
        }

        private static void ApplyForcedLocalMoveSpeedIfNeeded(ulong playerId, PlayerAgent player, float now)
        {
        }

        /// <summary>
        /// Writes the agent's moveSpeedMult with the same 0.01 floor. Any exception is logged with
        /// the caller's tag instead of being thrown.
        /// </summary>
        private static void ForcePlayerMoveSpeedMultiplier(PlayerAgent player, float multiplier, string source)
        {
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                return;
            }

            multiplier = Mathf.Max(0.01f, multiplier);
            try
            {
                player.moveSpeedMult = multiplier;
            }
            catch (Exception ex)
            {
                RogueLogger.Error(source + " Failed to apply PlayerAgent moveSpeedMult.", ex);
            }
        }

        /// <summary>
        /// Resets the recorded bonus and the player data multiplier even when writes are off;
        /// ApplyPlayerDataMovementSpeeds then only resets its caches. Because the recorded bonus
        /// becomes 0, the next nonzero bonus from ApplyMoveSpeedBonus is applied again.
        /// </summary>
        internal static void ForceNormalizePlayerMoveSpeed(ulong playerId, PlayerAgent player)
        {
            AppliedMoveSpeedBonuses[playerId] = 0f;
            ApplyPlayerDataMoveSpeedMultiplier(1f);
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                return;
            }

            try
            {
                player.moveSpeedMult = 1f;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[FieldMedic] Failed to force-normalize rescuer moveSpeedMult.", ex);
            }
        }

        /// <summary>
        /// Returns a fractional sum, for example 0.1 + 0.15 = 0.25. Each source prefix ends with a
        /// colon so player 1 does not match the modifiers of player 12. A null Modifiers service
        /// contributes 0 for those three sources.
        /// </summary>
        private static float GetPlayerMovementPercent(ulong playerId, float now)
        {
            float stressResponsePercent = Modifiers?.GetTotalPercentForSourcePrefix(
                RogueModifierKind.MovementSpeed,
                $"card:StressResponse:{playerId}:",
                now) ?? 0f;
            float fieldMedicPercent = Modifiers?.GetTotalPercentForSourcePrefix(
                RogueModifierKind.MovementSpeed,
                $"card:FieldMedic:{playerId}:",
                now) ?? 0f;
            float escapePlanPercent = Modifiers?.GetTotalPercentForSourcePrefix(
                RogueModifierKind.MovementSpeed,
                $"card:EscapePlan:{playerId}:",
                now) ?? 0f;
            // Emergency Evasion adds its fixed percent only while its active window is open.
            float emergencyEvasionPercent = PlayerBuffRuntime.EmergencyEvasionActiveUntil.TryGetValue(playerId, out float evasionUntil) && now < evasionUntil
                ? EmergencyEvasionMovePercent
                : 0f;
            return 0f + stressResponsePercent + fieldMedicPercent + escapePlanPercent + emergencyEvasionPercent +
                SecondWaveCardRuntime.GetMoveSpeedPercent(playerId, now) +
                ThirdWaveCardRuntime.GetPlayerMoveSpeedPercent(playerId, now);
        }

        /// <summary>
        /// Passes the cached general move multiplier through unchanged so only the crouch factor
        /// changes here.
        /// </summary>
        private static void ApplySilentProtocolCrouchMoveSpeedOverride(float now)
        {
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                // Resets the cached crouch factor so re-enabling writes starts from a neutral
                // baseline.
                _appliedSilentProtocolCrouchMoveMultiplier = 1f;
                return;
            }

            try
            {
                float crouchMultiplier = GetSilentProtocolCrouchMoveMultiplier();
                ApplyPlayerDataMovementSpeeds(_appliedPlayerDataMoveMultiplier, crouchMultiplier);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[SilentProtocol] Failed to apply PlayerData crouchMoveSpeed override.", ex);
            }
        }

        /// <summary>
        /// Returns the reduced crouch factor if any locally owned known player is both crouching
        /// with the flashlight off. For example, a -0.3 percent gives x0.7, floored at 0.01.
        /// </summary>
        private static float GetSilentProtocolCrouchMoveMultiplier()
        {
            if (!SilentProtocolActive)
            {
                return 1f;
            }

            foreach (PlayerAgent player in KnownPlayers.Values)
            {
                if (player == null || !IsLocallyOwned(player))
                {
                    continue;
                }

                if (IsPlayerFlashlightOff(player) && IsPlayerCrouching(player))
                {
                    return Mathf.Max(0.01f, 1f + SilentProtocolCrouchMovePercent);
                }
            }

            return 1f;
        }

        /// <summary>
        /// Applies the reductions in a fixed order: Field Medic, the second- and third-wave cards,
        /// dash, Stable Formation, and finally temporary health absorption. Each stage therefore
        /// works on already reduced damage. Returns true if any stage changed the value.
        /// </summary>
        private static bool TryModifyIncomingDamage(PlayerAgent player, ref float damage)
        {
            if (player == null)
            {
                return false;
            }

            // The player is registered before its id is read, so a player not seen before still
            // gets its id.
            RegisterPlayer(player);
            ulong playerId = GetPlayerId(player);
            bool modified = false;
            float time = Time.time;
            float fieldMedicPercent = Modifiers?.GetTotalPercentForSourcePrefix(
                RogueModifierKind.IncomingDamage,
                $"card:FieldMedic:{playerId}:",
                time) ?? 0f;
            if (Mathf.Abs(fieldMedicPercent) > EtherealizationAimEpsilon)
            {
                // The Field Medic percent is applied as a factor floored at 0.01. For example, 100
                // damage with -0.2 becomes 80.
                damage *= Mathf.Max(0.01f, 1f + fieldMedicPercent);
                modified = true;
            }

            float beforeReaction = damage;
            SecondWaveCardRuntime.ModifyIncomingDamage(player, ref damage);
            ThirdWaveCardRuntime.ModifyIncomingDamage(player, ref damage);
            // The two wave runtimes are checked together by comparing the damage before and after
            // both, within the epsilon.
            if (Mathf.Abs(beforeReaction - damage) > EtherealizationAimEpsilon)
            {
                modified = true;
            }
            if (RogueDashRuntime.TryApplyDamageReduction(player, ref damage))
            {
                modified = true;
            }
            // Unlike the status text, this step requires more than one player in the scan.
            // Continuing the example, 80 damage with 3 players at 0.1 per extra player becomes 64.
            if (StableFormationActive &&
                ScanEffectRuntime.ActiveScanPlayers.TryGetValue(playerId, out ScanPresence presence) &&
                time <= presence.ExpiresAt &&
                presence.PlayerCount > 1)
            {
                float stableFormationReduction = Mathf.Clamp01((presence.PlayerCount - 1) * StableFormationDamageReductionPerExtraPlayer);
                damage *= 1f - stableFormationReduction;
                modified = true;
                RogueLogger.Info($"[StableFormation] Player {playerId} incoming damage reduced by {stableFormationReduction:P0}. PlayersInScan={presence.PlayerCount}.");
            }

            // Temporary health absorbs last, so it only takes what the earlier reductions left.
            if (TempHealthRuntime.TryAbsorbIncomingDamage(player, ref damage))
            {
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Opens a 0.15 s window per player. Id 0 is never recorded.
        /// </summary>
        private static void MarkRecentIncomingDamageModification(PlayerAgent player)
        {
            if (player == null)
            {
                return;
            }

            ulong playerId = GetPlayerId(player);
            if (playerId != 0UL)
            {
                RecentIncomingDamageModificationUntil[playerId] = Time.time + 0.15f;
            }
        }

        /// <summary>
        /// One-shot check: the entry is removed whether or not it has expired, and true is returned
        /// only if the window was still open.
        /// </summary>
        private static bool ConsumeRecentIncomingDamageModification(PlayerAgent player)
        {
            ulong playerId = GetPlayerId(player);
            if (playerId == 0UL || !RecentIncomingDamageModificationUntil.TryGetValue(playerId, out float expiresAt))
            {
                return false;
            }

            RecentIncomingDamageModificationUntil.Remove(playerId);
            return Time.time <= expiresAt;
        }

        /// <summary>
        /// Expired presences are pruned first, so only live scans within 10 units count.
        /// </summary>
        private static bool IsNearActiveScan(Vector3 position)
        {
            RemoveExpiredScanPlayers(Time.time);
            foreach (ScanPresence presence in ScanEffectRuntime.ActiveScanPlayers.Values)
            {
                if (Vector3.Distance(position, presence.Position) <= 10f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every kill at or beyond the threshold sets the ready flag again, not just the one that
        /// reaches it. The threshold is floored at 1.
        /// </summary>
        private static void IncrementSettlementMagazineKills(ulong playerId)
        {
            WeaponEffectRuntime.MagazineKillCounts.TryGetValue(playerId, out int killCount);
            killCount++;
            WeaponEffectRuntime.MagazineKillCounts[playerId] = killCount;
            if (killCount >= Mathf.Max(1, SettlementKillsRequired))
            {
                WeaponEffectRuntime.SettlementReloadReady[playerId] = true;
                RogueLogger.Info($"[SettlementProtocol] Player {playerId} reached {killCount} kills in one magazine. Next reload speed +{SettlementReloadSpeedPercent:P0}.");
            }
        }

        /// <summary>
        /// Expired stacks are pruned first, so a kill after expiry starts again at 1. Each kill
        /// refreshes one shared expiry for all stacks, floored at 0.1 s. Stacks are clamped to
        /// 1..max, with max floored at 1.
        /// </summary>
        private static void ApplyColdBladeNextChargeBuff(ulong playerId)
        {
            float now = Time.time;
            PruneColdBladeStacks(playerId, now);
            MeleeEffectRuntime.ColdBladeStacks.TryGetValue(playerId, out int currentStacks);
            int newStacks = Mathf.Clamp(currentStacks + 1, 1, Mathf.Max(1, ColdBladeMaxStacks));
            MeleeEffectRuntime.ColdBladeStacks[playerId] = newStacks;
            MeleeEffectRuntime.ColdBladeStackExpiresAt[playerId] = now + Mathf.Max(0.1f, ColdBladeNextChargeDuration);
            RogueLogger.Info($"[RapidExecution] Player {playerId} gained kill stack {newStacks}/{ColdBladeMaxStacks}. Charge speed +{newStacks * ColdBladeNextChargeSpeedPercent:P0} for {ColdBladeNextChargeDuration:0.#}s.");
        }

        /// <summary>
        /// Removes both entries only when the expiry has passed; at exactly the expiry time the
        /// stacks remain. Id 0 is ignored.
        /// </summary>
        private static void PruneColdBladeStacks(ulong playerId, float now)
        {
            if (playerId == 0UL)
            {
                return;
            }

            if (!MeleeEffectRuntime.ColdBladeStackExpiresAt.TryGetValue(playerId, out float expiresAt) || now <= expiresAt)
            {
                return;
            }

            MeleeEffectRuntime.ColdBladeStackExpiresAt.Remove(playerId);
            MeleeEffectRuntime.ColdBladeStacks.Remove(playerId);
        }

        /// <summary>
        /// Treats current, past or timed tags as tagged. Any exception while reading the enemy
        /// yields false.
        /// </summary>
        private static bool IsEnemyTagged(EnemyAgent enemy)
        {
            if (enemy == null)
            {
                return false;
            }

            try
            {
                return enemy.IsTagged || enemy.WasTagged || enemy.EnemyTaggedTimer > 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same tag test as IsEnemyTagged, including false on any exception.
        /// </summary>
        private static bool IsInfraredTaggedEnemy(EnemyAgent enemy)
        {
            if (enemy == null)
            {
                return false;
            }

            try
            {
                return enemy.IsTagged || enemy.WasTagged || enemy.EnemyTaggedTimer > 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A cached flashlight state for the player takes precedence. Once cached, the wielded item
        /// is not read here again.
        /// </summary>
        private static bool IsPlayerFlashlightOff(PlayerAgent player)
        {
            ulong playerId = GetPlayerId(player);
            if (PlayerFlashlightEnabled.TryGetValue(playerId, out bool enabled))
            {
                return !enabled;
            }

            try
            {
                ItemEquippable wieldedItem = player.FPItemHolder?.WieldedItem;
                // The cache is filled only when the wielded item has an attached flashlight.
                // Otherwise, or on an exception, the flashlight is treated as on (returns false).
                if (wieldedItem != null && wieldedItem.HasFlashlight && wieldedItem.AttachedFlashlight != null)
                {
                    enabled = wieldedItem.AttachedFlashlight.IsEnabled;
                    PlayerFlashlightEnabled[playerId] = enabled;
                    return !enabled;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[SilentProtocol] Failed to read flashlight state.", ex);
            }

            return false;
        }

        private static bool IsPlayerCrouching(PlayerAgent player)
        {
            try
            {
                return player.FPItemHolder != null && player.FPItemHolder.IsCrouching;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remembers a tag for 3 s only while Data Backflow is active, the enemy id is nonzero and
        /// the enemy is tagged right now.
        /// </summary>
        private static void RememberTaggedEnemy(EnemyAgent enemy, ulong enemyInstanceId)
        {
            if (!DataBackflowActive)
            {
                return;
            }

            if (enemyInstanceId == 0UL || !IsEnemyTagged(enemy))
            {
                return;
            }

            ResourceEffectRuntime.DataBackflowTaggedUntil[enemyInstanceId] = Time.time + 3f;
        }

        /// <summary>
        /// A live tag counts, or else a remembered tag whose 3 s window has not passed.
        /// </summary>
        private static bool WasEnemyTaggedForDataBackflow(EnemyAgent enemy, ulong enemyInstanceId)
        {
            if (IsEnemyTagged(enemy))
            {
                return true;
            }

            return enemyInstanceId != 0UL &&
                ResourceEffectRuntime.DataBackflowTaggedUntil.TryGetValue(enemyInstanceId, out float expiresAt) &&
                Time.time <= expiresAt;
        }

        /// <summary>
        /// Collects the expired keys into a shared scratch list, then removes them in a second
        /// pass, because removing from a Dictionary while enumerating it throws. The list is
        /// cleared before and after use.
        /// </summary>
        internal static void RemoveExpiredDataBackflowTags(float now)
        {
            if (ResourceEffectRuntime.DataBackflowTaggedUntil.Count == 0)
            {
                return;
            }

            ResourceEffectRuntime.DataBackflowExpiredEnemies.Clear();
            foreach (KeyValuePair<ulong, float> pair in ResourceEffectRuntime.DataBackflowTaggedUntil)
            {
                if (now > pair.Value)
                {
                    ResourceEffectRuntime.DataBackflowExpiredEnemies.Add(pair.Key);
                }
            }

            foreach (ulong enemyId in ResourceEffectRuntime.DataBackflowExpiredEnemies)
            {
                ResourceEffectRuntime.DataBackflowTaggedUntil.Remove(enemyId);
            }

            ResourceEffectRuntime.DataBackflowExpiredEnemies.Clear();
        }

        /// <summary>
        /// Uses the same two-pass removal with its own scratch list. A presence is expired only
        /// once now is strictly past its expiry.
        /// </summary>
        private static void RemoveExpiredScanPlayers(float now)
        {
            ScanEffectRuntime.ScanExpiredPlayers.Clear();
            foreach (KeyValuePair<ulong, ScanPresence> pair in ScanEffectRuntime.ActiveScanPlayers)
            {
                if (now > pair.Value.ExpiresAt)
                {
                    ScanEffectRuntime.ScanExpiredPlayers.Add(pair.Key);
                }
            }

            foreach (ulong playerId in ScanEffectRuntime.ScanExpiredPlayers)
            {
                ScanEffectRuntime.ActiveScanPlayers.Remove(playerId);
            }

            ScanEffectRuntime.ScanExpiredPlayers.Clear();
        }

        /// <summary>
        /// Resets the player data block and health regen limit to neutral and clears every bridge
        /// entry. It then resets the agent multiplier only for players with a nonzero recorded
        /// bonus. Clearing the map afterwards makes the next ApplyMoveSpeedBonus treat every
        /// previous bonus as 0.
        /// </summary>
        private static void RestoreRuntimeMoveSpeedBonuses()
        {
            ApplyPlayerDataMovementSpeeds(1f, 1f);
            ApplyPlayerDataHealthRegenRelMaxMultiplier(1f);
            RogueMoveSpeedApiBridge.ClearAll();
            foreach (KeyValuePair<ulong, PlayerAgent> pair in KnownPlayers)
            {
                if (pair.Value != null &&
                    AppliedMoveSpeedBonuses.TryGetValue(pair.Key, out float appliedBonus) &&
                    Mathf.Abs(appliedBonus) > EtherealizationAimEpsilon)
                {
                    ForcePlayerMoveSpeedMultiplier(pair.Value, 1f, "[Movement]");
                }
            }

            AppliedMoveSpeedBonuses.Clear();
        }

        /// <summary>
        /// Keeps the current Silent Protocol crouch factor while changing the general move factor.
        /// </summary>
        private static void ApplyPlayerDataMoveSpeedMultiplier(float multiplier)
        {
            ApplyPlayerDataMovementSpeeds(multiplier, _appliedSilentProtocolCrouchMoveMultiplier);
        }

        public static void ApplyNeuralOverclockHealthRegenLimit()
        {
            // With no receiver, ownership is resolved from the local player.
            ApplyPlayerDataHealthRegenRelMaxMultiplier(GetNeuralOverclockHealthRegenLimitMultiplier(null));
        }

        public static void PrepareNeuralOverclockHealthRegenLimit(PlayerAgent receiver)
        {
            // Uses the given receiver's card ownership to pick the limit before its healing is
            // handled.
            ApplyPlayerDataHealthRegenRelMaxMultiplier(GetNeuralOverclockHealthRegenLimitMultiplier(receiver));
        }

        public static void RestoreNeuralOverclockHealthRegenLimit()
        {
            // Recomputes the limit from the local player's ownership.
            ApplyNeuralOverclockHealthRegenLimit();
        }

        /// <summary>
        /// For example, a limit percent of 0.5 gives x1.5. A negative percent, an inactive card or
        /// a non-owner gives 1.
        /// </summary>
        private static float GetNeuralOverclockHealthRegenLimitMultiplier(PlayerAgent receiver)
        {
            if (!NeuralOverclockActive)
            {
                return 1f;
            }

            bool localOwner = receiver != null ? IsLocalCardEffectOwner("NeuralOverclock", receiver) : IsLocalNeuralOverclockOwner();
            return localOwner ? 1f + Mathf.Max(0f, NeuralOverclockHealingLimitPercent) : 1f;
        }

        /// <summary>
        /// Resolves ownership from the local agent, then from the local id, and lastly by whether
        /// the card's owner set contains id 1.
        /// </summary>
        private static bool IsLocalNeuralOverclockOwner()
        {
            PlayerAgent localPlayer = TryGetLocalPlayer();
            if (localPlayer != null)
            {
                return IsLocalCardEffectOwner("NeuralOverclock", localPlayer);
            }
            if (TryGetLocalPlayerId(out ulong playerId))
            {
                return IsLocalCardEffectOwner("NeuralOverclock", playerId);
            }
            return LocalCardEffectOwners.TryGetValue("NeuralOverclock", out HashSet<ulong> owners) && owners.Contains(1UL);
        }

        /// <summary>
        /// Scales the cached base speeds. Crouch speed gets both factors: for example, a base of 2
        /// with move x1.2 and crouch x0.7 gives 1.68. Writes happen only if either factor moved by
        /// at least the epsilon. If the data block cannot be cached, the cached factors are left
        /// unchanged.
        /// </summary>
        private static void ApplyPlayerDataMovementSpeeds(float moveMultiplier, float crouchMultiplier)
        {
            if (!PlayerMovementRuntimeWritesEnabled)
            {
                // With writes off, the caches are reset to 1 without touching the block, so the
                // next enabled call sees any non-neutral value as a change.
                _appliedPlayerDataMoveMultiplier = 1f;
                _appliedSilentProtocolCrouchMoveMultiplier = 1f;
                return;
            }

            try
            {
                if (!TryCachePlayerDataBlock())
                {
                    return;
                }

                moveMultiplier = Mathf.Max(0.01f, moveMultiplier);
                crouchMultiplier = Mathf.Max(0.01f, crouchMultiplier);
                if (_playerDataBlock == null)
                {
                    return;
                }

                if (Mathf.Abs(_appliedPlayerDataMoveMultiplier - moveMultiplier) >= EtherealizationAimEpsilon ||
                    Mathf.Abs(_appliedSilentProtocolCrouchMoveMultiplier - crouchMultiplier) >= EtherealizationAimEpsilon)
                {
                    _appliedPlayerDataMoveMultiplier = moveMultiplier;
                    _appliedSilentProtocolCrouchMoveMultiplier = crouchMultiplier;
                    _playerDataBlock.walkMoveSpeed = _baseWalkMoveSpeed * moveMultiplier;
                    _playerDataBlock.runMoveSpeed = _baseRunMoveSpeed * moveMultiplier;
                    _playerDataBlock.crouchMoveSpeed = _baseCrouchMoveSpeed * moveMultiplier * crouchMultiplier;
                    _playerDataBlock.airMoveSpeed = _baseAirMoveSpeed * moveMultiplier;
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[StressResponse] Failed to apply PlayerData movement speed multiplier.", ex);
            }
        }
    }
}
