using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace RalroNix.Tests
{
    // Menus, windows and displays: the colour wheel, the radial menus, the filter window, the furnace panel, the
    // adapter screen and the spot labels.
    public class MenuTests
    {
        /// <summary>
        /// Half of 1920 × 1080; every mouse position is measured from here.
        /// </summary>
        private static readonly Vector2 Centre = new Vector2(960f, 540f);

        // The names on the open radial, in order.
        private static string[] RadialNames()
        {
            RadialBase radial = Hud.instance.m_radialMenu;
            // Names are read in element index order, the order the radial shows them.
            return Enumerable.Range(0, radial.m_elements.Count).Select(i => radial.m_elements.GetElement(i).Name).ToArray();
        }

        // Holds Use on what the crosshair meets until the radial opens, points the mouse at the entry and lets go.
        private static string[] HoldUseAndChoose(Vector2 towards)
        {
            Input.SetMousePosition(Centre);
            Input.Press(KeyCode.E);
            // Half a second of holding is long enough for the radial to open.
            Host.Run(0.5f);
            // An empty array when no radial opened, so a plain tap reads as no menu.
            string[] names = Hud.instance.m_radialMenu.Active ? RadialNames() : new string[0];
            // The ring driver has to be present exactly when a radial with entries is open.
            Assert.Equal(names.Length > 0, Hud.instance.m_radialMenu.GetComponentInChildren<RustRingDriver>() != null);
            // 200 px along towards; (1, 1) puts the mouse at (1160, 740), about 283 px from the
            // centre.
            Input.SetMousePosition(Centre + towards * 200f);
            // One frame with the mouse on the entry before release, so that entry is the one
            // chosen.
            Host.Step();
            Input.Release(KeyCode.E);
            Host.Run(0.5f);
            return names;
        }

        private static Texture IconOf(string item)
        {
            return ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
        }

        private static GameObject FilterWindow()
        {
            return GameObject.Find("DRAROVIO_FilterCanvas");
        }

        private static void ClickButton(string label)
        {
            // Buttons are named "Button " plus their label; First throws when none matches.
            Assert.True(FilterWindow().GetComponentsInChildren<Button>().First(b => b.name == "Button " + label).Click());
            Host.Step();
        }

        // Types in the search field; the labels of the suggestions shown.
        private static string[] Search(string text)
        {
            FilterWindow().GetComponentsInChildren<TMP_InputField>().First().Type(text);
            Host.Step();
            // Suggestions are the buttons named "Row", read by their label text.
            return FilterWindow().GetComponentsInChildren<Button>().Where(b => b.name == "Row")
                .Select(b => b.GetComponentInChildren<TMP_Text>().text).ToArray();
        }

        // Searches and clicks the first suggestion with that label.
        private static void Add(string query, string label)
        {
            Search(query);
            FilterWindow().GetComponentsInChildren<Button>().First(b => b.name == "Row" && b.GetComponentInChildren<TMP_Text>().text == label).Click();
            Host.Step();
        }

        private static string FilterOf(Piece belt)
        {
            // "" when no filter has ever been applied to this conveyor.
            return belt.GetComponent<ZNetView>().GetZDO().GetString(ConveyorFilterWindow.FilterKey, "");
        }

        // Aims at a conveyor and opens its filter window from the menu.
        private static void OpenFilter(Piece belt)
        {
            Play.Aim(belt.transform.position + Vector3.up * 0.15f);
            // (-1, -1) picks "Change item filters"; (1, 1) picks the on/off entry.
            HoldUseAndChoose(new Vector2(-1f, -1f));
            Assert.True(ConveyorFilterWindow.IsOpen);
        }

        // Holds R with the link tool out until the colour wheel opens, points at a colour and lets go; the names shown.
        private static string[] ChooseColor(int index)
        {
            Input.SetMousePosition(Centre);
            Input.Press(KeyCode.R);
            Host.Run(0.4f);
            string[] names = Hud.instance.m_radialMenu.Active ? RadialNames() : new string[0];
            // The 8 colours sit 45° apart, clockwise from the top: index 2 is 90°, straight to the
            // right at (1160, 540); index 4 is straight down.
            float angle = index * Mathf.PI / 4f;
            Input.SetMousePosition(Centre + new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 200f);
            Host.Step();
            Input.Release(KeyCode.R);
            Host.Run(0.5f);
            return names;
        }

        private static Pipe StoredPipe()
        {
            int prefab = PipePrefab.Name.GetStableHashCode();
            // Single asserts that exactly one pipe exists in the world.
            ZDO zdo = ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetPrefab() == prefab);
            return PipeLine.Read(zdo.GetByteArray("drarovio_pipe"));
        }

        // J13: hold R: a wheel of the 8 colours; the one chosen is said, taken by the next pipe drawn, and given to a
        // pipe by Ctrl+click.
        [Fact]
        public void ColorWheelColorsNewAndClickedPipes()
        {
            Boot.Start();
            Play.Build("wood_floor", new Vector3(0f, 0f, 3f));
            Piece from = Play.Build(Conveyor.PieceName, new Vector3(-0.6f, 0.5f, 2.5f));
            Piece to = Play.Build(Conveyor.PieceName, new Vector3(0.6f, 0.5f, 3.5f));
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);

            Assert.Equal(PipeColors.Names, ChooseColor(2));
            Assert.False(Hud.instance.m_radialMenu.Active);
            Assert.Equal("Pipe color: Moss", MessageHud.instance.m_shown.Last().Text);
            // The first conveyor's output socket, then the second's input socket: one pipe.
            foreach (Vector3 target in new[] { from.transform.TransformPoint(new Vector3(0f, 0.1f, 0.182f)),
                         to.transform.TransformPoint(new Vector3(0f, 0.1f, -0.182f)) })
            {
                Play.ClickAt(target);
            }
            Pipe pipe = StoredPipe();
            Assert.Equal(2, pipe.ColorIndex);

            ChooseColor(4);
            Assert.Equal("Pipe color: Ochre", MessageHud.instance.m_shown.Last().Text);
            Input.Press(KeyCode.LeftControl);
            // Halfway between points 1 and 2, a spot on the pipe itself rather than at an end.
            Play.Aim(Vector3.Lerp(pipe.Points[1], pipe.Points[2], 0.5f));
            Play.Click();
            Input.Release(KeyCode.LeftControl);
            Host.Step();
            Assert.Equal(4, StoredPipe().ColorIndex);
        }

        // J29: hold Use on a conveyor: "Turn on" switches it on, "Change item filters" opens the filter window; the
        // menu opened again just after one that shut at once still wears the ring.
        [Fact]
        public void HoldUseOnConveyorOpensItsMenu()
        {
            Boot.Start();
            Piece belt = Play.Build(Conveyor.PieceName, new Vector3(0f, 0f, 2f));
            Play.Aim(belt.transform.position + Vector3.up * 0.15f);
            // The starting state is read, not assumed, since the menu's first entry follows it.
            bool was = ConveyorSwitch.IsOn(belt);

            string[] names = HoldUseAndChoose(new Vector2(1f, 1f));
            Assert.Equal(new[] { was ? "Turn off" : "Turn on", "Change item filters" }, names);
            Assert.NotEqual(was, ConveyorSwitch.IsOn(belt));
            Assert.False(Hud.instance.m_radialMenu.Active);

            // Let go as soon as the menu shows, then hold again: the new menu keeps its ring.
            Input.Press(KeyCode.E);
            while (!Hud.instance.m_radialMenu.Active)
            {
                Host.Step();
            }
            Input.Release(KeyCode.E);
            Host.Run(0.3f);
            HoldUseAndChoose(new Vector2(-1f, -1f));
            Assert.True(ConveyorFilterWindow.IsOpen);
            // Neither of these lines may appear in the log output.
            Assert.DoesNotMatch("Native radial|Ring menu", Boot.Output.ToString());
        }

        // J30: hold Use on a furnace: "Turn on" (with coal in it) and "Open"; a tap opens its storage.
        [Fact]
        public void HoldUseOnFurnaceOpensItsMenu()
        {
            Boot.Start();
            Piece furnace = Play.Build("smelter", new Vector3(0f, 0f, 3f));
            Container box = furnace.GetComponent<Container>();
            // Coal has to be in the fuel slot for "Turn on" to switch the furnace on.
            box.GetInventory().AddItem(GameHost.MakeItem("Coal", 5));
            Play.Aim(furnace.transform.position + Vector3.up);

            Play.Tap(KeyCode.E);
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(box, InventoryGui.instance.m_currentContainer);
            // Tab shuts the window before the hold is tried.
            Play.Tap(KeyCode.Tab);

            string[] names = HoldUseAndChoose(new Vector2(1f, 1f));
            Assert.Equal(new[] { "Turn on", "Open" }, names);
            Assert.True(MachineStorage.IsOn(furnace.GetComponent<ZNetView>()));
            // Switching from the radial leaves the storage window shut.
            Assert.False(InventoryGui.IsVisible());

            HoldUseAndChoose(new Vector2(-1f, -1f));
            Assert.Same(box, InventoryGui.instance.m_currentContainer);
        }

        // J31: search, add an item with a minimum and a group, apply; copy and paste; twelve entries at most, no
        // duplicate; Discard, Escape and walking away save nothing; the game takes no input while it is open, and Escape
        // shuts the window, not opening the pause menu.
        [Fact]
        public void FilterWindowSavesWhatIsApplied()
        {
            Boot.Start();
            Piece first = Play.Build(Conveyor.PieceName, new Vector3(0f, 0f, 2f));
            Piece second = Play.Build(Conveyor.PieceName, new Vector3(-1.5f, 0f, 2f));
            OpenFilter(first);
            // Scrolling while the window is open must reach neither the player nor the game.
            Input.SetScroll(1f);
            Assert.False(Play.Player.TakeInput());
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            Input.SetScroll(0f);

            Assert.Equal(new[] { "Copper", "Copper ore" }, Search("cop"));
            Add("cop", "Copper");
            // Added twice; the second add must not make a duplicate entry.
            Add("cop", "Copper");
            // The minimum field is the input whose parent is named "Card"; the first input is the
            // search field.
            TMP_InputField min = FilterWindow().GetComponentsInChildren<TMP_InputField>().First(f => f.transform.parent.name == "Card");
            min.Type("5");
            // The typed minimum counts only once editing ends.
            min.EndEdit();
            Assert.Equal("Ores", Search("ore").First());
            Add("ore", "Ores");
            ClickButton("Apply");
            Assert.False(ConveyorFilterWindow.IsOpen);
            // Entries are split by ';' and fields by ','; a group is written as "group:" plus its
            // name, e.g. Copper with minimum 5.
            Assert.Equal("Copper,5,0;group:Ores,0,0", FilterOf(first));
            Assert.True(Play.Player.TakeInput());

            OpenFilter(first);
            ClickButton("Copy");
            // Discard shuts the window; the copied list is kept for the paste.
            ClickButton("Discard changes");
            OpenFilter(second);
            ClickButton("Paste");
            foreach (string group in ItemGroups.Names)
            {
                // Adding every group goes past the limit; the Ores already pasted is offered again
                // too.
                Add(group, group);
            }
            ClickButton("Apply");
            List<FilterEntry> saved = ConveyorFilterWindow.Read(second.GetComponent<ZNetView>().GetZDO());
            // Twelve is the cap, however many more were added.
            Assert.Equal(12, saved.Count);
            Assert.Equal(12, saved.Select(e => e.Id).Distinct().Count());
            Assert.StartsWith("Copper,5,0;group:Ores,0,0;group:Metal bars", FilterOf(second));

            OpenFilter(first);
            Add("Fuel", "Fuel");
            ClickButton("Discard changes");
            OpenFilter(first);
            Add("Fuel", "Fuel");
            Play.Tap(KeyCode.Escape);
            Assert.False(ConveyorFilterWindow.IsOpen);
            // The first Escape only shuts the window; the pause menu stays hidden.
            Assert.False(Menu.IsVisible());
            Play.Tap(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
            // A third Escape shuts the pause menu before the filter is opened again.
            Play.Tap(KeyCode.Escape);
            OpenFilter(first);
            Add("Fuel", "Fuel");
            // Stepping 5 m back leaves the conveyor, which shuts the window unsaved.
            Play.Stand(new Vector3(0f, 0f, -5f));
            Host.Step();
            Assert.False(ConveyorFilterWindow.IsOpen);
            Assert.Equal("Copper,5,0;group:Ores,0,0", FilterOf(first));
        }

        // J32: the furnace's window shows its slots in one row, the FUEL/INPUT/OUTPUT labels and a Turn On/Off button
        // that toggles it; a chest's window afterwards is laid out as the game left it.
        [Fact]
        public void FurnaceWindowShowsThePanel()
        {
            Boot.Start();
            Piece chest = Play.Build("piece_chest_wood", new Vector3(-2f, 0f, 2f));
            Piece furnace = Play.Build("smelter", new Vector3(1f, 0f, 3f));
            furnace.GetComponent<Container>().GetInventory().AddItem(GameHost.MakeItem("Coal", 5));
            InventoryGui gui = InventoryGui.instance;
            Play.Aim(chest.transform.position + Vector3.up * 0.4f);
            Play.Tap(KeyCode.E);
            // The chest's slot layout before any furnace window, to compare against afterwards.
            Vector3[] plain = gui.m_containerGrid.m_elements.Select(e => e.transform.localPosition).ToArray();
            Play.Tap(KeyCode.Tab);

            Play.Aim(furnace.transform.position + Vector3.up);
            Play.Tap(KeyCode.E);
            // One frame for the furnace panel to lay out the slots.
            Host.Step();
            // One distinct y: all slots share a single row.
            Assert.Single(gui.m_containerGrid.m_elements.Select(e => e.transform.localPosition.y).Distinct());
            TMP_Text[] labels = gui.m_container.GetComponentsInChildren<TMP_Text>().Where(t => t.name.StartsWith("DRAROVIO_")).ToArray();
            // Only the names ending in "Label" are the section labels; the button's text is
            // excluded.
            Assert.Equal(new[] { "FUEL", "INPUT", "OUTPUT" }, labels.Where(t => t.name.EndsWith("Label")).Select(t => t.text));
            Button toggle = gui.m_container.GetComponentsInChildren<Button>().Single(b => b.name == "DRAROVIO_ToggleButton");
            Assert.Equal("Turn On", toggle.GetComponentInChildren<TMP_Text>().text);
            Assert.True(toggle.Click());
            Host.Step();
            Assert.True(MachineStorage.IsOn(furnace.GetComponent<ZNetView>()));
            Assert.Equal("Turn Off", toggle.GetComponentInChildren<TMP_Text>().text);
            Play.Tap(KeyCode.Tab);

            Play.Aim(chest.transform.position + Vector3.up * 0.4f);
            Play.Tap(KeyCode.E);
            // The chest window must get back the exact positions recorded earlier.
            Assert.Equal(plain, gui.m_containerGrid.m_elements.Select(e => e.transform.localPosition));
            Assert.DoesNotContain(gui.m_container.GetComponentsInChildren<Component>(), c => c.name.StartsWith("DRAROVIO_"));
        }

        // J33: a storage adapter on a chest shows each kind's icon and count in turn and the fill bar; "EMPTY" once
        // the chest is empty.
        [Fact]
        public void AdapterScreenShowsTheChest()
        {
            Boot.Start();
            Piece chest = Play.Build("piece_chest_wood", new Vector3(0f, 0f, 2.5f));
            Inventory box = chest.GetComponent<Container>().GetInventory();
            box.AddItem(GameHost.MakeItem("Wood", 10));
            box.AddItem(GameHost.MakeItem("Stone", 3));
            Piece adapter = Play.Build(Conveyor.AdapterDualName, new Vector3(0f, 0.4f, 2.15f));
            Assert.NotNull(adapter);
            // The screen looks its box up again every 5 s.
            Host.Run(6f);
            TextMeshPro text = adapter.GetComponentInChildren<TextMeshPro>();
            Renderer icon = adapter.GetComponentsInChildren<Renderer>(true).First(r => r.name == "icon");
            Transform bar = adapter.GetComponentsInChildren<Transform>().First(t => t.name == "bar fill");
            // Two stacks in the chest's ten slots fill 0.2 of the bar's full 0.15 width: 0.03.
            Assert.Equal(0.15f * 2f / 10f, bar.localScale.x, 4);

            var shown = new List<(string, Texture)>();
            // Three samples one cycle apart; with two kinds, the third must match the first.
            for (int i = 0; i < 3; i++)
            {
                // "" when the icon is hidden, so a blank text is not taken for a count.
                shown.Add((icon.gameObject.activeSelf ? text.text : "", icon.sharedMaterial.mainTexture));
                Host.Run(AdapterScreen.CycleSeconds);
            }
            Assert.Contains(("10", IconOf("Wood")), shown);
            Assert.Contains(("3", IconOf("Stone")), shown);
            Assert.Equal(shown[0], shown[2]);

            box.RemoveAll();
            // A second is enough for the screen to show "EMPTY" without waiting a full cycle.
            Host.Run(1f);
            Assert.Equal("EMPTY", text.text);
            Assert.False(icon.gameObject.activeSelf);
        }

        // J34: with the hammer out, the blast furnace's input spot looked at is labelled with its item; none once the
        // hammer is put away.
        [Fact]
        public void LookedAtInputSpotsAreLabelled()
        {
            Boot.Start();
            Piece furnace = Play.Build("blastfurnace", new Vector3(0f, 0f, -3.5f));
            Host.Run(0.6f);
            // Local points on the front of the blast furnace: the coal spot low on the left, the
            // scrap iron spot higher on the right.
            Play.Aim(furnace.transform.TransformPoint(new Vector3(-0.4f, 0.6f, 1.03f)));
            // Distinct lets the same label drawn more than once count once.
            Assert.Equal(new[] { "Coal" }, GUI.Drawn.Select(l => l.text).Distinct());
            Play.Aim(furnace.transform.TransformPoint(new Vector3(0.4f, 1.8f, 1.03f)));
            Assert.Equal(new[] { "Scrap iron" }, GUI.Drawn.Select(l => l.text).Distinct());

            Play.Player.UnequipItem(Play.Player.GetRightItem());
            Host.Step();
            Assert.Empty(GUI.Drawn);
        }
    }
}
