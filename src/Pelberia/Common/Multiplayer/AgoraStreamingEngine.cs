/*
 * Streams raw BGRA frames into a channel of the Agora real-time engine and joins viewers to the
 * same channel. JoinChannelAsRole gets the engine from the shared AgoraConnectionManager, leaves
 * any earlier channel and sets the encoder for this player's connection. It then joins either as
 * broadcaster, publishing a custom video track, or as audience, subscribing to video.
 * StreamPixelBuffer pushes frames onto that track, and LeaveChannel drops the channel, clears the
 * stored name and role and destroys the track. Listeners learn of name and role changes through
 * the two events.
 */
using System;
using Agora.Rtc;
using Modules.StreamingConnectionManager;
using Photon.Pun;
using static BelvoTo.Common.Multiplayer.WebBrowserViewer;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.Utilities;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    public class AgoraStreamingEngine : MonoBehaviour, IBrowserStreamingEngine
    {
    private AgoraConnectionManager _connectionManager;
        
        private IRtcEngineEx _rtcEngine;
        private string _agoraRole;
        private string _agoraChannelName;
        private const string ChannelPrefix = "webbrowser";
        /// <summary>
        /// Zero means no custom track exists. It is set when an Active join creates a track and
        /// reset to zero when that track is destroyed.
        /// </summary>
        private uint _customVideoTrackId;

        public event Action<string> ChangedStreamingEngineChannelName;
        public event Action<string> ChangedStreamingEngineRole;

        /// <summary>
        /// Reads the active engine from the connection manager again on every call, so a replaced
        /// or absent engine is picked up; returns false when none is available.
        /// </summary>
        private bool EnsureStreamingEngineInitialized()
        {
            if(_connectionManager == null)
            {
                _connectionManager = MonoSingleton<AgoraConnectionManager>.Instance;
            }
            _rtcEngine = _connectionManager.GetActiveRtcEngine();
            return _rtcEngine != null;
        }
        
        public void StreamPixelBuffer(byte[] pixelBuffer, int width, int height)
        {
            if (!EnsureStreamingEngineInitialized())
            {
                return;
            }
            ExternalVideoFrame externalVideoFrame = new ExternalVideoFrame();
            externalVideoFrame.type = VIDEO_BUFFER_TYPE.VIDEO_BUFFER_RAW_DATA;
            externalVideoFrame.buffer = pixelBuffer;
            // Agora takes stride in pixels, here equal to the width, so rows are expected tightly
            // packed: a 1920x1080 BGRA frame is 1920*1080*4 = 8,294,400 bytes.
            externalVideoFrame.stride = width;
            externalVideoFrame.height = height;
            externalVideoFrame.rotation = 180;
            externalVideoFrame.format = VIDEO_PIXEL_FORMAT.VIDEO_PIXEL_BGRA;
            // DateTime ticks are 100 ns, so dividing by 10,000 gives milliseconds: 12,345,670,000
            // ticks becomes 1,234,567 ms.
            externalVideoFrame.timestamp = DateTime.Now.Ticks / 10000;
            _rtcEngine.PushVideoFrame(externalVideoFrame,_customVideoTrackId);
        }

        public void LeaveChannel()
        {
            // Nothing is left if no engine was ever obtained, since _rtcEngine is only set through
            // EnsureStreamingEngineInitialized.
            if (_rtcEngine == null)
            {
                return;
            }

            if(_connectionManager == null || string.IsNullOrEmpty(_agoraChannelName))
            {
                return;
            }
            
            bool success = _connectionManager.RequestLeaveChannelWithChannelId(_agoraChannelName);
            // When the connection manager refuses the leave, the name, role and track are all
            // kept, so the stored state still describes the joined channel.
            if (!success)
            {
                return;
            }
            _agoraChannelName = "";
            _agoraRole = "";
            if (_customVideoTrackId != 0)
            {
                _rtcEngine.DestroyCustomVideoTrack(_customVideoTrackId);
                _customVideoTrackId = 0;
            }
            // Both events fire with empty strings to signal that no channel is joined.
            ChangedStreamingEngineChannelName?.Invoke(_agoraChannelName);
            ChangedStreamingEngineRole?.Invoke(_agoraRole);
        }

        public void JoinChannelAsRole(WebBrowserRole role)
        {
            if (!EnsureStreamingEngineInitialized())
            {
                return;
            }
            CLIENT_ROLE_TYPE roleType = role == WebBrowserRole.Active? 
                CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER :
                CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE;
            // Leaves the earlier channel before joining the new one.
            if (!String.IsNullOrEmpty(_agoraChannelName))
            {
                LeaveChannel();
            }
            
            // The channel id is the prefix plus the room-derived string from RoomNameGetter. The
            // local Photon actor number serves as the connection's user id, so the encoder
            // settings apply to this player's connection in that channel.
            string channelId = ChannelPrefix + RoomNameGetter.GetMD5HashedRoomNameAgoraCompatible();
            _rtcEngine.SetVideoEncoderConfigurationEx(CreateVideoEncoderConfiguration(), new RtcConnection(
                channelId, (uint) PhotonNetwork.LocalPlayer.ActorNumber));
            
            ChannelMediaOptions channelMediaOptions = new ChannelMediaOptions();
            // The Active side publishes only its custom video track and neither plays nor records
            // audio. The other side subscribes to remote video only.
            if (role == WebBrowserRole.Active)
            {
                _customVideoTrackId = _rtcEngine.CreateCustomVideoTrack();
                channelMediaOptions.autoSubscribeVideo.SetValue(false);
                channelMediaOptions.autoSubscribeAudio.SetValue(false);
                channelMediaOptions.enableAudioRecordingOrPlayout.SetValue(false);
                channelMediaOptions.publishMicrophoneTrack.SetValue(false);
                channelMediaOptions.publishCameraTrack.SetValue(false);
                channelMediaOptions.customVideoTrackId.SetValue(_customVideoTrackId);
                channelMediaOptions.publishCustomVideoTrack.SetValue(true);
                channelMediaOptions.clientRoleType.SetValue(roleType);
            }
            else
            {
                channelMediaOptions.autoSubscribeVideo.SetValue(true);
                channelMediaOptions.autoSubscribeAudio.SetValue(false);
                channelMediaOptions.enableAudioRecordingOrPlayout.SetValue(false);
                channelMediaOptions.publishMicrophoneTrack.SetValue(false);
                channelMediaOptions.publishCameraTrack.SetValue(false);
                channelMediaOptions.clientRoleType.SetValue(roleType);
            }
            
            // The name and role are stored and announced only after a successful join.
            if (_connectionManager.ConnectToAgoraChannelWithId(channelMediaOptions, channelId))
            {
                _agoraChannelName = channelId;
                _agoraRole = roleType.ToString();
                ChangedStreamingEngineChannelName?.Invoke(_agoraChannelName);
                ChangedStreamingEngineRole?.Invoke(_agoraRole);
            }
            else
            {
                Debug.LogError("Can't connect to Agora channel.");
                // The track created for this join has no channel to publish on.
                if (role == WebBrowserRole.Active)
                {
                    _rtcEngine.DestroyCustomVideoTrack(_customVideoTrackId);
                    _customVideoTrackId = 0;
                }
            }
        }
        
        private VideoEncoderConfiguration CreateVideoEncoderConfiguration()
        {
            // 1920x1080 at 15 fps and 3000 Kbps; MAINTAIN_QUALITY lowers the frame rate rather
            // than the image quality when bandwidth drops.
            VideoEncoderConfiguration configuration = 
                new VideoEncoderConfiguration {
                    dimensions = { width = 1920, height = 1080}, frameRate = 15,
                    bitrate = 3000,
                    orientationMode = ORIENTATION_MODE.ORIENTATION_MODE_ADAPTIVE,
                    degradationPreference = DEGRADATION_PREFERENCE.MAINTAIN_QUALITY,
                    mirrorMode = VIDEO_MIRROR_MODE_TYPE.VIDEO_MIRROR_MODE_DISABLED
                };
            return configuration;
        }
        
        /// <summary>
        /// Only leaves the channel; the engine obtained from the connection manager is not released
        /// here.
        /// </summary>
        public void DestroyStreamingEngine()
        {
            LeaveChannel();
        }

        public string GetChannelName()
        {
            return _agoraChannelName;
        }

        public string GetRole()
        {
            return _agoraRole;
        }
    }
}
