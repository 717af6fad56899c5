// The start: boots the stand-in game as a listen server with a local player, loads the plug-in as BepInEx's
// chainloader does, runs frames and prints what happened.
using System.IO;
using BepInEx;
using RalroNix;
using UnityEngine;

internal static class Program
{
    // Loads the plug-in into a fresh stand-in game whose files live under root.
    internal static Plugin Start(string root)
    {
        GameHost.Reset();
        Paths.SetRoot(root);
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameHost.Boot();
        Host.Step();
        return plugin;
    }

    private static int Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "RalroNix-example");
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
        Start(root);
        Host.Run(3f);
        System.Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));
        return 0;
    }
}
