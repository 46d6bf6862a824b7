/*
 * Drives the card system through CardPlay and HostGame: each test enters a level, picks cards by
 * name, spawns enemies at given offsets, fires or shoots, and checks enemy health, the value Shoot
 * returns, reload time, clip and pack ammo. Frames advances the game clock so timed bonuses can
 * lapse and cooldowns can pass between checks. Every test leaves the level in a finally block.
 * Tests that change shared statics, the Physics.Surfaces list or the run feature gate, put them
 * back there as well, so later tests start from the same state.
 */
using System.Linq;
using Enemies;
using Gear;
using Player;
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
                // Damage of one head hit. The later asserts count hits as multiples of it, so
                // three hits leave 100 − 3 × headShot.
                float headShot = gun.ArchetypeData.Damage * CardPlay.HeadMultiplier;

                // Before any pick this shot changes neither enemy's health, so all damage checked
                // later comes from the cards.
                gun.Fire(false);
                Assert.Equal(100f, near.Damage.Health);
                Assert.Equal(100f, far.Damage.Health);

                // Tops the clip back up after the first shot, before the picks.
                gun.SetCurrentClip(gun.GetMaxClip());
                CardPlay.Pick("Chamber");
                CardPlay.Pick("PenetrationProtocol");
                // With both cards this shot lands three head hits on the near enemy and one on the
                // far enemy 4 m behind it.
                gun.Fire(false);
                Assert.Equal(100f - headShot * 3f, near.Damage.Health, 3);
                Assert.Equal(100f - headShot, far.Damage.Health, 3);

                // The next shot adds only one hit to each enemy, so the triple hit does not come
                // again on this shot.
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
                // Shoot returns 1 when no card changes the hit. BackstabProtocol gives 1.5 against
                // an enemy spawned facing away and nothing against a default spawn.
                CardPlay.Pick("BackstabProtocol");
                Assert.Equal(1.5f, CardPlay.Shoot(CardPlay.Spawn(0f, 10f, facingPlayer: false)), 3);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);

                // Tagging through ToolSyncManager raises the hit to 1.1. The default spawn faces
                // the player, so the backstab bonus plays no part.
                CardPlay.Pick("TrackingCalibration");
                EnemyAgent tagged = CardPlay.Spawn();
                ToolSyncManager.WantToTagEnemy(tagged);
                Assert.Equal(1.1f, CardPlay.Shoot(tagged), 3);

                CardPlay.Pick("MoltenChamber");
                // Five plain shots build MoltenChamber's bonus to 1.05 on the next hit, and 60
                // frames later it is back to 1.
                for (int i = 0; i < 5; i++)
                {
                    CardPlay.Gun.Fire(false);
                }

                Assert.Equal(1.05f, CardPlay.Shoot(CardPlay.Spawn()), 3);
                game.Frames(60);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);

                // Together these picks give 1.1 × 1.15 ≈ 1.265 on a hit and cut the reload from 2
                // s to 2 / 1.2 ≈ 1.667 s.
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
                // The local backpack's ammo store, read later for BulletTax's refund and for the
                // pack ammo that SkilledHands' holstered reload draws.
                PlayerAmmoStorage storage = PlayerBackpackManager.LocalBackpack.AmmoStorage;

                CardPlay.Pick("SettlementProtocol");
                // The assert runs before each shot, so reload stays at the base 2 s until the
                // third kill. Each 5-health enemy dies to the 10-damage shot.
                for (int kill = 1; kill <= 3; kill++)
                {
                    Assert.Equal(2f, gun.ReloadTime, 3);
                    CardPlay.Shoot(CardPlay.Spawn(health: 5f), 10f);
                }

                // After three kills reload is 2 / 2.25 ≈ 0.889 s. One shot, a reload and 120
                // frames bring it back to 2 s.
                Assert.Equal(2f / 2.25f, gun.ReloadTime, 3);
                gun.Fire(false);
                gun.TryTriggerReloadAnimationSequence();
                game.Frames(120);
                Assert.Equal(2f, gun.ReloadTime, 3);

                CardPlay.Pick("PrecisionRecycle");
                EnemyAgent target = CardPlay.Spawn(0f, 30f);
                // Hits go straight to the weakspot limb instead of coming from the fired round, so
                // each refund is the clip change across one head hit.
                Dam_EnemyDamageLimb head = target.Damage.DamageLimbs.Single(limb => limb.m_type == eLimbDamageType.Weakspot);
                int[] refunds = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    gun.Fire(false);
                    int clip = gun.GetCurrentClip();
                    head.BulletDamage(1f, game.LocalPlayer, head.transform.position, Vector3.forward, Vector3.back, false, 1f, 1f, 0u);
                    refunds[i] = gun.GetCurrentClip() - clip;
                    // The second head hit, one frame after the first refund, refunds nothing. The
                    // third, 60 frames later, refunds again, giving {1, 0, 1}.
                    game.Frames(i == 0 ? 1 : 60);
                }

                Assert.Equal(new[] { 1, 0, 1 }, refunds);

                CardPlay.Pick("BulletTax");
                // Sets a known pack level. A 50-damage kill of a 20-health enemy adds nothing,
                // while killing a 50-health enemy with the same 50 adds 5% of the pack's max cap.
                storage.SetAmmo(AmmoType.Standard, 100f);
                CardPlay.Shoot(CardPlay.Spawn(health: 20f), 50f);
                Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
                CardPlay.Shoot(CardPlay.Spawn(health: 50f), 50f);
                Assert.Equal(100f + 0.05f * storage.StandardAmmo.AmmoMaxCap, storage.StandardAmmo.AmmoInPack, 3);

                CardPlay.Pick("SkilledHands");
                // Ten shots from a full clip leave 20 rounds. With the knife out the clip is still
                // 20 after 180 frames but full at 30 after 90 more, and those 10 rounds come out
                // of the pack.
                gun.SetCurrentClip(gun.GetMaxClip());
                for (int i = 0; i < 10; i++)
                {
                    gun.Fire(false);
                }

                CardPlay.WieldKnife();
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
                // Only this enemy lies near the line of fire, and the one at (10, 5) is well to
                // the side. Before any pick the cast goes straight ahead.
                EnemyAgent inCone = CardPlay.Spawn(3f, 10f);
                CardPlay.Spawn(10f, 5f);
                Assert.Equal(Vector3.forward, CardPlay.CastForward());

                CardPlay.Pick("Etherealization");
                // DamageLimbs[1] is the limb used as the head. After the pick the cast bends to
                // within 3° of it.
                Vector3 toHead = (inCone.Damage.DamageLimbs[1].transform.position - game.LocalPlayer.FPSCamera.Position).normalized;
                Assert.True(Vector3.Angle(toHead, CardPlay.CastForward()) < 3f);

                // Once this enemy is dead the cast goes straight ahead again; the other enemy does
                // not draw it.
                game.Kill(inCone);
                Assert.Equal(Vector3.forward, CardPlay.CastForward());

                FirstPersonItemHolder holder = game.LocalPlayer.FPItemHolder;
                // Running with the aim trigger held keeps aim weight at 0. After MobileFire, aim
                // reaches 1 while the player still runs.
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
            // The partner is created before the try and removed in finally, before the level is
            // left.
            PlayerAgent partner = CardPlay.AddPartner();
            try
            {
                CardPlay.Pick("Crossfire");
                // Alone the player's hit is 1. After the partner hits the focus enemy, the
                // player's next hit gains 0.1 of its 200 health, giving 1 + 20 = 21.
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn(health: 200f)), 3);
                EnemyAgent focus = CardPlay.Spawn(health: 200f);
                CardPlay.Shoot(focus, 1f, partner);
                Assert.Equal(1f + 0.1f * 200f, CardPlay.Shoot(focus), 3);
                // A second partner hit followed by the player's again gives only 1.
                CardPlay.Shoot(focus, 1f, partner);
                Assert.Equal(1f, CardPlay.Shoot(focus), 3);

                // Apply sets the card's parameters directly: a chance of 1, an 18 m radius and up
                // to 10 jumps.
                CardPlay.Apply("ChainLightning", ("Chance", 1.0), ("JumpRadius", 18.0), ("MaxJumps", 10L));
                // near sits 8 m from first, inside 18 m. far sits 30 m from first and about 31 m
                // from near, beyond reach of either.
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
                // The enemy's colliders go into the static surface list that shots test against.
                // finally clears it so other tests never see them.
                Physics.Surfaces.AddRange(enemy.GetComponentsInChildren<Collider>());
                CardPlay.Gun.Fire(false);
                Assert.Equal(100f, enemy.Damage.Health);

                CardPlay.Pick("RussianEquipment");
                // With the card the same shot lands one head hit.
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

                // Turning the run gate off empties the selected cards and ends both effects at
                // once: Brutish's 1.1 falls to 1 and SilentProtocol is inactive.
                KrpFeatureGate.SetRunEnabled(false, "test");
                Assert.Empty(CardPlay.Session.State.SelectedCards);
                Assert.Equal(1f, CardPlay.Shoot(CardPlay.Spawn()), 3);
                Assert.False(RogueGameplayRuntime.SilentProtocolActive);
            }
            finally
            {
                // Turns the gate back on whether or not the asserts passed.
                KrpFeatureGate.SetRunEnabled(true, "test");
                game.LeaveLevel();
            }
        }
    }
}
