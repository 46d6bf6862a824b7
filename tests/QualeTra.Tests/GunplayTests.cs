using System;
using System.Linq;
using System.Reflection;
using Enemies;
using GameData;
using Gear;
using Player;
using QualeTra.Core;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Host;
using QualeTra.Runtime;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>Gunplay cards, picked as a reward pick applies them, acting on the stand-in gun's shots, hits and reloads.</summary>
    public class GunplayTests
    {
        [Fact]
        public void ChamberAndPenetrationProtocolActOnTheGunsShots()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                EnemyAgent near = CardPlay.Spawn(0f, 10f);
                EnemyAgent far = CardPlay.Spawn(0f, 14f);
                BulletWeapon gun = CardPlay.Gun;
                float headShot = gun.ArchetypeData.Damage * CardPlay.HeadMultiplier;

                gun.Fire(false);
                Assert.Equal(100f, near.Damage.Health);
                Assert.Equal(100f, far.Damage.Health);

                gun.SetCurrentClip(gun.GetMaxClip());
                CardPlay.Pick("Chamber");
                CardPlay.Pick("PenetrationProtocol");
                gun.Fire(false);
                Assert.Equal(100f - headShot * 3f, near.Damage.Health, 3);
                Assert.Equal(100f - headShot, far.Damage.Health, 3);

                gun.Fire(false);
                Assert.Equal(100f - headShot * 4f, near.Damage.Health, 3);
                Assert.Equal(100f - headShot * 2f, far.Damage.Health, 3);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void DamageCardsScaleBulletHitsByStacksFacingAndTags()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                CardPlay.Pick("BackstabProtocol");
                Assert.Equal(1.5f, CardPlay.Shoot(CardPlay.Spawn(0f, 10f, facingPlayer: false)), 3);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);

                CardPlay.Pick("TrackingCalibration");
                EnemyAgent tagged = CardPlay.Spawn();
                ToolSyncManager.WantToTagEnemy(tagged);
                Assert.Equal(1.1f, CardPlay.Shoot(tagged), 3);

                CardPlay.Pick("MoltenChamber");
                for (int i = 0; i < 5; i++)
                {
                    CardPlay.Gun.Fire(false);
                }

                Assert.Equal(1.05f, CardPlay.Shoot(CardPlay.Spawn()), 3);
                game.Frames(60);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);

                CardPlay.Pick("Brutish");
                CardPlay.Pick("BlindJustice");
                Assert.Equal(1.1f * 1.15f, CardPlay.Shoot(CardPlay.Spawn()), 3);
                Assert.Equal(2f / 1.2f, CardPlay.Gun.ReloadTime, 3);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void ReloadAndAmmoCardsFollowKillsCooldownsAndHolstering()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                BulletWeapon gun = CardPlay.Gun;
                PlayerAmmoStorage storage = PlayerBackpackManager.LocalBackpack.AmmoStorage;

                CardPlay.Pick("SettlementProtocol");
                for (int kill = 1; kill <= 3; kill++)
                {
                    Assert.Equal(2f, gun.ReloadTime, 3);
                    CardPlay.Shoot(CardPlay.Spawn(health: 5f), 10f);
                }

                Assert.Equal(2f / 2.25f, gun.ReloadTime, 3);
                gun.Fire(false);
                gun.TryTriggerReloadAnimationSequence();
                game.Frames(120);
                Assert.Equal(2f, gun.ReloadTime, 3);

                CardPlay.Pick("PrecisionRecycle");
                EnemyAgent target = CardPlay.Spawn(0f, 30f);
                Dam_EnemyDamageLimb head = target.Damage.DamageLimbs.Single(limb => limb.m_type == eLimbDamageType.Weakspot);
                int[] refunds = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    gun.Fire(false);
                    int clip = gun.GetCurrentClip();
                    head.BulletDamage(1f, game.LocalPlayer, head.transform.position, Vector3.forward, Vector3.back, false, 1f, 1f, 0u);
                    refunds[i] = gun.GetCurrentClip() - clip;
                    game.Frames(i == 0 ? 1 : 60);
                }

                Assert.Equal(new[] { 1, 0, 1 }, refunds);

                CardPlay.Pick("BulletTax");
                storage.SetAmmo(AmmoType.Standard, 100f);
                CardPlay.Shoot(CardPlay.Spawn(health: 20f), 50f);
                Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
                CardPlay.Shoot(CardPlay.Spawn(health: 50f), 50f);
                Assert.Equal(100f + 0.05f * storage.StandardAmmo.AmmoMaxCap, storage.StandardAmmo.AmmoInPack, 3);

                CardPlay.Pick("SkilledHands");
                gun.SetCurrentClip(gun.GetMaxClip());
                for (int i = 0; i < 10; i++)
                {
                    gun.Fire(false);
                }

                CardPlay.GiveKnife();
                game.Frames(180);
                Assert.Equal(20, gun.GetCurrentClip());
                game.Frames(90);
                Assert.Equal(30, gun.GetCurrentClip());
                Assert.Equal(100f + 0.05f * storage.StandardAmmo.AmmoMaxCap - 10f, storage.StandardAmmo.AmmoInPack, 3);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void EtherealizationAndMobileFireChangeAimAndTheRay()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                EnemyAgent inCone = CardPlay.Spawn(3f, 10f);
                CardPlay.Spawn(10f, 5f);
                Assert.Equal(Vector3.forward, CardPlay.CastForward());

                CardPlay.Pick("Etherealization");
                Vector3 toHead = (inCone.Damage.DamageLimbs[1].transform.position - game.LocalPlayer.FPSCamera.Position).normalized;
                Assert.True(Vector3.Angle(toHead, CardPlay.CastForward()) < 3f);

                game.Kill(inCone);
                Assert.Equal(Vector3.forward, CardPlay.CastForward());

                FirstPersonItemHolder holder = game.LocalPlayer.FPItemHolder;
                game.LocalPlayer.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Run);
                holder.ItemAimTrigger = true;
                game.Frames(2);
                Assert.Equal(0f, holder.m_aimWeight);
                CardPlay.Pick("MobileFire");
                game.Frames(2);
                Assert.Equal(1f, holder.m_aimWeight);
                Assert.True(holder.IsRunning);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void CrossfireNeedsASecondShooterAndChainLightningJumpsInRadius()
        {
            HostGame game = CardPlay.EnterLevel();
            PlayerAgent partner = CardPlay.AddPartner();
            try
            {
                CardPlay.Pick("Crossfire");
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn(health: 200f)), 3);
                EnemyAgent focus = CardPlay.Spawn(health: 200f);
                CardPlay.Shoot(focus, 1f, partner);
                Assert.Equal(1f + 0.1f * 200f, CardPlay.Shoot(focus), 3);
                CardPlay.Shoot(focus, 1f, partner);
                Assert.Equal(1f, CardPlay.Shoot(focus), 3);

                CardPlay.Apply("ChainLightning", ("Chance", 1.0), ("JumpRadius", 18.0), ("MaxJumps", 10L));
                EnemyAgent first = CardPlay.Spawn(-20f, 10f);
                EnemyAgent near = CardPlay.Spawn(-12f, 10f);
                EnemyAgent far = CardPlay.Spawn(-20f, 40f);
                CardPlay.Shoot(first, 5f);
                game.Frames(60);
                Assert.True(near.Damage.Health < 100f);
                Assert.Equal(100f, far.Damage.Health);
            }
            finally
            {
                CardPlay.RemovePartner(partner);
                game.LeaveLevel();
            }
        }

        [Fact]
        public void RussianEquipmentsThickBulletHitsAHeadTheRayMisses()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                // The head's bounds start 0.1 m beside the line of fire: the ray passes, a 0.15 m bullet grazes it.
                EnemyAgent enemy = CardPlay.Spawn(0.4f, 10f);
                Physics.Surfaces.AddRange(enemy.GetComponentsInChildren<Collider>());
                CardPlay.Gun.Fire(false);
                Assert.Equal(100f, enemy.Damage.Health);

                CardPlay.Pick("RussianEquipment");
                CardPlay.Gun.Fire(false);
                Assert.Equal(100f - CardPlay.Gun.ArchetypeData.Damage * CardPlay.HeadMultiplier, enemy.Damage.Health, 3);
            }
            finally
            {
                Physics.Surfaces.Clear();
                game.LeaveLevel();
            }
        }

        [Fact]
        public void TurningTheRunGateOffDropsTheCards()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                CardPlay.Pick("Brutish");
                CardPlay.Pick("SilentProtocol");
                Assert.Equal(1.1f, CardPlay.Shoot(CardPlay.Spawn()), 3);

                KrpFeatureGate.SetRunEnabled(false, "test");
                Assert.Empty(CardPlay.Session.State.SelectedCards);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);
                Assert.False(RogueGameplayRuntime.SilentProtocolActive);
            }
            finally
            {
                KrpFeatureGate.SetRunEnabled(true, "test");
                game.LeaveLevel();
            }
        }
    }

    /// <summary>
    /// What the tests share: the plug-in's private fields, a level with no corruption or escalation, cards picked as a pick
    /// does, the lobby's corruption pick, enemies with limbs and the hits on them.
    /// </summary>
    internal static class CardPlay
    {
        public const float HeadMultiplier = 2f;
        private static int s_customCardId = 990000;

        public static RogueSession Session => Field<RogueSession>("_session");

        public static BulletWeapon Gun => (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).Instance;

        /// <summary>A private field of the loaded plug-in (RoguePlugin), e.g. "_session", "_cards", "_corruptions".</summary>
        public static T Field<T>(string name)
        {
            return (T)typeof(RoguePlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TestHost.Game.Plugin);
        }

        /// <summary>
        /// Into a level; the rolled corruption and the landing escalation are cleared so hits show only the cards.
        /// With waitForLanding, first on until the plug-in's half-second tick has taken the level up, so that its
        /// corruption reveal can't come mid-test.
        /// </summary>
        public static HostGame EnterLevel(bool waitForLanding = false)
        {
            HostGame game = TestHost.Game;
            game.EnterLevel(0);
            for (int i = 0; waitForLanding && i < 120 && !(Field<bool>("_wasInExpedition") && Field<bool>("_corruptionsRevealedForCurrentExpedition")); i++)
            {
                game.Frames(1);
            }

            Field<CorruptionCardManager>("_corruptions").Reset();
            RogueGameplayRuntime.SetRewardEscalationStacks(0, "test");
            return game;
        }

        /// <summary>
        /// Enters a level and waits until the plug-in has also started its expedition (its lifecycle check runs every
        /// 0.5 s and may come just after the host's 2 s).
        /// </summary>
        public static void Land(HostGame game, int enemies)
        {
            game.EnterLevel(enemies);
            game.Frames(30);
        }

        /// <summary>Takes the shipped card with this effect, as a free pick.</summary>
        public static void Pick(string effectType)
        {
            RogueCard card = Field<RogueCardDatabase>("_cards").Cards.First(c => c.Effects.Any(e => e.Type == effectType));
            Session.SelectReward(card, includeDraw: false);
        }

        /// <summary>Takes the shipped card with this persistent ID, as a free pick.</summary>
        public static void Pick(int persistentId)
        {
            Session.SelectReward(Field<RogueCardDatabase>("_cards").Cards.First(card => card.PersistentID == persistentId), includeDraw: false);
        }

        /// <summary>Takes a card with one effect and the given parameters, as a free pick.</summary>
        public static void Apply(string effectType, params (string Key, object Value)[] parameters)
        {
            var effect = new RogueCardEffect { Type = effectType };
            foreach ((string key, object value) in parameters)
            {
                effect.Parameters[key] = value;
            }

            var card = new RogueCard { PersistentID = ++s_customCardId, Name = effectType };
            card.Effects.Add(effect);
            Session.SelectReward(card, includeDraw: false);
        }

        /// <summary>An enemy with a body and a head limb (weakspot) at eye height, facing the player unless told otherwise.</summary>
        public static EnemyAgent Spawn(float x = 0f, float z = 10f, float health = 100f, bool facingPlayer = true)
        {
            HostGame game = TestHost.Game;
            var enemy = new GameObject("Enemy").AddComponent<EnemyAgent>();
            enemy.EnemyDataID = 1;
            enemy.EnemyBalancingData = new GameData.EnemyBalancingDataBlock();
            enemy.EnemyBalancingData.Health.HealthMax = health;
            enemy.Position = new Vector3(x, 0f, z);
            enemy.transform.rotation = Quaternion.Euler(0f, facingPlayer ? 180f : 0f, 0f);
            enemy.CourseNode = game.LocalPlayer.CourseNode;
            AddLimb(enemy, "Body", new Vector3(0f, 0.8f, 0f), eLimbDamageType.Normal);
            AddLimb(enemy, "Head", new Vector3(0f, 1.6f, 0f), eLimbDamageType.Weakspot);
            enemy.Sync.OnSpawn(new pEnemySpawnData { mode = Agents.AgentMode.Agressive });
            game.Enemies.Add(enemy);
            return enemy;
        }

        private static void AddLimb(EnemyAgent enemy, string name, Vector3 localPosition, eLimbDamageType type)
        {
            var part = new GameObject(name);
            part.transform.SetParent(enemy.transform, false);
            part.transform.localPosition = localPosition;
            Dam_EnemyDamageLimb limb = part.AddComponent<Dam_EnemyDamageLimb>();
            limb.m_type = type;
            limb.m_weakspotDamageMulti = HeadMultiplier;
            part.AddComponent<SphereCollider>().radius = type == eLimbDamageType.Weakspot ? 0.3f : 0.5f;
        }

        /// <summary>A bullet hit on the enemy's body (by the local player unless another shooter is given); the health it took.</summary>
        public static float Shoot(EnemyAgent enemy, float damage = 1f, PlayerAgent shooter = null)
        {
            float before = enemy.Damage.Health;
            enemy.Damage.BulletDamage(damage, shooter ?? TestHost.Game.LocalPlayer, enemy.Position, Vector3.forward, Vector3.back, false, 0, 1f, 1f, 0u);
            TestHost.Game.Frames(1);
            return before - enemy.Damage.Health;
        }

        /// <summary>A bullet of the local player on the enemy as a whole (no limb), no frame let pass; the health it took.</summary>
        public static float BulletHit(EnemyAgent enemy, float damage)
        {
            float before = enemy.Damage.Health;
            enemy.Damage.BulletDamage(damage, TestHost.Game.LocalPlayer, enemy.Position, Vector3.forward, Vector3.back, false, -1, 1f, 1f, 0u);
            return before - enemy.Damage.Health;
        }

        /// <summary>The gun's ray cast straight ahead from the camera; the direction it went.</summary>
        public static Vector3 CastForward()
        {
            TestHost.Game.Frames(3);
            PlayerAgent player = TestHost.Game.LocalPlayer;
            var ray = new Weapon.WeaponHitData
            {
                owner = player,
                fireAtPos = player.FPSCamera.Position,
                fireDir = Vector3.forward,
                hasFireDir = true,
                maxRayDist = 100f,
                damage = 1f
            };
            Weapon.CastWeaponRay(player.FPSCamera.transform, ref ray, ray.fireAtPos, LayerManager.MASK_BULLETWEAPON_RAY);
            return ray.fireDir;
        }

        /// <summary>A knife in the melee slot, wielded (the gun is holstered).</summary>
        public static MeleeWeaponFirstPerson GiveKnife()
        {
            var knife = new GameObject("Knife").AddComponent<MeleeWeaponFirstPerson>();
            var item = new BackpackItem { Instance = knife, IsLoaded = true, GearIDRange = new GearIDRange("{\"Name\":\"Knife\"}") };
            PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearMelee, item);
            TestHost.Game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearMelee);
            return knife;
        }

        /// <summary>The host's pick in the lobby card pool (the panel's toggle), leaving only this corruption card.</summary>
        public static void Corrupt(string id)
        {
            HostGame game = TestHost.Game;
            if (GameStateManager.CurrentStateName != eGameStateName.Lobby)
            {
                game.EnterLobby();
            }

            var corruptions = Field<CorruptionCardManager>("_corruptions");
            var toggle = typeof(RoguePlugin).GetMethod("ToggleLobbyCorruptionSelection", BindingFlags.NonPublic | BindingFlags.Instance);
            toggle.Invoke(game.Plugin, new object[] { corruptions.CardPool.Single(c => c.Id == id), true });
            foreach (var other in corruptions.State.ActiveCorruptions.Where(c => c.Id != id).ToList())
            {
                toggle.Invoke(game.Plugin, new object[] { other, false });
            }
        }

        /// <summary>The level's warden event that grants reward choices.</summary>
        public static void GrantChoices(int count)
        {
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                new WardenObjectiveEventData { Type = eWardenObjectiveEventType.Donotabuse_ExplosiveGoo, AchievementKey = RoguePlugin.GrantRewardChoicesEventKey, Count = count },
                eWardenObjectiveEventTrigger.None, true, 0f);
        }

        /// <summary>K-A-I-N typed, the keys that open the card pool panel.</summary>
        public static void OpenCardPool(HostGame game)
        {
            foreach (KeyCode key in new[] { KeyCode.K, KeyCode.A, KeyCode.I, KeyCode.N })
            {
                game.Press(key);
            }
        }

        /// <summary>A second player in the level.</summary>
        public static PlayerAgent AddPartner()
        {
            var partner = new GameObject("Partner").AddComponent<PlayerAgent>();
            partner.Setup(new SNetwork.SNet_Player(), 1);
            return partner;
        }

        public static void RemovePartner(PlayerAgent partner)
        {
            PlayerManager.PlayerAgentsInLevel.Remove(partner);
            PlayerBackpackManager.Backpacks.Remove(PlayerBackpackManager.GetBackpack(partner.Owner));
            UnityEngine.Object.Destroy(partner.gameObject);
        }
    }
}
