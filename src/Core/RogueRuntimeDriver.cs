using System;
using UnityEngine;

namespace QualeTra.Core;

/// <summary>
/// The component that gives the plug-in its frame loop. RoguePlugin adds it through
/// BasePlugin.AddComponent and sets Plugin; each Unity message is handed to the plug-in.
/// </summary>
public sealed class RogueRuntimeDriver : MonoBehaviour
{
    /// <summary>
    /// The plug-in that receives the frame callbacks; null stops forwarding.
    /// </summary>
    public static RoguePlugin Plugin { get; set; }

    /// <summary>
    /// Constructor taking a native pointer, as Il2CppInterop requires for injected MonoBehaviour
    /// types.
    /// </summary>
    public RogueRuntimeDriver(IntPtr pointer)
        : base(pointer)
    {
    }

    public void Update()
    {
        Plugin?.OnRuntimeUpdate();
    }

    public void LateUpdate()
    {
        Plugin?.OnRuntimeLateUpdate();
    }

    public void OnGUI()
    {
        Plugin?.OnRuntimeOnGUI();
    }

    public void OnDestroy()
    {
        Plugin?.OnRuntimeDriverDestroyed(this);
    }
}
