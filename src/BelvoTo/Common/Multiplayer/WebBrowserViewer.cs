using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agora.Rtc;
using Microsoft.MixedReality.Toolkit.Input;
using Photon.Pun;
using Photon.Realtime;
using Pelberia.Common.Multiplayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.UiKeyboard;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;
using Vuplex.WebView;

namespace BelvoTo.Common.Multiplayer
{
	/// <summary>
	/// Script for the Web Browser content type.
	/// </summary>
	public class WebBrowserViewer : Base2DViewer
	{
		#region Properties
		public enum WebBrowserRole
		{
			Active,
			Viewer,
			Inactive,
			Unassigned,
			ActiveBrowsing,
			Terminated,
			Offline,
			StreamingError,
		}

		[Header("States")]
		[SerializeField] private GameObject _activeState;
		[SerializeField] private GameObject _viewerState;
		[SerializeField] private GameObject _inActiveState;
		[SerializeField] private GameObject _unassignedState;
		[SerializeField] private GameObject _activeBrowsingState;
		[SerializeField] private GameObject _terminatedState;
		[Header("UI Prefabs")]
		[SerializeField] private GameObject _webBrowserUIPrefab;
		[Header("Keyboard")]
		[SerializeField] private GameObject _keyboardPrefab;

		private Dictionary<WebBrowserRole, GameObject> _dictRoleObjectCorrelation = new Dictionary<WebBrowserRole, GameObject>();

		[SerializeField] private float _width = 1600;
		[SerializeField] private float _height = 900;
		[SerializeField] private float _vrDragThreshold = 25;
		[SerializeField] private float _loadingSpinnerTimeoutTimeInSeconds = 10;

		[Header("Messages")]
		[SerializeField] private string _audioOnlyLocalMessage = "Note: Only the operator (currently you)\nwill hear sound from a web browser";

		[Header("Title Bar Collider")]
		[SerializeField] private bool _makeTitleBarGrabbable = true;
		[SerializeField] private Vector3 _titleBarColliderCenter = new Vector3(0, 0.55f, 0);
		[SerializeField] private Vector3 _titleBarColliderSize = new Vector3(1, 0.1f, 0.01f);

		private WebBrowserRole _role = WebBrowserRole.Inactive;
		private string _url = "https://portal.example/welcome/";
		private string _pageTitle = "";
		private readonly HashSet<Graphic> _disabledRaycastTargets = new HashSet<Graphic>();

		private TeleportManager _teleportManager;

		private CanvasWebViewPrefab _webView;
		private BoxCollider _viewerRootCollider;
		private BoxCollider _titleBarCollider;
		private KeyboardManager _keyboardManager;
		private UiKeyboard _activeKeyboard;
		private InternetBrowserManager _internetBrowserManager;

		private WebBrowserUI _webBrowserUI;
		private ContentEditMenu _contentMenu;

		private WebBrowserMouseWheelScrollHandler _scrollHandler;
		
		private bool _wasToggleLocked;

		private global::Pelberia.PelberiaAppState.PelberiaBackendUserSettings _userData;
		private global::Pelberia.PelberiaAppState.PelberiaUserState _userState;
		private global::Pelberia.PelberiaAppState.SsoAuthBrowserState _ssoAuthBrowserState;

		private Coroutine _setVideoSurfaceCoroutine;
		private Coroutine _loadingSpinnerTimeoutCoroutine;

		private global::Pelberia.PelberiaAppState.NavigationInputState _navigationInputState;
		private global::Pelberia.PelberiaAppState.PlatformState _platformState;
		private global::Pelberia.PelberiaAppState.AnchorAlignmentState _alignmentState;

		public event Action<WebBrowserRole, WebBrowserRole> WebBrowserRoleChanged;
		#endregion Properties

		#region Initialisation
		/// <summary>
		/// If the root has no setup object, one is created on first access, so the later null check
		/// in UpdateViewerStates never triggers.
		/// </summary>
		private WebBrowserViewerSetup WebBrowserViewerSetup {
			get {
				if (_viewerRoot.ContentViewerSetup == null) {
					_viewerRoot.ContentViewerSetup = new WebBrowserViewerSetup();
				}
				return _viewerRoot.ContentViewerSetup as WebBrowserViewerSetup;
			}
		}

		/// <summary>
		/// Cleanup on destroy
		/// </summary>
		private void OnDestroy()
		{
			global::Pelberia.StateManager.PelberiaStateManager.ClearAllSubscriptions(this);

            // The movement lock is keyed by this instance, so it is released here in case the
            // viewer is destroyed during ActiveBrowsing.
            _navigationInputState?.MovementLock?.UnlockForKey(this);

            if (_webBrowserUI != null)
			{
				// event unsubscription
				_webBrowserUI.BookmarkDeletedEvent -= OnBookmarkDeletedEvent;
				_webBrowserUI.BookmarkAddedEvent -= OnBookmarkAddedEvent;
				_webBrowserUI.RequestActiveBrowserEvent -= OnRequestActiveBrowserEvent;
				_webBrowserUI.TakeControlOfActiveBrowserEvent -= OnTakeControlOfActiveBrowserEvent;
				_webBrowserUI.ReleaseControlOfActiveBrowserEvent -= OnReleaseControlOfActiveBrowserEvent;
			}

			if (_contentMenu != null)
			{
				_contentMenu.WebBrowserReleaseButtonPressedEvent -= OnWebBrowserReleaseButtonPressedEvent;
			}

			if (_teleportManager != null)
			{
				_teleportManager.OnTeleportComplete -= OnTeleportComplete;
			}

			if (_keyboardManager != null)
			{
				_keyboardManager.CloseKeyboard(_activeKeyboard);
			}
		}

		public void Update()
		{
			ChangeActiveBrowsingRoleOnInput(KeyCode.Escape);
			ChangeActiveBrowsingRoleOnInput(KeyCode.Mouse1);
		}

		private void LateUpdate()
		{
			HandleMouseWheelScroll();
		}

		private void ChangeActiveBrowsingRoleOnInput(KeyCode inputKey)
		{
			if (Input.GetKeyDown(inputKey))
			{
				if (_role == WebBrowserRole.ActiveBrowsing)
				{
					ChangeWebBrowserState(WebBrowserRole.Active);
				}
			}
		}

		private void HandleMouseWheelScroll()
		{
			if (_scrollHandler != null && _webView != null && _webView.WebView != null)
			{
				if (_role == WebBrowserRole.ActiveBrowsing)
				{
					_webView.WebView.Scroll(new Vector2(0, _scrollHandler.Delta));
				}
			}
		}

		public WebBrowserRole GetBrowserRole()
		{
			return _role;
		}

		public override ContentViewerSetup GetSpecificContentViewerSetup()
		{
			UpdateViewerStates();
			return WebBrowserViewerSetup;
		}

		public override void UpdateViewerStates()
		{
			if (WebBrowserViewerSetup == null)
			{
				return;
			}

			WebBrowserViewerSetup.Url = _url;
			WebBrowserViewerSetup.WebPageTitle = _pageTitle;
		}

		private void FillOutRoleObjectCorrelation()
		{
			_dictRoleObjectCorrelation = new Dictionary<WebBrowserRole, GameObject>
			{
				{ WebBrowserRole.Active, _activeState },
				{ WebBrowserRole.Viewer, _viewerState },
				{ WebBrowserRole.Inactive, _inActiveState },
				{ WebBrowserRole.Unassigned, _unassignedState },
				{ WebBrowserRole.ActiveBrowsing, _activeBrowsingState },
				{ WebBrowserRole.Terminated, _terminatedState },
				{ WebBrowserRole.Offline, _terminatedState },
				{ WebBrowserRole.StreamingError, _terminatedState }
			};
		}

		public override void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out PelberiaHttpError setupError)
		{
			base.Setup(contentParent, viewerRoot, contentSetup, out setupError);

			_navigationInputState = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.NavigationInputState>(this);
			_platformState = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.PlatformState>(this);
			_ssoAuthBrowserState = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.SsoAuthBrowserState>(this);
			_alignmentState = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.AnchorAlignmentState>(this);

			if (!string.IsNullOrEmpty(WebBrowserViewerSetup.Url))
			{
				_url = WebBrowserViewerSetup.Url;
			}

			if (!string.IsNullOrEmpty(WebBrowserViewerSetup.WebPageTitle))
			{
				_pageTitle = WebBrowserViewerSetup.WebPageTitle;
			}

			UpdateFormattedDisplayName();

			if (_alignmentState != null)
			{
				global::Pelberia.StateManager.PelberiaStateManager.Subscribe(this, OnAlignmentStateChange, _alignmentState.AlignmentState);
			}
		}

        /// <summary>
        /// The order matters here: FillOutRoleObjectCorrelation must run before SetBrowserUi
        /// indexes the dictionary, and _webBrowserUI must exist before SetBrowserUiInfo is called.
        /// </summary>
        protected override void LoadContentForType()
        {
            InstantiateTitleBarCollider();
            FillOutRoleObjectCorrelation();
            ScaleViewerToContent();

            var webBrowserUIPrefabContent = _viewerRoot.AddCustomContentUiObject(_webBrowserUIPrefab);

            // get the content title bar
            _contentMenu = _viewerRoot.UIRoot.GetComponentInChildren<ContentEditMenu>();

            // event we'll listen to, to release active browsing when the release button is pressed
            if (_contentMenu != null)
            {
                _contentMenu.WebBrowserReleaseButtonPressedEvent += OnWebBrowserReleaseButtonPressedEvent;
            }

            _userData = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.PelberiaBackendUserSettings>();
            _userState = global::Pelberia.StateManager.PelberiaStateManager.GetSingleton<global::Pelberia.PelberiaAppState.PelberiaUserState>();

            global::Pelberia.StateManager.PelberiaStateManager.Subscribe(this, OnBookmarkSettingsChanged, _userData.BookMarks);

            _webBrowserUI = webBrowserUIPrefabContent.GetComponent<WebBrowserUI>();
            _webBrowserUI.BuildBookmarkListFromPlayerPrefs(_userData.BookMarks.Value);
            _webBrowserUI.BookmarkDeletedEvent += OnBookmarkDeletedEvent;
            _webBrowserUI.BookmarkAddedEvent += OnBookmarkAddedEvent;
            _webBrowserUI.RequestActiveBrowserEvent += OnRequestActiveBrowserEvent;
            _webBrowserUI.TakeControlOfActiveBrowserEvent += OnTakeControlOfActiveBrowserEvent;
            _webBrowserUI.ReleaseControlOfActiveBrowserEvent += OnReleaseControlOfActiveBrowserEvent;

            _teleportManager = TeleportManager.Instance;
            if (_teleportManager != null)
            {
                _teleportManager.OnTeleportComplete += OnTeleportComplete;
            }

            DeactivateTitleBarOnWebBrowser();

            SetBrowserUi();
            SetBrowserUiInfo(_url, _pageTitle);

            _internetBrowserManager = FindObjectOfType<InternetBrowserManager>();

            if (_internetBrowserManager != null)
            {
                _internetBrowserManager.RegisterBrowserInstance(this, _viewerRoot);

                _internetBrowserManager.OnAgoraConnectionStateChanged += OnStreamingConnectionStateChanged;
            }

            _keyboardManager = FindObjectOfType<KeyboardManager>();

            _scrollHandler = GetComponent<WebBrowserMouseWheelScrollHandler>();

            _contentLoadedSuccesfully?.Invoke();

            // Send initial streaming connection state.
            if (_internetBrowserManager != null && (!String.IsNullOrEmpty(_internetBrowserManager.GetActiveChannelName())))
            {
                OnStreamingConnectionStateChanged(_internetBrowserManager.GetActiveChannelName(), _internetBrowserManager.GetStreamingConnectionState());
            }
        }

        // This function is being called when the alignment state is being changed.
        private void OnAlignmentStateChange()
        {
            // While anchors are being aligned, browsing is ended and this viewer's UI stops taking
            // raycasts. Any other alignment state restores only the targets that were disabled
            // here.
            if (_alignmentState.AlignmentState.Value == global::Pelberia.PelberiaAppState.AnchorAlignmentState.EAlignmentState.InProgress)
            {
                if (_role == WebBrowserRole.ActiveBrowsing)
                {
                    ChangeWebBrowserState(WebBrowserRole.Active);
                }
                DisableRaycastTargetsInChildren();
            }
            else
            {
                RestoreRaycastTargets();
            }
        }

		private void InstantiateTitleBarCollider()
		{
			if (!_makeTitleBarGrabbable)
			{
				return;
			}

			var parentTransform = transform.parent;
			// The collider goes on the parent, which is the viewer root dummy that
			// ScaleViewerToContent scales. Its centre and size are therefore in scaled units of
			// that object, so a y of 0.55 sits just above a panel half-height of 0.5.
			var boxCollider = parentTransform.gameObject.AddComponent<BoxCollider>();

			boxCollider.center = _titleBarColliderCenter;
			boxCollider.size = _titleBarColliderSize;

			_titleBarCollider = boxCollider;
		}

		private void OnWebBrowserReleaseButtonPressedEvent()
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				ChangeWebBrowserState(WebBrowserRole.Active);
			}
		}

		private void OnTeleportComplete(Vector3 position)
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				ChangeWebBrowserState(WebBrowserRole.Active);
			}
		}

		private void DeactivateTitleBarOnWebBrowser()
		{
			if (_viewerRoot == null || _contentMenu == null)
			{
				return;
			}

			_contentMenu.SetHideTitleBar(true);
		}

		private void OnBookmarkSettingsChanged()
		{
			if (_webBrowserUI != null)
			{
				_webBrowserUI.BuildBookmarkListFromPlayerPrefs(_userData.BookMarks);
			}
		}

		private void OnBookmarkDeletedEvent(global::Pelberia.PelberiaAppState.Browser.Bookmark bookmark)
		{
			global::Pelberia.PelberiaAppState.Browser.Bookmark bookmarkForDelete = null;

			// Every stored bookmark with the same address matches, but only the last one found is
			// removed.
			foreach (var bookmarkData in _userData.BookMarks.Value)
			{
				if (bookmarkData.Url == bookmark.Url)
				{
					bookmarkForDelete = bookmarkData;

					if (_webBrowserUI != null)
					{
						_webBrowserUI.SetBookmarkBtnState(false);
					}
				}
			}
			
			if (bookmarkForDelete != null)
			{
				_userData.CallbackHandler.RemoveBookmarksFromPlayerSettings(bookmarkForDelete);
			}
			
			new CustomAnalyticsEvent("WebBrowserBookmarkDeleted", new Dictionary<string, object>());
		}

		private void OnBookmarkAddedEvent(string bookmarkUrl, string bookmarkTitle)
		{
			var newBookmark = new global::Pelberia.PelberiaAppState.Browser.Bookmark(bookmarkUrl, bookmarkTitle);
			
			// Contains uses the equality of Bookmark, so whether a duplicate is detected depends
			// on how that type defines equality.
			if (!_userData.BookMarks.Value.Contains(newBookmark))
			{
				_userData.CallbackHandler.AddBookmarkToPlayerSettings(newBookmark);
			}

			if (_webBrowserUI != null)
			{
				_webBrowserUI.SetBookmarkBtnState(true);
			}
			
			new CustomAnalyticsEvent("WebBrowserBookmarkAdded", new Dictionary<string, object>());
		}

		private void OnRequestActiveBrowserEvent()
		{
			if (_internetBrowserManager == null || _viewerRoot == null)
			{
				return;
			}
			
			_internetBrowserManager.RequestActiveBrowser(ContentViewerUniqueIdManager.GetUniqueId(_viewerRoot.gameObject), WebBrowserRole.ActiveBrowsing);
			new CustomAnalyticsEvent("WebBrowserRequestActivate", new Dictionary<string, object>());
		}

		private void OnTakeControlOfActiveBrowserEvent()
		{
			ChangeWebBrowserState(WebBrowserRole.ActiveBrowsing);
			new CustomAnalyticsEvent("WebBrowserTakeControl", new Dictionary<string, object>());
		}

		private void OnReleaseControlOfActiveBrowserEvent()
		{
			ChangeWebBrowserState(WebBrowserRole.Active);
			new CustomAnalyticsEvent("WebBrowserReleaseControl", new Dictionary<string, object>());
		}

		public async void ChangeWebBrowserState(WebBrowserRole role)
		{
			// Offline mode overrides any requested role, and Offline has no thumbnail rule, so an
			// offline client never creates a web view.
			if (IsOffline())
			{
				role = WebBrowserRole.Offline;
			}

			// Do not allow browsing if another user has taken control over the browser.
			if (role == WebBrowserRole.ActiveBrowsing && _ssoAuthBrowserState?.IsRequestActive?.Value == true)
			{
				return;
			}

			// This is read before _role is overwritten, because it decides below whether the
			// keyboard must be closed.
			bool wasActiveBrowsing = _role == WebBrowserRole.ActiveBrowsing;

			// Asking for the current role again does not redo the state change; only the receiving
			// video surface is reapplied, which resubscribes a Viewer to the active user's stream.
			if (role == _role)
			{
				SetReceivingStreamSurface(_role == WebBrowserRole.Viewer);
				return;
			}

			// The snapshot is awaited before _role changes, so CreateThumbnailForInactiveState
			// still sees the old role and can copy from the web view or the video surface before
			// SetupBrowserPrefab destroys or hides them.
			await CreateThumbnailForInactiveState(role, _role);

			Debug.Log($"[Webbrowser] Changing Browser Role from {_role} to {role}");

			WebBrowserRole oldRole = _role;
			// The role is set before the steps below, because each of them reads _role rather than
			// taking the new role as an argument.
			_role = role;
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_navigationInputState?.MovementLock?.LockForKey(this);
			}
			else
			{
				_navigationInputState?.MovementLock?.UnlockForKey(this);
			}

			AudioWarningOnStateChange(oldRole, role);

			WebBrowserRoleChanged?.Invoke(oldRole, role);

			SetColliderState();
			SetWebBrowserLock();

			// All role objects are hidden first and SetBrowserUi then turns on only the one for
			// the new role, so Offline, StreamingError and Terminated all end up showing
			// _terminatedState.
			SetAllStatesInactive();
			SetBrowserUi();
			// Only Active and ActiveBrowsing keep a live web view. Every other role destroys it,
			// which is why a thumbnail is taken first.
			SetupBrowserPrefab();

			SetReceivingStreamSurface(_role == WebBrowserRole.Viewer);
			SetTitleBarColliderActive();

			SetActiveUserName();

			// Hide keyboard when browser deactivated
			if (_role != WebBrowserRole.ActiveBrowsing && wasActiveBrowsing)
			{
				ShowKeyboard(false);
			}
		}

		private void AudioWarningOnStateChange(WebBrowserRole oldRole, WebBrowserRole role)
		{
			switch (oldRole)
			{
				case WebBrowserRole.Active:
				case WebBrowserRole.ActiveBrowsing:
					break;
				default:
				{
					// Show toast when we switch from another state to active or active browsing
					if (role == WebBrowserRole.Active || role == WebBrowserRole.ActiveBrowsing)
					{
						var popupSettings = new global::Pelberia.Modules.PopupSystem.PopupSettings()
						{
							MessageType = global::Pelberia.Modules.PopupSystem.PopupManager.MessageType.None,
							Message = _audioOnlyLocalMessage,
							ActiveTime = 3.0f
						};
						global::Pelberia.Modules.PopupSystem.PopupManager.Instance.CallFadePopup(popupSettings);
					}
				} break;
			}
		}

		private void SetTitleBarColliderActive()
		{
			if (_titleBarCollider == null)
			{
				return;
			}

			// The title bar can only be grabbed while the page is not being browsed;
			// ActiveBrowsing and the streaming roles turn the grab collider off.
			_titleBarCollider.enabled = _role == WebBrowserRole.Active || _role == WebBrowserRole.Inactive;
		}

		private void SetColliderState()
		{
			if (_viewerRoot == null)
			{
				return;
			}

			if (_viewerRootCollider == null)
			{
				_viewerRootCollider = _viewerRoot.GetComponent<BoxCollider>();
			}

			if (_viewerRootCollider != null)
			{
				// disable collider in case the browser is set to active browsing to prevent being clicked by players
				_viewerRootCollider.enabled = !(_role == WebBrowserRole.ActiveBrowsing);
			}
		}

		private void SetActiveUserName()
		{
			if (_webBrowserUI == null || _internetBrowserManager == null)
			{
				return;
			}

			string userName = "";
			// The loop keeps the last player whose actor number matches. When nobody matches, an
			// empty name is shown.
			foreach (Player player in PhotonNetwork.PlayerList)
			{
				if (player.ActorNumber == _internetBrowserManager.GetActiveUserId())
				{
					userName = player.NickName;
				}
			}

			_webBrowserUI.SetActiveUserName(userName);
		}

		private void SetWebBrowserLock()
		{
			// Photon actor numbers serve as the owner id as a string; OwnerId is compared against
			// this same format.
			string userId = PhotonNetwork.LocalPlayer.ActorNumber.ToString();
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				// save _toggleLock and release toggle lock while browsing
				_wasToggleLocked = _viewerRoot.IsToggleLocked;
				_viewerRoot.SetOwnerLock(userId);
			}
			else
			{
				// Only the client that holds the owner lock releases it, so other clients changing
				// role cannot clear someone else's lock.
				if (_viewerRoot.OwnerId == userId)
				{
					_viewerRoot.ReleaseOwnerLock(userId);
					// restore toggle lock if it was toggle locked
					if (_wasToggleLocked)
					{
						_viewerRoot.SetToggleLock(true);
						_wasToggleLocked = false;
					}
				}
			}
		}

        private void OnStreamingConnectionStateChanged(string channelId, CONNECTION_STATE_TYPE state)
        {
            if (state == CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED)
            {
                Debug.LogError("Failed to connect to Agora channel. Will show error page.");
                ChangeWebBrowserState(WebBrowserRole.StreamingError);
            }
        }

		private void SetReceivingStreamSurface(bool active)
		{
			var videoSurface = _webBrowserUI.GetReceivingVideoSurface();
			if (videoSurface == null)
			{
				return;
			}

			if (active)
			{
				Debug.Log($"Receiving surface listening to user with ID: {(uint)_internetBrowserManager.GetActiveUserId()}");

				// Any earlier subscription coroutine is stopped first, so two quick role changes
				// cannot both switch the surface on with different users.
				if (_setVideoSurfaceCoroutine != null)
				{
					StopCoroutine(_setVideoSurfaceCoroutine);
					_setVideoSurfaceCoroutine = null;
				}

				_setVideoSurfaceCoroutine = StartCoroutine(SetVideoSurfaceCoroutine(videoSurface));
			}
			else
			{
				videoSurface.SetEnable(false);
			}
		}

		private IEnumerator SetVideoSurfaceCoroutine(VideoSurface videoSurface)
		{
			videoSurface.SetEnable(false);
			// Turning the surface off, waiting a frame, changing the source, then waiting again
			// before turning it back on spaces out each change to the surface.
			yield return new WaitForEndOfFrame();
			// argument cast is necessary here to pass proper type, do not remove
			videoSurface.SetForUser((uint)_internetBrowserManager.GetActiveUserId(), _internetBrowserManager.GetActiveChannelName(), VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE);
			yield return new WaitForEndOfFrame();
			videoSurface.SetEnable(true);
		}

		public void SetBrowserData(string url, string title)
		{
			Debug.Log("Received browser data...");
			_url = url;
			_pageTitle = title;
			SetBrowserUiInfo(_url, _pageTitle);
		}

		private void SetBrowserUiInfo(string url, string title)
		{
			SetBrowserUiUrl(url);
			SetBrowserUiTitle(title);

			UpdateFormattedDisplayName();
		}

		private void SetBrowserUiUrl(string url)
		{
			if (_webBrowserUI == null)
			{
				return;
			}

			// about:blank is never shown in the address field, so the field keeps the last real
			// address.
			if (url == "about:blank")
			{
				return;
			}

			_webBrowserUI.SetUrl(url);
		}

		private void SetBrowserUiTitle(string title)
		{
			if (_webBrowserUI == null)
			{
				return;
			}

			_webBrowserUI.SetTitle(title);
		}

		private void SetBrowserUi()
		{
			if (_webBrowserUI != null)
			{
				_webBrowserUI.ChangeWebBrowserUIState(_role);
			}
			// Every role has an entry in the dictionary, so this lookup does not throw once
			// FillOutRoleObjectCorrelation has run.
			_dictRoleObjectCorrelation[_role].SetActive(true);
		}

		private void SetupBrowserPrefab()
		{
			if (_role == WebBrowserRole.Active || _role == WebBrowserRole.ActiveBrowsing)
			{
				InitializeWebViewInstance();
				ReparentBrowserPrefab();
			}
			else
			{
				DestroyWebViewInstance();
			}
		}

		private void ShowKeyboard(bool show)
		{
			if (_keyboardManager == null)
			{
				return;
			}

			if (show && _role == WebBrowserRole.ActiveBrowsing)
			{
				_activeKeyboard = _keyboardManager.OpenKeyboard(
					_keyboardPrefab,
					null,
					OnInputUpdated,
					OnKeyPressed,
					OnSubmitKeyPressed,
					false,
					null,
					OnBackspacePressed,
					false,
					false);
				_activeKeyboard.OnLeftArrowPressed += OnLeftArrowPressed;
				_activeKeyboard.OnRightArrowPressed += OnRightArrowPressed;

				// check scale
				if (!_platformState.IsVisionOS.Value)
				{
					_activeKeyboard.transform.localScale = _keyboardPrefab.transform.localScale;
				}
			}
			else
			{
				_keyboardManager.CloseKeyboard(_activeKeyboard);
			}
		}

		private bool IsOffline()
		{
			return _userState != null && _userState.OfflineMode.Value;
		}

		private void OnLeftArrowPressed()
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.WebView.SendKey("ArrowLeft");
			}
		}

		private void OnRightArrowPressed()
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.WebView.SendKey("ArrowRight");
			}
		}

		private void OnInputUpdated(string value)
		{
			return;
		}

		private void OnKeyPressed(char key)
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.WebView.SendKey(key.ToString());
			}
		}

		private void OnSubmitKeyPressed(string value)
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.WebView.SendKey("Enter");
			}
		}

		private void OnBackspacePressed()
		{
			if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.WebView.SendKey("Backspace");
			}
		}

		private void ReparentBrowserPrefab()
		{
			if (_webView == null)
			{
				return;
			}

			if (_role == WebBrowserRole.Active)
			{
				_webView.transform.SetParent(_activeState.transform);
			}
			else if (_role == WebBrowserRole.ActiveBrowsing)
			{
				_webView.transform.SetParent(_activeBrowsingState.transform);
			}
		}

		public void LoadUrl(string url)
		{
			// Trim runs before the null-conditional call, so a null url fails here.
			url = url.Trim();
			_url = url;

			// webview can be not created but stuff from other clients would lead to here
			_webView?.WebView?.LoadUrl(url);
		}

		/// <summary>
		/// Initializes the browser
		/// </summary>
		private async void InitializeWebViewInstance()
		{
			// webview is already instantiated - abort
			if (_webView != null)
			{
				return;
			}

			// instantiate webview prefab
			_webView = CanvasWebViewPrefab.Instantiate();
			_webView.transform.parent = _activeState.transform;
			_webBrowserUI.ParseWebviewReference(_webView);
			if (_webView.transform is RectTransform rectTransform)
			{
				rectTransform.anchoredPosition3D = Vector3.zero;
				rectTransform.offsetMin = Vector2.zero;
				rectTransform.offsetMax = Vector2.zero;
			}
			_webView.transform.localScale = Vector3.one;
			_webView.transform.localRotation = Quaternion.Euler(Vector3.zero);

			_webView.ScrollingEnabled = true;
			_webView.DragMode = DragMode.DragWithinPage;

			// System keyboard is disabled because its brakes things
			_webView.NativeOnScreenKeyboardEnabled = false;

			Debug.Log("[Webview] before initialize");

			// webview prefab is initialized
			await _webView.WaitUntilInitialized();

			Debug.Log("[Webview] after initialize");

			// make sure that webview is really initialized
			if (_webView?.WebView == null)
			{
				Debug.LogError("[Webview] WebView is not initialized correctly. It is null.");
				return;
			}

			// check for NearInteractionTouchableUnityUI component and disable it if present
			NearInteractionTouchableUnityUI touchableComponent = _webView.GetComponentInChildren<NearInteractionTouchableUnityUI>();
			if (touchableComponent != null)
			{
				touchableComponent.enabled = false;
			}

			// Event handlers are attached only after initialisation succeeds. They are lambdas, so
			// they cannot be detached individually and last as long as the web view.
			_webView.WebView.LoadUrl(_url);
			_webView.WebView.UrlChanged += (sender, args) => OnWebViewUrlChanged(args);
			_webView.WebView.LoadFailed += (sender, args) => OnWebViewPageLoadFailed(args);
			_webView.WebView.TitleChanged += (sender, args) => OnWebViewTitleChanged(args);
			_webView.WebView.LoadProgressChanged += (sender, args) => OnWebViewLoadProgressChanged(args);
			_webView.WebView.FocusedInputFieldChanged += (sender, args) => OnFocusedInputFieldChanged(args);
		}

		private void OnFocusedInputFieldChanged(FocusedInputFieldChangedEventArgs eventArgs)
		{
			ShowKeyboard(eventArgs.Type != FocusedInputFieldType.None);
		}

		/// <summary>
		/// CALLBACK: OnUrlChanged
		/// </summary>
		/// <param name="eventArgs"></param>
		private async void OnWebViewUrlChanged(UrlChangedEventArgs eventArgs)
		{
			Debug.Log("[Webview] OnWebViewUrlChanged");
			Debug.Log("OnWebViewUrlChanged " + eventArgs.Url);

			if (eventArgs.Url == "about:blank")
			{
				return;
			}

			bool containsBookmark = false;

			// The lookup uses the web view's current address, not eventArgs.Url, to decide whether
			// the bookmark button shows as set.
			foreach (var bookmark in _userData.BookMarks.Value.Where(bookmark => bookmark.Url == _webView.WebView.Url))
			{
				containsBookmark = true;
			}

			_webBrowserUI.SetBookmarkBtnState(containsBookmark);

			// The value 0.75 is above the 0.5 threshold in SimulateProgress, so every address
			// change re-enables the bookmark and navigation buttons.
			await SimulateProgress(0.75f);
		}

		private void OnWebViewPageLoadFailed(LoadFailedEventArgs eventArgs)
		{
			// Sometimes correctly loaded page gives us page load missing event. This is problem since we want to show error only if the page we want to navigate fails
			// We didn't find better way how to avoid this problem so we check if the current URL is same as the failed one
			if (WebAddressCompare(eventArgs.Url, _url))
			{
				Debug.Log("[Webview] OnWebViewPageLoadFailed");
				new CustomAnalyticsEvent("WebBrowserPageLoadFailed", new Dictionary<string, object>());
				ShowErrorPage();
			}
		}

		public static bool WebAddressCompare(string newUrl, string oldUrl)
		{
			// Null is turned into an empty string so the Uri constructor fails inside the try
			// block instead of with a null argument error.
			if(newUrl == null)
				newUrl = "";

			if(oldUrl == null)
				oldUrl = "";

			Uri New = null;
			Uri Old = null;

			// If either address cannot be parsed, for example an empty or relative string, the
			// result is true and the load failure is treated as belonging to the current page.
			try
			{
				New = new Uri(newUrl);
				Old = new Uri(oldUrl);
			}
			catch(Exception)
			{
				return true;
			}

			// Only host, port, path, query and fragment are compared, so scheme and user info are
			// ignored and an http and an https address count as the same page. Case is ignored
			// throughout, so two paths that differ only in case also match.
			if(Uri.Compare(New, Old, UriComponents.Host | UriComponents.Port | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return true;
			}

			Debug.Log("Ignoring page load fail of " + newUrl + " since it is different from last loaded URL" + oldUrl);

			return false;
		}

		private void OnWebViewTitleChanged(EventArgs<string> eventArgs)
		{
			_url = _webView.WebView.Url;
			Debug.Log("[Webview] OnWebViewTitleChanged" + (_url ?? "NULL"));
			_pageTitle = eventArgs.Value;

			SetBrowserUiInfo(_url, eventArgs.Value);

			_internetBrowserManager.SynchronizeBrowserData(_viewerRoot, _url, _pageTitle);

			UpdateFormattedDisplayName();
		}

		private async void OnWebViewLoadProgressChanged(ProgressChangedEventArgs eventArgs)
		{
			Debug.Log("[Webview] OnWebViewLoadProgressChanged");
			if (_webBrowserUI != null)
			{
				Debug.Log("Progress changed " + eventArgs.Type.ToString() + " prog " + eventArgs.Progress.ToString());
				_webBrowserUI.SetSecureConnectionIconState(eventArgs.Type == ProgressChangeType.Finished);

				// A Started event disables bookmark and navigation until progress passes 0.5, and
				// it restarts the spinner timeout so only the latest load is timed.
				if (eventArgs.Type == ProgressChangeType.Started)
				{
					_webBrowserUI.SetSpinnerEnable(true);
					if (_loadingSpinnerTimeoutCoroutine != null)
					{
						StopCoroutine(_loadingSpinnerTimeoutCoroutine);
						_loadingSpinnerTimeoutCoroutine = null;
					}
					_loadingSpinnerTimeoutCoroutine = StartCoroutine(DeactivateLoadingSpinnerOnTimeout());

					_webBrowserUI.SetBookmarkBtnInteractableState(false);
					_webBrowserUI.SetForwardBtnInteractable(false);
					_webBrowserUI.SetBackwardBtnInteractable(false);
				}

				if (eventArgs.Type == ProgressChangeType.Finished)
				{
					_webBrowserUI.SetSpinnerEnable(false);
					if (_loadingSpinnerTimeoutCoroutine != null)
					{
						StopCoroutine(_loadingSpinnerTimeoutCoroutine);
						_loadingSpinnerTimeoutCoroutine = null;
					}
				}

				await SimulateProgress(eventArgs.Progress);
			}
		}

		private IEnumerator DeactivateLoadingSpinnerOnTimeout()
		{
			// Time is counted with Time.deltaTime each frame, so the timeout follows scaled game
			// time. A time scale of zero would keep the spinner up indefinitely.
			for (float counter = 0; counter < _loadingSpinnerTimeoutTimeInSeconds; counter += Time.deltaTime)
			{
				yield return null;
			}

			if (_webBrowserUI == null)
			{
				yield break;
			}

			_webBrowserUI.SetSpinnerEnable(false);
			_loadingSpinnerTimeoutCoroutine = null;
		}

		private async Task SimulateProgress(float progress)
		{
			// Progress up to 0.5 changes nothing here. Above that, the back and forward buttons
			// follow what the web view reports.
			if (progress > 0.5f)
			{
				_webBrowserUI.SetBookmarkBtnInteractableState(true);
				_webBrowserUI.SetForwardBtnInteractable(await _webView.WebView.CanGoForward());
				_webBrowserUI.SetBackwardBtnInteractable(await _webView.WebView.CanGoBack());
			}
		}

		private async Task CreateThumbnailForInactiveState(WebBrowserRole newRole, WebBrowserRole oldRole)
		{
			// we only take a thumbnail when we are leaving the browser state to an inactive state
			// anything else will leave the browser as usual (inactive or switch between states etc.)
			if (oldRole != WebBrowserRole.Active && oldRole != WebBrowserRole.ActiveBrowsing && oldRole != WebBrowserRole.Viewer)
			{
				return;
			}

			if (_webBrowserUI == null)
			{
				return;
			}

			if (oldRole == WebBrowserRole.Viewer)
			{
				Texture texture = null;
				texture = _webBrowserUI.GetReceivingVideoSurface().GetComponent<Renderer>().material.mainTexture;

				if (texture != null)
				{
					// The new texture takes the size and graphics format of the source, because
					// Graphics.CopyTexture needs both to match.
					Texture2D textureToSet = new Texture2D(texture.width, texture.height, texture.graphicsFormat, UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
					_webBrowserUI.SetGeneratedInactiveThumbnail(textureToSet);
					Graphics.CopyTexture(texture, _webBrowserUI.GetGeneratedInactiveThumbnail());
				}
			}
			else
			{
				if (_webView == null || _webView.WebView == null)
				{
					// With no live web view the stored thumbnail is cleared rather than left
					// showing an older page.
					_webBrowserUI.SetGeneratedInactiveThumbnail(null);
					return;
				}

				// The web view must finish initialising before its Texture can be read for the
				// copy.
				await _webView.WaitUntilInitialized();

				Texture2D textureWebView = new Texture2D(_webView.WebView.Texture.width, _webView.WebView.Texture.height, _webView.WebView.Texture.format, false);
				_webBrowserUI.SetGeneratedInactiveThumbnail(textureWebView);
				Graphics.CopyTexture(_webView.WebView.Texture, _webBrowserUI.GetGeneratedInactiveThumbnail());
			}
		}

		/// <summary>
		/// Closes the current webview instance safely (tidy up resources...)
		/// </summary>
		private void DestroyWebViewInstance()
		{
			if (_webView != null)
			{
				_webView.Destroy();
			}

			if (_keyboardManager != null)
			{
				_keyboardManager.CloseKeyboard(_activeKeyboard);
			}
		}

		public override void DestroyViewer()
		{
			if (_internetBrowserManager != null)
			{
				_internetBrowserManager.DeregisterBrowserInstance(_viewerRoot);
				_internetBrowserManager.OnAgoraConnectionStateChanged -= OnStreamingConnectionStateChanged;
			}

			base.DestroyViewer();
		}

		public CanvasWebViewPrefab GetWebView()
		{
			if (_webView != null)
			{
				
				if (_webView.WebView == null ||
				    !(_webView.WebView.IsInitialized))
				{
					WaitWebViewInit();
				}
			}
			
			return _webView;
		}

		private async void WaitWebViewInit()
		{
			await _webView.WaitUntilInitialized();
		}

		private void SetAllStatesInactive()
		{
			foreach (GameObject roleObject in _dictRoleObjectCorrelation.Values)
			{
				roleObject.SetActive(false);
			}
		}

		private void ScaleViewerToContent()
		{
			// The transform is detached while the parent is scaled and then reattached with world
			// position kept. Otherwise this object would grow along with its parent's new scale.
			Transform viewerRootDummy = transform.parent;
			transform.SetParent(null, true);
			Vector3 localScale;
			// Dividing by 1000 maps pixels to scale, so the default 1600 by 900 gives a parent
			// scale of 1.6 by 0.9.
			localScale.x = _width / 1000;
			localScale.y = _height / 1000;
			localScale.z = 1.0f;
			viewerRootDummy.localScale = localScale;
			transform.SetParent(viewerRootDummy, true);

			transform.localPosition = Vector3.zero;

			_viewerRoot.OnContentResized();
		}

		private void UpdateFormattedDisplayName()
		{
			// The page title is passed through ViewerRoot.SanitizeDisplayName before it goes into
			// the shown name.
			var sanitizedDisplayName = ViewerRoot.SanitizeDisplayName(_pageTitle);
			_viewerRoot.FormattedDisplayState.FormattedDisplayName.Set($"WebBrowser ({sanitizedDisplayName})");
		}

		private void ShowErrorPage()
		{
			TextAsset errorPage = Resources.Load<TextAsset>("Webbrowser/ErrorPage");
			if (errorPage == null)
			{
				return;
			}

			_webView.WebView.LoadHtml(errorPage.text);
		}

		/// <summary>
		/// Disables raycasting for all Graphic elements inside this viewer
		/// </summary>
		private void DisableRaycastTargetsInChildren()
		{
			foreach (var graphic in GetComponentsInChildren<Graphic>(true))
			{
				if (graphic == null)
				{
					continue;
				}

				// Targets that were already off are never recorded, so restoring later will not
				// switch on graphics that were disabled for other reasons.
				if (graphic.raycastTarget && !_disabledRaycastTargets.Contains(graphic))
				{
					graphic.raycastTarget = false;
					_disabledRaycastTargets.Add(graphic);
				}
			}
		}

		/// <summary>
		/// Restores raycasting only for the Graphic elements this viewer disabled
		/// </summary>
		private void RestoreRaycastTargets()
		{
			if (_disabledRaycastTargets.Count == 0)
			{
				return;
			}

			foreach (var graphic in _disabledRaycastTargets)
			{
				// Entries can be destroyed Unity objects, which compare equal to null, so they are
				// skipped.
				if (graphic == null)
				{
					continue;
				}

				graphic.raycastTarget = true;
			}

			_disabledRaycastTargets.Clear();
		}

		private static string GetHierarchyPath(Transform t)
		{
			if (t == null) return "<null>";
			string path = t.name;
			while (t.parent != null)
			{
				t = t.parent;
				path = t.name + "/" + path;
			}

			return path;
		}
		#endregion Initialisation
	}
}
