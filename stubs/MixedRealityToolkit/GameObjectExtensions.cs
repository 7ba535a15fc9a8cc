// Stand-in for MRTK's GameObjectExtensions: EnsureComponent, the one member the program calls.
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit {
    public static class GameObjectExtensions {
        /// <summary>The object's component of type T, added when it has none.</summary>
        public static T EnsureComponent<T>(this GameObject gameObject) where T : Component {
            var component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}
