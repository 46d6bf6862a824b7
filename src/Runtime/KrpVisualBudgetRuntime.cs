/*
 * Tracks registered lights and visual roots and caps how many lights stay enabled at once at 16,
 * serving essential lights first. Registration records each light's enabled state at that moment,
 * and ApplyLightBudget sets each active light's enabled flag from that recorded state and the
 * slots left. Tick runs maintenance every 0.25 seconds, or sooner after NotifyBudgetChanged or
 * RegisterLight: it drops destroyed entries, recounts active visual roots and reapplies the
 * budget. Reset restores every light's recorded state and clears all tracking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime;

internal static class KrpVisualBudgetRuntime
{
    private const float MaintenanceInterval = 0.25f;
    private static readonly Dictionary<int, RegisteredLight> Lights = new Dictionary<int, RegisteredLight>();
    private static readonly Dictionary<int, GameObject> Visuals = new Dictionary<int, GameObject>();
    /// <summary>
    /// Scratch list reused by both prune methods, since a Dictionary cannot be changed while it is
    /// enumerated.
    /// </summary>
    private static readonly List<int> RemoveKeys = new List<int>();
    private static float s_nextMaintenanceAt;
    private static int s_activeVisualCount;
    /// <summary>
    /// Starts true so the first Tick runs maintenance whatever the time.
    /// </summary>
    private static bool s_budgetChanged = true;

    internal static int RegisteredLightCount => Lights.Count;
    /// <summary>
    /// Computed by walking every registered light on each read.
    /// </summary>
    internal static int ActiveRegisteredLightCount
    {
        get
        {
            int count = 0;
            foreach (RegisteredLight light in Lights.Values)
            {
                if (light.IsActive)
                {
                    count++;
                }
            }
            return count;
        }
    }
    internal static int RegisteredVisualCount => Visuals.Count;
    /// <summary>
    /// Refreshed only inside Tick, so it can lag behind activations made since the last
    /// maintenance.
    /// </summary>
    internal static int ActiveRegisteredVisualCount => s_activeVisualCount;

    internal static void RegisterLight(Light light, bool essential = false)
    {
        if (light == null)
        {
            return;
        }
        int id = light.GetInstanceID();
        // An existing live entry is kept, so a light keeps its first essential flag and recorded
        // enabled state; the entry is replaced only when its stored Light was destroyed.
        if (!Lights.TryGetValue(id, out RegisteredLight registered) || registered.Light == null)
        {
            Lights[id] = new RegisteredLight(light, essential);
        }
        s_budgetChanged = true;
        ApplyLightBudget();
    }

    /// <summary>
    /// A root is registered once per instance ID and its child lights, inactive ones included, are
    /// scanned only then, so a reused pooled instance is not rescanned; the budget is still
    /// reapplied on every call.
    /// </summary>
    internal static void RegisterVisualRoot(GameObject root, bool essential = false)
    {
        if (root == null)
        {
            return;
        }
        int id = root.GetInstanceID();
        if (!Visuals.ContainsKey(id))
        {
            Visuals[id] = root;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Light> childLights = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < childLights.Length; i++)
            {
                RegisterLight(childLights[i], essential);
            }
        }
        ApplyLightBudget();
    }

    internal static void NotifyBudgetChanged()
    {
        s_budgetChanged = true;
    }

    internal static void Tick(float now)
    {
        // With no change flagged, after a run at time 0, calls at 0.1 and 0.2 return early and the
        // next run happens at 0.25.
        if (!s_budgetChanged && now < s_nextMaintenanceAt)
        {
            return;
        }
        s_nextMaintenanceAt = now + MaintenanceInterval;
        s_budgetChanged = false;
        // Pruning first keeps destroyed entries out of the count and out of ApplyLightBudget.
        PruneVisuals();
        PruneLights();
        s_activeVisualCount = 0;
        foreach (GameObject visual in Visuals.Values)
        {
            if (visual != null && visual.activeInHierarchy)
            {
                s_activeVisualCount++;
            }
        }
        ApplyLightBudget();
    }

    internal static void Reset()
    {
        // Puts back the enabled state recorded at registration before the entries are dropped.
        foreach (RegisteredLight light in Lights.Values)
        {
            light.Restore();
        }
        Visuals.Clear();
        Lights.Clear();
        RemoveKeys.Clear();
        s_nextMaintenanceAt = 0f;
        s_budgetChanged = true;
        s_activeVisualCount = 0;
    }

    private static void ApplyLightBudget()
    {
        // One pool of 16 slots: active essential lights are always allowed but still use slots,
        // and non-essential lights get whatever remains; a light off since registration uses none. With 10 essential lights, the first 6
        // non-essential ones in enumeration order stay on.
        int essentialAllowed = 16;
        foreach (RegisteredLight light in Lights.Values)
        {
            if (light.Essential && light.IsActive)
            {
                light.Apply(true);
                // A slot is counted only if the light ended up enabled, so an essential light that
                // was off at registration stays off and uses none.
                if (light.Light.enabled)
                {
                    essentialAllowed = Math.Max(0, essentialAllowed - 1);
                }
            }
        }
        foreach (RegisteredLight light in Lights.Values)
        {
            if (!light.Essential && light.IsActive)
            {
                // Inactive lights are skipped in both loops and keep whatever enabled flag they
                // had.
                bool allowed = essentialAllowed > 0;
                light.Apply(allowed);
                if (allowed && light.Light.enabled)
                {
                    essentialAllowed--;
                }
            }
        }
    }

    /// <summary>
    /// Removes entries whose GameObject was destroyed, which Unity's overloaded comparison reports
    /// as null.
    /// </summary>
    private static void PruneVisuals()
    {
        RemoveKeys.Clear();
        foreach (KeyValuePair<int, GameObject> pair in Visuals)
        {
            if (pair.Value == null)
            {
                RemoveKeys.Add(pair.Key);
            }
        }
        for (int i = 0; i < RemoveKeys.Count; i++)
        {
            Visuals.Remove(RemoveKeys[i]);
        }
    }

    private static void PruneLights()
    {
        RemoveKeys.Clear();
        foreach (KeyValuePair<int, RegisteredLight> pair in Lights)
        {
            if (pair.Value.Light == null)
            {
                RemoveKeys.Add(pair.Key);
            }
        }
        for (int i = 0; i < RemoveKeys.Count; i++)
        {
            Lights.Remove(RemoveKeys[i]);
        }
    }

    private sealed class RegisteredLight
    {
        /// <summary>
        /// Enabled state captured at registration; Apply never turns on a light that was off at
        /// that moment.
        /// </summary>
        private readonly bool _enabled;
        internal RegisteredLight(Light light, bool essential)
        {
            Light = light;
            Essential = essential;
            _enabled = light.enabled;
        }
        internal Light Light { get; }
        internal bool Essential { get; }
        /// <summary>
        /// Only lights whose GameObject is active in the hierarchy take part in the budget.
        /// </summary>
        internal bool IsActive => Light != null && Light.gameObject != null && Light.gameObject.activeInHierarchy;
        internal void Apply(bool allowed)
        {
            if (Light != null)
            {
                Light.enabled = _enabled && allowed;
            }
        }
        internal void Restore()
        {
            if (Light != null)
            {
                Light.enabled = _enabled;
            }
        }
    }
}
