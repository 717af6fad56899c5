/*
 * Draws moving pulses along pipes each time Draw is called, using one tube mesh and one material
 * built on first use. A pipe is drawn only when it is active and its middle point is near the
 * camera and not behind it. For each such pipe, Cumulative gives running distances along its
 * points, and pulses are placed every Spacing meters from a time-based offset, so they appear to
 * slide from the first point toward the last. Graphics.DrawMesh draws for one frame only, so Draw
 * must be called every frame. MaxPulses caps the pulses across all pipes in one call.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RalroNix
{
    // Small pulses running along pipes from output to input.
    internal static class PipeFlow
    {
        private const float Speed = 1.2f;
        private const float Spacing = 1.8f;
        private const float MaxRange = 35f;
        private const int MaxPulses = 400;

        private static Mesh mesh;
        private static Material material;

        private static void Prepare()
        {
            if (mesh == null)
            {
                MeshBuilder b = new MeshBuilder();
                // A unit-height tube along Y; Draw scales and rotates it for each pulse.
                b.Tube(new Vector3(0f, -0.5f, 0f), new Vector3(0f, 0.5f, 0f), 0.5f, 14, 0f);
                mesh = b.ToMesh();
            }
            if (material == null)
            {
                Shader s = Shader.Find("Sprites/Default");
                material = new Material(s != null ? s : Shader.Find("Legacy Shaders/Diffuse"));
                material.color = new Color(1f, 0.82f, 0.35f, 1f);
            }
        }

        private static readonly Dictionary<Pipe, float[]> lengths = new Dictionary<Pipe, float[]>();

        private static float[] Cumulative(Pipe pipe)
        {
            float[] c;
            // A cached array is reused only while its length matches the pipe's point count.
            if (lengths.TryGetValue(pipe, out c) && c.Length == pipe.Points.Count)
            {
                return c;
            }
            // Entry i holds the distance from point 0 to point i. For example, points 3 m and then
            // 4 m apart in a line give {0, 3, 7}.
            c = new float[pipe.Points.Count];
            for (int i = 1; i < pipe.Points.Count; i++)
            {
                c[i] = c[i - 1] + Vector3.Distance(pipe.Points[i], pipe.Points[i - 1]);
            }
            lengths[pipe] = c;
            return c;
        }

        internal static bool Enabled = true;

        internal static void Draw()
        {
            Camera cam = Camera.main;
            if (!Enabled || cam == null)
            {
                return;
            }
            Prepare();
            Vector3 origin = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            // The offset cycles from 0 up to Spacing. At 1.2 m/s over a 1.8 m spacing it repeats
            // every 1.5 seconds, moving each pulse forward by one gap.
            float offset = (Time.time * Speed) % Spacing;
            int count = 0;
            foreach (Pipe pipe in PipeTool.Pipes)
            {
                if (pipe.Object == null || !pipe.Object.activeSelf || pipe.Points == null || pipe.Points.Count < 2)
                {
                    continue;
                }
                Vector3 toMe = pipe.Points[pipe.Points.Count / 2] - origin;
                // Pipes are culled by their middle point: it must be within 35 m and no more than
                // 3 m behind the camera along the view direction.
                if (toMe.sqrMagnitude > MaxRange * MaxRange || Vector3.Dot(toMe, forward) < -3f)
                {
                    continue;
                }
                float[] c = Cumulative(pipe);
                float length = c[c.Length - 1];
                int seg = 0;
                for (float s = offset; s < length && count < MaxPulses; s += Spacing)
                {
                    // seg only moves forward because s only grows, so each pipe's segments are
                    // walked once. Stopping at seg + 2 keeps seg + 1 a valid index on the last
                    // segment.
                    while (seg + 2 < c.Length && c[seg + 1] < s)
                    {
                        seg++;
                    }
                    float segLength = c[seg + 1] - c[seg];
                    // Repeated points give zero-length segments, which are skipped to avoid
                    // dividing by zero; the pulse at that distance is dropped.
                    if (segLength < 0.0001f)
                    {
                        continue;
                    }
                    Vector3 a = pipe.Points[seg];
                    Vector3 b = pipe.Points[seg + 1];
                    Vector3 pos = Vector3.Lerp(a, b, Mathf.Clamp01((s - c[seg]) / segLength));
                    Quaternion rot = Quaternion.FromToRotation(Vector3.up, (b - a).normalized);
                    // The 0.118 by 0.12 scale turns the unit tube into a short, thin pulse,
                    // aligned with its segment by rot.
                    Graphics.DrawMesh(mesh, Matrix4x4.TRS(pos, rot, new Vector3(0.118f, 0.12f, 0.118f)), material, 0);
                    count++;
                }
            }
        }
    }
}
