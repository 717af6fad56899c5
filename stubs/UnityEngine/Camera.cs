// Stand-in for UnityEngine.Camera: written from the plug-in's calls, with real perspective projection from the
// camera's transform, field of view and the stand-in Screen size.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 65f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        private float aspectValue = -1f;

        // Width over height of the screen unless set.
        public float aspect
        {
            get { return aspectValue > 0f ? aspectValue : (float)pixelWidth / Math.Max(1, pixelHeight); }
            set { aspectValue = value; }
        }

        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        // The enabled camera tagged "MainCamera", else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                List<GameObject> all = GameObject.All;
                for (int i = 0; i < all.Count; i++)
                {
                    GameObject go = all[i];
                    if (!go.activeInHierarchy)
                    {
                        continue;
                    }
                    foreach (Component c in go.components)
                    {
                        if (c is Camera cam && cam.enabled && !cam.destroyed)
                        {
                            if (go.CompareTag("MainCamera"))
                            {
                                return cam;
                            }
                            first = first ?? cam;
                        }
                    }
                }
                return first;
            }
        }

        // x, y in -1..1 across the view, z the depth along the camera's forward.
        private Vector3 Project(Vector3 world)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (world - t.position);
            float halfHeight = orthographic ? orthographicSize : local.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            float x = halfWidth != 0f ? local.x / halfWidth : 0f;
            float y = halfHeight != 0f ? local.y / halfHeight : 0f;
            return new Vector3(x, y, local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Project(position);
            return new Vector3((p.x + 1f) * 0.5f, (p.y + 1f) * 0.5f, p.z);
        }

        // Pixels from the bottom-left corner; z is the depth in front of the camera (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }
}
