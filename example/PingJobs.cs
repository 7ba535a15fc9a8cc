/*
 * Drives Photon-networked components through scripted steps and prints what they do. PingSetUp
 * builds a host object with a PhotonView and the component under test, writes its serialized
 * fields and opens room "R". PingStep handles the steps every job shares: finding or adding a
 * remote player, joining and waiting. It hands the split step back so the job can act on its own
 * keys. PhotonDebug and VideoIndicator run one frame after every step, while AttentionPing moves a
 * camera through head positions as an AttentionPingController plays.
 */
using System;
using System.Linq;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

static partial class Program {
    /// <summary>
    /// The object stays inactive while the component is added and its fields are written, so Awake
    /// and OnEnable run only at SetActive(true) and already see the serialized values. The room is
    /// opened last and is named "R", which PingStep's join step joins.
    /// </summary>
    static T PingSetUp<T>(params (string, object)[] fields) where T : MonoBehaviour {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.AddComponent<PhotonView>();
        var c = go.AddComponent<T>();
        UnityHost.Serialize(c, fields);
        go.SetActive(true);
        PhotonHost.OpenRoom("R", 0, null, "Host");
        return c;
    }

    // join, wait=<s>, or late|remote=<nick>[:<values>] (a remote player, added once).
    static string[] PingStep(string step, out Player player) {
        // Splitting on both '=' and ':' turns "remote=Bob:1-3,5" into ["remote", "Bob", "1-3,5"],
        // "wait=0.5" into ["wait", "0.5"] and "join" into ["join"].
        var w = step.Split('=', ':');
        // The player is looked up by nickname before being added, so a later step naming the same
        // nick reuses that Player. Steps other than remote and late leave it null.
        player = w[0] is "remote" or "late" ? PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == w[1]) ?? PhotonHost.AddPlayer(w[1]) : null;
        if (step == "join") {
            // One frame after connecting and joining lets the join take effect before the job
            // prints.
            PhotonNetwork.ConnectUsingSettings();
            PhotonNetwork.JoinRoom("R");
            UnityHost.Frame();
        } else if (w[0] == "wait") {
            // A wait step runs the loop for the given number of seconds.
            UnityHost.Run(F(w[1]));
        }
        // The words go back to the caller, which checks its own keys such as start, press and
        // stop.
        return w;
    }

    /// <summary>
    /// Arguments are the total message count, the interval in seconds, and then the steps.
    /// </summary>
    static void PhotonDebug(string[] args) {
        var helper = PingSetUp<PhotonDebuggingHelper>(("totalMessages", int.Parse(args[0])), ("intervalSeconds", F(args[1])));
        // Popups are children of the PopupManager, with the newest one last.
        var popups = PopupManager.Instance.transform;
        foreach (var step in args.Skip(2)) {
            var w = PingStep(step, out var player);
            if (step == "start") {
                helper.StartSendingRPC();
            } else if (w[0] == "press") {
                // "press=<label>" always acts on the most recently added popup.
                popups.GetChild(popups.childCount - 1).GetComponent<PelberiaPopup>().Press(w[1]);
            } else if (player != null) {
                foreach (var r in w[2].Split(',').Select(s => s.Split('-').Select(int.Parse).ToArray())) {
                    // With "remote=Bob:1-3,7", r is [1,3] and then [7]. Because r[^1] equals r[0]
                    // for a single index, Range gives 1, 2, 3 and then just 7. Each number goes
                    // out as RPC_StressMessage from Bob, carrying Bob's actor number.
                    Enumerable.Range(r[0], r[^1] - r[0] + 1).ToList().ForEach(i => PhotonHost.Rpc(player, helper.photonView, "RPC_StressMessage", player.ActorNumber, i));
                }
            }
            // The frame runs before printing, so the popup list reflects this step.
            UnityHost.Frame();
            Console.WriteLine($"t={Time.time:F2} {step}: popups [{string.Join("; ", popups.GetComponentsInChildren<PelberiaPopup>())}]");
        }
    }

    static void VideoIndicator(string[] args) {
        // No fields are serialized. The two events print whatever the synchronizer reports.
        var sync = PingSetUp<AvatarVideoChatSynchronizer>();
        sync.OnSetIndicatorActive += on => Console.WriteLine("indicator " + (on ? "on" : "off"));
        sync.OnSetColor += (r, g, b) => Console.WriteLine($"colour {r:F3},{g:F3},{b:F3}");
        foreach (var step in args) {
            var w = PingStep(step, out var player);
            if (step == "start") {
                // The local actor number and the colour MultiplayerColorManager hands out are
                // printed before the start is sent.
                Console.WriteLine($"actor {PhotonNetwork.LocalPlayer.ActorNumber} colour {MultiplayerColorManager.Instance.GetUniqueColor()}");
                sync.SendOnVideoChatStarted();
            } else if (step == "stop") {
                sync.SendOnVideoChatStopped();
            } else if (w[0] == "remote") {
                bool hide = w[2] == "hide";
                PhotonHost.Rpc(player, sync.photonView, hide ? "RPCHideIndicator" : "RPCSetIndicatorColor",
                    hide ? new object[0] : w[2].Split(',').Select(F).Cast<object>().ToArray());
            }
            UnityHost.Frame();
        }
    }

    static void AttentionPing(string[] args) {
        // Heads separated by '/' become nullable vectors so that a null can mark the final
        // stretch. The camera starts at the first head.
        var heads = args[0].Split('/').Select(h => (Vector3?)V(h)).ToArray();
        // The clip length defaults to 2 seconds when the third argument is missing.
        float clip = F(args.ElementAtOrDefault(2) ?? "2");
        string remote = Option(args, "remote");
        var camera = MainCamera(V(args[0].Split('/')[0]));
        if (args.ElementAtOrDefault(1) is string y && y != "none") {
            var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("TeleportSurface") };
            // The box is 1 unit high and centred half a unit below y, so its top lies at y. For
            // example, y=0 puts the centre at -0.5 and the top at 0.
            floor.transform.position = new Vector3(0, F(y) - 0.5f, 0);
            floor.AddComponent<BoxCollider>().size = new Vector3(100, 1, 100);
        }
        var animator = UnityHost.LoadComponent<Animator>("AttentionPing");
        // The animator's ClipLength becomes the clip value, the same value that sets the waits
        // below.
        animator.ClipLength = clip;
        var go = animator.gameObject;
        var ping = go.AddComponent<AttentionPingController>();
        // The beacon child is assigned before the behaviour starts, and the loop below watches it.
        var beacon = ping.attentionBeaconChild = new GameObject("Beacon");
        beacon.transform.SetParent(go.transform, false);
        // Without remote=, the local behaviour runs and prints its callback. With remote=, the
        // object is only placed at the given beacon position.
        if (remote == null) {
            ping.RunLocalBehaviour(g => Console.WriteLine($"t={Time.time:F2} callback: {g.name}"));
        } else {
            go.transform.position = V(remote);
        }
        // Each head held for a share of the clip, then to the end.
        foreach (var head in heads.Append(null)) {
            // For the appended null entry the camera stays at the last head.
            camera.position = head ?? camera.position;
            // With two heads and a 2-second clip, each head waits at most 2/2*0.9 = 0.9 s and the
            // final entry at most 2 s. Any wait ends early once the beacon turns inactive.
            UnityHost.RunUntil(() => !beacon.activeSelf, head == null ? clip : clip / heads.Length * 0.9f);
            Console.WriteLine($"t={Time.time:F2} head {camera.position}: at {go.transform.position} yaw {go.transform.rotation.eulerAngles.y:F1} child {OnOff(beacon)}");
        }
    }
}
