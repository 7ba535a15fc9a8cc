using Agora.Rtc;

namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// The other side of a peer channel: joins the channel a connect package names, with the options
    /// it carries, and leaves it on a disconnect package.
    /// </summary>
    public class AgoraPeerConnector : IAgoraConnectionNotifiable
    {
        public const string PeerDomain = "Peer";

        private readonly AgoraConnectionManager _connectionManager;

        public AgoraPeerConnector(AgoraConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }

        public string GetDomain()
        {
            return PeerDomain;
        }

        public void Notify(AgoraConnectionPackage connectionPackage)
        {
            if (connectionPackage.ConnectionAction == AgoraConnectionAction.Disconnect)
            {
                _connectionManager.RequestLeaveChannelWithChannelId(connectionPackage.ChannelName);
                return;
            }
            var options = new ChannelMediaOptions();
            // The sender makes the receiver the source when it asked for an audience role.
            options.clientRoleType.SetValue(connectionPackage.ClientRole == AgoraClientRole.Source
                ? CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE : CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);
            options.publishCameraTrack.SetValue(connectionPackage.PublishCamera);
            options.customVideoTrackId.SetValue((uint)connectionPackage.CustomVideoTrackId);
            options.publishMicrophoneTrack.SetValue(connectionPackage.PublishMicrophoneTrack);
            options.publishCustomVideoTrack.SetValue(connectionPackage.PublishCustomVideoTrack);
            options.autoSubscribeVideo.SetValue(connectionPackage.AutoSubscribeToVideo);
            _connectionManager.ConnectToAgoraChannelWithId(options, connectionPackage.ChannelName);
        }
    }
}
