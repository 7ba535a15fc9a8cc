/*
 * Sets the program running from one Awake: it first publishes the shared state holders, then adds
 * the managers as components on this object or on new root objects and wires them together. One
 * StorageManager, built from the serialized backend address, feeds the content loader, the
 * download clock and the tips manager, and the match maker's connection changes drive the user
 * state's network field.
 */
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.DrawingSynchronization;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Pelberia.Shared.TipsAndTricks;
using BelvoTo.UiKeyboard;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;
using Modules.StreamingConnectionManager;
using Pelberia.Common.Multiplayer;
using Pelberia.Common.Multiplayer.Avatars;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Pelberia.PelberiaAppState.Browser;
using UnityEngine;

namespace Pelberia
{
    /// <summary>
    /// The program's start, carried by the scene's root object: creates and publishes what the
    /// program's components expect to find running, and sets it going.
    /// </summary>
    [AddComponentMenu("Scripts/Pelberia/PelberiaAppStart")]
    public class PelberiaAppStart : MonoBehaviour
    {
        /// <summary>
        /// The StorageManager's base address; a value serialized in the scene overrides this
        /// initialiser.
        /// </summary>
        [SerializeField] private string _backendAddress = "http://127.0.0.1:5080/";
        [SerializeField] private string _version = "1.0.0";

        private void Awake()
        {
            // States come first because Unity runs each added component's Awake inside
            // AddComponent, so lookups made then see only states already published.
            new PlatformState().Publish();
            var userState = new PelberiaUserState();
            userState.Publish();
            var userSettings = new PelberiaBackendUserSettings();
            // Set before Publish; the handler's constructor already loads the stored bookmarks
            // into these settings.
            userSettings.CallbackHandler = new BookmarkSettings(userSettings);
            userSettings.Publish();
            new SsoAuthBrowserState().Publish();
            new NavigationInputState().Publish();
            new ProcedureActiveState().Publish();
            new LiveProcedureState().Publish();
            new AnchorAlignmentState().Publish();
            new LmsStateHolder().Publish();
            new AvatarState().Publish();

            // Its managers are assigned only after AddComponent returns, so they are still unset
            // during its Awake.
            var contentSpaceManager = gameObject.AddComponent<ContentSpaceManager>();
            contentSpaceManager.ContentSystemManager = new ContentSystemManager();
            contentSpaceManager.StorageManager = new StorageManager(_backendAddress);
            contentSpaceManager.Loader = new LoadingSystem(contentSpaceManager.StorageManager);
            var downloadClockState = new DownloadClockState();
            downloadClockState.CallbackHandler = new DownloadClock(downloadClockState, contentSpaceManager.StorageManager);
            downloadClockState.Publish();
            // The loading panel waits, hidden, under the content space manager.
            var loadingPanel = new GameObject("Content Loader UI");
            // Deactivated first, so Unity defers ContentLoaderUI's Awake until the panel is
            // activated.
            loadingPanel.SetActive(false);
            loadingPanel.transform.SetParent(transform, false);
            loadingPanel.AddComponent<ContentLoaderUI>();
            var rig = new GameObject("XR Rig");
            rig.AddComponent<BaseXRDeviceManager>();
            rig.AddComponent<TeleportManager>();
            gameObject.AddComponent<KeyboardManager>();
            gameObject.AddComponent<DrawingSystem>();
            gameObject.AddComponent<PelberiaAvatarManager>().Loader = contentSpaceManager.Loader;
            // Init's result is discarded, so Awake continues without waiting for it.
            _ = gameObject.AddComponent<TipsManager>().Init(contentSpaceManager.StorageManager);

            ApplicationInformationUtility.Instance = new ApplicationInformationUtility(_version);
            gameObject.AddComponent<PopupManager>();
            var matchMaker = gameObject.AddComponent<PhotonMatchMaker>();
            gameObject.AddComponent<ContentSpaceSpaceSetter>();
            // In the handler below, every ConnectionState ordered at or after Joining counts as
            // Connected, Connecting counts as Connecting, and any other state counts as Offline;
            // for example, Joining gives Connected.
            MatchMakerReference.Implementation = matchMaker;
            // The user's network state follows the match maker's connection.
            matchMaker.ConnectionStateChanged += (state, oldState) => userState.ConnectionState.Set(
                state >= ConnectionState.Joining ? PelberiaUserState.NetworkState.Connected
                : state == ConnectionState.Connecting ? PelberiaUserState.NetworkState.Connecting
                : PelberiaUserState.NetworkState.Offline);
            var multiplayerManager = gameObject.AddComponent<MultiplayerManager>();
            var multiplayerStateManager = gameObject.AddComponent<MultiplayerStateManager>();
            // Set before PelberiaMultiplayerManager.Init, which receives the same
            // MultiplayerManager.
            MultiplayerStateManager.MultiplayerManager = multiplayerManager;
            gameObject.AddComponent<PelberiaMultiplayerManager>().Init(matchMaker, multiplayerStateManager, multiplayerManager);
            gameObject.AddComponent<SharedSessionStateManager>();
            gameObject.AddComponent<ObjectSpawner>();
            gameObject.AddComponent<MultiplayerColorManager>();
            var streaming = gameObject.AddComponent<AgoraConnectionManager>();
            // Initialised with the state manager before the peer connector, which holds the same
            // streaming manager, is registered.
            streaming.Init(multiplayerStateManager);
            streaming.RegisterNotifiable(new AgoraPeerConnector(streaming));
            // The browser manager finds the streaming engine on its own object.
            var browsers = new GameObject("Internet Browser Manager");
            // Added before InternetBrowserManager, so the engine exists when that manager's Awake
            // runs.
            browsers.AddComponent<AgoraStreamingEngine>();
            browsers.AddComponent<InternetBrowserManager>();
        }

        private void OnApplicationQuit()
        {
            // Static flag set when Unity reports quitting; nothing here clears it.
            PlatformState.IsQuitting = true;
        }
    }
}
