/*
 * Restyles engineering barriers and turns hits on them into absorbed damage. Native barrier
 * renderers are hidden, or given one of several lazily cached transparent materials. A shelter
 * effect from KrpTechVfxRuntime is preferred, with a procedural sphere shell as the fallback. Each
 * barrier's runtime state sits in static dictionaries keyed by instance id, and collider ids map
 * back to their owning barrier. Incoming attacks are resolved to a barrier by segment intersection
 * or collider lookup, and tentacle contacts are deduplicated through time windows.
 * DamageEngineeringBarrier then charges the barrier, and at zero health
 * DestroyEngineeringBarrierVisualAndBlocking disables its gameplay components and drops every
 * mapping to it.
 */
using System;
using System.Collections.Generic;
using Enemies;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static partial class ToolCardRuntime
    {
        /// <summary>
        /// Disables the native renderers without removing them; the mod's own overlay objects
        /// stay visible.
        /// </summary>
        private static void HideNativeBarrierAppearance(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            var hidden = 0;
            // The true argument includes renderers on inactive children. Any object whose name
            // starts with the KRP_EngineeringMiracle_ prefix is skipped, which is how the child
            // objects created later in this class are told apart from the native ones.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                if (renderer.gameObject != null &&
                    renderer.gameObject.name.StartsWith("KRP_EngineeringMiracle_", StringComparison.Ordinal))
                {
                    continue;
                }

                renderer.enabled = false;
                hidden++;
            }

            // The log key includes the root's instance id, so each barrier's message is throttled
            // separately rather than sharing one global limit.
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleHideNative:{root.GetInstanceID()}",
                $"[EngineeringMiracle] Hidden native barrier renderers. Renderers={hidden}.",
                1f);
        }

        /// <summary>
        /// Re-enables every native renderer under the root, including inactive ones, and gives it
        /// the cached first-person material with shadows off. Prefixed child objects are left
        /// alone. Unlike ApplyEngineeringBarrierVisual it never adds an overlay, and the reason
        /// string is only used in the log.
        /// </summary>
        private static void ApplyEngineeringBarrierFirstPersonVisual(GameObject root, string reason)
        {
            if (root == null)
            {
                return;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var applied = 0;
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (renderer.gameObject != null &&
                    renderer.gameObject.name.StartsWith("KRP_EngineeringMiracle_", StringComparison.Ordinal))
                {
                    continue;
                }

                renderer.enabled = true;
                // sharedMaterial points every renderer at the same cached instance, so editing
                // that material's properties changes every barrier that uses it.
                renderer.sharedMaterial = GetEngineeringBarrierFirstPersonMaterial();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                applied++;
            }

            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleFirstPerson:{root.GetInstanceID()}",
                $"[EngineeringMiracle] Applied first-person transparent barrier visual for {reason}. Renderers={applied}.",
                1f);
        }

        /// <summary>
        /// Runs the same restyling pass as the first-person variant but with the panel material.
        /// When installOverlay is set, it also adds one overlay child that holds the shelter effect
        /// or the gradient shells.
        /// </summary>
        private static void ApplyEngineeringBarrierVisual(GameObject root, string reason, bool installOverlay)
        {
            if (root == null)
            {
                return;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var applied = 0;
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (renderer.gameObject != null &&
                    renderer.gameObject.name.StartsWith("KRP_EngineeringMiracle_", StringComparison.Ordinal))
                {
                    continue;
                }

                renderer.enabled = true;
                renderer.sharedMaterial = GetEngineeringBarrierPanelMaterial();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                applied++;
            }

            // Looking the overlay up by its fixed name makes repeated calls idempotent, so a
            // second call does not stack another shell. Transform.Find only searches direct
            // children, so the overlay must stay parented straight under the root.
            if (installOverlay &&
                root.transform.Find("KRP_EngineeringMiracle_BlueBarrier") == null)
            {
                // The overlay's name carries the prefix, so later hide and restyle passes skip its
                // renderers. The identity local transform centres it on the barrier and makes it
                // inherit the barrier's scale.
                var overlay = new GameObject("KRP_EngineeringMiracle_BlueBarrier");
                overlay.transform.SetParent(root.transform, false);
                overlay.transform.localPosition = Vector3.zero;
                overlay.transform.localRotation = Quaternion.identity;
                overlay.transform.localScale = Vector3.one;
                CreateEngineeringBarrierAssembly(overlay.transform);
            }

            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleVisual:{root.GetInstanceID()}",
                $"[EngineeringMiracle] Applied blue barrier visual to {reason}. Renderers={applied}.",
                1f);
        }

        /// <summary>
        /// If KrpTechVfxRuntime.InstallShelter returns true, no procedural geometry is built.
        /// Otherwise two concentric shells are made with radii 7 and 7 - 0.2 = 6.8. The 0.1 floor
        /// would only take effect if the outer radius dropped below 0.3.
        /// </summary>
        private static void CreateEngineeringBarrierAssembly(Transform parent)
        {
            if (KrpTechVfxRuntime.InstallShelter(parent))
            {
                return;
            }

            CreateBarrierGradientShell(parent, "OuterShell", 7f);
            var innerRadius = Mathf.Max(0.1f, 7f - 0.2f);
            CreateBarrierGradientShell(parent, "InnerShell", innerRadius);
        }

        private static void CreateBarrierGradientShell(
            Transform parent,
            string name,
            float radius)
        {
            // The name is the prefix plus the shell name, for example
            // KRP_EngineeringMiracle_GradientShellOuterShell, so the native hide and restyle
            // passes skip this renderer.
            var shell = new GameObject("KRP_EngineeringMiracle_GradientShell" + name);
            shell.transform.SetParent(parent, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            shell.transform.localScale = Vector3.one;

            var filter = shell.AddComponent<MeshFilter>();
            // Each shell gets a freshly built mesh of its own, so recolouring one shell's mesh
            // does not touch the other.
            filter.sharedMesh = CreateEngineeringBarrierGradientMesh(radius);
            var renderer = shell.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetEngineeringBarrierPanelMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Builds a UV sphere of 20 rings by 56 segments. It has (20+1)*(56+1) = 1197 vertices and
        /// 20*56*6 = 6720 triangle indices, well within the 16-bit index range a new Mesh uses by
        /// default. The last column repeats the first column's positions so the grid closes at the
        /// seam.
        /// </summary>
        private static Mesh CreateEngineeringBarrierGradientMesh(float radius)
        {
            const int latitudes = 20;
            const int longitudes = 56;
            var vertexCount = (latitudes + 1) * (longitudes + 1);
            var vertices = new Vector3[vertexCount];
            var colors = new Color[vertexCount];
            var triangles = new int[latitudes * longitudes * 6];
            var index = 0;

            for (var lat = 0; lat <= latitudes; lat++)
            {
                // Theta runs from 0 at the top pole (y = +radius) to PI at the bottom pole.
                // Sin(theta) shrinks the ring to a point at both poles. For example, lat = 10
                // gives theta = PI/2, which puts the ring at y = 0 with the full radius.
                var normalizedLatitude = lat / (float)latitudes;
                var theta = Mathf.PI * normalizedLatitude;
                var latitudeY = Mathf.Cos(theta);
                var horizontalScale = Mathf.Sin(theta);
                var ringY = latitudeY * radius;
                // Brightness depends only on the ring's height in the range -1 to 1, so every
                // vertex on a ring gets the same colour.
                var brightness = ResolveEngineeringBarrierLatitudeBrightness(latitudeY);

                for (var lon = 0; lon <= longitudes; lon++)
                {
                    var normalizedLongitude = lon / (float)longitudes;
                    var phi = Mathf.PI * 2f * normalizedLongitude;
                    vertices[index] = new Vector3(
                        Mathf.Cos(phi) * horizontalScale * radius,
                        ringY,
                        Mathf.Sin(phi) * horizontalScale * radius);
                    // Colours are baked for the Normal stage.
                    // UpdateEngineeringBarrierGradientMeshColors rewrites them for other stages
                    // from the vertex heights alone.
                    colors[index] = ResolveEngineeringBarrierVertexColor(
                        brightness,
                        EngineeringBarrierVisualStage.Normal);
                    index++;
                }
            }

            var triangleIndex = 0;
            for (var lat = 0; lat < latitudes; lat++)
            {
                for (var lon = 0; lon < longitudes; lon++)
                {
                    // Each ring holds longitudes + 1 vertices, so next is the same column one ring
                    // lower. A quad at lat 0, lon 0 has first = 0 and next = 57, giving triangles
                    // (0, 57, 1) and (1, 57, 58). ConfigureBarrierMaterial sets _Cull to Off, so
                    // both faces can be drawn.
                    var first = lat * (longitudes + 1) + lon;
                    var next = first + longitudes + 1;
                    triangles[triangleIndex++] = first;
                    triangles[triangleIndex++] = next;
                    triangles[triangleIndex++] = first + 1;
                    triangles[triangleIndex++] = first + 1;
                    triangles[triangleIndex++] = next;
                    triangles[triangleIndex++] = next + 1;
                }
            }

            var mesh = new Mesh
            {
                name = "KRP_EngineeringMiracle_GradientShellMesh",
                vertices = vertices,
                colors = colors,
                triangles = triangles
            };
            // The bounds are recalculated because UpdateEngineeringBarrierGradientMeshColors reads
            // bounds.extents.y as the sphere's radius.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Recolours any mesh centred on its local origin, using each vertex's height relative to
        /// the mesh's vertical extent. A null or empty mesh is left untouched.
        /// </summary>
        private static void UpdateEngineeringBarrierGradientMeshColors(
            Mesh mesh,
            EngineeringBarrierVisualStage stage)
        {
            if (mesh == null || mesh.vertexCount <= 0)
            {
                return;
            }

            var vertices = mesh.vertices;
            var colors = new Color[vertices.Length];
            // The 0.1 floor prevents division by zero on a flat mesh. For a radius-7 shell the
            // extent is 7, so a vertex at y = 3.5 normalises to 0.5.
            var yExtent = Mathf.Max(0.1f, mesh.bounds.extents.y);
            for (var index = 0; index < vertices.Length; index++)
            {
                var yNormalized = Mathf.Clamp(vertices[index].y / yExtent, -1f, 1f);
                var brightness = ResolveEngineeringBarrierLatitudeBrightness(yNormalized);
                colors[index] = ResolveEngineeringBarrierVertexColor(brightness, stage);
            }

            // A whole new array is assigned, because Unity only applies vertex colours when the
            // colors property is set; editing the returned copy in place would not be seen.
            mesh.colors = colors;
        }

        /// <summary>
        /// Returns 1 at the equator. Brightness falls linearly to 0.333 at the top pole and to 0.2
        /// at the bottom pole. For example, y = 0.5 gives Lerp(1, 0.333, 0.5) ≈ 0.667, and y = -0.5
        /// gives 0.6. Inputs beyond ±1 are clamped by the masks.
        /// </summary>
        private static float ResolveEngineeringBarrierLatitudeBrightness(float yNormalized)
        {
            var upperMask = Mathf.Clamp01(yNormalized);
            var lowerMask = Mathf.Clamp01(-yNormalized);
            var topBrightness = Mathf.Lerp(1f, 0.333f, upperMask);
            var bottomBrightness = Mathf.Lerp(1f, 0.2f, lowerMask);
            return yNormalized >= 0f ? topBrightness : bottomBrightness;
        }

        private static Color ResolveEngineeringBarrierVertexColor(
            float brightness,
            EngineeringBarrierVisualStage stage)
        {
            // The stage enum is compared by its ordering. Cracked gives 0.12, Dim gives 0.23,
            // and anything below Dim gives 0.34. For example, brightness 1 at Normal gives a
            // floor of 0.34 and an alpha of about 0.056.
            var stageMultiplier = stage >= EngineeringBarrierVisualStage.Cracked
                ? 0.12f
                : stage >= EngineeringBarrierVisualStage.Dim
                    ? 0.23f
                    : 0.34f;
            // A bottom-pole vertex at Cracked gives 0.2 * 0.12 = 0.024 and an alpha of 0.018 +
            // 0.112 * 0.024 ≈ 0.021. The RGB channels scale with the same floor, so darker stages
            // lose colour and opacity together.
            var blinkFloor = Mathf.Clamp01(brightness * stageMultiplier);
            var alpha = Mathf.Lerp(0.018f, 0.13f, blinkFloor);
            return new Color(0.08f * blinkFloor, 0.62f * blinkFloor, 1f * blinkFloor, alpha);
        }

        /// <summary>
        /// Creates the material once, caches it in a static field and returns that same instance to
        /// every caller. The shader is the first one found in the fallback chain. Queue 3050 sits
        /// just after Unity's default transparent queue of 3000.
        /// </summary>
        private static Material GetEngineeringBarrierPanelMaterial()
        {
            if (_engineeringBarrierPanelMaterial != null)
            {
                return _engineeringBarrierPanelMaterial;
            }

            var material = new Material(
                Shader.Find("Particles/Alpha Blended") ??
                Shader.Find("Sprites/Default") ??
                Shader.Find("Unlit/Transparent") ??
                Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                Shader.Find("Standard"))
            {
                name = "KRP_EngineeringMiracle_BlueBarrierPanel",
                renderQueue = 3050
            };
            ConfigureBarrierMaterial(
                material,
                new Color(0.65f, 0.9f, 1f, 1f),
                0f,
                false);
            _engineeringBarrierPanelMaterial = material;
            return _engineeringBarrierPanelMaterial;
        }

        /// <summary>
        /// Follows the same lazy cache pattern as the panel material, but with a greyer tint and
        /// 0.82 alpha.
        /// </summary>
        private static Material GetEngineeringBarrierDimPanelMaterial()
        {
            if (_engineeringBarrierDimPanelMaterial != null)
            {
                return _engineeringBarrierDimPanelMaterial;
            }

            var material = new Material(
                Shader.Find("Particles/Alpha Blended") ??
                Shader.Find("Sprites/Default") ??
                Shader.Find("Unlit/Transparent") ??
                Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                Shader.Find("Standard"))
            {
                name = "KRP_EngineeringMiracle_BlueBarrierDimPanel",
                renderQueue = 3050
            };
            ConfigureBarrierMaterial(
                material,
                new Color(0.35f, 0.62f, 0.78f, 0.82f),
                0f,
                false);
            _engineeringBarrierDimPanelMaterial = material;
            return _engineeringBarrierDimPanelMaterial;
        }

        /// <summary>
        /// Queue 3120 draws cracks after the 3050 panel materials so they layer on top. Its
        /// fallback chain omits the legacy transparent diffuse shader.
        /// </summary>
        private static Material GetEngineeringBarrierCrackMaterial()
        {
            if (_engineeringBarrierCrackMaterial != null)
            {
                return _engineeringBarrierCrackMaterial;
            }

            var material = new Material(
                Shader.Find("Particles/Alpha Blended") ??
                Shader.Find("Sprites/Default") ??
                Shader.Find("Unlit/Transparent") ??
                Shader.Find("Standard"))
            {
                name = "KRP_EngineeringMiracle_BlueBarrierCracks",
                renderQueue = 3120
            };
            ConfigureBarrierMaterial(
                material,
                new Color(0.42f, 0.9f, 1f, 0.78f),
                0f,
                false);
            _engineeringBarrierCrackMaterial = material;
            return _engineeringBarrierCrackMaterial;
        }

        /// <summary>
        /// A very dark blue at 0.16 alpha, used by ApplyEngineeringBarrierFirstPersonVisual. None
        /// of these cached materials is cleared by ResetBarrierPocketRuntime.
        /// </summary>
        private static Material GetEngineeringBarrierFirstPersonMaterial()
        {
            if (_engineeringBarrierFirstPersonMaterial != null)
            {
                return _engineeringBarrierFirstPersonMaterial;
            }

            var material = new Material(
                Shader.Find("Particles/Alpha Blended") ??
                Shader.Find("Sprites/Default") ??
                Shader.Find("Unlit/Transparent") ??
                Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                Shader.Find("Standard"))
            {
                name = "KRP_EngineeringMiracle_FirstPersonBarrier",
                renderQueue = 3050
            };
            ConfigureBarrierMaterial(
                material,
                new Color(0.03f, 0.2f, 0.34f, 0.16f),
                0f,
                false);
            _engineeringBarrierFirstPersonMaterial = material;
            return _engineeringBarrierFirstPersonMaterial;
        }

        /// <summary>
        /// Writes the colour to each common colour property the shader exposes, so one call works
        /// whichever fallback shader was found. _Mode 3 and _Surface 1 are the transparent-mode
        /// values used by Unity's Standard and Universal pipeline shaders.
        /// </summary>
        private static void ConfigureBarrierMaterial(
            Material material,
            Color color,
            float emissionMultiplier,
            bool additive)
        {
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }

            if (material.HasProperty("_MainColor"))
            {
                material.SetColor("_MainColor", color);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color * emissionMultiplier);
            }

            if (material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", 3f);
            }

            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 1f);
            }

            if (material.HasProperty("_AlphaClip"))
            {
                material.SetFloat("_AlphaClip", 0f);
            }

            // The blend, depth-write and cull values are set without a HasProperty check; they
            // only take effect in shaders that read these properties.
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // With additive set, the destination factor becomes One and the colour adds light.
            // Otherwise it is ordinary alpha blending. Every caller in this class passes false.
            material.SetInt("_DstBlend", (int)(additive
                ? UnityEngine.Rendering.BlendMode.One
                : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            // Turning depth writes off keeps transparent shells from hiding each other or geometry
            // drawn after them.
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Emission is switched on only for a positive multiplier. Every caller in this class
            // passes 0, so the emission colour is written as black and the keyword stays off.
            if (emissionMultiplier > 0f)
            {
                material.EnableKeyword("_EMISSION");
            }
            else
            {
                material.DisableKeyword("_EMISSION");
            }
        }

        /// <summary>
        /// Zeroing these timestamps makes the next throttled log, maintenance pass and config sync
        /// due at once. Barrier state dictionaries and cached materials are left as they are.
        /// </summary>
        private static void ResetBarrierPocketRuntime()
        {
            KrpTechVfxRuntime.Reset();
            _lastBarrierBlockedLogAt = 0f;
            _nextEngineeringBarrierMaintenanceAt = 0f;
            _nextEngineeringMiracleConfigSyncAt = 0f;
        }

        /// <summary>
        /// Returns a point 1.05 units above the attacking agent. With no agent, it falls back to
        /// the nearest shooter-like enemy within 42 units, and returns null if there is none.
        /// </summary>
        private static Vector3? ResolveIncomingDamageSource(PlayerAgent player, Agents.Agent sourceAgent)
        {
            if (sourceAgent != null)
            {
                return sourceAgent.Position + (Vector3.up * 1.05f);
            }

            var shooter = TryResolveNearestShooterLikeEnemy(player);
            return shooter != null
                ? shooter.Position + (Vector3.up * 1.05f)
                : (Vector3?)null;
        }

        /// <summary>
        /// Picks the barrier whose TryIntersectSegment reports the smallest distance along the
        /// origin-to-target segment. On a tie, the first barrier seen wins, because the comparison
        /// skips any distance that is not strictly smaller.
        /// </summary>
        private static bool TryFindBestEngineeringBarrierIntersection(
            Vector3 origin,
            Vector3 target,
            out EngineeringBarrierRuntimeState state)
        {
            state = null;
            EngineeringBarrierRuntimeState bestState = null;
            var bestDistance = float.MaxValue;
            // Invalid states are only collected during the loop and removed after it, because
            // removing from a dictionary while enumerating it throws. The scratch list is cleared
            // on both sides so leftovers never remove the wrong keys.
            EngineeringBarrierStateRemovalScratch.Clear();

            foreach (var pair in EngineeringBarrierStates)
            {
                var candidate = pair.Value;
                if (!candidate.IsValid)
                {
                    EngineeringBarrierStateRemovalScratch.Add(pair.Key);
                    continue;
                }

                if (!candidate.TryIntersectSegment(origin, target, out var distance))
                {
                    continue;
                }

                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestState = candidate;
            }

            foreach (var key in EngineeringBarrierStateRemovalScratch)
            {
                RemoveEngineeringBarrierState(key);
            }
            EngineeringBarrierStateRemovalScratch.Clear();

            if (bestState == null)
            {
                return false;
            }

            state = bestState;
            return true;
        }

        /// <summary>
        /// Resolves a collider in two steps, from its instance id to the owner key and then to the
        /// state. The collider must not be null. A missing or invalid owner is purged along with
        /// all of its collider mappings, so the stale link cannot resolve again.
        /// </summary>
        private static bool TryResolveEngineeringBarrierState(
            Collider collider,
            out EngineeringBarrierRuntimeState state)
        {
            state = null;
            if (!EngineeringBarrierColliderOwners.TryGetValue(collider.GetInstanceID(), out var ownerKey))
            {
                return false;
            }

            if (!EngineeringBarrierStates.TryGetValue(ownerKey, out var ownerState)
                || !ownerState.IsValid)
            {
                RemoveEngineeringBarrierState(ownerKey);
                return false;
            }

            state = ownerState;
            return true;
        }

        private static bool ShouldAcceptTentacleBarrierHit(int tentacleId, int sourceKey, int barrierId)
        {
            // The tentacle id fills the high 32 bits. The cast to uint stops a negative barrier id
            // from sign-extending into them, so tentacle 5 and barrier 9 give 0x0000000500000009.
            var hitKey = ((long)tentacleId << 32) ^ (uint)barrierId;
            var now = Time.time;
            // Any accepted hit blocks every tentacle on the same barrier for 2.25 seconds through
            // this per-barrier window, before the per-pair window is even checked.
            if (EngineeringBarrierTentacleBarrierHitSuppressUntil.TryGetValue(barrierId, out var previousBarrierHit) &&
                now < previousBarrierHit)
            {
                return false;
            }

            if (EngineeringBarrierTentacleHitSuppressUntil.TryGetValue(hitKey, out var suppressUntil) &&
                now < suppressUntil)
            {
                return false;
            }

            // Two trigger boxes or overlapping collider proxies can raise one callback per
            // collider. Track both the emitting tentacle and the resolved owner so only one
            // physical contact consumes absolute HP.
            EngineeringBarrierTentacleBarrierHitSuppressUntil[barrierId] = now + 2.25f;
            EngineeringBarrierTentacleHitSuppressUntil[hitKey] = now + 2.25f;
            // A source key of 0 means the source is unknown, so the per-source window is skipped.
            // By the time this check runs, the barrier and pair windows have already been renewed,
            // so a hit rejected here still starts fresh 2.25-second windows for them.
            if (sourceKey != 0)
            {
                var sourceHitKey = ((long)sourceKey << 32) ^ (uint)barrierId;
                if (EngineeringBarrierTentacleSourceHitSuppressUntil.TryGetValue(sourceHitKey, out var previousSourceHit) &&
                    now < previousSourceHit)
                {
                    return false;
                }

                EngineeringBarrierTentacleSourceHitSuppressUntil[sourceHitKey] = now + 2.25f;
            }

            return true;
        }

        /// <summary>
        /// Opens a damage-block window lasting EngineeringBarrierTentacleDamageBlockSeconds.
        /// TryConsumeRecentEngineeringBarrierTentacleBlock later checks that window to zero player
        /// damage.
        /// </summary>
        private static void MarkEngineeringBarrierTentacleDamageBlocked(int sourceKey)
        {
            var blockUntil = Time.time + EngineeringBarrierTentacleDamageBlockSeconds;
            // Chaser damage often arrives through the player hit event, not through a tentacle
            // callback. Time-window it so a long source-id chain cannot keep the shield invincible.
            EngineeringBarrierRecentTentacleDamageBlockUntil = Mathf.Max(
                EngineeringBarrierRecentTentacleDamageBlockUntil,
                blockUntil);

            if (sourceKey != 0)
            {
                EngineeringBarrierTentacleSourceDamageBlockUntil[sourceKey] = blockUntil;
            }
        }

        /// <summary>
        /// Pins a tentacle's attack target to the barrier hit point, converts it into the source
        /// alignment's local space when one exists, sets the tentacle to full length and rebuilds
        /// its spline. A point within about 0.03 units of the world origin is treated as no point
        /// at all.
        /// </summary>
        private static void StopEngineeringMiracleTentacleAtBarrier(MovingEnemyTentacleBase tentacle, Vector3 hitPoint)
        {
            if (hitPoint.sqrMagnitude <= 0.001f)
            {
                return;
            }

            try
            {
                tentacle.m_hasStaticTargetPos = true;
                tentacle.m_staticTargetPos = hitPoint;
                tentacle.PlayerTargetTentaclePos = hitPoint;
                var source = tentacle.SourceAlign ?? tentacle.m_sourceAlign;
                tentacle.m_localSpaceTargetPos = source != null ? source.InverseTransformPoint(hitPoint) : hitPoint;
                tentacle.TentacleRelLen = 1f;
                tentacle.BuildAndUpdateAttackSpline();
                tentacle.UpdateSplinePositions(false);
                RogueLogger.InfoRateLimited(
                    $"EngineeringMiracleTentacleStaticTarget:{tentacle.GetInstanceID()}",
                    $"[EngineeringMiracle] Redirected tentacle attack endpoint to barrier.",
                    0.75f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EngineeringMiracle] Failed to redirect tentacle endpoint to barrier.", ex);
            }
        }

        /// <summary>
        /// Blocks the damage by setting the ref value to zero while the per-source window or the
        /// global window is still open. Because the comparison uses &lt;=, a hit at the exact
        /// expiry time is still blocked. It returns false without touching the damage when barrier
        /// effects are off or the damage is zero or negative.
        /// </summary>
        private static bool TryConsumeRecentEngineeringBarrierTentacleBlock(Agents.Agent sourceAgent, ref float damage, string reason)
        {
            if (!HasBarrierEffects || damage <= 0f)
            {
                return false;
            }

            var now = Time.time;
            var sourceKey = sourceAgent != null ? sourceAgent.GetInstanceID() : 0;
            if (sourceKey != 0 &&
                EngineeringBarrierTentacleSourceDamageBlockUntil.TryGetValue(sourceKey, out var sourceBlockUntil) &&
                now <= sourceBlockUntil)
            {
                damage = 0f;
                return true;
            }

            if (now <= EngineeringBarrierRecentTentacleDamageBlockUntil)
            {
                damage = 0f;
                return true;
            }

            // An expired per-source entry is pruned only here, once neither window applies, which
            // keeps the dictionary from growing with old sources.
            if (sourceKey != 0)
            {
                EngineeringBarrierTentacleSourceDamageBlockUntil.Remove(sourceKey);
            }

            return false;
        }

        /// <summary>
        /// Prefers the instance id of the Agent that owns the tentacle, so every tentacle of one
        /// enemy shares a key. If the cast fails, no agent is found or a lookup throws, the
        /// tentacle's own instance id is used instead.
        /// </summary>
        private static int ResolveTentacleSourceKey(MovingEnemyTentacleBase tentacle)
        {
            try
            {
                var unityComponent = tentacle.TryCast<UnityEngine.Component>();
                var ownerAgent = unityComponent != null
                    ? unityComponent.GetComponentInParent<Agents.Agent>()
                    : null;
                if (ownerAgent != null)
                {
                    return ownerAgent.GetInstanceID();
                }
            }
            catch
            {
            }

            return tentacle.GetInstanceID();
        }

        /// <summary>
        /// Removes the barrier's state, its owner index entry, and every collider id mapped to it
        /// from both collider tables. It also tells the effect runtime to forget the shelter. An id
        /// that is not stored just costs one scan and removes nothing.
        /// </summary>
        private static void RemoveEngineeringBarrierState(int instanceId)
        {
            if (EngineeringBarrierStates.TryGetValue(instanceId, out var removedState) &&
                removedState.Barrier != null)
            {
                KrpTechVfxRuntime.ForgetShelter(removedState.Barrier.transform);
            }

            EngineeringBarrierStates.Remove(instanceId);
            EngineeringBarrierOwnersByInstance.Remove(instanceId);

            // Matching ids are gathered first and removed afterwards, because the dictionary
            // cannot be changed while it is being enumerated. This is a linear pass over all
            // collider mappings.
            var colliderIds = new List<int>();
            foreach (var pair in EngineeringBarrierColliderOwners)
            {
                if (pair.Value == instanceId)
                {
                    colliderIds.Add(pair.Key);
                }
            }

            foreach (var colliderId in colliderIds)
            {
                EngineeringBarrierColliderOwners.Remove(colliderId);
                EngineeringBarrierProjectileBlockerColliders.Remove(colliderId);
            }
        }

        private static void DestroyEngineeringBarrierVisualAndBlocking(BarrierInstance barrier, int instanceId)
        {
            // Play the collapse animation before anything is disabled.
            KrpTechVfxRuntime.CollapseShelter(barrier.transform);

            // Destroyed barriers should become true gameplay gaps, not just invisible
            // zones that still catch bullets or slow the owner.
            try
            {
                // Each native field write has its own try, so a failure on one does not skip the
                // rest of the teardown.
                barrier.Alive = false;
            }
            catch
            {
            }

            try
            {
                barrier.Health = 0f;
            }
            catch
            {
            }

            try
            {
                DisableBarrierPickup(barrier);
                barrier.PickupInteraction = null;
                // Disabling the nav mesh obstacle reopens the space for pathfinding, in line with
                // the gap rule stated above.
                if (barrier.m_navMeshObstacle != null)
                {
                    barrier.m_navMeshObstacle.enabled = false;
                }

                foreach (var interactBase in barrier.GetComponentsInChildren<Interact_Base>(true))
                {
                    if (interactBase == null)
                    {
                        continue;
                    }

                    interactBase.SetActive(false);
                    interactBase.enabled = false;
                }

                foreach (var timed in barrier.GetComponentsInChildren<Interact_Timed>(true))
                {
                    if (timed == null)
                    {
                        continue;
                    }

                    timed.SetBlocked(true);
                    timed.SetActive(false);
                    timed.enabled = false;
                }

                foreach (var barrierDamage in barrier.GetComponentsInChildren<BarrierDamage>(true))
                {
                    if (barrierDamage != null)
                    {
                        barrierDamage.enabled = false;
                    }
                }
                foreach (var renderer in barrier.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        renderer.enabled = false;
                    }
                }

                foreach (var collider in barrier.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null)
                    {
                        collider.enabled = false;
                    }
                }

                // The overlay and projectile-blocker children are looked up by their fixed names
                // as direct children of the barrier and deactivated, since they have to stop
                // working along with the native parts.
                var radiusVisual = barrier.transform.Find("KRP_EngineeringMiracle_BlueBarrier");
                if (radiusVisual != null)
                {
                    radiusVisual.gameObject.SetActive(false);
                }

                var projectileBlockers = barrier.transform.Find("KRP_EngineeringMiracle_ProjectileBlockers");
                if (projectileBlockers != null)
                {
                    projectileBlockers.gameObject.SetActive(false);
                }

                // Use the native despawn cleanup for the barrier object.
                try
                {
                    barrier.OnDespawn();
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[EngineeringMiracle] Failed to despawn depleted barrier.", ex);
                }

                // The object is deactivated even if OnDespawn threw, because that call has its own
                // try and catch.
                barrier.gameObject.SetActive(false);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EngineeringMiracle] Failed to hide destroyed barrier.", ex);
            }

            // This runs outside the try, so the state and its collider mappings are dropped even
            // when hiding the barrier failed.
            RemoveEngineeringBarrierState(instanceId);
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleDestroyed:{instanceId}",
                "[EngineeringMiracle] Barrier depleted and hidden.",
                0.5f);
        }

        /// <summary>
        /// Starts from 42 squared = 1764, so only enemies closer than 42 units qualify. Comparing
        /// squared distances avoids a square root, and on equal distances the first enemy found is
        /// kept.
        /// </summary>
        private static Enemies.EnemyAgent TryResolveNearestShooterLikeEnemy(PlayerAgent player)
        {
            Enemies.EnemyAgent best = null;
            var bestDistance = 42f * 42f;
            foreach (var enemy in RogueGameplayRuntime.GetRecentlyKnownLivingEnemies())
            {
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy) || !IsShooterLikeEnemy(enemy))
                {
                    continue;
                }

                var distance = (enemy.Position - player.Position).sqrMagnitude;
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = enemy;
            }

            return best;
        }

        /// <summary>
        /// An enemy counts when its locomotion state name contains Shooter or Attack, so any enemy
        /// currently attacking matches. If that lookup throws or does not match, the name check for
        /// Shooter or Rapid decides.
        /// </summary>
        private static bool IsShooterLikeEnemy(Enemies.EnemyAgent enemy)
        {
            try
            {
                var stateName = enemy.Locomotion?.CurrentStateEnum.ToString() ?? string.Empty;
                if (stateName.IndexOf("Shooter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stateName.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            var name = enemy.name ?? enemy.gameObject?.name ?? string.Empty;
            return name.IndexOf("Shooter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Rapid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hits are gated by state.TryApplyHit, and a rejected hit is only logged. An accepted hit
        /// plays the shelter hit effect. It then destroys the barrier once absolute health is at or
        /// below zero, or otherwise refreshes the barrier's visual stage.
        /// </summary>
        private static void DamageEngineeringBarrier(EngineeringBarrierRuntimeState state, float damage)
        {
            var barrier = state.Barrier;
            if (barrier == null)
            {
                return;
            }

            try
            {
                if (!state.TryApplyHit(Time.time))
                {
                    RogueLogger.InfoRateLimited(
                        $"EngineeringMiracleHitCooldown:{state.InstanceId}",
                        $"[EngineeringMiracle] Barrier hit absorbed during {0.25f:0.##}s loss gate. Health={state.AbsoluteHealth:0}/{state.MaxHealth:0}.",
                        0.5f);
                    return;
                }

                RogueLogger.InfoRateLimited(
                    $"EngineeringMiracleHitAccepted:{state.InstanceId}",
                    $"[EngineeringMiracle] Barrier lost 1 absolute health. Health={state.AbsoluteHealth:0}/{state.MaxHealth:0}.",
                    0.1f);
                KrpTechVfxRuntime.HitShelter(barrier.transform);

                if (state.AbsoluteHealth <= 0f)
                {
                    DestroyEngineeringBarrierVisualAndBlocking(barrier, state.InstanceId);
                    return;
                }

                RefreshEngineeringBarrierVisualState(state);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[EngineeringMiracle] Failed to apply damage to barrier.", ex);
            }
        }

        /// <summary>
        /// The state decides whether a blink step is due. Visibility is written only when
        /// TryUpdateExpiryBlink returns true, so frames with nothing to change leave the renderers
        /// alone.
        /// </summary>
        private static void UpdateEngineeringBarrierExpiryBlink(EngineeringBarrierRuntimeState state, float now)
        {
            var barrier = state.Barrier;
            if (barrier == null || barrier.gameObject == null)
            {
                return;
            }

            if (!state.TryUpdateExpiryBlink(now, out var visible))
            {
                return;
            }

            SetEngineeringBarrierVisualVisible(barrier, visible);
        }
    }
}
