namespace BelvoTo.VRVoiceConnector
{
    /// <summary>
    /// Whether the local microphone is sent to the others.
    /// </summary>
    public static class PlayerAudio
    {
        static bool _voiceEnabled = true;

        public static bool GetIsVoiceEnabled()
        {
            return _voiceEnabled;
        }

        public static void SetIsVoiceEnabled(bool enabled)
        {
            _voiceEnabled = enabled;
        }
    }
}
