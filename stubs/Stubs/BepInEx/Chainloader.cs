// Stand-in for BepInEx's chainloader: finds every [BepInPlugin] class in the plugin assemblies, orders
// them by their BepInDependency, gives each its own GameObject (whose AddComponent runs Awake) and fills PluginInfos.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");

        public static void Start(IEnumerable<Assembly> pluginAssemblies)
        {
            // Two plugins with the same GUID make ToDictionary throw and stop Start here, while
            // BepInEx's chainloader keeps the highest version and skips the others with a warning.
            var types = pluginAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                            && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);

            var order = new List<Type>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (!types.TryGetValue(guid, out var t) || order.Contains(t) || !visiting.Add(guid)) return;
                foreach (var dep in t.GetCustomAttributes<BepInDependency>()) Visit(dep.DependencyGUID);
                order.Add(t);
            }
            foreach (var guid in types.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (var t in order)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var missing = t.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + meta.Name + "] because it depends on: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var go = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    var plugin = (BaseUnityPlugin)go.AddComponent(t);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
                catch (Exception ex)
                {
                    Log.LogError("Error loading [" + meta.Name + "]: " + ex);
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }
    }
}
