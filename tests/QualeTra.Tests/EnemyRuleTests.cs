/*
 * Tests the plug-in's enemy rules inside the simulated host. The rules covered are alarm catch-up
 * speed, a twelve-slot limit on tentacle attacks, and scaling of survival waves and enemy balance
 * by reward stacks. The file also covers the lobby population cap, the event dispatcher's fan-out
 * and reset, and the modifier registry's sums and expiry. Every test uses the one shared
 * `TestHost.Game`, so each enters a level or the lobby and undoes its changes in `finally`:
 * stopping waves, releasing tentacle curves, restoring config values and `SNet.Master`, and
 * leaving the level. Helpers build a neighbouring room, enemies that chase the local player, alarm
 * waves and tentacle abilities; the assertions then count frames between steps.
 */
using System.Collections.Generic;
using System.Linq;
using Agents;
using AIGraph;
using Enemies;
using GameData;
using Gear;
using Player;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Host;
using QualeTra.Modifiers;
using QualeTra.Runtime;
using SNetwork;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class EnemyRuleTests
    {
        /// <summary>
        /// This is a single host shared by every test in the assembly. A test that skips
        /// `LeaveLevel` leaves its level state to the next one.
        /// </summary>
        private static HostGame Game => TestHost.Game;

        /// <summary>A course node beyond the player's, joined to it by a door.</summary>
        private static AIG_CourseNode NextRoom()
        {
            // The room's bounds centre on z = 90 with a 60 m depth, so it spans z 60 to 120.
            var room = new AIG_CourseNode { m_bounds = new Bounds(new Vector3(0f, 0f, 90f), new Vector3(60f, 10f, 60f)) };
            // The portal is built only to join the two nodes; the object itself is not kept.
            new AIG_CoursePortal(Game.LocalPlayer.CourseNode, room);
            return room;
        }

        private static EnemyAgent Chaser(AIG_CourseNode node, Vector3 position)
        {
            EnemyAgent enemy = Game.SpawnEnemy(node, position, 20f);
            // Setting a target is what makes this a chaser. The enemy spawned without one in the
            // settings test gets no boost.
            enemy.AI.m_target = Game.LocalPlayer;
            return enemy;
        }

        private static SurvivalWave Alarm(uint populationId = 0u, float spawnDelay = 2f, float areaDistance = 5f)
        {
            var wave = new GameObject("Wave").AddComponent<SurvivalWave>();
            wave.Spawn(spawnDelay, areaDistance, 1u, populationId, Vector3.zero, Game.LocalPlayer.CourseNode);
            return wave;
        }

        private static List<EAB_MovingEnemeyTentacle> TentacleEnemies(int count)
        {
            var abilities = new List<EAB_MovingEnemeyTentacle>();
            for (int i = 0; i < count; i++)
            {
                // Each enemy stands in the player's own node at x = i, z = 8. An enemy's index in
                // the list is also the order in which it triggers.
                EnemyAgent enemy = Chaser(Game.LocalPlayer.CourseNode, new Vector3(i, 0f, 8f));
                var ability = enemy.gameObject.AddComponent<EAB_MovingEnemeyTentacle>();
                ability.m_owner = enemy;
                // The ability needs both its owner and a tentacle component on the same object
                // before `Trigger` can run.
                ability.m_tentacle = enemy.gameObject.AddComponent<MovingEnemyTentacleBase>();
                abilities.Add(ability);
            }

            return abilities;
        }

        private static void ReleaseCurves(IEnumerable<EAB_MovingEnemeyTentacle> abilities)
        {
            foreach (EAB_MovingEnemeyTentacle ability in abilities)
            {
                // Releasing each curve in `finally` returns the tentacle. The slot test shows that
                // an attack's slot frees only after its curve is released.
                ability.m_tentacle.ReleaseCurvy();
            }
        }

        [Fact]
        public void DuringAnAlarmFarChasersCatchUpUntilTheWaveStops()
        {
            Game.EnterLevel(0);
            SurvivalWave wave = null;
            try
            {
                EnemyAgent chaser = Chaser(NextRoom(), new Vector3(0f, 0f, 90f));
                float baseSpeed = chaser.Locomotion.GetMaxMovementSpeed();
                Game.Frames(60);
                // With no alarm, 60 frames leave the speed at its base value. This shows the boost
                // needs a running wave and not just distance.
                Assert.Equal(baseSpeed, chaser.Locomotion.GetMaxMovementSpeed());

                wave = Alarm();
                Game.Frames(60);
                // The factor of 2 is the default multiplier, which the settings test restores to 2
                // in its `finally`.
                Assert.Equal(baseSpeed * 2f, chaser.Locomotion.GetMaxMovementSpeed());

                wave.StopEvent();
                // No frames are run after `StopEvent`, so the speed must drop back at once rather
                // than at the next check.
                Assert.Equal(baseSpeed, chaser.Locomotion.GetMaxMovementSpeed());
            }
            finally
            {
                wave?.StopEvent();
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void CatchUpFollowsItsSettingsAndLeavesNearbyEnemiesAndClientsAlone()
        {
            var config = CardPlay.Field<RogueConfig>("_config");
            Game.EnterLevel(0);
            SurvivalWave wave = null;
            try
            {
                AIG_CourseNode room = NextRoom();
                EnemyAgent chaser = Chaser(room, new Vector3(0f, 0f, 90f));
                // This enemy is in the far room but at z = 15, near the door. The one below shares
                // the player's node. Neither gets a boost, so both distance and room decide who is
                // boosted.
                EnemyAgent nearDoor = Chaser(room, new Vector3(0f, 0f, 15f));
                EnemyAgent sameRoom = Chaser(Game.LocalPlayer.CourseNode, new Vector3(0f, 0f, -28f));
                EnemyAgent idle = Game.SpawnEnemy(room, new Vector3(10f, 0f, 90f), 20f);
                float baseSpeed = chaser.Locomotion.GetMaxMovementSpeed();
                wave = Alarm();
                float Boost(EnemyAgent enemy) => enemy.Locomotion.GetMaxMovementSpeed() / baseSpeed;

                config.EnemyCatchupMultiplier.Value = 3f;
                Game.Frames(60);
                Assert.Equal(3f, Boost(chaser), 3);
                Assert.Equal(new[] { 1f, 1f, 1f }, new[] { Boost(nearDoor), Boost(sameRoom), Boost(idle) });

                // A multiplier below 1 gives a factor of 1 rather than 0.5, so catch-up never
                // slows an enemy.
                config.EnemyCatchupMultiplier.Value = 0.5f;
                Game.Frames(60);
                Assert.Equal(1f, Boost(chaser));

                config.EnemyCatchupMultiplier.Value = 2f;
                config.EnemyCatchupEnabled.Value = false;
                Game.Frames(60);
                Assert.Equal(1f, Boost(chaser));
                config.EnemyCatchupEnabled.Value = true;
                // Catch-up is re-enabled and a fresh wave is started before 2 is expected again.
                wave.StopEvent();
                wave = Alarm();
                Game.Frames(60);
                Assert.Equal(2f, Boost(chaser), 3);

                SNet_Player master = SNet.Master;
                // A new player as master makes the local game a client. Within two frames the
                // boost is removed.
                SNet.Master = new SNet_Player();
                try
                {
                    Game.Frames(2);
                    Assert.Equal(1f, Boost(chaser));
                }
                finally
                {
                    SNet.Master = master;
                }
            }
            finally
            {
                config.EnemyCatchupEnabled.Value = true;
                config.EnemyCatchupMultiplier.Value = 2f;
                wave?.StopEvent();
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void AtMostTwelveTentacleEnemiesAttackAndTheNextInLineTakesAFreedSlot()
        {
            Game.EnterLevel(0);
            List<EAB_MovingEnemeyTentacle> abilities = TentacleEnemies(14);
            try
            {
                abilities.ForEach(a => a.Trigger());
                // Fourteen enemies trigger in order, so indices 0 to 11 get the twelve slots and
                // 12 and 13 wait.
                Assert.Equal(12, abilities.Count(a => a.m_attackActive));
                Assert.False(abilities[12].m_attackActive);

                Game.Kill(abilities[0].m_owner);
                abilities[0].m_tentacle.ReleaseCurvy();
                Game.Frames(20);
                // Index 13 triggers before index 12, yet 12 gets the freed slot. The slot goes to
                // whoever has waited longest, not to whoever triggers first.
                abilities[13].Trigger();
                abilities[12].Trigger();
                Assert.False(abilities[13].m_attackActive);
                Assert.True(abilities[12].m_attackActive);
            }
            finally
            {
                ReleaseCurves(abilities);
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void TentacleSlotsAreKeptOnRetriggerFreedWhenAnAttackEndsAndNotCountedForAClient()
        {
            Game.EnterLevel(0);
            List<EAB_MovingEnemeyTentacle> abilities = TentacleEnemies(13);
            try
            {
                abilities.Take(12).ToList().ForEach(a => a.Trigger());
                Game.Frames(20);
                // A re-trigger by an enemy that already holds a slot keeps it. Index 12 still
                // finds all twelve slots taken.
                abilities[0].Trigger();
                abilities[12].Trigger();
                Assert.False(abilities[12].m_attackActive);

                // The first attack ends: its curve goes back and the slot passes on at the next check.
                abilities[0].m_tentacle.ReleaseCurvy();
                abilities[0].m_attackActive = false;
                Game.Frames(20);
                abilities[12].Trigger();
                Assert.True(abilities[12].m_attackActive);
                abilities[0].Trigger();
                // Once its slot has passed to index 12, index 0 cannot take it back.
                Assert.False(abilities[0].m_attackActive);

                SNet_Player master = SNet.Master;
                SNet.Master = new SNet_Player();
                try
                {
                    // As a client, index 0 attacks even though all twelve slots are taken, so
                    // slots are counted only on the master.
                    abilities[0].Trigger();
                    Assert.True(abilities[0].m_attackActive);
                }
                finally
                {
                    SNet.Master = master;
                }
            }
            finally
            {
                ReleaseCurves(abilities);
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void EnemiesWaitingForATentacleSlotThinkTwoAtATimeInTurn()
        {
            Game.EnterLevel(0);
            List<EAB_MovingEnemeyTentacle> abilities = TentacleEnemies(16);
            try
            {
                abilities.ForEach(a => a.Trigger());
                Game.Frames(1);
                List<EnemyAgent> waiting = abilities.Skip(12).Select(a => a.m_owner).ToList();
                EnemyAgent attacker = abilities[0].m_owner;
                foreach (EnemyAgent enemy in waiting.Append(attacker))
                {
                    // The four waiting enemies and one attacker are switched off, and the rule is
                    // expected to turn them back on.
                    enemy.AI.Mode = AgentMode.Off;
                }

                Game.Frames(1);
                Assert.Equal(AgentMode.Agressive, attacker.AI.Mode);
                // After one frame the attacker is back, but only two of the four waiting enemies
                // are. The rest follow over the next frames.
                Assert.Equal(2, waiting.Count(e => e.AI.Mode == AgentMode.Agressive));
                Game.Frames(60);
                Assert.All(waiting, e => Assert.Equal(AgentMode.Agressive, e.AI.Mode));
                // Meanwhile each is sent to a walkable spot within 5 m of another of its group (the representative nearest it).
                List<EnemyAgent> group = abilities.Select(a => a.m_owner).ToList();
                // For each waiting enemy, the nearest other group member must lie within 5 m of
                // that enemy's navmesh goal.
                Assert.All(waiting, e => Assert.InRange(group.Where(o => o != e).Min(o => Vector3.Distance(o.Position, e.AI.NavmeshAgentGoal)), 0f, 5f));
            }
            finally
            {
                ReleaseCurves(abilities);
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void SurvivalWavesSpawnSoonerAndLargerWithEachRewardStackUntilTheLevelEnds()
        {
            var settings = new SurvivalWaveSettingsDataBlock { persistentID = 9101u, name = "KrpTestWave", m_populationPointsTotal = 40f };
            // The block is mutated in place, which is why the base value of 40 can be checked
            // after the level ends.
            SurvivalWaveSettingsDataBlock.AddBlock(settings);
            Game.EnterLevel(0);
            var waves = new List<SurvivalWave>();
            try
            {
                waves.Add(Alarm(9101u, 3f, 5f));
                // Asked for a 3 s delay and a 5 m area, the wave gets 0.5 and 1. Population 44 is
                // 40 × 1.1.
                Assert.Equal(new[] { 0.5f, 1f }, new[] { waves[0].m_spawnDelay, waves[0].m_areaDistance });
                Assert.Equal(44f, settings.m_populationPointsTotal, 3);

                CardPlay.GrantChoices(2);
                waves.Add(Alarm(9101u, 0.2f, 0.5f));
                // Values already at or below 0.5 and 1 are kept as given. After two more grants,
                // population 52 is 40 × 1.3.
                Assert.Equal(new[] { 0.2f, 0.5f }, new[] { waves[1].m_spawnDelay, waves[1].m_areaDistance });
                Assert.Equal(52f, settings.m_populationPointsTotal, 3);
            }
            finally
            {
                waves.ForEach(w => w.StopEvent());
                Game.LeaveLevel();
            }

            Assert.Equal(40f, settings.m_populationPointsTotal);
        }

        [Fact]
        public void RewardStacksStrengthenEnemyHealthAndAttacksUntilTheLevelEnds()
        {
            var balance = new EnemyBalancingDataBlock { persistentID = 9201u, name = "KrpTestBalance", MeleeAttackDamage = 10f, TentacleAttackDamage = 8f };
            balance.Health.HealthMax = 20f;
            Game.EnterLevel(0);
            // The lobby's random corruption would change the shot's damage.
            CardPlay.Field<QualeTra.Corruption.CorruptionCardManager>("_corruptions").Reset();
            try
            {
                var enemy = new GameObject("Balanced").AddComponent<EnemyAgent>();
                enemy.EnemyBalancingData = balance;
                enemy.CourseNode = Game.LocalPlayer.CourseNode;
                // The enemy is built by hand and added to `Game.Enemies`, so it is not created
                // through `Game.SpawnEnemy`.
                enemy.Sync.OnSpawn(new pEnemySpawnData { mode = AgentMode.Agressive });
                Game.Enemies.Add(enemy);

                CardPlay.BulletHit(enemy, 1f);
                // Max health is 20 × 1.03 = 20.6, and the 1-point bullet hit leaves 19.6. Attack
                // damage is scaled by 1.05: 10 gives 10.5 and 8 gives 8.4.
                Assert.Equal(new[] { 20.6f, 19.6f }, new[] { enemy.Damage.HealthMax, enemy.Damage.Health }, new FloatNear());
                Assert.Equal(new[] { 10.5f, 8.4f }, new[] { balance.MeleeAttackDamage, balance.TentacleAttackDamage }, new FloatNear());

                CardPlay.GrantChoices(11);
                // After eleven more grants, max health is 20 × 1.3 = 26. Current health is
                // rescaled from the old factor to the new one, 19.6 / 1.03 × 1.3, so the fraction
                // of health left is kept.
                Assert.Equal(new[] { 26f, 19.6f / 1.03f * 1.3f }, new[] { enemy.Damage.HealthMax, enemy.Damage.Health }, new FloatNear());
                // Attack damage becomes 10 × 1.6 = 16 and 8 × 1.6 = 12.8. This is set on the
                // shared balance block, which is restored after the level ends.
                Assert.Equal(new[] { 16f, 12.8f }, new[] { balance.MeleeAttackDamage, balance.TentacleAttackDamage }, new FloatNear());
            }
            finally
            {
                Game.LeaveLevel();
            }

            Assert.Equal(new[] { 10f, 8f }, new[] { balance.MeleeAttackDamage, balance.TentacleAttackDamage });
        }

        [Fact]
        public void ThePopulationCapIsRaisedWhileTheRunIsOnAndRestoredWhenAPlayerWithoutItJoins()
        {
            Game.EnterLobby();
            var costs = new GameObject("EnemyCostManager").AddComponent<EnemyCostManager>();
            var stranger = new SNet_Player();
            EnemyCostManager.CostSettings["Hard"] = 40f;
            EnemyCostManager.CostSettings["Normal"] = 30f;
            try
            {
                Assert.True(KrpFeatureGate.IsRunEnabled);
                Assert.Equal(100f, EnemyCostManager.AllowedTotalCost);
                costs.LoadCostSetting("Hard");
                // While the run is enabled, loading a cost setting leaves the raised cap of 100 in
                // place.
                Assert.Equal(100f, EnemyCostManager.AllowedTotalCost);

                SNet.LobbyPlayers.Add(stranger);
                // The stranger joins the lobby, and after 90 frames the run is off. The cap falls
                // back to 40, the Hard value loaded earlier, and later loads are applied as
                // normal.
                Game.Frames(90);
                Assert.False(KrpFeatureGate.IsRunEnabled);
                Assert.Equal(40f, EnemyCostManager.AllowedTotalCost);
                costs.LoadCostSetting("Normal");
                Assert.Equal(30f, EnemyCostManager.AllowedTotalCost);
            }
            finally
            {
                SNet.LobbyPlayers.Remove(stranger);
                EnemyCostManager.CostSettings.Remove("Hard");
                EnemyCostManager.CostSettings.Remove("Normal");
                Game.Frames(90);
                // `Object` here is `UnityEngine.Object`, because the `System` namespace is not
                // imported in this file. For the same reason the exceptions below use
                // `System.InvalidOperationException` in full.
                Object.Destroy(costs.gameObject);
            }

            Assert.True(KrpFeatureGate.IsRunEnabled);
            Assert.Equal(100f, EnemyCostManager.AllowedTotalCost);
        }

        /// <summary>Hears every event kind and the rule tick, as a card effect would.</summary>
        private sealed class Recorder : IOnEnemyDamaged, IOnEnemyKilled, IOnMeleeHit, IOnResourcePackUsed, IOnHealthChanged,
            IOnWeaponFired, IOnWeaponReloadCompleted, IOnEnemyTagRequested, IOnPlayerRevived, IRuntimeRuleTick, IResettableRuntimeListener
        {
            /// <summary>
            /// `Heard` records one name per event call, and `Ticks` records the time passed to each
            /// rule tick.
            /// </summary>
            public readonly List<string> Heard = new List<string>();
            public readonly List<float> Ticks = new List<float>();
            public bool ThrowOnReset;
            public int Resets;

            public void OnEnemyDamaged(EnemyDamagedContext context) => Heard.Add("EnemyDamaged");
            public void OnEnemyKilled(EnemyKilledContext context) => Heard.Add("EnemyKilled");
            public void OnMeleeHit(MeleeHitContext context) => Heard.Add("MeleeHit");
            public void OnResourcePackUsed(ResourcePackUsedContext context) => Heard.Add("ResourcePackUsed");
            public void OnHealthChanged(HealthChangedContext context) => Heard.Add("HealthChanged");
            public void OnWeaponFired(WeaponFiredContext context) => Heard.Add("WeaponFired");
            public void OnWeaponReloadCompleted(WeaponReloadCompletedContext context) => Heard.Add("WeaponReloadCompleted");
            public void OnEnemyTagRequested(EnemyTagRequestedContext context) => Heard.Add("EnemyTagRequested");
            public void OnPlayerRevived(PlayerRevivedContext context) => Heard.Add("PlayerRevived");
            public void OnRuntimeTick(float now) => Ticks.Add(now);

            public void ResetRuntimeState()
            {
                Resets++;
                // The reset is counted before the exception is thrown, so the dispatcher test can
                // tell the call was made.
                if (ThrowOnReset)
                {
                    throw new System.InvalidOperationException("reset failed");
                }
            }
        }

        private sealed class OtherRecorder : IOnEnemyKilled, IResettableRuntimeListener
        {
            public int Resets;

            /// <summary>
            /// This listener throws on a kill, so the dispatcher test can check how the exception
            /// reaches the caller.
            /// </summary>
            public void OnEnemyKilled(EnemyKilledContext context) => throw new System.InvalidOperationException("listener failed");

            public void ResetRuntimeState() => Resets++;
        }

        /// <summary>
        /// `Lazy` registers the recorder with the shared dispatcher only once. The dispatcher keeps
        /// one listener per type, so a second `Recorder` would not be registered.
        /// </summary>
        private static readonly System.Lazy<Recorder> s_listener = new System.Lazy<Recorder>(() =>
        {
            var recorder = new Recorder();
            CardPlay.Field<RogueEventDispatcher>("_events").Register(recorder);
            return recorder;
        });

        [Fact]
        public void TheGameEventsReachTheRegisteredListenersAndRulesTickFourTimesASecond()
        {
            Recorder listener = s_listener.Value;
            Game.EnterLevel(2);
            PlayerAgent teammate = CardPlay.AddPartner();
            try
            {
                PlayerAgent me = Game.LocalPlayer;
                EnemyAgent enemy = Game.Enemies[0];
                listener.Heard.Clear();
                listener.Ticks.Clear();
                Game.Frames(120);
                // The 4 Hz tick should give about 0.25 s between ticks. The checks allow for frame
                // rounding: 7 or 8 ticks, and gaps between 0.249 and 0.27 s.
                Assert.InRange(listener.Ticks.Count, 7, 8);
                Assert.All(listener.Ticks.Zip(listener.Ticks.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.249f, 0.27f));

                CardPlay.BulletHit(enemy, 1f);
                enemy.Damage.MeleeDamage(1f, me, enemy.Position, Vector3.forward, -1, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);
                Game.Kill(enemy);
                var gun = (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).Instance;
                gun.Fire(false);
                CardPlay.Pick("Chamber");
                gun.TryTriggerReloadAnimationSequence();
                Game.Frames(150);
                
                ToolSyncManager.WantToTagEnemy(Game.Enemies[1]);
                CardPlay.Pick("MutualSupply");
                teammate.Damage.OnIncomingDamage(500f, 500f, null);
                teammate.GiveHealth(me, 0.2f);
                var revive = teammate.gameObject.AddComponent<Interact_Revive>();
                revive.Setup(teammate);
                revive.TriggerInteractionAction(me);

                // Both lists are de-duplicated and sorted before the comparison, so only which
                // events were heard matters, not their order or how often each came.
                Assert.Equal(
                    new[] { "EnemyDamaged", "MeleeHit", "EnemyKilled", "WeaponFired", "WeaponReloadCompleted", "EnemyTagRequested", "ResourcePackUsed", "HealthChanged", "PlayerRevived" }.OrderBy(k => k),
                    listener.Heard.Distinct().OrderBy(k => k));
            }
            finally
            {
                CardPlay.RemovePartner(teammate);
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void TheDispatcherKeepsOneListenerPerTypeAndResetsTheRestPastAFailure()
        {
            var events = new RogueEventDispatcher();
            var first = new Recorder { ThrowOnReset = true };
            var other = new OtherRecorder();
            events.Register(first);
            // A second `Recorder` instance is ignored because its type is already registered.
            // Re-registering `first` is ignored as well, which leaves 2 listeners.
            events.Register(new Recorder());
            events.Register(first);
            events.Register(other);
            Assert.Equal(2, events.RegisteredHandlerCount);

            events.ResetListenerRuntimeState();
            // `first` throws during reset, yet `other` is still reset, so each count is 1.
            Assert.Equal(new[] { 1, 1 }, new[] { first.Resets, other.Resets });

            events.Tick(3f);
            events.OnEnemyDamaged(new EnemyDamagedContext());
            Assert.Equal(new[] { 3f }, first.Ticks);
            Assert.Equal(new[] { "EnemyDamaged" }, first.Heard);
            Assert.Throws<System.InvalidOperationException>(() => events.OnEnemyKilled(new EnemyKilledContext()));
            // The exception from `other` reaches the caller, but `first` has still recorded the
            // kill.
            Assert.Equal(new[] { "EnemyDamaged", "EnemyKilled" }, first.Heard);

            events.Clear();
            events.Tick(4f);
            events.Register(new Recorder());
            Assert.Equal(1, events.RegisteredHandlerCount);
            // After `Clear`, `Tick(4)` reaches no listener, so `first` keeps only 3. A fresh
            // `Recorder` can then register as the sole listener.
            Assert.Equal(new[] { 3f }, first.Ticks);
        }

        [Fact]
        public void ACardsTimedModifiersShowInTheDumpAndAreDroppedWhenTheyExpire()
        {
            var modifiers = CardPlay.Field<RogueModifierRegistry>("_modifiers");
            Game.EnterLevel(1);
            try
            {
                CardPlay.Pick("StressResponse");
                Game.LocalPlayer.Damage.MeleeDamage(5f, Game.Enemies[0], Game.LocalPlayer.Position, Vector3.forward, 0, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);
                Game.Frames(5);
                // The melee hit triggers the card. Five frames later it has added two timed
                // modifiers under its source prefix, neither yet expired.
                Assert.Equal(2, modifiers.Modifiers.Count(m => m.SourceId.StartsWith("card:StressResponse:") && m.ExpiresAt > Time.time));
                TestHost.ClearLog();
                // F9 writes the modifier dump to the log. The checks look for each modifier's
                // category and kind.
                Game.Press(KeyCode.F9);
                Assert.Contains(":damage:WeaponDamage:", TestHost.Log);
                Assert.Contains(":move:MovementSpeed:", TestHost.Log);

                // After 630 frames both modifiers have expired and been removed.
                Game.Frames(630);
                Assert.DoesNotContain(modifiers.Modifiers, m => m.SourceId.StartsWith("card:StressResponse:"));
            }
            finally
            {
                Game.LeaveLevel();
            }
        }

        [Fact]
        public void ModifiersSumPerKindReplacePerSourceAndExpireOnTheirTime()
        {
            var registry = new RogueModifierRegistry();
            registry.AddOrReplace(new RogueModifier { SourceId = "card:A", Kind = RogueModifierKind.WeaponDamage, Percent = 0.1f, Stacks = 3 });
            registry.AddOrReplace(new RogueModifier { SourceId = "Card:B", Kind = RogueModifierKind.WeaponDamage, Percent = 0.05f, ExpiresAt = 10f });
            registry.AddOrReplace(new RogueModifier { SourceId = "card:A", Kind = RogueModifierKind.MovementSpeed, Percent = 0.2f });
            registry.AddOrReplace(new RogueModifier { SourceId = "corruption:C", Kind = RogueModifierKind.WeaponDamage, Percent = -0.5f });
            // The WeaponDamage sum is 0.1 × 3 stacks + 0.05 − 0.5 = −0.15. Stacks multiply the
            // percent.
            Assert.Equal(-0.15f, registry.GetTotalPercent(RogueModifierKind.WeaponDamage, 1f), 4);
            // Prefix matching ignores case, so "CARD:" matches both "card:A" and "Card:B": 0.3 +
            // 0.05 = 0.35.
            Assert.Equal(0.35f, registry.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, "CARD:", 1f), 4);

            registry.AddOrReplace(new RogueModifier { SourceId = "card:A", Kind = RogueModifierKind.WeaponDamage, Percent = 0.1f, Stacks = 1 });
            // Replacement is keyed by source and kind. card:A's MovementSpeed modifier stays, so
            // there are still 4 modifiers, and card:A's damage is now 0.1 × 1.
            Assert.Equal(4, registry.ActiveCount);
            Assert.Equal(0.15f, registry.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, "card:", 1f), 4);

            // Expired at its own time, but the lazy sweep waits a quarter second; the forced one does not.
            Assert.Equal(0.15f, registry.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, "card:", 9.9f), 4);
            // Trace: the sweep at 9.9 keeps B. At 10, less than 0.25 s has passed, so B still
            // counts. At 10.2, 0.3 s has passed, a sweep runs and B drops to leave 0.1.
            Assert.Equal(0.15f, registry.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, "card:", 10f), 4);
            Assert.Equal(0.1f, registry.GetTotalPercentForSourcePrefix(RogueModifierKind.WeaponDamage, "card:", 10.2f), 4);
            registry.AddOrReplace(new RogueModifier { SourceId = "card:D", Kind = RogueModifierKind.WeaponDamage, Percent = 1f, ExpiresAt = 10.4f });
            // A modifier whose expiry time equals the forced sweep's time is removed, leaving
            // card:A twice and the corruption.
            registry.ForceRemoveExpired(10.4f);
            Assert.Equal(3, registry.ActiveCount);

            registry.ClearSourcePrefix("CORRUPTION:");
            registry.ClearSource("card:a");
            // The prefix clear ignores case and removes the corruption. `ClearSource("card:a")`
            // removes nothing, so exact-id clearing matches case.
            Assert.Equal(new[] { "card:A", "card:A" }, registry.Modifiers.Select(m => m.SourceId));
            Assert.Equal("Modifiers=(none)", new RogueModifierRegistry().Dump(0f));
        }

        private sealed class FloatNear : IEqualityComparer<float>
        {
            public bool Equals(float x, float y) => System.Math.Abs(x - y) < 0.001f;

            /// <summary>
            /// The constant hash puts every value in one bucket. Near-equal floats would otherwise
            /// hash differently even though `Equals` treats them as equal.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }
    }
}
