/*
 * Checks what the mod registers at load: eight perk machines as placeable ship unlockables with
 * store prices and info pages, one bottle-cap scrap item per perk, the melee weapon list and
 * Elemental Pop's effect assets. It also measures how tall machine prefabs stand on the ship,
 * drives the private template picker by reflection with throwaway furniture objects, and checks
 * that a non-model file is refused. All tests read the shared fixture's log and type into its
 * terminal rather than building their own game. The template test puts back the setting it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace CyleTia.Tests
{
    /// <summary>
    /// Being in the xUnit "Game" collection gives these tests the shared GameFixture and keeps them
    /// from running in parallel with the other classes that drive it.
    /// </summary>
    [Collection("Game")]
    public class RegistrationTests
    {
        readonly GameFixture game;

        public RegistrationTests(GameFixture game) { this.game = game; }

        [Fact]
        public void TheEightMachinesAreBuiltAndSoldWithTheirCaps()
        {
            Assert.Contains("[CyleTia] Mueble base: SofaChairContainer", game.Log);
            // The store prints each machine on a line starting with "* ", so filtering on that
            // prefix drops the headers; comparing the whole sequence also fixes the order and the
            // count.
            Assert.Equal(new[]
            {
                "* Juggernog: $550", "* Quick Revive: $350", "* Speed Cola: $300", "* Stamin-Up: $300",
                "* Elemental Pop: $450", "* Mule Kick: $400", "* PhD Flopper: $325", "* Wisp Tea: $450",
            }, game.Terminal.TypeLine("store").Split('\n').Where(l => l.StartsWith("* ")));

            // Each unlockable is expected to carry a PerkMachine whose perkIndex leads back to its
            // perk definition; the count check after the loop pins the list at eight.
            foreach (var unlockable in StartOfRound.Instance.unlockablesList.unlockables)
            {
                var machine = unlockable.prefabObject.GetComponent<PerkMachine>();
                var perk = Perks.Get(machine.perkIndex);
                Assert.Equal(perk.UnlockableName, unlockable.unlockableName);
                Assert.True(unlockable.IsPlaceable);
                // The info keyword is the unlockable name lowercased with spaces turned to
                // hyphens, so "Quick Revive" is looked up as "info quick-revive". The page must
                // open with the perk name in capitals and a blank line.
                Assert.StartsWith(perk.Name.ToUpper() + "\n\nDrink machine for the ship.", game.Terminal.TypeLine("info " + unlockable.unlockableName.ToLower().Replace(' ', '-')));
                Assert.NotNull(perk.Icon);
                Assert.NotNull(perk.Jingle);
                Assert.NotNull(perk.Buy);
                Assert.NotNull(perk.BottleMesh);
            }
            Assert.Equal(8, StartOfRound.Instance.unlockablesList.unlockables.Count);

            Assert.Contains(MeleeWeapons.Items, i => i.itemName == "Shovel");
            Assert.NotNull(ElementalPop.StunParticles);
            Assert.NotNull(ElementalPop.StunSfx);
            Assert.NotNull(ElementalPop.ZapSfx);

            // Assert.Equal compares element by element, so the caps must follow the order of
            // Perks.All, with exactly one per perk.
            var caps = Items.scrapItems.Select(s => s.item.itemName).ToList();
            Assert.Equal(Perks.All.Select(p => p.Name + " Bottle Cap"), caps);
            foreach (var scrap in Items.scrapItems)
            {
                Assert.Equal(4, scrap.rarity);
                Assert.Equal(Levels.LevelTypes.All, scrap.spawnLevels);
                Assert.True(scrap.item.isScrap);
                Assert.Equal(25, scrap.item.minValue);
                // The item asset and its spawn prefab must share a name.
                Assert.Equal(scrap.item.name, scrap.item.spawnPrefab.name);
            }
        }

        /// <summary>
        /// Returns the vertical extent of a machine's main mesh as it stands on the ship, taken as
        /// the spread between the highest and lowest transformed vertex.
        /// </summary>
        static float ShipHeight(PerkDef perk)
        {
            // The game stands the furniture on the ship turned by AutoParentToShip.rotationOffset.
            var root = perk.Prefab.transform;
            var mesh = root.GetComponentInChildren<PlaceableShipObject>(true).mainMesh;
            // Matrices apply right to left: each vertex goes from mesh space to world space, then
            // into the prefab root's local space, which cancels wherever the prefab sits, and is
            // then turned by the rotation offset.
            var toShip = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(root.GetComponent<AutoParentToShip>().rotationOffset), Vector3.one)
                         * root.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
            // sharedMesh reads the vertices without making an instance copy of the mesh.
            var ys = mesh.sharedMesh.vertices.Select(v => toShip.MultiplyPoint3x4(v).y).ToList();
            return ys.Max() - ys.Min();
        }

        [Fact]
        public void JuggernogIsSizedInMetresAndTheOthersRelativeToIt()
        {
            // With precision 3 the heights are compared after rounding to three decimals. Quick
            // Revive's 2.1 is 0.75 of Juggernog's 2.8, and Elemental Pop's 2.52 is 0.9 of it.
            Assert.Equal(2.8f, ShipHeight(Perks.Jug), 3);
            Assert.Equal(2.1f, ShipHeight(Perks.Quick), 3);
            Assert.Equal(2.52f, ShipHeight(Perks.EPop), 3);
        }

        /// <summary>
        /// Builds a minimal furniture object. A floor piece has its PlaceableShipObject's
        /// parentObject set to its own AutoParentToShip, while a non-floor piece leaves it null;
        /// walls sets AllowPlacementOnWalls.
        /// </summary>
        static GameObject Furniture(Transform holder, string name, bool floor, bool walls)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            var apts = go.AddComponent<AutoParentToShip>();
            var pso = go.AddComponent<PlaceableShipObject>();
            pso.mainMesh = go.AddComponent<MeshFilter>();
            pso.parentObject = floor ? apts : null;
            pso.AllowPlacementOnWalls = walls;
            return go;
        }

        [Fact]
        public void TheTemplateIsTheSettingThenAPreferredPieceThenAFloorPieceNotForWalls()
        {
            // PickTemplate is private, so it is reached through AccessTools and invoked with a
            // null target, as a static method taking a List<GameObject>.
            var pick = AccessTools.Method(typeof(PerkRegistration), "PickTemplate");
            var holder = new GameObject("TemplateCandidates");
            // Deactivating the holder before adding children keeps every candidate inactive in the
            // hierarchy, so their components' Awake and Start don't run.
            holder.SetActive(false);
            try
            {
                var shelf = Furniture(holder.transform, "WallShelf", false, true);
                var lamp = Furniture(holder.transform, "WallLamp", true, true);
                var table = Furniture(holder.transform, "Table", true, false);
                var dogHouse = Furniture(holder.transform, "DogHouse", true, false);
                GameObject Pick(params GameObject[] prefabs) => (GameObject)pick.Invoke(null, new object[] { prefabs.ToList() });

                // Traced through the cases: DogHouse is chosen over everything. Without it, Table,
                // a floor piece not for walls, is chosen over WallLamp. WallLamp, a floor piece,
                // still beats WallShelf, which has no parentObject. WallShelf alone gives null.
                Assert.Same(dogHouse, Pick(shelf, lamp, table, dogHouse));
                Assert.Same(table, Pick(shelf, lamp, table));
                Assert.Same(lamp, Pick(shelf, lamp));
                Assert.Null(Pick(shelf));
                // A name padded with spaces still selects WallShelf, even though the picker
                // refuses it on its own, so the setting is matched after trimming and overrides
                // the other rules.
                Plugin.PlantillaMueble.Value = " WallShelf ";
                Assert.Same(shelf, Pick(shelf, lamp, table, dogHouse));
            }
            finally
            {
                // The setting lives on the plugin and outlasts this test, so it is emptied before
                // the shared fixture is used again.
                Plugin.PlantillaMueble.Value = "";
                UnityEngine.Object.Destroy(holder);
            }
        }

        [Fact]
        public void EachKindHasItsOwnInfoText()
        {
            // Info builds the same lowercased, hyphenated keyword as the store check.
            string Info(string word) => game.Terminal.TypeLine("info " + word);

            Assert.Contains("Each drink costs $50 and raises your health to 165.", Info("juggernog"));
            Assert.Contains("you regenerate 2 health every 4 s", Info("quick-revive"));
            Assert.Contains("shotguns reload 50% faster, and shovel-type weapons weigh 3 lb less", Info("speed-cola"));
            Assert.Contains("you move 20% faster", Info("stamin-up"));
            Assert.Contains("a 25% chance to zap or stun the enemy", Info("elemental-pop"));
            Assert.Contains("you get 1 extra inventory slot(s)", Info("mule-kick"));
            Assert.Contains("take 50% less fall damage", Info("phd-flopper"));
            Assert.Contains("([5] turns the light off/on); when a hostile enemy is near it paralyzes it for 5 s and rests for 2.5 min.", Info("wisp-tea"));
            Assert.EndsWith("for a free drink.\n\n", Info("wisp-tea"));
        }

        [Fact]
        public void AFileThatIsNoModelIsRefused()
        {
            // A PNG icon is not a model, so LoadMesh gives null and logs the file's name instead
            // of throwing.
            Assert.Null(ModelLoader.LoadMesh("Icon_Juggernog.png"));
            Assert.Contains("[CyleTia] Icon_Juggernog.png no es un modelo valido", game.Log);
        }
    }
}
