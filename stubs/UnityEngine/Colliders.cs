// Stand-in for Unity's colliders (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider):
// written from the plug-in's calls, with the world-space geometry that Physics queries use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set { enabledValue = value; }
        }

        public bool isTrigger { get; set; }

        // World-space box around the collider.
        public Bounds bounds
        {
            // This stub computes the box whatever the enabled state, while Unity gives an empty
            // box for a disabled collider or one on an inactive object.
            get { return WorldBounds(); }
        }

        // The nearest point of the collider to a position; the position itself when inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            return Closest(position);
        }

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal virtual Vector3 Closest(Vector3 point)
        {
            return WorldBounds().ClosestPoint(point);
        }

        // Distance from a point to the solid; 0 inside.
        internal virtual float Distance(Vector3 point)
        {
            return Vector3.Distance(Closest(point), point);
        }

        // Smallest distance from the segment a-b to the solid. Distance to a convex solid is convex along a line,
        // so a golden-section search finds it.
        internal virtual float SegmentDistance(Vector3 a, Vector3 b)
        {
            return Geometry.MinAlong(a, b, Distance);
        }

        // First entry of the ray (unit direction) into the collider within maxDistance; rays that start inside miss.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        // World center, rotation and half extents.
        private void Frame(out Vector3 c, out Quaternion r, out Vector3 e)
        {
            c = transform.TransformPoint(center);
            r = transform.rotation;
            e = Geometry.Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;
        }

        internal override Bounds WorldBounds()
        {
            Frame(out Vector3 c, out Quaternion r, out Vector3 e);
            Vector3 reach = Geometry.Abs(r * new Vector3(e.x, 0f, 0f)) + Geometry.Abs(r * new Vector3(0f, e.y, 0f)) + Geometry.Abs(r * new Vector3(0f, 0f, e.z));
            return new Bounds(c, reach * 2f);
        }

        internal override Vector3 Closest(Vector3 point)
        {
            Frame(out Vector3 c, out Quaternion r, out Vector3 e);
            Vector3 q = Quaternion.Inverse(r) * (point - c);
            q = new Vector3(Mathf.Clamp(q.x, -e.x, e.x), Mathf.Clamp(q.y, -e.y, e.y), Mathf.Clamp(q.z, -e.z, e.z));
            return c + r * q;
        }

        // Slab method in the box's own frame.
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Frame(out Vector3 c, out Quaternion r, out Vector3 e);
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c);
            Vector3 d = inv * direction;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            Vector3 face = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > e[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i];
                float t2 = (e[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2);
                float far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    face = Vector3.zero;
                    face[i] = d[i] > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, far);
            }
            if (enter > exit || enter < 0f || enter > maxDistance)
            {
                return false;
            }
            distance = enter;
            normal = r * face;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        private void Frame(out Vector3 c, out float rad)
        {
            c = transform.TransformPoint(center);
            rad = radius * Geometry.MaxAbs(transform.lossyScale);
        }

        internal override Bounds WorldBounds()
        {
            Frame(out Vector3 c, out float rad);
            return new Bounds(c, Vector3.one * (rad * 2f));
        }

        internal override Vector3 Closest(Vector3 point)
        {
            Frame(out Vector3 c, out float rad);
            Vector3 away = point - c;
            return away.magnitude <= rad ? point : c + away.normalized * rad;
        }

        internal override float Distance(Vector3 point)
        {
            Frame(out Vector3 c, out float rad);
            return Math.Max(0f, Vector3.Distance(point, c) - rad);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Frame(out Vector3 c, out float rad);
            if (!Geometry.RaySphere(origin, direction, c, rad, out float t) || t > maxDistance)
            {
                return false;
            }
            distance = t;
            normal = (origin + direction * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z axis.
        public int direction { get; set; } = 1;

        // World end points of the core segment and the world radius.
        private void Frame(out Vector3 a, out Vector3 b, out float rad)
        {
            Vector3 s = Geometry.Abs(transform.lossyScale);
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            float radial = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != axis)
                {
                    radial = Math.Max(radial, s[i]);
                }
            }
            rad = radius * radial;
            float half = Math.Max(height * s[axis] * 0.5f - rad, 0f);
            Vector3 c = transform.TransformPoint(center);
            Vector3 up = (transform.rotation * local).normalized;
            a = c - up * half;
            b = c + up * half;
        }

        internal override Bounds WorldBounds()
        {
            Frame(out Vector3 a, out Vector3 b, out float rad);
            Bounds box = new Bounds(a, Vector3.one * (rad * 2f));
            box.Encapsulate(new Bounds(b, Vector3.one * (rad * 2f)));
            return box;
        }

        internal override Vector3 Closest(Vector3 point)
        {
            Frame(out Vector3 a, out Vector3 b, out float rad);
            Vector3 core = Geometry.ClosestOnSegment(point, a, b);
            Vector3 away = point - core;
            return away.magnitude <= rad ? point : core + away.normalized * rad;
        }

        internal override float Distance(Vector3 point)
        {
            Frame(out Vector3 a, out Vector3 b, out float rad);
            return Math.Max(0f, Vector3.Distance(point, Geometry.ClosestOnSegment(point, a, b)) - rad);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Frame(out Vector3 a, out Vector3 b, out float rad);
            if (Vector3.Distance(origin, Geometry.ClosestOnSegment(origin, a, b)) < rad)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            float t;
            if (Geometry.RaySphere(origin, dir, a, rad, out t))
            {
                best = Math.Min(best, t);
            }
            if (Geometry.RaySphere(origin, dir, b, rad, out t))
            {
                best = Math.Min(best, t);
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len;
                Vector3 w = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u);
                Vector3 wp = w - u * Vector3.Dot(w, u);
                float qa = Vector3.Dot(dp, dp);
                float qb = 2f * Vector3.Dot(wp, dp);
                float qc = Vector3.Dot(wp, wp) - rad * rad;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + dir * t, u);
                    if (t >= 0f && along >= 0f && along <= len)
                    {
                        best = Math.Min(best, t);
                    }
                }
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance)
            {
                return false;
            }
            Vector3 hit = origin + dir * best;
            distance = best;
            normal = (hit - Geometry.ClosestOnSegment(hit, a, b)).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh mesh;
        private bool meshSet;

        // Unset, it takes the mesh of the object's MeshFilter, as when the engine adds one.
        public Mesh sharedMesh
        {
            get
            {
                // Until a mesh is assigned, this stub reads the MeshFilter's mesh on every call,
                // so later changes to that filter show up here; Unity copies the filter's mesh
                // into the collider once, when the collider is added.
                if (!meshSet)
                {
                    MeshFilter filter = GetComponent<MeshFilter>();
                    return filter != null ? filter.sharedMesh : null;
                }
                return mesh;
            }
            set
            {
                mesh = value;
                meshSet = true;
            }
        }

        public bool convex { get; set; }

        // World-space triangle corners, three per triangle.
        private bool Triangles(out Vector3[] world, out int[] tris)
        {
            world = null;
            tris = null;
            Mesh m = sharedMesh;
            if (m == null)
            {
                return false;
            }
            Vector3[] local = m.vertices;
            tris = m.triangles;
            if (local == null || tris == null || tris.Length < 3)
            {
                return false;
            }
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                world[i] = toWorld.MultiplyPoint3x4(local[i]);
            }
            return true;
        }

        internal override Bounds WorldBounds()
        {
            if (!Triangles(out Vector3[] world, out int[] tris) || world.Length == 0)
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            Bounds box = new Bounds(world[0], Vector3.zero);
            foreach (Vector3 v in world)
            {
                box.Encapsulate(v);
            }
            return box;
        }

        // Inside a convex hull: on the same side of every face plane.
        private static bool InsideHull(Vector3 point, Vector3[] world, int[] tris)
        {
            bool front = false;
            bool back = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]];
                Vector3 n = Vector3.Cross(world[tris[i + 1]] - a, world[tris[i + 2]] - a);
                float side = Vector3.Dot(point - a, n);
                if (side > 1e-7f)
                {
                    front = true;
                }
                else if (side < -1e-7f)
                {
                    back = true;
                }
                if (front && back)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unity supports ClosestPoint only on box, sphere, capsule and convex mesh colliders,
        /// while this stub also answers for a non-convex mesh with the nearest point on its
        /// triangles.
        /// </summary>
        internal override Vector3 Closest(Vector3 point)
        {
            if (!Triangles(out Vector3[] world, out int[] tris))
            {
                return transform.position;
            }
            // With convex set, this stub tests against the mesh's own triangles as given; Unity
            // instead builds a convex hull from the mesh's vertices, so a mesh that is not already
            // convex behaves differently here.
            if (convex && InsideHull(point, world, tris))
            {
                return point;
            }
            Vector3 best = point;
            float bestSqr = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 q = Geometry.ClosestOnTriangle(point, world[tris[i]], world[tris[i + 1]], world[tris[i + 2]]);
                float sqr = (q - point).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = q;
                }
            }
            return best;
        }

        internal override float SegmentDistance(Vector3 from, Vector3 to)
        {
            if (!Triangles(out Vector3[] world, out int[] tris))
            {
                return float.PositiveInfinity;
            }
            if (convex && (InsideHull(from, world, tris) || InsideHull(to, world, tris)))
            {
                return 0f;
            }
            float best = float.PositiveInfinity;
            Vector3 lo = Vector3.Min(from, to);
            Vector3 hi = Vector3.Max(from, to);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]];
                Vector3 b = world[tris[i + 1]];
                Vector3 c = world[tris[i + 2]];
                // Skip triangles whose box is farther from the segment's box than the best so far.
                Vector3 tlo = Vector3.Min(a, Vector3.Min(b, c));
                Vector3 thi = Vector3.Max(a, Vector3.Max(b, c));
                Vector3 gap = Vector3.Max(Vector3.Max(tlo - hi, lo - thi), Vector3.zero);
                if (gap.magnitude >= best)
                {
                    continue;
                }
                float d = Geometry.MinAlong(from, to, p => Vector3.Distance(p, Geometry.ClosestOnTriangle(p, a, b, c)));
                best = Math.Min(best, d);
            }
            return best;
        }

        // Both faces of a triangle are hit; the normal faces the ray.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (!Triangles(out Vector3[] world, out int[] tris))
            {
                return false;
            }
            if (convex && InsideHull(origin, world, tris))
            {
                return false;
            }
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]];
                Vector3 b = world[tris[i + 1]];
                Vector3 c = world[tris[i + 2]];
                // Unity's raycasts skip the back faces of mesh colliders unless
                // Physics.queriesHitBackfaces is set, so this stub reports hits that Unity would
                // miss.
                if (Geometry.RayTriangle(origin, dir, a, b, c, out float t) && t < best)
                {
                    best = t;
                    normal = Vector3.Cross(b - a, c - a).normalized;
                }
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance)
            {
                normal = Vector3.zero;
                return false;
            }
            if (Vector3.Dot(normal, dir) > 0f)
            {
                normal = -normal;
            }
            distance = best;
            return true;
        }
    }

    // Shared geometry for the collider shapes.
    internal static class Geometry
    {
        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        }

        internal static float MaxAbs(Vector3 v)
        {
            return Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float sqr = ab.sqrMagnitude;
            if (sqr < 1e-12f)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / sqr);
            return a + ab * t;
        }

        // Entry distance of a ray (unit direction) into a sphere; a ray starting inside misses.
        internal static bool RaySphere(Vector3 origin, Vector3 dir, Vector3 c, float rad, out float t)
        {
            t = 0f;
            Vector3 m = origin - c;
            float cc = Vector3.Dot(m, m) - rad * rad;
            if (cc < 0f)
            {
                return false;
            }
            float b = Vector3.Dot(m, dir);
            float disc = b * b - cc;
            if (b > 0f || disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        // Ray against a triangle from either side (Moller-Trumbore).
        internal static bool RayTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(dir, q) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        // Nearest point of triangle abc to p, by the region of p against the corners and edges.
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                return b;
            }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                return a + ab * (d1 / (d1 - d3));
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                return c;
            }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                return a + ac * (d2 / (d2 - d6));
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            }
            float sum = va + vb + vc;
            if (Math.Abs(sum) < 1e-20f)
            {
                return a;
            }
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        // Minimum of a convex function of the point along segment a-b (golden-section search).
        internal static float MinAlong(Vector3 a, Vector3 b, Func<Vector3, float> f)
        {
            const float ratio = 0.618034f;
            float lo = 0f;
            float hi = 1f;
            float x1 = hi - ratio * (hi - lo);
            float x2 = lo + ratio * (hi - lo);
            float f1 = f(Vector3.LerpUnclamped(a, b, x1));
            float f2 = f(Vector3.LerpUnclamped(a, b, x2));
            for (int i = 0; i < 40 && (f1 > 0f || f2 > 0f); i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - ratio * (hi - lo);
                    f1 = f(Vector3.LerpUnclamped(a, b, x1));
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + ratio * (hi - lo);
                    f2 = f(Vector3.LerpUnclamped(a, b, x2));
                }
            }
            return Math.Min(Math.Min(f1, f2), Math.Min(f(a), f(b)));
        }
    }
}
