// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): runtime listeners only. Not Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Holds only listeners added through AddListener; unlike Unity there are no persistent
        /// listeners set in the Inspector, so Invoke calls these alone, in the order they were
        /// added.
        /// </summary>
        protected readonly List<Delegate> listeners = new List<Delegate>();
        public void RemoveAllListeners() => listeners.Clear();
        protected void Each<T>(Action<T> call) where T : Delegate
        {
            foreach (var l in listeners.ToArray())
            {
                try { call((T)l); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
        /// <summary>A copy for Instantiate: runtime listeners are not part of a clone.</summary>
        internal UnityEventBase CloneForInstantiate() => (UnityEventBase)Activator.CreateInstance(GetType());
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => Each<UnityAction>(l => l());
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 a) => Each<UnityAction<T0>>(l => l(a));
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);
        public void Invoke(T0 a, T1 b) => Each<UnityAction<T0, T1>>(l => l(a, b));
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => listeners.Add(call);
        public void Invoke(T0 a, T1 b, T2 c) => Each<UnityAction<T0, T1, T2>>(l => l(a, b, c));
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => listeners.Add(call);
        public void Invoke(T0 a, T1 b, T2 c, T3 d) => Each<UnityAction<T0, T1, T2, T3>>(l => l(a, b, c, d));
    }
}
