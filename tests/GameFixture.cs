using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleTia.Tests
{
    /// <summary>
    /// The one booted game all tests share: the mod keeps static state and loads once per process. Before the boot it
    /// writes a config file with older defaults and one value a player chose, as an older version left it.
    /// </summary>
    public sealed class GameFixture : ILogListener
    {
        public const string OlderConfig = @"
[Juggernog]
MachinePrice = 650
[StaminUp]
SpeedBonusPercent = 33
StaminaRegenPercent = 15
[ElementalPop]
ZapSeconds = 2
HeightRelativeToJuggernog = 0.8
EffectCooldown = 8
[PhDFlopper]
JingleInterval = 600
[WispTea]
EffectCooldown = 240
FlameLightIntensity = 5000
FlameLightRange = 16
LightConeAngle = 55
[MuleKick]
LogoGlow = 0.6
LogoLightIntensity = 20
BaseLightIntensity = 150
";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "cyletia-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        public GameFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, OlderConfig);
            Logger.Listeners.Add(this);
            GameWorld.Boot(Root, new[] { typeof(Plugin).Assembly, typeof(LethalLib.Plugin).Assembly, typeof(LethalRegeneration.Plugin).Assembly });
            GameWorld.Run(1f);
        }

        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "trepidrock.cyletia.cfg");

        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Data?.ToString()); }

        /// <summary>The value stored in the config file under a section and key, or null.</summary>
        public string Setting(string section, string key)
        {
            string inSection = null;
            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                var m = Regex.Match(line, @"^\[(.+)\]$");
                if (m.Success) inSection = m.Groups[1].Value;
                else if (inSection == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        public Terminal Terminal => UnityEngine.Object.FindObjectOfType<Terminal>();

        public PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

        public PlayerControllerB Player(int index) => StartOfRound.Instance.allPlayerScripts[index];

        /// <summary>The named messages: what this peer sent, and a way to deliver one from another peer.</summary>
        public static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

        /// <summary>The local player drinks the perk at its machine, bought first if none is on the ship, to the end of the drink.</summary>
        internal void Drink(PerkDef perk)
        {
            var machine = Machine(perk) ?? BuyMachine(perk);
            Terminal.groupCredits = Math.Max(Terminal.groupCredits, perk.DrinkPrice.Value);
            machine.trigger.Interact(Local.transform);
            GameWorld.Run(3f);
        }

        /// <summary>The ship is reset and a new day begins: no perks, full health, machines open again.</summary>
        public void Wipe()
        {
            StartOfRound.Instance.ResetShip();
            StartOfRound.Instance.ReviveDeadPlayers();
        }

        /// <summary>A message payload of two ints, as the mod writes them.</summary>
        public static byte[] Ints(int a, int b) => BitConverter.GetBytes(a).Concat(BitConverter.GetBytes(b)).ToArray();

        /// <summary>The game's item of that name.</summary>
        public static Item ItemNamed(string itemName) => StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == itemName);

        /// <summary>An item of the game's item list spawned at the player's feet, as the level spawns it.</summary>
        public static GrabbableObject SpawnItem(string itemName) => GameWorld.SpawnScrap(ItemNamed(itemName), UnityEngine.Vector3.zero);

        /// <summary>Runs the steps in this process as client 1, whose player is the local one, then makes it the host again.</summary>
        public void AsClient(Action steps)
        {
            var network = NetworkManager.Singleton;
            network.IsServer = false;
            network.LocalClientId = 1;
            GameNetworkManager.Instance.localPlayerController = Player(1);
            try { steps(); }
            finally
            {
                network.IsServer = true;
                network.LocalClientId = 0;
                GameNetworkManager.Instance.localPlayerController = Player(0);
            }
        }

        /// <summary>An enemy of a new kind, spawned on the network and in the round's enemy list.</summary>
        public static T SpawnEnemy<T>(string kind, UnityEngine.Vector3 position, float stunTimeMultiplier = 1f) where T : EnemyAI
        {
            var go = new UnityEngine.GameObject(kind);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            var enemy = go.AddComponent<T>();
            enemy.enemyType = UnityEngine.ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = kind;
            enemy.enemyType.stunTimeMultiplier = stunTimeMultiplier;
            enemy.NetworkObject.Spawn();
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        /// <summary>The enemy leaves the round.</summary>
        public static void Despawn(EnemyAI enemy)
        {
            RoundManager.Instance.SpawnedEnemies.Remove(enemy);
            UnityEngine.Object.Destroy(enemy.gameObject);
        }

        /// <summary>The perk's machine last spawned on the ship, or null.</summary>
        internal PerkMachine Machine(PerkDef perk) => NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
            .OrderBy(o => o.NetworkObjectId).Select(o => o.GetComponent<PerkMachine>()).LastOrDefault(m => m != null && m.perkIndex == perk.Index);

        /// <summary>The crew buys the perk's machine at the terminal, with credits enough, and it starts on the ship.</summary>
        internal PerkMachine BuyMachine(PerkDef perk)
        {
            Terminal.groupCredits = 10000;
            Terminal.TypeLine("buy " + perk.UnlockableName.ToLower().Replace(' ', '-'));
            Terminal.TypeLine("confirm");
            GameWorld.Run(0.1f);
            return Machine(perk);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
