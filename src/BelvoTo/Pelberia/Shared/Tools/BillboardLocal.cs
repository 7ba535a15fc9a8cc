using UnityEngine;

namespace BelvoTo.Pelberia.Shared.Tools {
    /// <summary>
    /// Used to make the attached GameObject always be directly
    /// facing a target transform from a specified axis.
    /// </summary>
    [AddComponentMenu("Scripts/Pelberia/BillboardLocal")]
    public class BillboardLocal : MonoBehaviour {
        public enum PivotAxis {
            X,
            Y,
            Z,
            Free
        }

        /// <summary>
        /// Specifies the target we will orient to. If no target is specified,
        /// the main camera will be used.
        /// </summary>
        [Tooltip("Specifies the target we will orient to. If no target is specified, the main camera will be used.")]
        [SerializeField]
        private Transform targetTransform;

        public Transform TargetTransform
        {
            get => targetTransform;
            set { targetTransform = value; }
        }

        /// <summary>
        /// Specifies the axis about which the object will rotate.
        /// </summary>
        [Tooltip("Specifies the axis about which the object will rotate.")]
        [SerializeField]
        private PivotAxis pivotAxis = PivotAxis.Y;

        private void OnEnable() {
            if (targetTransform == null) {
                // Camera.main is read only when the component is enabled; a camera created later
                // is not picked up.
                targetTransform = Camera.main.transform;
            }
        }

        private void Update() {
            if (targetTransform == null) {
                return;
            }

            Vector3 lookForward = targetTransform.position - transform.position;
            Vector3 lookUp = Camera.main.transform.up;

            // The axis is removed in the parent's space, so the pivot axis is local to the parent
            // rather than world space.
            if (transform.parent != null) {
                lookForward = transform.parent.InverseTransformVector(lookForward);
                lookUp = transform.parent.InverseTransformVector(lookUp);
            }

            switch (pivotAxis) {
                case PivotAxis.X:
                    lookForward.x = 0;
                    lookUp = Vector3.right;
                    break;

                case PivotAxis.Y:
                    lookForward.y = 0;
                    lookUp = Vector3.up;
                    break;

                case PivotAxis.Z:
                    lookForward.z = 0;
                    lookUp = Vector3.forward;
                    break;

                case PivotAxis.Free:
                    break;
            }

            // Skips the update when the target sits almost on the pivot axis, where LookRotation
            // would have no usable direction.
            if (lookForward.sqrMagnitude < 0.001f) {
                return;
            }

            if (transform.parent != null) {
                lookForward = transform.parent.TransformVector(lookForward);
                lookUp = transform.parent.TransformVector(lookUp);
            }

            // Head is facing the opposite way... flip it
            transform.rotation = Quaternion.LookRotation(-lookForward, lookUp);
        }
    }
}
