/*
 * Times named sections of work, renders the build-menu icons for the conveyor pieces once, and on
 * a server runs the catch-up pass for smelter-style machines, beehives and sap collectors that no
 * peer has loaded. Tick is the entry point: once Ready holds and the interval has passed, it
 * refreshes WorldIndex and sends every indexed machine and hive through Safely, then CatchUp and a
 * per-type routine. Free must pass before any write; it takes server ownership of the ZDO. Each
 * routine turns stored ZDO timestamps into seconds owed, capped at one week, and runs whole cycles
 * into a 3x2 inventory read from and written back to the ZDO's item bytes. Shared static counters
 * feed a log heartbeat at most every five minutes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;


namespace RalroNix
{
    internal static class Perf
    {
        /// <summary>
        /// Running totals for one timing name; Count is never zero once a Stat exists, because End
        /// creates it and increments it in the same call.
        /// </summary>
        private sealed class Stat
        {
            public int Count;
            public double Total;
            public double Max;
        }

        /// <summary>
        /// Keyed by the caller's label, so repeated End calls with the same text accumulate into
        /// one entry until Report clears them.
        /// </summary>
        private static readonly Dictionary<string, Stat> stats = new Dictionary<string, Stat>();

        /// <summary>
        /// Returns a raw Stopwatch timestamp that must be handed back to End unchanged; it is not
        /// in milliseconds.
        /// </summary>
        internal static long Begin() => Stopwatch.GetTimestamp();

        internal static void End(string name, long start)
        {
            // Converts the tick difference to milliseconds using the stopwatch frequency, e.g.
            // 50,000 ticks at 10,000,000 per second gives 5 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            // The first End for a name creates its entry, so Report never divides by a zero count.
            if (!stats.TryGetValue(name, out Stat stat))
            {
                stat = new Stat();
                stats[name] = stat;
            }

            stat.Count++;
            stat.Total += ms;
            if (ms > stat.Max)
            {
                stat.Max = ms;
            }
        }

        /// <summary>
        /// Logs one line per name with the average and worst time, then clears everything, so each
        /// report covers only the time since the previous one.
        /// </summary>
        internal static void Report()
        {
            foreach (KeyValuePair<string, Stat> pair in stats)
            {
                Plugin.Log.LogInfo(
                    "Timing " + pair.Key + ": " + pair.Value.Count + " runs, average "
                    + (pair.Value.Total / pair.Value.Count).ToString("F2") + " ms, worst "
                    + pair.Value.Max.ToString("F2") + " ms");
            }

            stats.Clear();
        }
    }

    // Renders the icons the mod's pieces show in the build menu. Runs once, and not at all without
    // a graphics device.
    internal static class IconRenderer
    {
        /// <summary>
        /// The six pieces whose icons are rendered; Run walks them in this order and a failure on
        /// one does not stop the rest.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            Conveyor.PieceName, Conveyor.SplitterName, Conveyor.CombinerName,
            Conveyor.AdapterDualName, Conveyor.AdapterInName, Conveyor.AdapterOutName
        };

        /// <summary>
        /// Set before the first render is queued, so a later call does nothing even if some icons
        /// failed.
        /// </summary>
        private static bool done;

        internal static void Run(ZNetScene scene)
        {
            // Without a render manager or with a null graphics device there is nothing to draw on;
            // returning here leaves done false, so a later call can still try.
            if (done || RenderManager.Instance == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            done = true;
            foreach (string name in Names)
            {
                try
                {
                    Render(scene, name);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Icon for " + name + " failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the prefab, puts the piece's material on its meshes, then queues an
        /// asynchronous render whose callback stores the sprite as the piece's icon.
        /// </summary>
        private static void Render(ZNetScene scene, string name)
        {
            GameObject prefab = scene.GetPrefab(name);
            // A prefab without a Piece component has no icon field to fill, so it is skipped
            // without a warning.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            // PieceTextures names the material each piece is drawn with.
            Material material = PieceTextures.For(name);
            if (material != null)
            {
                // Includes inactive children, so meshes that are switched off on the prefab are
                // recoloured as well.
                foreach (MeshRenderer mesh in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mesh.sharedMaterial = material;
                }
            }

            // Icons are rendered at 128 by 128 pixels.
            RenderManager.RenderRequest request = new RenderManager.RenderRequest(prefab)
            {
                Width = 128,
                Height = 128
            };

            // The belt pieces are turned so the icon camera sees them from above.
            if (name == Conveyor.PieceName || name == Conveyor.SplitterName || name == Conveyor.CombinerName)
            {
                // Combined tilt shared by the three belt pieces; the plain belt gets an extra half
                // turn about two axes, the splitter and combiner a quarter turn in opposite
                // directions.
                Quaternion toTop = Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, 90f, 0f);
                if (name == Conveyor.PieceName)
                {
                    request.Rotation = Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(180f, 0f, 0f) * toTop;
                }
                else
                {
                    request.Rotation = Quaternion.Euler(0f, 0f, name == Conveyor.SplitterName ? -90f : 90f) * toTop;
                }
            }

            // The callback runs when the render manager finishes, after Render has returned; a
            // null sprite leaves the piece's existing icon untouched.
            RenderManager.Instance.EnqueueRender(request, delegate(Sprite sprite)
            {
                if (sprite == null)
                {
                    Plugin.Log.LogWarning("Icon for " + name + " could not be rendered");
                    return;
                }

                piece.m_icon = sprite;
                Plugin.Log.LogInfo("Icon rendered for " + name);
            });
        }
    }

    // Catches up smelters, beehives and sap collectors that no peer has loaded: the time since their
    // last update is paid from the prefab's own rates into the machine's slots, capped at one week.
    // Machines with a fire switch that run out of fuel are switched off and, if enabled, switched on
    // again once their fuel is back.
    internal static class MachineServer
    {
        /// <summary>
        /// Master switch checked first in Tick; when false no machine is touched.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Seconds between catch-up passes; Tick never uses less than 5 seconds.
        /// </summary>
        internal static float Interval = 30f;

        /// <summary>
        /// Factor applied to a windmill's owed seconds, so 0.5 turns 600 seconds of absence into
        /// 300 seconds of work.
        /// </summary>
        internal static float WindmillPower = 0.5f;

        /// <summary>
        /// Stable-hashed ZDO keys that a sap collector carries: the position and prefab name of the
        /// resource root it draws from.
        /// </summary>
        internal static readonly int RootPosKey = StringExtensionMethods.GetStableHashCode("drarovio_root_pos");
        internal static readonly int RootPrefabKey = StringExtensionMethods.GetStableHashCode("drarovio_root_prefab");

        internal static readonly string[] SmelterPrefabs =
        {
            "smelter",
            "blastfurnace",
            "charcoal_kiln",
            "eitrrefinery",
            "piece_spinningwheel",
            "piece_FrostKiln",
            "windmill"
        };

        internal static readonly string[] HivePrefabs =
        {
            "piece_beehive",
            "piece_birdnest",
            "piece_sapcollector"
        };

        /// <summary>
        /// Time.time values before which the next pass and the next heartbeat log may not run.
        /// </summary>
        private static float nextRun;
        private static float nextReport;
        /// <summary>
        /// Counters for the heartbeat; the skip counters are reset with each heartbeat line.
        /// </summary>
        private static int caughtUp;
        private static int skippedLoaded;
        private static int skippedOwned;
        /// <summary>
        /// Session id of the most recent peer whose active area caused a skip, shown in the
        /// heartbeat.
        /// </summary>
        private static long lastOwner;

        /// <summary>
        /// Reused between passes to avoid a new list each tick.
        /// </summary>
        private static readonly List<ZDO> buffer = new List<ZDO>();

        /// <summary>
        /// Time.time at which Ready first saw every system present; -1 means not ready, which
        /// restarts the start delay.
        /// </summary>
        private static float readySince = -1f;

        internal static void Tick()
        {
            if (!Enabled || !Ready() || Time.time < nextRun)
            {
                return;
            }

            // The next pass is scheduled before the work runs, so an exception in the pass does
            // not cause a retry on every frame.
            nextRun = Time.time + Mathf.Max(5f, Interval);
            long timer = Perf.Begin();
            try
            {
                float ageMinutes = TakeAgeRequest();

                WorldIndex.Refresh();

                // The pass iterates a copy of the index, so the loop is unaffected if the index
                // collection changes while machines are processed.
                buffer.Clear();
                buffer.AddRange(WorldIndex.Machines);
                foreach (ZDO zdo in buffer)
                {
                    // Machines take the smelter path, hives the beehive or sap collector path.
                    Safely(zdo, ageMinutes, true);
                }

                buffer.Clear();
                buffer.AddRange(WorldIndex.Hives);
                foreach (ZDO zdo in buffer)
                {
                    Safely(zdo, ageMinutes, false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Machine catch-up failed: " + e.Message);
            }

            Perf.End("machine catch-up: whole pass (10 world scans)", timer);
            // Heartbeat lines are only written when move logging is on, at most once every 300
            // seconds.
            if (ConveyorServer.LogMoves && Time.time >= nextReport)
            {
                nextReport = Time.time + 300f;
                Plugin.Log.LogInfo(
                    DateTime.Now.ToString("HH:mm:ss") + " Machine catch-up heartbeat: "
                    + caughtUp + " machines advanced, " + skippedOwned + " owned by a player (last owner "
                    + lastOwner + "), " + skippedLoaded + " with a live instance on the server");
                caughtUp = 0;
                skippedLoaded = 0;
                skippedOwned = 0;
            }
        }

        /// <summary>
        /// True only on the server once the network, ZDO manager, scene, zone system, object
        /// database and world generator all exist, pipe resolution is done and StartDelay seconds
        /// have passed since that first held.
        /// </summary>
        private static bool Ready()
        {
            // Any missing system resets readySince, so the 15 second wait starts over after it
            // comes back.
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null
                || ZoneSystem.instance == null || ObjectDB.instance == null
                || WorldGenerator.instance == null)
            {
                readySince = -1f;
                return false;
            }

            // On a hosted game the catch-up waits for the host's player.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer == null)
            {
                readySince = -1f;
                return false;
            }

            // Only the first ready call records the time; later calls measure against it.
            if (readySince < 0f)
            {
                readySince = Time.time;
            }

            // With StartDelay 15, the first pass can run at the earliest 15 seconds after every
            // check first passed.
            return PipeServer.Resolved && Time.time - readySince >= StartDelay;
        }

        private static float TakeAgeRequest()
        {
            return 0f;
        }

        /// <summary>
        /// Decides whether the server may work on this ZDO and, if so, makes the server its owner
        /// before any value is written; count controls whether skips feed the heartbeat counters.
        /// </summary>
        private static bool Free(ZDO zdo, bool count)
        {
            // Active peers get priority on their own machines. A live instance in the zone means the
            // engine is already paying the debt in real time, and the two must not stack.
            long owner = zdo.GetOwner();
            // A remote owner only blocks the server while the machine lies inside that peer's
            // active area; an owner of 0 or the server itself never blocks.
            bool ownerClaims = owner != 0L && owner != ZDOMan.GetSessionID()
                                && ZDOMan.instance.IsInPeerActiveArea(zdo.GetPosition(), owner);
            // A live instance on the server counts as loaded and blocks the catch-up just as an
            // active remote owner does.
            bool loaded = ZNetScene.instance.FindInstance(zdo.m_uid) != null;
            if (ownerClaims || loaded)
            {
                if (count)
                {
                    if (ownerClaims)
                    {
                        skippedOwned++;
                        lastOwner = owner;
                    }

                    if (loaded)
                    {
                        skippedLoaded++;
                    }
                }

                return false;
            }

            // Ownership moves to the server only after both checks pass.
            if (owner != ZDOMan.GetSessionID())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            return true;
        }

        /// <summary>
        /// Catches errors per machine, so one broken ZDO is reported and the pass moves on to the
        /// next one.
        /// </summary>
        private static void Safely(ZDO zdo, float ageMinutes, bool smelter)
        {
            try
            {
                CatchUp(zdo, ageMinutes, smelter);
            }
            catch (Exception e)
            {
                ConveyorServer.Report("Machine " + zdo.m_uid, e);
            }
        }

        /// <summary>
        /// Resolves the ZDO's prefab and routes it: on the smelter path only machines with a
        /// Smelter and a known MachineStorage kind are handled; otherwise a Beehive is tried before
        /// a SapCollector.
        /// </summary>
        private static void CatchUp(ZDO zdo, float ageMinutes, bool smelter)
        {
            if (!Free(zdo, true))
            {
                return;
            }

            // ZDOs whose prefab hash the scene does not know are left untouched.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return;
            }

            if (smelter)
            {
                Smelter machine = prefab.GetComponent<Smelter>();
                if (machine != null && MachineStorage.KindOf(machine) != null)
                {
                    CatchUpSmelter(zdo, machine, ageMinutes);
                }

                return;
            }

            // Searches children, inactive ones included, since the component need not sit on the
            // prefab root.
            Beehive hive = prefab.GetComponentInChildren<Beehive>(true);
            if (hive != null)
            {
                CatchUpHive(zdo, hive, ageMinutes);
                return;
            }

            SapCollector sap = prefab.GetComponentInChildren<SapCollector>(true);
            if (sap != null)
            {
                CatchUpSap(zdo, sap, ageMinutes);
            }
        }

        /// <summary>
        /// Looks up the ZDO of the named prefab within 3 units of the stored position.
        /// </summary>
        private static ZDO FindRoot(string name, Vector3 position)
        {
            return WorldIndex.Near(name, position, 3f);
        }

        private static void CatchUpSap(ZDO zdo, SapCollector sap, float ageMinutes)
        {
            // The root prefab name must have been stored on the collector; without it, an item to
            // spawn and a positive production time nothing is paid.
            string prefab = zdo.GetString(RootPrefabKey, string.Empty);
            if (prefab.Length == 0 || sap.m_spawnItem == null || sap.m_secPerUnit <= 0f)
            {
                return;
            }

            DateTime now = ZNet.instance.GetTime();
            long last = zdo.GetLong(ZDOVars.s_lastTime, 0L);
            // The first time a collector is seen it only gets a start time; nothing is paid until
            // a later pass.
            if (last == 0L)
            {
                zdo.Set(ZDOVars.s_lastTime, now.Ticks);
                return;
            }

            // Moves the last-update time back by the requested minutes, at 10,000,000 ticks per
            // second, so 2 minutes is 1,200,000,000 ticks.
            if (ageMinutes > 0f)
            {
                last -= (long)(ageMinutes * 60f * 10000000f);
                zdo.Set(ZDOVars.s_lastTime, last);
            }

            // Less than a second owed is left to accumulate; anything beyond 604,800 seconds is
            // cut to one week.
            double debtSeconds = (now - new DateTime(last)).TotalSeconds;
            if (debtSeconds < 1.0)
            {
                return;
            }

            if (debtSeconds > MaxElapsed)
            {
                debtSeconds = MaxElapsed;
            }

            // The root is resolved only after a debt exists; it must also pass Free, without
            // touching the skip counters, because the server writes to it too.
            Vector3 rootPos = zdo.GetVec3(RootPosKey, Vector3.zero);
            ZDO root = FindRoot(prefab, rootPos);
            if (root == null || !Free(root, false))
            {
                return;
            }

            GameObject rootPrefab = ZNetScene.instance.GetPrefab(root.GetPrefab());
            ResourceRoot resource = rootPrefab != null ? rootPrefab.GetComponentInChildren<ResourceRoot>(true) : null;
            if (resource == null)
            {
                return;
            }

            // Regrowth toward the cap first.
            float resourceLevel = root.GetFloat(ZDOVars.s_level, resource.m_maxLevel);
            // A root with no stored level or time counts as full and as updated now.
            long resourceTime = root.GetLong(ZDOVars.s_lastTime, now.Ticks);
            double growSeconds = Math.Max(0.0, (now - new DateTime(resourceTime)).TotalSeconds);
            // The root regrows for the time since its own last update, clamped to its maximum;
            // e.g. level 4, regen 0.01 per second, 600 seconds gives 10, unless the maximum is
            // lower.
            resourceLevel = Mathf.Clamp(
                (float)(resourceLevel + resource.m_regenPerSec * growSeconds),
                0f,
                resource.m_maxLevel);
            // Both clocks move to now before harvesting, so the debt is spent even when the
            // inventory cannot be read.
            zdo.Set(ZDOVars.s_lastTime, now.Ticks);
            root.Set(ZDOVars.s_lastTime, now.Ticks);

            caughtUp++;
            int store = zdo.GetInt(ZDOVars.s_level, 0);
            // Leftover seconds below one unit carry over in s_product: 30 stored plus 100 owed at
            // 60 seconds per unit gives 2 units and 10 seconds carried.
            double product = zdo.GetFloat(ZDOVars.s_product, 0f) + debtSeconds;
            int generated = (int)(product / sap.m_secPerUnit);
            zdo.Set(ZDOVars.s_product, (float)(product - generated * (double)sap.m_secPerUnit));

            // The root only gives what its level holds.
            int harvest = resourceLevel > 1f ? Mathf.Min(generated, (int)resourceLevel) : 0;
            int spilled = 0;
            int kept = 0;
            if (harvest > 0)
            {
                // Collector contents are treated as a 3 by 2 inventory; an unreadable one means
                // nothing is harvested.
                Inventory inventory = Load(zdo, 3, 2);
                if (inventory != null)
                {
                    // AddOutput returns how many did not fit, so harvest 5 with 3 placed leaves
                    // left 2 and spilled 3.
                    int left = MachineStorage.AddOutput(inventory, sap.m_spawnItem, harvest);
                    spilled = harvest - left;
                    if (spilled > 0)
                    {
                        Save(zdo, inventory);
                    }

                    // What did not fit in the slots goes into the engine's own level counter, up
                    // to the collector's maximum; anything beyond that is not harvested.
                    kept = Mathf.Min(left, Mathf.Max(0, sap.m_maxLevel - store));
                    if (kept > 0)
                    {
                        zdo.Set(ZDOVars.s_level, store + kept, false);
                    }
                }
            }

            // Only units that reached the slots or the counter are taken from the root's level.
            int harvested = spilled + kept;
            root.Set(ZDOVars.s_level, resourceLevel - harvested);

            if (ConveyorServer.LogMoves)
            {
                Plugin.Log.LogInfo(
                    DateTime.Now.ToString("HH:mm:ss") + " Machine " + zdo.m_uid + " ("
                    + sap.m_spawnItem.gameObject.name + ") caught up " + (int)debtSeconds + " s: " + generated
                    + " due, " + spilled + " into slots, " + kept + " kept in the game counter, root level "
                    + resourceLevel.ToString("F1") + " to " + (resourceLevel - harvested).ToString("F1"));
            }
        }

        /// <summary>
        /// Builds an empty inventory of the given size named after the ZDO id and fills it from the
        /// stored bytes; missing or empty bytes give an empty inventory.
        /// </summary>
        private static Inventory Load(ZDO zdo, int width, int height)
        {
            Inventory inventory = new Inventory(zdo.m_uid.ToString(), null, width, height);
            byte[] bytes = zdo.GetByteArray(ItemsKey, null);
            if (bytes == null || bytes.Length == 0)
            {
                return inventory;
            }

            // A read failure returns null; every caller then stops without calling Save, so
            // unreadable bytes are never overwritten.
            try
            {
                inventory.Load(new ZPackage(bytes));
                return inventory;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Machine catch-up could not read the contents of " + zdo.m_uid + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the whole inventory back under the same key Load reads.
        /// </summary>
        private static void Save(ZDO zdo, Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            zdo.Set(ItemsKey, package.GetArray());
        }

        private const string ItemsKey = "items";
        /// <summary>
        /// One week in seconds, 7 × 24 × 3600.
        /// </summary>
        private const float MaxElapsed = 604800f;
        /// <summary>
        /// Seconds Ready waits after every system is present before the first pass.
        /// </summary>
        private const float StartDelay = 15f;

        /// <summary>
        /// Turns the time since the stored start time into whole production cycles, each taking ore
        /// from an input slot and fuel from the fuel slot and adding one product, carrying a
        /// partial cycle in the bake timer and switching off a togglable machine that runs dry.
        /// </summary>
        private static void CatchUpSmelter(ZDO zdo, Smelter smelter, float ageMinutes)
        {
            MachineStorage.MachineKind kind = MachineStorage.KindOf(smelter);
            DateTime now = ZNet.instance.GetTime();
            // An unset start time is seeded with now, and the machine is paid from the next pass
            // on.
            long started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (started == 0L)
            {
                zdo.Set(ZDOVars.s_startTime, now.Ticks);
                return;
            }

            // The extra age only applies to a running machine; a switched-off one owes nothing for
            // it.
            if (ageMinutes > 0f && IsRunning(zdo, kind))
            {
                started -= (long)(ageMinutes * 60f * 10000000f);
                zdo.Set(ZDOVars.s_startTime, started);
            }

            // A machine resumed here gets its start time set to now, so the debt below is zero and
            // this pass ends; work is paid from the next pass.
            if (!IsRunning(zdo, kind) && TryResumeOffline(zdo, smelter, kind, now))
            {
                started = now.Ticks;
            }

            if (!IsRunning(zdo, kind))
            {
                return;
            }

            double debtSeconds = (now - new DateTime(started)).TotalSeconds;
            if (debtSeconds < 1.0)
            {
                return;
            }

            if (debtSeconds > MaxElapsed)
            {
                debtSeconds = MaxElapsed;
            }

            // Only machines whose Smelter has a windmill component get the reduced rate.
            if (smelter.m_windmill != null)
            {
                debtSeconds *= WindmillPower;
            }

            // A machine with no production time has nothing to pay; its clock is still reset so
            // the debt does not keep growing.
            float cycle = smelter.m_secPerProduct;
            if (cycle <= 0f)
            {
                zdo.Set(ZDOVars.s_startTime, now.Ticks);
                return;
            }

            // An unreadable inventory stops the pass before the clock is advanced, so the owed
            // time is kept for a later pass.
            Inventory inventory = Load(zdo, 3, 2);
            if (inventory == null)
            {
                return;
            }

            // Machines whose kind lists no inputs make their first conversion from time alone.
            bool fueled = kind.HasFuel;
            bool freeRecipe = kind.Inputs.Length == 0;
            int perFuel = Mathf.Max(1, smelter.m_fuelPerProduct);
            float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
            // The queued ore name is preferred only while the queue counter is above zero; it is
            // dropped after the first finished cycle.
            string preferred = zdo.GetInt(ZDOVars.s_queued, 0) > 0 ? zdo.GetString(ZDOVars.s_item0, string.Empty) : string.Empty;
            double remaining = debtSeconds;
            int done = 0;
            bool outOfFuel = false;

            // A cycle started this pass carries over as the bake timer, so no time is lost at
            // interval boundaries.
            while (remaining > 0.0 && done < 5000)
            {
                string ore = null;
                Smelter.ItemConversion conversion = null;
                if (freeRecipe)
                {
                    conversion = smelter.m_conversion.Count > 0 ? smelter.m_conversion[0] : null;
                }
                else
                {
                    // No usable ore means the machine idles and its partial cycle is dropped by
                    // resetting the timer.
                    ore = FindOre(inventory, smelter, kind, preferred);
                    if (ore == null)
                    {
                        timer = 0f;
                        break;
                    }

                    conversion = smelter.GetItemConversion(ore);
                }

                if (conversion == null || conversion.m_to == null)
                {
                    break;
                }

                // A cycle only starts if the fuel slot holds at least fuelPerProduct of the right
                // fuel, which is never less than 1.
                if (fueled && FuelAmount(inventory, smelter, kind) < perFuel)
                {
                    outOfFuel = true;
                    break;
                }

                // Time still needed to finish the current cycle; e.g. cycle 30, timer 10, 75
                // seconds owed: cycle one uses 20, cycle two 30, and the remaining 25 become the
                // new timer.
                double left = cycle - timer;

                // Partial cycle: the tail carries over, no product, no fuel, no ore spent.
                if (remaining < left)
                {
                    timer += (float)remaining;
                    remaining = 0.0;
                    break;
                }

                if (MachineStorage.AddOutput(inventory, conversion.m_to, 1) > 0)
                {
                    // No room: park here, later passes retry.
                    break;
                }

                // Ore and fuel are only spent after the product has fit into the output.
                remaining -= left;
                timer = 0f;
                if (ore != null)
                {
                    TakeOre(inventory, kind, ore);
                }

                if (fueled)
                {
                    TakeFuel(inventory, smelter, kind, perFuel);
                }

                // After one finished cycle any slot order is allowed again.
                preferred = string.Empty;
                done++;
            }

            if (outOfFuel && kind.Toggle)
            {
                // No fuel left and this machine has the fire switch: it goes out, and is marked to
                // light again once the fuel is back. The fuel count is cleared as well.
                zdo.Set(MachineStorage.OnKey, 0);
                zdo.Set(MachineStorage.ResumeKey, 1);
                zdo.Set(ZDOVars.s_fuel, 0f);
            }

            // The inventory is saved only when cycles finished, because a partial cycle changes
            // only the timer.
            if (done > 0)
            {
                zdo.Set(ZDOVars.s_queued, 0, false);
                zdo.Set(ZDOVars.s_item0, string.Empty);
                Save(zdo, inventory);
            }

            // The carried partial cycle is stored; the accumulated time value is set to zero.
            zdo.Set(ZDOVars.s_bakeTimer, timer);
            zdo.Set(ZDOVars.s_accTime, 0f);

            // Always advance the clock: the settled start time doubles as the "already caught up"
            // marker for a restart, so an empty machine must not wake up owed a whole lifetime.
            // Leftover seconds (no room, no ore) are forfeited now instead of on a later pass.
            zdo.Set(ZDOVars.s_startTime, now.Ticks);
            // Counted for every machine that reached this point, whether or not a cycle finished.
            caughtUp++;
            if (ConveyorServer.LogMoves && (done > 0 || outOfFuel))
            {
                Plugin.Log.LogInfo(
                    DateTime.Now.ToString("HH:mm:ss") + " Machine " + kind.Title + " " + zdo.m_uid + " caught up "
                    + (int)debtSeconds + " s: " + done + " cycles"
                    + (outOfFuel ? ", out of fuel, switched off" : string.Empty));
            }
        }

        // Switches a fueled machine back on that was switched off for lack of fuel, once its fuel
        // slot holds enough for a cycle again. Only machines carrying the resume marker are touched,
        // so a deliberate switch-off never restarts.
        private static bool TryResumeOffline(ZDO zdo, Smelter smelter, MachineStorage.MachineKind kind, DateTime now)
        {
            // Requires auto resume to be enabled and a machine kind with both a fire switch and
            // fuel, carrying the resume marker that the out-of-fuel branch sets.
            if (!MachineStorage.AutoResume || !kind.Toggle || !kind.HasFuel || zdo.GetInt(MachineStorage.ResumeKey, 0) == 0)
            {
                return false;
            }

            Inventory inventory = Load(zdo, 3, 2);
            // Needs at least one cycle's fuel, the same threshold the cycle loop checks.
            if (inventory == null || FuelAmount(inventory, smelter, kind) < Mathf.Max(1, smelter.m_fuelPerProduct))
            {
                return false;
            }

            zdo.Set(MachineStorage.OnKey, 1);
            zdo.Set(MachineStorage.ResumeKey, 0);

            // Clock starts now.
            zdo.Set(ZDOVars.s_startTime, now.Ticks);
            if (ConveyorServer.LogMoves)
            {
                Plugin.Log.LogInfo(
                    DateTime.Now.ToString("HH:mm:ss") + " Machine " + kind.Title + " " + zdo.m_uid + " restarted: fuel is back");
            }
            return true;
        }

        /// <summary>
        /// Machines without a fire switch always count as running; togglable ones only while the on
        /// key is non-zero.
        /// </summary>
        private static bool IsRunning(ZDO zdo, MachineStorage.MachineKind kind)
        {
            return !kind.Toggle || zdo.GetInt(MachineStorage.OnKey, 0) != 0;
        }

        /// <summary>
        /// Walks the input slots in kind order, skipping empty slots and items the smelter does not
        /// accept, and returns the preferred item at once if found, otherwise the first accepted
        /// name or null.
        /// </summary>
        private static string FindOre(Inventory inventory, Smelter smelter, MachineStorage.MachineKind kind, string preferred)
        {
            string first = null;
            foreach (Vector2i slot in kind.Inputs)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
                if (item == null || item.m_dropPrefab == null || !smelter.IsItemAllowed(item.m_dropPrefab.name))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(preferred) && item.m_dropPrefab.name == preferred)
                {
                    return preferred;
                }

                if (first == null)
                {
                    first = item.m_dropPrefab.name;
                }
            }

            return first;
        }

        /// <summary>
        /// Removes one unit from the first input slot holding that ore, the same slot order FindOre
        /// used.
        /// </summary>
        private static void TakeOre(Inventory inventory, MachineStorage.MachineKind kind, string ore)
        {
            foreach (Vector2i slot in kind.Inputs)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == ore)
                {
                    inventory.RemoveItem(item, 1);
                    return;
                }
            }
        }

        /// <summary>
        /// Counts the stack in the fuel slot only when its shared name matches the smelter's fuel
        /// item; anything else counts as 0.
        /// </summary>
        private static int FuelAmount(Inventory inventory, Smelter smelter, MachineStorage.MachineKind kind)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(kind.FuelSlot.x, kind.FuelSlot.y);
            return item != null && smelter.m_fuelItem != null && item.m_shared.m_name == smelter.m_fuelItem.m_itemData.m_shared.m_name
                ? item.m_stack
                : 0;
        }

        /// <summary>
        /// Removes at most what the slot holds; the loop calls this only after FuelAmount confirmed
        /// enough fuel of the right kind.
        /// </summary>
        private static void TakeFuel(Inventory inventory, Smelter smelter, MachineStorage.MachineKind kind, int amount)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(kind.FuelSlot.x, kind.FuelSlot.y);
            if (item != null)
            {
                inventory.RemoveItem(item, Mathf.Min(item.m_stack, amount));
            }
        }

        /// <summary>
        /// Pays a beehive or similar nest for time away: owed seconds become honey cycles, placed
        /// in the slots first, then in the engine's level counter, and anything beyond both is
        /// lost.
        /// </summary>
        private static void CatchUpHive(ZDO zdo, Beehive hive, float ageMinutes)
        {
            DateTime now = ZNet.instance.GetTime();
            long last = zdo.GetLong(ZDOVars.s_lastTime, 0L);
            // Like the other paths, the first sighting only records the time.
            if (last == 0L)
            {
                zdo.Set(ZDOVars.s_lastTime, now.Ticks);
                return;
            }

            if (ageMinutes > 0f)
            {
                last -= (long)(ageMinutes * 60f * 10000000f);
                zdo.Set(ZDOVars.s_lastTime, last);
            }

            double debtSeconds = (now - new DateTime(last)).TotalSeconds;
            if (debtSeconds < 1.0)
            {
                return;
            }

            if (debtSeconds > MaxElapsed)
            {
                debtSeconds = MaxElapsed;
            }

            // The clock moves to now before the biome check, so time spent in a biome the hive
            // does not accept is not owed later.
            zdo.Set(ZDOVars.s_lastTime, now.Ticks);

            caughtUp++;
            // The hive's biome flags are masked with the biome at the ZDO's position; no common
            // flag means no production.
            if ((WorldGenerator.instance.GetBiome(zdo.GetPosition()) & hive.m_biome) == 0
                || hive.m_secPerUnit <= 0f || hive.m_honeyItem == null)
            {
                return;
            }

            // Fractional seconds carry over: 50 stored plus 700 owed at 300 seconds per unit gives
            // 2 cycles and 150 carried.
            double product = zdo.GetFloat(ZDOVars.s_product, 0f) + debtSeconds;
            int cycles = (int)(product / hive.m_secPerUnit);
            float carry = (float)(product - (double)cycles * hive.m_secPerUnit);
            zdo.Set(ZDOVars.s_product, carry);
            if (cycles <= 0)
            {
                return;
            }

            Inventory inventory = Load(zdo, 3, 2);
            if (inventory == null)
            {
                return;
            }

            // Whatever does not fit into the slots comes back as left.
            int left = MachineStorage.AddOutput(inventory, hive.m_honeyItem, cycles);
            int moved = cycles - left;
            if (moved > 0)
            {
                Save(zdo, inventory);
            }

            // The engine's own counter keeps what still fits.
            int stored = zdo.GetInt(ZDOVars.s_level, 0);
            int room = Mathf.Max(0, hive.m_maxHoney - stored);
            // E.g. 5 made, 3 placed, 2 left, counter at 3 of max 4: room 1, so 1 is kept and 1
            // lost.
            int kept = Mathf.Min(left, room);
            if (kept > 0)
            {
                zdo.Set(ZDOVars.s_level, stored + kept, false);
            }

            if (ConveyorServer.LogMoves)
            {
                Plugin.Log.LogInfo(
                    DateTime.Now.ToString("HH:mm:ss") + " Machine " + zdo.m_uid + " ("
                    + hive.m_honeyItem.gameObject.name + ") caught up " + (int)debtSeconds + " s: " + cycles
                    + " made, " + moved + " into slots, " + kept + " kept in the game counter, "
                    + (left - kept) + " lost (full)");
            }
        }
    }
}
