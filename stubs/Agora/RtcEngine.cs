// Stand-in for Agora's IRtcEngineEx and RtcEngine: an in-process engine keeping its channels, the
// options and encoder settings given per channel, custom video tracks and pushed frames. Callbacks
// reach the handler at the caller's SynchronizationContext's next turn (the stand-in's next frame).
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agora.Rtc {
    /// <summary>Abstract in the SDK; here the stand-in engine itself, made by RtcEngine.</summary>
    public abstract class IRtcEngineEx {
        const int Ok = 0, ErrFailed = -1, ErrInvalidArgument = -2, ErrRefused = -5, ErrNotInitialized = -7,
            ErrJoinChannelRejected = -17, ErrInvalidAppId = -101;
        const string ChannelChars = " !#$%&()+-:;<=.>?@[]^_{}|~,";

        bool _initialized;
        IRtcEngineEventHandler _handler;
        uint _nextTrackId = 1;
        internal readonly List<RtcConnection> _joined = new();
        internal readonly Dictionary<string, ChannelMediaOptions> _options = new();
        internal readonly Dictionary<string, VideoEncoderConfiguration> _encoders = new();
        internal readonly List<uint> _tracks = new();
        internal int _pushedFrames;
        internal ExternalVideoFrame _lastFrame;

        /// <summary>0 for a 32-character hexadecimal app id, as Agora's are; -101 otherwise.</summary>
        public int Initialize(RtcEngineContext context) {
            var appId = context?.appId ?? "";
            _initialized = appId.Length == 32 && appId.All(char.IsAsciiHexDigit);
            return _initialized ? Ok : ErrInvalidAppId;
        }

        public int InitEventHandler(IRtcEngineEventHandler handler) => Do(() => _handler = handler);
        public int SetCameraCapturerConfiguration(CameraCapturerConfiguration config) => Do();
        public int MuteAllRemoteAudioStreams(bool mute) => Do();
        public int MuteLocalAudioStream(bool mute) => Do();
        public int EnableLocalAudio(bool enabled) => Do();
        public int DisableAudio() => Do();

        public int SetExternalVideoSource(bool enabled, bool useTexture, EXTERNAL_VIDEO_SOURCE_TYPE sourceType,
            SenderOptions encodedVideoOption) => Do();

        /// <summary>-2 for a channel id Agora refuses, -17 for a connection already joined. Unless the host
        /// made the service unreachable, CONNECTING then CONNECTED follow on the next frame.</summary>
        public int JoinChannelEx(string token, RtcConnection connection, ChannelMediaOptions options) {
            if (!_initialized) return ErrNotInitialized;
            var id = connection?.channelId;
            if (string.IsNullOrEmpty(id) || id.Length > 64
                || !id.All(c => char.IsAsciiLetterOrDigit(c) || ChannelChars.Contains(c))) {
                return ErrInvalidArgument;
            }
            if (Find(connection) != null) return ErrJoinChannelRejected;
            _joined.Add(connection);
            _options[id] = options;
            var reachable = AgoraHost.Reachable;
            Post(h => {
                h.OnConnectionStateChanged(connection, CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTING,
                    CONNECTION_CHANGED_REASON_TYPE.CONNECTION_CHANGED_CONNECTING);
                if (!reachable) return;
                h.OnConnectionStateChanged(connection, CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED,
                    CONNECTION_CHANGED_REASON_TYPE.CONNECTION_CHANGED_JOIN_SUCCESS);
                h.OnJoinChannelSuccess(connection, 0);
            });
            return Ok;
        }

        public int UpdateChannelMediaOptionsEx(ChannelMediaOptions options, RtcConnection connection) =>
            Do(() => _options[connection.channelId] = options);

        /// <summary>-5 for a connection not joined; -1, leaving nothing, when the host makes leaves fail.</summary>
        public int LeaveChannelEx(RtcConnection connection) {
            if (!_initialized) return ErrNotInitialized;
            if (AgoraHost.FailLeaves) return ErrFailed;
            var joined = Find(connection);
            if (joined == null) return ErrRefused;
            _joined.Remove(joined);
            Post(h => {
                h.OnConnectionStateChanged(connection, CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED,
                    CONNECTION_CHANGED_REASON_TYPE.CONNECTION_CHANGED_LEAVE_CHANNEL);
                h.OnLeaveChannel(connection, new RtcStats());
            });
            return Ok;
        }

        public int SetVideoEncoderConfigurationEx(VideoEncoderConfiguration config, RtcConnection connection) =>
            Do(() => _encoders[connection.channelId] = config);

        /// <summary>A new non-zero id; 0 when the engine is not initialized.</summary>
        public uint CreateCustomVideoTrack() {
            if (!_initialized) return 0;
            _tracks.Add(_nextTrackId);
            return _nextTrackId++;
        }

        public int DestroyCustomVideoTrack(uint videoTrackId) =>
            !_initialized ? ErrNotInitialized : _tracks.Remove(videoTrackId) ? Ok : ErrInvalidArgument;

        public int PushVideoFrame(ExternalVideoFrame frame, uint videoTrackId = 0) {
            if (!_initialized) return ErrNotInitialized;
            if (frame == null || !_tracks.Contains(videoTrackId)) return ErrInvalidArgument;
            _pushedFrames++;
            _lastFrame = frame;
            return Ok;
        }

        /// <summary>Leaves every channel without callbacks and drops the handler.</summary>
        public void Dispose(bool sync = false) {
            _joined.Clear();
            _tracks.Clear();
            _handler = null;
            _initialized = false;
        }

        int Do(System.Action record = null) {
            if (!_initialized) return ErrNotInitialized;
            record?.Invoke();
            return Ok;
        }

        RtcConnection Find(RtcConnection c) =>
            _joined.FirstOrDefault(j => j.channelId == c?.channelId && j.localUid == c.localUid);

        /// <summary>Raises on the caller's context at its next turn, to the handler then held.</summary>
        void Post(System.Action<IRtcEngineEventHandler> raise) {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            context.Post(_ => {
                if (_handler != null) raise(_handler);
            }, null);
        }
    }

    public sealed class RtcEngine : IRtcEngineEx {
        RtcEngine() {
        }

        public static IRtcEngineEx CreateAgoraRtcEngineEx() => AgoraHost._engine = new RtcEngine();
    }
}
