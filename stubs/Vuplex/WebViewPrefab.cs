// Stand-in for Vuplex's BaseWebViewPrefab and CanvasWebViewPrefab: a component that makes a web
// view the size of its rect (one pixel a canvas unit) at Start; initialized on the next frame.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView {
    public enum DragMode { DragToScroll, DragWithinPage, Disabled }

    public class BaseWebViewPrefab : MonoBehaviour {
        readonly TaskCompletionSource _initialized = new TaskCompletionSource();
        StandaloneWebView _webView;

        /// <summary>Null until initialized.</summary>
        public IWebView WebView { get; private set; }
        public bool ScrollingEnabled { get; set; } = true;
        public DragMode DragMode { get; set; } = DragMode.DragToScroll;
        public bool NativeOnScreenKeyboardEnabled { get; set; } = true;

        /// <summary>Completes once WebView is set; never if destroyed first.</summary>
        public Task WaitUntilInitialized() => _initialized.Task;

        /// <summary>Destroys the prefab's GameObject (and the web view) at the end of the frame.</summary>
        public void Destroy() => Destroy(gameObject);

        async void Start() {
            var rect = transform is RectTransform rectTransform ? rectTransform.rect : default;
            _webView = new StandaloneWebView();
            await _webView.Init(Math.Max(1, (int)Math.Round(rect.width)), Math.Max(1, (int)Math.Round(rect.height)));
            if (!_webView.IsDisposed) {
                WebView = _webView;
                _initialized.TrySetResult();
            }
        }

        void OnDestroy() => _webView?.Dispose();
    }

    public class CanvasWebViewPrefab : BaseWebViewPrefab {
        /// <summary>On a new root object with a RectTransform stretched over its parent, as the prefab is;
        /// the caller parents it under a canvas.</summary>
        public static CanvasWebViewPrefab Instantiate() {
            var gameObject = new GameObject("CanvasWebViewPrefab", typeof(RectTransform));
            var rect = (RectTransform)gameObject.transform;
            (rect.anchorMin, rect.anchorMax) = (Vector2.zero, Vector2.one);
            return gameObject.AddComponent<CanvasWebViewPrefab>();
        }
    }
}
