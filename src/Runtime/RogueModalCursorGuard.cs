/*
 * Keeps the mouse cursor free while a modal is active: on activation it saves the cursor's
 * visibility and lock mode once, forces the cursor unlocked and visible on every activating call,
 * and restores the saved pair a single time when the modal is turned off.
 */
using UnityEngine;

namespace QualeTra.Runtime;

public static class RogueModalCursorGuard
{
    private static bool _active;
    private static bool _hasCapture;
    private static bool _previousCursorVisible;
    private static CursorLockMode _previousCursorLockState;

    public static void SetModalActive(bool active)
    {
        if (_active == active)
        {
            // Repeated true calls re-apply the release, undoing any relock done elsewhere since
            // the last call.
            if (active)
            {
                ForceCursorReleased();
            }
            return;
        }

        _active = active;
        if (_active)
        {
            CaptureIfNeeded();
            ForceCursorReleased();
        }
        else
        {
            Release();
        }
    }

    private static void CaptureIfNeeded()
    {
        if (_hasCapture)
        {
            return;
        }

        _previousCursorVisible = Cursor.visible;
        _previousCursorLockState = Cursor.lockState;
        _hasCapture = true;
    }

    public static void ForceCursorReleased()
    {
        if (!_active)
        {
            return;
        }

        CaptureIfNeeded();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private static void Release()
    {
        if (!_hasCapture)
        {
            return;
        }

        Cursor.visible = _previousCursorVisible;
        Cursor.lockState = _previousCursorLockState;
        _hasCapture = false;
    }
}
