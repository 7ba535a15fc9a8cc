/*
 * Drives Agora channel connections and the browser streaming engine through steps and prints the
 * channel state after each one. The join step creates Bob, a remote Photon player, and the request
 * and package steps use his actor number, so they need a join before them. Every step runs the
 * loop for 0.1 s, or the wait time, before printing the joined channels, the browser's channel and
 * role, the encoder settings for that channel and the custom video tracks AgoraHost records.
 */
using System;
using System.Linq;
using Agora.Rtc;
using BelvoTo.Common.Multiplayer;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Modules.StreamingConnectionManager;
using Newtonsoft.Json;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

static partial class Program {
    /// <summary>A feature of the program that takes its domain's packages; here it prints them.</summary>
    sealed class PrintingNotifiable : IAgoraConnectionNotifiable {
        /// <summary>
        /// Registered under "Chat", so a package's domain must be "Chat" to reach it.
        /// </summary>
        public string GetDomain() => "Chat";

        /// <summary>
        /// Indents multi-line package text under the "Chat got:" line.
        /// </summary>
        public void Notify(AgoraConnectionPackage connectionPackage) => Console.WriteLine("  Chat got: " + connectionPackage.ToString().Replace("\n", "\n    "));
    }

    static ChannelMediaOptions Options(CLIENT_ROLE_TYPE role) {
        var options = new ChannelMediaOptions();
        options.clientRoleType.SetValue(role);
        // Only a broadcaster publishes its camera track. Both roles subscribe to video
        // automatically.
        options.publishCameraTrack.SetValue(role == CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);
        options.autoSubscribeVideo.SetValue(true);
        return options;
    }

    /// <summary>Steps: appid=<id>, engine (first use), join (a room with Bob), offline (the user's connection drops),
    /// connect=<channel>, request=<Everyone|Specific>:<domain> (a peer channel with Bob), package=<sync>:<actor>:<domain>:<action>:<channel>
    /// (Bob's package), leave=<channel>, unreachable, failleaves, pause, resume, wait=<s>, browser=<Active|Viewer>,
    /// frame=<w>x<h> (a browser frame pushed), browser-leave.</summary>
    static void Streaming(string[] args) {
        var manager = AgoraConnectionManager.Instance;
        var browser = Object.FindObjectOfType<AgoraStreamingEngine>();
        // The notifiable is registered before any step, so packages sent later can reach it.
        manager.RegisterNotifiable(new PrintingNotifiable());
        AgoraConnectionManager.OnChannelStateChanged += (channel, state) => Console.WriteLine($"  t={Time.time:F2} channel {channel}: {state}");
        Photon.Realtime.Player bob = null;
        foreach (var step in args) {
            // The key is the text before the first '=' and the value the text after it. "wait=0.5"
            // gives wait and 0.5, while "pause" gives pause for both.
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            var parts = value.Split(':');
            switch (key) {
                case "appid": UnityHost.Serialize(manager, ("_agoraAppId", value)); break;
                case "engine": Console.WriteLine($"  engine {(manager.GetActiveRtcEngine() == null ? "none" : "created")}"); break;
                case "join":
                    MpLogIn();
                    PhotonHost.OpenRoom("Room", 8, null, "Host");
                    PhotonNetwork.JoinRoom("Room");
                    UnityHost.Run(0.2f);
                    bob = PhotonHost.AddPlayer("Bob");
                    break;
                case "offline": PelberiaStateManager.GetSingleton<PelberiaUserState>().ConnectionState.Set(PelberiaUserState.NetworkState.Offline); break;
                case "connect": Console.WriteLine($"  joined {manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), value)}"); break;
                case "request":
                    // The request offers Bob's actor number as a string, with broadcaster options
                    // first and audience options second.
                    var (ok, channel) = manager.RequestNewConnection(Enum.Parse<AgoraSyncOptions>(parts[0]), bob.ActorNumber.ToString(), parts[1],
                        Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE));
                    Console.WriteLine($"  requested {ok} {channel}");
                    break;
                case "package":
                    var package = new AgoraConnectionPackage(Enum.Parse<AgoraSyncOptions>(parts[0]), parts[1], parts[2], Enum.Parse<AgoraConnectionAction>(parts[3])) {
                        ChannelName = parts[4], SendingPlayerId = bob.ActorNumber.ToString(), SendingPlayerNickname = bob.NickName, AutoSubscribeToVideo = true
                    };
                    // The package is serialized to JSON with type names and nulls kept,
                    // compressed, and delivered as an RPC from Bob.
                    PhotonHost.Rpc(bob, StateView, "RpcAgoraConnectionUpdated",
                        CompressionUtil.Compress(JsonHelper.ToJson(package, false, TypeNameHandling.Auto, NullValueHandling.Include)));
                    break;
                case "leave": Console.WriteLine($"  left {manager.RequestLeaveChannelWithChannelId(value)}"); break;
                case "unreachable": AgoraHost.Reachable = false; break;
                case "failleaves": AgoraHost.FailLeaves = true; break;
                case "pause": UnityHost.Pause(true); break;
                case "resume": UnityHost.Pause(false); break;
                case "browser": browser.JoinChannelAsRole(Enum.Parse<WebBrowserViewer.WebBrowserRole>(value)); break;
                case "frame":
                    var size = value.Split('x').Select(int.Parse).ToArray();
                    // Four zero bytes per pixel: 640x360 pushes 921600 bytes.
                    browser.StreamPixelBuffer(new byte[size[0] * size[1] * 4], size[0], size[1]);
                    var frame = AgoraHost.LastFrame;
                    Console.WriteLine(frame == null ? "  no frame pushed" : $"  pushed frames {AgoraHost.PushedFrames}, last {frame.stride}x{frame.height} {frame.format} rotation {frame.rotation}");
                    break;
                case "browser-leave": browser.LeaveChannel(); break;
            }
            // wait has no case of its own and only changes how long this run lasts.
            UnityHost.Run(key == "wait" ? F(value) : 0.1f);
            // The encoder is looked up by the browser's channel name, using "" when it has none.
            var encoder = AgoraHost.EncoderConfiguration(browser.GetChannelName() ?? "");
            Console.WriteLine($"t={Time.time:F2} {step}: channels [{string.Join(", ", AgoraHost.Joined)}], browser channel \"{browser.GetChannelName()}\" role \"{browser.GetRole()}\""
                + (encoder == null ? "" : $", encoder {encoder.dimensions.width}x{encoder.dimensions.height} {encoder.frameRate} fps {encoder.bitrate} kbps")
                + $", tracks [{string.Join(", ", AgoraHost.CustomVideoTracks)}]");
        }
    }
}
