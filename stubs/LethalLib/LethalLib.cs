// Stand-in for the LethalLib library, itself a BepInEx plug-in: network prefab clones, ship upgrades sold in the terminal, and scrap.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LethalLib.Extras;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("evaisa.lethallib").PatchAll(typeof(Plugin).Assembly);
    }
}

namespace LethalLib.Extras
{
    /// <summary>Adds the registered ship upgrades to each terminal as it wakes, before other mods' postfixes.</summary>
    [HarmonyPatch(typeof(Terminal), "Awake")]
    static class TerminalPatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        static void Postfix(Terminal __instance) => Modules.Unlockables.AddToTerminal(__instance);
    }
}

namespace LethalLib.Modules
{
    public enum StoreType { ShipUpgrade }

    public static class NetworkPrefabs
    {
        static GameObject holder;

        /// <summary>A copy of the prefab, kept outside the scene like the game's own, and added to the network prefab list.</summary>
        public static GameObject CloneNetworkPrefab(GameObject prefabToClone, string newName)
        {
            if (holder == null)
            {
                holder = new GameObject("LethalLibNetworkPrefabs");
                holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(prefabToClone, holder.transform);
            clone.name = newName;
            NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = clone });
            return clone;
        }
    }

    public static class Unlockables
    {
        class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public TerminalNode itemInfo;
            public int price;
        }

        static readonly List<RegisteredUnlockable> registered = new List<RegisteredUnlockable>();

        /// <summary>A ship upgrade with its info node and price; its buy nodes are made when a terminal wakes.</summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price) =>
            registered.Add(new RegisteredUnlockable { unlockable = unlockable, itemInfo = itemInfo, price = price });

        /// <summary>Each ship upgrade becomes a noun, its name in lower case with hyphens, under buy (with its price) and under info.</summary>
        internal static void AddToTerminal(Terminal terminal)
        {
            var keywords = terminal.terminalNodes.allKeywords.ToList();
            var buy = keywords.First(k => k.word == "buy");
            var info = keywords.First(k => k.word == "info");
            var confirm = keywords.First(k => k.word == "confirm");
            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            foreach (var r in registered)
            {
                if (!unlockables.Contains(r.unlockable)) unlockables.Add(r.unlockable);
                int id = unlockables.IndexOf(r.unlockable);
                string name = r.unlockable.unlockableName;
                var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.name = noun.word = name.ToLowerInvariant().Replace(" ", "-");
                noun.defaultVerb = buy;
                var bought = Node(name + "BuyNode2", $"{name} bought. Credits left: [playerCredits]\n\n");
                bought.buyUnlockable = true;
                var order = Node(name + "BuyNode1", $"Buy the {name} for ${r.price}? Type confirm.\n\n");
                order.isConfirmationNode = true;
                order.terminalOptions = new[] { new CompatibleNoun(confirm, bought) };
                foreach (var node in new[] { order, bought }) { node.itemCost = r.price; node.shipUnlockableID = id; }
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(noun, order)).ToArray();
                info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(noun, r.itemInfo)).ToArray();
                keywords.Add(noun);
            }
            terminal.terminalNodes.allKeywords = keywords.ToArray();
        }

        static TerminalNode Node(string name, string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text;
            return node;
        }
    }

    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) =>
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
    }

    public static class Levels
    {
        public enum LevelTypes { All }
    }
}
