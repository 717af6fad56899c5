// Stand-in for BepInEx's Paths: the host picks the game folder with SetRoot; everything else hangs off it.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root;

        // Game folder; the current directory until the host calls SetRoot.
        public static string GameRootPath => root ?? Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        // Stand-in only: set before the plug-in is created, since its ConfigFile path is fixed then.
        public static void SetRoot(string gameRoot)
        {
            root = string.IsNullOrEmpty(gameRoot) ? null : Path.GetFullPath(gameRoot);
        }
    }
}
