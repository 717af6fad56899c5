// Stand-in for UnityEngine.GameObject: components, hierarchy and activity, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();

        [NonSerialized]
        internal readonly List<Component> components = new List<Component>();
        [NonSerialized]
        private Transform transformComponent;

        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name) : this(name, typeof(Transform), 0)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, Array.Exists(components, t => typeof(Transform).IsAssignableFrom(t)) ? Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) : typeof(Transform), 0)
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, Type transformType, int unused)
        {
            this.name = name;
            transformComponent = (Transform)Activator.CreateInstance(transformType, true);
            transformComponent.Attach(this);
            All.Add(this);
        }

        public Transform transform
        {
            get { return transformComponent; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelf)
                {
                    return false;
                }
                Transform parent = transformComponent.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string value)
        {
            return tag == value;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now)
            {
                AwakeTree();
            }
            else if (was && !now)
            {
                foreach (GameObject go in Tree())
                {
                    foreach (Component c in go.components.ToArray())
                    {
                        (c as MonoBehaviour)?.Message("OnDisable");
                    }
                }
            }
        }

        // Awake (once) and OnEnable for every active object of this hierarchy.
        internal void AwakeTree()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (GameObject go in Tree())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        mb.Wake();
                    }
                }
            }
        }

        internal List<GameObject> Tree()
        {
            List<GameObject> list = new List<GameObject>();
            Collect(transformComponent, list);
            return list;
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (Transform child in t.children.ToArray())
            {
                Collect(child, list);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Only the first type of each RequireComponent is added here. Unity also adds the
            // second and third types that the attribute can name.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // A RectTransform takes the place of the plain Transform.
                if (componentType.IsInstanceOfType(transformComponent))
                {
                    return transformComponent;
                }
                Transform old = transformComponent;
                Transform replacement = (Transform)Activator.CreateInstance(componentType, true);
                components.Remove(old);
                replacement.Attach(this);
                components.Remove(replacement);
                components.Insert(0, replacement);
                transformComponent = replacement;
                replacement.TakeOver(old);
                return replacement;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            foreach (GameObject go in Tree())
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    Gather(go, typeof(T), list, false);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformComponent; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        private static void Gather<T>(GameObject go, Type type, List<T> list, bool unused)
        {
            foreach (Component c in go.components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    list.Add((T)(object)c);
                }
            }
        }

        /// <summary>
        /// Only root objects are searched and the name must match whole. Unity also finds active
        /// children and treats a name containing slashes as a path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in All)
            {
                if (go.name == name && go.activeInHierarchy && go.transform.parent == null)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Primitives.Make(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Cylinder, Cube, Plane and Quad all get a BoxCollider here. In Unity a Cylinder
                // gets a CapsuleCollider, and a Plane or Quad gets a MeshCollider.
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transformComponent.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                c.DestroyNow();
            }
            if (transformComponent.parent != null)
            {
                transformComponent.parent.children.Remove(transformComponent);
            }
            destroyed = true;
            All.Remove(this);
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }
}
