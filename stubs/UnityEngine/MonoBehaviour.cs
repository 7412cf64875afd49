// Stand-in for the game engine (UnityEngine): MonoBehaviour, its lifecycle messages (found by reflection) and coroutines, written from how src/ and the other stand-ins call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal const int AwakeMsg = 0, OnEnableMsg = 1, StartMsg = 2, UpdateMsg = 3, LateUpdateMsg = 4, OnGUIMsg = 5, OnDisableMsg = 6, OnDestroyMsg = 7;
        private static readonly string[] MessageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        private static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();

        internal bool awoken, started, onEnableCalled;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        // Awake once, then OnEnable when enabled; run when the object is (or becomes) active in the hierarchy.
        internal void Activate()
        {
            if (!awoken) { awoken = true; Call(AwakeMsg); }
            if (enabledFlag && !onEnableCalled && !destroyed && go.activeInHierarchy) { onEnableCalled = true; Call(OnEnableMsg); }
        }

        internal void Deactivate()
        {
            if (!onEnableCalled) return;
            onEnableCalled = false;
            Call(OnDisableMsg);
            if (!go.activeInHierarchy || destroyed) StopAllCoroutines();
        }

        internal bool Has(int message) => Messages(GetType())[message] != null;

        // Runs a message as the engine does: a fault is logged and the frame goes on.
        internal object Call(int message)
        {
            MethodInfo m = Messages(GetType())[message];
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        private static MethodInfo[] Messages(Type type)
        {
            if (messageCache.TryGetValue(type, out MethodInfo[] found)) return found;
            found = new MethodInfo[MessageNames.Length];
            for (int i = 0; i < MessageNames.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(MessageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messageCache[type] = found;
        }

        // The routine runs at once up to its first yield, then once a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || go == null || !go.activeInHierarchy) return null;
            var c = new Coroutine(this, routine);
            if (c.Advance()) { routines.Add(c); EngineLoop.coroutines.Add(c); }
            else c.finished = true;
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.finished = true; routines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (Coroutine c in routines.ToArray()) StopCoroutine(c); }

    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Coroutine waitFor;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs to the next yield; false once the routine (with every routine nested in it) is done.
        internal bool Advance()
        {
            if (finished) return false;
            if (waitFor != null && !waitFor.finished) return true;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator e = stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); return false; }
                if (!moved) { stack.Pop(); continue; }
                switch (e.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine c: waitFor = c; break;
                }
                return true;
            }
            return false;
        }
    }
}
