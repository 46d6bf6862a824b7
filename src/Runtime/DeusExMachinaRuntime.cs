/*
 * Watches player life-state changes once armed and fires a one-shot rescue the first time exactly
 * one player is still standing while at least one other is downed or dead. Arm stores the clamped
 * settings, registers a listener with PlayerLifeStateRuntime and evaluates immediately. After
 * that, each life-state event runs EvaluateTrigger. EvaluateTrigger sorts the known players into
 * scratch lists, which Trigger then reuses. Trigger revives downed players, warps everyone but the
 * survivor beside them, grants temporary health and a health floor, and removes the card from the
 * state. Reset drops the listener and clears all state.
 */
using System;
using System.Collections.Generic;
using Agents;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static class DeusExMachinaRuntime
    {
        /// <summary>
        /// These lists are refilled by every evaluation. Trigger walks PlayersScratch, so its
        /// contents must come from the EvaluateTrigger call that led to it.
        /// </summary>
        private static readonly List<PlayerAgent> PlayersScratch = new List<PlayerAgent>(4);
        private static readonly List<PlayerAgent> DownedPlayersScratch = new List<PlayerAgent>(4);
        private static readonly List<PlayerAgent> LivingPlayersScratch = new List<PlayerAgent>(4);

        /// <summary>
        /// _state and _cardId identify the card to remove when the effect fires. With a null state
        /// nothing is removed and the log reports CardConsumed=False.
        /// </summary>
        private static RogueState _state;
        private static int _cardId;
        private static float _tempHealthAmount = 20f;
        private static float _maxTempHealth = 20f;
        private static float _tempHealthDecayPerSecond;
        private static float _tempHealthDuration = -1f;
        private static float _reviveHealthPercent = 0.2f;
        private static float _teleportSpacing = 1.2f;
        /// <summary>
        /// _armed and _triggered together make the effect one-shot. Trigger clears _armed and sets
        /// _triggered before doing any work, so life-state events raised by its own revives and
        /// refreshes return early. _evaluating blocks a nested EvaluateTrigger if a callback
        /// arrives while one is running.
        /// </summary>
        private static bool _armed;
        private static bool _triggered;
        private static bool _subscribed;
        private static bool _evaluating;

        public static bool Active
        {
            get { return _armed && !_triggered; }
        }

        public static void Arm(
            RogueState state,
            int cardId,
            float tempHealthAmount,
            float maxTempHealth,
            float tempHealthDecayPerSecond,
            float tempHealthDuration,
            float reviveHealthPercent,
            float checkInterval,
            float fourOrMoreLivingCheckInterval,
            float threeLivingCheckInterval,
            float twoLivingCheckInterval,
            float teleportSpacing)
        {
            // Inputs are clamped. Temp health is never negative, and the cap is never below the
            // grant: amount 30 with cap 20 gives cap 30. Decay is never negative, the revive
            // percent stays within 0.01..1 and spacing within 0..3. Duration is stored as given.
            _state = state;
            _cardId = cardId;
            _tempHealthAmount = Mathf.Max(0f, tempHealthAmount);
            _maxTempHealth = Mathf.Max(_tempHealthAmount, maxTempHealth);
            _tempHealthDecayPerSecond = Mathf.Max(0f, tempHealthDecayPerSecond);
            _tempHealthDuration = tempHealthDuration;
            _reviveHealthPercent = Mathf.Clamp(reviveHealthPercent, 0.01f, 1f);
            _teleportSpacing = Mathf.Clamp(teleportSpacing, 0f, 3f);
            _armed = true;
            _triggered = false;

            // Evaluating right after subscribing lets a team that is already down to a single
            // survivor trigger during Arm itself, rather than waiting for the next life-state
            // event.
            EnsureSubscribed();
            PlayerLifeStateRuntime.RefreshKnownPlayers("DeusExMachinaArm");
            EvaluateTrigger("Arm");
            RogueLogger.Info(string.Format(
                "[DeusExMachina] Armed. Trigger=last survivor, TempHealth={0:0.#}/{1:0.#}, EventDriven=true.",
                _tempHealthAmount,
                _maxTempHealth));
        }

        public static void Tick(float now)
        {
            // Event-driven: PlayerLifeStateRuntime calls OnPlayerLifeStateChanged when a player is
            // actually downed/revived/spawned/despawned, so we skip per-frame polling.
        }

        public static void Reset()
        {
            // After Reset, life-state events no longer reach this class, and Active stays false
            // until Arm is called again.
            RemoveSubscription();
            _state = null;
            _cardId = 0;
            _armed = false;
            _triggered = false;
            _evaluating = false;
            PlayersScratch.Clear();
            DownedPlayersScratch.Clear();
            LivingPlayersScratch.Clear();
        }

        /// <summary>
        /// The _subscribed flag keeps AddListener and RemoveListener paired, so repeated Arm or
        /// Reset calls register or unregister the handler at most once.
        /// </summary>
        private static void EnsureSubscribed()
        {
            if (_subscribed)
            {
                return;
            }

            PlayerLifeStateRuntime.AddListener(OnPlayerLifeStateChanged);
            _subscribed = true;
        }

        private static void RemoveSubscription()
        {
            if (!_subscribed)
            {
                return;
            }

            PlayerLifeStateRuntime.RemoveListener(OnPlayerLifeStateChanged);
            _subscribed = false;
        }

        private static void OnPlayerLifeStateChanged(PlayerLifeStateChangedContext context)
        {
            if (!_armed || _triggered)
            {
                return;
            }

            EvaluateTrigger(context.Reason);
        }

        private static void EvaluateTrigger(string reason)
        {
            // Nothing happens once the effect has fired or been disarmed. _evaluating stops a
            // nested call made while the lists are filled or the trigger runs, and the finally
            // block clears it even if a lookup throws.
            if (!_armed || _triggered || _evaluating)
            {
                return;
            }

            _evaluating = true;
            try
            {
                PlayersScratch.Clear();
                DownedPlayersScratch.Clear();
                LivingPlayersScratch.Clear();

                foreach (var player in PlayerLifeStateRuntime.GetKnownPlayers("DeusExMachinaEvaluate:" + reason))
                {
                    if (player == null)
                    {
                        continue;
                    }

                    PlayersScratch.Add(player);
                    if (PlayerLifeStateRuntime.IsPlayerDownedOrDead(player))
                    {
                        DownedPlayersScratch.Add(player);
                    }
                    else
                    {
                        LivingPlayersScratch.Add(player);
                    }
                }

                // Fires only for a real last-survivor situation: at least two known players, at
                // least one downed or dead, and exactly one living. Example: 4 players with 3 down
                // triggers on the one standing. A lone player never triggers, 2 of 4 down keeps
                // waiting, and all 4 down has no anchor.
                if (PlayersScratch.Count < 2 || DownedPlayersScratch.Count == 0 || LivingPlayersScratch.Count != 1)
                {
                    return;
                }

                Trigger(LivingPlayersScratch[0]);
            }
            finally
            {
                _evaluating = false;
            }
        }

        private static void Trigger(PlayerAgent anchor)
        {
            // Disarming first makes the rescue happen once, even if the revives below raise more
            // life-state events.
            _triggered = true;
            _armed = false;

            RogueGameplayRuntime.RegisterPlayer(anchor);
            // Position, facing and dimension are read once, so every warp uses one snapshot of the
            // survivor's placement.
            var anchorPosition = anchor.Position;
            var anchorForward = anchor.Forward;
            var dimension = anchor.DimensionIndex;
            var revived = 0;
            var warped = 0;
            // The anchor passes through this loop too. It is skipped for warping but still gets
            // temp health, the health floor and a life-state refresh.
            foreach (var player in PlayersScratch)
            {
                if (player == null)
                {
                    continue;
                }

                RogueGameplayRuntime.RegisterPlayer(player);
                if (PlayerLifeStateRuntime.IsPlayerDownedOrDead(player))
                {
                    // Each downed player is revived with the anchor as reviver at their own
                    // position. A thrown exception is logged and not counted.
                    TryRevive(player, anchor, ref revived);
                }

                if (!IsSamePlayer(player, anchor))
                {
                    // warped doubles as the slot index, so successive successful warps take slots
                    // 0, 1, 2 and so on. A failed warp does not use up a slot.
                    if (TryWarpNearAnchor(player, dimension, anchorPosition, anchorForward, warped))
                    {
                        warped++;
                    }
                }

                TempHealthRuntime.AddTempHealth(player, _tempHealthAmount, _maxTempHealth, _tempHealthDecayPerSecond, _tempHealthDuration, true);
                TryEnsureReviveHealth(player);
                PlayerLifeStateRuntime.RegisterOrRefresh(player, "DeusExMachinaTrigger");
            }

            // The card is consumed after the loop even if some revives or warps failed. A null
            // state yields false.
            var consumed = _state?.RemoveCardByPersistentId(_cardId) ?? false;
            RogueLogger.Info(string.Format(
                "[DeusExMachina] Triggered. Anchor={0}, Revived={1}, Warped={2}, TempHealth={3:0.#}, CardConsumed={4}.",
                RogueGameplayRuntime.GetPlayerId(anchor),
                revived,
                warped,
                _tempHealthAmount,
                consumed));
        }

        private static void TryRevive(PlayerAgent player, PlayerAgent anchor, ref int revivedCount)
        {
            try
            {
                AgentReplicatedActions.PlayerReviveAction(player, anchor, player.Position);
                revivedCount++;
            }
            catch (Exception exception)
            {
                RogueLogger.Error(string.Format(
                    "[DeusExMachina] Failed to revive player {0}.",
                    RogueGameplayRuntime.GetPlayerId(player)),
                    exception);
            }
        }

        private static bool TryWarpNearAnchor(
            PlayerAgent player,
            eDimensionIndex dimension,
            Vector3 anchorPosition,
            Vector3 anchorForward,
            int index)
        {
            try
            {
                var targetPosition = anchorPosition + ResolveTeleportOffset(anchorForward, index);
                player.RequestWarpToSync(dimension, targetPosition, anchorForward, PlayerAgent.WarpOptions.ShowScreenEffectForLocal);
                return true;
            }
            catch (Exception exception)
            {
                RogueLogger.Error(string.Format(
                    "[DeusExMachina] Failed to warp player {0}.",
                    RogueGameplayRuntime.GetPlayerId(player)),
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Slots 0 and 1 place players to the survivor's left and right, and slot 2 behind them.
        /// Later slots rotate the right-hand offset by index times 60 degrees about the vertical
        /// axis, so slot 4 turns it 240 degrees. With spacing 1.2, slot 0 lands 1.2 units to the
        /// left. Spacing at or below 0.01 returns zero, stacking everyone on the anchor.
        /// </summary>
        private static Vector3 ResolveTeleportOffset(Vector3 forward, int index)
        {
            if (_teleportSpacing <= 0.01f)
            {
                return Vector3.zero;
            }

            // A zero-length facing falls back to world forward. A facing straight up or down makes
            // the cross product vanish, so right falls back to world right.
            var safeForward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, safeForward).normalized;
            if (right.sqrMagnitude <= 0.001f)
            {
                right = Vector3.right;
            }

            switch (index)
            {
                case 0:
                    return -right * _teleportSpacing;
                case 1:
                    return right * _teleportSpacing;
                case 2:
                    return -safeForward * _teleportSpacing;
                default:
                    return Quaternion.AngleAxis(index * 60f, Vector3.up) * right * _teleportSpacing;
            }
        }

        /// <summary>
        /// Raises health to a floor of the revive percent of max health, at least 1 point, and
        /// never lowers it. Example: HealthMax 25 at 0.2 gives 5, so a player on 3 is set to 5
        /// while one on 12 is left alone. A missing damage component is skipped, and failures are
        /// logged per player so the trigger loop continues.
        /// </summary>
        private static void TryEnsureReviveHealth(PlayerAgent player)
        {
            try
            {
                var damage = player.Damage;
                if (damage == null)
                {
                    return;
                }

                var maxHealth = Mathf.Max(1f, damage.HealthMax);
                var reviveHealth = Mathf.Max(1f, maxHealth * _reviveHealthPercent);
                if (damage.Health < reviveHealth)
                {
                    damage.SendSetHealth(reviveHealth);
                }
            }
            catch (Exception exception)
            {
                RogueLogger.Error(string.Format(
                    "[DeusExMachina] Failed to enforce revive health for player {0}.",
                    RogueGameplayRuntime.GetPlayerId(player)),
                    exception);
            }
        }

        /// <summary>
        /// Players are compared by the id RogueGameplayRuntime reports, not by reference.
        /// </summary>
        private static bool IsSamePlayer(PlayerAgent left, PlayerAgent right)
        {
            return RogueGameplayRuntime.GetPlayerId(left) == RogueGameplayRuntime.GetPlayerId(right);
        }
    }
}
