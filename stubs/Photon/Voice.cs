// Stand-in for Photon Voice: the Recorder on the local avatar. No audio is captured or sent here; its
// level meter reads the microphone level that the host sets (PhotonHost.MicrophoneLevel).
using Photon.Pun;
using UnityEngine;

namespace Photon.Voice {
    public interface ILevelMeter {
        float CurrentPeakAmp { get; }
    }
}

namespace Photon.Voice.Unity {
    public class Recorder : MonoBehaviour {
        public bool TransmitEnabled { get; set; }
        public ILevelMeter LevelMeter { get; } = new MicrophoneMeter();

        sealed class MicrophoneMeter : ILevelMeter {
            public float CurrentPeakAmp => PhotonHost.MicrophoneLevel;
        }
    }
}
