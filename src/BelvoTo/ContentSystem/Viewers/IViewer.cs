using System;
using BelvoTo.InternalBackend;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The viewer a light viewer root hands its content to.
    /// </summary>
    public interface IViewer
    {
        void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out PelberiaHttpError setupError);
        void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<PelberiaHttpError> contentLoadError);
        ContentViewerSetup GetSpecificContentViewerSetup();
        void DestroyViewer();
    }
}
