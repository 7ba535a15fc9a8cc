using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Pelberia.TestRunner
{

    public class WindowSizeManager : MonoBehaviour
    {
        [DllImport("user32.dll")]
        private static extern System.IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(System.IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(System.IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            System.IntPtr hWnd,
            System.IntPtr hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            uint uFlags);

        // Window style constants
        private const int GWL_STYLE = -16;
        private const int WS_BORDER = 0x00800000;
        private const int WS_DLGFRAME = 0x00400000;
        private const int WS_THICKFRAME = 0x00040000;

        // SetWindowPos flags
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        Action _onDone;

        /// <summary>
        /// Call anywhere in your project to force the window to a specific size.
        /// </summary>
        public void ForceToSize(int width, int height, Action onDone = null)
        {
            _onDone = onDone;
            ApplyWindowsSize(width, height);
            // The callback runs synchronously right after the native calls.
            _onDone?.Invoke();
        }

        static void ApplyWindowsSize(int width, int height)
        {
            // Set resolution properly first so Unity is aware
            Screen.SetResolution(width, height, FullScreenMode.Windowed);

            // In the editor the active window is the editor's own, so it is left as it is
            if (Application.isEditor)
            {
                return;
            }

            // Get the window handle
            System.IntPtr windowHandle = GetActiveWindow();

            // Get current window style
            int currentStyle = GetWindowLong(windowHandle, GWL_STYLE);

            // Remove window decorations — WS_BORDER, WS_DLGFRAME, WS_THICKFRAME
            int newStyle = currentStyle & ~WS_BORDER & ~WS_DLGFRAME & ~WS_THICKFRAME;

            // Apply the new style
            SetWindowLong(windowHandle, GWL_STYLE, newStyle);

            // Force Windows to repaint with new style + new size
            SetWindowPos(
                windowHandle,
                System.IntPtr.Zero,
                0,
                0,
                width,
                height,
                SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);

            Debug.Log(
                $"[WindowManager] Window resized to {width}x{height} (Windows Standalone)");
        }
    }
}
