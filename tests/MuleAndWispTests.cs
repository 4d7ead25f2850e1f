/*
 * Tests Mule Kick's extra item slot and Wisp Tea's flame for the local player, and the same state
 * for other players through network messages. Messages.Deliver feeds a named message from a client
 * id, and Messages.Outbox collects what goes out. The tests check which payloads are acted on and
 * which clients get a relay. In these tests, 1 to 3 are other clients and 0 is the host. Helpers
 * build payloads, scroll the wheel, press keys and wait out Wisp Tea's cooldown. Tests restore
 * slots, wipe perks or start a session at the end, since the "Game" collection shares one world.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static CyleTia.Tests.GameFixture;

namespace CyleTia.Tests
{
    /// <summary>
    /// Empty EnemyAI subclass so a test can spawn this kind and check how WispTea.IsHostile treats
    /// its behaviour states.
    /// </summary>
    public class NutcrackerEnemyAI : EnemyAI { }

    /// <summary>
    /// Empty EnemyAI subclass so a test can spawn this kind and check IsHostile on it.
    /// </summary>
    public class DocileLocustBeesAI : EnemyAI { }

    /// <summary>Mule Kick's slots and Wisp Tea's flame, for the local player and as the other players see them.</summary>
    [Collection("Game")]
    public class MuleAndWispTests
    {
        readonly GameFixture game;

        public MuleAndWispTests(GameFixture game) { this.game = game; }

        static HUDManager Hud => HUDManager.Instance;

        /// <summary>
        /// Targets, in send order, of every outbox message with the given name.
        /// </summary>
        static ulong[] SentTo(string message) => Messages.Outbox.Where(m => m.name == message).Select(m => m.target).ToArray();

        /// <summary>The player turns the mouse wheel.</summary>
        static void Scroll(PlayerControllerB player) =>
            typeof(PlayerControllerB).GetMethod("ScrollMouse_performed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, new object[] { default(InputAction.CallbackContext) });

        [Fact]
        public void MuleKickAddsASlotWithItsFrameTellsTheOthersAndScrollsAwayFromATwoHandedItem()
        {
            var me = game.Local;
            // Cleared so SentTo sees only what this drink sends.
            Messages.Outbox.Clear();
            game.Drink(Perks.Mule);
            Assert.Equal(5, me.ItemSlots.Length);
            // The frames are respaced 60 apart around 0: with five slots, (i - 2) * 60 gives -120
            // to 120. Four slots give -90 to 90 below.
            Assert.Equal(new[] { -120f, -60f, 0f, 60f, 120f }, Hud.itemSlotIconFrames.Select(f => f.rectTransform.anchoredPosition3D.x));
            Assert.Equal("LorvavioMuleSlot1", Hud.itemSlotIconFrames[4].name);
            Assert.Same(Hud.itemSlotIconFrames[4].transform, Hud.itemSlotIcons[4].transform.parent);
            // The new slot's icon sits under its frame and stays disabled while the slot is empty.
            Assert.False(Hud.itemSlotIcons[4].enabled);
            Assert.Equal(new ulong[] { 1, 2, 3 }, SentTo("CyleTia.MuleSlots"));
            // Payload is player index 0 and one extra slot. Later tests send the count 0 to take
            // the slot away.
            Assert.All(Messages.Outbox.Where(m => m.name == "CyleTia.MuleSlots"), m => Assert.Equal(Ints(0, 1), m.data));

            var axle = SpawnItem("Large axle");
            me.SwitchToItemSlot(0, axle);
            // The large axle is two-handed, so the scroll leaves it in slot 0, moves the selection
            // to slot 1 and clears twoHanded.
            Scroll(me);
            Assert.Equal(1, me.currentItemSlot);
            Assert.Same(axle, me.ItemSlots[0]);
            Assert.False(me.twoHanded);

            me.DestroyItemInSlotAndSync(0);
            game.Wipe();
            GameWorld.Run(0.1f);
            // Once the perk is wiped and its slot is empty, the fifth slot and its frame are
            // removed and the frames close up again.
            Assert.Equal(4, me.ItemSlots.Length);
            Assert.Equal(new[] { -90f, -30f, 30f, 90f }, Hud.itemSlotIconFrames.Select(f => f.rectTransform.anchoredPosition3D.x));
        }

        /// <summary>Another mod's reserved slot frame, a copy of the fourth slot's with its icon, added at the end of the HUD.</summary>
        static void AddReservedFrame(string name)
        {
            // The fourth frame is copied with its first child taken as the icon, matching the
            // frame-with-icon layout the HUD uses.
            var last = Hud.itemSlotIconFrames[3];
            var reserved = UnityEngine.Object.Instantiate(last.gameObject, last.transform.parent).GetComponent<Image>();
            reserved.name = name;
            Hud.itemSlotIconFrames = Hud.itemSlotIconFrames.Append(reserved).ToArray();
            Hud.itemSlotIcons = Hud.itemSlotIcons.Append(reserved.transform.GetChild(0).GetComponent<Image>()).ToArray();
        }

        [Fact]
        public void MuleKickInsertsItsSlotBeforeAReservedOneAndGivesItBackOnlyOnceEmpty()
        {
            var me = game.Local;
            // Another mod's reserved slot: a fifth slot with its frame at the end, with a flashlight in hand.
            AddReservedFrame("ReservedItemSlot");
            // Five slots, the fifth being the reserved one, holding the flashlight in hand.
            me.ItemSlots = new GrabbableObject[5];
            var flashlight = SpawnItem("Flashlight");
            me.SwitchToItemSlot(4, flashlight);

            game.Drink(Perks.Mule);
            // The Mule slot goes in at index 4, before the reserved slot. The flashlight shifts to
            // index 5 and the held slot follows it.
            Assert.Same(flashlight, me.ItemSlots[5]);
            Assert.Equal(5, me.currentItemSlot);
            Assert.Equal(new[] { "Slot3", "LorvavioMuleSlot1", "ReservedItemSlot" }, Hud.itemSlotIconFrames.Skip(3).Select(f => f.name));

            var bottle = SpawnItem("Pill bottle");
            me.SwitchToItemSlot(4, bottle);
            game.Wipe();
            GameWorld.Run(0.1f);
            // The wipe does not remove a Mule slot that still holds an item; six slots remain.
            Assert.Equal(6, me.ItemSlots.Length);
            me.DestroyItemInSlotAndSync(4);
            GameWorld.Run(0.1f);
            // Once the Mule slot is emptied it is removed, the flashlight returns to index 4 and
            // the selection goes to slot 0.
            Assert.Equal(new GrabbableObject[] { null, null, null, null, flashlight }, me.ItemSlots);
            Assert.Equal(0, me.currentItemSlot);
            Assert.Equal(new[] { "Slot3", "ReservedItemSlot" }, Hud.itemSlotIconFrames.Skip(3).Select(f => f.name));

            // Restores four empty slots and a fresh session for the tests after this one.
            me.DestroyItemInSlotAndSync(4);
            me.ItemSlots = new GrabbableObject[4];
            GameWorld.StartSession();
        }

        [Fact]
        public void AnotherPlayersMuleSlotsGoBeforeItsReservedOnesWhileTheLocalPlayerHoldsMuleKick()
        {
            var me = game.Local;
            var other = game.Player(2);
            // Two reserved slots of another mod for every player, with their frames at the end.
            AddReservedFrame("ReservedItemSlot_A");
            AddReservedFrame("ReservedItemSlot_B");
            // Six local slots: the base four plus the two reserved ones.
            me.ItemSlots = new GrabbableObject[6];
            var items = new[] { "Pill bottle", "Flashlight", "Shovel" }.Select(SpawnItem).ToArray();
            other.ItemSlots = new GrabbableObject[] { null, null, null, items[0], items[1], items[2] };
            game.Drink(Perks.Mule);

            // Player 2 gains one slot at index 4, ahead of its two reserved slots, so items[1] and
            // items[2] shift from 4 and 5 to 5 and 6.
            Messages.Deliver("CyleTia.MuleSlots", 2, Ints(2, 1));
            GameWorld.Run(0.1f);
            Assert.Equal(new GrabbableObject[] { null, null, null, items[0], null, items[1], items[2] }, other.ItemSlots);
            // A count of 0 removes that slot and the items move back.
            Messages.Deliver("CyleTia.MuleSlots", 2, Ints(2, 0));
            GameWorld.Run(0.1f);
            Assert.Equal(new GrabbableObject[] { null, null, null, items[0], items[1], items[2] }, other.ItemSlots);

            foreach (var item in items) UnityEngine.Object.Destroy(item.gameObject);
            other.ItemSlots = new GrabbableObject[4];
            game.Wipe();
            GameWorld.Run(0.1f);
            me.ItemSlots = new GrabbableObject[4];
            GameWorld.StartSession();
        }

        [Fact]
        public void AnotherPlayersMuleSlotsComeThroughTheHostOnlyFromThatPlayer()
        {
            var other = game.Player(2);
            Messages.Outbox.Clear();
            // From client 2 about player 3: it is ignored, so player 3 keeps four slots.
            Messages.Deliver("CyleTia.MuleSlots", 2, Ints(3, 1));
            // From client 2 about itself with two extra slots: 4 + 2 = 6.
            Messages.Deliver("CyleTia.MuleSlots", 2, Ints(2, 2));
            GameWorld.Run(0.1f);
            Assert.Equal(4, game.Player(3).ItemSlots.Length);
            Assert.Equal(6, other.ItemSlots.Length);
            // Another player's slots add no frames to the local HUD.
            Assert.Equal(4, Hud.itemSlotIconFrames.Length);
            // Only the accepted message is relayed, to the clients other than its sender.
            Assert.Equal(new ulong[] { 1, 3 }, SentTo("CyleTia.MuleSlots"));

            // A client takes the count the host relays.
            game.AsClient(() =>
            {
                // On a client, the count from the host (client 0) is taken for player 2 even
                // though the host is not that player, and nothing is relayed.
                Messages.Deliver("CyleTia.MuleSlots", 0, Ints(2, 0));
                GameWorld.Run(0.1f);
            });
            Assert.Equal(4, other.ItemSlots.Length);
            Assert.Equal(new ulong[] { 1, 3 }, SentTo("CyleTia.MuleSlots"));
        }

        /// <summary>A Wisp Tea message payload, as the mod writes it: player index, value, seconds, network object.</summary>
        static byte[] WispPayload(int idx, int a, float f, ulong id) =>
            BitConverter.GetBytes(idx).Concat(BitConverter.GetBytes(a)).Concat(BitConverter.GetBytes(f)).Concat(BitConverter.GetBytes(id)).ToArray();

        /// <summary>The one Wisp Tea flame in the scene, or null.</summary>
        static WispFlame Flame() => UnityEngine.Object.FindObjectOfType<WispFlame>();

        /// <summary>
        /// The spot light child that follows the player's view.
        /// </summary>
        static Light Cone(WispFlame flame) => flame.transform.Find("WispCone").GetComponent<Light>();

        /// <summary>The local player drinks Wisp Tea once an earlier flame's rest is over, with nothing sent yet.</summary>
        void DrinkWisp()
        {
            while (!WispTea.CooldownReady) GameWorld.Run(1f, 0.5f);
            game.Drink(Perks.Wisp);
            Messages.Outbox.Clear();
        }

        /// <summary>The light is toggled by a key pressed for a frame, and on or off after it.</summary>
        static bool LitAfter(WispFlame flame, Key key)
        {
            Keyboard.current.Press(key);
            GameWorld.Run(0.04f);
            return Cone(flame).enabled;
        }

        [Fact]
        public void WispTeaFlameLightsWhereThePlayerLooksTogglesStunsTheNearestHostileAndRestsDimmed()
        {
            var me = game.Local;
            // Inside the factory the cone has full intensity; the outside case below scales it
            // further.
            me.isInsideFactory = true;
            DrinkWisp();
            var flame = Flame();
            // The flame spawns 2.9 units above the player.
            Assert.Equal(me.transform.position + Vector3.up * 2.9f, flame.transform.position);
            me.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            GameWorld.Run(0.02f);
            Assert.Equal(me.gameplayCamera.transform.rotation, Cone(flame).transform.rotation);
            Assert.Equal(2500f, Cone(flame).intensity);
            // The first press of 5 turns the lit cone off and sends WispState to 1, 2 and 3.
            Assert.False(LitAfter(flame, Key.Digit5));
            Assert.Equal(new ulong[] { 1, 2, 3 }, SentTo("CyleTia.WispState"));
            // Payload: player 0, value 2, 0 seconds, no network object.
            Assert.Equal(WispPayload(0, 2, 0f, 0), Messages.Outbox.Last().data);
            Assert.True(LitAfter(flame, Key.Digit5));

            var far = SpawnEnemy<EnemyAI>("Crawler", me.transform.position + new Vector3(0f, 0f, 8f));
            var near = SpawnEnemy<EnemyAI>("Crawler", me.transform.position + new Vector3(6f, 0f, 0f));
            float waited = 0f;
            // Steps 0.02 s until the nearer crawler is stunned, counting the wait. The crawler 8
            // units away along z stays untouched.
            for (; near.stunNormalizedTimer == 0f; waited += 0.02f) GameWorld.Run(0.02f);
            Assert.InRange(waited, 0f, 0.3f);
            // The stun lasts 5 s. The lower bound allows for a frame that may have ticked since it
            // was set.
            Assert.InRange(near.stunNormalizedTimer, 4.95f, 5f);
            Assert.Equal(0f, far.stunNormalizedTimer);
            Assert.Equal(new ulong[] { 1, 2, 3 }, SentTo("CyleTia.WispAttack"));
            // The attack payload carries the stunned enemy's NetworkObjectId.
            Assert.Equal(WispPayload(0, 0, 0f, near.NetworkObjectId), Messages.Outbox.Last(m => m.name == "CyleTia.WispAttack").data);
            GameWorld.Run(0.6f);
            // After the attack the flame rests 1 unit above the stunned enemy.
            Assert.True(Vector3.Distance(near.transform.position + Vector3.up, flame.transform.position) < 0.1f);
            // While resting, the cone and glow drop to 0.2 of full: 500 and 12.
            Assert.Equal(2500f * 0.2f, Cone(flame).intensity, 3);
            Assert.Equal(60f * 0.2f, flame.transform.Find("WispGlow").GetComponent<Light>().intensity, 3);
            me.isInsideFactory = false;
            GameWorld.Run(0.02f);
            // Outside the factory a 0.35 factor applies on top: 2500 * 0.35 * 0.2 = 175.
            Assert.Equal(2500f * 0.35f * 0.2f, Cone(flame).intensity, 3);

            game.Wipe();
            GameWorld.Run(0.1f);
            // Wiping the perk removes the flame.
            Assert.Null(Flame());
            Despawn(far);
            Despawn(near);
            me.transform.rotation = Quaternion.identity;
        }

        [Fact]
        public void AnotherPlayersFlameAndAttackComeThroughTheHostOnlyFromThatPlayer()
        {
            var crawler = SpawnEnemy<EnemyAI>("Crawler", new Vector3(0f, 0f, 30f));
            Messages.Outbox.Clear();
            // From client 2 but about player 3: ignored.
            Messages.Deliver("CyleTia.WispState", 2, WispPayload(3, 1, 0f, 0));
            // Player 2's attack is not acted on or relayed while that player has no flame.
            Messages.Deliver("CyleTia.WispAttack", 2, WispPayload(2, 0, 0f, crawler.NetworkObjectId));
            Assert.Null(Flame());
            Assert.Equal(0f, crawler.stunNormalizedTimer);
            Assert.Empty(Messages.Outbox);

            Messages.Deliver("CyleTia.WispState", 2, WispPayload(2, 1, 0f, 0));
            Messages.Deliver("CyleTia.WispAttack", 2, WispPayload(2, 0, 0f, crawler.NetworkObjectId));
            // The flame's name ends with its player's index.
            Assert.Equal("LorvavioWispFlame_2", Flame().name);
            Assert.Equal(5f, crawler.stunNormalizedTimer);
            // The state and the attack are each relayed to clients 1 and 3, not back to client 2.
            Assert.Equal(new ulong[] { 1, 3, 1, 3 }, Messages.Outbox.Select(m => m.target));

            // A state value of 0 removes that player's flame after a frame.
            Messages.Deliver("CyleTia.WispState", 2, WispPayload(2, 0, 0f, 0));
            GameWorld.Run(0.02f);
            Assert.Null(Flame());
            Despawn(crawler);
        }

        [Fact]
        public void WispTeaLightKeyTakesAnyKeyNameButNotWhileTypingInTheTerminalOrInTheMenu()
        {
            var me = game.Local;
            DrinkWisp();
            var flame = Flame();
            // Key names are trimmed and read without regard to case, so " numpad5 " binds Numpad5.
            Perks.WispToggleKey.Value = " numpad5 ";
            // Digit5 no longer toggles, so the lit cone stays on; Numpad5 then turns it off.
            Assert.True(LitAfter(flame, Key.Digit5));
            Assert.False(LitAfter(flame, Key.Numpad5));
            Perks.WispToggleKey.Value = "Banana";
            // An unknown name binds no key: Numpad5 no longer toggles, and the name is logged.
            Assert.False(LitAfter(flame, Key.Numpad5));
            Assert.Contains("[Wisp Tea] Tecla desconocida: Banana", game.Log);
            Perks.WispToggleKey.Value = "5";
            // Typing in chat, the terminal and the quick menu each block the toggle; the last
            // press, with all three closed, works.
            me.isTypingChat = true;
            Assert.False(LitAfter(flame, Key.Digit5));
            me.isTypingChat = false;
            me.inTerminalMenu = true;
            Assert.False(LitAfter(flame, Key.Digit5));
            me.inTerminalMenu = false;
            me.quickMenuManager.isMenuOpen = true;
            Assert.False(LitAfter(flame, Key.Digit5));
            me.quickMenuManager.isMenuOpen = false;
            Assert.True(LitAfter(flame, Key.Digit5));
            game.Wipe();
            GameWorld.Run(0.02f);
        }

        [Fact]
        public void WispTeaTakesNeutralKindsOnlyOnceAngeredAndSomeNever()
        {
            var bug = SpawnEnemy<HoarderBugAI>("Hoarding bug", new Vector3(0f, 0f, 30f));
            var nutcracker = SpawnEnemy<NutcrackerEnemyAI>("Nutcracker", new Vector3(0f, 0f, 30f));
            var bees = SpawnEnemy<DocileLocustBeesAI>("Roaming locusts", new Vector3(0f, 0f, 30f));
            var crawler = SpawnEnemy<EnemyAI>("Crawler", new Vector3(0f, 0f, 30f));
            // A hoarding bug counts only while chasing or angry at a player.
            Assert.False(WispTea.IsHostile(bug));
            bug.inChase = true;
            Assert.True(WispTea.IsHostile(bug));
            bug.inChase = false;
            bug.angryAtPlayer = game.Local;
            Assert.True(WispTea.IsHostile(bug));
            // A nutcracker counts in behaviour state 2 but not in state 1.
            nutcracker.currentBehaviourStateIndex = 1;
            Assert.False(WispTea.IsHostile(nutcracker));
            nutcracker.currentBehaviourStateIndex = 2;
            Assert.True(WispTea.IsHostile(nutcracker));
            // Locusts in state 5 do not count.
            bees.currentBehaviourStateIndex = 5;
            Assert.False(WispTea.IsHostile(bees));
            Assert.True(WispTea.IsHostile(crawler));
            // A kind that cannot be stunned never counts, even a crawler.
            crawler.enemyType.canBeStunned = false;
            Assert.False(WispTea.IsHostile(crawler));
            foreach (var enemy in new EnemyAI[] { bug, nutcracker, bees, crawler }) Despawn(enemy);
        }

        [Fact]
        public void WispTeaSparesEnemiesBehindAWallOrBeyondItsRadiusAndRestsBetweenAttacks()
        {
            var me = game.Local;
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
            // The wall stands 3 units ahead, between the player and the crawler 6 units away.
            wall.transform.position = me.transform.position + new Vector3(0f, 1.5f, 3f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
            var hidden = SpawnEnemy<EnemyAI>("Crawler", me.transform.position + new Vector3(0f, 0f, 6f));
            // The second crawler is 10.5 units away, beyond the flame's reach, while 6 units is
            // within it.
            var away = SpawnEnemy<EnemyAI>("Crawler", me.transform.position + new Vector3(10.5f, 0f, 0f));
            DrinkWisp();
            GameWorld.Run(0.6f);
            Assert.Equal((0f, 0f), (hidden.stunNormalizedTimer, away.stunNormalizedTimer));

            UnityEngine.Object.Destroy(wall);
            GameWorld.Run(0.4f);
            // With the wall gone, the hidden crawler is stunned within 0.4 s.
            Assert.True(hidden.stunNormalizedTimer > 0f);
            GameWorld.Run(Perks.WispCooldown.Value - 1f, 0.5f);
            // Until one second before the cooldown ends there is one attack, three messages to 1,
            // 2 and 3.
            Assert.Equal(3, SentTo("CyleTia.WispAttack").Length);
            GameWorld.Run(1.4f);
            // 1.4 s more passes the cooldown, giving a second attack and six messages.
            Assert.Equal(6, SentTo("CyleTia.WispAttack").Length);
            Assert.True(hidden.stunNormalizedTimer > 0f);
            game.Wipe();
            GameWorld.Run(0.02f);
            Despawn(hidden);
            Despawn(away);
        }
    }
}
