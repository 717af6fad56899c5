// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: lifecycle messages, Invoke and coroutines,
// written from the plug-in's calls. The frame driver (Host) runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized]
        private GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
        }

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return owner.GetComponentInParent<T>(includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            // Destroying a Transform on its own does nothing in this stub, with no message; Unity
            // refuses it and logs an error.
            if (this is Transform && !owner.destroyed)
            {
                return;
            }
            if (this is MonoBehaviour mb)
            {
                if (mb.awoken && owner.activeInHierarchy && mb.enabled)
                {
                    mb.Message("OnDisable");
                }
                if (mb.awoken)
                {
                    mb.Message("OnDestroy");
                }
            }
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy)
                {
                    mb.Message(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();

        [NonSerialized]
        internal bool awoken;
        [NonSerialized]
        internal bool started;
        [NonSerialized]
        internal readonly List<Host.Call> calls = new List<Host.Call>();
        [NonSerialized]
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Wake()
        {
            if (awoken)
            {
                return;
            }
            awoken = true;
            Host.Behaviours.Add(this);
            Message("Awake");
            if (enabled && !destroyed)
            {
                Message("OnEnable");
            }
        }

        // Runs a message method of the most derived type that declares it, as the engine does.
        internal bool Message(string method)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null)
            {
                return false;
            }
            try
            {
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
            return true;
        }

        internal static MethodInfo Find(Type type, string method)
        {
            string key = type.FullName + ":" + method;
            lock (Methods)
            {
                MethodInfo found;
                if (Methods.TryGetValue(key, out found))
                {
                    return found;
                }
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                Methods[key] = found;
                return found;
            }
        }

        public void Invoke(string methodName, float time)
        {
            calls.Add(new Host.Call(methodName, Time.time + time, -1f));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            calls.Add(new Host.Call(methodName, Time.time + time, repeatRate));
        }

        public bool IsInvoking(string methodName)
        {
            return calls.Exists(c => c.Method == methodName);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub starts the coroutine even when the object is inactive, where Unity refuses
            // to start it and logs an error.
            Coroutine c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            if (c.Done)
            {
                coroutines.Remove(c);
            }
            return c;
        }
    }
}
