/*
 * Acts as the viewer for drawing content. Setup adds a DrawingSurfaceReference and a DrawingState
 * to the SimpleViewerRoot it receives, then asks the content loader for the content; the loader's
 * callback runs LoadContent to restore saved strokes. LoadContent compares revisions to choose
 * between the setup's in-memory unsaved bytes and a cached file on disk, and unpacks the chosen
 * bytes into the DrawingState through SavedDrawingState. GetSpecificContentViewerSetup works the
 * other way: it repacks the DrawingState into the first content setup whenever the live revision
 * differs from the stored one. A load error destroys the viewer root. Setup must run first,
 * because the other members that read _viewerRoot rely on it.
 */
using UnityEngine;
using System.IO;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization
{
    public class DrawingViewer : MonoBehaviour, IViewer
    {
        /// <summary>
        /// Handed to the DrawingState that Setup creates.
        /// </summary>
        [SerializeField] private DisplayColorModifier _displayColorModifier;
        /// <summary>
        /// Assigned only in Setup, by casting the supplied viewer, so it is null when that viewer
        /// is not a SimpleViewerRoot. Apart from DestroyViewer, the members that read it do not
        /// check for null.
        /// </summary>
        protected SimpleViewerRoot _viewerRoot;
        
        /// <summary>
        /// Live revision of the drawing. GetSpecificContentViewerSetup compares it with
        /// ContentSetup.UnsavedRevision to decide whether the stored bytes are stale.
        /// </summary>
        protected virtual long GetDataRevision()
        {
            return _viewerRoot.GetComponentInChildren<DrawingState>().Revision;
        }

        #region IViewer
        public bool contentShown { get => true; set { } }

        public BoxCollider ContentCollider => null;

        public int Layer => gameObject.layer;

        public void DestroyViewer()
        {
            // Comparing a Unity object with null is also true once the object is destroyed, so
            // this covers both a missing root and one that has already been destroyed.
            if(_viewerRoot == null || _viewerRoot.gameObject == null)
            {
                return;
            }
            Destroy(_viewerRoot.gameObject);
        }

        public Vector3 GetBoundsSize()
        {
            // A fixed 0.1-unit cube whatever the drawing holds; GetContentSize returns the same
            // value.
            return Vector3.one * 0.1f;
        }

        public Vector3 GetContentSize()
        {
            return Vector3.one * 0.1f;
        }

        public void UpdateViewerStates()
        {
            
        }

        /// <summary>
        /// Serializes again only when the drawing has changed. If DrawingState.Revision is 5 and
        /// the first setup's UnsavedRevision is 4, PackData runs and UnsavedRevision becomes 5. A
        /// second call with no edits in between skips the serialization. The drawing is taken to be
        /// the first entry of the root's content setups.
        /// </summary>
        public ContentViewerSetup GetSpecificContentViewerSetup()
        {
            var contentSetups = _viewerRoot.GetContentSetups();
            var setup = contentSetups[0];

            long revision = GetDataRevision();
            if(revision != setup.UnsavedRevision)
            {
                setup.UnsavedBytes = PackData();
                setup.UnsavedRevision = revision;
                Debug.Log("Setup updated to " + setup.UnsavedRevision);

            }
            
            // When the root has no viewer setup of its own, a new DrawingViewerSetup is built
            // around the same content setups, so it includes the bytes repacked above.
            ContentViewerSetup dwgViewerSetup = _viewerRoot.GetContentViewerSetup();
            if (dwgViewerSetup == null)
            {
                dwgViewerSetup = new DrawingViewerSetup();
                dwgViewerSetup.ContentSetups = contentSetups;
            }

            return dwgViewerSetup;
        }

        public bool IsDrawable()
        {
            return true;
        }

        /// <summary>
        /// Returns null when the root has no DrawingState child, and the caller then stores null as
        /// UnsavedBytes.
        /// </summary>
        protected virtual byte[] PackData()
        {
            DrawingState currentState = _viewerRoot.GetComponentInChildren<DrawingState>();
            if (currentState == null)
            {
                return null;
            }
            return currentState.GetStateAsBytes();
        }

        /// <summary>
        /// The inverse of PackData: it rebuilds a SavedDrawingState from the bytes and replaces the
        /// DrawingState's contents with it.
        /// </summary>
        private void UnpackData(byte[] data)
        {
            DrawingState state = _viewerRoot.GetComponentInChildren<DrawingState>();
            state.SetState(SavedDrawingState.Deserialize(data));
        }

        public bool Is3DViewer()
        {
            return false;
        }
        
        public virtual bool HasBackfacingBackground()
        {
            return true;
        }

        /// <summary>
        /// Unsaved in-memory bytes win while UnsavedRevision is at least SavedRevision; otherwise
        /// the cache file is read. For example, with SavedRevision 7 and UnsavedRevision 3, the
        /// file at CachePath is read and unpacked, and UnsavedRevision becomes 7, so later loads
        /// use the in-memory bytes.
        /// </summary>
        public void LoadContent(ContentSetup setup, System.Action contentLoadedSuccessfully, System.Action<PelberiaHttpError> contentLoadError)
        {
            _viewerRoot.GarbageCollectOnDestroy = DrawingSystem.Instance.UseGarbageCollectorOnDestroy;
            var data = setup.UnsavedBytes;
            if (setup.UnsavedRevision < setup.SavedRevision)
            {
                string cachePath = setup.CachePath;
                // With no cache path there is nothing stored to restore. The load is reported as
                // successful, and the unsaved revision catches up so this branch is not taken
                // again.
                if (cachePath == null)
                {
                    if (contentLoadedSuccessfully != null)
                        contentLoadedSuccessfully();
                    setup.UnsavedRevision = setup.SavedRevision;
                    return;
                }

                // A missing cache file is reported through contentLoadError with an
                // Invalid_Response error, and the success callback is not called.
                if (!File.Exists(cachePath))
                {
                    Debug.LogError("Could not read drawing data from " + cachePath); 
                    if(contentLoadError !=null)
                        contentLoadError(
                            new PelberiaHttpError(PelberiaErrorStatus.Invalid_Response,
                                "Could not read drawing data from " + cachePath, true));
                    return;
                }

                data = File.ReadAllBytes(cachePath);
            }

            // Null data leaves the DrawingState as it is but still reports success. This happens
            // when there are no unsaved bytes and the cache branch was not taken.
            if (data != null)
            {
                UnpackData(data);
                setup.UnsavedRevision = setup.SavedRevision;
            }

            if (contentLoadedSuccessfully != null)
                contentLoadedSuccessfully();
        }
        
        
        public void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, 
            out PelberiaHttpError setupError)
        {
            // The cast yields null for any viewer that is not a SimpleViewerRoot.
            _viewerRoot = viewerRoot as SimpleViewerRoot;

            // Setup the Drawing references
            var drawingSurfaceReference = _viewerRoot.gameObject.AddComponent<DrawingSurfaceReference>();
            
  
            // The search starts at the root's parent, so the root's own IContentViewer cannot
            // match. When an enclosing viewer exists, the Projection2DSurface in its UI is used;
            // otherwise this object's own DrawingSurface is used.
            var vRoot = _viewerRoot.transform.parent.GetComponentInParent<IContentViewer>();
            if (vRoot != null)
            {
                drawingSurfaceReference.surface = (vRoot as ViewerRoot).UIRoot.transform.GetComponentInChildren<Projection2DSurface>();
            }
            else
            {
                drawingSurfaceReference.surface = GetComponent<DrawingSurface>();
            }
            drawingSurfaceReference.surface.DrawingOwner = _viewerRoot.transform;

            // GetDataRevision, PackData and UnpackData later find this component through
            // GetComponentInChildren.
            var drawingState = _viewerRoot.gameObject.AddComponent<DrawingState>();
            drawingState.displayColorModifier = _displayColorModifier;
            
            // Always null on return. Failures arrive later through HandleContentError, and the
            // loader's success path calls LoadContent without a success action.
            setupError = null;
            // request content
            ContentSpaceManager.Instance.Loader.GetContent(contentSetup, OperationPriority.HIGH, true,
                (setup) => LoadContent(setup, null, (error) => HandleContentError(contentSetup, error)),
                (error) => HandleContentError(contentSetup, error), ContentSpaceManager_OnProcessStarted);
        }

        private void ContentSpaceManager_OnProcessStarted()
        {

        }

        /// <summary>
        /// Both the setup and the error are ignored: any load failure simply destroys the viewer
        /// root.
        /// </summary>
        private void HandleContentError(ContentSetup contentSetup, PelberiaHttpError error)
        {
            DestroyViewer();
        }

        public void ValidateAgainstEnvironment()
        {

        }

        #endregion //IViewer
    }
}
