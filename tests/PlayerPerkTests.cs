/*
 * Tests how Juggernog, Quick Revive, Stamin-Up and PhD Flopper change the local player's health,
 * stamina, movement and damage, and that other players are left alone. Damage goes in through
 * DamagePlayer and KillPlayer, and the tests read back health, log lines and the HUD tip.
 * StartOfRound.ReviveDeadPlayers stands in for a new night, resetting health to the learned
 * maximum. Every test ends with game.Wipe so the next one starts with no perks.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CyleTia.Tests
{
    /// <summary>Juggernog, Quick Revive, Stamin-Up and PhD Flopper on the player. LethalRegeneration is loaded too: below 100
    /// it heals 1 each second, so health that must hold still is kept at 100 or above, with Juggernog.</summary>
    [Collection("Game")]
    public class PlayerPerkTests
    {
        readonly GameFixture game;

        public PlayerPerkTests(GameFixture game) { this.game = game; }

        [Fact]
        public void JuggernogRaisesHealthTakesHitsFromTheExtraFirstAndKeepsItAfterTheNight()
        {
            var me = game.Local;
            // 100 - 85 = 15, low enough to be critically injured.
            me.DamagePlayer(85);
            Assert.True(me.criticallyInjured);
            game.Drink(Perks.Jug);
            // Drinking fills health to the learned base maximum of 100 plus 65, whatever health
            // was before.
            Assert.Equal(165, me.health);
            Assert.False(me.criticallyInjured);

            me.DamagePlayer(15);
            me.DamagePlayer(30);
            // The 15 and 30 hits come out of the 65 extra: 165 - 15 = 150, then 150 - 30 = 120,
            // with no damage passed to the game.
            Assert.Equal(120, me.health);
            Assert.Contains("[Juggernog] Golpe con vida extra: 150 -> 120 (dano al juego: 0)", game.Log);
            me.DamagePlayer(40);
            Assert.Equal(80, me.health);
            // 120 - 40 = 80: the 20 above base is used up first, and the other 20 reaches the game
            // as damage.
            Assert.Contains("[Juggernog] Golpe con vida extra: 120 -> 80 (dano al juego: 20)", game.Log);

            // Below the base max LethalRegeneration still heals; above it, it no longer cuts the extra health.
            GameWorld.Run(1.1f);
            // Below 100 the regeneration adds about one point in 1.1 s.
            Assert.InRange(me.health, 81, 82);
            StartOfRound.Instance.ReviveDeadPlayers();
            // The next night refills to 165, and above base it holds still.
            Assert.Equal(165, me.health);
            GameWorld.Run(2f);
            Assert.Equal(165, me.health);
            game.Wipe();
        }

        [Fact]
        public void JuggernogLeavesOtherPlayersHitsAlone()
        {
            var other = game.Player(1);
            game.Drink(Perks.Jug);
            // Only log lines written after this point are checked.
            int logged = game.Log.Count;
            other.health = 150;
            other.DamagePlayer(30);
            Assert.Equal(120, other.health);
            Assert.DoesNotContain(game.Log.GetRange(logged, game.Log.Count - logged), line => line.StartsWith("[Juggernog]"));
            game.Wipe();
        }

        [Fact]
        public void TheBaseMaxHealthIsLearnedOnlyWithoutJuggernog()
        {
            var me = game.Local;
            me.health = 130;
            GameWorld.Run(0.02f);
            game.Drink(Perks.Jug);
            // The 130 seen a frame before drinking becomes the base maximum: 130 + 65 = 195.
            Assert.Equal(195, me.health);

            me.health = 200;
            GameWorld.Run(0.02f);
            StartOfRound.Instance.ReviveDeadPlayers();
            // 200 seen while Juggernog is on is not learned, so the revive still gives 195.
            Assert.Equal(195, me.health);
            game.Wipe();
        }

        [Fact]
        public void QuickReviveRegeneratesAndHealsOnceAtItsThreshold()
        {
            var me = game.Local;
            game.Drink(Perks.Jug);
            game.Drink(Perks.Quick);
            me.DamagePlayer(45);
            GameWorld.Run(4.1f);
            // 165 - 45 = 120, plus two points regenerated over 4.1 s.
            Assert.Equal(122, me.health);

            me.DamagePlayer(101);
            // 122 - 101 = 21 does not yet trigger the heal.
            Assert.Equal(21, me.health);
            Assert.True(Perks.Quick.LocalHasPerk);
            me.DamagePlayer(1);
            // At 20 the one-time heal fires: 20 + 82 = 102. The perk is then used up and no longer
            // regenerates.
            Assert.Equal(102, me.health);
            Assert.Equal("You healed 82 health.", HUDManager.Instance.tipBody);
            Assert.False(Perks.Quick.LocalHasPerk);
            GameWorld.Run(4.1f);
            Assert.Equal(102, me.health);
            game.Wipe();
        }

        [Fact]
        public void QuickReviveHealsWhenDrunkLowAndRegeneratesNoHigherThanMax()
        {
            var me = game.Local;
            me.DamagePlayer(85);
            game.Drink(Perks.Quick);
            Assert.Equal("You healed 50 health.", HUDManager.Instance.tipBody);
            // Drunk at 15 health, the heal fires at once and the perk is spent on the spot.
            Assert.Equal(68, me.health);
            Assert.False(me.criticallyInjured);
            Assert.False(Perks.Quick.LocalHasPerk);

            StartOfRound.Instance.ReviveDeadPlayers();
            game.Drink(Perks.Jug);
            game.Drink(Perks.Quick);
            me.DamagePlayer(1);
            GameWorld.Run(4.1f);
            // With Juggernog, one point lost regenerates back to 165 and no higher.
            Assert.Equal(165, me.health);
            game.Wipe();
        }

        [Fact]
        public void StaminUpSpeedsUpOnlyTheLocalPlayersOwnUpdateAndRefillsStaminaFaster()
        {
            var me = game.Local;
            var other = game.Player(1);
            float rise = SprintRise(me);
            game.Drink(Perks.Stamin);
            // Stamina refills 1.2 times as fast.
            Assert.Equal(rise * 1.2f, SprintRise(me), 5);

            foreach (var p in new[] { me, other })
            {
                p.moveInputVector = new Vector2(0f, 1f);
                p.slopeIntensity = 0.5f;
            }
            GameWorld.Run(0.02f);
            // Over one 0.02 s frame the local player moves 4.6 * 1.2 * 0.02 = 0.1104, while the
            // other moves 4.6 * 0.5 * 0.02 = 0.046.
            Assert.Equal(4.6f * 1.2f * 0.02f, me.transform.position.z, 5);
            Assert.Equal(4.6f * 0.5f * 0.02f, other.transform.position.z, 5);
            // The speed-up leaves movementSpeed and slopeIntensity as they were after the frame.
            Assert.Equal(4.6f, me.movementSpeed, 5);
            Assert.Equal(0.5f, me.slopeIntensity);
            foreach (var p in new[] { me, other })
            {
                p.moveInputVector = default;
                p.slopeIntensity = 0f;
                p.transform.position = Vector3.zero;
            }
            game.Wipe();
        }

        /// <summary>
        /// One frame passes after setting the meter so the rise is measured from a settled value
        /// over the next second.
        /// </summary>
        static float SprintRise(PlayerControllerB player)
        {
            player.sprintMeter = 0.5f;
            GameWorld.Run(0.02f);
            float from = player.sprintMeter;
            GameWorld.Run(1f);
            return player.sprintMeter - from;
        }

        [Fact]
        public void PhDFlopperShrugsOffALandminesBlastAndHalvesFallDamageRoundedUp()
        {
            var me = game.Local;
            game.Drink(Perks.PhD);
            Landmine.SpawnExplosion(new Vector3(3f, 0f, 0f), true, 1f, 6f);
            Landmine.SpawnExplosion(me.transform.position, true, 1f, 6f);
            // Two blasts, one on the player, leave the local player at 100, while player 1 dies.
            Assert.Equal((false, 100), (me.isPlayerDead, me.health));
            Assert.True(game.Player(1).isPlayerDead);

            me.DamagePlayer(35, causeOfDeath: CauseOfDeath.Gravity, fallDamage: true);
            // Fall damage 35 is halved and rounded up to 18: 100 - 18 = 82.
            Assert.Equal(82, me.health);
            game.Wipe();
        }

        /// <summary>Another mod's patch that hurts the local player by another cause while a landmine's explosion is spawned.</summary>
        static void Shrapnel()
        {
            // Reaches the local player through the game manager, since a Harmony patch method is
            // static.
            var me = GameNetworkManager.Instance.localPlayerController;
            me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Mauling);
            me.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        }

        [Fact]
        public void PhDFlopperBlocksBlastsAndWhateverHurtsDuringAnExplosionButNothingElse()
        {
            var me = game.Local;
            game.Drink(Perks.PhD);
            me.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
            me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Blast);
            // Blast kills and blast damage are both blocked.
            Assert.Equal((false, 100), (me.isPlayerDead, me.health));
            var harmony = new Harmony("tests.shrapnel");
            // Patched in as a prefix with the lowest priority, so the Mauling hits land while the
            // explosion is being spawned. The finally block removes the patch so later tests never
            // see it.
            harmony.Patch(AccessTools.Method(typeof(Landmine), "SpawnExplosion"), new HarmonyMethod(typeof(PlayerPerkTests), nameof(Shrapnel)) { priority = Priority.Last });
            // The blast is 50 units away, so only the prefix's Mauling hits could reach the
            // player.
            try { Landmine.SpawnExplosion(new Vector3(50f, 0f, 0f)); }
            finally { harmony.UnpatchAll(harmony.Id); }
            Assert.Equal((false, 100), (me.isPlayerDead, me.health));

            me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Mauling);
            // Outside an explosion, Mauling damage goes through: 100 - 30 = 70.
            Assert.Equal(70, me.health);
            me.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Assert.True(me.isPlayerDead);
            // A death removes PhD Flopper from the local player.
            Assert.False(Perks.PhD.LocalHasPerk);
            game.Wipe();
        }
    }
}
