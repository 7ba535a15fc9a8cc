/*
 * Checks networked transform sync and ownership cleanup inside an active content space. NsRoom
 * creates and poses the space, optionally lets Host open the room first so the local client is not
 * master, and joins; NsPose parses "x,y,z@yaw" and NsShow prints values compactly. TransformSync
 * sends poses as owner or feeds serialized poses as a remote owner; OrphanCleanup follows an
 * auto-cleanup view through ownership changes and departures; SpaceConverters sends a head pose
 * out and replays it as another player's after the space moves.
 */
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer.PlayerHandling;
using Pelberia.Common.Multiplayer;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

static partial class Program {
    // The active space; my room, or Host's.
    static Transform NsRoom(string at, string yaw, bool remoteMaster) {
        var space = new GameObject("Space").AddComponent<ContentSpace>();
        (space.transform.position, space.transform.rotation) = NsPose(at + "@" + yaw);
        // The space is activated before the room is joined.
        ContentSpaceManager.Instance.ActivateContentSpace(space);
        if (remoteMaster) {
            PhotonHost.OpenRoom("Sync", 0, null, "Host");
        }
        PhotonNetwork.ConnectUsingSettings();
        PhotonNetwork.JoinOrCreateRoom("Sync", new RoomOptions(), null);
        UnityHost.Run(0.1f);
        return space.transform;
    }

    /// <summary>
    /// Rotations show only yaw, the only angle NsPose produces.
    /// </summary>
    static string NsShow(object v) => v switch {
        Vector3 p => p.ToString("F2"),
        Quaternion q => "yaw " + q.eulerAngles.y.ToString("F0"),
        _ => v.ToString()
    };

    static (Vector3, Quaternion) NsPose(string s) {
        // Appending "@0" defaults yaw to 0: "1,2,3" gives yaw 0, and in "1,2,3@90" the extra "0"
        // is ignored.
        var p = (s + "@0").Split('@');
        return (V(p[0]), Quaternion.Euler(0, F(p[1]), 0));
    }

    static void TransformSync(string[] args) {
        // args[0] picks owner or remote side; args[1] and args[2] are the space position and yaw.
        bool owner = args[0] == "owner";
        var holder = Option(args, "holder");
        NsRoom(args[1], args[2], !owner);
        var go = new GameObject("Viewer");
        // The object stays inactive while components are added and fields set, so Unity runs their
        // Awake only at SetActive(true), with the configuration in place.
        go.SetActive(false);
        go.transform.SetParent(args.Contains("nested") ? UnityHost.LoadComponent<CommonViewerRoot>("Outer").transform : null);
        go.AddComponent<CommonViewerRoot>().IsEnvironmentViewer = args.Contains("environment");
        var sync = go.AddComponent<PhotonTransformController>();
        UnityHost.Serialize(sync, ("_disableNetworkIfViewerIsChild", true),
            ("_holderClientID", new PhotonTransformViewHolderClientIDModel { SynchronizeEnabled = holder != null }));
        go.SetActive(true);
        var view = go.GetComponent<PhotonView>();
        if (!owner) {
            // On the remote side Ann owns the view, so poses arrive from her.
            PhotonHost.SetOwner(PhotonHost.AddPlayer("Ann"), view);
        } else if (holder != null) {
            sync.HolderClientIDControl.SetHolderClientID(int.Parse(holder));
        }
        UnityHost.Frame();
        foreach (var step in args.Skip(3).Where(a => a.Contains(',') || a == "unnest")) {
            Console.Write(step + ": ");
            if (step == "unnest") {
                go.transform.SetParent(null, true);
            } else if (owner) {
                (go.transform.position, go.transform.rotation) = NsPose(step);
                UnityHost.Run(0.1f);
                Console.Write("sent " + string.Join(" ", PhotonHost.Serialized(view).Select(NsShow)));
            } else {
                var (pos, rot) = NsPose(step);
                // The stream is flag, position, rotation, holder; without a holder only the first
                // three go, matching the sync setting, so holder=4 sends [true, pos, rot, 4].
                var p = new object[] { true, pos, rot, int.Parse(holder ?? "0") };
                PhotonHost.Serialize(view.Owner, view, holder == null ? p[..3] : p);
                // Seven frames with positions printed on frames 1, 4 and 7 show how the received
                // pose is approached.
                for (int f = 1; f <= 7; f++) {
                    UnityHost.Frame();
                    Console.Write(f % 3 == 1 ? $"f{f} {NsShow(go.transform.position)} " : "");
                }
                Console.Write($"{NsShow(go.transform.rotation)} holder {sync.HolderClientIDControl.GetHolderClientID()}");
            }
            Console.WriteLine();
        }
    }

    static void OrphanCleanup(string[] args) {
        NsRoom("0,0,0", "0", args.Contains("remote-master"));
        var view = UnityHost.LoadComponent<AutoCleanupPhotonView>("Shared").GetComponent<PhotonView>();
        foreach (var step in args.Where(a => a.Contains('='))) {
            // Steps look like own=Ann or leave=Ann, where a leading 'l' marks a leave and "me" is
            // the local client.
            var nick = step.Split('=')[1];
            var player = nick == "me" ? null : PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == nick) ?? PhotonHost.AddPlayer(nick);
            (step[0] == 'l' ? () => PhotonHost.RemovePlayer(player) : nick == "me" ? view.RequestOwnership : (Action)(() => PhotonHost.SetOwner(player, view)))();
            UnityHost.Run(0.1f);
            // The view's bool conversion is false once it is destroyed.
            Console.WriteLine($"{step}: {(view ? $"owner actor {view.OwnerActorNr}" : "destroyed")}, master {PhotonNetwork.MasterClient.NickName ?? "me"}");
        }
    }

    static void SpaceConverters(string[] args) {
        // Player prefabs are registered before joining so players get networked objects.
        PlayerPrefabs();
        var space = NsRoom(args[0], args[1], false);
        var annPlayer = PhotonHost.AddPlayer("Ann");
        UnityHost.Run(0.1f);
        var ann = PlayerObject(annPlayer);
        var me = PlayerObject(PhotonNetwork.LocalPlayer);
        // The headset's tracking puts the local head at the pose; its networked player sends it.
        (me.transform.position, me.transform.rotation) = NsPose(args[2]);
        UnityHost.Run(0.1f);
        // The first two serialized values are head position and rotation.
        var sent = PhotonHost.Serialized(me.GetComponent<PhotonView>());
        Console.WriteLine($"to network: head {NsShow(sent[0])} {NsShow(sent[1])}");
        // The space moves 1 along x after the pose was sent.
        space.position += Vector3.right;
        // Ann sends the same pose in the space, which has moved here.
        PhotonHost.Serialize(annPlayer, ann.GetComponent<PhotonView>(), sent);
        UnityHost.Run(0.1f);
        Console.WriteLine($"space at {NsShow(space.position)}, Ann back: head {NsShow(ann.transform.position)} {NsShow(ann.transform.rotation)}");
    }
}
