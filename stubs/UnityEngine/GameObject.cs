// Stand-in for UnityEngine.GameObject: an object in the scene holding its components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum PrimitiveType {
        Cube = 3
    }

    public sealed class GameObject : Object {
        static Material _defaultMaterial;

        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;
        /// <summary>The activeInHierarchy that the components were last told of.</summary>
        internal bool _activeSent = true;

        public GameObject(string name, params Type[] components) {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            UnityHost.Register(this);
            foreach (var type in components) {
                AddComponent(type);
            }
        }

        /// <summary>A RectTransform once the object has one.</summary>
        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>0..31; LayerMask.NameToLayer names them.</summary>
        public int layer { get; set; }

        /// <summary>The one scene the host runs.</summary>
        public SceneManagement.Scene scene => new SceneManagement.Scene("Main");
        /// <summary>The object itself, as in Unity.</summary>
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sends OnEnable/OnDisable (and a first Awake) down the hierarchy whose activity changes.</summary>
        public void SetActive(bool value) {
            if (_activeSelf != value) {
                _activeSelf = value;
                UnityHost.RefreshActive(transform);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds first each [RequireComponent] type the object lacks. On an active object, a
        /// MonoBehaviour gets Awake and OnEnable at once. A RectTransform takes the Transform's place.</summary>
        public Component AddComponent(Type componentType) {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true)) {
                if (!_components.Any(require._type.IsInstanceOfType)) {
                    AddComponent(require._type);
                }
            }
            if (componentType == typeof(RectTransform)) {
                return MakeRectTransform();
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            return component;
        }

        internal void Attach(Component component) {
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) {
                UnityHost.Attach(behaviour);
            }
        }

        internal RectTransform MakeRectTransform() {
            if (transform is RectTransform existing) {
                return existing;
            }
            var rect = new RectTransform { gameObject = this };
            transform.ReplaceWith(rect);
            transform._destroyed = true;
            _components[_components.IndexOf(transform)] = rect;
            transform = rect;
            return rect;
        }

        /// <summary>T may be a base class or an interface.</summary>
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        /// <summary>This object first, then its parents; inactive objects are skipped.</summary>
        public T GetComponentInParent<T>() {
            for (var t = transform; t != null; t = t.parent) {
                var component = t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
                if (component != null) {
                    return component;
                }
            }
            return default;
        }

        /// <summary>This object first, then its children depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => ComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => ComponentsInChildren<T>(includeInactive).ToArray();

        IEnumerable<T> ComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(go => go._components.OfType<T>());

        IEnumerable<GameObject> SelfAndDescendants(bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) {
                yield break;
            }
            yield return this;
            foreach (Transform child in transform) {
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive)) {
                    yield return go;
                }
            }
        }

        /// <summary>The first active object of that name; null when none.</summary>
        public static GameObject Find(string name) => UnityHost.FindObject(name);

        /// <summary>A cube of one unit with a renderer on the default material and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial =
                _defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow() {
            if (_activeSent) {
                _activeSelf = false;
                UnityHost.RefreshActive(transform);
            }
            foreach (Transform child in transform.Cast<Transform>().ToList()) {
                child.gameObject.DestroyNow();
            }
            foreach (var component in _components.ToList()) {
                component.DestroyNow();
            }
            transform.SetParent(null, false);
            UnityHost.Unregister(this);
            base.DestroyNow();
        }
    }
}
