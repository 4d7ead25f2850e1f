// Stand-in for BepInEx's chainloader: finds the plug-ins, loads them in dependency order and refuses one whose hard dependency is missing.
// Start is called by the host driver, as BepInEx's preloader starts the chainloader in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the plug-ins of the given assemblies, or of every dll under BepInEx/plugins when none are given.
        /// </summary>
        public static void Start(string gameRoot, IEnumerable<Assembly> assemblies = null)
        {
            Paths.GameRootPath = gameRoot;
            Directory.CreateDirectory(Paths.ConfigPath);
            assemblies ??= Directory.Exists(Paths.PluginPath)
                ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Select(Assembly.LoadFrom).ToList()
                : new List<Assembly>();
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            var result = new Dictionary<string, bool>();
            foreach (var guid in found.Keys) Load(guid, found, result);
        }

        /// <summary>A plug-in loads once every hard dependency among this run's plug-ins has loaded.</summary>
        static bool Load(string guid, Dictionary<string, Type> found, Dictionary<string, bool> result)
        {
            if (result.TryGetValue(guid, out bool loaded)) return loaded;
            if (!found.TryGetValue(guid, out var type)) return false;
            result[guid] = false;
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => !Load(d.DependencyGUID, found, result))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                log.LogError($"{meta.Name} {meta.Version} is not loaded: it needs {string.Join(", ", missing)}");
                return false;
            }
            if (!PluginInfos.ContainsKey(guid))
            {
                log.LogInfo($"{meta.Name} {meta.Version} loads");
                PluginInfos[guid] = new PluginInfo { Location = type.Assembly.Location };
                manager.AddComponent(type);
            }
            return result[guid] = true;
        }
    }
}
