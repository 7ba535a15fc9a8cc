// Stand-in for UnityEngine.Canvas and CanvasGroup: what the UI's root and groups are set to. Nothing
// is drawn. Both make their object's transform a RectTransform.
namespace UnityEngine {
    public enum RenderMode {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }

        public bool isRootCanvas => rootCanvas == this;

        /// <summary>The top-most Canvas on this object and its ancestors.</summary>
        public Canvas rootCanvas {
            get {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) {
                    root = t.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
    }
}
