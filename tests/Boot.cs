using System;
using System.IO;
using RalroNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroNix.Tests
{
    // Starts the plug-in the way the example does, in a fresh folder, and keeps what it printed.
    internal static class Boot
    {
        internal static StringWriter Output;

        internal static Plugin Start()
        {
            // A new GUID folder for each start, so no two boots share files.
            string root = Path.Combine(Path.GetTempPath(), "RalroNix-tests", Guid.NewGuid().ToString("N"));
            Output = new StringWriter();
            // Output is replaced on each start, so assertions see only this boot's print-out.
            System.Console.SetOut(Output);
            return Program.Start(root);
        }
    }
}
