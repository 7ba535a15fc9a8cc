// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: parts of a GameObject; a
// MonoBehaviour gets the engine's messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable,
// OnDestroy) from UnityHost's frame loop, and runs coroutines.
using System.Collections;

namespace UnityEngine {
    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow() {
            gameObject._components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component {
        bool _enabled = true;

        public bool enabled {
            get => _enabled;
            set {
                if (_enabled != value) {
                    _enabled = value;
                    UnityHost.EnabledChanged(this);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        internal bool _awoken;
        internal bool _started;

        /// <summary>Runs the routine at once up to its first yield; null on an inactive object, as in Unity.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            if (!gameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return UnityHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) {
            if (routine != null) {
                routine.Done = true;
            }
        }

        /// <summary>Stops the coroutine that StartCoroutine began with this routine.</summary>
        public void StopCoroutine(IEnumerator routine) => UnityHost.StopCoroutine(this, routine);

        internal override void DestroyNow() {
            if (gameObject._activeSent && enabled) {
                UnityHost.Send(this, "OnDisable");
            }
            if (_awoken) {
                UnityHost.Send(this, "OnDestroy");
            }
            UnityHost.Detach(this);
            base.DestroyNow();
        }
    }
}
