// Stand-in for UnityEngine.Mesh (vertex data, sub-meshes, real normals and bounds) and the primitive meshes, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Plain fields, so Object.Instantiate copies them.
        private Vector3[] vertexData = new Vector3[0];
        private Vector3[] normalData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private Color[] colorData = new Color[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds boundsData;

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexData.Clone(); }
            set { vertexData = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvData.Clone(); }
            set { uvData = Copy(value); }
        }

        // Every sub-mesh's triangles, one after the other.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                if (value >= 0 && subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                }
            }
        }

        public Bounds bounds
        {
            get { return boundsData; }
            set { boundsData = value; }
        }

        public void Clear()
        {
            vertexData = new Vector3[0];
            normalData = new Vector3[0];
            uvData = new Vector2[0];
            colorData = new Color[0];
            subMeshes = new List<int[]> { new int[0] };
            boundsData = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexData = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normalData = inNormals.ToArray();
        }

        public void SetColors(List<Color> inColors)
        {
            colorData = inColors.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUVs(channel, uvs.ToArray());
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel != 0)
            {
                // Only UV channel 0 is kept, and any other channel throws here, while Unity stores
                // UV channels 0 to 7.
                throw new NotSupportedException("The Mesh stand-in keeps only UV channel 0.");
            }
            uvData = Copy(uvs);
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles.ToArray(), submesh);
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            // A bad sub-mesh index, a count that is not a multiple of three or an out-of-range
            // index throws here, whereas Unity logs an error and does not set the triangles.
            if (submesh < 0 || triangles.Length % 3 != 0)
            {
                throw new ArgumentException("Bad sub-mesh index or triangle count.");
            }
            foreach (int i in triangles)
            {
                if (i < 0 || i >= vertexData.Length)
                {
                    throw new ArgumentException("Triangle index " + i + " is out of the " + vertexData.Length + " vertices.");
                }
            }
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = Copy(triangles);
            RecalculateBounds();
        }

        // The box around every vertex.
        public void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                boundsData = new Bounds();
                return;
            }
            Vector3 min = vertexData[0];
            Vector3 max = vertexData[0];
            foreach (Vector3 v in vertexData)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            boundsData = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the sum of its triangles' normals, each weighted by the triangle's area.
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[vertexData.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = vertexData[tris[i]];
                    Vector3 face = Vector3.Cross(vertexData[tris[i + 1]] - a, vertexData[tris[i + 2]] - a);
                    sum[tris[i]] += face;
                    sum[tris[i + 1]] += face;
                    sum[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            normalData = sum;
        }

        private static T[] Copy<T>(T[] source)
        {
            return source == null ? new T[0] : (T[])source.Clone();
        }
    }

    // The meshes GameObject.CreatePrimitive gives: a unit cube centred on the origin (24 vertices, four per face)
    // and a 1x1 quad in the XY plane facing -Z. The round shapes get the cube.
    internal static class Primitives
    {
        internal static Mesh Make(PrimitiveType type)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            if (type == PrimitiveType.Quad)
            {
                Face(v, n, uv, t, Vector3.zero, Vector3.back, Vector3.right, Vector3.up);
            }
            else
            {
                Face(v, n, uv, t, Vector3.forward * 0.5f, Vector3.forward, Vector3.left, Vector3.up);
                Face(v, n, uv, t, Vector3.back * 0.5f, Vector3.back, Vector3.right, Vector3.up);
                Face(v, n, uv, t, Vector3.right * 0.5f, Vector3.right, Vector3.forward, Vector3.up);
                Face(v, n, uv, t, Vector3.left * 0.5f, Vector3.left, Vector3.back, Vector3.up);
                Face(v, n, uv, t, Vector3.up * 0.5f, Vector3.up, Vector3.right, Vector3.forward);
                Face(v, n, uv, t, Vector3.down * 0.5f, Vector3.down, Vector3.right, Vector3.back);
            }
            Mesh mesh = new Mesh();
            // Every type but Quad, Plane included, is built and named as the cube here, whereas
            // Unity gives each primitive its own mesh and name (Sphere, Capsule, Cylinder, Plane).
            mesh.name = type == PrimitiveType.Quad ? "Quad" : "Cube";
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Four corners (left-bottom, right-bottom, left-top, right-top along u and v) and two triangles
        // wound so that cross(b - a, c - a) points along the face normal.
        private static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 centre, Vector3 normal, Vector3 u, Vector3 up)
        {
            int i = v.Count;
            v.Add(centre - u * 0.5f - up * 0.5f);
            v.Add(centre + u * 0.5f - up * 0.5f);
            v.Add(centre - u * 0.5f + up * 0.5f);
            v.Add(centre + u * 0.5f + up * 0.5f);
            for (int k = 0; k < 4; k++)
            {
                n.Add(normal);
            }
            uv.Add(new Vector2(0f, 0f));
            uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f));
            if (Vector3.Dot(Vector3.Cross(u, up), normal) > 0f)
            {
                t.AddRange(new[] { i, i + 1, i + 3, i + 3, i + 2, i });
            }
            else
            {
                t.AddRange(new[] { i, i + 3, i + 1, i + 3, i, i + 2 });
            }
        }
    }
}
