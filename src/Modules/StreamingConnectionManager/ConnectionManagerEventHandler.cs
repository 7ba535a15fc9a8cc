/*
 * Receives callbacks from the Agora engine; InitializeAgoraEngine attaches a new instance to each
 * engine it creates. Only connection-state changes do work here. Each one is written into the
 * manager's static per-channel map, which raises OnChannelStateChanged and can end the manager's
 * join watcher. The change is then logged at a level that matches its severity and reported as an
 * analytics event. The remaining overrides pass straight to the base handler, while the statistics
 * callbacks have empty bodies.
 */
using Agora.Rtc;
using BelvoTo.InternalBackend.Analytics;

namespace Modules.StreamingConnectionManager
{
    internal class ConnectionManagerEventHandler : IRtcEngineEventHandler
    {
        private AgoraConnectionManager _connectionManager;
        
        public ConnectionManagerEventHandler(AgoraConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }
        
        public override void OnConnectionLost(RtcConnection connection)
        {
            base.OnConnectionLost(connection);
        }

        public override void OnConnectionBanned(RtcConnection connection)
        {
            base.OnConnectionBanned(connection);
        }

        public override void OnError(int err, string msg)
        {
            base.OnError(err, msg);
        }

        /// <summary>
        /// The state is stored before logging, so the manager's wait in UpdateConnectionFailedState
        /// sees it. Connected ends that wait as a success. Failed ends it early, and the manager
        /// then keeps Failed. Reconnecting and Failed log the engine's reason, and the analytics
        /// event records state and reason but not the channel name.
        /// </summary>
        public override void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason)
        {
            base.OnConnectionStateChanged(connection, state, reason);
            AgoraConnectionManager.SetChannelConnectionState(connection.channelId, state);
            switch (state)
            {
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED:
                    UnityEngine.Debug.Log($"[Agora] DISCONNECTED FROM AGORA CHANNEL WITH NAME {connection.channelId}");
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTING:
                    UnityEngine.Debug.Log($"[Agora] CONNECTING TO AGORA CHANNEL WITH NAME {connection.channelId}");
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED:
                    UnityEngine.Debug.Log($"[Agora] CONNECTED TO AGORA CHANNEL WITH NAME {connection.channelId}");
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_RECONNECTING:
                    UnityEngine.Debug.LogWarning($"[Agora] TRYING TO RECONNECT TO AGORA CHANNEL: {reason}");
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED:
                    UnityEngine.Debug.LogError($"[Agora] FAILED TO CONNECT TO AGORA CHANNEL: {reason}");
                    break;
            }
            
            var eventName = "Agora connection state changed";
            var additionalEventValues = new System.Collections.Generic.Dictionary<string, object>();
            additionalEventValues.Add("State", state.ToString());
            additionalEventValues.Add("Reason", reason.ToString());
            new CustomAnalyticsEvent(eventName, additionalEventValues);
        }

        public override void OnJoinChannelSuccess(RtcConnection connection, int elapsed)
        {
            base.OnJoinChannelSuccess(connection, elapsed);
        }

        public override void OnLeaveChannel(RtcConnection connection, RtcStats stats)
        {
            base.OnLeaveChannel(connection, stats);
        }

        public override void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed)
        {
            base.OnUserJoined(connection, remoteUid, elapsed);
        }

        public override void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason)
        {
            base.OnUserOffline(connection, remoteUid, reason);
        }

        /// <summary>
        /// These three statistics callbacks are overridden with empty bodies and do not call the
        /// base handler, so their data is dropped here.
        /// </summary>
        public override void OnRtcStats(RtcConnection connection, RtcStats stats)
        {
            
        }

        public override void OnLocalVideoStats(RtcConnection connection, LocalVideoStats stats)
        {
        }

        public override void OnRemoteVideoStats(RtcConnection connection, RemoteVideoStats stats)
        {
        }
    }
}
