/*
 * Drives one shared web browser viewer through its roles inside a simulated Unity loop. Each test
 * calls Start, which resets the fake hosts, logs in, opens a room as this client and creates the
 * browser. Step then runs one action and advances the loop, so RPCs, popups and role changes
 * settle before the assertions. The expression-bodied helpers read live state on each use, so they
 * are valid only after Start has set _viewer. Other players are fakes from PhotonHost, kept in
 * _players by nick so that tests can send RPCs as them.
 */
using System.Collections.Generic;
using System.Linq;
using Agora.Rtc;
using BelvoTo.Common;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer;
using BelvoTo.XRCore.Teleport;
using Modules.StreamingConnectionManager;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using Vuplex.WebView;
using Xunit;
using static BelvoTo.Common.Multiplayer.WebBrowserViewer.WebBrowserRole;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class BrowserTests : Scene {
        /// <summary>
        /// WebHost serves this address as a page titled "Welcome" (set in Start), and every test
        /// browser opens it.
        /// </summary>
        const string Welcome = "https://portal.example/welcome/";
        WebBrowserViewer _viewer;
        /// <summary>
        /// Fake remote players by nick; a second Start in the same test overwrites any entry with
        /// the same nick.
        /// </summary>
        readonly Dictionary<string, Photon.Realtime.Player> _players = new Dictionary<string, Photon.Realtime.Player>();

        ViewerRoot Root => _viewer.GetComponentInParent<ViewerRoot>();
        WebBrowserUI UI => Root.GetComponentInChildren<WebBrowserUI>(true);
        /// <summary>
        /// Null until the UI holds a web view, and also null when that view is not a
        /// StandaloneWebView, so tests read it only after a request has started browsing.
        /// </summary>
        StandaloneWebView Web => UI.WebView ? UI.WebView.WebView as StandaloneWebView : null;
        static PhotonView StateView => MultiplayerStateManager.Instance.GetComponent<PhotonView>();
        /// <summary>
        /// Joins the string form of every popup with ';' and gives an empty string when none is
        /// shown; assertions match on the start of this text.
        /// </summary>
        static string Popups => string.Join<PelberiaPopup>(";", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>());
        /// <summary>
        /// Lists the roles from Program.BrowserRoles whose child named "&lt;role&gt; State" under
        /// the viewer is active, so each listed role needs such a child.
        /// </summary>
        string Shown => string.Join(",", Program.BrowserRoles.Where(role => _viewer.transform.Find(role + " State").gameObject.activeSelf));

        /// <summary>Leaving the room lets the browser manager forget its browsers, which it keeps for the process.</summary>
        static void Leave() {
            // Leaving only while in a room lets both Dispose and Start call this freely; the short
            // run lets the leave callbacks arrive before anything is reset.
            if (PhotonNetwork.InRoom) {
                PhotonNetwork.LeaveRoom();
                UnityHost.Run(0.1f);
            }
        }

        public override void Dispose() {
            Leave();
            base.Dispose();
        }

        /// <summary>A browser in a room this client opened, with the other players given.</summary>
        void Start(params string[] others) {
            // Any room from an earlier Start in the same test is left first, since the streaming
            // test calls Start twice.
            Leave();
            UnityHost.Reset(); // the loop's context in place of xunit's
            AgoraHost.Reset();
            WebHost.Reset();
            WebHost.Pages[Welcome] = "Welcome";
            WebHost.Pages["https://docs.example/a"] = "Docs A";
            StartApp();
            Program.BrowserPrefab(2);
            UnityHost.Serialize(AgoraConnectionManager.Instance, ("_agoraAppId", "0123456789abcdef0123456789abcdef"));
            Program.MpLogIn();
            // This client creates the room, and the other players are added to it only afterwards.
            MatchMakerReference.Implementation.CreateRoom("Room", "", 8, new Dictionary<string, string>(), null, true, false);
            UnityHost.Run(0.2f);
            foreach (var nick in others) {
                _players[nick] = PhotonHost.AddPlayer(nick);
            }
            // The viewer is created only once the room and players exist.
            _viewer = Program.Browser(Welcome);
            UnityHost.Run(0.2f);
        }

        /// <summary>
        /// Runs the action, then advances the loop by the given seconds (0.2 by default) so that
        /// round trips and role changes finish before the next assertion.
        /// </summary>
        void Step(System.Action action, float seconds = 0.2f) {
            action();
            UnityHost.Run(seconds);
        }

        [Fact]
        public void Viewer_StartsInactive_BrowsesOnRequest_AndEveryExitReturnsToActive() {
            Start();
            // Before any request the viewer is Inactive, only the Inactive panel shows, and the
            // log records registration under id 1.
            Assert.Equal((Inactive, "Inactive", 1.6f, true), (_viewer.GetBrowserRole(), Shown, Root.transform.localScale.x, Log.ToString().Contains("Registering browser with id 1")));
            Step(UI.PressRequestButton);
            // A granted request gives ActiveBrowsing on the welcome page, sets OwnerId to "1",
            // locks movement and turns off the root's box collider.
            Assert.Equal((ActiveBrowsing, "ActiveBrowsing", Welcome, "Welcome", "1", true, false), (_viewer.GetBrowserRole(), Shown, Web.Url, UI.Title, Root.OwnerId,
                GetSingleton<NavigationInputState>().MovementLock.IsLocked, Root.GetComponent<BoxCollider>().enabled));
            // The first browse also shows a note popup.
            Assert.StartsWith("None: Note: Only the operator", Popups);
            // Escape, right mouse, the edit menu's release button, a teleport, an anchor alignment
            // starting and the UI's release button must each end browsing.
            var exits = new System.Action[] {
                () => Input.PressKey(KeyCode.Escape), () => Input.PressKey(KeyCode.Mouse1), () => Root.UIRoot.GetComponent<ContentEditMenu>().PressWebBrowserReleaseButton(),
                () => TeleportManager.Instance.Teleport(Vector3.one), () => GetSingleton<AnchorAlignmentState>().AlignmentState.Set(AnchorAlignmentState.EAlignmentState.InProgress),
                UI.PressReleaseButton
            };
            // Control is taken again before each exit, so every exit starts from ActiveBrowsing
            // and must leave the viewer Active with no owner and movement unlocked.
            foreach (var exit in exits) {
                Step(UI.PressTakeControlButton);
                Assert.Equal(ActiveBrowsing, _viewer.GetBrowserRole());
                Step(exit);
                Assert.Equal((Active, (string)null, false), (_viewer.GetBrowserRole(), Root.OwnerId, GetSingleton<NavigationInputState>().MovementLock.IsLocked));
            }
            // The saved setup keeps the last URL and title even after control is released.
            var saved = (WebBrowserViewerSetup)_viewer.GetSpecificContentViewerSetup();
            Assert.Equal((Welcome, "Welcome"), (saved.Url, saved.WebPageTitle));
            // In offline mode taking control does not browse: the role becomes Offline and the
            // Terminated panel is shown.
            GetSingleton<PelberiaUserState>().OfflineMode.Set(true);
            Step(UI.PressTakeControlButton);
            Assert.Equal((Offline, "Terminated"), (_viewer.GetBrowserRole(), Shown));
            // Destroying the viewer deregisters it, which the test checks through the log.
            Step(_viewer.DestroyViewer);
            Assert.Contains("Deregistering", Log.ToString());
        }

        [Fact]
        public void PageEvents_UpdateTheUI_FailedOwnLoadsShowTheErrorPage_BookmarksAndKeysReachTheirPlaces() {
            Start();
            Step(UI.PressRequestButton);
            // After the load the UI shows the new URL and title, no spinner and the secure flag,
            // and the back button is enabled because the welcome page is in the history.
            Step(() => _viewer.LoadUrl("https://docs.example/a"));
            Assert.Equal(("https://docs.example/a", "Docs A", false, true, true), (UI.Url, UI.Title, UI.Spinning, UI.Secure, UI.BackwardInteractable));
            // The first press adds a bookmark to the backend settings and to PlayerPrefs under
            // Prefs_Bookmarks; the second press removes it, so the button toggles.
            Step(UI.PressBookmarkButton);
            Assert.Equal(("https://docs.example/a", true), (GetSingleton<PelberiaBackendUserSettings>().BookMarks.Value.Single().Url, UI.Bookmarked));
            Assert.Contains("docs.example/a", PlayerPrefs.GetString("Prefs_Bookmarks"));
            Step(UI.PressBookmarkButton);
            Assert.Empty(GetSingleton<PelberiaBackendUserSettings>().BookMarks.Value);
            // Focusing an input in the page brings up the on-screen keyboard; "Right" reaches the
            // page as "ArrowRight" while the other keys pass through unchanged.
            Step(() => WebHost.Focus(Web, true));
            var keyboard = Object.FindObjectOfType<UiKeyboard>();
            keyboard.Press("h");
            keyboard.Press("Backspace");
            keyboard.Press("Right");
            keyboard.Press("Enter");
            Assert.Equal(new[] { "h", "Backspace", "ArrowRight", "Enter" }, Web.KeysSent);
            // Once focus is lost, no active keyboard object is left in the scene.
            Step(() => WebHost.Focus(Web, false));
            Assert.Null(Object.FindObjectOfType<UiKeyboard>());
            // WebHost serves no page at this address, so the load fails; because this client
            // started the load, the error page is written into the view and the failure is logged.
            Step(() => _viewer.LoadUrl("https://missing.example/"));
            Assert.Contains("This page could not be loaded", Web.Html);
            Assert.Contains("WebBrowserPageLoadFailed", Log.ToString());
        }

        [Fact]
        public void SharedControl_GrantedThroughTheMaster_AskedBeforeTakingOver_SentToLateJoiners_FreedWhenTheControllerLeaves() {
            // Two other players share the room; the first of them asks for the browser through the
            // state manager's RPC.
            Start("Bob", "Cara");
            var bob = _players["Bob"];
            // The arguments are the browser id "1", the requested role as an int and the
            // requester's actor number; the last string is left empty.
            Step(() => PhotonHost.Rpc(bob, StateView, "RpcRequestActiveBrowser", "1", (int)ActiveBrowsing, bob.ActorNumber, ""));
            // This client becomes a Viewer of that player's stream: the video surface is enabled
            // and receives with the player's actor number as its uid.
            Assert.Equal((Viewer, "Bob", bob.ActorNumber, true), (_viewer.GetBrowserRole(), UI.ActiveUserName, (int)UI.GetReceivingVideoSurface().Uid, UI.GetReceivingVideoSurface().Enabled));
            // A request made while someone else has control first asks in a confirmation popup,
            // and only the "Yes" button takes over.
            Step(UI.PressRequestButton);
            Assert.StartsWith("Confirmation \"Take control from other user?\": Bob is using the browser feature.", Popups);
            Step(() => PopupManager.Instance.GetComponentInChildren<PelberiaPopup>().Press("Yes"));
            Assert.Equal(ActiveBrowsing, _viewer.GetBrowserRole());
            // A player who joins late asks for the current browser and gets an
            // RpcUpdateActiveBrowser sent to it alone.
            var dan = PhotonHost.AddPlayer("Dan");
            Step(() => PhotonHost.Rpc(dan, StateView, "RpcGetActiveBrowser", dan.ActorNumber));
            Assert.Contains($"RPC RpcUpdateActiveBrowser to #{dan.ActorNumber}", Log.ToString());
            // When the other player takes control back, an informational popup says so and this
            // client drops to viewing, so the pushed frame count does not change over one second.
            Step(() => PhotonHost.Rpc(bob, StateView, "RpcRequestActiveBrowser", "1", (int)ActiveBrowsing, bob.ActorNumber, ""));
            Assert.Contains("Bob has taken control of the active browser.", Popups);
            int frames = AgoraHost.PushedFrames;
            Step(() => { }, 1);
            Assert.Equal(frames, AgoraHost.PushedFrames); // a viewer now: this client streams no more
            // When the player in control leaves, the browser returns to Inactive.
            Step(() => PhotonHost.RemovePlayer(bob));
            Assert.Equal(Inactive, _viewer.GetBrowserRole());
            Step(UI.PressRequestButton);
            // An idle RPC from another player also sends a requested browser back to Inactive.
            Step(() => PhotonHost.Rpc(_players["Cara"], StateView, "RpcSetActiveBrowserIdle"));
            Assert.Equal(Inactive, _viewer.GetBrowserRole());
        }

        [Fact]
        public void Streaming_PublishesEverySixthFrame_FailsToTheErrorRole_AndTheWatchdogResetsThenTerminatesOnTheNextShortage() {
            Start();
            Step(UI.PressRequestButton);
            // The engine has joined no channel, so its channel name is empty.
            Assert.True(string.IsNullOrEmpty(Object.FindObjectOfType<AgoraStreamingEngine>().GetChannelName())); // alone, no one watches
            // The second Start leaves the first room and rebuilds the scene with one other player,
            // so that the stream now has a watcher.
            Start("Bob");
            Step(UI.PressRequestButton, 0.5f);
            Step(UI.PressRequestButton, 0.5f); // granted again: still one capture
            int frames = AgoraHost.PushedFrames;
            Step(() => { }, 1);
            // Ten pushes in one second is what publishing every sixth frame gives at 60 loop
            // frames a second (60 / 6 = 10).
            Assert.Equal((10, 160, 96), (AgoraHost.PushedFrames - frames, AgoraHost.LastFrame.stride, AgoraHost.LastFrame.height));
            Assert.Equal("CLIENT_ROLE_BROADCASTER", Object.FindObjectOfType<AgoraStreamingEngine>().GetRole());
            // A zero memory budget triggers the watchdog: the first shortage resets the browser,
            // from ActiveBrowsing to Inactive and back as the log shows, and the next shortage
            // terminates it.
            ContentSpaceManager.Instance.MemoryBudgetMegabytes = 0;
            Step(() => { }, 1.1f);
            // Carriage returns are stripped so the two-line log match holds on any line ending.
            Assert.Contains("from ActiveBrowsing to Inactive\n[Webbrowser] Changing Browser Role from Inactive to ActiveBrowsing", Log.ToString().Replace("\r", ""));
            Assert.Equal(Terminated, _viewer.GetBrowserRole());
            ContentSpaceManager.Instance.MemoryBudgetMegabytes = 4096;
            Step(UI.PressRequestButton);
            // A failed connection state on the engine's channel moves the role to StreamingError,
            // which shows the Terminated panel.
            Step(() => AgoraConnectionManager.SetChannelConnectionState(Object.FindObjectOfType<AgoraStreamingEngine>().GetChannelName(), CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED));
            Assert.Equal((StreamingError, "Terminated"), (_viewer.GetBrowserRole(), Shown));
        }

        [Fact]
        public void Viewer_InASceneWithoutABrowserManager_IsDestroyed() {
            Start();
            Step(_viewer.DestroyViewer); // the manager keeps its browsers for the process
            // With the manager gone, the new viewer with id "2" runs a frame without any manager
            // and must still be removed by DestroyViewer, which Unity's overloaded bool check
            // reports as false.
            Object.DestroyImmediate(Object.FindObjectOfType<InternetBrowserManager>());
            var viewer = Program.Browser(Welcome, "2");
            Step(() => { });
            Step(viewer.DestroyViewer);
            Assert.False(viewer);
        }

        [Theory]
        [InlineData(ScrollDirection.Down, true, 0.1f, -0.2f)]
        [InlineData(ScrollDirection.Up, true, 0.1f, 0.2f)]
        [InlineData(ScrollDirection.Up, false, 0.1f, 0f)]
        public void Wheel_ScrollsThePageWhileThePointerIsOver_SignedAndScaled(ScrollDirection direction, bool over, float wheel, float scroll) {
            Start();
            // The direction goes into the private serialized field before browsing starts.
            UnityHost.Serialize(_viewer.GetComponent<WebBrowserMouseWheelScrollHandler>(), ("_scrollDirection", direction));
            Step(UI.PressRequestButton);
            if (over) {
                _viewer.GetComponent<WebBrowserMouseWheelScrollHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
            }
            Input.SetAxis("Mouse ScrollWheel", wheel);
            // One frame is enough for the handler to read the axis; the y scroll is compared to
            // four decimal places.
            UnityHost.Frame();
            Assert.Equal(scroll, Web.LastScroll.y, 4);
        }

        [Fact]
        public void QuestWorkaround_KeepsAnOffScreenWebViewWithCameraAndMicrophone() {
            // On its own the workaround component creates exactly one initialized web view and
            // turns on camera and microphone access in WebHost.
            UnityHost.LoadComponent<WebBrowserOculusQuestAudioWorkaround>("Quest Audio");
            UnityHost.Run(0.1f);
            Assert.True(WebHost.CameraAndMicrophoneEnabled && WebHost.WebViews.Single().IsInitialized);
        }

        [Theory]
        [InlineData("https://a.example/x?q=1#f", "https://A.example:443/x?q=1#f", true)]
        [InlineData("https://a.example/x", "https://a.example/y", false)]
        [InlineData("https://a.example/x?q=1", "https://a.example/x?q=2", false)]
        [InlineData("https://a.example/x", "not an address", true)]
        [InlineData(null, "https://a.example/x", true)]
        public void WebAddressCompare_OnHostPortPathQueryAndFragment_UnparsableCountAsEqual(string a, string b, bool same) {
            // The host is compared without case and with the default port 443 implied; path, query
            // and fragment must match, and an address that cannot be parsed, or a null one, counts
            // as equal.
            Assert.Equal(same, WebBrowserViewer.WebAddressCompare(a, b));
        }
    }
}
