/*
 * Hooks the game's player healing and damage, supply handouts, enemy damage, spawn, attack, death
 * and enemy-tagging methods, and the item-throw method, through Harmony prefixes and postfixes,
 * and hands each event to the runtime classes. Every hook first checks KrpFeatureGate.IsEnabled
 * and does nothing when it is off; the tagging prefix then returns true so the game method still
 * runs. Prefixes with ref parameters let runtime code rewrite healing or damage values before the
 * game method reads them, and postfixes report the result afterwards. The healing hooks work in
 * pairs: the prefix calls PrepareNeuralOverclockHealthRegenLimit last, and the matching postfix
 * calls RestoreNeuralOverclockHealthRegenLimit in a finally block. Exceptions are caught and
 * logged, so a failing runtime call never stops the game method.
 */
using System;
using Agents;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Patches;

/// <summary>
/// Class-level HarmonyPatch lets the patch runner find every method below through its own
/// HarmonyPatch attributes.
/// </summary>
[HarmonyPatch]
public static class RogueGameplayPatches
{
    /// <summary>
    /// Runs after GiveHealth has applied the heal, and closes the prefix's regen-limit setup.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.GiveHealth))]
    public static void PlayerAgent_GiveHealth_Postfix(PlayerAgent __instance, PlayerAgent giverAgent, float amountRel)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // The inner finally runs before Safe's catch, so the regen limit is restored even when
        // OnGiveHealth throws; Safe then only logs.
        Safe(() =>
        {
            try
            {
                RogueGameplayRuntime.OnGiveHealth(__instance, giverAgent, amountRel);
            }
            finally
            {
                RogueGameplayRuntime.RestoreNeuralOverclockHealthRegenLimit();
            }
        });
    }

    /// <summary>
    /// Rewrites amountRel by ref before GiveHealth runs, so the game applies whatever amount the
    /// interceptors leave behind.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.GiveHealth))]
    public static void PlayerAgent_GiveHealth_Prefix(PlayerAgent __instance, PlayerAgent giverAgent, ref float amountRel)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // BeforePlayerHealthChanged is called first, before either interceptor has changed
            // amountRel.
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance);
            RogueGameplayRuntime.TryInterceptEtherealizationHealthPack(__instance, giverAgent, ref amountRel);
            RogueGameplayRuntime.TryInterceptChronicTherapy(__instance, giverAgent, ref amountRel);
            // Prepare comes last; its matching Restore is in the GiveHealth postfix, so the game
            // method runs between the two calls.
            RogueGameplayRuntime.PrepareNeuralOverclockHealthRegenLimit(__instance);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue health-give prefix patch failed.", ex);
            // If any step throws, the limit is restored here at once. A void prefix cannot skip
            // the original, so GiveHealth still runs with amountRel as it stood when the error
            // hit.
            RogueGameplayRuntime.RestoreNeuralOverclockHealthRegenLimit();
        }
    }

    /// <summary>
    /// Follows the same sequence as the GiveHealth prefix, but for the pAddHealthData path, and
    /// uses the damage base's Owner as the player.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveAddHealth))]
    public static void PlayerDamageBase_ReceiveAddHealth_Prefix(Dam_PlayerDamageBase __instance, ref pAddHealthData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance.Owner);
            RogueGameplayRuntime.TryInterceptEtherealizationAddHealth(__instance, ref data);
            RogueGameplayRuntime.TryInterceptChronicTherapyAddHealth(__instance, ref data);
            RogueGameplayRuntime.PrepareNeuralOverclockHealthRegenLimit(__instance.Owner);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue add-health prefix patch failed.", ex);
            RogueGameplayRuntime.RestoreNeuralOverclockHealthRegenLimit();
        }
    }

    /// <summary>
    /// Closes the ReceiveAddHealth pair: it rolls back, reports the added health, and always
    /// restores the regen limit.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveAddHealth))]
    public static void PlayerDamageBase_ReceiveAddHealth_Postfix(Dam_PlayerDamageBase __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() =>
        {
            try
            {
                // Rollback runs before OnPlayerHealthAdded, so the handler is called only after
                // any rollback has been applied.
                RogueGameplayRuntime.RollbackEtherealizationAddHealth(__instance);
                // The string tags which hook reported the heal.
                RogueGameplayRuntime.OnPlayerHealthAdded(__instance.Owner, "ReceiveAddHealth");
            }
            finally
            {
                RogueGameplayRuntime.RestoreNeuralOverclockHealthRegenLimit();
            }
        });
    }

    /// <summary>
    /// Reports the disinfection only after the game has applied it; the amount passed in is not
    /// changed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.GiveDisinfection))]
    public static void PlayerAgent_GiveDisinfection_Postfix(PlayerAgent __instance, PlayerAgent giverAgent, float amountRel)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnGiveDisinfection(__instance, giverAgent, amountRel));
    }

    /// <summary>
    /// Passes all three relative ammo amounts through unchanged, after the game has given the ammo.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.GiveAmmoRel))]
    public static void PlayerAgent_GiveAmmoRel_Postfix(PlayerAgent __instance, PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnGiveAmmo(__instance, giverAgent, ammoStandardRel, ammoSpecialRel, ammoClassRel));
    }

    /// <summary>
    /// Edits the bullet data by ref before the local player takes the hit.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage))]
    public static void Player_ReceiveBulletDamage_Prefix(Dam_PlayerDamageLocal __instance, ref pBulletDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance.Owner);
            // This hook has no source-agent parameter, so null is passed as the source.
            ToolCardRuntime.TryBlockEngineeringMiracleRangedDamage(__instance.Owner, null, ref data);
            // Runs after the blocking check, so the general modifiers act on whatever damage the
            // block step leaves.
            RogueGameplayRuntime.ModifyIncomingDamage(__instance.Owner, ref data);
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the game's method then runs with data as far as it was
            // edited.
            RogueLogger.Error("Rogue incoming bullet damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Unlike the bullet hook, melee damage goes straight to the modifiers with no blocking step.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage))]
    public static void Player_ReceiveMeleeDamage_Prefix(Dam_PlayerDamageLocal __instance, ref pFullDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance.Owner);
            RogueGameplayRuntime.ModifyIncomingDamage(__instance.Owner, ref data);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming melee damage patch failed.", ex);
        }
    }

    /// <summary>
    /// dam is taken by value, so this hook only reports the incoming melee hit and cannot change
    /// its amount.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.MeleeDamage))]
    public static void PlayerDamageBase_MeleeDamage_Prefix(Dam_SyncedDamageBase __instance, float dam, Agent sourceAgent)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.OnIncomingPlayerMeleeDamage(__instance, dam, sourceAgent);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming melee damage base patch failed.", ex);
        }
    }

    /// <summary>
    /// dam is by value here too, so projectile damage is reported with its impact position but left
    /// unchanged.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.ShooterProjectileDamage))]
    public static void PlayerDamageBase_ShooterProjectileDamage_Prefix(Dam_SyncedDamageBase __instance, float dam, Vector3 position)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.OnIncomingPlayerShooterProjectileDamage(__instance, dam, position);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming shooter projectile damage base patch failed.", ex);
        }
    }

    /// <summary>
    /// Both damage and originalDamage are ref, so the block step and the modifiers can rewrite both
    /// values, using the known source agent.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    public static void PlayerDamageBase_OnIncomingDamage_Prefix(Dam_PlayerDamageBase __instance, ref float damage, ref float originalDamage, Agent sourceAgent)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The blocking check runs before the modifiers, as in the bullet hook. This hook does
            // not call BeforePlayerHealthChanged.
            ToolCardRuntime.TryBlockEngineeringMiracleRangedDamage(__instance.Owner, sourceAgent, ref damage, ref originalDamage);
            RogueGameplayRuntime.ModifyIncomingDamage(__instance.Owner, ref damage, ref originalDamage, sourceAgent);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming player damage base patch failed.", ex);
        }
    }

    /// <summary>
    /// Push damage is sent to the same handler as melee damage, so the runtime sees pushes as melee
    /// hits.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.PushDamage))]
    public static void PlayerDamageBase_PushDamage_Prefix(Dam_SyncedDamageBase __instance, float dam, Agent sourceAgent)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.OnIncomingPlayerMeleeDamage(__instance, dam, sourceAgent);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming push damage patch failed.", ex);
        }
    }

    /// <summary>
    /// dam is ref here, so tentacle damage is both reported and, for players, possibly blocked or
    /// scaled before the game applies it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.TentacleAttackDamage))]
    public static void PlayerDamageBase_TentacleAttackDamage_Prefix(Dam_SyncedDamageBase __instance, ref float dam, Agent sourceAgent, Vector3 position)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The report receives dam before any block or modifier has touched it.
            RogueGameplayRuntime.OnIncomingPlayerMeleeDamage(__instance, dam, sourceAgent);
            // Il2CppInterop's TryCast yields null when the damage base isn't a player one, so for
            // any other target only the report above runs.
            PlayerAgent? owner = __instance.TryCast<Dam_PlayerDamageBase>()?.Owner;
            if (owner != null)
            {
                if (ToolCardRuntime.TryBlockEngineeringMiracleTentacleDamage(owner, sourceAgent, position, ref dam))
                {
                    // This return only leaves the prefix; the game method still runs, with dam as
                    // the block check left it.
                    return;
                }

                // Reached only when the hit was not blocked; the modifiers then scale dam by ref.
                RogueGameplayRuntime.BeforePlayerHealthChanged(owner);
                RogueGameplayRuntime.ModifyDirectIncomingDamage(owner, ref dam, sourceAgent);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming tentacle damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Same sequence as the tentacle hook, without a hit position for the block check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.TentacleTankGrabDamage))]
    public static void PlayerDamageBase_TentacleTankGrabDamage_Prefix(Dam_SyncedDamageBase __instance, ref float dam, Agent sourceAgent)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.OnIncomingPlayerMeleeDamage(__instance, dam, sourceAgent);
            PlayerAgent? owner = __instance.TryCast<Dam_PlayerDamageBase>()?.Owner;
            if (owner != null)
            {
                if (ToolCardRuntime.TryBlockEngineeringMiracleTentacleTankGrabDamage(owner, sourceAgent, ref dam))
                {
                    return;
                }

                RogueGameplayRuntime.BeforePlayerHealthChanged(owner);
                RogueGameplayRuntime.ModifyDirectIncomingDamage(owner, ref dam, sourceAgent);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming tank tentacle damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Mirrors the melee prefix for explosion data: health snapshot, then modifiers on data by ref.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage))]
    public static void Player_ReceiveExplosionDamage_Prefix(Dam_PlayerDamageLocal __instance, ref pExplosionDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance.Owner);
            RogueGameplayRuntime.ModifyIncomingDamage(__instance.Owner, ref data);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming explosion damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Same sequence as the explosion prefix, for small fire-damage data.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveFireDamage))]
    public static void Player_ReceiveFireDamage_Prefix(Dam_PlayerDamageLocal __instance, ref pSmallDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            RogueGameplayRuntime.BeforePlayerHealthChanged(__instance.Owner);
            RogueGameplayRuntime.ModifyIncomingDamage(__instance.Owner, ref data);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue incoming fire damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Scales enemy bullet damage and stagger by ref before the enemy takes the hit.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.BulletDamage))]
    public static void Enemy_BulletDamage_Prefix(Dam_EnemyDamageBase __instance, Agent sourceAgent, ref float dam, int limbID, ref float staggerMulti)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The weakspot flag comes from IsWeakspotLimb. The two trailing false values are the
            // ones the melee prefix sets to true and to its sleeper check.
            RogueGameplayRuntime.OnEnemyDamage(__instance, sourceAgent, ref dam, ref staggerMulti, IsWeakspotLimb(__instance, limbID), false, false);
            // Runs after OnEnemyDamage, so this modifier acts on dam as already changed.
            VelmeliaHeavyWeaponRuntime.ModifyEnemyBulletDamage(__instance, limbID, ref dam);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue bullet damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Runs after the hit has been applied, so the limb's health already reflects this bullet when
    /// the break check reads it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.BulletDamage))]
    public static void Enemy_BulletDamage_Postfix(Dam_EnemyDamageBase __instance, Agent sourceAgent, int limbID)
    {
        if (!KrpFeatureGate.IsEnabled || !IsBrokenWeakpointLimb(__instance, limbID))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnWeakpointLimbBroken(__instance, sourceAgent, limbID));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.MeleeDamage))]
    public static void Enemy_MeleeDamage_Prefix(Dam_EnemyDamageBase __instance, Agent sourceAgent, ref float dam, int limbID, ref float staggerMulti, float sleeperMulti)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            // The sleeper flag uses a small margin above 1: sleeperMulti 1.0 gives false, 3.0
            // gives true.
            RogueGameplayRuntime.OnEnemyDamage(__instance, sourceAgent, ref dam, ref staggerMulti, IsWeakspotLimb(__instance, limbID), true, sleeperMulti > 1.01f);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue melee damage patch failed.", ex);
        }
    }

    /// <summary>
    /// Same break check as the bullet postfix, applied after a melee hit.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.MeleeDamage))]
    public static void Enemy_MeleeDamage_Postfix(Dam_EnemyDamageBase __instance, Agent sourceAgent, int limbID)
    {
        if (!KrpFeatureGate.IsEnabled || !IsBrokenWeakpointLimb(__instance, limbID))
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnWeakpointLimbBroken(__instance, sourceAgent, limbID));
    }

    /// <summary>
    /// spawnData is ref, so the runtime can alter the spawn data before Setup consumes it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    public static void EnemyAgent_Setup_Prefix(EnemyAgent __instance, ref pEnemySpawnData spawnData)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        try
        {
            SecondWaveCardRuntime.BeforeEnemySetup(__instance, ref spawnData);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue enemy setup prefix patch failed.", ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    public static void EnemyAgent_Setup_Postfix(EnemyAgent __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // The second-wave handler runs before the third-wave one on every setup.
        Safe(() =>
        {
            SecondWaveCardRuntime.OnEnemySetup(__instance);
            ThirdWaveCardRuntime.OnEnemySetup(__instance);
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemySync), nameof(EnemySync.OnSpawn))]
    public static void EnemySync_OnSpawn_Postfix(EnemySync __instance, pEnemySpawnData spawnData)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // Both wave runtimes are told of the synced spawn with the same spawn data, second wave
        // first.
        Safe(() =>
        {
            SecondWaveCardRuntime.OnEnemySyncSpawned(__instance, spawnData);
            ThirdWaveCardRuntime.OnEnemySyncSpawned(__instance, spawnData);
        });
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnTakeDamage))]
    public static void EnemyAgent_OnTakeDamage_Prefix(EnemyAgent __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // Runs before the damage is processed.
        Safe(() => EnemyDecisionLodRuntime.NotifyUrgent(__instance));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnTakeDamage))]
    public static void EnemyAgent_OnTakeDamage_Postfix(EnemyAgent __instance, float damage, Agent damageSource)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // When ConsumePendingDirectMeleeDamage returns true, this damage is not reported again.
        // Otherwise it is reported with both flags false.
        Safe(() =>
        {

            if (!RogueGameplayRuntime.ConsumePendingDirectMeleeDamage(__instance))
            {
                RogueGameplayRuntime.OnEnemyAgentTakeDamage(__instance, damage, damageSource, false, false);
            }
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
    public static void EnemyAgent_OnDead_Postfix(EnemyAgent __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // The enemy is dropped from decision LOD and its render LOD restored before OnEnemyDead
        // runs.
        Safe(() =>
        {
            EnemyDecisionLodRuntime.Remove(__instance);
            EnemyRenderLodRuntime.Restore(__instance);
            RogueGameplayRuntime.OnEnemyDead(__instance);
        });
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Enemies.ES_EnemyAttackBase), nameof(Enemies.ES_EnemyAttackBase.DoStartAttack))]
    public static void ES_EnemyAttackBase_DoStartAttack_Prefix(Enemies.ES_EnemyAttackBase __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        // The null-conditional hands null to the runtime when the attack state itself is null.
        Safe(() => SecondWaveCardRuntime.OnEnemyAttackStarted(__instance?.m_enemyAgent));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Enemies.ES_EnemyAttackBase), nameof(Enemies.ES_EnemyAttackBase.SyncExit))]
    public static void ES_EnemyAttackBase_SyncExit_Prefix(Enemies.ES_EnemyAttackBase __instance)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => SecondWaveCardRuntime.OnEnemyAttackEnded(__instance?.m_enemyAgent));
    }

    /// <summary>
    /// A Harmony bool prefix that returns false skips the game's WantToTagEnemy, so the runtime can
    /// veto tagging.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ToolSyncManager), nameof(ToolSyncManager.WantToTagEnemy))]
    public static bool ToolSyncManager_WantToTagEnemy_Prefix(EnemyAgent enemy)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return true;
        }

        // Starts as true, so an exception in OnWantToTagEnemy leaves tagging allowed.
        bool allow = true;
        Safe(() => allow = RogueGameplayRuntime.OnWantToTagEnemy(enemy));
        return allow;
    }

    /// <summary>
    /// Each post-damage hook reads the damage through Get(100f) and passes a label naming the hook
    /// to OnPlayerDamage.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage))]
    public static void Player_ReceiveBulletDamage_Postfix(Dam_PlayerDamageLocal __instance, pBulletDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnPlayerDamage(__instance.Owner, data.damage.Get(100f), "BulletDamage"));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage))]
    public static void Player_ReceiveMeleeDamage_Postfix(Dam_PlayerDamageLocal __instance, pFullDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnPlayerDamage(__instance.Owner, data.damage.Get(100f), "MeleeDamage"));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage))]
    public static void Player_ReceiveExplosionDamage_Postfix(Dam_PlayerDamageLocal __instance, pExplosionDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnPlayerDamage(__instance.Owner, data.damage.Get(100f), "ExplosionDamage"));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveFireDamage))]
    public static void Player_ReceiveFireDamage_Postfix(Dam_PlayerDamageLocal __instance, pSmallDamageData data)
    {
        if (!KrpFeatureGate.IsEnabled)
        {
            return;
        }

        Safe(() => RogueGameplayRuntime.OnPlayerDamage(__instance.Owner, data.damage.Get(100f), "FireDamage"));
    }

    /// <summary>
    /// Runs only when one of the two runtimes tracks this item's gear CRC; otherwise the callback
    /// is left as it was.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemReplicationManager), nameof(ItemReplicationManager.ThrowItem))]
    public static void ItemReplicationManager_ThrowItem_Prefix(pItemData data, ref ItemReplicationManager.delItemCallback callback)
    {
        if (!KrpFeatureGate.IsEnabled ||
            (!SecondWaveCardRuntime.ShouldTrackSpriteHealingFlareItem(data.itemID_gearCRC) &&
             !RoguePurifyingFlameRuntime.ShouldTrackFlareItem(data.itemID_gearCRC)))
        {
            return;
        }

        // The game's callback is captured before callback is reassigned, so the wrapper calls the
        // original and not itself.
        ItemReplicationManager.delItemCallback? original = callback;
        // The lambda is cast to Action and assigned to the delegate-typed ref parameter, replacing
        // the callback that the throw will use.
        callback = (Action<ISyncedItem, PlayerAgent>)((ISyncedItem item, PlayerAgent sourceAgent) =>
        {
            try
            {
                SecondWaveCardRuntime.OnSpriteHealingThrownItemSpawned(data, item, sourceAgent);
                RoguePurifyingFlameRuntime.OnThrownFlareSpawned(data, item, sourceAgent);
            }
            catch (Exception ex)
            {
                // A failure in either runtime is logged under a fixed key through the rate-limited
                // logger.
                RogueLogger.InfoRateLimited("SpriteHealingThrowCallback", $"[SpriteHealing] Thrown flare callback failed: {ex.Message}", 3f);
            }

            // Sits outside the try, so the game's own callback still runs after a runtime failure;
            // ?. skips it when none was given.
            original?.Invoke(item, sourceAgent);
        });
    }

    /// <summary>
    /// Runs the action and logs any exception with one generic message, so the patched game method
    /// continues.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue gameplay patch failed.", ex);
        }
    }

    /// <summary>
    /// Returns true only for an in-range limb of type Weakspot. For a list of 3 limbs, limbID 3 or
    /// -1 gives false, as do a null list or any exception.
    /// </summary>
    private static bool IsWeakspotLimb(Dam_EnemyDamageBase damageBase, int limbID)
    {
        try
        {
            if (damageBase == null || limbID < 0 || damageBase.DamageLimbs == null || limbID >= damageBase.DamageLimbs.Count)
            {
                return false;
            }

            var limb = damageBase.DamageLimbs[limbID];
            return limb != null && limb.m_type == eLimbDamageType.Weakspot;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue weakspot limb check failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Uses the same bounds checks as IsWeakspotLimb, and also needs a damage multiplier above 1
    /// and health at or below 0.001. Multiplier 1.0 with health 0 gives false; multiplier 2.0 with
    /// health 0 gives true.
    /// </summary>
    private static bool IsBrokenWeakpointLimb(Dam_EnemyDamageBase damageBase, int limbID)
    {
        try
        {
            if (damageBase == null || limbID < 0 || damageBase.DamageLimbs == null || limbID >= damageBase.DamageLimbs.Count)
            {
                return false;
            }

            var limb = damageBase.DamageLimbs[limbID];
            return limb != null
                && limb.m_type == eLimbDamageType.Weakspot
                && limb.m_weakspotDamageMulti > 1.0001f
                && limb.m_health <= 0.001f;
        }
        catch (Exception ex)
        {
            // Failures here go to the rate-limited info log rather than the error log.
            RogueLogger.InfoRateLimited("RogueWeakpointBreakCheck", $"Rogue weakpoint break check failed: {ex.Message}", 2f);
            return false;
        }
    }
}
