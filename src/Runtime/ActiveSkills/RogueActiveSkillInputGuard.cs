/*
 * Decides whether an active-skill hotkey press should fire in the current frame.
 * WasActivationKeyPressed is the entry point. It drops keys already consumed this frame, reads
 * Unity's key-down state once per frame, then asks ShouldAcceptActivation. That method checks, in
 * turn, for blocking UI or the map, the KRP input context, terminal or interaction state, the main
 * menu and hotkey permission, and caches its verdict per frame and player. Game state that is not
 * referenced directly is read through reflection, and type and member lookups are cached in static
 * dictionaries, failed ones included. All of this is static state shared by every caller, with no
 * locking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QualeTra.Core;
using QualeTra.UI;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public static class RogueActiveSkillInputGuard
    {
        private const BindingFlags StaticMemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags InstanceMemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Keyed by the short type name. A failed resolution is stored as null and returned on
        /// later lookups, so a missing type is searched for by name only once.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed as "TypeName.MemberName". A null value means the member was missing or not a bool,
        /// and that answer is cached like a real accessor.
        /// </summary>
        private static readonly Dictionary<string, MemberAccessor?> StaticBoolAccessors = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the target type's full name plus the member name, so two runtime types with the
        /// same member name get separate accessors.
        /// </summary>
        private static readonly Dictionary<string, MemberAccessor?> InstanceAccessors = new(StringComparer.Ordinal);

        private static bool _prewarmed;
        /// <summary>
        /// These three fields remember one Input.GetKeyDown result: its frame, its key and its
        /// value. Only one key is held, so querying a second key in the same frame replaces the
        /// entry.
        /// </summary>
        private static int _keyDownFrame = -1;
        private static bool _keyDownValue;
        private static KeyCode _keyDownKey = KeyCode.None;
        /// <summary>
        /// Set by MarkActivationConsumed. The initial -1 matches no real frame, because
        /// Time.frameCount starts at 0, so nothing counts as consumed before the first mark.
        /// </summary>
        private static int _consumedFrame = -1;
        private static KeyCode _consumedKey = KeyCode.None;
        /// <summary>
        /// Cache of the last activation verdict and reason. It is keyed by frame number and the
        /// player's instance ID, which is 0 for a null or destroyed player.
        /// </summary>
        private static int _activationFrame = -1;
        private static int _activationPlayerKey;
        private static bool _activationAccepted;
        private static string _activationReason = string.Empty;

        public static void PrewarmReflectionCaches()
        {
            // The flag is set before the work starts, so a throw partway through is not retried on
            // a later call.
            if (_prewarmed)
            {
                return;
            }

            _prewarmed = true;
            RogueKrpInputGuard.PrewarmReflectionCaches();
            // Resolves the same type and member pairs that IsMainMenuVisible and
            // IsTerminalInputTypeActive read, so the reflection cost is paid here rather than on
            // the first key press.
            TryPrepareStaticBool("GuiManager", "MainMenuLayerVisible");
            TryPrepareStaticBool("InputMapper", "TextChatInputEnabled");
            TryPrepareStaticBool("GuiManager", "TextChatInputEnabled");
            TryPrepareStaticBool("PlayerChatManager", "InChatMode");
            TryPrepareStaticBool("CM_PageTerminal", "IsActive");
            TryPrepareStaticBool("CM_PageTerminal", "Visible");
        }

        public static bool ShouldAcceptActivation(PlayerAgent player, out string reason)
        {
            PrewarmReflectionCaches();

            var frame = Time.frameCount;
            var playerKey = SafeInstanceKey(player);
            // Repeat calls in one frame for the same player return the stored verdict and reason
            // without re-running the checks. Several skills polling in the same frame therefore
            // cost one evaluation.
            if (_activationFrame == frame && _activationPlayerKey == playerKey)
            {
                reason = _activationReason;
                return _activationAccepted;
            }

            _activationFrame = frame;
            _activationPlayerKey = playerKey;
            _activationAccepted = EvaluateShouldAcceptActivation(player, out _activationReason);
            reason = _activationReason;
            return _activationAccepted;
        }

        public static bool WasActivationKeyPressed(
            KeyCode activeKey,
            PlayerAgent player,
            string logPrefix,
            Action<string>? logBlocked = null)
        {
            // A key marked by MarkActivationConsumed earlier in this frame is rejected before
            // Input is read at all.
            if (IsActivationConsumedThisFrame(activeKey))
            {
                return false;
            }

            if (!IsKeyDownThisFrame(activeKey))
            {
                return false;
            }

            // The local cooldown is synchronized only when the press is accepted. A blocked press
            // is reported instead, with a rate-limit key built from logPrefix, so each caller gets
            // its own one-second limit.
            if (ShouldAcceptActivation(player, out var blockReason))
            {
                RogueDeveloperActiveSkillCooldown.SynchronizeLocal(player, false);
                return true;
            }

            logBlocked?.Invoke(blockReason);
            RogueLogger.InfoRateLimited(
                "ActiveSkillInputBlocked:" + logPrefix,
                "[" + logPrefix + "] " + blockReason,
                1f);
            return false;
        }

        /// <summary>
        /// Marking the key makes every later WasActivationKeyPressed call for it in the same frame
        /// return false. The mark expires when Time.frameCount advances. Only one key is recorded,
        /// so marking a second key clears the first.
        /// </summary>
        public static void MarkActivationConsumed(KeyCode activeKey)
        {
            _consumedFrame = Time.frameCount;
            _consumedKey = activeKey;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match supplies the reason. The logged
        /// reason therefore names the earliest blocking condition: with the map open and the main
        /// menu visible, the map is reported. An accepted press returns an empty reason.
        /// </summary>
        private static bool EvaluateShouldAcceptActivation(PlayerAgent player, out string reason)
        {
            if (RogueInputBlocker.BlockGameplayInput || RogueMapUiState.IsMapOpen)
            {
                reason = "active skill blocked: KRP UI or map is open.";
                return false;
            }

            if (RogueKrpInputGuard.IsKrpInputContextBlocked(player, out var krpReason))
            {
                reason = "active skill blocked: " + krpReason;
                return false;
            }

            if (IsTerminalFocused(player) || RogueKrpInputGuard.IsPlayerInInteractionState(player, ""))
            {
                reason = "active skill blocked: terminal or interaction input is active.";
                return false;
            }

            if (IsMainMenuVisible())
            {
                reason = "active skill blocked: main menu is visible.";
                return false;
            }

            if (!RogueKrpInputGuard.IsKrpHotkeyAllowed(player, out var hotkeyReason))
            {
                reason = "active skill blocked: " + hotkeyReason;
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// The player counts as busy when the locomotion state names a terminal, a computer or any
        /// interaction, or when a bool IsUsingTerminal member reads true. Failing those, any of the
        /// static chat or terminal flags being set also counts. A null player goes straight to the
        /// static flags, and any exception counts as not focused.
        /// </summary>
        private static bool IsTerminalFocused(PlayerAgent? player)
        {
            try
            {
                if (player != null)
                {
                    if (IsPlayerInInteractionState(player, "Terminal")
                        || IsPlayerInInteractionState(player, "Computer")
                        || IsPlayerInInteractionState(player, ""))
                    {
                        return true;
                    }

                    if (TryReadBoolMember(player, "IsUsingTerminal", out var usingTerminal) && usingTerminal)
                    {
                        return true;
                    }
                }

                return IsTerminalInputTypeActive();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing GuiManager type or member, or a non-bool member, reads as not visible, so this
        /// check then never blocks.
        /// </summary>
        private static bool IsMainMenuVisible()
        {
            try
            {
                return TryReadStaticBool("GuiManager", "MainMenuLayerVisible", out var visible)
                    && visible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Short-circuit OR over five reflected static bools. The first one that resolves and reads
        /// true makes the result true; one that cannot be resolved counts as false.
        /// </summary>
        private static bool IsTerminalInputTypeActive()
        {
            return TryReadStaticBool("InputMapper", "TextChatInputEnabled", out var inputMapperChatMode)
                    && inputMapperChatMode
                || TryReadStaticBool("GuiManager", "TextChatInputEnabled", out var guiChatMode)
                    && guiChatMode
                || TryReadStaticBool("PlayerChatManager", "InChatMode", out var inChatMode)
                    && inChatMode
                || TryReadStaticBool("CM_PageTerminal", "IsActive", out var pageActive)
                    && pageActive
                || TryReadStaticBool("CM_PageTerminal", "Visible", out var pageVisible)
                    && pageVisible;
        }

        /// <summary>
        /// Being on a ladder satisfies only the empty-name query. Otherwise the runtime type name
        /// of the locomotion state is matched without regard to case. An empty requiredStateName
        /// accepts any name containing Ladder, Interact or Terminal; a non-empty one accepts any
        /// name that contains it, so "Terminal" matches a state type whose name includes
        /// "terminal". For the empty name only, a bool IsInteracting member on the player is the
        /// last resort.
        /// </summary>
        public static bool IsPlayerInInteractionState(PlayerAgent? player, string requiredStateName = "")
        {
            if (player == null)
            {
                return false;
            }

            var locomotion = TryReadMember(player, "Locomotion");
            if (locomotion != null)
            {
                if (TryReadBoolMember(locomotion, "IsOnLadder", out var isOnLadder)
                    && isOnLadder)
                {
                    return string.IsNullOrEmpty(requiredStateName);
                }

                // Tries a member named CurrentState first, then m_currentState.
                var currentState = TryReadMember(locomotion, "CurrentState")
                    ?? TryReadMember(locomotion, "m_currentState");
                if (currentState != null)
                {
                    var stateName = currentState.GetType().Name;
                    if (string.IsNullOrEmpty(requiredStateName))
                    {
                        if (stateName.IndexOf("Ladder", StringComparison.OrdinalIgnoreCase) >= 0
                            || stateName.IndexOf("Interact", StringComparison.OrdinalIgnoreCase) >= 0
                            || stateName.IndexOf("Terminal", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                    else if (stateName.IndexOf(requiredStateName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return string.IsNullOrEmpty(requiredStateName)
                && TryReadBoolMember(player, "IsInteracting", out var interacting)
                && interacting;
        }

        /// <summary>
        /// value stays false whenever the member is missing, is not a bool, or throws when read.
        /// The null target is what selects static access.
        /// </summary>
        private static bool TryReadStaticBool(string typeName, string memberName, out bool value)
        {
            value = false;
            var accessor = GetStaticBoolAccessor(typeName, memberName);
            return accessor != null && accessor.TryReadBool(null, out value);
        }

        /// <summary>
        /// The accessor is looked up by the object's runtime type. The result is null when the
        /// member is missing or its getter throws.
        /// </summary>
        private static object? TryReadMember(object? target, string memberName)
        {
            if (target == null)
            {
                return null;
            }

            return GetInstanceAccessor(target.GetType(), memberName)?.TryRead(target);
        }

        /// <summary>
        /// A member that exists but holds a non-bool or null value returns false, just as a missing
        /// member does.
        /// </summary>
        private static bool TryReadBoolMember(object? target, string memberName, out bool value)
        {
            value = false;
            var result = TryReadMember(target, memberName);
            if (result is bool boolResult)
            {
                value = boolResult;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only fills the cache; the result and any exception are discarded.
        /// </summary>
        private static void TryPrepareStaticBool(string typeName, string memberName)
        {
            try
            {
                GetStaticBoolAccessor(typeName, memberName);
            }
            catch
            {
            }
        }

        private static bool IsKeyDownThisFrame(KeyCode activeKey)
        {
            var frame = Time.frameCount;
            if (_keyDownFrame == frame && _keyDownKey == activeKey)
            {
                return _keyDownValue;
            }

            _keyDownFrame = frame;
            _keyDownKey = activeKey;
            _keyDownValue = Input.GetKeyDown(activeKey);
            return _keyDownValue;
        }

        private static bool IsActivationConsumedThisFrame(KeyCode activeKey)
        {
            return _consumedFrame == Time.frameCount && _consumedKey == activeKey;
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so both null and destroyed players map to
        /// key 0, as does any throw from GetInstanceID.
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

        /// <summary>
        /// With requireBool set, a property or field of another type resolves to null, and that
        /// null is cached as well.
        /// </summary>
        private static MemberAccessor? GetStaticBoolAccessor(string typeName, string memberName)
        {
            var key = typeName + "." + memberName;
            if (StaticBoolAccessors.TryGetValue(key, out var cached))
            {
                return cached;
            }

            MemberAccessor? accessor = null;
            var type = ResolveType(typeName);
            if (type != null)
            {
                accessor = ResolveAccessor(type, memberName, StaticMemberFlags, true);
            }

            StaticBoolAccessors[key] = accessor;
            return accessor;
        }

        private static MemberAccessor? GetInstanceAccessor(Type type, string memberName)
        {
            var key = type.FullName + "." + memberName;
            if (InstanceAccessors.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var accessor = ResolveAccessor(type, memberName, InstanceMemberFlags, false);
            InstanceAccessors[key] = accessor;
            return accessor;
        }

        /// <summary>
        /// GuiManager comes from a direct type reference; other names are looked up through
        /// Harmony's AccessTools.TypeByName. A null result is stored, so an unresolvable name is
        /// not searched again.
        /// </summary>
        private static Type? ResolveType(string typeName)
        {
            if (TypeCache.TryGetValue(typeName, out var cached))
            {
                return cached;
            }

            Type? resolved = null;
            try
            {
                resolved = typeName == "GuiManager"
                    ? typeof(GuiManager)
                    : HarmonyLib.AccessTools.TypeByName(typeName);
            }
            catch
            {
                resolved = null;
            }

            TypeCache[typeName] = resolved!;
            return resolved;
        }

        /// <summary>
        /// A property is preferred over a field of the same name, and indexed properties are
        /// skipped. With requireBool set, a non-bool property falls through to the field check.
        /// Reflection exceptions yield null.
        /// </summary>
        private static MemberAccessor? ResolveAccessor(
            Type type,
            string memberName,
            BindingFlags flags,
            bool requireBool)
        {
            try
            {
                var property = type.GetProperty(memberName, flags);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    if (!requireBool || property.PropertyType == typeof(bool))
                    {
                        return new MemberAccessor(property, null);
                    }
                }

                var field = type.GetField(memberName, flags);
                if (field != null)
                {
                    if (!requireBool || field.FieldType == typeof(bool))
                    {
                        return new MemberAccessor(null, field);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Wraps exactly one property or one field. Reads through it swallow exceptions and return
        /// null.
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

            /// <summary>
            /// target is null for static members, as passed by TryReadStaticBool.
            /// </summary>
            public object? TryRead(object? target)
            {
                try
                {
                    if (_property != null)
                    {
                        return _property.GetValue(target, null);
                    }

                    return _field?.GetValue(target);
                }
                catch
                {
                    return null;
                }
            }

            public bool TryReadBool(object? target, out bool value)
            {
                value = false;
                var result = TryRead(target);
                if (result is bool boolResult)
                {
                    value = boolResult;
                    return true;
                }

                return false;
            }
        }
    }
}
