// Stand-in for UnityEngine's rendering objects: materials keep their named colours and render
// queue; renderers and colliders hold what the scene gives them. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine {
    public class Shader : Object {
        /// <summary>Any name gives a shader here; no shader code exists to look up.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object {
        readonly Dictionary<string, Color> _colors;

        public Material(Shader shader) {
            this.shader = shader;
            name = "";
            _colors = new Dictionary<string, Color>();
        }

        public Material(Material source) {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>A colour never set reads as (0, 0, 0, 0).</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out var color) ? color : default;

        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class Renderer : Component {
        Material _material;
        bool _ownsMaterial;

        /// <summary>The first read copies a shared material for this renderer alone, as in Unity.</summary>
        public Material material {
            get {
                if (!_ownsMaterial && _material != null) {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _ownsMaterial = true;
                }
                return _material;
            }
            set {
                _material = value;
                _ownsMaterial = true;
            }
        }

        public Material sharedMaterial {
            get => _material;
            set {
                _material = value;
                _ownsMaterial = false;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public sealed class Camera : Behaviour {
        /// <summary>The first enabled camera on an active object tagged "MainCamera"; null when none.</summary>
        public static Camera main => UnityHost.FindMainCamera();
    }
}
