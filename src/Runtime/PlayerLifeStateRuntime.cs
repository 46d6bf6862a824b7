/*
 * Tracks each player's life state (alive, or downed or dead) in a static cache keyed by the player
 * id from RogueGameplayRuntime, and raises events when a cached state changes. Damage, health,
 * locomotion and revive hooks all go through RegisterOrRefresh, which reads the live state in
 * ResolveState, compares it with the stored record and calls DispatchChanged only on a transition.
 * The list queries first run RefreshKnownPlayers, so calling them can itself raise events. Records
 * persist until Clear, and revive interactions are mapped to their downed owner so completion can
 * refresh the right player.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static class PlayerLifeStateRuntime
    {
        /// <summary>
        /// Cached per-player entry; stored by value in the dictionary, so edits must be written
        /// back with the indexer.
        /// </summary>
        private struct PlayerLifeStateRecord
        {
            public PlayerAgent Player;
            public PlayerLifeStateKind State;
            public Vector3 LastKnownPosition;

            public PlayerLifeStateRecord(PlayerAgent player, PlayerLifeStateKind state, Vector3 lastKnownPosition)
            {
                Player = player;
                State = state;
                LastKnownPosition = lastKnownPosition;
            }
        }

        /// <summary>
        /// Keyed by non-zero player id; entries are only added or overwritten, never removed except
        /// by Clear, so players who leave keep their last record.
        /// </summary>
        private static readonly Dictionary<ulong, PlayerLifeStateRecord> Players =
            new Dictionary<ulong, PlayerLifeStateRecord>();
        /// <summary>
        /// Maps an Interact_Revive instance id to the player it was set up for; an entry is
        /// consumed when TryResolveReviveTarget returns it.
        /// </summary>
        private static readonly Dictionary<int, PlayerAgent> ReviveTargetsByInteraction =
            new Dictionary<int, PlayerAgent>();
        /// <summary>
        /// One shared count across all three events, incremented per Add call and clamped at zero
        /// on Remove; it does not track which listener was removed.
        /// </summary>
        private static int _listenerCount;

        public static event Action<PlayerLifeStateChangedContext> PlayerLifeStateChanged;
        public static event Action<PlayerLifeStateChangedContext> PlayerBecameDownedOrDead;
        public static event Action<PlayerLifeStateChangedContext> PlayerBecameAlive;

        public static bool HasListeners
        {
            get { return _listenerCount > 0; }
        }

        public static int KnownPlayerCount
        {
            get { return Players.Count; }
        }

        public static void AddListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerLifeStateChanged += listener;
            _listenerCount++;
        }

        public static void RemoveListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerLifeStateChanged -= listener;
            _listenerCount = Mathf.Max(0, _listenerCount - 1);
        }

        public static void AddDownedListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerBecameDownedOrDead += listener;
            _listenerCount++;
        }

        public static void RemoveDownedListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerBecameDownedOrDead -= listener;
            _listenerCount = Mathf.Max(0, _listenerCount - 1);
        }

        public static void AddAliveListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerBecameAlive += listener;
            _listenerCount++;
        }

        public static void RemoveAliveListener(Action<PlayerLifeStateChangedContext> listener)
        {
            PlayerBecameAlive -= listener;
            _listenerCount = Mathf.Max(0, _listenerCount - 1);
        }

        /// <summary>
        /// Calls RegisterPlayer before reading the id so a player seen for the first time can get
        /// one; an id of 0 means unidentified and nothing is cached. ResolveState returns Unknown
        /// only for null, so a first registration here always dispatches Unknown to Alive or to
        /// DownedOrDead. Position and agent reference are refreshed on every call, even when the
        /// state is unchanged.
        /// </summary>
        public static void RegisterOrRefresh(PlayerAgent player, string reason)
        {
            if (player == null)
            {
                return;
            }

            RogueGameplayRuntime.RegisterPlayer(player);
            ulong playerId;
            if (!RogueGameplayRuntime.TryGetPlayerId(player, out playerId) || playerId == 0UL)
            {
                return;
            }

            var state = ResolveState(player);
            PlayerLifeStateRecord existing;
            if (!Players.TryGetValue(playerId, out existing))
            {
                Players[playerId] = new PlayerLifeStateRecord(player, state, player.Position);
                if (state != PlayerLifeStateKind.Unknown)
                {
                    DispatchChanged(
                        player,
                        playerId,
                        PlayerLifeStateKind.Unknown,
                        state,
                        reason);
                }
                return;
            }

            // The record is a struct copy, so the write-back below is what persists these changes.
            existing.Player = player;
            existing.LastKnownPosition = player.Position;
            var previous = existing.State;
            existing.State = state;
            Players[playerId] = existing;

            if (previous == state)
            {
                return;
            }

            DispatchChanged(player, playerId, previous, state, reason);
        }

        /// <summary>
        /// Collects players from PlayerManager and from RogueGameplayRuntime, deduplicated by id,
        /// then refreshes each; players found in neither source are not refreshed and keep their
        /// cached state.
        /// </summary>
        public static void RefreshKnownPlayers(string reason)
        {
            var known = new List<PlayerAgent>(4);
            try
            {
                var managed = PlayerManager.PlayerAgentsInLevel;
                var enumerator = managed.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    AddKnownPlayer(known, enumerator.Current);
                }
            }
            catch (Exception e)
            {
                // A failure in PlayerManager only skips that source and is logged rate-limited
                // under a fixed key; the runtime list below is still used.
                RogueLogger.InfoRateLimited(
                    "PlayerLifeState:PlayerManagerFallback",
                    "[PlayerLifeState] PlayerManager lookup failed; using runtime known players. " +
                    e.Message, 5f);
            }

            foreach (PlayerAgent runtimePlayer in RogueGameplayRuntime.Players)
            {
                AddKnownPlayer(known, runtimePlayer);
            }

            for (var index = 0; index < known.Count; index++)
            {
                RegisterOrRefresh(known[index], reason);
            }
        }

        public static void OnPlayerDamageResolved(PlayerAgent player, string reason)
        {
            RegisterOrRefresh(player, reason);
        }

        public static void OnPlayerHealthAdded(PlayerAgent player, string reason)
        {
            RegisterOrRefresh(player, reason);
        }

        /// <summary>
        /// A null locomotion passes null on, which RegisterOrRefresh ignores.
        /// </summary>
        public static void OnPlayerLocomotionStateChanged(PlayerLocomotion locomotion, string reason)
        {
            RegisterOrRefresh(locomotion == null ? null : locomotion.m_owner, reason);
        }

        /// <summary>
        /// The owner is recorded before any revive happens so completion can find them even if the
        /// interaction no longer exposes its target.
        /// </summary>
        public static void OnReviveSetup(Interact_Revive interaction, PlayerAgent owner)
        {
            if (interaction != null && owner != null)
            {
                ReviveTargetsByInteraction[interaction.GetInstanceID()] = owner;
            }
            RegisterOrRefresh(owner, "ReviveSetup");
        }

        /// <summary>
        /// Refreshes the reviver first, then the revived player; if no target can be resolved,
        /// every known player is refreshed so the revived one is still picked up.
        /// </summary>
        public static void OnReviveCompleted(
            Interact_Revive interaction,
            PlayerAgent source)
        {
            RegisterOrRefresh(source, "ReviveCompletedSource");
            var target = TryResolveReviveTarget(interaction, source);
            if (target != null)
            {
                RegisterOrRefresh(target, "ReviveCompletedTarget");
            }
            else
            {
                RefreshKnownPlayers("ReviveCompletedRefresh");
            }
        }

        /// <summary>
        /// Returns the cached state when a record exists, which may lag behind the live state until
        /// the next refresh; unidentified or unrecorded players fall back to a live ResolveState
        /// read.
        /// </summary>
        public static PlayerLifeStateKind GetState(PlayerAgent player)
        {
            if (player == null)
            {
                return PlayerLifeStateKind.Unknown;
            }

            ulong playerId;
            if (!RogueGameplayRuntime.TryGetPlayerId(player, out playerId) || playerId == 0UL)
            {
                return ResolveState(player);
            }

            PlayerLifeStateRecord record;
            return Players.TryGetValue(playerId, out record)
                ? record.State
                : ResolveState(player);
        }

        /// <summary>
        /// Reads live state rather than the cache; a null player counts as downed or dead.
        /// </summary>
        public static bool IsPlayerDownedOrDead(PlayerAgent player)
        {
            return player == null ||
                ResolveState(player) == PlayerLifeStateKind.DownedOrDead;
        }

        /// <summary>
        /// Also reads live state; a null player counts as not alive.
        /// </summary>
        public static bool IsPlayerAlive(PlayerAgent player)
        {
            return player != null && ResolveState(player) == PlayerLifeStateKind.Alive;
        }

        /// <summary>
        /// Returns a new list, in dictionary order, of every cached player with a non-null agent,
        /// refreshing first so states are current.
        /// </summary>
        public static IReadOnlyList<PlayerAgent> GetKnownPlayers(string reason)
        {
            RefreshKnownPlayers(reason);
            var players = new List<PlayerAgent>(Players.Count);
            foreach (var record in Players.Values)
            {
                if (record.Player != null)
                {
                    players.Add(record.Player);
                }
            }
            return players;
        }

        /// <summary>
        /// Filters on the cached state just written by the refresh, so a player dispatched as
        /// downed during that refresh is already excluded.
        /// </summary>
        public static IReadOnlyList<PlayerAgent> GetLivingPlayers(string reason)
        {
            RefreshKnownPlayers(reason);
            var players = new List<PlayerAgent>(Players.Count);
            foreach (var record in Players.Values)
            {
                if (record.Player != null && record.State == PlayerLifeStateKind.Alive)
                {
                    players.Add(record.Player);
                }
            }
            return players;
        }

        public static IReadOnlyList<PlayerAgent> GetDownedPlayers(string reason)
        {
            RefreshKnownPlayers(reason);
            var players = new List<PlayerAgent>(Players.Count);
            foreach (var record in Players.Values)
            {
                if (record.Player != null &&
                    record.State == PlayerLifeStateKind.DownedOrDead)
                {
                    players.Add(record.Player);
                }
            }
            return players;
        }

        /// <summary>
        /// The position is the one captured at the player's last RegisterOrRefresh, so it can be
        /// stale for players no longer refreshed.
        /// </summary>
        public static bool TryGetLastKnownPosition(ulong playerId, out Vector3 position)
        {
            PlayerLifeStateRecord record;
            if (Players.TryGetValue(playerId, out record))
            {
                position = record.LastKnownPosition;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Drops cached records and revive mappings but leaves event subscriptions and the listener
        /// count in place.
        /// </summary>
        public static void Clear()
        {
            Players.Clear();
            ReviveTargetsByInteraction.Clear();
        }

        /// <summary>
        /// Raises the general event first, then exactly one of the downed or alive events, chosen
        /// by the context's flags. Each event is wrapped separately, so a throwing general listener
        /// does not stop the specific one; within one event, a throwing subscriber stops the later
        /// subscribers of that same event.
        /// </summary>
        private static void DispatchChanged(
            PlayerAgent player,
            ulong playerId,
            PlayerLifeStateKind previous,
            PlayerLifeStateKind current,
            string reason)
        {
            var context = new PlayerLifeStateChangedContext(
                player,
                playerId,
                previous,
                current,
                reason);

            try
            {
                var handler = PlayerLifeStateChanged;
                if (handler != null) handler(context);
            }
            catch (Exception e)
            {
                RogueLogger.Error("[PlayerLifeState] State-change listener failed.", e);
            }

            if (context.BecameDownedOrDead)
            {
                try
                {
                    var handler = PlayerBecameDownedOrDead;
                    if (handler != null) handler(context);
                }
                catch (Exception e)
                {
                    RogueLogger.Error("[PlayerLifeState] Downed/dead listener failed.", e);
                }
            }
            else if (context.BecameAlive)
            {
                try
                {
                    var handler = PlayerBecameAlive;
                    if (handler != null) handler(context);
                }
                catch (Exception e)
                {
                    RogueLogger.Error("[PlayerLifeState] Alive listener failed.", e);
                }
            }
        }

        /// <summary>
        /// Skips null and unidentified players and any whose id is already in the list; a linear
        /// scan is used since the list is small.
        /// </summary>
        private static void AddKnownPlayer(List<PlayerAgent> players, PlayerAgent player)
        {
            ulong playerId;
            if (player == null ||
                !RogueGameplayRuntime.TryGetPlayerId(player, out playerId) ||
                playerId == 0UL)
            {
                return;
            }

            for (var index = 0; index < players.Count; index++)
            {
                if (RogueGameplayRuntime.GetPlayerId(players[index]) == playerId)
                {
                    return;
                }
            }
            players.Add(player);
        }

        /// <summary>
        /// Prefers the owner captured at setup, then the interaction's current target; either is
        /// rejected if it is the same player as the reviver. The captured entry is removed only
        /// when returned. Any exception yields null, which sends the caller to the full refresh.
        /// </summary>
        private static PlayerAgent TryResolveReviveTarget(
            Interact_Revive interaction,
            PlayerAgent source)
        {
            if (interaction == null)
            {
                return null;
            }

            try
            {
                var key = interaction.GetInstanceID();
                PlayerAgent captured;
                if (ReviveTargetsByInteraction.TryGetValue(key, out captured) &&
                    captured != null &&
                    (source == null || !IsSamePlayer(captured, source)))
                {
                    ReviveTargetsByInteraction.Remove(key);
                    return captured;
                }

                var setupTarget = interaction.m_interactTargetAgent;
                if (setupTarget != null &&
                    (source == null || !IsSamePlayer(setupTarget, source)))
                {
                    return setupTarget;
                }
            }
            catch
            {
                // Revive completion still has a fallback reconciliation pass.
            }
            return null;
        }

        /// <summary>
        /// Checks run in order and the first sign of being down wins; each is wrapped so a throwing
        /// accessor only skips that check. If nothing indicates down, the player is reported Alive.
        /// </summary>
        private static PlayerLifeStateKind ResolveState(PlayerAgent player)
        {
            if (player == null)
            {
                return PlayerLifeStateKind.Unknown;
            }

            try
            {
                if (!player.Alive)
                {
                    return PlayerLifeStateKind.DownedOrDead;
                }
            }
            catch
            {
            }

            try
            {
                if (player.Locomotion != null &&
                    player.Locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed)
                {
                    return PlayerLifeStateKind.DownedOrDead;
                }
            }
            catch
            {
            }

            bool boolValue;
            // The chain stops at the first member that exists, whatever its value: if IsDowned
            // exists and is false, IsDBNO and IsDead are never read and this check counts as not
            // down.
            if (TryReadBoolMember(player, "IsDowned", out boolValue) ||
                TryReadBoolMember(player, "IsDBNO", out boolValue) ||
                TryReadBoolMember(player, "IsDead", out boolValue))
            {
                if (boolValue)
                {
                    return PlayerLifeStateKind.DownedOrDead;
                }
            }

            try
            {
                if (player.Damage != null)
                {
                    if (TryReadBoolMember(player.Damage, "IsDowned", out boolValue) ||
                        TryReadBoolMember(player.Damage, "IsDBNO", out boolValue) ||
                        TryReadBoolMember(player.Damage, "IsDead", out boolValue))
                    {
                        if (boolValue)
                        {
                            return PlayerLifeStateKind.DownedOrDead;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Zero or negative health counts as down even when every flag check passed.
                if (player.Damage != null && player.Damage.Health <= 0f)
                {
                    return PlayerLifeStateKind.DownedOrDead;
                }
            }
            catch
            {
            }

            return PlayerLifeStateKind.Alive;
        }

        /// <summary>
        /// Looks up an instance property, then a field, public or not, of exactly type bool; any
        /// other type, a missing member or a thrown exception (including a null target) returns
        /// false with value false.
        /// </summary>
        private static bool TryReadBoolMember(object target, string name, out bool value)
        {
            value = false;
            try
            {
                var type = target.GetType();
                var property = type.GetProperty(
                    name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.PropertyType == typeof(bool))
                {
                    value = (bool)property.GetValue(target, null);
                    return true;
                }

                var field = type.GetField(
                    name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    value = (bool)field.GetValue(target);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Compares by runtime player id, not by reference, so two agent objects for the same
        /// player match.
        /// </summary>
        private static bool IsSamePlayer(PlayerAgent left, PlayerAgent right)
        {
            return RogueGameplayRuntime.GetPlayerId(left) == RogueGameplayRuntime.GetPlayerId(right);
        }
    }
}
