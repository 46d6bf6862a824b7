/*
 * Builds and animates a glowing red silhouette over one enemy. It clones the enemy's renderers and
 * draws every clone with one shared copy of a material taken from a ghost child of a loaded player
 * character prefab. Refresh drives it on each update. While no clones exist, it calls Build at
 * most once per retry interval; Build collects candidate renderers from the enemy, its damage
 * limbs or, failing both, nearby ancestors, then parents a clone under each source up to a cap.
 * Refresh then pulses the shared material's colours and fades them towards the expiry time.
 * Destroy releases the clones, the material copy and the root, and Build and UpdateColor also call
 * it. The player material is cached in a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using AssetShards;
using CullingSystem;
using Enemies;
using UnityEngine;

namespace QualeTra.Runtime;

internal sealed class InfraredThermalVisualState
{
    /// <summary>
    /// Used for the root object's name and checked by IsGhostHierarchy, so renderers under a ghost
    /// root are never cloned again.
    /// </summary>
    private const string RootNamePrefix = "KRP.InfraredThermalGhost";
    private const string PlayerPrefabPath = "ASSETS/ASSETPREFABS/CHARACTERS/CHARACTER_A.PREFAB";
    private const string PlayerGhostName = "g_set_military_01_boots_ghost";
    /// <summary>
    /// Build sets the next retry to now plus this, so a failing build is attempted at most once per
    /// second.
    /// </summary>
    private const float BuildRetrySeconds = 1f;
    /// <summary>
    /// How many parent levels CollectCandidateRenderers climbs when the enemy itself yields no
    /// renderers.
    /// </summary>
    private const int AncestorSearchDepth = 4;
    /// <summary>
    /// Upper bound on live clones: Refresh trims anything past it and Build stops cloning once it
    /// is reached.
    /// </summary>
    private const int ActiveGhostRenderLimit = 32;
    /// <summary>
    /// AddRenderersFromRoot stops collecting at twice this (64), and the ancestor walk stops once
    /// the candidate count reaches it.
    /// </summary>
    private const int MaxCandidateRenderers = 32;
    /// <summary>
    /// The damage-limb loop breaks once the shared candidate list holds this many renderers.
    /// </summary>
    private const int CandidateScanLimit = 64;

    /// <summary>
    /// Property IDs are resolved once. Each is written through SetMaterialColor, whose catch keeps
    /// one failing write from stopping the rest.
    /// </summary>
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int ColorAProperty = Shader.PropertyToID("_ColorA");
    private static readonly int ColorBProperty = Shader.PropertyToID("_ColorB");
    private static readonly int TintColorProperty = Shader.PropertyToID("_TintColor");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Pairs an enemy renderer with the clone made from it.
    /// </summary>
    private readonly struct GhostRenderer
    {
        public GhostRenderer(Renderer source, Renderer renderer)
        {
            Source = source;
            Renderer = renderer;
        }

        public Renderer Source { get; }
        public Renderer Renderer { get; }
    }

    /// <summary>
    /// Holds the prefab's own material, not a copy, so Destroy never destroys it. It is set only on
    /// a successful lookup, so failures are retried.
    /// </summary>
    private static Material s_playerGhostMaterial;
    /// <summary>
    /// Latch that limits the "material unavailable" message to its first occurrence; later failures
    /// stay silent.
    /// </summary>
    private static bool s_ghostMaterialUnavailableLogged;

    /// <summary>
    /// Live clones in creation order; TrimGhostRenderers removes from the end.
    /// </summary>
    private readonly List<GhostRenderer> _ghostRenderers = [];
    private readonly List<Renderer> _candidateRenderers = [];
    /// <summary>
    /// Deduplicates candidates by instance ID, because the same renderer can be reached from the
    /// enemy root and again from a damage limb or an ancestor.
    /// </summary>
    private readonly HashSet<int> _candidateRendererIds = [];

    private GameObject _root;
    private Material _sharedGhostMaterial;
    /// <summary>
    /// Refresh will not rebuild before this time.
    /// </summary>
    private float _nextBuildRetryAt;
    /// <summary>
    /// Renderers examined during the last collection, including rejected ones; used only in the
    /// no-clone log message.
    /// </summary>
    private int _rendererScanCount;

    /// <summary>
    /// Trims first so the cap holds, and rebuilds only when the root or all clones are gone. The
    /// check is repeated after Build because Build can leave nothing behind, and the root is
    /// reactivated before the colours are updated.
    /// </summary>
    public void Refresh(EnemyAgent enemy, Bounds bounds, float now, float expiresAt)
    {
        int maxMirroredParts = ActiveGhostRenderLimit;
        if (maxMirroredParts <= 0)
        {
            if (_root != null)
            {
                Destroy();
            }

            _nextBuildRetryAt = now + BuildRetrySeconds;
            return;
        }

        TrimGhostRenderers(maxMirroredParts);
        if (_root == null || _ghostRenderers.Count == 0)
        {
            // Throttles rebuild attempts while a previous build failed or produced no clones.
            if (now < _nextBuildRetryAt)
            {
                return;
            }

            Build(enemy, bounds, now);
        }

        if (_root == null || _ghostRenderers.Count == 0)
        {
            return;
        }

        _root.SetActive(true);
        UpdateColor(now, expiresAt);
    }

    /// <summary>
    /// Each clone is unregistered from its enemy's culler before it is destroyed. The unregister
    /// call finds the enemy through the clone's parents, so it has to run while the clone is still
    /// attached; UnityEngine.Object.Destroy itself takes effect later in the frame.
    /// </summary>
    public void Destroy()
    {
        for (int i = _ghostRenderers.Count - 1; i >= 0; i--)
        {
            GhostRenderer ghostRenderer = _ghostRenderers[i];
            TryUnregisterFromMovingCuller(ghostRenderer.Renderer);
            if (ghostRenderer.Renderer != null && ghostRenderer.Renderer.gameObject != null)
            {
                UnityEngine.Object.Destroy(ghostRenderer.Renderer.gameObject);
            }
        }

        _ghostRenderers.Clear();
        _candidateRenderers.Clear();
        _candidateRendererIds.Clear();

        if (_sharedGhostMaterial != null)
        {
            UnityEngine.Object.Destroy(_sharedGhostMaterial);
            _sharedGhostMaterial = null;
        }

        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }
    }

    /// <summary>
    /// Walks down from the last index to the limit so that RemoveAt never shifts an entry that is
    /// still to be visited. For example, 35 clones with limit 32 removes indices 34, 33 and 32.
    /// </summary>
    private void TrimGhostRenderers(int limit)
    {
        for (int i = _ghostRenderers.Count - 1; i >= limit; i--)
        {
            GhostRenderer ghostRenderer = _ghostRenderers[i];
            TryUnregisterFromMovingCuller(ghostRenderer.Renderer);
            if (ghostRenderer.Renderer != null && ghostRenderer.Renderer.gameObject != null)
            {
                UnityEngine.Object.Destroy(ghostRenderer.Renderer.gameObject);
            }

            _ghostRenderers.RemoveAt(i);
        }
    }

    /// <summary>
    /// Starts with Destroy so clones from an earlier build do not pile up. The retry time is set
    /// before any early return, so a null enemy or a missing material is also throttled.
    /// </summary>
    private void Build(EnemyAgent enemy, Bounds bounds, float now)
    {
        Destroy();
        _nextBuildRetryAt = now + BuildRetrySeconds;
        if (enemy == null)
        {
            return;
        }

        Material playerGhostMaterial = TryGetPlayerGhostSilhouetteMaterial();
        if (playerGhostMaterial == null)
        {
            return;
        }

        try
        {
            // Copies the player material so the pulsing colour writes do not change the player's
            // own ghost. HideAndDontSave keeps the copy out of the hierarchy and out of saves.
            _sharedGhostMaterial = new Material(playerGhostMaterial)
            {
                name = "KRP.InfraredCore.SharedNativeGhostMaterial",
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Raises the queue to at least 3100: a queue of 2000 becomes 3100, while 3500 stays
            // 3500. This places the clones in Unity's transparent range, after opaque geometry.
            _sharedGhostMaterial.renderQueue = Math.Max(_sharedGhostMaterial.renderQueue, 3100);
            InitializeGhostMaterial(_sharedGhostMaterial, GetThermalColor(0.72f));

            // The root is named with the prefix plus the enemy's instance ID in hex, and sits
            // under the enemy with an identity local transform. Clones are parented under their
            // source renderers, not here, which is why Destroy removes them one by one.
            _root = new GameObject(RootNamePrefix + "." + enemy.GetInstanceID().ToString("X"));
            _root.hideFlags = HideFlags.DontSave;
            _root.transform.SetParent(enemy.transform, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            _root.transform.localScale = Vector3.one;
            _root.layer = enemy.gameObject.layer;

            CollectCandidateRenderers(enemy, bounds);
            // Captured now because Clear below does not reset these, but they are read only for
            // the log below.
            int scannedRenderers = _rendererScanCount;
            int eligibleRenderers = _candidateRenderers.Count;
            int maxMirroredParts = ActiveGhostRenderLimit;
            for (int i = 0; i < _candidateRenderers.Count && _ghostRenderers.Count < maxMirroredParts; i++)
            {
                TryAddRendererGhost(enemy, _candidateRenderers[i], bounds, _sharedGhostMaterial);
            }

            // Drops the references to enemy renderers; the lists are refilled on the next Build.
            _candidateRenderers.Clear();
            _candidateRendererIds.Clear();

            // No clone survived, so everything is torn down. The retry time set earlier stops
            // Refresh from rebuilding at once.
            if (_ghostRenderers.Count <= 0)
            {
                Destroy();
                Core.RogueLogger.InfoRateLimited(
                    "InfraredCore:NoRendererGhost:" + enemy.GetInstanceID(),
                    "[InfraredCore] Tagged enemy exposed no renderer clone for native ghost silhouette. Scanned="
                        + scannedRenderers + ", Candidates=" + eligibleRenderers + ", Enemy='" + enemy.name + "'.",
                    2f);
                return;
            }

            Core.RogueLogger.InfoRateLimited(
                "InfraredCore:GhostBuilt",
                "[InfraredCore] Built native ghost silhouettes using " + _ghostRenderers.Count
                    + " enemy renderer clones.",
                2f);
        }
        catch (Exception ex)
        {
            // Removes any partial root, material or clones left by the failure.
            Destroy();
            Core.RogueLogger.Error("[InfraredCore] Failed to build native ghost silhouettes.", ex);
        }
    }

    /// <summary>
    /// The enemy's own hierarchy and damage limbs are taken without a position test. Ancestors are
    /// tried only when those give nothing, and their renderers must belong to this enemy or lie
    /// near its bounds, because ancestors can contain renderers outside this enemy.
    /// </summary>
    private void CollectCandidateRenderers(EnemyAgent enemy, Bounds bounds)
    {
        _candidateRenderers.Clear();
        _candidateRendererIds.Clear();
        _rendererScanCount = 0;

        AddRenderersFromRoot(enemy.transform, enemy, bounds, requireEnemyLocalBounds: false);
        AddRenderersFromDamageLimbs(enemy, bounds);
        if (_candidateRenderers.Count > 0)
        {
            return;
        }

        Transform candidateRoot = enemy.transform.parent;
        // Climbs up to four parents, for example the parent, the grandparent and so on, stopping
        // early at the scene root or once enough candidates are found.
        for (int i = 0; candidateRoot != null && i < AncestorSearchDepth; i++, candidateRoot = candidateRoot.parent)
        {
            AddRenderersFromRoot(candidateRoot, enemy, bounds, requireEnemyLocalBounds: true);
            if (_candidateRenderers.Count >= MaxCandidateRenderers)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Exceptions are swallowed so that collection keeps whatever was gathered before the failure.
    /// </summary>
    private void AddRenderersFromDamageLimbs(EnemyAgent enemy, Bounds bounds)
    {
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Dam_EnemyDamageLimb> damageLimbs = enemy.Damage?.DamageLimbs;
            if (damageLimbs == null)
            {
                return;
            }

            foreach (Dam_EnemyDamageLimb limb in damageLimbs)
            {
                if (limb == null || limb.transform == null)
                {
                    continue;
                }

                AddRenderersFromRoot(limb.transform, enemy, bounds, requireEnemyLocalBounds: false);
                if (_candidateRenderers.Count >= CandidateScanLimit)
                {
                    break;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// GetComponentsInChildren(true) includes inactive renderers. The cap of 64 applies to the
    /// shared list, so a later root adds nothing once earlier roots have filled it.
    /// </summary>
    private void AddRenderersFromRoot(Transform root, EnemyAgent enemy, Bounds bounds, bool requireEnemyLocalBounds)
    {
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> renderers = root.GetComponentsInChildren<Renderer>(true);
            int candidateLimit = MaxCandidateRenderers;
            for (int i = 0; i < renderers.Length && _candidateRenderers.Count < candidateLimit * 2; i++)
            {
                Renderer renderer = renderers[i];
                _rendererScanCount++;
                if (!IsEligibleSourceRenderer(renderer, enemy, bounds, requireEnemyLocalBounds))
                {
                    continue;
                }

                int id = renderer.GetInstanceID();
                // HashSet.Add returns false for an ID already seen, so duplicates are skipped.
                if (_candidateRendererIds.Add(id))
                {
                    _candidateRenderers.Add(renderer);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rejects missing or destroyed renderers and anything inside a ghost hierarchy, which stops
    /// clones of clones. The proximity test is applied only when requested.
    /// </summary>
    private static bool IsEligibleSourceRenderer(Renderer source, EnemyAgent enemy, Bounds bounds, bool requireEnemyLocalBounds)
    {
        if (source == null || source.gameObject == null || source.transform == null)
        {
            return false;
        }

        if (IsGhostHierarchy(source.transform))
        {
            return false;
        }

        if (requireEnemyLocalBounds && !IsRendererNearEnemy(source, enemy, bounds))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks up to the scene root and matches either the root prefix (case-sensitive) or the clone
    /// name g_ghost (case-insensitive). An exception counts as "not a ghost".
    /// </summary>
    private static bool IsGhostHierarchy(Transform transform)
    {
        try
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                string name = current.gameObject != null ? current.gameObject.name : current.name;
                if (!string.IsNullOrEmpty(name)
                    && (name.StartsWith(RootNamePrefix, StringComparison.Ordinal)
                        || name.Equals("g_ghost", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// A renderer under some EnemyAgent is decided by identity alone, so one belonging to another
    /// enemy is rejected even if it overlaps. The bounds test applies only when there is no owner
    /// or the lookup throws.
    /// </summary>
    private static bool IsRendererNearEnemy(Renderer renderer, EnemyAgent enemy, Bounds bounds)
    {
        try
        {
            EnemyAgent owner = renderer.GetComponentInParent<EnemyAgent>();
            if (owner != null)
            {
                return owner.GetInstanceID() == enemy.GetInstanceID();
            }
        }
        catch
        {
        }

        return IsRendererNearBounds(renderer, bounds);
    }

    /// <summary>
    /// Renderers whose size has a squared length of 0.0001 or less are rejected. Expand grows the
    /// enemy bounds by 1.2 horizontally and 1.6 vertically in total. The fallback distance is at
    /// least 2: enemy extents (0.5,1,0.5) with magnitude 1.22 plus renderer extents magnitude 0.52
    /// give 1.74, so 2 is used.
    /// </summary>
    private static bool IsRendererNearBounds(Renderer renderer, Bounds bounds)
    {
        try
        {
            Bounds rendererBounds = renderer.bounds;
            if (rendererBounds.size.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            Bounds expandedBounds = bounds;
            expandedBounds.Expand(new Vector3(1.2f, 1.6f, 1.2f));
            return expandedBounds.Intersects(rendererBounds)
                || Vector3.Distance(rendererBounds.center, bounds.center) <= Mathf.Max(2f, bounds.extents.magnitude + rendererBounds.extents.magnitude);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Build passes the shared copy as the material here, not the player prefab's own.
    /// </summary>
    private void TryAddRendererGhost(EnemyAgent enemy, Renderer source, Bounds bounds, Material playerGhostMaterial)
    {
        GameObject clone = null;
        try
        {
            if (!IsEligibleSourceRenderer(source, enemy, bounds, requireEnemyLocalBounds: false))
            {
                return;
            }

            // The clone sits under its source so it follows that renderer's animated transform. It
            // is scaled slightly larger than the source, and named g_ghost so later scans skip it.
            clone = UnityEngine.Object.Instantiate(source.gameObject);
            clone.transform.SetParent(source.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one * 1.018f;
            clone.name = "g_ghost";
            clone.hideFlags = HideFlags.DontSave;
            // Uses the Enemy layer when that name exists, otherwise the source's layer.
            int enemyLayer = LayerMask.NameToLayer("Enemy");
            SetLayerRecursive(clone, enemyLayer >= 0 ? enemyLayer : source.gameObject.layer);
            // Removes the clone's colliders so it does not add collision.
            RemoveCollidersRecursive(clone);

            Renderer ghostRenderer = clone.GetComponent<Renderer>();
            // A clone without a root Renderer cannot carry the ghost material and is discarded.
            if (ghostRenderer == null)
            {
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // Instantiate copies child objects too; their renderers are turned off so only the
            // root renderer of the clone draws.
            DisableChildRenderers(clone, ghostRenderer);
            // Every material slot gets the same ghost material.
            ghostRenderer.sharedMaterials = CreateMaterialArray(source, ghostRenderer, playerGhostMaterial);
            ghostRenderer.enabled = true;
            ghostRenderer.forceRenderingOff = false;
            ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ghostRenderer.receiveShadows = false;
            ghostRenderer.allowOcclusionWhenDynamic = false;
            ghostRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            ghostRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            // Registers with the culler of the enemy found above the clone, so the clone is culled
            // along with that enemy.
            TryRegisterWithMovingCuller(ghostRenderer);

            _ghostRenderers.Add(new GhostRenderer(source, ghostRenderer));
        }
        catch (Exception ex)
        {
            // A clone that failed partway is destroyed and never added to the list.
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }

            Core.RogueLogger.Error("[InfraredCore] Failed to add native renderer ghost.", ex);
        }
    }

    private static void DisableChildRenderers(GameObject ghost, Renderer rootRenderer)
    {
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> renderers = ghost.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.GetInstanceID() == rootRenderer.GetInstanceID())
                {
                    continue;
                }

                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }
        catch
        {
        }
    }

    private static void RemoveCollidersRecursive(GameObject root)
    {
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.Destroy(colliders[i]);
                }
            }
        }
        catch
        {
        }
    }

    private static void SetLayerRecursive(GameObject root, int layer)
    {
        try
        {
            root.layer = layer;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayerRecursive(transform.GetChild(i).gameObject, layer);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The slot count is the larger of the source's and the clone's, at least 1 and at most 8. For
    /// example, 3 slots give 3, 12 give 8, and none give 1.
    /// </summary>
    private static Material[] CreateMaterialArray(Renderer source, Renderer ghostRenderer, Material material)
    {
        int count = 1;
        try { count = Mathf.Max(count, source.sharedMaterials?.Length ?? 0); } catch { }
        try { count = Mathf.Max(count, ghostRenderer.sharedMaterials?.Length ?? 0); } catch { }
        count = Mathf.Clamp(count, 1, 8);
        Material[] materials = new Material[count];
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i] = material;
        }

        return materials;
    }

    /// <summary>
    /// ColorA is cleared. The base, B and tint colours get the thermal colour, and emission is a
    /// fixed orange-red times 1.2, giving (1.2, 0.072, 0.03, 1.2).
    /// </summary>
    private static void InitializeGhostMaterial(Material material, Color color)
    {
        SetMaterialColor(material, ColorAProperty, Color.clear);
        SetMaterialColor(material, ColorBProperty, color);
        SetMaterialColor(material, ColorProperty, color);
        SetMaterialColor(material, TintColorProperty, color);
        SetMaterialColor(material, EmissionColorProperty, new Color(1f, 0.06f, 0.025f, 1f) * 1.2f);
    }

    /// <summary>
    /// The pulse follows sin(now × 5.6), a period of about 1.12 s. The fade stays at 1 until 0.85 s
    /// before expiry, then falls linearly to 0. For example, 0.425 s before expiry at the pulse
    /// peak gives alpha 0.92 × 0.5 = 0.46. Emission pulses between 1.55 and 2.4 and is not faded.
    /// </summary>
    private void UpdateColor(float now, float expiresAt)
    {
        if (_sharedGhostMaterial == null)
        {
            Destroy();
            return;
        }

        float pulse = 0.5f + 0.5f * Mathf.Sin(now * 5.6f);
        float fade = Mathf.Clamp01((expiresAt - now) / 0.85f);
        Color color = GetThermalColor(Mathf.Lerp(0.62f, 0.92f, pulse) * fade);

        SetMaterialColor(_sharedGhostMaterial, ColorAProperty, Color.clear);
        SetMaterialColor(_sharedGhostMaterial, ColorBProperty, color);
        SetMaterialColor(_sharedGhostMaterial, ColorProperty, color);
        SetMaterialColor(_sharedGhostMaterial, TintColorProperty, color);
        SetMaterialColor(_sharedGhostMaterial, EmissionColorProperty, new Color(1f, 0.26f, 0.055f, 1f) * Mathf.Lerp(1.55f, 2.4f, pulse));

        // Walks backwards so RemoveAt is safe. Unity's null comparison also catches clones
        // destroyed elsewhere, for example along with their source.
        for (int i = _ghostRenderers.Count - 1; i >= 0; i--)
        {
            GhostRenderer ghostRenderer = _ghostRenderers[i];
            if (ghostRenderer.Renderer == null)
            {
                _ghostRenderers.RemoveAt(i);
                continue;
            }

            // A clone is drawn only while its hierarchy is active.
            ghostRenderer.Renderer.enabled = ghostRenderer.Renderer.gameObject != null
                && ghostRenderer.Renderer.gameObject.activeInHierarchy;
            ghostRenderer.Renderer.forceRenderingOff = false;
        }

        // With every clone gone the state is torn down, and the next Refresh can rebuild once the
        // retry time has passed.
        if (_ghostRenderers.Count <= 0)
        {
            Destroy();
        }
    }

    /// <summary>
    /// The hue is fixed red-orange; only alpha varies.
    /// </summary>
    private static Color GetThermalColor(float alpha)
    {
        return new Color(1f, 0.16f, 0.035f, alpha);
    }

    /// <summary>
    /// Finds the ghost child of the player prefab and caches its material. Every failure path
    /// returns null without caching, so the lookup runs again on the next build.
    /// </summary>
    private static Material TryGetPlayerGhostSilhouetteMaterial()
    {
        if (s_playerGhostMaterial != null)
        {
            return s_playerGhostMaterial;
        }

        try
        {
            GameObject playerPrefab = AssetShardManager.GetLoadedAsset<GameObject>(PlayerPrefabPath, false);
            if (playerPrefab == null)
            {
                LogGhostMaterialUnavailable("player prefab was not loaded");
                return null;
            }

            Transform ghostChild = FindChildByName(playerPrefab.transform, PlayerGhostName);
            if (ghostChild == null)
            {
                LogGhostMaterialUnavailable("missing child " + PlayerGhostName);
                return null;
            }

            Renderer renderer = ghostChild.GetComponent<Renderer>();
            if (renderer == null || renderer.sharedMaterial == null)
            {
                LogGhostMaterialUnavailable("player ghost renderer/material missing");
                return null;
            }

            s_playerGhostMaterial = renderer.sharedMaterial;
            Core.RogueLogger.InfoRateLimited(
                "InfraredCore:NativeGhostMaterial",
                "[InfraredCore] Using native player ghost silhouette material '" + s_playerGhostMaterial.name + "'.",
                10f);
            return s_playerGhostMaterial;
        }
        catch (Exception ex)
        {
            LogGhostMaterialUnavailable(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A depth-first, case-insensitive search that returns the first match. An exception at one
    /// node returns null for that node's subtree.
    /// </summary>
    private static Transform FindChildByName(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }

        try
        {
            if (root.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Once the flag is set, later failures are not logged even if the reason differs.
    /// </summary>
    private static void LogGhostMaterialUnavailable(string reason)
    {
        if (s_ghostMaterialUnavailableLogged)
        {
            return;
        }

        s_ghostMaterialUnavailableLogged = true;
        Core.RogueLogger.InfoRateLimited(
            "InfraredCore:NativeGhostMaterialUnavailable",
            "[InfraredCore] Native player ghost material unavailable (" + reason + "); thermal silhouette will retry later.",
            10f);
    }

    /// <summary>
    /// Swallows exceptions so that one failed property write does not abort the remaining colour
    /// writes.
    /// </summary>
    private static void SetMaterialColor(Material material, int property, Color color)
    {
        try
        {
            material.SetColor(property, color);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each null-conditional step makes this a no-op when the owner, its culler or the bucket list
    /// is missing.
    /// </summary>
    private static void TryRegisterWithMovingCuller(Renderer renderer)
    {
        try
        {
            EnemyAgent owner = renderer.GetComponentInParent<EnemyAgent>();
            C_MovingCuller_Cullbucket bucket = owner?.MovingCuller?.Culler;
            if (bucket?.Renderers != null)
            {
                bucket.Renderers.Add(renderer);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Must find the same owning enemy as registration did, so the clone has to still be parented
    /// under that enemy.
    /// </summary>
    private static void TryUnregisterFromMovingCuller(Renderer renderer)
    {
        try
        {
            EnemyAgent owner = renderer.GetComponentInParent<EnemyAgent>();
            C_MovingCuller_Cullbucket bucket = owner?.MovingCuller?.Culler;
            if (bucket?.Renderers != null)
            {
                bucket.Renderers.Remove(renderer);
            }
        }
        catch
        {
        }
    }
}
