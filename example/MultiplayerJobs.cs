/*
 * Drives login, room entry, role changes and shared session state through the multiplayer state
 * singletons and a Photon host, printing connection and session state as it goes. Connect times
 * connection changes while Photon is made unreachable and back, optionally switching flow state
 * later. MpEnter makes the launcher's create or join calls, and RoomEvents replays room steps,
 * printing JumpState, session flags and each player's role. SharedState wires a wrist menu to the
 * shared 3D-drawing permission and sends that state either as master or to a remote master.
 */
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.GenericWristMenu;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Pelberia.Shared.WristMenu;
using BelvoTo.Utilities;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;

static partial class Program {
    /// <summary>
    /// The singletons are fetched again on each access.
    /// </summary>
    static PelberiaUserState MpUser => PelberiaStateManager.GetSingleton<PelberiaUserState>();
    static PelberiaSessionState MpSession => PelberiaStateManager.GetSingleton<PelberiaSessionState>();


    static string MpNet() => $"ConnectionState={MpUser.ConnectionState.Value} PhotonState={MpUser.PhotonState.Value}";

    static void Connect(string[] args) {
        // unreachable=<t> keeps Photon unreachable for t of host time after login; 0 or absent
        // leaves it reachable.
        float unreachable = F(Option(args, "unreachable") ?? "0");
        PhotonHost.Reachable = unreachable <= 0;
        // Prints the time and both values whenever either connection value changes.
        PelberiaStateManager.Subscribe(MpUser, () => Console.WriteLine($"t={Time.time:F2} {MpNet()}"), MpUser.ConnectionState, MpUser.PhotonState);
        MpLogIn();
        UnityHost.Run(unreachable);
        PhotonHost.Reachable = true;
        if (Option(args, "leave-at") is string leaveAt) {
            // leave-at is an absolute time, so the host runs only the remainder from Time.time
            // before the flow state changes.
            UnityHost.Run(F(leaveAt) - Time.time);
            MpUser.UserFlowState.Set(PelberiaUserState.FlowState.EduRoomFlow);
        }
        UnityHost.Run(1);
    }

    // The launcher's calls; join opens the room (remote master) first.
    static void MpEnter(string how, string room) {
        if (how == "create") {
            // Create starts a session with the room as both file id and name, and returns without
            // the join call below.
            MpSession.CallbackHandler.StartExistingContentSpaceSession(new BackendFileInfo { id = room, fileName = room }, room, "", 8, false, null);
            return;
        }
        if (how == "join") {
            // Join has Host open the room first, with a display name, so the local client enters
            // as a non-master.
            PhotonHost.OpenRoom(room, 0, new Hashtable { ["DisplayName"] = "Room " + room }, "Host");
        }
        // Every how other than create ends here, joining with the app's version string as a
        // property.
        MpSession.CallbackHandler.JoinLiveContentSpaceSession(room, 0, 1, true, "", new() { ["PelberiaVersion"] = ApplicationInformationUtility.Instance.VersionString }, null);
    }

    static void RoomEvents(string[] args) {
        string key = MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.UserPermission);
        // Positions double as UserPermission values through the casts, so participant is 0, author
        // 1, builder 2.
        var roles = new[] { "participant", "author", "builder" };
        MpLogIn();
        foreach (var step in args) {
            // Appending "=missing" guarantees w[1]: "leave" becomes ["leave", "missing"] and
            // "author=Ann" ["author", "Ann", "missing"].
            var w = (step + "=missing").Split('=');
            var player = PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == w[1]);
            int role = Array.IndexOf(roles, w[0]);
            if (w[0].StartsWith("join") || w[0] == "create") {
                MpEnter(w[0], w[1]);
            } else if (role >= 0 && w[1] == "me") {
                PermissionManager.SetPermission((UserPermission)role);
            } else if (role >= 0) {
                // As its MultiplayerManager does.
                PhotonHost.SetProperties(player ?? PhotonHost.AddPlayer(w[1]), new Hashtable { [key] = role });
            } else if (w[0] == "leave") {
                (player == null ? (Action)PelberiaMultiplayerManager.Instance.LeaveCurrentSpace : () => PhotonHost.RemovePlayer(player))();
            } else if (step == "disconnect") {
                MatchMakerReference.Implementation.Disconnect();
            } else {
                // Any other step is a wait: "wait=2" runs the host for 2.
                UnityHost.Run(F(w[1]));
            }
            UnityHost.Run(0.5f);
            Console.WriteLine($"{step}: JumpState {PelberiaMultiplayerManager.Instance.JumpState}, session \"{MpSession.JoinedSessionName.Value}\"" +
                $", in session {MpSession.UserInSessionState.Value}, author present {MpSession.AuthorInSession.Value}\n  {MpNet()}, players" +
                string.Concat(PhotonNetwork.PlayerList.Select(p => $" {(p.IsLocal ? "me" : p.NickName)}:{(UserPermission?)(p.CustomProperties[key] as int?)}")));
        }
    }

    static void SharedState(string[] args) {
        var menu = new GameObject("Wrist Menu").AddComponent<BelvoTo.GenericWristMenu.WristMenu>().transform;
        var allow = UnityHost.LoadComponent<WristButton>("Allow", menu);
        var disallow = UnityHost.LoadComponent<WristButton>("Disallow", menu);
        // Both buttons are injected into the menu functions' fields, and one frame lets the
        // components start before state is read.
        UnityHost.LoadComponent<WristMenuFunctions>("Functions", menu, ("_global3DDrawerAllowButton", allow), ("_global3DDrawerDisallowButton", disallow));
        UnityHost.Frame();
        var app = GameObject.Find("App");
        var messages = app.GetComponent<MultiplayerStateManager>();
        var shared = app.GetComponent<SharedSessionStateManager>();
        string Shown() => $"State {shared.State.ThreeDeeDrawingAllowed}, allow {OnOff(allow.gameObject)}, disallow {OnOff(disallow.gameObject)}";
        Console.WriteLine("start: " + Shown());
        messages.SharedSessionStateChangedEvent += j => Console.WriteLine($"  {j} arrives: {Shown()}");
        bool remote = args.Contains("remote-master"), allowed = !args.Contains("allowed=false");
        MpLogIn();
        MpEnter(remote ? "join" : "create", "Team");
        UnityHost.Run(0.5f);
        Console.WriteLine("joined: " + Shown());
        // Sends an RPC to the master client as a remote player would.
        Action<string> send = j => PhotonHost.Rpc(PhotonNetwork.MasterClient, app.GetComponent<PhotonView>(), "RpcSharedSessionStateChanged", j);
        if (remote) {
            send(new State { ThreeDeeDrawingAllowed = allowed }.ToJson());
        } else {
            // As master, the state is set and broadcast directly, and later sends go through the
            // state manager's own message method.
            shared.State.ThreeDeeDrawingAllowed = allowed;
            shared.BroadcastState();
            send = messages.SendSharedSessionStateChangedMessage;
        }
        if (Option(args, "json") is string json) {
            // json=<text> sends raw JSON through whichever send was chosen above.
            send(json);
        }
        UnityHost.Run(0.1f);
    }
}
