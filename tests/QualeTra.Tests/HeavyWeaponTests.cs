/*
 * Checks how a weapon-granting card effect places heavy guns and backup melee weapons in the
 * backpack, and how their patched fire, recoil and swings behave in a level. One test uses the
 * real reward path: a card read from the database, the plugin's pending-choice window opened by
 * reflection, then a click. The others use Apply, which builds a one-effect card and selects it
 * directly. Card 100330 with several ids leaves a pending choice for TrySelectPendingWeapon, while
 * a single id or another card grants at once. Frames moves time so shots fly, charges fill and
 * effects end. InLevel always leaves the level afterwards.
 */
using System;
using System.Linq;
using System.Reflection;
using Enemies;
using GameData;
using Gear;
using Player;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Effects;
using QualeTra.Host;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>The Velmelia heavy weapons and backup melee: chosen after a pick, given through the backpack, and their patches acting on fire and swing.</summary>
    public class HeavyWeaponTests
    {
        [Fact]
        public void TheHeavyWeaponChosenAfterThePickFillsTheToolSlotAndItsShotIsTakenOver()
        {
            InLevel(game =>
            {
                // A 500-health enemy 8 m ahead on the player's course node, for the rift to catch.
                EnemyAgent enemy = game.SpawnEnemy(game.LocalPlayer.CourseNode, new Vector3(0f, 0f, 8f), 500f);
                PlayerAmmoStorage ammo = PlayerBackpackManager.LocalBackpack.AmmoStorage;
                // Empties the tool slot so the slot read after the choice can only hold the
                // granted weapon.
                PlayerBackpackManager.LocalBackpack.m_items.Remove(InventorySlot.GearClass);
                // Fills class ammo to at most 300 and keeps the value, to check that wielding
                // moves ammo from pack to clip without loss.
                float classAmmo = ammo.ClassAmmo.AmmoInPack = Mathf.Min(300f, ammo.ClassAmmo.AmmoMaxCap);

                CardPlay.Session.GrantRewardChoices(1, "test");
                // Reads the private card list by reflection and selects card 100330 as a reward
                // pick would.
                CardPlay.Session.SelectReward(CardPlay.Field<RogueCardDatabase>("_cards").Cards.First(card => card.PersistentID == 100330));
                // The private method that opens the pending choice is invoked directly.
                typeof(RoguePlugin).GetMethod("OpenPendingVelmeliaWeaponChoice", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game.Plugin, null);
                Assert.True(VelmeliaHeavyWeaponEffect.TryGetPendingWeaponIds(out int[] offered));
                Assert.Equal(new[] { 61107, 61102, 61103, 61104, 61106 }, offered);
                // Clicking Rift takes the weapon and clears the pending ids.
                Assert.True(game.Click("Rift"));
                Assert.False(VelmeliaHeavyWeaponEffect.TryGetPendingWeaponIds(out _));

                var rift = (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass).Instance;
                Assert.Equal(61504u, rift.ArchetypeID);
                Assert.Equal(100f, ammo.ClassAmmo.CostOfBullet);
                game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearClass);
                Assert.Equal(1, rift.GetCurrentClip());
                // With 300 before wielding, one round costing 100 sits in the clip and 200 stay in
                // the pack.
                Assert.Equal(classAmmo, ammo.ClassAmmo.AmmoInPack + rift.GetCurrentClip() * ammo.ClassAmmo.CostOfBullet, 2);

                // The shot becomes a rift: it drags the enemy ahead along and bursts at the end of its flight.
                rift.Fire(false);
                // 300 frames let the rift finish its flight. The enemy must end beyond z = 20
                // having lost more than 100 health.
                game.Frames(300);
                Assert.Equal(0, rift.GetCurrentClip());
                Assert.True(enemy.Position.z > 20f);
                Assert.True(enemy.Damage.Health < 500f - 100f);
            });
        }

        [Fact]
        public void OnlyOfferedWeaponsCanBeTakenAndEachKindGoesToItsOwnSlot()
        {
            InLevel(game =>
            {
                // Kept to show that a special-slot grant leaves the tool slot untouched.
                BackpackItem tool = PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass);
                // Card 100330 with several ids leaves a choice pending instead of granting.
                Apply(100330, "GearClass", 61101, 61201, 61105, 61204);
                Assert.True(VelmeliaHeavyWeaponEffect.TryGetPendingWeaponIds(out int[] offered));
                Assert.Equal(new[] { 61101, 61105, 61204 }, offered); // 61201 is no built-in heavy weapon
                // An id not in the offer is refused and the choice stays open; 61105 is then taken
                // and lands in the special slot.
                Assert.False(VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(61102));
                Assert.True(VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(61105));
                Assert.Equal(61505u, ((BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearSpecial).Instance).ArchetypeID);
                Assert.Same(tool, PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass));

                // A new Apply opens a new choice. Picking 61204 puts a melee weapon with
                // persistent id 62203 in the melee slot.
                Apply(100330, "GearClass", 61101, 61204);
                Assert.True(VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(61204));
                var hammer = (MeleeWeaponFirstPerson)PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).Instance;
                Assert.Equal(62203u, hammer.MeleeArchetypeData.persistentID);

                // Another card than 100330 gives its weapon at once, without a choice.
                Apply(990001, "GearClass", 61101, 61103);
                Assert.False(VelmeliaHeavyWeaponEffect.TryGetPendingWeaponIds(out _));
                // Here the weapon is already in the tool slot.
                Assert.NotNull(PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass).Instance);
            });
        }

        [Fact]
        public void PrairieFireSpeedsUpWithSteadyFireAndItsRecoilFallsUntilPutAway()
        {
            InLevel(game =>
            {
                // Card 100355 puts its gun in the special slot. The recoil system is added to the
                // camera so ApplyRecoil's input can be read back.
                CardPlay.Pick(100355);
                var gun = (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearSpecial).Instance;
                game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearSpecial);
                var recoil = game.LocalPlayer.FPSCamera.gameObject.AddComponent<FPS_RecoilSystem>();
                // The game's own recoil block for this gun, checked later to keep its power.
                RecoilDataBlock native = RecoilDataBlock.GetBlock(61905u);

                gun.Fire(false);
                // The first shot leaves the delay at 0.2 s.
                Assert.Equal(0.2f, gun.ArchetypeData.ShotDelay, 3);
                // 85 shots, one every 6 frames, bring the delay to 1/50 s, ten times the starting
                // fire rate.
                for (int i = 0; i < 85; i++)
                {
                    game.Frames(6);
                    gun.Fire(false);
                }

                Assert.Equal(1f / 50f, gun.ArchetypeData.ShotDelay, 3);
                // While the gun is held the applied recoil has zero power, yet native keeps its
                // power, so the system receives a different block from native.
                recoil.ApplyRecoil(false, native);
                Assert.Equal(0f, recoil.m_lastRecoilData.power.Max, 3);
                Assert.NotEqual(0f, native.power.Max);

                // Switching to the standard slot restores the 0.2 s delay and lets native through
                // as the very same object.
                game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearStandard);
                Assert.Equal(0.2f, gun.ArchetypeData.ShotDelay, 3);
                recoil.ApplyRecoil(false, native);
                Assert.Same(native, recoil.m_lastRecoilData);

                // The Purifier's recoil is dropped whatever is held.
                recoil.ApplyRecoil(false, RecoilDataBlock.GetBlock(61901u));
                Assert.Equal(0f, recoil.m_lastRecoilData.power.Max);
            });
        }

        [Fact]
        public void PrairieFireHoldsTheSpecialSlotForTheLevelOnly()
        {
            // A fresh host, so the backpack holds its default gear before the pick.
            HostGame game = TestHost.Fresh();
            CardPlay.EnterLevel(waitForLanding: true);
            CardPlay.Pick(100355);
            Assert.Equal(61505u, SpecialGun().ArchetypeID);
            // After leaving, the special slot again holds the default Special Rifle, archetype 2,
            // and the log has no error lines.
            game.LeaveLevel();
            Assert.Equal("Special Rifle", PlayerBackpackManager.GetLocalItem(InventorySlot.GearSpecial).GearIDRange.PublicGearName);
            Assert.Equal(2u, SpecialGun().ArchetypeID);
            Assert.DoesNotContain("[Error", TestHost.Log);
        }

        [Fact]
        public void BackupMeleeSpecialsNeedAFullChargeAndTheKatanaDashesWhileCharging()
        {
            InLevel(game =>
            {
                PlayerAgent player = game.LocalPlayer;
                // Two melee ids leave a choice, and 61203 puts the hammer in the melee slot.
                Apply(100330, "GearClass", 61202, 61203);
                Assert.True(VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(61203));
                var mjolnir = (MeleeWeaponFirstPerson)PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).Instance;
                player.Sync.WantsToWieldSlot(InventorySlot.GearMelee);

                // A 20-frame charge throws nothing. A 70-frame one throws one hammer, counted by
                // object name, and it is gone 180 frames later.
                Swing(game, mjolnir, 20); // a third of a charge
                Assert.Equal(0, ThrownHammers());
                Swing(game, mjolnir, 70);
                Assert.Equal(1, ThrownHammers());
                game.Frames(180); // out 25 m and back to the thrower
                Assert.Equal(0, ThrownHammers());

                // A second choice swaps the katana into the melee slot.
                Apply(100330, "GearClass", 61202, 61203);
                Assert.True(VelmeliaHeavyWeaponEffect.TrySelectPendingWeapon(61202));
                var katana = (MeleeWeaponFirstPerson)PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).Instance;
                player.Sync.WantsToWieldSlot(InventorySlot.GearMelee);
                Vector3 start = player.Position;
                // A 30-frame charge moves the player 6 to 9 m. The 30 frames after release add no
                // distance, so the dash stops with the charge.
                Swing(game, katana, 30);
                float dashed = (player.Position - start).magnitude;
                Assert.InRange(dashed, 6f, 9f); // 15 m/s over the half-second charge
                game.Frames(30);
                Assert.Equal(dashed, (player.Position - start).magnitude, 3);
            });
        }

        [Fact]
        public void HeavyShotsAndTheWarhammerSlamLandOnTheEnemiesThePhysicsSees()
        {
            InLevel(game =>
            {
                // Both enemies have 1000 health and a 1 m sphere collider in Physics.Surfaces,
                // which finally clears.
                EnemyAgent first = Enemy(game, new Vector3(0f, 0f, 8f)), second = Enemy(game, new Vector3(1.5f, 0f, 9f));
                try
                {
                    // Thunder: the bolt strikes the enemy ahead and chains on to the next, 30 each.
                    Fire(game, 61103);
                    Assert.Equal(970f, first.Damage.Health, 2);
                    Assert.Equal(970f, second.Damage.Health, 2);

                    // Dragon's Roar: the rocket hits the first and bursts; the blast reaches the second, weakened by distance,
                    // and so does the game's explosion that the rocket sets off as well.
                    Fire(game, 61102);
                    // The first loses more than 146.3, and the second between 36.3 and 220.
                    Assert.True(970f - first.Damage.Health > 110f + 36.3f);
                    Assert.InRange(970f - second.Damage.Health, 36.3f, 110f + 110f);

                    // Warhammer: a full charge slams the floor a quarter second after the release, 30 to each enemy
                    // within 5 m, and pushes them away.
                    float[] before = { first.Damage.Health, second.Damage.Health };
                    // Both enemies are moved close in for the slam.
                    first.Position = new Vector3(0f, 0f, 3f);
                    second.Position = new Vector3(1.5f, 0f, 4f);
                    Apply(100330, "GearClass", 61204);
                    var hammer = (MeleeWeaponFirstPerson)PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).Instance;
                    game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearMelee);
                    // Swing already waits 2 frames after release, and 20 more make about 0.37 s at
                    // 60 frames a second, past the quarter-second delay.
                    Swing(game, hammer, 70);
                    game.Frames(20);
                    Assert.Equal(before[0] - 30f, first.Damage.Health, 2);
                    Assert.Equal(before[1] - 30f, second.Damage.Health, 2);
                    // The push moves the first enemy from z = 3 to beyond 3.5.
                    Assert.True(first.Position.z > 3.5f);
                }
                finally
                {
                    Physics.Surfaces.Clear();
                }
            });
        }

        /// <summary>A level with no corruption or escalation.</summary>
        private static void InLevel(Action<HostGame> body)
        {
            // Waits for landing before running the body, and leaves the level even if an assert
            // fails.
            HostGame game = CardPlay.EnterLevel(waitForLanding: true);
            try
            {
                body(game);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        private static BulletWeapon SpecialGun()
        {
            // The cast throws if the special slot holds no BulletWeapon.
            return (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearSpecial).Instance;
        }

        /// <summary>Applies a card with one GrantVelmeliaHeavyWeapon effect as a free pick does.</summary>
        private static void Apply(int persistentId, string slot, params int[] playerOfflineGearIds)
        {
            // The ids are stored as a list of boxed objects under PlayerOfflineGearIds.
            var effect = new RogueCardEffect { Type = "GrantVelmeliaHeavyWeapon" };
            effect.Parameters["PlayerOfflineGearIds"] = playerOfflineGearIds.Cast<object>().ToList();
            effect.Parameters["Slot"] = slot;
            var card = new RogueCard { PersistentID = persistentId, Name = "Heavy" };
            card.Effects.Add(effect);
            // Dropping any earlier copy of this id lets one test apply the same card again.
            CardPlay.Session.State.RemoveCardByPersistentId(persistentId);
            CardPlay.Session.SelectReward(card, includeDraw: false);
        }

        /// <summary>An enemy of 1000 health with a body limb in the level's physics, as the enemy prefab has.</summary>
        private static EnemyAgent Enemy(HostGame game, Vector3 position)
        {
            // A Body child one unit up carries the damage limb and a radius-1 sphere collider.
            // That collider joins the shared Physics.Surfaces list, which the caller must clear.
            var enemy = new GameObject("Enemy").AddComponent<EnemyAgent>();
            var body = new GameObject("Body");
            body.transform.SetParent(enemy.transform, false);
            body.transform.localPosition = Vector3.up;
            body.AddComponent<Dam_EnemyDamageLimb>();
            var collider = body.AddComponent<SphereCollider>();
            collider.radius = 1f;
            Physics.Surfaces.Add(collider);
            enemy.EnemyDataID = 1;
            enemy.Damage.HealthMax = 1000f;
            enemy.Position = position;
            enemy.CourseNode = game.LocalPlayer.CourseNode;
            // Spawned aggressive and added to game.Enemies.
            enemy.Sync.OnSpawn(new pEnemySpawnData { mode = Agents.AgentMode.Agressive });
            game.Enemies.Add(enemy);
            return enemy;
        }

        /// <summary>The heavy gun chosen from the card, held and fired once; its shot given a second to land.</summary>
        private static void Fire(HostGame game, int weaponId)
        {
            Apply(100330, "GearClass", weaponId); // a single weapon is given at once
            var gun = (BulletWeapon)PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass).Instance;
            game.LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearClass);
            // One shot, then 60 frames for it to land.
            gun.Fire(false);
            game.Frames(60);
        }

        /// <summary>Charges a swing for the given frames (the game's full charge takes a second), then lets go.</summary>
        private static void Swing(HostGame game, MeleeWeaponFirstPerson weapon, int chargeFrames)
        {
            // Enters left charge, waits, then releases and returns to Ready. The charge lasts only
            // the frames between the first two state changes.
            weapon.ChangeState(eMeleeWeaponState.AttackChargeUpLeft);
            game.Frames(chargeFrames);
            weapon.ChangeState(eMeleeWeaponState.AttackChargeReleaseLeft);
            weapon.ChangeState(eMeleeWeaponState.Ready);
            // Two frames let the release act before the caller checks.
            game.Frames(2);
        }

        private static int ThrownHammers()
        {
            // Scans every Transform in the scene for the thrown hammer's object name.
            return UnityEngine.Object.FindObjectsOfType<Transform>().Count(transform => transform.name == "KRP_BackupMjolnir_Thrown");
        }
    }
}
