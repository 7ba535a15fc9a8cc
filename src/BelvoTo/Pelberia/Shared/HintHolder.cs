/*
 * Places a world-space tooltip beside a hint anchor each frame, draws a line from the line
 * renderer's origin to it, and fades both depending on how close the anchor is to the camera's
 * view direction. Start recolours the parent renderer and caches the canvas, the canvas group and
 * the line's starting width. Update then positions the tooltip, calls AdjustVisibility and turns
 * the canvas toward the camera. A static flag shared by all instances can switch every hint off at
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Pelberia.Shared
{
    public class HintHolder : MonoBehaviour
    {
        [SerializeField] private Material _parentMaterial;
        [SerializeField] private Material _highlightMaterial;
        [SerializeField] private int _highlightIndex = 1;

        [SerializeField] private Vector3 _offsetInCamSpace = new Vector3(0, 0.15f, 0);
        [SerializeField] private Transform _cameraTransform;
        [SerializeField] private Transform _hintOrigo;
        [SerializeField] private RectTransform _tooltipHolder;

        [SerializeField] private float _cameraInVisibilityAngle = 45f;
        [SerializeField] private float _cameraVisibilityAngle = 20f;
        [SerializeField] private float _fadeSpeed = .3f;
        [SerializeField] private LineRenderer _lineHolder;

        private float _lineDefaultWidth = 1f;
        private Transform _canvasTransform;
        private CanvasGroup _canvasGroup;
        private bool _visible;
        private float _lerp = 0f;

        void Start()
        {
            // GetComponentInParent starts at the parent itself, so the parent's own renderer is
            // found before any ancestor's.
            var parentRenderer = transform.parent.GetComponentInParent<Renderer>();
            if (parentRenderer != null)
            {
                // The materials getter returns a copy of the array, so the edited array must be
                // assigned back below before the change shows. Example: three slots with a
                // highlight index of 1 become parent, highlight, parent.
                var materials = parentRenderer.materials;
                if(_parentMaterial != null)
                {
                    for(int i = 0; i < materials.Length; i++)
                    {
                        materials[i] = _parentMaterial;
                    }
                }
                // An index past the end of the array leaves every slot as it was.
                if (_highlightMaterial != null && _highlightIndex < materials.Length)
                {
                    materials[_highlightIndex] = _highlightMaterial;
                }

                parentRenderer.materials = materials;
            }

            _canvasTransform = _tooltipHolder.GetComponentInParent<Canvas>().transform;
            _canvasGroup = _tooltipHolder.GetComponentInChildren<CanvasGroup>();
            // Point 0 stays at the line renderer's local origin, and only point 1 follows the
            // tooltip.
            _lineHolder.SetPosition(0, Vector3.zero);
            // The inspector width is the width at full visibility, which AdjustVisibility scales
            // by the fade value.
            _lineDefaultWidth = _lineHolder.startWidth;

            _tooltipHolder.GetComponentInChildren<TooltipDisplay>().ResizeToTextSize();
        }

        /// <summary>
        /// Because the flag is static, one call affects every hint in the scene.
        /// </summary>
        private static bool _showControllerHints = true;
        public static void ShowControllerHints(bool show) { _showControllerHints = show; }

        void Update()
        {
            var camPos = _cameraTransform.position;
            var vectorToHint = _hintOrigo.position - camPos;
            var vectorToHint2D = vectorToHint;
            // Flattening to the horizontal plane makes the offset frame turn only about the
            // vertical axis, so camera height and pitch do not tilt it. With the default offset
            // the tooltip sits 0.15 units straight above the anchor, and an x component would push
            // it to the camera's right.
            vectorToHint2D.y = 0;
            vectorToHint2D.Normalize();

            Quaternion rotated = Quaternion.LookRotation(vectorToHint2D, Vector3.up);

            var toolTipPos = _hintOrigo.position + rotated * _offsetInCamSpace;

            _tooltipHolder.position = toolTipPos;
            // The line renderer stores positions in its own local space, so the world position is
            // converted first.
            _lineHolder.SetPosition(1, _lineHolder.transform.InverseTransformPoint(toolTipPos));


            // This uses the unflattened direction, so looking up or down away from the hint also
            // counts.
            float angleToCamera = Vector3.Angle(_cameraTransform.forward, vectorToHint.normalized);
            AdjustVisibility(angleToCamera);

            //Rotate billboards
            var dir =  toolTipPos - camPos;
            dir.y = 0;
            dir.Normalize();

            // right = up × dir and up = dir × right keep world up, so the canvas only yaws. Its
            // forward points away from the camera, which is the side a UI canvas shows its front
            // to.
            Vector3 billboardFaceRight = Vector3.Cross(Vector3.up, dir);
            Vector3 billboardFaceUp = Vector3.Cross(dir, billboardFaceRight).normalized;
            Quaternion billboardRotation = Quaternion.LookRotation(dir, billboardFaceUp);
            _canvasTransform.rotation = billboardRotation;
        }

        private void AdjustVisibility(float angleToCamera)
        {
            // Two thresholds give hysteresis. The hint appears only when the angle drops below the
            // visibility angle (20°) and disappears only when it exceeds the invisibility angle
            // (45°). Between the two it keeps its current state.
            if (!_showControllerHints)
            {
                _visible = false;
            }
            else if(!_visible && angleToCamera < _cameraVisibilityAngle)
            {
                _visible = true;
            }
            else if(_visible && angleToCamera > _cameraInVisibilityAngle)
            {
                _visible = false;
            }

            float lerpTarget = _visible ? 1 : 0;
            // Each frame steps by deltaTime/_fadeSpeed, so a full fade takes _fadeSpeed seconds;
            // at 60 fps with 0.3 that is about 0.056 per frame.
            _lerp = Mathf.MoveTowards(_lerp, lerpTarget, Time.deltaTime / _fadeSpeed);
            _lerp = Mathf.Clamp01(_lerp);
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = _lerp;
            }

            // At zero width the line vanishes together with the canvas.
            _lineHolder.startWidth = _lineHolder.endWidth = _lerp * _lineDefaultWidth;
        }

        void OnDrawGizmos () {
            // Keeps the line end on the tooltip while drawing gizmos, including in the editor when
            // Update is not running.
            _lineHolder.SetPosition(1, _lineHolder.transform.InverseTransformPoint(_tooltipHolder.position));
        }
    }
}
