/*
 * Checks the perk machines from the terminal to the ship. It covers keyword aliases, buying and
 * placing a machine, its lights and audio, the jingle the host relays, session reset, the
 * Elemental Pop screen animation and a blocked-placement log line. Terminal text comes back from
 * TypeLine, so two inputs with equal output reach the same node. Time only moves through
 * GameWorld.Run. Every test shares one GameFixture, so credits, bought machines and outbox
 * messages carry over from one test to the next.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static CyleTia.Tests.GameFixture;

namespace CyleTia.Tests
{
    /// <summary>
    /// Joins the shared "Game" collection, whose tests xUnit runs one at a time against the same
    /// fixture and singletons.
    /// </summary>
    [Collection("Game")]
    public class MachineTests
    {
        readonly GameFixture game;

        public MachineTests(GameFixture game) { this.game = game; }

        [Fact]
        public void AliasesReachTheMachinesNodesAndBuyingThroughOneChargesAndPlacesIt()
        {
            var terminal = game.Terminal;
            // Each tuple is a machine's main keyword and its space-separated aliases. Every alias
            // must match the main word's info text and buy prompt.
            foreach (var (main, aliases) in new[] { ("juggernog", "jugger jug"), ("quick-revive", "quick quickrevive revive"), ("speed-cola", "speed speedcola"),
                                                    ("stamin-up", "stamin staminup stamina"), ("elemental-pop", "elemental elementalpop elem"),
                                                    ("mule-kick", "mule mulekick kick"), ("phd-flopper", "phd phdflopper flopper"), ("wisp-tea", "wisp wisptea tea") })
                foreach (var alias in aliases.Split(' '))
                {
                    Assert.Equal(terminal.TypeLine("info " + main), terminal.TypeLine("info " + alias));
                    Assert.Equal(terminal.TypeLine("buy " + main), terminal.TypeLine("buy " + alias));
                    // A bare alias with no verb is read as a buy, so it must give the same prompt
                    // as "buy" plus the main word.
                    Assert.Equal(terminal.TypeLine("buy " + main), terminal.TypeLine(alias));
                }
            Assert.StartsWith("JUGGERNOG\n\nDrink machine for the ship.", terminal.TypeLine("info jug"));

            // Worked price: 1000 credits before and 450 after the confirm means Juggernog costs
            // 550.
            terminal.groupCredits = 1000;
            terminal.TypeLine("jug");
            terminal.TypeLine("confirm");
            Assert.Equal(450, terminal.groupCredits);
            // The purchase takes effect only after the world runs, so the machine is looked up
            // afterwards.
            GameWorld.Run(0.1f);
            var machine = game.Machine(Perks.Jug);
            var ship = StartOfRound.Instance.elevatorTransform;
            // The machine stands at its AutoParentToShip offset in the ship elevator's space, so
            // it sits relative to the ship rather than to the world.
            Assert.Equal(ship.TransformPoint(machine.GetComponent<AutoParentToShip>().positionOffset), machine.transform.position);
        }

        [Fact]
        public void AnAliasThatIsAlreadyAKeywordIsLeftToIt()
        {
            // Another terminal wakes whose game already knows "tea": Wisp Tea gets "wisp", and "tea" stays the game's.
            var go = new GameObject("OtherTerminal");
            // AddComponent on an inactive object defers Awake until SetActive(true), so the
            // keyword list below is already in place when this terminal wakes.
            go.SetActive(false);
            var other = go.AddComponent<Terminal>();
            var kettle = ScriptableObject.CreateInstance<TerminalNode>();
            kettle.displayText = "The kettle is cold.";
            other.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // "tea" already opens the kettle node here, so the mod must not take that word for
            // Wisp Tea.
            other.terminalNodes.allKeywords = new[] { Keyword("buy", true), Keyword("info", true), Keyword("confirm", false), Keyword("tea", false, kettle) };
            go.SetActive(true);

            Assert.Equal("The kettle is cold.", other.TypeLine("tea"));
            Assert.Equal(other.TypeLine("wisp-tea"), other.TypeLine("wisp"));
            // Juggernog is added exactly once to this terminal's keyword list.
            Assert.Single(other.terminalNodes.allKeywords, k => k.word == "juggernog");
            // Removes the extra terminal at once rather than at the end of the frame.
            UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Builds a bare keyword; specialKeywordResult is the node the word opens directly, as
        /// "tea" does with the kettle node above.
        /// </summary>
        static TerminalKeyword Keyword(string word, bool verb, TerminalNode special = null)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            k.isVerb = verb;
            k.specialKeywordResult = special;
            return k;
        }

        [Fact]
        public void ABoughtMachineLightsUpPlaysItsJingleAndTheHostRepeatsItForEveryone()
        {
            GameWorld.Run(10.5f, 0.5f);
            var perk = Perks.Speed;
            var machine = game.BuyMachine(perk);

            var lights = machine.GetComponentsInChildren<Light>();
            // The lights come in a fixed order, logo then base. The next asserts zip the sign
            // values with the logo light and the base values with the base light.
            Assert.Equal(new[] { "PerkLuzLogo", "PerkLuzBase" }, lights.Select(l => l.name));
            Assert.All(lights, l => Assert.Equal(perk.GlowColor, l.color));
            Assert.Equal(new[] { perk.SignLight.Value, perk.BaseLight.Value }, lights.Select(l => l.intensity));
            Assert.Equal(new[] { perk.SignRange.Value, perk.BaseRange.Value }, lights.Select(l => l.range));
            var sources = machine.transform.Find("PerkAudio").GetComponentsInChildren<AudioSource>();
            // Every source under PerkAudio goes through the ship's 3D audio mixer group.
            Assert.All(sources, s => Assert.Same(StartOfRound.Instance.ship3DAudio.outputAudioMixerGroup, s.outputAudioMixerGroup));
            Assert.Same(perk.Jingle, sources[0].clip);
            Assert.True(sources[0].isPlaying);

            // A drink's buy sound stops the jingle, and a jingle never cuts the buy sound.
            machine.trigger.Interact(game.Local.transform);
            // Interacting buys a drink: the first source (jingle) stops and the second plays the
            // perk's Buy clip.
            Assert.Equal((false, true, perk.Buy), (sources[0].isPlaying, sources[1].isPlaying, sources[1].clip));
            // A jingle message from client 0 arrives while the buy sound plays and must not
            // restart the jingle.
            Messages.Deliver("CyleTia.PerkJingle", 0, Ints(perk.Index, 0));
            Assert.False(sources[0].isPlaying);
            GameWorld.Run(3f);
            // The outbox count is taken after the wipe, so only messages sent during the next
            // interval are checked.
            game.Wipe();
            var outbox = Messages.Outbox;
            int sent = outbox.Count;
            GameWorld.Run(perk.JingleInterval.Value, 1f);
            // Each machine of the perk on the ship (other tests may have bought one) repeats its own jingle.
            int machines = NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.Count(o => o.GetComponent<PerkMachine>()?.perkIndex == perk.Index);
            // Expected targets are clients 1, 2, 3 once per machine. With two machines of this
            // perk that is 1, 2, 3, 1, 2, 3. Messages are matched by name and by the perk index in
            // the payload's first four bytes.
            Assert.Equal(Enumerable.Repeat(new ulong[] { 1, 2, 3 }, machines).SelectMany(t => t), outbox.Skip(sent)
                .Where(m => m.name == "CyleTia.PerkJingle" && BitConverter.ToInt32(m.data, 0) == perk.Index).Select(m => m.target));
        }

        [Fact]
        public void AMachineGoesWithTheShipAndOneInPlaceAtTheSessionStartStaysSilent()
        {
            var earlier = game.BuyMachine(Perks.Mule);
            GameWorld.StartSession();
            // Unity's bool conversion of an Object is false once it is destroyed, so the machine
            // bought before StartSession is gone.
            Assert.False(earlier);

            var machine = game.BuyMachine(Perks.Mule);
            // Unlike the purchase in the lights test, this machine's jingle source is not playing.
            Assert.False(machine.transform.Find("PerkAudio").GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void ElementalPopsScreenShowsItsSheetFrameByFrame()
        {
            var screen = game.BuyMachine(Perks.EPop).transform.Find("PerkScreen").GetComponent<MeshFilter>();
            // Each tuple is a frame and the lower-left UV corner on a 4x4 sheet of 0.25 cells,
            // read from the top row down. Frame 5 is column 5 % 4 = 1 (x = 0.25) and row 5 / 4 = 1
            // (y = 0.75 - 0.25 = 0.5).
            foreach (var (frame, x, y) in new[] { (0, 0f, 0.75f), (5, 0.25f, 0.5f), (15, 0.75f, 0f) })
            {
                // The do-while always takes at least one 0.02 s step, then stops on the first step
                // where time times ScreenFps, modulo 16, is the wanted frame.
                do GameWorld.Run(0.02f);
                while ((int)(Time.time * Perks.EPop.ScreenFps) % 16 != frame);
                var uv = screen.sharedMesh.uv;
                // Compares the UVs' bounding box with the expected cell, within the Close
                // tolerance.
                Assert.Equal(new[] { x, y, x + 0.25f, y + 0.25f }, new[] { uv.Min(u => u.x), uv.Min(u => u.y), uv.Max(u => u.x), uv.Max(u => u.y) }, new Close());
            }
        }

        /// <summary>
        /// Float comparer with a 1e-4 tolerance. GetHashCode returns 0 for every value, so values
        /// within tolerance never hash apart.
        /// </summary>
        class Close : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
            public int GetHashCode(float f) => 0;
        }

        [Fact]
        public void ABlockedPlacementNamesWhatItHits()
        {
            var machine = game.BuyMachine(Perks.PhD);
            // A Room-layer wall centred where the ghost is placed, so the placement collider
            // overlaps it.
            var wall = new GameObject("ShipWall") { layer = LayerMask.NameToLayer("Room") };
            wall.transform.position = new Vector3(0f, 1f, 20f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
            var ghost = new GameObject("Ghost").transform;
            ghost.position = wall.transform.position;
            var build = ShipBuildModeManager.Instance;
            // Build mode is set up field by field, with CanConfirmPosition false so a single frame
            // reports a blocked placement.
            build.placingObject = machine.GetComponentInChildren<PlaceableShipObject>();
            build.currentCollider = (BoxCollider)build.placingObject.placeObjectCollider;
            build.ghostObject = ghost;
            build.InBuildMode = true;
            build.CanConfirmPosition = false;
            GameWorld.Run(0.02f);
            build.InBuildMode = false;
            UnityEngine.Object.Destroy(wall);
            UnityEngine.Object.Destroy(ghost.gameObject);
            // The log line names the blocking object and its layer in parentheses.
            Assert.Contains(game.Log, l => l.StartsWith("[PhD Flopper] Construccion bloqueada") && l.EndsWith("choca con: ShipWall(Room)"));
        }
    }
}
