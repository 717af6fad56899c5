// Stand-in for Jotunn's RenderManager: answers a render request with a plain sprite of the asked size (no real rendering), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager instance;

        public static RenderManager Instance
        {
            get { return instance ?? (instance = new RenderManager()); }
        }

        // Stand-in only: every request answered so far.
        public readonly List<RenderRequest> Rendered = new List<RenderRequest>();

        // Answers at once: callback(sprite), or callback(null) without a target.
        public void EnqueueRender(RenderRequest renderRequest, Action<Sprite> callback)
        {
            Sprite sprite = null;
            if (renderRequest != null && renderRequest.Target != null)
            {
                int width = Math.Max(1, renderRequest.Width);
                int height = Math.Max(1, renderRequest.Height);
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                Color plain = new Color(0.5f, 0.5f, 0.5f, 1f);
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        tex.SetPixel(x, y, plain);
                    }
                }
                tex.Apply();
                sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
                sprite.name = renderRequest.Target.name;
                Rendered.Add(renderRequest);
            }
            callback?.Invoke(sprite);
        }

        public class RenderRequest
        {
            public GameObject Target;
            public int Width = 128;
            public int Height = 128;
            public Quaternion Rotation = Quaternion.identity;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }
}
