/*
 * Collects vertices, normals, UVs and triangle indices across any number of calls to Tube, Disc,
 * Sphere, Sweep and Flange, and ToMesh then copies them into one Unity Mesh. Each shape records
 * vertices.Count as its start before adding vertices, so its triangle indices point only at its
 * own vertices. Triangle reads the normal already stored for its first corner, so every shape adds
 * a vertex's normal before it indexes that vertex. UVs are world distances divided by Tile, so
 * textures keep the same scale on shapes of any size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix {
    // one object, many soft round segments: far fewer draw calls than one per segment
    internal class MeshBuilder {
        /// <summary>
        /// World units per texture repeat: a length of 7.68 along a tube covers V from 0 to 2.
        /// </summary>
        public const float Tile = 3.84f;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// A unit vector at right angles to axis, taken from the cross product with up. When axis
        /// lies within about 0.1 radians of up or down, the cross product is too short to trust
        /// (squared length under 0.01 for a unit axis), so right is used instead.
        /// </summary>
        private static Vector3 Perpendicular(Vector3 axis) {
            var perp = Vector3.Cross(axis, Vector3.up);
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.Cross(axis, Vector3.right);
            return perp.normalized;
        }

        // orient every face outward, whatever order the vertices were given in
        private void Triangle(int a, int b, int c) {
            // If the face's own normal points against the stored normal of corner a, b and c are
            // swapped, which reverses the winding. A zero-area face gives a dot product of 0 and
            // keeps its given order.
            var cross = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            if (Vector3.Dot(cross, normals[a]) < 0) {
                var t = b;
                b = c;
                c = t;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// An open cylinder with no end caps. It is made of sides + 1 pairs of vertices, with the
        /// from-end vertex at even offsets and the to-end vertex at odd ones. The last pair repeats
        /// the first pair's position so U can end at the circumference instead of wrapping back to
        /// 0. distance is where the tube starts along a longer run, so V continues from there.
        /// </summary>
        public void Tube(Vector3 from, Vector3 to, float radius, int sides, float distance) {
            var axis = (to - from);
            var length = axis.magnitude;
            // A zero-length tube adds nothing, and this avoids dividing by the length below.
            if (length < 0.0001f) return;
            axis /= length;
            var perp = Perpendicular(axis);
            var perp2 = Vector3.Cross(axis, perp);
            var start = vertices.Count;
            for (var j = 0; j <= sides; j++) {
                var u = (float) j / sides;
                var angle = u * Mathf.PI * 2f;
                var direction = perp * Mathf.Cos(angle) + perp2 * Mathf.Sin(angle);
                // U runs from 0 up to circumference / Tile; with radius 0.1 that is 2π·0.1/3.84 ≈
                // 0.164.
                var wrap = u * (Mathf.PI * 2f * radius / Tile);
                vertices.Add(from + direction * radius);
                normals.Add(direction);
                uvs.Add(new Vector2(wrap, distance / Tile));
                vertices.Add(to + direction * radius);
                normals.Add(direction);
                uvs.Add(new Vector2(wrap, (distance + length) / Tile));
            }
            for (var j = 0; j < sides; j++) {
                // Pair j sits at start + 2j, so the quad between columns j and j + 1 uses i, i+1,
                // i+2 and i+3, split into two triangles.
                var i = start + j * 2;
                Triangle(i, i + 1, i + 2);
                Triangle(i + 1, i + 3, i + 2);
            }
        }

        /// <summary>
        /// A flat fan around a centre vertex, with every normal set to axis, so Triangle turns each
        /// face toward axis. UVs are projected from world x and z as if seen from above. There is
        /// no repeated seam vertex: with 6 sides the last triangle is (start, start+6, start+1)
        /// through the modulo.
        /// </summary>
        public void Disc(Vector3 center, Vector3 axis, float radius, int sides) {
            var perp = Perpendicular(axis);
            var perp2 = Vector3.Cross(axis, perp);
            var start = vertices.Count;
            vertices.Add(center);
            normals.Add(axis);
            uvs.Add(new Vector2(center.x / Tile, center.z / Tile));
            for (var j = 0; j < sides; j++) {
                var angle = (float) j / sides * Mathf.PI * 2f;
                var rim = center + (perp * Mathf.Cos(angle) + perp2 * Mathf.Sin(angle)) * radius;
                vertices.Add(rim);
                normals.Add(axis);
                uvs.Add(new Vector2(rim.x / Tile, rim.z / Tile));
            }
            for (var j = 0; j < sides; j++) Triangle(start, start + 1 + j, start + 1 + (j + 1) % sides);
        }

        /// <summary>
        /// A fixed 6 × 10 grid from the top pole (pitch 0, +y) to the bottom pole. It adds 7 × 11 =
        /// 77 vertices and 120 triangles, and the extra column at j = segments repeats the seam as
        /// in Tube.
        /// </summary>
        public void Sphere(Vector3 center, float radius) {
            const int rings = 6, segments = 10;
            var start = vertices.Count;
            for (var i = 0; i <= rings; i++) {
                var v = (float) i / rings;
                var pitch = v * Mathf.PI;
                for (var j = 0; j <= segments; j++) {
                    var u = (float) j / segments;
                    var yaw = u * Mathf.PI * 2f;
                    var direction = new Vector3(Mathf.Sin(pitch) * Mathf.Cos(yaw), Mathf.Cos(pitch),
                        Mathf.Sin(pitch) * Mathf.Sin(yaw));
                    vertices.Add(center + direction * radius);
                    normals.Add(direction);
                    uvs.Add(new Vector2(yaw * radius / Tile, pitch * radius / Tile));
                }
            }
            for (var i = 0; i < rings; i++) {
                for (var j = 0; j < segments; j++) {
                    // Rows are segments + 1 = 11 vertices apart, so b is the vertex directly below
                    // a.
                    var a = start + i * (segments + 1) + j;
                    var b = a + segments + 1;
                    Triangle(a, b, a + 1);
                    Triangle(a + 1, b, b + 1);
                }
            }
        }

        // one tube along a whole point list, mitred at every joint
        public void Sweep(List<Vector3> path, float radius, int sides) {
            // Consecutive points closer than 1e-4 (squared 1e-8) are dropped, so no segment has a
            // zero-length direction to normalize.
            var points = new List<Vector3>();
            foreach (var point in path) {
                if (points.Count > 0 && (point - points[points.Count - 1]).sqrMagnitude <= 1e-08f) continue;
                points.Add(point);
            }
            // Fewer than two distinct points cannot make a tube, so nothing is added.
            if (points.Count < 2) return;
            var start = vertices.Count;
            var previous = Vector3.zero;
            var distance = 0f;
            for (var i = 0; i < points.Count; i++) {
                var incoming = i > 0 ? (points[i] - points[i - 1]).normalized : Vector3.zero;
                var outgoing = i + 1 < points.Count ? (points[i + 1] - points[i]).normalized : Vector3.zero;
                // The ring faces the bisector of the two segment directions, which mitres the
                // joint. For example, incoming (1,0,0) and outgoing (0,0,1) give (0.707,0,0.707).
                // At the ends only one direction is non-zero, and if the path doubles back the two
                // cancel, so a single direction is used instead.
                var tangent = incoming + outgoing;
                if (tangent.sqrMagnitude < 0.0001f) tangent = outgoing.sqrMagnitude > 0 ? outgoing : incoming;
                tangent.Normalize();
                // Distance is summed over the deduplicated points, so V follows the true path
                // length.
                if (i > 0) distance += Vector3.Distance(points[i], points[i - 1]);
                // carry the ring from one station to the next instead of re-deriving it, so the
                // hose cannot twist where the initial guess turns a corner
                var side = i == 0
                    ? Perpendicular(tangent)
                    : previous - tangent * Vector3.Dot(previous, tangent);
                // If the carried side lies along the new tangent, projecting it leaves nothing
                // usable, so a fresh perpendicular is taken.
                if (side.sqrMagnitude < 0.000001f) side = Perpendicular(tangent);
                side.Normalize();
                previous = side;
                var side2 = Vector3.Cross(tangent, side);
                for (var j = 0; j <= sides; j++) {
                    var u = (float) j / sides;
                    var angle = u * Mathf.PI * 2f;
                    var direction = side * Mathf.Cos(angle) + side2 * Mathf.Sin(angle);
                    vertices.Add(points[i] + direction * radius);
                    normals.Add(direction);
                    uvs.Add(new Vector2(u * (Mathf.PI * 2f * radius / Tile), distance / Tile));
                }
            }
            // Each station added sides + 1 vertices, so the next ring starts one stride later.
            var ring = sides + 1;
            for (var i = 0; i + 1 < points.Count; i++) {
                for (var j = 0; j < sides; j++) {
                    var a = start + i * ring + j;
                    var b = a + ring;
                    Triangle(a, b, a + 1);
                    Triangle(a + 1, b, b + 1);
                }
            }
        }

        // a short stub with a round collar, the hose meeting a machine
        public void Flange(Vector3 position, Vector3 normal) {
            // Every size is fixed: a 0.03-long stub of radius 0.1 with a cap, and six capped studs
            // 60° apart on a 0.075 circle, each 0.015 high and 0.012 in radius.
            var tip = position + normal * 0.03f;
            Tube(position, tip, 0.1f, 16, 0f);
            Disc(tip, normal, 0.1f, 16);
            // clamp studs
            var perp = Perpendicular(normal);
            var perp2 = Vector3.Cross(normal, perp);
            for (var i = 0; i < 6; i++) {
                var angle = (float) i / 6 * Mathf.PI * 2f;
                var offset = (perp * Mathf.Cos(angle) + perp2 * Mathf.Sin(angle)) * 0.075f;
                Tube(tip + offset, tip + offset + normal * 0.015f, 0.012f, 6, 0f);
                Disc(tip + offset + normal * 0.015f, normal, 0.012f, 6);
            }
        }

        /// <summary>
        /// The lists are not cleared, so each call returns a new Mesh that holds everything added
        /// so far.
        /// </summary>
        public Mesh ToMesh() {
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
