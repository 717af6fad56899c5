/*
 * Moves items between storage boxes along pipes, running only on the server. Tick waits until the
 * world is ready, refreshes the world index, rebuilds the pipe graph only when the index version
 * changes, and then plans each conveyor against per-tick working copies of the boxes it reaches.
 * Planning walks the input pipe back through combiners and splitters to find sources and the
 * output pipe forward to find destinations, then hands out single items round-robin while
 * respecting filters and machine input roles. Each planned transfer runs as a give, then take,
 * then undo chain of requests, which go to the box owner as routed RPCs or are applied directly
 * when the server owns the box. Shared static state tracks busy conveyors, idle signatures, retry
 * penalties and blocked items, so idle or failing conveyors are not replanned needlessly.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace RalroNix
{
    // Conveyors take items out of the boxes their input pipe draws from and put them into
    // the boxes their output pipe leads to. Planning runs on the server. Only the peer that
    // owns a box may edit its inventory, so every change is sent to that owner through a
    // routed RPC, or applied directly when the server owns the box itself.
    internal static class ConveyorServer
    {
        /// <summary>
        /// The server sends the apply RPC to a box owner, and the owner answers with the result RPC
        /// carrying the request id and one amount per item. Register removes and re-adds both names
        /// by their stable hash.
        /// </summary>
        private const string RpcApply = "DRAROVIO_Apply";
        private const string RpcResult = "DRAROVIO_ApplyResult";
        /// <summary>
        /// These op codes travel in the apply package. Apply inserts only for OpGive and removes
        /// for the other codes, and OpUndo searches the whole inventory instead of only the
        /// extractable slots.
        /// </summary>
        private const int OpGive = 1;   // add items to the destination
        private const int OpTake = 2;   // remove items from the source
        private const int OpUndo = 3;   // take back from anywhere in the destination what a give put there

        /// <summary>
        /// Plan caps each lane at this many planned items and sizes the pass budget as lanes times
        /// this value.
        /// </summary>
        internal static int ItemsPerSlot = 1;  // items a conveyor moves from each stack per tick
        /// <summary>
        /// Ready waits this many seconds, counted from the first tick on which all world systems
        /// were present.
        /// </summary>
        internal static float StartupDelay = 2f;
        /// <summary>
        /// Seconds a routed request waits for its reply before Sweep completes it as timed out.
        /// </summary>
        private const float RequestTimeout = 6f;
        /// <summary>
        /// Seconds a conveyor stays busy while its transfers are in flight. After that, Process
        /// plans it again even without replies. This is also the minimum gap between diagnostic
        /// lines for one conveyor.
        /// </summary>
        private const float WorkTimeout = 20f;
        /// <summary>
        /// Recursion starts at depth 0 and stops once the depth exceeds 4, so at most five pipe
        /// levels are followed from a conveyor.
        /// </summary>
        private const int MaxDepth = 4;        // pipes passed through splitters, a loop guard
        private const string ItemsKey = "items"; // same key as Container writes
        /// <summary>
        /// Gates heartbeat, move, skip and diagnosis logging and the apply-failure warnings.
        /// Timeout and Failure warnings are logged regardless.
        /// </summary>
        internal static bool LogMoves;
        /// <summary>
        /// Time of the last heartbeat line. Heartbeats are at least 300 seconds apart.
        /// </summary>
        private static float lastBeat;
        /// <summary>
        /// Reused across ticks until the world index version, stored with it, changes.
        /// </summary>
        private static Graph cachedGraph;
        /// <summary>
        /// Counts the ticks that passed Ready. EvictBoxes acts on every 20th.
        /// </summary>
        private static int tickNumber;

        // A box is described by its prefab id only. It holds the inventory size the container
        // was built with and, for a smelter, the machine itself.
        private sealed class Kind
        {
            /// <summary>
            /// The grid size from the prefab. LoadInventory may replace it with a live container's
            /// size or widen it to fit stored positions.
            /// </summary>
            public int Width;
            public int Height;
            public Smelter Machine; // set for a smelter or a furnace
            /// <summary>
            /// Insert returns 0 for a producer, and only its output slots are ever extracted.
            /// </summary>
            public bool Producer;   // a beehive or a sap collector; nothing is put in
        }

        /// <summary>
        /// Describe builds a new Box on every call, so one conveyor can set Role on its own boxes
        /// without touching another conveyor's view. The Kind, however, is shared per prefab.
        /// </summary>
        private sealed class Box
        {
            public ZDO Zdo;
            public Kind Kind;
            /// <summary>
            /// CollectDestinations sets this from the adapter the pipe ends on, and Takes compares
            /// it with the item's fuel status.
            /// </summary>
            public int Role; // adapter input only: 0 any, 1 ore, 2 fuel
        }

        // ------------------------------------------------------------------ registration

        private static bool Takes(Box box, ItemDrop.ItemData item)
        {
            // Producers accept nothing, plain containers accept anything, and a machine must first
            // accept the item at all.
            if (box.Kind.Producer)
            {
                return false;
            }
            if (box.Kind.Machine == null)
            {
                return true; // Containers accept anything
            }
            if (!MachineStorage.Accepts(box.Kind.Machine, item))
            {
                return false;
            }
            // With a role set, fuel only goes to a fuel input and other items only to an ore
            // input. For example, a fuel item at an ore input gives IsFuel true but Role equal to
            // Fuel false, so the comparison fails.
            return box.Role == AdapterRole.Any || MachineStorage.IsFuel(box.Kind.Machine, item) == (box.Role == AdapterRole.Fuel);
        }

        /// <summary>
        /// Kind per prefab hash, filled lazily by Describe. Prefabs that are not readable boxes map
        /// to NoKind, so each is inspected only once.
        /// </summary>
        private static readonly Dictionary<int, Kind> kinds = new Dictionary<int, Kind>();
        /// <summary>
        /// Shared marker for prefabs outside the network. Describe compares against it by
        /// reference.
        /// </summary>
        private static readonly Kind NoKind = new Kind();
        /// <summary>
        /// Snapshot of the indexed conveyors taken at the start of each tick, and the list that
        /// Tick iterates.
        /// </summary>
        private static readonly List<ZDO> conveyorBuffer = new List<ZDO>();
        /// <summary>
        /// Per-conveyor counter, increased on each full planning pass. It shifts the first
        /// destination and lane so the same box is not always served first.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> rotation = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Conveyors with transfers in flight and the number still to finish. Process skips a
        /// conveyor while its entry exists and has not expired.
        /// </summary>
        private static readonly Dictionary<ZDOID, Work> busy = new Dictionary<ZDOID, Work>();
        /// <summary>
        /// Routed requests awaiting a reply, keyed by request id. OnResult removes an entry when
        /// the reply arrives, and Sweep removes it on timeout.
        /// </summary>
        private static readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Until this time a conveyor splits every transfer into single stacks, set after a
        /// multi-stack transfer failed.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> safeUntil = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Keyed by conveyor id, a bar and the item name. A singly refused item is skipped by
        /// planning until the stored time.
        /// </summary>
        private static readonly Dictionary<string, float> blockedUntil = new Dictionary<string, float>();
        /// <summary>
        /// Seeded from the current UTC ticks. Each routed request takes the next value as its id.
        /// </summary>
        private static long nextRequest = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Time at which all world systems were first seen together, or -1 while any is missing.
        /// </summary>
        private static float readySince = -1f;
        private static int cachedGraphVersion = -1;
        /// <summary>
        /// Signature of a conveyor's surroundings from its last pass that moved nothing. Plan
        /// returns early while the signature still matches.
        /// </summary>
        private static readonly Dictionary<ZDOID, ulong> idleSignature = new Dictionary<ZDOID, ulong>();
        /// <summary>
        /// After a failure, the idle shortcut is bypassed until this time, so the conveyor keeps
        /// retrying even if nothing around it changes.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> penaltyUntil = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Last loaded contents of each box, keyed by ZDO id and checked against its data revision.
        /// </summary>
        private static readonly Dictionary<ZDOID, CachedBox> boxCache = new Dictionary<ZDOID, CachedBox>();
        /// <summary>
        /// Causes already logged by Report. Once 200 are stored, new causes are no longer logged.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// Shared by Skip and by the nothing-moved log in Plan, so one conveyor writes at most one
        /// of the two per WorkTimeout.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> lastDiagnosis = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Prefab hashes compared against resolved pipe endpoints to recognize combiners and
        /// splitters.
        /// </summary>
        private static readonly int CombinerHash = Conveyor.CombinerName.GetStableHashCode();
        private static readonly int SplitterHash = Conveyor.SplitterName.GetStableHashCode();

        internal static void Register()
        {
            // Without the routed RPC system nothing can be registered, and conveyors stay inert
            // because Ready also requires it.
            if (ZRoutedRpc.instance == null)
            {
                Plugin.Log.LogWarning("Conveyor network not ready, conveyors will not move items");
                return;
            }
            try
            {
                // Removing any handlers under the same hashes first means a second call to
                // Register replaces them rather than adding a duplicate.
                ZRoutedRpc.instance.m_functions.Remove(RpcApply.GetStableHashCode());
                ZRoutedRpc.instance.m_functions.Remove(RpcResult.GetStableHashCode());
                ZRoutedRpc.instance.Register<ZPackage>(RpcApply, OnApply);
                ZRoutedRpc.instance.Register<ZPackage>(RpcResult, OnResult);
                Plugin.Log.LogInfo("Conveyor network registered");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Conveyor network register failed: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ driver

        private static bool Ready()
        {
            // Conveyors run only on the server with all managers present. Any missing manager
            // resets the startup timer.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null)
            {
                readySince = -1f;
                return false;
            }
            // A dedicated server has no local player and must still run the automation.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer == null)
            {
                readySince = -1f;
                return false;
            }
            // The delay is counted from the first tick on which the checks above passed. Any later
            // failed check restarts the count.
            if (readySince < 0f)
            {
                readySince = Time.time;
            }
            // For example, with StartupDelay 2 and all systems first present at time 10, conveyors
            // start on the first tick at or after 12, provided the pipes are resolved by then.
            return PipeServer.Resolved && Time.time - readySince >= StartupDelay;
        }

        internal static void Tick()
        {
            if (!Ready())
            {
                return;
            }
            long tickStart = Perf.Begin();
            // Expired requests are completed before planning, which can call Finish and release
            // conveyors that were waiting on them.
            Sweep();
            // A refresh can change the index Version, which triggers the graph rebuild below.
            WorldIndex.Refresh();
            tickNumber++;
            conveyorBuffer.Clear();
            conveyorBuffer.AddRange(WorldIndex.Conveyors);
            if (conveyorBuffer.Count == 0)
            {
                return; // nothing to do, stay silent
            }
            // Since lastBeat starts at 0, the first heartbeat appears once Time.time reaches 300.
            if (LogMoves && Time.time - lastBeat >= 300f)
            {
                lastBeat = Time.time;
                Plugin.Log.LogInfo(DateTime.Now.ToString("HH:mm:ss") + " Conveyor heartbeat: "
                    + conveyorBuffer.Count + " conveyors, " + ZNet.instance.GetNrOfPlayers() + " players");
                Perf.Report();
            }
            // The pipe network only changes when a pipe or a conveyor is placed or removed.
            Graph graph = cachedGraph;
            long graphStart = Perf.Begin();
            // Rebuilds when there is no graph yet or the index version moved. On an exception the
            // tick ends before planning, and the stored version is left unchanged, so the next
            // tick tries again.
            if (graph == null || cachedGraphVersion != WorldIndex.Version)
            {
                try
                {
                    graph = Graph.Build();
                }
                catch (Exception e)
                {
                    Report("Conveyor pipe graph", e);
                    return;
                }
                cachedGraph = graph;
                cachedGraphVersion = WorldIndex.Version;
                Perf.End("conveyor tick: pipe graph rebuild", graphStart);
            }
            long buildStart = Perf.Begin();
            // Each conveyor is planned and started independently. Their plans share the box cache
            // but not the working copies.
            foreach (ZDO conveyor in conveyorBuffer)
            {
                try
                {
                    Process(conveyor, graph);
                }
                catch (Exception e)
                {
                    // A conveyor whose planning threw is released so it is planned again next
                    // tick. Report logs each distinct cause once.
                    busy.Remove(conveyor.m_uid);
                    Report("Conveyor " + conveyor.m_uid, e);
                }
            }
            Perf.End("conveyor tick: plan and run all conveyors", buildStart);
            // Runs after planning so that boxes touched this tick keep their cache entries.
            EvictBoxes();
            Perf.End("conveyor tick: total", tickStart);
        }

        // A fresh copy of a box's contents to plan against. The box is only read again
        // when its data revision has changed.
        private static Inventory WorkingCopy(Box box)
        {
            ZDOID id = box.Zdo.m_uid;
            uint revision = box.Zdo.DataRevision;
            CachedBox cached;
            // A missing entry or a changed DataRevision reloads the box from its ZDO. A box that
            // cannot be read yields null and is not cached.
            if (!boxCache.TryGetValue(id, out cached) || cached.Revision != revision)
            {
                Inventory fresh = LoadInventory(box);
                if (fresh == null)
                {
                    return null;
                }
                cached = new CachedBox { Revision = revision, Master = fresh };
                boxCache[id] = cached;
            }
            // Touched keeps the entry alive. EvictBoxes drops entries untouched for more than 60
            // seconds.
            cached.Touched = Time.time;
            // The cached items are cloned into a fresh Inventory each tick. The clones are
            // locals and get collected at the end of the tick.
            Inventory copy = new Inventory(cached.Master.m_name, null, cached.Master.m_width, cached.Master.m_height);
            foreach (ItemDrop.ItemData item in cached.Master.GetAllItems())
            {
                ItemDrop.ItemData clone = item.Clone();
                // The grid position is copied so each clone sits in the same slot as in the box,
                // keeping machine output slots where Extractable looks for them.
                clone.m_gridPos = item.m_gridPos;
                copy.AddItem(clone, item.m_gridPos);
            }
            return copy;
        }

        private static void EvictBoxes()
        {
            // Runs only when the tick count is a multiple of 20, for example on ticks 20, 40 and
            // 60.
            if (boxCache.Count == 0 || tickNumber % 20 != 0)
            {
                return;
            }
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<ZDOID> stale = null;
            foreach (KeyValuePair<ZDOID, CachedBox> entry in boxCache)
            {
                if (Time.time - entry.Value.Touched > 60f)
                {
                    if (stale == null)
                    {
                        stale = new List<ZDOID>();
                    }
                    stale.Add(entry.Key);
                }
            }
            if (stale != null)
            {
                foreach (ZDOID key in stale)
                {
                    boxCache.Remove(key);
                }
            }
        }

        // Everything that can change what this conveyor would do: its own settings, the boxes
        // it reads or writes and the pipe network.
        private static ulong Signature(ZDO conveyor, List<Box> sources, List<Box> destinations)
        {
            // Each value is xored into the hash, which is then multiplied by a fixed constant, so
            // both the values and their order affect the result.
            ulong hash = 14695981039346656037UL;
            // Any change written to the conveyor's own data, such as its filter or switch, changes
            // its revision and so the signature.
            Mix(ref hash, conveyor.DataRevision);
            // Any pipe or conveyor placed or removed moves the index version.
            Mix(ref hash, (ulong)WorldIndex.Version);
            foreach (Box box in sources)
            {
                // Box identity and content revision together, so a swapped box or any content edit
                // gives a new signature.
                Mix(ref hash, (uint)box.Zdo.m_uid.GetHashCode());
                Mix(ref hash, box.Zdo.DataRevision);
            }
            // A fixed separator between the two lists, so a box listed as a source gives a
            // different hash than the same box listed as a destination.
            Mix(ref hash, 0xffff);
            foreach (Box box in destinations)
            {
                Mix(ref hash, (uint)box.Zdo.m_uid.GetHashCode());
                Mix(ref hash, box.Zdo.DataRevision);
                // A changed adapter role alters what a destination takes, so it is part of the
                // signature too.
                Mix(ref hash, (ulong)box.Role);
            }
            return hash;
        }

        private static void Mix(ref ulong hash, ulong value)
        {
            hash = (hash ^ value) * 1099511628211UL;
        }

        internal static void Report(string what, Exception e)
        {
            // Log once per cause, a broken conveyor must not write every tick.
            string signature = what + ": " + e.GetType().Name + ": " + e.Message;
            // A cause is identified by the label, exception type and message, so the same failure
            // on a different conveyor is logged separately.
            if (reported.Count < 200 && reported.Add(signature))
            {
                Plugin.Log.LogWarning(signature + "\n" + e.StackTrace);
            }
        }

        private static void Process(ZDO conveyor, Graph graph)
        {
            // A request that never came back must not keep the conveyor blocked.
            Work work;
            if (busy.TryGetValue(conveyor.m_uid, out work))
            {
                // Still within WorkTimeout, so the earlier transfers are left to finish.
                if (Time.time < work.Expires)
                {
                    return;
                }
                // The wait has expired, so the entry is dropped and the conveyor is planned again.
                busy.Remove(conveyor.m_uid);
            }
            // Plan returns null or an empty list when there is nothing to do, and Process then
            // leaves the busy state untouched.
            List<Transfer> transfers = Plan(conveyor, graph);
            if (transfers == null || transfers.Count == 0)
            {
                return;
            }
            // After a rejected delivery this conveyor works one stack at a time, so a single
            // bad combination cannot stop the rest of its stack from being sent.
            float safeTime;
            if (safeUntil.TryGetValue(conveyor.m_uid, out safeTime) && Time.time < safeTime)
            {
                transfers = Split(transfers);
            }
            // Count equals the number of transfers. Every reply chain in Run ends in exactly one
            // Finish, and the last call removes the entry.
            busy[conveyor.m_uid] = new Work { Count = transfers.Count, Expires = Time.time + WorkTimeout };
            foreach (Transfer transfer in transfers)
            {
                // Run completes at once when the server owns the boxes, calling Finish inside this
                // loop. This works because the busy entry is already in place.
                Run(conveyor.m_uid, transfer);
            }
        }

        private static List<Transfer> Split(List<Transfer> transfers)
        {
            // For example, one transfer carrying wood x3 and stone x2 becomes two transfers with
            // the same ends, one stack each, so a refusal ends only that stack's chain.
            List<Transfer> split = new List<Transfer>();
            foreach (Transfer transfer in transfers)
            {
                foreach (ItemDrop.ItemData item in transfer.Items)
                {
                    Transfer one = new Transfer { Source = transfer.Source, Destination = transfer.Destination };
                    one.Items.Add(item);
                    split.Add(one);
                }
            }
            return split;
        }

        private static bool Blocked(ZDOID conveyor, ItemDrop.ItemData item)
        {
            // Fast path for the usual case where nothing is blocked.
            if (blockedUntil.Count == 0)
            {
                return false;
            }
            float until;
            // Same key format as Failure writes. An expired entry is ignored but not removed.
            return blockedUntil.TryGetValue(conveyor.ToString() + "|" + item.m_shared.m_name, out until)
                && Time.time < until;
        }

        private static void Failure(ZDOID conveyor, Transfer transfer, string reason)
        {
            // Dropping the idle signature and setting a 125 second penalty makes Plan run for this
            // conveyor on later ticks, even when nothing around it changes.
            idleSignature.Remove(conveyor);
            penaltyUntil[conveyor] = Time.time + 125f;
            // Transfers with several stacks cannot tell which stack failed, so the conveyor
            // switches to single-stack transfers for 120 seconds, which Process applies through
            // Split.
            if (transfer.Items.Count > 1)
            {
                // Which stack was refused is not known, so go through the stack one by one.
                safeUntil[conveyor] = Time.time + 120f;
                Plugin.Log.LogWarning("Conveyor " + conveyor + ": move failed (" + reason + "), moving one stack at a time for 2 minutes");
                return;
            }
            // The item itself was refused: stop it blocking the whole conveyor, then try again.
            string name = transfer.Items[0].m_shared.m_name;
            // A single stack pins the refusal on one item name, which Blocked then reports for 60
            // seconds.
            blockedUntil[conveyor.ToString() + "|" + name] = Time.time + 60f;
            Plugin.Log.LogWarning("Conveyor " + conveyor + ": move of " + name + " failed (" + reason + "), skipping it for 60 seconds");
        }

        private static void Finish(ZDOID conveyor)
        {
            Work work;
            // The count is pre-decremented, so the entry goes when the last outstanding transfer
            // ends. Finish on a conveyor without an entry does nothing.
            if (busy.TryGetValue(conveyor, out work) && --work.Count <= 0)
            {
                busy.Remove(conveyor);
            }
        }

        private static void Sweep()
        {
            if (pending.Count == 0)
            {
                return;
            }
            // Ids are gathered first because completing a request inside the enumeration would
            // change the dictionary.
            List<long> expired = null;
            foreach (KeyValuePair<long, Pending> entry in pending)
            {
                if (Time.time > entry.Value.Expires)
                {
                    if (expired == null)
                    {
                        expired = new List<long>();
                    }
                    expired.Add(entry.Key);
                }
            }
            if (expired == null)
            {
                return;
            }
            foreach (long id in expired)
            {
                Pending request;
                // The entry is removed before its callback runs, so a reply arriving later finds
                // nothing in OnResult and is dropped.
                if (pending.TryGetValue(id, out request))
                {
                    pending.Remove(id);
                    Plugin.Log.LogWarning("Conveyor request " + id + " to " + request.Owner + " timed out");
                    // A timed-out reply has null Values, which the chains in Run treat as no
                    // answer and log accordingly.
                    request.Done(new Reply { TimedOut = true });
                }
            }
        }

        // ------------------------------------------------------------------ planning

        private static Kind KindOfPrefab(GameObject prefab)
        {
            // Null tells Describe not to cache anything, so that prefab hash is looked up again
            // the next time.
            if (prefab == null)
            {
                return null;
            }
            Smelter machine = prefab.GetComponent<Smelter>();
            if (machine != null)
            {
                // A smelter that MachineStorage can classify gets a 3 by 2 grid and the machine
                // reference. Other smelters become NoKind and stay outside the network.
                return MachineStorage.KindOf(machine) != null ? new Kind { Width = 3, Height = 2, Machine = machine } : NoKind;
            }
            // Beehives and sap collectors produce on their own and have nothing to put
            // anything into. The beehive component may sit on a child of the base prefab.
            if (prefab.GetComponentInChildren<Beehive>(true) != null
                || prefab.GetComponentInChildren<SapCollector>(true) != null)
            {
                // Producers also get a 3 by 2 grid, read only through their output slots.
                return new Kind { Width = 3, Height = 2, Producer = true };
            }
            Container container = prefab.GetComponent<Container>();
            // Any other prefab is a box only if it has a Container on its root, sized from that
            // component.
            return container != null ? new Kind { Width = container.m_width, Height = container.m_height } : NoKind;
        }

        // Only prefabs the mod can actually read become part of the network. Anything else
        // is remembered as NoKind and never appears here.
        private static Box Describe(ZDO zdo)
        {
            if (zdo == null)
            {
                return null;
            }
            // The cache is keyed by prefab hash, so every instance of one prefab shares a single
            // Kind.
            int prefab = zdo.GetPrefab();
            Kind kind;
            if (!kinds.TryGetValue(prefab, out kind))
            {
                // Only a resolved Kind is cached, whether a real one or NoKind.
                kind = KindOfPrefab(ZNetScene.instance.GetPrefab(prefab));
                if (kind == null)
                {
                    return null;
                }
                kinds[prefab] = kind;
            }
            // A new Box per call, with Role left at 0 for the caller to set.
            return kind != NoKind ? new Box { Zdo = zdo, Kind = kind } : null;
        }

        // Read the things actually inside a box. The size comes from the prefab, or from the
        // live object for a container. The items are loaded into a probe-sized inventory and
        // the size is widened to the stored grid positions.
        private const int ProbeWidth = 40;
        /// <summary>
        /// LoadInventory loads into an inventory at least this large, so stored items at positions
        /// beyond the prefab size still have a slot.
        /// </summary>
        private const int ProbeHeight = 30;

        private static Inventory LoadInventory(Box box)
        {
            int width = box.Kind.Width;
            int height = box.Kind.Height;
            // Only plain containers check the live object. Machines and producers keep their fixed
            // prefab size.
            if (box.Kind.Machine == null && !box.Kind.Producer && ZNetScene.instance != null)
            {
                // A live container may have a different size than its prefab.
                Container live = LiveContainer(box.Zdo.m_uid);
                Inventory liveInventory = live != null ? live.GetInventory() : null;
                if (liveInventory != null)
                {
                    width = liveInventory.GetWidth();
                    height = liveInventory.GetHeight();
                }
            }
            // For example, a 5 by 2 chest loads into a 40 by 30 inventory, and an item stored at
            // (6,1) then leaves the final size at 7 by 2.
            Inventory inventory = new Inventory(box.Zdo.m_uid.ToString(), null,
                Math.Max(width, ProbeWidth), Math.Max(height, ProbeHeight));
            byte[] bytes = box.Zdo.GetByteArray(ItemsKey);
            if (bytes == null || bytes.Length == 0)
            {
                // Older boxes wrote their contents as a base64 string under the same key.
                string text = box.Zdo.GetString(ItemsKey, string.Empty);
                if (!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        // An unreadable string is treated the same as no contents.
                        bytes = Convert.FromBase64String(text);
                    }
                    catch (FormatException)
                    {
                        bytes = null;
                    }
                }
            }
            // A box without stored contents is returned empty at its known size rather than null,
            // so it still takes part in planning.
            if (bytes == null || bytes.Length == 0)
            {
                inventory.m_width = width;
                inventory.m_height = height;
                return inventory;
            }
            try
            {
                inventory.Load(new ZPackage(bytes));
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // The final size covers the highest used position, so later Insert and Remove
                    // calls see every stored item.
                    width = Math.Max(width, item.m_gridPos.x + 1);
                    height = Math.Max(height, item.m_gridPos.y + 1);
                }
                inventory.m_width = width;
                inventory.m_height = height;
                return inventory;
            }
            catch (Exception e)
            {
                // Null leaves the box out of planning, and in Apply it makes the request fail.
                Plugin.Log.LogWarning("Conveyor could not read the contents of " + box.Zdo.m_uid + ": " + e.Message);
                return null;
            }
        }

        private static void SaveInventory(ZDO zdo, Inventory inventory)
        {
            // Writes the byte array form, which LoadInventory reads before falling back to the
            // string form.
            ZPackage package = new ZPackage();
            inventory.Save(package);
            zdo.Set(ItemsKey, package.GetArray());
        }

        // The container component of a live instance, for anything the game keeps dynamic.
        private static Container LiveContainer(ZDOID id)
        {
            // Null when the box has no instance in this scene. The component may sit on the root
            // or on a child.
            GameObject go = ZNetScene.instance.FindInstance(id);
            if (go == null)
            {
                return null;
            }
            Container container = go.GetComponent<Container>();
            return container != null ? container : go.GetComponentInChildren<Container>(true);
        }

        // What this box will give up: the output slots of a machine or a producer, or
        // everything in a container.
        private static List<ItemDrop.ItemData> Extractable(Box box, Inventory inventory)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            // Only the fixed output slots are offered, so a machine's input and fuel slots are
            // never drawn from here.
            if (box.Kind.Machine != null || box.Kind.Producer)
            {
                foreach (Vector2i slot in MachineStorage.OutputSlots)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
                return items;
            }
            // Returns a new list, so Remove can take items out of the inventory while iterating
            // it.
            items.AddRange(inventory.GetAllItems());
            return items;
        }

        // Put as much of a stack as the box will take. Returns how much went in, which
        // may be 0 on a machine that does not accept that item or on a full inventory.
        private static int Insert(Box box, Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            // Nothing goes into a producer, and a zero or negative amount inserts nothing.
            if (box.Kind.Producer || amount <= 0)
            {
                return 0;
            }
            if (box.Kind.Machine != null)
            {
                if (!Takes(box, item))
                {
                    return 0;
                }
                // On a false result, the amount counted is the offer minus what is left in the
                // clone. For example, 10 offered with 4 left counts as 6.
                ItemDrop.ItemData stack = item.Clone();
                stack.m_stack = amount;
                if (!MachineStorage.Deposit(inventory, box.Kind.Machine, stack))
                {
                    return amount - stack.m_stack;
                }
                return amount;
            }
            // Add the largest amount that still fits.
            for (int size = amount; size >= 1; size--)
            {
                if (inventory.CanAddItem(item, size))
                {
                    ItemDrop.ItemData stack = item.Clone();
                    stack.m_stack = size;
                    // If AddItem fails after CanAddItem allowed the size, nothing is counted as
                    // inserted.
                    if (!inventory.AddItem(stack))
                    {
                        return 0;
                    }
                    return size;
                }
            }
            return 0;
        }

        private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Different name, quality or variant never match.
            if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_variant != b.m_variant)
            {
                return false;
            }
            // Stackable items match on name, quality and variant alone, so stacks differing only
            // in crafter can merge and move together.
            if (a.m_shared.m_maxStackSize > 1)
            {
                return true; // the same item, otherwise two stacks can never move together
            }
            // Single items must also share the crafter, and their durability must differ by less
            // than 0.5.
            return a.m_crafterID == b.m_crafterID && Mathf.Abs(a.m_durability - b.m_durability) < 0.5f;
        }

        private static int Remove(Box box, Inventory inventory, ItemDrop.ItemData wanted, int amount, bool anywhere = false)
        {
            int taken = 0;
            // With anywhere set, a copy of the whole inventory is scanned, which undo uses to
            // reclaim items from any slot. Otherwise only Extractable is scanned. Both lists are
            // copies, so RemoveItem inside the loop does not disturb the enumeration.
            foreach (ItemDrop.ItemData item in anywhere ? new List<ItemDrop.ItemData>(inventory.GetAllItems()) : Extractable(box, inventory))
            {
                if (taken >= amount)
                {
                    break;
                }
                if (!Same(item, wanted))
                {
                    continue;
                }
                // Takes what is still owed from each matching stack. For example, wanting 5 from
                // stacks of 3 and 4 takes 3 and then 2.
                int remove = Mathf.Min(item.m_stack, amount - taken);
                if (remove <= 0)
                {
                    continue;
                }
                // Only successful removals count, so the result can be below the request.
                if (inventory.RemoveItem(item, remove))
                {
                    taken += remove;
                }
            }
            return taken;
        }

        private static int CountOf(Inventory inventory, ItemDrop.ItemData item)
        {
            // Counts by name only, across qualities and crafters. Allowed uses it for the Min and
            // Max limits.
            int count = 0;
            foreach (ItemDrop.ItemData entry in inventory.GetAllItems())
            {
                if (entry.m_shared.m_name == item.m_shared.m_name)
                {
                    count += entry.m_stack;
                }
            }
            return count;
        }

        private static bool Allowed(List<FilterEntry> filter, ItemDrop.ItemData item, Inventory from, Inventory to)
        {
            // An empty filter lets everything through.
            if (filter.Count == 0)
            {
                return true;
            }
            // A non-empty filter refuses items that have no drop prefab, since entries are
            // compared with the prefab name.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null)
            {
                return false;
            }
            FilterEntry specific = null;
            bool matched = false; // a group that includes the item
            ItemInfo info = null;
            // An exact prefab entry overrides the groups, which only decide when no exact entry
            // exists.
            foreach (FilterEntry entry in filter)
            {
                if (entry.Id == prefab)
                {
                    specific = entry;
                }
                else if (entry.Id.StartsWith(ItemGroups.Prefix))
                {
                    if (info == null)
                    {
                        // Created once per call, and only when a group entry needs it.
                        info = new ItemInfo { Prefab = prefab, Data = item };
                    }
                    if (ItemGroups.Matches(entry.Id.Substring(ItemGroups.Prefix.Length), info))
                    {
                        matched = true;
                    }
                }
            }
            if (specific == null)
            {
                return matched;
            }
            // Min keeps a reserve in the source. With Min 10, the item moves only while the source
            // holds more than 10 in total, so 11 passes and 10 stops.
            if (specific.Min > 0 && CountOf(from, item) <= specific.Min)
            {
                return false;
            }
            // Max caps the destination. With Max 20, the item moves only while the destination
            // holds fewer than 20. A value of zero disables either limit.
            if (specific.Max > 0 && CountOf(to, item) >= specific.Max)
            {
                return false;
            }
            return true;
        }

        // The boxes a pipe draws from. A combiner is followed through all of its inputs and
        // a splitter through its input, up to a depth limit.
        private static void CollectSources(Graph graph, Pipe pipe, List<Box> sources, int depth)
        {
            // A missing pipe or a depth past MaxDepth ends this branch, which stops loops through
            // splitters and combiners.
            if (pipe == null || depth > MaxDepth)
            {
                return;
            }
            // The object at the pipe's out end, after AdapterLink.Resolve, is where items come
            // from.
            ZDO zdo = AdapterLink.Resolve(ZDOMan.instance.GetZDO(pipe.OutId));
            if (zdo == null)
            {
                return;
            }
            if (zdo.GetPrefab() == CombinerHash)
            {
                // A combiner draws from all three of its input ports, 0 to 2.
                for (int i = 0; i < 3; i++)
                {
                    CollectSources(graph, graph.Into(pipe.OutId, i), sources, depth + 1);
                }
                return;
            }
            if (zdo.GetPrefab() == SplitterHash)
            {
                // A splitter is followed back only through its single input port 0.
                CollectSources(graph, graph.Into(pipe.OutId, 0), sources, depth + 1);
                return;
            }
            Box box = Describe(zdo);
            // Deduplicated by id, so a box reached by two paths forms one set of lanes.
            if (box != null && sources.Find(other => other.Zdo.m_uid.Equals(box.Zdo.m_uid)) == null)
            {
                sources.Add(box);
            }
        }

        // A conveyor fills the boxes its pipe leads to, including boxes behind a splitter.
        private static void CollectDestinations(Graph graph, Pipe pipe, List<Box> destinations, int depth)
        {
            if (pipe == null || depth > MaxDepth)
            {
                return;
            }
            // The unresolved endpoint is kept because the adapter's role is read from it, not from
            // the resolved box.
            ZDO leaf = ZDOMan.instance.GetZDO(pipe.InId);
            ZDO zdo = AdapterLink.Resolve(leaf);
            if (zdo == null)
            {
                return;
            }
            if (zdo.GetPrefab() == SplitterHash)
            {
                // A splitter feeds its output ports 1 to 3.
                for (int i = 1; i <= 3; i++)
                {
                    CollectDestinations(graph, graph.OutOf(pipe.InId, i), destinations, depth + 1);
                }
                return;
            }
            Box box = Describe(zdo);
            if (box == null)
            {
                return;
            }
            // The role is read from the adapter itself, and negative stored values become Any.
            box.Role = leaf != null && AdapterLink.IsAdapter(leaf) ? Mathf.Max(0, leaf.GetInt(AdapterRole.Key, AdapterRole.Any)) : AdapterRole.Any;
            Box existing = destinations.Find(other => other.Zdo.m_uid.Equals(box.Zdo.m_uid));
            if (existing == null)
            {
                destinations.Add(box);
            }
            else if (existing.Role != box.Role)
            {
                existing.Role = AdapterRole.Any; // one box served through different adapters takes anything
            }
        }

        // Each box gets one working copy per conveyor so that one item is not handed to
        // several destinations because they are planned from the same stale box.
        // Several boxes can feed one conveyor, which is what merges two lines into one.
        private static Inventory Simulated(Dictionary<ZDOID, Inventory> sim, Box box)
        {
            Inventory inventory;
            // One dictionary serves a whole planning pass, so a box listed as both a source and a
            // destination shares a single copy and sees every planned move.
            if (!sim.TryGetValue(box.Zdo.m_uid, out inventory))
            {
                inventory = WorkingCopy(box);
                // Unreadable boxes are not stored, and Plan removes them from its lists.
                if (inventory != null)
                {
                    sim[box.Zdo.m_uid] = inventory;
                }
            }
            return inventory;
        }

        private static void Record(List<Transfer> transfers, ZDOID source, ZDOID destination, ItemDrop.ItemData item)
        {
            Transfer move = null;
            // Transfers are grouped per source and destination pair, giving one request chain per
            // pair.
            foreach (Transfer entry in transfers)
            {
                if (entry.Source.Equals(source) && entry.Destination.Equals(destination))
                {
                    move = entry;
                    break;
                }
            }
            if (move == null)
            {
                move = new Transfer { Source = source, Destination = destination };
                transfers.Add(move);
            }
            foreach (ItemDrop.ItemData stack in move.Items)
            {
                // Each planned item adds one to a matching stack until that stack reaches its
                // maximum size, and then a new one-item stack begins. For example, 60 wood with a
                // stack size of 50 is recorded as 50 and 10.
                if (Same(stack, item) && stack.m_stack < stack.m_shared.m_maxStackSize)
                {
                    stack.m_stack++;
                    return;
                }
            }
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            move.Items.Add(copy);
        }

        // The pipes indexed by the object and side they enter and leave.
        private sealed class Graph
        {
            /// <summary>
            /// Both maps are keyed by object id and port index. A pipe is stored under its in end
            /// in one map and its out end in the other, and a later pipe on the same port replaces
            /// an earlier one.
            /// </summary>
            private readonly Dictionary<string, Pipe> into = new Dictionary<string, Pipe>();
            private readonly Dictionary<string, Pipe> outOf = new Dictionary<string, Pipe>();

            private static string Key(ZDOID id, int index)
            {
                return id.ToString() + "#" + index;
            }

            internal static Graph Build()
            {
                Graph graph = new Graph();
                foreach (ZDO zdo in WorldIndex.Pipes)
                {
                    byte[] bytes = zdo.GetByteArray(PipeLine.Key);
                    // Pipes with empty or unreadable data are left out of the graph.
                    Pipe pipe = bytes != null && bytes.Length != 0 ? PipeLine.Read(bytes) : null;
                    if (pipe != null)
                    {
                        graph.into[Key(pipe.InId, pipe.InIndex)] = pipe;
                        graph.outOf[Key(pipe.OutId, pipe.OutIndex)] = pipe;
                    }
                }
                return graph;
            }

            internal Pipe Into(ZDOID id, int index)
            {
                Pipe pipe;
                return into.TryGetValue(Key(id, index), out pipe) ? pipe : null;
            }

            internal Pipe OutOf(ZDOID id, int index)
            {
                Pipe pipe;
                return outOf.TryGetValue(Key(id, index), out pipe) ? pipe : null;
            }
        }

        private sealed class CachedBox
        {
            /// <summary>
            /// Compared with the box's DataRevision to decide whether Master is still valid.
            /// </summary>
            public uint Revision;
            public Inventory Master;
            public float Touched;
        }

        private sealed class Transfer
        {
            public ZDOID Source;
            public ZDOID Destination;
            /// <summary>
            /// One stack per entry, each no larger than its maximum stack size. Items are clones,
            /// never the boxes' own stacks.
            /// </summary>
            public List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        }

        private sealed class Work
        {
            /// <summary>
            /// Transfers still awaiting Finish, and the time at which Process stops waiting for
            /// them.
            /// </summary>
            public int Count;
            public float Expires;
        }

        private sealed class Lane
        {
            /// <summary>
            /// One stack in a source offered to destinations. Moved counts the items planned from
            /// it in this pass.
            /// </summary>
            public Box Box;
            public Inventory Inventory;
            public ItemDrop.ItemData Item;
            public int Moved;
        }

        private static List<Transfer> Plan(ZDO conveyor, Graph graph)
        {
            ZDOID id = conveyor.m_uid;
            if (!ConveyorSwitch.IsOn(conveyor))
            {
                return null; // a conveyor that is switched off does not move
            }
            // Port 0 is the conveyor's input and port 1 its output. Without both, the conveyor
            // only reports a status.
            Pipe inPipe = graph.Into(id, 0);
            Pipe outPipe = graph.OutOf(id, 1);
            if (inPipe == null || outPipe == null)
            {
                SetStatus(conveyor, inPipe == null ? ConveyorSwitch.StatusNoInputPipe : ConveyorSwitch.StatusNoOutputPipe);
                Skip(id, inPipe == null ? "no pipe on the input" : "no pipe on the output");
                return null;
            }
            List<Box> sources = new List<Box>();
            List<Box> destinations = new List<Box>();
            CollectSources(graph, inPipe, sources, 0);
            CollectDestinations(graph, outPipe, destinations, 0);
            int found = sources.Count;
            int reachable = destinations.Count;
            // Computed before unreadable boxes are dropped, so a box that becomes readable again
            // changes nothing here until its revision changes.
            ulong signature = Signature(conveyor, sources, destinations);
            // A conveyor that had nothing to do is not planned again until something around
            // it changes, unless a recent failure asked for retries.
            float penalty;
            ulong seen;
            // The idle shortcut applies only when no penalty is running and the stored signature
            // equals the current one.
            if (!(penaltyUntil.TryGetValue(id, out penalty) && Time.time < penalty)
                && idleSignature.TryGetValue(id, out seen)
                && seen == signature)
            {
                return null;
            }
            Dictionary<ZDOID, Inventory> sim = new Dictionary<ZDOID, Inventory>();
            // RemoveAll also loads each box into sim as a side effect, so every box left has a
            // working copy for the lookups below.
            sources.RemoveAll(box => Simulated(sim, box) == null);
            destinations.RemoveAll(box => Simulated(sim, box) == null);
            if (sources.Count == 0 || destinations.Count == 0)
            {
                SetStatus(conveyor, ConveyorSwitch.StatusNoBoxes);
                Skip(id, "sources found " + found + " readable " + sources.Count
                    + ", destinations found " + reachable + " readable " + destinations.Count);
                return null;
            }
            // One lane per extractable stack of each source.
            List<Lane> lanes = new List<Lane>();
            foreach (Box box in sources)
            {
                Inventory inv = sim[box.Zdo.m_uid];
                foreach (ItemDrop.ItemData item in Extractable(box, inv))
                {
                    lanes.Add(new Lane { Box = box, Inventory = inv, Item = item });
                }
            }
            if (lanes.Count == 0)
            {
                SetStatus(conveyor, ConveyorSwitch.StatusSourceEmpty);
                Skip(id, "the " + sources.Count + " source box(es) hold nothing it can take");
                // Storing the signature lets the conveyor sleep until something around it changes.
                idleSignature[id] = signature;
                return null;
            }

            // Starts at 0 for a new conveyor and is passed over here only by passes that reach
            // this point.
            int shift;
            rotation.TryGetValue(id, out shift);
            rotation[id] = shift + 1;
            List<FilterEntry> filter = ConveyorFilterWindow.Read(conveyor);
            List<Transfer> transfers = new List<Transfer>();
            int perTransfer = ItemsPerSlot;
            // The budget lets each lane move up to perTransfer items. For example, 3 lanes with
            // ItemsPerSlot 1 allow at most 3 items per pass.
            int remaining = lanes.Count * perTransfer;
            int step = 0;
            int idle = 0;
            // The loop stops after this many consecutive attempts without a move, which is one
            // full round over every destination and lane pair.
            int limit = destinations.Count * lanes.Count;
            while (remaining > 0 && idle < limit)
            {
                // The destination changes every step and the lane every destinations.Count steps.
                // With 2 destinations, 3 lanes and shift 1, steps 0 to 5 visit (d1,l1), (d0,l1),
                // (d1,l2), (d0,l2), (d1,l0), (d0,l0).
                Box destination = destinations[(shift + step) % destinations.Count];
                Lane lane = lanes[(shift + step / destinations.Count) % lanes.Count];
                step++;
                Inventory dest = sim[destination.Zdo.m_uid];
                // Move exactly one item: the lane may hold a full stack of a piled item,
                // but the conveyor must split stacks so several of the destinations can
                // take from the same source.
                if (lane.Moved >= perTransfer || lane.Box.Zdo.m_uid.Equals(destination.Zdo.m_uid)
                    || lane.Item.m_stack <= 0 || Blocked(id, lane.Item)
                    || !lane.Inventory.ContainsItem(lane.Item)
                    || !Allowed(filter, lane.Item, lane.Inventory, dest)
                    || Insert(destination, dest, lane.Item, 1) <= 0)
                {
                    // Any failed check counts as idle: the lane met its quota, the source equals
                    // the destination, the stack is used up or blocked, the item is gone from the
                    // copy, the filter refuses it, or the destination has no room. Insert is
                    // evaluated last, so it changes the destination copy only when the move will
                    // be recorded.
                    idle++;
                    continue;
                }
                Record(transfers, lane.Box.Zdo.m_uid, destination.Zdo.m_uid, lane.Item);
                // Taking the item out of the source copy keeps later steps of this pass from
                // planning it twice.
                lane.Inventory.RemoveItem(lane.Item, 1);
                lane.Moved++;
                remaining--;
                idle = 0; // something moved, another attempt may be worthwhile
            }

            if (LogMoves && transfers.Count == 0)
            {
                float stamp;
                if (!lastDiagnosis.TryGetValue(id, out stamp) || Time.time - stamp > WorkTimeout)
                {
                    lastDiagnosis[id] = Time.time;
                    Plugin.Log.LogInfo("Conveyor " + id + " moved nothing: " + Diagnose(lanes, destinations, sim, filter));
                }
            }
            // An empty plan stores the signature and sets a status chosen by WhyNothing, while a
            // non-empty plan clears the signature.
            if (transfers.Count == 0)
            {
                idleSignature[id] = signature;
                SetStatus(conveyor, WhyNothing(lanes, destinations, sim, filter));
            }
            else
            {
                idleSignature.Remove(id);
                SetStatus(conveyor, ConveyorSwitch.StatusMoving);
            }
            return transfers;
        }

        private static void SetStatus(ZDO conveyor, int status)
        {
            // Writing only on a change keeps the conveyor's DataRevision, which feeds Signature,
            // from moving while the status stays the same.
            if (conveyor.GetInt(ConveyorSwitch.StatusKey) != status)
            {
                conveyor.Set(ConveyorSwitch.StatusKey, status);
            }
        }

        // Why a conveyor with power has nothing to show for it.
        private static int WhyNothing(List<Lane> lanes, List<Box> destinations, Dictionary<ZDOID, Inventory> sim, List<FilterEntry> filter)
        {
            // The checks mirror Plan's loop except for the blocked and reserve-quota cases.
            bool refused = false;
            bool rejects = false;
            bool filtered = false;
            foreach (Lane lane in lanes)
            {
                foreach (Box destination in destinations)
                {
                    // Self pairs and empty stacks are ignored, as they are in Plan.
                    if (lane.Box.Zdo.m_uid.Equals(destination.Zdo.m_uid) || lane.Item.m_stack <= 0)
                    {
                        continue;
                    }
                    if (!Allowed(filter, lane.Item, lane.Inventory, sim[destination.Zdo.m_uid]))
                    {
                        filtered = true;
                    }
                    else if (destination.Kind.Producer || (destination.Kind.Machine != null && !Takes(destination, lane.Item)))
                    {
                        rejects = true;
                    }
                    else
                    {
                        refused = true; // accepted, but there was no room this time
                    }
                }
            }
            // Priority: a pair that only lacked room gives DestinationFull, then a machine or
            // producer refusing gives DestinationRejects, then a filter gives NoMatch, and
            // otherwise SourceEmpty.
            return refused ? ConveyorSwitch.StatusDestinationFull : rejects ? ConveyorSwitch.StatusDestinationRejects
                : filtered ? ConveyorSwitch.StatusNoMatch : ConveyorSwitch.StatusSourceEmpty;
        }

        // Logged at most every 20 seconds, so an idle conveyor still says why it does nothing.
        private static void Skip(ZDOID id, string reason)
        {
            if (!LogMoves)
            {
                return;
            }
            float stamp;
            // Shares its timestamp with the nothing-moved log in Plan, so the two together write
            // at most one line per conveyor in each WorkTimeout.
            if (lastDiagnosis.TryGetValue(id, out stamp) && Time.time - stamp <= WorkTimeout)
            {
                return;
            }
            lastDiagnosis[id] = Time.time;
            Plugin.Log.LogInfo("Conveyor " + id + " skipped: " + reason);
        }

        private static string Diagnose(List<Lane> lanes, List<Box> destinations,
            Dictionary<ZDOID, Inventory> sim, List<FilterEntry> filter)
        {
            // The checks follow the same order as WhyNothing, but each lane and destination pair
            // gets a reason.
            List<string> reasons = new List<string>();
            foreach (Lane lane in lanes)
            {
                string what = lane.Item.m_dropPrefab != null ? lane.Item.m_dropPrefab.name : "(no prefab) " + lane.Item.m_shared.m_name;
                foreach (Box destination in destinations)
                {
                    Inventory dest = sim[destination.Zdo.m_uid];
                    string why;
                    if (lane.Box.Zdo.m_uid.Equals(destination.Zdo.m_uid))
                    {
                        why = "same box";
                    }
                    else if (lane.Item.m_stack <= 0)
                    {
                        why = "empty stack";
                    }
                    else if (!Allowed(filter, lane.Item, lane.Inventory, dest))
                    {
                        why = "filter";
                    }
                    else if (destination.Kind.Producer)
                    {
                        why = "destination takes nothing";
                    }
                    else if (destination.Kind.Machine != null && !Takes(destination, lane.Item))
                    {
                        why = destination.Role == AdapterRole.Any ? "machine does not accept it"
                            : "this input only takes " + (destination.Role == AdapterRole.Fuel ? "fuel" : "ore");
                    }
                    else
                    {
                        why = "no room";
                    }
                    string line = what + " x" + lane.Item.m_stack + " -> " + why;
                    // Only distinct lines are kept, at most six, so a large network cannot flood
                    // the log.
                    if (!reasons.Contains(line) && reasons.Count < 6)
                    {
                        reasons.Add(line);
                    }
                }
            }
            return string.Join("; ", reasons.ToArray());
        }

        private static List<ItemDrop.ItemData> Scaled(List<ItemDrop.ItemData> items, int[] counts)
        {
            List<ItemDrop.ItemData> scaled = new List<ItemDrop.ItemData>();
            // Pairs items with counts by index. Counts of zero or less drop the item, and extra
            // entries on either side are ignored. For example, wood x5 and stone x3 with counts
            // [2, 0] give wood x2.
            for (int i = 0; i < items.Count && i < counts.Length; i++)
            {
                if (counts[i] > 0)
                {
                    ItemDrop.ItemData item = items[i].Clone();
                    item.m_stack = counts[i];
                    scaled.Add(item);
                }
            }
            return scaled;
        }

        private static string Summary(List<ItemDrop.ItemData> items)
        {
            List<string> parts = new List<string>();
            foreach (ItemDrop.ItemData item in items)
            {
                parts.Add(item.m_stack + " " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name));
            }
            return string.Join(", ", parts.ToArray());
        }

        // give, then take, then give back on a refusal or a missing reply. The source is
        // only reduced by what the destination reports as accepted.
        private static void Run(ZDOID conveyor, Transfer transfer)
        {
            // The destination is asked first, so the source only loses what the destination
            // reports as taken.
            Send(transfer.Destination, OpGive, transfer.Items, delegate (Reply give)
            {
                // Null Values means either a timeout or an error. Only an error reply is recorded
                // as a Failure.
                if (give.Values == null)
                {
                    if (give.TimedOut)
                    {
                        Plugin.Log.LogWarning("Conveyor " + conveyor + ": no answer from the destination "
                            + transfer.Destination + ", nothing was removed from the source");
                    }
                    else
                    {
                        if (LogMoves)
                        {
                            Plugin.Log.LogInfo("Conveyor " + conveyor + ": the destination " + transfer.Destination
                                + " could not take " + Summary(transfer.Items) + " (error reply)");
                        }
                        Failure(conveyor, transfer, "destination " + transfer.Destination + " error reply");
                    }
                    Finish(conveyor);
                    return;
                }
                // The accepted list only keeps items with a positive count, so the take request
                // covers exactly what went in.
                List<ItemDrop.ItemData> accepted = Scaled(transfer.Items, give.Values);
                // A destination that accepted nothing ends the chain without counting as a
                // failure.
                if (accepted.Count == 0)
                {
                    if (LogMoves)
                    {
                        Plugin.Log.LogInfo("Conveyor " + conveyor + ": the destination " + transfer.Destination
                            + " accepted none of " + Summary(transfer.Items));
                    }
                    Finish(conveyor);
                    return;
                }
                Send(transfer.Source, OpTake, accepted, delegate (Reply take)
                {
                    List<ItemDrop.ItemData> back;
                    if (take.Values != null)
                    {
                        // Refused holds what the destination got but the source did not give. For
                        // example, if 5 were accepted and the source gave 3, then 2 are taken
                        // back.
                        List<ItemDrop.ItemData> refused = new List<ItemDrop.ItemData>();
                        for (int i = 0; i < accepted.Count; i++)
                        {
                            int diff = accepted[i].m_stack - (i < take.Values.Length ? take.Values[i] : 0);
                            if (diff > 0)
                            {
                                ItemDrop.ItemData part = accepted[i].Clone();
                                part.m_stack = diff;
                                refused.Add(part);
                            }
                        }
                        back = refused;
                    }
                    else if (take.TimedOut)
                    {
                        Plugin.Log.LogWarning("Conveyor " + conveyor + ": no answer from the source "
                            + transfer.Source + ", items may now exist in both boxes: " + Summary(accepted));
                        back = new List<ItemDrop.ItemData>(); // cannot take them back either
                    }
                    else
                    {
                        if (LogMoves)
                        {
                            Plugin.Log.LogInfo("Conveyor " + conveyor + ": the source " + transfer.Source
                                + " could not give " + Summary(accepted) + " (error reply), giving it back");
                        }
                        Failure(conveyor, transfer, "source " + transfer.Source + " error reply");
                        // On an error reply from the source, everything the destination accepted
                        // is taken back.
                        back = accepted;
                    }
                    if (LogMoves && take.Values != null)
                    {
                        Plugin.Log.LogInfo(DateTime.Now.ToString("HH:mm:ss") + " Conveyor " + conveyor
                            + " moved " + Summary(accepted) + " from " + transfer.Source + " to " + transfer.Destination);
                    }
                    // Nothing to return, so the chain ends here.
                    if (back.Count == 0)
                    {
                        Finish(conveyor);
                        return;
                    }
                    // OpUndo removes from any slot of the destination, since a machine may have
                    // placed the items outside its output slots.
                    Send(transfer.Destination, OpUndo, back, delegate (Reply undo)
                    {
                        int kept = 0;
                        for (int i = 0; i < back.Count; i++)
                        {
                            // Kept counts what the undo could not remove. A null reply counts all
                            // of the returned items as kept.
                            kept += back[i].m_stack - (undo.Values != null && i < undo.Values.Length ? undo.Values[i] : 0);
                        }
                        if (kept > 0)
                        {
                            Plugin.Log.LogWarning("Conveyor " + conveyor + ": could not take back "
                                + Summary(back) + " from " + transfer.Destination);
                        }
                        Finish(conveyor);
                    });
                });
            });
        }

        private static byte[] SaveCargo(List<ItemDrop.ItemData> items)
        {
            // Format: the item count, then one byte array per item holding a saved one-slot
            // inventory. LoadCargo reads the same layout.
            ZPackage package = new ZPackage();
            package.Write(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                // Each item is saved alone in a 1 by 1 inventory at slot (0,0), so the game's own
                // inventory serialization carries it.
                Inventory one = new Inventory("cargo", null, 1, 1);
                // The clone is repositioned so the caller's item keeps its grid position.
                ItemDrop.ItemData item = items[i].Clone();
                Vector2i pos = new Vector2i(0, 0);
                item.m_gridPos = pos;
                one.AddItem(item, pos);
                ZPackage entry = new ZPackage();
                one.Save(entry);
                package.Write(entry.GetArray());
            }
            return package.GetArray();
        }

        private static List<ItemDrop.ItemData> LoadCargo(byte[] bytes)
        {
            try
            {
                ZPackage package = new ZPackage(bytes);
                int count = package.ReadInt();
                // Counts outside 1 to 256 are rejected. Send never builds an empty cargo, because
                // it returns early on an empty list.
                if (count < 1 || count > 256)
                {
                    return null;
                }
                List<ItemDrop.ItemData> loaded = new List<ItemDrop.ItemData>(count);
                for (int i = 0; i < count; i++)
                {
                    Inventory one = new Inventory("cargo", null, 1, 1);
                    one.Load(new ZPackage(package.ReadByteArray()));
                    List<ItemDrop.ItemData> items = one.GetAllItems();
                    // Each entry must load exactly one item, otherwise the whole cargo is
                    // rejected.
                    if (items.Count != 1)
                    {
                        Plugin.Log.LogWarning("Conveyor cargo entry " + i + " loaded " + items.Count + " items");
                        return null;
                    }
                    loaded.Add(items[0]);
                }
                return loaded;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Conveyor cargo could not be read: " + e.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------ routed RPC

        private sealed class Reply
        {
            /// <summary>
            /// Set only by Sweep, when a request expires without a reply.
            /// </summary>
            public bool TimedOut;
            public int[] Values; // null on error, otherwise how much of each item was done
        }

        private sealed class Pending
        {
            public Action<Reply> Done;
            public float Expires;
            /// <summary>
            /// Peer the request was sent to. OnResult accepts a reply only from this peer.
            /// </summary>
            public long Owner;
        }

        private static void Send(ZDOID id, int op, List<ItemDrop.ItemData> items, Action<Reply> done)
        {
            // A missing box or an empty list completes at once with an error reply: Values null
            // and not timed out.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || items.Count == 0)
            {
                done(new Reply());
                return;
            }
            long self = ZDOMan.GetSessionID();
            // An unowned box is claimed by the server, which then applies the request directly
            // below.
            if (!zdo.HasOwner())
            {
                zdo.SetOwner(self);
            }
            byte[] cargo = SaveCargo(items);
            long owner = zdo.GetOwner();
            // The direct path completes synchronously. An exception leaves Values null, which the
            // chain treats as an error.
            if (owner == self)
            {
                // The server owns the box itself, nothing to route.
                int[] direct = null;
                try
                {
                    direct = Apply(op, id, cargo);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Conveyor request failed: " + e.Message);
                }
                done(new Reply { Values = direct });
                return;
            }
            // Each routed request gets a fresh id, which the reply must echo back.
            long request = ++nextRequest;
            // Sweep completes the request as timed out once RequestTimeout passes without a reply.
            pending[request] = new Pending { Done = done, Expires = Time.time + RequestTimeout, Owner = owner };
            // Written in the order OnApply reads: request id, op, box id, then cargo.
            ZPackage package = new ZPackage();
            package.Write(request);
            package.Write(op);
            package.Write(id);
            package.Write(cargo);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcApply, package);
        }

        private static void OnApply(long sender, ZPackage pkg)
        {
            // Only the server of this world may ask for a transfer.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                // A request not sent by the server is dropped without any reply.
                Plugin.Log.LogWarning("Conveyor request ignored, it did not come from the server (sender " + sender + ")");
                return;
            }
            long request = pkg.ReadLong();
            int op = pkg.ReadInt();
            ZDOID id = pkg.ReadZDOID();
            byte[] cargo = pkg.ReadByteArray();
            // Stays null when Apply throws, and Apply itself returns null on any failed check.
            int[] done = null;
            try
            {
                done = Apply(op, id, cargo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Conveyor request failed: " + e.Message);
            }
            ZPackage reply = new ZPackage();
            reply.Write(request);
            // -1 marks an error. Otherwise the count is followed by one amount per cargo item.
            reply.Write(done == null ? -1 : done.Length);
            if (done != null)
            {
                foreach (int amount in done)
                {
                    reply.Write(amount);
                }
            }
            // The reply goes back to the sender, which the check above ensured is the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, reply);
        }

        private static void OnResult(long sender, ZPackage pkg)
        {
            // Replies are only counted on a server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Read in the order OnApply wrote: request id, then count.
            long request = pkg.ReadLong();
            int count = pkg.ReadInt();
            Pending waiting;
            // Unknown ids, requests already swept, and replies from a peer other than the
            // addressee are all dropped.
            if (!pending.TryGetValue(request, out waiting) || waiting.Owner != sender)
            {
                return;
            }
            pending.Remove(request);
            Reply reply = new Reply();
            // A count of -1 leaves Values null, which Run reads as an error reply.
            if (count >= 0)
            {
                reply.Values = new int[count];
                for (int i = 0; i < count; i++)
                {
                    reply.Values[i] = pkg.ReadInt();
                }
            }
            waiting.Done(reply);
        }

        // A test stack of the given size, quality and crafter.
        private static ItemDrop.ItemData Sample(GameObject prefab, ItemDrop.ItemData template, int stack, int quality,
            long crafter)
        {
            // The template is cloned, the stack is at least 1, and the quality is clamped between
            // 1 and the item's maximum quality.
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Max(1, stack);
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, template.m_shared.m_maxQuality));
            item.m_crafterID = crafter;
            // Crafter 0 goes with an empty crafter name.
            item.m_crafterName = crafter == 0 ? string.Empty : "tester";
            return item;
        }

        // Runs every item in the database through the cargo encoding and the insert and
        // remove paths, using in-memory boxes only; nothing is created in the game.
        internal static string SelfTest()
        {
            if (ObjectDB.instance == null)
            {
                return "Self-test: the item database is not ready";
            }
            // An 8 by 4 plain container with no ZDO. The insert and remove paths for a plain
            // container do not read Box.Zdo.
            Box box = new Box { Zdo = null, Kind = new Kind { Width = 8, Height = 4 } };
            int items = 0;
            List<string> failures = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Database entries without an ItemDrop, item data, shared data or a name are
                // skipped and not counted.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null
                    || string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                {
                    continue;
                }
                items++;
                string failure;
                try
                {
                    // An exception in one item is recorded as that item's failure, and the loop
                    // continues.
                    failure = TestItem(box, prefab, drop.m_itemData);
                }
                catch (Exception e)
                {
                    failure = "exception " + e.Message;
                }
                if (failure != null)
                {
                    failures.Add(prefab.name + ": " + failure);
                }
            }
            foreach (string failure in failures)
            {
                Plugin.Log.LogWarning("Self-test " + failure);
            }
            // For example, "Self-test: 400 items, 2 problems, first: ..." with every problem also
            // in the log.
            return "Self-test: " + items + " items, " + failures.Count + " problems"
                + (failures.Count > 0 ? ", first: " + failures[0] + " (all in the log)" : string.Empty);
        }

        private static string TestItem(Box box, GameObject prefab, ItemDrop.ItemData template)
        {
            // For example, a stack size of 50 gives half 25. A stack size of 1 gives half 1, and
            // Sample raises the second stack of case 1 from 0 to 1.
            int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
            int half = Mathf.Max(1, max / 2);
            // Different stack sizes, a higher quality, and stacks from different crafters:
            // those must stay apart all the way through.
            List<List<ItemDrop.ItemData>> cases = new List<List<ItemDrop.ItemData>>
            {
                new List<ItemDrop.ItemData> { Sample(prefab, template, max, 1, 0) },
                new List<ItemDrop.ItemData> { Sample(prefab, template, half, 1, 0), Sample(prefab, template, max - half, 2, 7) },
                new List<ItemDrop.ItemData> { Sample(prefab, template, 1, 1, 0), Sample(prefab, template, max, 1, 0), Sample(prefab, template, 1, 2, 5) }
            };
            // Case 0 is one full stack. Case 1 splits the maximum into two stacks that differ in
            // quality and crafter. Case 2 mixes a single item, a full stack and a higher-quality
            // single. Only the first failing case is reported.
            for (int c = 0; c < cases.Count; c++)
            {
                string failure = TestCase(box, cases[c]);
                if (failure != null)
                {
                    return "case " + c + ": " + failure;
                }
            }
            return null;
        }

        private static string TestCase(Box box, List<ItemDrop.ItemData> entries)
        {
            // Round trip through the same encoding the RPCs use.
            List<ItemDrop.ItemData> cargo = LoadCargo(SaveCargo(entries));
            if (cargo == null)
            {
                return "cargo could not be read back";
            }
            if (cargo.Count != entries.Count)
            {
                return "cargo had " + entries.Count + " entries and came back with " + cargo.Count;
            }
            int wanted = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                // Stack size and name must survive the round trip unchanged.
                if (cargo[i].m_stack != entries[i].m_stack || cargo[i].m_shared.m_name != entries[i].m_shared.m_name)
                {
                    return "entry " + i + " changed from " + entries[i].m_stack + " to " + cargo[i].m_stack;
                }
                wanted += cargo[i].m_stack;
            }
            // A fresh 8 by 4 inventory with 32 slots, enough for every case at once.
            Inventory destination = new Inventory("selftest", null, 8, 4);
            int accepted = 0;
            foreach (ItemDrop.ItemData item in cargo)
            {
                accepted += Insert(box, destination, item, item.m_stack);
            }
            if (accepted != wanted)
            {
                return "destination accepted " + accepted + " of " + wanted;
            }
            // The source is filled with clones of the originals, and AddItem may merge stacks that
            // Same treats as equal.
            Inventory source = new Inventory("selftest", null, 8, 4);
            foreach (ItemDrop.ItemData item in entries)
            {
                source.AddItem(item.Clone());
            }
            int taken = 0;
            foreach (ItemDrop.ItemData item in cargo)
            {
                // Removal uses the container path, where Extractable is the whole inventory, so
                // the decoded items must match the stored ones under Same.
                taken += Remove(box, source, item, item.m_stack);
            }
            return taken == wanted ? null : "source gave " + taken + " of " + wanted;
        }

        private static int[] ApplyFailed(ZDOID id, string reason)
        {
            // Returns null, which becomes an error reply. The reason is only logged when LogMoves
            // is set.
            if (LogMoves)
            {
                Plugin.Log.LogWarning("Conveyor apply on " + id + " failed: " + reason);
            }
            return null;
        }

        private static int[] Apply(int op, ZDOID id, byte[] cargoBytes)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return ApplyFailed(id, "world not ready");
            }
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
            {
                return ApplyFailed(id, "box no longer exists");
            }
            // Only the owner edits a box. The server claimed unowned boxes in Send, but ownership
            // can move while a request is in flight.
            if (!zdo.IsOwner())
            {
                return ApplyFailed(id, "not the owner of the box (owner " + zdo.GetOwner() + ", me " + ZDOMan.GetSessionID() + ")");
            }
            // The box is described before the cargo is checked, and either one failing aborts the
            // request.
            Box box = Describe(zdo);
            List<ItemDrop.ItemData> cargo = LoadCargo(cargoBytes);
            if (box == null)
            {
                return ApplyFailed(id, "box type not recognized");
            }
            if (cargo == null)
            {
                return ApplyFailed(id, "cargo could not be read");
            }
            // A live container edits itself and saves the ZDO. Anything else is read and
            // written back, but only after real work.
            Container live = LiveContainer(id);
            // A live container's own inventory is edited directly, while any other box is loaded
            // from its ZDO.
            Inventory inventory = live != null ? live.GetInventory() : LoadInventory(box);
            if (inventory == null)
            {
                return ApplyFailed(id, "box contents could not be read");
            }
            int[] done = new int[cargo.Count];
            bool changed = false;
            for (int i = 0; i < cargo.Count; i++)
            {
                // OpGive inserts each whole stack, OpTake removes from the extractable slots, and
                // OpUndo removes from anywhere.
                done[i] = op == OpGive
                    ? Insert(box, inventory, cargo[i], cargo[i].m_stack)
                    : Remove(box, inventory, cargo[i], cargo[i].m_stack, op == OpUndo);
                changed |= done[i] > 0;
            }
            // Written back only when something changed and no live container handled it, which
            // leaves the ZDO revision alone after an attempt that did nothing.
            if (changed && live == null)
            {
                SaveInventory(zdo, inventory);
            }
            // One amount per cargo item, in cargo order, matching the indexes that Run expects.
            return done;
        }
    }
}
