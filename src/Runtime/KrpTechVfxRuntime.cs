/*
 * Drives shield-style shelter visuals and short-lived fire coverage effects, plus the per-frame
 * budgets and cleanup entry points other runtime code calls. Installed shelters are stored by
 * parent transform instance ID. Later hit, warning, health and collapse calls change shader floats
 * through one shared MaterialPropertyBlock. Coverage effects are spawned through
 * KrpTransientVisualRuntime and are not stored. KrpSelfBudgetRuntime refills its physics, spawn
 * and audio allowances the first time it is used in a new frame, and keeps per-key audio
 * cooldowns.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime
{
    internal static class KrpTechVfxRuntime
    {
        /// <summary>
        /// Caches every renderer under the root, including inactive ones, in a managed array, so
        /// later updates do not query the hierarchy again.
        /// </summary>
        private sealed class ShelterVisual
        {
            internal readonly GameObject Root;
            internal readonly Renderer[] Renderers;
            internal ShelterVisual(GameObject root)
            {
                Root = root;
                Il2CppArrayBase<Renderer> array = root.GetComponentsInChildren<Renderer>(true);
                Renderers = new Renderer[array.Length];
                for (int i = 0; i < array.Length; i++) Renderers[i] = array[i];
            }
        }

        /// <summary>
        /// Shader property IDs are resolved once and reused on every write.
        /// </summary>
        private static readonly int BirthTime = Shader.PropertyToID("_BirthTime"), HitTime = Shader.PropertyToID("_HitTime"),
            HealthGlow = Shader.PropertyToID("_HealthGlow"), Warning = Shader.PropertyToID("_Warning"), Life = Shader.PropertyToID("_Life");
        /// <summary>
        /// A single shared block. Each use clears it first so values from one renderer do not leak
        /// into the next.
        /// </summary>
        private static readonly MaterialPropertyBlock Properties = new MaterialPropertyBlock();
        /// <summary>
        /// Keyed by the instance ID of the transform passed to InstallShelter. Hit, collapse and
        /// forget look up the barrier's ShelterWrapper child, so those calls only find a shelter
        /// installed on that child.
        /// </summary>
        private static readonly Dictionary<int, ShelterVisual> Shelters = new Dictionary<int, ShelterVisual>();
        private const string ShelterChild = "KRP_EngineeringMiracle_TechField", ShelterWrapper = "KRP_EngineeringMiracle_BlueBarrier";

        /// <summary>
        /// Returns false if the prefab cannot be loaded or anything throws. On success it places
        /// the instance at the parent's origin with unit scale.
        /// </summary>
        internal static bool InstallShelter(Transform parent)
        {
            try
            {
                GameObject prefab = KrpAssetManager.LoadGameObject("velmelia.visual.psychic_shelter");
                if (prefab == null) return false;
                GameObject root = UnityEngine.Object.Instantiate(prefab, parent, false); root.name = ShelterChild;
                root.transform.localPosition = Vector3.zero; root.transform.localRotation = Quaternion.identity; root.transform.localScale = Vector3.one;
                ShelterVisual visual = new ShelterVisual(root);
                foreach (Renderer renderer in visual.Renderers)
                {
                    if (renderer == null) continue;
                    renderer.gameObject.name = renderer.gameObject.name.Replace("KCO_EngineeringMiracle_", "KRP_EngineeringMiracle_");
                    // The block is cleared without reading the old one, so each renderer starts
                    // with these four values only. A hit time of -100 puts the last hit far in the
                    // past.
                    Properties.Clear(); Properties.SetFloat(BirthTime, Time.time); Properties.SetFloat(HitTime, -100f); Properties.SetFloat(HealthGlow, 1f); Properties.SetFloat(Warning, 0f);
                    renderer.SetPropertyBlock(Properties);
                }
                // Installing again on the same parent overwrites the dictionary entry for that
                // key.
                Shelters[parent.GetInstanceID()] = visual; KrpVisualBudgetRuntime.RegisterVisualRoot(root, true);
                RogueLogger.InfoRateLimited("KrpTechShelter", "[KRP.TechVfx] Original hex-field shelter installed (radius 7m).", 1f);
                return true;
            }
            catch (Exception exception) { RogueLogger.Error("[KRP.TechVfx] Shelter visual could not be installed.", exception); return false; }
        }
        internal static bool UpdateShelter(Transform parent, float integrity)
        {
            if (!TryGetShelter(parent, out ShelterVisual visual)) return false;
            // Integrity is written straight into the health glow value. Returns false when no live
            // shelter is stored for the parent.
            SetFloat(visual.Renderers, HealthGlow, integrity); return true;
        }
        internal static bool WarnShelter(Transform parent)
        {
            if (!TryGetShelter(parent, out ShelterVisual visual)) return false;
            SetFloat(visual.Renderers, Warning, 1f); return true;
        }
        internal static void HitShelter(Transform barrier)
        {
            Transform child = barrier.Find(ShelterWrapper);
            // Stamps the current time as the hit time, which the shader can compare against.
            if (child != null && TryGetShelter(child, out ShelterVisual visual)) SetFloat(visual.Renderers, HitTime, Time.time);
        }
        internal static void CollapseShelter(Transform barrier)
        {
            Transform child = barrier.Find(ShelterWrapper);
            // The entry is removed before the active check, so a shelter that is already hidden is
            // still forgotten.
            if (child == null || !TryGetShelter(child, out ShelterVisual visual)) return; Shelters.Remove(child.GetInstanceID());
            // The root is deactivated, not destroyed. The collapse effect only spawns if the root
            // was active, so repeated collapses spawn it once.
            if (visual.Root == null || !visual.Root.activeSelf) return; visual.Root.SetActive(false);
            GameObject fx; Spawn("velmelia.visual.psychic_shelter_collapse", visual.Root.transform.position, Quaternion.identity, 1.25f, "ShelterCollapse", out fx);
        }
        /// <summary>
        /// Drops tracking only. The shelter GameObject is left as it is.
        /// </summary>
        internal static void ForgetShelter(Transform barrier) { Transform child = barrier.Find(ShelterWrapper); if (child != null) Shelters.Remove(child.GetInstanceID()); }
        /// <summary>
        /// The flight time, clamped to 0.05–3 seconds, becomes the projectile's lifetime.
        /// </summary>
        internal static bool TrySpawnCoverageProjectile(Item item, float flightTime, out GameObject visual) => Spawn("velmelia.visual.fire_coverage_projectile", item.transform.position, item.transform.rotation, Mathf.Clamp(flightTime, .05f, 3f), "CoverageProjectile", out visual);
        internal static void CoverageMarker(Vector3 position, float flightTime)
        {
            float life = Mathf.Clamp(flightTime, .05f, 3f); GameObject marker;
            if (!Spawn("velmelia.visual.fire_coverage_marker", position, Quaternion.identity, life, "CoverageMarker", out marker) || marker == null) return;
            // Renderers are only tuned when the transient runtime has them cached. Reading the
            // existing block first keeps any other properties already set.
            if (KrpTransientVisualRuntime.TryGetCachedRenderers(marker, out Renderer[] renderers))
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null) continue;
                    Properties.Clear(); renderer.GetPropertyBlock(Properties);
                    Properties.SetFloat(BirthTime, Time.time); Properties.SetFloat(Life, life); renderer.SetPropertyBlock(Properties);
                }
        }
        internal static void CoverageImpact(Vector3 position, float radius)
        {
            GameObject impact; if (Spawn("velmelia.visual.fire_coverage_impact", position, Quaternion.identity, 1.3f, "CoverageImpact", out impact) && impact != null)
                impact.transform.localScale = Vector3.one * Mathf.Clamp(radius / 4f, .1f, 8f);
        }
        /// <summary>
        /// Destroys every stored root that still exists, then clears all entries.
        /// </summary>
        internal static void Reset() { foreach (ShelterVisual visual in Shelters.Values) if (visual.Root != null) UnityEngine.Object.Destroy(visual.Root); Shelters.Clear(); }
        private static bool Spawn(string id, Vector3 position, Quaternion rotation, float life, string label, out GameObject visual) =>
            KrpTransientVisualRuntime.TrySpawnPrefab(KrpAssetManager.LoadGameObject(id), position, rotation, life, label, out visual, false, false);
        private static bool TryGetShelter(Transform parent, out ShelterVisual state)
        {
            int key = parent.GetInstanceID();
            // A destroyed root compares equal to null in Unity. Such an entry is removed here and
            // reported as missing.
            if (Shelters.TryGetValue(key, out state) && state.Root != null) return true;
            Shelters.Remove(key); state = null; return false;
        }
        private static void SetFloat(Renderer[] renderers, int property, float value)
        {
            // Reads each renderer's existing block before changing one property, so the other
            // shelter values survive.
            foreach (Renderer renderer in renderers) { if (renderer == null) continue; Properties.Clear(); renderer.GetPropertyBlock(Properties); Properties.SetFloat(property, value); renderer.SetPropertyBlock(Properties); }
        }
    }
    /// <summary>
    /// Per-frame allowances shared by all callers. They refill the first time any method runs in a
    /// new frame, not on a timer.
    /// </summary>
    internal static class KrpSelfBudgetRuntime
    {
        private const int PhysicsQueriesPerFrame = 96;
        private const int VisualSpawnsPerFrame = 24;
        internal const int TransientVisualLimit = 64;
        internal const int RegisteredLightLimit = 16;
        internal const int ThermalMarkerLimit = 24;
        internal const int ThermalGhostRendererLimit = 32;
        internal const float VisualLifetimeScale = 1f;
        private const int AudioEventsPerFrame = 12;

        private static int s_physicsQueriesRemaining;
        private static int s_visualSpawnsRemaining;
        private static int s_audioEventsRemaining;
        /// <summary>
        /// Next allowed time per audio key, measured in unscaled seconds.
        /// </summary>
        private static readonly Dictionary<string, float> AudioNextAllowedAt = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// A scratch list, so expired keys can be collected without changing the dictionary while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<string> AudioKeysToRemove = new List<string>();
        /// <summary>
        /// Starting at -1 forces a refill on first use, because Time.frameCount is never negative.
        /// </summary>
        private static int s_budgetFrame = -1;
        private static float s_nextAudioStatePruneAt;
        private const float AudioStatePruneInterval = 10f;

        /// <summary>
        /// If the cost is more than what remains, nothing is taken. With 3 left and a cost of 5, it
        /// returns false and 3 remain.
        /// </summary>
        internal static bool TryConsumePhysicsQueries(int cost = 1, bool essential = false)
        {
            // Essential queries are never throttled.
            if (essential || cost <= 0)
            {
                return true;
            }
            EnsureFrameBudgets();
            if (s_physicsQueriesRemaining < cost)
            {
                return false;
            }
            s_physicsQueriesRemaining -= cost;
            return true;
        }

        /// <summary>
        /// Grants a partial amount. Asking for 10 with 4 left returns 4 and leaves 0.
        /// </summary>
        internal static int ClaimPhysicsQueries(int requested)
        {
            if (requested <= 0)
            {
                return 0;
            }
            EnsureFrameBudgets();
            int claimed = Math.Min(requested, Math.Max(0, s_physicsQueriesRemaining));
            s_physicsQueriesRemaining -= claimed;
            return claimed;
        }

        internal static bool TryConsumeVisualSpawn(int cost = 1, bool essential = false)
        {
            if (essential || cost <= 0)
            {
                return true;
            }
            EnsureFrameBudgets();
            if (s_visualSpawnsRemaining < cost)
            {
                return false;
            }
            s_visualSpawnsRemaining -= cost;
            return true;
        }

        /// <summary>
        /// Unscaled time keeps cooldowns running while the game is paused or slowed. With an
        /// interval of 0.5 at time 10, the key is blocked until 10.5. An interval of 0 records no
        /// cooldown.
        /// </summary>
        internal static bool TryConsumeAudio(string key, float minimumInterval = 0f, bool essential = false)
        {
            if (essential)
            {
                return true;
            }
            EnsureFrameBudgets();
            float now = Time.unscaledTime;
            PruneAudioState(now);
            // One global counter and a throttle per semantic event.
            if (AudioNextAllowedAt.TryGetValue(key, out float nextAllowed) && now < nextAllowed || s_audioEventsRemaining <= 0)
            {
                // Reached when the key is still cooling down or the frame's audio count is used
                // up. && binds tighter than ||, so either one alone blocks.
                return false;
            }
            s_audioEventsRemaining--;
            if (minimumInterval > 0f)
            {
                AudioNextAllowedAt[key] = now + minimumInterval;
            }
            return true;
        }

        /// <summary>
        /// Clears every cooldown and refills the current frame's allowances immediately.
        /// </summary>
        internal static void Reset()
        {
            s_budgetFrame = -1;
            s_nextAudioStatePruneAt = 0f;
            AudioNextAllowedAt.Clear();
            AudioKeysToRemove.Clear();
            EnsureFrameBudgets();
        }

        private static void EnsureFrameBudgets()
        {
            int frame = Time.frameCount;
            if (s_budgetFrame == frame)
            {
                return;
            }
            s_budgetFrame = frame;
            s_physicsQueriesRemaining = PhysicsQueriesPerFrame;
            s_visualSpawnsRemaining = VisualSpawnsPerFrame;
            s_audioEventsRemaining = AudioEventsPerFrame;
        }

        /// <summary>
        /// Every ten seconds, drops keys whose cooldown has passed, so one-off keys do not pile up.
        /// </summary>
        private static void PruneAudioState(float now)
        {
            if (now < s_nextAudioStatePruneAt)
            {
                return;
            }

            s_nextAudioStatePruneAt = now + AudioStatePruneInterval;
            AudioKeysToRemove.Clear();
            foreach (KeyValuePair<string, float> pair in AudioNextAllowedAt)
            {
                if (now >= pair.Value)
                {
                    AudioKeysToRemove.Add(pair.Key);
                }
            }
            for (int index = 0; index < AudioKeysToRemove.Count; index++)
            {
                AudioNextAllowedAt.Remove(AudioKeysToRemove[index]);
            }
            AudioKeysToRemove.Clear();
        }
    }
    /// <summary>
    /// Each call delegates to RogueRuntimeRegistry. Level, run and asset scopes are separate calls.
    /// </summary>
    public static class KrpRuntimeCleanup
    {
        public static void ClearLevelRuntime() => RogueRuntimeRegistry.ClearLevelRuntime();
        public static void ClearRunRuntime() => RogueRuntimeRegistry.ClearRunRuntime();
        public static void ClearAssets() => RogueRuntimeRegistry.ClearAssets();
    }
}
