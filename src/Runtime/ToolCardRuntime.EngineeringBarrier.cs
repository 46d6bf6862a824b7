/*
 * Runs a deployable spherical barrier skill from end to end. It counts and recharges charges,
 * normalizes and syncs per-player config, resolves where the player is aiming, and spawns a
 * replicated barrier item. It then retunes that item's health, pickup, collision, projectile
 * blockers and visuals. A deploy passes aim resolution and spends a charge. A client then sends
 * config and trigger to the host, while the host sends both and spawns the barrier itself; any
 * failure refunds the charge. The spawn callback feeds ConfigureBarrierInstance, which records the
 * barrier's instance id in the shared sets and dictionaries so later passes recognize it.
 * MaintainEngineeringBarrierStates, throttled to every 0.25 s, turns native damage into tracked
 * damage, revives objects the game broke, and drops states whose barrier is gone.
 */
using System;
using Enemies;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using QualeTra.Networking;
using QualeTra.Runtime.ActiveSkills;
using QualeTra.UI;
using Player;
using ShopContent;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime;

public static partial class ToolCardRuntime
{
    /// <summary>
    /// While the skill is active, stores the local normalized config under the local player id and
    /// re-broadcasts it, at most once every 5 seconds.
    /// </summary>
    private static void TickEngineeringMiracleConfigSync(float now)
    {
        if (!EngineeringMiracleActive || now < _nextEngineeringMiracleConfigSyncAt)
        {
            return;
        }

        // The deadline moves forward before the player id lookup, so a missing local player is
        // retried 5 seconds later rather than on every tick.
        _nextEngineeringMiracleConfigSyncAt = now + 5f;
        if (!TryGetLocalEngineeringMiraclePlayerId(out ulong playerId)
            || playerId == 0UL)
        {
            return;
        }

        var config = GetLocalEngineeringMiracleConfig();
        EngineeringMiracleConfigsByPlayer[playerId] = config;
        SendEngineeringMiracleNetworkConfig(playerId, config);
    }

    /// <summary>
    /// Takes one charge, clamped to 0..max, unless developer cooldown mode is on. A recharge timer
    /// is started only when none is running, which is marked by NextChargeAt &lt;= 0. Example: max
    /// 2 with 2 charges goes to 1 and sets the timer to now + cooldown; a second spend to 0 leaves
    /// that timer untouched.
    /// </summary>
    private static void SpendEngineeringMiracleCharge(float now)
    {
        if (RogueDeveloperActiveSkillCooldown.LocalEnabled)
        {
            return;
        }

        EngineeringMiracleCharges = Mathf.Clamp(EngineeringMiracleCharges - 1, 0, EngineeringMiracleMaxCharges);
        if (EngineeringMiracleCharges < EngineeringMiracleMaxCharges && EngineeringMiracleNextChargeAt <= 0f)
        {
            EngineeringMiracleNextChargeAt = now + EngineeringMiracleChargeCooldown;
        }
    }

    /// <summary>
    /// Clamps every field so senders and receivers agree on bounds. Item id 0 becomes 157, max
    /// charges land in 1..2, initial charges in 0..max, cooldown is at least 0.1 and health at
    /// least 1. Example: MaxCharges 5 with InitialCharges 3 becomes max 2, initial 2.
    /// </summary>
    private static EngineeringMiracleNetworkConfig NormalizeEngineeringMiracleConfig(
        EngineeringMiracleNetworkConfig config)
    {
        uint itemId = config.BarrierItemId == 0U ? 157U : config.BarrierItemId;
        int maxCharges = Mathf.Clamp(config.MaxCharges, 1, 2);
        return new EngineeringMiracleNetworkConfig(
            Mathf.Clamp(config.InitialCharges, 0, maxCharges),
            maxCharges,
            Mathf.Max(0.1f, config.ChargeCooldown),
            itemId,
            Mathf.Max(1f, config.BarrierHealth));
    }

    /// <summary>
    /// Rejects a zero player id and normalizes the config before writing it, so a peer never
    /// receives out-of-range values.
    /// </summary>
    private static bool SendEngineeringMiracleNetworkConfig(
        ulong playerId,
        EngineeringMiracleNetworkConfig config)
    {
        if (playerId == 0UL)
        {
            return false;
        }

        config = NormalizeEngineeringMiracleConfig(config);
        return RogueActiveSkillNetworkBridge.TrySendConfig(
            RogueActiveSkillNetworkEventKind.EngineeringMiracleConfig,
            writer =>
            {
                // Write order is player id, local lookup, initial, max, cooldown, item id, health;
                // the reading side has to consume the fields in exactly this sequence.
                writer.Write(playerId);
                writer.Write(RogueEventSync.GetLocalLookup());
                writer.Write(config.InitialCharges);
                writer.Write(config.MaxCharges);
                writer.Write(config.ChargeCooldown);
                writer.Write(config.BarrierItemId);
                writer.Write(config.BarrierHealth);
            });
    }

    /// <summary>
    /// Packs owner, send time, position, rotation and the normalized config into one trigger event.
    /// Unlike the config send, it does not check for a zero owner id.
    /// </summary>
    private static bool SendEngineeringMiracleNetworkTrigger(
        Player.PlayerAgent player,
        Vector3 position,
        Quaternion rotation,
        EngineeringMiracleNetworkConfig config)
    {
        config = NormalizeEngineeringMiracleConfig(config);
        return RogueActiveSkillNetworkBridge.TrySendTrigger(
            RogueActiveSkillNetworkEventKind.EngineeringMiracleTrigger,
            writer =>
            {
                // Order is owner, Time.time, position x/y/z, rotation x/y/z/w, then the five
                // config fields; a reader must match it field for field.
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(Time.time);
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
                writer.Write(config.InitialCharges);
                writer.Write(config.MaxCharges);
                writer.Write(config.ChargeCooldown);
                writer.Write(config.BarrierItemId);
                writer.Write(config.BarrierHealth);
            });
    }

    /// <summary>
    /// Undoes SpendEngineeringMiracleCharge after a failed deploy, and is skipped in developer
    /// cooldown mode just as the spend is. Reaching max clears the recharge timer to 0. The log
    /// fires only when the count actually changed, so a refund at max stays silent.
    /// </summary>
    private static void RefundEngineeringMiracleCharge()
    {
        if (RogueDeveloperActiveSkillCooldown.LocalEnabled)
        {
            return;
        }

        int before = EngineeringMiracleCharges;
        EngineeringMiracleCharges = Mathf.Clamp(EngineeringMiracleCharges + 1, 0, EngineeringMiracleMaxCharges);
        if (EngineeringMiracleCharges >= EngineeringMiracleMaxCharges)
        {
            EngineeringMiracleNextChargeAt = 0f;
        }

        if (EngineeringMiracleCharges != before)
        {
            RogueLogger.InfoRateLimited(
                "EngineeringMiracleRefund",
                $"[EngineeringMiracle] Refunded barrier charge. Charges={EngineeringMiracleCharges}/{EngineeringMiracleMaxCharges}.",
                0.5f);
        }
    }

    /// <summary>
    /// Each guard logs and returns before a charge is touched. Only after placement resolves is a
    /// charge spent, and every later failure refunds it.
    /// </summary>
    private static void TryOpenBarrierPocket(Player.PlayerAgent player, float now, KeyCode activeKey)
    {
        if (player == null || !player.Alive)
        {
            LogBarrierBlocked("[EngineeringMiracle] Deploy key ignored: no living local player.");
            return;
        }

        if (!RogueActiveSkillInputGuard.ShouldAcceptActivation(player, out string blockReason))
        {
            LogBarrierBlocked($"[EngineeringMiracle] Deploy key blocked: {blockReason}");
            return;
        }

        // Developer cooldown mode bypasses the charge check, matching the spend and refund methods
        // that also skip in that mode.
        if (!RogueDeveloperActiveSkillCooldown.LocalEnabled
            && EngineeringMiracleCharges <= 0)
        {
            LogBarrierBlocked("[EngineeringMiracle] Deploy key ignored: no barrier charges.");
            return;
        }

        if (!TryResolveEngineeringBarrierAimPlacement(player, out Vector3 position, out Quaternion rotation))
        {
            LogBarrierBlocked("[EngineeringMiracle] Deploy key ignored: could not resolve aim placement.");
            return;
        }

        var config = GetLocalEngineeringMiracleConfig();
        ulong ownerId = RogueGameplayRuntime.GetPlayerId(player);
        // Spent before any network or spawn step, so the refunds on the failure branches below are
        // what balance the count.
        SpendEngineeringMiracleCharge(now);
        // Non-host path: a zero owner id, a failed config send or a failed trigger send refunds
        // the charge. The config goes out before the trigger, and nothing is spawned locally.
        if (!RogueActiveSkillNetworkBridge.IsHostAuthority())
        {
            bool localCacheReady = ownerId != 0UL && SendEngineeringMiracleNetworkConfig(ownerId, config);
            if (!localCacheReady || !SendEngineeringMiracleNetworkTrigger(player, position, rotation, config))
            {
                RefundEngineeringMiracleCharge();
                LogBarrierBlocked("[EngineeringMiracle] Failed to request host barrier deployment.");
                return;
            }

            // Sound and input consumption happen only once the request was sent, so a failed
            // attempt leaves the key unconsumed.
            RogueActiveSkillSfx.PlayPsychicShelterStart(player);
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleDeployRequest:{ownerId}",
                $"[PsychicShelter] Requested host barrier deployment. Charges={EngineeringMiracleCharges}/{EngineeringMiracleMaxCharges}.",
                0.25f);
            return;
        }

        // Host path: config and trigger are broadcast, but their results are ignored. Only the
        // local spawn result decides whether the charge is refunded.
        if (ownerId != 0UL)
        {
            SendEngineeringMiracleNetworkConfig(ownerId, config);
            SendEngineeringMiracleNetworkTrigger(player, position, rotation, config);
        }

        if (!SpawnEngineeringMiracleBarrier(player, position, rotation, config))
        {
            RefundEngineeringMiracleCharge();
            LogBarrierBlocked("[EngineeringMiracle] Failed to spawn spherical barrier.");
            return;
        }

        RogueActiveSkillSfx.PlayPsychicShelterStart(player);
        RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleDeploy:{RogueGameplayRuntime.GetPlayerId(player)}",
            $"[PsychicShelter] Spherical barrier deployed. Charges={EngineeringMiracleCharges}/{EngineeringMiracleMaxCharges}.",
            0.25f);
    }

    /// <summary>
    /// Returns true unless an exception escapes. It then gives the raycast hit point or, when
    /// nothing is hit, the point at full placement range, plus a yaw-only rotation. Position and
    /// rotation are preset so the outputs are defined on failure.
    /// </summary>
    private static bool TryResolveEngineeringBarrierAimPlacement(
        Player.PlayerAgent player,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        try
        {
            Vector3 origin;
            Vector3 forward;
            try
            {
                origin = player.FPSCamera.Position;
                forward = player.FPSCamera.Forward;
            }
            catch
            {
                // If the camera cannot be read, the ray starts 1.55 units above the player's
                // position and uses the body forward, or world forward when there is no transform.
                origin = player.Position + (Vector3.up * 1.55f);
                forward = player.transform != null ? player.transform.forward : Vector3.forward;
            }

            // A near-zero forward would make Normalize and the raycast meaningless, so it is
            // swapped for the body or world forward.
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = player.transform != null ? player.transform.forward : Vector3.forward;
            }

            forward.Normalize();
            // Default target when the ray hits nothing: with range R it is origin + forward * R.
            Vector3 target = origin + (forward * EngineeringBarrierPlacementRange);
            if (Physics.Raycast(
                    origin,
                    forward,
                    out RaycastHit hit,
                    EngineeringBarrierPlacementRange,
                    LayerManager.MASK_TRIPMINE_CAMERARAY))
            {
                target = hit.point;
            }

            position = target;
            // Projecting onto the horizontal plane keeps the barrier upright. Looking straight up
            // or down projects to almost zero, so the body forward is tried, and identity is the
            // last fallback.
            Vector3 planarForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (planarForward.sqrMagnitude <= 0.001f && player.transform != null)
            {
                planarForward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            }

            rotation = planarForward.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(planarForward.normalized, Vector3.up)
                : Quaternion.identity;
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to resolve aim placement.", ex);
            return false;
        }
    }

    /// <summary>
    /// Success here only means SpawnItem did not throw. Health, pickup and visual tuning happen in
    /// the spawn callback. The config is the override when one is given, otherwise the owner's
    /// stored or local config.
    /// </summary>
    private static bool SpawnEngineeringMiracleBarrier(
        Player.PlayerAgent owner,
        Vector3 position,
        Quaternion rotation,
        EngineeringMiracleNetworkConfig? configOverride = null)
    {
        try
        {
            var config = configOverride ?? GetEngineeringMiracleConfigForOwner(owner);
            var itemData = new Player.pItemData
            {
                itemID_gearCRC = config.BarrierItemId
            };

            // The callback forces configuration with the captured config, so the barrier is tuned
            // even if its owner cannot yet be recognized as a skill owner.
            ItemReplicationManager.delItemCallback onSpawned = new Action<ISyncedItem, Player.PlayerAgent>((ISyncedItem item, Player.PlayerAgent source) =>
            {
                try
                {
                    var barrier = item?.TryCast<BarrierInstance>();
                    // Falls back to the deploying player when the callback reports no source.
                    ConfigureBarrierInstance(barrier, true, source ?? owner, config);
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[EngineeringMiracle] Failed to configure directly spawned barrier.", ex);
                }
            });

            ItemReplicationManager.SpawnItem(
                itemData,
                onSpawned,
                ItemMode.Prefab,
                position,
                rotation,
                owner.CourseNode,
                owner);
            return true;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to spawn replicated spherical barrier.", ex);
            return false;
        }
    }

    /// <summary>
    /// Config precedence is the explicit override, then the owner's stored config, then the local
    /// config. Without force, a barrier that is not already tracked and whose owner is not a skill
    /// owner is returned untouched, so other barriers keep their native behaviour.
    /// </summary>
    private static void ConfigureBarrierInstance(
        BarrierInstance barrier,
        bool force = false,
        Player.PlayerAgent ownerOverride = null,
        EngineeringMiracleNetworkConfig? configOverride = null)
    {
        if (barrier == null)
        {
            return;
        }

        int instanceId = barrier.GetInstanceID();
        Player.PlayerAgent owner = ownerOverride ?? ResolveItemOwnerStrict(barrier);
        ulong ownerId = ResolveEngineeringMiracleOwnerId(owner, instanceId);
        // This reports true with the local config whenever the skill is active locally, even when
        // no entry exists for this owner.
        bool hasOwnerConfig = TryGetEngineeringMiracleConfig(ownerId, out EngineeringMiracleNetworkConfig config);
        if (configOverride.HasValue)
        {
            config = NormalizeEngineeringMiracleConfig(configOverride.Value);
            hasOwnerConfig = true;
        }

        if (!force
            && !TunedBarrierInstances.Contains(instanceId)
            && !EngineeringBarrierStates.ContainsKey(instanceId)
            && !IsEngineeringMiracleOwner(owner))
        {
            return;
        }

        if (!hasOwnerConfig)
        {
            config = GetLocalEngineeringMiracleConfig();
        }

        try
        {
            // Recording the owner per instance lets ResolveEngineeringMiracleOwnerId find it later
            // when the item no longer exposes an owner.
            if (ownerId != 0UL)
            {
                EngineeringBarrierOwnersByInstance[instanceId] = ownerId;
            }

            // HashSet.Add is false for a known id, so health, pickup, collision and blockers are
            // applied once per instance. Collisions are turned into triggers before the blockers
            // are added, which keeps the new non-trigger sphere solid.
            if (TunedBarrierInstances.Add(instanceId))
            {
                barrier.m_healthStart = config.BarrierHealth;
                barrier.Health = config.BarrierHealth;
                DisableBarrierPickup(barrier);
                AlignBarrierBlockingToVisual(barrier);
                InstallEngineeringBarrierProjectileBlockers(barrier);
            }

            // State registration runs on every call, unlike the one-time tuning above, so health
            // and visuals are re-synced each time.
            RegisterEngineeringBarrierState(barrier, config);
            // The visual is built once per instance. Its stage is reset to Uninitialized so the
            // refresh reapplies the current stage to the fresh objects.
            if (VisualizedBarrierInstances.Add(instanceId))
            {
                InstallEngineeringBarrierVisual(barrier);
                if (EngineeringBarrierStates.TryGetValue(instanceId, out EngineeringBarrierRuntimeState state))
                {
                    state.VisualStage = EngineeringBarrierVisualStage.Uninitialized;
                    RefreshEngineeringBarrierVisualState(state);
                }
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to configure barrier instance.", ex);
        }
    }

    /// <summary>
    /// True if the instance appears in any tracking collection or its strictly resolved owner is a
    /// skill owner.
    /// </summary>
    private static bool IsEngineeringMiracleBarrier(BarrierInstance barrier)
    {
        if (barrier == null)
        {
            return false;
        }

        int instanceId = barrier.GetInstanceID();
        return EngineeringBarrierStates.ContainsKey(instanceId)
               || TunedBarrierInstances.Contains(instanceId)
               || VisualizedBarrierInstances.Contains(instanceId)
               || EngineeringBarrierOwnersByInstance.ContainsKey(instanceId)
               || IsEngineeringMiracleOwner(ResolveItemOwnerStrict(barrier));
    }

    /// <summary>
    /// Registers the owner before reading the id. The owner qualifies with a nonzero id that has a
    /// stored config or is a local owner of the EngineeringMiracle card effect.
    /// </summary>
    private static bool IsEngineeringMiracleOwner(Player.PlayerAgent owner)
    {
        if (owner == null)
        {
            return false;
        }

        RogueGameplayRuntime.RegisterPlayer(owner);
        ulong playerId = RogueGameplayRuntime.GetPlayerId(owner);
        return playerId != 0UL
               && (EngineeringMiracleConfigsByPlayer.ContainsKey(playerId)
                   || RogueGameplayRuntime.IsLocalCardEffectOwner("EngineeringMiracle", playerId));
    }

    /// <summary>
    /// Prefers the live owner's id. Otherwise it uses the id recorded for the barrier instance, and
    /// returns 0 when neither is known.
    /// </summary>
    private static ulong ResolveEngineeringMiracleOwnerId(Player.PlayerAgent owner, int barrierInstanceId = 0)
    {
        if (owner != null)
        {
            RogueGameplayRuntime.RegisterPlayer(owner);
            ulong ownerId = RogueGameplayRuntime.GetPlayerId(owner);
            if (ownerId != 0UL)
            {
                return ownerId;
            }
        }

        return barrierInstanceId != 0
               && EngineeringBarrierOwnersByInstance.TryGetValue(barrierInstanceId, out ulong mappedOwnerId)
            ? mappedOwnerId
            : 0UL;
    }

    /// <summary>
    /// A stored config for a nonzero id returns true. Otherwise the local config is returned, with
    /// true only while the skill is active locally. The out value is set on every path.
    /// </summary>
    private static bool TryGetEngineeringMiracleConfig(
        ulong playerId,
        out EngineeringMiracleNetworkConfig config)
    {
        if (playerId != 0UL
            && EngineeringMiracleConfigsByPlayer.TryGetValue(playerId, out config))
        {
            return true;
        }

        config = GetLocalEngineeringMiracleConfig();
        return EngineeringMiracleActive;
    }

    /// <summary>
    /// The else branch is reached only when no config is stored and the skill is inactive, and it
    /// yields the same local config.
    /// </summary>
    private static EngineeringMiracleNetworkConfig GetEngineeringMiracleConfigForOwner(Player.PlayerAgent owner)
    {
        ulong ownerId = ResolveEngineeringMiracleOwnerId(owner);
        return TryGetEngineeringMiracleConfig(ownerId, out EngineeringMiracleNetworkConfig config)
            ? config
            : GetLocalEngineeringMiracleConfig();
    }

    /// <summary>
    /// Builds the config from the local skill fields and normalizes it, so its values are within
    /// the same bounds as a config read from the network.
    /// </summary>
    private static EngineeringMiracleNetworkConfig GetLocalEngineeringMiracleConfig()
    {
        return NormalizeEngineeringMiracleConfig(new EngineeringMiracleNetworkConfig(
            EngineeringMiracleInitialCharges,
            EngineeringMiracleMaxCharges,
            EngineeringMiracleChargeCooldown,
            EngineeringMiracleBarrierItemId,
            EngineeringMiracleBarrierHealth));
    }

    /// <summary>
    /// Uses the runtime's local player id and falls back to the id of the local player agent. It
    /// returns false when both give 0.
    /// </summary>
    private static bool TryGetLocalEngineeringMiraclePlayerId(out ulong playerId)
    {
        if (RogueGameplayRuntime.TryGetLocalPlayerId(out playerId)
            && playerId != 0UL)
        {
            return true;
        }

        Player.PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
        if (player != null)
        {
            playerId = RogueGameplayRuntime.GetPlayerId(player);
            return playerId != 0UL;
        }

        playerId = 0UL;
        return false;
    }

    /// <summary>
    /// Tries item.Owner, then the first-person holder's owner. Exceptions from either access are
    /// swallowed so a half-initialized item yields null instead of throwing. A found owner is
    /// registered before return.
    /// </summary>
    private static Player.PlayerAgent ResolveItemOwnerStrict(ItemEquippable item)
    {
        if (item == null)
        {
            return null;
        }

        try
        {
            if (item.Owner != null)
            {
                RogueGameplayRuntime.RegisterPlayer(item.Owner);
                return item.Owner;
            }
        }
        catch
        {
        }

        try
        {
            Player.PlayerAgent owner = item.FPItemHolder?.m_owner;
            if (owner != null)
            {
                RogueGameplayRuntime.RegisterPlayer(owner);
                return owner;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Blocks and hides the pickup interaction. The maintenance pass calls this again each time, so
    /// it is reapplied if anything re-enables pickup.
    /// </summary>
    private static void DisableBarrierPickup(BarrierInstance barrier)
    {
        try
        {
            barrier.m_canBePickedUp = false;
            barrier.m_interactPickup?.SetBlocked(true);
            barrier.m_interactPickup?.SetActive(false);
            if (barrier.m_interactPickup != null)
            {
                barrier.m_interactPickup.enabled = false;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to disable barrier pickup.", ex);
        }
    }

    /// <summary>
    /// The nav obstacle becomes a centered capsule of radius 7 and height 14, matching the 7-unit
    /// sphere. Every existing child collider, inactive ones included, is made a trigger so the
    /// native shape no longer blocks bodies.
    /// </summary>
    private static void AlignBarrierBlockingToVisual(BarrierInstance barrier)
    {
        try
        {
            if (barrier.m_navMeshObstacle != null)
            {
                barrier.m_navMeshObstacle.enabled = true;
                barrier.m_navMeshObstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Capsule;
                barrier.m_navMeshObstacle.radius = 7f;
                barrier.m_navMeshObstacle.height = 14f;
                barrier.m_navMeshObstacle.center = Vector3.zero;
            }

            foreach (Collider collider in barrier.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null)
                {
                    continue;
                }

                collider.isTrigger = true;
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to adjust barrier collision.", ex);
        }
    }

    /// <summary>
    /// Reuses the existing state for this instance, or creates one with radius 7 and the config's
    /// health. It then syncs health onto the barrier and refreshes the visual.
    /// </summary>
    private static void RegisterEngineeringBarrierState(
        BarrierInstance barrier,
        EngineeringMiracleNetworkConfig config)
    {
        int instanceId = barrier.GetInstanceID();
        EngineeringBarrierRuntimeState state = EngineeringBarrierStates.TryGetValue(instanceId, out EngineeringBarrierRuntimeState existing)
            ? existing
            : new EngineeringBarrierRuntimeState(
                barrier,
                7f,
                config.BarrierHealth);

        EngineeringBarrierStates[instanceId] = state;
        state.SyncBarrierHealth();
        RefreshEngineeringBarrierVisualState(state);
    }

    /// <summary>
    /// Runs at most every 0.25 s while states exist. Keys are copied first so states can change
    /// during the pass. Barriers whose object is gone are collected and removed after the loop;
    /// dead or expired ones are destroyed.
    /// </summary>
    private static void MaintainEngineeringBarrierStates(float now)
    {
        if (EngineeringBarrierStates.Count == 0 || now < _nextEngineeringBarrierMaintenanceAt)
        {
            return;
        }

        _nextEngineeringBarrierMaintenanceAt = now + 0.25f;
        EngineeringBarrierStateKeysScratch.Clear();
        EngineeringBarrierStateRemovalScratch.Clear();
        foreach (int key in EngineeringBarrierStates.Keys)
        {
            EngineeringBarrierStateKeysScratch.Add(key);
        }

        foreach (int key in EngineeringBarrierStateKeysScratch)
        {
            if (EngineeringBarrierStates.TryGetValue(key, out EngineeringBarrierRuntimeState state))
            {
                BarrierInstance barrier = state.Barrier;
                if (barrier == null || barrier.gameObject == null)
                {
                    EngineeringBarrierStateRemovalScratch.Add(key);
                    continue;
                }

                try
                {
                    if (state.AbsoluteHealth <= 0f || state.IsExpired(now))
                    {
                        DestroyEngineeringBarrierVisualAndBlocking(barrier, key);
                        continue;
                    }

                    // The native health sitting below the tracked health means damage landed since
                    // the last pass; it is read before a restore writes the tracked health back, and
                    // fed through DamageEngineeringBarrier so the tracked health stays the one that
                    // counts, the hit that broke the barrier included.
                    bool nativeDamaged = barrier.Health < state.AbsoluteHealth - 0.01f;

                    // An inactive object or a barrier no longer Alive means the game broke it
                    // while tracked health remains, so it is revived.
                    if (!barrier.gameObject.activeInHierarchy || !barrier.Alive)
                    {
                        RestoreEngineeringBarrierFromNativeBreak(state);
                    }

                    // The amount passed is 1, not the size of the native drop. For example, native
                    // 95 against tracked 100 leads to one DamageEngineeringBarrier(state, 1f)
                    // call.
                    if (nativeDamaged)
                    {
                        DamageEngineeringBarrier(state, 1f);
                    }
                    else
                    {
                        state.SyncBarrierHealth();
                        RefreshEngineeringBarrierVisualState(state);
                    }

                    UpdateEngineeringBarrierExpiryBlink(state, now);
                    DisableBarrierPickup(barrier);
                }
                catch (Exception ex)
                {
                    RogueLogger.Error("[EngineeringMiracle] Failed to maintain barrier state.", ex);
                }
            }
        }

        // Removal is deferred to here so nothing is taken out of EngineeringBarrierStates while
        // its keys are being walked.
        foreach (int key in EngineeringBarrierStateRemovalScratch)
        {
            RemoveEngineeringBarrierState(key);
        }
        EngineeringBarrierStateRemovalScratch.Clear();
        EngineeringBarrierStateKeysScratch.Clear();
    }

    /// <summary>
    /// Revives a barrier the game broke, unless tracked health is already zero. It reactivates the
    /// root, sets Alive, writes back tracked health, and re-enables the nav obstacle, the custom
    /// visual and blocker children, and the BarrierDamage components.
    /// </summary>
    private static void RestoreEngineeringBarrierFromNativeBreak(EngineeringBarrierRuntimeState state)
    {
        BarrierInstance barrier = state.Barrier;
        if (barrier == null || state.AbsoluteHealth <= 0f)
        {
            return;
        }

        try
        {
            GameObject root = barrier.gameObject;
            if (root != null && !root.activeSelf)
            {
                root.SetActive(true);
            }

            barrier.Alive = true;
            state.SyncBarrierHealth();
            if (barrier.m_navMeshObstacle != null)
            {
                barrier.m_navMeshObstacle.enabled = true;
            }

            Transform visual = barrier.transform.Find("KRP_EngineeringMiracle_BlueBarrier");
            if (visual != null)
            {
                visual.gameObject.SetActive(true);
            }

            Transform blockers = barrier.transform.Find("KRP_EngineeringMiracle_ProjectileBlockers");
            if (blockers != null)
            {
                blockers.gameObject.SetActive(true);
            }

            foreach (Collider collider in barrier.GetComponentsInChildren<Collider>(true))
            {
                // Only colliders named with the skill's prefix are re-enabled, so native colliders
                // keep whatever state the game set.
                if (collider != null
                    && collider.gameObject != null
                    && collider.gameObject.name.StartsWith("KRP_EngineeringMiracle_", StringComparison.Ordinal))
                {
                    collider.enabled = true;
                }
            }

            foreach (BarrierDamage damageComponent in barrier.GetComponentsInChildren<BarrierDamage>(true))
            {
                if (damageComponent != null)
                {
                    damageComponent.enabled = true;
                }
            }

            RefreshEngineeringBarrierVisualState(state);
            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleRestoreNativeBreak:{state.InstanceId}",
                "[EngineeringMiracle] Restored native barrier object after a blocked break event.",
                0.75f);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to restore barrier after native break.", ex);
        }
    }

    /// <summary>
    /// Re-enables every BarrierDamage component under the barrier, including those on inactive
    /// children.
    /// </summary>
    private static void EnsureEngineeringBarrierDamageComponents(BarrierInstance barrier)
    {
        foreach (BarrierDamage damageComponent in barrier.GetComponentsInChildren<BarrierDamage>(true))
        {
            if (damageComponent != null)
            {
                damageComponent.enabled = true;
            }
        }
    }

    /// <summary>
    /// If the blocker root already exists, its colliders are re-registered instead of building
    /// duplicates. Otherwise a root is created at the barrier's origin holding one sphere blocker
    /// of radius 7.
    /// </summary>
    private static void InstallEngineeringBarrierProjectileBlockers(BarrierInstance barrier)
    {
        const string blockerRootName = "KRP_EngineeringMiracle_ProjectileBlockers";
        if (barrier.transform.Find(blockerRootName) != null)
        {
            RegisterEngineeringBarrierBlockerColliders(barrier, barrier.transform.Find(blockerRootName));
            return;
        }

        var root = new GameObject(blockerRootName);
        root.transform.SetParent(barrier.transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;
        int instanceId = barrier.GetInstanceID();

        CreateProjectileBlocker(root.transform, barrier, instanceId, "Sphere", Vector3.zero, 7f);
        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleProjectileBlockers:{barrier.GetInstanceID()}",
            "[EngineeringMiracle] Installed native BarrierDamage projectile blockers.",
            1f);
    }

    /// <summary>
    /// Maps each collider's instance id to the barrier's instance id and to the collider itself,
    /// inactive colliders included.
    /// </summary>
    private static void RegisterEngineeringBarrierBlockerColliders(BarrierInstance barrier, Transform root)
    {
        if (root == null)
        {
            return;
        }

        int instanceId = barrier.GetInstanceID();
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null)
            {
                continue;
            }

            int colliderId = collider.GetInstanceID();
            EngineeringBarrierColliderOwners[colliderId] = instanceId;
            EngineeringBarrierProjectileBlockerColliders[colliderId] = collider;
        }
    }

    /// <summary>
    /// The GameObject sits at the parent origin, and localCenter offsets only the collider. It uses
    /// the ProjectileBlocker layer when that layer exists and the barrier's own layer otherwise.
    /// </summary>
    private static void CreateProjectileBlocker(
        Transform parent,
        BarrierInstance barrier,
        int instanceId,
        string name,
        Vector3 localCenter,
        float radius)
    {
        var go = new GameObject("KRP_EngineeringMiracle_ProjectileBlocker_" + name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        int blockerLayer = LayerMask.NameToLayer("ProjectileBlocker");
        go.layer = blockerLayer >= 0 ? blockerLayer : barrier.gameObject.layer;

        var collider = go.AddComponent<SphereCollider>();
        // A solid, non-trigger sphere, unlike the native colliders that
        // AlignBarrierBlockingToVisual turns into triggers.
        collider.isTrigger = false;
        collider.radius = radius;
        collider.center = localCenter;
        int colliderInstanceId = collider.GetInstanceID();
        EngineeringBarrierColliderOwners[colliderInstanceId] = instanceId;
        EngineeringBarrierProjectileBlockerColliders[colliderInstanceId] = collider;

        // BarrierDamage is set up against the owning barrier, tying hits on this sphere to that
        // barrier.
        var damageComponent = go.AddComponent<BarrierDamage>();
        damageComponent.Setup(barrier);
    }

    /// <summary>
    /// Hides the native look and adds the custom visual root. It does not check for an existing
    /// root; the VisualizedBarrierInstances guard in ConfigureBarrierInstance is what limits it to
    /// one per instance.
    /// </summary>
    private static void InstallEngineeringBarrierVisual(BarrierInstance barrier)
    {
        try
        {
            HideNativeBarrierAppearance(barrier.gameObject);

            var root = new GameObject("KRP_EngineeringMiracle_BlueBarrier");
            root.transform.SetParent(barrier.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            CreateEngineeringBarrierAssembly(root.transform);

            RogueLogger.InfoRateLimited(
                $"EngineeringMiracleInstalledVisual:{barrier.GetInstanceID()}",
                $"[EngineeringMiracle] Installed spherical transparent barrier. Radius={7f:0.##}m.",
                1f);
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[EngineeringMiracle] Failed to install blue barrier visual.", ex);
        }
    }

    /// <summary>
    /// Adds the same visual assembly under any root that lacks it, without hiding the native
    /// appearance. The reason text is used only in the log message.
    /// </summary>
    private static void EnsureEngineeringBarrierLightLayer(GameObject root, string reason)
    {
        if (root == null || root.transform.Find("KRP_EngineeringMiracle_BlueBarrier") != null)
        {
            return;
        }

        var visualRoot = new GameObject("KRP_EngineeringMiracle_BlueBarrier");
        visualRoot.transform.SetParent(root.transform, false);
        visualRoot.transform.localPosition = Vector3.zero;
        visualRoot.transform.localRotation = Quaternion.identity;
        visualRoot.transform.localScale = Vector3.one;

        CreateEngineeringBarrierAssembly(visualRoot.transform);

        RogueLogger.InfoRateLimited(
            $"EngineeringMiracleLightLayer:{root.GetInstanceID()}",
            $"[EngineeringMiracle] Installed transparent barrier light layer for {reason}.",
            1f);
    }
}
