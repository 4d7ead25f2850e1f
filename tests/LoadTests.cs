/*
 * Checks what the boot in GameFixture left behind: the mod's load line in the log, the settings in
 * its config file and the Harmony patches registered under the mod's id. It then checks that the
 * older values the fixture wrote were replaced, while a value that was never a default stayed.
 * Both tests only read the shared fixture and change no state.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CyleTia.Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        readonly GameFixture game;

        public LoadTests(GameFixture game) { this.game = game; }

        [Fact]
        public void BepInExLoadsLethalLibThenTheModWithItsSettingsAndPatches()
        {
            // The load line gives the mod name and version, caught during boot by the fixture's
            // log listener.
            Assert.Contains(game.Log, l => l.StartsWith("[CyleTia] v1.4.3 cargado."));

            // Keys missing from the older file are written to it, among them an empty
            // FurnitureTemplate.
            Assert.Equal("", game.Setting("General", "FurnitureTemplate"));
            Assert.Equal("2.8", game.Setting("General", "DrinkAnimationSeconds"));
            Assert.Equal("2.8", game.Setting("Juggernog", "Height"));
            Assert.Equal("0.75", game.Setting("QuickRevive", "HeightRelativeToJuggernog"));
            Assert.Equal("5", game.Setting("WispTea", "LightToggleKey"));
            Assert.Equal("4", game.Setting("BottleCaps", "Rarity"));
            Assert.Equal("true", game.Setting("HUD", "ShowIcons"));
            // No PrecioMaquina key and no Valor key under a Chapas section appear in the file.
            Assert.DoesNotContain("PrecioMaquina", System.IO.File.ReadAllText(game.ConfigPath));
            Assert.Null(game.Setting("Chapas", "Valor"));

            // Lists every method Harmony patched with owner trepidrock.cyletia, named as
            // Type.Method, and requires each target below to be among them.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("trepidrock.cyletia"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (var target in new[] { "GameNetworkManager.Start", "GameNetworkManager.SaveGameValues", "Terminal.Awake", "StartOfRound.Start",
                         "StartOfRound.ReviveDeadPlayers", "StartOfRound.ResetShip", "AutoParentToShip.LateUpdate", "PlayerControllerB.KillPlayer",
                         "PlayerControllerB.DamagePlayer", "PlayerControllerB.Update", "PlayerControllerB.ScrollMouse_performed", "EnemyAI.HitEnemyOnLocalClient",
                         "ShotgunItem.ShootGunAndSync", "Landmine.SpawnExplosion", "HUDManager.HoldInteractionFill" })
                Assert.Contains(target, patched);
            // These two are matched by substring, because only part of the Type.Method name is
            // fixed.
            Assert.Contains(patched, m => m.Contains("reelUpShovel"));
            Assert.Contains(patched, m => m.Contains("reloadGunAnimation"));
        }

        [Fact]
        public void OlderDefaultsAreMigratedAndAPlayersOwnValueIsKept()
        {
            // The fixture wrote 650 here, so reading 550 shows the older value was replaced, as
            // for every key checked down to LogoLightIntensity.
            Assert.Equal("550", game.Setting("Juggernog", "MachinePrice"));
            Assert.Equal("20", game.Setting("StaminUp", "SpeedBonusPercent"));
            Assert.Equal("20", game.Setting("StaminUp", "StaminaRegenPercent"));
            Assert.Equal("3", game.Setting("ElementalPop", "ZapSeconds"));
            Assert.Equal("0.9", game.Setting("ElementalPop", "HeightRelativeToJuggernog"));
            Assert.Equal("5", game.Setting("ElementalPop", "EffectCooldown"));
            Assert.Equal("900", game.Setting("PhDFlopper", "JingleInterval"));
            Assert.Equal("150", game.Setting("WispTea", "EffectCooldown"));
            Assert.Equal("2500", game.Setting("WispTea", "FlameLightIntensity"));
            Assert.Equal("40", game.Setting("WispTea", "FlameLightRange"));
            Assert.Equal("75", game.Setting("WispTea", "LightConeAngle"));
            Assert.Equal("1", game.Setting("MuleKick", "LogoGlow"));
            Assert.Equal("35", game.Setting("MuleKick", "LogoLightIntensity"));
            // 150 was never a default: the player's value stays.
            Assert.Equal("150", game.Setting("MuleKick", "BaseLightIntensity"));
        }
    }
}
