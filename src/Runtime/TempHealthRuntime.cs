/*
 * Keeps a per-player pool of temporary health that takes incoming damage before it reaches normal
 * health. AddTempHealth creates or tops up a pool and raises its cap, decay rate and expiry to the
 * larger of the old and new values. TryAbsorbIncomingDamage draws damage from the pool. Tick,
 * polled each frame, decays pools by the frame's delta time and removes those that expire or run
 * empty. Changes raise Changed with the player's ID, and local-player helpers expose the pool for
 * display.
 */
using QualeTra.Core;
using QualeTra.Localization;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime;

public static class TempHealthRuntime
{
    private sealed class TempHealthState
    {
        public TempHealthState(ulong playerId)
        {
            PlayerId = playerId;
        }

        public ulong PlayerId { get; }

        public float Current { get; set; }

        public float Max { get; set; }

        public float DecayPerSecond { get; set; }

        /// <summary>
        /// -1 means no time limit; Tick only checks positive values.
        /// </summary>
        public float ExpiresAt { get; set; } = -1.0f;
    }

    /// <summary>
    /// Pools keyed by player ID; absorption and Tick remove an entry once it falls to 0.001 or
    /// below.
    /// </summary>
    private static readonly Dictionary<ulong, TempHealthState> StatesByPlayer = new();
    /// <summary>
    /// Scratch lists let Tick remove entries and raise events only after enumerating the
    /// dictionary.
    /// </summary>
    private static readonly List<ulong> ExpiredPlayers = new();
    private static readonly List<ulong> ChangedPlayers = new();

    public static event Action<ulong>? Changed;

    public static int StateCount => StatesByPlayer.Count;

    public static bool HasAnyTempHealth
    {
        get
        {
            foreach (TempHealthState state in StatesByPlayer.Values)
            {
                if (state.Current > 0.001f)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static void AddTempHealth(PlayerAgent player, float amount, float maxTempHealth, float decayPerSecond, float durationSeconds = -1.0f, bool logGain = true)
    {
        if (player == null || amount <= 0.0f)
        {
            return;
        }

        RogueGameplayRuntime.RegisterPlayer(player);
        ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (playerId == 0)
        {
            return;
        }

        float now = Time.time;
        // Without a positive cap, the gain itself becomes the cap, floored at 0.1.
        float configuredMax = Mathf.Max(0.1f, maxTempHealth > 0.0f ? maxTempHealth : amount);
        if (!StatesByPlayer.TryGetValue(playerId, out TempHealthState state))
        {
            state = new TempHealthState(playerId);
            StatesByPlayer[playerId] = state;
        }

        float beforeCurrent = state.Current;
        // Cap and decay only grow across gains. Example: a 20/30 pool gaining 15 with cap 25 keeps
        // cap 30 and becomes 30/30. A non-positive duration clears the expiry, while a positive
        // one can only extend it.
        state.Max = Mathf.Max(state.Max, configuredMax);
        state.Current = Mathf.Min(state.Max, Mathf.Max(0.0f, state.Current) + amount);
        state.DecayPerSecond = Mathf.Max(state.DecayPerSecond, Mathf.Max(0.0f, decayPerSecond));
        state.ExpiresAt = durationSeconds > 0.0f ? Mathf.Max(state.ExpiresAt, now + durationSeconds) : -1.0f;

        if (logGain)
        {
            RogueLogger.Info($"[TempHealth] Player {playerId} gained {amount:0.#} temp health. Current={state.Current:0.#}/{state.Max:0.#}, decay={state.DecayPerSecond:0.##}/s.");
        }

        // Fires only when the value moved, so a gain into a full pool is silent.
        if (state.Current != beforeCurrent)
        {
            Changed?.Invoke(playerId);
        }
    }

    public static bool TryAbsorbIncomingDamage(PlayerAgent player, ref float damage)
    {
        if (player == null || damage <= 0.0f)
        {
            return false;
        }

        ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
        if (playerId == 0 || !StatesByPlayer.TryGetValue(playerId, out TempHealthState state) || state.Current <= 0.001f)
        {
            return false;
        }

        // Example: 12 temp against 20 damage absorbs 12, passes 8 through and empties the pool,
        // which is then removed.
        float absorbed = Mathf.Min(state.Current, damage);
        state.Current = Mathf.Max(0.0f, state.Current - absorbed);
        damage = Mathf.Max(0.0f, damage - absorbed);

        if (state.Current <= 0.001f)
        {
            StatesByPlayer.Remove(playerId);
        }

        Changed?.Invoke(playerId);
        RogueLogger.InfoRateLimited(
            $"TempHealthAbsorb:{playerId}",
            $"[TempHealth] Player {playerId} absorbed {absorbed:0.#} damage. RemainingTemp={state.Current:0.#}, DamageThrough={damage:0.#}.",
            0.5f);

        return true;
    }

    public static void Tick(float now)
    {
        if (StatesByPlayer.Count <= 0)
        {
            return;
        }

        // Decay uses the frame delta, not the passed time, which only decides expiry; calling Tick
        // more than once per frame decays extra.
        float dt = Mathf.Max(0.0f, Time.deltaTime);
        ExpiredPlayers.Clear();
        ChangedPlayers.Clear();

        foreach (KeyValuePair<ulong, TempHealthState> pair in StatesByPlayer)
        {
            TempHealthState state = pair.Value;
            // An expired pool is removed without decaying and counts as changed.
            if (state.ExpiresAt > 0.0f && now >= state.ExpiresAt)
            {
                ExpiredPlayers.Add(pair.Key);
                ChangedPlayers.Add(pair.Key);
                continue;
            }

            if (state.DecayPerSecond > 0.0f && dt > 0.0f)
            {
                float beforeCurrent = state.Current;
                state.Current = Mathf.Max(0.0f, state.Current - state.DecayPerSecond * dt);
                if (state.Current != beforeCurrent)
                {
                    ChangedPlayers.Add(pair.Key);
                }
            }

            // Decay that reaches the threshold removes the entry in the same tick.
            if (state.Current <= 0.001f)
            {
                ExpiredPlayers.Add(pair.Key);
            }
        }

        foreach (ulong playerId in ExpiredPlayers)
        {
            StatesByPlayer.Remove(playerId);
        }

        ExpiredPlayers.Clear();
        // Events fire after removal, so handlers see the updated dictionary.
        foreach (ulong playerId in ChangedPlayers)
        {
            Changed?.Invoke(playerId);
        }

        ChangedPlayers.Clear();
    }

    public static string GetLocalStatusText()
    {
        if (!TryResolveLocalState(out TempHealthState state))
        {
            // No local pool, or one at or below the threshold, shows zero.
            return RogueLocalization.Pick("Temp HP 0", "临时生命 0");
        }

        return RogueLocalization.Format(
            "Temp HP {0:0.#}/{1:0.#}  -{2:0.#}/s",
            "临时生命 {0:0.#}/{1:0.#}  -{2:0.#}/秒",
            state.Current,
            state.Max,
            state.DecayPerSecond);
    }

    public static bool TryGetLocalTempHealth(out float current, out float max, out float decayPerSecond)
    {
        current = 0.0f;
        max = 0.0f;
        decayPerSecond = 0.0f;
        if (!TryResolveLocalState(out TempHealthState state))
        {
            return false;
        }

        current = Mathf.Max(0.0f, state.Current);
        max = Mathf.Max(0.0f, state.Max);
        decayPerSecond = Mathf.Max(0.0f, state.DecayPerSecond);
        // True only when both current and max exceed the threshold.
        return current > 0.001f && max > 0.001f;
    }

    public static void Reset()
    {
        StatesByPlayer.Clear();
        ExpiredPlayers.Clear();
        ChangedPlayers.Clear();
        // A single event with ID 0 stands for the whole clear, rather than one event per player.
        Changed?.Invoke(0);
    }

    /// <summary>
    /// Succeeds only for the local player whose pool is above 0.001.
    /// </summary>
    private static bool TryResolveLocalState(out TempHealthState state)
    {
        state = null!;
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localPlayerId) &&
            StatesByPlayer.TryGetValue(localPlayerId, out TempHealthState? localState) &&
            localState.Current > 0.001f)
        {
            state = localState;
            return true;
        }

        return false;
    }
}
