// Stand-in for UnityEngine.Object: the base of engine objects. A destroyed object compares equal to
// null, as in Unity; Destroy takes effect at the end of the frame.
using System.Threading;

namespace UnityEngine {
    public class Object {
        static int _lastId;
        readonly int _id = Interlocked.Increment(ref _lastId);
        internal bool _destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj) {
            if (obj) {
                UnityHost.QueueDestroy(obj);
            }
        }

        /// <summary>Carries out a Destroy: subclasses send their messages and detach first.</summary>
        internal virtual void DestroyNow() {
            _destroyed = true;
        }

        public static implicit operator bool(Object obj) => obj is not null && !obj._destroyed;

        public static bool operator ==(Object a, Object b) {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => _id;
    }
}
