// The Vuplex stand-in's own host API, no part of Vuplex: the example and the tests say which pages
// exist, move input focus, and read the global settings the program made.
using System.Collections.Generic;

namespace Vuplex.WebView {
    public static class WebHost {
        internal static readonly List<StandaloneWebView> _webViews = new List<StandaloneWebView>();

        /// <summary>url → title: a url listed loads with that title; any other fails to load.</summary>
        public static Dictionary<string, string> Pages { get; } = new Dictionary<string, string>();

        /// <summary>As Web.SetCameraAndMicrophoneEnabled last set it.</summary>
        public static bool CameraAndMicrophoneEnabled { get; internal set; }

        /// <summary>As StandaloneWebView.SetAcceleratedPaintEnabled last set it; on by default.</summary>
        public static bool AcceleratedPaintEnabled { get; internal set; } = true;

        /// <summary>The web views created and not yet destroyed, oldest first.</summary>
        public static IReadOnlyList<StandaloneWebView> WebViews => _webViews;

        /// <summary>A text field of the page gains (true) or loses focus: FocusedInputFieldChanged, at once.</summary>
        public static void Focus(IWebView webView, bool focused) => ((StandaloneWebView)webView).Focus(focused);

        public static void Reset() {
            Pages.Clear();
            _webViews.Clear();
            CameraAndMicrophoneEnabled = false;
            AcceleratedPaintEnabled = true;
        }
    }
}
