// The Agora stand-in's own host API, no part of Agora: the example and the tests make the service
// unreachable or leaves fail, and read what the last created engine was given.
using System.Collections.Generic;
using System.Linq;

namespace Agora.Rtc {
    public static class AgoraHost {
        internal static IRtcEngineEx _engine;

        /// <summary>False: a join returns 0 but its connection stays CONNECTING.</summary>
        public static bool Reachable { get; set; } = true;

        /// <summary>True: LeaveChannelEx returns -1 (ERR_FAILED) and leaves nothing.</summary>
        public static bool FailLeaves { get; set; }

        /// <summary>Reachable again, leaves succeed, engines forgotten.</summary>
        public static void Reset() {
            Reachable = true;
            FailLeaves = false;
            _engine = null;
        }

        /// <summary>The channel ids the last created engine is in, in joining order.</summary>
        public static IReadOnlyList<string> Joined =>
            _engine?._joined.Select(c => c.channelId).ToList() ?? new List<string>();

        public static IReadOnlyList<uint> CustomVideoTracks => _engine?._tracks.ToList() ?? new List<uint>();
        public static int PushedFrames => _engine?._pushedFrames ?? 0;
        public static ExternalVideoFrame LastFrame => _engine?._lastFrame;

        /// <summary>The media options last given for the channel (at join or update), or null.</summary>
        public static ChannelMediaOptions MediaOptions(string channelId) =>
            _engine != null && _engine._options.TryGetValue(channelId, out var o) ? o : null;

        public static VideoEncoderConfiguration EncoderConfiguration(string channelId) =>
            _engine != null && _engine._encoders.TryGetValue(channelId, out var c) ? c : null;
    }
}
