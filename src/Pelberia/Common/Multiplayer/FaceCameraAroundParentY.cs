/*
 * Turns this object each frame so that it faces along the direction from the camera to itself,
 * rotating only about its parent's up axis, or about world up when it has no parent. The camera
 * comes from Camera.main in Awake unless SetCamera supplies one, and the yaw can optionally be
 * snapped to the nearest multiple of 90 degrees.
 */
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// This script handles the rotation of object 
    /// </summary>
    public class FaceCameraAroundParentY : MonoBehaviour
    {
        private Transform _camTransform;
        private Transform _parentTransform;
        private Transform _myTransform;
        
        [Header("Snapping")]
        [SerializeField] private bool _snapToNearest90Degrees = false;
        
        private void Awake()
        {
            _myTransform = transform;
            _parentTransform = _myTransform.parent;

            // Get Camera
            if (_camTransform == null && Camera.main != null)
                _camTransform = Camera.main.transform;
        }

        /// <summary>
        /// Can replace the camera at any time; passing null makes LateUpdate skip all rotation
        /// updates.
        /// </summary>
        public void SetCamera(Transform camTransform) => _camTransform =  camTransform;

        /// <summary>
        /// LateUpdate runs after every Update, so any camera movement made this frame is already in
        /// place.
        /// </summary>
        private void LateUpdate()
        {
            if (_camTransform != null)
            {
                Vector3 upAxis = Vector3.up;
                // The parent's up vector is read again each frame, so tilting the parent at
                // runtime changes the rotation axis.
                if (_parentTransform != null) upAxis = transform.parent.up;
                
                // Compute direction to the camera, ignoring tilt
                Vector3 dir = _myTransform.position - _camTransform.position;
                // Removes the part of dir along the up axis; with up (0,1,0) and dir (3,2,4) the
                // result is (3,0,4), a purely horizontal direction.
                dir -= upAxis * Vector3.Dot(upAxis, dir);

                // Lookat
                Quaternion rot = Quaternion.LookRotation(dir, upAxis);

                // Snap If enabled
                if (_snapToNearest90Degrees)
                {
                    Vector3 euler = rot.eulerAngles;
                    // Rounds the world yaw, so 130 gives 1.44, which rounds to 1, giving 90; the x
                    // and z angles are kept.
                    euler.y = Mathf.Round(euler.y / 90f) * 90f;
                    rot = Quaternion.Euler(euler);
                }
                
                _myTransform.rotation = rot;
            }
        }
    }
}
