/*
 * Rearranges the InventoryGui container grid while a machine's container is shown. Slots described
 * by the machine's MachineKind move into one row around the grid's centre, unused slots are
 * hidden, and labels, arrows and an on/off button are placed over them. FurnacePanelPatch calls
 * Apply after every UpdateContainer for a machine container, and calls Reset when another
 * container is shown or the inventory closes. Native slot positions are recorded the first time
 * each element is seen, so repeated Apply calls always start from them, and Reset puts them back.
 * The labels and button are created once, then shown or hidden.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalroNix
{
    // Labels, arrows and an on/off button laid over a machine's container panel,
    // with the squares lined up in one row.
    static class FurnacePanel
    {
        static TMP_Text fuelLabel, inputLabel, outputLabel;
        static TMP_Text firstArrow, secondArrow;
        static Button toggleButton;
        static TMP_Text toggleText;

        /// <summary>
        /// The machine whose panel is shown; the toggle button acts on it, and Reset clears it.
        /// </summary>
        static Smelter current;
        /// <summary>
        /// True once Apply has finished a layout; Reset does nothing while it is false.
        /// </summary>
        static bool applied;

        /// <summary>
        /// Flattens a grid position into an index into MachineKind.Columns at three squares per
        /// row, so (1, 1) gives 4.
        /// </summary>
        static int ColumnIndex(Vector2i pos)
        {
            return pos.y * 3 + pos.x;
        }

        /// <summary>
        /// Clones the container title so every label shares its style, centred on the panel. Labels
        /// ignore raycasts, so clicks reach the squares beneath.
        /// </summary>
        static TMP_Text MakeText(InventoryGui gui, string name, string text, float size)
        {
            var copy = Object.Instantiate(gui.m_containerName.gameObject, gui.m_container);
            copy.name = name;
            var rect = copy.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(160f, 40f);
            var label = copy.GetComponent<TMP_Text>();
            label.text = text;
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            return label;
        }

        // The labels, copied from the container's title, and a toggle button
        // cloned from the "Take All" button, centred at the bottom.
        static void Build(InventoryGui gui)
        {
            fuelLabel = MakeText(gui, "DRAROVIO_FuelLabel", "FUEL", 20f);
            inputLabel = MakeText(gui, "DRAROVIO_InputLabel", "INPUT", 20f);
            outputLabel = MakeText(gui, "DRAROVIO_OutputLabel", "OUTPUT", 20f);
            firstArrow = MakeText(gui, "DRAROVIO_Arrow1", ">", 40f);
            secondArrow = MakeText(gui, "DRAROVIO_Arrow2", ">", 40f);

            // Anchored to the bottom centre of the panel, 14 units above its edge.
            var copy = Object.Instantiate(gui.m_takeAllButton.gameObject, gui.m_container);
            copy.name = "DRAROVIO_ToggleButton";
            var rect = copy.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(200f, 44f);
            rect.anchoredPosition = new Vector2(0f, 14f);
            toggleButton = copy.GetComponent<Button>();
            // Drop the listeners copied along with the clone.
            toggleButton.onClick = new Button.ButtonClickedEvent();
            toggleButton.onClick.AddListener(OnToggleClicked);
            toggleText = copy.GetComponentInChildren<TMP_Text>();
        }

        static void OnToggleClicked()
        {
            // Does nothing when no machine panel is shown.
            if (current != null)
            {
                MachineStorage.Toggle(current);
            }
        }

        static void SetVisible(bool visible)
        {
            foreach (var label in new[] { fuelLabel, inputLabel, outputLabel, firstArrow, secondArrow })
            {
                if (label != null)
                {
                    label.gameObject.SetActive(visible);
                }
            }
            if (toggleButton != null)
            {
                toggleButton.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Native local positions of grid elements, filled by Apply and emptied by Reset.
        /// </summary>
        static readonly Dictionary<InventoryElement, Vector3> original = new Dictionary<InventoryElement, Vector3>();

        // A label whose column is NaN is not used by this machine and is hidden.
        static void PlaceOrHide(TMP_Text label, Transform parent, Vector3 center,
                                float pitch, float middle, float column, float rows)
        {
            bool used = !float.IsNaN(column);
            label.gameObject.SetActive(used);
            if (used)
            {
                Place(label, parent, center, pitch, middle, column, rows);
            }
        }

        /// <summary>
        /// Column values are in slot units. A label sits half a pitch right of the slot with the
        /// same column value: with pitch 64 and middle 1, column 2 gives centre.x + 96. Row 0.9
        /// lifts the label 0.4 pitch above the row's centre, and row 0 drops it half a pitch below.
        /// The point is computed in the grid's local space and converted to world space, because
        /// the labels live under a different parent.
        /// </summary>
        static void Place(TMP_Text label, Transform parent, Vector3 center,
                          float pitch, float middle, float column, float rows)
        {
            var local = new Vector3(center.x + (column - middle + 0.5f) * pitch,
                                    center.y + (rows - 0.5f) * pitch,
                                    center.z);
            label.rectTransform.position = parent.TransformPoint(local);
        }

        internal static void Apply(InventoryGui gui, MachineStorage.MachineKind kind, Smelter smelter)
        {
            var grid = gui.m_containerGrid.m_elements;
            // Fewer than six elements means the grid is not ready, so nothing is changed.
            if (grid == null || grid.Count < 6)
            {
                return;
            }
            // Checked on every call, so the widgets are rebuilt if Unity has destroyed them.
            if (fuelLabel == null || toggleButton == null)
            {
                Build(gui);
            }
            current = smelter;

            // Remember each element's native position once, so every refresh
            // starts from it.
            foreach (var element in grid)
            {
                if (!original.ContainsKey(element))
                {
                    original[element] = element.transform.localPosition;
                }
            }

            // The distance between the first two squares gives the pitch.
            var a = Vector3.zero;
            var b = Vector3.zero;
            var sum = Vector3.zero;
            foreach (var element in grid)
            {
                var at = original[element];
                sum += at;
                if (element.Position == new Vector2i(0, 0))
                {
                    a = at;
                }
                else if (element.Position == new Vector2i(1, 0))
                {
                    b = at;
                }
            }
            // Pitch is the horizontal distance between squares (0,0) and (1,0) in their native
            // places. Under one unit, such as when both sit at the same x, the layout stops before
            // anything moves and applied stays false.
            float pitch = Mathf.Abs(b.x - a.x);
            if (pitch < 1f)
            {
                return;
            }

            float[] columns = kind.Columns;
            float middle = kind.Middle;

            // Used columns are lined up in one row around the grid's centre;
            // unused ones are hidden.
            Vector3 centre = sum / grid.Count;
            var parent = grid[0].transform.parent;

            foreach (var element in grid)
            {
                int column = ColumnIndex(element.Position);
                // Elements whose index falls outside Columns keep their place and stay visible.
                if (column < 0 || column >= columns.Length)
                {
                    continue;
                }
                bool used = !float.IsNaN(columns[column]);
                element.gameObject.SetActive(used);
                if (!used)
                {
                    continue;
                }
                var local = original[element];
                // With Columns[c] = 3, middle 1.5 and pitch 64, the square lands 96 units right of
                // the centre. Setting y to the centre for every used square puts them all in one
                // row.
                local.x = centre.x + (columns[column] - middle) * pitch;
                local.y = centre.y;
                element.transform.localPosition = local;
            }

            // Everything is shown first; the calls below then hide what this kind does not use.
            SetVisible(true);

            PlaceOrHide(fuelLabel, parent, centre, pitch, middle, kind.FuelLabel, 0.9f);
            PlaceOrHide(inputLabel, parent, centre, pitch, middle, kind.InputLabel, 0.9f);
            PlaceOrHide(outputLabel, parent, centre, pitch, middle, kind.OutputLabel, 0.9f);
            PlaceOrHide(firstArrow, parent, centre, pitch, middle, kind.Arrow1, 0f);
            PlaceOrHide(secondArrow, parent, centre, pitch, middle, kind.Arrow2, 0f);
            toggleButton.gameObject.SetActive(kind.Toggle);

            var nview = smelter != null ? smelter.GetComponent<ZNetView>() : null;
            if (toggleText != null && nview != null && nview.IsValid())
            {
                // The caption follows MachineStorage.IsOn on each refresh, so a toggle made
                // elsewhere appears on the next UpdateContainer.
                toggleText.text = MachineStorage.IsOn(nview) ? "Turn Off" : "Turn On";
            }

            applied = true;
        }

        internal static void Reset()
        {
            if (!applied)
            {
                return;
            }
            foreach (var pair in original)
            {
                // A destroyed element compares equal to null in Unity and is skipped; each
                // surviving one is moved back and shown again.
                if (pair.Key != null)
                {
                    pair.Key.transform.localPosition = pair.Value;
                    pair.Key.gameObject.SetActive(true);
                }
            }
            // Cleared so the next Apply records positions afresh.
            original.Clear();
            SetVisible(false);
            current = null;
            applied = false;
        }
    }

    // Lays out the panel for a machine's container and restores it for any other.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    static class FurnacePanelPatch
    {
        static void Postfix(InventoryGui __instance)
        {
            var container = __instance.m_currentContainer;
            // KindOfContainer gives null for containers that are not machines. With no container
            // but the inventory still visible, neither branch below runs and the panel is left as
            // it is.
            var kind = container != null ? MachineStorage.KindOfContainer(container) : null;
            if (kind != null)
            {
                FurnacePanel.Apply(__instance, kind, container.GetComponent<Smelter>());
            }
            else if (container != null || !InventoryGui.IsVisible())
            {
                // Another container, or the inventory is closed.
                FurnacePanel.Reset();
            }
        }
    }
}
