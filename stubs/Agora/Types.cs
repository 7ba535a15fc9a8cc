// Stand-in for the Agora SDK's data types and enums that the program names; the enum members keep
// Agora's names and values, since the program prints them.
namespace Agora.Rtc {
    public class RtcEngineContext {
        public string appId;
        public ulong context;
        public CHANNEL_PROFILE_TYPE channelProfile;

        public RtcEngineContext(string appId, ulong context, CHANNEL_PROFILE_TYPE channelProfile) {
            this.appId = appId;
            this.context = context;
            this.channelProfile = channelProfile;
        }
    }

    public class RtcConnection {
        public string channelId;
        public uint localUid;

        public RtcConnection(string channelId, uint localUid) {
            this.channelId = channelId;
            this.localUid = localUid;
        }
    }

    /// <summary>An optional value: GetValue gives default(T) until SetValue stores one.</summary>
    public class Optional<T> {
        /// <summary>
        /// Agora's Optional also records whether a value was set, through HasValue; this stub keeps
        /// only the value, so an unset option cannot be told from one set to default(T).
        /// </summary>
        T _value;

        public void SetValue(T value) => _value = value;
        public T GetValue() => _value;
    }

    public class ChannelMediaOptions {
        public Optional<bool> autoSubscribeVideo = new Optional<bool>();
        public Optional<bool> autoSubscribeAudio = new Optional<bool>();
        public Optional<bool> enableAudioRecordingOrPlayout = new Optional<bool>();
        public Optional<bool> publishMicrophoneTrack = new Optional<bool>();
        public Optional<bool> publishCameraTrack = new Optional<bool>();
        public Optional<bool> publishCustomVideoTrack = new Optional<bool>();
        public Optional<uint> customVideoTrackId = new Optional<uint>();
        public Optional<CLIENT_ROLE_TYPE> clientRoleType = new Optional<CLIENT_ROLE_TYPE>();
    }

    public class CameraCapturerConfiguration {
        public CAMERA_DIRECTION cameraDirection;
    }
    public class SenderOptions { }

    public class ExternalVideoFrame {
        public VIDEO_BUFFER_TYPE type;
        public byte[] buffer;
        public int stride;
        public int height;
        public int rotation;
        public VIDEO_PIXEL_FORMAT format;
        public long timestamp;
    }

    public class VideoDimensions {
        public int width;
        public int height;
    }

    public class VideoEncoderConfiguration {
        public VideoDimensions dimensions = new VideoDimensions();
        public int frameRate;
        public int bitrate;
        public ORIENTATION_MODE orientationMode;
        public DEGRADATION_PREFERENCE degradationPreference;
        public VIDEO_MIRROR_MODE_TYPE mirrorMode;
    }

    public abstract class IVideoDeviceManager { }
    public class DeviceInfo { }
    public class RtcStats { }
    public class LocalVideoStats { }
    public class RemoteVideoStats { }

    public enum CONNECTION_STATE_TYPE {
        CONNECTION_STATE_DISCONNECTED = 1, CONNECTION_STATE_CONNECTING = 2, CONNECTION_STATE_CONNECTED = 3,
        CONNECTION_STATE_RECONNECTING = 4, CONNECTION_STATE_FAILED = 5
    }

    public enum CONNECTION_CHANGED_REASON_TYPE {
        CONNECTION_CHANGED_CONNECTING = 0, CONNECTION_CHANGED_JOIN_SUCCESS = 1, CONNECTION_CHANGED_INTERRUPTED = 2,
        CONNECTION_CHANGED_BANNED_BY_SERVER = 3, CONNECTION_CHANGED_JOIN_FAILED = 4, CONNECTION_CHANGED_LEAVE_CHANNEL = 5
    }

    public enum USER_OFFLINE_REASON_TYPE { USER_OFFLINE_QUIT = 0, USER_OFFLINE_DROPPED = 1, USER_OFFLINE_BECOME_AUDIENCE = 2 }
    public enum CHANNEL_PROFILE_TYPE { CHANNEL_PROFILE_LIVE_BROADCASTING = 1 }
    public enum CLIENT_ROLE_TYPE { CLIENT_ROLE_BROADCASTER = 1, CLIENT_ROLE_AUDIENCE = 2 }
    public enum CAMERA_DIRECTION { CAMERA_REAR = 0 }
    public enum EXTERNAL_VIDEO_SOURCE_TYPE { VIDEO_FRAME = 0 }
    public enum VIDEO_BUFFER_TYPE { VIDEO_BUFFER_RAW_DATA = 1 }
    public enum VIDEO_PIXEL_FORMAT { VIDEO_PIXEL_BGRA = 2 }
    public enum ORIENTATION_MODE { ORIENTATION_MODE_ADAPTIVE = 0 }
    public enum DEGRADATION_PREFERENCE { MAINTAIN_QUALITY = 0 }
    public enum VIDEO_MIRROR_MODE_TYPE { VIDEO_MIRROR_MODE_DISABLED = 2 }
}

namespace Agora.Rtc {
    public enum VIDEO_SOURCE_TYPE { VIDEO_SOURCE_CAMERA_PRIMARY = 0, VIDEO_SOURCE_REMOTE = 9 }

    /// <summary>Shows a user's video on its object's renderer; nothing is decoded here, so it records
    /// whose video it shows and whether it is on.</summary>
    public class VideoSurface : UnityEngine.MonoBehaviour {
        public uint Uid { get; private set; }
        public string ChannelId { get; private set; }
        public VIDEO_SOURCE_TYPE SourceType { get; private set; }
        public bool Enabled { get; private set; }

        public void SetForUser(uint uid, string channelId, VIDEO_SOURCE_TYPE sourceType) => (Uid, ChannelId, SourceType) = (uid, channelId, sourceType);

        public void SetEnable(bool enable) => Enabled = enable;
    }
}
