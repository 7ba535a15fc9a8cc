using System;
using BelvoTo.InternalBackend;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root of a viewer of content: it loads its content through the space manager's loader and
    /// holds the models built from it.
    /// </summary>
    public class ViewerRoot : CommonViewerRoot, IContentViewer
    {
        private ContentViewerSetup _setup;

        public event Action<ContentType> OnMediaContentLoaded;

        public string UniqueID => _setup.UniqueId;
        public bool MediaReady { get; private set; }

        /// <summary>
        /// Loads each piece of content; the viewer is ready once all of them have loaded, and
        /// onSettled runs when the last load has ended either way.
        /// </summary>
        public void Setup(ContentViewerSetup setup, Action onSettled = null)
        {
            _setup = setup;
            int remaining = setup.ContentSetups.Count;
            bool failed = false;
            void Settle(ContentType type)
            {
                if (--remaining > 0)
                {
                    return;
                }
                MediaReady = !failed;
                if (MediaReady)
                {
                    OnMediaContentLoaded?.Invoke(type);
                }
                onSettled?.Invoke();
            }

            foreach (var contentSetup in setup.ContentSetups)
            {
                IsEnvironmentViewer |= contentSetup.ContentType == ContentType.Environment;
                ContentSpaceManager.Instance.Loader.GetContent(contentSetup, OperationPriority.BlockingLoad, true, loaded =>
                {
                    if (loaded.Model != null)
                    {
                        loaded.Model.transform.SetParent(transform, false);
                    }
                    Settle(loaded.ContentType);
                }, error =>
                {
                    failed = true;
                    Settle(contentSetup.ContentType);
                });
            }
            if (remaining == 0)
            {
                MediaReady = true;
                onSettled?.Invoke();
            }
        }

        public ContentViewerSetup GenerateSetupBasedOnInputFields()
        {
            var setup = ContentViewerSetup.GetCopy(_setup);
            setup.Position = transform.localPosition;
            setup.Rotation = transform.localRotation;
            setup.Scale = transform.localScale.x;
            return setup;
        }
    }
}
