/*
 * Runs coroutines on a single bound MonoBehaviour and tracks them by string key, so a routine
 * starts only while its key is free and can later be stopped by that key. BindHost must be called
 * before StartUnique will start anything.
 */
using System.Collections.Generic;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.Runtime;

public static class KrpCoroutineManager
{
    /// <summary>
    /// A key stays taken until StopUnique or StopAllKrpCoroutines removes it, even after its
    /// routine has ended; keys compare case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, Coroutine> ActiveCoroutines = new Dictionary<string, Coroutine>();

    private static MonoBehaviour? _host;

    public static int Count => ActiveCoroutines.Count;

    public static void BindHost(MonoBehaviour host)
    {
        _host = host;
    }

    public static bool StartUnique(string key, Il2CppSystem.Collections.IEnumerator routine)
    {
        if (string.IsNullOrWhiteSpace(key) || ActiveCoroutines.ContainsKey(key))
        {
            return false;
        }

        if (_host == null)
        {
            RogueLogger.Warning($"[KRP_COROUTINE] Cannot start '{key}' because no host is bound.");
            return false;
        }

        ActiveCoroutines[key] = _host.StartCoroutine(routine);
        return true;
    }

    public static void StopUnique(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || !ActiveCoroutines.TryGetValue(key, out var coroutine))
        {
            return;
        }

        // Stopping uses whichever host is bound now, and the entry is removed even when no host is
        // bound.
        if (_host != null && coroutine != null)
        {
            _host.StopCoroutine(coroutine);
        }

        ActiveCoroutines.Remove(key);
    }

    public static void StopAllKrpCoroutines()
    {
        if (_host != null)
        {
            foreach (var coroutine in ActiveCoroutines.Values)
            {
                if (coroutine != null)
                {
                    _host.StopCoroutine(coroutine);
                }
            }
        }

        ActiveCoroutines.Clear();
    }
}
