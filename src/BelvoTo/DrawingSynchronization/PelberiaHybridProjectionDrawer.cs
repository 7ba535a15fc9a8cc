/*
 * Switches between drawing onto 2D projection surfaces and free drawing in 3D space.
 * SetForcedDrawingState picks the mode when drawing starts. Over a valid surface it uses the
 * default shape and 2D material. Elsewhere it attempts 3D mode with a circular shape, subject to
 * permission, UI and AR checks, and shows popups on refusal. In 3D mode position checks and point
 * rotation bypass the base class, and each new stroke spawns a drawing viewer. In 2D mode Reparent
 * moves the drawing container under the surface's viewer and holds that viewer's owner lock until
 * tracing stops.
 */
using System.Collections.Generic;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSystem;
using BelvoTo.DrawingSystem.Implementations;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization
{
    public class PelberiaHybridProjectionDrawer : SurfaceProjectionDrawer
    {

        /// <summary>
        /// True while strokes are drawn in free space rather than onto a surface.
        /// SetForcedDrawingState sets it, and ForceStopDrawing clears it.
        /// </summary>
        private bool _3DMode;
        /// <summary>
        /// Whether drawing is on. SetForcedDrawingState returns it so callers can tell whether
        /// their request took effect.
        /// </summary>
        private bool _ForcedDrawing=false;
        private IContentViewer _3DHolder;

        /// <summary>
        /// A 90° yaw that GetPointRotation uses to derive an up vector from the stroke direction.
        /// </summary>
        private readonly Quaternion _lookNormalizer = Quaternion.Euler(0, 90, 0);

        public bool Is3DMode
        {
            get
            {
                return _3DMode;
            }
        }

        /// <summary>
        /// A circle with the same thickness as the default shape, built in the constructor.
        /// </summary>
        private readonly ExtrudeShape _3dShape;
        private readonly ExtrudeShape _defaultShape;
        /// <summary>
        /// Records which shape and material pair is applied, so UpdateState swaps them only on a
        /// real change.
        /// </summary>
        private bool _currentShape3D;
        private PelberiaDrawingIndicator _pelberiaDrawingIndicator;
        private bool _allow3D;
        private Material _3DMaterial;
        private Material _2DMaterial;
        /// <summary>
        /// The controller whose owner lock this drawer holds while drawing in 2D. It is released
        /// when Reparent moves to another viewer and in OnStopTracing.
        /// </summary>
        private NetworkedViewerController _lockedViewer;
        /// <summary>
        /// None of the popup fields is reset in this class, so each popup appears at most once per
        /// drawer. _3DNotAllowedPopup is shared by the 3D-disallowed and 3D-model messages, so
        /// whichever shows first suppresses the other.
        /// </summary>
        private PelberiaPopup _2DOnlyAllowedPopup;
        private PelberiaPopup _3DNotAllowedPopup;
        private PelberiaPopup _IotNotAllowedPopup;
        private PelberiaPopup _PortalNotAllowedPopup;
        private PelberiaPopup _viewerLockedPopup;

        /// <summary>
        /// The two event handlers work together: each new extruder raises a flag, and the next
        /// batch of added points consumes it. In 3D mode that batch spawns a drawing viewer.
        /// </summary>
        public PelberiaHybridProjectionDrawer(
            Transform tracer, 
            ExtrudeShape shape,
            float distanceThresholdInMeters, 
            float colliderThreshold,
            Material material = null, 
            bool reparentOnStopTrace = false, 
            Material indicatorLineMaterial = null,
            Material drawingMaterial3D = null,
            Transform parentAnchor = null
            )
            : base(tracer, shape, distanceThresholdInMeters, colliderThreshold, material, reparentOnStopTrace, indicatorLineMaterial, parentAnchor) {

            _defaultShape = shape;
            _3dShape = ExtrudeShape.GetShape(DrawShapeType.Circle, _defaultShape.Thickness);
            _2DMaterial = material;
            _3DMaterial = drawingMaterial3D;
            OnPointsAdded += PointsAdded;
            OnNewExtruderCreated += ExtruderCreated;
        }

        private void ExtruderCreated(PointExtruder extruder)
        {
            _createNew = true;
        }

        private bool _createNew = false;
        
        /// <summary>
        /// Only the first batch after an extruder is created gets past this check. A viewer is
        /// spawned only in 3D mode with drawing forced on; 2D strokes are parented through Reparent
        /// instead.
        /// </summary>
        private void PointsAdded(List<OrientedPoint> points)
        {
            if (!_createNew)
                return;
            _createNew = false;
            
            //if this is the first point we add, we just started drawing (spawn the drawing backend then)
            if (_3DMode)
            {
                if(_ForcedDrawing)

                    CreateNew3DDrawing();
            }
        }

        internal void SetAllow3D(bool allow3D)
        {
            _allow3D = allow3D;
        }

        protected override bool _addCollider
        {
            get
            {
                return true;
            }
        }

        protected override int _colliderLayer
        {
            get
            {
                return LayerMask.NameToLayer("Drawing");
            }
        }

        /// <summary>
        /// Reapplies whichever material matches the current shape, so a change takes effect on the
        /// current stroke.
        /// </summary>
        public void SetMaterial(Material _2d, Material _3d)
        {
            _3DMaterial = _3d;
            _2DMaterial = _2d;
            SetMaterial(_currentShape3D ? _3DMaterial : _2DMaterial);
        }

        /// <summary>
        /// A request for the current state returns immediately. Turning on chooses 2D or 3D from
        /// where the tracer is and may refuse, in which case false is returned. Turning off ends
        /// the stroke but keeps the shape and material.
        /// </summary>
        public bool SetForcedDrawingState(bool on)
        {
            
            if (on == _ForcedDrawing)
                return _ForcedDrawing;
            _ForcedDrawing = on;

            PopupSettings popupSettings = new PopupSettings();
            popupSettings.MessageType = PopupManager.MessageType.ACTION;
            
            
            if (on)
            {
                Projection2DSurface hitSurface;
                // With padding, a tracer that is not over a valid surface puts the drawer in 3D
                // mode.
                _3DMode = !IsPositionValid(_tracer.position, out hitSurface, usePadding: true);
                if (_3DMode)
                {
                    // A selected object on the UI layer means the pointer is interacting with UI,
                    // so drawing is cancelled without a popup.
                    if (EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.layer == LayerMask.NameToLayer("UI")) {
                        ForceStopDrawing();
                        return _ForcedDrawing;
                    }

                   

                    if (_allow3D)
                    {
                        bool isARSpace = IsARSpace();

                        // Either the session flag or an AR space vetoes 3D drawing, and the popup
                        // text depends on which one applies.
                        if (!ContentSpaceManager.GetManager<SharedSessionStateManager>().State.ThreeDeeDrawingAllowed || isARSpace)
                        {
                            ForceStopDrawing();

                            if (_3DNotAllowedPopup == null)
                            {
                                string message = isARSpace ? "3D drawing not supported in AR spaces" : "3D drawing not allowed";
                                _3DNotAllowedPopup = PopupManager.Instance.CallFadePopup(new PopupSettings { Message = message, MessageType = PopupManager.MessageType.ACTION });
                            }

                            //3d drawing not allowed in current space, kick out
                            return _ForcedDrawing;
                        }

                        // Moving from the flat shape applies the circle shape. If the 3D shape is
                        // already applied, only a new extruder is started.
                        if (!_currentShape3D)
                            UpdateState(true);
                        else
                            StartNewExtruder();
                    }
                    else
                    {
                        // 3D drawing is not allowed for this drawer. Drawing stops, and a popup
                        // explains why, based on the surface type under the tracer or with a
                        // generic 2D-only message.
                        ForceStopDrawing();
                        if(hitSurface != null)
                        {
                            // The explicit cast throws when the root viewer is not a ViewerRoot,
                            // and a null viewer fails when MediaType is read. The catch handles
                            // both by logging, and no popup is shown.
                            IContentViewer contentViewer = hitSurface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();
                            try
                            {
                                ViewerRoot viewerRoot = (ViewerRoot)contentViewer;
                                Debug.Log("type: " + viewerRoot.MediaType);
                                if (viewerRoot.MediaType == ContentType.IOT && _IotNotAllowedPopup == null)
                                {
                                    popupSettings.Message = "You can't draw on IoT dashboards";
                                    _IotNotAllowedPopup = PopupManager.Instance.CallFadePopup(popupSettings);

                                }

                                if (viewerRoot.MediaType == ContentType.UNITY_MODEL && _3DNotAllowedPopup == null)
                                {
                                    popupSettings.Message = "You can't draw on 3D models";
                                    _3DNotAllowedPopup = PopupManager.Instance.CallFadePopup(popupSettings);
                                }
                                 if (viewerRoot.MediaType == ContentType.GOOGLE_MAP_TILE && _PortalNotAllowedPopup == null)
                                {
                                    popupSettings.Message = "You can't draw on portals";
                                    _PortalNotAllowedPopup = PopupManager.Instance.CallFadePopup(popupSettings);
                                }

                            }
                            catch
                            {
                                //not all drawing surface parents have viewer roots. This is OK.
                                Debug.Log("viewer does not have viewer root");

                            }


                            
                        }
                        else if (_2DOnlyAllowedPopup == null)
                        {
                            popupSettings.Message = "PC can only draw on 2D viewers";
                            _2DOnlyAllowedPopup = PopupManager.Instance.CallFadePopup(popupSettings);
                        }
                    }
                }
                else
                {
                    // In 2D mode the surface must pass DrawingPenTip.IsSurfaceDrawable; otherwise
                    // drawing stops with the locked-viewer popup.
                    if (!DrawingPenTip.IsSurfaceDrawable(hitSurface))
                    {
                        ForceStopDrawing();

                        if (_viewerLockedPopup == null)
                        {
                            popupSettings.Message = "This Viewer is locked";
                            _viewerLockedPopup = PopupManager.Instance.CallFadePopup(popupSettings);
                        }
                        return _ForcedDrawing;
                    }

                    UpdateState(false);
                    
                }
            }
            else
            {
                // Starting a new extruder ends the current stroke. UpdateState receives the
                // current value, so the shape and material stay as they were.
                StartNewExtruder();
                UpdateState(_currentShape3D);
            }

            return _ForcedDrawing;
        }

        /// <summary>
        /// Clears only the two flags; the applied shape, the material and _currentShape3D are left
        /// unchanged.
        /// </summary>
        private void ForceStopDrawing()
        {
            _3DMode = false;
            _ForcedDrawing = false;
        }
        
        /// <summary>
        /// Applies the circle shape with the 3D material or the default shape with the 2D material,
        /// and does nothing when the requested kind is already applied.
        /// </summary>
        private void UpdateState(bool _3d)
        {
            if (_currentShape3D == _3d)
                return;
            
            _currentShape3D = _3d;
            ExtrudeShape newShape;
            Material mat;
            
            if(_3d)
            {
                newShape = _3dShape;
                mat = _3DMaterial;
            }
            else
            {
                newShape = _defaultShape;
                mat = _2DMaterial;
            }
            SetShapeAndMaterial(newShape, mat);
        }

        private void CreateNew3DDrawing()
        {
            // The container is captured before SpawnDrawing, so the callback reparents the
            // container that was current when the spawn was requested.
            var dwg = GetDrawingContainer();

            DrawingSystem.Instance.SpawnDrawing(Vector3.zero, Quaternion.identity, "", (viewer) =>
                ReparentNew3DDrawing(viewer, dwg));
            return;
        }

        /// <summary>
        /// Places the spawned viewer at the current content space's position and rotation before
        /// the drawing container is moved under it.
        /// </summary>
        private void ReparentNew3DDrawing(IContentViewer contentViewer, GameObject drawingContainer)
        {
            var viewerTransform = (contentViewer as MonoBehaviour).transform;
            //Place new drawing at current center

            var parentTrans = ContentSpaceManager.SafeInstance.CurrentContentSpace.transform;
            Vector3 px = parentTrans.position;
            Quaternion targetRot = parentTrans.rotation;
            targetRot.y = 0;

            viewerTransform.position = px;
            viewerTransform.rotation = targetRot;


            base.ReparentDrawingToSpecific((contentViewer as MonoBehaviour).transform, drawingContainer);
        }

        private void ReparentNew2DDrawing(IContentViewer contentViewer, GameObject container)
        {
            var parentViewer = contentViewer as MonoBehaviour;
            
            base.ReparentDrawingToSpecific(parentViewer.transform, container);
        }

        public override void SetDrawingIndicatorColor(Color color)
        {
            base.SetDrawingIndicatorColor(color);
            _pelberiaDrawingIndicator.SetColor(color);
        }

        internal void SetDrawingIndicatorTracing(bool tracing) {
            _pelberiaDrawingIndicator.SetTracing(tracing);
        }


        /// <summary>
        /// Any earlier indicator is cleared first, so only one PelberiaDrawingIndicator exists. The
        /// line runs from the indicator object to the tracer's parent, with pointMaterial as the
        /// inner material, lineMaterial as the outer one, and a fixed thickness of 0.005.
        /// </summary>
        protected override GameObject CreateDrawingIndicator(Transform tracer, ExtrudeShape shape, Material pointMaterial, Material lineMaterial)
        {
            if (_drawingIndicator != null)
                ClearDrawingIndicator();

            var go = base.CreateDrawingIndicator(tracer, shape, pointMaterial, lineMaterial);

            if(lineMaterial != null) {
                _pelberiaDrawingIndicator = go.AddComponent<PelberiaDrawingIndicator>();
                var thickness = 0.005f;
                _pelberiaDrawingIndicator.Init(go.transform, tracer.parent, pointMaterial, lineMaterial, thickness);
            }

            return go;
        }

        /// <summary>
        /// Cleanup runs before the component is removed, so its line object and material copy are
        /// destroyed. The OnDestroy that follows finds nothing left to clean.
        /// </summary>
        protected override void ClearDrawingIndicator() {
            if (_pelberiaDrawingIndicator != null) {
                _pelberiaDrawingIndicator.CleanupBeforeDestroy();
                UnityEngine.GameObject.Destroy(_pelberiaDrawingIndicator);
                _pelberiaDrawingIndicator = null;
            }

            base.ClearDrawingIndicator();
        }


        /// <summary>
        /// In 3D mode every position is accepted unchanged and never snapped to a surface.
        /// </summary>
        protected override bool ValidatePosition(Vector3 position, out Vector3 currentPosition)
        {
            if(_3DMode)
            {
                //override, always valid now
                currentPosition = position;
                return true;
            }
            else
                return base.ValidatePosition(position, out currentPosition);
        }

        /// <summary>
        /// In 3D mode forward is the stroke direction and up is that direction turned 90° about
        /// world Y; for example, (1,0,0) gives an up of (0,0,-1). A vertical direction is unchanged
        /// by the yaw, so up then equals forward.
        /// </summary>
        protected override Quaternion GetPointRotation(Vector3 currentDirection)
        {
            if (_3DMode)
            {
                
                return Quaternion.LookRotation(currentDirection, _lookNormalizer *currentDirection);

            }
            else
                return base.GetPointRotation(currentDirection);
        }

        /// <summary>
        /// Does nothing for a null surface or a missing container. If the surface's viewer has a
        /// NetworkedViewerController, the lock moves from any previously locked controller to it.
        /// The container then goes under the viewer's existing DrawingViewer, or under a newly
        /// spawned one placed at the viewer root's pose with the same unique ID.
        /// </summary>
        protected override void Reparent(Projection2DSurface newParentSurface)
        {

            if(newParentSurface != null)
            {
                var dwgContainer = GetDrawingContainer();

                if(dwgContainer == null)
                {
                    return;
                }

                IContentViewer contentViewer = newParentSurface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();

                // Null when the root viewer is not a ViewerRoot, in which case the lock handling
                // is skipped.
                ViewerRoot vr = contentViewer as ViewerRoot;
                if (vr != null)
                {
                    var controller = vr.GetComponent<NetworkedViewerController>();
                    if (_lockedViewer != null && _lockedViewer != controller)
                    {
                        _lockedViewer.ReleaseOwnerLock();
                        _lockedViewer = null;
                    }

                    if (_lockedViewer != controller)
                    {
                        _lockedViewer = controller.GrabOwnerLock();
                    }

                }

                var rootTransform = (contentViewer as MonoBehaviour).transform;
                // The container is already under this viewer, so nothing is moved and any lock
                // taken above is kept.
                if (dwgContainer.transform.IsChildOf(rootTransform))
                {
                    return;
                }
                var uid = contentViewer.UniqueID;
                DrawingViewer drawingViewer = rootTransform.GetComponentInChildren<DrawingViewer>();
                if (drawingViewer != null)
                {
                    Debug.Log("Reparent to existing Viewer");
                    ReparentNew2DDrawing(drawingViewer.GetComponentInParent<SimpleViewerRoot>(), GetDrawingContainer());
                    vr?.BoundsVisibilityUpdated(false);
                }
                else
                {
                    // Captured for the spawn callback so that it parents this exact container.
                    var container = GetDrawingContainer();
                    Debug.Log("Spawning new Viewer");
                    DrawingSystem.Instance.SpawnDrawing(rootTransform.position, rootTransform.rotation, uid, (simpleViewer) =>
                    {
                        var viewerTransform = (simpleViewer as MonoBehaviour).transform;
                        viewerTransform.position = rootTransform.position;
                        viewerTransform.rotation = rootTransform.rotation;
                        ReparentNew2DDrawing(simpleViewer, container);
                        // After the drawing is parented, the ViewerRoot's bounds visibility is
                        // updated with false; the existing-viewer branch does the same.
                        vr?.BoundsVisibilityUpdated(false);
                    });
                }
        }
        }

        /// <summary>
        /// The owner lock lasts only for a single tracing session.
        /// </summary>
        protected override void OnStopTracing() {
            base.OnStopTracing();
            if (_lockedViewer != null)
            {
                _lockedViewer.ReleaseOwnerLock();
                _lockedViewer = null;
            }
        }

        private bool IsARSpace()
        {
            if (ContentSpaceManager.SafeInstance.CurrentContentSpace == null)
                return false;

            return ContentSpaceManager.Instance.CurrentContentSpace.IsARSpace;
        }
    }
}
