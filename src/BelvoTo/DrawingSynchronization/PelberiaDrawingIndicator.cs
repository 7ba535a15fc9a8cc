/*
 * Draws a thin box between two transforms and rebuilds it every LateUpdate. An outer cube is
 * stretched along the start-to-end direction, and an inner child cube gets narrower as the ends
 * move apart. Init must run before the first LateUpdate, because it creates both cubes and a
 * private copy of the outer material. SetColor and SetTracing both go through UpdateColor.
 * CleanupBeforeDestroy destroys the created objects and material, and OnDestroy also calls it.
 */
using UnityEngine;
using BelvoTo.UnityUtil;

namespace BelvoTo.DrawingSynchronization {
    public class PelberiaDrawingIndicator : MonoBehaviour {
        /// <summary>
        /// Half-length, in world units, at which the inner line's width reaches zero.
        /// </summary>
        private const float SublineDistance = 0.3f;

        private Transform _lineStartObj;
        private Transform _lineEndObj;
        private Transform _line;
        private GameObject _lineGo;
        private Transform _subLine;
        private float _thickness;
        private Material _lineMaterial;
        private const string ColorName = "_BaseColor";

        /// <summary>
        /// Alpha of the outer material as copied in Init; UpdateColor restores it whenever tracing
        /// is off.
        /// </summary>
        private float _lineMaterialBaseAlpha = 1;
        private Color _latestColor = Color.white;
        private bool _tracing;

        public void Init(Transform lineStart, Transform lineEnd, Material innerMat, Material outerMat, float thickness) {

            // A copy, so alpha changes do not affect the shared outerMat. Its render queue is 10
            // above the source's, so it renders after it.
            _lineMaterial = new Material(outerMat);
            _lineMaterial.renderQueue = outerMat.renderQueue + 10;
            _lineMaterialBaseAlpha = _lineMaterial.GetColor(ColorName).a;

            _lineStartObj = lineStart;
            _lineEndObj = lineEnd;
            _thickness = thickness;

            _lineGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _lineGo.name = "PelberiaDrawingIndicator";
            // The collider is removed so the indicator does not block physics raycasts; the inner
            // cube's collider is removed the same way.
            Destroy(_lineGo.GetComponent<Collider>());
            _lineGo.GetComponent<Renderer>().material = _lineMaterial;
            _line = _lineGo.transform;

            _subLine = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            Destroy(_subLine.GetComponent<Collider>());
            // The inner cube shares the outer cube's transform, and UpdateLinePos later narrows
            // only its X and Z scale.
            _subLine.SetParent(_line, false);
            _subLine.localPosition = Vector3.zero;
            _subLine.localRotation = Quaternion.identity;
            _subLine.localScale = Vector3.one;
            _subLine.GetComponent<Renderer>().material = innerMat;

            UpdateLinePos();
        }

        /// <summary>
        /// The line object is created at scene root rather than under this component's object, so
        /// enabling and disabling have to be mirrored here.
        /// </summary>
        private void OnEnable() {
            if (_lineGo != null) _lineGo.SetActive(true);
        }

        private void OnDisable() {
            if (_lineGo != null) _lineGo.SetActive(false);
        }

        /// <summary>
        /// The inner cube is a child of _lineGo and is destroyed with it. Both fields are nulled,
        /// so a second call does nothing.
        /// </summary>
        public void CleanupBeforeDestroy() {
            if (_lineGo != null) {
                Destroy(_lineGo);
                _lineGo = null;
            }
            if(_lineMaterial != null) {
                Destroy(_lineMaterial);
                _lineMaterial = null;
            }
        }

        public void OnDestroy() {
            Debug.LogError("PelberiaDrawingIndicator Destroy this " + GetInstanceID() + " go " + gameObject.GetInstanceID());
            CleanupBeforeDestroy();
        }

        private void LateUpdate() {
            UpdateLinePos();
        }

        private void UpdateLinePos() {
            var startPos = _lineStartObj.position;
            var endPos = _lineEndObj.position;

            var lineCenter = (startPos + endPos) * 0.5f;
            _line.position = lineCenter;

            var lineDist = startPos - endPos;
            var halfLength = lineDist.magnitude * 0.5f;
            lineDist.Normalize();

            // The double cross product gives a vector perpendicular to the line that lies in the
            // plane of the line and world up. LookRotation then points the cube's Y axis along the
            // line. When the ends coincide or the line is vertical, this vector is zero.
            var up = Vector3.Cross(Vector3.Cross(lineDist, Vector3.up), lineDist);

            _line.rotation = Quaternion.LookRotation(up, lineDist);

            // Unity's cube is 1 unit tall, so a Y scale of the whole distance, centred on the
            // midpoint, reaches from start to end.
            _line.localScale = new Vector3(_thickness, halfLength * 2, _thickness);

            // Examples: a half-length of 0 gives an inner width of 1, 0.15 gives 0.5, and 0.3 or
            // more gives 0. The width is relative to the outer thickness because the inner cube is
            // a child.
            float innerWidth = Mathf.Clamp01(1 - Mathf.InverseLerp(0, SublineDistance, halfLength));

            _subLine.localScale = new Vector3(innerWidth, 1, innerWidth);
        }

        internal void SetTracing(bool tracing) {
            _tracing = tracing;
            UpdateColor();
        }

        internal void SetColor(Color color) {
            _latestColor = color;
            UpdateColor();
        }

        /// <summary>
        /// While tracing, the alpha of the latest color is used; otherwise it is replaced by the
        /// material's base alpha.
        /// </summary>
        private void UpdateColor() {
            Color c = _latestColor;
            if(!_tracing) {
                c.a = _lineMaterialBaseAlpha;
            }
            _lineMaterial.SetColor(ColorName, c);
        }
    }
}
