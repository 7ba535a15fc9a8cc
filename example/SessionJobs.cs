/*
 * Signs into multiplayer, lists saved spaces and starts or joins sessions and jumps, then prints
 * the room and session state. SignIn logs room events through the match maker, and Spaces waits on
 * ContentSpaceManager's callback. RunWatching steps frames while printing popups whenever they
 * change. _popups keeps the last popup text across calls, and Jump's final wait depends on it
 * being empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.StoryArrangement;
using BelvoTo.VRVoiceConnector;
using ExitGames.Client.Photon;
using Modules.BackendConnection;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;

static partial class Program {
    static PelberiaMultiplayerManager Manager => PelberiaMultiplayerManager.Instance;
    static PelberiaSessionState Session => PelberiaStateManager.GetSingleton<PelberiaSessionState>();
    /// <summary>
    /// Starts empty, so nothing prints until a popup appears, and "none" prints when they all
    /// close.
    /// </summary>
    static string _popups = "";

    /// <summary>Online in the main menu, as after login: the manager connects.</summary>
    static void SignIn() {
        // Print keeps the last known room name when CurrentRoom is null, so "left room X" names
        // the room just left.
        MpLogIn(0);
        string room = null;
        void Print(string what) => Console.WriteLine($"{what} room {room = PhotonNetwork.CurrentRoom?.Name ?? room}");
        var maker = MatchMakerReference.Implementation;
        maker.EventCreateRoomSucceeded += () => Print("created");
        maker.EventJoinRoomSucceeded += () => Print("joined");
        maker.EventLeftRoom += () => Print("left");
    }

    static List<BackendFileInfo> Spaces() {
        List<BackendFileInfo> spaces = null;
        ContentSpaceManager.Instance.ListAllContentSpaces(list => spaces = list);
        // The list arrives by callback. Frames run up to 10 s, and the result stays null if no
        // answer comes.
        UnityHost.RunUntil(() => spaces != null, 10);
        return spaces;
    }

    /// <summary>Prints the popups when they change.</summary>
    static void RunWatching(Func<bool> done, float seconds) => UnityHost.RunUntil(() => {
        // All current popups are joined with " | " and compared with the last printed text.
        var now = string.Join(" | ", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Select(p => p.ToString()));
        if (now != _popups) {
            Console.WriteLine("popups: " + ((_popups = now) == "" ? "none" : now));
        }
        return done();
    }, seconds);

    static void PrintRoom() {
        var room = PhotonNetwork.CurrentRoom;
        Console.WriteLine(room == null ? "in no room" : $"room {room.Name} (max {room.MaxPlayers}), players {string.Join(", ", PhotonNetwork.PlayerList.Select(p => p.NickName))}");
        // Keys are cast to string and sorted ordinally so the output order is stable. A non-string
        // key would throw InvalidCastException.
        foreach (var (key, value) in (room?.CustomProperties ?? new Hashtable()).OrderBy(p => (string)p.Key, StringComparer.Ordinal)) {
            Console.WriteLine($"  {key} = \"{value}\"");
        }
        Console.WriteLine("voice " + PlayerAudio.GetIsVoiceEnabled());
    }

    /// <summary>Options: name= password= max= minimum=, builder, quickar; else lobby key=value.</summary>
    static void Sessions(string[] args) {
        // Every key=value argument becomes an option. A repeated key makes ToDictionary throw
        // ArgumentException.
        var options = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        // Known keys are removed as they are read, so the dictionary keeps only the extra lobby
        // properties. For "name=Team max=4 color=red", name is Team, max is 4 and only color=red
        // is passed on.
        string Option(string key, string otherwise) => options.Remove(key, out var value) ? value : otherwise;
        // The minimum version is set before signing in. Without minimum= it is null.
        PelberiaStateManager.GetSingleton<PelberiaUserState>().VersionResponse.Set(new VersionResponse { minimumLiveVersion = Option("minimum", null) });
        SignIn();
        string name = Option("name", "Session"), password = Option("password", "");
        int max = int.Parse(Option("max", "8"));
        // file is null when no listed space has that id.
        var file = Spaces().Find(s => s.id == args[1]);
        switch (args[0]) {
            case "space":
                Session.CallbackHandler.StartExistingContentSpaceSession(file, name, password, max, args.Contains("builder"), options);
                break;
            case "environment":
                Session.CallbackHandler.StartNewContentSpaceSession(new BackendFileInfo { id = args[1] },
                    name, password, max, args.Contains("quickar"), args.Contains("builder"), options);
                break;
            case "meeting":
                Manager.StartNewPelberiaMeeting(file, new PelberiaMeeting { id = args[2], spaceId = args[1], title = args[3] });
                break;
            case "join":
                var lobby = new Hashtable();
                // For join, the remaining options become the room's properties before the Host
                // opens it.
                options.ToList().ForEach(p => lobby[p.Key] = p.Value);
                PhotonHost.OpenRoom(args[1], max, lobby, "Host");
                Session.CallbackHandler.JoinLiveContentSpaceSession(args[1], max, 1, true, password, options, () => Console.WriteLine("launch failed"));
                break;
        }
        // One second of frames with popups printed, then the room and session state.
        RunWatching(() => false, 1);
        PrintRoom();
        Console.WriteLine($"session \"{Session.JoinedSessionName.Value}\", in {Session.UserInSessionState.Value}, launcher {Session.QuickLauncherSpaceState.Value}, jump {Manager.JumpState}");
        Console.WriteLine($"nickname \"{Manager.GetUserNickname()}\", saved \"{PlayerPrefs.GetString("Prefs_Username_k10bg091j2b")}\"");
    }

    /// <summary>From a room of the first space listed, with Alice, a jump (Alice's when remote).</summary>
    static void Jump(string[] args) {
        // TimedWriter takes over Console output for the rest of the run.
        Console.SetOut(new TimedWriter());
        UnityHost.LoadComponent<JumpMenuPopups>("Jump Menu Popups");
        Manager.OnJumpStateChanged += (state, old) => Console.WriteLine($"jump state {old} -> {state}");
        Manager.OnJumpRejected += reason => Console.WriteLine("jump rejected: " + reason);
        Manager.OnJumpFailed += file => Console.WriteLine("jump failed, file " + (file?.id ?? "null"));
        var spaces = Spaces();
        var target = spaces.Find(s => s.id == args[1]) ?? new BackendFileInfo { id = args[1] };
        SignIn();
        // The first jump is asked before signing in and before any room exists. Its outcome prints
        // through the events above.
        Manager.JumpToNewContentSpace(target);
        // Everyone starts in a room of the first listed space, whatever the target is.
        Session.CallbackHandler.StartExistingContentSpaceSession(spaces[0], "Team", "pw", 6, false, null);
        UnityHost.Run(0.1f);
        var alice = PhotonHost.AddPlayer("Alice");
        PlayerAudio.SetIsVoiceEnabled(args.Contains("voice=on"));
        PrintRoom();
        if (args.Contains("remote")) {
            var prefix = PhotonNetwork.CurrentRoom.Name.Split('_')[0];
            // The room name's part before the first '_' gets "_S_" and the target id appended. A
            // room "abc_S_1" and target 42 give "abc_S_42", sent as Alice's RPC.
            PhotonHost.Rpc(alice, Manager.GetComponent<PhotonView>(), "RpcPrepareToJumpToRoom", prefix + "_S_" + target.id);
        }
        else {
            Manager.JumpToNewContentSpace(target);
        }
        // Waits up to 1 s for the jump to start, and "again" then asks once more while it runs.
        RunWatching(() => Manager.IsJumping, 1);
        if (args.Contains("again")) {
            Manager.JumpToNewContentSpace(target);
        }
        // Ends when the jump is over and no popups remain, or after 12 s.
        RunWatching(() => !Manager.IsJumping && _popups == "", 12);
        PrintRoom();
    }
}
