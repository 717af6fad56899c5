/*
 * Lets the local player draw pipes between piece sockets, keeping the drawing state in static
 * fields. A left click on a free socket starts a draft, clicks on open surface add bends, and a
 * click on a fitting socket has Finish build a Pipe and pass it to PipeLine.Create. Each frame
 * Update runs UpdateRight, where a right tap undoes a bend or regrabs a pipe end and a two-second
 * hold clears the draft or deletes the pipe. It then runs UpdateDraft, which redraws the preview
 * only when its inputs change. ApplyHops lifts routes over crossed pipes, and BuildMesh turns the
 * point list into a tube with rounded corners.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RalroNix
{
    /// <summary>
    /// Meant for the local player's object: Awake binds the Player on the same object, and Update
    /// returns at once for any other player.
    /// </summary>
    internal class PipeTool : MonoBehaviour
    {
        /// <summary>
        /// Reach of the crosshair raycast that places a free draft end, in world units.
        /// </summary>
        private const float AimRange = 50f;
        /// <summary>
        /// Limits the straight-line distance from the first route point to the draft end or
        /// finishing socket, not the routed length. A route that winds 80 units to end 40 away
        /// still passes.
        /// </summary>
        internal static float MaxPipeLength = 50f;
        /// <summary>
        /// Tube radius used for sweeps, end balls and the offset of a free end from the surface it
        /// hit. Less 0.005, it is also the radius of the hop clearance capsules.
        /// </summary>
        private const float Radius = 0.05f;
        /// <summary>
        /// Length of the straight connector that leaves each socket along its normal, so the second
        /// point and the second-to-last point of a route sit this far out.
        /// </summary>
        private const float Stub = 0.15f;
        /// <summary>
        /// Preferred radius of a rounded corner; BuildMesh shrinks it where the segments are short.
        /// </summary>
        private const float BendRadius = 0.0625f;
        private const int Sides = 10;
        /// <summary>
        /// Colour of the invalid preview material and of the filled part of the hold ring.
        /// </summary>
        private static readonly Color PipeInvalidColor = new Color32(200, 16, 31, 255);
        /// <summary>
        /// A right-button release before this many seconds counts as a tap, and the ring only
        /// starts filling after it.
        /// </summary>
        private const float TapSeconds = 0.25f;
        /// <summary>
        /// Holding the right button this long clears or deletes. The ring fill is the held time
        /// divided by this, so 1 second shows half.
        /// </summary>
        private const float HoldSeconds = 2f;
        /// <summary>
        /// Radius in screen pixels of the hold ring drawn around the crosshair.
        /// </summary>
        private const float RingRadius = 30f;
        /// <summary>
        /// Multiplied into a pipe's colour while it is hovered; components above 1 brighten it.
        /// </summary>
        private static readonly Color HoverTint = new Color(1.7f, 1.7f, 1.7f, 1f);

        /// <summary>
        /// Finished pipes that the tool checks for crossings, socket use and hover; Remove takes
        /// pipes out of this list.
        /// </summary>
        internal static readonly List<Pipe> Pipes = new List<Pipe>();

        // Axis lock while shift is held. The axes are those of the piece that
        // was looked at when the lock began, not the world's, and the lock
        // starts over when shift is released or a bend is added.
        private static bool shiftActive;
        /// <summary>
        /// Rotation of the piece under the crosshair when the lock began, or identity when no piece
        /// was hit.
        /// </summary>
        private static Quaternion shiftFrame;
        /// <summary>
        /// Index 0 to 2 of the locked axis in that frame, or -1 until the first locked frame picks
        /// one.
        /// </summary>
        private static int shiftAxis = -1;
        /// <summary>
        /// Route point count when the lock began. A different count means a bend was added or
        /// undone, and the lock then restarts.
        /// </summary>
        private static int shiftPointCount;

        /// <summary>
        /// True while a pipe is being drawn; the other draft fields only hold meaning then.
        /// </summary>
        private static bool drafting;
        /// <summary>
        /// Whether the draft began at an output socket. Finish reverses the route when it did not,
        /// so pipes made here run from output to input.
        /// </summary>
        private static bool startIsOutput;
        private static Piece startPiece;
        /// <summary>
        /// Network id of the start piece, or ZDOID.None when the piece has no view or ZDO.
        /// </summary>
        private static ZDOID startId;
        private static int startIndex;
        private static Vector3 startNormal;
        /// <summary>
        /// Items the start socket takes; a null set counts as any item in Compatible.
        /// </summary>
        private static HashSet<string> startItems;
        /// <summary>
        /// Fixed points of the draft: the socket centre, the stub end, then each bend. The moving
        /// end is not in this list; it is kept in draftEnd.
        /// </summary>
        private static readonly List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// Finished pipe taken back into hand and hidden while drafting. Finish deletes it, and
        /// CancelDraft shows it again.
        /// </summary>
        private static Pipe regrabbed;
        /// <summary>
        /// Current free end: a snapped socket centre, or the surface hit, possibly locked to one
        /// axis.
        /// </summary>
        private static Vector3 draftEnd;
        /// <summary>
        /// Whether a click may now add a bend. It also picks the preview material and allows the
        /// hop note in OnGUI.
        /// </summary>
        private static bool draftValid;
        /// <summary>
        /// Preview object, created on the first draft and hidden between drafts.
        /// </summary>
        private static GameObject draftObject;
        private static MeshFilter draftFilter;
        private static MeshRenderer draftRenderer;

        /// <summary>
        /// Inputs of the last preview mesh. UpdateDraft compares them each frame and skips
        /// ApplyHops and the rebuild when none changed; -1 forces a rebuild after a start or a
        /// regrab.
        /// </summary>
        private static int builtCount = -1;
        private static Vector3 builtEnd;
        private static bool builtValid;
        private static bool builtSnapped;
        private static Texture2D pipeTexture;
        private static Material pipeMaterial;
        private static Material invalidMaterial;

        /// <summary>
        /// True while a right press that began during a draft or on an aimed pipe end is being
        /// tracked.
        /// </summary>
        private static bool rightActive;
        private static float rightStart;
        /// <summary>
        /// Pipe and socket aimed at when the press began, used by a tap (regrab) or a hold
        /// (delete). The pipe is null while drafting.
        /// </summary>
        private static Pipe rightPipe;
        private static SocketRef rightSocket;
        // Fill level of the ring while the delete hold is running, 0 to 1,
        // empty shows the gray track meaning no action yet.
        private static float holdProgress;

        /// <summary>
        /// Toggled by HopKey. When off, ApplyHops returns routes unchanged, and crossings are not
        /// checked.
        /// </summary>
        internal static bool HopEnabled = true;
        internal static KeyCode HopKey = KeyCode.Z;

        /// <summary>
        /// Pipe currently brightened; SetHover restores its colour before switching to another.
        /// </summary>
        private static Pipe hovered;

        private Player player;
        /// <summary>
        /// Layers hit by the draft raycast, the surface probes and the hop clearance checks.
        /// </summary>
        private int draftMask;
        /// <summary>
        /// Time of the last accepted click; clicks within 0.2 seconds of it are ignored.
        /// </summary>
        private float lastClick;
        /// <summary>
        /// 1x1 texture for the ring bars, made on the first draw.
        /// </summary>
        private Texture2D white;

        private void Awake()
        {
            player = GetComponent<Player>();
            draftMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
            // Static copy of the mask so static helpers such as SurfaceNormalAt and AddHops can
            // use it; it stays 0 until an Awake has run.
            draftMaskStatic = draftMask;
            // Any socket when starting, while drawing only the sockets the
            // pipe can finish on.
            SocketPreview.CanHighlight = Eligible;
        }

        private void OnDestroy()
        {
            // Cancelling shows a regrabbed pipe again, so it is not left hidden when the component
            // goes away.
            CancelDraft();
        }

        private static Vector3 SoundPosition()
        {
            // One unit above the local player, or the world origin when there is none.
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + Vector3.up : Vector3.zero;
        }

        /// <summary>
        /// Clearance, along the lift direction, kept between the new pipe's axis and a crossed
        /// pipe's axis.
        /// </summary>
        private const float HopSeparation = 0.12f;
        /// <summary>
        /// Half the length of a hop along the pipe at a square crossing; it is divided by the sine
        /// of the crossing angle.
        /// </summary>
        private const float RiserOffset = 0.112f;
        /// <summary>
        /// Hops separated by a gap shorter than this merge into one hop at the greater height.
        /// </summary>
        private const float HopGroup = 0.4f;
        /// <summary>
        /// Minimum distance a hop must keep from either end of its segment.
        /// </summary>
        private const float HopRoom = 0.05f;
        /// <summary>
        /// Pipe count when the preview was last built, -1 to force a rebuild; a pipe added or
        /// removed changes the crossings.
        /// </summary>
        private static int builtPipes = -1;
        /// <summary>
        /// Message from the last failed ApplyHops, cleared when it starts; OnGUI shows it under the
        /// crosshair.
        /// </summary>
        internal static string HopReason;
        private static GUIStyle noteStyle;

        /// <summary>
        /// One crossing on a segment. T is the distance from the segment start, Old is the nearest
        /// point on the crossed pipe, and Dir is that pipe's unit direction.
        /// </summary>
        private struct HopCross
        {
            public float T;
            public Vector3 Old;
            public Vector3 Dir;
        }

        private static void PlaySocket(bool output)
        {
            if (output)
            {
                Sounds.Output(SoundPosition());
            }
            else
            {
                Sounds.Input(SoundPosition());
            }
        }

        // Does the segment from a to b cross anything? A pipe that already
        // runs the same way as the new one on that spot is a wall, there is
        // nothing to hop, so the check stops there.
        private static bool Crossings(Vector3 a, Vector3 b, List<Vector3> own, List<HopCross> found)
        {
            // Checks a-b against each segment of every active pipe that has points. It then checks
            // the route built so far minus its last segment, which ends where a-b begins and would
            // always touch it. A segment shorter than 0.01 passes with nothing found.
            float length = Vector3.Distance(a, b);
            if (length < 0.01f)
            {
                return true;
            }
            Vector3 dir = (b - a) / length;
            foreach (Pipe other in Pipes)
            {
                if (other.Object == null || !other.Object.activeSelf || other.Points == null)
                {
                    continue;
                }
                for (int n = 0; n + 1 < other.Points.Count; n++)
                {
                    if (!CheckSegment(a, b, dir, length, other.Points[n], other.Points[n + 1], found))
                    {
                        return false;
                    }
                }
            }
            // The new route can cross itself as well.
            for (int n = 0; n + 2 < own.Count; n++)
            {
                if (!CheckSegment(a, b, dir, length, own[n], own[n + 1], found))
                {
                    return false;
                }
            }
            // Sorted by distance along a-b, so AddHops can group neighbouring crossings from the
            // start.
            found.Sort((x, y) => x.T.CompareTo(y.T));
            return true;
        }

        // Records where segment a-b passes close to segment p-q, or fails when
        // the two run alongside each other.
        private static bool CheckSegment(Vector3 a, Vector3 b, Vector3 dir, float length, Vector3 p, Vector3 q, List<HopCross> found)
        {
            // s and t are fractions 0 to 1 along each segment. Closest points OverlapDistance
            // (0.095) or more apart do not touch, just under two radii of 0.05.
            ClosestOnSegments(a, b, p, q, out float s, out float t);
            Vector3 pa = a + (b - a) * s;
            Vector3 pb = p + (q - p) * t;
            if ((pa - pb).magnitude >= OverlapDistance)
            {
                return true;
            }
            Vector3 otherDir = q - p;
            // A zero-length segment of the other pipe gives no direction and is ignored.
            if (otherDir.sqrMagnitude < 0.000001f)
            {
                return true;
            }
            otherDir = otherDir.normalized;
            // A dot above 0.9 in either sign means the two run within about 26 degrees of
            // parallel.
            if (Mathf.Abs(Vector3.Dot(dir, otherDir)) > 0.9f)
            {
                HopReason = "Pipes would overlap side by side";
                return false;
            }
            // T turns the fraction into a distance: s of 0.5 on a segment 4 long gives T 2.
            found.Add(new HopCross { T = s * length, Old = pb, Dir = otherDir });
            return true;
        }

        // Closest points of two segments, s along the first, t along the second.
        private static void ClosestOnSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            // Finds the closest points on the two infinite lines first, derives t from s, then
            // clamps t to its segment and recomputes s from the clamped end when t falls outside.
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            s = 0f;
            t = 0f;
            // Both segments are points, so both parameters stay 0.
            if (a <= 0.000001f && e <= 0.000001f)
            {
                return;
            }
            // The first segment is a point, so it is projected onto the second.
            if (a <= 0.000001f)
            {
                t = Mathf.Clamp01(f / e);
                return;
            }
            float c = Vector3.Dot(d1, r);
            if (e <= 0.000001f)
            {
                s = Mathf.Clamp01(-c / a);
                return;
            }
            float b = Vector3.Dot(d1, d2);
            float denom = a * e - b * b;
            // Parallel lines (denom near 0) take s as 0 and let the clamping of t settle the rest.
            s = denom > 0.000001f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
            t = (b * s + f) / e;
            // Past the start of the second segment, t clamps to 0 and s becomes the projection of
            // p2 onto the first segment; the branch below does the same for its end.
            if (t < 0f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
                return;
            }
            if (t > 1f)
            {
                t = 1f;
                s = Mathf.Clamp01((b - c) / a);
            }
        }

        // The normal of the nearest surface within reach along the six axis
        // directions, zero when there is none.
        private static Vector3 SurfaceNormalAt(Vector3 point)
        {
            // Casts 0.25 along each of the six world axes from the point, ignoring triggers, and
            // keeps the normal of the closest hit. A floor 0.1 below and a wall 0.2 to the side
            // give the floor's normal.
            Vector3[] directions =
            {
                Vector3.down, Vector3.up, Vector3.right, Vector3.left, Vector3.forward, Vector3.back
            };
            float best = float.MaxValue;
            Vector3 normal = Vector3.zero;
            foreach (Vector3 direction in directions)
            {
                if (Physics.Raycast(point, direction, out RaycastHit hit, 0.25f, draftMaskStatic, QueryTriggerInteraction.Ignore) && hit.distance < best)
                {
                    best = hit.distance;
                    normal = hit.normal;
                }
            }
            return normal;
        }

        // The whole route with hops added where it would pass over other
        // pipes. Returns null when it cannot: a crossing that is not being
        // turned into a hop, or a hop the spot has no room for.
        internal static List<Vector3> ApplyHops(List<Vector3> route)
        {
            // Cleared first, so a reason left from an earlier route is not shown for this one.
            HopReason = null;
            // With hops off, or with no pipes and fewer than four points (too few for a segment to
            // be checked against its own route), the same list object comes back.
            if (!HopEnabled || (Pipes.Count == 0 && route.Count < 4))
            {
                return route;
            }
            // result grows one segment at a time, so later segments are checked against hops
            // already inserted.
            List<Vector3> result = new List<Vector3>();
            result.Add(route[0]);
            for (int s = 0; s + 1 < route.Count; s++)
            {
                Vector3 a = route[s];
                Vector3 b = route[s + 1];
                List<HopCross> found = new List<HopCross>();
                // Any failure drops the whole route, with HopReason telling why.
                if (!Crossings(a, b, result, found))
                {
                    return null;
                }
                if (found.Count > 0 && !AddHops(result, a, b, found))
                {
                    return null;
                }
                result.Add(b);
            }
            return result;
        }

        /// <summary>
        /// Inserts four points per hop between a and b: a ground point, two raised points and
        /// another ground point, at distances t1 and t2 along the segment. For a run along a floor
        /// whose normal points up, the lift is straight up.
        /// </summary>
        private static bool AddHops(List<Vector3> result, Vector3 a, Vector3 b, List<HopCross> found)
        {
            Vector3 dir = (b - a) / Vector3.Distance(a, b);
            // The hop rises away from the surface the pipe runs over, straight
            // up where no surface is found.
            Vector3 surface = SurfaceNormalAt(a + dir * found[0].T);
            Vector3 lift = surface.sqrMagnitude > 0.01f ? surface : Vector3.up;
            // Removes the part of lift that runs along the pipe. Under 0.5 long means the segment
            // is within 30 degrees of that lift, so world up is tried next. A near-vertical
            // segment fails there too.
            lift -= dir * Vector3.Dot(lift, dir);
            if (lift.sqrMagnitude < 0.25f)
            {
                lift = Vector3.up - dir * Vector3.Dot(Vector3.up, dir);
                if (lift.sqrMagnitude < 0.25f)
                {
                    HopReason = "Not enough room to hop here";
                    return false;
                }
            }
            lift.Normalize();
            List<float> starts = new List<float>();
            List<float> ends = new List<float>();
            List<float> heights = new List<float>();
            foreach (HopCross cross in found)
            {
                // The crossed pipe's direction with its lift part removed. Under 0.25 long means
                // it runs mostly along the lift, so there is nothing to pass over.
                Vector3 other = cross.Dir - lift * Vector3.Dot(cross.Dir, lift);
                if (other.sqrMagnitude < 0.0625f)
                {
                    HopReason = "Cannot hop over a pipe that runs the same way";
                    return false;
                }
                // Sine of the angle between the pipes as seen along lift: 1 when square, and below
                // 0.25 (about 14 degrees) treated as side by side.
                float angle = Vector3.Cross(dir, other.normalized).magnitude;
                if (angle < 0.25f)
                {
                    HopReason = "Pipes would overlap side by side";
                    return false;
                }
                // Height needed to clear the crossed pipe; a pipe that is
                // already low enough needs no hop.
                float rise = Vector3.Dot(cross.Old - (a + dir * cross.T), lift) + HopSeparation;
                // With the crossed pipe's axis 0.05 below the route, rise is 0.07 and a hop is
                // made. At 0.15 below, rise is -0.03 and the route already clears it.
                if (rise <= 0.02f)
                {
                    continue;
                }
                // The shallower the crossing, the further out the risers go.
                float risen = RiserOffset / angle;
                // At a square crossing the hop spans 0.112 on either side; at a sine of 0.5 it
                // spans 0.224.
                starts.Add(cross.T - risen);
                ends.Add(cross.T + risen);
                heights.Add(rise);
            }
            // Walks the crossings in order and merges the next one while its start lies less than
            // HopGroup after the current end. An end at 1.1 and a next start at 1.4 merge, keeping
            // the greater end and height.
            int n = 0;
            while (n < starts.Count)
            {
                float t1 = starts[n];
                float t2 = ends[n];
                float h = heights[n];
                n++;
                while (n < starts.Count && starts[n] - t2 < HopGroup)
                {
                    t2 = Mathf.Max(t2, ends[n]);
                    h = Mathf.Max(h, heights[n]);
                    n++;
                }
                // On a segment 1 long, a hop from 0.02 to 0.3 fails because it starts before 0.05.
                if (t1 < HopRoom || t2 > Vector3.Distance(a, b) - HopRoom)
                {
                    HopReason = "Not enough room to hop here";
                    return false;
                }
                Vector3 p1 = a + dir * t1;
                Vector3 p2 = a + dir * t2;
                Vector3 up1 = p1 + lift * h;
                Vector3 up2 = p2 + lift * h;
                // The hop has to be clear of anything else in the world.
                if (Physics.CheckCapsule(p1, up1, Radius - 0.005f, draftMaskStatic, QueryTriggerInteraction.Ignore)
                    || Physics.CheckCapsule(up1, up2, Radius - 0.005f, draftMaskStatic, QueryTriggerInteraction.Ignore)
                    || Physics.CheckCapsule(up2, p2, Radius - 0.005f, draftMaskStatic, QueryTriggerInteraction.Ignore))
                {
                    HopReason = "Something is in the way of the hop";
                    return false;
                }
                // Appended before the caller adds b, so the points stay in order along the
                // segment.
                result.Add(p1);
                result.Add(up1);
                result.Add(up2);
                result.Add(p2);
            }
            return true;
        }

        private static bool Eligible(SocketRef socket)
        {
            return !drafting || CanFinish(socket);
        }

        /// <summary>
        /// Rejects a socket of the same kind as the start, one on the start piece, one used by a
        /// pipe other than the regrabbed one, and one farther than MaxPipeLength in a straight line
        /// from the start centre; item compatibility decides the rest.
        /// </summary>
        private static bool CanFinish(SocketRef socket)
        {
            if (socket.IsOutput == startIsOutput || socket.Owner == startPiece)
            {
                return false;
            }
            // The regrabbed pipe still holds both of its sockets, so it is skipped to let the pipe
            // go back to the socket it left.
            if (PipeAt(socket, regrabbed) != null)
            {
                return false;
            }
            if (Vector3.Distance(points[0], socket.Center) > MaxPipeLength)
            {
                return false;
            }
            return Compatible(socket);
        }

        // An output and an input fit when either of them takes any item, or
        // when they have an item in common.
        private static bool Compatible(SocketRef socket)
        {
            HashSet<string> output = startIsOutput ? startItems : socket.Items;
            HashSet<string> input = startIsOutput ? socket.Items : startItems;
            // A null set stands for a socket that takes any item.
            if (output == null || input == null)
            {
                return true;
            }
            foreach (string item in output)
            {
                if (input.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only for the local player. The right button is handled before the draft, so a hold
        /// that clears the draft keeps UpdateDraft from drawing it again this frame, and hover
        /// comes last.
        /// </summary>
        private void Update()
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            // With the pipe tool off, any draft and hold are dropped and hover is cleared on every
            // frame.
            if (!SocketPreview.PipeActive)
            {
                CancelDraft();
                rightActive = false;
                holdProgress = 0f;
                SetHover(null);
                PipeColors.Close();
                return;
            }
            PipeFlow.Draw();
            // While the colour picker's Step returns true, the rest of the frame is skipped and
            // hover is cleared.
            if (PipeColors.Step())
            {
                SetHover(null);
                return;
            }
            if (Input.GetKeyDown(HopKey))
            {
                HopEnabled = !HopEnabled;
                player.Message(MessageHud.MessageType.TopLeft, "Pipe hop: " + (HopEnabled ? "on" : "off"));
            }
            UpdateRight();
            UpdateDraft();
            // No hover while drawing. With ctrl held, the pipe under the crosshair comes first,
            // then a pipe on the aimed socket.
            Pipe hover = drafting ? null : (CtrlHeld() ? PipeUnderCrosshair() ?? AimedEnd() : AimedEnd());
            SetHover(hover);
        }

        private static bool CtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        // The pipe the crosshair is over, nearest to the line within
        // 0.12 of it.
        private static Pipe PipeUnderCrosshair()
        {
            // Tests each segment of every active pipe against the camera's forward ray, counting
            // only hits between 0 and 14 units along it. Each smaller gap tightens the limit, so
            // the pipe nearest the line wins, not the one nearest the camera.
            if (GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            Pipe best = null;
            float limit = 0.12f;
            foreach (Pipe pipe in Pipes)
            {
                if (pipe.Object == null || !pipe.Object.activeSelf)
                {
                    continue;
                }
                for (int n = 0; n + 1 < pipe.Points.Count; n++)
                {
                    float along;
                    float gap = RaySegmentDistance(cam.position, cam.forward, pipe.Points[n], pipe.Points[n + 1], out along);
                    if (along > 0f && along < 14f && gap < limit)
                    {
                        limit = gap;
                        best = pipe;
                    }
                }
            }
            return best;
        }

        // Closest distance from a ray to a segment, and how far along the ray
        // that happens, 0 at the origin.
        private static float RaySegmentDistance(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, out float along)
        {
            // Closest points between a ray and a segment: the ray parameter s is only kept at or
            // above 0, and t stays within the segment. When they are parallel, s stays 0 and the
            // origin is projected onto the segment.
            Vector3 d2 = b - a;
            Vector3 oa = origin - a;
            float aa = Vector3.Dot(direction, direction);
            float ab = Vector3.Dot(direction, d2);
            float bb = Vector3.Dot(d2, d2);
            float dot = Vector3.Dot(direction, oa);
            float e = Vector3.Dot(d2, oa);
            float denom = aa * bb - ab * ab;
            float s;
            float t;
            if (denom < 0.000001f)
            {
                s = 0f;
                t = bb > 0.000001f ? Mathf.Clamp01(e / bb) : 0f;
            }
            else
            {
                s = (ab * e - bb * dot) / denom;
                t = Mathf.Clamp01((aa * e - ab * dot) / denom);
                // s is taken again from the clamped t and kept at or past the origin; if it lands
                // on 0, t is projected from the origin instead.
                s = Mathf.Max(0f, (t * ab - dot) / aa);
                if (s <= 0f)
                {
                    t = bb > 0.000001f ? Mathf.Clamp01(e / bb) : 0f;
                }
            }
            along = s;
            // Distance between origin + direction * s and a + d2 * t.
            return ((oa + direction * s) - d2 * t).magnitude;
        }

        // Placing stops while drawing and while a pipe end is the target, so
        // going for a socket with the hammer does not place anything.
        internal static bool BlockMenu()
        {
            return SocketPreview.PipeActive && (drafting || AimedEnd() != null);
        }

        /// <summary>
        /// Pipe on the socket under the crosshair, leaving out a hidden one such as a pipe that was
        /// regrabbed.
        /// </summary>
        private static Pipe AimedEnd()
        {
            SocketRef aimed = SocketPreview.Aimed;
            if (aimed == null)
            {
                return null;
            }
            Pipe pipe = PipeAt(aimed, null);
            return pipe != null && pipe.Object.activeSelf ? pipe : null;
        }

        /// <summary>
        /// A press records its start time, and the ring fills while the button is held. At
        /// HoldSeconds the action fires once; a release before then acts only if it came under
        /// TapSeconds, so a release between 0.25 and 2 seconds does nothing.
        /// </summary>
        private static void UpdateRight()
        {
            if (Input.GetMouseButtonDown(1))
            {
                // a press counts while drawing, or on the end of a finished pipe
                rightActive = false;
                rightPipe = null;
                if (drafting)
                {
                    rightActive = true;
                }
                else
                {
                    Pipe aimed = AimedEnd();
                    if (aimed != null)
                    {
                        rightActive = true;
                        rightPipe = aimed;
                        rightSocket = SocketPreview.Aimed;
                    }
                }
                rightStart = Time.time;
                holdProgress = 0f;
            }
            if (!rightActive)
            {
                return;
            }
            float held = Time.time - rightStart;
            // Fill stays 0 for the first 0.25 seconds, then shows 0.125 and grows to 1 at two
            // seconds, so 1 second held shows 0.5.
            holdProgress = held >= TapSeconds ? held / HoldSeconds : 0f;
            if (held >= HoldSeconds)
            {
                // a full hold throws away the pipe in hand, or deletes the
                // aimed pipe
                rightActive = false;
                holdProgress = 0f;
                if (drafting)
                {
                    ClearDraft();
                    Sounds.Disconnect(SoundPosition());
                }
                else if (rightPipe != null)
                {
                    Remove(rightPipe);
                    Sounds.Disconnect(SoundPosition());
                    Plugin.Log.LogInfo("Pipe deleted");
                }
            }
            else if (Input.GetMouseButtonUp(1))
            {
                rightActive = false;
                holdProgress = 0f;
                if (held < TapSeconds)
                {
                    if (drafting)
                    {
                        Undo();
                    }
                    else if (rightPipe != null)
                    {
                        Regrab(rightPipe, rightSocket);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a left click, ignored within 0.2 seconds of the last one or while the tool is
        /// off. Without a draft it recolours with ctrl or starts a pipe; during a draft a socket
        /// click finishes when allowed, and any other click adds draftEnd as a bend when it is
        /// valid.
        /// </summary>
        internal void HandleClick()
        {
            if (Time.time - lastClick < 0.2f || !SocketPreview.PipeActive)
            {
                return;
            }
            lastClick = Time.time;
            SocketRef socket = SocketPreview.Aimed;
            if (!drafting && CtrlHeld())
            {
                // with ctrl held, a click on a pipe gives it the selected colour
                Pipe colored = PipeUnderCrosshair();
                if (colored != null)
                {
                    // A colour change happens only when the colour differs and PipeLine.Recolor
                    // succeeds. A click on a pipe stops here either way, so it never starts a
                    // draft.
                    if (colored.ColorIndex != PipeColors.Selected && PipeLine.Recolor(colored, PipeColors.Selected))
                    {
                        player.Message(MessageHud.MessageType.TopLeft, "Pipe color: " + PipeColors.Names[PipeColors.Selected]);
                        Sounds.Snap(SoundPosition());
                    }
                    return;
                }
            }
            if (!drafting)
            {
                // Only a socket with no pipe starts a draft; a used socket is taken up again
                // through a right tap.
                if (socket != null && PipeAt(socket, null) == null)
                {
                    points.Clear();
                    points.Add(socket.Center);
                    points.Add(socket.Center + socket.Normal * Stub);
                    startIsOutput = socket.IsOutput;
                    startPiece = socket.Owner;
                    startId = IdOf(socket.Owner);
                    startIndex = socket.Index;
                    startNormal = socket.Normal;
                    startItems = socket.Items;
                    regrabbed = null;
                    draftEnd = points[1];
                    // -1, so the next UpdateDraft builds a preview whatever was cached.
                    builtCount = -1;
                    drafting = true;
                    PlaySocket(socket.IsOutput);
                    Plugin.Log.LogInfo("Pipe started at " + socket.Center.ToString("F2") + " facing " + socket.Normal.ToString("F2"));
                }
            }
            else if (socket != null)
            {
                // A socket that cannot finish the pipe is ignored, not added as a bend.
                if (CanFinish(socket))
                {
                    Finish(socket);
                }
            }
            else if (draftValid)
            {
                points.Add(draftEnd);
                Sounds.Snap(SoundPosition());
                Plugin.Log.LogInfo("Pipe bend at " + draftEnd.ToString("F2"));
            }
        }

        private static void Finish(SocketRef end)
        {
            // Works on a copy, so the draft is kept unchanged if the hops fail and the player can
            // reroute.
            List<Vector3> route = new List<Vector3>(points);
            route.Add(end.Center + end.Normal * Stub);
            route.Add(end.Center);
            List<Vector3> withHops = ApplyHops(route);
            if (withHops == null)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The pipe has no room to pass over another pipe here");
                }
                return;
            }
            route = withHops;
            Pipe pipe = new Pipe();
            // Fields come from the start socket or the end socket according to direction, so the
            // Out fields are the output side either way.
            if (startIsOutput)
            {
                pipe.OutPiece = startPiece;
                pipe.OutId = startId;
                pipe.OutIndex = startIndex;
                pipe.OutNormal = startNormal;
                pipe.OutItems = startItems;
                pipe.InPiece = end.Owner;
                pipe.InId = IdOf(end.Owner);
                pipe.InIndex = end.Index;
                pipe.InNormal = end.Normal;
                pipe.InItems = end.Items;
            }
            else
            {
                // Reversed so the points run from the output socket to the input socket.
                route.Reverse();
                pipe.OutPiece = end.Owner;
                pipe.OutId = IdOf(end.Owner);
                pipe.OutIndex = end.Index;
                pipe.OutNormal = end.Normal;
                pipe.OutItems = end.Items;
                pipe.InPiece = startPiece;
                pipe.InId = startId;
                pipe.InIndex = startIndex;
                pipe.InNormal = startNormal;
                pipe.InItems = startItems;
            }
            // Stores each piece's ZDO position and prefab, or zero for both when it has no ZDO.
            FillEnd(pipe.OutPiece, out pipe.OutPos, out pipe.OutPrefab);
            FillEnd(pipe.InPiece, out pipe.InPos, out pipe.InPrefab);
            // Junction and adapter pieces get no flange at their end.
            pipe.OutFlange = !IsJunctionPiece(pipe.OutPiece);
            pipe.InFlange = !IsJunctionPiece(pipe.InPiece);
            pipe.Points = route;
            pipe.ColorIndex = PipeColors.Selected;
            PipeLine.Create(pipe);
            // Removed only once the new pipe exists; a failed hop check returns above with the old
            // pipe still hidden and the draft still open.
            if (regrabbed != null)
            {
                Remove(regrabbed);
                regrabbed = null;
            }
            drafting = false;
            points.Clear();
            if (draftObject != null)
            {
                draftObject.SetActive(false);
            }
            PlaySocket(end.IsOutput);
            Plugin.Log.LogInfo("Pipe finished, route " + string.Join(" | ", route.ConvertAll(v => v.ToString("F2")).ToArray()));
        }

        /// <summary>
        /// Ends a draft without building anything; a regrabbed pipe is shown again unchanged.
        /// </summary>
        internal static void CancelDraft()
        {
            if (!drafting)
            {
                return;
            }
            if (regrabbed != null)
            {
                regrabbed.Object.SetActive(true);
                regrabbed = null;
            }
            drafting = false;
            points.Clear();
            if (draftObject != null)
            {
                draftObject.SetActive(false);
            }
            Plugin.Log.LogInfo("Pipe cancelled");
        }

        // A regrabbed pipe in hand is thrown away, otherwise cancelling would
        // bring it back; a fresh pipe in progress has nothing yet.
        private static void ClearDraft()
        {
            if (!drafting)
            {
                return;
            }
            // regrabbed is cleared before CancelDraft, so that call cannot make the removed pipe
            // visible again.
            Pipe old = regrabbed;
            regrabbed = null;
            if (old != null)
            {
                Remove(old);
                Plugin.Log.LogInfo("Pipe cleared");
            }
            CancelDraft();
        }

        private static void Undo()
        {
            // Takes back the last bend; the start connector stays.
            if (points.Count > 2)
            {
                // The socket centre and stub end are never removed. After a regrab the kept route
                // counts as bends and can be undone back to the stub.
                points.RemoveAt(points.Count - 1);
                Sounds.Undo(SoundPosition());
            }
        }

        // Takes the pipe in hand off its end: the old pipe hides until the
        // new one finishes or is cancelled, the route keeps its shape, only
        // the two connector points are cut off, and the pipe comes back
        // towards the old socket.
        private static void Regrab(Pipe pipe, SocketRef socket)
        {
            // firstEnd is true when the aimed socket is the pipe's input end. The stored route
            // runs from output to input, so dropping its last two points cuts off that end's stub
            // and centre, and the draft restarts from the output; otherwise the route is reversed
            // first and the draft restarts from the input.
            ZDOID id = IdOf(socket.Owner);
            bool firstEnd = pipe.InId.Equals(id) && pipe.InIndex == socket.Index;
            List<Vector3> points = new List<Vector3>(pipe.Points);
            if (!firstEnd)
            {
                points.Reverse();
            }
            // Pipes built by Finish have at least four points, a centre and a stub at each end.
            points.RemoveAt(points.Count - 1);
            points.RemoveAt(points.Count - 1);
            PipeTool.points.Clear();
            PipeTool.points.AddRange(points);
            startIsOutput = firstEnd;
            startPiece = firstEnd ? pipe.OutPiece : pipe.InPiece;
            startId = firstEnd ? pipe.OutId : pipe.InId;
            startIndex = firstEnd ? pipe.OutIndex : pipe.InIndex;
            startNormal = firstEnd ? pipe.OutNormal : pipe.InNormal;
            startItems = firstEnd ? pipe.OutItems : pipe.InItems;
            regrabbed = pipe;
            pipe.Object.SetActive(false);
            // The free end starts at the last kept point, which is a stub end or the last bend.
            draftEnd = PipeTool.points[PipeTool.points.Count - 1];
            builtCount = -1;
            drafting = true;
            Plugin.Log.LogInfo("Pipe grabbed");
        }

        /// <summary>
        /// While drafting, the end snaps to a finishable aimed socket or else follows the crosshair
        /// hit, locked to one axis with shift held. ApplyHops and BuildMesh run only when a cached
        /// input differs.
        /// </summary>
        private void UpdateDraft()
        {
            if (!drafting)
            {
                return;
            }
            if (draftObject == null)
            {
                // Created once and reused for every later draft.
                draftObject = new GameObject("DRAROVIO_PipeDraft");
                draftFilter = draftObject.AddComponent<MeshFilter>();
                draftRenderer = draftObject.AddComponent<MeshRenderer>();
            }
            draftObject.SetActive(true);
            SocketRef socket = SocketPreview.Aimed;
            bool snap = socket != null && CanFinish(socket);
            if (snap)
            {
                draftEnd = socket.Center;
                draftValid = true;
            }
            else
            {
                Transform camera = GameCamera.instance.transform;
                RaycastHit hit;
                bool didHit = Physics.Raycast(camera.position, camera.forward, out hit, AimRange, draftMask, QueryTriggerInteraction.Ignore);
                if (didHit)
                {
                    // the end stops short of the surface it was hit on, so the
                    // last part of the pipe sits against the wall instead of
                    // cutting into it
                    Vector3 endPoint = hit.point + hit.normal * Radius;
                    if (!(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                    {
                        shiftActive = false;
                    }
                    else
                    {
                        if (!shiftActive || shiftPointCount != points.Count)
                        {
                            Piece facing = hit.collider.GetComponentInParent<Piece>();
                            shiftFrame = facing != null ? facing.transform.rotation : Quaternion.identity;
                            shiftAxis = -1;
                            shiftPointCount = points.Count;
                            shiftActive = true;
                        }
                        // measured from where the last segment begins
                        Vector3 anchor = points[points.Count - 1];
                        Vector3 delta = endPoint - anchor;
                        Vector3[] axes =
                        {
                            shiftFrame * Vector3.right, shiftFrame * Vector3.up, shiftFrame * Vector3.forward
                        };
                        // With world axes and the anchor at the origin, an end at (2, 0.3, 0.5)
                        // gives lengths 2, 0.3 and 0.5, so x is picked and the end becomes (2, 0,
                        // 0).
                        float[] lengths = { Vector3.Dot(delta, axes[0]), Vector3.Dot(delta, axes[1]), Vector3.Dot(delta, axes[2]) };
                        int longest = 0;
                        for (int n = 1; n < 3; n++)
                        {
                            if (Mathf.Abs(lengths[n]) > Mathf.Abs(lengths[longest]))
                            {
                                longest = n;
                            }
                        }
                        // the locked axis only changes when another one is
                        // clearly longer
                        if (shiftAxis < 0 || (longest != shiftAxis && Mathf.Abs(lengths[longest]) > Mathf.Abs(lengths[shiftAxis]) * 1.5f))
                        {
                            // With x locked at length 1, an end at (1, 0, 1.4) stays on x, while
                            // (1, 0, 1.6) moves the lock to z because 1.6 is more than 1.5.
                            shiftAxis = longest;
                        }
                        endPoint = anchor + axes[shiftAxis] * lengths[shiftAxis];
                    }
                    draftEnd = endPoint;
                }
                // Valid only with a hit within MaxPipeLength of the start centre; with no hit,
                // draftEnd keeps its last value but is invalid.
                draftValid = didHit && Vector3.Distance(points[0], draftEnd) <= MaxPipeLength;
            }
            // Nothing that shapes the mesh has changed, so the previous result is restored and the
            // work skipped: builtBase holds the validity before hops, builtValid the validity
            // after them.
            if (builtCount == points.Count && builtBase == draftValid && builtSnapped == snap
                && (builtEnd - draftEnd).sqrMagnitude < 0.0001f && builtHop == HopEnabled && builtPipes == Pipes.Count)
            {
                draftValid = builtValid;
                return;
            }
            builtCount = points.Count;
            builtBase = draftValid;
            builtSnapped = snap;
            builtEnd = draftEnd;
            builtHop = HopEnabled;
            builtPipes = Pipes.Count;
            List<Vector3> route = new List<Vector3>(points);
            if (snap)
            {
                // A snapped route ends with the socket's stub and centre, as Finish will build it.
                route.Add(socket.Center + socket.Normal * Stub);
                route.Add(socket.Center);
            }
            else
            {
                route.Add(draftEnd);
            }
            List<Vector3> withHops = ApplyHops(route);
            if (withHops == null)
            {
                // When the hop check fails, the route without hops is drawn with the invalid
                // material.
                draftValid = false;
            }
            else
            {
                route = withHops;
            }
            builtValid = draftValid;
            Mesh mesh;
            if (snap)
            {
                // junctions and adapters get neither a flange nor a cap at the
                // socket end
                bool noFlange = IsJunctionPiece(socket.Owner);
                mesh = BuildMesh(route, startNormal, !IsJunctionPiece(startPiece), socket.Normal, !noFlange, !noFlange);
            }
            else
            {
                // A free end has no flange and gets a ball cap.
                mesh = BuildMesh(route, startNormal, !IsJunctionPiece(startPiece), Vector3.zero, false, true);
            }
            // Each rebuild makes a new mesh, so the previous one is destroyed before it is
            // replaced.
            if (draftFilter.sharedMesh != null)
            {
                Destroy(draftFilter.sharedMesh);
            }
            draftFilter.sharedMesh = mesh;
            draftRenderer.sharedMaterial = draftValid ? PipeColors.Material(PipeColors.Selected) : GetInvalidMaterial();
        }

        private static bool builtBase;
        private static bool builtHop;

        private static void FillEnd(Piece piece, out Vector3 position, out int prefab)
        {
            position = Vector3.zero;
            prefab = 0;
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null)
            {
                position = zdo.GetPosition();
                prefab = zdo.GetPrefab();
            }
        }

        /// <summary>
        /// Decided from the piece's object name by the Conveyor junction and adapter checks.
        /// </summary>
        internal static bool IsJunctionPiece(Piece piece)
        {
            return piece != null && (Conveyor.IsJunction(piece.gameObject.name) || Conveyor.IsAdapter(piece.gameObject.name));
        }

        private static int draftMaskStatic;
        private const float OverlapDistance = 0.095f;

        /// <summary>
        /// Walks the route, collecting points for one swept tube. A usable corner is replaced by
        /// arc points, a near-straight corner passes through, and a reversal or a corner too tight
        /// to round ends the tube with a ball and starts a new one there. Each end then gets a
        /// flange as asked, and a last end without one gets a ball only when capLast is set.
        /// </summary>
        internal static Mesh BuildMesh(List<Vector3> route, Vector3 firstNormal, bool firstFlange, Vector3 lastNormal, bool lastFlange, bool capLast)
        {
            MeshBuilder builder = new MeshBuilder();
            List<Vector3> straight = new List<Vector3>();
            straight.Add(route[0]);
            for (int i = 1; i + 1 < route.Count; i++)
            {
                Vector3 corner = route[i];
                Vector3 fromDir = corner - route[i - 1];
                Vector3 toDir = route[i + 1] - corner;
                float fromLength = fromDir.magnitude;
                float toLength = toDir.magnitude;
                // Repeated points give no direction and are kept as they are.
                if (fromLength < 0.001f || toLength < 0.001f)
                {
                    straight.Add(corner);
                    continue;
                }
                fromDir /= fromLength;
                toDir /= toLength;
                float dot = Mathf.Clamp(Vector3.Dot(fromDir, toDir), -1f, 1f);
                float angle = Mathf.Acos(dot);
                // A turn under 0.05 radians, about 3 degrees, is kept as a plain point.
                if (angle < 0.05f)
                {
                    straight.Add(corner);
                    continue;
                }
                // A turn over 2.6 radians, about 149 degrees, is not rounded.
                if (angle > 2.6f)
                {
                    // bent back over itself, a sharp joint with a ball on it
                    straight.Add(corner);
                    builder.Sweep(straight, Radius, Sides);
                    builder.Sphere(corner, Radius);
                    straight.Clear();
                    straight.Add(corner);
                    continue;
                }
                // round the corner with an arc, using at most about half of
                // either segment
                float tangent = Mathf.Min(BendRadius * Mathf.Tan(angle * 0.5f), 0.48f * Mathf.Min(fromLength, toLength));
                // At a right angle tan(45 degrees) is 1, so on long segments tangent and arcRadius
                // are both 0.0625. With a shorter segment 0.1 long, both are 0.048, which is under
                // 0.0525, so the corner stays sharp.
                float arcRadius = tangent / Mathf.Tan(angle * 0.5f);
                if (arcRadius < 0.0525f)
                {
                    // too tight to round, a sharp joint as well
                    straight.Add(corner);
                    builder.Sweep(straight, Radius, Sides);
                    builder.Sphere(corner, Radius);
                    straight.Clear();
                    straight.Add(corner);
                    continue;
                }
                Vector3 arcStart = corner - fromDir * tangent;
                // Unit direction in the bend plane, perpendicular to the incoming leg and pointing
                // into the turn.
                Vector3 toward = (toDir - fromDir * dot).normalized;
                // One arc step per 0.35 radians, between 2 and 8; a right angle gives ceil(4.49) =
                // 5 steps and 6 points.
                int arcSteps = Mathf.Clamp(Mathf.CeilToInt(angle / 0.35f), 2, 8);
                for (int s = 0; s <= arcSteps; s++)
                {
                    float a = angle * s / arcSteps;
                    // The arc leaves arcStart tangent to the incoming leg and turns by the full
                    // angle, so its last point faces along the outgoing leg.
                    straight.Add(arcStart + toward * (arcRadius * (1f - Mathf.Cos(a))) + fromDir * (arcRadius * Mathf.Sin(a)));
                }
            }
            straight.Add(route[route.Count - 1]);
            builder.Sweep(straight, Radius, Sides);
            if (firstFlange)
            {
                builder.Flange(route[0], firstNormal);
            }
            if (lastFlange)
            {
                builder.Flange(route[route.Count - 1], lastNormal);
            }
            else if (capLast)
            {
                // an end without a flange is closed with a ball
                builder.Sphere(route[route.Count - 1], Radius);
            }
            return builder.ToMesh();
        }

        /// <summary>
        /// Loaded on the first call and shared by every caller after it.
        /// </summary>
        internal static Texture2D GetTexture()
        {
            if (pipeTexture == null)
            {
                pipeTexture = LoadTexture();
            }
            return pipeTexture;
        }

        /// <summary>
        /// Uses the first of the named shaders that is found, with the pipe texture and a white
        /// tint.
        /// </summary>
        private static Material GetFallbackMaterial()
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Diffuse");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            return new Material(shader) { mainTexture = GetTexture(), color = Color.white };
        }

        /// <summary>
        /// The first result, fallback included, is cached and returned by every later call.
        /// </summary>
        internal static Material GetPipeMaterial()
        {
            if (pipeMaterial != null)
            {
                return pipeMaterial;
            }
            Material material = null;
            // borrow the wood floor's material, skipping any snow variant
            if (ZNetScene.instance != null)
            {
                GameObject floor = ZNetScene.instance.GetPrefab("wood_floor");
                if (floor != null)
                {
                    foreach (MeshRenderer renderer in floor.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material candidate = renderer.sharedMaterial;
                        if (candidate == null)
                        {
                            continue;
                        }
                        if (candidate.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                            || candidate.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        material = candidate;
                        break;
                    }
                }
            }
            if (material == null)
            {
                Plugin.Log.LogWarning("No usable wood floor material found, using a plain material");
                pipeMaterial = GetFallbackMaterial();
                return pipeMaterial;
            }
            Plugin.Log.LogInfo("Pipe uses material " + material.name + " shader " + material.shader.name);
            // A copy, so the texture and property changes below leave the floor's own material
            // untouched.
            pipeMaterial = new Material(material);
            pipeMaterial.mainTexture = GetTexture();
            pipeMaterial.SetTexture("_BumpMap", null);
            pipeMaterial.color = Color.white;
            // no vertex noise deforming the pipe
            pipeMaterial.DisableKeyword("_VALUENOISEVERTEX_ON");
            if (pipeMaterial.HasProperty("_ValueNoiseVertex"))
            {
                pipeMaterial.SetFloat("_ValueNoiseVertex", 0f);
            }
            // no rain ripples on the pipe
            if (pipeMaterial.HasProperty("_RippleDistance"))
            {
                pipeMaterial.SetFloat("_RippleDistance", 0f);
            }
            return pipeMaterial;
        }

        /// <summary>
        /// Created once with a flat colour and used for the preview while the draft is invalid.
        /// </summary>
        private static Material GetInvalidMaterial()
        {
            if (invalidMaterial == null)
            {
                invalidMaterial = new Material(Shader.Find("Sprites/Default"));
                invalidMaterial.color = PipeInvalidColor;
            }
            return invalidMaterial;
        }

        /// <summary>
        /// A loaded file replaces the 2x2 placeholder's size and pixels; otherwise a single-colour
        /// 1x1 texture is used. Either way point filtering and repeat wrapping are set.
        /// </summary>
        private static Texture2D LoadTexture()
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            byte[] data = Assets.ReadBytes("DRAROVIO_pipe.png");
            if (data != null && TryLoadPng(texture, data))
            {
                Plugin.Log.LogInfo("Pipe texture loaded " + texture.width + "x" + texture.height);
            }
            else
            {
                Plugin.Log.LogWarning("DRAROVIO_pipe.png not found next to the mod, using a plain color");
                texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, new Color32(80, 53, 36, 255));
                texture.Apply();
            }
            // point filtering keeps the texture's pixels sharp
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 0;
            return texture;
        }

        // The tool icon, read from a file next to the mod.
        internal static Sprite LoadToolIcon()
        {
            // Null when the file is missing or cannot be decoded; the sprite pivots on its centre.
            byte[] data = Assets.ReadBytes("DRAROVIO_tool_icon.png");
            if (data == null)
            {
                return null;
            }
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!TryLoadPng(texture, data))
            {
                return null;
            }
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        // Through reflection, so no reference to the image conversion module
        // is needed.
        internal static bool TryLoadPng(Texture2D texture, byte[] bytes)
        {
            // Looks up ImageConversion.LoadImage(Texture2D, byte[]) by name at run time. Returns
            // false when the type or method is not found or the decode fails.
            System.Type type = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (type == null)
            {
                return false;
            }
            System.Reflection.MethodInfo method = type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            return method != null && (bool)method.Invoke(null, new object[] { texture, bytes });
        }

        /// <summary>
        /// Sets the tint through renderer.material, which in Unity gives each renderer its own
        /// material instance. Switching first restores the old pipe's tint from its colour index.
        /// </summary>
        private static void SetHover(Pipe pipe)
        {
            if (hovered == pipe)
            {
                return;
            }
            if (hovered != null && hovered.Renderer != null)
            {
                hovered.Renderer.material.color = PipeColors.Tint(hovered.ColorIndex);
            }
            hovered = pipe;
            if (hovered != null && hovered.Renderer != null)
            {
                hovered.Renderer.material.color = PipeColors.Tint(hovered.ColorIndex) * HoverTint;
            }
        }

        /// <summary>
        /// Finds a pipe attached at either end to this socket, matching the piece id and socket
        /// index, and skips ignore.
        /// </summary>
        internal static Pipe PipeAt(SocketRef socket, Pipe ignore)
        {
            ZDOID id = IdOf(socket.Owner);
            foreach (Pipe pipe in Pipes)
            {
                if (pipe == ignore)
                {
                    continue;
                }
                if ((pipe.OutId.Equals(id) && pipe.OutIndex == socket.Index) || (pipe.InId.Equals(id) && pipe.InIndex == socket.Index))
                {
                    return pipe;
                }
            }
            return null;
        }

        private static void Remove(Pipe pipe)
        {
            // The hover reference is dropped first, so SetHover will not later reach a deleted
            // pipe's renderer.
            if (hovered == pipe)
            {
                hovered = null;
            }
            Pipes.Remove(pipe);
            PipeLine.Delete(pipe);
        }

        /// <summary>
        /// ZDOID.None for a null piece or one with no view or ZDO.
        /// </summary>
        private static ZDOID IdOf(Piece piece)
        {
            if (piece == null)
            {
                return ZDOID.None;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        // Why a hop failed, shown below the crosshair, and the delete ring
        // filling around the crosshair while the right button is held.
        private void OnGUI()
        {
            // The note shows only while drafting an invalid route with hops on and a reason set. A
            // black copy 2 pixels down and to the right is drawn first as a shadow.
            if (drafting && !draftValid && !string.IsNullOrEmpty(HopReason) && HopEnabled)
            {
                if (noteStyle == null)
                {
                    noteStyle = new GUIStyle(GUI.skin.label);
                    noteStyle.alignment = TextAnchor.MiddleCenter;
                    noteStyle.fontSize = 20;
                    noteStyle.fontStyle = FontStyle.Bold;
                }
                Rect place = new Rect(Screen.width * 0.5f - 250f, Screen.height * 0.5f + 60f, 500f, 36f);
                GUI.color = Color.black;
                GUI.Label(new Rect(place.x + 2f, place.y + 2f, place.width, place.height), HopReason, noteStyle);
                GUI.color = new Color(1f, 0.55f, 0.5f);
                GUI.Label(place, HopReason, noteStyle);
                GUI.color = Color.white;
            }
            // Fill reaches 0.125 when the tap window ends, so the ring appears only once a press
            // has become a hold.
            if (!rightActive || holdProgress < 0.05f)
            {
                return;
            }
            if (white == null)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            const int segments = 48;
            Matrix4x4 keep = GUI.matrix;
            // Draws 48 short bars around the circle, starting at the top and running clockwise; a
            // bar is filled when its middle lies within holdProgress.
            for (int n = 0; n < segments; n++)
            {
                float at = (n + 0.5f) / segments;
                float angle = (at * 360f - 90f) * Mathf.Deg2Rad;
                Vector2 p = new Vector2(cx + Mathf.Cos(angle) * RingRadius, cy + Mathf.Sin(angle) * RingRadius);
                GUI.color = at <= holdProgress ? PipeInvalidColor : new Color(0.1f, 0.1f, 0.1f, 0.6f);
                // The matrix is reset before each rotation, because RotateAroundPivot builds on
                // the current matrix.
                GUI.matrix = keep;
                GUIUtility.RotateAroundPivot(at * 360f, p);
                GUI.DrawTexture(new Rect(p.x - 1.5f, p.y - 4f, 3f, 8f), white);
            }
            GUI.matrix = keep;
            GUI.color = Color.white;
        }
    }
}
