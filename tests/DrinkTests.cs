/*
 * Plays the perk drinks through the booted game: a local purchase, the host answering clients' buy
 * requests, a client acting on the host's answers, death and day resets, bottle caps, the HUD icon
 * row and the API other mods read. Time passes only through GameWorld.Run, so drinks finish and
 * effects appear only when a test runs frames. All seven tests share the fixture's static game
 * state and end with game.Wipe so that no perk or purchase carries into the next test.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static CyleTia.Tests.GameFixture;

namespace CyleTia.Tests
{
    [Collection("Game")]
    public class DrinkTests
    {
        readonly GameFixture game;

        public DrinkTests(GameFixture game) { this.game = game; }

        static HUDManager Hud => HUDManager.Instance;

        [Fact]
        public void APlayerBuysADrinkAtAMachineAndGetsThePerkFromIt()
        {
            var perk = Perks.Jug;
            var me = game.Local;
            var machine = game.BuyMachine(perk);
            // The hover tip quotes the price read from perk.DrinkPrice, so the test follows the
            // configured value.
            Assert.Equal($"Buy Juggernog (${perk.DrinkPrice.Value}) : [E]", machine.trigger.hoverTip);

            game.Terminal.groupCredits = 1000;
            int sent = Messages.Outbox.Count;
            machine.trigger.Interact(me.transform);
            Assert.Equal(1000 - perk.DrinkPrice.Value, game.Terminal.groupCredits);
            var bottle = me.gameplayCamera.transform.Find("JuggernogBottleDrink");
            Assert.NotNull(bottle);
            var seen = Messages.Outbox.Skip(sent).Where(m => m.name == "CyleTia.PerkFx").ToList();
            // One PerkFx goes to each of clients 1, 2 and 3, and its second int names the drinking
            // player, here 0.
            Assert.Equal(new ulong[] { 1, 2, 3 }, seen.Select(m => m.target));
            Assert.All(seen, m => Assert.Equal(Ints(perk.Index, 0), m.data));

            // Partway into the drink the machine already refuses, and the perk arrives after 0.7
            // of the drink time but no later than 0.1 s past that.
            GameWorld.Run(0.7f * Plugin.DuracionTrago.Value);
            Assert.Equal("Daily limit reached", machine.trigger.hoverTip);
            Assert.False(perk.LocalHasPerk);
            GameWorld.Run(0.1f);
            Assert.True(perk.LocalHasPerk);
            Assert.Equal(165, me.health);
            Assert.Equal(("Juggernog", "Max health: 165"), (Hud.tipHeader, Hud.tipBody));
            GameWorld.Run(1f);
            Assert.False(bottle);
            Assert.Equal("You already have Juggernog", machine.trigger.hoverTip);
            game.Wipe();
        }

        /// <summary>
        /// Delivers a PerkBuy with the perk index and cap flag, requires exactly one PerkResult
        /// back to that client, and returns its second int, read at byte 4.
        /// </summary>
        int Request(ulong client, PerkDef perk, int useCap = 0)
        {
            int sent = Messages.Outbox.Count;
            Messages.Deliver("CyleTia.PerkBuy", client, Ints(perk.Index, useCap));
            var answer = Messages.Outbox.Skip(sent).Single(m => m.name == "CyleTia.PerkResult");
            Assert.Equal(client, answer.target);
            return BitConverter.ToInt32(answer.data, 4);
        }

        [Fact]
        public void TheHostAnswersClientsOncePerDayWithinTheirCreditsAndRedeemsTheirCaps()
        {
            var perk = Perks.Quick;
            game.Terminal.groupCredits = 1000;
            // With 1000 credits the first buy answers 0 and takes the price; a second buy the same
            // day answers 2, and asking to redeem a cap without one answers 3.
            Assert.Equal(0, Request(1, perk));
            Assert.Equal(1000 - perk.DrinkPrice.Value, game.Terminal.groupCredits);
            Assert.NotNull(game.Player(1).gameplayCamera.transform.Find("JuggernogBottleDrink"));
            Assert.Equal(2, Request(1, perk));
            Assert.Equal(3, Request(1, perk, useCap: 1));
            // A cap of another perk still answers 3, so only the requested perk's cap is accepted;
            // the matching cap answers 10.
            game.Player(1).SwitchToItemSlot(0, GameWorld.SpawnScrap(Perks.Jug.CapItem, Vector3.zero));
            Assert.Equal(3, Request(1, perk, useCap: 1));
            game.Player(1).DestroyItemInSlotAndSync(0);
            var cap = GameWorld.SpawnScrap(perk.CapItem, Vector3.zero);
            game.Player(1).SwitchToItemSlot(0, cap);
            Assert.Equal(10, Request(1, perk, useCap: 1));
            // Client 9 gets 3, and client 2, with credits one below the price, gets 1, the answer
            // the client test shows as not enough credits.
            Assert.Equal(3, Request(9, perk));
            game.Terminal.groupCredits = perk.DrinkPrice.Value - 1;
            Assert.Equal(1, Request(2, perk));

            StartOfRound.Instance.ReviveDeadPlayers();
            game.Terminal.groupCredits = 1000;
            Assert.Equal(0, Request(1, perk));
            GameWorld.Run(3f);
            game.Player(1).DestroyItemInSlotAndSync(0);
            game.Wipe();
        }

        [Fact]
        public void AClientAsksTheHostAndActsOnItsAnswer()
        {
            var perk = Perks.Stamin;
            var machine = game.BuyMachine(perk);
            var client = game.Player(1);
            game.AsClient(() =>
            {
                // Inside AsClient this process is client 1 without server rights, so buying only
                // sends a PerkBuy to the host, id 0, and spends nothing.
                int credits = game.Terminal.groupCredits, sent = Messages.Outbox.Count;
                machine.trigger.Interact(client.transform);
                var request = Messages.Outbox.Skip(sent).Single(m => m.name == "CyleTia.PerkBuy");
                Assert.Equal(0UL, request.target);
                Assert.Equal(Ints(perk.Index, 0), request.data);
                Assert.Equal(credits, game.Terminal.groupCredits);

                // Answer 0 starts the drink on the client, answer 1 for Mule Kick shows the
                // credits tip with that perk's price, and a PerkFx naming player 2 puts the bottle
                // on that player.
                Messages.Deliver("CyleTia.PerkResult", 0, Ints(perk.Index, 0));
                Assert.NotNull(client.gameplayCamera.transform.Find("JuggernogBottleDrink"));
                GameWorld.Run(3f);
                Assert.True(perk.LocalHasPerk);
                Messages.Deliver("CyleTia.PerkResult", 0, Ints(Perks.Mule.Index, 1));
                Assert.Equal($"Not enough credits (${Perks.Mule.DrinkPrice.Value}).", Hud.tipBody);
                Messages.Deliver("CyleTia.PerkFx", 0, Ints(perk.Index, 2));
                Assert.NotNull(game.Player(2).gameplayCamera.transform.Find("JuggernogBottleDrink"));
                GameWorld.Run(3f);
            });
            game.Wipe();
        }

        [Fact]
        public void DeathLosesThePerksANewDayOpensTheMachineAndAShipResetWipesThem()
        {
            var perk = Perks.Jug;
            var me = game.Local;
            game.Drink(perk);
            // Death takes the perk at once, yet a frame later the machine still refuses, because
            // the day's purchase stays counted.
            me.KillPlayer(Vector3.zero);
            Assert.False(perk.LocalHasPerk);
            GameWorld.Run(0.02f);
            Assert.Equal("Daily limit reached", game.Machine(perk).trigger.hoverTip);

            // Reviving opens the machine again, and resetting the ship clears both the perk and
            // the day's purchase.
            StartOfRound.Instance.ReviveDeadPlayers();
            GameWorld.Run(0.02f);
            Assert.StartsWith("Buy Juggernog", game.Machine(perk).trigger.hoverTip);
            game.Drink(perk);
            StartOfRound.Instance.ResetShip();
            Assert.False(perk.LocalHasPerk);
            Assert.False(perk.LocalBoughtToday);
            game.Wipe();
        }

        [Fact]
        public void ACapScansAsAnItemAndRedeemsAFreeDrinkAtItsMachine()
        {
            var perk = Perks.PhD;
            var me = game.Local;
            var machine = game.BuyMachine(perk);
            var cap = GameWorld.SpawnScrap(perk.CapItem, new Vector3(5f, 0f, 5f));
            GameWorld.Run(0.02f);
            var node = cap.GetComponentInChildren<ScanNodeProperties>();
            // The cap scans as node type 2 worth the configured cap value, and its radar icon sits
            // under the map props container.
            Assert.Equal((2, Perks.CapValue.Value), (node.nodeType, node.scrapValue));
            Assert.Same(RoundManager.Instance.mapPropsContainer.transform, cap.radarIcon.parent);

            me.SwitchToItemSlot(0, cap);
            GameWorld.Run(0.02f);
            Assert.Equal("Redeem PhD Flopper cap : [E]", machine.trigger.hoverTip);
            int credits = game.Terminal.groupCredits;
            // Redeeming empties the slot at once, blanks the hover tip during the drink, destroys
            // the cap within 3 s and grants the perk without counting a purchase or spending
            // credits.
            machine.trigger.Interact(me.transform);
            Assert.Equal("Cap redeemed: free drink.", Hud.tipBody);
            Assert.Null(me.ItemSlots[0]);
            GameWorld.Run(0.1f);
            Assert.Equal("", machine.trigger.hoverTip);
            GameWorld.Run(3f);
            Assert.False(cap);
            Assert.True(perk.LocalHasPerk);
            Assert.False(perk.LocalBoughtToday);
            Assert.Equal(credits, game.Terminal.groupCredits);
            game.Wipe();
        }

        [Fact]
        public void TheHudShowsAnIconPerPerkHeldGreyedDuringItsCooldownAndNoneWhenOff()
        {
            var me = game.Local;
            game.Drink(Perks.Jug);
            game.Drink(Perks.EPop);
            var row = (RectTransform)Hud.HUDContainer.transform.Find("LorvavioPerkIcons");
            // The row sits at (46, 8), with icons 23 units apart, each 20 by 20 and white while
            // usable.
            Assert.Equal(new Vector2(46f, 8f), row.anchoredPosition);
            var shown = row.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.gameObject.activeSelf).ToList();
            Assert.Equal(new[] { Perks.Jug.Icon, Perks.EPop.Icon }, shown.Select(i => i.sprite));
            Assert.Equal(new[] { new Vector2(0f, 0f), new Vector2(23f, 0f) }, shown.Select(i => i.rectTransform.anchoredPosition));
            Assert.All(shown, i => Assert.Equal((new Vector2(20f, 20f), Color.white), (i.rectTransform.sizeDelta, i.color)));

            float chance = Perks.EPopAmmoChance.Value;
            // A chance of 100 lets the shot set Elemental Pop off, and the old chance is restored
            // before the asserts; its icon then greys for the cooldown while Juggernog's stays
            // white.
            Perks.EPopAmmoChance.Value = 100f;
            var gun = (ShotgunItem)SpawnItem("Shotgun");
            me.SwitchToItemSlot(1, gun);
            gun.ShootGunAndSync(true);
            GameWorld.Run(0.02f);
            Perks.EPopAmmoChance.Value = chance;
            Assert.Equal(new Color(0.35f, 0.35f, 0.35f, 0.75f), shown[1].color);
            Assert.Equal(Color.white, shown[0].color);

            // The row hides within one frame of the HUD being turned off; the setting is switched
            // back before the check, which still passes because no frame runs in between.
            Perks.HudEnabled.Value = false;
            GameWorld.Run(0.02f);
            Perks.HudEnabled.Value = true;
            Assert.False(row.gameObject.activeSelf);
            me.DestroyItemInSlotAndSync(1);
            game.Wipe();
        }

        [Fact]
        public void OtherModsReadThePerksAndTheSpeedsThroughTheApi()
        {
            // Without Speed Cola both multipliers are 1, and with it both are 1.5; HasPerk matches
            // the name only with the exact case.
            Assert.Equal((false, 1f, 1f), (CyleTiaAPI.HasPerk("Speed Cola"), CyleTiaAPI.ReloadSpeedMultiplier, CyleTiaAPI.MeleeSpeedMultiplier));
            game.Drink(Perks.Speed);
            Assert.Equal((true, false, 1.5f, 1.5f), (CyleTiaAPI.HasPerk("Speed Cola"), CyleTiaAPI.HasPerk("speed cola"), CyleTiaAPI.ReloadSpeedMultiplier, CyleTiaAPI.MeleeSpeedMultiplier));
            game.Wipe();
        }
    }
}
