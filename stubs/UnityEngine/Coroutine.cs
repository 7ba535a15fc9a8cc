// Stand-in for Unity's coroutines and time: a routine runs at StartCoroutine up to its first yield,
// then resumes in UnityHost's frame loop when what it yielded is over (the next frame for null, the
// simulated seconds for WaitForSeconds, after LateUpdate for WaitForEndOfFrame, another routine's
// end, a nested IEnumerator at once).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) {
            _seconds = seconds;
        }
    }

    /// <summary>Resumes after LateUpdate and the frame's Destroy calls, in the frame it was yielded in.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction {
        readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        object _waitingFor;
        double _resumeAt;
        int _yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
            Owner = owner;
            Routine = routine;
            _routines.Push(routine);
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal bool Done { get; set; }

        internal bool Ready => !Done && Time.frameCount > _yieldFrame && (_waitingFor switch {
            WaitForSeconds _ => Time.timeAsDouble >= _resumeAt - 1e-5,
            Coroutine other => other.Done,
            WaitForEndOfFrame _ => false,
            _ => true
        });

        internal bool AtEndOfFrame => !Done && _waitingFor is WaitForEndOfFrame;

        /// <summary>Runs the routine until it yields something to wait for, or ends.</summary>
        internal void Advance() {
            while (!Done && _routines.Count > 0) {
                var routine = _routines.Peek();
                bool more;
                try {
                    more = routine.MoveNext();
                }
                catch (Exception e) {
                    Debug.LogException(e);
                    break;
                }
                if (!more) {
                    _routines.Pop();
                    continue;
                }
                if (routine.Current is IEnumerator nested) {
                    _routines.Push(nested);
                    continue;
                }
                _waitingFor = routine.Current;
                _yieldFrame = Time.frameCount;
                if (_waitingFor is WaitForSeconds wait) {
                    _resumeAt = Time.timeAsDouble + wait._seconds;
                }
                return;
            }
            Done = true;
        }
    }

    public static class Time {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }

        /// <summary>deltaTime: nothing scales time here.</summary>
        public static float unscaledDeltaTime => deltaTime;

        /// <summary>The simulated clock, as time.</summary>
        public static float realtimeSinceStartup => time;
    }
}
