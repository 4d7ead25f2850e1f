/*
 * Round-trips players' perk sets through the game's save file across sessions. The tests feed the
 * mod's network messages in with Messages.Deliver and read what it sends from Messages.Outbox.
 * Each payload is an 8-byte key followed by a 4-byte mask with one bit per perk index, so mask 5
 * means the perks with indices 0 and 2. The host stores each client's report under that client's
 * own key and answers a client's hello only for that key. Each test ends with game.Wipe, which
 * also empties the saved entry, so no perks carry over.
 */
using System;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static CyleTia.Tests.GameFixture;

namespace CyleTia.Tests
{
    /// <summary>Perks kept in the game's save file and given back in the next session. Each test starts a session and lets
    /// the host's own restore pass first, so the perks drunk after it are reported.</summary>
    [Collection("Game")]
    public class SaveTests
    {
        readonly GameFixture game;

        public SaveTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// The player's Steam id is the key under which a set is saved and exchanged.
        /// </summary>
        ulong SteamId(int player) => game.Player(player).playerSteamId;

        /// <summary>A saved-perks message payload, as the mod writes it: the player's key, then the perks' mask.</summary>
        static byte[] KeyMask(ulong key, int mask) => BitConverter.GetBytes(key).Concat(BitConverter.GetBytes(mask)).ToArray();

        /// <summary>The mod's entry in the game's save file.</summary>
        string SavedPerks() => File.ReadAllLines(Path.Combine(game.Root, GameNetworkManager.Instance.currentSaveFileName))
            .Single(line => line.StartsWith("CyleTia_PlayerPerks=")).Substring("CyleTia_PlayerPerks=".Length);

        /// <summary>
        /// 3.1 s of game time is enough for the delayed restore, which has not run right after
        /// StartSession, so a drink made after this is not overwritten by it.
        /// </summary>
        static void NewSession()
        {
            GameWorld.StartSession();
            GameWorld.Run(3.1f);
        }

        [Fact]
        public void PerksAreSavedWithTheGameAndGivenBackWithJuggernogsHealthInTheNextSession()
        {
            var me = game.Local;
            NewSession();
            game.Drink(Perks.Jug);
            game.Drink(Perks.PhD);
            GameNetworkManager.Instance.SaveGameValues();
            GameWorld.StartSession();
            // Straight after StartSession nothing is restored yet: Juggernog is absent and health
            // is the base 100.
            Assert.Equal((false, 100), (Perks.Jug.LocalHasPerk, me.health));
            GameWorld.Run(3.1f);
            Assert.True(Perks.Jug.LocalHasPerk);
            Assert.True(Perks.PhD.LocalHasPerk);
            Assert.False(Perks.Speed.LocalHasPerk);
            // Restoring Juggernog also applies its 165 health, not just the flag.
            Assert.Equal(165, me.health);
            game.Wipe();
        }

        [Fact]
        public void TheSaveFileHoldsEveryPlayersSetAndTheHostAnswersEachClientForItsOwnKeyOnly()
        {
            NewSession();
            game.Drink(Perks.Stamin);
            // Client 2's report for player 3's key is ignored and its later one for its own key is
            // kept. The file then lists only the host, player 1 and player 2 as key:mask pairs
            // joined by ';'.
            Messages.Deliver("CyleTia.SaveState", 1, KeyMask(SteamId(1), 5));
            Messages.Deliver("CyleTia.SaveState", 2, KeyMask(SteamId(3), 7));
            Messages.Deliver("CyleTia.SaveState", 2, KeyMask(SteamId(2), 2));
            GameNetworkManager.Instance.SaveGameValues();
            Assert.Equal($"{SteamId(0)}:{1 << Perks.Stamin.Index};{SteamId(1)}:5;{SteamId(2)}:2", SavedPerks());

            GameWorld.StartSession();
            // After the outbox is cleared, the hello naming player 3's key gets no reply, so
            // Single finds the one SaveRestore to sender 2 carrying its saved mask 2.
            Messages.Outbox.Clear();
            Messages.Deliver("CyleTia.SaveHello", 2, KeyMask(SteamId(3), 0));
            Messages.Deliver("CyleTia.SaveHello", 2, KeyMask(SteamId(2), 0));
            var answer = Messages.Outbox.Single();
            Assert.Equal(("CyleTia.SaveRestore", 2UL), (answer.name, answer.target));
            Assert.Equal(KeyMask(SteamId(2), 2), answer.data);
            game.Wipe();
        }

        [Fact]
        public void AClientAsksForItsSetEveryFiveSecondsUntilAnsweredAndSendsNothingBeforeIt()
        {
            GameWorld.StartSession();
            game.AsClient(() =>
            {
                Messages.Outbox.Clear();
                // Nothing is sent in the first 2.9 s. Over the next 5.2 s two hellos go to the
                // host (target 0), the first carrying the client's key and a zero mask.
                GameWorld.Run(2.9f);
                Assert.Empty(Messages.Outbox);
                GameWorld.Run(5.2f);
                Assert.Equal(new[] { ("CyleTia.SaveHello", 0UL), ("CyleTia.SaveHello", 0UL) }, Messages.Outbox.Select(m => (m.name, m.target)));
                Assert.Equal(KeyMask(SteamId(1), 0), Messages.Outbox[0].data);

                // The host's restore is applied on delivery, health included. The count staying at
                // 2 after another 5.1 s shows the client stops asking once answered.
                Messages.Deliver("CyleTia.SaveRestore", 0, KeyMask(SteamId(1), 1 << Perks.Jug.Index));
                Assert.True(Perks.Jug.LocalHasPerk);
                Assert.Equal(165, game.Player(1).health);
                GameWorld.Run(5.1f);
                Assert.Equal(2, Messages.Outbox.Count);
            });
            game.Wipe();
        }

        [Fact]
        public void APlayerDeadAtTheRestoreGetsNothingBackAndTheHostKeepsAnEmptySet()
        {
            var me = game.Local;
            NewSession();
            game.Drink(Perks.Quick);
            GameNetworkManager.Instance.SaveGameValues();
            Assert.Equal($"{SteamId(0)}:{1 << Perks.Quick.Index}", SavedPerks());

            GameWorld.StartSession();
            // Killing the player before the restore runs makes it give nothing back. The next save
            // writes their key with mask 0 rather than the old set.
            me.KillPlayer(Vector3.zero);
            GameWorld.Run(3.1f);
            Assert.False(Perks.Quick.LocalHasPerk);
            GameNetworkManager.Instance.SaveGameValues();
            Assert.Equal($"{SteamId(0)}:0", SavedPerks());
            game.Wipe();
        }

        [Fact]
        public void AShipResetForgetsEveryonesPerksAndWritesTheFile()
        {
            NewSession();
            game.Drink(Perks.PhD);
            Messages.Deliver("CyleTia.SaveState", 1, KeyMask(SteamId(1), 5));
            GameNetworkManager.Instance.SaveGameValues();
            // After Wipe the entry is still written but empty. In the next session player 1's
            // hello is answered with a zero mask.
            game.Wipe();
            Assert.Equal("", SavedPerks());

            NewSession();
            Assert.False(Perks.PhD.LocalHasPerk);
            Messages.Outbox.Clear();
            Messages.Deliver("CyleTia.SaveHello", 1, KeyMask(SteamId(1), 0));
            Assert.Equal(KeyMask(SteamId(1), 0), Messages.Outbox.Single().data);
        }
    }
}
