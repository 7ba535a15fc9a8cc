// Stand-in for UnityEngine's rendering objects: materials keep their named colours, textures and ints
// (by name or by Shader.PropertyToID's id), keywords and render queue; renderers (a line's points and
// widths too, a skinned one's bones) and colliders (a box's centre and size) hold what the scene gives
// them. Nothing is drawn: a camera's render clears to its background colour.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine {
    public class Shader : Object {
        /// <summary>Any name gives a shader here; no shader code exists to look up.</summary>
        public static Shader Find(string name) => new Shader { name = name };

        static readonly List<string> _propertyNames = new List<string>();

        /// <summary>The same id for the same name for the whole run; Material reads it back as the name.</summary>
        public static int PropertyToID(string name) {
            lock (_propertyNames) {
                int id = _propertyNames.IndexOf(name);
                if (id < 0) {
                    id = _propertyNames.Count;
                    _propertyNames.Add(name);
                }
                return id;
            }
        }

        internal static string PropertyName(int id) {
            lock (_propertyNames) {
                return _propertyNames[id];
            }
        }
    }

    public class Material : Object {
        readonly Dictionary<string, Color> _colors;
        readonly Dictionary<string, Texture> _textures;
        readonly Dictionary<string, int> _ints;
        readonly HashSet<string> _keywords;

        public Material(Shader shader) {
            this.shader = shader;
            name = "";
            _colors = new Dictionary<string, Color>();
            _textures = new Dictionary<string, Texture>();
            _ints = new Dictionary<string, int>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source) {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _ints = new Dictionary<string, int>(source._ints);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>The "_MainTex" texture.</summary>
        public Texture mainTexture {
            get => GetTexture(Shader.PropertyToID("_MainTex"));
            set => SetTexture(Shader.PropertyToID("_MainTex"), value);
        }

        /// <summary>The "_Color" colour.</summary>
        public Color color {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>A colour never set reads as (0, 0, 0, 0).</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out var color) ? color : default;

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(Shader.PropertyName(nameID), value);

        /// <summary>Null when never set.</summary>
        public Texture GetTexture(int nameID) => _textures.GetValueOrDefault(Shader.PropertyName(nameID));

        public void SetTexture(int nameID, Texture value) => _textures[Shader.PropertyName(nameID)] = value;

        public void SetInt(int nameID, int value) => _ints[Shader.PropertyName(nameID)] = value;

        /// <summary>Recorded only: no shader variant is compiled here.</summary>
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    /// <summary>Materials by slot; material and sharedMaterial are slot 0.</summary>
    public class Renderer : Component {
        Material[] _materials = { };
        bool[] _owned = { };

        /// <summary>Nothing is drawn either way; only the flag is kept.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>The first read copies each shared material for this renderer alone, as in Unity.</summary>
        public Material[] materials {
            get {
                for (int i = 0; i < _materials.Length; i++) {
                    Own(i);
                }
                return (Material[])_materials.Clone();
            }
            set => Store(value, true);
        }

        public Material[] sharedMaterials {
            get => (Material[])_materials.Clone();
            set => Store(value, false);
        }

        public Material material {
            get {
                if (_materials.Length == 0) {
                    return null;
                }
                Own(0);
                return _materials[0];
            }
            set => SetFirst(value, true);
        }

        public Material sharedMaterial {
            get => _materials.Length == 0 ? null : _materials[0];
            set => SetFirst(value, false);
        }

        void Own(int slot) {
            if (!_owned[slot] && _materials[slot] != null) {
                _materials[slot] = new Material(_materials[slot]) { name = _materials[slot].name + " (Instance)" };
                _owned[slot] = true;
            }
        }

        void Store(Material[] value, bool owned) {
            _materials = (Material[])value.Clone();
            _owned = new bool[value.Length];
            Array.Fill(_owned, owned);
        }

        void SetFirst(Material value, bool owned) {
            if (_materials.Length == 0) {
                Store(new[] { value }, owned);
            }
            else {
                _materials[0] = value;
                _owned[0] = owned;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>bones and rootBone are fields that Instantiate remaps to the clone's own transforms.</summary>
    public class SkinnedMeshRenderer : Renderer {
        Transform[] _bones = { };

        /// <summary>Reads and writes copy the array, as in Unity.</summary>
        public Transform[] bones {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class LineRenderer : Renderer {
        Vector3[] _positions = new Vector3[2];

        public int positionCount {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Collider : Component {
        /// <summary>Physics.Raycast skips a disabled collider.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>The world-space axis-aligned box around it; a point at the transform's position here.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A box of that size about center, in its transform's space; Physics.Raycast hits it.</summary>
    public class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds {
            get {
                var bounds = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++) {
                    var corner = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f);
                    bounds.Encapsulate(new Bounds(transform.TransformPoint(center + Vector3.Scale(size, corner)), Vector3.zero));
                }
                return bounds;
            }
        }
    }

    /// <summary>An image; Texture2D and RenderTexture hold its pixels (see Pixels.cs), nothing is drawn.</summary>
    public class Texture : Object {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public GraphicsFormat graphicsFormat { get; internal set; }
        public float mipMapBias { get; set; }
    }

    /// <summary>An image for UI; nothing is drawn.</summary>
    public class Sprite : Object { }

    public sealed class Camera : Behaviour {
        /// <summary>The first enabled camera on an active object tagged "MainCamera"; null when none.</summary>
        public static Camera main => UnityHost.FindMainCamera();

        public RenderTexture targetTexture { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>Clears targetTexture to backgroundColor, opaque: the scene draws nothing.</summary>
        public void Render() {
            if (targetTexture) {
                RenderTexture.Clear(targetTexture._faces[0], backgroundColor);
            }
        }

        /// <summary>Clears each face whose bit is set, as Render does; false unless a cube texture.</summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask) {
            if (!cubemap || cubemap.dimension != Rendering.TextureDimension.Cube) {
                return false;
            }
            for (int face = 0; face < 6; face++) {
                if ((faceMask & 1 << face) != 0) {
                    RenderTexture.Clear(cubemap._faces[face], backgroundColor);
                }
            }
            return true;
        }

        public enum MonoOrStereoscopicEye { Left, Right, Mono }
    }
}

namespace UnityEngine.Rendering {
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public enum BlendMode {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }
}
