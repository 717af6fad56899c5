/*
 * Plugin entry point. Awake binds the settings, applies each Harmony patch class in the assembly
 * one at a time, and starts two repeating timers: one for conveyor moves, and one each second for
 * the pipe and machine server passes. ApplyConfig copies the settings into static fields of other
 * classes at start and again after any settings change. Once vanilla prefabs exist, AddLinkTool
 * builds the link tool item, its piece table and the pipe piece, then calls Conveyor.Register. The
 * patches at the end stop the pipe piece from being placed by the game and hide its ghost.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RalroNix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "TALVATRO.RalroNix";
        public const string PluginName = "RalroNix";
        public const string PluginVersion = "0.7.2";

        public const string LinkTableName = "_DRAROVIOLinkToolPieceTable";
        /// <summary>
        /// A fresh GUID on each run gives this load its own Harmony id, so UnpatchSelf removes only
        /// patches made under it.
        /// </summary>
        internal static readonly string HarmonyId = PluginGuid + "." + Guid.NewGuid().ToString("N");
        internal static BepInEx.Logging.ManualLogSource Log;
        public const string PipeToolName = "DRAROVIO_Pipe";
        public const string LinkToolName = "DRAROVIO_LinkTool";
        public const string CategoryName = "Automation";
        private Harmony harmony;

        /// <summary>
        /// The entries are bound once in BindSettings. The other classes read the values
        /// ApplyConfig copies out, not these entries.
        /// </summary>
        private static ConfigEntry<int> itemsPerMove;
        private static ConfigEntry<float> secondsBetween;
        private static ConfigEntry<bool> startOff;
        private static ConfigEntry<bool> railSnapping;
        private static ConfigEntry<float> railClearance;
        private static ConfigEntry<bool> autoResume;
        private static ConfigEntry<bool> serverCatchUp;
        private static ConfigEntry<float> windmillPower;
        private static ConfigEntry<float> maxPipeLength;
        private static ConfigEntry<bool> flowAnimation;
        private static ConfigEntry<bool> pipeHop;
        private static ConfigEntry<string> pipeHopKey;
        private static ConfigEntry<bool> adapterScreen;
        private static ConfigEntry<float> screenCycle;
        private static ConfigEntry<bool> spotLabels;
        private static ConfigEntry<float> pipeCleanupDelay;
        private static ConfigEntry<float> pipeRemovalDelay;
        private static ConfigEntry<float> conveyorStartDelay;
        private static ConfigEntry<float> catchUpInterval;

        private void BindSettings()
        {
            // Cfg is pointed at this plugin's config file before any Cfg.Bind call below uses it.
            Cfg.File = Config;

            itemsPerMove = Cfg.Bind("Conveyor Behaviour", "Items per slot per move", 1,
                new ConfigDescription("How many items a conveyor takes from each slot of the source box every time it runs. A box with one stack of wood moves one wood each time; a box with wood, stone and coal in three slots moves one of each.", new AcceptableValueRange<int>(1, 50)), true, false);
            // This interval is read only once, when Awake starts the repeating conveyor timer,
            // which is why ApplyConfig does not copy it.
            secondsBetween = Cfg.Bind("Conveyor Behaviour", "Seconds between moves", 2f,
                new ConfigDescription("How many seconds pass between conveyor moves. Needs a restart to change.", new AcceptableValueRange<float>(0.2f, 30f)), true, false);
            startOff = Cfg.Bind("Conveyor Behaviour", "New conveyors start off", true,
                "A newly placed conveyor stays switched off until you turn it on (tap E on it). Conveyors built before this option existed are not affected.", true, false);

            railSnapping = Cfg.Bind("Placement Snapping", "Rail snapping", true,
                "Hold Shift while placing a conveyor, splitter or combiner to snap it to the invisible vertical and horizontal rails of nearby pieces on the same surface.", false, false);
            railClearance = Cfg.Bind("Placement Snapping", "Rail extra clearance", 0.03f,
                new ConfigDescription("Extra space in meters kept between two pieces on the same rail, on top of the room already reserved for the pipes that leave and enter their ports.", new AcceptableValueRange<float>(0f, 2f)), false, false);
            autoResume = Cfg.Bind("Machine Automation", "Auto resume", true,
                "A furnace, blast furnace, eitr refinery or frigid kiln that switched itself off for lack of fuel switches itself on again when fuel is back in its fuel slot. A machine you switched off yourself stays off.", true, false);
            serverCatchUp = Cfg.Bind("Machine Automation", "Server catch-up", true,
                "On a server, work out what unloaded furnaces, kilns, the eitr refinery, spinning wheels, windmills, beehives, bird nests and sap extractors made while no player was nearby.", true, false);
            windmillPower = Cfg.Bind("Machine Automation", "Windmill power while away", 0.5f,
                new ConfigDescription("Average wind power (0 to 1) assumed for a windmill while no player is near. The real wind cannot be known, so 0.5 means half speed.", new AcceptableValueRange<float>(0f, 1f)), true, false);

            maxPipeLength = Cfg.Bind("Pipe Drawing", "Max pipe length", 50f,
                new ConfigDescription("Longest distance in meters between the two ends of a pipe.", new AcceptableValueRange<float>(5f, 200f)), true, false);
            flowAnimation = Cfg.Bind("Pipe Drawing", "Flow animation", true,
                "Show pulses travelling along pipes while the pipe tool is out.", false, false);
            pipeHop = Cfg.Bind("Pipe Drawing", "Pipe hop", true,
                "When drawing a pipe over another pipe, lift it over automatically.", false, false);
            pipeHopKey = Cfg.Bind("Pipe Drawing", "Pipe hop key", "Z",
                "Key that turns pipe hop on and off while the pipe tool is out.", false, false);

            adapterScreen = Cfg.Bind("Display", "Adapter screen", true,
                "Show the item icon and count on top of storage adapters.", false, false);
            screenCycle = Cfg.Bind("Display", "Screen cycle seconds", 2.5f,
                new ConfigDescription("How many seconds the adapter screen shows each item type when a box holds several.", new AcceptableValueRange<float>(1f, 10f)), false, false);
            spotLabels = Cfg.Bind("Display", "Spot labels", true,
                "Show the item name (Ore, Coal...) above a machine's input spots while the hammer or pipe tool is out and you look at them.", false, false);

            pipeCleanupDelay = Cfg.Bind("Advanced", "Pipe cleanup start delay", 4f,
                "Seconds after the world is ready before orphaned pipes are checked and removed. Raise it only if pipes are ever removed wrongly after a restart.", false, true);
            pipeRemovalDelay = Cfg.Bind("Advanced", "Pipe removal delay", 0.9f,
                "Seconds a pipe end must stay missing before the pipe is removed.", false, true);
            conveyorStartDelay = Cfg.Bind("Advanced", "Conveyor start delay", 2f,
                "Extra seconds after the pipes are repaired before conveyors start moving items.", false, true);
            catchUpInterval = Cfg.Bind("Advanced", "Catch-up interval", 30f,
                "Seconds between server catch-up passes.", false, true);

            // The first apply, with first set to true, is the only one that sets the hop toggle.
            ApplyConfig(true);
            // Any settings change re-runs the whole copy, not just the entry that changed.
            Config.SettingChanged += (sender, args) => ApplyConfig(false);
        }

        private static void ApplyConfig(bool first)
        {
            // The clamps repeat the ranges of the entries. The delays, which are bound without a
            // range, are only kept non-negative. For example, 0 items per move still becomes 1.
            ConveyorServer.ItemsPerSlot = Mathf.Max(1, itemsPerMove.Value);
            ConveyorSwitch.StartOff = startOff.Value;
            RailSnap.Enabled = railSnapping.Value;
            RailSnap.MinGap = Mathf.Clamp(railClearance.Value, 0f, 2f);
            MachineStorage.AutoResume = autoResume.Value;
            MachineServer.Enabled = serverCatchUp.Value;
            MachineServer.WindmillPower = Mathf.Clamp01(windmillPower.Value);
            PipeTool.MaxPipeLength = Mathf.Clamp(maxPipeLength.Value, 5f, 200f);
            PipeFlow.Enabled = flowAnimation.Value;
            AdapterScreen.Enabled = adapterScreen.Value;
            AdapterScreen.CycleSeconds = Mathf.Clamp(screenCycle.Value, 1f, 10f);
            SpotLabels.Enabled = spotLabels.Value;
            PipeServer.StartupDelay = Mathf.Max(0f, pipeCleanupDelay.Value);
            PipeServer.MissingGrace = Mathf.Max(0f, pipeRemovalDelay.Value);
            ConveyorServer.StartupDelay = Mathf.Max(0f, conveyorStartDelay.Value);
            // The catch-up interval is copied as it is, with no lower bound.
            MachineServer.Interval = catchUpInterval.Value;
            KeyCode hop;
            // Key names parse case-insensitively, and an unknown name falls back to Z. For
            // example, "x" gives KeyCode.X and "foo" gives KeyCode.Z.
            PipeTool.HopKey = Enum.TryParse(pipeHopKey.Value, true, out hop) ? hop : KeyCode.Z;
            // Hop on or off is taken from the config only at start, so later settings changes
            // leave the in-game value alone.
            if (first)
            {
                PipeTool.HopEnabled = pipeHop.Value;
            }
            // Costs.Refresh runs after every apply, including the first.
            Costs.Refresh();
        }

        internal static bool IsPipePiece(Piece piece)
        {
            // A prefix match is used because Unity gives instantiated copies a "(Clone)" suffix,
            // which an exact name check would miss.
            return piece != null && piece.gameObject.name.StartsWith(PipeToolName);
        }

        // Same folder as the plugin dll; the BepInEx plugin folder is only the fallback.
        internal static string AssetDirectory()
        {
            // Location is empty for an assembly loaded from bytes. In that case the folder named
            // after the plugin under BepInEx's plugin path is used.
            string location = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(location))
            {
                return System.IO.Path.GetDirectoryName(location);
            }
            return System.IO.Path.Combine(Paths.PluginPath, PluginName);
        }

        private void Awake()
        {
            Log = Logger;
            BindSettings();
            // The link tool is cloned from the vanilla Hammer, so it is built in this callback
            // once vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += AddLinkTool;
            harmony = new Harmony(HarmonyId);
            // Patching one class at a time lets a failing patch be logged and skipped, while the
            // remaining classes are still patched.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Patch failed: " + type.Name + ": " + ex.Message);
                }
            }
            // Both timers first fire after one second, and the conveyor interval is floored at 0.2
            // seconds.
            InvokeRepeating("ConveyorTick", 1f, Mathf.Max(0.2f, secondsBetween.Value));
            InvokeRepeating("ServerTick", 1f, 1f);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void ConveyorTick()
        {
            ConveyorServer.Tick();
        }

        private void ServerTick()
        {
            PipeServer.Tick();
            MachineServer.Tick();
        }

        private void AddLinkTool()
        {
            // Unsubscribing first means the tool is added only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddLinkTool;
            ItemConfig itemConfig = new ItemConfig();
            itemConfig.Name = "Link tool";
            itemConfig.Description = "Links storage boxes and machines together.";
            itemConfig.CraftingStation = CraftingStations.Workbench;
            // Each item:amount pair becomes a requirement with no per-level amount, and the last
            // argument marks it as recoverable.
            foreach (System.Collections.Generic.KeyValuePair<string, int> pair in Costs.Parse(Costs.Bind(LinkToolName, "Link tool", "Bronze:10,Wood:2", "craft the link tool").Value, "Bronze:10,Wood:2"))
            {
                itemConfig.AddRequirement(new RequirementConfig(pair.Key, pair.Value, 0, true));
            }
            // The item is a clone of the vanilla Hammer; it gets its own piece table just below.
            CustomItem toolItem = new CustomItem(LinkToolName, "Hammer", itemConfig);
            CustomPieceTable table = new CustomPieceTable(LinkTableName, new PieceTableConfig());
            PieceManager.Instance.AddPieceTable(table);
            // Pointing the item's build pieces at the new table makes it offer only the pieces
            // added to that table.
            toolItem.ItemDrop.m_itemData.m_shared.m_buildPieces = table.PieceTable;
            ItemManager.Instance.AddItem(toolItem);

            // Log every part of the tool model.
            foreach (Transform t in toolItem.ItemPrefab.GetComponentsInChildren<Transform>(true))
            {
                MeshFilter tmf = t.GetComponent<MeshFilter>();
                Renderer tr = t.GetComponent<Renderer>();
                Log.LogInfo("Tool prefab part " + t.name + " pos " + t.localPosition + " rot " + t.localEulerAngles + " scale " + t.localScale + (tmf != null && tmf.sharedMesh != null ? " mesh " + tmf.sharedMesh.name + " bounds " + tmf.sharedMesh.bounds : "") + (tr != null ? " renderer " + tr.GetType().Name : ""));
            }
            Color gray = new Color(0.30f, 0.30f, 0.32f);
            foreach (Renderer r in toolItem.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials creates per-renderer instances, so tinting them gray does not
                // touch the hammer's shared materials. Assigning the array back applies the tint.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m.HasProperty("_Color"))
                    {
                        m.color = gray;
                    }
                }
                r.materials = mats;
            }
            ToolModel.Apply(toolItem.ItemPrefab);

            Sprite toolIcon = null;
            Sprite[] toolIcons = toolItem.ItemDrop.m_itemData.m_shared.m_icons;
            if (toolIcons != null && toolIcons.Length > 0 && toolIcons[0] != null)
            {
                // The hammer's first icon is copied in gray. That copy is the fallback piece icon
                // and is also passed to Conveyor.Register.
                toolIcon = MakeGraySprite(toolIcons[0]);
                toolItem.ItemDrop.m_itemData.m_shared.m_icons = new Sprite[] { toolIcon };
            }

            Sprite pipeIcon = PipeTool.LoadToolIcon();
            if (pipeIcon != null)
            {
                // A loaded pipe icon replaces the gray icon on the item, but the gray one still
                // goes to Conveyor.Register.
                toolItem.ItemDrop.m_itemData.m_shared.m_icons = new Sprite[] { pipeIcon };
            }
            PieceConfig pc = new PieceConfig();
            pc.Name = "Pipe";
            pc.Description = "Links an output to an input.";
            pc.PieceTable = LinkTableName;
            pc.Icon = pipeIcon != null ? pipeIcon : toolIcon;
            // Jotunn builds this piece from an empty prefab, and the true argument asks it to add
            // a ZNetView.
            CustomPiece pipePiece = new CustomPiece(PipeToolName, true, pc);
            Piece pipePieceComponent = pipePiece.PiecePrefab.GetComponent<Piece>();
            if (pipePieceComponent != null)
            {
                // Turning off rotation keeps the rotate input from acting on the pipe piece.
                pipePieceComponent.m_canRotate = false;
            }
            PieceManager.Instance.AddPiece(pipePiece);
            Conveyor.Register(Config, toolIcon);
            Log.LogInfo("Link tool added");
        }

        private static Sprite MakeGraySprite(Sprite source)
        {
            Texture2D srcTex = source.texture;
            Rect rect = source.textureRect;
            // Blitting into a render texture lets the pixels be read back even when the icon
            // texture is not CPU-readable.
            RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0);
            Graphics.Blit(srcTex, rt);
            // ReadPixels reads from whichever render texture is active, so the active one is
            // swapped in here and the previous one restored after.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            // Only the sprite's own rectangle is copied, so an icon packed in an atlas gives a
            // texture of that icon alone.
            tex.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] pixels = tex.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                // Luma times 0.7 darkens the icon, and blue gets 5% more for a cool gray. For
                // example, pure white becomes (0.7, 0.7, 0.735), with its alpha kept.
                float gray = (pixels[i].r * 0.299f + pixels[i].g * 0.587f + pixels[i].b * 0.114f) * 0.7f;
                pixels[i] = new Color(gray, gray, gray * 1.05f, pixels[i].a);
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Keeping the source pixelsPerUnit gives the gray sprite the same size as the
            // original.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        }

        private void OnDestroy()
        {
            if (harmony != null)
            {
                // UnpatchSelf removes the patches made under this instance's Harmony id in Awake.
                harmony.UnpatchSelf();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class TryPlacePiecePatch
    {
        /// <summary>
        /// Returning false skips the game's placement for the pipe piece and reports that nothing
        /// was placed. Other pieces run the original method.
        /// </summary>
        private static bool Prefix(Piece piece, ref bool __result)
        {
            if (!Plugin.IsPipePiece(piece))
            {
                return true;
            }
            Plugin.Log.LogInfo("Pipe tool clicked");
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class UpdatePlacementGhostPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's ghost is changed, and only while a pipe piece is selected.
            if (__instance != Player.m_localPlayer || __instance.m_buildPieces == null)
            {
                return;
            }
            if (!Plugin.IsPipePiece(__instance.m_buildPieces.GetSelectedPiece()))
            {
                return;
            }
            // Forcing the status to Valid keeps the game from treating the pipe ghost as a blocked
            // placement.
            __instance.m_placementStatus = Player.PlacementStatus.Valid;
            if (__instance.m_placementMarkerInstance != null)
            {
                // The placement marker and every renderer of the ghost are hidden, so the pipe
                // piece leaves nothing on screen while selected.
                __instance.m_placementMarkerInstance.SetActive(false);
            }
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null)
            {
                return;
            }
            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                r.enabled = false;
            }
        }
    }
}
