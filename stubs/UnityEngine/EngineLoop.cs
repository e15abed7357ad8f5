// Stand-in for the engine's player loop (not part of Unity's API): it calls the scripts' messages as
// the engine does, and the host steps it frame by frame on simulated time. Awake and OnEnable run
// when a script is added to or becomes active in the hierarchy, OnDisable when it leaves, OnDestroy
// on destroy; Start runs once before the first Update; coroutines and Invoke resume on game time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Each frame advances game time by this fixed step, so runs are fast and repeatable.
        /// </summary>
        public static float deltaTime = 0.02f;

        internal static double now;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        private static int frame;
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly List<Timed<string>> invokes = new List<Timed<string>>();
        private static readonly List<Timed<GameObject>> destroys = new List<Timed<GameObject>>();

        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int wakeFrame;
            public double wakeTime;
        }

        private class Timed<T>
        {
            public MonoBehaviour owner;
            public T item;
            public double time;
        }

        /// <summary>
        /// True while a coroutine, an Invoke or a delayed Destroy is still to run.
        /// </summary>
        public static bool Pending
        {
            get { return routines.Count > 0 || invokes.Count > 0 || destroys.Count > 0; }
        }

        public static void Step()
        {
            frame++;
            now += deltaTime;

            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour.started && Runs(behaviour))
                {
                    behaviour.started = true;
                    Call(behaviour, "Start", null);
                }
            }

            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.started && Runs(behaviour))
                {
                    Call(behaviour, "Update", null);
                }
            }

            foreach (Timed<string> invoke in invokes.Where(i => i.time <= now).ToList())
            {
                invokes.Remove(invoke);
                Call(invoke.owner, invoke.item, null);
            }

            foreach (Routine routine in routines.Where(r => r.wakeFrame <= frame && r.wakeTime <= now).ToList())
            {
                if (routines.Contains(routine))
                {
                    Advance(routine);
                }
            }

            foreach (Timed<GameObject> destroy in destroys.Where(d => d.time <= now).ToList())
            {
                destroys.Remove(destroy);
                DestroyNow(destroy.item);
            }
        }

        /// <summary>
        /// Sends a message such as OnApplicationPause or OnApplicationQuit to every running script.
        /// </summary>
        public static void SendMessageToAll(string methodName, object value)
        {
            foreach (MonoBehaviour behaviour in Running())
            {
                if (Runs(behaviour))
                {
                    Call(behaviour, methodName, value);
                }
            }
        }

        /// <summary>
        /// Destroys every object, so that a new scene can be built; game time starts again at 0.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (GameObject obj in objects.Where(o => o.transform.parent is null).ToList())
            {
                DestroyNow(obj);
            }

            routines.Clear();
            invokes.Clear();
            destroys.Clear();
            now = 0;
            frame = 0;
        }

        private static List<MonoBehaviour> Running()
        {
            return behaviours.ToList();
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return !behaviour.IsDestroyed && behaviour.isEnabled && behaviour.gameObject.activeInHierarchy;
        }

        internal static void Enable(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake", null);
            }

            if (behaviour.isEnabled)
            {
                Call(behaviour, "OnEnable", null);
            }
        }

        internal static void ActivationChanged(GameObject obj, bool nowActive)
        {
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().ToList())
            {
                if (nowActive)
                {
                    Enable(behaviour);
                }
                else
                {
                    // Deactivating an object stops its coroutines, as in the engine.
                    StopRoutines(behaviour);

                    if (behaviour.isEnabled)
                    {
                        Call(behaviour, "OnDisable", null);
                    }
                }
            }

            foreach (Transform child in obj.transform.children.ToList())
            {
                if (child.gameObject.activeSelf)
                {
                    ActivationChanged(child.gameObject, nowActive);
                }
            }
        }

        /// <summary>
        /// Calls a method by name, private ones included, with no argument or the one given; an
        /// object without that method is skipped. An exception the method throws is logged, and
        /// the frame goes on, as in the engine.
        /// </summary>
        internal static object Call(MonoBehaviour behaviour, string methodName, object value)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

                if (method != null)
                {
                    try
                    {
                        return method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new[] { value });
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                        return null;
                    }
                }
            }

            return null;
        }

        internal static void StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Advance(routine);
        }

        private static void Advance(Routine routine)
        {
            // A coroutine that throws ends there; the exception is logged and the frame goes on.
            bool more;

            try
            {
                more = routine.body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }

            if (!more)
            {
                routines.Remove(routine);
                return;
            }

            // yield return null resumes next frame; WaitForSeconds once that much game time passed.
            WaitForSeconds wait = routine.body.Current as WaitForSeconds;
            routine.wakeFrame = frame + 1;
            routine.wakeTime = wait == null ? 0 : now + wait.seconds;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            routines.RemoveAll(r => ReferenceEquals(r.owner, owner));
        }

        internal static void ScheduleInvoke(MonoBehaviour owner, string methodName, float time)
        {
            invokes.Add(new Timed<string> { owner = owner, item = methodName, time = now + time });
        }

        internal static void ScheduleDestroy(GameObject obj, float time)
        {
            destroys.Add(new Timed<GameObject> { item = obj, time = now + time });
        }

        private static void DestroyNow(GameObject obj)
        {
            if (obj.destroyed)
            {
                return;
            }

            if (obj.activeInHierarchy)
            {
                ActivationChanged(obj, false);
            }

            if (obj.transform.parent is not null)
            {
                obj.transform.parent.children.Remove(obj.transform);
            }

            MarkDestroyed(obj);
        }

        private static void MarkDestroyed(GameObject obj)
        {
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>())
            {
                if (behaviour.awoken)
                {
                    Call(behaviour, "OnDestroy", null);
                }

                behaviours.Remove(behaviour);
                StopRoutines(behaviour);
                invokes.RemoveAll(i => ReferenceEquals(i.owner, behaviour));
            }

            obj.destroyed = true;
            objects.Remove(obj);

            foreach (Transform child in obj.transform.children.ToList())
            {
                MarkDestroyed(child.gameObject);
            }
        }
    }
}
