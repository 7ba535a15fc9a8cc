/*
 * Carries one channel request between players: who sent it, who it targets, which domain and
 * channel, whether to connect or disconnect, and the media options the receiver should use.
 * AgoraConnectionManager serializes it to compressed JSON for the multiplayer state and decodes it
 * again on arrival, routing it by SyncOptions and ChannelDomain.
 */
using Photon.Pun;

namespace Modules.StreamingConnectionManager
{
    [System.Serializable]
    public class AgoraConnectionPackage
    {
        public AgoraConnectionPackage()
        {
        }
        
        /// <summary>
        /// Sender id and nickname come from the local Photon player at construction, so a package
        /// names the client that built it. ChannelName and the media flags keep their defaults
        /// until the caller sets them.
        /// </summary>
        public AgoraConnectionPackage(AgoraSyncOptions syncOptions, 
            string playerId, 
            string channelDomain, 
            AgoraConnectionAction connectionAction)
        {
            SyncOptions = syncOptions;
            PlayerId = playerId;
            ChannelDomain = channelDomain;
            ConnectionAction = connectionAction;
            SendingPlayerId = PhotonNetwork.LocalPlayer.ActorNumber.ToString();
            SendingPlayerNickname = PhotonNetwork.LocalPlayer.NickName;
        }
        
        public AgoraSyncOptions SyncOptions { get; set; }
        
        /// <summary>
        /// Compared with the receiver's actor number as a string, but only when SyncOptions is
        /// Specific.
        /// </summary>
        public string PlayerId { get; set; }
        
        /// <summary>
        /// Matched against each registered notifiable's GetDomain to choose who receives the
        /// package.
        /// </summary>
        public string ChannelDomain { get; set; }
        
        public string ChannelName { get; set; }
        
        public AgoraConnectionAction ConnectionAction { get; set; }

        public string SendingPlayerId { get; set; }
        
        public string SendingPlayerNickname { get; set; }
        
        /// <summary>
        /// Set by RequestNewConnection to Source when the receiver is to join as audience, and to
        /// Destination otherwise.
        /// </summary>
        public AgoraClientRole ClientRole { get; set; }
        
        public bool PublishCamera { get; set; }
        
        /// <summary>
        /// Holds the remote options' custom video track id, cast to int.
        /// </summary>
        public int CustomVideoTrackId { get; set; }
        
        public bool PublishCustomVideoTrack { get; set; }
        
        public bool PublishMicrophoneTrack { get; set; }
        
        public bool AutoSubscribeToVideo { get; set; }
        
        /// <summary>
        /// Gives a multi-line summary of every field, meant for logs.
        /// </summary>
        public override string ToString()
        {
            return $"General Agora Connection Package Info: \n" +
                   $"This package was sent by {SendingPlayerId}. \n" +
                   $"Package intended for {SyncOptions.ToString()}. \n" +
                   $"If SyncOptions == Specific, Package is sent to {PlayerId}. \n" +
                   $"Channel Domain is {ChannelDomain}. \n" +
                   $"Channel Name is {ChannelName}. \n" +
                   $"The Connection Action is '{ConnectionAction.ToString()}'. \n" +
                   $"--------------------- \nRelevant Channel Options: \n" +
                   $"Client Role: {ClientRole.ToString()}. \n" +
                   $"PublishCamera: {PublishCamera.ToString()}. \n" +
                   $"CustomVideoTrackID: {CustomVideoTrackId.ToString()}. \n" +
                   $"PublishCustomVideoTrack: {PublishCustomVideoTrack.ToString()}. \n" +
                   $"PublishMicrophoneTrack: {PublishMicrophoneTrack.ToString()}. \n" +
                   $"AutoSubscribeToVideo: {AutoSubscribeToVideo.ToString()}.";
        }
    }
}
