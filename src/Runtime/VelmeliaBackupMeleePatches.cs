/*
 * Harmony patches and a per-frame runner that change how certain melee weapons behave and look.
 * The state patch passes Ready and Scanning transitions to VelmeliaBackupMeleeRuntime, which may
 * cancel them, and reports each state change that went ahead. The charge patch reports charge-up
 * frames for weapons that count as backup weapons. The model patch rescales the head part of two
 * gear categories around a grip point. VelmeliaKatanaDashRunner keeps at most one dash alive at a
 * time through the static s_active: it moves the player each frame until death, an exception or
 * StopActive ends it, and it calls EndKatanaDash on the way out.
 */
using System;
using System.Collections.Generic;
using Gear;
using HarmonyLib;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime;

[HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
internal static class VelmeliaBackupMeleeStatePatch {
    [HarmonyPrefix]
    private static bool Prefix(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState) {
        // Only transitions into Ready or Scanning go through BeforeRelease; every other state
        // change runs the game's method untouched.
        if (newState is not (eMeleeWeaponState.Ready or eMeleeWeaponState.Scanning)) return true;
        // The returned bool is Harmony's run-original flag: false skips ChangeState, and the
        // postfix then sees __runOriginal as false.
        try { return VelmeliaBackupMeleeRuntime.BeforeRelease(__instance, newState); }
        catch (Exception ex) {
            // If the hook throws, the prefix falls back to true so the game's state change still
            // happens.
            RogueLogger.InfoRateLimited("VelmeliaKatanaState", "[VelmeliaBackupMelee] Katana state hook failed: " + ex.Message, 5f);
            return true;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState, bool __runOriginal) {
        // A cancelled change left the weapon in its old state, so there is nothing to report or
        // retune.
        if (!__runOriginal) return;
        try {
            VelmeliaBackupMeleeRuntime.OnStateChanged(__instance, newState);
            // Only the archetype with persistentID 62201 gets its animator retimed: speed 2 in
            // Ready, Scanning, PushForward and PushedForward, and 1 in any other state.
            bool warhammerThrow = __instance.MeleeArchetypeData?.persistentID == 62201u;
            if (warhammerThrow && __instance.WeaponAnimator != null)
                __instance.WeaponAnimator.speed = newState is eMeleeWeaponState.Ready or eMeleeWeaponState.Scanning or eMeleeWeaponState.PushForward or eMeleeWeaponState.PushedForward ? 2f : 1f;
        } catch (Exception ex) {
            RogueLogger.InfoRateLimited("VelmeliaMeleeState", "[VelmeliaBackupMelee] State hook failed: " + ex.Message, 5f);
        }
    }
}

[HarmonyPatch(typeof(MWS_ChargeUp), nameof(MWS_ChargeUp.Update))]
internal static class VelmeliaBackupMeleeChargePatch {
    /// <summary>
    /// Priority.Last runs this after other postfixes on Update, so it tracks the charge state those
    /// postfixes leave behind.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MWS_ChargeUp __instance) {
        try {
            if (!KrpFeatureGate.IsEnabled) return;
            // The null-conditional lets a null instance reach IsBackupWeapon as a null weapon
            // instead of throwing here.
            MeleeWeaponFirstPerson? weapon = __instance?.m_weapon;
            if (!VelmeliaBackupMeleeRuntime.IsBackupWeapon(weapon)) return;
            VelmeliaBackupMeleeRuntime.TrackChargeState(__instance);
        } catch (Exception ex) {
            RogueLogger.InfoRateLimited("VelmeliaMeleeCharge", "[VelmeliaBackupMelee] Charge hook failed: " + ex.Message, 5f);
        }
    }
}

[HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.OnAllPartsSpawned))]
internal static class VelmeliaBackupMeleeModelPatch {
    /// <summary>
    /// Keyed by the head transform's instance ID, this holds the scale and local position seen on
    /// first spawn, so repeated OnAllPartsSpawned calls start from those values instead of
    /// compounding the scale.
    /// </summary>
    private static readonly Dictionary<int, (Vector3 Scale, Vector3 LocalPosition)> Originals = new();

    /// <summary>
    /// Forgets every recorded original, so the next spawn of each head records its current
    /// transform afresh.
    /// </summary>
    internal static void Clear() {
        Originals.Clear();
    }

    [HarmonyPostfix]
    private static void Postfix(GearPartHolder __instance) {
        // A missing CategoryData gives 0, which matches neither handled category, so the method
        // returns.
        uint category = __instance.CategoryData?.persistentID ?? 0u;
        bool warhammer = category == 61452u;
        if (!warhammer && category != 61454u) return;
        try {
            GameObject? head = __instance.MeleeHeadPart;
            if (head == null) return;
            Transform part = head.transform;
            // The grip reference falls back from the handle part to the neck part, then to the
            // holder's own transform.
            GameObject? handle = __instance.MeleeHandlePart ?? __instance.MeleeNeckPart;
            Transform source = handle != null ? handle.transform : __instance.transform;
            if (!Originals.TryGetValue(part.GetInstanceID(), out var original)) {
                original = (part.localScale, part.localPosition);
                Originals[part.GetInstanceID()] = original;
            }
            // Restoring first means bounds, grip and scale are always measured from the unscaled
            // head.
            part.localScale = original.Scale;
            part.localPosition = original.LocalPosition;
            bool found = false;
            Bounds bounds = default;
            // Builds a box around all child meshes, inactive ones included, in the head's local
            // space by transforming the eight corners of each mesh's local box. The first corner
            // seeds the Bounds so a default box at the origin is not wrongly enclosed.
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.sharedMesh == null) continue;
                Bounds local = filter.sharedMesh.bounds;
                // The bits of i pick the sign on each axis; for example, i = 5 (binary 101) gives
                // (+x, -y, +z).
                for (int i = 0; i < 8; i++) {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = part.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!found) bounds = new Bounds(point, Vector3.zero);
                    else bounds.Encapsulate(point);
                    found = true;
                }
            }
            // With no mesh to measure, the head keeps its restored scale and position.
            if (!found) return;
            // The default grip is the point in the box nearest to the reference transform.
            Vector3 sourceLocal = part.InverseTransformPoint(source.position);
            Vector3 grip = new Vector3(
                Mathf.Clamp(sourceLocal.x, bounds.min.x, bounds.max.x),
                Mathf.Clamp(sourceLocal.y, bounds.min.y, bounds.max.y),
                Mathf.Clamp(sourceLocal.z, bounds.min.z, bounds.max.z));
            Vector3 scale = original.Scale;
            if (warhammer) {
                // The main axis is the box's longest side, with ties going to x, then y. The grip
                // becomes the box center, moved on that axis to the end nearer the reference.
                // Example: min.x = -0.1, max.x = 0.3 and reference x = -0.5 give distances 0.4 and
                // 0.8, so the grip lands at -0.1.
                int mainAxis = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0
                    : bounds.size.y >= bounds.size.z ? 1 : 2;
                grip = bounds.center;
                grip[mainAxis] = Mathf.Abs(sourceLocal[mainAxis] - bounds.min[mainAxis])
                    < Mathf.Abs(sourceLocal[mainAxis] - bounds.max[mainAxis])
                    ? bounds.min[mainAxis] : bounds.max[mainAxis];
                scale[mainAxis] *= 6.9f;
            } else {
                // The other category scales uniformly by 3, clamped grip unchanged.
                scale *= 3f;
            }
            // The grip's world position is taken before rescaling, and the head is then shifted by
            // the difference, so the grip stays fixed and the head grows away from it.
            Vector3 beforeGrip = part.TransformPoint(grip);
            part.localScale = scale;
            part.position += beforeGrip - part.TransformPoint(grip);
        } catch (Exception ex) {
            RogueLogger.InfoRateLimited("VelmeliaMeleeModel", "[VelmeliaBackupMelee] Model setup failed: " + ex.Message, 5f);
        }
    }
}

internal sealed class VelmeliaKatanaDashRunner : MonoBehaviour {
    /// <summary>
    /// StartCharge replaces any existing runner, so at most one is registered here at a time.
    /// </summary>
    private static VelmeliaKatanaDashRunner? s_active;
    private PlayerAgent? _player;
    private MeleeWeaponFirstPerson? _weapon;
    private Vector3 _direction;
    public VelmeliaKatanaDashRunner(System.IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Clears _weapon before destroying; the pending OnDestroy still calls EndKatanaDash.
    /// </summary>
    internal static void ResetActive() {
        if (s_active != null) {
            s_active._weapon = null;
            Destroy(s_active.gameObject);
        }
        s_active = null;
    }

    internal static void StartCharge(PlayerAgent player, MeleeWeaponFirstPerson weapon, Vector3 direction) {
        // Unity defers Destroy to the end of the frame, so by the time the old runner's OnDestroy
        // runs, s_active already points at the new runner, and the equality check there leaves it
        // in place.
        if (s_active != null) Destroy(s_active.gameObject);
        VelmeliaKatanaDashRunner runner = new GameObject("KRP_KatanaDash").AddComponent<VelmeliaKatanaDashRunner>();
        runner._player = player;
        runner._weapon = weapon;
        runner._direction = direction;
        s_active = runner;
    }

    internal static void StopActive()
    {
        if (s_active == null) return;
        s_active.Finish();
    }

    private void Update() {
        if (_player == null || !((Agents.Agent)_player).Alive) { Finish(); return; }
        try {
            // Movement is 15 units per second, with delta capped at 0.1 so a frame hitch moves the
            // player at most 1.5 units.
            float delta = Mathf.Min(Time.deltaTime, 0.1f);
            float travel = 15f * delta;
            Vector3 origin = ((Agents.Agent)_player).Position;
            // Sweeps a 1.2-radius sphere from one unit above the player's position along the dash.
            // A hit counts only if it resolves to an enemy that is alive, and the step is then cut
            // to the hit distance, so the dash halts at the enemy but keeps running.
            bool enemyBlocked = Physics.SphereCast(
                    origin + Vector3.up,
                    1.2f,
                    _direction,
                    out RaycastHit enemyHit,
                    travel,
                    LayerMask.GetMask("EnemyDamagable"))
                && VelmeliaHeavyWeaponRuntime.ResolveEnemy(enemyHit.collider) is { } enemy
                && RogueGameplayRuntime.IsEnemyAlive(enemy);
            if (enemyBlocked)
                travel = Mathf.Max(0f, enemyHit.distance);
            // Walls are checked only when no enemy blocked the step, using a thinner sphere that
            // looks 0.15 ahead and stops 0.15 short. Example: travel 0.25 and a wall at 0.3 give
            // travel 0.15.
            if (!enemyBlocked && Physics.SphereCast(
                    origin + Vector3.up,
                    0.3f,
                    _direction,
                    out RaycastHit wallHit,
                    travel + 0.15f,
                    LayerMask.GetMask("Default", "Default_NoGraph", "Default_BlockGraph", "ProjectileBlocker")))
                travel = Mathf.Max(0f, wallHit.distance - 0.15f);

            _player.PlayerCharacterController?.Move(_direction * travel);
        } catch {
            Finish();
        }
    }

    /// <summary>
    /// Clears the static slot only if it still belongs to this runner, so a newer dash is not
    /// unregistered.
    /// </summary>
    private void Finish() {
        VelmeliaBackupMeleeRuntime.EndKatanaDash();
        _player = null;
        _weapon = null;
        if (s_active == this) s_active = null;
        Destroy(gameObject);
    }

    /// <summary>
    /// Covers runners destroyed without Finish, such as through ResetActive or replacement in
    /// StartCharge, so EndKatanaDash is still called.
    /// </summary>
    private void OnDestroy() {
        if (s_active == this) s_active = null;
        VelmeliaBackupMeleeRuntime.EndKatanaDash();
    }
}
