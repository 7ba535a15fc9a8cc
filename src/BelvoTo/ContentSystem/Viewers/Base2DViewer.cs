using System;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The base of a flat viewer of content: Setup ties it to its viewer root, LoadContent then
    /// builds its content.
    /// </summary>
    public abstract class Base2DViewer : MonoBehaviour
    {
        protected ViewerRoot _viewerRoot;
        protected Action _contentLoadedSuccesfully;

        public virtual void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out PelberiaHttpError setupError)
        {
            _viewerRoot = viewerRoot as ViewerRoot;
            setupError = null;
        }

        /// <summary>
        /// Builds the content; contentLoaded runs once it stands.
        /// </summary>
        public void LoadContent(ContentSetup contentSetup, Action contentLoaded, Action<PelberiaHttpError> contentLoadError)
        {
            _contentLoadedSuccesfully = contentLoaded;
            LoadContentForType();
        }

        protected abstract void LoadContentForType();

        public virtual ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return _viewerRoot.ContentViewerSetup;
        }

        public virtual void UpdateViewerStates()
        {
        }

        public virtual void DestroyViewer()
        {
            Destroy(_viewerRoot.gameObject);
        }
    }
}
