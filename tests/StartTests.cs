/*
 * xUnit tests that boot the plugin through Boot.Start and then check what it leaves in game state:
 * Harmony patch ownership, scheduled repeating calls, log text, clamping on config reload, item,
 * recipe and piece registration, and cost parsing. Every test starts from Boot.Start and reads log
 * lines from Boot.Output. Two private helpers turn requirement arrays into comma-joined
 * "name:amount" strings and fetch a registered piece's Piece component, so expected costs compare
 * as plain strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RalroNix.Tests
{
    public class StartTests
    {
        private static string Costs(Piece.Requirement[] requirements)
        {
            // Keeps the array order, so Bronze x10 then Wood x2 gives "Bronze:10,Wood:2"; the
            // asserts therefore depend on requirement order too.
            return string.Join(",", requirements.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }

        private static Piece AutomationPiece(string name)
        {
            // Goes through Jotunn's PieceManager to the piece prefab, whose Piece component holds
            // the live requirement array that cost changes rewrite.
            return PieceManager.Instance.GetPiece(name).PiecePrefab.GetComponent<Piece>();
        }

        // J1: every patch class applied, both timers running, the loaded line printed.
        [Fact]
        public void PluginStartsWithEveryPatchApplied()
        {
            Plugin plugin = Boot.Start();

            // Gathers the target of every HarmonyPatch attribute that names a declaring type. A
            // name starting with "get_" is resolved as a property getter after stripping that
            // four-character prefix; any other name is resolved by name and argument types.
            // Distinct drops repeats where several patch classes share a target.
            List<MethodBase> targets = typeof(Plugin).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes<HarmonyPatch>(true))
                .Where(a => a.info.declaringType != null)
                .Select(a => a.info.methodName != null && a.info.methodName.StartsWith("get_")
                    ? (MethodBase)AccessTools.PropertyGetter(a.info.declaringType, a.info.methodName.Substring(4))
                    : AccessTools.Method(a.info.declaringType, a.info.methodName, a.info.argumentTypes))
                .Distinct().ToList();
            // Each resolved target must list the plugin's Harmony id among its patch owners.
            Assert.All(targets, m => Assert.Contains(Plugin.HarmonyId, Harmony.GetPatchInfo(m).Owners));
            // IsInvoking is true only while an Invoke or InvokeRepeating of that method name is
            // pending on the plugin.
            Assert.True(plugin.IsInvoking("ConveyorTick"));
            Assert.True(plugin.IsInvoking("ServerTick"));
            string log = Boot.Output.ToString();
            Assert.Contains("RalroNix 0.7.2 loaded", log);
            Assert.Contains("Link tool added", log);
            Assert.Contains("Conveyor network registered", log);
            Assert.DoesNotContain("Patch failed", log);
        }

        // J2: a value edited in the file and reloaded reaches its target, clamped to its range.
        [Fact]
        public void ReloadedSettingReachesItsTargetClamped()
        {
            Plugin plugin = Boot.Start();
            string path = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
            string text = File.ReadAllText(path);
            // Counts non-comment lines holding " = " as written settings and expects 26 of them.
            Assert.Equal(19 + 7, text.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            // Each edit starts from the untouched original text, so a test run never carries a
            // previous edit forward.
            File.WriteAllText(path, text.Replace("Items per slot per move = 1", "Items per slot per move = 3"));
            plugin.Config.Reload();
            // 3 is inside the allowed range, so it arrives unchanged.
            Assert.Equal(3, ConveyorServer.ItemsPerSlot);

            File.WriteAllText(path, text.Replace("Items per slot per move = 1", "Items per slot per move = 99"));
            plugin.Config.Reload();
            // 99 is above the range, so it is clamped down to the upper bound of 50.
            Assert.Equal(50, ConveyorServer.ItemsPerSlot);
        }

        // J3: the link tool with its recipe and Pipe piece; the six Automation pieces on the hammer.
        [Fact]
        public void LinkToolAndAutomationPiecesAreRegistered()
        {
            Boot.Start();
            GameObject tool = ObjectDB.instance.GetItemPrefab(Plugin.LinkToolName);
            Assert.Equal("Link tool", tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Single throws if no recipe or more than one recipe has this name, so a double
            // registration fails here.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + Plugin.LinkToolName);
            Assert.Equal("Bronze:10,Wood:2", Costs(recipe.m_resources));
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            PieceTable table = tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The link tool's own table holds the pipe piece and nothing else.
            Assert.Equal(new[] { Plugin.PipeToolName }, table.m_pieces.Select(p => p.name));
            Assert.Equal("Pipe", table.m_pieces[0].GetComponent<Piece>().m_name);

            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var expected = new Dictionary<string, string>
            {
                { Conveyor.PieceName, "Bronze:2,Wood:2" },
                { Conveyor.SplitterName, "Bronze:3,Wood:3" },
                { Conveyor.CombinerName, "Bronze:3,Wood:3" },
                { Conveyor.AdapterDualName, "Bronze:1,Wood:1" },
                { Conveyor.AdapterInName, "Bronze:1,Wood:1" },
                { Conveyor.AdapterOutName, "Bronze:1,Wood:1" },
            };
            // For each of the six pieces this checks three things: it is on the hammer, it has its
            // default cost, and it sits in the Automation category.
            foreach (KeyValuePair<string, string> pair in expected)
            {
                Assert.Contains(hammer.m_pieces, p => p.name == pair.Key);
                Assert.Equal(pair.Value, Costs(AutomationPiece(pair.Key).m_resources));
                Assert.Equal("Automation", PieceManager.Instance.GetPiece(pair.Key).Category);
            }
        }

        // J4: a changed cost rewrites the requirements; junk falls back; an unknown item is skipped.
        [Fact]
        public void ChangedCostRewritesRequirements()
        {
            Plugin plugin = Boot.Start();
            // Binding an existing section and key returns the live entry, so setting Value fires
            // the plugin's change handling without reloading the file.
            var cost = plugin.Config.Bind("Automation Build Pieces", "Conveyor", "");

            cost.Value = "Stone:4";
            Assert.Equal("Stone:4", Costs(AutomationPiece(Conveyor.PieceName).m_resources));

            // Unreadable text puts the default cost back and logs a message naming the text.
            cost.Value = "lots of wood";
            Assert.Equal("Bronze:2,Wood:2", Costs(AutomationPiece(Conveyor.PieceName).m_resources));
            Assert.Contains("Cost \"lots of wood\" could not be read", Boot.Output.ToString());

            // The unknown item is dropped and the rest of the list is kept.
            cost.Value = "Unobtainium:3,Wood:1";
            Assert.Equal("Wood:1", Costs(AutomationPiece(Conveyor.PieceName).m_resources));

            var linkCost = plugin.Config.Bind("Automation Build Pieces", "Link tool", "");
            linkCost.Value = "Copper:5";
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + Plugin.LinkToolName);
            Assert.Equal("Copper:5", Costs(recipe.m_resources));
        }
    }
}
