/*
 * Turns a raw placement point into a snapped one. Apply gathers nearby rail pieces lying in the
 * placement plane and gives each two perpendicular lines through its centre. It takes the nearest
 * line as the axis and a non-parallel line from another piece to cross it with. Spans turns every
 * neighbour sitting on a line into a forbidden interval of ghost positions along it, and Clear and
 * Slide test or resolve positions against those intervals. Slide can hold the ghost at a
 * remembered spot across calls through static lock fields, which Apply clears on most paths that
 * do not slide.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // Hold Shift while placing to snap the ghost onto lines running through nearby,
    // already-placed rail pieces lying in the same plane. Where two such lines cross
    // and the spot is clear, the ghost takes the crossing; otherwise it slides along
    // the nearest line, preferring a repeat of the spacing already used between
    // pieces on it, and is never left overlapping a neighbour.
    internal static class RailSnap
    {
        /// <summary>
        /// When false, Apply returns the point unchanged.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Extra clearance added between the ghost's and a neighbour's extents; it is also the
        /// half-width of the span around a neighbour that has no box.
        /// </summary>
        internal static float MinGap = 0.03f;

        /// <summary>
        /// Added on both sides of each box's projected half-extent.
        /// </summary>
        private const float SideMargin = 0.06f;
        /// <summary>
        /// Distance reserved past each end of a box along its local Z, in front of and behind every
        /// piece.
        /// </summary>
        private const float PortZone = 0.2245f;
        /// <summary>
        /// Largest perpendicular distance at which a line can be chosen as the axis or the
        /// crossing.
        /// </summary>
        private const float Capture = 0.15f;
        /// <summary>
        /// A spacing spot must be this close to the cursor to lock on, and the cursor must drift
        /// farther than SoftRelease (0.06) to let go, so the lock does not flicker at the boundary.
        /// </summary>
        private const float SoftCapture = 0.04f;
        private const float SoftRelease = 0.06f;
        /// <summary>
        /// Search radius for neighbours; OnRail is how close a piece's centre must be to a line to
        /// count as sitting on it.
        /// </summary>
        private const float Reach = 8f;
        private const float OnRail = 0.02f;

        // The spot along a rail the ghost is held at between frames.
        private static bool lockActive;
        /// <summary>
        /// lockOrigin and lockDir identify the line the lock belongs to; lockT is the held position
        /// along it.
        /// </summary>
        private static Vector3 lockOrigin;
        private static Vector3 lockDir;
        private static float lockT;

        private static bool ShiftHeld()
        {
            // Either Shift key enables snapping.
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsRailPiece(string name)
        {
            return name.StartsWith(Conveyor.PieceName) || Conveyor.IsJunction(name);
        }

        internal static Vector3 Apply(Piece prefab, GameObject ghost, Vector3 point,
                                      Vector3 normal, Quaternion rotation)
        {
            if (!Enabled || !ShiftHeld())
            {
                lockActive = false;
                return point;
            }
            // The prefab's BoxCollider serves as the ghost's footprint; without one the point
            // passes through unchanged and the lock is left as it was.
            BoxCollider ghostBox = prefab.GetComponent<BoxCollider>();
            if (ghostBox == null)
            {
                return point;
            }

            List<Piece> neighbors = Neighbors(ghost, point, normal);
            if (neighbors.Count == 0)
            {
                lockActive = false;
                return point;
            }

            List<Rail> rails = new List<Rail>();
            foreach (Piece neighbor in neighbors)
            {
                AddRails(rails, neighbor, normal);
            }

            // Axis first, then a second rail not parallel to it to cross with.
            int axis = -1;
            float best = Capture;
            for (int i = 0; i < rails.Count; i++)
            {
                // The perpendicular distance from the point to each line. For example, a point 0.1
                // off a line can become the axis, while one 0.2 off cannot.
                float offset = Mathf.Abs(Vector3.Dot(point - rails[i].Origin, rails[i].Perp));
                if (offset < best)
                {
                    best = offset;
                    axis = i;
                }
            }
            if (axis < 0)
            {
                lockActive = false;
                return point;
            }
            int crossing = -1;
            best = Capture;
            for (int i = 0; i < rails.Count; i++)
            {
                // The two lines from the same piece share its centre, so a crossing must come from
                // another piece and must differ in direction by more than about 25.8° (|cos| ≤
                // 0.9).
                if (i == axis || rails[i].Owner == rails[axis].Owner)
                {
                    continue;
                }
                if (Mathf.Abs(Vector3.Dot(rails[i].Dir, rails[axis].Dir)) > 0.9f)
                {
                    continue;
                }
                float offset = Mathf.Abs(Vector3.Dot(point - rails[i].Origin, rails[i].Perp));
                if (offset < best)
                {
                    best = offset;
                    crossing = i;
                }
            }

            Vector3 solved;
            // The crossing point must be free on both lines; otherwise the ghost slides along the
            // axis instead.
            if (crossing >= 0 && Intersect(rails[axis], rails[crossing], out solved)
                && Clear(solved, rails[axis], neighbors, ghostBox, rotation)
                && Clear(solved, rails[crossing], neighbors, ghostBox, rotation))
            {
                lockActive = false;
                return solved;
            }
            return Slide(rails[axis], point, neighbors, ghostBox, rotation);
        }

        private static List<Piece> Neighbors(GameObject ghost, Vector3 point, Vector3 normal)
        {
            List<Piece> candidates = new List<Piece>();
            // Every placed piece is scanned on each call.
            foreach (Piece candidate in Piece.s_allPieces)
            {
                if (candidate == null || candidate.gameObject == ghost
                    || !IsRailPiece(candidate.gameObject.name))
                {
                    continue;
                }
                ZNetView view = candidate.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                Vector3 offset = candidate.transform.position - point;
                if (offset.sqrMagnitude > Reach * Reach)
                {
                    continue;
                }
                // Keeps pieces whose up lies within about 11.5° of the normal (dot ≥ 0.98) and
                // whose centre is within 0.12 of the plane.
                if (Vector3.Dot(candidate.transform.up, normal) < 0.98f)
                {
                    continue;
                }
                if (Mathf.Abs(Vector3.Dot(offset, normal)) > 0.12f)
                {
                    continue;
                }
                candidates.Add(candidate);
            }
            return candidates;
        }

        private static void AddRails(List<Rail> rails, Piece piece, Vector3 normal)
        {
            // On a wall, world up projected into the plane gives the line direction. On a floor
            // the projection is near zero, so the piece's forward is used. A plane tilted 45°
            // projects to about 0.707 and still uses up.
            Vector3 axis = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (axis.magnitude < 0.5f)
            {
                axis = Vector3.ProjectOnPlane(piece.transform.forward, normal);
            }
            if (axis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            axis.Normalize();
            // The second rail swaps Dir and Perp, so each line's Perp always measures distance off
            // that line.
            Vector3 perp = Vector3.Cross(normal, axis).normalized;
            Vector3 origin = piece.transform.position;
            rails.Add(new Rail { Origin = origin, Dir = axis, Perp = perp, Owner = piece });
            rails.Add(new Rail { Origin = origin, Dir = perp, Perp = axis, Owner = piece });
        }

        private static bool Intersect(Rail a, Rail b, out Vector3 point)
        {
            point = Vector3.zero;
            // Near zero means the lines are parallel and have no single crossing.
            float project = Vector3.Dot(a.Dir, b.Perp);
            if (Mathf.Abs(project) < 0.0001f)
            {
                return false;
            }
            // Solves for the s at which a.Origin + a.Dir·s has no offset along b.Perp, giving s =
            // (b.Origin − a.Origin)·b.Perp / (a.Dir·b.Perp). For example, with a along x from the
            // origin and b vertical through x = 2 (Perp along x), s = 2.
            float along = Vector3.Dot(b.Origin - a.Origin, b.Perp) / project;
            point = a.Origin + a.Dir * along;
            return true;
        }

        private static void Extent(Quaternion rotation, BoxCollider box, Vector3 dir,
                                   out float min, out float max)
        {
            // Projects the rotated box onto dir: its centre plus the sum of each local axis's
            // |cos| times the half-size, plus SideMargin.
            float center = Vector3.Dot(rotation * box.center, dir);
            float reach = Mathf.Abs(Vector3.Dot(rotation * Vector3.right, dir)) * box.size.x * 0.5f
                        + Mathf.Abs(Vector3.Dot(rotation * Vector3.up, dir)) * box.size.y * 0.5f
                        + Mathf.Abs(Vector3.Dot(rotation * Vector3.forward, dir)) * box.size.z * 0.5f
                        + SideMargin;
            min = center - reach;
            max = center + reach;

            // The two port points lie on the box's local Z axis, PortZone beyond each end, and
            // they widen the range without SideMargin. For example, a box 0.5 deep puts them
            // 0.4745 from its centre.
            float port = box.size.z * 0.5f + PortZone;
            float a = Vector3.Dot(rotation * (box.center + new Vector3(0f, 0f, port)), dir);
            float b = Vector3.Dot(rotation * (box.center - new Vector3(0f, 0f, port)), dir);
            min = Mathf.Min(min, Mathf.Min(a, b));
            max = Mathf.Max(max, Mathf.Max(a, b));
        }

        private static bool OnThisRail(Rail rail, Piece piece)
        {
            // True when the piece's centre lies within OnRail of the line.
            return Mathf.Abs(Vector3.Dot(piece.transform.position - rail.Origin, rail.Perp))
                   < OnRail;
        }

        private static void Spans(Rail rail, List<Piece> neighbors, BoxCollider ghostBox,
                                  Quaternion rotation,
                                  List<float> lows, List<float> highs, List<float> centers)
        {
            float ghostMin, ghostMax;
            Extent(rotation, ghostBox, rail.Dir, out ghostMin, out ghostMax);

            foreach (Piece candidate in neighbors)
            {
                if (!OnThisRail(rail, candidate))
                {
                    continue;
                }
                BoxCollider box = candidate.GetComponent<BoxCollider>();
                // The ghost at t overlaps this neighbour when its extent meets the neighbour's,
                // widened by MinGap. For example, a neighbour at 1 and a ghost each reaching ±0.3
                // block t between 0.37 and 1.63.
                float position = Vector3.Dot(candidate.transform.position - rail.Origin, rail.Dir);
                centers.Add(position);
                if (box == null)
                {
                    lows.Add(position - MinGap);
                    highs.Add(position + MinGap);
                    continue;
                }
                float candMin, candMax;
                Extent(candidate.transform.rotation, box, rail.Dir, out candMin, out candMax);
                lows.Add(position + candMin - ghostMax - MinGap);
                highs.Add(position + candMax - ghostMin + MinGap);
            }
        }

        private static bool Inside(List<float> lows, List<float> highs, float t)
        {
            for (int i = 0; i < lows.Count; i++)
            {
                // The 0.0005 tolerance lets a position exactly on an edge, as the push in Slide
                // produces, count as outside.
                if (t > lows[i] + 0.0005f && t < highs[i] - 0.0005f)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Clear(Vector3 position, Rail rail, List<Piece> neighbors,
                                  BoxCollider ghostBox, Quaternion rotation)
        {
            List<float> lows = new List<float>();
            List<float> highs = new List<float>();
            List<float> centers = new List<float>();
            Spans(rail, neighbors, ghostBox, rotation, lows, highs, centers);
            // Only the position's coordinate along the rail is tested; its perpendicular offset is
            // ignored.
            return !Inside(lows, highs, Vector3.Dot(position - rail.Origin, rail.Dir));
        }

        private static Vector3 Slide(Rail rail, Vector3 point, List<Piece> neighbors,
                                     BoxCollider ghostBox, Quaternion rotation)
        {
            List<float> lows = new List<float>();
            List<float> highs = new List<float>();
            List<float> centers = new List<float>();
            Spans(rail, neighbors, ghostBox, rotation, lows, highs, centers);

            float t = Vector3.Dot(point - rail.Origin, rail.Dir);
            float positionT = t;

            // The lock holds only on the same line: its origin lies on this rail, the directions
            // are within about 8° (|cos| > 0.99), the cursor is within SoftRelease of the spot,
            // and the spot is still free.
            if (lockActive && Mathf.Abs(Vector3.Dot(lockOrigin - rail.Origin, rail.Perp))
                                 < OnRail
                && Mathf.Abs(Vector3.Dot(lockDir, rail.Dir)) > 0.99f
                && Mathf.Abs(t - lockT) < SoftRelease && !Inside(lows, highs, lockT))
            {
                positionT = lockT;
            }
            else
            {
                lockActive = false;
                List<float> gaps = new List<float>();
                // Distinct spacings between neighbouring centres are collected, ignoring gaps of
                // 0.01 or less and merging those within 0.005. For example, centres at 0, 1 and
                // 2.5 give gaps of 1 and 1.5.
                List<float> ordered = new List<float>(centers);
                ordered.Sort();
                for (int i = 1; i < ordered.Count; i++)
                {
                    float gap = ordered[i] - ordered[i - 1];
                    if (gap > 0.01f && !gaps.Exists(delegate (float g)
                    {
                        return Mathf.Abs(g - gap) < 0.005f;
                    }))
                    {
                        gaps.Add(gap);
                    }
                }
                // Each centre plus or minus each gap is a candidate spot; the nearest free one
                // within SoftCapture becomes the position and the new lock. For example, a cursor
                // at 3.48 snaps to 2.5 + 1 = 3.5.
                float best = SoftCapture;
                foreach (float center in centers)
                {
                    foreach (float gap in gaps)
                    {
                        for (int sign = -1; sign <= 1; sign += 2)
                        {
                            float candidate = center + sign * gap;
                            float distance = Mathf.Abs(candidate - t);
                            if (distance < best && !Inside(lows, highs, candidate))
                            {
                                best = distance;
                                positionT = candidate;
                                lockActive = true;
                                lockOrigin = rail.Origin;
                                lockDir = rail.Dir;
                                lockT = candidate;
                            }
                        }
                    }
                }
            }

            // Never settle inside a neighbour's span; push out to the nearer edge.
            for (int pass = 0; pass < 6; pass++)
            {
                bool blocked = false;
                for (int i = 0; i < lows.Count; i++)
                {
                    // A blocked position is pushed to the nearer edge of the interval, and passes
                    // repeat because that edge can fall inside another interval. For example, 1.1
                    // in (0.37, 1.63) is 0.73 from the low edge and 0.53 from the high one, so it
                    // moves to 1.63.
                    if (positionT > lows[i] + 0.0005f && positionT < highs[i] - 0.0005f)
                    {
                        positionT = positionT - lows[i] < highs[i] - positionT
                            ? lows[i] : highs[i];
                        blocked = true;
                    }
                }
                if (!blocked)
                {
                    break;
                }
            }
            // The result lies on the line itself, so the point's offset off the line and out of
            // the plane is dropped.
            return rail.Origin + rail.Dir * positionT;
        }

        /// <summary>
        /// Dir runs along the line and Perp lies in the plane across it; Owner keeps a piece's two
        /// lines from being crossed with each other.
        /// </summary>
        private struct Rail
        {
            public Vector3 Origin;
            public Vector3 Dir;
            public Vector3 Perp;
            public Piece Owner;
        }
    }
}
