/*
 * Runs a timed Focus Stance buff for each player, with every player's entry kept by player id in
 * one shared static table. ArmForLocalPlayer normalizes a config and stores it on the local
 * player's entry, or under id 1 when that id is not known yet. Tick takes the current time and key
 * and hands an accepted key press to TryTriggerLocalFocusStance, which resolves the player and
 * entry, runs CanTrigger and then sets the active and cooldown end times. While the stance is
 * active, the multiplier getters, TryConsumeAmmoRefund and OnEnemyKilled read or extend that
 * entry, and the status and HUD methods describe the local entry. Reset empties the table.
 */
using GameData;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.UI;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    /// <summary>
    /// Percent fields are fractions, so 0.50 means +50%. ArmForLocalPlayer passes these through
    /// NormalizeConfig, which floors Cooldown and Duration at 0.1, clamps AmmoCostReductionPercent
    /// to 0..1 and floors the rest at 0.
    /// </summary>
    public sealed class RogueFocusStanceConfig
    {
        public float Cooldown { get; set; } = 60.0f;
        public float Duration { get; set; } = 10.0f;
        public float FireRatePercent { get; set; } = 0.50f;
        public float WeakspotDamagePercent { get; set; } = 0.50f;
        public float AmmoCostReductionPercent { get; set; } = 0.50f;
        public float ReloadSpeedPercent { get; set; } = 0.50f;
        public float WeakspotKillExtensionSeconds { get; set; } = 2.0f;
    }

    /// <summary>
    /// ReadyAt and ActiveUntil are absolute times on the same clock as the now values passed in,
    /// and the stance is active while now is before ActiveUntil.
    /// </summary>
    public sealed class RogueFocusStanceState
    {
        public ulong PlayerId { get; set; }
        public bool HasSkill { get; set; }
        public float ReadyAt { get; set; }
        public float ActiveUntil { get; set; }
        /// <summary>
        /// This holds the fractional ammo refund owed but not yet paid. TryConsumeAmmoRefund adds
        /// to it and subtracts whole rounds, and every activation sets it back to 0.
        /// </summary>
        public float AmmoRefundCarry { get; set; }
        public RogueFocusStanceConfig Config { get; private set; } = new RogueFocusStanceConfig();

        /// <summary>
        /// HasSkill gates the result, so after Reset the stance reads inactive whatever time is
        /// passed.
        /// </summary>
        public bool IsActive(float now)
        {
            return HasSkill && now < ActiveUntil;
        }

        public void Configure(ulong playerId, RogueFocusStanceConfig config)
        {
            PlayerId = playerId;
            HasSkill = true;
            Config = config;
        }

        /// <summary>
        /// Unlike Configure, this also clears PlayerId and both timers; the runtime's own Reset
        /// empties the table instead of calling this.
        /// </summary>
        public void Reset()
        {
            PlayerId = 0UL;
            HasSkill = false;
            ReadyAt = 0f;
            ActiveUntil = 0f;
            AmmoRefundCarry = 0f;
            Config = new RogueFocusStanceConfig();
        }
    }

    public static class RogueFocusStanceRuntime
    {
        /// <summary>
        /// Every lookup, trigger and query goes through this table. An entry armed under id 1 may
        /// later be moved to the real id by TryGetStateForPlayer.
        /// </summary>
        private static readonly Dictionary<ulong, RogueFocusStanceState> StatesByPlayer = new Dictionary<ulong, RogueFocusStanceState>();

        public static int StateCount => StatesByPlayer.Count;

        /// <summary>
        /// This is true if any entry holds the skill, not necessarily the local one, so Tick and
        /// the status methods use it only as an early exit.
        /// </summary>
        public static bool HasAnySkill
        {
            get
            {
                foreach (RogueFocusStanceState state in StatesByPlayer.Values)
                {
                    if (state.HasSkill)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Arms or re-arms the skill. A second call replaces the config on the same entry but
        /// leaves ReadyAt and ActiveUntil as they were, so a running stance or cooldown carries on.
        /// </summary>
        public static void ArmForLocalPlayer(RogueFocusStanceConfig config)
        {
            // When the local id is not known yet, the entry is parked under id 1, and the first
            // accepted key press moves it to the real id.
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId))
            {
                playerId = 1UL;
            }

            // Normalizing here lets every later reader rely on non-negative bonuses, a refund
            // fraction within 0..1, and a cooldown and duration of at least 0.1.
            RogueFocusStanceConfig normalized = NormalizeConfig(config);
            RogueFocusStanceState state = GetOrCreateState(playerId);
            state.Configure(playerId, normalized);

            RogueLogger.Info(System.String.Format(
                "[FocusStance] Armed for player {0}. Duration={1:0.#}s, cooldown={2:0.#}s, fire rate +{3:P0}, weakspot +{4:P0}, ammo -{5:P0}, reload +{6:P0}.",
                playerId,
                normalized.Duration,
                normalized.Cooldown,
                normalized.FireRatePercent,
                normalized.WeakspotDamagePercent,
                normalized.AmmoCostReductionPercent,
                normalized.ReloadSpeedPercent));
        }

        /// <summary>
        /// This does nothing until some player is armed, and then acts only on a key press that the
        /// input guard reports.
        /// </summary>
        public static void Tick(float now, KeyCode activeKey)
        {
            if (!HasAnySkill)
            {
                return;
            }

            Player.PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
            // LogBlocked is passed in so that guard refusals share the same one-per-second log
            // limit.
            if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, player, "FocusStance", LogBlocked))
            {
                return;
            }

            TryTriggerLocalFocusStance(now, activeKey);
        }

        /// <summary>
        /// This reads Time.time rather than a caller's time, so the answer reflects the current
        /// frame.
        /// </summary>
        public static bool IsActive(Player.PlayerAgent player)
        {
            if (player == null)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out RogueFocusStanceState state)
                   && state.IsActive(Time.time);
        }

        /// <summary>
        /// Returns 1 plus the bonus while active and 1 otherwise; with the default 0.50 that is
        /// 1.5.
        /// </summary>
        public static float GetFireRateMultiplier(Player.PlayerAgent player)
        {
            return TryGetActiveState(player, out RogueFocusStanceState state)
                ? 1.0f + Mathf.Max(0.0f, state.Config.FireRatePercent)
                : 1.0f;
        }

        /// <summary>
        /// Same pattern as the fire rate, driven by WeakspotDamagePercent.
        /// </summary>
        public static float GetWeakspotDamageMultiplier(Player.PlayerAgent player)
        {
            return TryGetActiveState(player, out RogueFocusStanceState state)
                ? 1.0f + Mathf.Max(0.0f, state.Config.WeakspotDamagePercent)
                : 1.0f;
        }

        /// <summary>
        /// Same pattern again, driven by ReloadSpeedPercent.
        /// </summary>
        public static float GetReloadSpeedMultiplier(Player.PlayerAgent player)
        {
            return TryGetActiveState(player, out RogueFocusStanceState state)
                ? 1.0f + Mathf.Max(0.0f, state.Config.ReloadSpeedPercent)
                : 1.0f;
        }

        /// <summary>
        /// Each call adds the reduction fraction to the carry and pays out the whole part. With
        /// 0.50, the first call raises the carry to 0.5 and refunds nothing, and the second raises
        /// it to 1.0, refunds 1 round and drops it back to 0, so every second call refunds one
        /// round. At 1.0, every call refunds one.
        /// </summary>
        public static bool TryConsumeAmmoRefund(Player.PlayerAgent player, out int roundsToRefund)
        {
            roundsToRefund = 0;
            if (!TryGetActiveState(player, out RogueFocusStanceState state) || state == null)
            {
                return false;
            }

            // Clamped again here, so a state whose config skipped NormalizeConfig through a direct
            // Configure call still refunds at most one round per call.
            float percent = Mathf.Clamp01(state.Config.AmmoCostReductionPercent);
            if (percent <= 0.0f)
            {
                return false;
            }

            state.AmmoRefundCarry += percent;
            // The small epsilon absorbs float drift: three additions of 1/3 that sum to 0.9999999
            // still pay out one round.
            roundsToRefund = Mathf.FloorToInt(state.AmmoRefundCarry + 0.0001f);
            if (roundsToRefund <= 0)
            {
                return false;
            }

            // Only the paid rounds are subtracted, which keeps the fractional remainder for the
            // next call.
            state.AmmoRefundCarry = Mathf.Max(0.0f, state.AmmoRefundCarry - roundsToRefund);
            return true;
        }

        /// <summary>
        /// A weakspot kill during an active stance pushes ActiveUntil later, while a kill after the
        /// stance has ended does nothing, so this cannot restart it. Each qualifying kill adds the
        /// full extension, so with the default 2 s, three quick kills add 6 s; ReadyAt does not
        /// move. Id 0 is rejected before the lookup.
        /// </summary>
        public static void OnEnemyKilled(ulong playerId, bool wasWeakspot)
        {
            if (!wasWeakspot || playerId == 0UL || !StatesByPlayer.TryGetValue(playerId, out RogueFocusStanceState state) || !state.HasSkill)
            {
                return;
            }

            float now = Time.time;
            if (!state.IsActive(now))
            {
                return;
            }

            float extension = Mathf.Max(0.0f, state.Config.WeakspotKillExtensionSeconds);
            if (extension <= 0.0f)
            {
                return;
            }

            state.ActiveUntil += extension;
            RogueLogger.InfoRateLimited($"FocusStanceExtend:{playerId}", System.String.Format(
                "[FocusStance] Weakspot kill extended Focus Stance by {0:0.#}s. Remaining={1:0.#}s.",
                extension,
                state.ActiveUntil - now),
                0.25f);
        }

        /// <summary>
        /// The checks run in order: active countdown first, then remaining cooldown, then ready.
        /// For example, 3.2 s after activation with the defaults, this shows "Focus 6.8s".
        /// </summary>
        public static string GetStatusText(float now)
        {
            if (!HasAnySkill)
            {
                return string.Empty;
            }

            RogueFocusStanceState state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return string.Empty;
            }

            if (state.IsActive(now))
            {
                return System.String.Format("Focus {0:0.0}s", Mathf.Max(0.0f, state.ActiveUntil - now));
            }

            // A remaining time of zero or less counts as ready.
            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            return remaining <= 0.0f ? "Focus READY" : System.String.Format("Focus CD {0:0.0}s", remaining);
        }

        /// <summary>
        /// Uses the same decision order as GetStatusText, with different wording.
        /// </summary>
        public static string GetLeftStatusText(float now)
        {
            if (!HasAnySkill)
            {
                return string.Empty;
            }

            RogueFocusStanceState state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return string.Empty;
            }

            if (state.IsActive(now))
            {
                return System.String.Format("Active {0:0.0}s", Mathf.Max(0.0f, state.ActiveUntil - now));
            }

            float remaining = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            return remaining <= 0.0f ? "Ready" : System.String.Format("Cooldown {0:0.0}s", remaining);
        }

        /// <summary>
        /// Returns false only when no local or fallback entry holds the skill. The cooldown is
        /// computed before the active check because the active entry also reports it: right after
        /// activation, it is still counting down from the full cooldown.
        /// </summary>
        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            if (!HasAnySkill)
            {
                return false;
            }

            RogueFocusStanceState state = ResolveLocalState();
            if (state == null || !state.HasSkill)
            {
                return false;
            }

            float cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            if (state.IsActive(now))
            {
                float remaining = Mathf.Max(0.0f, state.ActiveUntil - now);
                // The active and idle entries differ in their label, in their three flags (the
                // idle entry passes cooldown <= 0 first, the active entry passes true second), and
                // in the value paired with Duration: the remaining active time versus 0.
                status = new ActiveSkillHudStatus(
                    "focus_stance",
                    RogueLocalization.Pick("FOCUS STANCE", "专注姿态"),
                    RogueLocalization.Format("ACTIVE {0:0.0}s", "生效 {0:0.0}秒", remaining),
                    false,
                    true,
                    false,
                    cooldown,
                    state.Config.Cooldown,
                    remaining,
                    state.Config.Duration,
                    new Color(0.42f, 0.78f, 1.0f, 1.0f),
                    50,
                    0,
                    0);
                return true;
            }

            status = new ActiveSkillHudStatus(
                "focus_stance",
                RogueLocalization.Pick("FOCUS STANCE", "专注姿态"),
                cooldown > 0.0f ? RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", cooldown) : RogueLocalization.Pick("READY", "就绪"),
                cooldown <= 0.0f,
                false,
                false,
                cooldown,
                state.Config.Cooldown,
                0.0f,
                state.Config.Duration,
                new Color(0.42f, 0.78f, 1.0f, 1.0f),
                50,
                0,
                0);
            return true;
        }

        /// <summary>
        /// This drops every player's entry at once, including one parked under id 1, so arming must
        /// run again afterwards.
        /// </summary>
        public static void Reset()
        {
            StatesByPlayer.Clear();
        }

        /// <summary>
        /// Builds a new object, so later edits to the caller's config do not reach the armed entry.
        /// For example, Duration -5 becomes 0.1 and AmmoCostReductionPercent 1.5 becomes 1.
        /// </summary>
        private static RogueFocusStanceConfig NormalizeConfig(RogueFocusStanceConfig config)
        {
            return new RogueFocusStanceConfig
            {
                Cooldown = Mathf.Max(0.1f, config.Cooldown),
                Duration = Mathf.Max(0.1f, config.Duration),
                FireRatePercent = Mathf.Max(0.0f, config.FireRatePercent),
                WeakspotDamagePercent = Mathf.Max(0.0f, config.WeakspotDamagePercent),
                AmmoCostReductionPercent = Mathf.Clamp01(config.AmmoCostReductionPercent),
                ReloadSpeedPercent = Mathf.Max(0.0f, config.ReloadSpeedPercent),
                WeakspotKillExtensionSeconds = Mathf.Max(0.0f, config.WeakspotKillExtensionSeconds)
            };
        }

        /// <summary>
        /// A new entry has only its id set, and HasSkill stays false until Configure.
        /// </summary>
        private static RogueFocusStanceState GetOrCreateState(ulong playerId)
        {
            if (!StatesByPlayer.TryGetValue(playerId, out RogueFocusStanceState state))
            {
                state = new RogueFocusStanceState { PlayerId = playerId };
                StatesByPlayer[playerId] = state;
            }

            return state;
        }

        /// <summary>
        /// Prefers the entry under the known local id. Otherwise it returns the first entry that
        /// holds the skill, which covers an entry still parked under id 1; when several qualify,
        /// dictionary enumeration order decides which one wins.
        /// </summary>
        private static RogueFocusStanceState ResolveLocalState()
        {
            if (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId)
                && StatesByPlayer.TryGetValue(playerId, out RogueFocusStanceState state))
            {
                return state;
            }

            foreach (RogueFocusStanceState candidate in StatesByPlayer.Values)
            {
                if (candidate.HasSkill)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same lookup as IsActive but also hands back the entry for the multiplier and
        /// refund readers.
        /// </summary>
        private static bool TryGetActiveState(Player.PlayerAgent player, out RogueFocusStanceState state)
        {
            state = null;
            if (player == null)
            {
                return false;
            }

            ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
            return StatesByPlayer.TryGetValue(playerId, out state)
                   && state.IsActive(Time.time);
        }

        /// <summary>
        /// Checks run in order: local player, armed entry, then CanTrigger, and the timers are set
        /// only when all three pass. The cooldown starts at activation, so with the defaults the
        /// next use is possible 60 s after the press, 10 s of which are spent active.
        /// </summary>
        private static void TryTriggerLocalFocusStance(float now, KeyCode activeKey)
        {
            if (!TryResolveLocalPlayer(out Player.PlayerAgent player, out ulong playerId) || player == null)
            {
                LogBlocked("Focus key ignored: no local player.");
                return;
            }

            if (!TryGetStateForPlayer(playerId, out RogueFocusStanceState state) || state == null || !state.HasSkill)
            {
                LogBlocked("Focus key ignored: no Focus Stance card active.");
                return;
            }

            if (!CanTrigger(player, state, now, out string reason))
            {
                LogBlocked(reason);
                return;
            }

            state.ReadyAt = now + state.Config.Cooldown;
            state.ActiveUntil = now + state.Config.Duration;
            // Each activation starts the refund carry from 0, so a fraction left over from the
            // previous stance is never paid out.
            state.AmmoRefundCarry = 0f;
            // The key press is marked consumed only on success; a blocked press leaves it
            // unconsumed.
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
            RogueActiveSkillSfx.PlayFocusStanceStart(player);
            RogueLogger.Info(System.String.Format(
                "[FocusStance] Player {0} entered focus stance. Duration={1:0.#}s, cooldown={2:0.#}s.",
                playerId,
                state.Config.Duration,
                state.Config.Cooldown));
        }

        /// <summary>
        /// If no entry under this id holds the skill, an entry armed under the fallback id 1 is
        /// moved to this id, unless the local id is known and differs. This makes an entry armed
        /// under the fallback id follow the real player.
        /// </summary>
        private static bool TryGetStateForPlayer(ulong playerId, out RogueFocusStanceState state)
        {
            if (StatesByPlayer.TryGetValue(playerId, out state) && state.HasSkill)
            {
                return true;
            }

            ulong fallbackId = 0UL;
            RogueFocusStanceState fallbackState = null;
            foreach (KeyValuePair<ulong, RogueFocusStanceState> kvp in StatesByPlayer)
            {
                // Only key 1 is considered, so an entry under any other id, or a disarmed one, is
                // never moved.
                if (kvp.Key == 1UL && kvp.Value.HasSkill)
                {
                    fallbackId = kvp.Key;
                    fallbackState = kvp.Value;
                    break;
                }
            }

            if (fallbackState != null && (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localPlayerId) || localPlayerId == playerId))
            {
                // An existing disarmed entry under playerId is overwritten by the moved one, so
                // one entry remains.
                StatesByPlayer.Remove(fallbackId);
                fallbackState.PlayerId = playerId;
                StatesByPlayer[playerId] = fallbackState;
                state = fallbackState;
                return true;
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Asks the player manager first and registers the agent with RogueGameplayRuntime so its
        /// id resolves. If that throws or finds no agent, it falls back to the known local id and
        /// searches the registered players for a match. An agent found with id 0 returns false at
        /// once, without trying the fallback.
        /// </summary>
        private static bool TryResolveLocalPlayer(out Player.PlayerAgent player, out ulong playerId)
        {
            player = null;
            playerId = 0UL;

            try
            {
                if (Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent localPlayer)
                    && localPlayer != null)
                {
                    RogueGameplayRuntime.RegisterPlayer(localPlayer);
                    player = localPlayer;
                    playerId = RogueGameplayRuntime.GetPlayerId(localPlayer);
                    return playerId != 0UL;
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and execution continues into the fallback search.
                RogueLogger.Error("[FocusStance] Failed to resolve local player.", ex);
            }

            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out playerId))
            {
                return false;
            }

            foreach (Player.PlayerAgent candidate in RogueGameplayRuntime.Players)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (RogueGameplayRuntime.GetPlayerId(candidate) == playerId)
                {
                    player = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Game-state and input checks come before player, active and cooldown checks. The first
        /// check that fails supplies the reason that the caller logs.
        /// </summary>
        private static bool CanTrigger(Player.PlayerAgent player, RogueFocusStanceState state, float now, out string reason)
        {
            if (!IsInPlayableExpedition())
            {
                reason = "Focus blocked: not in a playable expedition state.";
                return false;
            }

            if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out string guardReason))
            {
                reason = "Focus blocked: " + guardReason;
                return false;
            }

            // A player whose Damage is null is refused just like a dead one.
            if (player == null || !player.Alive || player.Damage == null)
            {
                reason = "Focus blocked: player is dead or unavailable.";
                return false;
            }

            if (state.IsActive(now))
            {
                reason = "Focus blocked: already active.";
                return false;
            }

            if (RogueDeveloperActiveSkillCooldown.IsCoolingDown(player, now, state.ReadyAt))
            {
                // The message uses ReadyAt - now, even though the decision is made by the cooldown
                // helper.
                reason = System.String.Format("Focus blocked: cooldown {0:0.0}s.", state.ReadyAt - now);
                return false;
            }

            reason = string.Empty;
            return true;
        }

        private static bool IsInPlayableExpedition()
        {
            try
            {
                // Only the in-level state of an expedition counts. If reading the game state
                // throws, the check passes instead of blocking.
                return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Time of the last blocked-message log, kept on unscaled time so that pauses or time scale
        /// do not stretch the limit.
        /// </summary>
        private static float _lastBlockedLogAt;

        /// <summary>
        /// Drops any message within 1 s of the last logged one, whatever its text, so mashing the
        /// key logs at most one line per second.
        /// </summary>
        private static void LogBlocked(string message)
        {
            if (Time.unscaledTime < _lastBlockedLogAt + 1.0f)
            {
                return;
            }

            _lastBlockedLogAt = Time.unscaledTime;
            RogueLogger.Info("[FocusStance] " + message);
        }
    }
}
