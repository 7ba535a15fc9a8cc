/*
 * Stores a serialized box, by default a unit cube at the origin, and reports it scaled per axis by
 * the object's world lossy scale, without applying rotation or position.
 */
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using Photon.Pun;

namespace BelvoTo.Pelberia.Shared.Tools {
    /// <summary>
    /// A set of bounds describing an object.
    /// </summary>
    public class GameObjectBounds : MonoBehaviour {
        public Bounds localBounds {
            get {
                return _localBounds;
            }
            set {
                _localBounds = value;
            }
        }

        public Bounds bounds {
            get {
                Vector3 scale = transform.lossyScale;
                Vector3 center = localBounds.center;
                Vector3 size = localBounds.size;
                // For example center (0,1,0), size (1,1,1) and scale (2,2,2) give center (0,2,0),
                // size (2,2,2).
                return new Bounds(new Vector3(center.x * scale.x, center.y * scale.y, center.z * scale.z), new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z));
            }
        }

        [SerializeField]
        private Bounds _localBounds = new Bounds(Vector3.zero, Vector3.one);
    }
}
