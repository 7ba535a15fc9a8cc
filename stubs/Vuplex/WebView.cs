// Stand-in for Vuplex's IWebView, Web and the Windows/macOS StandaloneWebView behind them. There is
// no browser engine: a load looks the page up in WebHost.Pages and reports progress, URL and title on
// the following frames, as the plugin does asynchronously; the texture stays blank.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView {
    public interface IWebView {
        bool IsInitialized { get; }
        string Url { get; }
        Texture2D Texture { get; }
        event EventHandler<UrlChangedEventArgs> UrlChanged;
        event EventHandler<LoadFailedEventArgs> LoadFailed;
        event EventHandler<EventArgs<string>> TitleChanged;
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;
        Task Init(int width, int height);
        void LoadUrl(string url);
        void LoadHtml(string html);
        Task<bool> CanGoBack();
        Task<bool> CanGoForward();
        void GoBack();
        void GoForward();
        void Scroll(Vector2 scrollDelta);
        void SendKey(string key);
        Task<byte[]> GetRawTextureData();
        void Dispose();
    }

    public static class Web {
        /// <summary>
        /// Only stores the flag on WebHost; no camera or microphone is opened, whereas the plugin
        /// grants pages access to them.
        /// </summary>
        public static void SetCameraAndMicrophoneEnabled(bool enabled) => WebHost.CameraAndMicrophoneEnabled = enabled;

        public static IWebView CreateWebView() => new StandaloneWebView();
    }

    public class StandaloneWebView : IWebView {
        // Where the frame loop runs posted callbacks (UnityHost's); none: steps run at once.
        readonly SynchronizationContext _context = SynchronizationContext.Current;
        readonly List<string> _history = new List<string>();
        readonly List<string> _keys = new List<string>();
        int _index = -1;
        int _load;

        internal StandaloneWebView() => WebHost._webViews.Add(this);

        /// <summary>
        /// Only stores the flag on WebHost; nothing is painted either way, unlike the plugin, where
        /// it switches accelerated painting.
        /// </summary>
        public static void SetAcceleratedPaintEnabled(bool enabled) => WebHost.AcceleratedPaintEnabled = enabled;

        public bool IsInitialized { get; private set; }
        public bool IsDisposed { get; private set; }
        public string Url { get; private set; }
        public string Title { get; private set; }
        /// <summary>Blank, width x height, once initialized.</summary>
        public Texture2D Texture { get; private set; }
        /// <summary>Stand-in record: the delta of the last Scroll call.</summary>
        public Vector2 LastScroll { get; private set; }
        /// <summary>Stand-in record: the keys sent, in order.</summary>
        public IReadOnlyList<string> KeysSent => _keys;
        /// <summary>Stand-in record: the HTML of the last LoadHtml shown, null after a URL load.</summary>
        public string Html { get; private set; }

        public event EventHandler<UrlChangedEventArgs> UrlChanged;
        public event EventHandler<LoadFailedEventArgs> LoadFailed;
        public event EventHandler<EventArgs<string>> TitleChanged;
        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        public event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;

        /// <summary>Completes on the next frame, when the texture exists.</summary>
        public Task Init(int width, int height) {
            var done = new TaskCompletionSource();
            NextFrame(() => {
                Texture = new Texture2D(width, height);
                IsInitialized = true;
                done.SetResult();
            });
            return done.Task;
        }

        public void LoadUrl(string url) => Navigate(url, true);

        /// <summary>Shown as "about:blank", titled by its &lt;title&gt;.</summary>
        public void LoadHtml(string html) {
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Load(() => Show("about:blank", title.Success ? title.Groups[1].Value.Trim() : "about:blank", html));
        }

        /// <summary>
        /// Answered at once from the list of loads that found a page, and LoadHtml never adds to
        /// it, whereas the plugin asks the browser.
        /// </summary>
        public Task<bool> CanGoBack() => Task.FromResult(_index > 0);

        public Task<bool> CanGoForward() => Task.FromResult(_index < _history.Count - 1);

        public void GoBack() {
            if (_index > 0) {
                Navigate(_history[--_index], false);
            }
        }

        public void GoForward() {
            if (_index < _history.Count - 1) {
                Navigate(_history[++_index], false);
            }
        }

        /// <summary>
        /// Only recorded in LastScroll; no page scrolls, unlike the plugin.
        /// </summary>
        public void Scroll(Vector2 scrollDelta) => LastScroll = scrollDelta;

        /// <summary>
        /// Only appended to KeysSent; no page receives the key, unlike the plugin.
        /// </summary>
        public void SendKey(string key) => _keys.Add(key);

        /// <summary>Zero bytes, width * height * 4 (BGRA).</summary>
        public Task<byte[]> GetRawTextureData() {
            if (!IsInitialized) {
                throw new InvalidOperationException("GetRawTextureData() called before the web view was initialized.");
            }
            return Task.FromResult(new byte[Texture.width * Texture.height * 4]);
        }

        internal void Focus(bool focused) =>
            FocusedInputFieldChanged?.Invoke(this, new FocusedInputFieldChangedEventArgs(focused ? FocusedInputFieldType.Text : FocusedInputFieldType.None));

        public void Dispose() {
            IsDisposed = true;
            WebHost._webViews.Remove(this);
            UnityEngine.Object.Destroy(Texture);
        }

        void Navigate(string url, bool push) => Load(() => {
            if (!WebHost.Pages.TryGetValue(url, out string title)) {
                LoadFailed?.Invoke(this, new LoadFailedEventArgs(url));
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Failed, 1f));
                return;
            }
            if (push) {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(url);
                _index++;
            }
            Show(url, title, null);
        });

        /// <summary>Started on the next frame, the result on the one after; a newer load drops an older one's steps.</summary>
        void Load(Action result) {
            int load = ++_load;
            NextFrame(() => {
                if (load == _load) {
                    LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0f));
                    NextFrame(() => {
                        if (load == _load) {
                            result();
                        }
                    });
                }
            });
        }

        void Show(string url, string title, string html) {
            (Url, Title, Html) = (url, title, html);
            UrlChanged?.Invoke(this, new UrlChangedEventArgs(url));
            TitleChanged?.Invoke(this, new EventArgs<string>(title));
            LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Finished, 1f));
        }

        /// <summary>Runs the action in the frame loop on a later frame than this one; never once disposed.</summary>
        void NextFrame(Action action) {
            int frame = Time.frameCount;
            void Run(object state) {
                if (IsDisposed) {
                    return;
                }
                if (Time.frameCount == frame) {
                    _context.Post(Run, null);
                }
                else {
                    action();
                }
            }
            // Without a frame loop, the steps run inside the call: Init's task is already complete
            // and a load's events have fired before it returns, whereas the plugin reports them
            // later.
            if (_context == null) {
                action();
            }
            else {
                _context.Post(Run, null);
            }
        }
    }

    public class EventArgs<T> : EventArgs {
        public EventArgs(T value) => Value = value;
        public T Value { get; }
    }

    public class UrlChangedEventArgs : EventArgs {
        public UrlChangedEventArgs(string url) => Url = url;
        public string Url { get; }
    }

    public class LoadFailedEventArgs : EventArgs {
        public LoadFailedEventArgs(string url) => Url = url;
        public string Url { get; }
    }

    public enum ProgressChangeType { Started, Finished, Failed }

    public class ProgressChangedEventArgs : EventArgs {
        public ProgressChangedEventArgs(ProgressChangeType type, float progress) => (Type, Progress) = (type, progress);
        public ProgressChangeType Type { get; }
        public float Progress { get; }
    }

    public enum FocusedInputFieldType { Text, None }

    public class FocusedInputFieldChangedEventArgs : EventArgs {
        public FocusedInputFieldChangedEventArgs(FocusedInputFieldType type) => Type = type;
        public FocusedInputFieldType Type { get; }
    }
}
