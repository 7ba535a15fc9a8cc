// Stand-in for UnityEngine.Events: UnityEvents with the listeners the program adds at run time.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>
        /// Removes only the first matching listener; Unity's RemoveListener removes every runtime
        /// listener with that target and method.
        /// </summary>
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        /// <summary>Calls the listeners there are when it starts.</summary>
        public void Invoke() {
            foreach (var listener in _listeners.ToArray()) {
                listener();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0) {
            foreach (var listener in _listeners.ToArray()) {
                listener(arg0);
            }
        }
    }
}
