/*
 * Hooks game methods for bullet weapons, shotguns, melee, scanners, sentries, foam, mines,
 * barriers, revives, crouching and the flashlight, and forwards each call to the mod's runtime
 * classes. Almost every patch first checks a feature gate, either KrpFeatureGate.IsEnabled or a
 * RogueFeatureFlags group, and returns straight away when it is off. When the gate passes, the
 * runtime call sits inside a try/catch or the Safe helper, so any exception is logged and never
 * reaches game code. Prefixes that return false stop the game's own method from running. Several
 * prefix and postfix pairs pass a value from one to the other through Harmony's __state parameter.
 */
using System;
using ChainedPuzzles;
using Enemies;
using Gear;
using GameData;
using Globals;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Effects;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.Runtime.Dash;
using Player;
using UnityEngine;

namespace QualeTra.Patches;

/// <summary>
/// With no target on the class attribute, Harmony's PatchAll uses the target named on each method's
/// own HarmonyPatch attribute, so every public method here is applied separately.
/// </summary>
[HarmonyPatch]
public static class RogueRunModifierPatches
{
    /// <summary>
    /// Returning false from this prefix stops BulletWeapon.Fire from running, which is how shots
    /// are blocked. Returning true lets the game fire as usual.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BulletWeapon), "Fire")]
    public static bool BulletWeapon_Fire_Prefix(BulletWeapon __instance)
    {
        // With the gate off the prefix does nothing and lets the game run its own Fire.
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        // allow starts as true, so an exception thrown anywhere inside Safe leaves the shot
        // permitted. It is changed only after a block check has actually returned true.
        var allow = true;
        Safe(() =>
        {
            // Forbidden Agitation is checked before Dash. When both would block, only the
            // Forbidden Agitation message is logged, because of the early return.
            if (RogueForbiddenAgitationRuntime.ShouldBlockShooting(__instance?.Owner))
            {
                allow = false;
                // The key string is the same one the shotgun prefix uses, so bullet-weapon and
                // shotgun blocks share one rate limiter, spaced by the 0.5 interval.
                RogueLogger.InfoRateLimited(
                    "ForbiddenAgitationBlockShooting",
                    "[ForbiddenAgitation] Blocked weapon fire while active.",
                    0.5f);
                // The return only leaves the lambda. The prefix then returns allow, which is false
                // at this point.
                return;
            }

            if (RogueDashRuntime.ShouldBlockShooting(__instance?.Owner))
            {
                allow = false;
                RogueLogger.InfoRateLimited("DashBlockShooting", "[Dash] Blocked weapon fire during Dash.", 0.5f);
                return;
            }

            // The cache, the fire hook and the heavy-weapon hook are reached only when neither
            // block applies. A blocked shot records nothing here.
            RogueGameplayRuntime.CacheFiringBulletWeapon(__instance);
            // false marks the plain bullet-weapon path. The shotgun prefix passes true for the
            // same call.
            RogueGameplayRuntime.OnBulletWeaponFire(__instance, false);
            VelmeliaHeavyWeaponEffect.OnBulletWeaponFire(__instance);
        });

        return allow;
    }

    /// <summary>
    /// Harmony runs postfixes even when a prefix skipped the original. These two calls therefore
    /// also happen after a shot the prefix blocked.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeapon), "Fire")]
    public static void BulletWeapon_Fire_Postfix(BulletWeapon __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // Each call has its own Safe wrapper, so a failure in the heavy-weapon hook does not stop
        // the cached weapon from being cleared.
        Safe(() => VelmeliaHeavyWeaponEffect.OnBulletWeaponFired(__instance));
        // `__instance is Shotgun` passes true when the BulletWeapon being patched is really a
        // shotgun, which matches the flag the shotgun postfix always sends.
        Safe(() => RogueGameplayRuntime.ClearFiringBulletWeapon(__instance, __instance is Shotgun));
    }

    /// <summary>
    /// Mirrors the BulletWeapon prefix for Shotgun.Fire, with the same two block checks in the same
    /// order. It differs only in its log text and in passing true as the shotgun flag.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Shotgun), "Fire")]
    public static bool Shotgun_Fire_Prefix(Shotgun __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        var allow = true;
        Safe(() =>
        {
            if (RogueForbiddenAgitationRuntime.ShouldBlockShooting(__instance?.Owner))
            {
                allow = false;
                RogueLogger.InfoRateLimited(
                    "ForbiddenAgitationBlockShooting",
                    "[ForbiddenAgitation] Blocked shotgun fire while active.",
                    0.5f);
                return;
            }

            if (RogueDashRuntime.ShouldBlockShooting(__instance?.Owner))
            {
                allow = false;
                RogueLogger.InfoRateLimited("DashBlockShooting", "[Dash] Blocked shotgun fire during Dash.", 0.5f);
                return;
            }

            // As in the bullet-weapon prefix, caching happens only for allowed shots. The matching
            // clear is in Shotgun_Fire_Postfix.
            RogueGameplayRuntime.CacheFiringBulletWeapon(__instance);
            RogueGameplayRuntime.OnBulletWeaponFire(__instance, true);
            VelmeliaHeavyWeaponEffect.OnBulletWeaponFire(__instance);
        });

        return allow;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Shotgun), "Fire")]
    public static void Shotgun_Fire_Postfix(Shotgun __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => VelmeliaHeavyWeaponEffect.OnBulletWeaponFired(__instance));
        // Always true here, since this postfix is bound only to Shotgun.Fire.
        Safe(() => RogueGameplayRuntime.ClearFiringBulletWeapon(__instance, true));
    }

    /// <summary>
    /// Runs after every BulletWeapon.Update and is gated only by the WeaponEffects flag group, not
    /// by KrpFeatureGate.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeapon), "Update")]
    public static void BulletWeapon_Update_Postfix(BulletWeapon __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.WeaponEffects))
        {
            return;
        }

        // Called once per update, so reload-state tracking sees the weapon each frame while the
        // flag group is active.
        Safe(() => RogueGameplayRuntime.OnBulletWeaponReloadState(__instance));
    }

    /// <summary>
    /// Uses two gates in turn. The heavy-weapon wield hook needs only KrpFeatureGate, while the
    /// general wield hook also needs the WeaponEffects group.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeapon), "OnWield")]
    public static void BulletWeapon_OnWield_Postfix(BulletWeapon __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => VelmeliaHeavyWeaponEffect.OnBulletWeaponWield(__instance));

        // When KrpFeatureGate is on but WeaponEffects is not, the heavy-weapon hook has already
        // run and only the general hook is skipped.
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.WeaponEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnBulletWeaponWield(__instance));
    }

    /// <summary>
    /// Same two-step gating as the wield postfix, so heavy-weapon unwield tracking does not depend
    /// on the WeaponEffects group.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeapon), "OnUnWield")]
    public static void BulletWeapon_OnUnWield_Postfix(BulletWeapon __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => VelmeliaHeavyWeaponEffect.OnBulletWeaponUnwield(__instance));

        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.WeaponEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnBulletWeaponUnwield(__instance));
    }

    /// <summary>
    /// Can stop the game from resetting local ammo storage. The full argument from the original
    /// call is passed on so the runtime can decide per kind of reset.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerBackpackManager), "ResetLocalAmmoStorage")]
    public static bool PlayerBackpackManager_ResetLocalAmmoStorage_Prefix(bool full)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        var runOriginal = true;
        // runOriginal is the negation of the block check. If that check throws, runOriginal keeps
        // its starting value of true and the reset goes ahead.
        Safe(() => runOriginal = !VelmeliaHeavyWeaponEffect.ShouldBlockLocalAmmoStorageReset(full));
        return runOriginal;
    }

    /// <summary>
    /// Patches the ReloadTime property getter (get_ReloadTime), so every read of the reload time
    /// goes through this postfix and returns the value written to __result.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeapon), "get_ReloadTime")]
    public static void BulletWeapon_ReloadTime_Postfix(BulletWeapon __instance, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The game's computed time is handed to the runtime and replaced by whatever it
            // returns. If the call throws, __result keeps the game's value and the error is
            // logged.
            __result = RogueGameplayRuntime.ModifyReloadTime(__instance.Owner, __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue reload-time patch failed.", ex);
        }
    }

    /// <summary>
    /// Begins a mobile-fire scope around BulletWeaponArchetype.Update. The state it returns reaches
    /// the matching postfix through __state, because both methods are in this class and patch the
    /// same target.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BulletWeaponArchetype), "Update")]
    public static void BulletWeaponArchetype_Update_Prefix(
        BulletWeaponArchetype __instance,
        ref RogueMobileFireActionState __state)
    {
        // The postfix tests the same two conditions, so EndMobileFireAction normally runs only
        // when this prefix attempted TryBegin. If the prefix throws, __state keeps its default
        // value and the postfix ends with that.
        if (!KrpFeatureGate.IsEnabled || !RogueGameplayRuntime.MobileFireActive)
        {
            return;
        }

        try
        {
            __state = RogueGameplayRuntime.TryBeginMobileFireActionState(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire archetype-update prefix failed.", ex);
        }
    }

    /// <summary>
    /// Closes the scope opened by the archetype-update prefix, after the game's Update has run with
    /// whatever the begin call changed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BulletWeaponArchetype), "Update")]
    public static void BulletWeaponArchetype_Update_Postfix(RogueMobileFireActionState __state)
    {
        if (!KrpFeatureGate.IsEnabled || !RogueGameplayRuntime.MobileFireActive)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.EndMobileFireAction(__state);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire archetype-update postfix failed.", ex);
        }
    }

    /// <summary>
    /// The state is nullable, so it stays null when the gate, MobileFireActive or
    /// MobileFireAllowReloadWhileRunning is false and the prefix returns early.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerInventoryBase), "CanReloadCurrent")]
    public static void PlayerInventoryBase_CanReloadCurrent_Prefix(
        PlayerInventoryBase __instance,
        ref RogueMobileFireActionState? __state)
    {
        // All three conditions must hold: the feature gate, mobile fire being active, and
        // reload-while-running being allowed. Any one of them false leaves CanReloadCurrent
        // untouched.
        if (!KrpFeatureGate.IsEnabled ||
            !RogueGameplayRuntime.MobileFireActive ||
            !RogueGameplayRuntime.MobileFireAllowReloadWhileRunning)
        {
            return;
        }

        try
        {
            // Gives the runtime the inventory being checked before the game evaluates
            // CanReloadCurrent, so the begin call's effect applies during that check.
            __state = RogueGameplayRuntime.TryBeginMobileFireReloadCheck(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire reload-check prefix failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerInventoryBase), "CanReloadCurrent")]
    public static void PlayerInventoryBase_CanReloadCurrent_Postfix(RogueMobileFireActionState? __state)
    {
        // The postfix checks only the feature gate. When the prefix returned early it receives a
        // null state, and EndMobileFireAction is called with its default anyway.
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.EndMobileFireAction(__state.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire reload-check postfix failed.", ex);
        }
    }

    /// <summary>
    /// Unlike the other mobile-fire prefixes, this checks only KrpFeatureGate, so the runtime's
    /// TryBegin call decides on every run FixedUpdate whether any run-speed change applies.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PLOC_Run), "FixedUpdate")]
    public static void PLOC_Run_FixedUpdate_Prefix(PLOC_Run __instance, ref RogueMobileFireRunSpeedState __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // On an exception __state stays at its default, and the postfix passes that default to
            // EndMobileFireRunFixedUpdate together with the run state instance.
            __state = RogueGameplayRuntime.TryBeginMobileFireRunFixedUpdate(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Run speed modifier prefix failed.", ex);
        }
    }

    /// <summary>
    /// Receives both the run state and the value saved by the prefix, so the end call can work on
    /// the same PLOC_Run the prefix saw.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PLOC_Run), "FixedUpdate")]
    public static void PLOC_Run_FixedUpdate_Postfix(PLOC_Run __instance, RogueMobileFireRunSpeedState __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.EndMobileFireRunFixedUpdate(__instance, __state);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Run speed modifier postfix failed.", ex);
        }
    }

    /// <summary>
    /// Opens a reload scope around PLOC_Stand.Update under the same three conditions as the
    /// CanReloadCurrent prefix.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PLOC_Stand), "Update")]
    public static void PLOC_Stand_Update_Prefix(PLOC_Stand __instance, ref RogueMobileFireReloadState __state)
    {
        if (!KrpFeatureGate.IsEnabled ||
            !RogueGameplayRuntime.MobileFireActive ||
            !RogueGameplayRuntime.MobileFireAllowReloadWhileRunning)
        {
            return;
        }

        try
        {
            // The state type here is RogueMobileFireReloadState, not the action state, and it is
            // closed by EndMobileFireStandUpdate rather than EndMobileFireAction.
            __state = RogueGameplayRuntime.TryBeginMobileFireStandUpdate(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire stand-reload prefix failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PLOC_Stand), "Update")]
    public static void PLOC_Stand_Update_Postfix(RogueMobileFireReloadState __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // This can receive the default state when the prefix's conditions were not met.
            RogueGameplayRuntime.EndMobileFireStandUpdate(__state);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire stand-reload postfix failed.", ex);
        }
    }

    /// <summary>
    /// Forwards the first-person holder's run-start event to the runtime whenever the feature gate
    /// is on, with no mobile-fire condition tested here.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FirstPersonItemHolder), "OnRunStart")]
    public static void FirstPersonItemHolder_OnRunStart_Postfix(FirstPersonItemHolder __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnMobileFireRunStart(__instance));
    }

    /// <summary>
    /// Needs both the feature gate and the WeaponEffects group. The runtime then maintains the
    /// holder's state once per frame after the game's own Update.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FirstPersonItemHolder), "Update")]
    public static void FirstPersonItemHolder_Update_Postfix(FirstPersonItemHolder __instance)
    {
        if (!KrpFeatureGate.IsEnabled || !RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.WeaponEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.MaintainFirstPersonItemHolderState(__instance));
    }

    /// <summary>
    /// Opens a scope around aim input. This pair depends on MobileFireAllowAimWhileRunning rather
    /// than the reload permission the other mobile-fire prefixes check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FirstPersonItemHolder), "UpdateAimInput")]
    public static void FirstPersonItemHolder_UpdateAimInput_Prefix(
        FirstPersonItemHolder __instance,
        ref RogueMobileFireActionState? __state)
    {
        if (!KrpFeatureGate.IsEnabled ||
            !RogueGameplayRuntime.MobileFireActive ||
            !RogueGameplayRuntime.MobileFireAllowAimWhileRunning)
        {
            return;
        }

        try
        {
            __state = RogueGameplayRuntime.TryBeginMobileFireAimInput(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire aim-input prefix failed.", ex);
        }
    }

    /// <summary>
    /// Does two separate jobs: it closes the mobile-fire aim scope, then keeps the Blind Justice
    /// aim block in place. Each has its own try/catch.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FirstPersonItemHolder), "UpdateAimInput")]
    public static void FirstPersonItemHolder_UpdateAimInput_Postfix(
        FirstPersonItemHolder __instance,
        RogueMobileFireActionState? __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Runs whenever the gate is on, using the default state when the prefix skipped
            // TryBegin.
            RogueGameplayRuntime.EndMobileFireAction(__state.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire aim-input postfix failed.", ex);
        }

        // Blind Justice is checked on its own and does not depend on mobile fire. Its block is
        // applied after the game's aim input has run, so it acts on the result of this frame's
        // input.
        if (!RogueBlindJusticeRuntime.Active)
        {
            return;
        }

        try
        {
            RogueBlindJusticeRuntime.MaintainAimBlock(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue blind justice aim-input patch failed.", ex);
        }
    }

    /// <summary>
    /// Wraps the reload animation trigger in the same action-state scope as the other reload hooks,
    /// keyed to the player who owns the item.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemEquippable), "TryTriggerReloadAnimationSequence")]
    public static void ItemEquippable_TryTriggerReloadAnimationSequence_Prefix(
        ItemEquippable __instance,
        ref RogueMobileFireActionState? __state)
    {
        if (!KrpFeatureGate.IsEnabled ||
            !RogueGameplayRuntime.MobileFireActive ||
            !RogueGameplayRuntime.MobileFireAllowReloadWhileRunning)
        {
            return;
        }

        try
        {
            // The owner is found through FPItemHolder.m_owner with null-conditional access. A null
            // instance or holder passes null to TryBeginMobileFireActionState, whose handling of
            // that decides the result.
            __state = RogueGameplayRuntime.TryBeginMobileFireActionState(__instance?.FPItemHolder?.m_owner);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire reload prefix failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemEquippable), "TryTriggerReloadAnimationSequence")]
    public static void ItemEquippable_TryTriggerReloadAnimationSequence_Postfix(RogueMobileFireActionState? __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Closes the scope using the saved state, or the default when the prefix returned
            // early or threw.
            RogueGameplayRuntime.EndMobileFireAction(__state.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Mobile fire reload postfix failed.", ex);
        }
    }

    /// <summary>
    /// Patches the MeleeSpeedModifier getter, so the changed value is what the melee weapon reads
    /// whenever it asks for its speed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), "get_MeleeSpeedModifier")]
    public static void MeleeWeapon_SpeedModifier_Postfix(MeleeWeaponFirstPerson __instance, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // Only the charge-up and power-attack states are scaled. In any other state the game's
            // modifier is returned unchanged.
            if (__instance.CurrentStateName is eMeleeWeaponState.ChargeUp or eMeleeWeaponState.PowerAttack)
            {
                // Multiplies rather than replaces. For example, a game value of 1.0 with a
                // multiplier of 1.5 gives 1.5, and a multiplier of 1 leaves the speed as it was.
                __result *= RogueGameplayRuntime.GetColdBladeMeleeSpeedMultiplier(__instance.Owner);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue melee-speed patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), "Update")]
    public static void MeleeWeapon_Update_Postfix(MeleeWeaponFirstPerson __instance)
    {
        // Has no KrpFeatureGate check. It continues when the MeleeEffects group is active, or when
        // the weapon is a backup weapon even with that group off.
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.MeleeEffects) &&
            !VelmeliaBackupMeleeRuntime.IsBackupWeapon(__instance))
        {
            return;
        }

        // Runs after the game's Update, so the timers the runtime speeds up have already been
        // advanced once by the game this frame.
        Safe(() => RogueGameplayRuntime.AccelerateRapidExecutionWeaponTimers(__instance));
    }

    /// <summary>
    /// Adjusts charge-up progress each frame, after the game's own charge-up Update has run, while
    /// the MeleeEffects group is active.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MWS_ChargeUp), "Update")]
    public static void MeleeCharge_Update_Postfix(MWS_ChargeUp __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.MeleeEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.AccelerateRapidExecutionCharge(__instance));
    }

    /// <summary>
    /// Reports the release of a melee charge once the game has handled it, so the runtime sees the
    /// final charge state.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MWS_ChargeUp), "OnChargeupRelease")]
    public static void MeleeCharge_OnChargeupRelease_Postfix(MWS_ChargeUp __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.MeleeEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnMeleeChargeReleased(__instance));
    }

    /// <summary>
    /// Runs when a heavy attack state is entered, after the game's Enter logic.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MWS_AttackHeavy), "Enter")]
    public static void MeleeHeavyAttack_Enter_Postfix(MWS_AttackHeavy __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.MeleeEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnMeleeHeavyAttackStarted(__instance));
    }

    /// <summary>
    /// data is nullable, and the runtime receives it as it is along with the push flag. The gate
    /// matches MeleeWeapon_Update_Postfix, so backup weapons are reported even with MeleeEffects
    /// off.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), "DoAttackDamage")]
    public static void MeleeWeapon_DoAttackDamage_Postfix(
        MeleeWeaponFirstPerson __instance,
        MeleeWeaponDamageData? data,
        bool isPush)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.MeleeEffects) &&
            !VelmeliaBackupMeleeRuntime.IsBackupWeapon(__instance))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnMeleeWeaponAttackDamage(__instance, data, isPush));
    }

    /// <summary>
    /// Both scanner hooks depend on the ScanEffects group and run after the game's per-frame
    /// Update.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyScanner), "Update")]
    public static void EnemyScanner_Update_Postfix(EnemyScanner __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.ScanEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnEnemyScannerUpdated(__instance));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CP_Bioscan_Core), "Update")]
    public static void Bioscan_Update_Postfix(CP_Bioscan_Core __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.ScanEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnBioscanUpdated(__instance));
    }

    /// <summary>
    /// Runs after the sentry's own detection pass, so the runtime can act on the targets the game
    /// has just chosen.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SentryGunInstance_Detection), "UpdateDetection")]
    public static void SentryDetection_Update_Postfix(SentryGunInstance_Detection __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.SentryEffects))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnSentryDetectionUpdate(__instance));
    }

    /// <summary>
    /// The runtime changes the bullet cost in place through ref. If it throws, the game's computed
    /// cost is kept.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SentryGunInstance), "CalcCostOfBullet")]
    public static void Sentry_CalcCostOfBullet_Postfix(SentryGunInstance __instance, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.ModifySentryBulletCost(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry ammo-cost patch failed.", ex);
        }
    }

    /// <summary>
    /// Priority.First places this prefix ahead of other prefixes on UpdateFireMaster that have a
    /// lower priority. A true result from ShouldSuppressNativeSentryFire skips the game's
    /// master-side firing update.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "UpdateFireMaster")]
    public static bool Sentry_UpdateFireMaster_Prefix(SentryGunInstance_Firing_Bullets __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.ShouldSuppressNativeSentryFire(__instance);
        }
        catch (Exception ex)
        {
            // A failed check returns true, so the game's sentry firing continues rather than being
            // silenced.
            RogueLogger.Error("Rogue sentry master fire suppression patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Same suppression as the master prefix, applied to the client-side firing update.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "UpdateFireClient")]
    public static bool Sentry_UpdateFireClient_Prefix(SentryGunInstance_Firing_Bullets __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.ShouldSuppressNativeSentryFire(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry client fire suppression patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// __state records whether this shot was suppressed, so the postfix can tell a skipped
    /// FireBullet from a real one.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "FireBullet")]
    public static bool Sentry_FireBullet_Prefix(SentryGunInstance_Firing_Bullets __instance, ref bool __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            // Sets __state on every path, so the postfix reads false whenever the original was
            // allowed to run.
            __state = false;
            return true;
        }

        try
        {
            __state = ToolCardRuntime.ShouldSuppressNativeSentryFire(__instance);
            return !__state;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry fire suppression patch failed.", ex);
            // After an exception the shot is treated as not suppressed, which lets both the game's
            // FireBullet and the postfix's bullet-fired hook run.
            __state = false;
            return true;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "FireBullet")]
    public static void Sentry_FireBullet_Postfix(SentryGunInstance_Firing_Bullets __instance, bool __state)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }
        // Harmony still runs this postfix when the prefix skipped FireBullet. This check keeps
        // suppressed shots from reaching OnNativeSentryBulletFired, so only bullets the game
        // actually fired are reported.
        if (__state)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnNativeSentryBulletFired(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry bullet fired patch failed.", ex);
        }
    }

    /// <summary>
    /// Harmony binds owner by name to the original method's argument. The runtime scales the damage
    /// the data block returns for that player's sentry.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ArchetypeDataBlock), "GetSentryDamage")]
    public static void ArchetypeDataBlock_GetSentryDamage_Postfix(PlayerAgent owner, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.ModifySentryDamage(owner, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Like the damage postfix, this changes the shot delay returned for the owner's sentry in
    /// place.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ArchetypeDataBlock), "GetSentryShotDelay")]
    public static void ArchetypeDataBlock_GetSentryShotDelay_Postfix(PlayerAgent owner, ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.ModifySentryShotDelay(owner, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue sentry shot-delay patch failed.", ex);
        }
    }

    /// <summary>
    /// Changes the glue-on-door packet before the game's DoSpawnGlueOnDoor uses it, because data is
    /// passed by ref.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ProjectileManager), "DoSpawnGlueOnDoor")]
    public static void ProjectileManager_DoSpawnGlueOnDoor_Prefix(ref ProjectileManager.pSpawnGlueOnDoor data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.ModifyGlueOnDoorPacket(ref data);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue glue-on-door patch failed.", ex);
        }
    }

    /// <summary>
    /// Changes the glue volume an enemy receives before the game adds it to its total. The postfix
    /// on the same method then reacts to the updated total.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), "AddToTotalGlueVolume")]
    public static void EnemyDamageBase_AddToTotalGlueVolume_Prefix(
        Dam_EnemyDamageBase __instance,
        GlueGunProjectile proj,
        ref GlueVolumeDesc volume)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.ModifyEnemyGlueVolume(__instance, proj, ref volume);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue enemy glue-volume patch failed.", ex);
        }
    }

    /// <summary>
    /// Runs after the glue gun's own Setup, so the runtime sees a fully set up launcher.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GlueGun), "Setup")]
    public static void GlueGun_Setup_Postfix(GlueGun __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnGlueGunSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue C-Foam launcher setup patch failed.", ex);
        }
    }

    /// <summary>
    /// The shot count the game returns can be raised or lowered in place by the runtime.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GlueGun), "GetShotCount")]
    public static void GlueGun_GetShotCount_Postfix(GlueGun __instance, ref int __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.ModifyGlueGunShotCount(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue glue shot-count patch failed.", ex);
        }
    }

    /// <summary>
    /// Changes the ammo delta before the game applies it to the pack. The two discounts act in
    /// sequence on the same value.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), "UpdateAmmoInPack")]
    public static void PlayerAmmoStorage_UpdateAmmoInPack_Prefix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        ref float delta)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The foam discount runs first, so the profession discount below scales an already
            // adjusted value.
            ToolCardRuntime.DiscountUltimateFoamAmmoSpend(__instance, ammoType, ref delta);
            // delta < 0 limits the discount to spending, so refills and other positive changes
            // pass unchanged. For example, a spend of -10 becomes -7. If the foam discount had
            // already made it -5, the result would be -3.5.
            if (RogueProfessionRuntime.ShouldDiscountAmmo(__instance, ammoType) && delta < 0f)
            {
                delta *= 0.7f;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue ultimate foam ammo-spend patch failed.", ex);
        }
    }

    /// <summary>
    /// The third-slot refill and the heavy-weapon refill hooks each have their own try/catch, so
    /// one failing does not stop the other.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), "UpdateAmmoInPack")]
    public static void PlayerAmmoStorage_UpdateAmmoInPack_Postfix(PlayerAmmoStorage __instance, AmmoType ammoType, float delta)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            VelmeliaThirdGunSlotRuntime.OnAmmoAdded(__instance, ammoType, delta);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Third gun slot ammo refill patch failed.", ex);
        }

        try
        {
            VelmeliaHeavyWeaponEffect.OnAmmoAdded(__instance, ammoType, delta);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Velmelia heavy weapon ammo refill patch failed.", ex);
        }
    }

    /// <summary>
    /// The bullet-count path gets only the foam discount, with no profession discount, and the
    /// count stays an int.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), "UpdateBulletsInPack")]
    public static void PlayerAmmoStorage_UpdateBulletsInPack_Prefix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        ref int bulletCount)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.DiscountUltimateFoamBulletSpend(__instance, ammoType, ref bulletCount);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue ultimate foam bullet-spend patch failed.", ex);
        }
    }

    /// <summary>
    /// Stores the projectile's owner before the protection check, so the owner is recorded even
    /// when the original trigger handling runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GlueGunProjectile), "OnTriggerEnter")]
    public static bool GlueGunProjectile_OnTriggerEnter_Prefix(GlueGunProjectile __instance, Collider coll)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            ToolCardRuntime.RememberFoamProjectileOwner(__instance);
            // A true result from TryApplyNanoProtection means the hit was handled here, and the
            // game's trigger logic is skipped. A false result lets it run.
            return !ToolCardRuntime.TryApplyNanoProtection(__instance, coll);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue friendly foam patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Same pattern as the trigger prefix. The ray hit point is also passed so protection can be
    /// applied where the projectile struck.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GlueGunProjectile), "OnProjectileCollision")]
    public static bool GlueGunProjectile_OnProjectileCollision_Prefix(
        GlueGunProjectile __instance,
        Vector3 rayHitPoint,
        Collider rayHitCollider)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            ToolCardRuntime.RememberFoamProjectileOwner(__instance);
            return !ToolCardRuntime.TryApplyNanoProtection(__instance, rayHitCollider, rayHitPoint);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue friendly foam collision patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// The landing path uses the same check as a collision. The hit normal is received but not
    /// passed to the runtime.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GlueGunProjectile), "OnProjectileLanded")]
    public static bool GlueGunProjectile_OnProjectileLanded_Prefix(
        GlueGunProjectile __instance,
        Vector3 rayHitPoint,
        Collider rayHitCollider,
        Vector3 rayHitNormal)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            ToolCardRuntime.RememberFoamProjectileOwner(__instance);
            return !ToolCardRuntime.TryApplyNanoProtection(__instance, rayHitCollider, rayHitPoint);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue friendly foam landing patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Runs after an ammo type is set up. The profession hook runs first, then the tool-card hook,
    /// each with its own try/catch.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAmmoStorage), "SetupAmmoType")]
    public static void PlayerAmmoStorage_SetupAmmoType_Postfix(PlayerAmmoStorage __instance, AmmoType type)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueToolProfessionRuntime.OnAmmoStorageSetup(__instance, type);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue tool profession ammo-cost patch failed.", ex);
        }

        try
        {
            ToolCardRuntime.OnAmmoStorageSetup(__instance, type);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue foam ammo-cap patch failed.", ex);
        }
    }

    /// <summary>
    /// Gated by the FoamEffects group, whereas the prefix on this method uses KrpFeatureGate. A
    /// volume can therefore be changed without the glue update hook running.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), "AddToTotalGlueVolume")]
    public static void EnemyDamageBase_AddToTotalGlueVolume_Postfix(Dam_EnemyDamageBase __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.FoamEffects))
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.OnEnemyGlueVolumeUpdated(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue enemy glue-fade runtime patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ES_StuckInGlue), "Update")]
    public static void EnemyStuckInGlue_Update_Postfix(ES_StuckInGlue __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.FoamEffects))
        {
            return;
        }

        // The same extend call is made from Update, Enter and SyncEnter. The string tells the
        // runtime which path triggered it.
        Safe(() => RogueGameplayRuntime.ExtendStrongGlueState(__instance, "stuck-update"));
    }

    /// <summary>
    /// Enter and SyncEnter need only KrpFeatureGate, unlike the Update postfix, which also needs
    /// the FoamEffects group.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ES_StuckInGlue), "Enter")]
    public static void EnemyStuckInGlue_Enter_Postfix(ES_StuckInGlue __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.ExtendStrongGlueState(__instance, "stuck-enter"));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ES_StuckInGlue), "SyncEnter")]
    public static void EnemyStuckInGlue_SyncEnter_Postfix(ES_StuckInGlue __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.ExtendStrongGlueState(__instance, "stuck-sync-enter"));
    }

    /// <summary>
    /// Runs after the first-person mine deployer's Setup so the runtime can attach its state to
    /// that deployer.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "Setup")]
    public static void MineDeployer_Setup_Postfix(MineDeployerFirstPerson __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnMineDeployerSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine deployer setup patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "OnUnWield")]
    public static void MineDeployer_OnUnWield_Postfix(MineDeployerFirstPerson __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnMineDeployerUnwield(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine deployer unwield patch failed.", ex);
        }
    }

    /// <summary>
    /// The runtime can change the game's placement answer, so a spot the game rejected as too far
    /// may be accepted.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "CheckCanPlace")]
    public static void MineDeployer_CheckCanPlace_Postfix(MineDeployerFirstPerson __instance, ref bool __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.ExtendMinePlacementRange(__instance, ref __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine placement-range patch failed.", ex);
        }
    }

    /// <summary>
    /// Runs before PlaceMine and pairs with the postfix below, so the runtime can compare its
    /// snapshot with the state after the mine is placed.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "PlaceMine")]
    public static void MineDeployer_PlaceMine_Prefix(MineDeployerFirstPerson __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.BeforeMinePlaced(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine placement snapshot patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "PlaceMine")]
    public static void MineDeployer_PlaceMine_Postfix(MineDeployerFirstPerson __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnMinePlaced(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine multi-placement patch failed.", ex);
        }
    }

    /// <summary>
    /// Passes the spawned synced item and the nullable source agent to the runtime once the game
    /// has spawned the sticky mine.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerFirstPerson), "OnStickyMineSpawned")]
    public static void MineDeployer_OnStickyMineSpawned_Postfix(
        MineDeployerFirstPerson __instance,
        ISyncedItem item,
        PlayerAgent? sourceAgent)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnStickyMineSpawned(__instance, item, sourceAgent);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine spawned rotation patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerInstance), "Setup")]
    public static void MineInstance_Setup_Postfix(MineDeployerInstance __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnMineInstanceSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine instance setup patch failed.", ex);
        }
    }

    /// <summary>
    /// Local PickUp and SyncedPickup both use ShouldBlockMinePickup, so a block applies on both
    /// paths. allow stays true when the check throws.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineDeployerInstance), "PickUp")]
    public static bool MineInstance_PickUp_Prefix(MineDeployerInstance __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        var allow = true;
        try
        {
            allow = !ToolCardRuntime.ShouldBlockMinePickup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine pickup block patch failed.", ex);
        }

        return allow;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineDeployerInstance), "SyncedPickup")]
    public static bool MineInstance_SyncedPickup_Prefix(MineDeployerInstance __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        var allow = true;
        try
        {
            allow = !ToolCardRuntime.ShouldBlockMinePickup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine synced pickup block patch failed.", ex);
        }

        return allow;
    }

    /// <summary>
    /// Runs for every Interact_Timed, not only mines and barriers. The interaction is refused only
    /// when one of the two runtime checks claims this instance.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Interact_Timed), "PlayerCanInteract")]
    public static bool MinePickupInteract_PlayerCanInteract_Prefix(Interact_Timed __instance, ref bool __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        try
        {
            if (ToolCardRuntime.ShouldBlockBarrierPickupInteraction(__instance))
            {
                // Setting __result to false and returning false skips the game's check, so the
                // caller sees false. The barrier check runs before the mine check.
                __result = false;
                return false;
            }

            if (ToolCardRuntime.ShouldBlockMinePickupInteraction(__instance))
            {
                __result = false;
                return false;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine pickup interaction block patch failed.", ex);
        }

        // When neither check claims the interaction, or a check throws, the game's own
        // PlayerCanInteract decides.
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Explosive), "Setup")]
    public static void MineDetonator_Setup_Postfix(MineDeployerInstance_Detonate_Explosive __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnMineDetonatorSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine detonator setup patch failed.", ex);
        }
    }

    /// <summary>
    /// Widens or narrows the detection range by ref before the game uses it. OnMineDetonate is
    /// called after the change, so it receives the adjusted range.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Explosive), "TriggerDetonate")]
    public static void MineDetonator_TriggerDetonate_Prefix(
        MineDeployerInstance_Detonate_Explosive __instance,
        ref float detectionRange)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.ModifyMineDetectionRange(__instance, ref detectionRange);
            ToolCardRuntime.OnMineDetonate(__instance, detectionRange);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine detonation patch failed.", ex);
        }
    }

    /// <summary>
    /// Runs after the laser mine's detection update, so the runtime's fan detection is added on top
    /// of the game's result for that frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineDeployerInstance_Detect_Laser), "UpdateDetection")]
    public static void MineDetectLaser_UpdateDetection_Postfix(
        MineDeployerInstance_Detect_Laser __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            ToolCardRuntime.UpdateMinePrecisionFanDetection(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue mine fan detection patch failed.", ex);
        }
    }

    /// <summary>
    /// Every barrier hook is gated only by the BarrierEffects group, with no KrpFeatureGate check.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierFirstPerson), "Setup")]
    public static void BarrierFirstPerson_Setup_Postfix(BarrierFirstPerson __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierFirstPersonSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier first-person setup patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierFirstPerson), "OnGearSpawnComplete")]
    public static void BarrierFirstPerson_OnGearSpawnComplete_Postfix(BarrierFirstPerson __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            // The string names the event that made the visual ready. The wield postfix calls the
            // same method with "wield".
            ToolCardRuntime.OnBarrierFirstPersonVisualReady(__instance, "gear spawn complete");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier first-person gear-spawn visual patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierFirstPerson), "OnWield")]
    public static void BarrierFirstPerson_OnWield_Postfix(BarrierFirstPerson __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierFirstPersonVisualReady(__instance, "wield");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier first-person wield visual patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierFirstPerson), "OnBarrierSpawned")]
    public static void BarrierFirstPerson_OnBarrierSpawned_Postfix(
        BarrierFirstPerson __instance,
        ISyncedItem item,
        PlayerAgent? sourceAgent)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierSpawned(__instance, item, sourceAgent);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier spawned patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierInstance), "Setup")]
    public static void BarrierInstance_Setup_Postfix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierInstanceSetup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier instance setup patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierInstance), "OnSpawn")]
    public static void BarrierInstance_OnSpawn_Postfix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierInstanceSpawn(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier instance spawn patch failed.", ex);
        }
    }

    /// <summary>
    /// A true result from TryHandleEngineeringMiracleBarrierNativeDamage skips the game's
    /// ApplyDamage. The postfix below still runs afterwards, because Harmony calls postfixes even
    /// for skipped originals.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrierInstance), "ApplyDamage")]
    public static bool BarrierInstance_ApplyDamage_Prefix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.TryHandleEngineeringMiracleBarrierNativeDamage(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier absolute-health patch failed.", ex);
            return true;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierInstance), "ApplyDamage")]
    public static void BarrierInstance_ApplyDamage_Postfix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            // Runs after every ApplyDamage call while the group is active, whether the game's
            // method ran or the prefix handled the damage.
            ToolCardRuntime.OnEngineeringMiracleBarrierDamaged(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier damage-state patch failed.", ex);
        }
    }

    /// <summary>
    /// OnDamageAction uses the same native-damage handler as ApplyDamage, so damage is intercepted
    /// on both entry points.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrierInstance), "OnDamageAction")]
    public static bool BarrierInstance_OnDamageAction_Prefix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.TryHandleEngineeringMiracleBarrierNativeDamage(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier damage-action absolute-health patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Intercepts at the damage component, using a separate handler that takes the BarrierDamage
    /// instance rather than the barrier itself.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrierDamage), "ProcessIncomingDamage")]
    public static bool BarrierDamage_ProcessIncomingDamage_Prefix(BarrierDamage __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.TryHandleEngineeringMiracleBarrierDamageComponent(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier damage-component absolute-health patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Only the synced pickup path is blocked here. Pickup interactions are refused separately in
    /// the Interact_Timed prefix.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrierInstance), "SyncedPickup")]
    public static bool BarrierInstance_SyncedPickup_Prefix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return true;
        }

        var allow = true;
        try
        {
            allow = !ToolCardRuntime.ShouldBlockBarrierPickup(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier synced pickup block patch failed.", ex);
        }

        return allow;
    }

    /// <summary>
    /// status is passed on so the runtime can refuse specific status changes. Returning false
    /// leaves the barrier in its current status.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrierInstance), "OnSyncStatusChanged")]
    public static bool BarrierInstance_OnSyncStatusChanged_Prefix(BarrierInstance __instance, eBarrierStatus status)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return true;
        }

        try
        {
            return !ToolCardRuntime.ShouldBlockEngineeringMiracleBarrierBrokenState(__instance, status);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier sync-status broken-state patch failed.", ex);
            return true;
        }
    }

    /// <summary>
    /// Refreshes the barrier's visuals after a status sync. This also happens when the prefix
    /// blocked the change, since Harmony still runs the postfix.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrierInstance), "OnSyncStatusChanged")]
    public static void BarrierInstance_OnSyncStatusChanged_Postfix(BarrierInstance __instance)
    {
        if (!RogueGameplayRuntime.HasRelevantFeatureActive(RogueFeatureFlags.BarrierEffects))
        {
            return;
        }

        try
        {
            ToolCardRuntime.OnBarrierInstanceVisualChanged(__instance, "sync status");
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue barrier sync-status visual patch failed.", ex);
        }
    }

    /// <summary>
    /// Runs after the revive interaction is set up, with the player being revived as owner.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Interact_Revive), "Setup")]
    public static void Revive_Setup_Postfix(Interact_Revive __instance, PlayerAgent owner)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnReviveSetup(__instance, owner));
    }

    /// <summary>
    /// ApplySpeedModifier's result is replaced by the runtime's value for the reviving player. On
    /// an exception the game's value is kept.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Interact_Revive), "ApplySpeedModifier")]
    public static void Revive_ApplySpeedModifier_Postfix(
        Interact_Revive __instance,
        PlayerAgent sourceAgent,
        ref float __result)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            __result = RogueGameplayRuntime.ModifyReviveSpeed(__instance, sourceAgent, __result);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue revive-speed patch failed.", ex);
        }
    }

    /// <summary>
    /// Blocks a revive while the source player is dashing. Unlike the fire prefixes, no other check
    /// is made and the runtime gets no other call here.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Interact_Revive), "TriggerInteractionAction")]
    public static bool Revive_TriggerInteractionAction_Prefix(Interact_Revive __instance, PlayerAgent source)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        var allow = true;
        Safe(() =>
        {
            if (RogueDashRuntime.ShouldBlockInteraction(source))
            {
                allow = false;
                RogueLogger.InfoRateLimited(
                    "DashBlockInteraction",
                    "[Dash] Blocked interaction during Dash.",
                    0.5f);
            }
        });

        return allow;
    }

    /// <summary>
    /// Harmony runs this postfix even when the prefix blocked the action, so OnReviveCompleted is
    /// also reached for a dash-blocked attempt.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Interact_Revive), "TriggerInteractionAction")]
    public static void Revive_TriggerInteractionAction_Postfix(Interact_Revive __instance, PlayerAgent source)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnReviveCompleted(__instance, source));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PLOC_Crouch), "Enter")]
    public static void Crouch_Enter_Postfix(PLOC_Crouch __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // Enter reports true and Exit reports false for the same owner, so the runtime can track
        // crouching from these two transitions alone.
        Safe(() => RogueGameplayRuntime.OnPlayerCrouchStateChanged(__instance.m_owner, true));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PLOC_Crouch), "Exit")]
    public static void Crouch_Exit_Postfix(PLOC_Crouch __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnPlayerCrouchStateChanged(__instance.m_owner, false));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemEquippable), "SetAttachedFlashlightEnabled")]
    public static void ItemEquippable_SetAttachedFlashlightEnabled_Postfix(ItemEquippable __instance, bool mode)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // mode is the flashlight state the game was asked to set, passed on after the game has
        // applied it.
        Safe(() => RogueGameplayRuntime.OnFlashlightStateChanged(__instance, mode));
    }

    /// <summary>
    /// Runs an action and logs any exception with a single shared message. Callers cannot tell
    /// afterwards whether the action failed, and any variable the action was meant to set keeps its
    /// last value.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue first phase gameplay patch failed.", ex);
        }
    }
}
