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

namespace QualeTra.Tests
{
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

        /// <summary>The knife of the melee slot, wielded (the gun is holstered).</summary>
        public static MeleeWeaponFirstPerson WieldKnife()
        {
            TestHost.Game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearMelee);
            return (MeleeWeaponFirstPerson)PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).Instance;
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
