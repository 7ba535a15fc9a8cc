using System.Collections.Generic;
using System.Linq;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root of a model built from a model file: a tree of named nodes, each at a position in its
    /// parent; a solid box where a node has a size (a floor, a wall), which rays hit; a mesh skinned
    /// to the model's nodes of those names where a node lists bones. Each mesh has a material of its
    /// node's name.
    /// </summary>
    public class ModelViewer : MonoBehaviour
    {
        public class Node
        {
            public string name;
            public Vector3 position;
            public Vector3 size;
            public List<string> bones;
            public List<Node> children = new List<Node>();
        }

        public static GameObject Build(string json)
        {
            var root = JsonHelper.FromJson<Node>(json);
            var model = Create(root, null);
            model.AddComponent<ModelViewer>();
            Skin(root, model.transform, model.transform);
            return model;
        }

        private static GameObject Create(Node node, Transform parent)
        {
            var gameObject = new GameObject(node.name);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = node.position;
            if (node.size != Vector3.zero)
            {
                gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Lit")) { name = node.name };
                gameObject.AddComponent<BoxCollider>().size = node.size;
            }
            foreach (var child in node.children)
            {
                Create(child, gameObject.transform);
            }
            return gameObject;
        }

        /// <summary>
        /// Once all nodes stand, the skinned ones get their bones, found by name in the model.
        /// </summary>
        private static void Skin(Node node, Transform transform, Transform model)
        {
            if (node.bones != null)
            {
                var skinned = transform.gameObject.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMaterial = new Material(Shader.Find("Lit")) { name = node.name };
                skinned.bones = node.bones.Select(bone => model.GetComponentsInChildren<Transform>(true).First(t => t.name == bone)).ToArray();
                skinned.rootBone = skinned.bones[0];
            }
            for (int i = 0; i < node.children.Count; i++)
            {
                Skin(node.children[i], transform.GetChild(i), model);
            }
        }
    }
}
