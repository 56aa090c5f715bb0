// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plug-ins of one game instance.
//
// HOST ENTRY (called by reflection inside each game instance, once, before the game's first frame):
//     public static void BepInEx.Bootstrap.Chainloader.Start(string rootPath, params Type[] plugins)
// rootPath is the instance's BepInEx folder (config/ and plugins/ are made under it, the log is
// rootPath/LogOutput.log); plugins are the plug-in classes to load (types with [BepInPlugin], from
// the instance's own load context). As BepInEx does, they are ordered by their BepInDependency
// (a present dependency loads first, otherwise the given order stands), a plug-in whose hard
// dependency is missing is not loaded (an error is logged), and each one is added as a component
// of the manager GameObject "BepInEx_Manager" and registered in PluginInfos before its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static void Start(string rootPath, params Type[] plugins)
        {
            if (ManagerObject != null) throw new InvalidOperationException("The chainloader has already started");
            Paths.SetRoot(rootPath);
            Logging.Logger.OpenFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            Log.LogMessage("Chainloader ready");

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            var infos = new List<(Type type, BepInPlugin meta, BepInDependency[] deps)>();
            foreach (var type in plugins ?? Type.EmptyTypes)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    Log.LogWarning($"Skipping {type.FullName}: not a BepInEx plug-in");
                    continue;
                }
                var deps = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency));
                infos.Add((type, meta, deps));
            }
            Log.LogInfo($"{infos.Count} plugins to load");

            var wrapped = new HashSet<System.Reflection.Assembly>();
            foreach (var (type, meta, deps) in SortByDependencies(infos))
            {
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plug-in with GUID {meta.GUID} is already loaded");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                if (wrapped.Add(type.Assembly)) WrapSafePatches.Apply(type.Assembly);
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}] : {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Depth-first order: each plug-in after the present plug-ins it depends on,
        /// otherwise in the given order.</summary>
        private static List<(Type, BepInPlugin, BepInDependency[])> SortByDependencies(List<(Type type, BepInPlugin meta, BepInDependency[] deps)> infos)
        {
            var byGuid = new Dictionary<string, (Type, BepInPlugin, BepInDependency[])>();
            foreach (var i in infos) byGuid.TryAdd(i.meta.GUID, i);
            var sorted = new List<(Type, BepInPlugin, BepInDependency[])>();
            var state = new Dictionary<string, int>(); // 1 visiting, 2 done
            void Visit((Type type, BepInPlugin meta, BepInDependency[] deps) i)
            {
                if (state.TryGetValue(i.meta.GUID, out int s))
                {
                    if (s == 1) Log.LogWarning($"Dependency cycle through {i.meta.GUID}");
                    return;
                }
                state[i.meta.GUID] = 1;
                foreach (var d in i.deps)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                state[i.meta.GUID] = 2;
                sorted.Add(i);
            }
            foreach (var i in infos) Visit(i);
            return sorted;
        }
    }
}
