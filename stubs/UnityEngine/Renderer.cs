// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter and LineRenderer: they keep what they are given (materials, meshes, positions, widths, colours) and draw nothing, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        private Material[] slots = new Material[0];

        // The instances made by material/materials, so each slot is copied once.
        [NonSerialized]
        private HashSet<Material> instances;

        public Material sharedMaterial
        {
            get { return slots.Length > 0 ? slots[0] : null; }
            set
            {
                if (slots.Length == 0)
                {
                    slots = new Material[1];
                }
                slots[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])slots.Clone(); }
            set { slots = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // This renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (slots.Length == 0 || slots[0] == null)
                {
                    return null;
                }
                Instance(0);
                return slots[0];
            }
            set { sharedMaterial = value; }
        }

        // This renderer's own copies of its materials, made on first use.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])slots.Clone();
            }
            set { sharedMaterials = value; }
        }

        private void Instance(int slot)
        {
            Material m = slots[slot];
            if (m == null)
            {
                return;
            }
            if (instances == null)
            {
                instances = new HashSet<Material>();
            }
            if (instances.Contains(m))
            {
                return;
            }
            Material copy = new Material(m);
            copy.name = m.name + " (Instance)";
            instances.Add(copy);
            slots[slot] = copy;
        }
    }

    /// <summary>
    /// Draws nothing: it only holds its materials, where Unity renders the mesh of the object's
    /// MeshFilter with them.
    /// </summary>
    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Positions, width, colours and loop are only stored for reading back; nothing is drawn,
    /// unlike Unity's LineRenderer.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return points[index];
        }
    }
}
