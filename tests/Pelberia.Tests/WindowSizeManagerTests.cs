/*
 * Calls WindowSizeManager.ForceToSize on the test process's real window and compares, through
 * user32, the value at index -16 and the window rectangle before and after. Outside the editor it
 * must set a 1280 x 720 windowed resolution, clear the border bits, size the window to match, log
 * and call back. In the editor it must leave the window alone and still call back.
 */
using System;
using System.Runtime.InteropServices;
using Pelberia.TestRunner;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class WindowSizeManagerTests : Scene {
        /// <summary>
        /// Matches the four-int layout GetWindowRect fills, so width is Right - Left and height is
        /// Bottom - Top.
        /// </summary>
        struct Rect {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

        [Fact]
        public void ForceToSize_SetsTheResolutionTakesTheBorderOffResizesAndCallsBack() {
            const int border = 0x00800000 | 0x00400000 | 0x00040000;
            var window = GetActiveWindow();
            int before = GetWindowLong(window, -16);
            bool done = false;
            new GameObject("Window").AddComponent<WindowSizeManager>().ForceToSize(1280, 720, () => done = true);

            Assert.True(done);
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            Assert.Equal(before & ~border, GetWindowLong(window, -16));
            GetWindowRect(window, out var rect);
            Assert.Equal((1280, 720), (rect.Right - rect.Left, rect.Bottom - rect.Top));
            Assert.Contains("[WindowManager] Window resized to 1280x720", Log.ToString());
        }

        [Fact]
        public void ForceToSize_InTheEditor_LeavesItsWindowAndCallsBack() {
            var window = GetActiveWindow();
            int style = GetWindowLong(window, -16);
            GetWindowRect(window, out var before);
            bool done = false;
            Application.isEditor = true;
            try {
                new GameObject("Window").AddComponent<WindowSizeManager>().ForceToSize(1024, 768, () => done = true);
            }
            finally {
                // Reset in finally so the editor flag cannot leak into later tests when the call
                // throws.
                Application.isEditor = false;
            }
            GetWindowRect(window, out var after);
            Assert.Equal((true, style, before), (done, GetWindowLong(window, -16), after));
        }
    }
}
