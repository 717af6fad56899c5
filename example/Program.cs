// The start: boots the stand-in game as a listen server with a local player, loads the plug-in as BepInEx's
// chainloader does, runs frames and prints what happened.
using System.IO;
using System.Linq;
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

        // Two chests with storage adapters on top and a conveyor between them, built with the hammer.
        Piece a = Play.Build("piece_chest_wood", new Vector3(-1.2f, 0f, 3f));
        Piece b = Play.Build("piece_chest_wood", new Vector3(1.2f, 0f, 3f));
        Piece fromA = Play.Build("DRAROVIO_AdapterDual", new Vector3(-1.2f, 0.8f, 3f));
        Piece intoB = Play.Build("DRAROVIO_AdapterDual", new Vector3(1.2f, 0.8f, 3f));
        Piece conveyor = Play.Build("DRAROVIO_Conveyor", new Vector3(0f, 0f, 2f));
        a.GetComponent<Container>().GetInventory().AddItem(GameHost.MakeItem("Wood", 20));
        a.GetComponent<Container>().GetInventory().AddItem(GameHost.MakeItem("Stone", 5));
        Host.Run(1f);

        // Pipes drawn with the link tool: click an output socket, then the input socket it leads to.
        Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
        Play.ClickAt(fromA.transform.TransformPoint(new Vector3(-0.16f, 0.105f, 0f)));
        Play.ClickAt(conveyor.transform.TransformPoint(new Vector3(0f, 0.1f, -0.182f)));
        Play.ClickAt(conveyor.transform.TransformPoint(new Vector3(0f, 0.1f, 0.182f)));
        Play.ClickAt(intoB.transform.TransformPoint(new Vector3(0.16f, 0.105f, 0f)));

        // Use on the conveyor turns it on; it moves one of each stack every two seconds.
        Play.Aim(conveyor.transform.position + Vector3.up * 0.15f);
        Play.Tap(KeyCode.E);
        Host.Run(6f);
        System.Console.WriteLine("Message: " + MessageHud.instance.m_shown.Last().Text);
        System.Console.WriteLine("Chest A: " + Contents(a));
        System.Console.WriteLine("Chest B: " + Contents(b));
        return 0;
    }

    private static string Contents(Piece box)
    {
        Inventory inventory = box.GetComponent<Container>().GetInventory();
        return inventory.NrOfItems() == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack));
    }
}
