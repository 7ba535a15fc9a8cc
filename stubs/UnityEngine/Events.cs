// Stand-in for UnityEngine.Events: a UnityEvent with the listeners the program adds at run time.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        /// <summary>Calls the listeners there are when it starts.</summary>
        public void Invoke() {
            foreach (var listener in _listeners.ToArray()) {
                listener();
            }
        }
    }
}
