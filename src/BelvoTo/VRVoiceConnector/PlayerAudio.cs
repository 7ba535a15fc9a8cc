using Photon.Voice.Unity;
using UnityEngine;

namespace BelvoTo.VRVoiceConnector
{
    /// <summary>
    /// Whether the local microphone is sent to the others: the user's choice, applied to the
    /// recorders unless changes are held back.
    /// </summary>
    public static class PlayerAudio
    {
        static bool _voiceEnabled = true;

        /// <summary>
        /// While true, the choice is kept but not applied.
        /// </summary>
        public static bool SuppressChanges { get; set; }

        public static bool GetIsVoiceEnabled()
        {
            return _voiceEnabled;
        }

        public static void SetIsVoiceEnabled(bool enabled)
        {
            _voiceEnabled = enabled;
            UpdateVoiceEnabledState();
        }

        public static void UpdateVoiceEnabledState()
        {
            if (SuppressChanges)
            {
                return;
            }
            foreach (var recorder in Object.FindObjectsOfType<Recorder>())
            {
                recorder.TransmitEnabled = _voiceEnabled;
            }
        }
    }
}
