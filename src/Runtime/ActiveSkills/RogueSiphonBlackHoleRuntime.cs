/*
 * Runs a placeable pull-and-burst skill, with one HoleState per player id held in a static
 * dictionary. ArmForLocalPlayer stores a clamped config and sends it to peers. Each Tick runs host
 * pulls and burst resolution on a 0.1 s cadence, animates every visible hole, and, on an accepted
 * key press, aims, starts the visual, places the hole and sends config and place messages.
 * ReceiveNetworkConfig and ReceiveNetworkPlace apply those messages, and the host checks owner,
 * range, dimension and cooldown first. Reset cancels every cycle and destroys every visual
 * instance.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using Agents;
using AIGraph;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.Networking;
using QualeTra.UI;
using Player;
using UnityEngine;
using UnityEngine.AI;

namespace QualeTra.Runtime.ActiveSkills
{
    /// <summary>Timed, mobile vacuum hole active skill.</summary>
    public static class RogueSiphonBlackHoleRuntime
    {
        /// <summary>
        /// Prefab id used both for the warning check when arming and for instantiating the hole
        /// visual.
        /// </summary>
        private const string AssetId = "velmelia.visual.siphon_black_hole";
        private const float VisualScale = 1.35f;
        private const float HoverHeight = 1.5f;
        /// <summary>
        /// Seconds the collapse visual keeps running after ActiveUntil before it is hidden; it is
        /// also added to Duration for the cooldown floor and for the point light's lifetime.
        /// </summary>
        private const float CollapseTail = 1.8f;
        /// <summary>
        /// Cadence of host pulls and bursts; one pull step moves an enemy at most PullSpeed times
        /// this, so PullSpeed 10 gives 1 m per maintenance pass.
        /// </summary>
        private const float MaintenanceInterval = 0.1f;
        /// <summary>
        /// Shared overlap buffer of 1024 entries, reused by every hole's pull pass; a pass that
        /// fills it is logged because some candidates may be left out.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> PullColliders = new Il2CppReferenceArray<Collider>(1024);
        /// <summary>
        /// Instance ids already handled in the current pull pass, so an enemy found through several
        /// colliders is only moved once.
        /// </summary>
        private static readonly HashSet<int> PullEnemyIds = new();
        /// <summary>
        /// One hole state per player id; id 1 holds a config armed before the local player existed.
        /// </summary>
        private static readonly Dictionary<ulong, HoleState> StatesByPlayer = new();
        /// <summary>
        /// Layer masks are resolved lazily; -1 means not computed yet.
        /// </summary>
        private static int _pullMask = -1;
        private static int _groundMask = -1;
        /// <summary>
        /// Time of the next maintenance pass; Reset sets it to 0 so the next Tick runs one at once.
        /// </summary>
        private static float _nextMaintenanceAt;

        /// <summary>Arms the skill for the local player and lets its existing gate place the hole.</summary>
        public static void ArmForLocalPlayer(RogueSiphonBlackHoleConfig config)
        {
            PlayerAgent player = RogueGameplayRuntime.TryGetLocalPlayer();
            // Without a local player the config is parked under id 1, and Tick moves it to the
            // real id later.
            ulong playerId = player != null ? RogueGameplayRuntime.GetPlayerId(player) : 1UL;
            RogueSiphonBlackHoleConfig normalized = Normalize(config);
            GetOrCreate(playerId).Config = normalized;
            if (player != null)
            {
                // Only sent when a player exists; otherwise the migration in Tick sends it.
                SendConfig(player, normalized);
            }

            // The prefab load here only produces a warning, and the config stays armed either way.
            GameObject prefab = KrpAssetManager.LoadGameObject(AssetId);
            if (prefab == null)
            {
                RogueLogger.Warning("[SiphonBlackHole] Visual prefab is unavailable; the skill cannot be placed.");
            }
        }

        /// <summary>Processes placement, mobile pull, damage, cadence, and client visuals.</summary>
        public static void Tick(float now, KeyCode activeKey)
        {
            // Nothing armed means no maintenance and no animation work at all.
            if (StatesByPlayer.Count == 0)
            {
                return;
            }

            if (now >= _nextMaintenanceAt)
            {
                _nextMaintenanceAt = now + MaintenanceInterval;
                // Pulls and bursts run only at the maintenance cadence, while animations below
                // update on every call.
                MaintainVisuals(now);
            }
            UpdateVisualAnimations(now);

            PlayerAgent local = RogueGameplayRuntime.TryGetLocalPlayer();
            if (local == null || !local.Alive)
            {
                // Remote holes were already maintained above; only local placement needs a living
                // local player.
                return;
            }
            ulong localId = RogueGameplayRuntime.GetPlayerId(local);
            if (!StatesByPlayer.TryGetValue(localId, out HoleState state))
            {
                // The id 1 placeholder from ArmForLocalPlayer is moved to the real id and its
                // config is sent now that a player exists.
                if (!StatesByPlayer.TryGetValue(1, out state))
                {
                    return;
                }
                StatesByPlayer.Remove(1);
                StatesByPlayer[localId] = state;
                SendConfig(local, state.Config);
            }
            // Placement needs both a fresh activation press and the cooldown that ends at
            // state.ReadyAt to be over.
            if (!RogueActiveSkillInputGuard.WasActivationKeyPressed(activeKey, local, "SiphonBlackHole")
                || RogueDeveloperActiveSkillCooldown.IsCoolingDown(local, now, state.ReadyAt))
            {
                return;
            }
            // If the aim point or the visual fails, for example because the spawn budget is spent
            // or the prefab is missing, the method returns before Place, so no cooldown is used.
            if (!TryResolveAimPoint(local, state.Config.Range, out Vector3 target)
                || !TryStartVisual(state, target))
            {
                RogueLogger.InfoRateLimited(
                    "SiphonBlackHolePlaceFailed",
                    "[SiphonBlackHole] Could not resolve a placement point or start its visual.",
                    2f);
                return;
            }

            // Position is set before Place so the hole state holds the target when the cycle
            // starts.
            state.Position = target;
            state.Place(now, local.DimensionIndex);
            // The config goes out on the trigger channel ahead of the place message, because
            // receivers reject a placement for an owner they hold no state for.
            SendConfig(local, state.Config, force: true);
            SendPlace(local, state, target);
            // The key press is marked consumed only after a successful placement.
            RogueActiveSkillInputGuard.MarkActivationConsumed(activeKey);
            RogueLogger.Info($"[SiphonBlackHole] Placed at {target} for {state.Config.Duration:0.#} seconds.");
        }

        public static bool TryGetHudStatus(float now, out ActiveSkillHudStatus status)
        {
            status = default;
            // Only the local player's hole is shown; without an id or a state the HUD gets
            // nothing.
            if (!RogueGameplayRuntime.TryGetLocalPlayerId(out ulong playerId)
                || !StatesByPlayer.TryGetValue(playerId, out HoleState state))
            {
                return false;
            }

            float remaining = Mathf.Max(0f, state.ActiveUntil - now);
            float cooldown = RogueDeveloperActiveSkillCooldown.LocalRemaining(state.ReadyAt, now);
            // Text shows the remaining active time first, then the cooldown, then the place
            // prompt. For example, Duration 8 placed at 100 and read at 103 gives remaining 5 and
            // the text "5.0s".
            status = new ActiveSkillHudStatus(
                "siphon_black_hole",
                RogueLocalization.Pick("SIPHON BLACK HOLE", "虹吸黑洞"),
                remaining > 0f
                    ? RogueLocalization.Format("{0:0.0}s", "{0:0.0}秒", remaining)
                    : cooldown > 0f
                        ? RogueLocalization.Format("CD {0:0.0}s", "冷却 {0:0.0}秒", cooldown)
                        : RogueLocalization.Pick("PLACE", "放置"),
                cooldown <= 0f,
                remaining > 0f,
                false,
                cooldown,
                state.Config.Cooldown,
                remaining,
                state.Config.Duration,
                new Color(0.75f, 0.48f, 1f, 1f),
                46);
            return true;
        }

        public static bool ReceiveNetworkConfig(BinaryReader reader, ulong sender, bool isHost)
        {
            // Two owner values and then five floats are read in the order SendConfig writes them.
            // All reads happen before validation, so a rejected message still consumes its whole
            // payload.
            ulong ownerId = reader.ReadUInt64();
            ulong ownerLookup = reader.ReadUInt64();
            RogueSiphonBlackHoleConfig config = Normalize(new RogueSiphonBlackHoleConfig
            {
                Duration = reader.ReadSingle(),
                Cooldown = reader.ReadSingle(),
                Range = reader.ReadSingle(),
                PullRadius = reader.ReadSingle(),
                PullSpeed = reader.ReadSingle()
            });
            // Only the host checks that the sender matches the owner; clients accept any nonzero
            // owner.
            if (ownerId == 0 || (isHost && !SenderMatchesOwner(sender, ownerLookup)))
            {
                return false;
            }
            // This creates the state for a remote owner, which ReceiveNetworkPlace later requires.
            GetOrCreate(ownerId).Config = config;
            return true;
        }

        public static bool ReceiveNetworkPlace(BinaryReader reader, ulong sender, bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            ulong ownerLookup = reader.ReadUInt64();
            // Dimension and the three position floats follow the owner values in the same order
            // SendPlace writes them.
            eDimensionIndex dimension = (eDimensionIndex)reader.ReadInt32();
            Vector3 position = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // A non-finite position, a zero owner or a missing state rejects the message before
            // any host checks.
            if (ownerId == 0 || !IsFinite(position) || (isHost && !SenderMatchesOwner(sender, ownerLookup))
                || !StatesByPlayer.TryGetValue(ownerId, out HoleState state))
            {
                return false;
            }
            float now = Time.time;
            if (isHost)
            {
                // The host accepts the placement only for a living owner in the sent dimension,
                // whose lookup matches when one was sent, and within Range plus 3 m of the point.
                // For example, Range 20 allows 23 m, compared as 529 squared. The cooldown check
                // gets the time shifted forward by one maintenance interval.
                if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out PlayerAgent owner)
                    || owner == null
                    || !owner.Alive
                    || owner.DimensionIndex != dimension
                    || owner.Owner == null
                    || (ownerLookup != 0 && owner.Owner.Lookup != ownerLookup)
                    || (owner.Position - position).sqrMagnitude
                        > Mathf.Pow(state.Config.Range + 3f, 2f)
                    || RogueDeveloperActiveSkillCooldown.IsCoolingDown(
                        owner, now + MaintenanceInterval, state.ReadyAt))
                {
                    RogueLogger.InfoRateLimited(
                        $"SiphonBlackHoleInvalidPlace:{ownerId}",
                        "[SiphonBlackHole] Rejected invalid placement request.",
                        2f);
                    return false;
                }
            }
            // The hole is placed even when the visual fails to start, so the host still pulls and
            // bursts for it.
            state.Position = position;
            state.Place(now, dimension);
            TryStartVisual(state, position);
            return true;
        }

        public static void Reset()
        {
            // Each cycle is cancelled and each visual destroyed before the dictionary is cleared;
            // the cached layer masks are kept.
            foreach (HoleState state in StatesByPlayer.Values)
            {
                state.Cycle.Cancel();
                state.DestroyVisual();
            }
            StatesByPlayer.Clear(); _nextMaintenanceAt = 0f; PullEnemyIds.Clear();
        }

        private static void MaintainVisuals(float now)
        {
            // Local id 0 when there is no local player, so the dead-player branch below cannot
            // match.
            PlayerAgent local = RogueGameplayRuntime.TryGetLocalPlayer();
            ulong localId = local != null ? RogueGameplayRuntime.GetPlayerId(local) : 0UL;
            bool host = RogueActiveSkillNetworkBridge.IsHostAuthority();
            foreach (KeyValuePair<ulong, HoleState> pair in StatesByPlayer)
            {
                HoleState state = pair.Value;
                // A dead local owner's hole is hidden and its cycle cancelled, which ends pulls
                // and bursts for it.
                if (pair.Key == localId && local != null && !local.Alive)
                {
                    state.HideVisual();
                    state.Cycle.Cancel(); continue;
                }
                // Only the host authority moves enemies.
                if (host && state.Cycle.IsPulling(now))
                {
                    PullEnemies(state, pair.Key, now);
                }
                // The cycle decides whether a burst is due, given host authority, and the damage
                // is applied only when it is above zero.
                if (state.Cycle.TryResolveBurst(now, host, out float damage) && damage > 0f)
                {
                    BurstEnemies(state, pair.Key, damage);
                }
            }
        }

        private static void UpdateVisualAnimations(float now)
        {
            // Each visible hole moves from active to collapsing when its cycle reports it ending,
            // then hides CollapseTail seconds after ActiveUntil. For example, ActiveUntil 108
            // hides it at 109.8, and UpdateCollapse gets the seconds since 108.
            foreach (HoleState state in StatesByPlayer.Values)
            {
                if (state.VisualRoot == null || !state.VisualRoot.activeSelf)
                {
                    continue;
                }
                if (!state.Collapsing && state.Cycle.IsEnding(now))
                {
                    state.BeginCollapse();
                }
                if (state.Collapsing && now >= state.ActiveUntil + CollapseTail)
                {
                    state.HideVisual();
                }
                else if (state.Collapsing)
                {
                    state.UpdateCollapse(now - state.ActiveUntil);
                }
                else if (state.Cycle.IsPulling(now))
                {
                    state.UpdateActive(now);
                }
            }
        }

        private static void PullEnemies(HoleState state, ulong ownerId, float now)
        {
            // Without a resolvable owner nothing is pulled, and this is logged at most every 2 s
            // per owner.
            if (ResolveOwner(ownerId) == null)
            {
                RogueLogger.InfoRateLimited(
                    $"SiphonBlackHoleOwner:{ownerId}",
                    $"[SiphonBlackHole] Pull owner {ownerId} is unavailable on the host.",
                    2f);
                return;
            }
            if (_pullMask < 0)
            {
                _pullMask = LayerMask.GetMask("EnemyDamagable", "Dynamic");
            }
            // Candidates come from a sphere at the hole position with PullRadius, ignoring trigger
            // colliders.
            int count = Physics.OverlapSphereNonAlloc(
                state.Position,
                state.Config.PullRadius,
                PullColliders,
                _pullMask,
                QueryTriggerInteraction.Ignore);
            if (count == PullColliders.Length)
            {
                RogueLogger.InfoRateLimited(
                    "SiphonBlackHoleCandidateLimit",
                    "[SiphonBlackHole] Pull candidate buffer filled.",
                    2f);
            }
            // Cleared on every pass, so the enemies count in the diagnostics is the number of
            // unique living enemies in this hole's dimension.
            PullEnemyIds.Clear();
            int moved = 0;
            int inRange = 0;
            int navigable = 0;
            int fallbackMoved = 0;
            for (int i = 0; i < count; i++)
            {
                EnemyAgent enemy = VelmeliaHeavyWeaponRuntime.ResolveEnemy(PullColliders[i]);
                // Dead enemies, enemies in another dimension and ones already handled this pass
                // are skipped.
                if (enemy == null || !RogueGameplayRuntime.IsEnemyAlive(enemy)
                    || enemy.DimensionIndex != state.Dimension
                    || !PullEnemyIds.Add(enemy.GetInstanceID()))
                {
                    continue;
                }

                Vector3 current = enemy.Position;
                // Distance is measured horizontally, with the hole center lowered or raised to the
                // enemy's height.
                Vector3 centerOnEnemyHeight = state.Position;
                centerOnEnemyHeight.y = current.y;
                Vector3 toCenter = centerOnEnemyHeight - current;
                float distance = toCenter.magnitude;
                // A collider inside the sphere can belong to an enemy whose own position is still
                // outside the radius.
                if (distance > state.Config.PullRadius)
                {
                    continue;
                }
                inRange++;
                // Line of sight from 0.5 m above the hole to 0.5 m above the enemy; explosion
                // blockers stop the pull. Points closer than 5 cm, 0.0025 squared, skip the ray.
                Vector3 eyeOrigin = state.Position + Vector3.up * 0.5f;
                Vector3 eyeTarget = current + Vector3.up * 0.5f;
                Vector3 eyeDelta = eyeTarget - eyeOrigin;
                if (eyeDelta.sqrMagnitude > 0.0025f && Physics.Raycast(
                    eyeOrigin, eyeDelta.normalized,
                    Mathf.Max(0f, eyeDelta.magnitude - 0.025f),
                    LayerManager.MASK_EXPLOSION_BLOCKERS,
                    QueryTriggerInteraction.Collide))
                {
                    continue;
                }
                // Enemies within 1 m are captured without being moved.
                if (distance <= 1f)
                {
                    state.Cycle.Capture(RogueGameplayRuntime.GetEnemyKey(enemy));
                    continue;
                }

                // The step stops the enemy at 1 m from the center. With PullSpeed 10, distance 4
                // gives min(1, 3) = 1 m, and distance 1.4 gives min(1, 0.4) = 0.4 m, ending
                // exactly 1 m away.
                Vector3 direction = toCenter / distance;
                Vector3 delta = direction * Mathf.Min(
                    state.Config.PullSpeed * MaintenanceInterval, distance - 1f);
                Vector3 requested = current + delta;
                INavigation navAgent = enemy.AI?.m_navMeshAgent;
                bool hasNavMeshAgent = navAgent != null && navAgent.enabled && navAgent.isOnNavMesh;
                // With an active nav agent, the new point must be on the nav graph and the nav
                // raycast to it must not hit anything.
                if (hasNavMeshAgent)
                {
                    NavMeshHit navHit = default;
                    if (!navAgent.IsPositionOnGraph(requested)
                        || navAgent.Raycast(requested, ref navHit))
                    {
                        continue;
                    }
                    navigable++;
                }
                else
                {
                    // Without an agent, the new point must resolve within 0.75 m to the same
                    // course node the enemy is already in.
                    AIG_CourseNode currentNode = enemy.CourseNode;
                    if (currentNode == null
                        || !AIG_CourseNode.TryGetCourseNode(
                            state.Dimension, requested, 0.75f, out AIG_CourseNode requestedNode)
                        || requestedNode == null
                        || requestedNode.Pointer != currentNode.Pointer)
                    {
                        continue;
                    }
                }
                // A 0.25 m sphere swept along the step, 2.5 cm past it, rejects moves into
                // explosion blockers.
                if (Physics.SphereCast(
                    current + Vector3.up * 0.5f, 0.25f, direction, out _, delta.magnitude + 0.025f,
                    LayerManager.MASK_EXPLOSION_BLOCKERS, QueryTriggerInteraction.Collide))
                {
                    continue;
                }

                if (hasNavMeshAgent)
                {
                    // After the warp, an agent that ends more than 0.2 m (0.04 squared) away from
                    // the request is left as it is and not captured.
                    enemy.AI.NavmeshAgentWarp(requested);
                    if ((navAgent.nextPosition - requested).sqrMagnitude > 0.04f)
                    {
                        continue;
                    }
                }
                else
                {
                    enemy.GoodPosition = requested;
                    fallbackMoved++;
                }
                // Both the agent position and the transform are written, and then the sync buffer
                // captures the new position with the variant matching how it was moved.
                enemy.Position = requested;
                enemy.transform.position = requested;
                if (enemy.TransfromSync != null)
                {
                    if (hasNavMeshAgent)
                    {
                        enemy.TransfromSync.CaptureToBuffer();
                    }
                    else
                    {
                        enemy.TransfromSync.CaptureToBufferFallback();
                    }
                }
                // Only enemies that were actually moved this pass, or that sit within 1 m, are
                // captured by the cycle.
                state.Cycle.Capture(RogueGameplayRuntime.GetEnemyKey(enemy));
                moved++;
            }

            // Diagnostics are logged at most every 2 s per hole; Place resets the timer so the
            // first pass logs.
            if (now >= state.NextPullDiagnosticsAt)
            {
                state.NextPullDiagnosticsAt = now + 2f;
                RogueLogger.Info(
                    $"[SiphonBlackHole] Pull colliders={count} enemies={PullEnemyIds.Count} inRange={inRange} navigable={navigable} fallbackMoved={fallbackMoved} moved={moved} captured={state.Cycle.CapturedCount} host={RogueActiveSkillNetworkBridge.IsHostAuthority()}.");
            }
        }

        private static PlayerAgent ResolveOwner(ulong ownerId)
        {
            // The network lookup is tried first, then the local player if its id matches.
            if (RogueActiveSkillNetworkBridge.TryResolvePlayer(ownerId, out PlayerAgent owner)
                && owner != null)
            {
                return owner;
            }
            PlayerAgent local = RogueGameplayRuntime.TryGetLocalPlayer();
            return local != null && RogueGameplayRuntime.GetPlayerId(local) == ownerId
                ? local : null;
        }

        private static void BurstEnemies(HoleState state, ulong ownerId, float damage)
        {
            PlayerAgent owner = ResolveOwner(ownerId);
            if (owner == null) { return; }
            // The course node is looked up at floor level, HoverHeight below the hovering hole; if
            // the lookup fails, source stays null and is passed on.
            AIG_CourseNode source = null;
            AIG_CourseNode.TryGetCourseNode(
                state.Dimension, state.Position - Vector3.up * HoverHeight,
                0.75f, out source);
            // Damage uses the pull radius around the hole position.
            int affected = RogueGameplayRuntime.ApplyToolExplosionDamageAt(
                owner, source, state.Position, state.Config.PullRadius, damage, 0f, 0u,
                "SiphonBlackHoleBurst");
            RogueLogger.Info(
                $"[SiphonBlackHole] Burst captured={state.Cycle.CapturedCount} damage={damage:0.#} radius={state.Config.PullRadius:0.#} affected={affected} host=true.");
        }

        private static bool TryResolveAimPoint(PlayerAgent player, float range, out Vector3 position)
        {
            position = default;
            try
            {
                // Camera ray up to range; with no hit, the point at full range is used.
                Vector3 origin = player.FPSCamera.Position;
                Vector3 direction = player.FPSCamera.Forward.normalized;
                if (direction.sqrMagnitude < 0.5f)
                {
                    return false;
                }
                Vector3 impact = Physics.Raycast(origin, direction, out RaycastHit hit, range,
                    LayerManager.MASK_TRIPMINE_CAMERARAY)
                    ? hit.point : origin + direction * range;
                if (_groundMask < 0)
                {
                    _groundMask = LayerMask.GetMask(
                        "Default", "Default_NoGraph", "Default_BlockGraph");
                }
                // A downward ray from 2 m above the impact, 8 m long, finds the floor up to 6 m
                // below it. Surfaces with normal.y under 0.45 are rejected, and so are floors more
                // than 0.25 m above the impact.
                if (!Physics.Raycast(impact + Vector3.up * 2f, Vector3.down,
                    out RaycastHit floor, 8f, _groundMask, QueryTriggerInteraction.Ignore)
                    || floor.normal.y < 0.45f || floor.point.y > impact.y + 0.25f)
                {
                    return false;
                }
                // The hole hovers above the floor; a floor at y 0.5 gives y 2.0.
                position = floor.point + Vector3.up * HoverHeight;
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    "SiphonBlackHoleAim", "[SiphonBlackHole] Could not resolve aim point: " + ex.Message, 2f);
                return false;
            }
        }

        private static bool TryStartVisual(HoleState state, Vector3 position)
        {
            try
            {
                // An existing instance is reused; only a new one uses spawn budget, and an
                // instance that fails to bind is destroyed.
                if (state.VisualRoot == null)
                {
                    if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1))
                    {
                        return false;
                    }
                    GameObject prefab = KrpAssetManager.LoadGameObject(AssetId);
                    if (prefab == null)
                    {
                        return false;
                    }
                    GameObject instance = UnityEngine.Object.Instantiate(prefab);
                    if (!state.BindVisual(instance))
                    {
                        UnityEngine.Object.Destroy(instance);
                        return false;
                    }
                    KrpVisualBudgetRuntime.RegisterVisualRoot(instance);
                }
                // The render origin moves toward the camera by min(0.15, half the distance), only
                // beyond 0.5 m; a camera 10 m away gives a 0.15 m shift. The light still uses the
                // true position.
                Vector3 renderOrigin = position;
                Camera localCamera = RogueGameplayRuntime.TryGetLocalViewCamera();
                if (localCamera != null)
                {
                    Vector3 toCamera = localCamera.transform.position - position;
                    float distance = toCamera.magnitude;
                    if (distance > 0.5f)
                    {
                        renderOrigin += toCamera * (Mathf.Min(0.15f, distance * 0.5f) / distance);
                    }
                }
                state.StartVisual(renderOrigin, VisualScale);
                KrpTransientVisualRuntime.SpawnPointLight(
                    position, new Color(1f, 0.2f, 0.2f), 2f, 5f,
                    state.Config.Duration + CollapseTail, "SiphonBlackHole");
                return true;
            }
            catch (Exception ex)
            {
                // On any exception the visual is destroyed, so the next attempt builds a fresh
                // instance.
                state.DestroyVisual();
                RogueLogger.InfoRateLimited(
                    "SiphonBlackHoleVisual", "[SiphonBlackHole] Could not start visual: " + ex.Message, 2f);
                return false;
            }
        }

        private static void SendConfig(
            PlayerAgent player, RogueSiphonBlackHoleConfig config, bool force = false)
        {
            // The same payload goes on both channels; force selects the trigger channel instead of
            // the config channel.
            Action<BinaryWriter> write = writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write(config.Duration); writer.Write(config.Cooldown); writer.Write(config.Range);
                writer.Write(config.PullRadius); writer.Write(config.PullSpeed);
            };
            if (force)
            {
                RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.SiphonBlackHoleConfig, write);
                return;
            }
            RogueActiveSkillNetworkBridge.TrySendConfig(RogueActiveSkillNetworkEventKind.SiphonBlackHoleConfig, write);
        }

        private static void SendPlace(PlayerAgent player, HoleState state, Vector3 position)
        {
            RogueActiveSkillNetworkBridge.TrySendTrigger(RogueActiveSkillNetworkEventKind.SiphonBlackHolePlace, writer =>
            {
                RogueActiveSkillNetworkBridge.WriteOwner(writer, player);
                writer.Write((int)state.Dimension); writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
            });
        }

        private static HoleState GetOrCreate(ulong playerId)
        {
            // Missing states are created with a default config.
            if (!StatesByPlayer.TryGetValue(playerId, out HoleState state))
            {
                state = new HoleState();
                StatesByPlayer[playerId] = state;
            }
            return state;
        }

        private static RogueSiphonBlackHoleConfig Normalize(RogueSiphonBlackHoleConfig config)
        {
            // Values are clamped to fixed ranges. For example, Duration 40 becomes 30, and then
            // Cooldown 5 becomes 31.8, because the cooldown floor is the clamped duration plus
            // CollapseTail.
            float duration = Mathf.Clamp(config.Duration, 1f, 30f);
            return new RogueSiphonBlackHoleConfig
            {
                Duration = duration,
                Cooldown = Mathf.Clamp(config.Cooldown, duration + CollapseTail, 300f),
                Range = Mathf.Clamp(config.Range, 1f, 40f),
                PullRadius = Mathf.Clamp(config.PullRadius, 1f, 30f),
                PullSpeed = Mathf.Clamp(config.PullSpeed, 1f, 25f)
            };
        }

        /// <summary>
        /// A zero sender or a zero lookup counts as a match.
        /// </summary>
        private static bool SenderMatchesOwner(ulong sender, ulong ownerLookup) =>
            sender == 0UL || ownerLookup == 0UL || sender == ownerLookup;
        private static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// Per-player hole: timing lives in Cycle, while this class holds placement, config,
        /// cooldown and the bound visual's particle phases.
        /// </summary>
        private sealed class HoleState
        {
            private ParticleSystem _rootParticles, _openParticles, _collapseParticles;
            private ParticleSystem[] _sustainedParticles = Array.Empty<ParticleSystem>();
            private GameObject _open, _collapse;
            private float _visualScale;
            private bool _visualBurstFired;
            public eDimensionIndex Dimension { get; private set; }
            /// <summary>
            /// Time the next placement is allowed; set by Place.
            /// </summary>
            public float ReadyAt { get; private set; }
            public float ActiveUntil => Cycle.ActiveUntil;
            public SiphonBlackHoleCycle Cycle { get; } = new();
            public float NextPullDiagnosticsAt { get; set; }
            public RogueSiphonBlackHoleConfig Config { get; set; } = new();
            public Vector3 Position { get; set; }
            public bool Collapsing { get; private set; }
            public GameObject VisualRoot { get; private set; }

            public void Place(float now, eDimensionIndex dimension)
            {
                Dimension = dimension;
                // The cycle starts from the current config's duration, and the cooldown is counted
                // from the same moment.
                Cycle.Place(now, Config.Duration);
                NextPullDiagnosticsAt = now;
                ReadyAt = now + Config.Cooldown;
            }

            public bool BindVisual(GameObject instance)
            {
                // Binding needs a root particle system plus "open" and "collapse" children with
                // particle systems; every other particle system counts as sustained.
                Transform openPhase = instance.transform.Find("open");
                Transform collapsePhase = instance.transform.Find("collapse");
                _rootParticles = instance.GetComponent<ParticleSystem>();
                _openParticles = openPhase?.GetComponent<ParticleSystem>();
                _collapseParticles = collapsePhase?.GetComponent<ParticleSystem>();
                if (_rootParticles == null || _openParticles == null || _collapseParticles == null)
                {
                    return false;
                }
                _open = openPhase.gameObject;
                _collapse = collapsePhase.gameObject;
                var sustained = new List<ParticleSystem>();
                foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!particle.transform.IsChildOf(openPhase)
                        && !particle.transform.IsChildOf(collapsePhase))
                    {
                        sustained.Add(particle);
                    }
                }
                _sustainedParticles = sustained.ToArray();
                // Lights in the prefab are removed at once; lighting comes from the separately
                // spawned point lights.
                foreach (Light visualLight in instance.GetComponentsInChildren<Light>(true))
                {
                    if (visualLight != null)
                    {
                        UnityEngine.Object.DestroyImmediate(visualLight.gameObject);
                    }
                }
                VisualRoot = instance;
                // The bound instance starts hidden until StartVisual shows it.
                instance.SetActive(false);
                return true;
            }

            public void StartVisual(Vector3 position, float scale)
            {
                // An unbound visual throws here, and TryStartVisual catches it.
                if (VisualRoot == null || _rootParticles == null || _openParticles == null
                    || _open == null || _collapse == null)
                {
                    throw new InvalidOperationException("Black-hole visual is not bound.");
                }
                // Hiding first resets particles and phases, so a reused instance restarts cleanly
                // with only the open phase playing.
                HideVisual();
                VisualRoot.transform.SetPositionAndRotation(position, Quaternion.identity);
                VisualRoot.transform.localScale = Vector3.one * scale;
                _visualScale = scale;
                _open.SetActive(false);
                _collapse.SetActive(false);
                VisualRoot.SetActive(true);
                _rootParticles.Clear(true);
                _rootParticles.Play(true);
                _open.SetActive(true);
                _openParticles.Clear(true);
                _openParticles.Play(true);
                Collapsing = false;
                _visualBurstFired = false;
            }

            public void UpdateActive(float now)
            {
                // Progress is the fraction of the duration elapsed; 4 s into an 8 s hole gives
                // 0.5.
                float progress = Mathf.Clamp01((now - Cycle.StartedAt)
                    / Config.Duration);
                if (VisualRoot != null)
                {
                    VisualRoot.transform.localScale = Vector3.one * _visualScale
                        * SiphonBlackHolePresentation.ActiveScale(progress);
                }
                UpdateRotation(now - Cycle.StartedAt);
            }

            private void UpdateRotation(float age)
            {
                if (VisualRoot != null)
                {
                    // Rotation is about the z axis only, driven by the hole's age.
                    VisualRoot.transform.localRotation = Quaternion.Euler(
                        0f, 0f, SiphonBlackHolePresentation.RotationAngle(age, Config.Duration));
                }
            }

            public void BeginCollapse()
            {
                if (VisualRoot == null || _rootParticles == null
                    || _collapse == null || _collapseParticles == null)
                {
                    return;
                }
                // Open particles stop emitting but keep their live particles while the collapse
                // phase plays.
                _openParticles?.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _collapse.SetActive(true);
                _collapseParticles.Clear(true);
                _collapseParticles.Play(true);
                Collapsing = true;
            }

            public void UpdateCollapse(float elapsed)
            {
                if (VisualRoot != null)
                {
                    VisualRoot.transform.localScale = Vector3.one * _visualScale
                        * SiphonBlackHolePresentation.CollapseScale(elapsed);
                }
                // The angle keeps counting from Duration, so the spin carries on from where the
                // active phase ended.
                UpdateRotation(Config.Duration + elapsed);
                // At 0.28 s into the collapse, once per placement, sustained particles are cleared
                // and a 0.2 s flash light is spawned.
                if (!_visualBurstFired && elapsed >= 0.28f)
                {
                    _visualBurstFired = true;
                    foreach (ParticleSystem particle in _sustainedParticles)
                    {
                        particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    KrpTransientVisualRuntime.SpawnPointLight(
                        Position, new Color(1f, 0.15f, 0.08f), 4f, 8f, 0.2f, "SiphonBlackHoleBurst");
                }
            }

            public void HideVisual()
            {
                if (VisualRoot != null)
                {
                    // Hiding keeps the instance for reuse; only DestroyVisual releases it.
                    _rootParticles?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    VisualRoot.SetActive(false);
                }
                _open?.SetActive(false);
                _collapse?.SetActive(false);
                Collapsing = false;
            }

            public void DestroyVisual()
            {
                if (VisualRoot != null)
                {
                    UnityEngine.Object.Destroy(VisualRoot);
                }
                // Every reference is cleared, so the next TryStartVisual instantiates and binds a
                // new prefab.
                VisualRoot = null; _rootParticles = _openParticles = _collapseParticles = null;
                _open = _collapse = null; _sustainedParticles = Array.Empty<ParticleSystem>();
            }
        }
    }
}
