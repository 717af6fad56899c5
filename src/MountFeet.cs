/*
 * Builds small box feet under a placed machine, each reaching down to the first surface below it.
 * Update runs on a timer. It reads the machine's lift from its ZDO, or MountLift.Current while the
 * machine is the placement ghost. It picks a foot layout by piece name and raycasts each foot down
 * to find how long it must be. It then hashes the resulting heights and rebuilds a single child
 * mesh only when that hash changes. The child object and its mesh are created on the first build,
 * and the mesh is destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // Small forged supports at the bottom of a placed machine, set just deep enough to land wherever the
    // machine touches the ground. Only these few triangles are rebuilt, and only when one foot's needed
    // depth changes, rather than the whole machine every time its rotation snaps.
    internal class MountFeet : MonoBehaviour
    {
        /// <summary>
        /// Values in the machine's local space: X and Z centre the foot, Width runs along X, Depth
        /// along Z, Top is the y of the foot's top face, and Ear is the height of the side tabs
        /// above Top, where zero means no tabs.
        /// </summary>
        private struct Spec
        {
            public float X;
            public float Z;
            public float Width;
            public float Depth;
            public float Top;
            public float Ear;
        }

        private ZNetView view;
        /// <summary>
        /// int.MinValue stands for "no layout built"; Update resets it to this when the feet are
        /// hidden for a small lift.
        /// </summary>
        private int signature = int.MinValue;
        private GameObject feet;
        private Mesh mesh;
        /// <summary>
        /// Time.time before which Update does nothing, so the raycasts run at most every 0.1 to 2
        /// seconds.
        /// </summary>
        private float next;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// A Mesh created at runtime is not destroyed along with the GameObject that uses it, so it
        /// is freed here; the feet object itself is a child and goes with its parent.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
        }

        private List<Spec> Layout()
        {
            List<Spec> specs = new List<Spec>();
            // Conveyor pieces get two wide, flat feet at z = ±0.1 with no ears. Every other
            // machine gets three narrow feet in a row at z = 0.11 and one at z = -0.025, each with
            // ears.
            if (gameObject.name.StartsWith(Conveyor.PieceName))
            {
                foreach (float z in new float[] { -0.1f, 0.1f })
                {
                    specs.Add(new Spec { X = 0f, Z = z, Width = 0.12f, Depth = 0.05f, Top = 0.004f, Ear = 0f });
                }
            }
            else
            {
                foreach (float x in new float[] { -0.16f, 0f, 0.16f })
                {
                    specs.Add(new Spec { X = x, Z = 0.11f, Width = 0.07f, Depth = 0.04f, Top = 0.012f, Ear = 0.026f });
                }
                specs.Add(new Spec { X = 0f, Z = -0.025f, Width = 0.09f, Depth = 0.04f, Top = 0.012f, Ear = 0.026f });
            }
            return specs;
        }

        /// <summary>
        /// Returns the local height of the surface below a foot. The ray starts at local y 0.05, so
        /// a hit 0.12 away gives -0.07. With no hit it returns -lift, so the foot reaches down by
        /// the machine's full lift.
        /// </summary>
        private float SurfaceY(Spec spec, float lift)
        {
            // Uses the player's placement mask; without a local player it falls back to a fixed
            // set of layers.
            int mask = Player.m_localPlayer != null ? Player.m_localPlayer.m_placeRayMask : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            // Starting 0.05 above the base lets the ray find ground slightly above it. The 0.35
            // range reaches down to local y -0.30.
            Vector3 top = transform.TransformPoint(new Vector3(spec.X, 0.05f, spec.Z));
            Vector3 down = -transform.up;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(top, down, 0.35f, mask, QueryTriggerInteraction.Ignore))
            {
                // Skips the machine's own colliders, its feet among them, and any piece named with
                // the DRAROVIO_ prefix, so the feet never rest on those.
                if (hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                Piece other = hit.collider.GetComponentInParent<Piece>();
                if (other != null && other.gameObject.name.StartsWith("DRAROVIO_"))
                {
                    continue;
                }
                nearest = Mathf.Min(nearest, hit.distance);
            }
            if (nearest == float.MaxValue)
            {
                return -lift;
            }
            return 0.05f - nearest;
        }

        private void AddFoot(List<Vector3> centers, List<Vector3> sizes, Spec spec, float lift)
        {
            // The clamp limits each foot to reaching 0.14 below the origin. Take Top 0.012 with
            // the surface at -0.07: the foot is 0.082 tall and centred at y -0.029. When the
            // surface is within 0.004 of Top, no foot is added.
            float bottom = Mathf.Clamp(SurfaceY(spec, lift), -0.14f, spec.Top);
            if (bottom > spec.Top - 0.004f)
            {
                return;
            }
            float height = spec.Top - bottom;
            centers.Add(new Vector3(spec.X, (spec.Top + bottom) * 0.5f, spec.Z));
            sizes.Add(new Vector3(spec.Width, height, spec.Depth));
            if (spec.Ear > 0f)
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    // Each ear is 0.008 thick and offset half the foot's width plus half its own
                    // thickness, 0.039 for a 0.07 foot. Its inner face therefore touches the foot,
                    // and it rises Ear above Top.
                    centers.Add(new Vector3(spec.X + side * (spec.Width * 0.5f + 0.004f), spec.Top + spec.Ear * 0.5f, spec.Z));
                    sizes.Add(new Vector3(0.008f, spec.Ear, spec.Depth));
                }
            }
        }

        // One box per center and size, six quads each, with the normal and two in-plane axes per face.
        private static void FillMesh(Mesh target, List<Vector3> centers, List<Vector3> sizes)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Each row is normal, u, v, and in every row u cross v equals the normal. The corner
            // order c0 to c3 and the two triangles therefore turn the same way relative to every
            // face's outward normal.
            Vector3[,] faces =
            {
                { Vector3.right, Vector3.up, Vector3.forward },
                { Vector3.left, Vector3.forward, Vector3.up },
                { Vector3.up, Vector3.forward, Vector3.right },
                { Vector3.down, Vector3.right, Vector3.forward },
                { Vector3.forward, Vector3.right, Vector3.up },
                { Vector3.back, Vector3.up, Vector3.right }
            };
            for (int i = 0; i < centers.Count; i++)
            {
                Vector3 half = sizes[i] * 0.5f;
                for (int f = 0; f < 6; f++)
                {
                    Vector3 normal = faces[f, 0];
                    Vector3 u = faces[f, 1];
                    Vector3 v = faces[f, 2];
                    // Each axis is a unit vector along one coordinate, so these dot products pick
                    // out the box's half-size along the face's normal and its two in-plane axes.
                    float depth = Mathf.Abs(Vector3.Dot(normal, half));
                    float uHalf = Mathf.Abs(Vector3.Dot(u, half));
                    float vHalf = Mathf.Abs(Vector3.Dot(v, half));
                    Vector3 c0 = centers[i] + normal * depth - u * uHalf - v * vHalf;
                    Vector3 c1 = c0 + u * (2f * uHalf);
                    Vector3 c2 = c1 + v * (2f * vHalf);
                    Vector3 c3 = c0 + v * (2f * vHalf);
                    int start = vertices.Count;
                    foreach (Vector3 corner in new Vector3[] { c0, c1, c2, c3 })
                    {
                        vertices.Add(corner);
                        normals.Add(normal);
                        // UVs project each corner onto the face's own axes and scale by 3, so the
                        // texture repeats every third of a unit in local space.
                        uvs.Add(new Vector2(Vector3.Dot(corner, u) * 3f, Vector3.Dot(corner, v) * 3f));
                    }
                    triangles.Add(start);
                    triangles.Add(start + 1);
                    triangles.Add(start + 2);
                    triangles.Add(start);
                    triangles.Add(start + 2);
                    triangles.Add(start + 3);
                }
            }
            // Clearing first keeps the old triangle indices from pointing past a shorter new
            // vertex list.
            target.Clear();
            target.SetVertices(vertices);
            target.SetNormals(normals);
            target.SetUVs(0, uvs);
            target.SetTriangles(triangles, 0);
            target.RecalculateBounds();
        }

        /// <summary>
        /// A saved machine rechecks every 2 seconds. The placement ghost rechecks every 0.1 seconds
        /// because it moves with the cursor. Any other object waits 1 second and builds nothing.
        /// </summary>
        private void Update()
        {
            if (Time.time < next)
            {
                return;
            }
            float lift;
            if (view != null && view.IsValid())
            {
                lift = view.GetZDO().GetFloat(MountLift.Key, 0f);
                next = Time.time + 2f;
            }
            else if (Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost == gameObject)
            {
                // The ghost is never saved to ZDO, so use the lift computed for this placement.
                lift = MountLift.Current;
                next = Time.time + 0.1f;
            }
            else
            {
                next = Time.time + 1f;
                return;
            }

            // A lift below 0.005 means the machine already sits on its support, so the feet are
            // hidden.
            if (lift < 0.005f)
            {
                if (feet != null && feet.activeSelf)
                {
                    feet.SetActive(false);
                }
                signature = int.MinValue;
                return;
            }

            List<Vector3> centers = new List<Vector3>();
            List<Vector3> sizes = new List<Vector3>();
            foreach (Spec spec in Layout())
            {
                AddFoot(centers, sizes, spec, lift);
            }

            // Only rebuild when a foot's grounded depth actually changes.
            int sum = centers.Count;
            // Heights are rounded to 1/500 of a unit, so a change of under about 1 mm leaves the
            // hash unchanged and avoids a rebuild.
            for (int i = 0; i < centers.Count; i++)
            {
                sum = sum * 31 + Mathf.RoundToInt(centers[i].y * 500f);
                sum = sum * 31 + Mathf.RoundToInt(sizes[i].y * 500f);
            }
            // Skips work only while the feet are showing; hidden feet are rebuilt even when the
            // hash matches.
            if (sum == signature && feet != null && feet.activeSelf)
            {
                return;
            }

            // Every foot was skipped because the ground meets their tops, so the feet are hidden
            // and the hash is still recorded.
            if (centers.Count == 0)
            {
                if (feet != null)
                {
                    feet.SetActive(false);
                }
                signature = sum;
                return;
            }

            // Returns without storing the hash, so the next timed pass tries again once the
            // material is available.
            Material mat = PipeTool.GetPipeMaterial();
            if (mat == null)
            {
                return;
            }
            signature = sum;

            if (feet == null)
            {
                // Created on the first build only, on the machine's layer, with shadow casting
                // off.
                feet = new GameObject("DRAROVIO_Feet");
                feet.layer = gameObject.layer;
                feet.transform.SetParent(transform, false);
                mesh = new Mesh();
                mesh.name = feet.name;
                feet.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = feet.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            FillMesh(mesh, centers, sizes);
            feet.SetActive(true);
        }
    }
}
