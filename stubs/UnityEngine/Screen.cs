// Stand-in for UnityEngine.Screen: the player window's resolution and mode.
namespace UnityEngine {
    public enum FullScreenMode {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// Applies at once; Unity switches resolution only after the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
