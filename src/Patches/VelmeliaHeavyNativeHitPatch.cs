/*
 * Wraps native weapon firing in a context the runtime can observe. A prefix on BulletWeapon.Fire
 * and Shotgun.Fire opens a frame through BeginNativeFire. A finalizer then hands that frame, which
 * may be null, and any thrown exception to EndNativeFire. While the frame is open, BulletHit is
 * skipped with a false result whenever ShouldSuppressNativeHit says so. Effects taken from the
 * bullet tracer pool are sent straight back to the pool instead of playing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FX_EffectSystem;
using HarmonyLib;

namespace QualeTra.Patches
{
    [HarmonyPatch]
    internal static class VelmeliaHeavyNativeFirePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both Fire methods share this prefix and finalizer; DeclaredMethod only finds methods
            // declared on each type itself, not inherited ones.
            yield return AccessTools.DeclaredMethod(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.Fire));
            yield return AccessTools.DeclaredMethod(typeof(Gear.Shotgun), nameof(Gear.Shotgun.Fire));
        }

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(Gear.BulletWeapon __instance, MethodBase __originalMethod, out Runtime.VelmeliaHeavyWeaponRuntime.NativeFireFrame? __state)
        {
            // Set before the call, so the finalizer receives null if BeginNativeFire throws.
            __state = null;
            try
            {
                // The shotgun flag comes from which patched method is running, not from the
                // runtime type of the instance.
                __state = Runtime.VelmeliaHeavyWeaponRuntime.BeginNativeFire(
                    __instance,
                    __originalMethod.DeclaringType == typeof(Gear.Shotgun));
            }
            catch (Exception ex)
            {
                Core.RogueLogger.Error("[VelmeliaHeavyWeapon] Failed to enter native fire context.", ex);
            }
        }

        // Harmony contract: finalizers see the exact exception being propagated.
        [HarmonyFinalizer]
        private static Exception? Finalizer(Runtime.VelmeliaHeavyWeaponRuntime.NativeFireFrame? __state, Exception? __exception)
        {
            Runtime.VelmeliaHeavyWeaponRuntime.EndNativeFire(__state, __exception);
            // Returning the received exception lets it propagate unchanged; returning null would
            // swallow it.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.BulletHit))]
    internal static class VelmeliaHeavyNativeHitPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Weapon.WeaponHitData weaponRayData, ref bool __result)
        {
            if (!Runtime.VelmeliaHeavyWeaponRuntime.ShouldSuppressNativeHit(weaponRayData))
            {
                return true;
            }

            // Skipping the original makes BulletHit report no hit to its caller.
            __result = false;
            return false;
        }
    }

    // Suppresses effects from the bullet tracer pool while a native fire is in progress.
    [HarmonyPatch]
    internal static class VelmeliaHeavyNativeTracerPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Play with this exact parameter list is patched on both types, since each declares
            // its own override.
            Type[] bases =
            {
                typeof(FX_Effect),
                typeof(FX_EffectContent)
            };
            foreach (Type baseType in bases)
            {
                yield return AccessTools.DeclaredMethod(
                    baseType,
                    nameof(FX_Effect.Play),
                    new[]
                    {
                        typeof(FX_Trigger),
                        typeof(UnityEngine.Vector3),
                        typeof(UnityEngine.Quaternion)
                    });
            }
        }

        [HarmonyPrefix]
        private static bool Prefix(FX_EffectBase_Poolable __instance)
        {
            // Only effects whose pool is the tracer pool, compared by native Pointer, are
            // intercepted, and only while a native fire is active.
            if (!Runtime.VelmeliaHeavyWeaponRuntime.IsNativeFireActive ||
                __instance.m_pool == null ||
                Gear.BulletWeapon.s_tracerPool == null ||
                __instance.m_pool.Pointer != Gear.BulletWeapon.s_tracerPool.Pointer)
            {
                return true;
            }

            // Returned to the pool before the original is skipped, so the pooled effect is not
            // left checked out.
            __instance.ReturnToPool();
            return false;
        }
    }
}
