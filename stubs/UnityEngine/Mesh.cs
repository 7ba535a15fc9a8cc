// Stand-in for UnityEngine.Mesh and the types of its channels: the arrays a mesh is given, kept and
// handed back as copies (empty when unset), its submeshes' indices and its bounds. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct Vector4 {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color32 {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct BoneWeight {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
    }

    /// <summary>Only held in arrays (bind poses); no member is read here.</summary>
    public struct Matrix4x4 { }

    public sealed class Mesh : Object {
        Vector3[] _vertices = { }, _normals = { };
        Vector2[] _uv = { }, _uv2 = { };
        Vector4[] _tangents = { };
        Color[] _colors = { };
        BoneWeight[] _boneWeights = { };
        Matrix4x4[] _bindposes = { };
        readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh() {
            name = "";
        }

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount => _subMeshes.Count;

        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Vector2[] uv2 { get => Copy(_uv2); set => _uv2 = Copy(value); }
        public Vector4[] tangents { get => Copy(_tangents); set => _tangents = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }

        /// <summary>The same channel as colors, in bytes.</summary>
        public Color32[] colors32 {
            get => _colors.Select(c => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a))).ToArray();
            set => _colors = (value ?? new Color32[0]).Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray();
        }

        /// <summary>The box around the vertices; empty at the origin when there are none.</summary>
        public void RecalculateBounds() {
            if (_vertices.Length == 0) {
                bounds = default;
                return;
            }
            var box = new Bounds(_vertices[0], Vector3.zero);
            foreach (var vertex in _vertices) {
                box.Encapsulate(vertex);
            }
            bounds = box;
        }

        public void GetVertices(List<Vector3> vertices) {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void GetIndices(List<int> indices, int submesh) {
            indices.Clear();
            indices.AddRange(_subMeshes[submesh]);
        }

        /// <summary>A submesh past subMeshCount is refused with an error, as in Unity.</summary>
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) {
            if (submesh < 0 || submesh >= _subMeshes.Count) {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            _subMeshes[submesh] = indices.ToArray();
            if (calculateBounds) {
                RecalculateBounds();
            }
        }

        static T[] Copy<T>(T[] array) => array == null ? new T[0] : (T[])array.Clone();

        static byte Byte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255);
    }

    /// <summary>Holds the mesh a MeshRenderer shows; mesh and sharedMesh are the same one here.</summary>
    public class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}
