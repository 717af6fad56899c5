using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RalroNix.Tests
{
    public class ConveyorTests
    {
        // The pipe sockets of the pieces, in the piece's own space.
        private static readonly Vector3 ConveyorIn = new Vector3(0f, 0.1f, -0.182f);
        private static readonly Vector3 ConveyorOut = new Vector3(0f, 0.1f, 0.182f);
        private static readonly Vector3 DualIn = new Vector3(0.16f, 0.105f, 0f);
        private static readonly Vector3 DualOut = new Vector3(-0.16f, 0.105f, 0f);
        private static readonly Vector3 JunctionBack = new Vector3(0f, 0.075f, -0.13f);
        /// <summary>
        /// Lane -0.16 is the left front socket and 0.16 the right one.
        /// </summary>
        private static Vector3 JunctionFront(float lane) => new Vector3(lane, 0.075f, 0.2f);

        private static Vector3 At(Piece piece, Vector3 local) => piece.transform.TransformPoint(local);

        private static ZDO Zdo(Piece piece) => piece.GetComponent<ZNetView>().GetZDO();

        private static Inventory Items(Piece box) => box.GetComponent<Container>().GetInventory();

        private static int Count(Piece box, string item)
        {
            // Counts are summed over all stacks with that drop prefab name.
            return Items(box).GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);
        }

        // A chest with a storage adapter on its top, holding items given as "Wood:20,Stone:5".
        private static Piece Chest(Vector3 at, string items, out Piece adapter)
        {
            Piece chest = Play.Build("piece_chest_wood", at);
            // 0.8 up puts the adapter on the chest's top.
            adapter = Play.Build(Conveyor.AdapterDualName, at + Vector3.up * 0.8f);
            // With RemoveEmptyEntries, "" gives an empty chest instead of failing in int.Parse.
            foreach (string pair in items.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                Items(chest).AddItem(GameHost.MakeItem(parts[0], int.Parse(parts[1])));
            }
            return chest;
        }

        // Draws a pipe with the link tool: a click on the output socket, then one on the input socket.
        private static void Pipe(Vector3 output, Vector3 input)
        {
            int before = PipeTool.Pipes.Count;
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            Play.ClickAt(output);
            Play.ClickAt(input);
            // Exactly one new pipe, so a click that misses a socket fails here, not in a later
            // count.
            Assert.Equal(before + 1, PipeTool.Pipes.Count);
        }

        // Chest A → storage adapter → pipe → conveyor → pipe → storage adapter → chest B.
        private static Piece[] Line(string items)
        {
            Piece a = Chest(new Vector3(-1.2f, 0f, 3f), items, out Piece fromA);
            Piece b = Chest(new Vector3(1.2f, 0f, 3f), "", out Piece intoB);
            Piece conveyor = Play.Build(Conveyor.PieceName, new Vector3(0f, 0f, 2f));
            Host.Run(1f);
            Pipe(At(fromA, DualOut), At(conveyor, ConveyorIn));
            Pipe(At(conveyor, ConveyorOut), At(intoB, DualIn));
            return new[] { a, conveyor, b };
        }

        // Looks at the piece and taps Use.
        private static void Use(Piece piece)
        {
            Play.Aim(piece.transform.position + Vector3.up * 0.15f);
            Play.Tap(KeyCode.E);
        }

        private static void Ticks(int count)
        {
            // One tick is 2 s of game time; Ticks(29) is 58 s.
            Host.Run(2f * count);
        }

        // Runs until the first items reach the box, then half a tick on, so that each later tick falls inside
        // its Ticks(1).
        private static void FirstMove(Piece box)
        {
            // The 3 s limit keeps a line that never moves from looping forever; the asserts after
            // it catch that case.
            float until = Time.time + 3f;
            while (Items(box).NrOfItems() == 0 && Time.time < until)
            {
                Host.Step();
            }
            // 1 s is half of a 2 s tick, so later ticks land in the middle of each Ticks(1)
            // window.
            Host.Run(1f);
        }

        // The host takes the box while the next request to its owner peer is on its way, so the peer refuses it.
        private static void LoseOnNextRequest(Piece box)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Routed methods are keyed by the stable hash of their name.
            int apply = "DRAROVIO_Apply".GetStableHashCode();
            RoutedMethodBase handler = rpc.m_functions[apply];
            rpc.m_functions[apply] = new RoutedMethod<ZPackage>((sender, pkg) =>
            {
                // The original handler is restored first, so only this one request sees the change
                // of owner.
                rpc.m_functions[apply] = handler;
                // The owner changes before the peer handles the request, so the peer no longer
                // owns the box when it gets it.
                Zdo(box).SetOwner(ZNet.instance.m_serverUID);
                handler.Invoke(sender, new object[] { pkg });
            });
        }

        // J18: switched on, the conveyor moves one of each stack a tick (two with "Items per slot per move" 2)
        // until chest A is empty; its status is 1 while moving and 2 once A is empty.
        [Fact]
        public void ConveyorMovesEachStackFromChestToChest()
        {
            Plugin plugin = Boot.Start();
            Piece[] line = Line("Wood:20,Stone:5");
            Piece a = line[0], conveyor = line[1], b = line[2];
            // New conveyors start off, so nothing moves during these two ticks.
            Ticks(2);
            Assert.Equal(0, Count(b, "Wood"));

            Use(conveyor);
            FirstMove(b);
            // The first move takes one of each stack.
            Assert.Equal(new[] { 1, 1 }, new[] { Count(b, "Wood"), Count(b, "Stone") });
            Ticks(1);
            // After one more tick: Wood 20 - 2 = 18 and Stone 5 - 2 = 3.
            Assert.Equal(new[] { 18, 3, 2, 2 }, new[] { Count(a, "Wood"), Count(a, "Stone"), Count(b, "Wood"), Count(b, "Stone") });
            Assert.Equal(1, ConveyorSwitch.StatusOf(Zdo(conveyor)));

            // Bind returns the existing entry, so setting Value changes the running setting.
            plugin.Config.Bind("Conveyor Behaviour", "Items per slot per move", 1).Value = 2;
            Ticks(1);
            // At two per slot, 2 + 2 = 4 of each.
            Assert.Equal(new[] { 4, 4 }, new[] { Count(b, "Wood"), Count(b, "Stone") });
            // Eight more ticks: Wood 4 + 16 = 20. Stone stops at 5 once A runs out.
            Ticks(8);
            Assert.Empty(Items(a).GetAllItems());
            Assert.Equal(new[] { 20, 5 }, new[] { Count(b, "Wood"), Count(b, "Stone") });
            // One more tick lets the conveyor find A empty and set status 2.
            Ticks(1);
            Assert.Equal(2, ConveyorSwitch.StatusOf(Zdo(conveyor)));
        }

        // J16: a switched-on conveyor waits for the server's pipe check, "Pipe cleanup start delay" after the
        // world is ready; once `PipeServer.Resolved` it moves items.
        [Fact]
        public void ConveyorWaitsForThePipeCheck()
        {
            // As on the main menu before a world loads: no game, so the check starts over.
            GameHost.Reset();
            PipeServer.Tick();
            Plugin plugin = Boot.Start();
            plugin.Config.Bind("Advanced", "Pipe cleanup start delay", 4f).Value = 12f;
            Piece[] line = Line("Wood:20");
            Use(line[1]);
            // Four ticks are 8 s, short of the 12 s delay.
            Ticks(4);
            Assert.False(PipeServer.Resolved);
            Assert.Equal(0, Count(line[2], "Wood"));

            // Three more ticks bring the total to 14 s, past the delay.
            Ticks(3);
            Assert.True(PipeServer.Resolved);
            Assert.NotEqual(0, Count(line[2], "Wood"));
        }

        // J18 with a furnace: ore goes in through an ore-role input adapter, coal through a fuel-role one, other
        // items stay; out of the output adapter only the output slots are taken. Ore that the source fails to give is
        // taken back out of the furnace's input slot.
        [Fact]
        public void FurnaceTakesByRoleAndGivesOnlyItsOutput()
        {
            Boot.Start();
            Piece furnace = Play.Build("smelter", new Vector3(0f, 0f, 4f));
            Play.Stand(new Vector3(0f, 0f, 8f));
            // Both adapters are the same piece and differ only in where they sit on the smelter.
            // The one at 1.5 m takes ore; the one at 0.5 m takes fuel.
            Piece ore = Play.Build(Conveyor.AdapterInName, new Vector3(0.3f, 1.5f, 4.75f));
            Piece fuel = Play.Build(Conveyor.AdapterInName, new Vector3(-0.3f, 0.5f, 4.75f));
            Piece a = Chest(new Vector3(1.5f, 0f, 6.2f), "CopperOre:4,Coal:4,Wood:4", out Piece fromA);
            Piece d = Chest(new Vector3(-1.5f, 0f, 6.2f), "CopperOre:4,Coal:4,Wood:4", out Piece fromD);
            Piece toOre = Play.Build(Conveyor.PieceName, new Vector3(0.7f, 0f, 6.2f));
            Piece toFuel = Play.Build(Conveyor.PieceName, new Vector3(-0.7f, 0f, 6.2f));
            Host.Run(1f);
            Pipe(At(fromA, DualOut), At(toOre, ConveyorIn));
            Pipe(At(toOre, ConveyorOut), At(ore, new Vector3(0.135f, 0.08f, 0f)));
            Pipe(At(fromD, DualOut), At(toFuel, ConveyorIn));
            Pipe(At(toFuel, ConveyorOut), At(fuel, new Vector3(0.135f, 0.08f, 0f)));
            Use(toOre);
            Use(toFuel);
            Ticks(6);
            Inventory slots = Items(furnace);
            // Slot (1, 0) holds the ore and slot (0, 0) the coal.
            Assert.Equal("CopperOre:4", slots.GetItemAt(1, 0).m_dropPrefab.name + ":" + slots.GetItemAt(1, 0).m_stack);
            Assert.Equal("Coal:4", slots.GetItemAt(0, 0).m_dropPrefab.name + ":" + slots.GetItemAt(0, 0).m_stack);
            // A feeds the ore adapter and D the fuel adapter. Each loses only the item its adapter
            // takes, and the wood stays.
            Assert.Equal(new[] { 0, 4, 4 }, new[] { Count(a, "CopperOre"), Count(a, "Coal"), Count(a, "Wood") });
            Assert.Equal(new[] { 4, 0, 4 }, new[] { Count(d, "CopperOre"), Count(d, "Coal"), Count(d, "Wood") });

            Play.Stand(Vector3.zero);
            Piece output = Play.Build(Conveyor.AdapterOutName, new Vector3(0.75f, 0.3f, 4f));
            Piece e = Chest(new Vector3(3f, 0f, 3.5f), "", out Piece intoE);
            Piece fromFurnace = Play.Build(Conveyor.PieceName, new Vector3(1.6f, 0f, 2f));
            Host.Run(1f);
            Pipe(At(output, new Vector3(-0.135f, 0.08f, 0f)), At(fromFurnace, ConveyorIn));
            Pipe(At(fromFurnace, ConveyorOut), At(intoE, DualIn));
            // Copper is put by hand into output slot (0, 1).
            slots.AddItem(GameHost.MakeItem("Copper", 3), new Vector2i(0, 1));
            Use(fromFurnace);
            Ticks(5);
            Assert.Equal(3, Count(e, "Copper"));
            // Exactly one stack arrives in E, and ore and coal stay in the smelter, so only output
            // slots are taken.
            Assert.Equal(1, Items(e).NrOfItems());
            Assert.Equal(new[] { 4, 4 }, new[] { Count(furnace, "CopperOre"), Count(furnace, "Coal") });

            // Chest A's owner fails to give the ore that the furnace took in: the furnace gives it back.
            Items(a).AddItem(GameHost.MakeItem("CopperOre", 2));
            // The peer is placed at A so it can hold A's ownership.
            ZNet.instance.AddPeer(2L, At(a, Vector3.zero));
            ZDOMan.RunAs(2L, () => a.GetComponent<ZNetView>().ClaimOwnership());
            LoseOnNextRequest(a);
            Ticks(1);
            Assert.Contains("source " + Zdo(a).m_uid + " error reply", Boot.Output.ToString());
            // A keeps its 2 ore and the smelter is back at 4, so the ore it took was returned.
            Assert.Equal(new[] { 2, 4 }, new[] { Count(a, "CopperOre"), Count(furnace, "CopperOre") });
        }

        // J19: a splitter sends a conveyor's items to its two chests in turn; a combiner brings two chests into
        // one conveyor.
        [Fact]
        public void SplitterSharesAndCombinerJoins()
        {
            Boot.Start();
            Piece a = Chest(new Vector3(-2f, 0f, 3.5f), "Wood:4", out Piece fromA);
            Piece b1 = Chest(new Vector3(-0.2f, 0f, 4.5f), "", out Piece intoB1);
            Piece b2 = Chest(new Vector3(1.8f, 0f, 4.5f), "", out Piece intoB2);
            Piece conveyor = Play.Build(Conveyor.PieceName, new Vector3(-0.8f, 0f, 2f));
            Piece splitter = Play.Build(Conveyor.SplitterName, new Vector3(0.4f, 0f, 2f));
            Host.Run(1f);
            Pipe(At(fromA, DualOut), At(conveyor, ConveyorIn));
            Pipe(At(conveyor, ConveyorOut), At(splitter, JunctionBack));
            Pipe(At(splitter, JunctionFront(-0.16f)), At(intoB1, DualIn));
            Pipe(At(splitter, JunctionFront(0.16f)), At(intoB2, DualIn));
            Use(conveyor);

            // The second setup is built 10 m away so its pipes and chests stay apart from the
            // first line.
            Vector3 o = new Vector3(10f, 0f, 0f);
            Play.Stand(o);
            Piece c1 = Chest(o + new Vector3(-1f, 0f, 4.5f), "Wood:2", out Piece fromC1);
            Piece c2 = Chest(o + new Vector3(1f, 0f, 4.5f), "Stone:2", out Piece fromC2);
            Piece d = Chest(o + new Vector3(2.6f, 0f, 3f), "", out Piece intoD);
            Piece combiner = Play.Build(Conveyor.CombinerName, o + new Vector3(0f, 0f, 3f));
            Piece joined = Play.Build(Conveyor.PieceName, o + new Vector3(1.2f, 0f, 1.5f));
            Host.Run(1f);
            Pipe(At(fromC1, DualOut), At(combiner, JunctionFront(-0.16f)));
            Pipe(At(fromC2, DualOut), At(combiner, JunctionFront(0.16f)));
            Pipe(At(combiner, JunctionBack), At(joined, ConveyorIn));
            Pipe(At(joined, ConveyorOut), At(intoD, DualIn));
            Use(joined);
            Ticks(5);

            // A's 4 wood is shared 2 and 2 between the splitter's two chests.
            Assert.Equal(new[] { 0, 2, 2 }, new[] { Count(a, "Wood"), Count(b1, "Wood"), Count(b2, "Wood") });
            Assert.Equal(new[] { 0, 0, 2, 2 }, new[] { Count(c1, "Wood"), Count(c2, "Stone"), Count(d, "Wood"), Count(d, "Stone") });
        }

        // J20: the destination chest is owned by another peer, which adds the items itself; a move that peer
        // refuses is skipped for 60 seconds, then tried again.
        [Fact]
        public void OwnerPeerAppliesAndARefusedMoveWaits()
        {
            Boot.Start();
            Piece[] line = Line("Wood:10");
            Piece conveyor = line[1], b = line[2];
            const long Peer = 2L;
            // The peer stands by chest B so it can own B.
            ZNet.instance.AddPeer(Peer, new Vector3(0f, 0f, 4f));
            ZDOMan.RunAs(Peer, () => b.GetComponent<ZNetView>().ClaimOwnership());
            Use(conveyor);
            FirstMove(b);
            Ticks(1);
            Assert.Equal(2, Count(b, "Wood"));
            // The move went as a routed call to the owning peer and was delivered.
            Assert.Contains(ZRoutedRpc.instance.m_calls, c => c.Method == "DRAROVIO_Apply" && c.Target == Peer && c.Delivered);
            Assert.Equal(Peer, Zdo(b).GetOwner());

            // The host takes the chest while the next request is on its way, so the peer no longer owns it.
            LoseOnNextRequest(b);
            Ticks(1);
            // The refused move adds nothing.
            Assert.Equal(2, Count(b, "Wood"));
            Assert.Contains("move of Wood failed", Boot.Output.ToString());
            // 29 more ticks is 58 s, still inside the 60 s wait.
            Ticks(29);
            Assert.Equal(2, Count(b, "Wood"));
            // Two more ticks pass 60 s, and moves start again.
            Ticks(2);
            Assert.True(Count(b, "Wood") > 2);
        }

        // J21: Use turns a conveyor on and off; with Shift it turns every conveyor of its circuit; a new conveyor
        // starts off while "New conveyors start off" is set, on when it is not.
        [Fact]
        public void UseSwitchesConveyorAndShiftSwitchesCircuit()
        {
            Plugin plugin = Boot.Start();
            Piece first = Play.Build(Conveyor.PieceName, new Vector3(-0.8f, 0f, 2f));
            Piece second = Play.Build(Conveyor.PieceName, new Vector3(0.4f, 0f, 2f));
            Piece alone = Play.Build(Conveyor.PieceName, new Vector3(1.6f, 0f, 2f));
            Host.Run(1f);
            Pipe(At(first, ConveyorOut), At(second, ConveyorIn));
            // "New conveyors start off" is set by default.
            Assert.False(ConveyorSwitch.IsOn(first));

            Use(alone);
            Assert.True(ConveyorSwitch.IsOn(alone));
            Assert.Equal("Conveyor turned on", MessageHud.instance.m_shown.Last().Text);
            Use(alone);
            Assert.False(ConveyorSwitch.IsOn(alone));
            Assert.Equal("Conveyor turned off", MessageHud.instance.m_shown.Last().Text);

            Input.Press(KeyCode.LeftShift);
            Use(first);
            Input.Release(KeyCode.LeftShift);
            // Shift-Use switches the two piped conveyors; the one with no pipe stays off.
            Assert.Equal(new[] { true, true, false }, new[] { first, second, alone }.Select(ConveyorSwitch.IsOn));
            Assert.Equal("2 conveyors turned on", MessageHud.instance.m_shown.Last().Text);

            plugin.Config.Bind("Conveyor Behaviour", "New conveyors start off", true).Value = false;
            Assert.True(ConveyorSwitch.IsOn(Play.Build(Conveyor.PieceName, new Vector3(0f, 0f, 3.5f))));
        }

        // J22: filters decide what moves: one item, a minimum kept in the source, a maximum in the destination,
        // and a group.
        [Fact]
        public void FilterDecidesWhatMoves()
        {
            Boot.Start();
            Piece[] line = Line("Wood:20,Stone:3,CopperOre:3");
            Piece a = line[0], conveyor = line[1], b = line[2];
            ZDO zdo = Zdo(conveyor);
            // The filter is item, minimum kept in the source, maximum in the destination.
            // "Wood,0,0" moves Wood with neither limit.
            zdo.Set(ConveyorFilterWindow.FilterKey, "Wood,0,0");
            Use(conveyor);
            FirstMove(b);
            Ticks(2);
            // After the first move and two ticks, 3 Wood has arrived and nothing else.
            Assert.Equal(new[] { 3, 0, 0 }, new[] { Count(b, "Wood"), Count(b, "Stone"), Count(b, "CopperOre") });

            zdo.Set(ConveyorFilterWindow.FilterKey, "Wood,0,8");
            Ticks(7);
            Assert.Equal(8, Count(b, "Wood"));
            // Status 3 is checked once the destination holds its maximum of 8.
            Assert.Equal(3, ConveyorSwitch.StatusOf(zdo));

            zdo.Set(ConveyorFilterWindow.FilterKey, "Wood,5,0");
            Ticks(9);
            // A had 20 - 8 = 12 left; it is drained down to the 5 it must keep.
            Assert.Equal(5, Count(a, "Wood"));

            zdo.Set(ConveyorFilterWindow.FilterKey, "group:Ores,0,0");
            Ticks(4);
            // The Ores group moves CopperOre only; Wood and Stone stay.
            Assert.Equal(new[] { 5, 3, 0 }, new[] { Count(a, "Wood"), Count(a, "Stone"), Count(a, "CopperOre") });
        }

        // J23: the hover text with state, status and key hints; the lamp red when off, green when moving, amber
        // otherwise; the port arrows while hovered with a build tool.
        [Fact]
        public void HoverTextLampAndArrowsShowTheState()
        {
            Boot.Start();
            Piece[] line = Line("Wood:3");
            Piece conveyor = line[1];
            Material lamp = conveyor.transform.Find("DRAROVIO_Light").GetComponent<Renderer>().sharedMaterial;
            GameObject arrows = conveyor.transform.Find("DRAROVIO_HoverArrows").gameObject;
            Play.Aim(conveyor.transform.position + Vector3.up * 0.15f);
            // Half a second lets the hover text and lamp update.
            Host.Run(0.5f);
            Assert.StartsWith("Conveyor (off)\n[<color=yellow><b>E</b></color>] Turn on", Hud.instance.m_hoverName.text);
            Assert.Equal(new Color(1f, 0.15f, 0.1f, 1f), lamp.color);
            Assert.True(arrows.activeSelf);

            Use(conveyor);
            // 2.5 s is longer than one 2 s tick, so a move has happened.
            Host.Run(2.5f);
            Assert.StartsWith("Conveyor (on)\n<color=#c8c8c8>Moving items</color>", Hud.instance.m_hoverName.text);
            Assert.Equal(new Color(0.25f, 1f, 0.35f, 1f), lamp.color);
            // Three ticks empty A's 3 Wood, so the conveyor waits.
            Ticks(3);
            Assert.Contains("Waiting: nothing to take from the source", Hud.instance.m_hoverName.text);
            Assert.Equal(new Color(1f, 0.7f, 0.1f, 1f), lamp.color);

            // Aiming away from the conveyor hides the arrows and clears the hover text.
            Play.Aim(new Vector3(0f, 5f, 10f));
            Host.Run(0.1f);
            Assert.False(arrows.activeSelf);
            Assert.Equal(string.Empty, Hud.instance.m_hoverName.text);
        }
    }
}
