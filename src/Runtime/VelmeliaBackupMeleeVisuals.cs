/*
 * Builds blue line-renderer effects for melee hits. Each effect is set up once on a template
 * GameObject that is deactivated and then copied through KrpTransientVisualRuntime.TrySpawnPrefab.
 * All lines share one material created on first use. Reset destroys the templates and the
 * material, and the next call rebuilds them.
 */
using System;
using FX_EffectSystem;
using QualeTra.Core;
using UnityEngine;

namespace QualeTra.Runtime;

internal static class VelmeliaBackupMeleeVisuals {
    /// <summary>
    /// Used as the line end color and as the color of the burst's point light.
    /// </summary>
    private static readonly Color Blue = new Color(0.35f, 0.68f, 0.95f, 0.82f);
    private static GameObject? s_lightningPrefab;
    private static GameObject? s_shockwavePrefab;
    private static Material? s_material;
    /// <summary>
    /// Points are in local space, so they follow the transform of whichever spawned copy carries
    /// the line.
    /// </summary>
    private static LineRenderer AddLine(GameObject root, int points, float width) {
        if (s_material == null) {
            s_material = new Material(Shader.Find("Sprites/Default")) { color = Blue };
        }
        LineRenderer line = root.AddComponent<LineRenderer>();
        line.sharedMaterial = s_material;
        line.useWorldSpace = false;
        line.positionCount = points;
        line.widthMultiplier = width;
        line.startColor = new Color(0.82f, 0.94f, 1f, 0.72f);
        line.endColor = Blue;
        return line;
    }

    internal static void Lightning(Vector3 from, Vector3 to) {
        if (s_lightningPrefab == null) {
            s_lightningPrefab = new GameObject("KRP_MeleeLightningTemplate");
            // The template is deactivated after setup and stays hidden; the spawn activates only
            // the copy.
            _ = AddLine(s_lightningPrefab, 9, 0.045f);
            s_lightningPrefab.SetActive(false);
        }
        GameObject? instance = null;
        if (!KrpTransientVisualRuntime.TrySpawnPrefab(
                s_lightningPrefab, from, Quaternion.identity, 0.18f,
                "VelmeliaMjolnirLightning", out instance)
            || instance == null) {
            return;
        }

        // The copy spawns at from, so points run from zero to delta: nine points at steps of i/8,
        // with exact ends and inner points jittered up to 0.14. For example, i = 4 sits at delta *
        // 0.5 plus jitter.
        LineRenderer line = instance.GetComponent<LineRenderer>();
        Vector3 delta = to - from;
        for (int i = 0; i < 9; i++)
            line.SetPosition(i, delta * (i / 8f) + (i == 0 || i == 8 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.14f));
    }

    internal static void Shockwave(Vector3 center) {
        // The random jitter below is baked into the template once, so every burst shows the same
        // shape until Reset rebuilds it.
        if (s_shockwavePrefab == null) {
            s_shockwavePrefab = new GameObject("KRP_WarhammerLightningBurstTemplate");

            LineRenderer ring = AddLine(s_shockwavePrefab, 65, 0.038f);
            // Point 64 reaches angle 2π and repeats point 0, closing the ring; radius alternates
            // between 5.08 and 4.92, giving a zigzag edge.
            for (int i = 0; i < 65; i++) {
                float angle = i / 64f * Mathf.PI * 2f;
                float radius = 5f + (i % 2 == 0 ? 0.08f : -0.08f);
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.08f, Mathf.Sin(angle) * radius));
            }

            // Eight spokes at 45-degree steps, each running from the center out to radius 5.
            for (int spoke = 0; spoke < 8; spoke++) {
                GameObject child = new GameObject("LightningSpoke");
                child.transform.SetParent(s_shockwavePrefab.transform, false);
                LineRenderer line = AddLine(child, 9, 0.026f);
                Vector3 direction = new Vector3(Mathf.Cos(spoke * Mathf.PI / 4f), 0f, Mathf.Sin(spoke * Mathf.PI / 4f));
                for (int i = 0; i < 9; i++)
                    line.SetPosition(i, direction * (i / 8f * 5f) + Vector3.up * 0.08f
                        + (i == 0 || i == 8 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.15f));
            }

            // Seven bolts, each at a random offset within 4.3 of the center, fall from height 6.62
            // down to 0.12.
            for (int bolt = 0; bolt < 7; bolt++) {
                GameObject child = new GameObject("VerticalLightning");
                child.transform.SetParent(s_shockwavePrefab.transform, false);
                LineRenderer line = AddLine(child, 11, 0.022f);
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 4.3f;
                for (int i = 0; i < 11; i++) {
                    float t = i / 10f;
                    line.SetPosition(i, new Vector3(offset.x, 6.5f * (1f - t) + 0.12f, offset.y)
                        + (i == 0 || i == 10 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.22f));
                }
            }
            s_shockwavePrefab.SetActive(false);
        }

        GameObject? instance = null;
        KrpTransientVisualRuntime.TrySpawnPrefab(
            s_shockwavePrefab, center, Quaternion.identity, 0.35f,
            "VelmeliaWarhammerLightningBurst", out instance);
        // The coverage impact and light run even if the template copy fails to spawn.
        KrpTechVfxRuntime.CoverageImpact(center, 5f);
        KrpTransientVisualRuntime.SpawnPointLight(center + Vector3.up * 0.3f, Blue, 1.15f, 4f, 0.2f, "VelmeliaWarhammerBurst");
        try {
            FX_Manager.PlayEffect(false, FX_GroupName.DebrisSmall, center, Quaternion.LookRotation(Vector3.up));
            // Eight more debris bursts try random spots within 1.5 of the center, raycasting down
            // 2 units from 1 unit up; spots with no ground hit are skipped.
            for (int i = 0; i < 8; i++) {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.5f;
                if (Physics.Raycast(center + new Vector3(offset.x, 1f, offset.y), Vector3.down, out RaycastHit hit, 2f, LayerManager.MASK_WORLD))
                    FX_Manager.PlayEffect(false, FX_GroupName.DebrisSmall, hit.point, Quaternion.LookRotation(Vector3.up));
            }
        } catch (Exception ex) {
            RogueLogger.InfoRateLimited("VelmeliaMeleeDebris", "[VelmeliaBackupMelee] Ground debris unavailable: " + ex.Message, 5f);
        }
    }

    /// <summary>
    /// Destroys and forgets the templates and the shared material so later calls rebuild them.
    /// </summary>
    internal static void Reset() {
        if (s_lightningPrefab != null) UnityEngine.Object.Destroy(s_lightningPrefab);
        if (s_shockwavePrefab != null) UnityEngine.Object.Destroy(s_shockwavePrefab);
        if (s_material != null) UnityEngine.Object.Destroy(s_material);
        s_lightningPrefab = null;
        s_shockwavePrefab = null;
        s_material = null;
    }
}
