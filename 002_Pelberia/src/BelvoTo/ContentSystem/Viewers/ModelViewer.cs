using System.Collections.Generic;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root of a model built from a model file: a tree of named nodes, each at a position in its
    /// parent, and a solid box where a node has a size (a floor, a wall), which rays hit.
    /// </summary>
    public class ModelViewer : MonoBehaviour
    {
        public class Node
        {
            public string name;
            public Vector3 position;
            public Vector3 size;
            public List<Node> children = new List<Node>();
        }

        public static GameObject Build(string json)
        {
            var model = Create(JsonHelper.FromJson<Node>(json), null);
            model.AddComponent<ModelViewer>();
            return model;
        }

        private static GameObject Create(Node node, Transform parent)
        {
            var gameObject = new GameObject(node.name);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = node.position;
            if (node.size != Vector3.zero)
            {
                gameObject.AddComponent<MeshRenderer>();
                gameObject.AddComponent<BoxCollider>().size = node.size;
            }
            foreach (var child in node.children)
            {
                Create(child, gameObject.transform);
            }
            return gameObject;
        }
    }
}
