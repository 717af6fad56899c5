/*
 * Creates and registers a networked pipe prefab, stores each pipe as a byte array on its ZDO, and
 * rebuilds it on load. PipeLine.Create instantiates the prefab, writes the bytes under Key and
 * builds the mesh. When a saved pipe loads, Awake reads the bytes, re-links its ends through
 * PipeRef and builds the same way. Refresh then polls the ZDO every 3 seconds for changed end
 * links or colour. On the server, PipeServer.Tick checks adapters first, then every pipe, and
 * rewrites stale ids or destroys ZDOs whose ends stay gone.
 */
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RalroNix {
    internal static class PipePrefab {
        /// <summary>
        /// The stable hash of this name is the key written into ZNetScene's named prefab table
        /// below.
        /// </summary>
        internal const string Name = "DRAROVIO_PipeLine";
        private static GameObject container, prefab;

        /// <summary>
        /// Built once and cached. The inactive parent keeps the template itself from running Awake.
        /// The template object stays active, so its clones, which Instantiate creates without a
        /// parent, are active. DontDestroyOnLoad keeps the template alive across scene loads.
        /// </summary>
        internal static GameObject Get() {
            if (prefab != null) return prefab;

            container = new GameObject("DRAROVIO_PrefabContainer");
            container.SetActive(false);
            Object.DontDestroyOnLoad(container);

            prefab = new GameObject(Name);
            prefab.transform.SetParent(container.transform, false);
            var view = prefab.AddComponent<ZNetView>();
            // A persistent view makes the pipe's ZDO part of the saved world.
            view.m_persistent  = true;
            view.m_distant     = false;
            prefab.AddComponent<PipeLine>();
            return prefab;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class PipeRegisterPatch {
        /// <summary>
        /// The prefab is added to the list only if absent, and the hash entry is written through
        /// the dictionary indexer, which overwrites any earlier entry. A second Awake therefore
        /// registers nothing twice.
        /// </summary>
        internal static void Postfix(ZNetScene __instance) {
            IconRenderer.Run(__instance);
            ToolModel.Refresh();
            var prefab = PipePrefab.Get();
            if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            var named = HarmonyLib.Traverse.Create(__instance).Field("m_namedPrefabs")
                .GetValue<System.Collections.Generic.Dictionary<int, GameObject>>();
            if (named != null) {
                named[PipePrefab.Name.GetStableHashCode()] = prefab;
                Plugin.Log.LogInfo("Pipe object registered");
            } else {
                Plugin.Log.LogWarning("Could not register the pipe object, named prefab table not found");
            }
        }
    }

    // the live network object wins when a stored reference went stale
    internal static class PipeRef {
        /// <summary>
        /// Only the ids are replaced; the saved position and prefab stay as the key used to search.
        /// It returns true when either end changed, so the caller knows to write the pipe back.
        /// </summary>
        internal static bool Resolve(Pipe pipe) {
            var changed = false;
            if (Stale(pipe.OutId, pipe.OutPos, pipe.OutPrefab) && Find(pipe.OutPos, pipe.OutPrefab, out var found)) {
                pipe.OutId = found;
                changed = true;
            }
            if (Stale(pipe.InId, pipe.InPos, pipe.InPrefab) && Find(pipe.InPos, pipe.InPrefab, out found)) {
                pipe.InId = found;
                changed = true;
            }
            return changed;
        }

        // an object that no longer exists, or one that is no longer the saved piece at its saved spot
        internal static bool Stale(ZDOID id, Vector3 position, int prefab) {
            // An unset id means an unlinked end, and without ZDOMan nothing can be checked, so
            // both count as not stale. When prefab is 0, as in data saved before version 3, an
            // existing ZDO is accepted as it is. Otherwise it must match the prefab and lie within
            // 0.02 units (squared 4e-4) of the saved spot.
            if (id.Equals(default(ZDOID)) || ZDOMan.instance == null) return false;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return true;
            return prefab != 0 && (zdo.GetPrefab() != prefab || (zdo.GetPosition() - position).sqrMagnitude >= 4e-4f);
        }

        /// <summary>
        /// A linear scan over every known ZDO that returns the first match with the same prefab
        /// within 0.02 units. If several match, the dictionary's order decides which one is
        /// returned.
        /// </summary>
        private static bool Find(Vector3 position, int prefab, out ZDOID result) {
            result = default;
            if (prefab == 0 || ZDOMan.instance == null) return false;
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values) {
                if (zdo.GetPrefab() != prefab) continue;
                if ((zdo.GetPosition() - position).sqrMagnitude >= 4e-4f) continue;
                result = zdo.m_uid;
                return true;
            }
            return false;
        }
    }

    internal static class PipeServer {
        /// <summary>
        /// Seconds the server must stay ready before the first check pass.
        /// </summary>
        internal static float StartupDelay = 4f;
        /// <summary>
        /// Seconds a pipe must stay flagged before CheckPipe destroys it.
        /// </summary>
        internal static float MissingGrace = 0.9f;
        /// <summary>
        /// Set after a full pass and cleared whenever the server stops being ready.
        /// </summary>
        internal static bool Resolved;
        private static readonly System.Collections.Generic.List<ZDO> buffer = new System.Collections.Generic.List<ZDO>();
        /// <summary>
        /// Pipe ids mapped to the time their end was first seen missing; entries are removed when
        /// the pipe recovers or is destroyed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> missingSince =
            new System.Collections.Generic.Dictionary<ZDOID, float>();
        /// <summary>
        /// Below zero means not ready yet; Tick then stamps the current time.
        /// </summary>
        private static float readySince = -1f;
        private static int checkedVersion = -1;
        private static float lastCheck;
        private static readonly System.Collections.Generic.HashSet<ZDOID> removedAdapters =
            new System.Collections.Generic.HashSet<ZDOID>();

        private static bool Gone(Pipe pipe, bool outEnd) {
            return outEnd ? PipeRef.Stale(pipe.OutId, pipe.OutPos, pipe.OutPrefab)
                          : PipeRef.Stale(pipe.InId, pipe.InPos, pipe.InPrefab);
        }

        // an adapter keeps its box and machine through the host object the same way a pipe does.
        // one that lost its host is removed; one whose host came back is linked again, because
        // the host id the adapter stores is only what the link looked like when it was saved
        private static void CheckAdapters() {
            // Refilled on every pass and read by CheckPipe, so adapters have to be checked before
            // pipes in the same pass, as Tick does.
            removedAdapters.Clear();
            foreach (var zdo in WorldIndex.Adapters) {
                try {
                    var hostId = zdo.GetZDOID(AdapterLink.HostKey);
                    // An adapter that never stored a host is left alone.
                    if (hostId.Equals(default(ZDOID))) continue;
                    var host = AdapterLink.Host(zdo);
                    if (host != null) {
                        missingSince.Remove(zdo.m_uid);
                        if (!host.m_uid.Equals(hostId)) {
                            // The server takes ownership before rewriting or destroying a ZDO, so
                            // its change is the one the ZDO keeps.
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            AdapterLink.Link(zdo, host);
                            Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " re-linked to " + host.m_uid + " after load");
                        }
                        continue;
                    }
                    removedAdapters.Add(zdo.m_uid);
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " removed: its box or machine is gone");
                } catch (System.Exception ex) {
                    // One bad adapter is reported and the loop goes on to the rest.
                    ConveyorServer.Report("Adapter " + zdo.m_uid, ex);
                }
            }
        }

        /// <summary>
        /// A pipe whose end is missing is flagged on the first pass and destroyed only on a later
        /// pass that comes at least MissingGrace later. For example, flagged at t = 100, it is kept
        /// at 100.5 and removed at 101 if the end is still gone. A pipe that lost an adapter is
        /// removed at once, and an end that comes back clears the flag.
        /// </summary>
        private static void CheckPipe(ZDO zdo) {
            var bytes = zdo.GetByteArray(PipeLine.Key);
            var pipe = bytes != null && bytes.Length > 0 ? PipeLine.Read(bytes) : null;
            if (pipe != null && PipeRef.Resolve(pipe)) {
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(PipeLine.Key, PipeLine.Serialize(pipe));
                WorldIndex.MarkDirty();
                Plugin.Log.LogInfo("Pipe " + zdo.m_uid + " ends re-linked after load");
            }
            // a pipe that lost an adapter end lost its whole run: remove it like one that lost
            // a machine, so nothing is left floating where the box was
            if (pipe != null && (removedAdapters.Contains(pipe.OutId) || removedAdapters.Contains(pipe.InId))) {
                missingSince.Remove(zdo.m_uid);
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                Plugin.Log.LogInfo("Pipe " + zdo.m_uid + " removed with its adapter");
                return;
            }
            // Data that cannot be read is never removed here; it only loses any flag it had.
            if (pipe == null || !Gone(pipe, true) && !Gone(pipe, false)) {
                missingSince.Remove(zdo.m_uid);
                return;
            }
            if (!missingSince.TryGetValue(zdo.m_uid, out var since)) {
                missingSince[zdo.m_uid] = Time.time;
                Plugin.Log.LogInfo("Pipe " + zdo.m_uid + " flagged: out end " + pipe.OutId
                    + (Gone(pipe, true) ? " missing" : " present") + ", in end " + pipe.InId
                    + (Gone(pipe, false) ? " missing" : " present"));
                return;
            }
            if (Time.time - since < MissingGrace) return;
            missingSince.Remove(zdo.m_uid);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            Plugin.Log.LogInfo("Pipe " + zdo.m_uid + " removed: out end " + pipe.OutId
                + (Gone(pipe, true) ? " missing" : " present") + ", in end " + pipe.InId
                + (Gone(pipe, false) ? " missing" : " present"));
        }

        /// <summary>
        /// Runs only on a server whose network, zone and scene systems exist. A host that is not
        /// dedicated also waits for its local player. Losing any of these resets the timer and
        /// Resolved, so the startup delay starts over.
        /// </summary>
        internal static void Tick() {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZoneSystem.instance == null || ZNetScene.instance == null
                || (!ZNet.instance.IsDedicated() && Player.m_localPlayer == null)) {
                readySince = -1f;
                Resolved = false;
                return;
            }
            if (readySince < 0f) readySince = Time.time;
            if (Time.time - readySince < StartupDelay) return;
            WorldIndex.Refresh();
            // a good pass is kept: it runs again only when the pipes changed, a missing piece
            // still has to be seen gone, or half a minute passed
            if (Resolved && missingSince.Count == 0 && WorldIndex.Version == checkedVersion && Time.time - lastCheck < 30f) return;
            var timer = Perf.Begin();
            checkedVersion = WorldIndex.Version;
            lastCheck = Time.time;
            CheckAdapters();
            buffer.Clear();
            // The loop walks a copy, so it covers the pipes listed when the pass began.
            buffer.AddRange(WorldIndex.Pipes);
            foreach (var zdo in buffer) {
                try { CheckPipe(zdo); } catch (System.Exception ex) { ConveyorServer.Report("Pipe " + zdo.m_uid, ex); }
            }
            Perf.End("pipe server: check pass", timer);
            Resolved = true;
        }
    }

    internal class PipeLine : MonoBehaviour {
        /// <summary>
        /// ZDO field that holds the serialized pipe.
        /// </summary>
        internal const string Key = "drarovio_pipe";
        // 2 added the flanges, 3 the end positions and pieces, 4 the colour
        private const int Version = 4;
        // a ZDO has its own size limit: never trust a raw count promised in the data
        private const int MaxPoints = 1024;
        /// <summary>
        /// Limits the item count in ReadItems, as MaxPoints limits the points in Read.
        /// </summary>
        private const int MaxItems = 4096;

        private ZNetView view;
        private Pipe data;
        private Mesh mesh;
        /// <summary>
        /// The bytes last read or written, which let Refresh skip unchanged data.
        /// </summary>
        private byte[] lastBytes;

        /// <summary>
        /// For a pipe created locally, Awake runs during Instantiate while the new ZDO is still
        /// empty, so it returns early and Create saves and builds instead. Only the owner writes
        /// back ends that were re-linked.
        /// </summary>
        private void Awake() {
            view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var bytes = view.GetZDO().GetByteArray(Key);
            if (bytes == null || bytes.Length == 0) return;
            var pipe = Read(bytes);
            if (pipe == null) {
                Plugin.Log.LogWarning("A saved pipe could not be read");
                return;
            }
            var changed = PipeRef.Resolve(pipe);
            lastBytes = bytes;
            Build(pipe);
            if (changed && view.GetZDO().IsOwner()) Save(pipe);
            InvokeRepeating("Refresh", 3f, 3f);
        }

        /// <summary>
        /// A Mesh created in code is not freed with its object, so it is destroyed here.
        /// </summary>
        private void OnDestroy() {
            if (data != null) PipeTool.Pipes.Remove(data);
            if (mesh != null) Destroy(mesh);
        }

        internal static PipeLine Create(Pipe pipe) {
            // The object sits at the first point, and Build offsets the shape to match.
            var obj = Instantiate(PipePrefab.Get(), pipe.Points[0], Quaternion.identity);
            var line = obj.GetComponent<PipeLine>();
            if (line.view == null || !line.view.IsValid()) {
                Plugin.Log.LogWarning("Pipe object has no network id, it will not be saved");
            } else {
                line.Save(pipe);
                line.InvokeRepeating("Refresh", 3f, 3f);
            }
            // Built even without a network id, so the pipe still shows locally.
            line.Build(pipe);
            return line;
        }

        /// <summary>
        /// The owner destroys the object through ZNetScene so the network copy goes too; ownership
        /// is claimed first when needed. Without a valid view, only the local object is destroyed.
        /// </summary>
        internal static void Delete(Pipe pipe) {
            if (pipe.Object == null) return;
            var view = pipe.Object.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null) {
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(pipe.Object);
            } else {
                Destroy(pipe.Object);
            }
        }

        private void Build(Pipe pipe) {
            data = pipe;
            pipe.Object = gameObject;
            // a dedicated server draws nothing and must not allocate a mesh it never uses
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // the shape is built around the first point, where the object sits
            var origin = pipe.Points[0];
            var shape = new System.Collections.Generic.List<Vector3>(pipe.Points.Count);
            // Points (10,0,5) and (12,0,5) become (0,0,0) and (2,0,0).
            foreach (var point in pipe.Points) shape.Add(point - origin);
            mesh = PipeTool.BuildMesh(shape, pipe.OutNormal, pipe.OutFlange, pipe.InNormal, pipe.InFlange, pipe.InFlange);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            pipe.Renderer = gameObject.AddComponent<MeshRenderer>();
            pipe.Renderer.sharedMaterial = PipeColors.Material(pipe.ColorIndex);
            pipe.OutPiece = PieceOf(pipe.OutId);
            pipe.InPiece = PieceOf(pipe.InId);
            PipeTool.Pipes.Add(pipe);
        }

        private static Piece PieceOf(ZDOID id) {
            if (ZNetScene.instance == null || id.Equals(default(ZDOID))) return null;
            var obj = ZNetScene.instance.FindInstance(id);
            return obj != null ? obj.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// The field order must match Read exactly. The current Version is written first, and an
        /// item set of null is written as -1.
        /// </summary>
        internal static byte[] Serialize(Pipe pipe) {
            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(pipe.Points.Count);
            foreach (var point in pipe.Points) pkg.Write(point);
            pkg.Write(pipe.OutNormal);
            pkg.Write(pipe.InNormal);
            pkg.Write(pipe.OutId);
            pkg.Write(pipe.InId);
            pkg.Write(pipe.OutIndex);
            pkg.Write(pipe.InIndex);
            WriteItems(pkg, pipe.OutItems);
            WriteItems(pkg, pipe.InItems);
            pkg.Write(pipe.OutFlange);
            pkg.Write(pipe.InFlange);
            pkg.Write(pipe.OutPos);
            pkg.Write(pipe.InPos);
            pkg.Write(pipe.OutPrefab);
            pkg.Write(pipe.InPrefab);
            pkg.Write(pipe.ColorIndex);
            return pkg.GetArray();
        }

        private void Save(Pipe pipe) {
            // lastBytes is set before the ZDO write, so Refresh does not take this pipe's own save
            // for a remote change.
            lastBytes = Serialize(pipe);
            view.GetZDO().Set(Key, lastBytes);
        }

        /// <summary>
        /// Returns false, changing nothing, when the pipe has no valid network object.
        /// </summary>
        internal static bool Recolor(Pipe pipe, int colorIndex) {
            var line = pipe.Object != null ? pipe.Object.GetComponent<PipeLine>() : null;
            if (line == null || line.view == null || !line.view.IsValid()) return false;
            if (!line.view.IsOwner()) line.view.ClaimOwnership();
            pipe.ColorIndex = colorIndex;
            if (pipe.Renderer != null) pipe.Renderer.sharedMaterial = PipeColors.Material(colorIndex);
            line.Save(pipe);
            return true;
        }

        // machines enter and leave the world as you move, taking their pipe ends with them
        private void Refresh() {
            // Only end links and colour are copied in; points, normals, flanges and item sets are
            // not, so the mesh is not rebuilt here.
            if (view == null || !view.IsValid() || data == null) return;
            var bytes = view.GetZDO().GetByteArray(Key);
            if (bytes == null || bytes.Length == 0 || (lastBytes != null && bytes.SequenceEqual(lastBytes))) return;
            var pipe = Read(bytes);
            if (pipe == null) return;
            lastBytes = bytes;
            // update the running pipe in place, so flow and pulling keep the same object
            data.OutId = pipe.OutId;
            data.InId = pipe.InId;
            data.OutPos = pipe.OutPos;
            data.InPos = pipe.InPos;
            data.OutPrefab = pipe.OutPrefab;
            data.InPrefab = pipe.InPrefab;
            data.OutPiece = PieceOf(data.OutId);
            data.InPiece = PieceOf(data.InId);
            if (pipe.ColorIndex != data.ColorIndex) {
                data.ColorIndex = pipe.ColorIndex;
                if (data.Renderer != null) data.Renderer.sharedMaterial = PipeColors.Material(data.ColorIndex);
            }
        }

        /// <summary>
        /// Versions 1 to 4 are accepted. Fields newer than the stored version keep their defaults:
        /// flanges on, positions zero, prefab 0 (which turns off Stale's spot check) and colour 0.
        /// A read past the end throws, is caught below, and gives null, as a point count outside 2
        /// to 1024 does.
        /// </summary>
        internal static Pipe Read(byte[] bytes) {
            try {
                var pkg = new ZPackage(bytes);
                var version = pkg.ReadInt();
                if (version < 1 || version > Version) return null;
                var pipe = new Pipe();
                var count = pkg.ReadInt();
                if (count < 2 || count > MaxPoints) return null;
                pipe.Points = new System.Collections.Generic.List<Vector3>(count);
                for (var i = 0; i < count; i++) pipe.Points.Add(pkg.ReadVector3());
                pipe.OutNormal = pkg.ReadVector3();
                pipe.InNormal = pkg.ReadVector3();
                pipe.OutId = pkg.ReadZDOID();
                pipe.InId = pkg.ReadZDOID();
                pipe.OutIndex = pkg.ReadInt();
                pipe.InIndex = pkg.ReadInt();
                pipe.OutItems = ReadItems(pkg);
                pipe.InItems = ReadItems(pkg);
                if (version >= 2) {
                    pipe.OutFlange = pkg.ReadBool();
                    pipe.InFlange = pkg.ReadBool();
                }
                if (version >= 3) {
                    pipe.OutPos = pkg.ReadVector3();
                    pipe.InPos = pkg.ReadVector3();
                    pipe.OutPrefab = pkg.ReadInt();
                    pipe.InPrefab = pkg.ReadInt();
                }
                if (version >= 4) pipe.ColorIndex = pkg.ReadInt();
                return pipe.Points.Count >= 2 ? pipe : null;
            } catch (System.Exception ex) {
                Plugin.Log.LogWarning("Pipe data was corrupt: " + ex.Message);
                return null;
            }
        }

        private static void WriteItems(ZPackage pkg, System.Collections.Generic.HashSet<string> items) {
            if (items == null) {
                pkg.Write(-1);
                return;
            }
            pkg.Write(items.Count);
            foreach (var name in items) pkg.Write(name);
        }

        /// <summary>
        /// Any negative count means null, that is, everything is allowed. A count above MaxItems
        /// throws, and Read turns that into null.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> ReadItems(ZPackage pkg) {
            var count = pkg.ReadInt();
            if (count < 0) return null;
            if (count > MaxItems) throw new System.IO.InvalidDataException("too many items in a pipe");
            var items = new System.Collections.Generic.HashSet<string>();
            for (var i = 0; i < count; i++) items.Add(pkg.ReadString());
            return items;
        }
    }
}
