using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// A light viewer root for a drawing: the scene's drawing viewer under it sets itself up and
    /// loads the drawing.
    /// </summary>
    public class SimpleViewerRoot : MonoBehaviour, IContentViewer
    {
        private ContentViewerSetup _setup;

        public event Action<ContentType> OnMediaContentLoaded;

        /// <summary>
        /// Reads the stored setup, so it fails with a null reference until Setup has run.
        /// </summary>
        public string UniqueID => _setup.UniqueId;
        public bool MediaReady { get; private set; }

        /// <summary>
        /// Collects the garbage once the root is destroyed.
        /// </summary>
        public bool GarbageCollectOnDestroy { get; set; }

        public List<ContentSetup> GetContentSetups() => _setup.ContentSetups;

        public ContentViewerSetup GetContentViewerSetup() => _setup;

        /// <summary>
        /// Needs ContentSpaceManager.Instance and its drawing viewer prefab. MediaReady is set and
        /// the event fired in the same call, before onSettled.
        /// </summary>
        public void Setup(ContentViewerSetup setup, Action onSettled = null)
        {
            _setup = setup;
            var viewer = (IViewer)Instantiate(ContentSpaceManager.Instance.DrawingViewerPrefab, transform);
            ((MonoBehaviour)viewer).gameObject.SetActive(true);
            // Only the first content setup is used, so an empty ContentSetups list throws.
            viewer.Setup(transform, this, setup.ContentSetups[0], out _);
            MediaReady = true;
            OnMediaContentLoaded?.Invoke(ContentType.Drawing);
            onSettled?.Invoke();
        }

        public ContentViewerSetup GenerateSetupBasedOnInputFields()
        {
            // Copies the child viewer's own setup, then overwrites the transform values from this
            // root.
            var setup = ContentViewerSetup.GetCopy(GetComponentInChildren<IViewer>().GetSpecificContentViewerSetup());
            setup.Position = transform.localPosition;
            setup.Rotation = transform.localRotation;
            // Only the x scale is kept.
            setup.Scale = transform.localScale.x;
            return setup;
        }

        private void OnDestroy()
        {
            if (GarbageCollectOnDestroy)
            {
                ContentSystemManager.DoGarbageCollect();
            }
        }
    }
}
