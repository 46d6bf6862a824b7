/*
 * Decides whether mod hotkeys may fire this frame by checking a modal flag and then probing game
 * UI, chat, terminal and locomotion state through reflection by type and member name, so a game
 * member that is absent or renamed simply reads as not blocking. Member lookups are resolved once
 * and cached, misses included, and both the blocked verdict and the key-down read are memoised per
 * frame so repeated callers in one frame pay for one evaluation. GetKeyDownIfAllowed reads the key
 * and then consults IsKrpInputContextBlocked, which runs EvaluateBlocked in a fixed order and
 * keeps the first reason that matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

public static class RogueInputBlocker
{
    /// <summary>
    /// Set by other code while its own modal UI is open; EvaluateBlocked checks it before any
    /// reflection, so a true value blocks every guarded hotkey with the modal-UI reason.
    /// </summary>
    public static bool BlockGameplayInput { get; set; }
}

public static class RogueKrpInputGuard
{
    private const BindingFlags StaticMemberFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags InstanceMemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static bool _prewarmed;
    /// <summary>
    /// Single-slot memo of the last verdict, valid only while both the frame count and the player
    /// instance key match; a different player in the same frame overwrites it.
    /// </summary>
    private static int _contextFrame = -1;
    private static int _contextPlayerKey;
    private static bool _contextBlocked;
    private static string _contextReason = string.Empty;
    /// <summary>
    /// Single-slot memo of the last key-down read; a second key queried in the same frame replaces
    /// it, so alternating keys each call Input.GetKeyDown again.
    /// </summary>
    private static int _keyDownFrame = -1;
    private static KeyCode _keyDownKey;
    private static bool _keyDownValue;

    /// <summary>
    /// Resolution caches keyed by type name or "Type.Member"; null results are stored too, so a
    /// type or member that cannot be found is searched for only once while these static
    /// dictionaries live.
    /// </summary>
    private static readonly Dictionary<string, Type?> TypeCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, MemberAccessor?> StaticAccessors = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, MemberAccessor?> InstanceAccessors = new(StringComparer.Ordinal);

    public static void PrewarmReflectionCaches()
    {
        if (_prewarmed)
        {
            return;
        }

        // The flag is raised before the lookups, so a failure in any of them does not cause
        // another prewarm pass; each lookup below only fills the static accessor cache so the
        // first real check skips that reflection work.
        _prewarmed = true;
        TryPrepareStaticMember("GuiManager", "MainMenuLayerVisible");
        TryPrepareStaticMember("GuiManager", "TextChatInputEnabled");
        TryPrepareStaticMember("InputMapper", "TextChatInputEnabled");
        TryPrepareStaticMember("PlayerChatManager", "InChatMode");
        TryPrepareStaticMember("CM_PageTerminal", "IsActive");
        TryPrepareStaticMember("CM_PageTerminal", "Visible");
        TryPrepareStaticMember("CM_PageTerminal", "Current");
        TryPrepareStaticMember("CM_PageTerminal", "Instance");
        TryPrepareStaticMember("CM_PageTerminal", "CurrentPage");
        TryPrepareStaticMember("InputMapper", "Current");
        TryPrepareStaticMember("FocusStateManager", "CurrentState");
    }

    /// <summary>
    /// Inverse of IsKrpInputContextBlocked; reason is reset to empty when allowed so callers never
    /// see a reason left over from a blocked evaluation.
    /// </summary>
    public static bool IsKrpHotkeyAllowed(PlayerAgent? player, out string reason)
    {
        if (IsKrpInputContextBlocked(player, out reason))
        {
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public static bool IsKrpInputContextBlocked(PlayerAgent? player, out string reason)
    {
        // Cheap after the first call because of the _prewarmed flag; it makes sure the static
        // accessors exist before the first evaluation.
        PrewarmReflectionCaches();

        // A null player maps to key 0, so all null-player queries in one frame share one cached
        // verdict. Example: two calls in frame 120 with the same player run EvaluateBlocked once;
        // the next call in frame 121 evaluates again.
        int frame = Time.frameCount;
        int playerKey = SafeInstanceKey(player);
        if (_contextFrame == frame && _contextPlayerKey == playerKey)
        {
            reason = _contextReason;
            return _contextBlocked;
        }

        _contextFrame = frame;
        _contextPlayerKey = playerKey;
        _contextBlocked = EvaluateBlocked(player, out _contextReason);
        reason = _contextReason;
        return _contextBlocked;
    }

    public static bool GetKeyDownIfAllowed(KeyCode key, PlayerAgent? player, string logPrefix)
    {
        // The key is read first so the context evaluation and the log only happen on a frame where
        // the key actually went down.
        if (!IsKeyDownThisFrame(key))
        {
            return false;
        }

        if (IsKrpHotkeyAllowed(player, out string reason))
        {
            return true;
        }

        // The rate-limit key includes both the prefix and the key, so each caller and key is
        // throttled separately instead of one caller silencing the others.
        RogueLogger.InfoRateLimited(
            $"KrpInputBlocked:{logPrefix}:{key}",
            $"[{logPrefix}] KRP input blocked: {reason}",
            1f);
        return false;
    }

    public static bool GetKeyDownRaw(KeyCode key)
    {
        // Skips the context check but shares the per-frame key memo with GetKeyDownIfAllowed.
        return IsKeyDownThisFrame(key);
    }

    /// <summary>
    /// With an empty requiredStateName any ladder, interaction, terminal or computer state counts;
    /// with a name, only a locomotion state whose type name contains it case-insensitively counts,
    /// and the IsInteracting fallback is skipped.
    /// </summary>
    public static bool IsPlayerInInteractionState(PlayerAgent? player, string requiredStateName = "")
    {
        if (player == null)
        {
            return false;
        }

        object? locomotion = TryReadMember(player, "Locomotion");
        if (locomotion != null
            && TryReadBoolMember(locomotion, "IsOnLadder", out bool isOnLadder)
            && isOnLadder)
        {
            // A ladder short-circuits: it counts as interaction for the generic query but returns
            // false at once for a named query such as "Terminal", without looking at the current
            // state.
            return string.IsNullOrEmpty(requiredStateName);
        }

        // Tries a CurrentState member first, then m_currentState; the state is identified by its
        // runtime type name, so a state type whose name contains "Terminal" satisfies both the
        // generic tokens and a required name of "terminal".
        object? currentState = locomotion == null
            ? null
            : TryReadMember(locomotion, "CurrentState") ?? TryReadMember(locomotion, "m_currentState");
        if (currentState != null)
        {
            string stateName = currentState.GetType().Name;
            if (string.IsNullOrEmpty(requiredStateName))
            {
                if (ContainsAny(stateName, "Ladder", "Interact", "Terminal", "Computer"))
                {
                    return true;
                }
            }
            else if (stateName.IndexOf(requiredStateName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        // Last resort reads a boolean IsInteracting member on the player, used only for the
        // generic query.
        return string.IsNullOrEmpty(requiredStateName)
               && TryReadBoolMember(player, "IsInteracting", out bool interacting)
               && interacting;
    }

    /// <summary>
    /// Succeeds only when the member exists and holds a boxed bool; a null target, an absent
    /// member, a throwing getter or a non-bool value all return false with value false.
    /// </summary>
    public static bool TryReadBoolMember(object? target, string memberName, out bool value)
    {
        value = false;
        object? raw = TryReadMember(target, memberName);
        if (raw is bool boolValue)
        {
            value = boolValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in this order and the first hit decides the reason, so the modal flag wins over
    /// interaction, terminal, chat and main-menu checks; changing the order changes which reason
    /// callers log.
    /// </summary>
    private static bool EvaluateBlocked(PlayerAgent? player, out string reason)
    {
        if (RogueInputBlocker.BlockGameplayInput)
        {
            reason = "KRP modal UI is open.";
            return true;
        }

        if (IsPlayerInInteractionState(player))
        {
            reason = "terminal or interaction input is active.";
            return true;
        }

        if (IsTerminalFocused(player))
        {
            reason = "terminal input is active.";
            return true;
        }

        if (IsChatInputActive())
        {
            reason = "chat input is active.";
            return true;
        }

        if (IsMainMenuVisible())
        {
            reason = "main menu is visible.";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    private static bool IsTerminalFocused(PlayerAgent? player)
    {
        try
        {
            // Player-side checks repeat the interaction test with specific state names plus an
            // IsUsingTerminal flag, then the global terminal UI and input focus are tried, which
            // also covers a null player.
            if (player != null
                && (IsPlayerInInteractionState(player, "Terminal")
                    || IsPlayerInInteractionState(player, "Computer")
                    || TryReadBoolMember(player, "IsUsingTerminal", out bool usingTerminal) && usingTerminal))
            {
                return true;
            }

            return IsTerminalUiActive() || IsInputMapperInTerminalFocus();
        }
        catch
        {
            // Any exception from the probes counts as not focused rather than blocking input.
            return false;
        }
    }

    private static bool IsTerminalUiActive()
    {
        // && binds tighter than ||, so each read is paired with its own truth test; the second
        // read reuses active as its out variable.
        if (TryReadStaticBool("CM_PageTerminal", "IsActive", out bool active) && active
            || TryReadStaticBool("CM_PageTerminal", "Visible", out active) && active)
        {
            return true;
        }

        // The first non-null of three static names is taken as the terminal page object.
        object? terminalPage = TryReadStaticMember("CM_PageTerminal", "Current")
                               ?? TryReadStaticMember("CM_PageTerminal", "Instance")
                               ?? TryReadStaticMember("CM_PageTerminal", "CurrentPage");
        if (terminalPage == null)
        {
            return false;
        }

        if (TryReadBoolMember(terminalPage, "IsActive", out active) && active)
        {
            return true;
        }

        if (TryReadBoolMember(terminalPage, "Visible", out active) && active)
        {
            return true;
        }

        if (TryReadBoolMember(terminalPage, "m_visible", out active) && active)
        {
            return true;
        }

        // Behaviour is tested first because it is a Component whose isActiveAndEnabled also covers
        // the enabled flag; a plain Component only needs its GameObject active in the hierarchy,
        // and any other object gives false.
        return terminalPage is Behaviour behaviour
            ? behaviour.isActiveAndEnabled
            : terminalPage is Component component
              && component.gameObject != null
              && component.gameObject.activeInHierarchy;
    }

    private static bool IsInputMapperInTerminalFocus()
    {
        // The global focus state is tried first; if it does not match, the current InputMapper
        // instance is probed under four member names, taking the first non-null value.
        object? focus = TryReadStaticMember("FocusStateManager", "CurrentState");
        if (IsTerminalOrUiFocusState(focus))
        {
            return true;
        }

        object? mapper = TryReadStaticMember("InputMapper", "Current");
        if (mapper == null)
        {
            return false;
        }

        focus = TryReadMember(mapper, "m_currentState")
                ?? TryReadMember(mapper, "CurrentState")
                ?? TryReadMember(mapper, "FocusState")
                ?? TryReadMember(mapper, "m_focusState");
        if (IsTerminalOrUiFocusState(focus))
        {
            return true;
        }

        // A null focus becomes an empty string, which ContainsAny treats as no match.
        string focusName = focus?.ToString() ?? string.Empty;
        return ContainsAny(
            focusName,
            "ComputerTerminal",
            "Console",
            "TypingInChat",
            "CommunicationDialog");
    }

    private static bool IsTerminalOrUiFocusState(object? focus)
    {
        if (focus == null)
        {
            return false;
        }

        // Matching uses the value's string form, which for an enum is its member name, compared
        // case-insensitively against the four tokens.
        string focusName = focus.ToString() ?? string.Empty;
        if (ContainsAny(focusName, "ComputerTerminal", "Console", "TypingInChat", "CommunicationDialog"))
        {
            return true;
        }

        try
        {
            // Numeric fallback for enum or integer values: 5, 8 and 14 count as focused; an object
            // that cannot be converted throws and the catch returns false.
            int numericFocus = Convert.ToInt32(focus);
            return numericFocus is 5 or 8 or 14;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsChatInputActive()
    {
        // Any one of the three static chat flags being true is enough; each read needs an actual
        // bool member to count.
        return TryReadStaticBool("PlayerChatManager", "InChatMode", out bool active) && active
               || TryReadStaticBool("InputMapper", "TextChatInputEnabled", out active) && active
               || TryReadStaticBool("GuiManager", "TextChatInputEnabled", out active) && active;
    }

    private static bool IsMainMenuVisible()
    {
        try
        {
            return TryReadStaticBool("GuiManager", "MainMenuLayerVisible", out bool visible) && visible;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Static counterpart of TryReadBoolMember with the same bool-only rule.
    /// </summary>
    private static bool TryReadStaticBool(string typeName, string memberName, out bool value)
    {
        value = false;
        object? raw = TryReadStaticMember(typeName, memberName);
        if (raw is bool boolValue)
        {
            value = boolValue;
            return true;
        }

        return false;
    }

    private static object? TryReadStaticMember(string typeName, string memberName)
    {
        // A static read passes a null target to the accessor; an unresolved type or member yields
        // null.
        return GetStaticAccessor(typeName, memberName)?.TryRead(null);
    }

    private static object? TryReadMember(object? target, string memberName)
    {
        if (target == null)
        {
            return null;
        }

        // Accessors are looked up by the target's runtime type, so a subclass gets its own cache
        // entry and members declared on it are found.
        return GetInstanceAccessor(target.GetType(), memberName)?.TryRead(target);
    }

    private static void TryPrepareStaticMember(string typeName, string memberName)
    {
        try
        {
            // Only warms the cache; the returned accessor is discarded.
            GetStaticAccessor(typeName, memberName);
        }
        catch
        {
            // Leave persistent cache absent; the runtime guard will retry later.
        }
    }

    private static bool IsKeyDownThisFrame(KeyCode key)
    {
        int frame = Time.frameCount;
        if (_keyDownFrame == frame && _keyDownKey == key)
        {
            return _keyDownValue;
        }

        _keyDownFrame = frame;
        _keyDownKey = key;
        // Input.GetKeyDown is true only on the frame the key went down, so caching it per frame
        // gives every caller for that key in the frame the same answer.
        _keyDownValue = Input.GetKeyDown(key);
        return _keyDownValue;
    }

    /// <summary>
    /// Returns the Unity instance id, or 0 for a null or destroyed object, since Unity's == treats
    /// destroyed objects as null, and 0 on any exception.
    /// </summary>
    private static int SafeInstanceKey(UnityEngine.Object? instance)
    {
        try
        {
            return instance != null ? instance.GetInstanceID() : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static MemberAccessor? GetStaticAccessor(string typeName, string memberName)
    {
        // The key joins type and member, e.g. "CM_PageTerminal.IsActive"; a null result is cached
        // as well, so an unknown type or member is not searched again.
        string key = typeName + "." + memberName;
        if (StaticAccessors.TryGetValue(key, out MemberAccessor? cached))
        {
            return cached;
        }

        cached = null;
        Type? type = ResolveType(typeName);
        if (type != null)
        {
            cached = ResolveAccessor(type, memberName, StaticMemberFlags);
        }

        StaticAccessors[key] = cached;
        return cached;
    }

    private static MemberAccessor? GetInstanceAccessor(Type type, string memberName)
    {
        // FullName includes the namespace, so same-named types in different namespaces keep
        // separate accessors.
        string key = type.FullName + "." + memberName;
        if (InstanceAccessors.TryGetValue(key, out MemberAccessor? cached))
        {
            return cached;
        }

        cached = ResolveAccessor(type, memberName, InstanceMemberFlags);
        InstanceAccessors[key] = cached;
        return cached;
    }

    private static Type? ResolveType(string typeName)
    {
        if (TypeCache.TryGetValue(typeName, out Type? cached))
        {
            return cached;
        }

        Type? resolved = null;
        try
        {
            // GuiManager is bound directly by typeof; every other name goes through Harmony's
            // AccessTools.TypeByName, and a failed lookup is cached as null.
            resolved = typeName == "GuiManager"
                ? typeof(GuiManager)
                : AccessTools.TypeByName(typeName);
        }
        catch
        {
            resolved = null;
        }

        TypeCache[typeName] = resolved;
        return resolved;
    }

    private static MemberAccessor? ResolveAccessor(Type type, string memberName, BindingFlags flags)
    {
        try
        {
            // Properties win over fields of the same name; indexed properties are skipped because
            // TryRead passes no index arguments. A lookup that throws, such as an ambiguous match,
            // ends in the catch and returns null.
            PropertyInfo? property = type.GetProperty(memberName, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                return new MemberAccessor(property, null);
            }

            FieldInfo? field = type.GetField(memberName, flags);
            if (field != null)
            {
                return new MemberAccessor(null, field);
            }
        }
        catch
        {
            // Optional KRP input guard members are version-dependent; null is a safe miss.
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive substring test: true if any non-empty token occurs in text; null or empty
    /// text is always false.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] tokens)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (string token in tokens)
        {
            if (!string.IsNullOrEmpty(token)
                && text!.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps one resolved member; ResolveAccessor sets either the property or the field, never
    /// both.
    /// </summary>
    private sealed class MemberAccessor
    {
        private readonly PropertyInfo? _property;
        private readonly FieldInfo? _field;

        public MemberAccessor(PropertyInfo? property, FieldInfo? field)
        {
            _property = property;
            _field = field;
        }

        public object? TryRead(object? target)
        {
            try
            {
                // A throwing getter or field read returns null, which callers treat the same as an
                // absent member.
                return _property != null
                    ? _property.GetValue(target, null)
                    : _field?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }
    }
}
