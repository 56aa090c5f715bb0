// Stand-in for BepInEx.Paths: the folders of this game instance's BepInEx install, set by the
// chainloader from the root the host gives (BepInEx.Bootstrap.Chainloader.Start).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The BepInEx folder of this game instance.</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>BepInEx/config: where each plug-in's .cfg lives.</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>BepInEx/plugins.</summary>
        public static string PluginPath { get; private set; }

        internal static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
