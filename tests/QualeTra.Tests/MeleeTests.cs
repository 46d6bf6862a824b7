/*
 * Each test enters a level through CardPlay.EnterLevel, wields the knife and picks cards by id
 * with CardPlay.Pick. Effects are measured as health lost per swing, the knife's
 * MeleeSpeedModifier, the move speed multiplier or the item in the melee slot. A card picked
 * earlier in a test stays active, so later expected values build on it, for example 12.5 × 1.05
 * after two cards. Swing sets the knife's damage directly or lands a hit from another player, and
 * HeavySwing drives the heavy charge states by hand. Every test leaves the level in finally.
 */
using Enemies;
using Gear;
using Player;
using QualeTra.Host;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>Melee cards, picked as a reward pick applies them, acting on the stand-in knife's charge, swings and hits.</summary>
    public class MeleeTests
    {
        [Fact]
        public void SilentProtocolAndSoulSiphonStrikeRaiseMeleeHits()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                MeleeWeaponFirstPerson knife = CardPlay.WieldKnife();
                BulletWeapon gun = CardPlay.Gun;
                // The gun needs an attached flashlight so that SilentProtocol can be checked with
                // the light both on and off.
                gun.AttachedFlashlight = new GameObject("Flashlight").AddComponent<ItemFlashlight>();
                // The baseline is 10, the damage Swing sets by default, with no card picked.
                Assert.Equal(10f, Swing(knife, CardPlay.Spawn(0f, 2f)), 3);

                CardPlay.Pick("SilentProtocol");
                gun.SetAttachedFlashlightEnabled(true);
                // While the light is on the card adds nothing; once it is off the hit grows from
                // 10 to 12.5, a factor of 1.25.
                Assert.Equal(10f, Swing(knife, CardPlay.Spawn(0f, 2f)), 3);
                gun.SetAttachedFlashlightEnabled(false);
                Assert.Equal(12.5f, Swing(knife, CardPlay.Spawn(0f, 2f)), 3);

                CardPlay.Pick("SoulSiphonStrike");
                // An enemy with 5 health dies to a 10-damage swing. The swing after that kill
                // loses 12.5 × 1.05 = 13.125, so the 5% applies on top of SilentProtocol's factor.
                EnemyAgent weak = CardPlay.Spawn(0f, 2f, 5f);
                Swing(knife, weak);
                Assert.False(weak.Alive);
                Assert.Equal(12.5f * 1.05f, Swing(knife, CardPlay.Spawn(0f, 2f)), 3);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void ColdBladeRhythmAndChargeActOnlyWhileCharging()
        {
            HostGame game = CardPlay.EnterLevel();
            try
            {
                MeleeWeaponFirstPerson knife = CardPlay.WieldKnife();
                // Charging without the card leaves the speed modifier at 1.
                knife.ChangeState(eMeleeWeaponState.ChargeUp);
                Assert.Equal(1f, knife.MeleeSpeedModifier);

                CardPlay.Pick("ColdBladeRhythm");
                // With the card, only ChargeUp gives 2; back in Ready it returns to 1.
                Assert.Equal(2f, knife.MeleeSpeedModifier);
                knife.ChangeState(eMeleeWeaponState.Ready);
                Assert.Equal(1f, knife.MeleeSpeedModifier);
                knife.ChangeState(eMeleeWeaponState.ChargeUp);
                // A hit while charging raises the modifier to 3, and a second hit keeps it at 3
                // without stacking further. After 540 frames it falls back to the card's base of
                // 2.
                Swing(knife, CardPlay.Spawn(0f, 2f, 5f));
                Assert.Equal(3f, knife.MeleeSpeedModifier);
                Swing(knife, CardPlay.Spawn(0f, 2f, 5f));
                Assert.Equal(3f, knife.MeleeSpeedModifier);
                game.Frames(9 * 60);
                Assert.Equal(2f, knife.MeleeSpeedModifier);

                knife.ChangeState(eMeleeWeaponState.Ready);
                // The Charge card leaves move speed at 1 while the knife is Ready. It gives 1.3
                // within 5 frames of ChargeUp and is back at 1 within 60 frames of Ready.
                CardPlay.Pick("Charge");
                game.Frames(5);
                Assert.Equal(1f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                knife.ChangeState(eMeleeWeaponState.ChargeUp);
                game.Frames(5);
                Assert.Equal(1.3f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
                knife.ChangeState(eMeleeWeaponState.Ready);
                game.Frames(60);
                Assert.Equal(1f, ModifierAPI.MoveSpeedAPI.Multiplier, 3);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void CoordinatedHeavyStrikeAndBoneChillMarkKeepTheirRulesAndCooldowns()
        {
            HostGame game = CardPlay.EnterLevel();
            // The partner is added before the try block and is removed in finally, before the
            // level is left.
            PlayerAgent partner = CardPlay.AddPartner();
            try
            {
                MeleeWeaponFirstPerson knife = CardPlay.WieldKnife();
                CardPlay.Pick("CoordinatedHeavyStrike");
                EnemyAgent brute = CardPlay.Spawn(0f, 2f, 500f);
                // The partner's 20 hit is followed by a 10 swing that gains nothing. The next 20
                // swing then loses 25, a factor of 1.25. After that bonus, another partner hit
                // does not make the following 20 swing rise above 20.
                Swing(knife, brute, 20f, partner);
                Assert.Equal(10f, Swing(knife, brute, 10f), 3);
                Assert.Equal(25f, Swing(knife, brute, 20f), 3);
                Swing(knife, brute, 20f, partner);
                Assert.Equal(20f, Swing(knife, brute, 20f), 3);

                CardPlay.Pick("BoneChillMark");
                EnemyAgent marked = CardPlay.Spawn(0f, 2f);
                // Each round puts the enemy back in PathMove, tags it and records the state. The
                // rounds wait 30 frames, except for 200 frames after the third. The expected
                // result is no reaction on the first tag, a hit react on the second, none on the
                // third and one again on the fourth.
                ES_StateEnum[] states = new ES_StateEnum[4];
                for (int i = 0; i < states.Length; i++)
                {
                    marked.Locomotion.ChangeState(ES_StateEnum.PathMove);
                    ToolSyncManager.WantToTagEnemy(marked);
                    states[i] = marked.Locomotion.CurrentStateEnum;
                    game.Frames(i == 2 ? 200 : 30);
                }

                Assert.Equal(new[] { ES_StateEnum.PathMove, ES_StateEnum.Hitreact, ES_StateEnum.PathMove, ES_StateEnum.Hitreact }, states);
            }
            finally
            {
                CardPlay.RemovePartner(partner);
                game.LeaveLevel();
            }
        }

        [Fact]
        public void ProminentBladeReleasesASwordWaveOnlyFromAFullChargeAndIsReturned()
        {
            HostGame game = CardPlay.EnterLevel();
            bool left = false;
            try
            {
                CardPlay.Pick("ProminentBlade");
                // Picking the card puts an item with this instance id in the melee slot, and
                // leaving the level must put the item named Knife back.
                Assert.Equal("KRP_ProminentBlade_61201", PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).GearIDRange.PlayfabItemInstanceId);
                MeleeWeaponFirstPerson knife = CardPlay.WieldKnife();
                // Two enemies stand 5 and 8 units ahead and one stands 5 units behind, so both the
                // reach and the direction of the wave are checked.
                EnemyAgent near = CardPlay.Spawn(0f, 5f);
                EnemyAgent far = CardPlay.Spawn(0f, 8f);
                EnemyAgent behind = CardPlay.Spawn(0f, -5f);

                // A 30-frame charge is not full, so no wave comes: the nearest enemy keeps 100. A
                // 60-frame charge hits both enemies ahead for 20 each and misses the one behind.
                HeavySwing(game, knife, 30);
                Assert.Equal(100f, near.Damage.Health);

                HeavySwing(game, knife, 60);
                Assert.Equal(80f, near.Damage.Health, 3);
                Assert.Equal(80f, far.Damage.Health, 3);
                Assert.Equal(100f, behind.Damage.Health);

                // Leaving happens inside try so the restored item can be checked; left keeps
                // finally from leaving a second time.
                game.LeaveLevel();
                left = true;
                Assert.Equal("Knife", PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee).GearIDRange.PublicGearName);
            }
            finally
            {
                if (!left)
                {
                    game.LeaveLevel();
                }
            }
        }

        /// <summary>A swing that lands on the enemy's body: by the knife (its damage set as the charge would), or by another player.</summary>
        private static float Swing(MeleeWeaponFirstPerson knife, EnemyAgent enemy, float damage = 10f, PlayerAgent by = null)
        {
            float before = enemy.Damage.Health;
            // DamageLimbs[0] is taken as the body for both kinds of hit.
            Dam_EnemyDamageLimb body = enemy.Damage.DamageLimbs[0];
            if (by == null)
            {
                // m_damageToDeal is written directly, so the charge phase is skipped and the swing
                // deals exactly the given damage before cards act.
                knife.m_damageToDeal = damage;
                knife.DoAttackDamage(new MeleeWeaponDamageData { damageGO = body.gameObject }, false);
            }
            else
            {
                body.MeleeDamage(damage, by, body.transform.position, Vector3.forward, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);
            }

            // TestHost.Game runs the frame. The drop is measured a frame later, so effects applied
            // during that frame count as well.
            TestHost.Game.Frames(1);
            return before - enemy.Damage.Health;
        }

        /// <summary>Holds a heavy charge for the given frames, releases it and lets the swing play out.</summary>
        private static void HeavySwing(HostGame game, MeleeWeaponFirstPerson knife, int chargeFrames)
        {
            knife.ChangeState(eMeleeWeaponState.HeavyAttackRight_ChargeUp);
            game.Frames(chargeFrames);
            ((MWS_ChargeUp)knife.m_currentState).OnChargeupRelease();
            // 120 frames let the release play out, and Ready then puts the knife back for the next
            // swing.
            game.Frames(120);
            knife.ChangeState(eMeleeWeaponState.Ready);
        }
    }
}
