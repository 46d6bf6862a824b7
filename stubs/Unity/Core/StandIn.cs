// Stand-in for Unity's player loop. StandIn is a stand-in-only API (not part of Unity): the host program and the tests
// drive frames and keys through it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in-only API (no such class in Unity): runs the frame loop the game engine would run.
    /// </summary>
    public static class StandIn
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_scheduledDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_releaseAfterStep = new HashSet<KeyCode>();
        private static readonly List<Exception> s_exceptions = new List<Exception>();

        /// <summary>Exceptions thrown by Unity messages (Awake, Update, ...) and coroutines; Unity logs them and goes on.</summary>
        public static IReadOnlyList<Exception> LoggedExceptions => s_exceptions;

        /// <summary>
        /// One frame: advances Time (time, deltaTime, unscaledTime, unscaledDeltaTime, frameCount) by deltaTime, applies pending key presses,
        /// runs due delayed Destroys, then Start (once), Update, coroutines, LateUpdate and OnGUI on every live, enabled
        /// MonoBehaviour whose GameObject is active in the hierarchy. Keys pressed with PressKey are released afterwards.
        /// </summary>
        public static void Step(float deltaTime)
        {
            if (deltaTime < 0f)
            {
                deltaTime = 0f;
            }
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += Time.deltaTime;

            Input.Down.Clear();
            foreach (KeyCode k in s_pendingUp)
            {
                Input.Held.Remove(k);
            }
            foreach (KeyCode k in s_pendingDown)
            {
                Input.Down.Add(k);
                Input.Held.Add(k);
            }
            s_pendingDown.Clear();
            s_pendingUp.Clear();

            RunScheduledDestroys();

            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] snapshot = s_behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (IsRunning(b) && !b.m_started)
                {
                    b.m_started = true;
                    SendMessage(b, "Start");
                }
            }
            foreach (MonoBehaviour b in snapshot)
            {
                if (IsRunning(b) && b.m_started)
                {
                    SendMessage(b, "Update");
                }
            }
            foreach (MonoBehaviour b in snapshot)
            {
                if (IsRunning(b) && b.m_coroutines.Count > 0)
                {
                    foreach (Coroutine c in b.m_coroutines.ToArray())
                    {
                        if (!c.Finished)
                        {
                            c.Step();
                        }
                    }
                    b.m_coroutines.RemoveAll(c => c.Finished);
                }
            }
            foreach (MonoBehaviour b in snapshot)
            {
                if (IsRunning(b) && b.m_started)
                {
                    SendMessage(b, "LateUpdate");
                }
            }
            foreach (MonoBehaviour b in snapshot)
            {
                if (IsRunning(b) && b.m_started)
                {
                    SendMessage(b, "OnGUI");
                }
            }

            foreach (KeyCode k in s_releaseAfterStep)
            {
                s_pendingUp.Add(k);
            }
            s_releaseAfterStep.Clear();
        }

        /// <summary>Runs count frames of deltaTime each.</summary>
        public static void Step(float deltaTime, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Step(deltaTime);
            }
        }

        /// <summary>The key goes down in the next Step (GetKeyDown and GetKey true there) and up after it.</summary>
        public static void PressKey(KeyCode key)
        {
            s_pendingDown.Add(key);
            s_releaseAfterStep.Add(key);
        }

        /// <summary>The key goes down in the next Step and stays held (GetKey) until ReleaseKey.</summary>
        public static void HoldKey(KeyCode key)
        {
            s_pendingDown.Add(key);
        }

        /// <summary>A held key is up (GetKey false) from the next Step on.</summary>
        public static void ReleaseKey(KeyCode key)
        {
            s_pendingUp.Add(key);
        }

        /// <summary>What Application.systemLanguage reports (English unless set).</summary>
        public static SystemLanguage SystemLanguage { get; set; } = SystemLanguage.English;

        /// <summary>Restarts UnityEngine.Random from the given seed.</summary>
        public static void SeedRandom(int seed)
        {
            Random.Seed(seed);
        }

        private static bool IsRunning(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_enableSent && b.gameObject != null && b.gameObject.activeInHierarchy;
        }

        internal static void RegisterBehaviour(MonoBehaviour b)
        {
            s_behaviours.Add(b);
        }

        internal static void ScheduleDestroy(Object obj, float atTime)
        {
            s_scheduledDestroys.Add(new KeyValuePair<Object, float>(obj, atTime));
        }

        private static void RunScheduledDestroys()
        {
            if (s_scheduledDestroys.Count == 0)
            {
                return;
            }
            List<KeyValuePair<Object, float>> due = s_scheduledDestroys.FindAll(p => p.Value <= Time.time);
            s_scheduledDestroys.RemoveAll(p => p.Value <= Time.time);
            foreach (KeyValuePair<Object, float> p in due)
            {
                Object.DestroyImmediate(p.Key);
            }
        }

        /// <summary>Calls the parameterless method of that name the behaviour's class declares (any visibility), as Unity does.</summary>
        internal static void SendMessage(MonoBehaviour target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e, target, message);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_messageCache)
            {
                if (s_messageCache.TryGetValue((type, message), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(flags))
                    {
                        if (m.Name == message && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                        {
                            found = m;
                            break;
                        }
                    }
                    if (found != null)
                    {
                        break;
                    }
                }
                s_messageCache[(type, message)] = found;
                return found;
            }
        }

        internal static void LogException(Exception e, Object context, string where)
        {
            s_exceptions.Add(e);
            string who = ReferenceEquals(context, null) ? "" : context.GetType().Name + ".";
            Console.Error.WriteLine("[Unity] Exception in " + who + where + ": " + e);
        }

        internal static void LogError(string message)
        {
            Console.Error.WriteLine("[Unity] " + message);
        }
    }
}
