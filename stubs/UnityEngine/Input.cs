// Stand-in for UnityEngine.Input's touches: the list is empty, no device feeds it.
using System.Collections.Generic;

namespace UnityEngine {
    public enum TouchPhase {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch {
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input {
        internal static readonly List<Touch> _touches = new List<Touch>();

        public static int touchCount => _touches.Count;

        public static Touch GetTouch(int index) => _touches[index];
    }
}
