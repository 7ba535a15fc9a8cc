/*
 * Drives the loading of a shared content space when this client joins a multiplayer room, and
 * tears it down again when the client leaves. A successful join marks the space manager Busy and
 * shows the loading screen. After one frame, the master client loads the space named in the room
 * properties, while every other client asks the multiplayer state manager for the master's
 * serialized space. When the manager reports the space loaded with anchors snapped, the first
 * environment viewer is awaited and the player is placed, and a single completion step hides the
 * screen, records analytics and marks the space Loaded. Failures disconnect from the room and show
 * a popup, and the master publishes the loaded file id under "LoadedSpace_Key" so joining clients
 * can read it.
 */
using System;
using Common.CVI;
using Photon.Pun;
using Pelberia.Modules.PopupSystem;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;
using BelvoTo.utilities;
using BelvoTo.XRCore;

namespace Pelberia.Common.Multiplayer
{
	public partial class ContentSystemLoaderBase : MonoBehaviour
	{
		/// <summary>
		/// Raised when a room join starts a load, just before the loading panel is shown.
		/// </summary>
		public event Action OnLoadingProcessStarted;
		/// <summary>
		/// Raised last in LoadingProcessComplete, after the panel is hidden and the load state is
		/// set to Loaded.
		/// </summary>
		public event Action OnLoadingProcessComplete;
		/// <summary>
		/// Found among the space manager's children, inactive ones included, and it may be null, so
		/// every use checks it first.
		/// </summary>
		public ContentLoaderUI LoadingScreen { get; private set; }

		protected ContentSpaceManager _contentSpaceManager;
		protected MultiplayerStateManager _multiplayerState;
		/// <summary>
		/// Holds the first entry of the loaded environment list. FindCenterOfSpace and the
		/// scanned-material step read it, so both depend on OnContentSpaceLoadedAnchorsSnapped
		/// having set it.
		/// </summary>
		protected GameObject _environmentViewer;
		/// <summary>
		/// Set when a space loads and cleared to null on failure. MovePlayerAndHideLoadingBox
		/// finishes without placing the player when it is null.
		/// </summary>
		protected ContentSpace _currentSpace;
		protected IMatchMaker _matchMaker;

		/// <summary>
		/// Written only by PlacePlayer; the base class stores these values and does not move
		/// anything itself.
		/// </summary>
		public Vector3 playerStartPosition { get; protected set; }
		public Vector3 playerStartLookDirection { get; protected set; }

		/// <summary>
		/// Joined with the room's "DisplayName" property to name a space that is created from an
		/// environment file alone.
		/// </summary>
		private const string DefaultContentSpaceName = "PelberiaXR_";
		/// <summary>
		/// Holds Time.time from the moment of joining and is passed to the loading screen; leaving
		/// the room resets it to 0.
		/// </summary>
		private float _loadStartTime = 0f;

		private TipState _tipState;
		private AnchorAlignmentState _anchorstate;
		private PlatformState _platformState;
		private DownloadClockState _downloadClockState;
		private PelberiaUserState _userState;

		// Start is called before the first frame update
		protected virtual async void Start()
		{
			// This runs before the first await, so matchmaker and manager events are hooked before
			// any state is fetched.
			SetupContentLoader();
			await SetupStates();
		}

		private void SetupContentLoader()
		{
			_contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
			_matchMaker = MatchMakerReference.Implementation;

			_contentSpaceManager.LoadingTemplateRoom += OnLoadingTemplateRoom;
			_contentSpaceManager.ContentSpaceLoadFailed += OnContentSpaceLoadFailed;

			LoadingScreen = MonoSingleton<ContentSpaceManager>.Instance.GetComponentInChildren<ContentLoaderUI>(true);
			
			_matchMaker.EventJoinRoomSucceeded += OnJoinedRoomCallback;
			_matchMaker.EventLeftRoom += OnLeftRoom;
			
		}

		private async Task SetupStates()
		{
			// The state singletons are fetched one after another, and each await must finish
			// before the next fetch starts.
			_platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);
			_downloadClockState = await PelberiaStateManager.GetSingletonAsync<DownloadClockState>(this);
			_tipState = await PelberiaStateManager.GetSingletonAsync<TipState>(this);
			_userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
			_anchorstate = await PelberiaStateManager.GetSingletonAsync<AnchorAlignmentState>(this);

		}

		protected virtual void OnEnable()
		{
			// These subscriptions follow the component's enabled state. The matchmaker and
			// load-failed subscriptions, in contrast, last until the component is destroyed.
			MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoaded += OnContentSpaceLoaded;
			MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoadedAnchorsSnapped += OnContentSpaceLoadedAnchorsSnapped;

			// Expects a MultiplayerStateManager in the scene; the subscriptions below dereference
			// it without a null check.
			_multiplayerState = FindObjectOfType<MultiplayerStateManager>();

			_multiplayerState.ContentSpaceStateReceivedEvent += OnContentSpaceStateReceivedEvent;
			_multiplayerState.ContentSpaceStateErrorEvent += OnContentSpaceStateErrorEvent;
			_multiplayerState.ContentSpaceNameChangedEvent += OnContentSpaceNameChangedEvent;
		}
		
		
		

		protected virtual void OnDisable()
		{
			// SafeInstance is checked for null because the manager may already be gone during
			// teardown.
			if(MonoSingleton<ContentSpaceManager>.SafeInstance != null) {
				MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoaded -= OnContentSpaceLoaded;
				MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoadedAnchorsSnapped -= OnContentSpaceLoadedAnchorsSnapped;
			}
			
			_multiplayerState.ContentSpaceStateReceivedEvent -= OnContentSpaceStateReceivedEvent;
			_multiplayerState.ContentSpaceStateErrorEvent -= OnContentSpaceStateErrorEvent;
			_multiplayerState.ContentSpaceNameChangedEvent -= OnContentSpaceNameChangedEvent;
		}

		/// <summary>
		/// Undoes only the subscriptions made in SetupContentLoader. The null checks cover a
		/// component that is destroyed before Start has run.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if (_matchMaker != null)
			{
				_matchMaker.EventJoinRoomSucceeded -= OnJoinedRoomCallback;
				_matchMaker.EventLeftRoom -= OnLeftRoom;
			}

			if (_contentSpaceManager != null)
			{
				_contentSpaceManager.ContentSpaceLoadFailed -= OnContentSpaceLoadFailed;
				_contentSpaceManager.LoadingTemplateRoom -= OnLoadingTemplateRoom;
			}
		}

		/// <summary>
		/// Clears the published space id both locally and in the room properties, so clients
		/// joining later do not read a stale id.
		/// </summary>
		private void OnLoadingTemplateRoom()
		{
			_contentSpaceManager.NetworkLoadedSpaceId = null;
			var roomProperties = new Dictionary<string, string>
			{
				{ "LoadedSpace_Key", null }
			};
			MatchMakerReference.Implementation.SetRoomProperties(roomProperties);
		}

		/// <summary>
		/// Shows a popup with one "Ok" button; the button has no callback, so it only dismisses the
		/// popup.
		/// </summary>
		private static void MessageBox(string title, string message, PopupManager.MessageType messageType)
		{
			MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
			{
				Header = title,
				Message = message,
				MessageType = messageType,
				Buttons = new List<PopupButton> { new PopupButton("Ok", null, StylableButton.ColorTheme.Primary) }
			});
		}

		/// <summary>
		/// Runs on each client when the manager finishes a load. The popup checks below are
		/// independent, so a single load can show several popups.
		/// </summary>
		private void OnContentSpaceLoaded(ContentSpace contentSpace)
		{
			_currentSpace = contentSpace;
			// Only the master client publishes the id; every other client returns at once.
			SetLoadedContentSpaceID();

			if (_contentSpaceManager.Loader.ContentLoadFailed)
			{
				MessageBox(
					"Download timed out",
					"We experienced issues downloading some of your content.  " +
					Environment.NewLine + "If you see some incomplete content, you can always retry loading it directly on the object.",
					PopupManager.MessageType.Error
				);
			}

			//Scanned environments no longer load
			if (_contentSpaceManager.IsScannedEnvironment())
			{
				MessageBox("Scanned AR space detected", 
					"In PelberiaXR version 3.5 we stopped supporting scanned AR spaces." + 
					Environment.NewLine +
					"All your content can still be viewed, but only AR spaces created on version 3.5 and up can be viewed in AR mode.",
					PopupManager.MessageType.Info);
			}

			// The environment warnings are skipped for both kinds of AR space, which load without
			// an environment.
			if (!_contentSpaceManager.HealthyEnvironment && !contentSpace.IsARSpace && !contentSpace.IsOldARSpace)
			{
				MessageBox(
					"Environment has been deleted",
					"A system admin has deleted this environment." +
					Environment.NewLine +
					"However, we managed to load your content in a replacement environment.",
					PopupManager.MessageType.Info
				);
			}

			if (_contentSpaceManager.MissingPlatformAdressable && !contentSpace.IsARSpace && !contentSpace.IsOldARSpace)
			{
				MessageBox(
					"Environment not built for " + _platformState.UserFormattedPlatformName(),
					"We placed you in an empty environment instead." +
					Environment.NewLine +
					"Speak to a system admin about building this environment for " + _platformState.UserFormattedPlatformName() + ".",
					PopupManager.MessageType.Error
				);
			}
		}

		/// <summary>
		/// Also called directly from FindAndLoadSpace with reason Timeout when a save is missing or
		/// listing fails.
		/// </summary>
		private void OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason reason, string title, string message)
		{
			_currentSpace = null;
			// Leaving the room raises EventLeftRoom, and OnLeftRoom then closes the space and
			// cleans up.
			_matchMaker.Disconnect();

			if (reason == ContentSpaceManager.ContentSpaceLoadFailedReason.Timeout)
			{
				// A popup is shown only for timeouts that carry some title or message text. Other
				// failures are recorded only in the analytics event.
				if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(message))
				{
					MessageBox(title, message, PopupManager.MessageType.Error);
				}

			}

			_downloadClockState.CallbackHandler?.StopDownloadClock();

			// The event carries the title and message joined by a newline, plus a snapshot of
			// memory use.
			var eventName = "ContentSpaceLoadFailed";
			var eventData = new Dictionary<string, object>
			{
				{ "Error", $"{title}\n{message}" },
				{ "Memory", MemoryUtil.AsDictionary() }
			};

			new CustomAnalyticsEvent(eventName, eventData);
		}

		/// <summary>
		/// With an environment, completion waits for the environment viewer's media to be ready.
		/// Without one, the player is placed at the space's start and loading completes right here.
		/// Both paths then make the room visible.
		/// </summary>
		protected virtual void OnContentSpaceLoadedAnchorsSnapped(ContentSpace contentSpace)
		{
			List<GameObject> envList = contentSpace.GetEnvironmentList();
			if (envList.Count > 0)
			{
				_environmentViewer = envList[0];
				var contentViewer = _environmentViewer.GetComponent<IContentViewer>();

				// When the media is already ready, the handler is called directly, because
				// subscribing after the fact would never fire.
				if (contentViewer.MediaReady)
				{
					OnEnvironmentLoaded(ContentType.Environment);
				}
				else
				{
					contentViewer.OnMediaContentLoaded += OnEnvironmentLoaded;
				}

				// Only the first environment is used; any others are logged and ignored.
				if (envList.Count > 1)
				{
					Debug.LogWarning("Multiple environments are not supported!");
				}
			}
			else
			{
				Debug.Log("We dont have any loaded environments. If you are in AR mode this is intentional");
				PlacePlayer(_currentSpace.GetStartPosition(), Vector3.zero, isFoot: true, hasEnvironment: false);

				// A QR space on VR without camera access gets the same forced move to the start
				// position as visionOS.
				bool qrSpaceWithoutCamAccess = _currentSpace.IsQrSpace && (_platformState.IsVR) && !_anchorstate.QrCamAccess;

				if (_platformState.IsVisionOS || qrSpaceWithoutCamAccess)
				{
					//Some coordinates are scewed when we skyp loading environments, which leaves the player in an unfixable state. 
					_contentSpaceManager.MovePlayerToStartPosition();
				}
				
				LoadingProcessComplete();
			}

			// Runs on both branches, even while the environment media is still loading. It only
			// has an effect when the matchmaker is the Photon implementation.
			SetCurrentRoomVisibility(true);
		}

		/// <summary>
		/// Final step of each successful path: it hides the panel, stops the download clock,
		/// reports timing analytics, marks the manager Loaded and raises OnLoadingProcessComplete.
		/// </summary>
		private void LoadingProcessComplete()
		{
			if (LoadingScreen != null)
			{
				SetLoadingPanelActive(false);
			}

			_downloadClockState.CallbackHandler?.StopDownloadClock();

			// Both values are truncated by the int cast; for example, a rate of 512.9 is reported
			// as 512.
			var downloadClockData = new Dictionary<string, object>
			{
				{ "AverageDownloadRateInKBs", (int) _downloadClockState.TotalAverageDownloadRate.Value },
				{ "TotalDownloadTimeInSeconds", (int) _downloadClockState.DownloadClockStopwatch.Value }
			};

			var currentActivityName = "SuccessfullyDownloadedSpace";
			new CustomAnalyticsEvent(currentActivityName, downloadClockData);

			MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Loaded);

			OnLoadingProcessComplete?.Invoke();
		}

		/// <summary>
		/// Any matchmaker that is not a PhotonMatchMaker is skipped without a message.
		/// </summary>
		private void SetCurrentRoomVisibility(bool visible)
		{
			PhotonMatchMaker matchMaker = _matchMaker as PhotonMatchMaker;
			if (matchMaker != null)
			{
				matchMaker.SetVisibility(visible);
			}
		}

		/// <summary>
		/// Mirrors OnLoadingTemplateRoom: the id is set on the manager and as a room property, and
		/// non-master clients copy it in GetContentSpaceFileId.
		/// </summary>
		static private void SetLoadedContentSpaceID()
		{
			if (!PhotonNetwork.IsMasterClient)
			{
				return;
			}

			// Set the new id
			var contentSpaceFileID = MonoSingleton<ContentSpaceManager>.Instance.LoadedSpaceFile?.id;

			// With no loaded file or an empty id, nothing is published, and any earlier value
			// stays in place.
			if (string.IsNullOrEmpty(contentSpaceFileID))
			{
				return;
			}

			MonoSingleton<ContentSpaceManager>.Instance.NetworkLoadedSpaceId = contentSpaceFileID;

			var roomProperties = new Dictionary<string, string>
			{
				{ "LoadedSpace_Key", contentSpaceFileID }
			};
			MatchMakerReference.Implementation.SetRoomProperties(roomProperties);

		}

		/// <summary>
		/// The manager is marked Busy and the panel is shown before the actual load, which waits
		/// one frame.
		/// </summary>
		private void OnJoinedRoomCallback()
		{
			_loadStartTime = Time.time;

			MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Busy);

			OnLoadingProcessStarted?.Invoke();
			SetLoadingPanelActive(true);

			StartCoroutine(WaitAndLoad());
		}

		private IEnumerator WaitAndLoad()
		{
			yield return new WaitForEndOfFrame();
			// The master reads its selection from the room properties. Other clients are answered
			// through OnContentSpaceStateReceivedEvent or OnContentSpaceStateErrorEvent.
			if (PhotonNetwork.IsMasterClient)
			{
				//Take as long as it likes to download.
				LoadSpace();
			}
			else
			{
				_multiplayerState.RequestContentSpaceState();
			}
		}

		private void OnContentSpaceStateReceivedEvent(string contentSpaceSetupJson)
		{
			// The manager receives the master's JSON first; after that, the published file id is
			// copied from the room properties.
			_contentSpaceManager.OnContentSpaceFileReady(contentSpaceSetupJson, forceLocalLoad:true);
			GetContentSpaceFileId();
		}

		/// <summary>
		/// Tears down a partial load: it clears loader callbacks, destroys every ViewerRoot in the
		/// scene, disconnects and shows an error popup.
		/// </summary>
		private void OnContentSpaceStateErrorEvent()
		{
			var contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;

			contentSpaceManager.Loader?.ClearAllCallbacks();

			ViewerRoot[] viewerRoots = FindObjectsOfType<ViewerRoot>();

			foreach (var viewer in viewerRoots)
			{
				Destroy(viewer.gameObject);
			}

			_matchMaker.Disconnect();


			MessageBox(
				"Connection error",
				"Unable to join session.",
				PopupManager.MessageType.Error
			);
		}

		private void GetContentSpaceFileId()
		{
			IMatchMaker matchMaker = MatchMakerReference.Implementation;
			
			// If the key is absent, NetworkLoadedSpaceId keeps its old value. If present, the
			// value may be null when the master cleared it in OnLoadingTemplateRoom.
			if (matchMaker.GetRoomProperties().ContainsKey("LoadedSpace_Key"))
			{
				string contentSpaceFileID = matchMaker.GetRoomProperties()["LoadedSpace_Key"];
				_contentSpaceManager.NetworkLoadedSpaceId = contentSpaceFileID;
			}
		}

		private void OnContentSpaceNameChangedEvent(string newName)
		{
			_contentSpaceManager.ActiveContentSpace.Title = newName;
		}

		private void OnLeftRoom()
		{
			// All cleanup is skipped while the application is quitting.
			if(PlatformState.IsQuitting) {
				return;
			}

			_contentSpaceManager.CloseWithoutSaving(null);
			_loadStartTime = 0;

			// The panel stays up only when IsJumping is true, so a jump straight into another room
			// keeps the loading screen shown.
			SetLoadingPanelActive(MonoSingleton<PelberiaMultiplayerManager>.Instance.IsJumping);

			CleanupAfterLeftRoom();

			// Runs after the space is closed and the callbacks are cleared, so the released
			// content can be collected.
			ContentSystemManager.DoGarbageCollect();
		}

		/// <summary>
		/// Overrides add their own cleanup. Calling base keeps the move-user flag and the loader
		/// callbacks cleared; without it, the next room would skip placing the player.
		/// </summary>
		protected virtual void CleanupAfterLeftRoom()
		{
			MonoSingleton<BaseXRDeviceManager>.Instance.ClearMoveByMoveUser();

			MonoSingleton<ContentSpaceManager>.Instance.Loader?.ClearAllCallbacks();
		}

		/// <summary>
		/// A selected content space id loads a saved space; without one, the selected location id
		/// loads a bare environment. The download clock starts before either path.
		/// </summary>
		private void LoadSpace()
		{
			var matchMaker = MatchMakerReference.Implementation;

			matchMaker.TryGetRoomProperty("Conference_Selected_ContentSpace_Key", out string spaceId);
			_downloadClockState.CallbackHandler?.StartDownloadClock();


			if (string.IsNullOrEmpty(spaceId))
			{
				matchMaker.TryGetRoomProperty("Conference_Selected_Location_Key", out string fileId);
				LoadEnvironmentFromAddressable(fileId);
			}
			else
			{
				matchMaker.TryGetRoomProperty("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", out string includeSharedWorkSpaceString);
				FindAndLoadSpace(spaceId, true);
			}
		}

		/// <summary>
		/// Creates an empty space named from the prefix and the room display name, then either
		/// finishes at once or loads an environment file into it.
		/// </summary>
		private void LoadEnvironmentFromAddressable(string fileId)
		{
			string displayName = (string)PhotonNetwork.CurrentRoom.CustomProperties["DisplayName"];
			_contentSpaceManager.CreateContentSpace(DefaultContentSpaceName + displayName, transform);
			_currentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;

			//Handle Avatar integration in AR environments
			bool arBlankInProcess = _userState.UserFlowState.Value == PelberiaUserState.FlowState.ARcademy && _platformState.IsARSupported.Value;
			// With no file id, or during the ARcademy flow on an AR-capable platform, the snapped
			// handler runs at once and the state is set to Loaded.
			if (string.IsNullOrEmpty(fileId) || arBlankInProcess)
			{
				OnContentSpaceLoadedAnchorsSnapped(_currentSpace);
				MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Loaded);
			}
			else
			{
				// On success, the newest file info is loaded as the environment viewer at the
				// origin and the snapped handler runs. On error, the exception is logged and the
				// load is abandoned.
				_contentSpaceManager.StorageManager.GetNewestFileInfo(fileId, OperationPriority.BlockingLoad,
				info =>
				{
					_contentSpaceManager.ActiveContentSpace.LoadEnvironmentViewer(info, Vector3.zero, Quaternion.identity);
					OnContentSpaceLoadedAnchorsSnapped(_currentSpace);
				},
				error =>
				{
					Debug.LogException(new Exception("Could not load addressable with error: " + error));
					_contentSpaceManager.AbandonLoad(error);
				}
				);
			}
		}

		/// <summary>
		/// Lists the saved spaces and loads the one whose id matches. A missing id or a listing
		/// error goes to OnContentSpaceLoadFailed as a Timeout, so the user sees a popup and the
		/// client disconnects.
		/// </summary>
		private void FindAndLoadSpace(string spaceId, bool includeSharedWorkSpace = false)
		{
			_contentSpaceManager.ListAllContentSpaces(contentSaves =>
			{
				if (contentSaves.Any(save => save.id == spaceId))
				{
					// If several saves share the id, the first one in the list is loaded.
					var saveToLoad = contentSaves.FirstOrDefault(save => save.id == spaceId);
					_contentSpaceManager.LoadContentSpace(saveToLoad);
				}
				else
				{
					Debug.LogError("No savefile with the ID " + spaceId + " was found on backend.. This is either due to the users internet or the space being deleted");
					OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason.Timeout, "Space not found", "The space you're trying to load was not found.");
				}
			},
			includeSharedWorkSpace,
			errorMsg =>
			{
				Debug.LogError("Failed to list savefiles " + errorMsg);
				// Turns the raw error string into a title and message for the user.
				var (title, message) = errorMsg.GetHighLevelDownloadError();
				OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason.Timeout, title, message);
			});
		}

		/// <summary>
		/// The base class only stores the position and direction. isFoot and hasEnvironment go
		/// unused here and are available to overrides.
		/// </summary>
		protected virtual void PlacePlayer(Vector3 position, Vector3 direction, bool isFoot = false, bool hasEnvironment = true)
		{
			playerStartPosition = position;
			playerStartLookDirection = direction;
			return;
		}

		/// <summary>
		/// Reached by a direct call or from OnMediaContentLoaded. If the client is no longer
		/// Joined, the screen gets LoadingComplete, but LoadingProcessComplete never runs.
		/// </summary>
		protected virtual void OnEnvironmentLoaded(ContentType type)
		{
			if (LoadingScreen != null)
			{
				LoadingScreen.LoadingComplete();
			}

			if (_matchMaker.State == ClientState.Joined)
			{
				MovePlayerAndHideLoadingBox();
			}

		}

		private void MovePlayerAndHideLoadingBox()
		{
			if (_currentSpace == null)
			{
				LoadingProcessComplete();
				return;
			}

			// AR spaces use the manager's start position and skip all spawn-point searching.
			if (_currentSpace.IsARSpace || _currentSpace.IsOldARSpace)
			{
				_contentSpaceManager.MovePlayerToStartPosition();

				LoadingProcessComplete();
				return;
			}

			//If the space is a scanned space and we didnt select the scan material in the inspector, we need to add it in runtime for enhanced experience in the RoomSmith
			if (_currentSpace.IsPhysicalSpace && _contentSpaceManager.ScanMaterial != null && _contentSpaceManager.ScanLineMaterial != null)
			{
				Debug.LogWarning("Changing Material property for Scanned environment to " + _contentSpaceManager.ScanMaterial.name);
				_environmentViewer.GetComponentInChildren<ModelViewer>(true).gameObject.AddComponent<MeshTransmogrifier>()
					.Modify(_contentSpaceManager.ScanMaterial, _contentSpaceManager.ScanLineMaterial, _contentSpaceManager.FlattenScanTriangles, _contentSpaceManager.DrawLinesBetweenScanTriangles);
			}

			// AttemptMigrateBrokenAdressableSpawnPoints may also return null; GetSpawnPoint
			// handles that case.
			RoomSpawnPoints roomSpawnPoints = FindObjectOfType<RoomSpawnPoints>();
			if (roomSpawnPoints == null) {
				//Some adressables are broken, and are getting fixed in the coming weeks
				roomSpawnPoints = AttemptMigrateBrokenAdressableSpawnPoints();
			}

			// Placement is skipped while the move-user flag is set, so a user who has already been
			// moved keeps their position. CleanupAfterLeftRoom clears the flag.
			if (!MonoSingleton<BaseXRDeviceManager>.Instance.GetMovedByMoveUser()) //Move poistion only updated on first load
			{
				(Vector3, Vector3, bool) spawnPoint = GetSpawnPoint(roomSpawnPoints);
				Vector3 spawnPointPosition = spawnPoint.Item1;
				Vector3 spawnPointRotation = spawnPoint.Item2;
				bool foundSpawnPoint = spawnPoint.Item3;


				// Fallbacks in order: a spawn point, a raycast under the origin, a raycast under
				// the top center of the environment bounds, that center itself, and finally the
				// space's start position.
				if (foundSpawnPoint)
				{
					//Place on spawn point idx
					PlacePlayer(spawnPointPosition, spawnPointRotation, isFoot: false);
				}
				else if (RaycastToLowestPoint(Vector3.zero, out Vector3 lowestPoint))
				{
					Debug.Log("Found raycast under anchor " + lowestPoint);
					//Place on raycast
					PlacePlayer(lowestPoint, Vector3.forward, isFoot: true);
				}
				else if (FindCenterOfSpace(out Vector3 center))
				{
					//Try to find raycast downward from center
					Debug.Log("Found center of space " + center);
					// The ray starts at the top of the bounds, because FindCenterOfSpace raises
					// the center's y to max.y.
					if (RaycastToLowestPoint(center, out lowestPoint))
					{
						Debug.Log("Found raycast under center " + lowestPoint);
						PlacePlayer(lowestPoint, Vector3.forward, isFoot: true);
					}
					else
					{
						//Place on center position
						Debug.Log("No raycast under center " + lowestPoint);
						lowestPoint = center;
						PlacePlayer(lowestPoint, Vector3.forward, isFoot: true);
					}
				}
				else
				{
					//Place on default position
					Vector3 startPosition = _currentSpace.GetStartPosition();
					PlacePlayer(startPosition, Vector3.forward, isFoot: true, hasEnvironment: false);
				}
			}

			LoadingProcessComplete();
		}

		/// <summary>
		/// Starts at index ActorNumber - 1, clamps it to the array and walks down to the first
		/// non-null point. For example, actor 5 with three points tries index 2 for i=4 and for
		/// i=3, then indices 2, 1 and 0. The direction runs from the point toward SpawnLookAtPoint.
		/// </summary>
		private (Vector3, Vector3, bool) GetSpawnPoint(RoomSpawnPoints spawnPointContainer)
		{
			if (spawnPointContainer != null && spawnPointContainer.SpawnPoints.Length > 0)
			{
				for (int i = PhotonNetwork.LocalPlayer.ActorNumber - 1; i >= 0; i--)
				{
					// This only works if all participants to the Room have eventually been in the Room(latest slot order).
					var clampedIndex = Mathf.Clamp(i, 0, spawnPointContainer.SpawnPoints.Length - 1);

					var spawnPoint = spawnPointContainer.SpawnPoints[clampedIndex];
					if (spawnPoint != null)
					{
						return (spawnPoint.position, spawnPointContainer.SpawnLookAtPoint - spawnPoint.position, true);
					}
				}
			}
			// The false flag tells the caller that no point was found; the position and direction
			// returned with it are not used.
			return (Vector3.zero, Vector3.right, false);
		}

		private bool RaycastToLowestPoint (Vector3 referencePoint, out Vector3 lowestPoint)
		{
			return RaycastingUtil.RaycastToLowestPoint(referencePoint, out lowestPoint, 1.25f, 0.5f, 10f, 0f);
		}

		private bool FindCenterOfSpace(out Vector3 center)
		{
			// The center is set even when the method returns false; only a zero-size bounds box
			// counts as not found.
			Bounds spaceBoundingBox = _environmentViewer.GetMaxBounds();
			center = spaceBoundingBox.center;
			center.y = spaceBoundingBox.max.y;

			if (spaceBoundingBox.size == Vector3.zero)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Showing the panel passes _loadStartTime to the screen. Both branches do nothing when
		/// there is no loading screen.
		/// </summary>
		protected virtual void SetLoadingPanelActive(bool active)
		{
			if (active)
			{
				if (LoadingScreen != null)
				{
					LoadingScreen.PresentAnimated(_loadStartTime);
				}
			}
			else
			{
				if (LoadingScreen != null)
				{
					LoadingScreen.UnPresent();
				}
			}
		}
	}
}
