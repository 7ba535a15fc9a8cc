/*
 * Tests connection and session state through the PelberiaUserState and PelberiaSessionState
 * singletons, with PhotonHost standing in for the Photon server and UnityHost advancing time.
 * Permission is set before StartApp in the constructor. LogIn sets the offline flag, flow and
 * login state in that order, then runs 0.1 s. Join opens a room on the host only for "Lab", so any
 * other name fails to join. The later tests cover author presence computed from player properties,
 * and the shared 3D-drawing flag mirrored onto wrist menu buttons.
 */
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.GenericWristMenu;
using BelvoTo.InternalBackend;
using BelvoTo.Pelberia.Shared.WristMenu;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Pelberia.PelberiaAppState.PelberiaUserState;
using Jump = Pelberia.Common.Multiplayer.PelberiaMultiplayerManager.JumpStateEnum;

namespace Pelberia.Tests {
    public class MultiplayerSessionTests : Scene {
        /// <summary>
        /// Kept so that app components such as SharedSessionStateManager and
        /// MultiplayerStateManager can be looked up.
        /// </summary>
        readonly PelberiaAppStart _app;
        PelberiaUserState User => PelberiaStateManager.GetSingleton<PelberiaUserState>();
        PelberiaSessionState Session => PelberiaStateManager.GetSingleton<PelberiaSessionState>();

        public MultiplayerSessionTests() {
            PermissionManager.SetPermission(UserPermission.Conference_Participant);
            _app = StartApp();
        }

        // As login (no online flow: its tips fetch outlives a test).
        void LogIn(LoginState login = LoginState.MainMenu, FlowState flow = FlowState.MainMenu, bool offline = false) {
            // The login state is set last, after the offline mode and flow it is combined with.
            User.OfflineMode.Set(offline);
            User.UserFlowState.Set(flow);
            User.UserLoginState.Set(login);
            UnityHost.Run(0.1f);
        }

        void Join(string room) {
            // Only "Lab" exists on the host, with display name "Room Lab", which InSession later
            // expects as the joined name.
            if (room == "Lab") {
                PhotonHost.OpenRoom(room, 0, new Hashtable { ["DisplayName"] = "Room Lab" }, "Host");
            }
            Session.CallbackHandler.JoinLiveContentSpaceSession(room, 0, 1, true, "", new() { ["PelberiaVersion"] = "1.0.0" }, null);
            UnityHost.Run(0.5f);
        }

        void Create() {
            Session.CallbackHandler.StartExistingContentSpaceSession(new BackendFileInfo { id = "hall" }, "Team", "", 8, false, null);
            UnityHost.Run(0.5f);
        }

        void Net(NetworkState net, PhotonConnectionState photon) =>
            Assert.Equal((net, photon), (User.ConnectionState.Value, User.PhotonState.Value));

        /// <summary>
        /// UserInSessionState is expected to be true exactly when the session name is non-empty.
        /// </summary>
        void InSession(Jump jump, string name, bool author) =>
            Assert.Equal((jump, name, name != "", author), (PelberiaMultiplayerManager.Instance.JumpState,
                Session.JoinedSessionName.Value, Session.UserInSessionState.Value, Session.AuthorInSession.Value));

        [Fact]
        public void AutoConnect_RetriesEvery3s_DisconnectsOnLeaving() {
            // The host is unreachable during login, so the first attempt fails. At 2.8 s the
            // client is still failed and at 3.0 s it is connected, which shows a 3 s retry.
            PhotonHost.Reachable = false;
            LogIn();
            PhotonHost.Reachable = true;
            UnityHost.Run(2.8f);
            Net(NetworkState.Offline, PhotonConnectionState.ConnectingFailed);
            UnityHost.Run(0.2f);
            Net(NetworkState.Connected, PhotonConnectionState.Connected);
            // Leaving the menu flow for ARcademy disconnects.
            User.UserFlowState.Set(FlowState.ARcademy);
            UnityHost.Run(0.1f);
            Net(NetworkState.Offline, PhotonConnectionState.Disconnected);
        }

        [Fact]
        public void AutoConnect_OnlyOnlineFromMainMenu_InMenuOrSession() {
            // Offline mode, LoggedIn and Lobby with the Standard flow all stay disconnected. Only
            // Lobby with the InSpace flow connects, and later calls also reset offline to false.
            LogIn(offline: true);
            LogIn(LoginState.LoggedIn);
            LogIn(LoginState.Lobby, FlowState.Standard);
            Assert.False(PhotonNetwork.IsConnected);
            LogIn(LoginState.Lobby, FlowState.InSpace);
            Assert.True(PhotonNetwork.IsConnected);
        }

        [Fact]
        public void RoomEvents_FailedJoinJoinLeaveCreate() {
            LogIn();
            // Joining an unknown room leaves the jump state Illegal and the client disconnected.
            Join("missing");
            InSession(Jump.Illegal, "", false);
            Net(NetworkState.Offline, PhotonConnectionState.Disconnected);
            UnityHost.Run(2.5f);
            Join("Lab");
            InSession(Jump.Ready, "Room Lab", false);
            PelberiaMultiplayerManager.Instance.LeaveCurrentSpace();
            UnityHost.Run(0.1f);
            InSession(Jump.Illegal, "", false);
            // Author permission makes the created session report AuthorInSession.
            PermissionManager.SetPermission(UserPermission.Conference_Author);
            Create();
            InSession(Jump.Ready, "Team", true);
        }

        [Fact]
        public void RoomEvents_AuthorPresentFollowsRoles() {
            LogIn();
            Join("Lab");
            var ann = PhotonHost.AddPlayer("Ann");
            var key = MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.UserPermission);
            // Ann as author makes it true, Ann as participant false, and the master as
            // ProcedureBuilder true again. The flag is recomputed within one frame of each
            // property change.
            foreach (var (p, role, present) in new[] { (ann, UserPermission.Conference_Author, true),
                (ann, UserPermission.Conference_Participant, false), (PhotonNetwork.MasterClient, UserPermission.ProcedureBuilder, true) }) {
                PhotonHost.SetProperties(p, new Hashtable { [key] = (int)role });
                UnityHost.Frame();
                Assert.Equal(present, Session.AuthorInSession.Value);
            }
            // Removing the master, the only remaining qualifying player, clears the flag.
            PhotonHost.RemovePlayer(PhotonNetwork.MasterClient);
            UnityHost.Frame();
            Assert.False(Session.AuthorInSession.Value);
        }

        static (GameObject, GameObject) Menu() {
            var allow = new GameObject("Allow").AddComponent<WristButton>();
            var disallow = new GameObject("Disallow").AddComponent<WristButton>();
            // Wires the two buttons into the WristMenuFunctions serialized fields for allowing and
            // disallowing the global 3D drawer.
            UnityHost.LoadComponent<WristMenuFunctions>("Menu", new GameObject("Menu").AddComponent<WristMenu>().transform,
                ("_global3DDrawerAllowButton", allow), ("_global3DDrawerDisallowButton", disallow));
            return (allow.gameObject, disallow.gameObject);
        }

        SharedSessionStateManager Shared => _app.GetComponent<SharedSessionStateManager>();

        /// <summary>
        /// The allow button is shown only while drawing is disallowed, and the disallow button only
        /// while it is allowed.
        /// </summary>
        void Shows(bool allowed, params (GameObject allow, GameObject disallow)[] menus) {
            Assert.Equal(allowed, Shared.State.ThreeDeeDrawingAllowed);
            foreach (var (allow, disallow) in menus) {
                Assert.Equal((!allowed, allowed), (allow.activeSelf, disallow.activeSelf));
            }
        }

        [Fact]
        public void SharedState_LocalMasterAnswers_AndBroadcasts() {
            var menu = Menu();
            var answers = "";
            // Appends every shared-state JSON the manager raises, so the test can count
            // broadcasts.
            _app.GetComponent<MultiplayerStateManager>().SharedSessionStateChangedEvent += j => answers += j;
            LogIn();
            Create();
            // Creating the room makes the local client master, and exactly one state is broadcast,
            // with the default true.
            Assert.Equal("{\"ThreeDeeDrawingAllowed\":true}", answers);
            Shows(true, menu);
            Shared.State.ThreeDeeDrawingAllowed = false;
            Shared.BroadcastState();
            Shows(false, menu);
        }

        [Fact]
        public void SharedState_RemoteMaster_AllMenus_BadJsonIgnored() {
            var menus = new[] { Menu(), Menu() };
            LogIn();
            Join("Lab");
            // Joining a room with a remote master logs no "Changed to".
            Assert.DoesNotContain("Changed to", Log.ToString());
            // The valid JSON sets the flag false. The truncated JSON that follows is ignored, so
            // both menus still show false.
            foreach (var json in new[] { "{\"ThreeDeeDrawingAllowed\":false}", "{\"ThreeDeeDrawingAllowed\":" }) {
                PhotonHost.Rpc(PhotonNetwork.MasterClient, _app.GetComponent<PhotonView>(), "RpcSharedSessionStateChanged", json);
                UnityHost.Frame();
                Shows(false, menus);
            }
        }
    }
}
