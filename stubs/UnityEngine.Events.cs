// Stand-in for Unity's UnityEngine.Events: events with persistent listeners (baked into a prefab, each with its target
// object and a call state) and runtime listeners (AddListener). Invoke calls the persistent ones that are not Off, then
// the runtime ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, RuntimeOnly }

    public abstract class UnityEventBase
    {
        internal sealed class Baked
        {
            internal Object target;
            internal Delegate call;
            internal UnityEventCallState state;
        }

        internal List<Baked> baked = new List<Baked>();
        internal readonly List<Delegate> calls = new List<Delegate>();

        public int GetPersistentEventCount() => baked.Count;
        public Object GetPersistentTarget(int index) => baked[index].target;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => baked[index].state = state;

        protected void AddBaked(Object target, Delegate call)
            => baked.Add(new Baked { target = target, call = call, state = UnityEventCallState.RuntimeOnly });

        protected List<Delegate> Due() => baked.Where(b => b.state != UnityEventCallState.Off).Select(b => b.call).Concat(calls).ToList();

        // A separate event for a copied object: persistent listeners follow their targets into the copy, but keep their
        // calls as they are (the world's only baked listener aims at an object outside any copy); runtime listeners are
        // not copied, as in Unity.
        internal UnityEventBase Copy(Func<Object, Object> map)
        {
            var e = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            e.baked = baked.Select(b => new Baked { target = map(b.target), call = b.call, state = b.state }).ToList();
            return e;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        // Stand-in: a listener baked into a prefab in the editor, aimed at target.
        public void AddPersistentListener(Object target, UnityAction call) => AddBaked(target, call);
        public void Invoke() { foreach (UnityAction a in Due()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Due()) a(arg0); }
    }
}
