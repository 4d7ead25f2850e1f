/*
 * Exercises Speed Cola and Elemental Pop on the game's shovel, shotgun and flashlight and on small
 * GrabbableObject subclasses declared here, which give the melee detection other shapes: a custom
 * swing coroutine, a bare class with a gun word in its name, a plain item and a reelingUp field.
 * Game time advances through GameWorld.Run, and network traffic is read from Messages.Outbox,
 * where the host's relays go to targets 1 to 3. Chance and cooldown settings are forced to 100 or
 * 0 so the random rolls become certain. Each test sets them back and calls game.Wipe so the perks'
 * weight, battery and speed changes are undone.
 */
using System;
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static CyleTia.Tests.GameFixture;

namespace CyleTia.Tests
{
    /// <summary>Another mod's melee weapon: its own swing coroutine, no shovel members.</summary>
    public class WarHammer : GrabbableObject
    {
        /// <summary>
        /// Stays true while Swing runs, so a test can see whether the coroutine's wait was
        /// shortened.
        /// </summary>
        public bool swinging;

        public IEnumerator Swing()
        {
            swinging = true;
            yield return new WaitForSeconds(0.6f);
            swinging = false;
        }
    }

    /// <summary>
    /// Has no members, so only its type name sets it apart in the melee check.
    /// </summary>
    public class GunBlade : GrabbableObject { }

    public class Gizmo : GrabbableObject { }

    /// <summary>
    /// Its reelingUp field alone is enough for the melee check to accept it.
    /// </summary>
    public class Contraption : GrabbableObject { public bool reelingUp; }

    /// <summary>Speed Cola and Elemental Pop on weapons, items and enemies.</summary>
    [Collection("Game")]
    public class WeaponPerkTests
    {
        readonly GameFixture game;

        public WeaponPerkTests(GameFixture game) { this.game = game; }

        [Fact]
        public void SpeedColaQuickensSwingsReloadsHoldsAndLaddersAndLightensShovelsUntilLost()
        {
            var me = game.Local;
            var shovel = (Shovel)SpawnItem("Shovel");
            var gun = (ShotgunItem)SpawnItem("Shotgun");
            me.SwitchToItemSlot(1, gun);
            me.SwitchToItemSlot(0, shovel);
            float carried = me.carryWeight;
            game.Drink(Perks.Speed);
            // Speed Cola takes 3 lb off the shovel, which is 3/105 in weight units, so 1.18
            // becomes 1.18 − 3/105. The player's carry weight drops by the same amount because the
            // shovel is already held.
            Assert.Equal(1.18f - 3f / 105f, shovel.itemProperties.weight, 5);
            Assert.Equal(carried - 3f / 105f, me.carryWeight, 5);

            // The swing runs the body animator at 1.5 times speed and ends within 0.36 s, after
            // which the animator is back at 1.
            shovel.ItemActivate(true);
            Assert.Equal(1.5f, me.playerBodyAnimator.speed);
            GameWorld.Run(0.36f);
            Assert.False(shovel.reelingUp);
            Assert.Equal(1f, me.playerBodyAnimator.speed);

            me.SwitchToItemSlot(1);
            // One shell is fired and a reload started; with the perk it finishes within 0.9 s,
            // leaving two shells and isReloading false.
            gun.ShootGunAndSync(true);
            gun.ItemInteractLeftRight(true);
            GameWorld.Run(0.9f);
            Assert.Equal((2, false), (gun.shellsLoaded, gun.isReloading));

            float held = 0f;
            // Feeds the hold fill in 0.02 s steps until it reports full, counting the time in
            // held. A 1 s hold completes after 0.6 to 0.7 s.
            for (; !HUDManager.Instance.HoldInteractionFill(1f); held += 0.02f) GameWorld.Run(0.02f);
            Assert.InRange(held, 0.6f, 0.7f);

            me.isClimbingLadder = true;
            me.moveInputVector = new Vector2(0f, 1f);
            GameWorld.Run(0.02f);
            // One 0.02 s tick of climbing moves up 4 × 1.5 × 0.02 = 0.12 while climbSpeed stays 4,
            // so the speed-up acts on the movement and is not written into the field.
            Assert.Equal(4f * 1.5f * 0.02f, me.transform.position.y, 5);
            Assert.Equal(4f, me.climbSpeed, 5);
            // Ladder state and position are put back so later tests start at the origin.
            me.isClimbingLadder = false;
            me.moveInputVector = default;
            me.transform.position = Vector3.zero;

            // Once the perk is lost, one tick restores the shovel's 1.18 and the player's carry
            // weight.
            game.Wipe();
            GameWorld.Run(0.02f);
            Assert.Equal(1.18f, shovel.itemProperties.weight);
            Assert.Equal(carried, me.carryWeight, 5);
            me.DestroyItemInSlotAndSync(0);
            me.DestroyItemInSlotAndSync(1);
        }

        [Fact]
        public void AnotherModsMeleeWeaponLearnedOnItsFirstHitSwingsFasterAndWeighsLessButNotUnderOne()
        {
            var me = game.Local;
            var hammer = new GameObject("WarHammer").AddComponent<WarHammer>();
            hammer.itemProperties = ScriptableObject.CreateInstance<Item>();
            hammer.itemProperties.itemName = "War hammer";
            hammer.itemProperties.weight = 1.01f;
            me.SwitchToItemSlot(2, hammer);
            float carried = me.carryWeight;
            // With Elemental Pop drunk and its cooldown run out, the hammer's first hit on an
            // enemy is what teaches the mod that it is a melee weapon.
            var enemy = SpawnEnemy<EnemyAI>("Crawler", new Vector3(0f, 0f, 1f));
            game.Drink(Perks.EPop);
            GameWorld.Run(Perks.EPopCooldown.Value);
            enemy.HitEnemyOnLocalClient(1, default, me, true);

            game.Drink(Perks.Speed);
            // Taking 3 lb off 1.01 would go below 1, so the weight stops at 1 and carry weight
            // falls by only the 0.01 removed.
            Assert.Equal(1f, hammer.itemProperties.weight);
            Assert.Equal(carried - 0.01f, me.carryWeight, 5);
            hammer.StartCoroutine(hammer.Swing());
            // The 0.6 s wait is over within 0.42 s; a 1.5 times speed-up, as on the shovel, would
            // make it 0.4 s.
            GameWorld.Run(0.42f);
            Assert.False(hammer.swinging);

            game.Wipe();
            GameWorld.Run(0.02f);
            Assert.Equal(1.01f, hammer.itemProperties.weight);
            Assert.Equal(carried, me.carryWeight, 5);
            me.DestroyItemInSlotAndSync(2);
            Despawn(enemy);
        }

        [Fact]
        public void MeleeWeaponsAreToldByKindGunWordsShovelMembersAndNames()
        {
            Item Named(string name, bool scrap)
            {
                var item = ScriptableObject.CreateInstance<Item>();
                item.itemName = name;
                item.isScrap = scrap;
                return item;
            }
            // Shovel counts as melee by type and ShotgunItem doesn't; GunBlade is refused and
            // Contraption is accepted. Through names: WarHammer named Mjolnir counts even as
            // scrap, a Gizmo named Crowbar counts only when it is not scrap, and a PhysicsProp
            // named Crowbar is refused.
            Assert.True(MeleeWeapons.IsMeleeType(typeof(Shovel), null));
            Assert.False(MeleeWeapons.IsMeleeType(typeof(ShotgunItem), null));
            Assert.False(MeleeWeapons.IsMeleeType(typeof(GunBlade), null));
            Assert.True(MeleeWeapons.IsMeleeType(typeof(Contraption), null));
            Assert.True(MeleeWeapons.IsMeleeType(typeof(WarHammer), Named("Mjolnir", true)));
            Assert.True(MeleeWeapons.IsMeleeType(typeof(Gizmo), Named("Crowbar", false)));
            Assert.False(MeleeWeapons.IsMeleeType(typeof(Gizmo), Named("Crowbar", true)));
            Assert.False(MeleeWeapons.IsMeleeType(typeof(PhysicsProp), Named("Crowbar", false)));
        }

        /// <summary>
        /// An EPopFx payload: the enemy's network object id as 8 bytes, then the effect type and
        /// the player index encoded by Ints.
        /// </summary>
        static byte[] Effect(EnemyAI enemy, int type, int player) => BitConverter.GetBytes((long)enemy.NetworkObjectId).Concat(Ints(type, player)).ToArray();

        [Fact]
        public void ElementalPopStretchesBatteriesZapsOnAHitAndKeepsAShellAfterTheSharedCooldown()
        {
            var me = game.Local;
            var flashlight = ItemNamed("Flashlight");
            var shovel = (Shovel)SpawnItem("Shovel");
            var gun = (ShotgunItem)SpawnItem("Shotgun");
            me.SwitchToItemSlot(1, gun);
            me.SwitchToItemSlot(0, shovel);
            var enemy = SpawnEnemy<EnemyAI>("Crawler", new Vector3(0f, 0f, 1f));
            game.Drink(Perks.EPop);
            // Drinking raises the flashlight's batteryUsage from 140 to 210, 1.5 times as long;
            // Wipe brings back 140.
            Assert.Equal(210f, flashlight.batteryUsage);
            // Running out the cooldown first lets the next hit roll.
            GameWorld.Run(Perks.EPopCooldown.Value);

            // With all three chances at 100, the hit, the zap and the kept shell are certain.
            Perks.EPopHitChance.Value = Perks.EPopZapChance.Value = Perks.EPopAmmoChance.Value = 100f;
            int sent = Messages.Outbox.Count;
            shovel.ItemActivate(true);
            GameWorld.Run(0.5f);
            // The stun is set to 3 s at the hit and has counted down during the 0.5 s run, so it
            // reads between 2.9 and 3.
            Assert.InRange(enemy.stunNormalizedTimer, 2.9f, 3f);
            var relayed = Messages.Outbox.Skip(sent).Where(m => m.name == "CyleTia.EPopFx").ToList();
            // The host relays the effect to clients 1, 2 and 3, each payload naming effect type 0
            // and player 0.
            Assert.Equal(new ulong[] { 1, 2, 3 }, relayed.Select(m => m.target));
            Assert.All(relayed, m => Assert.Equal(Effect(enemy, 0, 0), m.data));

            me.SwitchToItemSlot(1);
            gun.ShootGunAndSync(true);
            // This shot comes right after the zap, inside the shared cooldown, so it spends a
            // shell.
            Assert.Equal(1, gun.shellsLoaded);
            GameWorld.Run(Perks.EPopCooldown.Value);
            sent = Messages.Outbox.Count;
            // After the cooldown the shot keeps its shell and the count stays 1. The next shot
            // falls inside the new cooldown and leaves 0 after 0.52 s, and the ammo sync goes to
            // all three clients.
            gun.ShootGunAndSync(true);
            Assert.Equal(1, gun.shellsLoaded);
            gun.ShootGunAndSync(true);
            GameWorld.Run(0.52f);
            Assert.Equal(0, gun.shellsLoaded);
            var synced = Messages.Outbox.Skip(sent).Where(m => m.name == "CyleTia.EPopAmmo").ToList();
            Assert.Equal(new ulong[] { 1, 2, 3 }, synced.Select(m => m.target));

            // A reload that ends within the sync's delay keeps its shell.
            game.Drink(Perks.Speed);
            Perks.SpeedReloadPercent.Value = 200f;
            gun.ItemInteractLeftRight(true);
            GameWorld.Run(Perks.EPopCooldown.Value);
            gun.ShootGunAndSync(true);
            gun.ItemInteractLeftRight(true);
            GameWorld.Run(0.52f);
            Assert.Equal(2, gun.shellsLoaded);
            // The settings outlive the test, so they are put back before Wipe.
            Perks.SpeedReloadPercent.Value = 50f;
            Perks.EPopHitChance.Value = 25f;
            Perks.EPopZapChance.Value = 75f;
            Perks.EPopAmmoChance.Value = 15f;

            game.Wipe();
            GameWorld.Run(0.02f);
            Assert.Equal(140f, flashlight.batteryUsage);
            me.DestroyItemInSlotAndSync(0);
            me.DestroyItemInSlotAndSync(1);
            Despawn(enemy);
        }

        [Fact]
        public void ElementalPopStunsByTheRollForItsTimeWithOrWithoutTheEnemysResistance()
        {
            var me = game.Local;
            var shovel = (Shovel)SpawnItem("Shovel");
            me.SwitchToItemSlot(0, shovel);
            // The 0.5 stun multiplier halves the 3 s stun to 1.5 s unless StunIgnoreResistance is
            // on. With a 0% hit chance the timer stays at 0.
            var enemy = SpawnEnemy<EnemyAI>("Thumper", new Vector3(0f, 0f, 1f), stunTimeMultiplier: 0.5f);
            game.Drink(Perks.EPop);
            GameWorld.Run(Perks.EPopCooldown.Value);
            Perks.EPopHitChance.Value = 100f;
            Perks.EPopZapChance.Value = 0f;
            // A zero cooldown lets every hit in this test roll, and a zero zap chance makes each
            // successful roll a stun.
            Perks.EPopCooldown.Value = 0f;

            enemy.HitEnemyOnLocalClient(1, default, me, true);
            Assert.Equal(1.5f, enemy.stunNormalizedTimer);
            Perks.StunIgnoreResistance.Value = true;
            enemy.HitEnemyOnLocalClient(1, default, me, true);
            Assert.Equal(3f, enemy.stunNormalizedTimer);
            Perks.EPopHitChance.Value = 0f;
            enemy.stunNormalizedTimer = 0f;
            enemy.HitEnemyOnLocalClient(1, default, me, true);
            Assert.Equal(0f, enemy.stunNormalizedTimer);

            Perks.StunIgnoreResistance.Value = false;
            Perks.EPopHitChance.Value = 25f;
            Perks.EPopZapChance.Value = 75f;
            Perks.EPopCooldown.Value = 5f;
            game.Wipe();
            me.DestroyItemInSlotAndSync(0);
            Despawn(enemy);
        }

        [Fact]
        public void TheHostAppliesAndRelaysAClientsEffectAndAClientWaitsForTheHost()
        {
            // A client's effect delivered to the host is applied there at once, a 3 s stun, and
            // relayed to all three clients, the sender included.
            var enemy = SpawnEnemy<EnemyAI>("Crawler", new Vector3(0f, 0f, 1f));
            int sent = Messages.Outbox.Count;
            Messages.Deliver("CyleTia.EPopFx", 2, Effect(enemy, 0, 2));
            Assert.Equal(3f, enemy.stunNormalizedTimer);
            Assert.Equal(new ulong[] { 1, 2, 3 }, Messages.Outbox.Skip(sent).Select(m => m.target));

            game.Drink(Perks.EPop);
            GameWorld.Run(Perks.EPopCooldown.Value);
            var client = game.Player(1);
            var shovel = (Shovel)SpawnItem("Shovel");
            client.SwitchToItemSlot(0, shovel);
            Perks.EPopHitChance.Value = Perks.EPopZapChance.Value = 100f;
            // Run as the client holding player 1, the hit changes nothing locally and sends one
            // EPopFx to the host naming player 1. The stun is applied only when that message comes
            // back from the host.
            game.AsClient(() =>
            {
                sent = Messages.Outbox.Count;
                enemy.HitEnemyOnLocalClient(1, default, client, true);
                Assert.Equal(0f, enemy.stunNormalizedTimer);
                var request = Messages.Outbox.Skip(sent).Single();
                Assert.Equal(("CyleTia.EPopFx", 0UL), (request.name, request.target));
                Assert.Equal(Effect(enemy, 0, 1), request.data);
                Messages.Deliver("CyleTia.EPopFx", 0, request.data);
                Assert.Equal(3f, enemy.stunNormalizedTimer);
            });
            Perks.EPopHitChance.Value = 25f;
            Perks.EPopZapChance.Value = 75f;
            game.Wipe();
            client.DestroyItemInSlotAndSync(0);
            Despawn(enemy);
        }
    }
}
