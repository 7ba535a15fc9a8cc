// Stand-in for UnityEngine.AudioSource: the settings the program gives it; no sound is played.
namespace UnityEngine {
    public sealed class AudioSource : Behaviour {
        public float maxDistance { get; set; } = 500f;
    }
}
