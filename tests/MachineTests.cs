// Machines and producers: storage, processing, on/off, producers and the server catch-up (J24-J28).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RalroNix.Tests
{
    public class MachineTests
    {
        /// <summary>
        /// Every test builds its first piece here; Open stands 3 m back, at (0, 0, 1), and aims 0.5
        /// m above it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(0f, 0f, 4f);
        /// <summary>
        /// Set by Boot.Start in each test; the tests change live config entries through it.
        /// </summary>
        private static Plugin plugin;

        // Boots, builds a piece in front of the player, puts the hammer away and taps Use on it.
        private static Container BuildAndOpen(string prefab)
        {
            plugin = Boot.Start();
            Assert.NotNull(Play.Build(prefab, Spot));
            return Open(Spot);
        }

        // Puts the hammer away, steps up to the piece standing at the spot and taps Use: its storage opens.
        private static Container Open(Vector3 spot)
        {
            Play.Player.UnequipItem(Play.Player.GetRightItem());
            Play.Stand(spot + Vector3.back * 3f);
            Play.Aim(spot + Vector3.up * 0.5f);
            Play.Tap(KeyCode.E);
            // Set only when a storage window has opened, so a null here means the tap did not
            // reach the piece.
            Container box = InventoryGui.instance.m_currentContainer;
            Assert.NotNull(box);
            return box;
        }

        private static string HoverText()
        {
            // GetComponentInParent also checks the hit object itself, so a collider on a child
            // still finds the piece's Hoverable.
            return Play.Player.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
        }

        // The player moves a new stack of an item from the bag into the open storage.
        private static bool Put(string item, int amount)
        {
            GameHost.Give(item, amount);
            // First takes the first stack of that item in the bag, so coal taken out earlier can
            // go in along with the new stack.
            ItemDrop.ItemData stack = Play.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item);
            // False when the storage refuses the item or takes only part of the stack, as with
            // wood in a furnace.
            bool all = InventoryGui.instance.m_currentContainer.GetInventory().MoveItemToThis(Play.Player.GetInventory(), stack);
            Host.Step();
            return all;
        }

        // The player takes the stack at a slot back into the bag.
        private static void Take(int x, int y)
        {
            Inventory slots = InventoryGui.instance.m_currentContainer.GetInventory();
            Play.Player.GetInventory().MoveItemToThis(slots, slots.GetItemAt(x, y));
            Host.Step();
        }

        private static string Slot(Container box, int x, int y)
        {
            ItemDrop.ItemData item = box.GetInventory().GetItemAt(x, y);
            // An empty slot reads ""; otherwise the display name and count, e.g. "Copper ore 25".
            return item == null ? "" : item.m_shared.m_name + " " + item.m_stack;
        }

        private static string LastMessage()
        {
            // Last throws when no message has been shown at all.
            return MessageHud.instance.m_shown.Last().Text;
        }

        // Clicks the storage window's Turn On/Off button.
        private static void Switch()
        {
            // Inactive children are searched too; Single fails on none or on more than one such
            // button.
            Button button = InventoryGui.instance.m_container.GetComponentsInChildren<Button>(true).Single(b => b.name == "DRAROVIO_ToggleButton");
            Assert.True(button.Click());
            Host.Step();
        }

        private static bool IsOn(Container box)
        {
            return MachineStorage.IsOn(box.GetComponent<ZNetView>());
        }

        private static bool Resume(Container box)
        {
            // A missing key reads 0, so a machine never stopped for fuel reads as not marked.
            return box.GetComponent<ZNetView>().GetZDO().GetInt(MachineStorage.ResumeKey, 0) != 0;
        }

        // Unloads the objects, lets the seconds pass, runs until a catch-up pass has claimed them all (and
        // the extra seconds more), then loads them again.
        private static void Away(ZDO[] zdos, double seconds, float extra)
        {
            foreach (ZDO zdo in zdos)
            {
                // Unloaded objects are left with owner 0 until a catch-up pass claims them.
                ZNetScene.instance.Unload(zdo);
            }
            // Moving net time forward lets the first pass see the whole absence at once.
            ZNet.instance.m_netTime += seconds;
            // Stops once every object has a non-zero owner; the 3000-frame cap ends the loop if a
            // pass never claims one.
            for (int frame = 0; frame < 3000 && zdos.Any(z => z.GetOwner() == 0L); frame++)
            {
                Host.Step();
            }
            // Passes after the first, such as the root lookup, run only in this extra time.
            Host.Run(extra);
            foreach (ZDO zdo in zdos)
            {
                // Reloaded so the slots read back from the ZDOs the server wrote.
                ZNetScene.instance.Reload(zdo);
            }
            Host.Step();
        }

        // J24: a furnace has a 3x2 storage; coal goes to the fuel slot, ore to the inputs; wood is refused.
        [Fact]
        public void FurnaceStorageSortsFuelAndOre()
        {
            Container box = BuildAndOpen("smelter");
            // Three columns by two rows: row 0 is fuel then inputs, row 1 is outputs.
            Assert.Equal(new[] { 3, 2 }, new[] { box.GetInventory().GetWidth(), box.GetInventory().GetHeight() });
            Assert.True(Put("Coal", 5));
            Assert.True(Put("CopperOre", 25));
            Assert.Equal("Coal 5", Slot(box, 0, 0));
            Assert.Equal("Copper ore 25", Slot(box, 1, 0));

            Assert.False(Put("Wood", 5));
            Assert.Equal("This container can't accept this type of item.", LastMessage());
            // The refused wood stays in the bag.
            Assert.Equal(5, Play.Player.GetInventory().CountItems("Wood"));

            // Dropped on a slot: wood nowhere, coal not on an input, ore onto its own stack.
            InventoryGrid grid = InventoryGui.instance.m_containerGrid;
            Inventory bag = Play.Player.GetInventory();
            // Cleared so that LastMessage can only read the message from this drop.
            MessageHud.instance.m_shown.Clear();
            Assert.False(grid.DropItem(bag, bag.GetItem("Wood"), 5, new Vector2i(1, 1)));
            Assert.Equal("This container can't accept this type of item.", LastMessage());
            // Coal dropped on input slot (2, 0) is refused even though the fuel slot still has
            // room.
            Assert.False(grid.DropItem(bag, GameHost.Give("Coal", 3), 3, new Vector2i(2, 0)));
            Assert.True(grid.DropItem(bag, GameHost.Give("CopperOre", 5), 5, new Vector2i(2, 0)));
            Assert.Equal("Copper ore 5", Slot(box, 2, 0));
            // Coal, ore 25 and the new ore 5 in its own slot.
            Assert.Equal(3, box.GetInventory().NrOfItems());
        }

        // J25: switched on with ore and coal, copper lands in an output slot; out of fuel it stops, marked to resume.
        [Fact]
        public void FurnaceProcessesFromSlotsAndStopsOutOfFuel()
        {
            Container box = BuildAndOpen("smelter");
            Put("CopperOre", 3);
            Put("Coal", 4);
            Switch();
            Assert.True(IsOn(box));
            Host.Run(65f);
            // 4 coal made 2 copper, 2 coal each, leaving 1 ore and no fuel.
            Assert.Equal("Copper 2", Slot(box, 0, 1));
            Assert.Equal("Copper ore 1", Slot(box, 1, 0));
            Assert.Equal("", Slot(box, 0, 0));
            Assert.False(IsOn(box));
            Assert.True(Resume(box));
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text == "Furnace out of fuel");
        }

        // J26: no fuel, no start; switched off by hand it stays off; stopped for fuel it restarts on coal, with
        // "Auto resume" only; the hover hints at the menu; destroyed, it drops its slots.
        [Fact]
        public void FurnaceSwitchesAndResumes()
        {
            Container box = BuildAndOpen("smelter");
            Put("CopperOre", 2);
            Switch();
            // With no coal the switch is refused and the furnace stays off.
            Assert.Equal("Needs fuel to start", LastMessage());
            Assert.False(IsOn(box));

            Put("Coal", 4);
            Switch();
            // Switched off by hand straight after switching on: nothing may restart it.
            Switch();
            Host.Run(2f);
            Assert.False(IsOn(box));
            Assert.Equal("Furnace OFF", LastMessage());

            Switch();
            // Taking the coal out of the fuel slot stops it for fuel, which marks it to resume.
            Take(0, 0);
            Host.Run(2f);
            Assert.False(IsOn(box));
            Put("Coal", 4);
            Host.Run(2f);
            Assert.True(IsOn(box));
            Assert.Equal("Furnace restarted", LastMessage());

            // Binding an existing key returns the live entry, so this turns the setting off for
            // the running plugin.
            plugin.Config.Bind("Machine Automation", "Auto resume", true).Value = false;
            Take(0, 0);
            Host.Run(2f);
            Put("Coal", 4);
            Host.Run(2f);
            Assert.False(IsOn(box));

            // Tab shuts the storage window so that the piece's hover text is read.
            Play.Tap(KeyCode.Tab);
            Assert.EndsWith("More options available: hold [<color=yellow><b>E</b></color>]", HoverText());

            // The hammer's remove: the ore and coal lie on the ground.
            Play.Stand(Vector3.zero);
            Play.Select("Hammer", "smelter");
            Play.Aim(Spot + Vector3.up * 0.5f);
            // Button 2 with the hammer out removes the piece.
            Play.Click(2);
            // Unity's == reports a destroyed object as null.
            Assert.True(box == null);
            var dropped = Object.FindObjectsOfType<ItemDrop>().Select(d => d.m_itemData.m_shared.m_name + " " + d.m_itemData.m_stack).ToList();
            Assert.Contains("Copper ore 2", dropped);
            // 12 is the three puts of 4: the short runs burned none of it.
            Assert.Contains("Coal 12", dropped);
        }

        // J27: a beehive keeps its honey in its output slots and says how many; Use opens it instead of
        // giving the honey; a sap extractor by a root keeps its sap.
        [Fact]
        public void ProducersKeepWhatTheyMake()
        {
            plugin = Boot.Start();
            Vector3 root = new Vector3(-2f, 0f, 4f);
            // The sap extractor needs a root beside it; it is built 1.2 m to the root's side.
            Object.Instantiate(ZNetScene.instance.GetPrefab(GameContent.RootPrefabName), root, Quaternion.identity);
            Container sap = Play.Build("piece_sapcollector", root + Vector3.right * 1.2f).GetComponent<Container>();
            Play.Build("piece_beehive", Spot);
            Host.Run(125f);
            Assert.Equal("Sap 2", Slot(sap, 0, 1));

            Play.Player.UnequipItem(Play.Player.GetRightItem());
            Play.Aim(Spot + Vector3.up * 0.5f);
            Assert.StartsWith("Beehive ( 2 stored )\n", HoverText());
            Container hive = Open(Spot);
            Assert.Equal("Honey 2", Slot(hive, 0, 1));
            // No ItemDrop anywhere: the honey stayed in the hive's slots.
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
        }

        // J28: unloaded past two products, a furnace is caught up on the server; a windmill runs at
        // "Windmill power while away"; an unloaded beehive gets its honey.
        [Fact]
        public void ServerCatchesUpUnloadedMachines()
        {
            Container furnace = BuildAndOpen("smelter");
            // A 5 s interval lets several catch-up passes fit into the 62 s away.
            plugin.Config.Bind("Advanced", "Catch-up interval", 30f).Value = 5f;
            Put("CopperOre", 2);
            Put("Coal", 6);
            Switch();
            // Tab shuts the furnace window before the next piece is built.
            Play.Tap(KeyCode.Tab);
            Vector3 millSpot = Spot + Vector3.right * 4f;
            Play.Stand(Vector3.zero);
            Play.Build("windmill", millSpot);
            Open(millSpot);
            Put("Barley", 5);
            Play.Tap(KeyCode.Tab);
            Play.Stand(Vector3.zero);
            Play.Build("piece_beehive", Spot + Vector3.left * 3f);
            Host.Run(3f);

            Away(ZNetScene.instance.m_instances.Keys.Where(z => z.m_persistent).ToArray(), 62.0, 0f);

            furnace = Open(Spot);
            // Over 62 s away: 2 ore and 4 of the 6 coal became 2 copper, leaving 2 coal.
            Assert.Equal("Copper 2", Slot(furnace, 0, 1));
            Assert.Equal("", Slot(furnace, 1, 0));
            Assert.Equal("Coal 2", Slot(furnace, 0, 0));
            Play.Tap(KeyCode.Tab);
            Assert.Equal("Barley flour 1", Slot(Open(millSpot), 0, 1));
            Play.Tap(KeyCode.Tab);
            Assert.Equal("Honey 1", Slot(Open(Spot + Vector3.left * 3f), 0, 1));
        }

        // The kilns: the frigid kiln makes shards from its fuel alone and stops when it is gone; the charcoal
        // kiln, without a fuel slot, starts and burns wood.
        [Fact]
        public void KilnsRunWithoutOreOrFuelSlot()
        {
            Container frost = BuildAndOpen("piece_FrostKiln");
            Put("Ice", 2);
            // Ice goes into slot (1, 0), not the fuel slot.
            Assert.Equal("Ice 2", Slot(frost, 1, 0));
            Switch();
            Play.Tap(KeyCode.Tab);
            Vector3 kilnSpot = Spot + Vector3.left * 3f;
            Play.Stand(Vector3.zero);
            Play.Build("charcoal_kiln", kilnSpot);
            Container kiln = Open(kilnSpot);
            Put("Wood", 2);
            Switch();
            Assert.True(IsOn(kiln));
            Host.Run(70f);
            Assert.Equal("Coal 2", Slot(kiln, 0, 1));
            // The frigid kiln turned its 2 ice into 2 shards with no other fuel, then stopped for
            // fuel.
            Assert.Equal("Ice shard 2", Slot(frost, 0, 1));
            Assert.Equal("", Slot(frost, 1, 0));
            Assert.False(IsOn(frost));
            Assert.True(Resume(frost));
        }

        // While away a furnace stops at the end of its fuel, marked to resume; one switched off makes nothing;
        // a sap extractor drains its unloaded root, and makes nothing once the root is gone.
        [Fact]
        public void CatchUpStopsForFuelAndDrainsRoots()
        {
            Container furnace = BuildAndOpen("smelter");
            plugin.Config.Bind("Advanced", "Catch-up interval", 30f).Value = 5f;
            Put("CopperOre", 3);
            Put("Coal", 2);
            Switch();
            Play.Tap(KeyCode.Tab);
            Vector3 offSpot = Spot + Vector3.right * 3f;
            Play.Stand(Vector3.zero);
            Play.Build("smelter", offSpot);
            Open(offSpot);
            Put("CopperOre", 3);
            // This second furnace is never switched on, so it must make nothing while away.
            Put("Coal", 2);
            Play.Tap(KeyCode.Tab);
            Vector3 root = new Vector3(-3f, 0f, 4f);
            ZDO rootZdo = Object.Instantiate(ZNetScene.instance.GetPrefab(GameContent.RootPrefabName), root, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            Play.Stand(Vector3.zero);
            ZDO sap = Play.Build("piece_sapcollector", root + Vector3.right * 1.2f).GetComponent<ZNetView>().GetZDO();
            Host.Run(3f);

            // The root is looked up on the pass after the first.
            Away(ZNetScene.instance.m_instances.Keys.Where(z => z.m_persistent).ToArray(), 125.0, 6f);

            furnace = Open(Spot);
            // 2 coal gave one copper; the remaining 2 ore stay in the input.
            Assert.Equal("Copper 1", Slot(furnace, 0, 1));
            Assert.False(IsOn(furnace));
            Assert.True(Resume(furnace));
            Play.Tap(KeyCode.Tab);
            Assert.Equal("", Slot(Open(offSpot), 0, 1));
            Play.Tap(KeyCode.Tab);
            Assert.Equal("Sap 2", Slot(Open(root + Vector3.right * 1.2f), 0, 1));

            // With its root gone, the sap extractor makes no more.
            Play.Tap(KeyCode.Tab);
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(rootZdo).gameObject);
            // Only the extractor is sent away this time; it has to find its root gone.
            Away(new[] { sap }, 125.0, 6f);
            Assert.Equal("Sap 2", Slot(Open(root + Vector3.right * 1.2f), 0, 1));
        }
    }
}
