/*
 * Rents short-lived effect prefabs and point lights from pools, and refuses new spawns once 64 of
 * them are active together. TrySpawnPrefab reuses a live pooled instance of the same prefab or
 * instantiates one, gives it an expiry time and registers it with KrpVisualBudgetRuntime;
 * SpawnPointLight does the same with light objects. Tick must be called with the current time to
 * return expired or destroyed items to their pools, or to destroy them when the pool is full.
 * ReleaseOrDestroy returns an instance before its expiry. All state is static and shared, and
 * Reset destroys every tracked object and the hidden pool root.
 */
using System;
using System.Collections.Generic;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.Runtime;

internal static class KrpTransientVisualRuntime
{
    /// <summary>
    /// Each prefab keeps at most 8 inactive instances; any further instance returned to that pool
    /// is destroyed in ReturnToPool.
    /// </summary>
    private const int MaxInactivePerPrefab = 8;
    /// <summary>
    /// Capacity of the inactive light stack; Tick destroys expired lights beyond 12 instead of
    /// keeping them.
    /// </summary>
    private const int MaxPooledPointLights = 12;
    /// <summary>
    /// Hidden parent for inactive instances and lights, created lazily by EnsurePoolRoot and
    /// destroyed by Reset.
    /// </summary>
    private static GameObject s_poolRoot;
    /// <summary>
    /// Keyed by the prefab's instance ID, so each distinct prefab object gets its own pool.
    /// </summary>
    private static readonly Dictionary<int, PrefabPool> Pools = new Dictionary<int, PrefabPool>();
    /// <summary>
    /// Keyed by the spawned instance's ID and holds instances created here, active or pooled, until
    /// ReturnToPool destroys an overflow instance or Reset clears everything. ReleaseOrDestroy and
    /// TryGetCachedRenderers use it to recognise pooled objects.
    /// </summary>
    private static readonly Dictionary<int, PooledVisual> VisualsByInstance = new Dictionary<int, PooledVisual>();
    private static readonly List<PooledVisual> ActiveVisuals = new List<PooledVisual>();
    private static readonly Stack<PooledPointLight> InactivePointLights = new Stack<PooledPointLight>();
    private static readonly List<PooledPointLight> ActivePointLights = new List<PooledPointLight>();

    /// <summary>
    /// Combined count of visuals and lights, checked against the shared limit of 64 in both spawn
    /// methods.
    /// </summary>
    internal static int ActiveCount => ActiveVisuals.Count + ActivePointLights.Count;

    /// <summary>
    /// Returns the renderer array captured when the instance was created, so callers avoid a fresh
    /// child search; a null or unknown object yields an empty array and false.
    /// </summary>
    internal static bool TryGetCachedRenderers(GameObject instance, out Renderer[] renderers)
    {
        if (instance != null && VisualsByInstance.TryGetValue(instance.GetInstanceID(), out PooledVisual state))
        {
            renderers = state.Renderers;
            return true;
        }
        renderers = Array.Empty<Renderer>();
        return false;
    }

    internal static bool TrySpawnPrefab(GameObject prefab, Vector3 position, Quaternion rotation, float lifetime, string label, out GameObject instance, bool essential = false, bool scaleLifetime = true)
    {
        instance = null;
        // The budget call is evaluated last, so no spawn is consumed when the prefab is null or
        // the 64 cap is already reached.
        if (prefab == null || ActiveCount >= 64 || !KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, essential))
        {
            return false;
        }

        try
        {
            EnsurePoolRoot();
            int key = prefab.GetInstanceID();
            if (!Pools.TryGetValue(key, out PrefabPool pool))
            {
                pool = new PrefabPool(key, prefab);
                Pools[key] = pool;
            }

            PooledVisual state = null;
            // Pops until a live instance is found; popped entries whose GameObject was destroyed
            // elsewhere are discarded.
            while (pool.Inactive.Count > 0 && state == null)
            {
                PooledVisual candidate = pool.Inactive.Pop();
                if (candidate.Instance != null)
                {
                    state = candidate;
                }
            }

            if (state == null)
            {
                // The new instance is recorded under its own ID so a later ReleaseOrDestroy or
                // TryGetCachedRenderers can find it.
                GameObject created = UnityEngine.Object.Instantiate(prefab, position, rotation);
                state = new PooledVisual(pool, created);
                VisualsByInstance[created.GetInstanceID()] = state;
            }

            float adjustedLifetime = scaleLifetime ? lifetime : lifetime;
            // Lifetime is floored at 0.05 seconds: a lifetime of 0 at Time.time 10 gives ExpiresAt
            // 10.05, and the first Tick at or after that returns it.
            state.Activate(position, rotation, Time.time + Mathf.Max(0.05f, adjustedLifetime));
            KrpVisualBudgetRuntime.RegisterVisualRoot(state.Instance);
            ActiveVisuals.Add(state);
            instance = state.Instance;
            // Any exception is logged, rate limited per label at 5 seconds, and reported as false.
            return instance != null;
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("KrpTransientVisual:" + label, "[KRP_SELF_BUDGET] Failed to rent transient visual '" + label + "': " + ex.Message, 5f);
            return false;
        }
    }

    internal static void SpawnPointLight(Vector3 position, Color color, float intensity, float range, float lifetime, string label, bool essential = false)
    {
        if (ActiveCount >= 64 || !KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, essential))
        {
            return;
        }

        try
        {
            EnsurePoolRoot();
            // Reuses the most recently pooled light, discarding any whose root object was
            // destroyed.
            while (InactivePointLights.Count > 0)
            {
                PooledPointLight pooled = InactivePointLights.Pop();
                if (pooled.Root != null)
                {
                    pooled.Activate(position, color, intensity, range, lifetime);
                    KrpVisualBudgetRuntime.RegisterLight(pooled.Light, essential);
                    ActivePointLights.Add(pooled);
                    return;
                }
            }

            // A new light root starts under the pool root, but Activate detaches it to the scene
            // root right away.
            GameObject root = new GameObject("KRP_PooledTransientLight") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(s_poolRoot.transform, false);
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            PooledPointLight created = new PooledPointLight(root, light);
            created.Activate(position, color, intensity, range, lifetime);
            KrpVisualBudgetRuntime.RegisterLight(light, essential);
            ActivePointLights.Add(created);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("KrpTransientLight:" + label, "[KRP_SELF_BUDGET] Failed to spawn pooled light '" + label + "': " + ex.Message, 5f);
        }
    }

    /// <summary>
    /// Pooled instances go back to their pool at once instead of waiting for expiry; objects not
    /// created here are destroyed outright.
    /// </summary>
    internal static void ReleaseOrDestroy(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }
        if (VisualsByInstance.TryGetValue(instance.GetInstanceID(), out PooledVisual state))
        {
            Release(state);
        }
        else
        {
            UnityEngine.Object.Destroy(instance);
        }
    }

    internal static void Tick(float now)
    {
        // Iterates backwards so RemoveAt does not shift an unvisited element into the current
        // index.
        for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
        {
            PooledVisual state = ActiveVisuals[i];
            // An instance destroyed elsewhere is dropped from the active list too; ReturnToPool
            // then returns early because Instance is null.
            if (state.Instance == null || now >= state.ExpiresAt)
            {
                ActiveVisuals.RemoveAt(i);
                ReturnToPool(state);
            }
        }

        for (int i = ActivePointLights.Count - 1; i >= 0; i--)
        {
            PooledPointLight pooled = ActivePointLights[i];
            if (pooled.Root == null || now >= pooled.ExpiresAt)
            {
                ActivePointLights.RemoveAt(i);
                pooled.Deactivate(s_poolRoot);
                // Live lights go back on the stack while it holds fewer than 12; the rest are
                // destroyed.
                if (pooled.Root != null && InactivePointLights.Count < MaxPooledPointLights)
                {
                    InactivePointLights.Push(pooled);
                }
                else if (pooled.Root != null)
                {
                    UnityEngine.Object.Destroy(pooled.Root);
                }
            }
        }
    }

    /// <summary>
    /// Destroys every tracked visual, active or pooled, and every light, then clears all
    /// collections; the next spawn recreates the pool root through EnsurePoolRoot.
    /// </summary>
    internal static void Reset()
    {
        foreach (PooledVisual state in VisualsByInstance.Values)
        {
            if (state.Instance != null)
            {
                UnityEngine.Object.Destroy(state.Instance);
            }
        }
        for (int i = 0; i < ActivePointLights.Count; i++)
        {
            if (ActivePointLights[i].Root != null)
            {
                UnityEngine.Object.Destroy(ActivePointLights[i].Root);
            }
        }
        foreach (PooledPointLight pooled in InactivePointLights)
        {
            if (pooled.Root != null)
            {
                UnityEngine.Object.Destroy(pooled.Root);
            }
        }
        Pools.Clear();
        VisualsByInstance.Clear();
        ActiveVisuals.Clear();
        ActivePointLights.Clear();
        InactivePointLights.Clear();
        if (s_poolRoot != null)
        {
            UnityEngine.Object.Destroy(s_poolRoot);
            s_poolRoot = null;
        }
    }

    /// <summary>
    /// Removes at most one matching entry, found by reference, before pooling it.
    /// </summary>
    private static void Release(PooledVisual state)
    {
        for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(ActiveVisuals[i], state))
            {
                ActiveVisuals.RemoveAt(i);
                break;
            }
        }
        ReturnToPool(state);
    }

    private static void ReturnToPool(PooledVisual state)
    {
        // The Active check makes a second return of the same state a no-op, so one instance is
        // never pushed onto its pool twice.
        if (state.Instance == null || !state.Active)
        {
            return;
        }
        state.Deactivate(s_poolRoot);
        // Under the per-prefab cap of 8 the instance is kept; otherwise it is removed from the
        // lookup and destroyed.
        if (state.Instance != null && state.Pool.Inactive.Count < MaxInactivePerPrefab)
        {
            state.Pool.Inactive.Push(state);
        }
        else if (state.Instance != null)
        {
            VisualsByInstance.Remove(state.Instance.GetInstanceID());
            UnityEngine.Object.Destroy(state.Instance);
        }
    }

    private static void EnsurePoolRoot()
    {
        if (s_poolRoot != null)
        {
            return;
        }
        s_poolRoot = new GameObject("KRP.TransientVisualPool");
        // HideAndDontSave keeps the pool root out of the hierarchy view and out of saved scenes.
        s_poolRoot.hideFlags = HideFlags.HideAndDontSave;
    }

    private sealed class PrefabPool
    {
        internal PrefabPool(int key, GameObject prefab)
        {
            Key = key;
            Prefab = prefab;
        }
        internal int Key { get; }
        internal GameObject Prefab { get; }
        internal Stack<PooledVisual> Inactive { get; } = new Stack<PooledVisual>();
    }

    /// <summary>
    /// Caches the particle, trail and renderer arrays of one instance at creation, so Activate and
    /// Deactivate never search its children again.
    /// </summary>
    private sealed class PooledVisual
    {
        private readonly ParticleSystem[] _particles;
        private readonly TrailRenderer[] _trails;
        private readonly Vector3 _baseScale;

        internal PooledVisual(PrefabPool pool, GameObject instance)
        {
            Pool = pool;
            Instance = instance;
            // Taking scale from the prefab lets each reuse restore the original scale even if a
            // caller rescaled the instance; if the prefab is gone, the instance's own scale at
            // creation is used.
            _baseScale = pool.Prefab != null ? pool.Prefab.transform.localScale : instance.transform.localScale;
            // Including inactive children matters because pooled instances may be disabled; the
            // Il2Cpp arrays are copied into managed arrays element by element.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<ParticleSystem> particles = instance.GetComponentsInChildren<ParticleSystem>(true);
            _particles = new ParticleSystem[particles.Length];
            for (int i = 0; i < particles.Length; i++)
            {
                _particles[i] = particles[i];
            }
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<TrailRenderer> trails = instance.GetComponentsInChildren<TrailRenderer>(true);
            _trails = new TrailRenderer[trails.Length];
            for (int i = 0; i < trails.Length; i++)
            {
                _trails[i] = trails[i];
            }
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> renderers = instance.GetComponentsInChildren<Renderer>(true);
            Renderers = new Renderer[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderers[i] = renderers[i];
            }
        }
        internal PrefabPool Pool { get; }
        internal GameObject Instance { get; }
        internal Renderer[] Renderers { get; }
        internal bool Active { get; private set; }
        internal float ExpiresAt { get; private set; }

        internal void Activate(Vector3 position, Quaternion rotation, float expiresAt)
        {
            // Detaches from the pool root before setting world position, rotation and scale.
            Instance.transform.SetParent(null, false);
            Instance.transform.position = position;
            Instance.transform.rotation = rotation;
            Instance.transform.localScale = _baseScale;
            Instance.SetActive(true);
            // Clearing trails after activation removes segments left over from the previous use,
            // which would otherwise stretch from the old spot.
            for (int i = 0; i < _trails.Length; i++)
            {
                _trails[i]?.Clear();
            }
            // Clear followed by Play restarts each particle system from its beginning.
            for (int i = 0; i < _particles.Length; i++)
            {
                if (_particles[i] != null)
                {
                    _particles[i].Clear();
                    _particles[i].Play();
                }
            }
            ExpiresAt = expiresAt;
            Active = true;
        }

        internal void Deactivate(GameObject poolRoot)
        {
            // Stop and Clear before disabling, so a reused instance starts with no leftover
            // particles.
            for (int i = 0; i < _particles.Length; i++)
            {
                if (_particles[i] != null)
                {
                    _particles[i].Stop();
                    _particles[i].Clear();
                }
            }
            for (int i = 0; i < _trails.Length; i++)
            {
                _trails[i]?.Clear();
            }
            Instance.SetActive(false);
            if (poolRoot != null)
            {
                Instance.transform.SetParent(poolRoot.transform, false);
            }
            Active = false;
            ExpiresAt = 0f;
        }
    }

    private sealed class PooledPointLight
    {
        internal PooledPointLight(GameObject root, Light light)
        {
            Root = root;
            Light = light;
        }
        internal GameObject Root { get; }
        internal Light Light { get; }
        internal float ExpiresAt { get; private set; }

        internal void Activate(Vector3 position, Color color, float intensity, float range, float lifetime)
        {
            Root.transform.SetParent(null, false);
            Root.transform.position = position;
            Light.color = color;
            Light.intensity = intensity;
            // Range is floored at 0.1 and lifetime at 0.05 seconds.
            Light.range = Mathf.Max(0.1f, range);
            Light.enabled = true;
            Root.SetActive(true);
            ExpiresAt = Time.time + Mathf.Max(0.05f, lifetime * 1f);
            // Sets the budget flag so the next KrpVisualBudgetRuntime.Tick runs maintenance
            // without waiting for its interval.
            KrpVisualBudgetRuntime.NotifyBudgetChanged();
        }

        internal void Deactivate(GameObject poolRoot)
        {
            Light.enabled = false;
            Root.SetActive(false);
            if (poolRoot != null)
            {
                Root.transform.SetParent(poolRoot.transform, false);
            }
            ExpiresAt = 0f;
        }
    }
}
