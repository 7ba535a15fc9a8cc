// Stand-in for UnityEngine.Object: the base of engine objects. A destroyed object compares equal to
// null, as in Unity; Destroy takes effect at the end of the frame.
using System.Linq;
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

        /// <summary>Destroys it now rather than at the end of the frame.</summary>
        public static void DestroyImmediate(Object obj) {
            if (obj) {
                obj.DestroyNow();
            }
        }

        /// <summary>Clones the original's object with its children (see Cloner); the clone stays where the
        /// original is in the world.</summary>
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, true);

        /// <summary>The clone's behaviours get Awake and OnEnable before this returns when parent is active.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays);

        /// <summary>The clone keeps the original's local pose, now under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, null, true, (position, rotation));

        /// <summary>The first of type T on an active object; null when none.</summary>
        public static T FindObjectOfType<T>() where T : Object => UnityHost.FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>All of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => UnityHost.FindObjectsOfType<T>().ToArray();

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
