// Stand-in for UnityEngine.Input: no device is read and no touch comes. The host feeds the mouse and
// keys (SetMouse, PressKey; mouse button n is KeyCode.Mouse0 + n) and axes (SetAxis, e.g. "Mouse ScrollWheel"),
// for the next Frame only.
using System.Collections.Generic;

namespace UnityEngine {
    public enum TouchPhase {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public enum KeyCode {
        None,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Underscore = 95,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public struct Touch {
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input {
        internal static readonly List<Touch> _touches = new List<Touch>();
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        public static int touchCount => _touches.Count;
        public static Vector3 mousePosition { get; private set; }

        public static Touch GetTouch(int index) => _touches[index];

        public static bool GetMouseButtonDown(int button) => _down.Contains(KeyCode.Mouse0 + button);

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>What SetAxis gave for this frame; 0 otherwise.</summary>
        public static float GetAxis(string axisName) => _axes.GetValueOrDefault(axisName);

        public static void SetMouse(Vector3 position, bool leftDown) {
            mousePosition = position;
            if (leftDown) {
                _down.Add(KeyCode.Mouse0);
            }
        }

        public static void PressKey(KeyCode key) => _down.Add(key);

        public static void SetAxis(string axisName, float value) => _axes[axisName] = value;

        internal static void EndFrame() {
            _down.Clear();
            _axes.Clear();
        }
    }
}
