/*
 * Turns flare items thrown by the local player into timed ground burn zones that damage enemies,
 * and mirrors those zones to other peers. ArmForLocalPlayer stores and broadcasts the local
 * config, and OnThrownFlareSpawned queues matching thrown items. Tick is meant to be called often
 * but does work once per MaintenanceInterval: it resends the config every 5 s, turns settled
 * flares into zones, then ticks the zones. Peers store configs through ReceiveNetworkConfig, and
 * ReceiveNetworkPlace accepts a zone only after a config exists for its owner. Only the host
 * authority applies damage, every peer keeps the zones' visuals, and Reset clears all of this
 * static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using QualeTra.Networking;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public static class RoguePurifyingFlameRuntime
    {
        private const string VisualAssetId = "velmelia.visual.purifying_flame_ground";
        /// <summary>
        /// Tick works at most once per this many seconds, so StableTicks in TickPendingFlares
        /// counts steps of about 0.1 s, and zone damage ticks land on these steps.
        /// </summary>
        private const float MaintenanceInterval = 0.1f;
        /// <summary>
        /// Seconds an expired zone keeps its fading particles before its visual is destroyed and
        /// the zone is removed.
        /// </summary>
        private const float VisualTail = 2.0f;
        /// <summary>
        /// Caps the number of live zones (StartZone evicts the oldest) and the item-id count
        /// accepted in a network config.
        /// </summary>
        private const int MaxZones = 16;
        /// <summary>
        /// Fallback ids that FlameConfig uses when it is given a null list or a list with no
        /// positive ids.
        /// </summary>
        private static readonly int[] DefaultFlareItemIds = { 114, 130, 167, 174 };
        /// <summary>
        /// Set by ArmForLocalPlayer, cleared by Reset; local zones are built with this config, and
        /// a null value stops local flares from making zones.
        /// </summary>
        private static FlameConfig _localConfig;
        /// <summary>
        /// Configs per player id, for the local player and for remote owners; ReceiveNetworkPlace
        /// rejects an owner with no entry here.
        /// </summary>
        private static readonly Dictionary<ulong, FlameConfig> ConfigsByOwner = new();
        private static readonly List<PendingFlare> PendingFlares = new();
        private static readonly List<BurnZone> Zones = new();
        /// <summary>
        /// Highest accepted placement sequence per owner, used to drop repeated or out-of-order
        /// place messages.
        /// </summary>
        private static readonly Dictionary<ulong, int> LastSequenceByOwner = new();
        /// <summary>
        /// Id the local config was last stored under, so Tick can remove the old entry if the local
        /// player's id changes.
        /// </summary>
        private static ulong _localOwnerId;
        private static float _nextMaintenanceAt;
        private static float _nextConfigSyncAt;
        /// <summary>
        /// Local placement counter, pre-incremented, so the first local zone gets 1; receivers
        /// require a sequence above zero.
        /// </summary>
        private static int _sequence;
        /// <summary>
        /// Cached layer mask; zero means it has not been computed yet.
        /// </summary>
        private static int _worldMask;

        /// <summary>
        /// Builds the local config, which FlameConfig clamps, and if the local player exists,
        /// stores it under their id and force-sends it. If there is no local player yet, the
        /// periodic sync in Tick stores and sends it once one appears.
        /// </summary>
        public static void ArmForLocalPlayer(
            float radius,
            float duration,
            float damagePerSecond,
            float tickInterval,
            IReadOnlyList<int> flareItemIds)
        {
            _localConfig = new FlameConfig(
                radius,
                duration,
                damagePerSecond,
                tickInterval,
                flareItemIds);
            PlayerAgent localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            if (localPlayer != null)
            {
                _localOwnerId = RogueGameplayRuntime.GetPlayerId(localPlayer);
                ConfigsByOwner[_localOwnerId] = _localConfig;
                SendConfig(
                    localPlayer,
                    _localConfig,
                    true);
            }
            // Zero makes the next maintenance pass resend the config at once.
            _nextConfigSyncAt = 0f;
            RogueLogger.Info(
                $"[PurifyingFlame] Glowstick burn armed. Radius={_localConfig.Radius:0.#}m duration={_localConfig.Duration:0.#}s damage={_localConfig.DamagePerSecond:0.#}/s.");
        }

        /// <summary>
        /// Returns true for a nonzero id found in the local config or in any owner's config; zero
        /// is rejected before any lookup.
        /// </summary>
        public static bool ShouldTrackFlareItem(uint itemId)
        {
            if (itemId == 0)
            {
                return false;
            }

            if (_localConfig != null && _localConfig.ContainsItem(itemId))
            {
                return true;
            }

            foreach (FlameConfig config in ConfigsByOwner.Values)
            {
                if (config.ContainsItem(itemId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queues a thrown item only when the local player threw it, the card effect is owned
        /// locally and the item id is in the local config. Throws by other players are ignored
        /// here; their zones come in through ReceiveNetworkPlace.
        /// </summary>
        public static void OnThrownFlareSpawned(
            pItemData itemData,
            ISyncedItem syncedItem,
            PlayerAgent sourceAgent)
        {
            FlameConfig config = _localConfig;
            if (config == null ||
                sourceAgent == null ||
                syncedItem == null ||
                !RogueGameplayRuntime.IsLocalCardEffectOwner(
                    "PurifyingFlame",
                    sourceAgent))
            {
                return;
            }

            ulong ownerId = RogueGameplayRuntime.GetPlayerId(sourceAgent);
            PlayerAgent localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
            if (ownerId == 0 ||
                localPlayer == null ||
                ownerId != RogueGameplayRuntime.GetPlayerId(localPlayer))
            {
                return;
            }

            Item item = syncedItem.GetItem();
            // If the item data passed in has no id, the id is read from the item's own data.
            uint itemId = itemData.itemID_gearCRC;
            if (itemId == 0 &&
                item != null)
            {
                itemId = item.pItemData.itemID_gearCRC;
            }
            if (item == null ||
                !config.ContainsItem(itemId) ||
                item.transform == null)
            {
                return;
            }

            // The instance id stops the same item from being queued twice if this callback runs
            // again for it.
            int itemKey = item.GetInstanceID();
            foreach (PendingFlare pending in PendingFlares)
            {
                if (pending.ItemKey == itemKey)
                {
                    return;
                }
            }

            // The config is stored and force-sent here, so peers can hold it before a place
            // message for this flare goes out.
            _localOwnerId = ownerId;
            ConfigsByOwner[ownerId] = config;
            SendConfig(
                sourceAgent,
                config,
                true);
            PendingFlares.Add(new PendingFlare(
                itemKey,
                ownerId,
                item.transform,
                sourceAgent.DimensionIndex,
                itemId,
                Time.time));
        }

        /// <summary>
        /// Returns at once when nothing is pending, no zone is live and no local config is armed.
        /// Otherwise the rest runs at most once per MaintenanceInterval.
        /// </summary>
        public static void Tick(float now)
        {
            bool flareWasThrown = PendingFlares.Count > 0;
            if (!flareWasThrown &&
                Zones.Count == 0 &&
                _localConfig == null)
            {
                return;
            }

            if (now < _nextMaintenanceAt)
            {
                return;
            }
            _nextMaintenanceAt = now + MaintenanceInterval;

            // Every 5 s the local config is sent again through the non-forced path. If the local
            // player's id changed since the last entry, the old key is removed so the config is
            // not held under two ids.
            if (_localConfig != null &&
                now >= _nextConfigSyncAt)
            {
                _nextConfigSyncAt = now + 5f;
                PlayerAgent localPlayer = RogueGameplayRuntime.TryGetLocalPlayer();
                if (localPlayer != null)
                {
                    ulong ownerId = RogueGameplayRuntime.GetPlayerId(localPlayer);
                    if (ownerId != 0)
                    {
                        if (_localOwnerId != 0 &&
                            _localOwnerId != ownerId)
                        {
                            ConfigsByOwner.Remove(_localOwnerId);
                        }
                        _localOwnerId = ownerId;
                        ConfigsByOwner[ownerId] = _localConfig;
                        SendConfig(
                            localPlayer,
                            _localConfig,
                            false);
                    }
                }
            }

            // Flares are settled before zones tick. Because a new zone's NextDamageAt equals now,
            // the host gives it its first damage tick in the same pass.
            TickPendingFlares(now);
            TickZones(now);
        }

        /// <summary>
        /// Reads the owner id, the owner lookup, four floats, a byte count and that many int32 item
        /// ids, in the order SendConfig writes them. It rejects a zero owner, a count of 0 or above
        /// MaxZones, non-finite numbers, and, on the host, a lookup that does not match the sender.
        /// Accepted values are clamped by FlameConfig, so a radius of 50 becomes 12.
        /// </summary>
        public static bool ReceiveNetworkConfig(
            BinaryReader reader,
            ulong sender,
            bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            ulong ownerLookup = reader.ReadUInt64();
            float radius = reader.ReadSingle();
            float duration = reader.ReadSingle();
            float damagePerSecond = reader.ReadSingle();
            float tickInterval = reader.ReadSingle();
            byte itemCount = reader.ReadByte();
            if (ownerId == 0 ||
                itemCount == 0 ||
                itemCount > MaxZones ||
                !IsFinite(radius) ||
                !IsFinite(duration) ||
                !IsFinite(damagePerSecond) ||
                !IsFinite(tickInterval) ||
                (isHost && !SenderMatchesOwner(sender, ownerLookup)))
            {
                return false;
            }

            int[] itemIds = new int[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                itemIds[i] = reader.ReadInt32();
            }

            // This replaces any earlier config for the owner. Zones that already exist keep the
            // FlameConfig instance they were built with.
            ConfigsByOwner[ownerId] = new FlameConfig(
                radius,
                duration,
                damagePerSecond,
                tickInterval,
                itemIds);
            return true;
        }

        /// <summary>
        /// The wire order matches the writer in TickPendingFlares: owner id, lookup, sequence, item
        /// id, dimension as an int, then position x, y and z.
        /// </summary>
        public static bool ReceiveNetworkPlace(
            BinaryReader reader,
            ulong sender,
            bool isHost)
        {
            ulong ownerId = reader.ReadUInt64();
            ulong ownerLookup = reader.ReadUInt64();
            int sequence = reader.ReadInt32();
            uint itemId = reader.ReadUInt32();
            eDimensionIndex dimension = (eDimensionIndex)reader.ReadInt32();
            Vector3 position = new(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
            if (ownerId == 0 ||
                sequence <= 0 ||
                !IsFinite(position) ||
                (isHost && !SenderMatchesOwner(sender, ownerLookup)) ||
                !ConfigsByOwner.TryGetValue(
                    ownerId,
                    out FlameConfig config) ||
                !config.ContainsItem(itemId))
            {
                return false;
            }

            // Sequences must rise strictly for each owner: once 5 is accepted, a later 5 or 3 from
            // that owner is dropped.
            if (LastSequenceByOwner.TryGetValue(ownerId, out int lastSequence) &&
                sequence <= lastSequence)
            {
                return false;
            }

            // The host also requires that the owner resolves, is in the same dimension and is
            // within 45 m of the claimed position (compared squared, 2025).
            if (isHost &&
                (!RogueActiveSkillNetworkBridge.TryResolvePlayer(
                     ownerId,
                     out PlayerAgent owner) ||
                 owner == null ||
                 owner.DimensionIndex != dimension ||
                 (owner.Position - position).sqrMagnitude >
                 45f * 45f))
            {
                RogueLogger.InfoRateLimited(
                    $"PurifyingFlamePlace:{ownerId}",
                    "[PurifyingFlame] Rejected invalid glowstick burn position.",
                    2f);
                return false;
            }

            // The sequence is stored only after every check has passed, so a rejected message does
            // not move it forward.
            LastSequenceByOwner[ownerId] = sequence;
            // The zone's lifetime starts at this peer's Time.time when the message arrives, not at
            // the sender's clock.
            StartZone(
                ownerId,
                sequence,
                config,
                dimension,
                position,
                Time.time);
            return true;
        }

        /// <summary>
        /// Destroys each zone's visual before clearing the lists. The cached mask is zeroed so
        /// GetWorldMask computes it again on next use, and the local sequence goes back to 0.
        /// </summary>
        public static void Reset()
        {
            foreach (BurnZone zone in Zones)
            {
                DestroyVisual(zone);
            }
            Zones.Clear();
            PendingFlares.Clear();
            ConfigsByOwner.Clear();
            LastSequenceByOwner.Clear();
            _localConfig = null;
            _localOwnerId = 0;
            _nextMaintenanceAt = 0f;
            _nextConfigSyncAt = 0f;
            _sequence = 0;
            _worldMask = 0;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. A flare whose object is gone
        /// or inactive, or which is older than 5 s, is dropped. In the first 0.45 s only its
        /// position is recorded. After that, StableTicks counts passes in a row in which it moved
        /// less than about 0.12 m (squared 0.015). Three such passes, or an age of 2 s, settle it.
        /// For example, a flare that stops at 0.8 s counts 1, 2 and 3 at 0.9, 1.0 and 1.1 s, and
        /// settles at 1.1 s.
        /// </summary>
        private static void TickPendingFlares(float now)
        {
            for (int i = PendingFlares.Count - 1; i >= 0; i--)
            {
                PendingFlare flare = PendingFlares[i];
                if (flare.Transform == null ||
                    flare.Transform.gameObject == null ||
                    !flare.Transform.gameObject.activeInHierarchy ||
                    now - flare.SpawnedAt > 5f)
                {
                    PendingFlares.RemoveAt(i);
                    continue;
                }

                Vector3 position = flare.Transform.position;
                float age = now - flare.SpawnedAt;
                if (age < 0.45f)
                {
                    flare.LastPosition = position;
                    continue;
                }

                flare.StableTicks = (position - flare.LastPosition).sqrMagnitude <
                    0.015f ?
                    flare.StableTicks + 1 :
                    0;
                flare.LastPosition = position;
                if (flare.StableTicks < 3 &&
                    age < 2.0f)
                {
                    continue;
                }

                // A settled flare is removed before any early exit, so each flare yields at most
                // one zone.
                PendingFlares.RemoveAt(i);
                // With no local config or no owner id, the settled flare is dropped without a
                // zone.
                if (_localConfig == null ||
                    flare.OwnerId == 0)
                {
                    continue;
                }

                // The zone is placed on the ground below where the flare came to rest, not at the
                // flare itself.
                Vector3 groundPosition =
                    ResolveGroundPosition(position);
                int sequence = ++_sequence;
                StartZone(
                    flare.OwnerId,
                    sequence,
                    _localConfig,
                    flare.Dimension,
                    groundPosition,
                    now);
                // The config is force-sent just before the place trigger, so receivers have a
                // config to check this item id against.
                PlayerAgent localPlayer =
                    RogueGameplayRuntime.TryGetLocalPlayer();
                if (localPlayer != null &&
                    RogueGameplayRuntime.GetPlayerId(localPlayer) ==
                    flare.OwnerId)
                {
                    SendConfig(
                        localPlayer,
                        _localConfig,
                        true);
                }
                // The lambda captures this pass's sequence and ground position, and its write
                // order must match the reads in ReceiveNetworkPlace. The lookup written second is
                // the value the host compares with the sender.
                RogueActiveSkillNetworkBridge.TrySendTrigger(
                    RogueActiveSkillNetworkEventKind
                        .PurifyingFlamePlace,
                    writer =>
                    {
                        writer.Write(flare.OwnerId);
                        writer.Write(RogueEventSync
                            .GetLocalLookup());
                        writer.Write(sequence);
                        writer.Write(flare.ItemId);
                        writer.Write((int)flare.Dimension);
                        writer.Write(groundPosition.x);
                        writer.Write(groundPosition.y);
                        writer.Write(groundPosition.z);
                    });
            }
        }

        /// <summary>
        /// An expired zone enters a stopping phase once. Its ground renderer is hidden and its
        /// particles stop emitting, while existing particles fade. After VisualTail more seconds,
        /// its visual is destroyed and the zone is removed. For example, a zone with a Duration of
        /// 8 started at 10 stops at 18 and is removed on the first pass at or after 20.
        /// </summary>
        private static void TickZones(float now)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                BurnZone zone = Zones[i];
                if (now >= zone.ExpiresAt)
                {
                    if (!zone.Stopping)
                    {
                        zone.Stopping = true;
                        if (zone.GroundRenderer != null)
                        {
                            zone.GroundRenderer.enabled = false;
                        }
                        if (zone.Particles != null)
                        {
                            foreach (ParticleSystem particle in
                                zone.Particles)
                            {
                                if (particle != null)
                                {
                                    particle.Stop(
                                        false,
                                        ParticleSystemStopBehavior
                                            .StopEmitting);
                                }
                            }
                        }
                    }
                    if (now >= zone.ExpiresAt + VisualTail)
                    {
                        DestroyVisual(zone);
                        Zones.RemoveAt(i);
                    }
                    continue;
                }

                // Only the host applies damage, and clients keep zones for visuals only.
                // NextDamageAt is advanced from now, so with 0.1 s passes and a 0.25 s interval,
                // ticks fire at 0, 0.3 and 0.6 s.
                if (!RogueActiveSkillNetworkBridge
                        .IsHostAuthority() ||
                    now < zone.NextDamageAt)
                {
                    continue;
                }

                ApplyBurnTick(zone);
                zone.NextDamageAt = now +
                    zone.Config.TickInterval;
            }
        }

        /// <summary>
        /// Damage is credited to the zone's owner, and the tick is skipped if the owner does not
        /// resolve or is in another dimension. The enemy search is centred on the owner, with a
        /// radius of the owner-to-zone distance plus the zone radius plus 2, so every point of the
        /// zone lies within it. For example, an owner 10 m away from a zone of radius 4 gives a
        /// search radius of 16.
        /// </summary>
        private static void ApplyBurnTick(BurnZone zone)
        {
            if (!RogueActiveSkillNetworkBridge.TryResolvePlayer(
                    zone.OwnerId,
                    out PlayerAgent owner) ||
                owner == null ||
                owner.DimensionIndex != zone.Dimension)
            {
                return;
            }

            float searchRadius = Vector3.Distance(
                    owner.Position,
                    zone.Position) +
                zone.Config.Radius + 2f;
            float radiusSq =
                zone.Config.Radius * zone.Config.Radius;
            var enemies =
                RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(
                    owner,
                    searchRadius);
            foreach (EnemyAgent enemy in enemies)
            {
                if (enemy == null ||
                    !RogueGameplayRuntime.IsEnemyAlive(enemy))
                {
                    continue;
                }
                Vector3 offset = enemy.Position - zone.Position;
                // The zone is a cylinder: the height difference must be within 2.5 m, and the
                // check against the radius uses x and z only. A line of sight is then required
                // from just above the zone centre to 0.8 m above the enemy's position.
                if (Mathf.Abs(offset.y) > 2.5f ||
                    offset.x * offset.x + offset.z * offset.z > radiusSq ||
                    !CanReach(
                        zone.Position + Vector3.up * 0.25f,
                        enemy.Position + Vector3.up * 0.8f,
                        enemy))
                {
                    continue;
                }
                // Damage per tick is damage per second times the interval, so 20/s with a 0.5 s
                // interval deals 10 each tick.
                RogueGameplayRuntime.ApplyToolDamageToEnemy(
                    enemy,
                    owner,
                    zone.Config.DamagePerSecond *
                        zone.Config.TickInterval,
                    0f,
                    0,
                    "PurifyingFlame",
                    false,
                    false);
            }
        }

        /// <summary>
        /// A zone with the same owner and sequence as an existing one is ignored, so a repeated
        /// delivery does nothing. At MaxZones the earliest-added zone is evicted. The visual is
        /// spawned only when the prefab loads and the visual budget allows it. The zone is added
        /// either way, so damage does not depend on the visual.
        /// </summary>
        private static void StartZone(
            ulong ownerId,
            int sequence,
            FlameConfig config,
            eDimensionIndex dimension,
            Vector3 position,
            float now)
        {
            foreach (BurnZone existing in Zones)
            {
                if (existing.OwnerId == ownerId &&
                    existing.Sequence == sequence)
                {
                    return;
                }
            }

            if (Zones.Count >= MaxZones)
            {
                DestroyVisual(Zones[0]);
                Zones.RemoveAt(0);
            }

            var zone = new BurnZone(
                ownerId,
                sequence,
                config,
                dimension,
                position,
                now);

            GameObject prefab =
                KrpAssetManager.LoadGameObject(VisualAssetId);
            if (prefab != null &&
                KrpSelfBudgetRuntime.TryConsumeVisualSpawn(1, false))
            {
                try
                {
                    GameObject visual =
                        UnityEngine.Object.Instantiate(prefab);
                    zone.Visual = visual;
                    visual.name =
                        "KRP_PurifyingFlame_Ground";
                    visual.transform.position = position;
                    // Scale is radius divided by 4, so a radius of 4 gives scale 1 and a radius of
                    // 8 gives scale 2. ConformGroundMesh uses the same factor.
                    visual.transform.localScale =
                        Vector3.one * (config.Radius / 4f);
                    ConformGroundMesh(zone);
                    Il2CppArrayBase<ParticleSystem> particles =
                        visual.GetComponentsInChildren<ParticleSystem>();
                    foreach (ParticleSystem particle in particles)
                    {
                        particle.Play(false);
                    }
                    // The particle systems are copied into a managed array, which TickZones walks
                    // later to stop emission.
                    zone.Particles = new ParticleSystem[
                        particles.Length];
                    for (int i = 0; i <
                        particles.Length; i++)
                    {
                        zone.Particles[i] = particles[i];
                    }
                    KrpVisualBudgetRuntime.RegisterVisualRoot(
                        visual,
                        false);
                }
                catch (Exception exception)
                {
                    // If setup throws, any partly built visual is destroyed, and the zone is still
                    // added below without it.
                    DestroyVisual(zone);
                    RogueLogger.InfoRateLimited(
                        "PurifyingFlameGroundVisual",
                        "[PurifyingFlame] Ground fire visual failed: " +
                        exception.Message,
                        2f);
                }
            }

            Zones.Add(zone);
            RogueLogger.InfoRateLimited(
                $"PurifyingFlameZone:{ownerId}:{sequence}",
                $"[PurifyingFlame] Ground burn started at {position}. Radius={config.Radius:0.#}m duration={config.Duration:0.#}s host={RogueActiveSkillNetworkBridge.IsHostAuthority()}.",
                1f);
        }

        /// <summary>
        /// Clones the ground mesh so the shared prefab mesh is left unchanged. For each vertex, it
        /// casts a ray from 2 m above the vertex's scaled horizontal position straight down for 4
        /// m. A hit with normal.y of at least 0.45, within 1.5 m of the centre's height, lifts the
        /// vertex to 0.035 above the hit, converted back to local space by dividing by scale. For
        /// example, with the centre at y 10, a hit at 10.5 and scale 2, local y = (10.535 − 10) / 2
        /// = 0.2675.
        /// </summary>
        private static void ConformGroundMesh(BurnZone zone)
        {
            GameObject visual = zone.Visual;
            if (visual == null)
            {
                return;
            }
            Transform ground = visual.transform.Find(
                "flowing_ground");
            if (ground == null)
            {
                return;
            }
            MeshFilter filter =
                ground.GetComponent<MeshFilter>();
            MeshRenderer renderer =
                ground.GetComponent<MeshRenderer>();
            if (filter == null ||
                renderer == null ||
                filter.sharedMesh == null)
            {
                return;
            }

            Mesh mesh = UnityEngine.Object.Instantiate(
                filter.sharedMesh);
            mesh.name =
                "KRP_PurifyingFlame_ConformedGround";
            // The clone is stored on the zone so DestroyVisual can destroy it; destroying the
            // GameObject does not free a mesh created by Instantiate.
            zone.GroundMesh = mesh;
            zone.GroundRenderer = renderer;

            var vertices = mesh.vertices;
            var supported = new bool[
                vertices.Length];
            float scale = zone.Config.Radius / 4f;
            Vector3 center = zone.Position;
            for (int i = 0; i <
                vertices.Length; i++)
            {
                Vector3 local = vertices[i];
                Vector3 world = center + new Vector3(
                    local.x * scale,
                    0f,
                    local.z * scale);
                Ray downward = new(
                    world + Vector3.up * 2.0f,
                    Vector3.down);
                if (!Physics.Raycast(
                        downward,
                        out RaycastHit hit,
                        4.0f,
                        GetWorldMask(),
                        QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < 0.45f ||
                    Mathf.Abs(hit.point.y - center.y) > 1.5f)
                {
                    continue;
                }
                local.y = (hit.point.y + 0.035f -
                    center.y) / scale;
                vertices[i] = local;
                supported[i] = true;
            }

            // A triangle is kept only if all three of its vertices found ground and no edge spans
            // more than 1.25 m of world height, so faces over gaps or ledges are dropped.
            var triangles = mesh.triangles;
            var conformedTriangles = new List<int>(
                triangles.Length);
            for (int i = 0; i <
                triangles.Length; i += 3)
            {
                int a = triangles[i];
                int b = triangles[i + 1];
                int c = triangles[i + 2];
                if (!supported[a] ||
                    !supported[b] ||
                    !supported[c] ||
                    Mathf.Abs(
                        vertices[a].y - vertices[b].y) *
                        scale > 1.25f ||
                    Mathf.Abs(
                        vertices[b].y - vertices[c].y) *
                        scale > 1.25f ||
                    Mathf.Abs(
                        vertices[c].y - vertices[a].y) *
                        scale > 1.25f)
                {
                    continue;
                }
                conformedTriangles.Add(a);
                conformedTriangles.Add(b);
                conformedTriangles.Add(c);
            }

            mesh.vertices = vertices;
            mesh.triangles =
                conformedTriangles.ToArray();
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
            // If no triangle remains, the ground renderer is turned off.
            renderer.enabled = conformedTriangles.Count > 0;
        }

        /// <summary>
        /// Each field is set to null after it is destroyed, so calling this again does nothing
        /// more. Dropping the renderer reference also stops TickZones from touching it.
        /// </summary>
        private static void DestroyVisual(BurnZone zone)
        {
            if (zone.Visual != null)
            {
                UnityEngine.Object.Destroy(zone.Visual);
                zone.Visual = null;
            }
            if (zone.GroundMesh != null)
            {
                UnityEngine.Object.Destroy(zone.GroundMesh);
                zone.GroundMesh = null;
            }
            zone.GroundRenderer = null;
        }

        /// <summary>
        /// Casts down 5 m from 1.5 m above the point, so it finds floors up to 3.5 m below. A hit
        /// with normal.y above 0.4 returns 5 cm above the hit. A miss, a steep hit or an exception
        /// returns the input point raised by 5 cm.
        /// </summary>
        private static Vector3 ResolveGroundPosition(
            Vector3 position)
        {
            try
            {
                Ray ray = new(
                    position + Vector3.up * 1.5f,
                    Vector3.down);
                if (Physics.Raycast(
                        ray,
                        out RaycastHit hit,
                        5f,
                        GetWorldMask(),
                        QueryTriggerInteraction.Ignore) &&
                    hit.normal.y > 0.4f)
                {
                    return hit.point + Vector3.up * 0.05f;
                }
            }
            catch (Exception exception)
            {
                RogueLogger.InfoRateLimited(
                    "PurifyingFlameGroundRay",
                    "[PurifyingFlame] Ground position fallback: " +
                    exception.Message,
                    3f);
            }
            return position + Vector3.up * 0.05f;
        }

        /// <summary>
        /// Returns true when nothing on the world mask lies between the two points. If something is
        /// hit, it returns true only when the hit collider belongs to the same enemy, compared by
        /// enemy key. Any exception counts as not reachable.
        /// </summary>
        private static bool CanReach(
            Vector3 start,
            Vector3 end,
            EnemyAgent enemy)
        {
            try
            {
                if (!Physics.Linecast(
                        start,
                        end,
                        out RaycastHit hit,
                        GetWorldMask(),
                        QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
                EnemyAgent hitEnemy =
                    hit.collider != null ?
                        hit.collider
                            .GetComponentInParent<EnemyAgent>() :
                        null;
                return hitEnemy != null &&
                    RogueGameplayRuntime
                        .GetEnemyKey(hitEnemy) ==
                    RogueGameplayRuntime
                        .GetEnemyKey(enemy);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If none of the named layers exist, GetMask returns 0. The cache then stays unset, and
        /// every call returns AllLayers.
        /// </summary>
        private static int GetWorldMask()
        {
            if (_worldMask == 0)
            {
                _worldMask = LayerMask.GetMask(
                    "Default",
                    "Default_NoGraph",
                    "Default_BlockGraph",
                    "Dynamic",
                    "ProjectileBlocker");
            }
            return _worldMask != 0 ?
                _worldMask : Physics.AllLayers;
        }

        /// <summary>
        /// The payload is the owner, the four config values, a byte count and the item ids, which
        /// ReceiveNetworkConfig reads back. FlameConfig holds at most 16 ids, so the byte cast
        /// cannot wrap. The forced path is used when arming and around placements; the periodic
        /// resync in Tick uses the non-forced one.
        /// </summary>
        private static void SendConfig(
            PlayerAgent owner,
            FlameConfig config,
            bool force)
        {
            void Write(BinaryWriter writer)
            {
                RogueActiveSkillNetworkBridge
                    .WriteOwner(writer, owner);
                writer.Write(config.Radius);
                writer.Write(config.Duration);
                writer.Write(config.DamagePerSecond);
                writer.Write(config.TickInterval);
                writer.Write((byte)config.ItemIds.Length);
                foreach (int itemId in config.ItemIds)
                {
                    writer.Write(itemId);
                }
            }
            if (force)
            {
                RogueActiveSkillNetworkBridge.TrySendTrigger(
                    RogueActiveSkillNetworkEventKind
                        .PurifyingFlameConfig,
                    Write);
            }
            else
            {
                RogueActiveSkillNetworkBridge.TrySendConfig(
                    RogueActiveSkillNetworkEventKind
                        .PurifyingFlameConfig,
                    Write);
            }
        }

        private static bool SenderMatchesOwner(
            ulong sender,
            ulong ownerLookup) =>
            sender == 0 ||
            ownerLookup == 0 ||
            sender == ownerLookup;

        /// <summary>
        /// Rejects NaN and both infinities in any component, so received positions stay finite.
        /// </summary>
        private static bool IsFinite(Vector3 point) =>
            !float.IsNaN(point.x) &&
            !float.IsInfinity(point.x) &&
            !float.IsNaN(point.y) &&
            !float.IsInfinity(point.y) &&
            !float.IsNaN(point.z) &&
            !float.IsInfinity(point.z);

        /// <summary>
        /// Used on received config floats before they reach FlameConfig's clamps.
        /// </summary>
        private static bool IsFinite(float value) =>
            !float.IsNaN(value) &&
            !float.IsInfinity(value);

        /// <summary>
        /// Immutable config whose values are clamped: radius 1–12 m, duration 1–30 s, damage per
        /// second 0.1–100 and tick interval 0.25–2 s. For item ids, a null list uses the defaults,
        /// non-positive ids are skipped, duplicates collapse and adding stops at 16 unique ids. An
        /// empty result falls back to the defaults, so {0, −3} gives the defaults and {5, 5, 7}
        /// gives {5, 7}.
        /// </summary>
        private sealed class FlameConfig
        {
            public FlameConfig(
                float radius,
                float duration,
                float damagePerSecond,
                float tickInterval,
                IReadOnlyList<int> itemIds)
            {
                Radius = Mathf.Clamp(radius, 1f, 12f);
                Duration = Mathf.Clamp(duration, 1f, 30f);
                DamagePerSecond = Mathf.Clamp(damagePerSecond, 0.1f, 100f);
                TickInterval = Mathf.Clamp(tickInterval, 0.25f, 2f);
                var uniqueIds = new HashSet<int>();
                foreach (int itemId in itemIds ?? DefaultFlareItemIds)
                {
                    if (itemId > 0 && uniqueIds.Count < 16)
                    {
                        uniqueIds.Add(itemId);
                    }
                }
                if (uniqueIds.Count == 0)
                {
                    foreach (int itemId in DefaultFlareItemIds)
                    {
                        uniqueIds.Add(itemId);
                    }
                }
                ItemIds = new int[uniqueIds.Count];
                uniqueIds.CopyTo(ItemIds);
            }

            public float Radius { get; }

            public float Duration { get; }

            public float DamagePerSecond { get; }

            public float TickInterval { get; }

            public int[] ItemIds { get; }

            /// <summary>
            /// The id is cast to int before comparing. Values above int.MaxValue become negative
            /// and never match, since every stored id is positive.
            /// </summary>
            public bool ContainsItem(uint itemId)
            {
                foreach (int id in ItemIds)
                {
                    if ((int)itemId == id)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A thrown item waiting to come to rest. LastPosition starts at the spawn position, and
        /// TickPendingFlares updates it and StableTicks on each pass.
        /// </summary>
        private sealed class PendingFlare
        {
            public PendingFlare(
                int itemKey,
                ulong ownerId,
                Transform transform,
                eDimensionIndex dimension,
                uint itemId,
                float spawnedAt)
            {
                ItemKey = itemKey;
                OwnerId = ownerId;
                Transform = transform;
                Dimension = dimension;
                ItemId = itemId;
                SpawnedAt = spawnedAt;
                LastPosition = transform.position;
            }

            public int ItemKey { get; }

            public ulong OwnerId { get; }

            public Transform Transform { get; }

            public eDimensionIndex Dimension { get; }

            public uint ItemId { get; }

            public float SpawnedAt { get; }

            public Vector3 LastPosition { get; set; }

            public int StableTicks { get; set; }
        }

        /// <summary>
        /// One live or fading zone, identified by OwnerId and Sequence. NextDamageAt starts at
        /// creation time, so the first damage tick comes at once. Visual, GroundMesh,
        /// GroundRenderer and Particles stay null when no visual was spawned.
        /// </summary>
        private sealed class BurnZone
        {
            public BurnZone(
                ulong ownerId,
                int sequence,
                FlameConfig config,
                eDimensionIndex dimension,
                Vector3 position,
                float now)
            {
                OwnerId = ownerId;
                Sequence = sequence;
                Config = config;
                Dimension = dimension;
                Position = position;
                ExpiresAt = now + config.Duration;
                NextDamageAt = now;
            }

            public ulong OwnerId { get; }

            public int Sequence { get; }

            public FlameConfig Config { get; }

            public eDimensionIndex Dimension { get; }

            public Vector3 Position { get; }

            public float ExpiresAt { get; }

            public float NextDamageAt { get; set; }

            public GameObject Visual { get; set; }

            public Mesh GroundMesh { get; set; }

            public MeshRenderer GroundRenderer { get; set; }

            public ParticleSystem[] Particles { get; set; }

            public bool Stopping { get; set; }
        }
    }
}
