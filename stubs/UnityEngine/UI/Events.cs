// Stand-in for the game engine (UnityEngine.Events): UnityAction and UnityEvent, the listener lists the UI fires, written from how src/ and the other stand-ins call them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> listeners = new List<Delegate>();

        // Each listener runs in turn; one that throws is logged and the rest still run.
        private protected void InvokeAll(Action<Delegate> call)
        {
            foreach (Delegate d in listeners.ToArray())
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => InvokeAll(d => ((UnityAction)d)());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
    }
}
