// Stand-in for UnityEngine.Application, Resources, ScriptableObject and SystemInfo, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Application
    {
        // A folder under the system's temp folder.
        public static string temporaryCachePath
        {
            get { return Folder("TemporaryCache"); }
        }

        private static string Folder(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "UnityStandIn", name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class ScriptableObject : Object
    {
        // Every live ScriptableObject, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();

        public ScriptableObject()
        {
            All.Add(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            All.Remove(this);
        }
    }

    public static class Resources
    {
        // Every live object of that type: game objects and their components (active or not) and ScriptableObjects.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Materials, shaders, textures and sprites are never found here, unlike Unity, which
            // also returns every loaded object of the type, assets included.
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go is T self)
                {
                    found.Add(self);
                }
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            foreach (ScriptableObject so in ScriptableObject.All.ToArray())
            {
                if (so is T t && !so.destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public static class SystemInfo
    {
        // OpenGLCore, as on a Linux desktop; the setter is stand-in-only (Null makes the plug-in skip icon rendering).
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    }
}
