using System;
using System.Collections.Generic;
using System.Linq;
using Enemies;
using Gear;
using Player;
using QualeTra.Data;
using QualeTra.Host;
using QualeTra.Runtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QualeTra.Tests
{
    /// <summary>
    /// Tool cards: each is taken as a reward pick takes it (RogueSession.SelectReward applies its effects through
    /// CardEffectDispatcher), then the stand-in game uses the tool and the test reads what the card's code computed.
    /// </summary>
    public class ToolCardTests : IDisposable
    {
        private const string CharacterPrefab = "ASSETS/ASSETPREFABS/CHARACTERS/CHARACTER_A.PREFAB";
        private const int EfficientTracking = 100336, InfraredCore = 100335, UltimateBioScanner = 100337, DeathSentence = 100321, DefenseCalibration = 100303;
        private const int DesperateSentry = 100338, CoordinatedCoverage = 100339, SentryOverload = 100340, ExcessiveCharge = 100341, UltimateSentry = 100342;
        private const int UltimateFoamLauncher = 100345, FoamReadiness = 100344, RapidHardening = 100307, DoorSealExpert = 100308, NanoProtection = 100343, FoamCharge = 100357;
        private const int MinePrecisionTuning = 100346, MineDangerDose = 100347, MineMultiTrouble = 100348, UltimateMineDeployer = 100349, EngineeringMiracle = 100362;

        private readonly HostGame _game = TestHost.Game;
        private readonly List<GameObject> _made = new List<GameObject>();

        [Fact]
        public void BioTrackerCardsSpeedTheScannerCoatTaggedEnemiesAndAutoTag()
        {
            InLevel(3);
            EnemyAgent tagged = _game.Enemies[0];
            Body(tagged.gameObject);
            // The game has its player prefab loaded; the thermal coating borrows its ghost material.
            Body(Make("CHARACTER_A")).name = "g_set_military_01_boots_ghost";
            AssetShards.AssetShardManager.LoadedAssets[CharacterPrefab] = _made.Last();
            ToolSyncManager.WantToTagEnemy(tagged);
            var scanner = Tool<EnemyScanner>();
            scanner.m_scanDelay = 3f;
            scanner.m_rechargeDuration = 6f;
            scanner.m_enemiesDetected.Add(tagged);
            _game.Frames(2);
            Assert.Equal(3f, scanner.m_scanDelay);
            Assert.Null(Ghost(tagged));

            Pick(EfficientTracking, InfraredCore, UltimateBioScanner);
            _game.Frames(2);
            // +50 % speed: the delays are divided by 1.5; the tagged enemy gets a thermal ghost.
            Assert.Equal((2f, 4f), ((float)Math.Round(scanner.m_scanDelay, 3), (float)Math.Round(scanner.m_rechargeDuration, 3)));
            Assert.NotNull(Ghost(tagged));

            // The ultimate scanner tags the active enemies near the player every 8 s (16 s without Efficient Tracking).
            ToolSyncManager.TagRequests.Clear();
            _game.Frames(60 * 7);
            Assert.Empty(ToolSyncManager.TagRequests);
            _game.Frames(60 * 2);
            Assert.Contains(_game.Enemies[2], ToolSyncManager.TagRequests);
        }

        [Fact]
        public void DeathSentenceMarksOnHitAddsDamageToMarkedEnemiesAndCapsTheMarks()
        {
            InLevel(5);
            EnemyAgent first = _game.Enemies[0];
            Shoot(first, 2f);
            float plainHit = HealthLost(first, () => Shoot(first, 2f));

            // With the card the first hit marks (tags) the enemy; its later hits deal +15 %.
            Pick(DeathSentence);
            Shoot(first, 2f);
            Assert.True(first.IsTagged);
            Assert.Equal(plainHit * 1.15f, HealthLost(first, () => Shoot(first, 2f)), 3);

            // The bio tracker's tags count as marks too: three at most, the fourth tag is refused.
            ToolSyncManager.WantToTagEnemy(_game.Enemies[1]);
            ToolSyncManager.WantToTagEnemy(_game.Enemies[2]);
            ToolSyncManager.WantToTagEnemy(_game.Enemies[3]);
            Assert.True(_game.Enemies[2].IsTagged);
            Assert.False(_game.Enemies[3].IsTagged);
        }

        [Fact]
        public void TaggedKillsRefundAmmoAndScanCirclesSaveRounds()
        {
            InLevel(3);
            var ammo = PlayerBackpackManager.LocalBackpack.AmmoStorage;
            var gun = (BulletWeapon)_game.LocalPlayer.Inventory.WieldedItem;
            Make("Bioscan").AddComponent<ChainedPuzzles.CP_Bioscan_Core>().transform.position = _game.LocalPlayer.Position;

            // Data Backflow (here with certain rolls): a tagged kill refunds ammo, an untagged one doesn't.
            CardPlay.Apply("DataBackflow", ("ToolChance", 1.0), ("ToolRel", 0.1), ("AmmoChance", 1.0), ("AmmoRel", 0.1));
            ammo.SetAmmo(AmmoType.Standard, 100f);
            _game.Kill(_game.Enemies[0]);
            Assert.Equal(100f, ammo.StandardAmmo.AmmoInPack);
            ToolSyncManager.WantToTagEnemy(_game.Enemies[1]);
            _game.Kill(_game.Enemies[1]);
            Assert.True(ammo.StandardAmmo.AmmoInPack > 100f);

            // In a scan circle eight shots spend eight rounds; Defense Calibration gives back 0.3 of each
            // (a round at the 4th and the 7th shot).
            Assert.Equal(22, ClipAfter(gun, 8));
            Pick(DefenseCalibration);
            Assert.Equal(24, ClipAfter(gun, 8));
        }

        [Fact]
        public void SentryCardsTuneThePlacedSentryThenShoulderDronesTakeOver()
        {
            InLevel(0);
            EnemyAgent target = Enemy(new Vector3(0f, 0f, 8f), 1000f);
            var sentry = Make("Sentry").AddComponent<SentryGunInstance>();
            sentry.gameObject.AddComponent<SentryGunInstance_Detection>();
            var firing = sentry.gameObject.AddComponent<SentryGunInstance_Firing_Bullets>();
            sentry.transform.position = new Vector3(0f, 0f, 2f);
            sentry.m_archetypeData = new GameData.ArchetypeDataBlock { Damage = 2f, ShotDelay = 0.5f };
            sentry.m_ammo = 1000f;
            sentry.Owner = _game.LocalPlayer;
            sentry.Setup();
            var placer = Tool<SentryGunFirstPerson>();

            // Three seconds of fire: a shot each 0.5 s; Sentry Overload: +35 % damage, a shot each 0.37 s.
            (int shots, float perShot) = SentryVolley(firing, target);
            Assert.Equal(6, shots);
            Pick(SentryOverload);
            Assert.Equal((8, perShot * 1.35f), SentryVolley(firing, target), new VolleyComparer());

            // Shoulder drones (Desperate Sentry's, and one more from the ultimate) replace the sentry: it stops
            // firing and can't be placed; each drone shoots 5 (x1.35) every 1/1.35 s.
            int requests = ItemReplicationManager.Requests.Count;
            placer.PlaceOnGround();
            Pick(DesperateSentry, UltimateSentry);
            _game.Frames(60);
            Assert.Equal(2, Drones());
            placer.PlaceOnGround();
            Assert.Equal(requests + 1, ItemReplicationManager.Requests.Count);
            float lost = HealthLost(target, () => Assert.Equal(0, SentryVolley(firing, target).Shots));
            Assert.Equal(8 * 6.75f, lost, 2);
        }

        [Fact]
        public void CoverageAnswersAHitOncePerCooldownAndEveryTenthSentryShotIsAShell()
        {
            InLevel(0);
            EnemyAgent target = Enemy(new Vector3(0f, 0f, 8f), 1000f);
            EnemyAgent neighbour = Enemy(new Vector3(2f, 0f, 8f), 1000f);
            float hit = HealthLost(target, () => Shoot(target, 1f, 60));

            // Coordinated Coverage: a sentry shot of 5 answers the hit; two hits within its 0.05 s cooldown get one.
            Pick(CoordinatedCoverage, ExcessiveCharge);
            Assert.Equal(hit + 5f, HealthLost(target, () => Shoot(target, 1f, 60)), 3);
            Assert.Equal(2f * hit + 5f, HealthLost(target, () =>
            {
                target.Damage.BulletDamage(1f, _game.LocalPlayer, target.Position, Vector3.forward, Vector3.back, false, -1, 1f, 1f, 0u);
                Shoot(target, 1f, 60);
            }), 3);

            // Excessive Charge counts sentry shots: the 10th is an overcharged shell (10 damage within 4 m).
            Assert.Equal(0f, HealthLost(neighbour, () =>
            {
                for (int shot = 3; shot <= 9; shot++)
                {
                    Shoot(target, 1f, 10);
                }

                _game.Frames(60);
            }));
            Assert.Equal(10f, HealthLost(neighbour, () => Shoot(target, 1f, 120)), 3);
        }

        [Fact]
        public void FoamCardsWidenTheBurstAndStrengthenTheGlue()
        {
            InLevel(1);
            EnemyAgent enemy = _game.Enemies[0];
            Shoot(enemy, 1f);
            Collider enemyBody = enemy.gameObject.AddComponent<Collider>();
            PlayerAgent mate = Teammate(new Vector3(2f, 0f, 2f));
            Collider mateBody = mate.gameObject.AddComponent<Collider>();
            Collider door = Make("Door").AddComponent<Collider>();
            var gun = Tool<GlueGun>();
            var foamLauncher = new GearIDRange("{\"Packet\":{\"Comps\":{\"a\":{\"c\":2,\"v\":11}}}}");
            PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearClass, new BackpackItem { Instance = gun, GearIDRange = foamLauncher, IsLoaded = true });
            PlayerBackpackManager.LocalBackpack.AmmoStorage.SetupAmmoType(AmmoType.Class, 1f, 0, 100f);
            InventorySlotAmmo classAmmo = PlayerBackpackManager.LocalBackpack.AmmoStorage.ClassAmmo;

            // Without cards: a full-pressure burst is 8 shots for 8 rounds; a hit glues 1 for 10 s; door glue is 1;
            // foam on a teammate lands.
            Assert.Equal((8, 8f), Burst(gun, classAmmo));
            Assert.Equal(1f, GlueHit(enemy, enemyBody), 3);
            Assert.Equal(1f, DoorGlue(door), 3);
            GlueGunProjectile onMate = ProjectileManager.Projectiles.Last();
            onMate.OnProjectileCollision(mate.Position, mateBody);
            Assert.True(onMate.m_landed);
            _game.Frames(60 * 11);
            Assert.False(enemy.Damage.IsStuckInGlue);

            Pick(UltimateFoamLauncher, FoamReadiness, RapidHardening, DoorSealExpert, NanoProtection, FoamCharge);
            _game.Frames(2);
            // Foam Readiness: class rounds cost half, so the pack holds twice as many. The ultimate launcher:
            // x3 shots (at most 36) in the same burst time, the added ones free.
            Assert.Equal(0.5f, classAmmo.CostOfBullet, 4);
            Assert.Equal((24, 8f), Burst(gun, classAmmo));
            // Strong Glue: a hit glues x2 and holds x2 (20 s); Door Sealing Expert: door glue +50 %.
            Assert.Equal(2f, GlueHit(enemy, enemyBody), 3);
            Assert.Equal(1.5f, DoorGlue(door), 3);
            _game.Frames(60 * 11);
            Assert.True(enemy.Damage.IsStuckInGlue);
            // Nano Protection: foam on a teammate is used up as 3 temporary health.
            Assert.Equal(10f, Absorb(mate, 10f));
            onMate = ProjectileManager.Projectiles.Last();
            onMate.OnProjectileCollision(mate.Position, mateBody);
            Assert.True(onMate == null);
            Assert.Equal(7f, Absorb(mate, 10f));
            // Foam Charge: damage puts half its amount on the enemy as glue.
            float glue = enemy.Damage.m_attachedGlueVolume;
            float dealt = HealthLost(enemy, () => Shoot(enemy, 4f));
            Assert.Equal(glue + dealt / 2f, enemy.Damage.m_attachedGlueVolume, 3);
        }

        [Fact]
        public void MineCardsReachFartherAndLayARowThatRTurnsUpright()
        {
            InLevel(0);
            // A wall 6 m ahead of the player's eyes, on the layer the mine deployer aims at.
            Collider wall = Make("Wall").AddComponent<Collider>();
            wall.gameObject.layer = 5;
            wall.transform.position = new Vector3(0f, 2f, 6f);
            wall.transform.localScale = new Vector3(10f, 6f, 0.2f);
            Physics.Surfaces.Add(wall);
            var deployer = Tool<MineDeployerFirstPerson>();
            deployer.m_requiresGroundSurface = false;
            PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearClass, new BackpackItem { Instance = deployer, IsLoaded = true });
            _game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearClass);
            deployer.Setup();
            Assert.False(deployer.CheckCanPlace());

            // Precision Tuning: 30 m reach, 30 m tripwires. Multiple Trouble: five mines in a row that can't be
            // picked up, 0.05 s between placements.
            Pick(MinePrecisionTuning, MineMultiTrouble);
            deployer.Setup();
            Assert.Equal(0.05f, deployer.m_timeBetweenPlacements, 3);
            Assert.True(deployer.CheckCanPlace());
            List<MineDeployerInstance> row = PlaceMines(deployer);
            Assert.Equal(new[] { -1f, -0.5f, 0f, 0.5f, 1f }, row.Select(m => (float)Math.Round(m.transform.position.x, 2)).OrderBy(x => x));
            Assert.Single(row.Select(m => Math.Round(m.transform.position.y, 2)).Distinct());
            Assert.All(row, mine => Assert.False(mine.m_canBePickedUp));
            Assert.All(row, mine => Assert.Equal(30f, mine.m_detection.DetectionRange));

            // R turns the row upright.
            _game.Press(KeyCode.R);
            Assert.True(deployer.CheckCanPlace());
            List<MineDeployerInstance> column = PlaceMines(deployer);
            Assert.Single(column.Select(m => Math.Round(m.transform.position.x, 2)).Distinct());
            Assert.Equal(5, column.Select(m => Math.Round(m.transform.position.y, 2)).Distinct().Count());
        }

        [Fact]
        public void MineBlastsGrowStopChainingAndTaggedKillsSetOffMore()
        {
            InLevel(0);
            PlayerAgent me = _game.LocalPlayer;
            PlayerAgent mate = Teammate(new Vector3(7f, 0f, 20f));

            // Without mine cards a blast (6 m) sets off the mine 2 m away, takes a third of its 50 from the enemy
            // 4 m away (6 m from the second mine) and misses the teammate 7 m away.
            EnemyAgent beside = Enemy(new Vector3(4f, 0f, 20f), 1000f);
            MineDeployerInstance first = Mine(new Vector3(0f, 0f, 20f), me);
            MineDeployerInstance second = Mine(new Vector3(-2f, 0f, 20f), me);
            Assert.Equal(50f / 3f, HealthLost(beside, () => first.SyncedTrigger(me)), 2);
            Assert.True(second.m_detonation.m_detonated);
            Assert.Equal(100f, mate.Damage.Health);

            // Explosive Charge: 0.5 chance per owned mine card of a 3 m blast of the hit's damage; with none, never.
            EnemyAgent shot = Enemy(new Vector3(-10f, 0f, 5f), 1000f);
            EnemyAgent near = Enemy(new Vector3(-8f, 0f, 5f), 1000f);
            float hit = HealthLost(shot, () => Shoot(shot, 4f));
            CardPlay.Apply("ExplosiveCharge", ("ChancePerMineCard", 0.5), ("Radius", 3.0));
            Assert.Equal(0f, HealthLost(near, () => Shoot(shot, 4f)));

            // Two mine cards make it certain. Dangerous Dose: blasts +30 % radius and damage (65 within 7.8 m);
            // with a mine card a blast no longer sets off the owner's other mines.
            Pick(MineDangerDose, UltimateMineDeployer);
            Assert.Equal(hit, HealthLost(near, () => Shoot(shot, 4f)), 3);
            first = Mine(new Vector3(0f, 0f, 20f), me);
            second = Mine(new Vector3(-2f, 0f, 20f), me);
            first.SyncedTrigger(me);
            Assert.False(second.m_detonation.m_detonated);
            Assert.Equal(100f - 65f * (1f - 7f / 7.8f), mate.Damage.Health, 2);

            // The ultimate deployer: the owner's kill of a tagged enemy near a fresh blast sets off another blast
            // (the mine's 65) on another tagged enemy.
            EnemyAgent caught = Enemy(new Vector3(0f, 0f, 22f), 1000f);
            EnemyAgent marked = Enemy(new Vector3(20f, 0f, 40f), 1000f);
            ToolSyncManager.WantToTagEnemy(caught);
            ToolSyncManager.WantToTagEnemy(marked);
            second.SyncedTrigger(me);
            Assert.Equal(65f, HealthLost(marked, () => _game.Kill(caught)), 2);
        }

        [Fact]
        public void PsychicShelterDeploysABarrierOnGWithTwoChargesThatStopsTentacles()
        {
            InLevel(0);
            var tool = Tool<BarrierFirstPerson>();
            tool.Setup();
            Assert.Equal((127u, false), (tool.m_idToSpawn, tool.m_isConsumable));
            Assert.Empty(Shelters());

            // Engineering Miracle: the barrier tool places the shelter item, once. G deploys a shelter 25 m ahead
            // with 20 health that can't be picked up and lasts 15 s; 2 charges, one back after 90 s.
            Pick(EngineeringMiracle);
            tool.Setup();
            Assert.Equal((157u, true), (tool.m_idToSpawn, tool.m_isConsumable));
            BarrierInstance shelter = Shelters().Single();
            Assert.Equal((0f, 25f), (shelter.transform.position.x, shelter.transform.position.z));
            Assert.Equal(20f, shelter.Health);
            shelter.SyncedPickup(_game.LocalPlayer);
            Assert.True(shelter.gameObject.activeSelf);
            Assert.Single(Shelters());
            Assert.Empty(Shelters());
            _game.Frames(60 * 90);
            Assert.False(shelter != null && shelter.gameObject.activeInHierarchy);
            shelter = Shelters().Single();

            // A tentacle whose ray meets the shelter's sphere misses the player; the shelter loses one of its 20.
            Physics.Surfaces.AddRange(shelter.GetComponentsInChildren<Collider>());
            var tentacle = Make("Tentacle").AddComponent<MovingEnemyTentacleBase>();
            tentacle.transform.position = new Vector3(0f, 1f, 40f);
            tentacle.PlayerTargetTentaclePos = _game.LocalPlayer.Position + Vector3.up;
            Assert.True(Physics.Linecast(tentacle.transform.position, tentacle.PlayerTargetTentaclePos));
            RaycastHit hit = default;
            Assert.False(tentacle.StepTentacleRayCheck(ref hit));
            _game.Frames(30);
            Assert.Equal(19f, shelter.Health);

            // A hit that the game itself lets break the shelter is brought back, and is charged like any other.
            shelter.Health = 0f;
            shelter.Alive = false;
            shelter.gameObject.SetActive(false);
            _game.Frames(30);
            Assert.Equal((true, 18f), (shelter.gameObject.activeSelf, shelter.Health));
        }

        [Fact]
        public void TurningTheRunGateOffClearsTheToolCards()
        {
            InLevel(0);
            var archetype = new GameData.ArchetypeDataBlock { Damage = 2f };
            Pick(SentryOverload, DesperateSentry);
            _game.Frames(10);
            Assert.Equal((2.7f, 1), ((float)Math.Round(archetype.GetSentryDamage(_game.LocalPlayer), 3), Drones()));

            KrpFeatureGate.SetRunEnabled(false, "ToolCardTests");
            _game.Frames(10);
            Assert.Equal((2f, 0), (archetype.GetSentryDamage(_game.LocalPlayer), Drones()));
        }

        public void Dispose()
        {
            KrpFeatureGate.SetRunEnabled(true, "ToolCardTests");
            Physics.Surfaces.Clear();
            AssetShards.AssetShardManager.LoadedAssets.Remove(CharacterPrefab);
            foreach (GlueGunProjectile projectile in ProjectileManager.Projectiles.ToList())
            {
                projectile.SyncDestroy();
            }

            _made.ForEach(Object.Destroy);
            _game.LeaveLevel();
        }

        // ---- the stand-in game used as a player and the host would ----

        private void InLevel(int enemies)
        {
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel)
            {
                _game.LeaveLevel();
            }

            _game.EnterLevel(enemies);
        }

        private GameObject Make(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            return go;
        }

        /// <summary>An enemy with much health, already hit once (reward escalation rescales health on the first hit).</summary>
        private EnemyAgent Enemy(Vector3 position, float health)
        {
            EnemyAgent enemy = _game.SpawnEnemy(_game.LocalPlayer.CourseNode, position, health);
            Shoot(enemy, 1f);
            return enemy;
        }

        private PlayerAgent Teammate(Vector3 position)
        {
            var mate = Make("Teammate").AddComponent<PlayerAgent>();
            mate.Setup(new SNetwork.SNet_Player(), 1);
            mate.transform.position = position;
            return mate;
        }

        /// <summary>A tool of the local player (an item on its own object, owned by the player).</summary>
        private T Tool<T>() where T : ItemEquippable
        {
            var tool = new GameObject(typeof(T).Name).AddComponent<T>();
            tool.transform.SetParent(_game.LocalPlayer.transform, false);
            tool.Owner = _game.LocalPlayer;
            return tool;
        }

        /// <summary>The local player's bullet hits the enemy.</summary>
        private void Shoot(EnemyAgent enemy, float damage, int frames = 1)
        {
            CardPlay.BulletHit(enemy, damage);
            _game.Frames(frames);
        }

        private static float HealthLost(EnemyAgent enemy, Action act)
        {
            float before = enemy.Damage.Health;
            act();
            return before - enemy.Damage.Health;
        }

        private int ClipAfter(BulletWeapon gun, int shots)
        {
            gun.SetCurrentClip(30);
            for (int i = 0; i < shots; i++)
            {
                gun.Fire(true);
                _game.Frames(1);
            }

            return gun.GetCurrentClip();
        }

        private (int Shots, float PerShot) SentryVolley(SentryGunInstance_Firing_Bullets firing, EnemyAgent target)
        {
            int before = firing.m_bulletsFired;
            float lost = HealthLost(target, () => _game.Frames(180));
            int shots = firing.m_bulletsFired - before;
            return (shots, shots == 0 ? 0f : lost / shots);
        }

        private sealed class VolleyComparer : IEqualityComparer<(int Shots, float PerShot)>
        {
            public bool Equals((int Shots, float PerShot) x, (int Shots, float PerShot) y) => x.Shots == y.Shots && Math.Abs(x.PerShot - y.PerShot) < 0.001f;

            public int GetHashCode((int Shots, float PerShot) volley) => volley.Shots;
        }

        private static int Drones() => Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("KRP_SentryDrone_", StringComparison.Ordinal));

        /// <summary>A burst at full pressure: the shots it fires and the class rounds it spends.</summary>
        private (int Shots, float Rounds) Burst(GlueGun gun, InventorySlotAmmo classAmmo)
        {
            classAmmo.AmmoInPack = classAmmo.AmmoMaxCap;
            int shots = gun.m_shotsFired;
            gun.m_pressure = 1f;
            gun.ReleaseTrigger();
            _game.Frames(60);
            return (gun.m_shotsFired - shots, (float)Math.Round((classAmmo.AmmoMaxCap - classAmmo.AmmoInPack) / classAmmo.CostOfBullet, 3));
        }

        /// <summary>A fired projectile hits the enemy (the stand-in's projectiles don't fly): the glue it adds.</summary>
        private static float GlueHit(EnemyAgent enemy, Collider body)
        {
            float before = enemy.Damage.m_attachedGlueVolume;
            ProjectileManager.Projectiles.Last().OnProjectileCollision(enemy.Position, body);
            return enemy.Damage.m_attachedGlueVolume - before;
        }

        /// <summary>A fired projectile sticks to a door and the game spawns its glue there: that glue's volume.</summary>
        private static float DoorGlue(Collider door)
        {
            GlueGunProjectile projectile = ProjectileManager.Projectiles.First();
            projectile.OnProjectileCollision(door.transform.position, door);
            ProjectileManager.DoSpawnGlueOnDoor(new ProjectileManager.pSpawnGlueOnDoor { syncID = projectile.SyncID, volumeDesc = new GlueVolumeDesc { volume = 1f, expandVolume = 1f } });
            return ProjectileManager.GlueOnDoors.Last().volumeDesc.volume;
        }

        /// <summary>What of a hit on the player gets past its temporary health.</summary>
        private static float Absorb(PlayerAgent player, float damage)
        {
            TempHealthRuntime.TryAbsorbIncomingDamage(player, ref damage);
            return damage;
        }

        /// <summary>The deployer places a mine; as host the test spawns every mine asked for, as replication does.</summary>
        private List<MineDeployerInstance> PlaceMines(MineDeployerFirstPerson deployer)
        {
            int from = ItemReplicationManager.Requests.Count;
            deployer.PlaceMine();
            List<MineDeployerInstance> mines = ItemReplicationManager.Requests.Skip(from).ToList()
                .Select(request => Mine(request.Position, request.Player, request.Rotation, request.Callback)).ToList();
            _game.Frames(2);
            return mines;
        }

        private MineDeployerInstance Mine(Vector3 position, PlayerAgent owner, Quaternion rotation = default, ItemReplicationManager.delItemCallback callback = null)
        {
            GameObject go = Make("Mine");
            go.transform.position = position;
            go.transform.rotation = rotation;
            var mine = go.AddComponent<MineDeployerInstance>();
            go.AddComponent<MineDeployerInstance_Detect_Laser>();
            var detonator = go.AddComponent<MineDeployerInstance_Detonate_Explosive>();
            go.AddComponent<GenericDamageComponent>();
            go.AddComponent<Interact_Pickup_PickupItem>();
            mine.Owner = owner;
            mine.Setup();
            detonator.Setup();
            callback?.Invoke(mine, owner);
            return mine;
        }

        /// <summary>G is pressed; as host the test spawns the barriers asked for, as replication does.</summary>
        private List<BarrierInstance> Shelters()
        {
            int from = ItemReplicationManager.Requests.Count;
            _game.Press(KeyCode.G);
            var barriers = new List<BarrierInstance>();
            foreach (ItemReplicationManager.Request request in ItemReplicationManager.Requests.Skip(from).ToList())
            {
                var barrier = Make("Barrier").AddComponent<BarrierInstance>();
                new GameObject("Pickup").AddComponent<Interact_Pickup_PickupItem>().transform.SetParent(barrier.transform, false);
                barrier.Setup();
                barrier.OnSpawn(request.Position, request.Rotation);
                request.Callback?.Invoke(barrier, request.Player);
                barriers.Add(barrier);
            }

            _game.Frames(2);
            return barriers;
        }

        private static Transform Ghost(EnemyAgent enemy)
        {
            return enemy.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "g_ghost");
        }

        private static GameObject Body(GameObject owner)
        {
            var body = new GameObject("Body");
            body.transform.SetParent(owner.transform, false);
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return body;
        }

        // ---- cards, taken as a reward pick takes them ----

        private static void Pick(params int[] cardIds)
        {
            foreach (int id in cardIds)
            {
                CardPlay.Pick(id);
            }
        }
    }
}
