/*
 * Lets the player edit a per-conveyor filter: a list of items or item groups, each item with
 * optional min and max counts, saved as one string on the conveyor's ZDO. Open reads that string
 * into the shared static entries list, builds the overlay UI once through EnsureBuilt, and shows
 * it. Typing in the search field rebuilds a suggestion list of matching groups and catalog items,
 * and clicking a row adds an entry and redraws the cards. Close(true) serializes the list back
 * onto the ZDO, while Close(false), Escape and walking away leave the ZDO untouched. All state is
 * static, so only one conveyor is edited at a time, and the item catalog is built once from
 * ObjectDB and cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalroNix
{
    // Filter editor drawn on our own overlay canvas.
    // Rendered with native UI elements, skinned from the vanilla inventory UI where possible:
    // the container's wood frame for the panel and a sunken card for the item list.
    internal static class ConveyorFilterWindow
    {
        /// <summary>
        /// Key under which the serialized filter is stored on the ZDO; Read and Close must agree on
        /// it, so changing it orphans filters already saved on built conveyors.
        /// </summary>
        internal const string FilterKey = "drarovio_filter";
        /// <summary>
        /// Entry cap enforced by OnAdd and by Paste; Read does not apply it, so a stored string
        /// with more parts still loads all of them.
        /// </summary>
        private const int MaxEntries = 12;

        // Display group -> catalog prefab used for its icon.
        private static readonly Dictionary<string, string> GroupIconPrefabs = new Dictionary<string, string>
        {
            { "Ores", "CopperOre" }, { "Metal bars", "Iron" }, { "Fuel", "Coal" }, { "Wood", "RoundLog" },
            { "Food", "CookedMeat" }, { "Mead", "MeadHealthMinor" }, { "Weapons", "SwordIron" },
            { "Armor", "ArmorIronChest" }, { "Ammo", "ArrowWood" }, { "Tools", "PickaxeIron" },
            { "Trophies", "TrophyBoar" }, { "Fish", "FishRaw" }, { "Seeds and crops", "CarrotSeeds" },
            { "Materials", "LeatherScraps" },
        };

        /// <summary>
        /// Tint of each sprite found by GameSprite, keyed by sprite name and read back by Skin so
        /// reused vanilla sprites keep their original color.
        /// </summary>
        private static readonly Dictionary<string, Color> spriteColors = new Dictionary<string, Color>();
        /// <summary>
        /// Material recorded alongside the tint; a null material is stored as found, and Skin skips
        /// it.
        /// </summary>
        private static readonly Dictionary<string, Material> spriteMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// Muted text color applied through Body to secondary labels, row text and field text.
        /// </summary>
        private static readonly Color BodyColor = new Color(0.92f, 0.89f, 0.82f, 1f);
        /// <summary>
        /// Accent used for group labels and the GROUP badge so groups stand apart from single
        /// items.
        /// </summary>
        private static readonly Color GroupColor = new Color(0.95f, 0.62f, 0.2f, 1f);

        /// <summary>
        /// Null until Catalog first runs, then kept for the rest of the session.
        /// </summary>
        private static List<ItemInfo> catalog;
        /// <summary>
        /// Root of the overlay; stays null until EnsureBuilt, and its active flag is what IsOpen
        /// reports.
        /// </summary>
        private static GameObject canvas;
        /// <summary>
        /// Grid container holding one card per entry; RebuildCards empties and refills it.
        /// </summary>
        private static RectTransform cardArea;
        /// <summary>
        /// Suggestion dropdown; hidden whenever the query is empty or a row has been chosen, and
        /// resized by OnSearchChanged per query.
        /// </summary>
        private static RectTransform resultArea;
        private static RectTransform resultContent;
        /// <summary>
        /// Caps groups and items together; groups are added first, so many matching groups reduce
        /// the room left for items.
        /// </summary>
        private const int MaxResults = 80;
        private static TMP_InputField searchField;
        private static Button pasteButton;
        private static TMP_Text emptyText;
        /// <summary>
        /// Working copy being edited; replaced by Open and Paste and written to the ZDO only by
        /// Close(true). Card closures hold the same FilterEntry objects, so editing a min or max
        /// field changes this list directly.
        /// </summary>
        private static List<FilterEntry> entries = new List<FilterEntry>();
        /// <summary>
        /// Holds deep copies made by Copy and survives Close and Open, so a filter can be copied
        /// from one conveyor and pasted into another.
        /// </summary>
        private static List<FilterEntry> clipboard = new List<FilterEntry>();
        private static TMP_FontAsset font;
        private static Material fontMaterial;
        /// <summary>
        /// 2x2 white sprite from MakeFlat; tinting it through Image.color gives solid fills, and it
        /// stays in place wherever a vanilla sprite was not found.
        /// </summary>
        private static Sprite flat;
        /// <summary>
        /// Conveyor being edited; cleared by Close and checked each Tick for existence and
        /// distance.
        /// </summary>
        private static Piece current;
        /// <summary>
        /// Id of the clicked suggestion, consumed by OnAdd; group ids carry ItemGroups.Prefix, item
        /// ids are prefab names.
        /// </summary>
        private static string selectedId;
        private static string selectedLabel;
        private static Color fontColor = Color.white;

        /// <summary>
        /// Reflection handles for the game's Localization type, resolved lazily on the first
        /// Localize call.
        /// </summary>
        private static Type localizeType;
        private static MethodInfo localizeMethod;
        private static PropertyInfo localizeInstance;
        /// <summary>
        /// Vanilla sprites looked up by name in EnsureBuilt; any of them may be null, and Skin then
        /// leaves the flat fill and caller color in place.
        /// </summary>
        private static Sprite woodSprite;
        private static Sprite sunkenSprite;
        private static Sprite trackSprite;
        private static Sprite handleSprite;
        private static Sprite itemSprite;

        internal static bool IsOpen
        {
            // Close deactivates the canvas rather than destroying it, so this turns false after
            // Close and true again on the next Open.
            get { return canvas != null && canvas.activeSelf; }
        }

        /// <summary>
        /// Looks up the Localization type, its Localize(string) method and static instance property
        /// by name on first use, then invokes the method on the current instance. If any piece is
        /// missing the key is returned unchanged, so labels fall back to raw tokens instead of
        /// throwing. When the type is not found localizeMethod stays null, so the lookup runs again
        /// on the next call.
        /// </summary>
        internal static string Localize(string key)
        {
            if (localizeMethod == null)
            {
                Type type = AccessTools.TypeByName("Localization");
                if (type == null) return key;
                localizeType = type;
                localizeMethod = type.GetMethod("Localize", new Type[] { typeof(string) });
                localizeInstance = type.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
            }
            // The instance is read on every call rather than cached, so a null instance now does
            // not stop a later call from localizing.
            object instance = localizeInstance != null ? localizeInstance.GetValue(null, null) : null;
            return instance != null && localizeMethod != null ? (string)localizeMethod.Invoke(instance, new object[] { key }) : key;
        }

        private static List<ItemInfo> Catalog()
        {
            // The list is assigned before the ObjectDB check, so calling this while ObjectDB is
            // absent caches an empty catalog and later calls return it without retrying.
            if (catalog != null) return catalog;
            catalog = new List<ItemInfo>();
            if (ObjectDB.instance == null) return catalog;
            foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
            {
                var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                // Prefabs without an ItemDrop or shared item data are skipped.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                // Items without a first icon are left out, so they never appear in search results
                // and Find returns null for them.
                if (icons == null || icons.Length == 0 || icons[0] == null) continue;
                // Labels are localized once here; the card and row text reuse these strings.
                catalog.Add(new ItemInfo { Prefab = itemPrefab.name, Label = Localize(drop.m_itemData.m_shared.m_name), Icon = icons[0], Data = drop.m_itemData });
            }
            // Case-insensitive alphabetical order; search results and the GroupIcon fallback both
            // rely on this base order.
            catalog.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return catalog;
        }

        /// <summary>
        /// Linear scan comparing prefab names exactly and case-sensitively; null for unknown ids,
        /// in which case BuildCard shows the raw id without an icon.
        /// </summary>
        internal static ItemInfo Find(string id)
        {
            foreach (ItemInfo info in Catalog())
            {
                if (info.Prefab == id) return info;
            }
            return null;
        }

        /// <summary>
        /// Prefers the mapped showcase prefab; if the group is unmapped or that prefab is not in
        /// the catalog, it falls back to the first catalog item, in label order, that
        /// ItemGroups.Matches accepts. Null when nothing matches, and callers then draw no icon.
        /// </summary>
        private static Sprite GroupIcon(string group)
        {
            string iconPrefab;
            if (GroupIconPrefabs.TryGetValue(group, out iconPrefab))
            {
                ItemInfo info = Find(iconPrefab);
                if (info != null) return info.Icon;
            }
            foreach (ItemInfo item in Catalog())
            {
                if (ItemGroups.Matches(group, item)) return item.Icon;
            }
            return null;
        }

        /// <summary>
        /// Writes each entry as id,min,max with ';' between entries, e.g. Coal with min 10 and
        /// RoundLog with max 50 give "Coal,10,0;RoundLog,0,50"; an empty list gives an empty
        /// string. Ids are written verbatim, so one containing ',' or ';' would not read back as
        /// the same entry.
        /// </summary>
        internal static string Serialize(List<FilterEntry> list)
        {
            StringBuilder builder = new StringBuilder();
            foreach (FilterEntry entry in list)
            {
                if (builder.Length > 0) builder.Append(';');
                builder.Append(entry.Id).Append(',').Append(entry.Min).Append(',').Append(entry.Max);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Inverse of Serialize; a null ZDO or missing key yields an empty list. Each part is
        /// checked on its own and dropped if it lacks exactly three fields, has an empty id or
        /// non-integer counts, e.g. "Coal,10,0;;bad;Iron,x,2" yields only the Coal entry. Counts
        /// are taken as stored, so negative values survive here even though ParseCount never
        /// produces them.
        /// </summary>
        internal static List<FilterEntry> Read(ZDO zdo)
        {
            var list = new List<FilterEntry>();
            string data = zdo != null ? zdo.GetString(FilterKey, string.Empty) : string.Empty;
            foreach (string part in data.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = part.Split(new char[] { ',' });
                int min, max;
                if (fields.Length == 3 && fields[0].Length > 0 && int.TryParse(fields[1], out min) && int.TryParse(fields[2], out max))
                    list.Add(new FilterEntry { Id = fields[0], Min = min, Max = max });
            }
            return list;
        }

        internal static void Open(Piece conveyor)
        {
            // EnsureBuilt takes fonts, sprites and the button template from InventoryGui, so
            // without it nothing can be built.
            if (conveyor == null || InventoryGui.instance == null) return;
            EnsureBuilt();
            // Builds the catalog now so the first keystroke does not pay for it.
            Catalog();
            current = conveyor;
            var nview = conveyor.GetComponent<ZNetView>();
            // Without a valid network view the window opens empty, and Close(true) then has
            // nothing to write to.
            entries = nview != null && nview.IsValid() ? Read(nview.GetZDO()) : new List<FilterEntry>();
            selectedId = null;
            selectedLabel = null;
            // Assigning text rather than using SetTextWithoutNotify fires OnSearchChanged when a
            // previous query is still present, which clears its leftover rows.
            searchField.text = string.Empty;
            resultArea.gameObject.SetActive(false);
            canvas.SetActive(true);
            RebuildCards();
        }

        /// <summary>
        /// With apply set, serializes the working list onto the current conveyor's ZDO after
        /// claiming ownership; otherwise the ZDO is untouched, and since Open rereads it the
        /// unsaved edits are lost. Either way the window is hidden and the conveyor reference
        /// dropped.
        /// </summary>
        internal static void Close(bool apply)
        {
            if (apply && current != null)
            {
                var nview = current.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    nview.GetZDO().Set(FilterKey, Serialize(entries));
                }
            }
            current = null;
            if (canvas != null) canvas.SetActive(false);
        }

        /// <summary>
        /// Meant to run every frame; does nothing while hidden. Escape discards, and the window
        /// also closes without saving once the conveyor is destroyed, the local player is gone, or
        /// the player is more than 6 units from the conveyor.
        /// </summary>
        internal static void Tick()
        {
            if (!IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close(false);
                return;
            }
            // The empty-filter hint shares the card area with the dropdown, so it is hidden while
            // suggestions are showing.
            emptyText.gameObject.SetActive(entries.Count == 0 && !resultArea.gameObject.activeSelf);
            if (current == null || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, current.transform.position) > 6f)
            {
                Close(false);
            }
        }

        /// <summary>
        /// Builds the whole UI once and leaves it hidden; later Opens reuse it. Font, color and
        /// sprites are captured first because MakeText, Skin, MakeInput and MakeScrollbar read
        /// these static fields.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (canvas != null) return;
            InventoryGui gui = InventoryGui.instance;
            font = gui.m_containerName.font;
            fontMaterial = gui.m_containerName.fontSharedMaterial;
            fontColor = gui.m_containerName.color;
            flat = MakeFlat();
            woodSprite = GameSprite(gui, "woodpanel_container");
            sunkenSprite = GameSprite(gui, "sunken");
            trackSprite = GameSprite(gui, "Background");
            handleSprite = GameSprite(gui, "UISprite");
            itemSprite = GameSprite(gui, "item_background");

            canvas = new GameObject("DRAROVIO_FilterCanvas");
            Canvas c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower order.
            c.sortingOrder = 500;
            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All positions and sizes below are in this 1920x1080 reference space, scaled by
            // blending width and height equally.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();
            canvas.AddComponent<FilterWindowDriver>();

            // Full-screen translucent layer behind the panel; as an Image it is a raycast target,
            // so clicks outside the panel do not reach what lies beneath.
            GameObject dim = new GameObject("Dim");
            dim.transform.SetParent(canvas.transform, false);
            Image dimImage = dim.AddComponent<Image>();
            dimImage.sprite = flat;
            dimImage.color = new Color(0f, 0f, 0f, 0.55f);
            Stretch(dim.GetComponent<RectTransform>());

            // Gold border is a fallback for when Valheim's wood panel sprite is not found.
            GameObject outline = new GameObject("Border");
            outline.transform.SetParent(canvas.transform, false);
            Image border = outline.AddComponent<Image>();
            border.sprite = flat;
            border.color = new Color(0.62f, 0.4f, 0.15f, 1f);
            // 832x652 against the 820x640 panel leaves a 6-unit rim on each side.
            outline.GetComponent<RectTransform>().sizeDelta = new Vector2(832f, 652f);

            GameObject panel = new GameObject("Panel");
            panel.transform.SetParent(canvas.transform, false);
            Image panelImage = panel.AddComponent<Image>();
            panelImage.sprite = flat;
            panelImage.color = new Color(0.13f, 0.085f, 0.05f, 0.98f);
            Skin(panelImage, woodSprite);
            // The plain border shows only when the wood sprite was not found.
            outline.SetActive(woodSprite == null);
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(820f, 640f);

            // Panel children are placed relative to the panel center; with a 640-unit height, y
            // runs from +320 to -320, so the title at 290 sits near the top and the bottom buttons
            // at -280.
            MakeText(panel.transform, "Conveyor filter", 34f, new Vector2(0f, 290f), new Vector2(600f, 50f), TextAlignmentOptions.Center);
            MakeText(panel.transform, "Item search", 28f, new Vector2(-315f, 225f), new Vector2(140f, 44f), TextAlignmentOptions.MidlineLeft);
            // Centered at x 68 with width 634 the field spans -249 to 385, just right of the label
            // spanning -385 to -245.
            searchField = MakeInput(panel.transform, "Enter item or group name...", new Vector2(68f, 225f), new Vector2(634f, 42f), TMP_InputField.ContentType.Standard);
            // Every keystroke rebuilds the suggestion rows.
            searchField.onValueChanged.AddListener(OnSearchChanged);

            MakeText(panel.transform, "Current items", 28f, new Vector2(0f, 160f), new Vector2(400f, 44f), TextAlignmentOptions.Center);

            GameObject dividerLine = new GameObject("Divider");
            dividerLine.transform.SetParent(panel.transform, false);
            Image divider = dividerLine.AddComponent<Image>();
            divider.sprite = flat;
            divider.color = new Color(0f, 0f, 0f, 0.35f);
            divider.raycastTarget = false;
            RectTransform dividerRect = dividerLine.GetComponent<RectTransform>();
            // Sits at y 190, between the search row at 225 and the heading at 160.
            dividerRect.anchoredPosition = new Vector2(0f, 190f);
            dividerRect.sizeDelta = new Vector2(796f, 3f);

            GameObject frame = new GameObject("CardFrame");
            frame.transform.SetParent(panel.transform, false);
            Image frameImage = frame.AddComponent<Image>();
            frameImage.sprite = flat;
            frameImage.color = new Color(0.08f, 0.05f, 0.03f, 1f);
            // Skin replaces the dark fill only when the sunken sprite was found.
            Skin(frameImage, sunkenSprite);
            frameImage.raycastTarget = false;
            RectTransform frameRect = frame.GetComponent<RectTransform>();
            frameRect.anchoredPosition = new Vector2(0f, -52.5f);
            // Spans y -240 to 135; the viewport below shares the center but is 14 units narrower
            // and 10 shorter, so scrolled cards stay inside the sunken border.
            frameRect.sizeDelta = new Vector2(786f, 375f);

            GameObject viewport = new GameObject("CardView");
            viewport.transform.SetParent(panel.transform, false);
            viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchoredPosition = new Vector2(0f, -52.5f);
            viewportRect.sizeDelta = new Vector2(772f, 365f);
            // Clips cards that scroll outside the viewport.
            viewport.AddComponent<RectMask2D>();

            GameObject list = new GameObject("Cards");
            list.transform.SetParent(viewport.transform, false);
            cardArea = list.AddComponent<RectTransform>();
            // Anchored and pivoted at the top center so the list grows downward; the size fitter
            // sets its height from the grid, which is what the ScrollRect scrolls over.
            cardArea.anchorMin = new Vector2(0.5f, 1f);
            cardArea.anchorMax = new Vector2(0.5f, 1f);
            cardArea.pivot = new Vector2(0.5f, 1f);
            cardArea.anchoredPosition = new Vector2(-8f, -6f);
            cardArea.sizeDelta = new Vector2(740f, 0f);
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            GridLayoutGroup grid = list.AddComponent<GridLayoutGroup>();
            // Four 176-wide columns plus three 10-unit gaps take 734 of the 740 width; two
            // 160-tall rows with a gap (330) fit the 365 viewport, while twelve entries need three
            // rows (500) and scroll.
            grid.cellSize = new Vector2(176f, 160f);
            grid.spacing = new Vector2(10f, 10f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            grid.childAlignment = TextAnchor.UpperLeft;

            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.content = cardArea;
            scroll.viewport = viewportRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.verticalScrollbar = MakeScrollbar(viewport.transform);
            // AutoHide hides the bar whenever all cards fit.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Centered on the card frame so the hint fills the empty list area.
            emptyText = Body(MakeText(panel.transform, "No items assigned, conveyor will move all items", 26f, new Vector2(0f, -52.5f), new Vector2(560f, 100f), TextAlignmentOptions.Center));

            MakeButton(gui, panel.transform, "Copy", new Vector2(175f, 160f), new Vector2(120f, 38f)).onClick.AddListener(() =>
            {
                // Copies each entry so later min or max edits on this conveyor do not change the
                // clipboard.
                clipboard = new List<FilterEntry>();
                foreach (FilterEntry entry in entries) clipboard.Add(new FilterEntry { Id = entry.Id, Min = entry.Min, Max = entry.Max });
                pasteButton.interactable = clipboard.Count > 0;
            });
            pasteButton = MakeButton(gui, panel.transform, "Paste", new Vector2(305f, 160f), new Vector2(120f, 38f));
            pasteButton.onClick.AddListener(() =>
            {
                // Replaces rather than merges, and copies again so repeated pastes stay
                // independent of the clipboard; anything past MaxEntries is dropped.
                entries = new List<FilterEntry>();
                foreach (FilterEntry entry in clipboard)
                {
                    if (entries.Count >= MaxEntries) break;
                    entries.Add(new FilterEntry { Id = entry.Id, Min = entry.Min, Max = entry.Max });
                }
                RebuildCards();
            });
            // The clipboard starts empty on first build, so Paste starts disabled until Copy runs.
            pasteButton.interactable = clipboard.Count > 0;

            MakeButton(gui, panel.transform, "Discard changes", new Vector2(-215f, -280f), new Vector2(300f, 48f)).onClick.AddListener(() => Close(false));
            MakeButton(gui, panel.transform, "Apply", new Vector2(215f, -280f), new Vector2(300f, 48f)).onClick.AddListener(() => Close(true));

            // Created last so suggestions render above the rest of the panel.
            GameObject results = new GameObject("Results");
            results.transform.SetParent(panel.transform, false);
            resultArea = results.AddComponent<RectTransform>();
            resultArea.anchoredPosition = new Vector2(-30f, 20f);
            // Placeholder geometry; OnSearchChanged resets size and position for every query.
            resultArea.sizeDelta = new Vector2(390f, 340f);
            Image resultBackground = results.AddComponent<Image>();
            resultBackground.sprite = flat;
            resultBackground.color = new Color(0.08f, 0.05f, 0.03f, 1f);
            Skin(resultBackground, sunkenSprite);
            // Clips rows beyond the visible dropdown height.
            results.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content");
            content.transform.SetParent(results.transform, false);
            resultContent = content.AddComponent<RectTransform>();
            resultContent.anchorMin = new Vector2(0f, 1f);
            resultContent.anchorMax = new Vector2(1f, 1f);
            resultContent.pivot = new Vector2(0.5f, 1f);
            resultContent.offsetMin = new Vector2(2f, 0f);
            // The 16-unit right inset keeps rows clear of the 12-wide scrollbar.
            resultContent.offsetMax = new Vector2(-16f, 0f);
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            // Row height comes from each row's LayoutElement (40) plus 2 spacing, giving the
            // 42-unit pitch OnSearchChanged uses for sizing.
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 2f;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Scrollbar resultScrollbar = MakeScrollbar(results.transform);
            ScrollRect resultScroll = results.AddComponent<ScrollRect>();
            resultScroll.content = resultContent;
            resultScroll.viewport = resultArea;
            resultScroll.horizontal = false;
            resultScroll.vertical = true;
            resultScroll.movementType = ScrollRect.MovementType.Clamped;
            resultScroll.scrollSensitivity = 30f;
            resultScroll.verticalScrollbar = resultScrollbar;
            resultScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Both stay hidden until Open activates the canvas and a query shows the dropdown.
            results.SetActive(false);
            canvas.SetActive(false);
        }

        /// <summary>
        /// Returns its argument so it can wrap MakeText calls inline.
        /// </summary>
        private static TMP_Text Body(TMP_Text text)
        {
            text.color = BodyColor;
            return text;
        }

        // Finds a Valheim UI sprite by name, preferring the panel sprites over the item slot sprites.
        private static Sprite GameSprite(InventoryGui gui, string name)
        {
            // Searches the container panel, then the player inventory, then the slot prefab, and
            // the first Image with that sprite name wins. Inactive children are included so the
            // lookup works while the inventory is closed. Nothing is recorded when the name is not
            // found.
            var images = new List<Image>();
            images.AddRange(gui.m_container.GetComponentsInChildren<Image>(true));
            images.AddRange(gui.m_player.GetComponentsInChildren<Image>(true));
            if (gui.m_containerGrid != null && gui.m_containerGrid.m_elementPrefab != null)
                images.AddRange(gui.m_containerGrid.m_elementPrefab.GetComponentsInChildren<Image>(true));
            foreach (Image image in images)
            {
                if (image.sprite != null && image.sprite.name == name)
                {
                    spriteColors[name] = image.color;
                    spriteMaterials[name] = image.material;
                    return image.sprite;
                }
            }
            return null;
        }

        // Applies the sprite sliced, with the tint and material recorded from the vanilla UI.
        private static void Skin(Image image, Sprite sprite)
        {
            // A null sprite leaves the caller's flat fill and color as they are. Sliced mode
            // stretches the sprite by its borders to any size. The color is always overwritten
            // with the recorded tint or white, so callers wanting their own color must set it
            // after this call, as MakeInput does.
            if (sprite == null) return;
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            Color color;
            image.color = spriteColors.TryGetValue(sprite.name, out color) ? color : Color.white;
            Material material;
            if (spriteMaterials.TryGetValue(sprite.name, out material) && material != null) image.material = material;
        }

        /// <summary>
        /// Builds a 12-wide bar pinned to the right edge and spanning the parent's full height; the
        /// handle starts filling the bar and the Scrollbar resizes it through its anchors.
        /// BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        /// </summary>
        private static Scrollbar MakeScrollbar(Transform parent)
        {
            GameObject obj = new GameObject("Scrollbar");
            obj.transform.SetParent(parent, false);
            Image track = obj.AddComponent<Image>();
            track.sprite = flat;
            track.color = new Color(0.04f, 0.025f, 0.015f, 1f);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(12f, 0f);
            rect.anchoredPosition = Vector2.zero;
            GameObject handle = new GameObject("Handle");
            handle.transform.SetParent(obj.transform, false);
            Image handleImage = handle.AddComponent<Image>();
            handleImage.sprite = flat;
            handleImage.color = new Color(0.62f, 0.4f, 0.15f, 1f);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            Scrollbar scrollbar = obj.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            return scrollbar;
        }

        private static Sprite MakeFlat()
        {
            // Pure white without mipmaps, so an Image color tint yields exactly that color.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Copies sprite, image type, tint and pixels-per-unit from the container panel's own
        /// Image, or its first child Image if it has none; without a sprite it falls back to the
        /// flat sprite in dark brown.
        /// </summary>
        private static void CopyPanelLook(InventoryGui gui, Image target)
        {
            Image source = gui.m_container.GetComponent<Image>();
            if (source == null) source = gui.m_container.GetComponentInChildren<Image>(true);
            if (source != null && source.sprite != null)
            {
                target.sprite = source.sprite;
                target.type = source.type;
                target.color = source.color;
                target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else
            {
                target.sprite = flat;
                target.color = new Color(0.2f, 0.13f, 0.08f, 0.97f);
            }
        }

        // Texts start disabled so TMP is fully configured before it first becomes active.
        private static TMP_Text MakeText(Transform parent, string text, float size, Vector2 position, Vector2 dimensions, TextAlignmentOptions alignment)
        {
            GameObject obj = new GameObject("Text");
            obj.SetActive(false);
            obj.transform.SetParent(parent, false);
            var tmp = obj.AddComponent<TextMeshProUGUI>();
            // Font, material and color come from the container name label so text matches the
            // game's look.
            tmp.font = font;
            if (fontMaterial != null) tmp.fontSharedMaterial = fontMaterial;
            tmp.color = fontColor;
            tmp.fontSize = size;
            tmp.text = text;
            tmp.alignment = alignment;
            // Labels do not take raycasts, so they never block clicks meant for the button or row
            // beneath them.
            tmp.raycastTarget = false;
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            obj.SetActive(true);
            return tmp;
        }

        /// <summary>
        /// Clones the take-all button so it inherits the game's skin and hover transitions, then
        /// recenters it at the given panel position. The click event is replaced so listeners
        /// carried over from the original button do not fire. The label is the first TMP text found
        /// in the clone, if any.
        /// </summary>
        private static Button MakeButton(InventoryGui gui, Transform parent, string text, Vector2 position, Vector2 dimensions)
        {
            GameObject obj = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject, parent);
            obj.name = "Button " + text;
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            Button button = obj.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            TMP_Text label = obj.GetComponentInChildren<TMP_Text>();
            if (label != null) label.text = text;
            return button;
        }

        private static TMP_InputField MakeInput(Transform parent, string placeholder, Vector2 position, Vector2 dimensions, TMP_InputField.ContentType contentType)
        {
            // Our own field rather than a clone of a vanilla input field.
            GameObject obj = new GameObject("Input");
            // Box color is set after Skin so this dark fill wins over the sprite's recorded tint.
            obj.transform.SetParent(parent, false);
            Image box = obj.AddComponent<Image>();
            box.sprite = flat;
            Skin(box, sunkenSprite);
            box.color = new Color(0.07f, 0.045f, 0.03f, 0.9f);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            GameObject viewportObject = new GameObject("Viewport");
            viewportObject.transform.SetParent(obj.transform, false);
            RectTransform viewport = viewportObject.AddComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // Insets the text area 8 units horizontally and 2 vertically inside the box.
            viewport.offsetMin = new Vector2(8f, 2f);
            viewport.offsetMax = new Vector2(-8f, -2f);
            viewportObject.AddComponent<RectMask2D>();
            TMP_Text text = Body(MakeText(viewportObject.transform, string.Empty, 22f, Vector2.zero, Vector2.zero, TextAlignmentOptions.MidlineLeft));
            Stretch(text.rectTransform);
            TMP_Text placeholderText = MakeText(viewportObject.transform, placeholder, 22f, Vector2.zero, Vector2.zero, TextAlignmentOptions.MidlineLeft);
            // Half-alpha copy of the font color so the placeholder reads as a hint.
            placeholderText.color = new Color(fontColor.r, fontColor.g, fontColor.b, 0.5f);
            Stretch(placeholderText.rectTransform);
            // Added after its children exist so the viewport, text and placeholder can be assigned
            // right away.
            TMP_InputField field = obj.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = text;
            field.placeholder = placeholderText;
            field.contentType = contentType;
            field.targetGraphic = box;
            field.caretColor = fontColor;
            return field;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static void OnSearchChanged(string text)
        {
            // Destroyed rows are not fully gone until end of frame, so detach them first.
            for (int i = resultContent.childCount - 1; i >= 0; i--)
            {
                Transform child = resultContent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Scrolls back to the top for the new query.
            resultContent.anchoredPosition = Vector2.zero;
            // Any keystroke drops a previous unconsumed selection.
            selectedId = null;
            selectedLabel = null;
            // A whitespace-only query counts as empty and just hides the dropdown.
            string query = (text ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                resultArea.gameObject.SetActive(false);
                return;
            }

            int count = 0;
            foreach (string group in ItemGroups.Names)
            {
                if (count >= MaxResults) break;
                // Group rows come first, in ItemGroups.Names order, and get the prefix so OnAdd
                // and BuildCard can tell them from prefab names.
                if (!WordStartsWith(group, query)) continue;
                AddResultRow(ItemGroups.Prefix + group, group, GroupIcon(group));
                count++;
            }

            var matches = new List<ItemInfo>();
            foreach (ItemInfo info in Catalog())
            {
                if (WordStartsWith(info.Label, query)) matches.Add(info);
            }
            // Labels whose first word matches rank ahead of labels matching only a later word,
            // with ties alphabetical; for query "bar", a label "Barley" comes before "Iron bar".
            matches.Sort(delegate(ItemInfo a, ItemInfo b)
            {
                bool aStarts = a.Label.StartsWith(query, StringComparison.OrdinalIgnoreCase);
                bool bStarts = b.Label.StartsWith(query, StringComparison.OrdinalIgnoreCase);
                if (aStarts != bStarts) return aStarts ? -1 : 1;
                return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
            });
            foreach (ItemInfo info in matches)
            {
                if (count >= MaxResults) break;
                AddResultRow(info.Prefab, info.Label, info.Icon);
                count++;
            }

            // Shows at most 8 rows, each 42 units, plus 4 padding; with 3 results the height is
            // 130 and the center y is 204 - 65 = 139, so the top edge sits at 204, the bottom of
            // the search field (225 - 21). Eight rows give 340, and more results scroll.
            int visible = Mathf.Min(count, 8);
            resultArea.sizeDelta = new Vector2(634f, visible * 42f + 4f);
            resultArea.anchoredPosition = new Vector2(68f, 204f - (visible * 42f + 4f) * 0.5f);
            resultArea.gameObject.SetActive(count > 0);
            // Moves the dropdown after every other panel child so it draws over cards and buttons.
            resultArea.SetAsLastSibling();
        }

        /// <summary>
        /// True when the query matches the start of the label or the text right after any space,
        /// case-insensitively. Comparing query.Length characters means the whole query must be
        /// present: "Iron bar" matches "ba" at index 5 but not "ron", and "Iron" does not match
        /// "Ironwood". An empty label returns false; only spaces split words.
        /// </summary>
        private static bool WordStartsWith(string label, string query)
        {
            int i = 0;
            while (i < label.Length)
            {
                if (string.Compare(label, i, query, 0, query.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
                int space = label.IndexOf(' ', i);
                if (space < 0) return false;
                i = space + 1;
            }
            return false;
        }

        /// <summary>
        /// The click handler captures this row's id and label, hides the dropdown, adds through
        /// OnAdd and clears the field without notifying, so OnSearchChanged does not run and the
        /// old rows stay under the hidden list until the next query clears them. Navigation is off
        /// and the selected color equals normal, so a clicked row does not stay highlighted.
        /// </summary>
        private static void AddResultRow(string id, string label, Sprite icon)
        {
            GameObject obj = new GameObject("Row");
            obj.transform.SetParent(resultContent, false);
            Image background = obj.AddComponent<Image>();
            background.sprite = flat;
            background.color = new Color(0.16f, 0.1f, 0.06f, 0.95f);
            obj.AddComponent<LayoutElement>().preferredHeight = 40f;
            Button button = obj.AddComponent<Button>();
            button.targetGraphic = background;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = button.colors;
            colors.selectedColor = colors.normalColor;
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            button.colors = colors;
            button.onClick.AddListener(() =>
            {
                selectedId = id;
                selectedLabel = label;
                resultArea.gameObject.SetActive(false);
                OnAdd();
                searchField.SetTextWithoutNotify(string.Empty);
            });
            if (icon != null)
            {
                GameObject iconObject = new GameObject("Icon");
                iconObject.transform.SetParent(obj.transform, false);
                Image iconImage = iconObject.AddComponent<Image>();
                iconImage.sprite = icon;
                iconImage.raycastTarget = false;
                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                iconRect.anchorMin = new Vector2(0f, 0.5f);
                iconRect.anchorMax = new Vector2(0f, 0.5f);
                iconRect.anchoredPosition = new Vector2(24f, 0f);
                iconRect.sizeDelta = new Vector2(34f, 34f);
            }
            TMP_Text labelText = Body(MakeText(obj.transform, label, 22f, new Vector2(60f, 0f), new Vector2(300f, 36f), TextAlignmentOptions.MidlineLeft));
            RectTransform labelRect = labelText.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0.5f);
            labelRect.anchorMax = new Vector2(0f, 0.5f);
            labelRect.pivot = new Vector2(0f, 0.5f);
            // Left-pivoted at 46 so the text starts just right of the 34-wide icon centered at 24.
            labelRect.anchoredPosition = new Vector2(46f, 0f);
            // Group ids are recognized only by the prefix.
            if (id.StartsWith(ItemGroups.Prefix))
            {
                labelText.color = GroupColor;
                AddGroupBadge(obj.transform, new Vector2(1f, 0.5f), new Vector2(-8f, 0f));
            }
        }

        // Outlined tag in the gold accent so groups stand out from concrete items.
        private static void AddGroupBadge(Transform parent, Vector2 anchor, Vector2 offset)
        {
            GameObject obj = new GameObject("GroupBadge");
            obj.transform.SetParent(parent, false);
            Image image = obj.AddComponent<Image>();
            image.sprite = flat;
            image.color = new Color(0.04f, 0.025f, 0.015f, 1f);
            image.raycastTarget = false;
            // The outline draws a one-unit gold edge around the dark tag.
            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = new Color(0.62f, 0.4f, 0.15f, 1f);
            outline.effectDistance = new Vector2(1f, 1f);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.anchoredPosition = offset;
            rect.sizeDelta = new Vector2(64f, 22f);
            obj.AddComponent<LayoutElement>().ignoreLayout = true;
            TMP_Text tag = MakeText(obj.transform, "GROUP", 14f, Vector2.zero, Vector2.zero, TextAlignmentOptions.Center);
            tag.color = GroupColor;
            Stretch(tag.rectTransform);
        }

        /// <summary>
        /// Does nothing when nothing is selected, when the id is already present (exact string
        /// match), or when the list is full. New entries start with min and max 0, shown as empty
        /// fields.
        /// </summary>
        private static void OnAdd()
        {
            if (selectedId == null) return;
            foreach (FilterEntry entry in entries)
            {
                if (entry.Id == selectedId) return;
            }
            if (entries.Count >= MaxEntries) return;
            entries.Add(new FilterEntry { Id = selectedId });
            selectedId = null;
            selectedLabel = null;
            searchField.SetTextWithoutNotify(string.Empty);
            resultArea.gameObject.SetActive(false);
            RebuildCards();
        }

        /// <summary>
        /// Children are detached before Destroy for the same end-of-frame reason as the search
        /// rows; cards are then rebuilt in list order.
        /// </summary>
        private static void RebuildCards()
        {
            for (int i = cardArea.childCount - 1; i >= 0; i--)
            {
                Transform child = cardArea.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            emptyText.gameObject.SetActive(entries.Count == 0);
            foreach (FilterEntry entry in entries)
            {
                BuildCard(entry);
            }
        }

        /// <summary>
        /// Group cards take their label from the id minus the prefix; item cards resolve label and
        /// icon through Find and show the raw id if the prefab is unknown. Children are placed
        /// relative to the 176x160 cell center: icon at +32, name at -6, min and max rows at -38
        /// and -66.
        /// </summary>
        private static void BuildCard(FilterEntry entry)
        {
            bool isGroup = entry.Id.StartsWith(ItemGroups.Prefix);
            string label = isGroup ? entry.Id.Substring(ItemGroups.Prefix.Length) : entry.Id;
            Sprite icon = null;
            if (isGroup) icon = GroupIcon(label);
            else
            {
                ItemInfo info = Find(entry.Id);
                if (info != null) { label = info.Label; icon = info.Icon; }
            }

            GameObject obj = new GameObject("Card");
            obj.transform.SetParent(cardArea, false);
            Image background = obj.AddComponent<Image>();
            background.sprite = flat;
            background.color = new Color(0.1f, 0.065f, 0.04f, 0.92f);

            if (icon != null)
            {
                GameObject iconObject = new GameObject("Icon");
                iconObject.transform.SetParent(obj.transform, false);
                Image iconImage = iconObject.AddComponent<Image>();
                iconImage.sprite = icon;
                iconImage.raycastTarget = false;
                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                iconRect.anchoredPosition = new Vector2(0f, 32f);
                iconRect.sizeDelta = new Vector2(42f, 42f);
            }
            TMP_Text nameText = Body(MakeText(obj.transform, label, 18f, new Vector2(0f, -6f), new Vector2(166f, 26f), TextAlignmentOptions.Center));
            nameText.enableWordWrapping = false;
            // Long names stay on one line and end in an ellipsis instead of spilling past the
            // card.
            nameText.overflowMode = TextOverflowModes.Ellipsis;
            if (isGroup)
            {
                nameText.color = GroupColor;
                AddGroupBadge(obj.transform, new Vector2(0f, 1f), new Vector2(4f, -4f));
            }

            // Group cards get no count fields, so their min and max keep whatever value they were
            // read or pasted with.
            if (isGroup)
            {
                Body(MakeText(obj.transform, "Whole group", 17f, new Vector2(0f, -52f), new Vector2(166f, 24f), TextAlignmentOptions.Center));
            }
            else
            {
                Body(MakeText(obj.transform, "Min", 17f, new Vector2(-54f, -38f), new Vector2(50f, 24f), TextAlignmentOptions.MidlineLeft));
                TMP_InputField minField = MakeInput(obj.transform, "-", new Vector2(18f, -38f), new Vector2(90f, 24f), TMP_InputField.ContentType.IntegerNumber);
                // Zero is shown as an empty field so the "-" placeholder marks no limit.
                minField.SetTextWithoutNotify(entry.Min > 0 ? entry.Min.ToString() : string.Empty);
                // Writes straight into the captured entry, the same object held in entries, so no
                // rebuild is needed; it reaches the ZDO only on Apply.
                minField.onEndEdit.AddListener(value => entry.Min = ParseCount(value));
                Body(MakeText(obj.transform, "Max", 17f, new Vector2(-54f, -66f), new Vector2(50f, 24f), TextAlignmentOptions.MidlineLeft));
                TMP_InputField maxField = MakeInput(obj.transform, "-", new Vector2(18f, -66f), new Vector2(90f, 24f), TMP_InputField.ContentType.IntegerNumber);
                maxField.SetTextWithoutNotify(entry.Max > 0 ? entry.Max.ToString() : string.Empty);
                maxField.onEndEdit.AddListener(value => entry.Max = ParseCount(value));
            }

            GameObject removeObject = new GameObject("Remove");
            removeObject.transform.SetParent(obj.transform, false);
            Image removeImage = removeObject.AddComponent<Image>();
            removeImage.sprite = flat;
            removeImage.color = new Color(0.65f, 0.12f, 0.1f, 1f);
            RectTransform removeRect = removeObject.GetComponent<RectTransform>();
            removeRect.anchorMin = new Vector2(1f, 1f);
            removeRect.anchorMax = new Vector2(1f, 1f);
            removeRect.pivot = new Vector2(1f, 1f);
            removeRect.anchoredPosition = new Vector2(-4f, -4f);
            removeRect.sizeDelta = new Vector2(24f, 24f);
            Button removeButton = removeObject.AddComponent<Button>();
            removeButton.targetGraphic = removeImage;
            // Removes by reference, then redraws every card.
            removeButton.onClick.AddListener(() =>
            {
                entries.Remove(entry);
                RebuildCards();
            });
            MakeText(removeObject.transform, "X", 18f, Vector2.zero, new Vector2(24f, 24f), TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Empty, non-numeric, out-of-range, zero or negative input yields 0, meaning no limit;
        /// e.g. "-5" gives 0 and "12" gives 12.
        /// </summary>
        private static int ParseCount(string value)
        {
            int count;
            return int.TryParse(value, out count) && count > 0 ? count : 0;
        }
    }
}
