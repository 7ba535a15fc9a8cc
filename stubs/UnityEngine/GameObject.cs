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

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            UnityHost.Register(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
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

        /// <summary>On an active object, a MonoBehaviour gets Awake and OnEnable at once.</summary>
        public Component AddComponent(Type componentType) {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) {
                UnityHost.Attach(behaviour);
            }
            return component;
        }

        /// <summary>T may be a base class or an interface.</summary>
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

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
