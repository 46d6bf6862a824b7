// Stand-in for the game: the focus state (what the input goes to) and the input mapper (game actions read from keys).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Where the input goes: the first-person game, a menu, the map, a terminal, the chat.</summary>
public enum eFocusState
{
    None = 0,
    FPS = 1,
    MainMenu = 2,
    Map = 3,
    Dead = 4,
    ComputerTerminal = 5,
    FPS_TypingInChat = 8,
    FPS_CommunicationDialog = 14
}

/// <summary>The current focus state; the host or a test changes it with ChangeState.</summary>
public static class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; } = eFocusState.None;

    public static void ChangeState(eFocusState state)
    {
        CurrentState = state;
        InputMapper.Current.m_currentState = state;
        // First-person play locks and hides the cursor; menus and the map free it.
        Cursor.lockState = state == eFocusState.FPS ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = state != eFocusState.FPS;
    }
}

/// <summary>A game action a key is bound to.</summary>
public enum InputAction
{
    None,
    MoveHorizontal,
    MoveVertical,
    Comp1
}

/// <summary>
/// Reads game actions from the keys bound to them (Bindings; an axis from its Unity input axis). The
/// *KeyMouse and *KeyMouseGamepad forms answer only while the given focus state is the current one.
/// </summary>
public class InputMapper
{
    public static InputMapper Current { get; } = new InputMapper();

    public static bool TextChatInputEnabled { get; set; }

    public static Dictionary<InputAction, KeyCode> Bindings { get; } = new Dictionary<InputAction, KeyCode>
    {
        { InputAction.Comp1, KeyCode.Alpha5 }
    };

    public static Dictionary<InputAction, string> Axes { get; } = new Dictionary<InputAction, string>
    {
        { InputAction.MoveHorizontal, "Horizontal" },
        { InputAction.MoveVertical, "Vertical" }
    };

    public eFocusState m_currentState = eFocusState.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(InputAction action)
    {
        return Bindings.TryGetValue(action, out KeyCode key) && Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(InputAction action)
    {
        return Bindings.TryGetValue(action, out KeyCode key) && Input.GetKeyDown(key);
    }

    /// <summary>The stand-in's keys report no release, so no button reads as released.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(InputAction action)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonKeyMouse(InputAction action, eFocusState focusState)
    {
        return FocusStateManager.CurrentState == focusState && GetButton(action);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDownKeyMouse(InputAction action, eFocusState focusState)
    {
        return FocusStateManager.CurrentState == focusState && GetButtonDown(action);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUpKeyMouse(InputAction action, eFocusState focusState)
    {
        return FocusStateManager.CurrentState == focusState && GetButtonUp(action);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonKeyMouseGamepad(InputAction action, eFocusState focusState)
    {
        return GetButtonKeyMouse(action, focusState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDownKeyMouseGamepad(InputAction action, eFocusState focusState)
    {
        return GetButtonDownKeyMouse(action, focusState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUpKeyMouseGamepad(InputAction action, eFocusState focusState)
    {
        return GetButtonUpKeyMouse(action, focusState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAxis(InputAction action)
    {
        return Axes.TryGetValue(action, out string axis) ? Input.GetAxisRaw(axis) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAxisKeyMouse(InputAction action, eFocusState focusState)
    {
        return FocusStateManager.CurrentState == focusState ? GetAxis(action) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAxisKeyMouseGamepad(InputAction action, eFocusState focusState)
    {
        return GetAxisKeyMouse(action, focusState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseLook()
    {
        return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseLookRaw()
    {
        return GetMouseLook();
    }
}
