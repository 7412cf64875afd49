// Stand-in for the game engine (UnityEngine): the frame loop (stand-in only: EngineLoop.Step) and the simulated clock Time, written from how src/, the host and the tests drive them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();

        public static bool InFrame { get; private set; }

        internal static void QueueDestroy(Object obj, float due) => pendingDestroys.Add(new KeyValuePair<Object, float>(obj, due));

        // One frame: clock, Start, Update, coroutines, LateUpdate, OnGUI, deferred destroys, then one-frame input is cleared.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Input.BeginFrame();
            InFrame = true;
            try
            {
                MonoBehaviour[] frame = behaviours.ToArray();
                foreach (MonoBehaviour b in frame)
                    if (!b.started && b.isActiveAndEnabled)
                    {
                        b.started = true;
                        if (b.Call(MonoBehaviour.StartMsg) is System.Collections.IEnumerator routine) b.StartCoroutine(routine);
                    }
                Send(frame, MonoBehaviour.UpdateMsg);
                foreach (Coroutine c in coroutines.ToArray())
                {
                    MonoBehaviour owner = c.owner;
                    if (owner.destroyed || !owner.gameObject.activeInHierarchy) c.finished = true;
                    if (!c.finished && !c.Advance()) c.finished = true;
                    if (c.finished) { coroutines.Remove(c); owner.routines.Remove(c); }
                }
                Send(frame, MonoBehaviour.LateUpdateMsg);
                GUI.BeginPass();
                Send(frame, MonoBehaviour.OnGUIMsg);
                foreach (var d in pendingDestroys.ToArray())
                    if (d.Value <= Time.time) { pendingDestroys.Remove(d); Object.DestroyImmediate(d.Key); }
            }
            finally
            {
                InFrame = false;
                Input.EndFrame();
            }
        }

        private static void Send(MonoBehaviour[] frame, int message)
        {
            foreach (MonoBehaviour b in frame)
                if (b.started && b.isActiveAndEnabled && b.Has(message)) b.Call(message);
        }
    }
}
