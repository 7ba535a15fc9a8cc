// Stand-in for UnityEngine.Animator: layer 0 plays one looping state, whose clip length the scene
// gives (ClipLength; in Unity the animator controller holds the clip). There are no transitions.
using System;

namespace UnityEngine {
    public struct AnimatorStateInfo {
        /// <summary>Loops played: 0 at the start, 1 at the end of the first.</summary>
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour {
        /// <summary>Simulated time when the animator was made (added or cloned); a clone starts anew.</summary>
        [NonSerialized] readonly double _start = Time.timeAsDouble;

        /// <summary>Stand-in only: seconds of the state's clip.</summary>
        public float ClipLength { get; set; } = 1f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { normalizedTime = (float)((Time.timeAsDouble - _start) / ClipLength) };

        public bool IsInTransition(int layerIndex) => false;
    }
}
