/*
 * Covers creating sessions, joining live sessions by room name, and room jumps, against a local
 * backend server and the simulated Photon host. Start resets both hosts, writes a spaces list to a
 * temp folder for the backend, and sets the user online in the main menu. It returns the server,
 * so each test disposes it with using. Join opens a room as the host, asks the session launcher to
 * join it, and runs frames until the jump state is Ready or that room appears in _failed. P reads
 * room properties, so null means the key is absent or there is no room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvoTo.InternalBackend;
using BelvoTo.VRVoiceConnector;
using Modules.BackendConnection;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Pelberia.Common.Multiplayer.PelberiaMultiplayerManager.JumpStateEnum;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class SessionTests : Scene {
        /// <summary>
        /// Holds the names of rooms whose join-failure callback ran, each followed by a space.
        /// </summary>
        string _failed = "";
        static PelberiaMultiplayerManager M => PelberiaMultiplayerManager.Instance;
        static PelberiaSessionState.ICallbackHandler Launcher => GetSingleton<PelberiaSessionState>().CallbackHandler;
        static string P(string key) => (string)PhotonNetwork.CurrentRoom?.CustomProperties[key];
        static string Room => PhotonNetwork.CurrentRoom?.Name;
        static int Max => PhotonNetwork.CurrentRoom.MaxPlayers;
        static BackendFileInfo Space(string id) => new BackendFileInfo { id = id, tags = new List<string> { "|milarex|physical_space" } };
        /// <summary>
        /// RunUntil reports whether the condition held before the limit. Tests wrap it in
        /// Assert.True only where reaching the state matters.
        /// </summary>
        static bool Wait(Func<bool> done) => UnityHost.RunUntil(done, 60);
        static void Go(string space) => M.JumpToNewContentSpace(Space(space));
        /// <summary>
        /// Joins every open popup's text with ';', which gives an empty string when none is open.
        /// </summary>
        static string Popups => string.Join<PelberiaPopup>(";", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>());

        IDisposable Start(string minimum = null) {
            UnityHost.Reset();
            PhotonHost.Reset();
            var data = Directory.CreateTempSubdirectory().FullName;
            // hall has no metadata, and dock's Title becomes ContentSpaceName after a jump there.
            File.WriteAllText(data + "/spaces", "[{'id':'hall'},{'id':'dock','MetaData':{'Title':'Dock'}}]");
            var server = new Backend.BackendServer(data);
            StartApp(("_backendAddress", server.Address));
            var user = GetSingleton<PelberiaUserState>();
            user.OfflineMode.Set(false);
            user.UserLoginState.Set(PelberiaUserState.LoginState.MainMenu);
            // A null minimum leaves the backend reporting no minimum live version.
            user.VersionResponse.Set(new VersionResponse { minimumLiveVersion = minimum });
            return server;
        }

        void Join(string room, string version, string next = null) {
            var lobby = new Dictionary<string, string> { { "DisplayName", "D" }, { "NextSession", next }, { "PelberiaVersion", version } };
            PhotonHost.OpenRoom(room, 5, null, "Host");
            // Null entries are dropped, so a missing version or NextSession leaves that property
            // out entirely.
            Launcher.JoinLiveContentSpaceSession(room, 5, 1, true, "", lobby.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value),
                () => _failed += room + " ");
            // The wait also stops on this room's own failure, so a refused join does not use up
            // the whole timeout.
            Wait(() => M.JumpState == Ready || _failed.Contains(room));
        }

        void Leave() {
            M.LeaveCurrentSpace();
            UnityHost.Run(0.1f);
        }

        [Fact]
        public void Sessions_InASpace_AnEnvironment_AMeeting_GetIdsAndProperties() {
            using var server = Start();
            Launcher.StartExistingContentSpaceSession(Space("dock"), "D", "pw", 4, true, new Dictionary<string, string> { { "Team", "blue" } });
            UnityHost.Run(0.1f);
            // The room name is a 36-character prefix followed by _S_ and the space id. NextSession
            // holds the room's own name, and CreatorName equals the stored username preference.
            Assert.Equal(("_S_dock", "dock", "1.0.0", "1", "D", Room, "pw", "", "blue", PlayerPrefs.GetString("Prefs_Username_k10bg091j2b")),
                (Room[36..], P("Conference_Selected_ContentSpace_Key"), P("PelberiaVersion"), P("Space_Physical"), P("DisplayName"),
                P("NextSession"), P("ROOMPWKEY_OREGJREJG"), P("ProcedureBuilderSession"), P("Team"), P("CreatorName")));
            Assert.Matches(@"^User \d+$", P("CreatorName"));
            Leave();
            M.SetUserNickname("Ana");
            // The new environment session's room name ends in _A_env and its id goes under the
            // Location key. The nickname set just before becomes CreatorName.
            Launcher.StartNewContentSpaceSession(Space("env"), "W", "", 8, true, false, null);
            UnityHost.Run(0.1f);
            Assert.Equal(("_A_env", "env", "1", "Ana"), (Room[^6..], P("Conference_Selected_Location_Key"), P("Space_Physical"), P("CreatorName")));
            Leave();
            M.StartNewPelberiaMeeting(new BackendFileInfo { id = "hall" }, new BelvoTo.StoryArrangement.PelberiaMeeting { id = "m7", spaceId = "hall", title = "Meet" });
            UnityHost.Run(0.1f);
            // A meeting's room is named from the meeting id, _S_ and the space id. It allows 25
            // players, has an empty PelberiaMeeting property and no Space_Physical.
            Assert.Equal(("m7_S_hall", 25, "", null), (Room, Max, P("PelberiaMeeting"), P("Space_Physical")));
        }

        [Theory]
        [InlineData("1.0.0", "2.0", null)]
        [InlineData("1.2", "1.1", "using a newer version")]
        [InlineData("0.9", "1.1", "using an incompatible version")]
        [InlineData("0.8", "0.9", "using an older version")]
        [InlineData("0.9.5", null, "using an older version")]
        [InlineData(null, null, "with an incompatible version")]
        public void JoinLive_ByName_VersionGateRefusesWithAPopup(string peer, string minimum, string refusal) {
            using var server = Start(minimum);
            Join("R", peer);
            // On refusal Room is null, so the value compared is _failed ("R ") plus the popup text
            // up to " of " and its last five characters, " [Ok]".
            Assert.Equal(refusal == null ? "R" : $"R Info \"Incompatible versions\": The session was created {refusal} [Ok]",
                Room ?? _failed + Popups.Split(" of ")[0] + Popups[^5..]);
        }

        [Fact]
        public void JoinLive_FollowsNextSessionIntoItsSpace_FailsWithoutIt() {
            using var server = Start();
            // z_S_gone names a space the backend does not list, so the join fails and no room
            // remains.
            Join("z_S_hall", "1.0", "z_S_gone");
            Assert.Equal(("z_S_hall ", null), (_failed, Room));
            Join("x_S_hall", "1.1", "x_S_dock");
            // The client follows NextSession into x_S_dock. The room keeps the host's limit of 5
            // and the display name D, and takes dock's title.
            Assert.Equal(("x_S_dock", 5, "Dock", "D"), (Room, Max, P("ContentSpaceName"), P("DisplayName")));
        }

        /// <summary>In hall with Alice; a jump's room.</summary>
        static string Team(string space) {
            UnityHost.LoadComponent<JumpMenuPopups>("Jump Popups");
            Launcher.StartExistingContentSpaceSession(Space("hall"), "Team", "pw", 6, false, null);
            UnityHost.Run(0.1f);
            PhotonHost.AddPlayer("Alice");
            // The part before the first '_' is the session prefix, which the jump target reuses
            // with the new space id.
            return Room.Split('_')[0] + "_S_" + space;
        }

        /// <summary>
        /// PlayerList[1] is the player added in Team, who sends the prepare-jump RPC to the
        /// manager's view.
        /// </summary>
        static void Remote(string room) =>
            PhotonHost.Rpc(PhotonNetwork.PlayerList[1], M.GetComponent<PhotonView>(), "RpcPrepareToJumpToRoom", room);

        [Fact]
        public void Jump_CountsDown_RecreatesTheRoomInTheNewSpace_CarryingVoice() {
            using var server = Start();
            UnityEngine.Object.Destroy(UnityHost.LoadComponent<JumpMenuPopups>("Old Popups").gameObject);
            var (room, old, states, texts) = (Team("dock"), PhotonNetwork.CurrentRoom, new List<object>(), new SortedSet<string>());
            PlayerAudio.SetIsVoiceEnabled(true);
            M.OnJumpStateChanged += (state, _) => states.Add(state);
            Go("dock");
            // The non-short-circuit | makes texts.Add run on every check, so each distinct popup
            // text is collected whether or not the jump is done.
            Assert.True(Wait(() => texts.Add(Popups) | Room == room && M.JumpState == Ready));
            Assert.Equal(new object[] { Preparing, CountingDown, ExitingOldRoom, InBetween, Awaiting, Entering, Ready }, states);
            // The SortedSet orders the texts: the empty string from frames with no popup, then
            // countdown texts 1 to 5.
            Assert.Equal(new[] { "" }.Concat(Enumerable.Range(1, 5).Select(n => "Info: Traveling to new room in " + n)), texts);
            // The old room's NextSession names the new room. The new room keeps the limit, display
            // name, password and creator, takes dock's title, and voice stays on.
            Assert.Equal((room, 6, "Team", "pw", (string)old.CustomProperties["CreatorName"], "Dock", true), ((string)old.CustomProperties["NextSession"],
                Max, P("DisplayName"), P("ROOMPWKEY_OREGJREJG"), P("CreatorName"), P("ContentSpaceName"), PlayerAudio.GetIsVoiceEnabled()));
        }

        [Fact]
        public void Jump_ByARemotePlayer_RejectedUnlessReady_AbortedForUnlistedSpace() {
            using var server = Start();
            var (reasons, failed) = ("", Space("x"));
            M.OnJumpRejected += reason => reasons += reason + ";";
            M.OnJumpFailed += file => failed = file;
            // This happens before Team, while the client is not Ready, so the jump is rejected as
            // not ready.
            Go("dock");
            var room = Team("dock");
            // A space missing from the backend raises OnJumpFailed with null, returns the state to
            // Ready and shows an error popup.
            Go("gone");
            Wait(() => Popups != "");
            Assert.Equal((null, Ready, "Error: Something went wrong. Please try joining room again."), (failed, M.JumpState, Popups));
            Remote(room);
            Wait(() => M.JumpState == CountingDown);
            // A local jump during the countdown is rejected as in progress. The second remote
            // request is ignored, and the jump ends in the first room with no popup left.
            Go("hall");
            Remote("q_S_hall");
            Assert.True(Wait(() => Room == room && M.JumpState == Ready));
            Assert.Equal(("Not ready to start room jumps;Jump in progress. Cannot start new jump;", ""), (reasons, Popups));
        }
    }
}
