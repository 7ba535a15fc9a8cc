/*
 * Tests the Agora connection manager and the browser streaming engine against a simulated Agora
 * host that records joined channels, media options, tracks and pushed frames. The test class
 * registers itself as a notifiable for the Chat domain, so packages routed to that domain are
 * added to _received. Start resets the hosts, sets the manager's app id through serialization and,
 * unless join is false, joins a Photon room and keeps the remote player in _bob. FromBob builds a
 * connection package as that player, serializes and compresses it as the RPC carries it, and
 * delivers it through the multiplayer state manager's view.
 */
using System.Collections.Generic;
using System.Linq;
using Agora.Rtc;
using BelvoTo.Common.Multiplayer;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Modules.StreamingConnectionManager;
using Newtonsoft.Json;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Agora.Rtc.CONNECTION_STATE_TYPE;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class StreamingTests : Scene, IAgoraConnectionNotifiable {
        /// <summary>
        /// An app id the engine initializes with, as the first test shows.
        /// </summary>
        const string AppId = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// Only packages for the Chat domain named by GetDomain reach this list.
        /// </summary>
        readonly List<AgoraConnectionPackage> _received = new List<AgoraConnectionPackage>();
        AgoraConnectionManager _manager;
        Photon.Realtime.Player _bob;

        public string GetDomain() => "Chat";
        public void Notify(AgoraConnectionPackage connectionPackage) => _received.Add(connectionPackage);

        /// <summary>
        /// Only the client role and camera publishing are set, and every other option keeps its
        /// default.
        /// </summary>
        static ChannelMediaOptions Options(CLIENT_ROLE_TYPE role) {
            var options = new ChannelMediaOptions();
            options.clientRoleType.SetValue(role);
            options.publishCameraTrack.SetValue(true);
            return options;
        }

        void Start(string appId = AppId, bool join = true) {
            UnityHost.Reset(); // the loop's context in place of xunit's
            AgoraHost.Reset();
            StartApp();
            _manager = AgoraConnectionManager.Instance;
            // The app id is in place before the first GetActiveRtcEngine call, which is where the
            // engine gets created.
            UnityHost.Serialize(_manager, ("_agoraAppId", appId));
            _manager.RegisterNotifiable(this);
            if (join) {
                Join();
            }
        }

        /// <summary>
        /// The first player JoinRoom returns becomes the sender for FromBob.
        /// </summary>
        void Join() => _bob = JoinRoom("Bob")[0];

        void FromBob(AgoraSyncOptions sync, string player, string domain, AgoraConnectionAction action, string channel) {
            // The sender id is 3. player is the target that Specific packages are addressed to.
            var package = new AgoraConnectionPackage(sync, player, domain, action) { ChannelName = channel, SendingPlayerId = "3", SendingPlayerNickname = "Bob" };
            PhotonHost.Rpc(_bob, MultiplayerStateManager.Instance.GetComponent<PhotonView>(), "RpcAgoraConnectionUpdated",
                CompressionUtil.Compress(JsonHelper.ToJson(package, false, TypeNameHandling.Auto, NullValueHandling.Include)));
            UnityHost.Run(0.1f);
        }

        [Fact]
        public void Engine_IsCreatedOnFirstUse_FailsWithABadAppId_AndIsTornDownWhenTheConnectionDrops() {
            Start("YOUR_AGORA_APP_ID", join: false);
            // With the rejected id the engine object is still returned and the failure is logged.
            // After the good id is set, asking again initializes it.
            Assert.NotNull(_manager.GetActiveRtcEngine());
            Assert.Contains("[Agora] Agora Engine initialization failed", Log.ToString());
            UnityHost.Serialize(_manager, ("_agoraAppId", AppId));
            _manager.GetActiveRtcEngine();
            Assert.Contains("[Agora] Agora Engine initialized successfully", Log.ToString());
            Join();
            Assert.True(_manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), "talk"));
            // Going offline tears the engine down, which leaves no channels joined and makes later
            // connects return false.
            GetSingleton<PelberiaUserState>().ConnectionState.Set(PelberiaUserState.NetworkState.Offline);
            Assert.Empty(AgoraHost.Joined);
            Assert.False(_manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), "again"));
        }

        [Fact]
        public void PeerChannels_AreOpenedWithAPackageForTheOther_AndPackagesReachTheirDomainAndPlayer() {
            Start();
            // A Specific request for player 3 in the peer domain joins a generated 36-character
            // channel, the only one joined, and broadcasts the package by RPC.
            var (ok, channel) = _manager.RequestNewConnection(AgoraSyncOptions.Specific, "3", AgoraPeerConnector.PeerDomain,
                Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE));
            Assert.Equal((true, 36, channel), (ok, channel.Length, string.Join(",", AgoraHost.Joined)));
            Assert.Contains("RPC RpcAgoraConnectionUpdated to All", Log.ToString());
            FromBob(AgoraSyncOptions.Specific, "2", "Chat", AgoraConnectionAction.Connect, "mine");
            FromBob(AgoraSyncOptions.Specific, "4", "Chat", AgoraConnectionAction.Connect, "theirs");
            // Only the Specific package addressed to player 2 in domain Chat reaches the
            // notifiable. The one for player 4 and the one with SyncOptions None are dropped.
            FromBob(AgoraSyncOptions.None, "2", "Chat", AgoraConnectionAction.Connect, "nobody's");
            Assert.Equal(new[] { "mine" }, _received.Select(p => p.ChannelName));
            Assert.Contains("This package was sent by 3. \nPackage intended for Specific. \nIf SyncOptions == Specific, Package is sent to 2. \nChannel Domain is Chat. \nChannel Name is mine.", _received[0].ToString());
            // The manager handles peer-domain packages itself: Connect joins the named channel and
            // Disconnect leaves it.
            FromBob(AgoraSyncOptions.Everyone, "0", AgoraPeerConnector.PeerDomain, AgoraConnectionAction.Connect, "room");
            Assert.Contains("room", AgoraHost.Joined);
            Assert.Equal(CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE, AgoraHost.MediaOptions("room").clientRoleType.GetValue()); // the audience role the requester asked for
            FromBob(AgoraSyncOptions.Everyone, "0", AgoraPeerConnector.PeerDomain, AgoraConnectionAction.Disconnect, "room");
            Assert.DoesNotContain("room", AgoraHost.Joined);
        }

        [Fact]
        public void ChannelStates_FollowTheEngine_AndAJoinUnconnectedFor5SecondsFails() {
            Start();
            var states = new List<string>();
            AgoraConnectionManager.OnChannelStateChanged += (channel, state) => states.Add(channel + " " + state);
            _manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), "up");
            UnityHost.Run(0.1f);
            Assert.Equal(CONNECTION_STATE_CONNECTED, AgoraConnectionManager.GetChannelConnectionState("up"));
            AgoraHost.Reachable = false;
            _manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), "down");
            // With the host unreachable, down is still connecting at 4.8 s and has failed by 5.2
            // s, so the 5-second limit falls between the two checks.
            UnityHost.Run(4.8f);
            Assert.Equal(CONNECTION_STATE_CONNECTING, AgoraConnectionManager.GetChannelConnectionState("down"));
            UnityHost.Run(0.4f);
            Assert.Equal(CONNECTION_STATE_FAILED, AgoraConnectionManager.GetChannelConnectionState("down"));
            // The first three events for up are connecting twice, then connected.
            Assert.Equal(new[] { "up CONNECTION_STATE_CONNECTING", "up CONNECTION_STATE_CONNECTING", "up CONNECTION_STATE_CONNECTED" }, states.Take(3));
            Assert.Contains("\"State\":\"CONNECTION_STATE_CONNECTED\",\"Reason\":\"CONNECTION_CHANGED_JOIN_SUCCESS\"}", Log.ToString());
            // A channel never requested reports disconnected.
            Assert.Equal(CONNECTION_STATE_DISCONNECTED, AgoraConnectionManager.GetChannelConnectionState("never"));
        }

        [Fact]
        public void Pausing_LeavesEveryChannel_AndResumingRejoinsThem() {
            Start();
            _manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), "a");
            _manager.ConnectToAgoraChannelWithId(Options(CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE), "b");
            // Pausing leaves every channel. Resuming rejoins them in their original order, each
            // with its original role.
            UnityHost.Pause(true);
            Assert.Empty(AgoraHost.Joined);
            UnityHost.Pause(false);
            Assert.Equal(new[] { "a", "b" }, AgoraHost.Joined);
            Assert.Equal(CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE, AgoraHost.MediaOptions("b").clientRoleType.GetValue());
        }

        [Fact]
        public void BrowserStream_PublishesACustomTrackOrWatches_PushesFrames_AndKeepsItsChannelWhenALeaveFails() {
            Start();
            var engine = Object.FindObjectOfType<AgoraStreamingEngine>();
            // The Active role joins as broadcaster on a channel whose name starts with webbrowser,
            // publishing one custom video track at width 1920.
            engine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Active);
            var channel = engine.GetChannelName();
            Assert.Equal(("CLIENT_ROLE_BROADCASTER", 1, true, 1920), (engine.GetRole(), AgoraHost.CustomVideoTracks.Count,
                AgoraHost.MediaOptions(channel).publishCustomVideoTrack.GetValue(), AgoraHost.EncoderConfiguration(channel).dimensions.width));
            Assert.StartsWith("webbrowser", channel);
            // The buffer is 16×8 pixels at 4 bytes each. The pushed frame records a stride of 16,
            // BGRA format and a rotation of 180.
            engine.StreamPixelBuffer(new byte[16 * 8 * 4], 16, 8);
            Assert.Equal((1, 16, 8, VIDEO_PIXEL_FORMAT.VIDEO_PIXEL_BGRA, 180), (AgoraHost.PushedFrames, AgoraHost.LastFrame.stride, AgoraHost.LastFrame.height,
                AgoraHost.LastFrame.format, AgoraHost.LastFrame.rotation));
            // Switching to Viewer keeps the same channel as audience and turns off the custom
            // track.
            engine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Viewer);
            Assert.Equal(("CLIENT_ROLE_AUDIENCE", false), (engine.GetRole(), AgoraHost.MediaOptions(channel).publishCustomVideoTrack.GetValue()));
            engine.LeaveChannel();
            Assert.Equal(("", ""), (engine.GetChannelName(), engine.GetRole()));
            engine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Viewer);
            // When leaving fails, the engine keeps its channel name and role.
            AgoraHost.FailLeaves = true;
            engine.LeaveChannel();
            Assert.Equal((channel, "CLIENT_ROLE_AUDIENCE"), (engine.GetChannelName(), engine.GetRole()));
        }
    }
}
