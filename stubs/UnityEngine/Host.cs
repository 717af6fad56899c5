// Stand-in-only frame driver for the Unity stand-in: the host (example or test) calls Step to run one frame,
// in this order: Time, due Invoke/InvokeRepeating calls, coroutines, Start, Update, LateUpdate, OnGUI, then
// pending destroys. Time, Coroutine and Debug live here too.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> Pending = new List<KeyValuePair<Object, float>>();

        internal sealed class Call
        {
            public readonly string Method;
            public float Due;
            public readonly float Repeat;

            public Call(string method, float due, float repeat)
            {
                Method = method;
                Due = due;
                Repeat = repeat;
            }
        }

        internal static void QueueDestroy(Object obj, float due)
        {
            Pending.Add(new KeyValuePair<Object, float>(obj, due));
        }

        // Runs one frame of dt seconds.
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
            {
                if (!Runs(mb))
                {
                    continue;
                }
                foreach (Call call in mb.calls.ToArray())
                {
                    while (Runs(mb) && mb.calls.Contains(call) && call.Due <= Time.time)
                    {
                        if (call.Repeat > 0f)
                        {
                            call.Due += call.Repeat;
                        }
                        else
                        {
                            mb.calls.Remove(call);
                        }
                        mb.Message(call.Method);
                        if (call.Repeat <= 0f)
                        {
                            break;
                        }
                    }
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Coroutine c in mb.coroutines.ToArray())
                {
                    c.Step();
                    if (c.Done)
                    {
                        mb.coroutines.Remove(c);
                    }
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    mb.Message("Start");
                }
            }
            Each(live, "Update");
            Each(live, "LateUpdate");
            Each(live, "OnGUI");
            foreach (KeyValuePair<Object, float> pair in Pending.ToArray())
            {
                if (pair.Value <= Time.time)
                {
                    Pending.Remove(pair);
                    pair.Key.DestroyNow();
                }
            }
            Behaviours.RemoveAll(mb => mb.destroyed);
        }

        // Runs frames of dt seconds until the given time has passed.
        public static void Run(float seconds, float dt = 0.02f)
        {
            float end = Time.time + seconds - dt * 0.5f;
            while (Time.time < end)
            {
                Step(dt);
            }
        }

        // Removes every object, for a fresh start.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            GameObject.All.Clear();
            Behaviours.Clear();
            Pending.Clear();
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;
        }

        private static void Each(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour mb in live)
            {
                if (Runs(mb) && mb.started)
                {
                    mb.Message(message);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Coroutine waitFor;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool Done
        {
            get { return stack.Count == 0; }
        }

        internal void Step()
        {
            if (waitFor != null && !waitFor.Done)
            {
                return;
            }
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    stack.Clear();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    waitFor = other;
                }
                // Any other yielded value, null included, resumes the routine on the next Step.
                // Unity's wait instructions such as WaitForSeconds instead hold the routine until
                // their condition is met.
                return;
            }
        }
    }

    /// <summary>
    /// Both methods print to standard output. Unity instead adds the message to its Console and
    /// log.
    /// </summary>
    public static class Debug
    {
        public static void LogWarning(object message)
        {
            System.Console.WriteLine("Warning: " + message);
        }

        public static void LogException(Exception exception)
        {
            System.Console.WriteLine("Exception: " + exception);
        }
    }
}
