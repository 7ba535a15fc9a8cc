// Stand-in for Agora's IRtcEngineEventHandler: the engine's callbacks, each empty until overridden.
namespace Agora.Rtc {
    public class IRtcEngineEventHandler {
        public virtual void OnConnectionLost(RtcConnection connection) { }
        public virtual void OnConnectionBanned(RtcConnection connection) { }
        public virtual void OnError(int err, string msg) { }
        public virtual void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state,
            CONNECTION_CHANGED_REASON_TYPE reason) { }
        public virtual void OnJoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnLeaveChannel(RtcConnection connection, RtcStats stats) { }
        public virtual void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed) { }
        public virtual void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason) { }
        public virtual void OnRtcStats(RtcConnection connection, RtcStats stats) { }
        public virtual void OnLocalVideoStats(RtcConnection connection, LocalVideoStats stats) { }
        public virtual void OnRemoteVideoStats(RtcConnection connection, RemoteVideoStats stats) { }
    }
}
