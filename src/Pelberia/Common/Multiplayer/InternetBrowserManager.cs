/*
 * Decides which shared web browser viewer in a multiplayer session is active and who controls it,
 * and streams that browser's picture from the controlling player to the others. Browser viewers
 * register under their unique ids in a static dictionary. Session and state-manager events set
 * _activeBrowserId and _activeUser, switch each registered viewer to Inactive, Viewer or the
 * requested active role, and make the streaming engine join or leave its channel based on player
 * count and on whether the local player is the controller. For the local controller, a capture
 * coroutine copies the webview texture, reads it back in four strips into a byte buffer and hands
 * it to the streaming engine. A memory watcher restarts the browser on the first low-memory hit
 * and terminates it on the second. Init must run before SubscribeToEvents, and both event wiring
 * and connection setup are skipped unless every dependency was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Agora.Rtc;
using Common.CVI;
using Modules.StreamingConnectionManager;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Vuplex.WebView;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;
using Pelberia.PelberiaAppState.Avatars;
using Pelberia.Modules.PopupSystem;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem.DataManagement.Memory;

namespace Pelberia.Common.Multiplayer
{
    public class InternetBrowserManager : MonoBehaviour
    {
        /// <summary>
        /// Channel name and role are only copied here from the streaming engine's events so they
        /// can be seen in the Inspector; nothing in this class reads them back.
        /// </summary>
        [Header("General Info - Only for visualization")]
        [SerializeField]
        private string _currentChannelName = "";
        [SerializeField]
        private string _streamingEngineRole = "";
        /// <summary>
        /// Static, so the map is shared by every instance of this component and is not tied to one
        /// object's lifetime. Keys are the ids from ContentViewerUniqueIdManager.GetUniqueId for
        /// the viewer root, and OnLeftSession clears the whole map.
        /// </summary>
        private static Dictionary<string, WebBrowserViewer> _browsersById = new Dictionary<string, WebBrowserViewer>();
        /// <summary>
        /// Photon actor number of the player who controls the active browser, compared against
        /// PhotonNetwork.LocalPlayer.ActorNumber; -1 means nobody controls it.
        /// </summary>
        private int _activeUser = -1;
        /// <summary>
        /// Empty when no browser is active; ResetActiveBrowserInfo restores this and _activeUser to
        /// their sentinels together.
        /// </summary>
        private string _activeBrowserId = "";

        /// <summary>
        /// Changes only for connection callbacks whose channel id matches the engine's current
        /// channel.
        /// </summary>
        private Agora.Rtc.CONNECTION_STATE_TYPE _streamingConnectionState = CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED;

        // Debug
        [Header("Debug")]
        [Space(10)]
        [SerializeField] private Texture2D _debugTex;

        #region Class Variables

        // Internal
        private IBrowserStreamingEngine _streamingEngine;
        private BelvoTo.Multiplayer.IMatchMaker _matchMaker;
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private SsoAuthBrowserState _ssoAuthBrowserState;
        private AvatarSettings _playerPreferences;
        private PopupManager _popupManager;

        // Streaming variables
        private BaseWebViewPrefab _streamingInstance; // contains the actual WebView
        /// <summary>
        /// Handle of the running BuildPixelBuffer loop. StreamPixelBufferCoroutine checks it and
        /// exits when it is null, so clearing it also drops any stream sends still waiting.
        /// </summary>
        private Coroutine _browserStreamCoroutine;
        /// <summary>
        /// Non-null while ActiveBrowserMemoryWatcher runs; OnUpdateActiveBrowserEvent checks it so
        /// only one watcher is started.
        /// </summary>
        private Coroutine _activeBrowserMemoryWatcherCoroutine;
        /// <summary>
        /// Created from the webview texture's size on the first copy and reused after that; later
        /// copies blit into it at that size.
        /// </summary>
        private RenderTexture _streamingTexture;
        /// <summary>
        /// CPU-side texture one strip high, used as the ReadPixels target; each run of
        /// BuildPixelBuffer destroys the old one and creates a new one.
        /// </summary>
        private Texture2D _helperTexture;
        private Material _materialForBlitting;
        /// <summary>
        /// Full frame as raw BGRA bytes, 4 per pixel, with rows grouped strip by strip in the order
        /// they are read back.
        /// </summary>
        private byte[] _pixelBuffer;

        /// <summary>
        /// Headroom, converted to bytes, that the watcher asks MemoryManager.CanUseSafely for once
        /// per second.
        /// </summary>
        private const long _requiredMemoryOverheadInMb = 10;
        /// <summary>
        /// True after the first low-memory reset. The next low-memory hit terminates the browser
        /// instead and sets this back to false.
        /// </summary>
        private bool _memoryLimitReachedOnce;

        /// <summary>
        /// Take-control confirmation popup that is currently open; it is closed before another one
        /// opens, so at most one is shown.
        /// </summary>
        private PelberiaPopup _requestActivePopup;
        #endregion

        /// <summary>
        /// Set in Init only when the multiplayer manager, state manager, match maker and popup
        /// manager were all found. It gates event wiring and SetupStreamingEngineConnection.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Raised with the channel id and the new state, only for the channel the streaming engine
        /// is currently using.
        /// </summary>
        public event Action<string, Agora.Rtc.CONNECTION_STATE_TYPE> OnAgoraConnectionStateChanged;

        #region MonoBehaviour Functions

        /// <summary>
        /// An async void Awake returns to Unity at the await if the singleton is not ready at once,
        /// so the subscription may be registered after Start has run.
        /// </summary>
        private async void Awake()
        {
            _ssoAuthBrowserState = await PelberiaStateManager.GetSingletonAsync<SsoAuthBrowserState>(this);
            // Lets a change in the SSO request state put the local controller's browser back into
            // the Active role through OnSsoAuthBrowserRequestStateChanged.
            PelberiaStateManager.Subscribe<InternetBrowserManager>(this, OnSsoAuthBrowserRequestStateChanged, _ssoAuthBrowserState.IsRequestActive);
        }
        // Start is called before the first frame update
        void Start()
        {

            // Order matters: SubscribeToEvents returns early unless Init has set _initialized.
            Init();
            SubscribeToEvents();
        }

        private void OnDestroy()
        {
            UnsubscribeFromEvents();
            PelberiaStateManager.ClearAllSubscriptions(this);
            // The GPU storage of the render texture is released before the texture object itself
            // is destroyed.
            if (_streamingTexture != null)
            {
                _streamingTexture.Release();
                Destroy(_streamingTexture);
            }
            if (_helperTexture != null)
                Destroy(_helperTexture);
            
            // Tears down the streaming engine component that Init looked up on this GameObject.
            _streamingEngine.DestroyStreamingEngine();
        }

        #endregion

        private void Init()
        {
            // Once a call succeeds, later calls do nothing. A failed call leaves _initialized
            // false, so a later call runs the lookups again.
            if (_initialized)
                return;

            // Set WebView settings fitting for building apps
            Debug.Log("Disabling AcceleratedPaint for browser on Windows since it causes flickering");
            // This is a global setting for standalone webviews, so it affects every browser the
            // process creates.
            StandaloneWebView.SetAcceleratedPaintEnabled(false);

            // The streaming engine must be a component on the same GameObject; it is not part of
            // the readiness check below.
            _streamingEngine = GetComponent<IBrowserStreamingEngine>();

            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;
            _matchMaker = MatchMakerReference.Implementation;
            _popupManager = FindObjectOfType<PopupManager>();
            // A single missing dependency leaves the manager inert: no events are wired and the
            // streaming connection is never set up.
            _initialized =
                _multiplayerManager != null &&
                _multiplayerStateManager != null &&
                _matchMaker != null
                && _popupManager != null
            ;
            Debug.Log($"InternetBrowserManager initialized state: {_initialized}");
        }
        /// <summary>
        /// Each handler added here has a matching removal in UnsubscribeFromEvents, under the same
        /// _initialized guard.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (!_initialized)
                return;
            _multiplayerManager.JoinedSession += OnJoinedSession;
            _multiplayerManager.LeftSession += OnLeftSession;
            _multiplayerManager.UserLeftSession += OnUserLeftSession;
            _multiplayerManager.UserJoinedSession += OnUserJoinedSession;
            _multiplayerManager.Connected += OnConnectedToLobby;

            _multiplayerStateManager.RequestActiveBrowserRoleEvent += OnRequestActiveBrowserRoleEvent;
            _multiplayerStateManager.RequestGetActiveBrowserStateEvent += OnRequestGetActiveBrowserStateEvent;
            _multiplayerStateManager.UpdateActiveBrowserEvent += OnUpdateActiveBrowserEvent;
            _multiplayerStateManager.SynchronizeBrowserDataEvent += OnSynchronizeBrowserDataEvent;
            _multiplayerStateManager.SetActiveBrowserIdleEvent += OnSetActiveBrowserIdleEvent;

            // Engine-reported channel and role feed only the Inspector fields above.
            _streamingEngine.ChangedStreamingEngineChannelName += OnChangedStreamingEngineChannelName;
            _streamingEngine.ChangedStreamingEngineRole += OnChangedStreamingEngineRole;

            // Internal functions
            AgoraConnectionManager.OnChannelStateChanged += OnStreamingConnectionStateChanged;
        }

        private void OnConnectedToLobby()
        {

        }

        private void UnsubscribeFromEvents()
        {

            // Uses the same guard as SubscribeToEvents, so it only removes handlers that were
            // actually added.
            if (!_initialized)
                return;
            _multiplayerManager.JoinedSession -= OnJoinedSession;
            _multiplayerManager.LeftSession -= OnLeftSession;
            _multiplayerManager.UserLeftSession -= OnUserLeftSession;
            _multiplayerManager.UserJoinedSession -= OnUserJoinedSession;
            _multiplayerManager.Connected -= OnConnectedToLobby;

            _multiplayerStateManager.RequestActiveBrowserRoleEvent -= OnRequestActiveBrowserRoleEvent;
            _multiplayerStateManager.RequestGetActiveBrowserStateEvent -= OnRequestGetActiveBrowserStateEvent;
            _multiplayerStateManager.UpdateActiveBrowserEvent -= OnUpdateActiveBrowserEvent;
            _multiplayerStateManager.SynchronizeBrowserDataEvent -= OnSynchronizeBrowserDataEvent;
            _multiplayerStateManager.SetActiveBrowserIdleEvent -= OnSetActiveBrowserIdleEvent;

            _streamingEngine.ChangedStreamingEngineChannelName -= OnChangedStreamingEngineChannelName;
            _streamingEngine.ChangedStreamingEngineRole -= OnChangedStreamingEngineRole;

            AgoraConnectionManager.OnChannelStateChanged -= OnStreamingConnectionStateChanged;
        }

        #region Streaming Info CallBacks
        private void OnChangedStreamingEngineChannelName(string channelName)
        {
            _currentChannelName = channelName;
        }
        private void OnChangedStreamingEngineRole(string role)
        {
            _streamingEngineRole = role;
        }
        private void OnStreamingConnectionStateChanged(string channelId, CONNECTION_STATE_TYPE state)
        {
            // Connection callbacks arrive for any channel; those for other channels are ignored.
            if (GetActiveChannelName() != channelId)
                return;

            _streamingConnectionState = state;
            OnAgoraConnectionStateChanged?.Invoke(channelId, state);
        }
        public CONNECTION_STATE_TYPE GetStreamingConnectionState()
        {
            return _streamingConnectionState;
        }

        /// <summary>
        /// Asks the streaming engine each time instead of using the cached _currentChannelName.
        /// </summary>
        public string GetActiveChannelName()
        {
            return _streamingEngine.GetChannelName();
        }
        #endregion

        /// <summary>
        /// Capture loop for the local controller. It first polls once per frame until the active
        /// viewer's webview and texture exist, then sizes the buffers once and loops until stopped.
        /// Each pass blits once at end of frame, reads four strips over four frames, fills the
        /// debug texture, and invokes the callback. Traced frame by frame, a pass starting in frame
        /// N calls back in frame N+5 and starts the next pass in N+6, so one buffer is produced
        /// about every six frames.
        /// </summary>
        private IEnumerator BuildPixelBuffer(Action onBuildBufferSuccess, bool debug = true)
        {
            bool streamingInstanceReady = false;
            // If the active id never maps to a ready webview, this polls every frame until the
            // coroutine is stopped.
            while (!streamingInstanceReady)
            {
                streamingInstanceReady = GetStreamingInstance();
                yield return null;
            }

            // Creates _streamingTexture on this first call; its size sets the buffer sizes below.
            CopyBrowserTexToRenderTex();

            int totalSections = 4;
            // Clearing the low four bits rounds each side down to a multiple of 16, for example
            // 1922x1081 becomes 1920x1072. StreamPixelBufferCoroutine applies the same rounding,
            // so the sizes it sends match this buffer.
            int texWidth = _streamingTexture.width & (~15);
            int texHeight = _streamingTexture.height & (~15);
            if (_helperTexture != null)
                Destroy(_helperTexture);
            // The helper is a quarter of the height: with 1920x1072, each strip is 1920x268 and
            // 1920*268*4 = 2,058,240 bytes.
            Texture2D helperTex = _helperTexture = new Texture2D(texWidth, texHeight / totalSections, TextureFormat.BGRA32, false);
            _pixelBuffer = new byte[texWidth * texHeight * 4];
            // The division is exact because the height is a multiple of 16, and so of 4: 8,232,960
            // / 4 = 2,058,240 bytes per strip.
            byte[] miniBuffer = new byte[_pixelBuffer.Length / totalSections];

            while (true)
            {
                // Update the streaming instance to the new one if the active browser has changed
                if (_browsersById.ContainsKey(_activeBrowserId))
                {
                    if (_streamingInstance != _browsersById[_activeBrowserId])
                    {
                        GetStreamingInstance();
                    }
                }

                // Waits until rendering has finished for the frame, so the webview texture holds
                // the finished frame before it is copied.
                yield return new WaitForEndOfFrame();

                // The blit happens once per pass, so all four strips, though read in different
                // frames, come from this same copy.
                CopyBrowserTexToRenderTex();
                for (int i = 0; i < totalSections; i++)
                {
                    // Strip i lands at byte offset i * strip length, for example strip 2 of the
                    // 1920x1072 case starts at 4,116,480.
                    ReadPixelsFromRenderTexture(i, miniBuffer, ref helperTex);
                    int bufferOffset = miniBuffer.Length * i;
                    miniBuffer.CopyTo(_pixelBuffer, bufferOffset);
                    // Reading one strip per frame spreads the GPU-to-CPU readback cost across
                    // frames.
                    yield return null;
                }

                // Debug
                if (debug)
                {
                    // Both callers leave debug at its default of true, so this full-frame texture
                    // is refilled on every pass. It is created lazily with the first pass's size.
                    if (_debugTex == null)
                        _debugTex = new Texture2D(texWidth, texHeight, TextureFormat.BGRA32, false);
                    _debugTex.LoadRawTextureData(_pixelBuffer);
                    _debugTex.Apply();
                }
                yield return null;

                // Each pass starts its own StreamPixelBufferCoroutine, which sends the buffer as
                // it stands at the next end of frame.
                onBuildBufferSuccess.Invoke();
                yield return null;
            }
        }

        /// <summary>
        /// Replaces _pixelBuffer with the webview's raw texture data once the asynchronous read
        /// completes, skipping the render-texture path.
        /// </summary>
        private async void WritePixelBufferInVr()
        {
            _pixelBuffer = await _streamingInstance.WebView.GetRawTextureData();
        }

        /// <summary>
        /// Reads one horizontal strip of _streamingTexture into the helper texture and copies its
        /// bytes into miniBuffer. For the 268-pixel strips, section 3 covers rows 804 to 1071.
        /// </summary>
        private void ReadPixelsFromRenderTexture(int currentSection, byte[] miniBuffer, ref Texture2D helperTex)
        {
            Rect rect = new Rect(0, helperTex.height * currentSection, helperTex.width, helperTex.height);

            // ReadPixels reads from the active render target, so the streaming texture is bound
            // first and the target is reset to null afterwards.
            Graphics.SetRenderTarget(_streamingTexture);
            helperTex.ReadPixels(rect, 0, 0);
            helperTex.Apply();
            helperTex.GetRawTextureData<byte>().CopyTo(miniBuffer);
            Graphics.SetRenderTarget(null);
        }

        // Return true if the streaming instance is ready
        private bool GetStreamingInstance()
        {
            // Has a side effect: _streamingInstance is assigned as soon as the viewer returns a
            // prefab, even when the method then returns false because the webview or its texture
            // is not ready yet.
            if (_activeBrowserId == null)
            {
                return false;
            }
            if (!_browsersById.ContainsKey(_activeBrowserId))
            {
                return false;
            }

            _streamingInstance = _browsersById[_activeBrowserId].GetWebView();
            if (_streamingInstance == null)
            {
                return false;
            }
            if (_streamingInstance.WebView == null || _streamingInstance.WebView.Texture == null)
            {
                return false;
            }
            return true;
        }

        // Copies the webview rendertexture into the predesigned streaming rendertexture
        private void CopyBrowserTexToRenderTex()
        {
            // Copies only when the webview texture exists; otherwise it returns without creating
            // _streamingTexture.
            if (_streamingInstance == null ||
                _streamingInstance.WebView == null ||
                _streamingInstance.WebView.Texture == null)
                return;
            // Linear read-write means no sRGB conversion is applied when the webview texture is
            // copied in.
            if (_streamingTexture == null)
            {
                // Predesigned streaming rendertexture
                _streamingTexture = new RenderTexture(
                    _streamingInstance.WebView.Texture.width,
                    _streamingInstance.WebView.Texture.height,
                    0,
                    RenderTextureFormat.BGRA32,
                    RenderTextureReadWrite.Linear);
            }

            // The copy stays on the GPU; the source is scaled if its size no longer matches the
            // render texture.
            Graphics.Blit(_streamingInstance.WebView.Texture, _streamingTexture);
        }

        /// <summary>
        /// Sends the current pixel buffer once, at end of frame. It exits when the capture loop has
        /// been stopped or the buffer is still empty. The dimensions it passes use the same
        /// rounding to multiples of 16 as BuildPixelBuffer.
        /// </summary>
        private IEnumerator StreamPixelBufferCoroutine()
        {
            if (_browserStreamCoroutine == null)
                yield break;
            yield return new WaitForEndOfFrame();
            if (_pixelBuffer == null || _pixelBuffer.Length == 0)
            {
                yield break;
            }
            int sampleSize = Marshal.SizeOf(_pixelBuffer[0]);
            int totalItems = _pixelBuffer.Length;
            int width = _streamingTexture.width & (~15);
            int height = _streamingTexture.height & (~15);
            _streamingEngine.StreamPixelBuffer(_pixelBuffer, width, height);
        }

        #region MultiplayerStateManager Callbacks
        #endregion
        /// <summary>
        /// Acts only when the local player controls a registered active browser, and puts that
        /// viewer back into the Active role.
        /// </summary>
        private void OnSsoAuthBrowserRequestStateChanged()
        {
            if (_activeUser != PhotonNetwork.LocalPlayer.ActorNumber)
                return;

            if (!_browsersById.ContainsKey(_activeBrowserId))
                return;

            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Active);
        }
        /// <summary>
        /// Turns a local request carrying a browser object into a state update keyed by the
        /// viewer's unique id. Objects without both a WebBrowserViewer child and a ViewerRoot are
        /// ignored.
        /// </summary>
        private void OnRequestActiveBrowserRoleEvent(GameObject browser, int activeRole, int sendingPlayerId, string url)
        {
            Debug.Log($"Active Browser role requested by player with ID {sendingPlayerId}");

            WebBrowserViewer webBrowserViewer = browser.GetComponentInChildren<WebBrowserViewer>();
            ViewerRoot viewer = browser.GetComponent<ViewerRoot>();
            if (webBrowserViewer == null || viewer == null)
                return;

            string id = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);

            _multiplayerStateManager.UpdateActiveBrowserState(id, activeRole, sendingPlayerId, 0, url, "");
        }
        /// <summary>
        /// Replies only while a browser is active. The URL and title stay empty when the active
        /// viewer is not registered here or its setup is not a WebBrowserViewerSetup.
        /// </summary>
        private void OnRequestGetActiveBrowserStateEvent(int requestingPlayer)
        {
            if (_activeUser == -1 || _activeBrowserId == "")
                return;

            string url = "";
            string pageTitle = "";
            if (_browsersById.TryGetValue(_activeBrowserId, out WebBrowserViewer webBrowserViewer))
            {
                if (webBrowserViewer.GetSpecificContentViewerSetup() is WebBrowserViewerSetup setup)
                {
                    url = setup.Url;
                    pageTitle = setup.WebPageTitle;
                }
            }


            _multiplayerStateManager.UpdateActiveBrowserState(_activeBrowserId, 0, _activeUser, requestingPlayer, url, pageTitle);
        }
        /// <summary>
        /// Only clients that are not the master ask the state manager for the current active
        /// browser after joining.
        /// </summary>
        private void OnJoinedSession()
        {
            if (PhotonNetwork.IsMasterClient)
                return;
            _multiplayerStateManager.GetActiveBrowser();
        }
        /// <summary>
        /// Leaving clears the shared registry and active info and stops both coroutines. With the
        /// active id now empty, SetupStreamingEngineConnection leaves the channel.
        /// </summary>
        private void OnLeftSession()
        {
            ResetActiveBrowserInfo();
            _browsersById.Clear();

            if (_browserStreamCoroutine != null)
                StopCoroutine(_browserStreamCoroutine);
            if (_activeBrowserMemoryWatcherCoroutine != null)
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
            _browserStreamCoroutine = null;
            _activeBrowserMemoryWatcherCoroutine = null;

            SetupStreamingEngineConnection();
        }

        /// <summary>
        /// The player count has changed, so the channel membership is re-evaluated first. The
        /// departed user is then compared with the controller by actor number as a string, for
        /// example 3 and "3". If they match, that browser goes Inactive and the channel is
        /// re-evaluated without an active browser.
        /// </summary>
        private void OnUserLeftSession(string userId, string userName)
        {
            SetupStreamingEngineConnection();

            if (userId != _activeUser.ToString())
                return;

            if (_browsersById.ContainsKey(_activeBrowserId))
            {
                _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            }

            ResetActiveBrowserInfo();
            SetupStreamingEngineConnection();

            return;
        }

        /// <summary>
        /// A second player joining can move the local client from having no channel to joining one,
        /// as controller or viewer.
        /// </summary>
        private void OnUserJoinedSession(string userId, string userName)
        {
            SetupStreamingEngineConnection();

            return;
        }

        private void OnUpdateActiveBrowserEvent(string activeBrowserId, int activeRole, int activePlayerId, string url, string pageTitle)
        {
            // This must run before the fields below are overwritten, because the popup check
            // compares the incoming player with the previous _activeUser.
            CallInformActiveUserChangedPopup(activePlayerId);

            // Capture and watcher coroutines are stopped on every update, so a browser that passes
            // to another user stops streaming here and the active user restarts a single capture.
            if (_browserStreamCoroutine != null)
            {
                StopCoroutine(_browserStreamCoroutine);
                _browserStreamCoroutine = null;
            }
            if (_activeBrowserMemoryWatcherCoroutine != null)
            {
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                _activeBrowserMemoryWatcherCoroutine = null;
            }

            // The new owner and browser are stored before SetupStreamingEngineConnection so the
            // channel role reflects them.
            _activeBrowserId = activeBrowserId;
            _activeUser = activePlayerId;


            bool isActiveUser = _activeUser == PhotonNetwork.LocalPlayer.ActorNumber;
            SetupStreamingEngineConnection();
            // Every registered viewer other than the new active one is set to Inactive.
            foreach (var browserKvp in _browsersById)
            {
                if (_activeBrowserId != browserKvp.Key)
                {
                    browserKvp.Value.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                    continue;
                }

                // The controller gets the requested role, cast from the int sent over the network;
                // every other client shows the same browser as a Viewer.
                WebBrowserViewer.WebBrowserRole role = (WebBrowserViewer.WebBrowserRole)(isActiveUser ? activeRole : (int)WebBrowserViewer.WebBrowserRole.Viewer);
                // An empty URL leaves the viewer's current page data unchanged.
                if (url != "")
                {
                    browserKvp.Value.SetBrowserData(url, pageTitle);
                }

                browserKvp.Value.ChangeWebBrowserState(role);

                // Capture starts only on the controller's client and only for the Active and
                // ActiveBrowsing roles. Since both coroutines were stopped above, at most one
                // capture loop runs per update.
                if (isActiveUser && (role == WebBrowserViewer.WebBrowserRole.Active || role == WebBrowserViewer.WebBrowserRole.ActiveBrowsing))
                {
                    _browserStreamCoroutine = StartCoroutine(BuildPixelBuffer(onBuildBufferSuccess: () =>
                    {
                        StartCoroutine(StreamPixelBufferCoroutine());
                    }));
                    if (_activeBrowserMemoryWatcherCoroutine == null)
                    {
                        _activeBrowserMemoryWatcherCoroutine = StartCoroutine(ActiveBrowserMemoryWatcher());
                    }
                }
            }
        }

        /// <summary>
        /// Checks memory headroom once per second while the local browser is streaming. The handle
        /// is cleared before the follow-up coroutine starts, because StartCoroutine runs it up to
        /// its first yield at once and its null check would otherwise stop this watcher while it is
        /// still executing.
        /// </summary>
        private IEnumerator ActiveBrowserMemoryWatcher()
        {
            long overhead = MemoryUtil.ConvertMegabytesToBytes(_requiredMemoryOverheadInMb);
            while (true)
            {
                bool hasEnoughMemory = MemoryManager.CanUseSafely(overhead);
                if (!hasEnoughMemory && !_memoryLimitReachedOnce)
                {
                    _activeBrowserMemoryWatcherCoroutine = null;
                    StartCoroutine(ResetBrowserOnMemLimitReached());
                    yield break;
                }
                if (!hasEnoughMemory && _memoryLimitReachedOnce)
                {
                    _activeBrowserMemoryWatcherCoroutine = null;
                    StartCoroutine(TerminateBrowserOnMemLimitReached());
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// First low-memory response: stops capture, keeps the viewer Inactive for one frame, then
        /// sets it to ActiveBrowsing, whatever its earlier role was. It then restarts capture and
        /// the watcher with the flag set, so the next shortfall terminates the browser.
        /// </summary>
        private IEnumerator ResetBrowserOnMemLimitReached()
        {
            _memoryLimitReachedOnce = true;

            if (_activeBrowserMemoryWatcherCoroutine != null)
            {
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                _activeBrowserMemoryWatcherCoroutine = null;
            }
            _activeBrowserMemoryWatcherCoroutine = null;
            StopCoroutine(_browserStreamCoroutine);
            _browserStreamCoroutine = null;

            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            yield return new WaitForEndOfFrame();
            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.ActiveBrowsing);

            _browserStreamCoroutine = StartCoroutine(BuildPixelBuffer(onBuildBufferSuccess: () =>
            {
                StartCoroutine(StreamPixelBufferCoroutine());
            }));
            _activeBrowserMemoryWatcherCoroutine = StartCoroutine(ActiveBrowserMemoryWatcher());
            yield return null;
        }

        /// <summary>
        /// Second low-memory response: the viewer is set to Terminated, then after a frame the
        /// active info is cleared. The streaming channel is left because the id is now empty, and
        /// the state manager is told to set the active browser idle. The flag is cleared so a later
        /// session starts over with a reset.
        /// </summary>
        private IEnumerator TerminateBrowserOnMemLimitReached()
        {
            _memoryLimitReachedOnce = false;

            if (_activeBrowserMemoryWatcherCoroutine != null)
            {
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                _activeBrowserMemoryWatcherCoroutine = null;
            }
            StopCoroutine(_browserStreamCoroutine);
            _browserStreamCoroutine = null;

            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Terminated);
            yield return new WaitForEndOfFrame();
            ResetActiveBrowserInfo();
            SetupStreamingEngineConnection();
            _multiplayerStateManager.SetActiveBrowserIdle();
            yield return null;
        }

        /// <summary>
        /// Shows a notice only on the client that controlled the browser until now, and only when
        /// control moves to a different, real player. For example, with local actor 2 in control,
        /// an update to 5 shows player 5's nickname, while updates to 2 or -1 show nothing. The
        /// name stays empty if no player in the list has that actor number.
        /// </summary>
        private void CallInformActiveUserChangedPopup(int activePlayerId)
        {
            if (_activeUser != PhotonNetwork.LocalPlayer.ActorNumber)
                return;
            if (activePlayerId == _activeUser || activePlayerId == -1)
                return;

            string takenPlayerName = "";
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.ActorNumber == activePlayerId)
                {
                    takenPlayerName = player.NickName;
                }
            }

            PopupSettings settings = new PopupSettings()
            {
                Message = $"{takenPlayerName} has taken control of the active browser.",
                MessageType = PopupManager.MessageType.Notification,
                ActiveTime = 4f,
            };
            _popupManager.CallFadePopup(settings);
        }

        /// <summary>
        /// Applies the URL and title to the viewer registered under the given id; ids not
        /// registered here are ignored.
        /// </summary>
        private void OnSynchronizeBrowserDataEvent(string browserId, string url, string title)
        {
            foreach (var browserKvp in _browsersById)
            {
                if (browserId == browserKvp.Key)
                {
                    browserKvp.Value.SetBrowserData(url, title);
                }
            }
        }
        /// <summary>
        /// Deactivates the viewer that was active, clears the active info and, with no active id
        /// left, leaves the streaming channel.
        /// </summary>
        private void OnSetActiveBrowserIdleEvent()
        {
            foreach (var browserKvp in _browsersById)
            {
                if (browserKvp.Key == _activeBrowserId)
                {
                    browserKvp.Value.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                    break;
                }
            }
            ResetActiveBrowserInfo();
            SetupStreamingEngineConnection();
        }

        #region MultiplayerStateManager RPC Calls
        /// <summary>
        /// Sends the request straight away when no browser is active or the local player already
        /// controls it. Otherwise it asks for confirmation in a popup naming the current
        /// controller. "Yes" sends the same request through OnPopupConfirmButtonClick; "No" only
        /// forgets the popup.
        /// </summary>
        public void RequestActiveBrowser(string viewerId, WebBrowserViewer.WebBrowserRole activeRole = WebBrowserViewer.WebBrowserRole.ActiveBrowsing, string url = "")
        {
            if ((_activeUser == -1 && _activeBrowserId == "") || // Browser has not been activated
                _activeUser == PhotonNetwork.LocalPlayer.ActorNumber) // The user has active browser session
            {
                _multiplayerStateManager.RequestActiveBrowser(viewerId, (int)activeRole, url);
                return;
            }

            // Stays empty if the controller is no longer in the player list.
            string nickname = "";
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.ActorNumber == _activeUser)
                {
                    nickname = player.NickName;
                }
            }
            if (_requestActivePopup != null)
            {
                _requestActivePopup.ClosePopup();
            }

            RequestPopupSettings requestPopupSettings = new RequestPopupSettings()
            {
                Header = "Take control from other user?",
                Message = $"{nickname} is using the browser feature. Do you want to take control from them?",
                MessageType = PopupManager.MessageType.Confirmation,
                Buttons = new List<PopupButton>()
                {
                    new PopupButton("No", () =>
                        {
                            _requestActivePopup = null;
                        },
                        StylableButton.ColorTheme.PelberiaGray),
                    new PopupButton("Yes", () =>
                        {
                            OnPopupConfirmButtonClick(viewerId, activeRole, url);
                        },
                        StylableButton.ColorTheme.PelberiaGray)
                }
            };
            _requestActivePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(requestPopupSettings);
        }

        private void OnPopupConfirmButtonClick(string viewerId, WebBrowserViewer.WebBrowserRole activeRole, string url = "")
        {
            _requestActivePopup = null;
            _multiplayerStateManager.RequestActiveBrowser(viewerId, (int)activeRole, url);
        }
        #endregion

        #region  WebBrowserViewer Calls

        /// <summary>
        /// Channel rules: with no active browser, or with one player or fewer in the room, the
        /// client leaves the channel. Otherwise the controller joins as Active and everyone else as
        /// Viewer. For example, with 3 players and actor 2 in control, actor 4 joins as Viewer.
        /// </summary>
        private void SetupStreamingEngineConnection()
        {
            if (!_initialized)
            {
                return;
            }
            if (_activeBrowserId == "")
            {
                _streamingEngine.LeaveChannel();
                return;
            }


            int userCount = PhotonNetwork.PlayerList.Length;
            if (userCount <= 1)
            {
                _streamingEngine.LeaveChannel();
                return;
            }


            if (userCount > 1)
            {
                if (_activeUser == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    _streamingEngine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Active);
                }
                else if (_activeUser != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    _streamingEngine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Viewer);
                }
            }
        }

        // Add the browser with its unique id to the list
        public void RegisterBrowserInstance(WebBrowserViewer browser, ViewerRoot viewer)
        {
            if (_browsersById == null)
            {
                Debug.LogError("BrowserById Dictionary not initialized");
                return;
            }

            string uniqueID = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);
            Debug.Log("Registering browser with id " + uniqueID);
            // Dictionary.Add throws if the id is already registered.
            _browsersById.Add(ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject), browser);


            int localPlayerId = PhotonNetwork.LocalPlayer.ActorNumber;
            // A browser registered while another player's session is active gets its role at once.
            // With no active browser, its current state is left unchanged.
            if (_activeBrowserId != "" && _activeUser != -1)
            {
                if (_activeBrowserId == uniqueID && _activeUser == localPlayerId)
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Active);
                else if (_activeBrowserId == uniqueID && _activeUser != localPlayerId)
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Viewer);
                else
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            }
        }
        /// <summary>
        /// Applies the same role logic as registration to a viewer that is already registered,
        /// without touching the map.
        /// </summary>
        public void GetBrowserState(WebBrowserViewer browser, ViewerRoot viewer)
        {
            string uniqueID = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);
            int localPlayerId = PhotonNetwork.LocalPlayer.ActorNumber;
            if (_activeBrowserId != "" && _activeUser != -1)
            {
                if (_activeBrowserId == uniqueID && _activeUser == localPlayerId)
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Active);
                else if (_activeBrowserId == uniqueID && _activeUser != localPlayerId)
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Viewer);
                else
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            }
        }

        public void DeregisterBrowserInstance(ViewerRoot viewer)
        {
            if (_browsersById == null)
            {
                Debug.LogError("BrowserById Dictionary not initialized");
                return;
            }

            // The map key is read from viewer.UniqueID here, while registration computes it with
            // GetUniqueId.
            string uniqueID = viewer.UniqueID;
            Debug.Log("Deregistering browser with id " + uniqueID);


            // Deregistering the active browser stops capture on the controller's client. On every
            // client it clears the active info and leaves the channel directly, without the
            // player-count check.
            if (_activeBrowserId == uniqueID)
            {
                if (_activeUser == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    if (_browserStreamCoroutine != null)
                    {
                        StopCoroutine(_browserStreamCoroutine);
                        _browserStreamCoroutine = null;
                    }
                    if (_activeBrowserMemoryWatcherCoroutine != null)
                    {
                        StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                        _activeBrowserMemoryWatcherCoroutine = null;
                    }
                }

                ResetActiveBrowserInfo();
                _streamingEngine.LeaveChannel();
            }

            if (_browsersById.ContainsKey(uniqueID))
            {
                Debug.Log("Deregistering - Removed");
                _browsersById.Remove(uniqueID);
            }
        }

        public void SynchronizeBrowserData(ViewerRoot viewer, string url, string title)
        {
            // Resolves the viewer's id the same way RegisterBrowserInstance builds its key before
            // forwarding the page data to the state manager.
            string uniqueID = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);

            _multiplayerStateManager.SynchronizeBrowserData(uniqueID, url, title);
        }
        #endregion

        /// <summary>
        /// Callers other than OnLeftSession then call SetupStreamingEngineConnection or
        /// LeaveChannel, which leaves the channel now that the id is empty.
        /// </summary>
        private void ResetActiveBrowserInfo()
        {
            _activeBrowserId = "";
            _activeUser = -1;
            return;
        }

        /// <summary>
        /// Returns -1 while no player controls the active browser.
        /// </summary>
        public int GetActiveUserId()
        {
            return _activeUser;
        }
    }
}
