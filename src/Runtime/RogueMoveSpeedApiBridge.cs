/*
 * Routes movement speed multipliers through ModifierAPI's MoveSpeed stack, keeping one modifier
 * per player in each of two groups, a base one and a dash one, so the two never overwrite each
 * other. A modifier is created lazily at 1 and then enabled with the requested value; Clear only
 * disables it and keeps it mapped for reuse, while ClearAll and ClearAllDash disable and forget
 * every entry. Failures return false, and only the first failure from either group is logged.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;

namespace QualeTra.Runtime;

internal static class RogueMoveSpeedApiBridge
{
    private const string ApiGroup = "QualeTra";

    private static readonly Dictionary<ulong, ModifierAPI.IStatModifier> ModifiersByPlayer = new();
    private static readonly Dictionary<ulong, ModifierAPI.IStatModifier> DashModifiersByPlayer = new();
    private static readonly List<ulong> PlayerIdScratch = new();
    /// <summary>
    /// Shared by both groups, so after one logged failure later failures of either kind stay
    /// silent.
    /// </summary>
    private static bool _unavailableLogged;
    public static bool Apply(ulong playerId, float multiplier)
    {
        return Apply(playerId, multiplier, ModifiersByPlayer, ApiGroup);
    }

    public static bool ApplyDash(ulong playerId, float multiplier)
    {
        return Apply(playerId, multiplier, DashModifiersByPlayer, ApiGroup + ".Dash");
    }

    public static bool PrepareDash(ulong playerId)
    {
        return Prepare(playerId, DashModifiersByPlayer, ApiGroup + ".Dash");
    }

    private static bool Apply(
        ulong playerId,
        float multiplier,
        IDictionary<ulong, ModifierAPI.IStatModifier> modifiers,
        string group)
    {
        // Id 0 is rejected before any API call and never gets a modifier.
        if (playerId == 0)
        {
            return false;
        }

        try
        {
            if (!modifiers.TryGetValue(playerId, out ModifierAPI.IStatModifier? modifier))
            {
                // Created at 1 on the base-value multiplier layer; the real value arrives through
                // Enable below, which also turns back on a modifier left disabled by Clear.
                modifier = ModifierAPI.MoveSpeedAPI.AddModifier(
                    1f,
                    ModifierAPI.StackLayer.BaseValueMultiplier,
                    group);
                modifiers[playerId] = modifier;
            }

            // The multiplier is floored at 0.01, so 0 or -1 are applied as 0.01.
            modifier.Enable(Math.Max(0.01f, multiplier));
            return true;
        }
        catch (Exception ex)
        {
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                RogueLogger.Error(
                    "[Movement] ModifierAPI MoveSpeed bridge is unavailable; falling back to native movement clamps.",
                    ex);
            }

            return false;
        }
    }

    private static bool Prepare(
        ulong playerId,
        IDictionary<ulong, ModifierAPI.IStatModifier> modifiers,
        string group)
    {
        // Returns true without creating anything when the player already has a dash modifier, and
        // false for id 0.
        if (playerId == 0 || modifiers.ContainsKey(playerId))
        {
            return playerId != 0;
        }

        try
        {
            ModifierAPI.IStatModifier modifier = ModifierAPI.MoveSpeedAPI.AddModifier(
                1f,
                ModifierAPI.StackLayer.BaseValueMultiplier,
                group);
            // Created disabled so it has no effect until ApplyDash enables it, which then finds it
            // in the map and skips creation.
            modifier.Disable();
            modifiers[playerId] = modifier;
            return true;
        }
        catch (Exception ex)
        {
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                RogueLogger.Error(
                    "[Movement] ModifierAPI MoveSpeed bridge is unavailable; falling back to native movement clamps.",
                    ex);
            }

            return false;
        }
    }

    public static void Clear(ulong playerId)
    {
        Clear(playerId, ModifiersByPlayer, "[Movement]");
    }

    public static void ClearDash(ulong playerId)
    {
        Clear(playerId, DashModifiersByPlayer, "[Dash]");
    }

    private static void Clear(
        ulong playerId,
        IDictionary<ulong, ModifierAPI.IStatModifier> modifiers,
        string source)
    {
        // Unknown players are ignored; the entry stays in the map after disabling, so the next
        // Apply reuses it.
        if (!modifiers.TryGetValue(playerId, out ModifierAPI.IStatModifier? modifier))
        {
            return;
        }

        try
        {
            modifier.Disable();
        }
        catch (Exception ex)
        {
            RogueLogger.Error(source + " Failed to disable ModifierAPI movement modifier.", ex);
        }
    }

    public static void ClearAll()
    {
        // Keys are copied to the scratch list before the loop, and the list is emptied again
        // before ClearAllDash, which reuses the same list.
        PlayerIdScratch.Clear();
        foreach (ulong playerId in ModifiersByPlayer.Keys)
        {
            PlayerIdScratch.Add(playerId);
        }

        for (int i = 0; i < PlayerIdScratch.Count; i++)
        {
            Clear(PlayerIdScratch[i]);
        }

        PlayerIdScratch.Clear();
        // Entries are removed only here and in ClearAllDash, so the next Apply for any player
        // creates a new modifier.
        ModifiersByPlayer.Clear();
        ClearAllDash();
    }

    public static void ClearAllDash()
    {
        PlayerIdScratch.Clear();
        foreach (ulong playerId in DashModifiersByPlayer.Keys)
        {
            PlayerIdScratch.Add(playerId);
        }

        for (int i = 0; i < PlayerIdScratch.Count; i++)
        {
            ClearDash(PlayerIdScratch[i]);
        }

        PlayerIdScratch.Clear();
        DashModifiersByPlayer.Clear();
    }
}
