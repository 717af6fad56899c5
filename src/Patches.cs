/*
 * Harmony patches on Player take over ghost placement, place sounds and removal for conveyors,
 * splitters, combiners and adapters, and a pair of components links adapters to the box or machine
 * they sit on and shows port arrows. While an adapter ghost sits on a valid spot, AdapterPlacement
 * writes that piece into the static AdapterHost.PendingHost and PendingTime. When the adapter
 * spawns, AdapterHost.FindHost links it through AdapterLink, which writes the host's id, position
 * and prefab hash into the adapter's ZDO. AdapterLink.Host and Resolve read those keys back,
 * falling back to a search by prefab and position when the id no longer matches. Timed rechecks
 * re-link adapters that no longer sit on their host.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Runs after the vanilla ghost update and overrides the ghost's pose and placement status, but
    /// only for the conveyor, junction and adapter pieces; any other selection keeps the vanilla
    /// result.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class ConveyorPlacementPatch
    {
        private static void Postfix(Player __instance)
        {
            // Other players, a missing build list or no active ghost leave the vanilla behaviour
            // untouched.
            if (__instance != Player.m_localPlayer || __instance.m_buildPieces == null || __instance.m_placementGhost == null)
                return;

            Piece selected = __instance.m_buildPieces.GetSelectedPiece();
            // The conveyor is matched by exact name, while junctions and adapters are matched
            // through the Conveyor helpers.
            if (selected == null
                || (selected.gameObject.name != Conveyor.PieceName
                    && !Conveyor.IsJunction(selected.gameObject.name)
                    && !Conveyor.IsAdapter(selected.gameObject.name)))
                return;

            GameObject ghost = __instance.m_placementGhost;
            // Arrows are attached before the adapter branch, so adapter ghosts show them too.
            SocketPreview.AttachGhostArrows(ghost, selected.gameObject.name);

            // Adapters take their whole pose and status from AdapterPlacement.Update; the return
            // keeps the code below from overwriting it.
            if (Conveyor.IsAdapter(selected.gameObject.name))
            {
                AdapterPlacement.Update(__instance, ghost, selected.gameObject.name);
                return;
            }

            // replicate vanilla placement raycast
            Transform cam = GameCamera.instance.transform;
            // The ray must hit within 50 units and the hit must lie within the player's placement
            // reach of the eye; otherwise the ghost is marked invalid.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, __instance.m_placeRayMask)
                || Vector3.Distance(__instance.m_eye.position, hit.point) > __instance.m_maxPlaceDistance)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
                return;
            }

            // The surface normal becomes the ghost's up, and world forward projected onto the
            // surface becomes its facing.
            Vector3 normal = hit.normal.normalized;
            Vector3 forward = Vector3.ProjectOnPlane(Vector3.forward, normal);
            // On a wall facing along world z, forward projects to almost nothing (a length under
            // 0.1), so world up is projected instead. For example, normal (0,0,1) gives forward
            // (0,1,0).
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.ProjectOnPlane(Vector3.up, normal);

            // The rotation turns about the surface normal in 22.5 degree steps per
            // m_placeRotation, so a value of 4 gives 90 degrees. It is applied after the look
            // rotation that aligns the piece with the surface.
            Quaternion rotation = Quaternion.AngleAxis((Conveyor.IsAdapter(selected.gameObject.name) ? 90f : 22.5f) * __instance.m_placeRotation, normal)
                * Quaternion.LookRotation(forward.normalized, normal);

            float lift = MountLift.Compute(selected.gameObject.name, hit, normal);
            // The lift is also kept in the static MountLift.Current, so it is shared state outside
            // this call.
            MountLift.Current = lift;

            Vector3 position = RailSnap.Apply(selected, ghost, hit.point, normal, rotation);
            // Any offset RailSnap made along the normal is removed, so the point lies back on the
            // plane of the hit. For example, with a hit at y 0, an up normal and a snap result at
            // y 0.3, the position returns to y 0, and a lift of 0.1 then leaves it at 0.1.
            position -= normal * Vector3.Dot(position - hit.point, normal);
            position += normal * lift;

            ghost.transform.SetPositionAndRotation(position, rotation);
            ghost.SetActive(true);

            // Placement counts as valid whenever the ray hits within reach; this postfix runs no
            // other checks.
            __instance.m_placementStatus = Player.PlacementStatus.Valid;
            __instance.SetPlacementGhostValid(true);
        }
    }

    /// <summary>
    /// Plays the machine place sound after the local player places a conveyor, splitter, combiner
    /// or any adapter.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class MachinePieceSoundPatch
    {
        private static void Postfix(Player __instance, Piece piece)
        {
            if (piece == null || __instance != Player.m_localPlayer)
                return;

            string name = piece.gameObject.name;
            if (name != Conveyor.PieceName && name != Conveyor.SplitterName && name != Conveyor.CombinerName && !Conveyor.IsAdapter(name))
                return;

            // The sound plays at the ghost's position when a ghost still exists, and at the player
            // otherwise.
            Sounds.Place(__instance.m_placementGhost != null ? __instance.m_placementGhost.transform.position : __instance.transform.position);
        }
    }
    /// <summary>
    /// Keeps an adapter's link to its host in the adapter's ZDO: the host id, the host position at
    /// link time and the host prefab hash.
    /// </summary>
    internal static class AdapterLink
    {
        internal const string HostKey = "drarovio_host";
        private const string PosKey = "drarovio_host_pos";
        private const string PrefabKey = "drarovio_host_prefab";
        internal static readonly string[] Names = { Conveyor.AdapterDualName, Conveyor.AdapterInName, Conveyor.AdapterOutName };
        /// <summary>
        /// The hashes follow the order of Names and are compared with ZDO.GetPrefab, so the three
        /// adapter prefabs are recognised without a loaded GameObject.
        /// </summary>
        private static readonly int[] Hashes = { Conveyor.AdapterDualName.GetStableHashCode(), Conveyor.AdapterInName.GetStableHashCode(), Conveyor.AdapterOutName.GetStableHashCode() };

        internal static bool IsAdapter(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            return prefab == Hashes[0] || prefab == Hashes[1] || prefab == Hashes[2];
        }

        // an adapter stands for its host: whoever asks gets the host
        internal static ZDO Resolve(ZDO zdo)
        {
            if (zdo == null)
                return null;
            // Non-adapters come back unchanged; an adapter whose host cannot be found yields null.
            return IsAdapter(zdo) ? Host(zdo) : zdo;
        }

        /// <summary>
        /// Returns null when no link was stored or no ZDOMan exists. A stored prefab of 0 accepts
        /// the ZDO found by id without further checks.
        /// </summary>
        internal static ZDO Host(ZDO adapter)
        {
            ZDOID hostId = adapter.GetZDOID(HostKey);
            if (hostId.Equals(ZDOID.None) || ZDOMan.instance == null)
                return null;

            int prefab = adapter.GetInt(PrefabKey, 0);
            Vector3 stored = adapter.GetVec3(PosKey, Vector3.zero);

            ZDO byId = ZDOMan.instance.GetZDO(hostId);
            // The id is trusted only if the prefab matches and the position is within 0.02 units
            // of the stored one (0.02 squared is 0.0004). For example, a host stored at x 10 and
            // found at x 10.01 passes, but one found at x 10.03 does not.
            if (byId != null && (prefab == 0 || (byId.GetPrefab() == prefab && (byId.GetPosition() - stored).sqrMagnitude < 0.0004f)))
                return byId;

            // stored id is stale, find the host only by prefab and position
            if (prefab == 0)
                return null;
            // This scans every ZDO that ZDOMan holds and returns the first one with the same
            // prefab within 0.02 units of the stored position.
            foreach (ZDO sibling in ZDOMan.instance.m_objectsByID.Values)
            {
                if (sibling.GetPrefab() == prefab && (sibling.GetPosition() - stored).sqrMagnitude < 0.0004f)
                    return sibling;
            }
            return null;
        }

        /// <summary>
        /// The position is a snapshot, so the link only resolves while the host stays within 0.02
        /// units of where it stood when linked.
        /// </summary>
        internal static void Link(ZDO adapter, ZDO host)
        {
            adapter.Set(HostKey, host.m_uid);
            adapter.Set(PosKey, host.GetPosition());
            adapter.Set(PrefabKey, host.GetPrefab());
        }
    }

    // Links a placed adapter to the box or machine it sits on.
    internal class AdapterHost : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every adapter. AdapterPlacement sets it while a ghost is valid, and
        /// FindHost uses it only within 3 seconds of PendingTime.
        /// </summary>
        internal static Piece PendingHost;
        internal static float PendingTime;

        private void Start()
        {
            // The first attempt to link waits a quarter second; the two later rechecks only act on
            // adapters that already have a link.
            Invoke("FindHost", 0.25f);
            Invoke("Recheck", 5f);
            Invoke("Recheck", 15f);
        }

        // a linked adapter checks that it still sits on its host
        private void Recheck()
        {
            ZNetView net = GetComponent<ZNetView>();
            // Only the owner writes to the ZDO, which keeps clients from writing competing links.
            if (net == null || !net.IsValid() || !net.IsOwner())
                return;

            ZDO zdo = net.GetZDO();
            // An adapter that never linked is skipped, so Recheck never creates a first link.
            if (zdo.GetZDOID(AdapterLink.HostKey).Equals(ZDOID.None))
                return;

            Verify(zdo);

            // an inlet adapter without a stored role gets it written here
            if (gameObject.name.StartsWith(Conveyor.AdapterInName) && zdo.GetInt(AdapterRole.Key, -1) < 0)
            {
                ZDO box = AdapterLink.Host(zdo);
                // The host must be instantiated in the scene to yield a Piece; otherwise
                // AssignRole receives null and does nothing.
                ZNetView boxNet = box != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(box) : null;
                AssignRole(zdo, boxNet != null ? boxNet.GetComponent<Piece>() : null);
            }
        }

        // only inlet adapters carry a role, derived from their host
        private void AssignRole(ZDO zdo, Piece host)
        {
            // Nothing is written on a dedicated server, for a missing host or for adapters whose
            // name does not start with the inlet name.
            if (host == null || !gameObject.name.StartsWith(Conveyor.AdapterInName) || (ZNet.instance != null && ZNet.instance.IsDedicated()))
                return;
            zdo.Set(AdapterRole.Key, AdapterRole.For(host, transform.position));
        }

        /// <summary>
        /// Tries hosts in order: an existing link (only verified), a box touched within 0.03 units,
        /// the pending host from placement if under 3 seconds old, then the nearest host within 0.6
        /// units.
        /// </summary>
        private void FindHost()
        {
            ZNetView net = GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner())
                return;

            ZDO zdo = net.GetZDO();
            if (!zdo.GetZDOID(AdapterLink.HostKey).Equals(ZDOID.None))
            {
                Verify(zdo);
                return;
            }

            // first a box the adapter touches directly
            ZNetView onTop = Touching(null);
            if (onTop != null)
            {
                AdapterLink.Link(zdo, onTop.GetZDO());
                AssignRole(zdo, onTop.GetComponent<Piece>());
                Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " sits on " + onTop.gameObject.name + " " + onTop.GetZDO().m_uid);
                // Clearing the pending host keeps a later adapter from linking to this adapter's
                // host.
                PendingHost = null;
                return;
            }

            if (PendingHost != null && Time.time - PendingTime < 3f)
            {
                ZNetView host = PendingHost.GetComponent<ZNetView>();
                if (host != null && host.IsValid())
                {
                    AdapterLink.Link(zdo, host.GetZDO());
                    AssignRole(zdo, PendingHost);
                    Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " belongs to " + PendingHost.gameObject.name + " " + host.GetZDO().m_uid);
                    PendingHost = null;
                    return;
                }
            }

            // otherwise the nearest box or machine within reach
            Collider[] nearby = Physics.OverlapSphere(transform.position, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            Piece best = null;
            float bestGap = float.MaxValue;
            foreach (Collider c in nearby)
            {
                // The adapter's own colliders are ignored.
                if (c.transform.IsChildOf(transform))
                    continue;
                Piece host = c.GetComponentInParent<Piece>();
                if (host == null || !SocketPreview.IsHost(host.gameObject.name))
                    continue;

                // Candidates are ranked by distance to their solid colliders, not by distance to
                // their origin.
                float gap = Gap(host.GetComponent<ZNetView>(), transform.position);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = host;
                }
            }

            ZNetView boxNet = best != null ? best.GetComponent<ZNetView>() : null;
            if (boxNet != null && boxNet.IsValid())
            {
                AdapterLink.Link(zdo, boxNet.GetZDO());
                AssignRole(zdo, best);
                Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " sits near " + best.gameObject.name + " " + boxNet.GetZDO().m_uid);
                return;
            }

            Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " found no box or machine to sit on");
        }

        // closest distance from a point to the box's solid colliders
        private static float Gap(ZNetView box, Vector3 point)
        {
            // A box with no enabled solid collider returns float.MaxValue and so never wins.
            float best = float.MaxValue;
            foreach (Collider c in box.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled)
                    continue;
                MeshCollider mesh = c as MeshCollider;
                // Collider.ClosestPoint works only on convex mesh colliders, so concave meshes use
                // their world bounds box instead. A point inside that box gives a gap of 0.
                Vector3 surface = mesh != null && !mesh.convex ? c.bounds.ClosestPoint(point) : c.ClosestPoint(point);
                best = Mathf.Min(best, Vector3.Distance(surface, point));
            }
            return best;
        }

        /// <summary>
        /// Finds the host whose solid surface lies closest to the adapter, within 0.03 units,
        /// ignoring the adapter's own colliders and the given exclude view.
        /// </summary>
        private ZNetView Touching(ZNetView exclude)
        {
            Vector3 adapter = transform.position;
            ZNetView best = null;
            // Starting the best gap at the threshold means only hosts nearer than 0.03 units can
            // be returned.
            float bestGap = 0.03f;

            foreach (Collider c in Physics.OverlapSphere(adapter, 0.15f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                if (c.transform.IsChildOf(transform))
                    continue;
                Piece host = c.GetComponentInParent<Piece>();
                if (host == null || !SocketPreview.IsHost(host.gameObject.name))
                    continue;
                ZNetView net = host.GetComponent<ZNetView>();
                if (net == null || !net.IsValid() || net == exclude)
                    continue;

                float gap = Gap(net, adapter);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = net;
                }
            }

            return best;
        }

        // an adapter away from its linked box re-links to the box it now touches
        private void Verify(ZDO zdo)
        {
            ZDO host = AdapterLink.Host(zdo);
            ZNetView hostNet = host != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(host) : null;

            // Nothing changes if the host is not loaded or the adapter is still within 0.3 units
            // of it.
            if (hostNet == null || Gap(hostNet, transform.position) <= 0.3f)
                return;

            // The current host is excluded, so only a different touching box causes a re-link.
            ZNetView onTop = Touching(hostNet);
            if (onTop == null)
                return;

            AdapterLink.Link(zdo, onTop.GetZDO());
            AssignRole(zdo, onTop.GetComponent<Piece>());
            Plugin.Log.LogInfo("Adapter " + zdo.m_uid + " was linked to " + host.m_uid + " but sits on " + onTop.gameObject.name + " " + onTop.GetZDO().m_uid + ", re-linked");
        }
    }
    internal static class AdapterPlacement
    {
        // strips the "(Clone)" suffix of spawned pieces
        private static string Clean(string name)
        {
            // For example, "piece_x(Clone)" becomes "piece_x"; a name without the suffix is
            // returned unchanged.
            int clone = name.IndexOf("(Clone)");
            return clone < 0 ? name : name.Substring(0, clone);
        }

        /// <summary>
        /// Places the adapter ghost on one of three kinds of host and sets its validity. In every
        /// other case the ghost still moves to the hit point but stays invalid.
        /// </summary>
        internal static void Update(Player player, GameObject ghost, string pieceName)
        {
            Transform cam = GameCamera.instance.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask)
                || Vector3.Distance(player.m_eye.position, hit.point) > player.m_maxPlaceDistance)
            {
                player.m_placementStatus = Player.PlacementStatus.Invalid;
                player.SetPlacementGhostValid(false);
                return;
            }

            Vector3 position = hit.point;
            Vector3 normal = hit.normal.normalized;
            // Adapters project world up onto the surface, the reverse of the conveyor order. On a
            // flat top face this projection vanishes, so world forward is used.
            Vector3 forward = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.ProjectOnPlane(Vector3.forward, normal);
            forward.Normalize();

            bool valid = false;
            Piece onPiece = hit.collider.GetComponentInParent<Piece>();

            // on a kiln only the dual adapter fits, on the kiln's own spot
            if (onPiece != null && SocketPreview.IsKiln(onPiece.gameObject.name))
            {
                // A kiln offers a single spot from TryKilnSpot; any adapter other than the dual
                // one stays invalid there.
                if (SocketPreview.TryKilnSpot(onPiece, out Vector3 spot, out Vector3 spotNormal)
                    && Clean(pieceName) == Conveyor.AdapterDualName)
                {
                    position = spot;
                    normal = spotNormal;
                    forward = Vector3.ProjectOnPlane(Vector3.up, normal);
                    if (forward.sqrMagnitude < 0.01f)
                        forward = Vector3.ProjectOnPlane(Vector3.forward, normal);
                    forward.Normalize();
                    valid = !Occupied(position, normal, ghost);
                }
            }
            // other hosts take in and out adapters on the nearest matching spot
            else if (onPiece != null && SocketPreview.IsHost(onPiece.gameObject.name)
                && !Chests.Contains(Clean(onPiece.gameObject.name)) && Clean(pieceName) != Conveyor.AdapterDualName)
            {
                // An outlet adapter looks for an output spot and an inlet adapter for an input
                // spot; the spot must lie within 1.2 units of the hit point.
                bool needOut = Clean(pieceName) == Conveyor.AdapterOutName;
                SocketPreview.Spot best = null;
                float bestDist = 1.2f;
                foreach (SocketPreview.Spot spot in SocketPreview.MachineSpots(onPiece))
                {
                    float dist = Vector3.Distance(spot.Center, hit.point);
                    if (spot.IsOutput == needOut && dist < bestDist)
                    {
                        bestDist = dist;
                        best = spot;
                    }
                }
                if (best != null)
                {
                    position = best.Center;
                    normal = best.Normal;
                    forward = Vector3.ProjectOnPlane(Vector3.up, normal);
                    if (forward.sqrMagnitude < 0.01f)
                        forward = Vector3.ProjectOnPlane(onPiece.transform.forward, normal);
                    forward.Normalize();
                    // A smaller occupancy radius than the default 0.12 is used on machine spots.
                    valid = !Occupied(position, normal, ghost, 0.07f);
                }
            }
            // chests take the dual adapter on the face that was hit
            else if (onPiece != null && Chests.Contains(Clean(onPiece.gameObject.name)) && Clean(pieceName) == Conveyor.AdapterDualName
                && Face(onPiece.transform, hit.normal, out Vector3 facePosition, out Vector3 faceNormal, out Vector3 faceForward))
            {
                position = facePosition;
                normal = faceNormal;
                forward = faceForward;
                valid = !Occupied(position, normal, ghost);
            }

            // remember the host so the adapter can link to it once placed
            if (valid && onPiece != null)
            {
                // The pending host is set only for a valid ghost that sits on a piece, and it is
                // refreshed every frame while that holds.
                AdapterHost.PendingHost = onPiece;
                AdapterHost.PendingTime = Time.time;
            }

            // adapters turn in 90 degree steps
            Quaternion rotation = Quaternion.AngleAxis(90f * player.m_placeRotation, normal)
                * Quaternion.LookRotation(forward, normal);

            ghost.transform.SetPositionAndRotation(position, rotation);
            ghost.SetActive(true);

            // Validity depends only on the host rules and Occupied above.
            player.m_placementStatus = valid ? Player.PlacementStatus.Valid : Player.PlacementStatus.Invalid;
            player.SetPlacementGhostValid(valid);
        }

        // face of the box's local bounds that was hit: position, exit normal and
        // running direction; the bottom face is rejected
        private static bool Face(Transform root, Vector3 worldNormal, out Vector3 position, out Vector3 normal, out Vector3 forward)
        {
            // These defaults are what the out parameters hold when false is returned.
            position = Vector3.zero;
            normal = Vector3.up;
            forward = Vector3.forward;
            if (!SocketPreview.TryGetLocalBounds(root, out Bounds b))
                return false;

            Vector3 ln = root.InverseTransformDirection(worldNormal);
            Vector3 local;
            float depth;
            // The largest component of the local normal picks the face. Ties prefer y, then x. For
            // example, (0.6, 0, 0.8) picks the +z face at a depth of extents.z.
            if (Mathf.Abs(ln.y) >= Mathf.Abs(ln.x) && Mathf.Abs(ln.y) >= Mathf.Abs(ln.z))
            {
                if (ln.y < 0f)
                    return false;
                local = Vector3.up;
                depth = b.extents.y;
            }
            else if (Mathf.Abs(ln.x) >= Mathf.Abs(ln.z))
            {
                local = ln.x > 0f ? Vector3.right : Vector3.left;
                depth = b.extents.x;
            }
            else
            {
                local = ln.z > 0f ? Vector3.forward : Vector3.back;
                depth = b.extents.z;
            }

            // This is the centre of the chosen face of the local bounds, turned into world space.
            position = root.TransformPoint(b.center + local * depth);
            normal = root.TransformDirection(local).normalized;
            // settle on the nearest surface of the box itself so the
            // plate never floats above it
            float nearest = float.MaxValue;
            // The ray starts 0.4 units outside the face and runs 0.8 units back through it. Only
            // the box's own colliders count, and the first hit along the ray wins; with no hit,
            // the bounds face is kept.
            foreach (RaycastHit face in Physics.RaycastAll(position + normal * 0.4f, -normal, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                if (face.collider.transform.IsChildOf(root) && face.distance < nearest)
                {
                    nearest = face.distance;
                    position = face.point;
                }
            }

            if (local == Vector3.up)
            {
                // on top, run along the shorter axis
                Vector3 running = b.extents.x < b.extents.z ? Vector3.right : Vector3.forward;
                forward = root.TransformDirection(running).normalized;
            }
            else
                forward = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;

            return true;
        }

        /// <summary>
        /// Names are compared after Clean, so clones match.
        /// </summary>
        private static readonly HashSet<string> Chests = new HashSet<string> { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" };

        private static bool Occupied(Vector3 position, Vector3 normal, GameObject ghost, float radius = 0.12f)
        {
            // The sphere sits 0.05 units out from the surface. Only another adapter, not the ghost
            // itself, counts as occupying the spot; other pieces never block it.
            foreach (Collider c in Physics.OverlapSphere(position + normal * 0.05f, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                if (c.transform.IsChildOf(ghost.transform))
                    continue;
                Piece piece = c.GetComponentInParent<Piece>();
                if (piece != null && Conveyor.IsAdapter(piece.gameObject.name))
                    return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class AdapterRemovePatch
    {
        // When the removal ray meets an adapter shortly behind other pieces,
        // the closest adapter hit decides and everything in front of it is
        // switched off for one hammer swing.
        private static void Prefix(Player __instance, out List<Collider> __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || GameCamera.instance == null)
                return;

            Transform cam = GameCamera.instance.transform;
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 50f, __instance.m_removeRayMask);
            // With fewer than two hits nothing can lie in front of an adapter.
            if (hits.Length < 2)
                return;
            // Sorting by distance is needed because RaycastAll returns hits in no set order.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            float adapter = -1f;
            // Finds the closest hit that belongs to an adapter; hits without a Piece are skipped.
            for (int i = 0; i < hits.Length; i++)
            {
                Piece piece = hits[i].collider.GetComponentInParent<Piece>();
                if (piece == null)
                    continue;

                if (Conveyor.IsAdapter(piece.gameObject.name))
                {
                    adapter = hits[i].distance;
                    break;
                }
            }

            // The adapter must lie no more than 0.8 units behind the first hit and within the
            // player's reach. For example, a first hit at 2.0 and an adapter at 2.5 qualify, but
            // an adapter at 3.0 does not.
            if (adapter < 0f || adapter - hits[0].distance > 0.8f
                || Vector3.Distance(__instance.m_eye.position, cam.position + cam.forward * adapter) > __instance.m_maxPlaceDistance)
                return;

            __state = new List<Collider>();
            // Hits exactly at the adapter's distance and beyond stay enabled.
            for (int i = 0; i < hits.Length && hits[i].distance < adapter; i++)
            {
                Piece piece = hits[i].collider.GetComponentInParent<Piece>();
                // every collider of a piece in front is switched off
                foreach (Collider c in piece != null ? piece.GetComponentsInChildren<Collider>() : new[] { hits[i].collider })
                {
                    if (c.enabled)
                    {
                        c.enabled = false;
                        __state.Add(c);
                    }
                }
            }
            // Pushes pending physics changes through before the vanilla removal runs its own
            // queries.
            Physics.SyncTransforms();
        }

        private static void Postfix(List<Collider> __state)
        {
            if (__state == null)
                return;
            foreach (Collider c in __state)
            {
                // Colliders destroyed by the removal compare equal to null and are skipped.
                if (c != null)
                    c.enabled = true;
            }
        }
    }
    internal static class PortArrows
    {
        /// <summary>
        /// True when the local player's right-hand item has a build piece list, such as a hammer.
        /// </summary>
        internal static bool HoldingBuildTool()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData right = p != null ? p.GetRightItem() : null;
            return right != null && right.m_shared.m_buildPieces != null;
        }
        private static readonly Color Green = new Color(0.2f, 0.9f, 0.3f);
        private static readonly Color Orange = new Color(1f, 0.55f, 0.1f);

        /// <summary>
        /// Inward mouths are drawn green and outward mouths orange.
        /// </summary>
        private static void Add(Transform parent, Vector3 mouth, Vector3 outward, bool inward)
        {
            SocketPreview.BuildArrow(parent, mouth, outward, Vector3.up, inward, inward ? Green : Orange, false);
        }

        // local mouths of each piece
        internal static void Build(Transform parent, string name)
        {
            float h = Conveyor.JunctionAxis, back = Conveyor.JunctionBackZ, front = Conveyor.JunctionFrontZ;
            float[] lanes = new[] { -Conveyor.JunctionBarrelX, 0f, Conveyor.JunctionBarrelX };

            if (name.StartsWith(Conveyor.PieceName))
            {
                Add(parent, new Vector3(0f, 0.1f, -0.182f), Vector3.back, true);
                Add(parent, new Vector3(0f, 0.1f, 0.182f), Vector3.forward, false);
            }
            else if (name.StartsWith(Conveyor.SplitterName))
            {
                Add(parent, new Vector3(0f, h, back), Vector3.back, true);
                foreach (float s in lanes)
                    Add(parent, new Vector3(s, h, front), Vector3.forward, false);
            }
            else if (name.StartsWith(Conveyor.CombinerName))
            {
                foreach (float s in lanes)
                    Add(parent, new Vector3(s, h, front), Vector3.forward, true);
                Add(parent, new Vector3(0f, h, back), Vector3.back, false);
            }
            else if (name.StartsWith(Conveyor.AdapterDualName))
            {
                Add(parent, new Vector3(0.16f, 0.105f, 0f), Vector3.right, true);
                Add(parent, new Vector3(-0.16f, 0.105f, 0f), Vector3.left, false);
            }
            else if (name.StartsWith(Conveyor.AdapterInName))
                Add(parent, new Vector3(0.135f, 0.08f, 0f), Vector3.right, true);
            else if (name.StartsWith(Conveyor.AdapterOutName))
                Add(parent, new Vector3(-0.135f, 0.08f, 0f), Vector3.left, false);
        }
    }

    // Hover name and port arrows on placed splitters and combiners.
    internal class JunctionHover : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Starting far in the past keeps the arrows hidden until the first hover.
        /// </summary>
        private int hoverFrame = -10;
        private GameObject arrows;

        private void Update()
        {
            // The arrows are built once, on the first Update; a dedicated server disables this
            // component instead.
            if (arrows == null)
            {
                if (ZNet.instance != null && ZNet.instance.IsDedicated())
                {
                    enabled = false;
                    return;
                }

                arrows = new GameObject("DRAROVIO_HoverArrows");
                arrows.transform.SetParent(transform, false);
                PortArrows.Build(arrows.transform, gameObject.name);
            }

            // The arrows show only while a build tool is held and the piece was hovered within the
            // last two frames.
            arrows.SetActive(PortArrows.HoldingBuildTool() && Time.frameCount - hoverFrame <= 2);
        }

        public string GetHoverText()
        {
            // The frame of the hover query is recorded so that Update can tell the piece is under
            // the cursor.
            hoverFrame = Time.frameCount;
            return GetHoverName();
        }

        public string GetHoverName()
        {
            // Any name that does not start with the splitter name is reported as Combiner.
            return gameObject.name.StartsWith(Conveyor.SplitterName) ? "Splitter" : "Combiner";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
