/*
 * Drives the Photon debug helper, the avatar video-chat indicator and the attention ping through a
 * simulated Photon host and Unity frame loop, then checks popups, the shared log and object state.
 * Tests build components through View or Ping, call Join when they need a room, and move time
 * forward with UnityHost.Run or Frame so that timers and RPCs fire. Log keeps growing for the
 * whole test, so each count splits it on a marker text and subtracts one.
 */
using System.Linq;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class PingTests : Scene {
        public PingTests() {
            // xUnit creates a new instance for every test, so each test starts from its own
            // StartApp.
            StartApp();
        }

        /// <summary>
        /// The component is added to an inactive object and its serialized fields are set before
        /// activation, because Unity runs Awake and OnEnable only when the object activates. The
        /// PhotonView is added first so it already exists by then.
        /// </summary>
        static T View<T>(params (string, object)[] fields) where T : MonoBehaviour {
            var go = new GameObject("View");
            go.SetActive(false);
            go.AddComponent<PhotonView>();
            var c = go.AddComponent<T>();
            UnityHost.Serialize(c, fields);
            go.SetActive(true);
            return c;
        }

        /// <summary>
        /// Room R is opened with the host as its first player before this client connects and
        /// joins, so the local player is actor 2. The frame lets the join callbacks run.
        /// </summary>
        static void Join() {
            PhotonHost.OpenRoom("R", 0, null, "Host");
            PhotonNetwork.ConnectUsingSettings();
            PhotonNetwork.JoinRoom("R");
            UnityHost.Frame();
        }

        /// <summary>
        /// Returns the last popup under the PopupManager, or null when there is none. The offline
        /// test relies on the null.
        /// </summary>
        static PelberiaPopup Popup() => PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().LastOrDefault();

        // The host's (actor 1) stress RPCs.
        static void Stress(PhotonDebuggingHelper helper, params int[] indexes) {
            foreach (int i in indexes) {
                // Indexes can be given with gaps or out of order, which is how the tests make
                // messages go missing.
                PhotonHost.Rpc(PhotonNetwork.MasterClient, helper.photonView, "RPC_StressMessage", 1, i);
            }
            UnityHost.Frame();
        }

        [Fact]
        public void PhotonDebug_AsksThenSendsAtTheInterval_AndReportsGaps() {
            Join();
            // With three messages at a 0.5 s interval, the 0.9 s run below covers two sends.
            var helper = View<PhotonDebuggingHelper>(("totalMessages", 3), ("intervalSeconds", 0.5f));
            helper.StartSendingRPC();
            Assert.Equal("Info \"Photon debug\": Start photon debug? [No] [Yes]", Popup().ToString());
            Popup().Press("Yes");
            UnityHost.Run(0.9f);
            Assert.Equal(2, Log.ToString().Split("RPC RPC_StressMessage to All").Length - 1);
            // Indexes 1 and 3 arrive from actor 1, so index 2 is reported missing. All three of
            // the local player's own sends are counted as received.
            Stress(helper, 1, 3);
            UnityHost.Run(0.7f);
            Assert.Matches("Player 2: 0 missing so far \\(received 3/3\\)(.|\n)*Player 1: Missing 1 so far → 2\n.*Summary complete", Log.ToString());
            // In the second run, 1.1 s more gives six sends in total, three per run, and each run
            // logs its own FINAL line.
            helper.StartSendingRPC();
            Popup().Press("Yes");
            UnityHost.Run(1.1f);
            Assert.Equal((6, 2), (Log.ToString().Split("RPC RPC_StressMessage to All").Length - 1, Log.ToString().Split("FINAL message from Player 2").Length - 1));
        }

        [Fact]
        public void PhotonDebug_WarnsOffline_OffersToStopWhileRunning_StopClearsCounts() {
            // No Join has been made, so StartSendingRPC shows an offline warning instead of the
            // Yes/No prompt, and the warning is gone after 3.1 s.
            var helper = View<PhotonDebuggingHelper>(("totalMessages", 3), ("intervalSeconds", 10f));
            helper.StartSendingRPC();
            Assert.Equal("Warning: Photon not connected. Cannot start Photon debugging", Popup().ToString());
            UnityHost.Run(3.1f);
            Assert.Null(Popup());

            Join();
            helper.StartSendingRPC();
            Popup().Press("Yes");
            Stress(helper, 1, 2);
            // Asking again while a run is going offers to cancel it, and Yes stops the run.
            helper.StartSendingRPC();
            Assert.StartsWith("Info \"Photon debug running\": Do you want to cancel", Popup().ToString());
            Popup().Press("Yes");
            // Only index 3 arrives after the stop cleared the counts, so indexes 1 and 2 are both
            // reported missing.
            Stress(helper, 3);
            Assert.Contains("Player 1: Missing 2 so far → 1, 2", Log.ToString());
            // With a 10 s interval only the first send happened before the stop, and 11 more
            // seconds add none.
            UnityHost.Run(11);
            Assert.Single(Log.ToString().Split("RPC RPC_StressMessage to All").Skip(1));
        }

        [Fact]
        public void VideoIndicator_ShownLocally_ColourBufferedForLateJoiners_RemoteRpcsApplied() {
            Join();
            var sync = View<AvatarVideoChatSynchronizer>();
            string events = "";
            sync.OnSetIndicatorActive += on => events += on ? " on" : " off";
            sync.OnSetColor += (r, g, b) => events += $" {r},{g},{b}";
            // Starting locally raises only the indicator event. The colour is logged as a buffered
            // RPC rather than raised here.
            sync.SendOnVideoChatStarted();
            Assert.Equal((" on", "RGBA(0.688, 1.000, 0.250, 1.000)"), (events, MultiplayerColorManager.Instance.GetUniqueColor().ToString())); // actor 2: hue 1.236 wrapped
            var late = PhotonHost.AddPlayer("Late");
            Assert.Contains($"Buffered RPC RPCSetIndicatorColor of view {sync.photonView.ViewID} to Late", Log.ToString());
            // A remote colour RPC raises the indicator again and then passes its three floats to
            // OnSetColor.
            PhotonHost.Rpc(late, sync.photonView, "RPCSetIndicatorColor", 0.5f, 0.25f, 1f);
            UnityHost.Frame();
            Assert.Equal(" on on 0.5,0.25,1", events);
            PhotonHost.Rpc(late, sync.photonView, "RPCHideIndicator");
            // A remote hide and a local stop each raise an off event. The stop is buffered, so
            // players who join later receive RPCHideIndicator.
            sync.SendOnVideoChatStopped();
            UnityHost.Frame();
            Assert.EndsWith("1 off off", events);
            PhotonHost.AddPlayer("Later");
            Assert.Contains($"Buffered RPC RPCHideIndicator of view {sync.photonView.ViewID} to Later", Log.ToString());
        }

        /// <summary>
        /// The clip length set on the Animator decides when the ping ends, as the tests see the
        /// beacon hidden once that time has passed.
        /// </summary>
        static (AttentionPingController, GameObject) Ping(float clip) {
            var animator = UnityHost.LoadComponent<Animator>("Ping");
            animator.ClipLength = clip;
            var ping = animator.gameObject.AddComponent<AttentionPingController>();
            ping.attentionBeaconChild = new GameObject("Beacon");
            return (ping, ping.attentionBeaconChild);
        }

        /// <summary>
        /// The box's centre is half a unit below top, so its upper face sits exactly at top. The
        /// object's name is also its layer.
        /// </summary>
        static void Box(float top, string layer) {
            var go = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = new Vector3(0, top - 0.5f, 0);
            go.AddComponent<BoxCollider>().size = new Vector3(50, 1, 50);
        }

        [Fact]
        public void AttentionPing_OwnerFollowsTheHeadOnTheFloor_CallsBackOnce_HidesTheChild() {
            var head = MainCamera(new Vector3(1, 1.7f, 2));
            Box(0.3f, "TeleportSurface");
            Box(1, "Default");
            var (ping, beacon) = Ping(1);
            int calls = 0;
            // The callback adds 1 only for the ping's own object and 100 for anything else, so a
            // final count of 1 means exactly one call with that object.
            ping.RunLocalBehaviour(go => calls += go == ping.gameObject ? 1 : 100);
            UnityHost.Run(0.5f);
            // The head moves while the ping runs. The ping follows to its x and z on the
            // TeleportSurface top at 0.3 and ignores the Default box above it.
            head.position = new Vector3(-2, 1.5f, 4);
            UnityHost.Run(0.3f);
            Near(new Vector3(-2, 0.3f, 4), ping.transform.position);
            Assert.True(beacon.activeSelf);
            // 1.3 s have now passed, more than the 1 s clip.
            UnityHost.Run(0.5f);
            Assert.Equal(1, calls);
            Assert.False(beacon.activeSelf);
        }

        [Fact]
        public void AttentionPing_FloorFurtherThan10Units_FallsBackToMinus1_5() {
            MainCamera(new Vector3(0, 1.7f, 0));
            // The floor top at -8.4 is 10.1 below the head at 1.7, so the ping falls back to a
            // height of -1.5.
            Box(-8.4f, "TeleportSurface");
            var (ping, _) = Ping(1);
            ping.RunLocalBehaviour(null);
            UnityHost.Frame();
            Near(new Vector3(0, -1.5f, 0), ping.transform.position);
        }

        [Fact]
        public void AttentionPing_OthersSeeItFacingThemYawOnly_AndHideTheChildAtTheEnd() {
            MainCamera(new Vector3(3, 5, -4));
            var (ping, beacon) = Ping(0.5f);
            UnityHost.Frame();
            // Without RunLocalBehaviour the ping behaves as another player's. (-0.6, 0, 0.8) is
            // (-3, 0, 4)/5: the camera's horizontal offset reversed, with its height of 5 left
            // out.
            Near(new Vector3(-0.6f, 0, 0.8f), ping.transform.forward);
            Assert.True(beacon.activeSelf);
            UnityHost.Run(0.5f);
            Assert.False(beacon.activeSelf);
        }
    }
}
